/*
 * Recognises a fixed set of ASP.NET frame names and answers whether a given name is one of them.
 */
using System.Collections.Generic;

namespace Mindscape.SyroRia.Transformers.Base
{
    public static class AspNetMethodNames
    {
        public const string AspNetSystemFrameClassName = "System.Web.Hosting.PipelineRuntime";
        public const string AspNetSystemFrameMethodName = "ProcessRequestNotification";
        public const string AspNetScopingMethodName = "ASP.NET Request Scope";
        public const string AspNetRuntimeMethodName = "ASP.NET Runtime";
        public const string AspNetViewCompilationMethodName = "View Compilation";

        /// <summary>
        /// Mixes a class name with method and scope names in one set, so a lookup matches any of
        /// the five strings whatever role the caller gives it. The default string comparer is
        /// ordinal and case-sensitive.
        /// </summary>
        private static readonly HashSet<string> AspNetMethods = new HashSet<string>
        {
            AspNetSystemFrameClassName,
            AspNetSystemFrameMethodName,
            AspNetScopingMethodName,
            AspNetRuntimeMethodName,
            AspNetViewCompilationMethodName
        };

        /// <summary>
        /// A null name is not in the set and returns false.
        /// </summary>
        public static bool IsAspNetMethodName(string methodName)
        {
            return AspNetMethods.Contains(methodName);
        }
    }
}
