using System;

namespace DorlaLix.Core
{
    /// <summary>
    /// SplitMix64: seeded, small and the same everywhere. For catches and shinies only;
    /// the tank simulation draws nothing.
    /// </summary>
    public sealed class Rng
    {
        private ulong _state;

        public Rng(ulong seed)
        {
            _state = seed;
        }

        private ulong Next()
        {
            ulong z = _state += 0x9E3779B97F4A7C15UL;
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
            return z ^ (z >> 31);
        }

        /// <summary>Uniform in [0,1): 53 bits, so never 1.0 and safe as list[(int)(Next01() * Count)].</summary>
        public double Next01() => (Next() >> 11) * (1.0 / (1UL << 53));

        /// <summary>Standard normal, by Box-Muller.</summary>
        public double NextGaussian()
        {
            double u = 1.0 - Next01();     // (0,1], so the log is finite
            return Math.Sqrt(-2.0 * Math.Log(u)) * Math.Cos(2.0 * Math.PI * Next01());
        }
    }
}
