/*
 * Removes Redis client plumbing frames from a trace, using names inherited from the Redis base:
 * the factory and command classes of two client libraries, plus one connection method.
 */
using Mindscape.SyroRia.Transformers.Base;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

namespace Mindscape.SyroRia.Transformers.Cleaners
{
    public class CleanRedisFactoryFrames : RedisBase, ITraceTransformer
    {
        public bool Handles(MethodPair method)
        {
            return method.MethodInfo.ClassName == ServiceStackClientFactoryClassName ||
                   method.MethodInfo.ClassName == ServiceStackCacheClientFactoryClassName ||
                   method.MethodInfo.ClassName == ServiceStackCommandClassName ||
                   method.MethodInfo.ClassName == StackExchangeCommandClassName ||
                   (method.MethodInfo.ClassName == StackExchangeConnectionClassName && method.MethodInfo.MethodName == StackExchangeGetDatabaseMethodName);
        }

        public void Transform(MethodPair method, TransformerContext context)
        {
            context.Trace.Remove(method.Call);
        }
    }
}
