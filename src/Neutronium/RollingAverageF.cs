/*
 * Keeps the last Length float samples in a circular buffer together with a running total, so
 * reading Average costs O(1).
 */
using System;

namespace Neutronium
{
    [Serializable]
    class RollingAverageF
    {
        private float _total;

        private int _numSamples;

        protected float[] samples;

        private int current;

        public RollingAverageF(int size)
        {
            samples = new float[size];
        }

        public int Length
        {
            get { return samples.Length; }
        }

        public float Total
        {
            get { return _total; }
        }

        public int NumSamples
        {
            get { return _numSamples; }
        }

        public float Average
        {
            get { return _numSamples == 0 ? 0 : _total / _numSamples; }
        }

        public float LastValue
        {
            get { return samples[current]; }
        }

        public void AddValue(float val)
        {
            // Advances before writing, so current always holds the newest sample. The subtraction
            // removes the overwritten sample, which is 0 until the buffer fills. With size 3,
            // adding 2, 4, 6 then 8 leaves a total of 18 and an Average of 6.
            current = (current + 1) % samples.Length;
            _total -= samples[current];
            samples[current] = val;
            _total += val;
            if (_numSamples < samples.Length)
                _numSamples++;
        }

        /// <summary>
        /// n = 0 gives the newest value and n = 1 the one before it; n should be at most Length.
        /// </summary>
        public float GetPreviosValue(int n)
        {
            int pos = (current + Length - n) % Length;
            return samples[pos];
        }
    }
}
