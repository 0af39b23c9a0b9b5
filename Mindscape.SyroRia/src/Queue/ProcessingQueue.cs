/*
 * Concurrent queue of raw byte packets that fits wherever receivers take IProcessingQueue<byte[]>.
 * Dequeue returns null when nothing is queued.
 */
using System.Collections.Concurrent;

namespace Mindscape.SyroRia.Queue
{
    public class ProcessingQueue : ConcurrentQueue<byte[]>, IProcessingQueue<byte[]>
    {
        public byte[] Dequeue()
        {
            byte[] result = null;
            TryDequeue(out result);
            return result;
        }
    }
}
