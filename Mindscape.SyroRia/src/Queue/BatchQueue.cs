/*
 * Thread-safe queue of DetailsBundle items behind IProcessingQueue, with Enqueue and Count
 * inherited. Dequeue returns null instead of throwing when the queue is empty.
 */
using System.Collections.Concurrent;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.SyroRia.Queue
{
    public class BatchQueue : ConcurrentQueue<DetailsBundle>, IProcessingQueue<DetailsBundle>
    {
        public DetailsBundle Dequeue()
        {
            DetailsBundle result = null;
            TryDequeue(out result);
            return result;
        }
    }
}
