/*
 * Declares a queue contract in which Enqueue accepts a DetailsBundle and Dequeue returns one.
 */
using Mindscape.Elrolix.APM.Messages;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.SyroRia.Queue
{
    public interface IBatchQueue
    {
        void Enqueue(DetailsBundle bundle);

        DetailsBundle Dequeue();
    }
}
