using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

namespace Mindscape.SyroRia.Transformers.AspNet
{
    /// <summary>
    /// Removes the extra "PipelineRuntime" methods that appear immediately under the entry point
    /// and replaces them with a synthetic method, exposing that portion of the call as time spent
    /// doing request processing.
    /// </summary>
    public class ReplaceSystemFrames : ITraceTransformer
    {
        /// <summary>
        /// Determines if the specific call is applicable to this transformer.
        /// </summary>
        public bool Handles(MethodPair method)
        {
            return method.MethodInfo.ClassName == "System.Web.Hosting.PipelineRuntime" &&
                   method.MethodInfo.MethodName == "ProcessRequestNotification";
        }

        /// <summary>
        /// Modifies method call details to hide profiler entries for ASP.NET PipelineRuntime
        /// /deeper/ in the call stack than the entry point.
        /// </summary>
        public void Transform(MethodPair method, TransformerContext context)
        {
            if (context.Trace.EntryPoint != method.Call)
            {
                return;
            }

            // Adds a synthetic method and points the entry call at it, so the root frame is shown
            // under the request-scope name.
            var requestScopeMethod = new ProfiledMethodInfo { ClassName = string.Empty, MethodName = "ASP.NET Request Scope" };
            context.Trace.Add(requestScopeMethod);

            method.Call.FunctionId = requestScopeMethod.FunctionId;

            foreach (var frame in context.GetAll())
            {
                // The entry-point frame itself is kept; only nested copies of the same pipeline
                // method are removed.
                if (frame != method &&
                    frame.MethodInfo.ClassName == "System.Web.Hosting.PipelineRuntime" &&
                    frame.MethodInfo.MethodName == "ProcessRequestNotification")
                {
                    context.Trace.Remove(frame.Call);
                }
            }
        }
    }
}
