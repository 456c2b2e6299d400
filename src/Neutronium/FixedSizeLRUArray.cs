/*
 * Fixed-size slot array that tracks slot recency with a doubly linked list stored in a short
 * array, where tail is least recently used and head is most recently used. SetUsed moves a slot to
 * the head. GetLeastRecentlyUsed hands out the tail and moves it to the head, so repeated calls
 * cycle through the slots. The ref-counted subclass skips slots that are still referenced when
 * choosing one to hand out.
 */
using System;

namespace Neutronium
{
    /// <summary>
    /// Contains a list with a maximum size and can determine items used least recently 
    /// O(1) Retrival, Insertion and Most Recent.
    /// O(n) Least Recently
    /// </summary>
    /// <typeparam name="T"></typeparam>
    class FixedSizeLRUArray<T>
    {
        protected T[] itemList;
        // [x,0] prev
        // [x,1] next
        protected short[,] linkList;
        /// <summary>
        /// The constructor starts with slot 0 as the tail and slot numItems - 1 as the head.
        /// </summary>
        protected short head, tail;
        public readonly short Length;

        protected object sync = new object();

        public FixedSizeLRUArray(short numItems) 
        {
            if(numItems >= short.MaxValue)
                throw new ArgumentException("Fixed size must be less than " + short.MaxValue);

            Length = numItems;
            itemList = new T[numItems];
            linkList = new short[numItems, 2];
            for (int n = 0; n < numItems; n++)
            {
                linkList[n, 0] = (short)(n - 1);
                linkList[n, 1] = (short)(n + 1);
            }
            // The last slot has no successor; slot 0 already has predecessor -1 from the loop.
            linkList[numItems - 1, 1] = -1;

            tail = 0;
            head = (short)(numItems - 1);
        }

        public void Set(T item, short index)
        {
            itemList[index] = item;
            SetUsed(index);
        }

        public void SetUsed(short index)
        {
            lock (sync)
            {
                // The slot is already most recent. Returning here also keeps the relinking below
                // from linking head to itself.
                if (head == index)
                    return;

                short n = linkList[index, 1];
                short p = linkList[index, 0];

                // Unlinks the slot from its neighbours. A slot with no predecessor was the tail,
                // so its successor becomes the new tail.
                if (p != -1)
                    linkList[p, 1] = n;
                else
                    tail = n;

                // index is not head here, so it always has a successor and n is never -1.
                linkList[n, 0] = p;

                linkList[index, 0] = head;
                linkList[index, 1] = -1;

                linkList[head, 1] = index;	
                head = index;
            }
        }

        public short GetLeastRecentlyUsed()
        {
            lock (sync)
            {
                short tl = tail;
                // sync is a Monitor lock, so SetUsed can re-enter it on this thread.
                SetUsed(tl);
                return tl;
            }
        }

        /// <summary>
        /// Reading or writing through the indexer does not change recency and takes no lock.
        /// </summary>
        public T this[short n]
        {
            get { return itemList[n]; }
            set { itemList[n] = value; }
        }

        /// <summary>
        /// Walks the chain from both ends and throws if any slot is unreachable in either
        /// direction.
        /// </summary>
        protected void CheckIntegrity()
        {
            bool[] ch1 = new bool[itemList.Length];
            bool[] ch2 = new bool[itemList.Length];
            
            lock(sync)
            {
            	// go forward
            	short prev = tail;
               	while (prev != -1)
                {
                    ch1[prev] = true;
                    prev = linkList[prev, 1];
                }

                // go backwards
                prev = head;
                while (prev != -1)
                {
                    ch2[prev] = true;
                    prev = linkList[prev, 0];
                }
            }

            for (int i = 0; i < itemList.Length; i++)
            {
                if (!ch1[i])
                    throw new Exception("Fixed Size Array Corrupted Forward Chain at index " + i);
                if (!ch2[i])
                    throw new Exception("Fixed Size Array Corrupted Backward Chain at index " + i);
            }
        }
    }

    /// <summary>
    /// These members hide the base ones with new rather than overriding them. Calls through a
    /// FixedSizeLRUArray reference, including the base Set method, therefore bypass the reference
    /// counts.
    /// </summary>
    class RefCountedFixedSizeLRUArray<T> : FixedSizeLRUArray<T>
    {
        private ushort[] refCounts;
        
        public RefCountedFixedSizeLRUArray(short numItems)
            : base(numItems)
        {
            refCounts = new ushort[numItems];
        }

        /// <summary>
        /// Walks from the tail toward the head and returns the first slot whose count is zero,
        /// marking it used so its count becomes 1. If every slot is referenced, it returns the tail
        /// without moving it or changing its count.
        /// </summary>
        public new short GetLeastRecentlyUsed()
        {
            lock (sync)
            {
                short tl = tail;
                while (refCounts[tl] != 0)
                {
                    tl = linkList[tl, 1];
                    if(tl == -1)
                        return tail;
                }
                SetUsed(tl);
                return tl;
            }
        }

        public void Release(short index)
        {
            lock(sync)
            {
                --refCounts[index];
            }
        }

        /// <summary>
        /// Counts a reference and moves the slot to the head. Each call should be matched by a
        /// Release.
        /// </summary>
        public new void SetUsed(short index)
        {
            lock (sync)
            {
                ++refCounts[index];
                base.SetUsed(index);
            }
        }

        /// <summary>
        /// Moves the slot to the head without counting a reference.
        /// </summary>
        public void SetUsedRecently(short index)
        {
            lock (sync)
            {
                base.SetUsed(index);
            }
        }

        public void ResetRefCount(short index)
        {
            lock (sync)
                refCounts[index] = 0;
        }

        public ushort GetRefCount(short idx)
        {
            return refCounts[idx];
        }
    }
}
