/*
 * Works out which rail each axle of a train is on and what stretch of rail 0, the signalling rail,
 * the train covers. The span helpers scan parallel lists of axle positions and rails, reading only
 * up to the shorter list and skipping axles that are off rail 0 or at non-finite positions.
 * TryGetHeldSpan narrows the result of TryGetRail0Span. RailAt places one axle on a rail, given
 * how much of the train a report put on rail 0.
 */
using System;
using System.Collections.Generic;
using Rail0Extent = Multiplayer.Data.TrainRail0Part;

namespace RouteManager2.SignalManager
{
    public static class RailOccupancy
    {
        public const int SignallingRail = 0;

        /// <summary>
        /// Slack added to each end of a partial rail-0 span, so an axle just past the reported edge
        /// still counts as on rail 0.
        /// </summary>
        public const double PartTolerance = 0.05;

        /// <summary>
        /// A null list counts as all on rail 0, and so does an empty one.
        /// </summary>
        public static bool AllOnRail0(IList<int> axleRails)
        {
            if (axleRails == null) return true;
            for (int i = 0; i < axleRails.Count; i++)
            {
                if (axleRails[i] != SignallingRail) return false;
            }
            return true;
        }

        public static bool TryGetRail0Span(
            IList<double> axlePositions,
            IList<int> axleRails,
            out double rear,
            out double front)
        {
            // The bounds start inverted so the first usable axle sets both ends; if no axle
            // qualifies they stay crossed, and the check below returns false with NaN bounds.
            rear = double.PositiveInfinity;
            front = double.NegativeInfinity;
            if (axlePositions == null || axleRails == null)
            {
                return false;
            }
            int count = Math.Min(axlePositions.Count, axleRails.Count);
            for (int i = 0; i < count; i++)
            {
                double p = axlePositions[i];
                if (axleRails[i] != SignallingRail || double.IsNaN(p) || double.IsInfinity(p))
                {
                    continue;
                }
                rear = Math.Min(rear, p);
                front = Math.Max(front, p);
            }
            if (front < rear)
            {
                rear = front = double.NaN;
                return false;
            }
            return true;
        }

        public static bool TryGetHeldSpan(
            IList<double> axlePositions,
            IList<int> axleRails,
            out double rear,
            out double front)
        {
            if (!TryGetRail0Span(axlePositions, axleRails, out rear, out front))
            {
                return false;
            }
            // The rail-0 span succeeded, so both lists hold at least one item and both index 0 and
            // last are in range.
            int last = Math.Min(axlePositions.Count, axleRails.Count) - 1;
            // Axle 0 is taken as the rear axle and the last axle as the front; when either is on
            // rail 0 and finite, the rear axle caps the span's front and the front axle raises its
            // rear.
            double rearAxle = axlePositions[0];
            double frontAxle = axlePositions[last];
            if (axleRails[0] == SignallingRail
                && !double.IsNaN(rearAxle)
                && !double.IsInfinity(rearAxle))
            {
                front = Math.Min(front, rearAxle);
            }
            if (axleRails[last] == SignallingRail
                && !double.IsNaN(frontAxle)
                && !double.IsInfinity(frontAxle))
            {
                rear = Math.Max(rear, frontAxle);
            }
            // If that narrowing crosses the ends, both collapse to their midpoint: front 10 and
            // rear 30 become 20 and 20.
            if (front < rear)
            {
                double point = 0.5 * (front + rear);
                front = rear = point;
            }
            return true;
        }

        public static int RailAt(
            double axlePosition,
            int frontRail,
            int rearRail,
            Rail0Extent extent,
            double rail0Rear,
            double rail0Front,
            double splitAt)
        {
            switch (extent)
            {
                case Rail0Extent.Whole:
                    return SignallingRail;

                case Rail0Extent.Part:
                    // Both ends on one rail other than 0 puts the axle on that rail. Otherwise the
                    // rail-0 span is normalised with min and max, so either order works. With a
                    // span of 100..150, 150.04 gives rail 0, 150.1 gives the front rail and 99
                    // gives the rear rail.
                    if (frontRail == rearRail && frontRail != SignallingRail)
                        return frontRail;
                    double rear = Math.Min(rail0Rear, rail0Front);
                    double front = Math.Max(rail0Rear, rail0Front);
                    if (axlePosition >= rear - PartTolerance && axlePosition <= front + PartTolerance)
                        return SignallingRail;
                    return axlePosition > front ? frontRail : rearRail;

                default:
                    // For any other extent, the axle takes the front rail at or beyond splitAt and
                    // the rear rail behind it.
                    if (frontRail == rearRail) return frontRail;
                    return axlePosition >= splitAt ? frontRail : rearRail;
            }
        }
    }
}
