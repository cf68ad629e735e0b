using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;

namespace Multiplayer.Data
{
	/// A point on the track: a rail and a position along it.
	public class ConsistPointData
	{
		public int Rail;
		public double Position = double.NaN;

		public ConsistPointData Copy()
		{
			// Every field is a value type, so the memberwise clone leaves nothing shared with the
			// original.
			return (ConsistPointData)MemberwiseClone();
		}
	}

	/// A check of the room for a train: what it is about, the bounds, the train's length and cars, and whether it fits.
	public class ConsistFitData
	{
		public string What = string.Empty;
		public int Rail = -1;
		public double Low = double.NaN;
		public double High = double.NaN;
		public string LowBound = string.Empty;
		public string HighBound = string.Empty;
		public double TrainMetres = double.NaN;
		public int TrainCars;
		public int CoupledCars;
		public bool Fits;
		public double MarginMetres = ConsistFit.EndMarginMetres;

		public ConsistFitData Copy()
		{
			return (ConsistFitData)MemberwiseClone();
		}
	}

	/// One drive of an operation: a route from one point to another, with its fit, path, status and times.
	public class ConsistLegData
	{
		public string Label = string.Empty;
		public AiCommandData Route;
		public bool Reverses;
		public bool RunsDown;
		public int FromRail;
		public int ToRail;
		public double FromPosition = double.NaN;
		public double ToPosition = double.NaN;
		public double TrainMetres = double.NaN;
		public ConsistFitData Fit;
		public List<ConsistPointData> Path = new List<ConsistPointData>();
		public ConsistStepStatus Status;
		public long StartedUnixMs;
		public long DoneUnixMs;

		public ConsistLegData Copy()
		{
			// Route, Fit and Path are copied deeply so that editing the copy never touches this
			// leg; a null Path becomes an empty list and null points are dropped.
			var copy = (ConsistLegData)MemberwiseClone();
			copy.Route = Route?.Copy();
			copy.Fit = Fit?.Copy();
			copy.Path = (Path ?? new List<ConsistPointData>())
				.Where(p => p != null)
				.Select(p => p.Copy())
				.ToList();
			return copy;
		}
	}

	/// One step of a consist operation.
	public class ConsistStepData
	{
		public ConsistStepKind Kind;
		public string Label = string.Empty;
		public ConsistStepStatus Status;
		public int TargetId = -1;
		public string TargetName = string.Empty;
		public double ApproachMph = 5d;
		public UncoupleInstructionData Uncouple;
		public int CutAfterCars;
		public int Leg;
		public int Rail = -1;
		public double Position = double.NaN;
		public double HoldSeconds;
		public List<ConsistLegData> Legs = new List<ConsistLegData>();
		public int UncoupleSerial;
		public int RecoupleSerial;
		public double TrainMetres = double.NaN;
		public int SeparatedId = -1;
		public string Detail = string.Empty;
		public string Reason = string.Empty;
		public double CouplingMph = 3d;
		public int Attempts;

		public ConsistStepData Copy()
		{
			// Uncouple and Legs are the only members copied deeply; the rest are values or
			// strings.
			var copy = (ConsistStepData)MemberwiseClone();
			copy.Uncouple = Uncouple?.Copy();
			copy.Legs = (Legs ?? new List<ConsistLegData>())
				.Where(l => l != null)
				.Select(l => l.Copy())
				.ToList();
			return copy;
		}

		public long StartedUnixMs;
		public long DoneUnixMs;
	}

	/// One request on an operation's board.
	public class ConsistRequestData
	{
		public int Id;
		public ConsistRequestKind Kind;
		public ConsistRequestState State;
		public ConsistProtectionMode Mode;
		public int Step = -1;
		public int Leg = -1;
		public int Rail = -1;
		public double Low = double.NaN;
		public double High = double.NaN;
		public string ConnectionId = string.Empty;
		public List<ProtectionSignalData> Signals = new List<ProtectionSignalData>();
		public int OtherTrainId = -1;

		public ConsistRequestData Copy()
		{
			var copy = (ConsistRequestData)MemberwiseClone();
			copy.Signals = (Signals ?? new List<ProtectionSignalData>())
				.Where(s => s != null)
				.Select(s => s.Copy())
				.ToList();
			return copy;
		}

		public string OtherTrainName = string.Empty;
		public string Why = string.Empty;
		public string By = string.Empty;
		public long RequestedUnixMs;
		public long AnsweredUnixMs;
		public long RestoredUnixMs;
	}

	/// One entry of an operation's history.
	public class ConsistHistoryData
	{
		public ConsistOperationStatus Status;
		public long UnixMs;
		public int Step = -1;
		public string Detail = string.Empty;

		public ConsistHistoryData Copy()
		{
			return (ConsistHistoryData)MemberwiseClone();
		}
	}

	/// One consist operation: an ordered list of steps, with its requests, notes and history.
	public class ConsistOperationData
	{
		public int Serial;
		public ConsistOperationKind Kind;
		public long CreatedUnixMs;
		public int TrainId = -1;
		public string TrainName = string.Empty;
		public ConsistRouting Routing;
		public string By = string.Empty;
		public AiCommandData PostRoute;
		public int TargetId = -1;
		public string TargetName = string.Empty;
		public int DestinationRail = -1;
		public double DestinationPosition = double.NaN;
		public RecouplePostControl PostControl = RecouplePostControl.Hold;
		public string Detail = string.Empty;
		public string Reason = string.Empty;
		public ConsistOperationStatus Status;
		public long StatusUnixMs;
		public string AuthorizedBy = string.Empty;
		public long AuthorizedUnixMs;
		public string HeldBy = string.Empty;
		public int StepIndex;
		public List<ConsistStepData> Steps = new List<ConsistStepData>();
		public List<ConsistRequestData> Requests = new List<ConsistRequestData>();
		public List<string> Notes = new List<string>();
		public List<ConsistHistoryData> History = new List<ConsistHistoryData>();

		public ConsistStepData Current
		{
			get
			{
				// Null when Steps is null or StepIndex falls outside it, including past the last
				// step.
				return Steps == null || StepIndex < 0 || StepIndex >= Steps.Count ? null : Steps[StepIndex];
			}
		}

		public ConsistOperationData Copy()
		{
			var copy = (ConsistOperationData)MemberwiseClone();
			copy.PostRoute = PostRoute?.Copy();
			copy.Steps = (Steps ?? new List<ConsistStepData>())
				.Where(s => s != null)
				.Select(s => s.Copy())
				.ToList();
			copy.Requests = (Requests ?? new List<ConsistRequestData>())
				.Where(r => r != null)
				.Select(r => r.Copy())
				.ToList();
			// Strings cannot change, so the references are reused; only null notes are dropped.
			copy.Notes = (Notes ?? new List<string>()).Where(n => n != null).ToList();
			copy.History = (History ?? new List<ConsistHistoryData>())
				.Where(h => h != null)
				.Select(h => h.Copy())
				.ToList();
			return copy;
		}

		public ConsistRequestData Request(int id)
		{
			var requests = Requests;
			// When ids repeat, the first matching request wins.
			return requests == null ? null : requests.FirstOrDefault(r => r != null && r.Id == id);
		}
	}

	/// The list of consist operations, with the session's start time.
	public class ConsistOperationsData
	{
		public long SessionUnixMs;
		public List<ConsistOperationData> Operations = new List<ConsistOperationData>();
	}

	/// The room an operation needs for a train, and how a fit check reads against that room.
	public static class ConsistFit
	{
		public const double EndMarginMetres = 15d;

		/// The room the train needs: the train with the end margin at each end.
		public static double Needs(double trainMetres)
		{
			// A 200 m train needs 200 + 2 × 15 = 230 m.
			return trainMetres + EndMarginMetres * 2d;
		}

		/// Enough room, with a tiny tolerance for rounded bounds.
		public static bool Fits(double roomMetres, double trainMetres)
		{
			// A NaN room or length never fits, so its refusal shows "?" for that figure.
			return !double.IsNaN(roomMetres)
				&& !double.IsNaN(trainMetres)
				&& roomMetres + 0.000001d >= Needs(trainMetres);
		}

		public static double Room(ConsistFitData f)
		{
			// NaN when either bound is unknown; a High below Low gives a negative room, which
			// never fits.
			return f != null && !double.IsNaN(f.Low) && !double.IsNaN(f.High) ? f.High - f.Low : double.NaN;
		}

		/// The refusal in words: the room between the bounds and the room the train needs; null when it fits.
		public static string Refusal(ConsistFitData f)
		{
			if (f == null)
			{
				return null;
			}
			double room = Room(f);
			if (Fits(room, f.TrainMetres))
			{
				return null;
			}
			string what = string.IsNullOrEmpty(f.What) ? "stand" : f.What;
			// A bound's name is shown when set, otherwise its position in metres.
			return "The " + what + " on Track " + f.Rail.ToString(CultureInfo.InvariantCulture) + " between " + (string.IsNullOrEmpty(f.LowBound) ? Metres(f.Low) : f.LowBound) + " and " + (string.IsNullOrEmpty(f.HighBound) ? Metres(f.High) : f.HighBound) + " has " + Metres(room) + " of room: the train is " + Metres(f.TrainMetres) + (f.TrainCars > 0 ? " (" + f.TrainCars.ToString(CultureInfo.InvariantCulture) + " cars" + (f.CoupledCars > 0 ? ", " + f.CoupledCars.ToString(CultureInfo.InvariantCulture) + " of them coupled on the way" : string.Empty) + ")" : string.Empty) + " and needs " + Metres(Needs(f.TrainMetres)) + " with its " + Metres(EndMarginMetres) + " margin at each end.";
		}

		/// The refusal for the same room with the train's current length; null when it fits or the length is unknown.
		public static string RefusalNow(ConsistFitData f, double trainMetresNow)
		{
			if (f == null || double.IsNaN(trainMetresNow))
			{
				return null;
			}
			// The check runs on a copy so the caller's data keeps the length it was recorded with.
			var fresh = f.Copy();
			fresh.TrainMetres = trainMetresNow;
			return Refusal(fresh);
		}

		private static string Metres(double m)
		{
			// Rounded to whole metres with thousands grouped: 1234.6 gives "1,235 m".
			return double.IsNaN(m) ? "?" : Math.Round(m).ToString("#,0", CultureInfo.InvariantCulture) + " m";
		}
	}

	/// A stretch of one rail, from Low to High.
	public struct ConsistRailSpan
	{
		public int Rail;
		public double Low;
		public double High;
		public const double Touching = 2d;

		/// Same rail, and the stretches share more than Touching metres.
		public bool Overlaps(ConsistRailSpan other)
		{
			// Spans must share more than 2 m. For example, 0–100 and 98–200 share exactly 2 m and
			// do not overlap; so do ends that merely touch. This assumes Low ≤ High, since a
			// reversed span gives a negative share.
			return Rail == other.Rail && Math.Min(High, other.High) - Math.Max(Low, other.Low) > Touching;
		}
	}

	/// One train's claim on a stretch of rail.
	public sealed class ConsistRightOfWayClaim
	{
		public ConsistRailSpan Span;
		public int TrainId = -1;
		public string TrainName = string.Empty;
		public string Why = string.Empty;
	}

	/// The right of way trains hold on the track, and which claim stands in an operation's way.
	public static class ConsistRightOfWay
	{
		public const double ReservationReachMetres = 50d;

		/// The stretches of rail a journey runs from the leading end to its last step.
		public static List<ConsistRailSpan> SpansOf(AiJourneyData route, double leadingEnd, IEnumerable<TrackConnectionData> connections)
		{
			var spans = new List<ConsistRailSpan>();
			if (!AiJourneys.HasSteps(route) || double.IsNaN(leadingEnd))
			{
				return spans;
			}
			double end = route.Steps[route.Steps.Count - 1].Position;
			int failedStep;
			string problem;
			// A null path falls back to a RailPath built from null. The failed step and the
			// problem are not used here.
			foreach (RailPath.Leg leg in (AiJourneys.Path(route, connections, out failedStep, out problem) ?? new RailPath(null)).Legs(leadingEnd, end, route.RailIndex))
			{
				// Legs on rail 0 and legs of zero or negative length make no claim.
				if (leg.Rail != 0 && leg.High > leg.Low)
				{
					spans.Add(new ConsistRailSpan { Rail = leg.Rail, Low = leg.Low, High = leg.High });
				}
			}
			return spans;
		}

		/// The claims a train makes: where it stands, the rest of its active journey, and its crossover reservations.
		public static List<ConsistRightOfWayClaim> ClaimsOf(int trainId, string name, AiOrdersData orders, TrainData report, IEnumerable<CrossoverReservationData> reservations, IEnumerable<TrackConnectionData> connections)
		{
			var claims = new List<ConsistRightOfWayClaim>();
			string trainName = string.IsNullOrEmpty(name) ? "Train " + trainId.ToString(CultureInfo.InvariantCulture) : name;
			List<TrackConnectionData> known = (connections == null ? null : connections.Where(c => c != null).ToList()) ?? new List<TrackConnectionData>();
			if (report != null && !double.IsNaN(report.Position))
			{
				// With position 100, overhang 2 and length 50, the train stands from 52 to 102; a
				// negative length counts as zero.
				double front = report.Position + report.FrontOverhang;
				double rear = front - Math.Max(0d, report.ConsistLength);
				// A train whose ends share one rail claims that rail once. Both rails get the same
				// Low and High.
				foreach (int rail in new[] { report.FrontRail, report.RearRail }.Distinct())
				{
					if (rail != 0)
					{
						claims.Add(new ConsistRightOfWayClaim
						{
							TrainId = trainId,
							TrainName = trainName,
							Span = new ConsistRailSpan { Rail = rail, Low = rear, High = front },
							Why = "it stands there, " + Metres(rear) + " to " + Metres(front)
						});
					}
				}
			}
			AiJourneyData journey = AiPaths.Active(orders);
			// Only a journey with steps still to run makes a claim.
			if (journey != null && report != null && orders.JourneyStepsDone < journey.Steps.Count)
			{
				double head = report.Position + report.FrontOverhang;
				// A journey that runs down leads with the rear end.
				double leading = journey.RunsDown ? head - Math.Max(0d, report.ConsistLength) : head;
				// A negative count of steps done is treated as none done.
				int done = Math.Max(0, orders.JourneyStepsDone);
				// The work is done on a copy, so the train's active journey is left unchanged.
				AiJourneyData remaining = journey.Copy();
				remaining.RailIndex = AiJourneys.RailBefore(journey, done);
				remaining.Steps = journey.Steps.Skip(done).ToList();
				foreach (ConsistRailSpan span in SpansOf(remaining, leading, known))
				{
					claims.Add(new ConsistRightOfWayClaim
					{
						TrainId = trainId,
						TrainName = trainName,
						Span = span,
						Why = "its " + (AiPaths.IsStandard(orders) ? "track path" : "journey") + " runs Track " + span.Rail.ToString(CultureInfo.InvariantCulture) + " from " + Metres(journey.RunsDown ? span.High : span.Low) + " to " + Metres(journey.RunsDown ? span.Low : span.High)
					});
				}
			}
			foreach (CrossoverReservationData reservation in reservations ?? Enumerable.Empty<CrossoverReservationData>())
			{
				if (reservation == null || reservation.TrainId != trainId)
				{
					continue;
				}
				TrackConnectionData connection = TrackConnections.Find(known, reservation.ConnectionId);
				if (connection == null)
				{
					continue;
				}
				// Each distinct rail of the connection is claimed once. Rails below 1 are skipped,
				// and each claim reaches 50 m past both ends of the connection.
				foreach (int rail in new[] { connection.FromRail, connection.ToRail, connection.ViaRail }.Distinct())
				{
					if (rail > 0)
					{
						claims.Add(new ConsistRightOfWayClaim
						{
							TrainId = trainId,
							TrainName = trainName,
							Span = new ConsistRailSpan { Rail = rail, Low = TrackConnections.Low(connection) - ReservationReachMetres, High = TrackConnections.High(connection) + ReservationReachMetres },
							Why = "its crossover reservation at " + TrackConnections.NameOf(connection)
						});
					}
				}
			}
			return claims;
		}

		/// The first claim of a train that is not exempt which overlaps any of the spans; null when there is none.
		public static ConsistRightOfWayClaim Conflict(IEnumerable<ConsistRailSpan> spans, IEnumerable<ConsistRightOfWayClaim> claims, ICollection<int> exempt)
		{
			// Spans on rail 0 can never conflict.
			List<ConsistRailSpan> wanted = (spans == null ? null : spans.Where(s => s.Rail != 0).ToList()) ?? new List<ConsistRailSpan>();
			foreach (ConsistRightOfWayClaim claim in claims ?? Enumerable.Empty<ConsistRightOfWayClaim>())
			{
				// A null exempt set exempts nobody.
				if (claim == null || exempt != null && exempt.Contains(claim.TrainId))
				{
					continue;
				}
				if (claim.Span.Rail != 0 && wanted.Any(s => s.Overlaps(claim.Span)))
				{
					// Claims are checked in order, and the first one that overlaps is returned,
					// even when later ones also overlap.
					return claim;
				}
			}
			return null;
		}

		/// A claim in words: whose track it is, where, and why.
		public static string Words(ConsistRightOfWayClaim claim)
		{
			if (claim == null)
			{
				return string.Empty;
			}
			return claim.TrainName + " has the right of way on Track " + claim.Span.Rail.ToString(CultureInfo.InvariantCulture) + " at " + Metres(claim.Span.Low) + "–" + Metres(claim.Span.High) + ": " + claim.Why + ".";
		}

		private static string Metres(double m)
		{
			return double.IsNaN(m) ? "?" : Math.Round(m).ToString("#,0", CultureInfo.InvariantCulture) + " m";
		}
	}

	/// What is known about an operation and its train when deciding on it.
	public sealed class ConsistOperationFacts
	{
		public ConsistOperationData Request;
		public bool Held;
		public bool Driven;
		public TrainData Report;
		public bool IsTfo;
		public string Busy;
		public bool ForceControl;
		public bool SeparationOpen;
		public string TrainName = "the train";
		public bool Hosted = true;
		public List<int> MissingTargets = new List<int>();
		public List<int> PlayerTargets = new List<int>();
	}
}
