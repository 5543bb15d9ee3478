/*
 * Keeps only the newest items up to a fixed capacity. Enqueue drops the oldest entry once the
 * count reaches the capacity, and enumeration yields the remaining items oldest first.
 */
using System.Collections;
using System.Collections.Generic;

namespace Phx42.Services
{
    public class CappedQueue<T> : IEnumerable<T>
    {
        int m_Capacity;
        Queue<T> m_InnerQueue;

        public int Count => m_InnerQueue.Count;

        public CappedQueue(int capacity)
        {
            this.m_Capacity = capacity;
            m_InnerQueue = new Queue<T>(capacity);
        }

        public void Enqueue(T item)
        {
            // With capacity 3 holding a, b, c, enqueuing d removes a and leaves b, c, d.
            if (m_InnerQueue.Count == m_Capacity)
            {
                m_InnerQueue.Dequeue();
            }
            m_InnerQueue.Enqueue(item);
        }

        IEnumerator<T> IEnumerable<T>.GetEnumerator()
        {
            return m_InnerQueue.GetEnumerator();
        }

        public IEnumerator GetEnumerator()
        {
            return m_InnerQueue.GetEnumerator();
        }
    }
}
