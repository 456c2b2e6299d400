/*
 * Generic helpers that scan a sequence once and pick the item or value scoring highest or lowest
 * under a caller-supplied delegate, which is called once per item in enumeration order. A separate
 * routine takes a table of demands and picks the item whose top demand stands out most over its
 * runner-up, returning that demand's pick index.
 */
using System.Collections.Generic;
using Object = UnityEngine.Object;

namespace Neutronium
{
    static class AIUtils
    {
        public delegate float PriorityDelegate<T>(T item);
        public delegate int IntDelegate<T>(T item);

        /// <summary>
        /// Scores start from 0, so only items scoring above 0 can win; the result is null if none
        /// does or data is empty. Ties keep the earlier item because the comparison is strict.
        /// </summary>
        public static T FindBestMax<T>(IEnumerable<T> data, PriorityDelegate<T> func) where T : class
        {
            T best = null;
            float priority = 0;
            foreach (T thing in data)
            {
                float val = func(thing);
                if (val > priority)
                {
                    priority = val;
                    best = thing;
                }
            }
            return best;
        }

        /// <summary>
        /// Items scoring float.MaxValue or NaN are never chosen, ties keep the earliest item, and
        /// an empty sequence gives null. Declared as an extension method, unlike FindBestMax.
        /// </summary>
        public static T FindBestMin<T>(this IEnumerable<T> data, PriorityDelegate<T> func) where T : class
        {
            T best = null;
            float priority = float.MaxValue;
            foreach (T thing in data)
            {
                float val = func(thing);
                if (val < priority)
                {
                    priority = val;
                    best = thing;
                }
            }
            return best;
        }

        /// <summary>
        /// demandLists holds one list per pick, each indexed by item, and every list needs at least
        /// demandLists[0].Count entries. For each item the method takes the highest and
        /// second-highest positive demand across picks, then chooses the item with the largest gap
        /// between them. It returns that item's top pick and sets desiredItemIndex. Example: item 0
        /// with demands [5, 3, 1] has gap 2 and item 1 with [4, 0, 0] has gap 4, so the result is
        /// pick 0 with desiredItemIndex 1.
        /// </summary>
        public static int GetMostObviousAllocation(List<float>[] demandLists, out int desiredItemIndex)
        {
            desiredItemIndex = -1;
            
            int length = demandLists[0].Count;
            if (length == 0)
            {
                return -1;
            }
            // highest notch in demand

            float highestDifference = float.MinValue;
            int highestDemandIndex = -1;
            int highestPickIndex = -1;

            // for each item
            for (int i = 0; i < length; i++)
            {
                // for each pick valid pick
                float highestForPick = 0;
                // Both start at 0, so non-positive demands are ignored. If an item has no demand
                // above 0, its gap is 0 and its pick index stays -1, which is what gets returned
                // if that item is chosen. Equal top demands, such as [3, 3], give a gap of 0.
                float secondHighestForPick = 0;
                int highestPickForPickIndex = -1;
                for (int z = 0; z < demandLists.Length; z++)
                {
                    float demand = demandLists[z][i];
                    if (demand > highestForPick)
                    {
                        secondHighestForPick = highestForPick;
                        highestForPick = demand;
                        highestPickForPickIndex = z;
                    }
                    else if (demand > secondHighestForPick)
                    {
                        secondHighestForPick = demand;
                    }
                }
                // find the difference between highest and second highest
                float highestNotch = highestForPick - secondHighestForPick;
                // The strict comparison keeps the earliest item among equal gaps.
                if (highestNotch > highestDifference)
                {
                    highestDifference = highestNotch;
                    highestDemandIndex = i;
                    highestPickIndex = highestPickForPickIndex;
                }
            }

            if (highestDemandIndex == -1)
            {
                return -1;
            }

            desiredItemIndex = highestDemandIndex;
            return highestPickIndex;
        }

        // finds lowest value
        public static float FindMinimum<T>(IEnumerable<T> items,  PriorityDelegate<T> func)
        {
            // An empty sequence returns float.MaxValue, which callers must treat as no result.
            float minimum = float.MaxValue;
            foreach (T obj in items)
            {
                float val = func(obj);
                if (val < minimum)
                {
                    minimum = val;
                }
            }
            return minimum;
        }

        public static int FindMinimum<T>(IEnumerable<T> items, IntDelegate<T> func)
        {
            // An empty sequence returns int.MaxValue.
            int minimum = int.MaxValue;
            foreach (T obj in items)
            {
                int val = func(obj);
                if (val < minimum)
                {
                    minimum = val;
                }
            }
            return minimum;
        }

        // finds highest value
        public static float FindMaximum<T>(IEnumerable<T> items, PriorityDelegate<T> func)
        {
            // An empty sequence returns float.MinValue, which callers must treat as no result.
            float maximum = float.MinValue;
            foreach (T obj in items)
            {
                float val = func(obj);
                if (val > maximum)
                {
                    maximum = val;
                }
            }
            return maximum;
        }

        public static int FindMaximum<T>(IEnumerable<T> items, IntDelegate<T> func)
        {
            // An empty sequence returns int.MinValue.
            int maximum = int.MinValue;
            foreach (T obj in items)
            {
                int val = func(obj);
                if (val > maximum)
                {
                    maximum = val;
                }
            }
            return maximum;
        }
    }
}
