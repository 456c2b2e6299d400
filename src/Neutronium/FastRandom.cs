/*
 * Deterministic pseudo-random generator. Each call runs an integer hash over the previous output
 * and stores the result as the new state, so the same seed always gives the same sequence.
 * Instance methods keep that state in a field, while the static overloads keep it in a
 * caller-owned seed passed by ref.
 */
namespace Neutronium
{
    public class FastRandom
    {
        private uint last;

        public FastRandom(uint seed)
        {
            last = seed;
        }

        public FastRandom(int seed)
        {
            last = (uint)seed;
        }

        private FastRandom()
        {
        }

        public void Seed(int seed)
        {
            last = (uint)seed;
        }

        // return random numner
        public uint Next()
        {
            uint num = Hash(last);
            last = num;
            return num;
        }

        /// <summary>
        /// x must be positive; the result runs from 0 to x - 1.
        /// </summary>
        public int Range(int x)
        {
            uint num = Next();
            return (int)(num % x);
        }

        /// <summary>
        /// Includes both ends: Range(2, 5) uses mod 4 and returns 2 to 5.
        /// </summary>
        public int Range(int min, int max)
        {
            int mod = max + 1 - min;
            uint num = Next();
            return ((int)(num % mod)) + min;
        }

        /// <summary>
        /// Excludes max: RangeEx(2, 5) uses mod 3 and returns 2 to 4.
        /// </summary>
        public int RangeEx(int min, int max)
        {
            int mod = max - min;
            uint num = Next();
            return ((int)(num % mod)) + min;
        }

        /// <summary>
        /// Only 5000 distinct steps, so values run from 0 up to 0.9998 and never reach 1.
        /// </summary>
        public float NextFloat()
        {
            uint num = Next();
            uint n = num % 5000;
            return (float)n / 5000;
        }

        /// <summary>
        /// Two-decimal steps with max excluded: Range(1f, 2.5f) gives m = 150 and values from 1.00
        /// to 2.49.
        /// </summary>
        public float Range(float min, float max)
        {
            int m = (int)((max - min) * 100);
            uint num = Next();
            return (num % m) / 100f + min;
        }

        private const uint HashMix1 = 2127912214;
        private const uint HashMix2 = 3345072700;
        private const uint HashMix3 = 374761393;
        private const uint HashMix4 = 3550635116;
        private const uint HashMix5 = 4251993797;
        private const uint HashMix6 = 3042594569;

        /// <summary>
        /// Six add or xor steps combined with shifts. The state is only ever replaced by this
        /// function's output.
        /// </summary>
        private static uint Hash(uint a)
        {
            a = (a + HashMix1) + (a << 12);
            a = (a ^ HashMix2) ^ (a >> 19);
            a = (a + HashMix3) + (a << 5);
            a = (a + HashMix4) ^ (a << 9);
            a = (a + HashMix5) + (a << 3);
            a = (a ^ HashMix6) ^ (a >> 16);
            return a;
        }

        public static uint Next(ref uint seed)
        {
            uint num = Hash(seed);
            seed = num;
            return num;
        }

        public static int Range(int x, ref uint seed)
        {
            uint num = Hash(seed);
            seed = num;
            return (int)(num % x);
        }

        public static int Range(int min, int max, ref uint seed)
        {
            int mod = max + 1 - min;
            uint num = Hash(seed);
            seed = num;
            return ((int)(num % mod)) + min;
        }

        public static int RangeEx(int min, int max, ref uint seed)
        {
            int mod = max - min;
            seed = Hash(seed);
            return ((int)(seed % mod)) + min;
        }

        public static float NextFloat(ref uint seed)
        {
            seed = Hash(seed);
            uint n = seed % 5000;
            return (float)n / 5000;
        }

        /// <summary>
        /// Although this is an instance method, it reads and advances only the passed seed, never
        /// this instance's state.
        /// </summary>
        public float Range(float min, float max, ref uint seed)
        {
            int m = (int)((max - min) * 100);
            seed = Hash(seed);
            return (seed % m) / 100f + min;
        }
    }
}
