namespace RouteManager2.SignalManager {
    using System;

    /// <summary>
    /// Stateless hashing and value ("smooth") noise that <see cref="SignalLampPower"/> draws on. The
    /// same inputs always give the same result, so everything keyed on a track position and the clock
    /// is reproducible.
    /// </summary>
    internal static class SignalLampNoise {
        /// <summary>
        /// Mixes a 32 bit word with no state, so the same input always gives the same output.
        /// </summary>
        internal static uint Mix(uint x) {
            x ^= x >> 16;
            x *= 0x7FEB352Du;
            x ^= x >> 15;
            x *= 0x846CA68Bu;
            x ^= x >> 16;
            return x;
        }

        /// <summary>Truncates a whole-valued double onto the 32 bit grid <see cref="Mix"/> works on.</summary>
        internal static uint Wrap(double whole) {
            // Going through long makes negative values wrap modulo 2^32 rather than depend on a
            // direct double-to-uint cast: -1 gives 4294967295.
            return (uint)(long)whole;
        }

        /// <summary>
        /// One draw in <c>[0, 1)</c> keyed on the seed, its layer, one grid index and a sub-key. No state,
        /// so the same inputs always give the same draw.
        /// </summary>
        internal static double Rnd(uint seed, uint layer, double n, uint k) {
            // Multiplication binds tighter than xor, so the layer is scaled before it is folded
            // into the seed; the sub-key is added after the grid index is mixed in.
            uint hash = Mix(Mix(Mix(seed ^ layer * 0x9E3779B9u) ^ Wrap(n)) + k);
            // The largest hash, 4294967295, divides to just below 1, so a draw never reaches 1.
            return hash / 4294967296.0;
        }

        /// <summary>
        /// The layer at time <paramref name="t"/> and rate <paramref name="rate"/>, smoothstep-eased
        /// between the two nearest grid points.
        /// </summary>
        internal static double ValueNoise(uint seed, uint layer, double t, double rate) {
            double g = t * rate;
            double flor = Math.Floor(g);
            double u = g - flor;
            double v0 = Rnd(seed, layer, flor, 0);
            double v1 = Rnd(seed, layer, flor + 1.0, 0);
            // The smoothstep weight 3u² − 2u³ has zero slope at whole grid points, so the curve
            // has no corners there. It stays between v0 and v1, hence in [0, 1).
            return v0 + (v1 - v0) * (u * u * (3.0 - 2.0 * u));
        }

        /// <summary>
        /// Interpolates linearly between two levels.
        /// </summary>
        internal static double Lerp(double low, double high, double u) {
            return low + (high - low) * u;
        }

        /// <summary>
        /// The seed for a lamp, from its track position rounded to the centimetre.
        /// </summary>
        internal static uint Seed(double trackPosition) {
            // Adding 0.5 before Floor rounds to the nearest centimetre: 12.3456 m gives 1235, so
            // positions within one centimetre share a seed.
            return Mix(Wrap(Math.Floor(trackPosition * 100.0 + 0.5)));
        }

        /// <summary>Whether both the clock and the position are finite.</summary>
        internal static bool Finite(double sharedClock, double trackPosition) {
            return !double.IsNaN(sharedClock) && !double.IsInfinity(sharedClock) &&
                !double.IsNaN(trackPosition) && !double.IsInfinity(trackPosition);
        }
    }
}
