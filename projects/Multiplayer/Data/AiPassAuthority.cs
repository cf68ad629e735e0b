/*
 * Checks a train's position against a pass authority. Placed detects a jump in the front position
 * larger than motion can explain. Judge then sorts the distance to the signal into an occasion,
 * checking in this order: stale or placed, crossed, short, crossing, and crossed earlier.
 */
using System;

namespace Multiplayer.Data
{
    public static class AiPassAuthority
    {
        public const double ReachMetres = 1500.0;
        public const double PlacedBeyondMetres = 20.0;

        /// <summary>
        /// A jump counts when it exceeds speed times elapsed time plus 20 m. At 10 with 1 s elapsed
        /// the allowance is 30, so a 50 m jump counts. A NaN or infinite position gives false, and
        /// negative or NaN elapsed time counts as 0.
        /// </summary>
        public static bool Placed(double lastFront, double front, double speed, double elapsedSeconds)
        {
            if (double.IsNaN(lastFront) || double.IsNaN(front)
                || double.IsInfinity(lastFront) || double.IsInfinity(front))
                return false;
            double elapsed = double.IsNaN(elapsedSeconds)
                ? 0
                : Math.Max(0, elapsedSeconds);
            double allowance = Math.Abs(speed) * elapsed + PlacedBeyondMetres;
            return Math.Abs(front - lastFront) > allowance;
        }

        public static AiPassOccasion Judge(
            double metresToSignal,
            bool seenShort,
            bool crossed,
            bool atTheSignal,
            bool placed)
        {
            if (placed || double.IsNaN(metresToSignal) || double.IsInfinity(metresToSignal))
                return AiPassOccasion.Stale;
            // Once crossed, only a signal still within 20 m ahead, or already behind, gives
            // Beyond.
            if (crossed)
                return metresToSignal <= PlacedBeyondMetres
                    ? AiPassOccasion.Beyond
                    : AiPassOccasion.Stale;
            if (metresToSignal > 0)
                return metresToSignal <= ReachMetres ? AiPassOccasion.Short : AiPassOccasion.Stale;
            // A signal at or behind the front is Crossing only if it was first seen short.
            if (seenShort)
                return AiPassOccasion.Crossing;
            return atTheSignal ? AiPassOccasion.CrossedEarlier : AiPassOccasion.Stale;
        }
    }
}
