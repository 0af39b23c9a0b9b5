using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

namespace Mindscape.SyroRia.Transformers.KnownLibraries
{
    public class Dapper : ITraceTransformer
    {
        internal const string DapperExtensionMethodClassName = "Dapper.SqlMapper";

        public bool Handles(MethodPair method)
        {
            // Exact match on the extension class only, so other Dapper types are left as they are.
            return method.MethodInfo.ClassName == DapperExtensionMethodClassName;
        }

        public void Transform(MethodPair method, TransformerContext context)
        {
            // Although this might look like a poor design (rely on the _Source_ of many calls), we
            // need to know if we actually came from the Dapper framework, because all under it 
            // should stay the same, even if from Elrolix's POW.
            method.Call.Source = MethodCallSource.System;
        }
    }
}
