using System;

namespace CyvaNex
{
    /// <summary>
    /// System.Random with float and bool helpers.
    /// </summary>
    public class DXRandom : Random
    {
        [ThreadStatic]
        static DXRandom _Global;

        /// <summary>
        /// One generator per thread, created on first use (a ThreadStatic initializer would run on
        /// the first thread only).
        /// </summary>
        public static DXRandom Global
        {
            get
            {
                if (_Global == null) _Global = new DXRandom();
                return _Global;
            }
        }

        public DXRandom() { }
        public DXRandom(int seed) : base(seed) { }

        /// <summary>
        /// A value from 0 up to, never reaching, 1. Built from 24 random bits, as a float cast of
        /// NextDouble can round up to 1.
        /// </summary>
        public float NextFloat() { return Next(1 << 24) * (1f / (1 << 24)); }

        public float NextFloat(float min, float max) { return min + NextFloat() * (max - min); }

        /// <summary>
        /// A value from -1 up to, never reaching, 1.
        /// </summary>
        public float NextFloatSigned() { return NextFloat() * 2 - 1; }

        public bool NextBool() { return Next(2) == 0; }
    }
}
