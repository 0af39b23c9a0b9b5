/*
 * Length-capped concurrent queue of DetailsBundle items. The cap goes to ManagedConcurrentQueue,
 * whose members satisfy IProcessingQueue.
 */
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.SyroRia.Queue
{
    public class PostProcessingQueue : ManagedConcurrentQueue<DetailsBundle>, IProcessingQueue<DetailsBundle>
    {
        public PostProcessingQueue(int queueMaxLength) : base(queueMaxLength) { }
    }
}
