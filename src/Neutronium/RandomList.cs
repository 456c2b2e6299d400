/*
 * Weighted random picker that holds items in one list and their integer weights in a parallel
 * list. Callers pass a random number below PickMax to Pick, which walks the cumulative weights to
 * choose an item. Weights can be set, scaled or increased afterwards, either by item or by index.
 */
using System;
using System.Collections.Generic;

namespace Neutronium
{
    class RandomList<T> where T : class
    {
        List<int> weights;
        List<T> items;

        /// <summary>
        /// Cleared by AddItemAt, so AddItem cannot append once items have been placed by index.
        /// </summary>
        private bool canAddItem = true;

        public RandomList(int s)
        {
            weights = new List<int>(s);
            items = new List<T>(s);
        }

        public RandomList()
        {
            weights = new List<int>();
            items = new List<T>();
        }

        public int AddItem(T i, int p)
        {
            if (!canAddItem)
                throw new ApplicationException("Can't use AddItem after using AddItemAt");
            items.Add(i);
            weights.Add(p);
            return items.Count - 1;
        }

        /// <summary>
        /// Pads with null items of weight 0 up to index, then fills that slot, so placing at 3 in
        /// an empty list creates slots 0 to 3.
        /// </summary>
        public void AddItemAt(T i, int p, int index)
        {
            while (index >= items.Count)
            {
                items.Add(null);
                weights.Add(0);
            }

            items[index] = i;
            weights[index] = p;

            canAddItem = false;
        }

        /// <summary>
        /// Weights at or below 0 are never picked and are never subtracted. Example with weights
        /// [3, 0, 5] and number 4: slot 0 fails and the number drops to 1, slot 1 is skipped, and
        /// slot 2 is picked. A number not below the positive total, or any number when no weight is
        /// positive, falls back to items[randomNumber % Length], which can be a null padding slot.
        /// </summary>
        public T Pick(uint randomNumber)
        {
            int max = 0;
            foreach (int val in weights)
            {
                if (val > 0)
                    max += val;
            }

            if (max > 0)
            {
                for (int i = 0; i < items.Count; i++)
                {
                    if (randomNumber < weights[i])
                    {
                        return items[i];
                    }
                    if (weights[i] > 0)
                        randomNumber -= (uint)weights[i];
                }
            }            
            return items[(int)(randomNumber % (uint)items.Count)];
        }
        
        /// <summary>
        /// Sum of positive weights, which is the exclusive bound for Pick. When no weight is
        /// positive, it is Length - 1 instead.
        /// </summary>
        public int PickMax
        {
            get
            {
                int pick = 0;
                for (int i = 0; i < items.Count; i++)
                {
                    if (weights[i] > 0)
                        pick += weights[i];
                }
                if (pick == 0)
                    pick = items.Count - 1;
                return pick;
            }

        }

        /// <summary>
        /// The item must be in the list; IndexOf finds the first equal one.
        /// </summary>
        public void SetProbability(T item, int newProb)
        {
            weights[items.IndexOf(item)] = newProb;
        }

        public void SetProbabilityAt(int index, int newProb)
        {
            weights[index] = newProb;
        }

        public void MultiplyProbability(T item, double amount)
        {
            var index = items.IndexOf(item);
            // The cast truncates, so a weight of 5 multiplied by 0.5 becomes 2.
            weights[index] = (int)(weights[index] * amount);
        }

        public void MultiplyProbabilityAt(int index, double amount)
        {
            weights[index] = (int)(weights[index] * amount);
        }

        public void AddProbability(T item, int amount)
        {
            var index = items.IndexOf(item);
            weights[index] += amount;
        }

        public void AddProbabilityAt(int index, int amount)
        {
            weights[index] += amount;
        }

        public int Length
        {
            get { return items.Count; }
        }

        public int NumSelectable
        {
            get
            {
                int num = 0;
                for (int i = 0; i < items.Count; i++)
                {
                    if (weights[i] > 0)
                        num++;
                }
                return num;
            }
        }

        public T GetItem(int n)
        {
            return items[n];
        }

        public int GetProbability(int n)
        {
            return weights[n];
        }
    }
}
