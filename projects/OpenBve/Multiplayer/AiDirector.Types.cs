using System;
using System.Collections.Generic;
using System.Globalization;
using Multiplayer;
using Multiplayer.Data;
using OpenBveApi.Trains;
using TrainManager.Car;
using TrainManager.Trains;

namespace OpenBve.Multiplayer
{
	/// <summary>
	/// Drives the online AI trains.
	/// </summary>
	internal static partial class AiDirector
	{
		/// <summary>An AI train together with the state the logic keeps between one drive and the next.</summary>
		private sealed partial class Driven
		{
			internal readonly Game.DispatcherDirection Direction = new Game.DispatcherDirection();

			internal double SkippingPast = double.NaN;
			/// <summary>The first signal stop met beyond the point asked past.</summary>
			internal double NextSignalStop = double.NaN;

			/// <summary>When the train was last made to stand, in simulation time, or NaN while it has not.</summary>
			internal double ReclaimStoodAt = double.NaN;

			internal double HandBackSecuredAt = double.NaN;
			internal double HandBackFront = double.NaN;
			internal int HandBackJumpedFrom = -1;

			/// <summary>The troubles already reported, so that one is reported once rather than once per redecision it occurs.</summary>
			internal readonly HashSet<string> Troubles = new HashSet<string>();
			/// <summary>Simulation time since the last status was reported.</summary>
			internal double SinceSent = double.MaxValue;
			internal int LastRevision = -1;

			/// <summary>The doors the train stopped with.</summary>
			internal int DoorStand = -1;

			/// <summary>When the train came to rest at the stop, in simulation time.</summary>
			internal double StandingSince = double.NaN;

			internal double HornWasLow = double.NaN;
			internal double HornWasHigh = double.NaN;
			/// <summary>The horns of the present station already fired, so that one swell fires one horn.</summary>
			internal readonly HashSet<int> HornFired = new HashSet<int>();
			/// <summary>The horns of the present station whose level has been reported.</summary>
			internal readonly HashSet<int> HornSeen = new HashSet<int>();

			/// <summary>When this train was last seen where the timetable says it should no longer be, in simulation time.</summary>
			internal double PassedPosition = double.NaN;
			/// <summary>The front position of the train when the Passed measurement began, or NaN while none is in progress.</summary>
			internal double PassWatchFront = double.NaN;

			/// <summary>Which assignment's overshoot watch is running.</summary>
			internal int OvershootWatchStation = int.MinValue;
			/// <summary>The station whose stop the train was last made to set down with.</summary>
			internal int StopMadeAt = -1;
			/// <summary>The station the train has overrun, or -1 for none.</summary>
			internal int Overshoot = -1;
			/// <summary>The position of its stop when it overran.</summary>
			internal double OvershootStop = double.NaN;
			internal int OvershootEvent = -1;
			internal int OvershootAnswered = -1;
			internal int DoorsAuthorised = -1;
			internal int Reentered = -1;
			internal int DoorsInterlocked = -1;
			internal int EnteredSection = -1;
			internal int ConditionNotedSection = -1;
			internal string RecoveryDetail = string.Empty;
			internal int DwellStation = -1;
			internal double DwellArrival = double.NaN;
			internal double RefusedAt = double.NaN;
			internal int JourneyWrongTrackLogged = -1;
			internal int JourneyDone = -1;
			internal readonly List<AiHornEventData> JourneyHornsDue = new List<AiHornEventData>();
			internal readonly HashSet<int> JourneyHornsSounded = new HashSet<int>();
			internal double JourneyPassing = double.NaN;
			internal int JourneyPassingStation = -1;
			internal int JourneySkippedStep = -1;
			internal int JourneyCalledStation = -1;
			internal int JourneyHeldAt = -1;
			internal int JourneyOverrunStep = -1;

			internal readonly Dictionary<string, PendingRun> InstructionsPending = new Dictionary<string, PendingRun>();
			internal readonly SpecialEvaluatorMemory InstructionsMemory = new SpecialEvaluatorMemory();

			internal HashSet<string> ProtectionsDone = new HashSet<string>();

			internal Dictionary<string, double> ReservationUnneededFor = new Dictionary<string, double>();

			internal double UnresolvedFouling = double.NaN;

			internal readonly Dictionary<string, JunctionSpeedWindow> JunctionZones = new Dictionary<string, JunctionSpeedWindow>();
			internal readonly Dictionary<string, int> JunctionIds = new Dictionary<string, int>();
		}

		private sealed class Blast
		{
			internal int EventId;
			internal TrainBase Train;
			internal CarBase Car;
			internal byte Type;
			internal int Slot;
			internal bool Toggles;
			internal double[] Steps;
			internal int Step;
			internal double Left;
			internal bool KeyedDown;
		}

		private struct RequestOrder
		{
			internal bool Hold;
			internal double StopAt;
			internal bool HoldDeparture;
			internal double LimitKph;
			internal int PassSection;
			internal int EnteredSection;
			internal bool InForce;
			internal bool Explains;
			internal int Starter;
			internal AiIdleCause? Cause;

			/// <summary>Which rung of the request escalation applied.</summary>
			internal RequestRung Rung;
			internal AiStatus RungStatus;
			internal string RungDetail;

			internal static RequestOrder Nothing
			{
				get
				{
					return new RequestOrder
						{StopAt = double.NaN, LimitKph = double.PositiveInfinity, PassSection = -1, EnteredSection = -1, Starter = -1};
				}
			}

			/// <summary>
			/// Narrows the point at which this request stands short.
			/// </summary>
			internal void StopShort(double at, double front, bool reverse)
			{
				if (double.IsNaN(at)) return;
				if (double.IsNaN(StopAt) || AiSignalStand.Ahead(at, front, reverse) < AiSignalStand.Ahead(StopAt, front, reverse)) StopAt = at;
			}

			/// <summary>Records the rung applied, with its status and detail.</summary>
			internal void Say(RequestRung rung, AiStatus status, string detail)
			{
				Rung = rung;
				RungStatus = status;
				RungDetail = detail;
			}
		}

		/// <summary>The escalation between asking the dispatcher and being at the signal.</summary>
		private enum RequestRung
		{
			None = 0,
			Asking = 1,
			AtSignal = 2,
			Running = 3,
		}

		/// <summary>What asking a person to give hand back amounts to.</summary>
		private sealed class AwayHandBack
		{
			internal ReturnHandOverReason Reason;

			internal TrainBase Train;
			internal double Front;
			internal int AlertSerial;
			internal long SinceUnixMs;
			internal bool Lapsed;
			internal double SecuredAt = double.NaN;
		}

		/// <summary>A held instruction, pending the two further redecisions which must also see it fail.</summary>
		private sealed class PendingRun
		{
			internal SpecialInstructionProgressData Run;
			internal double Age;
		}

		/// <summary>Judges a crossover conflict from what this client itself knows of the trains and signals around it.</summary>
		internal sealed class ConservativeInterlock : ICrossoverAuthority
		{
			public CrossoverVerdict Judge(int trainId, TrainBase train, CrossoverConflict conflict, CrossoverContext context)
			{
				return CrossoverInterlock.Judge(Facts(trainId, train, conflict));
			}

			public void Cancelled(int trainId, CrossoverConflict conflict, string why)
			{
			}

			/// <summary>Gathers the conflict area, the trains occupying or possibly occupying it, the sections and the signals around it.</summary>
			internal static CrossoverFacts Facts(int trainId, TrainBase self, CrossoverConflict conflict)
			{
				CrossoverFacts facts = new CrossoverFacts {Confirmed = conflict.Confirmed};
				SpawnFootprint ownFootprint = SpawnFootprint.Spanning(SpawnPlacement.CarEnds(self));
				facts.Area = CrossoverInterlock.ConflictArea(conflict.FoulLow, conflict.FoulHigh, ownFootprint.IsMeasured ? ownFootprint.Length : 0.0);
				int waitingPlayer = WaitingPlayerOf(trainId);
				foreach (TrainBase other in SpawnPlacement.LoadedTrains())
				{
					if (ReferenceEquals(other, self) || other == null || SpawnPlacement.IsScaffolding(other)) continue;
					if (!SpawnPlacement.IsOnTheRailway(other))
					{
						if (other.State == TrainState.Available && other.Type == TrainType.RemotePlayerTrain && !other.MultiplayerPlacedFromNetwork && (waitingPlayer < 0 || other.RemoteOperatorClientId != waitingPlayer) && RemoteGhosts.UnplacedHolds(other.RemoteOperatorClientId))
						{
							facts.Unheard.Add(new CrossoverUnheard {Name = SpawnPlacement.NameOf(other), SilentSeconds = double.PositiveInfinity});
						}
						continue;
					}
					WebFollowerDriverAI follower = other.AI as WebFollowerDriverAI;
					if (follower != null && follower.HasReport && follower.SecondsSinceLastReport > 5.0)
					{
						facts.Unheard.Add(new CrossoverUnheard {Name = SpawnPlacement.NameOf(other), SilentSeconds = follower.SecondsSinceLastReport});
					}
					double rear, front;
					if (other.TryGetRail0Span(out rear, out front))
					{
						SpawnOccupant occupant = new SpawnOccupant {Name = SpawnPlacement.NameOf(other), RailIndex = 0, Footprint = new SpawnFootprint(front + 5.0, rear - 5.0), Speed = other.Cars[0].CurrentSpeed};
						if (follower != null && follower.HasReport)
						{
							occupant = SpawnRules.AsLastReported(occupant, follower.LastReportedSpeed, follower.SecondsSinceLastReport);
						}
						facts.Occupants.Add(occupant);
					}
				}
				facts.Occupants.AddRange(RemoteGhosts.Rail0Occupants(5.0, facts.Unheard, waitingPlayer));
				RouteManager2.CurrentRoute route = Program.CurrentRoute;
				facts.Sections = SpawnPlacement.SectionsOf(route, self);
				facts.Signals = SignalsAround(route, facts.Area, self);
				return facts;
			}

			/// <summary>The player a train's orders say is returning to it, or -1.</summary>
			private static int WaitingPlayerOf(int trainId)
			{
				AiOrdersData orders;
				if (!Orders.TryGetValue(trainId, out orders) || orders == null) return -1;
				return orders.ReturningPlayerId;
			}

			/// <summary>The visible signals over the conflict area, each with why it cannot be trusted to protect it, if it cannot.</summary>
			private static List<CrossoverSignal> SignalsAround(RouteManager2.CurrentRoute route, SpawnFootprint area, TrainBase self)
			{
				List<CrossoverSignal> signals = new List<CrossoverSignal>();
				if (route?.Sections == null || route.Sections.Length == 0) return signals;
				int first = Math.Max(0, route.GetSectionIndexAt(area.Rear));
				double now = route.SecondsSinceMidnight;
				for (int i = first; i < route.Sections.Length && route.Sections[i].TrackPosition <= area.Front; i++)
				{
					RouteManager2.SignalManager.Section section = route.Sections[i];
					if (section == null || section.Invisible) continue;
					AiSignalFacts reading = AiSignalReading.Read(section, now, self);
					string unsafeReason = null;
					if (section.DispatcherDark || reading.Rule.LampDark)
					{
						unsafeReason = "OFF";
					}
					else if (reading.Effect != SignalFailureEffect.None)
					{
						unsafeReason = "failed (" + reading.Effect + ")";
					}
					else if (!section.DispatcherBlockProtection)
					{
						unsafeReason = "set by a dispatcher without its block protection";
					}
					signals.Add(new CrossoverSignal {Section = i, Position = section.TrackPosition, Unsafe = unsafeReason});
				}
				return signals;
			}
		}

		/// <summary>Judges a crossover conflict by a protection reservation of the conflict area, asked for as the train approaches it.</summary>
		internal sealed class ReservationAuthority : ICrossoverAuthority
		{
			private readonly Dictionary<int, string> cancelled = new Dictionary<int, string>();

			public void Cancelled(int trainId, CrossoverConflict conflict, string why)
			{
				cancelled[trainId] = conflict.Id;
				CrossoverReservationData reservation = ProtectionHoldsBook.Find(trainId, CrossoverReservationKind.Crossover, conflict.Id);
				if (reservation == null) return;
				CrossoverReservationRequestData request = new CrossoverReservationRequestData
				{
					Action = CrossoverReservationAction.Cancel,
					TrainId = trainId,
					ReservationId = reservation.Id,
					ConnectionId = reservation.ConnectionId,
					Detail = "the collision protection stopped the train short of the fouling point (" + (why ?? string.Empty).TrimEnd('.') + ")"
				};
				SendReservation(reservation.Id, request);
			}

			public CrossoverVerdict Judge(int trainId, TrainBase train, CrossoverConflict conflict, CrossoverContext context)
			{
				RouteManager2.CurrentRoute route = Program.CurrentRoute;
				bool reverse = train.MultiplayerRunsDown;
				double front = train.FrontCarTrackPosition;
				double toFouling = AiJourneys.Ahead(front, conflict.Fouling, reverse);
				double toHold = AiJourneys.Ahead(front, conflict.Hold, reverse);
				TrackConnectionData connection = TrackConnectionsBook.Find(conflict.Id);
				CrossoverFacts facts = ConservativeInterlock.Facts(trainId, train, conflict);
				CrossoverReservationData reservation = ProtectionHoldsBook.Find(trainId, CrossoverReservationKind.Crossover, conflict.Id);
				if (reservation == null)
				{
					double trigger = CrossoverProtection.TriggerDistance(connection != null ? connection.ApproachMetres : 0.0, context.Speed);
					if (toFouling > trigger)
					{
						return BeforeTrigger("protection is asked for " + Metres(trigger) + " before the fouling point, at " + Metres(reverse ? conflict.Fouling + trigger : conflict.Fouling - trigger) + ".");
					}
					if (context.Stopped && toHold > 10.0)
					{
						return BeforeTrigger("protection is asked for as the train moves on towards it.");
					}
					CrossoverReservationRequestData request = RequestFor(trainId, route, conflict, facts, connection, reverse);
					if (request.Signals.Count == 0)
					{
						return Verdict(CrossoverHoldCause.NoProtectingSignal, "no Track 0 signal stands behind the conflict area to protect it.", null);
					}
					SendReservation(conflict.Id + "@" + trainId.ToString(CultureInfo.InvariantCulture), request);
					return Verdict(CrossoverHoldCause.AwaitingProtection, "waiting for the conflict area to be reserved and protected.", "protection of Track 0 " + Metres(request.AreaRear) + "–" + Metres(request.AreaFront) + " asked for; signals " + CrossoverProtection.SignalsInWords(request.Signals) + ".");
				}
				if (!CrossoverProtection.Authorises(reservation.State))
				{
					string reason = string.IsNullOrEmpty(reservation.Reason) ? "the conflict area is " + CrossoverProtection.InWords(reservation.State) + "." : Lower(reservation.Reason);
					return Verdict(CrossoverHoldCause.AwaitingProtection, reason, "reservation " + reservation.Id + " " + CrossoverProtection.InWords(reservation.State) + ": " + reason);
				}
				string unseen = ProtectionUnseen(route, reservation, train);
				if (unseen != null)
				{
					return Verdict(CrossoverHoldCause.AwaitingDispatcher, unseen, "reservation " + reservation.Id + ": " + unseen);
				}
				facts.ProtectedFrom = CrossoverProtection.ProtectedFrom(reservation);
				facts.Signals = new List<CrossoverSignal>();
				if (reservation.Override && SpawnRules.IsFinite(reservation.AreaRear) && SpawnRules.IsFinite(reservation.AreaFront) && reservation.AreaFront > reservation.AreaRear)
				{
					facts.Area = new SpawnFootprint(reservation.AreaFront, reservation.AreaRear);
				}
				CrossoverVerdict verdict = CrossoverInterlock.Judge(facts);
				if (!verdict.Clear) return verdict;
				if (context.SafeState)
				{
					return Verdict(CrossoverHoldCause.AwaitingDispatcher, "the conflict area is clear and protected; waiting for a dispatcher to acknowledge the stop.", null);
				}
				cancelled.Remove(trainId);
				if (reservation.State == CrossoverReservationState.Granted)
				{
					SendReservation(reservation.Id, new CrossoverReservationRequestData {Action = CrossoverReservationAction.Confirm, TrainId = trainId, ReservationId = reservation.Id, ConnectionId = reservation.ConnectionId});
				}
				return new CrossoverVerdict {Cause = CrossoverHoldCause.None};
			}

			private static CrossoverVerdict BeforeTrigger(string reason)
			{
				return new CrossoverVerdict {Cause = CrossoverHoldCause.AwaitingProtection, Reason = reason, Measured = reason, BeforeTrigger = true};
			}

			private static CrossoverVerdict Verdict(CrossoverHoldCause cause, string reason, string measured)
			{
				return new CrossoverVerdict {Cause = cause, Reason = reason, Measured = measured ?? reason};
			}

			private static string Lower(string text)
			{
				if (string.IsNullOrEmpty(text)) return text;
				return char.ToLowerInvariant(text[0]) + text.Substring(1);
			}
		}

		private struct AwayOrder
		{
			internal ReturnHandOverStep Step;
			internal ReturnHandOverReason Reason;
			internal bool StopNow;
			internal bool Secure;
			internal bool Ready;
			internal double Position;
			internal string Detail;
			internal AiStatus Status;
			internal string Fallback;
		}

		private struct JourneyDoorStand
		{
			internal bool At;
			internal int Key;
			internal bool Left;
			internal bool Right;
			internal double PastDwellSeconds;
			internal bool Held;
		}

		/// <summary>
		/// What the line evaluator has determined for this train at its timetable stop.
		/// </summary>
		private struct JourneyOrder
		{
			internal bool Active;
			internal double StopAt;

			internal string StandDetail;
			internal AiStatus StandStatus;

			/// <summary>What this evaluator has to say for itself, or empty where there is nothing beyond the status it reports.</summary>
			internal string RunDetail;
			/// <summary>Whether <see cref="RunDetail"/> is worth writing as a remark of its own.</summary>
			internal bool Explains;
			/// <summary>Where this train is to be standing, for the request path to consult.</summary>
			internal AiIdleCause? Cause;
			/// <summary>True where nothing may be done about this train because its meeting is not yet knowable.</summary>
			internal bool AwaitingDeparture;
			/// <summary>True where the train has no work left to do, and can be made an ordinary AI train again.</summary>
			internal bool Disposes;
			internal string Trouble;
			internal string TroubleKey;
			internal bool StopAhead;
		}

		/// <summary>
		/// What the junction-speed evaluator has determined for this train.
		/// </summary>
		private struct JunctionOrder
		{
			internal JunctionSpeedState State;
			/// <summary>The advice in force.</summary>
			internal JunctionSpeedWindow Zone;
			/// <summary>The window the train is standing within right now.</summary>
			internal JunctionSpeedWindow Inside;
			/// <summary>Whether the train is within any window at all.</summary>
			internal bool IsInside;

			/// <summary>How many windows the train is within at once.</summary>
			internal int InsideCount;

			/// <summary>What is to be said of the speed, with its trouble where the train is not working the route as timetabled.</summary>
			internal string Detail;
			internal string Trouble;
		}

		private struct RecoveryScene
		{
			internal bool Stopped;
			internal bool AtStation;
			internal int Station;
			internal bool FinalStop;
			internal bool Immobilized;
			internal bool Forced;
			internal bool ViolationHeld;
			internal bool SafeState;
			internal bool AtRedSignal;
			internal bool DepartureHeld;
			internal string StationHold;
			internal bool AwaitingAuthorisation;
			internal bool HoldReached;
			internal string HoldPlace;
			internal string JumpingTo;
			internal ZoneOrder Zone;
			internal RequestOrder Request;
			internal bool DoorsInterlocked;
		}

		private struct ZoneOrder
		{
			internal int ZoneId;
			internal string ZoneName;
			internal double StopAt;
			internal double Distance;
			internal double LimitKph;
			internal AiWorkZoneStatus Status;
			internal bool AtBoundary;
			internal bool Overran;
			internal bool Bypassing;
			internal string WaitsForTrack0;
		}

		/// <summary>
		/// A junction-crossover conflict: which conflict, and the measures the checks judge against. <see cref="FoulLow"/> and
		/// <see cref="FoulHigh"/> bound the span the confirmed switching could foul.
		/// </summary>
		internal struct CrossoverConflict
		{
			internal string Id;
			internal string Name;
			internal int ToRail;
			internal bool Confirmed;
			internal double Fouling;
			internal double FoulLow;
			internal double FoulHigh;
			internal double Hold;
			internal string Unresolved;
		}

		/// <summary>The state of the train along the hold, which the interlock judges for how far it has got.</summary>
		internal struct CrossoverContext
		{
			internal double Speed;
			internal bool SafeState;
			internal bool Stopped;
		}

		/// <summary>
		/// The means by which a crossing interlock keeps a train short of the conflict.
		/// </summary>
		internal interface ICrossoverAuthority
		{
			CrossoverVerdict Judge(int trainId, TrainBase train, CrossoverConflict conflict, CrossoverContext context);
			/// <summary>A train whose hold has been withdrawn from it, so that a reservation it holds may be closed rather than lapsed.</summary>
			void Cancelled(int trainId, CrossoverConflict conflict, string why);
		}

		/// <summary>
		/// What the crossover evaluator has determined for a train whose movement authority passes a junction over a converging route.
		/// </summary>
		private struct CrossoverOrder
		{
			/// <summary>Where to stand short of (NaN: nowhere at present).</summary>
			internal double StopAt;
			internal bool StopNow;
			internal bool Holding;
			internal string Detail;
			internal string RunDetail;
			internal string Trouble;
		}
	}
}
