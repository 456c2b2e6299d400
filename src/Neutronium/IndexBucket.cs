/*
 * Partitions item indices into numbered buckets by keeping them in one array, indices, where each
 * bucket occupies a contiguous range and buckets follow one another in order. bucketPos maps each
 * item back to its bucket and its position in indices. This lets an item move to another bucket by
 * swapping it across the range boundaries in between.
 */
namespace Neutronium
{
    public class IndexBucket
    {
        // [0] == start, [point < start]
        // [1] == end, [point > end]
        public short[,] bucketRanges;

        // [0] == index
        // [1] == position
        public short[,] bucketPos;
        public short[] indices;

        public int NumBuckets;

        /// <summary>
        /// All items start in bucket 0. Every other bucket is empty, with start itemCount and end
        /// itemCount - 1; start = end + 1 marks an empty range.
        /// </summary>
        public IndexBucket(int numBuckets, short itemCount)
        {
            NumBuckets = numBuckets;
            bucketRanges = new short[numBuckets, 2];
            short items = itemCount;

            // all items start in bucket 0
            for (int b = 0; b < numBuckets; b++)
            {
                bucketRanges[b, 0] = items;
                bucketRanges[b, 1] = (short)(items - 1);
            }
            bucketRanges[0, 0] = 0;
            bucketRanges[0, 1] = (short)(items - 1);


            bucketPos = new short[items, 2];
            indices = new short[items];

            for (short i = 0; i < items; i++)
            {
                bucketPos[i, 0] = 0;
                bucketPos[i, 1] = i;
                indices[i] = i;
            }
        }

        public void ChangeBucket(short itemIndex, short newBucket)
        {
            short currBucket = bucketPos[itemIndex, 0];

            if (currBucket == newBucket)
                return;

            // The item moves one bucket per iteration: it swaps with the item at the near edge of
            // its current bucket, then that edge shifts so the item falls into the neighbouring
            // bucket. Cost depends on how many buckets it crosses, not on the item count.
            short itemSwapPos = bucketPos[itemIndex, 1];

            // cascade through buckets swapping items
            if (newBucket < currBucket)
            {
                for (int i = currBucket - 1; i >= newBucket; --i)
                {
                    short bStart = bucketRanges[currBucket, 0];
                    short swapPt = indices[bStart];
                    indices[itemSwapPos] = swapPt;
                    bucketPos[swapPt, 1] = itemSwapPos;
                    indices[bStart] = itemIndex;
                    itemSwapPos = bStart;

                    ++bucketRanges[currBucket, 0];
                    ++bucketRanges[i, 1];

                    --currBucket;
                }
                bucketPos[itemIndex, 0] = newBucket;
                bucketPos[itemIndex, 1] = itemSwapPos;
            }
            else
            {
                for (int i = currBucket + 1; i <= newBucket; ++i)
                {
                    // Example with items 0 to 3 all in bucket 0: ChangeBucket(1, 1) swaps item 1
                    // with item 3 at position 3. That gives indices [0, 3, 2, 1], with bucket 0 at
                    // positions 0 to 2 and bucket 1 at position 3.
                    short bEnd = bucketRanges[currBucket, 1];
                    short swapPt = indices[bEnd];
                    indices[itemSwapPos] = swapPt;
                    bucketPos[swapPt, 1] = itemSwapPos;
                    indices[bEnd] = itemIndex;
                    itemSwapPos = bEnd;

                    --bucketRanges[currBucket, 1];
                    --bucketRanges[i, 0];

                    ++currBucket;
                }
                bucketPos[itemIndex, 0] = newBucket;
                bucketPos[itemIndex, 1] = itemSwapPos;
            }
        }

        /// <summary>
        /// Clamped at 0 so an empty range reads as zero items.
        /// </summary>
        public int NumItemsInBucket(int bucket)
        {
            int count = bucketRanges[bucket, 1] - bucketRanges[bucket, 0] + 1;
            return count < 0 ? 0 : count;
        }

        /// <summary>
        /// Only meaningful when the bucket holds at least one item.
        /// </summary>
        public short GetFirstItemInBucket(int bucket)
        {
            return indices[bucketRanges[bucket, 0]];
        }
    }
}
