using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;
using Mindscape.SyroRia.Transformers.Base;

namespace Mindscape.SyroRia.Transformers.KnownLibraries
{
    public class ElasticSearch : ElasticSearchBase, ITraceTransformer
    {
        public bool Handles(MethodPair method)
        {
            // The class name comes from ElasticSearchBase, so changing it there changes what this
            // transformer matches.
            return method.MethodInfo.ClassName == NestClientClassName;
        }

        public void Transform(MethodPair method, TransformerContext context)
        {
            // Although this might look like a poor design (rely on the _Source_ of many calls), we
            // need to know if we actually came from the ElasticSearch client, because all under it 
            // should stay the same, even if from Elrolix's POW.
            method.Call.Source = MethodCallSource.System;
        }
    }
}
