/*
 * Queue that returns values by priority, using a SortedDictionary from each priority to a FIFO
 * queue of values. Dequeue takes from the smallest key under P's default comparer. Values with
 * equal priority come out in the order they were added.
 */
using System.Collections.Generic;

namespace Neutronium
{
    class PriorityQueue<P, V>
    {
        private SortedDictionary<P, Queue<V>> list = new SortedDictionary<P, Queue<V>>();

        public PriorityQueue()
        {
        }

        public void Enqueue(P priority, V value)
        {
            Queue<V> q;
            if (!list.TryGetValue(priority, out q))
            {
                q = new Queue<V>();
                list.Add(priority, q);
            }
            q.Enqueue(value);
        }

        public V Dequeue()
        {
            // will throw if there isn’t any first element!  
            var first = list.GetEnumerator();
            first.MoveNext();

            KeyValuePair<P, Queue<V>> pair = first.Current;
            V v = pair.Value.Dequeue();

            // Removing the emptied queue keeps IsEmpty accurate and makes the next Dequeue start
            // from the next key.
            if (pair.Value.Count == 0) // nothing left of the top priority.
                list.Remove(pair.Key);
            return v;
        }

        public bool IsEmpty
        {
            get { return list.Count == 0; }
        }
    }
}
