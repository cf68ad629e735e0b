using System;
using System.Collections.Generic;

namespace Multiplayer.Data
{
	/// <summary>The stretch of track a train covers, front and rear</summary>
	public struct SpawnFootprint
	{
		public readonly double Front;
		public readonly double Rear;
		public SpawnFootprint(double front, double rear)
		{
			// Front is never behind Rear, so Length is never negative.
			Front = Math.Max(front, rear);
			Rear = Math.Min(front, rear);
		}

		/// <summary>The span of the given car ends; everywhere where any of them is not finite</summary>
		public static SpawnFootprint Spanning(IEnumerable<double> carEnds)
		{
			double low = double.PositiveInfinity;
			double high = double.NegativeInfinity;
			if (carEnds != null)
			{
				foreach (double end in carEnds)
				{
					// One unknown end makes the span Everywhere, which overlaps every finite
					// footprint.
					if (!SpawnRules.IsFinite(end)) { return Everywhere; }
					if (end < low) { low = end; }
					if (end > high) { high = end; }
				}
			}
			// Null or no ends give a zero-length footprint at 0, which overlaps only a footprint
			// that strictly spans 0.
			return high < low ? new SpawnFootprint(0, 0) : new SpawnFootprint(high, low);
		}

		public bool IsMeasured
		{
			// False for Everywhere.
			get { return SpawnRules.IsFinite(Front) && SpawnRules.IsFinite(Rear); }
		}

		public double Length => Front - Rear;

		/// <summary>A footprint of the given length, with its front at the given position</summary>
		public static SpawnFootprint OfLengthEndingAt(double front, double consistLength)
		{
			return new SpawnFootprint(front, front - consistLength);
		}

		/// <summary>Whether two footprints share any track</summary>
		public bool Overlaps(SpawnFootprint other)
		{
			// Strict: footprints that only touch do not overlap.
			return Front > other.Rear && Rear < other.Front;
		}

		/// <summary>The train's network position for a given front position</summary>
		public static double NetworkPositionOfFrontAt(double front, double leadingCarLength, double leadingFrontAxleOffset)
		{
			// Front 100, car 20, offset 3 gives 93, and FrontAt(93, 20, 3) gives back 100.
			return front - 0.5 * leadingCarLength + leadingFrontAxleOffset;
		}

		/// <summary>The front position for a given network position</summary>
		public static double FrontAt(double networkPosition, double leadingCarLength, double leadingFrontAxleOffset)
		{
			return networkPosition + 0.5 * leadingCarLength - leadingFrontAxleOffset;
		}
		public static readonly SpawnFootprint Everywhere = new SpawnFootprint(double.PositiveInfinity, double.NegativeInfinity);
	}

	/// <summary>The measures of a train's consist</summary>
	public struct SpawnConsist
	{
		public int NumberOfCars;
		public double Length;
		public double LeadingCarLength;
		public double LeadingFrontAxleOffset;
		public double OccupiedSpan;
		public static SpawnConsist Measure(
			IList<double> carLengths, IList<double> couplerGaps, double leadingFrontAxleOffset)
		{
			SpawnConsist consist = new SpawnConsist { LeadingFrontAxleOffset = leadingFrontAxleOffset };
			// With no cars, length stays zero and only the offset is kept.
			if (carLengths == null || carLengths.Count == 0) { return consist; }
			consist.NumberOfCars = carLengths.Count;
			consist.LeadingCarLength = carLengths[0];
			for (int i = 0; i < carLengths.Count; i++)
			{
				consist.Length += carLengths[i];
				// Gaps come only between cars. Missing gaps count as zero, and extra gaps are
				// ignored. Cars 20 and 20 with gap 1 give 41.
				if (i < carLengths.Count - 1 && couplerGaps != null && i < couplerGaps.Count) { consist.Length += couplerGaps[i]; }
			}
			return consist;
		}

		/// <summary>As above, with the span the train occupies between its leading front axle and its trailing rear axle</summary>
		/// <remarks>Zero where that span does not come out positive and finite.</remarks>
		public static SpawnConsist Measure(
			IList<double> carLengths,
			IList<double> couplerGaps,
			double leadingFrontAxleOffset,
			double trailingRearAxleOffset)
		{
			SpawnConsist consist = Measure(carLengths, couplerGaps, leadingFrontAxleOffset);
			// Returning here keeps the empty list from being indexed.
			if (consist.NumberOfCars == 0) { return consist; }
			double trailingLength = carLengths[carLengths.Count - 1];
			// Length 41, leading car 20 with offset 3, trailing car 20 with offset 2: 41 - 7 - 12
			// = 22.
			double occupied = consist.Length
				- (0.5 * consist.LeadingCarLength - leadingFrontAxleOffset)
				- (0.5 * trailingLength + trailingRearAxleOffset);
			// NaN fails the test too, so it gives zero.
			consist.OccupiedSpan = occupied > 0.0 && !double.IsInfinity(occupied) ? occupied : 0.0;
			return consist;
		}
	}
}
