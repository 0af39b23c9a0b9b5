/*
 * Concurrent queue of PostProcessingBundleContext items behind IProcessingQueue, with Enqueue and
 * Count inherited. Dequeue returns the default value when nothing is queued.
 */
using System.Collections.Concurrent;
using Mindscape.SyroRia.Trace.PostProcess;

namespace Mindscape.SyroRia.Queue
{
    public class CorrelationQueue : ConcurrentQueue<PostProcessingBundleContext>, IProcessingQueue<PostProcessingBundleContext>
    {
        public PostProcessingBundleContext Dequeue()
        {
            TryDequeue(out PostProcessingBundleContext result);
            return result;
        }
    }
}
