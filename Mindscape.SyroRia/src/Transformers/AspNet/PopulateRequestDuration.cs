using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

namespace Mindscape.SyroRia.Transformers.AspNet
{
    /// <summary>
    /// Populates the duration of the whole request.
    /// If the trace is a child trace, this will populate the primary trace duration instead.
    /// </summary>
    public class PopulateRequestDuration : ITraceTransformer
    {
        /// <summary>
        /// Determines if the specific call is applicable to this transformer.
        /// </summary>
        /// <param name="method"></param>
        /// <returns></returns>
        public bool Handles(MethodPair method)
        {
            return method.MethodInfo.ClassName == "System.Web.HttpRuntime" &&
                   method.MethodInfo.MethodName == "FinishPipelineRequest";
        }

        /// <summary>
        /// Modifies method call details to add request duration information.
        /// </summary>
        public void Transform(MethodPair method, TransformerContext context)
        {
            // If it's a child call, update the duration on the other trace, not this one
            if (context.Trace != context.ProcessingContext.Bundle.PrimaryTrace)
            {
                // This is the offset of the child's start from the primary's start. For example, a
                // child starting 50 after the primary and lasting 200 ends at 250.
                var tsInThisTrace = context.Trace.EntryPoint.Timestamp - context.ProcessingContext.Bundle.PrimaryTrace.EntryPoint.Timestamp;
                var duration = tsInThisTrace + context.Trace.EntryPoint.Duration;
                // The primary duration only ever grows, so it covers whichever child trace ends
                // last.
                if (duration > context.ProcessingContext.Bundle.PrimaryTrace.Duration)
                {
                    context.ProcessingContext.Bundle.PrimaryTrace.Duration = duration;
                }
            }
        }
    }
}
