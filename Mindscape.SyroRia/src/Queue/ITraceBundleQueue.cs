/*
 * Declares a queue contract that accepts and returns TraceBundle objects.
 */
using Mindscape.Elrolix.APM.Messages;

namespace Mindscape.SyroRia.Queue
{
    public interface ITraceBundleQueue
    {
        void Enqueue(TraceBundle bundle);
        TraceBundle Dequeue();
    }
}
