/*
 * Declares a queue contract for raw byte arrays, with Enqueue and Dequeue.
 */
namespace Mindscape.SyroRia.Queue
{
    public interface IProcessingQueue
    {
        void Enqueue(byte[] buf);

        byte[] Dequeue();
    }
}
