/*
 * Wraps a ConcurrentQueue with its own counter so that it can cap its length. Enqueue drops items
 * without notice once the count reaches the maximum, and Dequeue returns default when the count is
 * zero. The counter changes through Interlocked after each successful enqueue or dequeue. It is
 * reset to zero if a dequeue finds the queue empty. Enumeration and CopyTo go straight to the
 * inner queue.
 */
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace Mindscape.SyroRia.Queue
{
    public class ManagedConcurrentQueue<T> : IEnumerable<T>
    {
        private readonly ConcurrentQueue<T> _queue = new ConcurrentQueue<T>();
        /// <summary>
        /// Items added minus items removed; Enqueue, Dequeue and Count read this instead of the
        /// inner queue's Count.
        /// </summary>
        private int _count;
        private readonly int _queueMaxLength;

        /// <summary>
        /// The default of int.MaxValue leaves the queue unbounded in practice; with a maximum of 2,
        /// a third item is dropped until one is dequeued.
        /// </summary>
        public ManagedConcurrentQueue(int queueMaxLength = int.MaxValue)
        {
            _queueMaxLength = queueMaxLength;
        }

        public void Enqueue(T item)
        {
            //We don't want to keep growing the queue if it's clearly not being serviced
            if (_count >= _queueMaxLength)
                return;

            _queue.Enqueue(item);
            Interlocked.Increment(ref _count);
        }

        public T Dequeue()
        {
            if (_count == 0)
                return default(T);
            
            if (!_queue.TryDequeue(out var result))
                Interlocked.Exchange(ref _count, 0);
            else
                Interlocked.Decrement(ref _count);

            return result;
        }

        public int Count => _count;

        public IEnumerator<T> GetEnumerator()
        {
            return _queue.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void CopyTo(T[] array, int index)
        {
            _queue.CopyTo(array, index);
        }
    }
}
