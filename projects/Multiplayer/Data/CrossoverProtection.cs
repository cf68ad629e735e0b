using System;
using System.Collections.Generic;
using System.Globalization;

namespace Multiplayer.Data
{
	/// <summary>The rules of crossover protection, in one place, so that every side that uses them agrees.</summary>
	public static class CrossoverProtection
	{
		/// <summary>The design speed of a crossover (km/h).</summary>
		public const double DesignSpeed = 25.0;

		/// <summary>The grace period of a grant, in seconds.</summary>
		public const double GrantSeconds = 5.0;

		/// <summary>The planning deceleration, in m/s².</summary>
		public const double PlanningDeceleration = 0.7;

		/// <summary>The lag allowed for, in seconds.</summary>
		public const double LagSeconds = 1.5;

		/// <summary>The shortest distance a protecting reservation's trigger is placed before its crossover.</summary>
		public const double MinimumApproachMetres = 100.0;

		/// <summary>The longest distance a protecting reservation's trigger is placed before its crossover.</summary>
		public const double MaximumApproachMetres = 3000.0;

		/// <summary>The most beyond its crossover a release may be.</summary>
		public const double MaximumClearanceMetres = 1000.0;

		/// <summary>The most of Track 0's length one reservation may hold.</summary>
		public const double MaximumAreaMetres = 3000.0;

		/// <summary>The most signals one reservation may hold.</summary>
		public const int MaximumSignals = 16;

		/// <summary>The most reservations on the wire at once.</summary>
		public const int MaximumOnTheWire = 1024;

		/// <summary>The longest a connection or trigger ID may be.</summary>
		public const int MaximumIdLength = 160;

		/// <summary>The longest a train's name may be on the wire with a reservation.</summary>
		public const int MaximumNameLength = 60;

		/// <summary>How far apart two protecting signals may be to be the one signal: metres.</summary>
		public const double SignalMatchMetres = 1.0;

		/// <summary>The distance from a protecting signal a train's trigger is placed when running at the design speed, rounded up to 25 m.</summary>
		public static readonly double DefaultApproachMetres = RoundUp(ApproachNeeded(DesignSpeed / 3.6), 25.0);

		/// <summary>The distance from a protecting signal a train's trigger is placed when running at the given speed.</summary>
		/// <param name="speed">The train's speed.</param>
		public static double ApproachNeeded(double speed)
		{
			double v = SpawnRules.IsFinite(speed) ? Math.Abs(speed) : DesignSpeed;
			return 15.0 + v * 6.5 + v * v / 1.4;
		}
		/// <summary>The distance from a protecting signal a train's trigger is placed: the configured distance, or the default, but never less than the train's speed needs.</summary>
		/// <param name="configured">The trigger's configured distance, metres.</param>
		/// <param name="speed">The train's speed.</param>
		public static double TriggerDistance(double configured, double speed)
		{
			double given = configured > 0 && SpawnRules.IsFinite(configured) ? configured : DefaultApproachMetres;
			return Math.Max(given, ApproachNeeded(speed));
		}

		/// <summary>Where a reservation's release is placed for a crossover over [fouling, exit) stepping along the line the way a train runs.</summary>
		/// <param name="fouling">The crossover's trailing end, where a train joins Track 0, metres.</param>
		/// <param name="exit">The crossover's leading end, where a train leaves it, metres.</param>
		/// <param name="configured">The configured distance, metres.</param>
		/// <param name="runsDown">True if a train runs "downhill": its distance falls.</param>
		public static double ReleasePoint(double fouling, double exit, double configured, bool runsDown)
		{
			double extent = Math.Abs(exit - fouling);
			double margin = configured > 0 && SpawnRules.IsFinite(configured) ? Math.Max(configured, extent) : extent + DesignSpeed;
			if (!runsDown)
			{
				return fouling + margin;
			}
			return fouling - margin;
		}

		/// <summary>Whether a train whose trailing end is at the given position, on a line whose distance runs in the given way, is past that position.</summary>
		public static bool IsPast(double trailingEnd, double place, bool runsDown)
		{
			return runsDown ? trailingEnd < place : trailingEnd > place;
		}
		/// <summary>Whether a reservation's state holds its signals at red.</summary>
		public static bool HoldsSignals(CrossoverReservationState state)
		{
			return state == CrossoverReservationState.Protecting || state == CrossoverReservationState.Granted || state == CrossoverReservationState.Confirmed || state == CrossoverReservationState.Releasing;
		}

		/// <summary>Whether a reservation's state authorises a train onto the crossover.</summary>
		public static bool Authorises(CrossoverReservationState state)
		{
			return state == CrossoverReservationState.Granted || state == CrossoverReservationState.Confirmed || state == CrossoverReservationState.Releasing;
		}
		/// <summary>Why a request to protect a crossover may not be made, null if it may.</summary>
		public static string Refusal(CrossoverReservationRequestData request)
		{
			if (request == null)
			{
				return "No request was given.";
			}
			if (request.TrainId < 0)
			{
				return "The request names no train.";
			}
			if (!Enum.IsDefined(typeof(CrossoverReservationKind), request.Kind))
			{
				return "That is not a kind of protection.";
			}
			if (string.IsNullOrEmpty(request.ConnectionId) || request.ConnectionId.Length > MaximumIdLength)
			{
				return "The request names no connection or trigger.";
			}
			if ((request.Name ?? string.Empty).Length > 120)
			{
				return "The request's name is too long.";
			}
			if (!SpawnRules.IsFinite(request.AreaRear) || !SpawnRules.IsFinite(request.AreaFront) || request.AreaFront <= request.AreaRear)
			{
				return "The request's stretch of Track 0 is not two track positions, the lower first.";
			}
			if (request.AreaFront - request.AreaRear > MaximumAreaMetres)
			{
				return "A reservation can cover at most " + MaximumAreaMetres.ToString("0", CultureInfo.InvariantCulture) + " m of Track 0.";
			}
			if (!SpawnRules.IsFinite(request.Fouling) || !SpawnRules.IsFinite(request.ReleasePosition))
			{
				return "The request's trigger and release points are not track positions.";
			}
			List<ProtectionSignalData> signals = request.Signals;
			if (signals == null || signals.Count == 0)
			{
				return "The request holds no signal, and protects nothing.";
			}
			if (signals.Count > MaximumSignals)
			{
				return "A reservation can hold at most " + MaximumSignals + " signals.";
			}
			bool any = false;
			foreach (ProtectionSignalData signal in signals)
			{
				if (signal == null || signal.Section < 0 || !SpawnRules.IsFinite(signal.Position))
				{
					return "A signal of the request is not a signal of the route.";
				}
				if (!Enum.IsDefined(typeof(ProtectionAspect), signal.Aspect) || !Enum.IsDefined(typeof(ProtectionRole), signal.Role))
				{
					return "A signal of the request is held at no aspect.";
				}
				if (signal.Extended && signal.Aspect != ProtectionAspect.Red)
				{
					return "Only a red can be an Extended Red.";
				}
				any |= signal.Aspect == ProtectionAspect.Red;
			}
			if (!any)
			{
				return "The request holds no signal at red, and so stops nobody.";
			}
			return null;
		}
		/// <summary>Whether two reservations hold the same stretch of Track 0, or a signal in the same section.</summary>
		public static bool Overlap(CrossoverReservationData a, CrossoverReservationData b)
		{
			if (a == null || b == null)
			{
				return false;
			}
			if (a.AreaFront > b.AreaRear && a.AreaRear < b.AreaFront)
			{
				return true;
			}
			if (a.Signals == null || b.Signals == null)
			{
				return false;
			}
			foreach (ProtectionSignalData first in a.Signals)
			{
				foreach (ProtectionSignalData second in b.Signals)
				{
					if (first != null && second != null && first.Section == second.Section)
					{
						return true;
					}
				}
			}
			return false;
		}

		/// <summary>The lowest position of the signals a reservation holds at red, or NaN if it holds none to red.</summary>
		public static double ProtectedFrom(CrossoverReservationData reservation)
		{
			double protecting = double.NaN;
			if (reservation == null || reservation.Signals == null)
			{
				return protecting;
			}
			foreach (ProtectionSignalData signal in reservation.Signals)
			{
				if (signal == null || signal.Aspect != ProtectionAspect.Red || !SpawnRules.IsFinite(signal.Position))
				{
					continue;
				}
				if (double.IsNaN(protecting) || signal.Position < protecting)
				{
					protecting = signal.Position;
				}
			}
			return protecting;
		}

		/// <summary>The signal at or behind a crossing's rear that holds it at red, and the one behind that (or the one behind that again for an Extended stop). Both -1 if there is none.</summary>
		/// <param name="count">The number of orders.</param>
		/// <param name="positionOf">The distance of an order's signal.</param>
		/// <param name="visible">Whether an order's signal is still in the line's signals.</param>
		/// <param name="areaRear">The rear of the protected area, metres.</param>
		/// <param name="extended">True if the reservation's mode is an Extended stop.</param>
		public static void ProtectingSignals(int count, Func<int, double> positionOf, Func<int, bool> visible, double areaRear, bool extended, out int protecting, out int approach)
		{
			protecting = approach = -1;
			if (count <= 0 || positionOf == null || visible == null || !SpawnRules.IsFinite(areaRear))
			{
				return;
			}
			int behind = -1;
			for (int i = 0; i < count; i++)
			{
				if (!(positionOf(i) <= areaRear))
				{
					break;
				}
				behind = i;
			}
			protecting = VisibleAtOrBefore(behind, visible);
			if (protecting < 0)
			{
				return;
			}
			approach = VisibleAtOrBefore(protecting - 1, visible);
			if (extended && approach >= 0)
			{
				approach = VisibleAtOrBefore(approach - 1, visible);
			}
		}

		/// <summary>The greatest order at or before the given one a visibility function says is still there, or -1.</summary>
		private static int VisibleAtOrBefore(int index, Func<int, bool> visible)
		{
			for (int i = index; i >= 0; i--)
			{
				if (visible(i))
				{
					return i;
				}
			}
			return -1;
		}
		/// <summary>A state in plain words.</summary>
		public static string InWords(CrossoverReservationState state)
		{
			switch (state)
			{
				case CrossoverReservationState.Requested: return "requested";
				case CrossoverReservationState.Waiting: return "waiting";
				case CrossoverReservationState.Protecting: return "protecting, not yet granted";
				case CrossoverReservationState.Granted: return "granted";
				case CrossoverReservationState.Confirmed: return "confirmed";
				case CrossoverReservationState.Releasing: return "releasing";
				default: return "none";
			}
		}

		/// <summary>A priority basis in plain words.</summary>
		public static string InWords(CrossoverPriorityBasis basis)
		{
			switch (basis)
			{
				case CrossoverPriorityBasis.FirstCome: return "first come";
				case CrossoverPriorityBasis.CannotStop: return "a Track 0 train could not stop";
				case CrossoverPriorityBasis.Timetable: return "timetable";
				case CrossoverPriorityBasis.Dispatcher: return "dispatcher";
				case CrossoverPriorityBasis.AreaReserved: return "area reserved";
				case CrossoverPriorityBasis.Conflict: return "conflict, dispatchers asked";
				default: return "none";
			}
		}

		/// <summary>Whom and what kind of protection a signal is held for, in words.</summary>
		public static string HeldFor(CrossoverReservationData reservation)
		{
			string name = string.IsNullOrWhiteSpace(reservation != null ? reservation.TrainName : null) ? "a TFO" : reservation.TrainName;
			return "Held for " + name + (reservation != null && reservation.Kind == CrossoverReservationKind.Custom ? " (custom protection)" : " (crossover protection)");
		}

		/// <summary>A set of signals in plain words: distance, section and aspect.</summary>
		public static string SignalsInWords(IEnumerable<ProtectionSignalData> signals)
		{
			List<string> words = new List<string>();
			if (signals != null)
			{
				foreach (ProtectionSignalData signal in signals)
				{
					if (signal != null)
					{
						words.Add(TrackConnections.Metres(signal.Position) + " (section " + signal.Section.ToString(CultureInfo.InvariantCulture) + ") " + (signal.Aspect == ProtectionAspect.Red ? (signal.Extended ? "Extended Red" : "red") : "caution"));
					}
				}
			}
			return words.Count == 0 ? "none" : string.Join(", ", words);
		}

		/// <summary>A reservation in one line, for the log.</summary>
		public static string Describe(CrossoverReservationData r)
		{
			if (r == null)
			{
				return "no reservation";
			}
			string train = string.IsNullOrEmpty(r.TrainName) ? "train " + r.TrainId : r.TrainName + " (ID=" + r.TrainId + ")";
			string protection = r.Kind == CrossoverReservationKind.Custom ? "custom protection '" : "crossover '";
			return r.Id + " for " + train + ", " + protection + (string.IsNullOrEmpty(r.Name) ? r.ConnectionId : r.Name) + "', Track 0 " + TrackConnections.Metres(r.AreaRear) + "–" + TrackConnections.Metres(r.AreaFront) + ", " + InWords(r.State) + (string.IsNullOrEmpty(r.Reason) ? string.Empty : " (" + r.Reason.TrimEnd('.') + ")") + ", signals " + SignalsInWords(r.Signals);
		}

		private static double RoundUp(double value, double step)
		{
			return Math.Ceiling(value / step) * step;
		}
	}

	/// <summary>The facts the crossover grant is decided on.</summary>
	public sealed class CrossoverPriorityFacts
	{
		/// <summary>The reservation requested.</summary>
		public CrossoverReservationData Reservation;

		/// <summary>The requesting TFO's timetable lateness, seconds (positive late), NaN for none.</summary>
		public double TfoLatenessSeconds = double.NaN;

		/// <summary>The other Track 0 trains.</summary>
		public List<CrossoverPriorityTrain> Trains = new List<CrossoverPriorityTrain>();

		/// <summary>The other reservations in the server.</summary>
		public List<CrossoverReservationData> Others = new List<CrossoverReservationData>();
	}

	/// <summary>The priority decided between TFOs and Track 0 trains for the crossovers.</summary>
	public static class CrossoverPriority
	{
		public const double ApproachingSeconds = 60.0;
		public const double ApproachingMetres = ApproachingSeconds * 5.0;
		public const double StandingWithinMetres = 200;
		public const double TimetableTieSeconds = 30;

		/// <summary>How far a train at the given speed runs before it can be stopped, allowing for the time it has not been heard from and its time factor.</summary>
		public static double StoppingReach(double speed, double silentSeconds, double timeFactor)
		{
			double factor = SpawnRules.IsFinite(timeFactor) && timeFactor > 1.0 ? timeFactor : 1.0;
			if (!SpawnRules.IsFinite(speed) || !SpawnRules.IsFinite(silentSeconds))
			{
				return double.PositiveInfinity;
			}
			double absolute = Math.Abs(speed);
			double reaction = factor * (5.0 + Math.Max(0.0, silentSeconds));
			double stop = absolute + reaction;
			return absolute * reaction + 0.5 * reaction * reaction + stop * stop;
		}

		/// <summary>Whether a Track 0 train could not stop before the protecting signal.</summary>
		public static bool CannotStop(CrossoverPriorityTrain train, double protectAt)
		{
			if (!SpawnRules.IsFinite(train.Front) || !SpawnRules.IsFinite(train.Speed))
			{
				return true;
			}
			if (train.Front >= protectAt)
			{
				return false;
			}
			if (train.Speed < 0.1)
			{
				return false;
			}
			return train.Front + StoppingReach(train.Speed, train.SilentSeconds, train.TimeFactor) >= protectAt;
		}

		/// <summary>Whether a Track 0 train is approaching the protecting signal.</summary>
		public static bool Approaching(CrossoverPriorityTrain train, double protectAt)
		{
			if (!SpawnRules.IsFinite(train.Front))
			{
				return true;
			}
			if (train.Front >= protectAt)
			{
				return false;
			}
			double distance = protectAt - train.Front;
			if (train.Speed >= 0.1)
			{
				return distance <= Math.Max(ApproachingMetres, train.Speed * Math.Max(1.0, train.TimeFactor) * ApproachingSeconds);
			}
			return distance <= StandingWithinMetres;
		}

		/// <summary>Decides whether a reservation is granted, waits, or is protected while the dispatchers decide.</summary>
		public static CrossoverPriorityDecision Decide(CrossoverPriorityFacts facts)
		{
			CrossoverReservationData reservation = facts != null ? facts.Reservation : null;
			if (reservation == null)
			{
				return Wait(CrossoverPriorityBasis.None, -1, null, "Nothing is known about the reservation.");
			}
			if (facts.Others != null)
			{
				foreach (CrossoverReservationData other in facts.Others)
				{
					if (other == null || other.Id == reservation.Id || other.TrainId == reservation.TrainId || !CrossoverProtection.Overlap(reservation, other))
					{
						continue;
					}
					bool holds = CrossoverProtection.HoldsSignals(other.State);
					if (holds || other.RequestedUnixMs < reservation.RequestedUnixMs || (other.RequestedUnixMs == reservation.RequestedUnixMs && string.CompareOrdinal(other.Id, reservation.Id) < 0))
					{
						string otherName = string.IsNullOrWhiteSpace(other.TrainName) ? "Another TFO" : other.TrainName;
						return Wait(CrossoverPriorityBasis.AreaReserved, other.TrainId, other.TrainName, otherName + (holds ? " has " : " asked first for ") + "the same stretch of Track 0.");
					}
				}
			}
			double protectAt = CrossoverProtection.ProtectedFrom(reservation);
			if (!SpawnRules.IsFinite(protectAt))
			{
				return Wait(CrossoverPriorityBasis.None, -1, null, "No signal protects the area.");
			}
			bool holdsSignals = CrossoverProtection.HoldsSignals(reservation.State);
			List<CrossoverPriorityTrain> approaching = new List<CrossoverPriorityTrain>();
			foreach (CrossoverPriorityTrain train in facts.Trains ?? new List<CrossoverPriorityTrain>())
			{
				if (train.Id == reservation.TrainId)
				{
					continue;
				}
				string trainName = string.IsNullOrWhiteSpace(train.Name) ? "A Track 0 train" : train.Name;
				if (!holdsSignals && CannotStop(train, protectAt))
				{
					return Wait(CrossoverPriorityBasis.CannotStop, train.Id, train.Name, trainName + " is running towards the crossover and could not stop for the protecting signal at " + TrackConnections.Metres(protectAt) + ": it goes first.");
				}
				if (Approaching(train, protectAt))
				{
					approaching.Add(train);
				}
			}
			if (approaching.Count == 0)
			{
				return new CrossoverPriorityDecision { Outcome = CrossoverPriorityOutcome.Grant, Basis = CrossoverPriorityBasis.FirstCome, OtherTrainId = -1, Reason = "No Track 0 train is approaching." };
			}
			approaching.Sort((a, b) => b.Front.CompareTo(a.Front));
			CrossoverPriorityTrain nearest = approaching[0];
			string nearestName = string.IsNullOrWhiteSpace(nearest.Name) ? "A Track 0 train" : nearest.Name;
			string tfoName = string.IsNullOrWhiteSpace(reservation.TrainName) ? "the TFO" : reservation.TrainName;
			string dispatcher = string.IsNullOrEmpty(reservation.AnswerBy) ? "A dispatcher" : reservation.AnswerBy;
			switch (reservation.Answer)
			{
				case CrossoverDispatcherAnswer.GrantTfo:
					return new CrossoverPriorityDecision { Outcome = CrossoverPriorityOutcome.Grant, Basis = CrossoverPriorityBasis.Dispatcher, OtherTrainId = nearest.Id, OtherTrainName = nearest.Name, Reason = dispatcher + " granted " + tfoName + " the crossover ahead of " + nearestName + "." };
				case CrossoverDispatcherAnswer.PlayerFirst:
					return Wait(CrossoverPriorityBasis.Dispatcher, nearest.Id, nearest.Name, dispatcher + " let " + nearestName + " go first.");
				case CrossoverDispatcherAnswer.Hold:
					return Protect(CrossoverPriorityBasis.Dispatcher, nearest, false, dispatcher + " holds both " + tfoName + " and " + nearestName + ".");
			}
			if (SpawnRules.IsFinite(facts.TfoLatenessSeconds) && SpawnRules.IsFinite(nearest.LatenessSeconds))
			{
				double difference = facts.TfoLatenessSeconds - nearest.LatenessSeconds;
				string lateness = tfoName + " " + Late(facts.TfoLatenessSeconds) + ", " + nearestName + " " + Late(nearest.LatenessSeconds);
				if (difference >= TimetableTieSeconds)
				{
					return new CrossoverPriorityDecision { Outcome = CrossoverPriorityOutcome.Grant, Basis = CrossoverPriorityBasis.Timetable, OtherTrainId = nearest.Id, OtherTrainName = nearest.Name, Reason = "The timetable gives " + tfoName + " the crossover ahead of " + nearestName + ": " + lateness + "." };
				}
				if (difference <= -TimetableTieSeconds)
				{
					return Wait(CrossoverPriorityBasis.Timetable, nearest.Id, nearest.Name, "The timetable gives " + nearestName + " the crossover first: " + lateness + ".");
				}
				return Protect(CrossoverPriorityBasis.Conflict, nearest, true, nearestName + " is approaching the crossover, and the timetable does not settle who goes first (" + lateness + "): a dispatcher decides.");
			}
			return Protect(CrossoverPriorityBasis.Conflict, nearest, true, nearestName + " is approaching the crossover, and " + (SpawnRules.IsFinite(facts.TfoLatenessSeconds) || SpawnRules.IsFinite(nearest.LatenessSeconds) ? "only one of the two trains is running to a timetable" : "neither train is running to a timetable") + ": a dispatcher decides.");
		}

		/// <summary>A lateness in plain words.</summary>
		public static string Late(double seconds)
		{
			if (!SpawnRules.IsFinite(seconds))
			{
				return "with no timetable";
			}
			double rounded = Math.Round(seconds);
			if (Math.Abs(rounded) < 1.0)
			{
				return "on time";
			}
			double absolute = Math.Abs(rounded);
			string amount;
			if (absolute >= 60.0)
			{
				double rest = absolute % 60.0;
				amount = Math.Floor(absolute / 60.0).ToString("0", CultureInfo.InvariantCulture) + " min" + (rest >= 1.0 ? " " + rest.ToString("0", CultureInfo.InvariantCulture) + " s" : string.Empty);
			}
			else
			{
				amount = absolute.ToString("0", CultureInfo.InvariantCulture) + " s";
			}
			return amount + (rounded > 0.0 ? " late" : " early");
		}

		private static CrossoverPriorityDecision Wait(CrossoverPriorityBasis basis, int otherId, string otherName, string reason)
		{
			return new CrossoverPriorityDecision { Outcome = CrossoverPriorityOutcome.Wait, Basis = basis, OtherTrainId = otherId, OtherTrainName = otherName ?? string.Empty, Reason = reason };
		}

		private static CrossoverPriorityDecision Protect(CrossoverPriorityBasis basis, CrossoverPriorityTrain other, bool ask, string reason)
		{
			return new CrossoverPriorityDecision { Outcome = CrossoverPriorityOutcome.Protect, Basis = basis, OtherTrainId = other.Id, OtherTrainName = other.Name ?? string.Empty, Reason = reason, AskDispatchers = ask };
		}
	}

	/// <summary>A change to a reservation, passed up to the window that shows them.</summary>
	public sealed class CrossoverReservationChange
	{
		/// <summary>The reservation as the server now holds it.</summary>
		public CrossoverReservationData Reservation;

		/// <summary>What the reservation was before.</summary>
		public CrossoverReservationState Was;

		/// <summary>What happened.</summary>
		public string What;

		/// <summary>Whether the priority decision was left to the dispatchers.</summary>
		public bool AskDispatchers;

		/// <summary>Whether the reservation was released.</summary>
		public bool Released;
	}
}
