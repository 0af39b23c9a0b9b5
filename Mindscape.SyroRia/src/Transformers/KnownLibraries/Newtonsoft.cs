using System;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

namespace Mindscape.SyroRia.Transformers.KnownLibraries
{
    public class Newtonsoft : ITraceTransformer
    {
        internal const string NewtonsoftNamespacePrefix = "Newtonsoft.Json.";

        public bool Handles(MethodPair method)
        {
            // Ordinal comparison on the full "Newtonsoft.Json." prefix covers every type in that
            // namespace and its sub-namespaces.
            return method.MethodInfo.ClassName.StartsWith(NewtonsoftNamespacePrefix, StringComparison.Ordinal);
        }

        public void Transform(MethodPair method, TransformerContext context)
        {
            // Although this might look like a poor design (rely on the _Source_ of many calls), we
            // need to know if we actually came from the Newtonsoft framework, because all under it 
            // should stay the same, even if from Elrolix's POW.
            method.Call.Source = MethodCallSource.System;
        }
    }
}
