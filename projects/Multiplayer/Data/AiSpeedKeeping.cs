/*
 * Three speed thresholds below a limit, each the larger of a fraction of the limit and a fixed
 * offset below it, so near low limits the fraction governs. For a limit of 10: the hold start is
 * max(9, 9.7) = 9.7, the power start is max(6, 9.4) = 9.4, and the power end is max(8, 9.85) =
 * 9.85.
 */
using System;

namespace Multiplayer.Data
{
    public static class AiSpeedKeeping
    {
        public const double PowerStartFraction = 0.6;
        public const double PowerEndFraction = 0.8;
        public const double PowerStartBelow = 0.6;
        public const double PowerEndBelow = 0.15;
        public const double HoldBelow = 0.3;
        public const double HoldFraction = 0.9;

        public static double HoldStart(double limit)
        {
            return Math.Max(HoldFraction * limit, limit - HoldBelow);
        }

        public static double PowerStart(double limit)
        {
            return Math.Max(PowerStartFraction * limit, limit - PowerStartBelow);
        }

        public static double PowerEnd(double limit)
        {
            return Math.Max(PowerEndFraction * limit, limit - PowerEndBelow);
        }
    }
}
