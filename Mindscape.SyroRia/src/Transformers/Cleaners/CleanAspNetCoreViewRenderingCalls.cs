/*
 * Drops MVC view-buffer writer frames from a trace: any call on the paged buffered text writer
 * class is removed, whatever its method.
 */
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

namespace Mindscape.SyroRia.Transformers.Cleaners
{
    public class CleanAspNetCoreViewRenderingCalls : ITraceTransformer
    {
        const string PagedBufferedTextWriterClassName = "Microsoft.AspNetCore.Mvc.ViewFeatures.Buffers.PagedBufferedTextWriter";

        public bool Handles(MethodPair method)
        {
            // Only the exact class name matches; any other class is kept.
            return method.MethodInfo.ClassName == PagedBufferedTextWriterClassName;
        }

        public void Transform(MethodPair method, TransformerContext context)
        {
            context.Trace.Remove(method.Call);
        }
    }
}
