/*
 * Removes every frame whose class lives under the Elasticsearch.Net namespace.
 */
using System;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

namespace Mindscape.SyroRia.Transformers.Cleaners
{
    public class CleanKnownLibraryFrames : ITraceTransformer
    {
        public bool Handles(MethodPair method)
        {
            // Ordinal prefix match, so case must match, and the trailing dot leaves out namespaces
            // that only begin with the same letters.
            return method.MethodInfo.ClassName.StartsWith("Elasticsearch.Net.", StringComparison.Ordinal);
        }

        public void Transform(MethodPair method, TransformerContext context)
        {
            context.Trace.Remove(method.Call);
        }
    }
}
