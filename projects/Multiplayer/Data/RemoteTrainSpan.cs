using System;

namespace Multiplayer.Data
{
    /// <summary>
    /// How much track a train occupies: what a train datum's own
    /// <see cref="TrainData.OccupiedSpan"/> says it spans, what a spawn probe answer's
    /// <see cref="SpawnProbeResultData.OccupiedSpan"/> does, or an estimate where neither says.
    /// </summary>
    public static class RemoteTrainSpan
    {
        /// <summary>
        /// The assumed length of one car, for a train whose own span is unknown.
        /// </summary>
        public const double MetresPerCar = 30;

        /// <summary>
        /// The assumed length of each car beyond <see cref="TrainData.NumberOfCars"/> that
        /// <see cref="TrainData.DerailedCars"/> counts.
        /// </summary>
        public const double MetresPerShortCar = 6;

        /// <summary>
        /// The span assumed for a train with nothing to measure it by at all — no own span and
        /// no car count.
        /// </summary>
        public const double UnknownConsistLength = 400;

        /// <summary>
        /// The most cars a usable train datum may have.
        /// </summary>
        public const int MaximumCars = 256;

        /// <summary>
        /// How long a train a datum describes is: the span it reported of itself
        /// (<see cref="TrainData.OccupiedSpan"/>) when it has one, or the estimate
        /// (<see cref="EstimateLength"/>) otherwise.
        /// </summary>
        public static double OccupiedLength(TrainData data)
        {
            // NaN fails the > 0 test, so a NaN span falls through to the estimate like a missing
            // one.
            if (data != null && data.OccupiedSpan > 0 && !double.IsInfinity(data.OccupiedSpan))
            {
                return data.OccupiedSpan;
            }
            return EstimateLength(data);
        }

        /// <summary>
        /// The span of a spawn probe's answer — its occupied span, else its consist length, else
        /// zero. Unlike <see cref="OccupiedLength"/>, nothing is estimated.
        /// </summary>
        public static double SpanOfSpawn(SpawnProbeResultData answer)
        {
            if (answer == null)
            {
                return 0;
            }
            // NaN fails these tests too, so a NaN span or length falls through to zero.
            if (answer.OccupiedSpan > 0 && !double.IsInfinity(answer.OccupiedSpan))
            {
                return answer.OccupiedSpan;
            }
            if (answer.ConsistLength > 0 && !double.IsInfinity(answer.ConsistLength))
            {
                return answer.ConsistLength;
            }
            return 0;
        }

        /// <summary>
        /// A span in metres as whole centimetres, rounded up. Zero for a zero, negative, NaN or
        /// infinite span, and for one too large for the field; a vanishingly small positive span
        /// becomes one centimetre rather than zero.
        /// </summary>
        public static uint ToCentimetres(double metres)
        {
            if (!(metres > 0) || double.IsInfinity(metres))
            {
                return 0;
            }
            // The small subtraction stops rounding error from adding a centimetre. 1.1 m gives
            // 110.00000000000001, which would otherwise round up to 111.
            double centimetres = Math.Ceiling(metres * 100 - 1e-6);
            if (centimetres < 1)
            {
                // A tiny positive span such as 1e-9 m computes to zero or below here and is lifted
                // to 1, so a real span never reads as none.
                return 1;
            }
            // A value too large for a uint becomes 0, the same as a bad input, rather than
            // wrapping.
            return centimetres > uint.MaxValue ? 0 : (uint)centimetres;
        }

        /// <summary>
        /// A centimetre count back in metres — the inverse of <see cref="ToCentimetres"/>.
        /// </summary>
        public static double FromCentimetres(uint centimetres)
        {
            return centimetres / 100.0;
        }

        /// <summary>
        /// The span estimate (in metres) from a train's car counts alone.
        /// </summary>
        public static double EstimateLength(TrainData data)
        {
            if (data == null)
            {
                return UnknownConsistLength;
            }

            int counted = data.NumberOfCars;
            bool[] everyCar = data.DerailedCars;

            // Nothing to count at all: assume the longest rather than zero, which would treat a
            // train of unknown extent as no train at all.
            if (counted <= 0 && everyCar == null)
            {
                return UnknownConsistLength;
            }

            // Only entries beyond the counted cars add short-car length; an array no longer than
            // the count adds nothing.
            int short_cars = everyCar == null ? 0 : Math.Max(0, everyCar.Length - counted);
            // With 4 counted cars and a 6-entry array: 4 × 30 + 2 × 6 = 132 m. With no count and a
            // 3-entry array: 1 × 30 + 3 × 6 = 48 m.
            return Math.Max(counted, 1) * MetresPerCar + short_cars * MetresPerShortCar;
        }

        /// <summary>
        /// Whether a wire datum's own numbers are something a train can be put together from at
        /// all: finite position and speed, and car counts within <see cref="MaximumCars"/>.
        /// </summary>
        public static bool IsUsable(TrainData data)
        {
            if (data == null)
            {
                return false;
            }
            if (double.IsNaN(data.Position) || double.IsInfinity(data.Position)
                || double.IsNaN(data.Speed) || double.IsInfinity(data.Speed))
            {
                return false;
            }
            if (data.NumberOfCars < 0 || data.NumberOfCars > MaximumCars)
            {
                return false;
            }
            // A null array is allowed; one longer than MaximumCars is not.
            return data.DerailedCars == null || data.DerailedCars.Length <= MaximumCars;
        }
    }
}
