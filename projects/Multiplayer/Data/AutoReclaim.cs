using System;
using System.Collections.Generic;
using System.Globalization;

namespace Multiplayer.Data
{
	/// <summary>Rules for handing an AI train back to its player on Track 0, and the
	/// words the dispatchers read about it.</summary>
	public static class AiReclaim
	{
		/// <summary>The sentence an AI train's player reclaim is refused with.</summary>
	public const string DeniedMessage = "Reclaim Denied – Unsupported Track: The AI train is not fully positioned on Track 0. The entire train must return to Track 0 before player control can be restored.";

		/// <summary>The tolerance, in metres, allowed between a train's reported rail span
	/// and its occupied span before it is counted as crossing.</summary>
	public const double SpanTolerance = 0.1;

		/// <summary>How an end of a train on a connection's rail is worded.</summary>
		public const string OnTheCrossover = "on the crossover";

		/// <summary>The message an AI train's player reclaim shows the dispatchers while
	/// its front has not reached <paramref name="position"/> on Track 0.</summary>
		public static string PendingMessage(double position)
		{
			return "Player Reclaim Pending: Awaiting AI arrival at Track 0, position " + PositionWords(position) + ". Player reclaim will become available once the entire consist has cleared the crossover, is fully on Track 0, and the train is safely secured.";
		}

		/// <summary>How a position on the corridor is worded, in metres. A position that
	/// is not known says so.</summary>
		public static string PositionWords(double position)
		{
			// A NaN or infinite position means no planned return, so it is worded as unset rather
			// than given a number.
			if (!SpawnRules.IsFinite(position))
			{
				return "not yet set (no return to Track 0 is planned)";
			}
			// Math.Round rounds halves to even, so 1234.5 shows as "1,234 m". The invariant
			// culture keeps the comma grouping the same on every machine.
			return Math.Round(position).ToString("#,0", CultureInfo.InvariantCulture) + " m";
		}

		/// <summary>The track a train's reported rails put it on.</summary>
		public static ReclaimTrack Where(TrainData data)
		{
			// A null train counts as wholly on Track 0, so Eligible returns true for null.
			if (data == null)
			{
				return ReclaimTrack.Track0;
			}

			TrainRail0Part part = TrainRails.Rail0PartOf(data);
			if (part == TrainRail0Part.None)
			{
				return ReclaimTrack.OffTrack0;
			}
			// Once part of the train is on Track 0, either end on another rail means it is
			// crossing.
			if (data.FrontRail != 0 || data.RearRail != 0)
			{
				return ReclaimTrack.Crossing;
			}
			if (part == TrainRail0Part.Whole)
			{
				return ReclaimTrack.Track0;
			}

			// A train whose Track 0 span is short of its occupied span is still crossing.
			double span = Math.Abs(data.Rail0Front - data.Rail0Rear);
			// The negated test also catches a NaN, zero or negative occupied span. With an
			// occupied span of 120, a span of 119.95 passes (119.95 >= 119.9), but a span of 100
			// is still crossing.
			if (!(data.OccupiedSpan > 0) || span >= data.OccupiedSpan - SpanTolerance)
			{
				// No occupied span reported, or the Track 0 span covers it.
				return ReclaimTrack.Track0;
			}
			return ReclaimTrack.Crossing;
		}

		/// <summary>True when <paramref name="data"/> is wholly on Track 0: the only state in
	/// which a player reclaim may proceed.</summary>
		public static bool Eligible(TrainData data)
		{
			return Where(data) == ReclaimTrack.Track0;
		}

		/// <summary>True when <paramref name="command"/> is a set Return or Force Control to
	/// Player command.</summary>
		public static bool Reclaims(AiCommandData command)
		{
			return command != null && command.Flag && (command.Kind == AiCommandKind.ReturnControlToPlayer || command.Kind == AiCommandKind.ForceControlToPlayer);
		}

		/// <summary>True when <paramref name="command"/> is a set Allow Take Over or Choose
	/// Returning Player command.</summary>
		public static bool Claims(AiCommandData command)
		{
			return command != null && command.Flag && (command.Kind == AiCommandKind.AllowTakeOver || command.Kind == AiCommandKind.ChooseReturningPlayer);
		}

		/// <summary>Where the train is, in the words the dispatchers are to see.
	/// <paramref name="viaRails"/> are the rails worded as the crossover.</summary>
		public static string InWords(TrainData data, ICollection<int> viaRails = null)
		{
			if (Where(data) == ReclaimTrack.Track0)
			{
				return "wholly on Track 0";
			}
			if (Where(data) == ReclaimTrack.Crossing)
			{
				return "part-way across a connection (front " + EndWords(data.FrontRail, viaRails) + ", rear " + EndWords(data.RearRail, viaRails) + ")";
			}
			// Off Track 0, only the front rail is worded.
			string rail = EndWords(data.FrontRail, viaRails);
			return rail == OnTheCrossover ? rail : "on Track " + data.FrontRail.ToString(CultureInfo.InvariantCulture);
		}

		/// <summary>One rail of the train, in the dispatchers' words: the crossover for a
	/// rail in <paramref name="viaRails"/>, the rail number everywhere else.</summary>
		private static string EndWords(int rail, ICollection<int> viaRails)
		{
			// Rail 0 is always worded as a track, even when it appears in viaRails.
			if (rail == 0 || viaRails == null || !viaRails.Contains(rail))
			{
				return "Track " + rail.ToString(CultureInfo.InvariantCulture);
			}
			return OnTheCrossover;
		}

		/// <summary>The via rails of the connections near the train's front, in the
	/// corridor's metres. Where the front or a connection's ends are not known,
	/// the connection's via rail is included.</summary>
		public static HashSet<int> ViaRailsAt(IEnumerable<TrackConnectionData> connections, TrainData data)
		{
			HashSet<int> rails = new HashSet<int>();
			if (connections == null)
			{
				return rails;
			}

			// A null train gives a NaN head. NaN fails every comparison, so every connection with
			// a via rail is then included.
			double head = data == null ? double.NaN : data.Position + data.FrontOverhang;
			// The fringe is the train's length plus 50 m, or 500 m when the length is unknown. For
			// an occupied span of 200 and a connection from 1000 to 1400, a head from 750 to 1650
			// counts.
			double fringe = data != null && data.OccupiedSpan > 0 ? data.OccupiedSpan + 50 : 500;
			foreach (TrackConnectionData connection in connections)
			{
				// -1 means no via rail, and rail 0 is Track 0 itself, so both are skipped.
				if (connection == null || connection.ViaRail < 0 || connection.ViaRail == 0)
				{
					continue;
				}
				// Ordering the two ends lets a connection be stored in either direction.
				double leave = Math.Min(connection.LeavePosition, connection.JoinPosition);
				double join = Math.Max(connection.LeavePosition, connection.JoinPosition);
				bool inSpan = !(head < leave - fringe) && !(head > join + fringe);
				if (!SpawnRules.IsFinite(head) || !SpawnRules.IsFinite(leave) || !SpawnRules.IsFinite(join) || inSpan)
				{
					rails.Add(connection.ViaRail);
				}
			}
			return rails;
		}
	}
}
