using System;
using System.Globalization;
using Multiplayer;
using Multiplayer.Data;
using Multiplayer.Diagnostics;
using Newtonsoft.Json;
using OpenBveApi;
using OpenBveApi.Colors;
using OpenBveApi.FileSystem;
using OpenBveApi.Routes;
using OpenBveApi.Trains;
using OpenBveApi.World;
using TrainManager;
using TrainManager.Car;
using TrainManager.Handles;
using TrainManager.SafetySystems;
using TrainManager.Trains;

namespace OpenBve.Multiplayer {
	internal static partial class AiDirector {
		/// <summary>Refuses a standing jump for anything written against the train's interlocking at the
		/// moment it is asked for, naming what is in the way.</summary>
		private static string JumpBlocked(TrainBase train, int stationIndex) {
			AbstractTrain occupier = Program.MultiplayerAiHostMode ? TrainManagerBase.PlayerTrain : null;
			return StationJumpRequester.WhyNotClear(train, stationIndex, occupier);
		}
		/// <summary>Refuses a standing position jump for anything written against the train's interlocking at the
		/// moment it is asked for, naming what is in the way.</summary>
		private static string WhyNotJump(int trainId, TrainBase train, int stationIndex, out bool waiting) {
			waiting = false;
			string refusal = JumpBlocked(train, stationIndex);
			if (refusal != null) return refusal;
			double front, rear;
			if (!train.TryGetStationJumpFootprint(stationIndex, out front, out rear)) return null;
			StationJumpClaims.State state = StationJumpClaims.Ask(trainId, stationIndex, front, rear, out string refused);
			waiting = state == StationJumpClaims.State.Waiting;
			if (state != StationJumpClaims.State.Refused) return null;
			return refused ??
			       "The server did not confirm the stop was clear, so the train was not moved.";
		}
		/// <summary>The reply both paths send. Carries the station's name along with its index.</summary>
		private static StationJumpResultData JumpAnswer(int trainId, int stationIndex, bool jumped,
		                                                string reason) => StationJumpResultData.For(
			trainId,
			stationIndex,
			StationJumpRequester.RouteStationName(stationIndex),
			jumped,
			reason);
		/// <summary>
		/// Decides the work-zone order for one tick: the zone this train must yield to, where, and any
		/// caution to apply on the approach.  Also settles the train's release/bypass records.
		/// </summary>
		private static ZoneOrder WorkZone(TrainBase train, AiOrdersData orders, Driven driven,
		                                  AiStatusData status, Game.DispatcherDirection direction, bool stopped) {
			var order = new ZoneOrder { StopAt = double.NaN, Distance = double.NaN, LimitKph = double.NaN };
			driven.WorkZoneHorn = null;
			double front = train.FrontCarTrackPosition;
			double rear = train.RearCarTrackPosition;
			bool forward = train.CurrentDirection != TrackDirection.Reverse;
			AiWorkZoneData assigned = orders.HasWorkZoneInstruction ? WorkZones.Find(orders.WorkZoneId) : null;
			// A stale zone sets nobody's train down.
			if (AiWorkZones.IsStale(assigned)) assigned = null;
			AiWorkZoneInstruction instruction = assigned == null
				? AiWorkZoneInstruction.None
				: orders.WorkZoneInstruction;
			// The bell is the one this zone asked for, once.
			if (assigned == null || driven.WorkZoneHornZone != assigned.Id) {
				driven.WorkZoneHornZone = assigned == null ? 0 : assigned.Id;
				driven.WorkZoneHornSounded = false;
			}
			if (assigned != null && !OnRail0(train)) order.WaitsForTrack0 = WorkZones.NameOf(assigned);
			foreach (AiWorkZoneData zone in WorkZones.InForce) {
				if (!OnRail0(train)) continue;
				if (assigned == null || zone.Id != assigned.Id) {
					AddZoneWindow(direction, zone, zone.SpeedKph / 3.6, true);
					continue;
				}
				bool releaseSeen = orders.WorkZoneReleased;
				bool inside = zone.Occupied(front, rear);
				order.ZoneId = zone.Id;
				order.ZoneName = WorkZones.NameOf(zone);
				order.Distance = AiWorkZones.DistanceTo(zone, front, forward);
				order.Status = AiWorkZones.StatusOf(zone, instruction, releaseSeen, front, rear,
				                                    train.CurrentSpeed * 3.6, forward);
				if (WorkZones.Cleared(zone, front, rear, forward)) {
					// Out the far end. The horn resets; so does the standing offer to bypass.
					driven.WorkZoneHornSounded = false;
					if (orders.WorkZoneBypassPending) driven.WorkZoneBypassDone = orders.WorkZoneBypassSerial;
					if (orders.WorkZoneReleasePending) driven.WorkZoneReleaseDone = orders.WorkZoneReleaseSerial;
					AddZoneWindow(direction, zone,
					              AiWorkZones.EffectiveSpeedKph(zone, instruction, orders.WorkZoneSpeedKph) / 3.6,
					              orders.WorkZoneBrakeEarly);
					continue;
				}
				PrepareApproachHorn(driven, orders, zone, forward, inside);
				double limit = AiWorkZones.EffectiveSpeedKph(zone, instruction, orders.WorkZoneSpeedKph);
				order.LimitKph = limit;
				if (double.IsNaN(limit)) {
					order.Bypassing = true;
					if (inside && orders.WorkZoneBypassPending) driven.WorkZoneBypassDone = orders.WorkZoneBypassSerial;
				} else {
					AddZoneWindow(direction, zone, limit / 3.6, orders.WorkZoneBrakeEarly);
					if (AiWorkZones.ShouldStopBefore(zone, instruction, releaseSeen)) {
						double boundary = forward ? zone.FromPosition : zone.ToPosition;
						double stopAt = forward ? boundary - 8d : boundary + 8d;
						double distance = Game.DispatcherDirection.DistanceAhead(stopAt, front, !forward);
						if (distance > -30d) {
							order.StopAt = stopAt;
							// Held at the boundary, stopped, and not yet clear: the train waits.
							order.AtBoundary = stopped && distance <= 10d;
						} else {
							order.Overran = true;
						}
					} else if (inside && orders.WorkZoneReleasePending) {
						driven.WorkZoneReleaseDone = orders.WorkZoneReleaseSerial;
					}
				}
			}
			status.WorkZoneReleaseConsumedSerial = driven.WorkZoneReleaseDone;
			status.WorkZoneBypassConsumedSerial = driven.WorkZoneBypassDone;
			return order;
		}

		/// <summary>Where the driver sounds the passing horn ahead of a work zone. It rides with the ZONE, not
		/// the bypass: every train warns the crew as it approaches. Only while the train is still AHEAD of
		/// the boundary - never while it is inside.</summary>
		private static void PrepareApproachHorn(Driven driven, AiOrdersData orders, AiWorkZoneData zone,
		                                        bool forward, bool inside) {
			if (!orders.WorkZoneSoundHorn || driven.WorkZoneHornSounded | inside) return;
			double lead = orders.WorkZoneHornMetres;
			if (double.IsNaN(lead) || lead < AiWorkZones.MinimumHornMetres || lead > AiWorkZones.MaximumHornMetres) lead = AiWorkZones.DefaultHornMetres;
			double boundary = forward ? zone.FromPosition : zone.ToPosition;
			var zoneHorn = new AiHornEventData {
				Id = WorkZoneHornEventId,
				Position = forward ? boundary - lead : boundary + lead,
				Horn = AiHornType.Passing,
				DurationSeconds = WorkZoneHornSeconds,
				Pattern = string.Empty,
				Direction = forward ? AiHornDirection.Forward : AiHornDirection.Reverse,
				Enabled = true
			};
			if (Usable(zoneHorn)) driven.WorkZoneHorn = zoneHorn;
		}

		private static void AddZoneWindow(Game.DispatcherDirection direction, AiWorkZoneData zone,
		                                  double limit, bool brakeAhead) {
			if (double.IsNaN(limit) || limit <= 0d) return;
			direction.SpeedWindows.Add(new Game.DispatcherDirection.SpeedWindow {
				Id = -zone.Id,
				Limit = limit,
				From = zone.FromPosition,
				To = zone.ToPosition,
				BrakeAhead = brakeAhead
			});
		}
		/// <summary>The cause AI Status should report for a stopped train, from the realized state.</summary>
		private static AiIdleCause IdleCause(TrainBase train, AiOrdersData orders, AiStatusData status,
		                                     Game.DispatcherDirection direction, double front, bool stopped,
		                                     bool atStation, bool immobilized, bool safeState,
		                                     bool atRedSignal, bool placedByJump, string holdPlace,
		                                     string stationHold, ZoneOrder zone,
		                                     AiIdleCause? requestCause) {
			if (!stopped) return AiIdleCause.None;
			if (safeState || train.Derailed) return AiIdleCause.PlannedHold; // a fault the AI could not self-clear
			// A boarding dwell before its departure time, unless the jump itself placed the train.
			if (atStation && !placedByJump &&
			    train.StationState == TrainStopState.Boarding &&
			    Program.CurrentRoute.SecondsSinceMidnight < train.StationDepartureTime) return AiIdleCause.TimetableWait;
			if (immobilized) return AiIdleCause.HardwareProtection;
			// A held train is not idle: it holds until the dispatcher releases it.
			if (!orders.Enabled || status.ReadyForHandBack || status.RunComplete ||
			    holdPlace != null && !double.IsNaN(direction.StopPosition) &&
			    Game.DispatcherDirection.DistanceAhead(direction.StopPosition, front,
			                                           train.CurrentDirection == TrackDirection.Reverse) <= 10d ||
			    atStation && (stationHold == "hold" || stationHold == ReclaimStationHold) ||
			    orders.Authority == AiAuthority.Hold && direction.StopNow ||
			    zone.AtBoundary && zone.Status == AiWorkZoneStatus.Holding) return AiIdleCause.PlannedHold;
			// Why this tick's own request was not acted on.
			if (requestCause != null) return requestCause.Value;
			// A dwell the departure gate holds past its time for the crew's authorisation.
			if (atStation && stationHold == "authorisation") return AiIdleCause.AwaitingAuthorisation;
			if (zone.AtBoundary && zone.Status == AiWorkZoneStatus.AwaitingRelease) return AiIdleCause.WorkZoneYield;
			if (atRedSignal) return AiIdleCause.SignalAspect;
			return AiIdleCause.UnreportableReason;
		}
		private static AiStatusData Faulted(int trainId, TrainBase train, AiOrdersData orders, Driven driven,
		                                    Exception ex) {
			driven.Direction.StopNow = true;
			driven.Direction.HoldDeparture = true;
			string reason = "The AI met something it does not know how to handle (" + ex.GetType().Name + ": " + ex.Message +
			                ") and has stopped the train where it is.";
			if (driven.Faulted != reason) {
				driven.Faulted = reason;
				Program.FileSystem.AppendToLogFile(
					"multiplayer: AI train " + trainId + ": " + reason + " " + ex, true);
				MultiplayerTestMetrics.Emit("ai_fault", ("trainId", trainId), ("exception", ex.GetType().Name),
				                            ("message", ex.Message), ("trackPosition", train.FrontCarTrackPosition));
			}
			// Raised once, so a dispatcher is not asked every tick while the train sits there.
			if (driven.PendingAlert == null && !orders.AlertOpen) {
				driven.PendingAlert = reason;
				driven.AlertSerialWhenRaised = orders.AlertSerial;
			}
			bool stationary = Math.Abs(train.CurrentSpeed) < 0.1;
			AiStatusData status = driven.LastSent == null
				                      ? new AiStatusData {
					                      TrainId = trainId,
					                      SkipConsumedSerial = orders.SkipConsumedSerial,
					                      DepartureConsumedSerial = orders.DepartureConsumedSerial,
					                      JumpConsumedSerial = orders.JumpConsumedSerial,
					                      CloseDoorsConsumedSerial = orders.CloseDoorsConsumedSerial,
					                      WorkZoneReleaseConsumedSerial = orders.WorkZoneReleaseConsumedSerial,
					                      WorkZoneBypassConsumedSerial = orders.WorkZoneBypassConsumedSerial,
					                      Driving = true
				                      }
				                      : driven.LastSent.Copy();
			status.Status = AiStatus.Fault;
			status.Detail = reason + " A dispatcher has been alerted.";
			status.AlertReason = driven.PendingAlert ?? string.Empty;
			status.TrackPosition = train.FrontCarTrackPosition;
			status.SpeedKph = Math.Abs(train.CurrentSpeed) * 3.6;
			status.Cause = stationary ? AiIdleCause.PlannedHold : AiIdleCause.None;
			return status;
		}
		private static void TestFault(int trainId, TrainBase train, Driven driven) {
			// The takeover fault is aimed at a detached consist that has been taken over.
			var held = MultiplayerTestDiagnostics.TakeoverFaultArmed && HeldTrains.IsDriving(trainId)
				           ? HeldTrains.Announced(trainId)
				           : null;
			if (held != null && held.Detached && TakeoverRules.IsTakenOver(held.DetachedStatus) &&
			    MultiplayerTestDiagnostics.TakeTakeoverFault()) {
				throw new InvalidOperationException("a test run's fault, armed for detached consist " +
				                                    trainId.ToString(CultureInfo.InvariantCulture));
			}
			// Only a train this game is driving, once it reaches the armed rail.
			int faultRail = MultiplayerTestDiagnostics.AiFaultOnRail;
			if (faultRail < 0 || driven.TestFaultMet || !HeldTrains.IsDriving(trainId) ||
			    train.FrontRail != faultRail) return;
			driven.TestFaultMet = true;
			throw new InvalidOperationException("a test run's fault, on Track " +
			                                    faultRail.ToString(CultureInfo.InvariantCulture));
		}

		/// <summary>
		/// Resumes driving a train the AI was holding, after the server has confirmed the reclaim.
		/// </summary>
		private static void TakeHandBack(Connection connection) {
			// Swapped out before anything is refused, so a bad hand-back cannot be retried every tick.
			HandBackData handBack = pendingHandBack;
			if (handBack == null || MultiplayerLifecycle.State != OperatorLifecycleState.Initialized) return;
			TrainBase train = TrainManagerBase.PlayerTrain;
			if (train == null) return;
			pendingHandBack = null;
			int stationIndex = handBack.StationIndex;
			bool byPosition = AtPosition(handBack);
			double trackPosition = handBack.TrackPosition;
			if (!HeldTrains.IsHeld(handBack.TrainId)) {
				RefuseHandBack(connection, handBack, "the train is no longer in the session");
				return;
			}
			// The whole train must be on Track 0 to be taken back.
			if (handBack.RailIndex != 0) {
				MultiplayerMessages.Show("Reclaim Denied – Unsupported Track: The AI train is not fully positioned on Track 0. " +
				                         "The entire train must return to Track 0 before player control can be restored.",
				                         MessageColor.Orange);
				RefuseHandBack(connection, handBack,
				               "the train is not wholly on Track 0 (it is on Track " + handBack.RailIndex + ")");
				return;
			}
			// What the dispatcher offered may have lapsed or been withdrawn between the request and the
			// reply, so it is re-checked against what stands NOW.
			Orders.TryGetValue(handBack.TrainId, out AiOrdersData standing);
			string offerWithdrawn = TrainTakeOver.OfferWithdrawn(standing, handBack, connection.Data.ID,
			                                                    pendingHandBackWaitNamed);
			if (offerWithdrawn != null) {
				Program.FileSystem.AppendToLogFile(
					"multiplayer: the offer of train " + handBack.TrainId + " " + OfferPlace(handBack) +
					" no longer stands: " + offerWithdrawn + ".", true);
				MultiplayerMessages.Show("Your train was not handed over: " + offerWithdrawn + ".", MessageColor.Orange);
				MultiplayerTestMetrics.Emit("ai_hand_back_withdrawn", ("trainId", handBack.TrainId),
				                            ("stationIndex", handBack.StationIndex), ("why", offerWithdrawn));
				return;
			}
			if (!byPosition && (stationIndex < 0 || stationIndex >= Program.CurrentRoute.Stations.Length ||
			                    Program.CurrentRoute.Stations[stationIndex].GetStopIndex(train) < 0)) {
				RefuseHandBack(connection, handBack, "this train does not stop at " + StationName(stationIndex));
				return;
			}
			int rail = handBack.RailIndex;
			if (Program.CurrentRoute.Tracks == null || !Program.CurrentRoute.Tracks.ContainsKey(rail)) {
				RefuseHandBack(connection, handBack, "this route has no rail " +
				               rail.ToString(CultureInfo.InvariantCulture) + " for the train to be put down on");
				return;
			}
			string blocked = byPosition
				                 ? StationJumpRequester.WhyNotClearAt(train, trackPosition,
				                                                      RemoteGhosts.OccupantOf(handBack.TrainId), rail)
				                 : StationJumpRequester.WhyNotClear(train, stationIndex,
				                                                    RemoteGhosts.OccupantOf(handBack.TrainId));
			if (blocked != null) {
				RefuseHandBack(connection, handBack, blocked.TrimEnd('.'));
				return;
			}
			HeldTrains.Forget(handBack.TrainId, "taken back by this game's player");
			RemoteGhosts.Depart(handBack.TrainId, "held-train-taken-back");
			if (connection.DoesClientExist(handBack.TrainId)) {
				connection.RemoveOperator(new ClientData { ID = handBack.TrainId, Type = ClientType.AiHost }, false);
			}
			bool aiWasOn = train.AI != null;
			train.AI = null;
			train.Handles.Power.ApplyState(0, false, false);
			EmergencyBrakeMonitor.Noting(train, EmergencyBrakeCause.AiHandBack);
			train.Handles.EmergencyBrake.Apply();
			// A train taken back standing at a station resumes in its platform dwell; shut the doors now as
			// part of the takeover, so the new driver cannot set off with them open.
			ShutTheDoors(train);
			int dwellingStationIndex = stationIndex;
			if (byPosition) {
				train.ResumeAtPosition(trackPosition, rail);
				dwellingStationIndex = train.Station >= 0 && train.StationState == TrainStopState.Completed ? train.Station : -1;
			} else {
				train.ResumeAtStation(stationIndex, rail);
			}
			OperatingTimetableScreen.Resume(dwellingStationIndex, handBack.TrainId);
			SignalViolationMonitor.Rebaseline();
			Program.TrainManager.JumpTFO();
			// Reverser in neutral: the player selects a direction before pulling away.
			train.Handles.Reverser.ApplyState(ReverserPosition.Neutral);
			TrainPositionSender.NeedToUpdateForNewOperator = true;
			bool autoReclaimed = standing?.AutoReclaim == AutoReclaimState.Transferring;
			MultiplayerMessages.Show((autoReclaimed ? "Control has been restored to you. " : string.Empty) +
			                         "The train is in your hands " +
			                         (byPosition ? "where it stood, at " + Kilometres(trackPosition)
				                          : "at " + StationName(stationIndex)) +
			                         ". Put the reverser in forward and release the emergency brake when you are ready." +
			                         (aiWasOn
				                          ? " AI mode is off: turn it back on if you want the AI to drive."
				                          : string.Empty),
			                         MessageColor.Green);
			Program.FileSystem.AppendToLogFile(
				"multiplayer: took train " + handBack.TrainId + " back " +
				(byPosition ? "where it stood, at " + Metres(trackPosition) : "at station " + stationIndex) +
				" on rail " + rail + (aiWasOn ? "; this player's AI mode was on and is now off." : "."), true);
			MultiplayerTestMetrics.Emit("ai_hand_back_taken",
			                            ("trainId", handBack.TrainId),
			                            ("stationIndex", stationIndex),
			                            ("placement", byPosition ? "position" : "station"),
			                            ("trackPosition", byPosition ? trackPosition : double.NaN),
			                            ("leadingEnd", LeadingEnd(train)),
			                            ("railIndex", rail),
			                            ("emergencyBrake", train.Handles.EmergencyBrake.Driver),
			                            ("reverser", train.Handles.Reverser.Driver.ToString()),
			                            ("stationState", train.StationState.ToString()),
			                            ("doorsOpen", (train.GetDoorsState(true, true) & (TrainDoorState.Opened | TrainDoorState.Mixed)) != 0),
			                            ("doorsCommandedOpen", AnyDoorCommandedOpen(train)),
			                            ("aiModeWasOn", aiWasOn),
			                            ("aiCopyGone", !connection.DoesClientExist(handBack.TrainId)),
			                            ("autoReclaim", autoReclaimed),
			                            ("routeTime", Program.CurrentRoute.SecondsSinceMidnight));
			connection.SendData(PacketBuilder.Init().SetType(PacketType.CLIENT_HAND_BACK_DONE).AddData(new HandBackData {
				TrainId = handBack.TrainId,
				PlayerId = connection.Data.ID,
				StationIndex = stationIndex,
				StationName = byPosition ? string.Empty : StationName(stationIndex),
				RailIndex = rail,
				TrackPosition = byPosition ? trackPosition : double.NaN
			}).Build());
			HandBacksTaken++;
		}
		private static void RefuseHandBack(Connection connection, HandBackData handBack, string why) {
			Program.FileSystem.AppendToLogFile(
				"multiplayer: the train could not be taken back " + OfferPlace(handBack) + ": " + why, true);
			MultiplayerMessages.Show("Your train could not be handed over here: " + why + ". The AI is still driving it.",
			                         MessageColor.Orange);
			MultiplayerTestMetrics.Emit("ai_hand_back_refused", ("trainId", handBack.TrainId),
			                            ("stationIndex", handBack.StationIndex), ("why", why));
			connection.SendData(PacketBuilder.Init().SetType(PacketType.CLIENT_HAND_BACK_FAILED).AddData(new HandBackData {
				TrainId = handBack.TrainId,
				PlayerId = connection.Data.ID,
				StationIndex = handBack.StationIndex,
				StationName = why,
				RailIndex = handBack.RailIndex,
				TrackPosition = handBack.TrackPosition
			}).Build());
		}
		/// <summary>Shuts what the AI had open on the takeover train, so the new driver's train cannot set
		/// off with its doors open while he believes they are shut.</summary>
		internal static void ShutTheDoors(TrainBase train) {
			if (train?.Cars == null) return;
			foreach (CarBase car in train.Cars) {
				if (car?.Doors == null) continue;
				foreach (Door door in car.Doors) {
					if (door == null) continue;
					door.AnticipatedOpen = false;
					door.AnticipatedReopen = false;
					door.State = 0.0;
					door.DoorLockDuration = 0.0;
					door.ReopenCounter = 0;
				}
			}
		}
		private static bool AnyDoorCommandedOpen(TrainBase train) {
			if (train?.Cars == null) return false;
			foreach (CarBase car in train.Cars) {
				if (car?.Doors == null) continue;
				foreach (Door door in car.Doors) {
					if (door != null && door.AnticipatedOpen) return true;
				}
			}
			return false;
		}
		private static void Doors(int trainId, TrainBase train, AiOrdersData orders, Driven driven,
		                          AiStatusData status, Game.DispatcherDirection direction, bool stopped,
		                          bool atStation, bool awaitingAuthorisation, bool keptStanding,
		                          bool forced, bool departureHeld) {
			// Records how long since this train came to rest, before the branch below that may clear it.
			double now = Program.CurrentRoute.SecondsSinceMidnight;
			if (!stopped || double.IsNaN(driven.StandingSince) || now < driven.StandingSince) {
				driven.StandingSince = stopped ? now : double.NaN;
			}
			// A journey's fixed stand, when the train is stopped at one, keys the stand before the station does.
			JourneyDoorStand fixedStand = JourneyDoorStandHere(train, orders, driven);
			int stationKey = fixedStand.At ? fixedStand.Key : train.Station;
			int currentStandKey = fixedStand.At
				                      ? fixedStand.Key
				                      : train.Station >= 0 && train.StationState != TrainStopState.Pending
					                      ? train.Station
					                      : -1;
			if (currentStandKey != driven.DoorStand) {
				driven.DoorStand = currentStandKey;
				driven.ReopenMade = false;
				driven.ForcedShut = false;
			}
			// A new close-doors order from the server forces a shut, once per serial.
			if (orders.CloseDoorsSerial > driven.CloseDoorsDone) {
				driven.CloseDoorsDone = orders.CloseDoorsSerial;
				driven.ForcedShut = true;
				driven.ShuttingDoors = true;
				ForceShut(trainId, train);
			}
			status.CloseDoorsConsumedSerial = driven.CloseDoorsDone;

			double speed;
			bool station, halted, left, right;
			Game.DispatcherDirection.ReadDoorConditions(train, out speed, out station, out halted, out left,
			                                            out right);
			// A fixed stand is its own platform.
			if (fixedStand.At) {
				left = fixedStand.Left;
				right = fixedStand.Right;
				station = true;
				keptStanding |= fixedStand.Held;
				atStation |= stopped;
			}
			bool authorisedHere = driven.DoorsAuthorised >= 0 && driven.DoorsAuthorised == train.Station;
			bool safeToOpen = authorisedHere
				                  ? AiDoors.SafeToOpenAuthorised(speed, halted)
				                  : AiDoors.SafeToOpen(speed, station, halted);
			bool platformSelected = left || right;
			DoorPhase leftPhase = DoorPhaseFor(train, left: true);
			DoorPhase rightPhase = DoorPhaseFor(train, left: false);
			bool ownedSidesClosed = platformSelected && (!left || leftPhase == DoorPhase.Closed) &&
			                        (!right || rightPhase == DoorPhase.Closed);
			double pastDeparture = Math.Max(0d, fixedStand.At ? fixedStand.PastDwellSeconds : DelayedBy(train, now));
			bool reopenBlockedByInterlock = false;
			if (!driven.ReopenMade && !driven.ForcedShut && atStation && !forced &&
			    AiDoors.ShouldReopen(orders, pastDeparture, ownedSidesClosed, speed, station, halted)) {
				train.OpenDoors(left, right);
				bool opened = CommandedOpen(train, left, right);
				driven.ReopenMade = opened;
				if (opened) driven.ShuttingDoors = false;
				reopenBlockedByInterlock = !opened;
				MultiplayerTestMetrics.Emit("ai_doors_reopened",
				                            ("trainId", trainId),
				                            ("stationIndex", stationKey),
				                            ("thresholdSeconds", orders.DoorReopenSeconds),
				                            ("pastDeparture", pastDeparture),
				                            ("left", left),
				                            ("right", right),
				                            ("opened", opened),
				                            ("interlock", train.SafetySystems.DoorInterlockState.ToString()));
				// Re-read now the call has been made, so the report agrees with the hardware.
				leftPhase = DoorPhaseFor(train, left: true);
				rightPhase = DoorPhaseFor(train, left: false);
			}
			bool departureWindowOpen = platformSelected && CommandedOpen(train, left, right);
			bool reopenedHere = stationKey != -1 && (driven.ReopenMade && driven.DoorStand == stationKey ||
			                                         orders.DoorReopenSpent && orders.DoorReopenStationIndex == stationKey);
			bool holdInForce = AiDoors.HoldInForce(orders, awaitingAuthorisation);
			bool departingSoon = departureHeld &&
			                     (train.StationState != TrainStopState.Boarding ||
			                      now >= train.StationDepartureTime - 10.0);
			// The one decision the doors come down to, named once so the gate that follows cannot
			// drift from it.
			bool doorsOwed = departureWindowOpen && safeToOpen && (AiDoors.ShouldHoldOpen(orders, holdInForce) ||
			                 // A train already held here, still waiting after its reopen.
			                 reopenedHere && keptStanding || departingSoon);
			direction.HoldDoorsOpen = doorsOwed;
			if (fixedStand.At && doorsOwed) direction.KeepDoors = true;
			if (doorsOwed) {
				driven.ShuttingDoors = false;
				// Reported on the rise of ownership, not every tick.
				if (!driven.OwnedDoors) {
					MultiplayerTestMetrics.Emit("ai_doors_held", ("trainId", trainId),
					                            ("stationIndex", stationKey), ("left", left), ("right", right),
					                            ("reopened", reopenedHere), ("holdDoorsOpen", orders.HoldDoorsOpen),
					                            ("departureSignal", departingSoon),
					                            ("doorCloseMode", train.Specs.DoorCloseMode.ToString()));
				}
				HoldDoorCloseMode(driven, train);
			} else {
				bool shutAvailable = driven.OwnedDoors ||
				                     (driven.ReopenMade && driven.DoorStand == stationKey) && departureWindowOpen;
				if (shutAvailable && AnyDoorCommandedOpen(train)) driven.ShuttingDoors = true;
				if (driven.OwnedDoors) {
					MultiplayerTestMetrics.Emit("ai_doors_released", ("trainId", trainId),
					                            ("stationIndex", stationKey), ("shutting", driven.ShuttingDoors));
				}
				RestoreDoorCloseMode(driven);
			}
			driven.OwnedDoors = doorsOwed;
			if (driven.ShuttingDoors) {
				if (!AnyDoorCommandedOpen(train)) driven.ShuttingDoors = false;
				else if (train.Station < 0 || now >= train.StationDepartureTime || !safeToOpen) {
					train.CloseDoors(true, true);
				}
			}
			status.LeftDoorPhase = leftPhase;
			status.RightDoorPhase = rightPhase;
			status.PlatformSide = AiDoors.SideOf(left, right);
			status.DoorsHeldOpen = direction.HoldDoorsOpen;
			status.StandingSeconds = double.IsNaN(driven.StandingSince)
				                         ? 0d
				                         : Math.Max(0d, now - driven.StandingSince);
			status.SecondsPastDeparture = pastDeparture;
			// What would hold these doors shut now - read only.
			status.DoorBlock = AiDoors.ReportedBlock(speed, station || authorisedHere, halted,
			                                         reopenBlockedByInterlock);
			status.DoorsReopened = driven.ReopenMade && driven.DoorStand == stationKey && atStation;
			if (fixedStand.At && status.StationIndex < 0) status.StationIndex = fixedStand.Key;
		}
		/// <summary>How far past its scheduled departure the train is at this tick, in seconds, while it is
		/// boarding at or has completed a stop. Zero when it has no such stop.</summary>
		private static double DelayedBy(TrainBase train, double routeTime) {
			if (train.Station < 0 ||
			    train.StationState != TrainStopState.Boarding && train.StationState != TrainStopState.Completed)
				return 0d;
			return routeTime - train.StationDepartureTime;
		}
	}
}
