/*
 * Concurrent queue of TraceBundle items behind IProcessingQueue. Dequeue yields the type's default
 * value when empty instead of throwing.
 */
using System.Collections.Concurrent;
using Mindscape.Elrolix.APM.Messages;

namespace Mindscape.SyroRia.Queue
{
    public class TraceBundleQueue : ConcurrentQueue<TraceBundle>, IProcessingQueue<TraceBundle>
    {
        public TraceBundle Dequeue()
        {
            TraceBundle result;
            TryDequeue(out result);
            return result;
        }
    }
}
