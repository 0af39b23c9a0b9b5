using System;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

namespace Mindscape.SyroRia.Transformers.KnownLibraries
{
    public class CastleIoC : ITraceTransformer
    {
        internal const string CastleNamespacePrefix = "Castle.";

        public bool Handles(MethodPair method)
        {
            // The trailing dot keeps this from matching a namespace that only starts with the same
            // letters as "Castle".
            return method.MethodInfo.ClassName.StartsWith(CastleNamespacePrefix, StringComparison.Ordinal);
        }

        public void Transform(MethodPair method, TransformerContext context)
        {
            // Although this might look like a poor design (rely on the _Source_ of many calls), we
            // need to know if we actually came from the Castle framework, because all under it 
            // should stay the same, even if from Elrolix's POW.
            method.Call.Source = MethodCallSource.System;
        }
    }
}
