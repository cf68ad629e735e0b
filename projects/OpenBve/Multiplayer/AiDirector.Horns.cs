using System;
using System.Collections.Generic;
using System.Linq;
using Multiplayer;
using Multiplayer.Data;
using OpenBveApi;
using OpenBveApi.Runtime;
using OpenBveApi.Trains;
using RouteManager2.Stations;
using TrainManager.Car;
using TrainManager.Trains;

namespace OpenBve.Multiplayer
{
	internal static partial class AiDirector
	{
		/// <summary>Whether any car still commands <paramref name="left"/> or right doors open.</summary>
		private static bool CommandedOpen(TrainBase train, bool left, bool right)
		{
			if (train?.Cars == null || (!left && !right)) return false;
			for (int a = 0; a < train.Cars.Length; a++)
			{
				CarBase car = train.Cars[a];
				if (car?.Doors == null) continue;
				for (int d = 0; d < car.Doors.Length; d++)
				{
					Door door = car.Doors[d];
					if (door != null && door.AnticipatedOpen && (door.Direction == -1 ? left : right)) return true;
				}
			}
			return false;
		}

		/// <summary>The phase of a train's doors on one side, or closed when it has no doors on that side.</summary>
		private static DoorPhase DoorPhaseFor(TrainBase train, bool left)
		{
			if (train?.Cars == null) return DoorPhase.Closed;
			double lowest = double.PositiveInfinity;
			double highest = double.NegativeInfinity;
			bool anticipated = false;
			bool any = false;
			for (int a = 0; a < train.Cars.Length; a++)
			{
				CarBase car = train.Cars[a];
				if (car?.Doors == null) continue;
				for (int d = 0; d < car.Doors.Length; d++)
				{
					Door door = car.Doors[d];
					if (door == null || (door.Direction < 0) != left) continue;
					any = true;
					if (door.State < lowest) lowest = door.State;
					if (door.State > highest) highest = door.State;
					if (door.AnticipatedOpen) anticipated = true;
				}
			}
			return any ? DoorPhases.Decide(lowest, highest, anticipated, true) : DoorPhase.Closed;
		}

		/// <summary>The word for the sides the status's phases say are open, or the empty string when none are.</summary>
		private static string OpenSide(global::Multiplayer.Data.AiStatusData status)
		{
			bool left = status.LeftDoorPhase != DoorPhase.Closed;
			bool right = status.RightDoorPhase != DoorPhase.Closed;
			if (left && right) return " on both sides";
			if (left) return " on the left";
			if (right) return " on the right";
			return string.Empty;
		}

		/// <summary>Switches a train's door close mode to manual, remembering the mode it had so it can be put back.</summary>
		private static void HoldDoorCloseMode(Driven driven, TrainBase train)
		{
			if (train == null) return;
			if (!driven.DoorCloseModeWas.HasValue || driven.DoorTrain != train)
			{
				// A different train was holding, or none is remembered: put that one back first, so
				// no train is ever left holding another's borrowed mode.
				RestoreDoorCloseMode(driven);
				driven.DoorCloseModeWas = train.Specs.DoorCloseMode;
				driven.DoorTrain = train;
			}
			train.Specs.DoorCloseMode = DoorMode.Manual;
		}

		/// <summary>Puts back the door close mode <see cref="HoldDoorCloseMode"/> borrowed, for the train it was borrowed from.</summary>
		private static void RestoreDoorCloseMode(Driven driven)
		{
			if (driven?.DoorCloseModeWas == null) return;
			TrainBase train = driven.DoorTrain;
			DoorMode mode = driven.DoorCloseModeWas.Value;
			driven.DoorCloseModeWas = null;
			driven.DoorTrain = null;
			if (train != null && train.Specs.DoorCloseMode == DoorMode.Manual) train.Specs.DoorCloseMode = mode;
		}

		private static void ForceShut(int trainId, TrainBase train)
		{
			if (train?.Cars == null) return;
			// Pending reopens and door locks are cleared, so the close is not undone afterwards.
			for (int a = 0; a < train.Cars.Length; a++)
			{
				CarBase car = train.Cars[a];
				if (car?.Doors == null) continue;
				for (int d = 0; d < car.Doors.Length; d++)
				{
					Door door = car.Doors[d];
					if (door == null) continue;
					door.AnticipatedReopen = false;
					door.ReopenCounter = 0;
					door.NextReopenTime = 0.0;
					door.DoorLockDuration = 0.0;
				}
			}
			// A door still commanded open after the close means the close was refused.
			bool wasOpen = AnyDoorCommandedOpen(train);
			train.CloseDoors(true, true);
			bool refused = AnyDoorCommandedOpen(train);
			if (refused) Program.FileSystem.AppendToLogFile("multiplayer: a dispatcher's door close on train " + trainId + " was refused by the train's door interlock (" + train.SafetySystems.DoorInterlockState + ").", true);
			global::Multiplayer.Diagnostics.MultiplayerTestMetrics.Emit("ai_doors_forced_shut", ("trainId", trainId), ("stationIndex", train.Station), ("wasOpen", wasOpen), ("refused", refused), ("interlock", train.SafetySystems.DoorInterlockState.ToString()), ("doorCloseMode", train.Specs.DoorCloseMode.ToString()));
		}

		/// <summary>
		/// Whether <paramref name="train"/>'s front is on Track 0; no train at all counts as on it.
		/// </summary>
		internal static bool OnRail0(TrainBase train)
		{
			return train == null || train.FrontRail == 0;
		}

		/// <summary>
		/// Metres from a train's nose to the nearest other train ahead of it on its own track.
		/// </summary>
		private static double TrainAheadOnItsRail(TrainBase train, bool runsReverse)
		{
			double nearest = double.PositiveInfinity;
			var manager = Program.TrainManager;
			if (manager?.Trains == null) return nearest;
			int rail = train.FrontRail;
			double noseTm = train.FrontCarTrackPosition;
			foreach (TrainBase other in manager.Trains)
			{
				if (other == null || other == train || other.State != TrainState.Available || other.Cars == null || other.Cars.Length == 0) continue;
				// When hosting the AI, player trains are not counted.
				if (Program.MultiplayerAiHostMode && other.IsPlayerTrain) continue;
				// A train counts when either of its ends is on this track.
				bool sameTrack = other.FrontRail == rail || other.RearRail == rail;
				if (!sameTrack) continue;
				double gap = AiBrakingCurve.AheadGap(noseTm, other.FrontCarTrackPosition, other.RearCarTrackPosition, runsReverse);
				if (double.IsNaN(gap)) continue;
				if (gap < nearest) nearest = gap;
			}
			return nearest;
		}

		/// <summary>
		/// The track position of the nearest stop the train calls at that lies more than a metre and
		/// no more than <paramref name="within"/> metres ahead of its nose; NaN when there is none.
		/// </summary>
		/// <param name="train">The train to look ahead of.</param>
		/// <param name="within">How far along the track to look, in metres.</param>
		/// <param name="stationIndex">The chosen stop's index in the route's station list, or -1.</param>
		internal static double NextStopAhead(TrainBase train, double within, out int stationIndex)
		{
			stationIndex = -1;
			double nearest = double.NaN;
			if (!OnRail0(train)) return nearest;
			double noseTm = train.FrontCarTrackPosition;
			for (int a = 0; a < Program.CurrentRoute.Stations.Length; a++)
			{
				RouteStation station = Program.CurrentRoute.Stations[a];
				if (!station.StopsHere(train)) continue;
				int timetableStop = station.GetStopIndex(train);
				if (timetableStop < 0) continue;
				double positionTm = station.Stops[timetableStop].TrackPosition;
				double gap = positionTm - noseTm;
				if (gap <= 1.0d || gap > within) continue;
				if (double.IsNaN(nearest) || positionTm < nearest) { nearest = positionTm; stationIndex = a; }
			}
			return nearest;
		}

		/// <summary>The nearest track-position distance, ahead of <paramref name="train"/>, that a signal has set at "stop".</summary>
		internal static double RedSignalAhead(TrainBase train, int except = -1)
		{
			RouteManager2.SignalManager.Section[] sections = Program.CurrentRoute?.Sections;
			if (sections == null || !OnRail0(train)) return double.PositiveInfinity;
			double nose = train.FrontCarTrackPosition;
			bool reverse = train.CurrentDirection == TrackDirection.Reverse;
			double nearest = double.PositiveInfinity;
			for (int i = 0; i < sections.Length; i++)
			{
				RouteManager2.SignalManager.Section section = sections[i];
				if (section == null || section.Invisible || i == except) continue;
				RouteManager2.SignalManager.SectionAspect[] aspects = section.Aspects;
				if (aspects == null || section.CurrentAspect < 0 || section.CurrentAspect >= aspects.Length || aspects[section.CurrentAspect].Speed != 0.0) continue;
				double distance = Game.DispatcherDirection.DistanceAhead(section.TrackPosition, nose, reverse);
				if (distance < 0.0) continue;
				if (!(distance >= nearest)) nearest = distance;
			}
			return nearest;
		}

		/// <summary>The track position of the nearest signal ahead of <paramref name="train"/>, <paramref name="beyond"/> metres or more off; NaN when there is none.</summary>
		internal static double NextSignalAhead(TrainBase train, double beyond)
		{
			if (!OnRail0(train)) return double.NaN;
			RouteManager2.SignalManager.Section[] sections = Program.CurrentRoute.Sections;
			int index = AiSignalReading.NearestAhead(sections, train.FrontCarTrackPosition, train.CurrentDirection == TrackDirection.Reverse, beyond, double.PositiveInfinity);
			return AiSignalReading.PositionOf(sections, index);
		}

		/// <summary>
		/// Whether <paramref name="stationIndex"/> is the last station the train will stop at — a
		/// <see cref="StationType.Terminal"/> station, or one after which no other station is
		/// booked.
		/// </summary>
		internal static bool IsFinalStop(TrainBase train, int stationIndex)
		{
			RouteStation[] stations = Program.CurrentRoute.Stations;
			if (stationIndex < 0 || stationIndex >= stations.Length) return false;
			if (!OnRail0(train)) return false;
			if (stations[stationIndex].Type == StationType.Terminal) return true;
			for (int a = stationIndex + 1; a < stations.Length; a++)
			{
				if (stations[a].StopsHere(train)) return false;
			}
			return true;
		}

		/// <summary>Whether<paramref name="a"/> and<paramref name="b"/> disagree about anything the track or another machine reads.</summary>
		private static bool Differs(global::Multiplayer.Data.AiStatusData a, global::Multiplayer.Data.AiStatusData b)
		{
			if (a.Status != b.Status || a.Detail != b.Detail || a.StationIndex != b.StationIndex || a.Cause != b.Cause)
				return true;
			if (a.AwaitingDeparture != b.AwaitingDeparture || a.ReadyForHandBack != b.ReadyForHandBack)
				return true;
			if (a.RunComplete != b.RunComplete)
				return true;
			if (a.SkipConsumedSerial != b.SkipConsumedSerial || a.DepartureConsumedSerial != b.DepartureConsumedSerial)
				return true;
			if (a.Driving != b.Driving)
				return true;
			if (a.JumpConsumedSerial != b.JumpConsumedSerial || a.AlertReason != b.AlertReason)
				return true;
			if (a.LeftDoorPhase != b.LeftDoorPhase || a.RightDoorPhase != b.RightDoorPhase || a.PlatformSide != b.PlatformSide || a.DoorsReopened != b.DoorsReopened || a.CloseDoorsConsumedSerial != b.CloseDoorsConsumedSerial || a.DoorBlock != b.DoorBlock)
				return true;
			if (!SameIds(a.ActiveSpeedControls, b.ActiveSpeedControls) || !SameIds(a.CompletedSpeedControls, b.CompletedSpeedControls))
				return true;
			if (!SameIds(a.FiredHornEvents, b.FiredHornEvents) || !SameIds(a.ClearedHornEvents, b.ClearedHornEvents))
				return true;
			if (a.WorkZoneReleaseConsumedSerial != b.WorkZoneReleaseConsumedSerial || a.WorkZoneBypassConsumedSerial != b.WorkZoneBypassConsumedSerial)
				return true;
			if (a.OvershootStationIndex != b.OvershootStationIndex || !SameNumber(a.OvershootStopPosition, b.OvershootStopPosition))
				return true;
			if (a.CarsAtPlatform != b.CarsAtPlatform)
				return true;
			if (a.ConditionSection != b.ConditionSection || a.ConditionKind != b.ConditionKind
				|| a.ConditionIndication != b.ConditionIndication || a.ConditionFailureEffect != b.ConditionFailureEffect
				|| a.ConditionSectionDeviceActive != b.ConditionSectionDeviceActive || !SameNumber(a.ConditionSignalPosition, b.ConditionSignalPosition)
				|| a.LastSignalSection != b.LastSignalSection || a.LastSignalIndication != b.LastSignalIndication
				|| a.NextSignalSection != b.NextSignalSection || a.NextSignalIndication != b.NextSignalIndication)
				return true;
			if (a.FollowUpArrivedSection != b.FollowUpArrivedSection)
				return true;
			if (a.AnswerConsumedSerial != b.AnswerConsumedSerial)
				return true;
			if (a.SafetyStopPhase != b.SafetyStopPhase || a.PassedSerial != b.PassedSerial || a.RestrictionDoneSerial != b.RestrictionDoneSerial)
				return true;
			if (a.RecoveryConsumedSerial != b.RecoveryConsumedSerial)
				return true;
			if (a.RecoveryOutcome != b.RecoveryOutcome || a.RecoveryBlock != b.RecoveryBlock || a.RecoveryDetail != b.RecoveryDetail)
				return true;
			if (a.ArrivedUnixMs != b.ArrivedUnixMs || a.DepartureDueUnixMs != b.DepartureDueUnixMs
				|| a.ScheduledDepartureUnixMs != b.ScheduledDepartureUnixMs
				|| !SameNumber(a.DwellSeconds, b.DwellSeconds) || a.DwellSource != b.DwellSource)
				return true;
			if (a.JourneyStepsDone != b.JourneyStepsDone || a.JourneyPhase != b.JourneyPhase || a.JourneyArrivedUnixMs != b.JourneyArrivedUnixMs
				|| a.JourneyKey != b.JourneyKey)
				return true;
			if (a.CrossoverState != b.CrossoverState || a.CrossoverConnectionId != b.CrossoverConnectionId
				|| a.CrossoverCause != b.CrossoverCause || a.CrossoverReason != b.CrossoverReason || !SameNumber(a.CrossoverHoldPosition, b.CrossoverHoldPosition)
				|| a.JunctionState != b.JunctionState || a.JunctionConnectionId != b.JunctionConnectionId || !SameNumber(a.JunctionLimitKph, b.JunctionLimitKph)
				|| a.JourneyOverrunStep != b.JourneyOverrunStep || a.JourneyOverrunUnixMs != b.JourneyOverrunUnixMs)
				return true;
			if (a.OverrideOffer != b.OverrideOffer || a.OverrideReason != b.OverrideReason || a.OverridePlayerName != b.OverridePlayerName || ProtectingSection(a) != ProtectingSection(b))
				return true;
			return false;
		}

		private static bool SameNumber(double a, double b)
		{
			return a.Equals(b);
		}

		private static int ProtectingSection(global::Multiplayer.Data.AiStatusData status)
		{
			return status.OverrideSignals != null && status.OverrideSignals.Count > 0 && status.OverrideSignals[0] != null ? status.OverrideSignals[0].Section : -1;
		}

		private static bool SameIds(List<int> a, List<int> b)
		{
			if (ReferenceEquals(a, b)) return true;
			if (a == null || b == null) return (a == null || a.Count == 0) && (b == null || b.Count == 0);
			if (a.Count != b.Count) return false;
			for (int index = 0; index < a.Count; index++)
			{
				if (a[index] != b[index]) return false;
			}
			return true;
		}

		/// <summary>Whether <paramref name="control"/> is present and in force.</summary>
		private static bool Usable(global::Multiplayer.Data.AiSpeedControlData control)
		{
			return control != null && control.InForce();
		}

		/// <summary>
		/// Sounds the horn cues the train has passed this tick, and reports which cues have fired
		/// and which have cleared.
		/// </summary>
		private static void Horns(int trainId, TrainBase train, global::Multiplayer.Data.AiOrdersData orders, Driven driven, global::Multiplayer.Data.AiStatusData status, double nowFront, double nowRear, double elapsed)
		{
			// The train's extent at the end of this tick.
			double low = Math.Min(nowFront, nowRear);
			double high = Math.Max(nowFront, nowRear);
			// Last tick's extent counts only when it was taken on this same train and lies near
			// where the train is now: a train set down elsewhere has run past nothing.
			bool sameTrain = !double.IsNaN(driven.HornWasLow) && !double.IsNaN(driven.HornWasHigh) && ReferenceEquals(driven.HornTrain, train)
				&& Math.Abs(low - driven.HornWasLow) <= PlacedRatherThanRunBeyond && Math.Abs(high - driven.HornWasHigh) <= PlacedRatherThanRunBeyond;
			double wasLow = driven.HornWasLow;
			double wasHigh = driven.HornWasHigh;
			driven.HornTrain = train;
			driven.HornWasLow = low;
			driven.HornWasHigh = high;
			Reconcile(orders, driven);
			// A sounding horn is silenced once its cue is gone or disabled, the orders are
			// disabled or the train has derailed.
			if (driven.Sounding != null)
			{
				if (driven.Sounding.EventId == WorkZoneHornEventId)
				{
					if (driven.WorkZoneHornZone == 0 || !orders.Enabled || train.Derailed) Silence(driven);
				}
				else if (IsJourneyId(driven.Sounding.EventId))
				{
					if (!orders.Enabled || train.Derailed) Silence(driven);
				}
				else
				{
					AiHornEventData playing = Event(orders, driven.Sounding.EventId);
					if (playing == null || !playing.Enabled || !orders.Enabled || train.Derailed) Silence(driven);
				}
			}
			Advance(driven, elapsed);
			if (sameTrain && orders.Enabled && !train.Derailed && orders.HornEvents != null
				&& Program.CurrentHost != null && Program.CurrentHost.SimulationState == SimulationState.Running)
			{
				double wasCentre = (wasHigh + wasLow) * 0.5;
				double centre = (high + low) * 0.5;
				if (centre != wasCentre)
				{
					bool increasing = centre > wasCentre;
					double from = increasing ? wasHigh : wasLow;
					double to = increasing ? high : low;
					List<AiHornEventData> crossed = null;
					foreach (AiHornEventData horn in orders.HornEvents)
					{
						if (!Usable(horn) || !Reported(horn, driven)) continue;
						if (!horn.ShouldFire(from, to)) continue;
						if (crossed == null) crossed = new List<AiHornEventData>();
						crossed.Add(horn);
					}
					// The work zone's horn is checked the same way.
					if (driven.WorkZoneHorn != null && !driven.WorkZoneHornSounded && driven.WorkZoneHorn.ShouldFire(from, to))
					{
						if (crossed == null) crossed = new List<AiHornEventData>();
						crossed.Add(driven.WorkZoneHorn);
					}
					foreach (AiHornEventData journeyHorn in driven.JourneyHornsDue)
					{
						if (!driven.JourneyHornsSounded.Contains(journeyHorn.Id) && journeyHorn.ShouldFire(from, to))
						{
							if (crossed == null) crossed = new List<AiHornEventData>();
							crossed.Add(journeyHorn);
						}
					}
					if (crossed != null)
					{
						// Nearest first in the direction of travel.
						crossed.Sort(delegate(AiHornEventData x, AiHornEventData y)
						{
							return increasing ? x.Position.CompareTo(y.Position) : y.Position.CompareTo(x.Position);
						});
						foreach (AiHornEventData horn in crossed)
						{
							if (horn.Id == WorkZoneHornEventId) driven.WorkZoneHornSounded = true;
							else if (IsJourneyId(horn.Id)) driven.JourneyHornsSounded.Add(horn.Id);
							else driven.HornFired.Add(horn.Id);
							Begin(driven, train, horn);
							global::Multiplayer.Diagnostics.MultiplayerTestMetrics.Emit("ai_horn_fired", ("trainId", trainId), ("eventId", horn.Id), ("position", horn.Position), ("horn", horn.Horn.ToString()), ("pattern", string.IsNullOrEmpty(horn.Pattern) ? "-" : horn.Pattern), ("direction", increasing ? "Forward" : "Reverse"), ("leadFrom", from), ("leadTo", to));
						}
					}
				}
			}
			if (orders.HornEvents != null)
			{
				foreach (AiHornEventData horn in orders.HornEvents)
				{
					if (horn == null) continue;
					if (driven.HornFired.Contains(horn.Id)) status.FiredHornEvents.Add(horn.Id);
					else if (horn.ShouldArm(nowFront, nowRear) && !horn.ClearReportWaits(driven.Sounding != null && driven.Sounding.EventId == horn.Id)) status.ClearedHornEvents.Add(horn.Id);
				}
			}
		}

		/// <returns>Whether <paramref name="horn"/> is one this run has neither fired nor seen fired already.</returns>
		private static bool Reported(AiHornEventData horn, Driven driven)
		{
			return !driven.HornFired.Contains(horn.Id) && !driven.HornSeen.Contains(horn.Id);
		}

		private static bool Usable(AiHornEventData horn)
		{
			return horn != null && !double.IsNaN(horn.Position) && !double.IsInfinity(horn.Position) && horn.DurationSeconds >= 0.1 && horn.DurationSeconds <= 30.0 && horn.Slot >= 0 && horn.Slot <= 2 && Readable(horn.Pattern);
		}

		private static bool Readable(string pattern)
		{
			if (string.IsNullOrEmpty(pattern)) return true;
			if (pattern.Length > 16) return false;
			// Only L and S, compared without regard to culture.
			for (int i = 0; i < pattern.Length; i++)
			{
				char c = char.ToUpperInvariant(pattern[i]);
				if (c != 'L' && c != 'S') return false;
			}
			return true;
		}

		/// <summary>The blasts a cue's pattern sounds, in order, as alternating sounding and silent spans.</summary>
		/// <remarks>
		/// Each letter is one blast; blasts are separated by silent spans of a third of the
		/// duration. A cue without a pattern sounds once for its whole duration.
		/// </remarks>
		private static double[] Steps(AiHornEventData horn)
		{
			string pattern = horn.Pattern;
			if (string.IsNullOrEmpty(pattern)) return new[] { Math.Max(horn.DurationSeconds, 0.1) };
			double gap = Math.Max(horn.DurationSeconds * (1.0 / 3.0), 0.1);
			double[] steps = new double[pattern.Length * 2 - 1];
			for (int index = 0; index < pattern.Length; index++)
			{
				if (index > 0) steps[index * 2 - 1] = gap;
				steps[index * 2] = Math.Max(AiHornPattern.BlastSeconds(pattern[index], horn.DurationSeconds), 0.1);
			}
			return steps;
		}

		/// <summary>
		/// Sounds <paramref name="horn"/> from the driver's car's slot, following its blast sequence.
		/// </summary>
		private static void Begin(Driven driven, TrainBase train, AiHornEventData horn)
		{
			// The blast sequence: alternating sounding and silent spans.
			double[] steps = Steps(horn);
			if (steps == null || steps.Length == 0) return;
			if (train?.Cars == null) return;
			int car = train.DriverCar;
			if (car < 0 || car >= train.Cars.Length) return;
			CarBase lead = train.Cars[car];
			int slot = horn.Slot;
			if (lead?.Horns == null || slot < 0 || slot >= lead.Horns.Length || lead.Horns[slot] == null) return;
			// A new horn cuts the old one off.
			Silence(driven);
			driven.Sounding = new Blast { EventId = horn.Id, Train = train, Car = lead, Slot = slot, Type = (byte)horn.Horn, Toggles = lead.Horns[slot].Loop && !lead.Horns[slot].StartEndSounds, Steps = steps, Step = 0, Left = steps[0] };
			Hold(driven.Sounding);
		}

		/// <summary>
		/// Holds a sounding blast's horn: a toggle horn keeps its loop sustaining until it is
		/// released, and other horns are played again.
		/// </summary>
		private static void Hold(Blast blast)
		{
			if (!blast.KeyedDown || !blast.Toggles) Reach(blast)?.Play();
			blast.KeyedDown = true;
			// Report the horn as sounding.
			HornReporter.Sounded(blast.Train, blast.Type);
		}

		/// <summary>
		/// Walks a train's blasts to where its clock reaches, releasing or sounding the horn
		/// where the sounding/silent pattern changes state.
		/// </summary>
		private static void Advance(Driven driven, double elapsed)
		{
			Blast blast = driven.Sounding;
			if (blast == null) return;
			blast.Left -= elapsed;
			// Several spans can close within one tick: walk them all.
			while (blast.Left <= 0.0 && blast.Step < blast.Steps.Length)
			{
				blast.Step++;
				if (blast.Step >= blast.Steps.Length) break;
				blast.Left += blast.Steps[blast.Step];
				// An even span sounds.
				if (blast.Step % 2 == 0) break;
			}
			if (blast.Step >= blast.Steps.Length)
			{
				Silence(driven);
				return;
			}
			if (blast.Step % 2 == 0)
			{
				Hold(blast);
				return;
			}
			if (blast.KeyedDown)
			{
				Release(blast);
				blast.KeyedDown = false;
			}
		}

		/// <summary>
		/// Stops a train's sounding horn, releasing it if it is held down.
		/// </summary>
		private static void Silence(Driven driven)
		{
			Blast blast = driven?.Sounding;
			if (blast == null) return;
			driven.Sounding = null;
			if (blast.KeyedDown) Release(blast);
		}

		private static void Release(Blast blast)
		{
			Horn horn = Reach(blast);
			if (horn == null) return;
			horn.Stop();
			if (!blast.Toggles) return;
			// A toggle horn whose sound is still playing is played and stopped again so its loop ends.
			if (Program.Sounds != null && Program.Sounds.IsPlaying(horn.Source)) horn.Play();
			horn.Stop();
		}

		private static Horn Reach(Blast blast)
		{
			CarBase car = blast.Car;
			return car?.Horns == null || blast.Slot < 0 || blast.Slot >= car.Horns.Length ? null : car.Horns[blast.Slot];
		}

		/// <summary>
		/// Brings a train's fired and seen sets in step with the cues the orders still carry: a
		/// cue that no longer exists drops out of both; a fired cue the orders already mark as
		/// fired moves to the seen set; a seen cue the orders no longer mark as fired is forgotten.
		/// </summary>
		private static void Reconcile(global::Multiplayer.Data.AiOrdersData orders, Driven driven)
		{
			foreach (int id in driven.HornFired.ToList())
			{
				AiHornEventData horn = Event(orders, id);
				if (horn == null)
				{
					driven.HornFired.Remove(id);
					driven.HornSeen.Remove(id);
				}
				else if (horn.Fired)
				{
					driven.HornSeen.Add(id);
					driven.HornFired.Remove(id);
				}
			}
			foreach (int id in driven.HornSeen.ToList())
			{
				AiHornEventData horn = Event(orders, id);
				if (horn == null || !horn.Fired) driven.HornSeen.Remove(id);
			}
		}

		private static AiHornEventData Event(global::Multiplayer.Data.AiOrdersData orders, int id)
		{
			if (orders?.HornEvents == null) return null;
			foreach (AiHornEventData horn in orders.HornEvents)
			{
				if (horn != null && horn.Id == id) return horn;
			}
			return null;
		}

		/// <summary>A readable name for a station, for log lines.</summary>
		private static string StationName(int stationIndex)
		{
			RouteManager2.Stations.RouteStation[] stations = Program.CurrentRoute?.Stations;
			if (stations == null || stationIndex < 0 || stationIndex >= stations.Length) return "the station";
			string name = stations[stationIndex].Name;
			return !string.IsNullOrWhiteSpace(name) ? "“" + name + "”" : "station " + stationIndex.ToString(System.Globalization.CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Secures a train for its player's hand-back at a station and returns the area it is
		/// held in, or null when it is not held.
		/// </summary>
		/// <remarks>
		/// A held area is let go when the hand-back is called off, the train cannot be reclaimed,
		/// it was set down somewhere else, or it passed the area's boundary. Otherwise a new area
		/// is taken where the orders say the train waits, or at its current station when it stands
		/// at its stop, has stopped past it, or has halted in its stopping zone.
		/// </remarks>
		private static HandBackArea HandBackHere(int trainId, TrainBase train, global::Multiplayer.Data.AiOrdersData orders, Driven driven, bool runsReverse, double front, bool stopped, bool atStation, double elapsed, bool halted)
		{
			HandBackArea area = driven.HandBack;
			if (!orders.ReturnToPlayer)
			{
				driven.HandBackJumpedFrom = -1;
				if (area != null) LetGoOfHandBack(trainId, train, driven, area, front, "the hand-over was called off");
				return null;
			}
			if (!ReclaimEligible(trainId, train))
			{
				if (area != null) LetGoOfHandBack(trainId, train, driven, area, front, "it is not wholly on Track 0, its crossing over");
				return null;
			}
			if (area != null)
			{
				if (!ReferenceEquals(driven.HandBackTrain, train) || Math.Abs(front - driven.HandBackFront) > Math.Abs(train.CurrentSpeed) * elapsed + HandBackPlacedBeyond)
				{
					// A train that moved further than it could have run was set down elsewhere.
					LetGoOfHandBack(trainId, train, driven, area, front, "it was set down somewhere else");
					return null;
				}
				if (area.IsPastTheBoundary(front))
				{
					// The train ran past the area before its player took it over.
					LetGoOfHandBack(trainId, train, driven, area, front, "it reached " + HandBackBoundaryName(area) + " before its player took it over; it will be offered at the next station");
					global::Multiplayer.Diagnostics.MultiplayerTestMetrics.Emit("ai_hand_back_missed", ("trainId", trainId), ("stationIndex", area.StationIndex), ("trackPosition", front), ("stop", area.Stop), ("boundary", area.Boundary), ("boundaryIsSignal", area.BoundaryIsSignal));
					return null;
				}
				driven.HandBackFront = front;
				NoteHandBackSecured(trainId, train, driven, area, front);
				return area;
			}
			RouteManager2.Stations.HandBackArea found = null;
			string how = null;
			// The station the orders say the train waits at, unless it was jumped away from.
			if (orders.AwaitingHandBack && orders.HandBackStationIndex != driven.HandBackJumpedFrom)
			{
				HandBackArea onIt = StopArea(train, orders.HandBackStationIndex, runsReverse);
				if (onIt != null && onIt.Contains(front)) { found = onIt; how = "where the orders say it waits"; }
			}
			// Otherwise the train's current station.
			if (found == null && train.Station >= 0)
			{
				HandBackArea current = StopArea(train, train.Station, runsReverse);
				if (current != null && !current.IsPastTheBoundary(front))
				{
					if (atStation) { found = current; how = "at its stop"; }
					else if (stopped && train.StationState == TrainStopState.Pending && current.IsPastTheStop(front)) { found = current; how = "past its stop"; }
					else if (halted && driven.Away == null && current.Contains(front)) { found = current; how = "halted in its stopping zone"; }
				}
			}
			if (found == null) return null;
			driven.HandBack = found;
			driven.HandBackSecuredAt = double.NaN;
			driven.HandBackTrain = train;
			driven.HandBackFront = front;
			driven.HandBackJumpedFrom = -1;
			driven.HandBackBrake = false;
			Program.FileSystem.AppendToLogFile("multiplayer: AI train " + trainId + " is secured for its player " + how + " at " + StationName(found.StationIndex) + ", at " + Metres(front) + "; the hand-over there stands until it reaches " + HandBackBoundaryName(found) + " at " + Metres(found.Boundary) + ".", true);
			global::Multiplayer.Diagnostics.MultiplayerTestMetrics.Emit("ai_hand_back_area_set", ("trainId", trainId), ("stationIndex", found.StationIndex), ("how", how), ("trackPosition", front), ("stop", found.Stop), ("boundary", found.Boundary), ("boundaryIsSignal", found.BoundaryIsSignal));
			NoteHandBackSecured(trainId, train, driven, found, front);
			return found;
		}

		/// <summary>
		/// Whether <paramref name="train"/> can be handed back to its player: wholly on Track 0 and
		/// holding no protection.
		/// </summary>
		internal static bool ReclaimEligible(int trainId, TrainBase train)
		{
			return train.IsWhollyOnRail0 && ProtectionHoldsBook.Of(trainId).Count == 0;
		}

		/// <summary>The hand-back area at <paramref name="stationIndex"/>'s own stopping position, for this train.</summary>
		private static HandBackArea StopArea(TrainBase train, int stationIndex, bool runsReverse)
		{
			RouteManager2.Stations.RouteStation[] stations = Program.CurrentRoute?.Stations;
			if (stations == null || stationIndex < 0 || stationIndex >= stations.Length || !stations[stationIndex].StopsHere(train)) return null;
			return HandBackArea.Find(Program.CurrentRoute, stationIndex, train, runsReverse);
		}
	}
}
