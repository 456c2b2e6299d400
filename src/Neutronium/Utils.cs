using System;
using System.Collections.Generic;

namespace Neutronium
{
    /// <summary>
    /// Summary of assorted utilities and eye candy required to make C# a more interesting language
    /// </summary>
    public static class Utils
    {
        #region Maths////////////////////////////////////////////////////////////////

        /// <summary>
        /// Calculates ceil(numerator/divisor) using integer arithmetic
        /// </summary>
        /// <param name="numerator"></param>
        /// <param name="divisor"></param>
        /// <returns></returns>
        public static int DivideRoundingUp(this int numerator, int divisor)
        {
            // Adding divisor-1 before integer division rounds up: 7 and 3 give 9/3 = 3.
            return ((numerator + divisor - 1)/ divisor);
        }
        
        /// <summary>
        /// Calculates ceil(numerator/divisor)
        /// </summary>
        /// <param name="numerator"></param>
        /// <param name="divisor"></param>
        /// <returns></returns>
        public static int DivideRoundingUp(int numerator, double divisor)
        {
            double result = numerator / divisor;

            // Truncate goes toward zero, so a negative result such as -2.5 becomes -2, which is
            // already its ceiling and is not incremented. 7/2.0 = 3.5 gives 4.
            int intResult = (int)Math.Truncate(result);

            if(result - intResult > 0)
            {
                ++intResult;
            }

            return intResult;
        }

        
        public static int DivideRoundingUp(double numerator, double divisor)
        {
            double result = numerator / divisor;

            int intResult = (int)Math.Truncate(result);

            if (result - intResult > 0)
            {
                ++intResult;
            }

            return intResult;
        }

        /// <summary>
        /// Finds the roots of the quadratic equation a*x*x + b*x + c = 0
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param>
        /// <param name="c"></param>
        /// <param name="root1"></param>
        /// <param name="root2"></param>
        public static void QuadraticRoot(double a, double b, double c, out double root1, out double root2)
        {
            // http://en.wikipedia.org/wiki/Quadratic_equation

            double discriminant = b * b - 4 * a * c;

            // assume real arithmetic only
            double root = Math.Sqrt(discriminant);

            double denominator = 2 * a;

            // Root1 takes +sqrt and root2 takes -sqrt, so for positive a, root1 >= root2.
            root1 = (-b + root) / denominator;
            root2 = (-b - root) / denominator;
        }


        public static void QuadraticRoot(float a, float b, float c, out float root1, out float root2)
        {
            // http://en.wikipedia.org/wiki/Quadratic_equation
            // I'm going to assume we only want real numbers!

            float discriminant = b * b - 4 * a * c;

            // assume real arithmetic
            var root = (float)Math.Sqrt(discriminant);

            float denominator = 2 * a;

            root1 = (-b + root) / denominator;
            root2 = (-b - root) / denominator;
        }


        /// <summary>
        /// Roots 3 and -1 give 3. Roots 1 and 4 give 1.
        /// </summary>
        public static double SmallestPositiveQuadraticRoot(double a, double b, double c)
        {
            // http://en.wikipedia.org/wiki/Quadratic_equation

            QuadraticRoot(a, b, c, out var root1, out var root2);

            // if one is -ve and the other +ve, return the +ve one
            if (root1 >= 0 && root2 < 0)
            {
                return root1;
            }

            // otherwise return the lowest
            if (root1 <= root2 && root1 >= 0)
            {
                return root1;
            }

            return root2;
        }

        //////////////////////////////////////////////////////////////////////////////
        #endregion

        #region Conditional //////////////////////////////////////////////////////////

        public static IEnumerable<T> Filter<T>(IEnumerable<T> items,Predicate<T> choose)
        {
            // Deferred by yield: choose runs during enumeration, once per pass, not when Filter is
            // called.
            foreach(T item in items)
            {
                if(choose(item))
                    yield return item;
            }
        }



        /// <summary>
        /// Simply counts the number of times a given delegate returns true
        /// </summary>
        public static int Count<T>(IEnumerable<T> items, Predicate<T> match)
        {
            int count = 0;
            foreach(T item in items)
            {
                if(match(item))
                    ++count;
            }

            return count;
        }

        //////////////////////////////////////////////////////////////////////////////
        #endregion

        #region Bitwise //////////////////////////////////////////////////

        public static int Clamp(int x, int min, int max)
        {
            // Clamp x to be between min and max, inclusive
            // Min and max values are thereby clamped to the min and max but unchanged themselves
            if (x < min)
            {
                return min;
            }

            if (x > max)
            {
                return max;
            }

            return x;
        }

        
        public static uint Clamp(uint x, uint min, uint max)
        {
            // Clamp x to be between min and max, inclusive
            // Min and max values are thereby clamped to the min and max but unchanged themselves
            if (x < min)
            {
                return min;
            }

            if (x > max)
            {
                return max;
            }

            return x;
        }



        public static float Clamp(float x, float min, float max)
        {
            // Clamp x to be between min and max, inclusive
            // Min and max values are thereby clamped to the min and max but unchanged themselves
            if (x < min)
            {
                return min;
            }
            
            if(x > max)
            {
                return max;
            }
            
            return x;
        }


        public static double Clamp(double x, double min, double max)
        {
            // Clamp x to be between min and max, inclusive
            // Min and max values are thereby clamped to the min and max but unchanged themselves
            if (x < min)
            {
                return min;
            }

            if (x > max)
            {
                return max;
            }

            return x;
        }

        public static short Clamp(short x, short min, short max)
        {
            // Clamp x to be between min and max, inclusive
            // Min and max values are thereby clamped to the min and max but unchanged themselves
            if (x < min)
            {
                return min;
            }

            if (x > max)
            {
                return max;
            }

            return x;
        }

        public static ushort Clamp(ushort x, ushort min, ushort max)
        {
            // Clamp x to be between min and max, inclusive
            // Min and max values are thereby clamped to the min and max but unchanged themselves
            if (x < min)
            {
                return min;
            }

            if (x > max)
            {
                return max;
            }

            return x;
        }

        public static void Swap<T>(ref T first, ref T second)
        {
            T temp = first;
            first = second;
            second = temp;
        }

        public static bool IsOdd(this int x)
        {
            // Works for negatives too: -3 & 1 is 1.
            return (x & 1) > 0;
        }

        public static bool IsEven(this int x)
        {
            return (x & 1) == 0;
        }

        public static bool IsOdd(uint x)
        {
            return (x & 1U) != 0U;
        }

        public static bool IsEven(uint x)
        {
            return (x & 1U) == 0U;
        }

        /// <summary>
        /// Tests if mask is a subset of val
        /// </summary>
        /// <param name="val"></param>
        /// <param name="mask"></param>
        /// <returns></returns>
        public static bool BitSet(int val, int mask)
        {
            // A zero mask is always a subset. For val 0b1011 and mask 0b0011 the result is true.
            return (val & mask) == mask;
        }

        /// <summary>
        /// Colours are packed ARGB. Param at or beyond 0 or 1 returns an input unchanged.
        /// </summary>
        public static int BlendColors(int c1, int c2, float param)
        {
            // argb

            if (param <= 0)
            {
                return c1;
            }

            if (param >= 1)
            {
                return c2;
            }

            int r1 = (c1 & 0x00ff0000) >> 16;
            int g1 = (c1 & 0x0000ff00) >> 8;
            int b1 = (c1 & 0x000000ff);
            // Shift first, then mask, because >> on int keeps the sign bit.
            int a1 = (c1 >> 24) & 0x000000ff;

            int r2 = (c2 & 0x00ff0000) >> 16;
            int g2 = (c2 & 0x0000ff00) >> 8;
            int b2 = (c2 & 0x000000ff);
            int a2 = (c2 >> 24) & 0x000000ff;

            // Channels truncate: halfway between 0 and 255 gives 127.
            int r = (int)((r1 * (1 - param)) + (r2 * param));
            int g = (int)((g1 * (1 - param)) + (g2 * param));
            int b = (int)((b1 * (1 - param)) + (b2 * param));
            int a = (int)((a1 * (1 - param)) + (a2 * param));

            // An alpha of 128 or more sets the sign bit, so the result is negative.
            int result = (b) | (g << 8) | (r << 16) | (a << 24);

            return result;
        }

        //////////////////////////////////////////////////////////////////////

        #region Clamping  ////////////////////////////////////////////////////
        public static void ClampMin(ref int val, int min)
        {
            if(val < min)
            {
                val = min;
            }
        }

        public static void ClampMin(ref float val, float min)
        {
            if (val < min)
            {
                val = min;
            }
        }

        public static void ClampMin(ref double val, double min)
        {
            if (val < min)
            {
                val = min;
            }
        }

        public static void ClampMin(ref long val, long min)
        {
            if (val < min)
            {
                val = min;
            }
        }

        public static void ClampMax(ref int val, int max)
        {
            if(val > max)
            {
                val = max;
            }
        }

        public static void ClampMax(ref float val, float max)
        {
            if (val > max)
            {
                val = max;
            }
        }

        public static void ClampMax(ref double val, double max)
        {
            if (val > max)
            {
                val = max;
            }
        }

        public static void ClampMax(ref long val, long max)
        {
            if (val > max)
            {
                val = max;
            }
        }

        #endregion   //Clamping        ////////////////////////////////////////////

        #region Containers ///////////////////////////////////////////////////////

        /// <summary>
        /// Each new item is compared against the first item of every bucket seen so far, with the
        /// new item passed first to func. Buckets keep first-appearance order. Cost grows with
        /// items times buckets.
        /// </summary>
        public static List<Pair<T, int>> CountTypes<T>(IEnumerable<T> items, Matches<T> func)
        {
            var result = new List<Pair<T, int>>();

            foreach(T item in items)
            {
                bool added = false;
                foreach(Pair<T, int> data in result)
                {
                    if(func(item, data.first))
                    {
                        // Incrementing in place changes the stored pair, which relies on Pair
                        // being a reference type inside the list.
                        ++data.second;
                        added = true;
                        break;
                    }
                }

                if(!added)
                {
                    result.Add(new Pair<T, int>(item, 1));
                }
            }

            return result;
        }
        #endregion

        
        public static List<List<T>> Group<T>(this IEnumerable<T> items, Matches<T> func)
        {
            var result = new List<List<T>>();

            foreach (T v in items)
            {
                // Check if any lists match the item
                List<T> matchingList = result.Find(x => func(x[0], v));

                // If no match, create a new list of the item
                if (matchingList == null)
                {
                    matchingList = new List<T>();
                    result.Add(matchingList);
                }

                // Add item to list
                matchingList.Add(v);
            }

            return result;
        }

        /// <summary>
        /// Count the number of unique items in a collection
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="items"></param>
        /// <returns></returns>
        public static int CountUnique<T>(IEnumerable<T> items)
        {
            var result = new List<T>();

            foreach(T item in items)
            {
                // Uses default equality through List.Contains, so cost grows with the square of
                // the count.
                if (!result.Contains(item))
                {
                    result.Add(item);
                }
            }

            return result.Count;
        }

        
        /// <summary>
        /// Tens are always repeated X, so 14 gives XIV and 40 gives XXXX. Zero gives an empty
        /// result.
        /// </summary>
        public static string IntToRoman(uint n)
        {
            string result = string.Empty;

            while (n >= 10)
            {
                result += "X";
                n -= 10;
            }

            switch (n)
            {
                   case 0:
                        break;
                    case 1:
                        result += "I";
                        break;
                    case  2:
                        result += "II";
                        break;
                    case  3:
                        result += "III";
                        break;
                    case  4:
                        result += "IV";
                        break;
                    case 5:
                        result += "V";
                        break;
                    case 6:
                        result += "VI";
                        break;
                    case 7:
                        result += "VII";
                        break;
                    case 8:
                        result += "VIII";
                        break;
                    case 9:
                        result += "IX";
                        break;
            }

            return result;
        }

        
        /// <summary>
        /// Iterates over the addItems collection and adds items to baseList if doesn't already exist
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="baseList"></param>
        /// <param name="addItems"></param>
        public static void AddNonExistingItems<T>(List<T> baseList, IEnumerable<T> addItems)
        {
            foreach (T item in addItems)
            {
                // Default equality. Duplicates within addItems are also added only once.
                if (!baseList.Contains(item))
                {
                    baseList.Add(item);
                }
            }
            
        }

        public static List<int> ListToIndices<T>(List<T> bigList, List<T> itemList)
        {
            var result = new List<int>(itemList.Count);

            foreach(T item in itemList)
            {
                // IndexOf returns the first match, or -1 when the item is absent.
                result.Add(bigList.IndexOf(item));
            }

            return result;
        }

        public static List<T> IndicesToList<T>(List<T> bigList, List<int> indices)
        {
            var result = new List<T>(indices.Count);

            foreach(int index in indices)
            {
                // Throws for -1 or any index outside bigList.
                result.Add(bigList[index]);
            }

            return result;
        }

        internal static System.Collections.BitArray ResizeBitArray(System.Collections.BitArray oldArray, int newSize)
        {
            var result = new System.Collections.BitArray(newSize);

            // copy old values
            int n = newSize < oldArray.Length ? newSize : oldArray.Length;
            for(int i = 0; i < n; ++i)
            {
                result[i] = oldArray[i];
            }

            return result;
        }

       

        /// <summary>
        /// Steps to the next round value sized by the leading digit. For divisor 10: 150 gives 160,
        /// 320 gives 350, 700 gives 800. The result is capped at max. A smartDivisor of 0 throws.
        /// </summary>
        public static int SmartSpinnerIncrement(int current, int max, int smartDivisor)
        {
            // special check for 0
            if (current == 0)
            {
                // From zero the step is 1, or stays 0 when max is not positive.
                return max > 0 ? 1 : 0;
            }

            string s = current.ToString();

            char firstChar = s[0];
            int numDigits = s.Length;

            int interval;

            if (firstChar == '1')        // our hops are multiples of 20
            {
                interval = (2 * (int)Math.Pow(10, numDigits - 1));
            }
            else if (firstChar < '5')   // our hops are multiples of 50
            {
                interval = (5 * (int)Math.Pow(10, numDigits - 1));
            }
            else                        // our hops are multiples of 100
            {
                interval = (1 * (int)Math.Pow(10, numDigits));
            }

            int smartInterval = interval / smartDivisor;
            // Keeps the step at least 1 when the divisor exceeds the interval.
            if (smartInterval == 0)
            {
                smartInterval = 1;
            }

            int result;
            // for following calcs, return true if it is just after a step number e.g. 320
            if (current % smartInterval == 0)
            {
                // then "next" step need to be this plus smartDivisor, even though current is a step number
                result = current + smartInterval;
            }
            else
            {
                result = (current / smartInterval) * smartInterval + smartInterval;
            }

            if (result > max)
            {
                result = max;
            }

            return result;

        }


        public static int SmartSpinnerDecrement(int current, int min, int smartDivisor)
        {
            if (current <= min)
                return min;

            // The band is taken from current-1, so stepping down from a boundary uses the finer
            // band below. With divisor 10, 100 reads as 99, steps by 10 and gives 90. Reading 100
            // itself would step by 20 and give 80.
            string s = (current - 1).ToString();


            char firstChar = s[0];
            int numDigits = s.Length;

            int interval = 0;

            if (firstChar == '1')        // our hops are multiples of 20
                interval = (2 * (int)Math.Pow(10, numDigits - 1));
            else if (firstChar < '5')   // our hops are multiples of 50
                interval = (5 * (int)Math.Pow(10, numDigits - 1));
            else                        // our hops are multiples of 100
                interval = (1 * (int)Math.Pow(10, numDigits));

            int smartInterval = interval / smartDivisor;

            if (smartInterval == 0)
                smartInterval = 1;

            int result;
            // for following calcs, return true if it is just after a step number e.g. 320
            if (current % smartInterval == 0)
            {
                // then "next" step need to be this minus smartInterval, even though current is a step number
                result = current - smartInterval;
            }
            else
            {
                result = (current / smartInterval) * smartInterval;
            }


            // Clamping to min keeps the result from crossing below the floor.
            if (result < min)
                result = min;

            return result;

        }
        #endregion

    }
}
