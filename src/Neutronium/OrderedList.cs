/*
 * List that keeps items sorted by ascending OrderKey as they are added, with index 0 holding the
 * smallest key. Add scans from the end, so appending ever-larger keys is cheap.
 */
using System.Collections.Generic;

namespace Neutronium
{
    public class OrderedList<T> : List<T> where T : IOrderKey
    {
        // highest first
        public OrderedList() { }

        /// <summary>
        /// Hides List.Add with new, so adding through a List&lt;T&gt; or IList&lt;T&gt; reference,
        /// or via Insert or the indexer, skips the ordering. A new key equal to existing ones is
        /// placed before them.
        /// </summary>
        public new void Add(T newItem)
        {
            if (Count == 0)
            {
                base.Add(newItem);
                return;
            }

            if (newItem.OrderKey > this[Count - 1].OrderKey)
            {
                base.Add(newItem);
                return;
            }

            int i;
            for (i = Count - 1; i > 0; i--)
            {
                if (newItem.OrderKey > this[i - 1].OrderKey)
                {
                    break;
                }
            }
            Insert(i, newItem);
        }

        public void AddRange(IEnumerable<T> range)
        {
            foreach (T t in range)
                Add(t);
        }
    }
}
