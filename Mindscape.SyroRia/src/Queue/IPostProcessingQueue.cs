/*
 * Declares a DetailsBundle queue contract with Enqueue, Dequeue and a read-only integer Length.
 */
using Mindscape.Elrolix.APM.Messages;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.SyroRia.Queue
{
    public interface IPostProcessingQueue
    {
        void Enqueue(DetailsBundle bundle);

        DetailsBundle Dequeue();

        int Length { get; }
    }
}
