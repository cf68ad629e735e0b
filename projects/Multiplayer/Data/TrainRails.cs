/*
 * Records and reads how much of rail 0, the signalling rail, a train covers. Describe stores the
 * train's end rails and the span of axles held on rail 0, and TryGetRail0Span reads that span
 * back. When no span is stored but an end rail is 0, TryGetRail0Span falls back to the position
 * and length. The centimetre helpers pack a distance behind a position into a uint, where 0 means
 * no value.
 */
using System;
using System.Collections.Generic;

namespace Multiplayer.Data
{
	public static class TrainRails
	{
		public const int SignallingRail = 0;
		
		public static TrainRail0Part Rail0PartOf(TrainData data)
		{
			if (data == null)
			{
				return TrainRail0Part.Whole;
			}
			// A finite stored span means partial use. Otherwise an end rail of 0 means the whole
			// train is taken as on rail 0, and null data also counts as whole.
			if (IsFinite(data.Rail0Rear) && IsFinite(data.Rail0Front))
			{
				return TrainRail0Part.Part;
			}
			if (data.FrontRail == SignallingRail || data.RearRail == SignallingRail)
			{
				return TrainRail0Part.Whole;
			}
			return TrainRail0Part.None;
		}

		/// <summary>
		/// Tries to get the use of rail 0 by a train
		/// </summary>
		/// <param name="data">The TrainData.</param>
		/// <param name="length">The length of the train for use in the absense of any portion metadata</param>
		/// <param name="rear">The position of the rear end of the use of rail 0.</param>
		/// <param name="front">The position of the front end of the use of rail 0.</param>
		/// <returns>true if any use of rail 0 was found.</returns>
		public static bool TryGetRail0Span(TrainData data, double length, out double rear, out double front)
		{
			rear = front = double.NaN;
			if (data == null)
			{
				return false;
			}
			switch (Rail0PartOf(data))
			{
				case TrainRail0Part.Part:
					rear = Math.Min(data.Rail0Rear, data.Rail0Front);
					front = Math.Max(data.Rail0Rear, data.Rail0Front);
					return true;
				case TrainRail0Part.None:
					return false;
				default:
					front = data.Position;
					// Example: Position 500 and length 120 give rear 380 and front 500. A negative
					// length is treated as zero.
					rear = data.Position - Math.Max(0.0, length);
					return true;
			}
		}

		public static void Describe(TrainData data, IList<double> axlePositions, IList<int> axleRails)
		{
			Describe(data, axlePositions, axleRails, axleRails);
		}

		public static void Describe(TrainData data, IList<double> axlePositions, IList<int> axleRails, IList<int> holdRails)
		{
			if (data == null)
			{
				return;
			}
			data.FrontRail = SignallingRail;
			data.RearRail = SignallingRail;
			data.Rail0Rear = double.NaN;
			data.Rail0Front = double.NaN;
			if (axlePositions == null || axleRails == null || axlePositions.Count == 0 || axlePositions.Count != axleRails.Count)
			{
				return;
			}
			data.FrontRail = axleRails[0];
			data.RearRail = axleRails[axleRails.Count - 1];
			// Null or mismatched hold rails fall back to the axle rails.
			if (holdRails == null || holdRails.Count != axleRails.Count)
			{
				holdRails = axleRails;
			}
			double minimum = double.PositiveInfinity;
			double maximum = double.NegativeInfinity;
			for (int i = 0; i < axlePositions.Count; i++)
			{
				if (holdRails[i] != SignallingRail)
				{
					continue;
				}
				// A non-finite axle on rail 0 leaves the span NaN.
				if (!IsFinite(axlePositions[i]))
				{
					return;
				}
				minimum = Math.Min(minimum, axlePositions[i]);
				maximum = Math.Max(maximum, axlePositions[i]);
			}
			// If no axle is held on rail 0, the bounds stay crossed and the span stays NaN.
			if (maximum < minimum)
			{
				return;
			}
			data.Rail0Rear = minimum;
			data.Rail0Front = maximum;
		}

		public static uint ToBackCentimetres(double position, double end, bool isRear)
		{
			if (!IsFinite(position) || !IsFinite(end))
			{
				return 0U;
			}
			double back = (position - end) * 100.0;
			// Rear ends round up and front ends round down, with a small tolerance against
			// floating error. Example: position 12.345 and end 10 give 234.5, so a front stores
			// 235 and a rear stores 236.
			double rounded = isRear ? Math.Ceiling(back - 0.000001) : Math.Floor(back + 0.000001);
			if (rounded < 0.0)
			{
				rounded = 0.0;
			}
			if (rounded + 1.0 >= 4294967295.0)
			{
				return 0U;
			}
			// Adding one keeps 0 free to mean no value. Values too large to fit also return 0.
			return (uint)rounded + 1U;
		}

		public static double FromBackCentimetres(double position, uint value)
		{
			if (value == 0U || !IsFinite(position))
			{
				return double.NaN;
			}
			// Example: value 235 at position 12.345 gives 12.345 - 2.34 = 10.005.
			return position - (value - 1U) / 100.0;
		}

		private static bool IsFinite(double value)
		{
			return !double.IsNaN(value) && !double.IsInfinity(value);
		}
	}
}
