using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;
using Mindscape.SyroRia.Transformers.Base;
using System;

namespace Mindscape.SyroRia.Transformers.KnownLibraries
{
    public class StackExchange : RedisBase, ITraceTransformer
    {
        public bool Handles(MethodPair method)
        {
            // Any type under the "StackExchange." namespace matches, not only the Redis client.
            return method.MethodInfo.ClassName.StartsWith("StackExchange.", StringComparison.Ordinal);
        }

        public void Transform(MethodPair method, TransformerContext context)
        {
            // Although this might look like a poor design (rely on the _Source_ of many calls), we
            // need to know if we actually came from the StackExchange framework, because all under it 
            // should stay the same, even if from Elrolix's POW.
            method.Call.Source = MethodCallSource.System;
        }
    }
}
