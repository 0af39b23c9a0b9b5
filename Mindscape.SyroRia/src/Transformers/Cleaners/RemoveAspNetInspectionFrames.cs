/*
 * Removes every System.Web frame from a trace. The ordinal prefix match catches only that exact,
 * case-sensitive namespace and its children.
 */
using System;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

namespace Mindscape.SyroRia.Transformers.Cleaners
{
    public class RemoveAspNetInspectionFrames : ITraceTransformer
    {
        public bool Handles(MethodPair method)
        {
            return method.MethodInfo.ClassName.StartsWith("System.Web.", StringComparison.Ordinal);
        }

        public void Transform(MethodPair method, TransformerContext context)
        {
            context.Trace.Remove(method.Call);
        }
    }
}
