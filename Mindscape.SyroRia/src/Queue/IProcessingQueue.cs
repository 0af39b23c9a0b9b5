/*
 * Minimal queue contract that lets receivers and workers enqueue, dequeue and read a count without
 * knowing the backing queue.
 */
namespace Mindscape.SyroRia.Queue
{
    public interface IProcessingQueue<T>
    {
        void Enqueue(T buf);

        T Dequeue();

        int Count { get; }
    }
}
