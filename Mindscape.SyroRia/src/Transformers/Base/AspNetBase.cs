/*
 * Holds shared string constants for derived ASP.NET-related types through an abstract base that
 * cannot be created on its own.
 */
namespace Mindscape.SyroRia.Transformers.Base
{
    public abstract class AspNetBase
    {
        /// <summary>
        /// This constant and the next give a hosting class name and one method name, stored as
        /// separate strings.
        /// </summary>
        internal const string AspNetSystemFrameClassName = "System.Web.Hosting.PipelineRuntime";
        internal const string AspNetSystemFrameMethodName = "ProcessRequestNotification";
        internal const string AspNetScopingMethodName = "ASP.NET Request Scope";
        internal const string AspNetRuntimeMethodName = "ASP.NET Runtime";
        internal const string AspNetViewCompilationMethodName = "View Compilation";
        protected AspNetBase()
        {
        }
    }
}
