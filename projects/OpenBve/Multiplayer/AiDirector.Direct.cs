/*
 * Works out, on each call, how one AI-driven train should run from the latest orders the server
 * has sent, and reports back what it is doing. It reads the train's position, speed and direction,
 * then calls a fixed sequence of helper procedures: requests, recovery, boarding, hand-back,
 * away-from-station, work zone, journey, crossover, junction, uncouple, recouple, doors and horns.
 * Each of these may add a stop position or a stop-now demand to the shared DispatcherDirection
 * held in driven. Where several stop targets compete, the one nearest ahead of the train wins.
 * Serial counters and second-based timers kept in driven record which server orders have been
 * consumed and how long a condition has lasted, and they feed trouble detection, which raises one
 * pending alert at a time. A priority chain then picks a single Status and Detail for the returned
 * AiStatusData, and a snapshot of the same decisions goes to JudgeRecovery.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Multiplayer.Data;
using Multiplayer.Diagnostics;
using OpenBveApi.Colors;
using OpenBveApi.Routes;
using OpenBveApi.Trains;
using RouteManager2.SignalManager;
using RouteManager2.Stations;
using TrainManager.Handles;
using TrainManager.Trains;

namespace OpenBve.Multiplayer {
    /// <summary>Drives an AI controlled train from the latest order the server has sent.</summary>
    internal static partial class AiDirector {

		/// <summary>
		/// Returns a fresh status each call while mutating driven and its Direction, which carry
		/// state between calls. elapsed is added to the timers in driven that are measured in
		/// seconds. kept gates several actions: applying the server's immobilize flag, Force
		/// Control, reclaim stands and station jumps. When kept is false, a raised alert is also
		/// shown to the player as a message.
		/// </summary>
		private static AiStatusData Direct(int trainId, TrainBase train, AiOrdersData orders, AiDirector.Driven driven, bool kept, double elapsed)
		{
			// The same DispatcherDirection object persists across calls. Fields that this method
			// does not reset below keep their previous values, whereas StopPosition and
			// SpeedWindows are rebuilt every call.
			Game.DispatcherDirection direction = driven.Direction;
			// Called before the position and direction are read, so the values below reflect
			// whatever running direction this call settles on.
			AiDirector.RunningDirection(trainId, train, orders);
			double position = train.FrontCarTrackPosition;
			bool backwards = train.CurrentDirection == TrackDirection.Reverse;
			double speed = Math.Abs(train.CurrentSpeed);
			// speed is an absolute value in metres per second (it is multiplied by 3.6 to give
			// km/h). Anything under 0.2 m/s counts as stopped for the station, jump and hold
			// logic.
			bool stopped = speed < 0.2;
			// The standing timer uses its own test rather than stopped. It grows by elapsed while
			// standing and drops to zero the moment that test fails; hand-back later asks whether
			// it has reached 5 seconds.
			driven.StandingFor = (ReturnHandOver.Standing(speed) ? (driven.StandingFor + elapsed) : 0.0);
			// Any movement clears the flag set by a successful jump and the text of a refused
			// jump. A refusal message therefore stays in the status only until the train next
			// moves.
			if (!stopped)
			{
				driven.PlacedByJump = false;
				driven.JumpRefused = null;
			}
			// The four id lists start empty and are filled later by the speed-control loop and by
			// Horns. The journey overrun fields are echoed unchanged from driven.
			AiStatusData aiStatusData = new AiStatusData
			{
				TrainId = trainId,
				Driving = true,
				TrackPosition = position,
				SpeedKph = speed * 3.6,
				RailIndex = train.Cars[0].FrontAxle.Follower.TrackIndex,
				ActiveSpeedControls = new List<int>(),
				CompletedSpeedControls = new List<int>(),
				FiredHornEvents = new List<int>(),
				ClearedHornEvents = new List<int>(),
				JourneyOverrunStep = driven.JourneyOverrunStep,
				JourneyOverrunMetres = driven.JourneyOverrunMetres,
				JourneyOverrunUnixMs = driven.JourneyOverrunUnixMs
			};
			// Computed once here and passed to every step below, so all of them agree on whether a
			// signal violation is holding the train.
			bool violationHeld = SignalViolationMonitor.Holds(trainId, kept);
			AiDirector.RequestOrder request = AiDirector.Requests(trainId, train, orders, driven, aiStatusData, kept, position, backwards, speed, stopped, elapsed, violationHeld);
			AiDirector.Recover(trainId, train, orders, driven, aiStatusData, direction, kept, position, backwards, stopped, violationHeld);
			int station = train.Station;
			// Standing at a station needs a valid station index, speed below the stopped
			// threshold, and a stop state that has moved past Pending.
			bool atStation = station >= 0 && stopped && train.StationState != TrainStopState.Pending;
			AiDirector.Board(trainId, train, orders, driven, aiStatusData, kept, atStation);
			// The final argument is true once the train has been standing for at least 5 seconds.
			HandBackArea handBackArea = AiDirector.HandBackHere(trainId, train, orders, driven, backwards, position, stopped, atStation, elapsed, driven.StandingFor >= 5.0);
			// Inside a hand-back area, that area's station replaces the train's own. Being stopped
			// then counts as being at the station, whatever the stop state.
			if (handBackArea != null)
			{
				station = handBackArea.StationIndex;
				atStation = stopped;
			}
			string stationName = (station < 0) ? null : AiDirector.StationName(station);
			aiStatusData.StationIndex = ((handBackArea == null) ? (atStation ? station : -1) : handBackArea.StationIndex);
			// A pending alert is dropped once the server's alert serial has moved beyond the
			// serial recorded when it was raised. For example, an alert raised while AlertSerial
			// was 3 is cleared when orders arrive with serial 4.
			if (driven.PendingAlert != null && orders.AlertSerial > driven.AlertSerialWhenRaised)
			{
				driven.PendingAlert = null;
			}
			// A new acknowledgement restarts the emergency-brake and unexplained-stop timers, so
			// the same trouble must build up again for its full time before it can alert once
			// more.
			if (orders.AlertAcknowledgedSerial > driven.AcknowledgedSeen)
			{
				driven.AcknowledgedSeen = orders.AlertAcknowledgedSerial;
				driven.UnexplainedStopFor = 0.0;
				driven.EmergencyFor = 0.0;
			}
			// Only a kept train copies the server's immobilize flag. For any other train the flag
			// already on the train is used unchanged.
			if (kept && train.MultiplayerImmobilized != orders.Immobilized)
			{
				train.MultiplayerImmobilized = orders.Immobilized;
			}
			bool immobilized = train.MultiplayerImmobilized;
			// Secure is applied on every call while Force Control is in force, not only when it
			// starts.
			bool forced = kept && orders.ForceControl;
			if (forced)
			{
				AiDirector.Secure(train);
			}
			// Reacts only to a change of the forced state. On release it records whether the
			// emergency brake was still applied, so that brake counts as explained until the
			// driver releases it.
			if (forced != driven.Forced)
			{
				driven.Forced = forced;
				if (!forced)
				{
					driven.HandBackBrake = train.Handles.EmergencyBrake.Driver;
				}
				Program.FileSystem.AppendToLogFile("multiplayer: AI train " + trainId.ToString() + (forced ? (" has had its control forced to its player by " + (string.IsNullOrEmpty(orders.ForceControlBy) ? "a dispatcher" : orders.ForceControlBy) + ": secured at " + AiDirector.Metres(position) + ", " + AiDirector.Kph(speed * 3.6) + ".") : " is given back to the AI: Force Control released."), true);
				MultiplayerTestMetrics.Emit("ai_force_control", new ValueTuple<string, object>[]
				{
					new ValueTuple<string, object>("trainId", trainId),
					new ValueTuple<string, object>("on", forced),
					new ValueTuple<string, object>("trackPosition", position),
					new ValueTuple<string, object>("speed", speed)
				});
			}
			// The away-from-station order computed here may be replaced with an empty one further
			// down when a jump succeeds.
			AiDirector.AwayOrder awayOrder = AiDirector.AwayFromStation(trainId, train, orders, driven, handBackArea, kept, forced, violationHeld, backwards, position, speed, elapsed);
			// A positive km/h limit becomes metres per second, for example 40 km/h becomes about
			// 11.1 m/s. A NaN bound becomes open-ended, and with no limit the whole track is
			// unlimited.
			if (orders.SpeedLimitKph > 0.0)
			{
				direction.SpeedLimit = orders.SpeedLimitKph / 3.6;
				direction.SpeedFrom = (double.IsNaN(orders.SpeedFromPosition) ? double.NegativeInfinity : orders.SpeedFromPosition);
				direction.SpeedTo = (double.IsNaN(orders.SpeedToPosition) ? double.PositiveInfinity : orders.SpeedToPosition);
			}
			else
			{
				direction.SpeedLimit = double.PositiveInfinity;
				direction.SpeedFrom = double.NegativeInfinity;
				direction.SpeedTo = double.PositiveInfinity;
			}
			// The speed windows are rebuilt from scratch each call. Only controls that pass Usable
			// are added, and each converts km/h to metres per second and brakes ahead.
			direction.SpeedWindows.Clear();
			if (orders.SpeedControls != null)
			{
				foreach (AiSpeedControlData speedControl in orders.SpeedControls)
				{
					if (AiDirector.Usable(speedControl))
					{
						direction.SpeedWindows.Add(new Game.DispatcherDirection.SpeedWindow
						{
							Id = speedControl.Id,
							Limit = speedControl.SpeedKph / 3.6,
							From = speedControl.FromPosition,
							To = speedControl.ToPosition,
							BrakeAhead = true
						});
					}
				}
			}
			// A request limit that is zero, negative or infinite means no request limit.
			direction.RequestLimit = ((request.LimitKph > 0.0 && !double.IsInfinity(request.LimitKph)) ? (request.LimitKph / 3.6) : double.PositiveInfinity);
			direction.AuthorisedSection = request.PassSection;
			direction.EnteredSection = request.EnteredSection;
			direction.RequestInForce = request.InForce;
			// The non-short-circuiting | evaluates every flag; any one of them demands an
			// immediate stop.
			direction.StopNow = (!orders.Enabled | immobilized | forced | violationHeld);
			if (awayOrder.StopNow)
			{
				direction.StopNow = true;
			}
			direction.StopPosition = double.NaN;
			string holdPlace = null;
			string overranHold = null;
			// The next-signal stop is latched: it is worked out once when the NextSignal hold
			// begins and kept until the hold kind changes. This stops the target from moving ahead
			// as the train advances.
			if (orders.Hold != AiHoldKind.NextSignal)
			{
				driven.NextSignalStop = double.NaN;
			}
			else if (double.IsNaN(driven.NextSignalStop))
			{
				// The search distance is speed²/1.4 + 5 m, which is v²/2a at 0.7 m/s² plus 5 m. At
				// 20 m/s that gives 400/1.4 + 5 ≈ 290.7 m; a moving train also adds
				// AtTheBuffersWithin.
				double signal = AiDirector.NextSignalAhead(train, speed * speed / 1.4 + 5.0 + (stopped ? 0.0 : AiDirector.AtTheBuffersWithin));
				driven.NextSignalStop = (double.IsNaN(signal) ? position : Game.DispatcherDirection.StopShortOf(signal, backwards));
				// With no signal found off Track 0, the stop is set one braking distance ahead in
				// the running direction, or at the train's own position if it is already stopped.
				// On Track 0 the stop stays where the train stands.
				if (double.IsNaN(signal) && !AiDirector.OnRail0(train))
				{
					double ahead = stopped ? 0.0 : (speed * speed / 1.4 + 5.0);
					driven.NextSignalStop = (backwards ? (position - ahead) : (position + ahead));
				}
				if (!double.IsNaN(signal))
				{
					driven.NextSignalLabel = "the signal at " + AiDirector.Metres(signal);
				}
				else if (!AiDirector.OnRail0(train))
				{
					driven.NextSignalLabel = "where it was told to stop: Track " + train.FrontRail.ToString() + " has no signals";
				}
				else
				{
					driven.NextSignalLabel = "where it was told to stop";
				}
			}
			double holdAt = double.NaN;
			string holdLabel = null;
			if (orders.Hold == AiHoldKind.Location)
			{
				holdAt = orders.HoldPosition;
				holdLabel = (string.IsNullOrEmpty(orders.HoldLabel) ? AiDirector.Metres(orders.HoldPosition) : orders.HoldLabel);
			}
			else if (orders.Hold == AiHoldKind.NextSignal)
			{
				holdAt = driven.NextSignalStop;
				holdLabel = driven.NextSignalLabel;
			}
			if (orders.Enabled && !double.IsNaN(holdAt))
			{
				// A hold still applies while it lies ahead or up to 30 m behind the front. Beyond
				// that it is only remembered as overrun, and that raises the "overran" trouble
				// below.
				if (Game.DispatcherDirection.DistanceAhead(holdAt, position, backwards) > -30.0)
				{
					direction.StopPosition = holdAt;
					holdPlace = holdLabel;
				}
				else
				{
					overranHold = holdLabel;
				}
			}
			// A reclaim stand applies only to a kept, enabled train on Track 0. A NextStation
			// reclaim uses the station hold further down instead of a fixed position.
			bool reclaimStands = kept && orders.Enabled && AutoReclaim.Stands(orders) && AiDirector.OnRail0(train);
			double reclaimStand = (reclaimStands && orders.AutoReclaimLocation != AutoReclaimLocation.NextStation) ? AutoReclaim.StandPosition(orders) : double.NaN;
			// Forgets the latched stand whenever the target position changes. Because NaN never
			// equals itself, the latch is also cleared on every call when no stand applies.
			if (driven.ReclaimStoodAt != reclaimStand)
			{
				driven.ReclaimStoodAt = double.NaN;
			}
			if (!double.IsNaN(reclaimStand) && Game.DispatcherDirection.DistanceAhead(reclaimStand, position, backwards) > -30.0)
			{
				// Same nearest-ahead rule used for every later stop candidate: the new target
				// replaces the current one only if no stop is set or the new one is closer ahead
				// of the train.
				if (double.IsNaN(direction.StopPosition) || Game.DispatcherDirection.DistanceAhead(reclaimStand, position, backwards) < Game.DispatcherDirection.DistanceAhead(direction.StopPosition, position, backwards))
				{
					direction.StopPosition = reclaimStand;
					holdPlace = AiDirector.ReclaimPlace(orders);
					// Once stopped within 10 m of the stand, the stand is latched. From then on
					// StopNow keeps the train there.
					if (stopped && Game.DispatcherDirection.DistanceAhead(reclaimStand, position, backwards) <= 10.0)
					{
						driven.ReclaimStoodAt = reclaimStand;
					}
					if (driven.ReclaimStoodAt == reclaimStand)
					{
						direction.StopNow = true;
					}
				}
			}
			// Under Next Station authority the train is given the next station stop within
			// HoldAtStationWithin. If there is none, it must stop now.
			if (orders.Enabled && orders.Authority == AiAuthority.NextStation && double.IsNaN(direction.StopPosition) && !atStation)
			{
				int nextStation;
				double nextStop = AiDirector.NextStopAhead(train, AiDirector.HoldAtStationWithin, out nextStation);
				if (!double.IsNaN(nextStop))
				{
					direction.StopPosition = nextStop;
					holdPlace = AiDirector.StationName(nextStation);
				}
				else
				{
					direction.StopNow = true;
				}
			}
			if (request.Hold)
			{
				direction.StopNow = true;
			}
			// A request stop position replaces the current target only if it is nearer. It clears
			// the hold label, so no "Holding at" text is built for it.
			if (!double.IsNaN(request.StopAt))
			{
				if (double.IsNaN(direction.StopPosition) || Game.DispatcherDirection.DistanceAhead(request.StopAt, position, backwards) < Game.DispatcherDirection.DistanceAhead(direction.StopPosition, position, backwards))
				{
					direction.StopPosition = request.StopAt;
					holdPlace = null;
				}
			}
			bool departureHeld = false;
			// The departure signal is checked only while standing at a station, and not when
			// handing back, forced or disabled. The starter counts as passed if the request
			// authorised that section or a recouple bypasses it.
			if (request.Starter >= 0 && handBackArea == null && !forced && orders.Enabled && atStation)
			{
				Section section = Program.CurrentRoute.Sections[request.Starter];
				departureHeld = AiDepartureSignal.Holds(true, AiSignalStand.Ahead(section.TrackPosition, position, backwards), request.PassSection == request.Starter || RecoupleProcedure.Bypasses(trainId, request.Starter, position, backwards), AiSignalReading.AuthorisesDeparture(section, Program.CurrentRoute.SecondsSinceMidnight));
			}
			// The departure is due once signal-held and either boarding is over or the timetable
			// departure time has been reached.
			bool departureDue = departureHeld && (train.StationState != TrainStopState.Boarding || !(Program.CurrentRoute.SecondsSinceMidnight < train.StationDepartureTime));
			bool finalStop = station >= 0 && AiDirector.IsFinalStop(train, station);
			bool awaitingAuthorisation = false;
			string stationHold = null;
			// A train being returned to its player is held for hand-back unless it has already
			// passed a hand-back area. In that case the later checks choose the hold.
			HandBackArea pastArea = (orders.ReturnToPlayer && handBackArea == null) ? AiDirector.PastHandBackArea(train, backwards, position) : null;
			if (orders.ReturnToPlayer && pastArea == null)
			{
				stationHold = "handing back";
			}
			else if (orders.CompleteRun && finalStop)
			{
				stationHold = "run complete";
			}
			else if (orders.Hold == AiHoldKind.NextStation || orders.Authority == AiAuthority.NextStation)
			{
				stationHold = "hold";
			}
			else if (reclaimStands && orders.AutoReclaimLocation == AutoReclaimLocation.NextStation && station >= 0 && station == orders.AutoReclaimStationIndex)
			{
				stationHold = AiDirector.ReclaimStationHold;
			}
			else if (orders.Authority == AiAuthority.ByProcedure)
			{
				if (orders.DepartureSerial > driven.DepartureDone)
				{
					if (atStation)
					{
						driven.DepartureInHand = orders.DepartureSerial;
					}
				}
				else
				{
					stationHold = "authorisation";
					awaitingAuthorisation = (atStation && train.StationState == TrainStopState.Completed);
				}
			}
			// Departure is held for any station hold reason, Force Control, a request, a
			// signal-held start or a violation hold. The away order can add to this.
			direction.HoldDeparture = ((stationHold != null | forced || request.HoldDeparture) | departureHeld | violationHeld);
			if (awayOrder.Secure)
			{
				direction.HoldDeparture = true;
			}
			direction.SecureForHandover = (handBackArea != null || awayOrder.Secure);
			direction.ForceSecured = forced;
			if (forced)
			{
				direction.TestNudgeTo = double.NaN;
			}
			else if (MultiplayerTestDiagnostics.AiHandBackNudge != null)
			{
				AiDirector.NudgeForTest(trainId, train, driven, handBackArea, position, backwards, elapsed);
			}
			HandBackArea securedArea = null;
			bool secured = false;
			bool acrossSwitch = false;
			double handOverAt = double.NaN;
			double otherEnd;
			bool reclaimEligible = AiDirector.ReclaimEligible(trainId, train);
			// Under Force Control a train counts as secured with the emergency brake on, reverser
			// in neutral and speed below 0.1 m/s. Outside any hand-back area, the switch check and
			// the car-end span give where the player could take over.
			if (forced)
			{
				securedArea = (handBackArea ?? AiDirector.AreaStoodIn(train, backwards, position));
				secured = (train.Handles.EmergencyBrake.Driver && train.Handles.Reverser.Driver == ReverserPosition.Neutral && Math.Abs(train.CurrentSpeed) < 0.1);
				if (securedArea == null)
				{
					acrossSwitch = AiDirector.AcrossASwitch(train);
					train.GetCarEndSpan(out otherEnd, out handOverAt);
				}
				aiStatusData.StationIndex = ((securedArea == null) ? -1 : securedArea.StationIndex);
			}
			if (awayOrder.Secure)
			{
				aiStatusData.StationIndex = -1;
			}
			// A departure taken in hand is counted as consumed only once the train moves. For
			// example, in-hand 5 and done 4 becomes done 5 on the first moving call, and that
			// value is reported back to the server.
			if (driven.DepartureInHand > driven.DepartureDone && !stopped)
			{
				driven.DepartureDone = driven.DepartureInHand;
			}
			// A skip order is consumed only when the train is not at a station or its stop is
			// still pending. If it is pending at that station, the status says it is too late to
			// skip.
			if (orders.SkipSerial > driven.SkipDone)
			{
				if (station < 0 || train.StationState == TrainStopState.Pending)
				{
					driven.SkipDone = orders.SkipSerial;
					int skipStation;
					double skipStop = AiDirector.NextStopAhead(train, double.PositiveInfinity, out skipStation);
					bool journeyRunning = AiJourneys.IsRunning(orders);
					// During a journey, the next station is skipped only if the skipped journey
					// step lies on Track 0 within 5 m of that station's bounds.
					if (journeyRunning)
					{
						int stepIndex = AiDirector.SkipJourneyStop(trainId, orders, driven);
						SpecialStation specialStation = double.IsNaN(skipStop) ? null : AiDirector.StationBoundsOf(skipStation);
						AiJourneyStepData aiJourneyStepData = (stepIndex >= 0) ? orders.Journey.Steps[stepIndex] : null;
						bool stepAtStation = aiJourneyStepData != null && specialStation != null && aiJourneyStepData.RailIndex == 0 && aiJourneyStepData.Position >= specialStation.Lower - 5.0 && aiJourneyStepData.Position <= specialStation.Upper + 5.0;
						if (!stepAtStation)
						{
							skipStop = double.NaN;
						}
					}
					if (station >= 0)
					{
						aiStatusData.Detail = "Too late to skip " + AiDirector.StationName(station) + ".";
					}
					else if (!double.IsNaN(skipStop))
					{
						// Outside a journey, a final stop is never skipped.
						if (journeyRunning || !AiDirector.IsFinalStop(train, skipStation))
						{
							train.NextStopSkipped = StopSkipMode.Linear;
							driven.SkippingPast = skipStop;
							MultiplayerMessages.ShowBriefly("A dispatcher has told the AI to pass " + AiDirector.StationName(skipStation) + " without stopping.", MessageColor.Orange);
						}
					}
				}
			}
			// The skip ends once the rear car's position is more than 10 m past the skipped stop.
			// The train's skip mode is then reset.
			if (!double.IsNaN(driven.SkippingPast) && train.RearCarTrackPosition > driven.SkippingPast + 10.0)
			{
				if (train.NextStopSkipped != StopSkipMode.None)
				{
					train.NextStopSkipped = StopSkipMode.None;
				}
				driven.SkippingPast = double.NaN;
			}
			string jumpingTo = null;
			// A jump serial the server reports as consumed also counts as done here. Claims are
			// dropped whenever no jump is outstanding.
			if (orders.JumpConsumedSerial > driven.JumpDone)
			{
				driven.JumpDone = orders.JumpConsumedSerial;
			}
			if (orders.JumpSerial <= driven.JumpDone)
			{
				StationJumpClaims.Clear(trainId);
			}
			if (orders.JumpSerial > driven.JumpDone)
			{
				int jumpStationIndex = orders.JumpStationIndex;
				double jumpFootprint;
				// A jump to an index outside the route, a failed footprint lookup, or a jump
				// ordered for a train that is not kept is consumed without jumping. Only a kept
				// train gets a refusal answer.
				if (!kept || jumpStationIndex < 0 || jumpStationIndex >= Program.CurrentRoute.Stations.Length || !train.TryGetStationJumpFootprint(jumpStationIndex, out otherEnd, out jumpFootprint))
				{
					driven.JumpDone = orders.JumpSerial;
					if (kept)
					{
						driven.JumpAnswer = AiDirector.JumpAnswer(trainId, jumpStationIndex, false, "That station is not on the route.");
					}
				}
				else if (!stopped)
				{
					direction.StopNow = true;
					jumpingTo = AiDirector.StationName(jumpStationIndex);
				}
				else
				{
					bool willStop;
					string refusal = AiDirector.WhyNotJump(trainId, train, jumpStationIndex, out willStop);
					if (refusal != null)
					{
						StationJumpClaims.Clear(trainId);
						driven.JumpDone = orders.JumpSerial;
						driven.JumpRefused = StationJumpText.InGame(AiDirector.StationName(jumpStationIndex), refusal);
						driven.JumpAnswer = AiDirector.JumpAnswer(trainId, jumpStationIndex, false, refusal);
						Program.FileSystem.AppendToLogFile(string.Concat(new string[]
						{
							"multiplayer: AI train ",
							trainId.ToString(),
							" not jumped to station ",
							jumpStationIndex.ToString(),
							": ",
							refusal
						}), true);
						MultiplayerTestMetrics.Emit("ai_jump_refused", new ValueTuple<string, object>[]
						{
							new ValueTuple<string, object>("trainId", trainId),
							new ValueTuple<string, object>("stationIndex", jumpStationIndex),
							new ValueTuple<string, object>("reason", refusal),
							new ValueTuple<string, object>("trackPosition", train.FrontCarTrackPosition)
						});
					}
					else if (willStop)
					{
						direction.StopNow = true;
						jumpingTo = AiDirector.StationName(jumpStationIndex);
					}
					else
					{
						// A successful jump moves the train and then clears the state tied to its
						// old place: the away order, hand-back securing, skip, the next-signal
						// latch, horn ranges and the stuck timer. It records which hand-back
						// station it jumped from.
						StationJumpClaims.Clear(trainId);
						driven.JumpDone = orders.JumpSerial;
						driven.JumpRefused = null;
						driven.JumpAnswer = AiDirector.JumpAnswer(trainId, jumpStationIndex, true, null);
						if (driven.Away != null)
						{
							AiDirector.LetGoOfAway(trainId, train, driven, "a dispatcher's Jump Station moved it to " + AiDirector.StationName(jumpStationIndex));
						}
						awayOrder = new AiDirector.AwayOrder
						{
							Position = double.NaN
						};
						TimetablePassThrough.Jump(train, trainId, jumpStationIndex);
						SignalViolationMonitor.RebaselineKept(trainId);
						driven.PlacedByJump = true;
						if (handBackArea != null || orders.AwaitingHandBack)
						{
							driven.HandBackJumpedFrom = ((handBackArea != null) ? handBackArea.StationIndex : orders.HandBackStationIndex);
						}
						driven.HandBack = null;
						driven.HandBackSecuredAt = double.NaN;
						handBackArea = null;
						direction.SecureForHandover = false;
						secured = false;
						driven.UnexplainedStopFor = 0.0;
						driven.SkippingPast = double.NaN;
						driven.NextSignalStop = double.NaN;
						driven.HornWasLow = (driven.HornWasHigh = double.NaN);
						MultiplayerTestMetrics.Emit("ai_jumped", new ValueTuple<string, object>[]
						{
							new ValueTuple<string, object>("trainId", trainId),
							new ValueTuple<string, object>("stationIndex", jumpStationIndex),
							new ValueTuple<string, object>("trackPosition", train.FrontCarTrackPosition)
						});
					}
				}
			}
			// These consumed serials tell the server which skip, departure and jump orders have
			// been acted on, so it can stop repeating them.
			aiStatusData.SkipConsumedSerial = driven.SkipDone;
			aiStatusData.DepartureConsumedSerial = driven.DepartureDone;
			aiStatusData.JumpConsumedSerial = driven.JumpDone;
			// Work-zone, journey and crossover stops are compared against the front car's position
			// read after any jump, using the same nearest-ahead rule.
			AiDirector.ZoneOrder zone = AiDirector.WorkZone(train, orders, driven, aiStatusData, direction, stopped);
			double front = train.FrontCarTrackPosition;
			if (orders.Enabled && !double.IsNaN(zone.StopAt))
			{
				if (double.IsNaN(direction.StopPosition) || Game.DispatcherDirection.DistanceAhead(zone.StopAt, front, backwards) < Game.DispatcherDirection.DistanceAhead(direction.StopPosition, front, backwards))
				{
					direction.StopPosition = zone.StopAt;
					holdPlace = null;
				}
			}
			AiDirector.JourneyOrder journey = AiDirector.Journey(trainId, train, orders, driven, aiStatusData, direction, stopped, atStation, elapsed);
			// A Next Station hold off Track 0, with no journey stop left ahead, has nowhere to
			// hold. The train stops where it is.
			bool holdNowhere = orders.Enabled && orders.Hold == AiHoldKind.NextStation && !AiDirector.OnRail0(train) && !journey.StopAhead;
			if (holdNowhere)
			{
				direction.StopNow = true;
			}
			if (orders.Enabled && !double.IsNaN(journey.StopAt))
			{
				if (double.IsNaN(direction.StopPosition) || Game.DispatcherDirection.DistanceAhead(journey.StopAt, front, backwards) < Game.DispatcherDirection.DistanceAhead(direction.StopPosition, front, backwards))
				{
					direction.StopPosition = journey.StopAt;
					holdPlace = null;
				}
			}
			AiDirector.CrossoverOrder crossover = AiDirector.Crossover(trainId, train, orders, driven, aiStatusData, direction, speed, stopped, elapsed);
			AiDirector.CrossoverOverrideReport(trainId, train, orders, driven, aiStatusData, stopped);
			if (!double.IsNaN(crossover.StopAt))
			{
				if (double.IsNaN(direction.StopPosition) || Game.DispatcherDirection.DistanceAhead(crossover.StopAt, front, backwards) < Game.DispatcherDirection.DistanceAhead(direction.StopPosition, front, backwards))
				{
					direction.StopPosition = crossover.StopAt;
					holdPlace = null;
				}
			}
			if (crossover.StopNow)
			{
				direction.StopNow = true;
			}
			AiDirector.JunctionOrder junctionOrder = AiDirector.Junction(trainId, train, driven, aiStatusData, direction, speed, stopped, backwards, orders.AlertOpen || driven.PendingAlert != null);
			UncoupleProcedure.UncoupleOrder uncoupleOrder = AiDirector.Uncouple(trainId, train, driven, direction, front, backwards, ref holdPlace);
			RecoupleProcedure.RecoupleOrder recoupleOrder = AiDirector.Recouple(trainId, train, driven, direction, front, backwards, ref holdPlace);
			// The hand-back brake allowance lasts only until the emergency brake is released.
			if (!train.Handles.EmergencyBrake.Driver)
			{
				driven.HandBackBrake = false;
			}
			bool authorised = direction.Authorises(train.CurrentSectionIndex);
			bool brakeExplained = (driven.HandBackBrake || forced) && (train.CurrentSectionLimit != 0.0 || authorised);
			// The emergency timer grows only while the emergency brake is applied for no known
			// reason. Allowed reasons are a violation hold, a station, hand-back securing, a
			// planned emergency, uncouple or recouple securing, or a brake explained by Force
			// Control or hand-back. Any other tick resets it to zero.
			driven.EmergencyFor = ((train.Handles.EmergencyBrake.Driver && !violationHeld && !atStation && !direction.SecureForHandover && !brakeExplained && !direction.PlannedEmergency && !uncoupleOrder.Secure && !recoupleOrder.Secure && !recoupleOrder.Drives) ? (driven.EmergencyFor + elapsed) : 0.0);
			bool safeState = orders.AlertOpen || driven.PendingAlert != null;
			double redSignal = stopped ? AiDirector.RedSignalAhead(train, request.PassSection) : double.PositiveInfinity;
			// Counts as waiting at red when the current section is at zero and not authorised,
			// when a red signal is within RedSignalWaitingWithin, or when the departure signal
			// holds the train.
			bool atRedSignal = (train.CurrentSectionLimit == 0.0 && !authorised) || redSignal < AiDirector.RedSignalWaitingWithin || departureHeld;
			// Off Track 0, standing within 60 m of a train ahead on the same rail explains a stop.
			bool following = stopped && !AiDirector.OnRail0(train) && AiDirector.TrainAheadOnItsRail(train, backwards) < 60.0;
			bool explained = direction.StopNow || safeState || violationHeld || atRedSignal || following || request.Explains || journey.Explains || crossover.Holding || junctionOrder.State == JunctionSpeedState.StoppedShort || (!double.IsNaN(direction.StopPosition) && Game.DispatcherDirection.DistanceAhead(direction.StopPosition, position, backwards) <= 10.0);
			// The stuck timer grows only while below 0.1 m/s, away from a station and with none of
			// these explanations. A stop target within 10 m ahead counts as an explanation.
			driven.UnexplainedStopFor = (speed < 0.1 && !atStation && !explained) ? (driven.UnexplainedStopFor + elapsed) : 0.0;
			// Troubles are keyed by kind so each kind is listed once per call. Derailment and the
			// emergency-brake trouble never appear together.
			Dictionary<string, string> troubles = new Dictionary<string, string>();
			if (orders.Enabled && !immobilized)
			{
				if (train.Derailed)
				{
					troubles["derailed"] = "The train has derailed.";
				}
				else if (driven.EmergencyFor >= EmergencyCountsAfterSeconds)
				{
					troubles["emergency"] = ((train.CurrentSectionLimit == 0.0 && !authorised) ? "The AI made an emergency brake application after passing a signal at danger." : "The AI made an emergency brake application.");
				}
				if (overranHold != null)
				{
					troubles["overran"] = "The train ran past " + overranHold + ", where it was told to hold.";
				}
				if (zone.Overran)
				{
					troubles["workzone"] = "The train was told to hold before " + zone.ZoneName + ", which it has already run past.";
				}
				if (driven.UnexplainedStopFor >= UnableToProceedAfterSeconds)
				{
					troubles["stuck"] = "The train has been stopped for over a minute with no signal, station or hold to explain it.";
				}
				if (journey.Trouble != null)
				{
					troubles[journey.TroubleKey ?? "journey"] = journey.Trouble;
				}
				if (crossover.Trouble != null)
				{
					troubles["crossover"] = crossover.Trouble;
				}
				if (junctionOrder.Trouble != null)
				{
					troubles["junction"] = junctionOrder.Trouble;
				}
			}
			string newTrouble = null;
			// Only a kind absent on the previous call counts as new. One is skipped when nothing
			// has been sent yet and the server already shows a closed alert with exactly that
			// text; the first remaining new kind becomes the alert.
			foreach (KeyValuePair<string, string> keyValuePair in troubles)
			{
				if (!driven.Troubles.Contains(keyValuePair.Key))
				{
					bool alreadyRaised = driven.LastSent == null && !orders.AlertOpen && orders.AlertSerial > 0 && orders.AlertReason == keyValuePair.Value;
					if (!alreadyRaised && newTrouble == null)
					{
						newTrouble = keyValuePair.Value;
					}
				}
			}
			// The set is replaced by this call's kinds, so a trouble that clears and later returns
			// counts as new again.
			driven.Troubles.Clear();
			foreach (string item in troubles.Keys)
			{
				driven.Troubles.Add(item);
			}
			// An alert is raised only when none is already open or pending, so there is at most
			// one pending alert at a time. Raising it puts the train into the safe state
			// immediately.
			if (newTrouble != null && !safeState)
			{
				driven.PendingAlert = newTrouble;
				driven.AlertSerialWhenRaised = orders.AlertSerial;
				safeState = true;
				MultiplayerTestMetrics.Emit("ai_alert_raised", new ValueTuple<string, object>[]
				{
					new ValueTuple<string, object>("trainId", trainId),
					new ValueTuple<string, object>("reason", newTrouble),
					new ValueTuple<string, object>("trackPosition", position)
				});
				if (!kept)
				{
					MultiplayerMessages.Show("The AI has stopped your train in a safe state: " + newTrouble + " A dispatcher has been alerted.", MessageColor.Red);
				}
			}
			// The report carries only this train's own pending alert. The detail text falls back
			// to the server's alert reason.
			aiStatusData.AlertReason = (driven.PendingAlert ?? string.Empty);
			string alertReason = driven.PendingAlert ?? orders.AlertReason ?? string.Empty;
			bool crewBoarding = orders.HasRequest && orders.RequestKind == AiRequestKind.BoardTrainCrew && !forced;
			string safeStop = null;
			// In the safe state or while crew board, departure is held. A standing train stops at
			// once; a moving one runs to the next station within HoldAtStationWithin if that is
			// nearer than its current target, or stops now if it has no target at all.
			if (safeState || crewBoarding)
			{
				direction.HoldDeparture = true;
				if (stopped)
				{
					direction.StopNow = true;
				}
				else if (!direction.StopNow)
				{
					int safeStation;
					double safeStopAt = AiDirector.NextStopAhead(train, AiDirector.HoldAtStationWithin, out safeStation);
					if (!double.IsNaN(safeStopAt) && (double.IsNaN(direction.StopPosition) || Game.DispatcherDirection.DistanceAhead(safeStopAt, position, backwards) < Game.DispatcherDirection.DistanceAhead(direction.StopPosition, position, backwards)))
					{
						direction.StopPosition = safeStopAt;
						safeStop = AiDirector.StationName(safeStation);
					}
					else if (double.IsNaN(direction.StopPosition))
					{
						direction.StopNow = true;
					}
				}
			}
			bool awaitingDeparture = awaitingAuthorisation || journey.AwaitingDeparture;
			bool heldUp = !orders.Enabled | immobilized | forced | safeState | crewBoarding | violationHeld | awaitingDeparture || stationHold != null || atRedSignal;
			AiDirector.Doors(trainId, train, orders, driven, aiStatusData, direction, stopped, atStation, awaitingDeparture, heldUp, forced, departureHeld);
			aiStatusData.AwaitingDeparture = ((awaitingAuthorisation || journey.AwaitingDeparture) && !safeState && !forced);
			// Ready for hand-back needs no violation hold and a reclaim-eligible train. It is then
			// ready in a hand-back area, when secured under Force Control (not stood across a
			// switch outside an area), or when the away order is ready.
			aiStatusData.ReadyForHandBack = !violationHeld && reclaimEligible && ((orders.ReturnToPlayer && handBackArea != null) || (forced && secured && (securedArea != null || !acrossSwitch)) || (orders.ReturnToPlayer && awayOrder.Ready));
			// The hand-back position is reported only for a forced train secured outside any area,
			// or for an away order that is ready. Otherwise it is NaN.
			aiStatusData.HandBackPosition = (forced && secured && securedArea == null && !acrossSwitch) ? handOverAt : ((!forced && orders.ReturnToPlayer && awayOrder.Ready) ? awayOrder.Position : double.NaN);
			aiStatusData.RunComplete = ((orders.CompleteRun && finalStop && atStation && !forced) || (journey.Disposes && stopped && !forced));
			// Journey, crossover and hold-nowhere causes fill in only when IdleCause found none
			// and the train is stopped.
			aiStatusData.Cause = AiDirector.IdleCause(train, orders, aiStatusData, direction, position, stopped, atStation, immobilized || forced, safeState || violationHeld, atRedSignal, driven.PlacedByJump, holdPlace, stationHold, zone, request.Cause);
			if (stopped && journey.Cause != null && aiStatusData.Cause == AiIdleCause.None)
			{
				aiStatusData.Cause = journey.Cause.Value;
			}
			if (stopped && crossover.Holding && aiStatusData.Cause == AiIdleCause.None)
			{
				aiStatusData.Cause = AiIdleCause.Junction;
			}
			if (stopped && holdNowhere && aiStatusData.Cause == AiIdleCause.None)
			{
				aiStatusData.Cause = AiIdleCause.HoldOrder;
			}
			double frontPosition = train.FrontCarTrackPosition;
			double rearPosition = train.RearCarTrackPosition;
			double limit = double.PositiveInfinity;
			double limitKph = 0.0;
			double limitTo = double.PositiveInfinity;
			bool restricted = false;
			int restrictions = 0;
			// A restriction counts only while the train between its front and rear positions
			// occupies its span. The lowest limit wins; for example, a 60 km/h order and an
			// occupied 40 km/h control give 40 km/h with restrictions equal to 2.
			if (orders.SpeedLimitKph > 0.0 && Game.DispatcherDirection.Occupies(direction.SpeedFrom, direction.SpeedTo, frontPosition, rearPosition))
			{
				restrictions++;
				limit = direction.SpeedLimit;
				limitKph = orders.SpeedLimitKph;
				limitTo = direction.SpeedTo;
				restricted = orders.SpeedIsRestricted;
			}
			if (orders.SpeedControls != null)
			{
				foreach (AiSpeedControlData speedControl in orders.SpeedControls)
				{
					if (AiDirector.Usable(speedControl))
					{
						if (Game.DispatcherDirection.Occupies(speedControl.FromPosition, speedControl.ToPosition, frontPosition, rearPosition))
						{
							aiStatusData.ActiveSpeedControls.Add(speedControl.Id);
							restrictions++;
							double controlLimit = speedControl.SpeedKph / 3.6;
							if (controlLimit < limit)
							{
								limit = controlLimit;
								limitKph = speedControl.SpeedKph;
								limitTo = speedControl.ToPosition;
								restricted = false;
							}
						}
						else if (Game.DispatcherDirection.Cleared(speedControl.FromPosition, speedControl.ToPosition, frontPosition, rearPosition, backwards))
						{
							aiStatusData.CompletedSpeedControls.Add(speedControl.Id);
						}
					}
				}
			}
			string junctionDetail = null;
			// A junction zone adds its own count, and when it is the lowest limit its detail text
			// replaces the usual speed-limit wording.
			if (junctionOrder.IsInside)
			{
				restrictions += junctionOrder.InsideCount;
				double junctionLimit = junctionOrder.Inside.Kph / 3.6;
				if (junctionLimit < limit)
				{
					limit = junctionLimit;
					limitKph = junctionOrder.Inside.Kph;
					limitTo = (backwards ? junctionOrder.Inside.Low : junctionOrder.Inside.High);
					restricted = false;
					junctionDetail = JunctionSpeedZones.Detail(JunctionSpeedState.Approaching, junctionOrder.Inside.Name, junctionOrder.Inside.Kph, limitTo);
				}
			}
			AiDirector.Horns(trainId, train, orders, driven, aiStatusData, frontPosition, rearPosition, elapsed);
			// The status chain below is ordered by priority and the first matching case sets
			// Status and Detail. Moving a branch changes which message wins when several
			// conditions hold at once.
			bool waitingForSignal = false;
			if (train.Derailed)
			{
				aiStatusData.Status = AiStatus.Fault;
				aiStatusData.Detail = "Derailed." + (safeState ? " Waiting for a dispatcher to acknowledge the alert." : string.Empty);
			}
			else if (violationHeld)
			{
				aiStatusData.Status = AiStatus.Fault;
				aiStatusData.Detail = SignalViolationMonitor.HeldDetail(trainId, kept);
			}
			else if (safeState)
			{
				aiStatusData.Status = AiStatus.Fault;
				aiStatusData.Detail = "Safe state: " + alertReason + (stopped ? " Waiting for a dispatcher to acknowledge the alert." : ((safeStop != null) ? (" Stopping at " + safeStop + ".") : " Stopping."));
			}
			else if (forced)
			{
				if (!secured)
				{
					aiStatusData.Status = AiStatus.Fault;
					aiStatusData.Detail = "Force Control: stopping on the emergency brake.";
				}
				else if (orders.ReturningPlayerId < 0)
				{
					aiStatusData.Status = AiStatus.Fault;
					aiStatusData.Detail = "Secured for its player by a dispatcher (Force Control); nobody is waiting to take it over.";
				}
				else if (!reclaimEligible)
				{
					aiStatusData.Status = AiStatus.Fault;
					aiStatusData.Detail = "Secured by a dispatcher (Force Control). Reclaim Denied – Unsupported Track: The AI train is not fully positioned on Track 0. The entire train must return to Track 0 before player control can be restored. Jump Station, or release Force Control.";
				}
				else if (securedArea == null && acrossSwitch)
				{
					aiStatusData.Status = AiStatus.Fault;
					aiStatusData.Detail = "Secured by a dispatcher (Force Control); it stands across a switch and cannot be handed over here: Jump Station, or release Force Control.";
				}
				else
				{
					aiStatusData.Status = AiStatus.Parked;
					if (securedArea != null)
					{
						aiStatusData.Detail = "Secured at " + AiDirector.StationName(securedArea.StationIndex) + " for " + AiDirector.PlayerName(orders) + " to take the train over (Force Control).";
					}
					else
					{
						aiStatusData.Detail = "Secured where it stands for " + AiDirector.PlayerName(orders) + " to take the train over (Force Control).";
					}
				}
			}
			else if (immobilized)
			{
				aiStatusData.Status = AiStatus.Fault;
				aiStatusData.Detail = "Immobilized by a dispatcher.";
			}
			else if (request.Rung == AiDirector.RequestRung.Asking)
			{
				aiStatusData.Status = request.RungStatus;
				aiStatusData.Detail = request.RungDetail;
			}
			else if (awayOrder.Detail != null && jumpingTo == null)
			{
				aiStatusData.Status = awayOrder.Status;
				aiStatusData.Detail = awayOrder.Detail;
			}
			else if (train.Handles.EmergencyBrake.Driver && !atStation && handBackArea == null)
			{
				aiStatusData.Status = AiStatus.Fault;
				aiStatusData.Detail = "Emergency brake applied.";
			}
			else if (jumpingTo != null)
			{
				aiStatusData.Status = AiStatus.Stopped;
				aiStatusData.Detail = "Stopping to jump to " + jumpingTo + ".";
			}
			else if (orders.ReturnToPlayer && !reclaimEligible)
			{
				aiStatusData.Status = AiStatus.Parked;
				aiStatusData.Detail = AiReclaim.PendingMessage(orders.ReclaimPosition);
			}
			else if (orders.ReturnToPlayer)
			{
				aiStatusData.Status = AiStatus.Parked;
				string detail;
				if (handBackArea != null)
				{
					detail = stopped ? ("At " + stationName + ", secured and ready for " + AiDirector.PlayerName(orders) + " to take the train over.") : ("Moved after it was secured at " + stationName + "; stopping and securing it again for " + AiDirector.PlayerName(orders) + ".");
				}
				else if (pastArea != null)
				{
					detail = "Past " + AiDirector.HandBackBoundaryName(pastArea) + "; it will be handed over to " + AiDirector.PlayerName(orders) + " at the next station.";
				}
				else
				{
					detail = (awayOrder.Fallback ?? ("Stopping at the next station to hand the train over to " + AiDirector.PlayerName(orders) + "."));
				}
				aiStatusData.Detail = detail;
			}
			else if (!orders.Enabled)
			{
				aiStatusData.Status = AiStatus.Stopped;
				aiStatusData.Detail = (stopped ? "AI disabled by a dispatcher; the train is stopped." : "AI disabled by a dispatcher; the train is stopping.");
			}
			else if (aiStatusData.RunComplete)
			{
				aiStatusData.Status = AiStatus.Completed;
				aiStatusData.Detail = ((journey.Disposes && journey.StandDetail != null) ? journey.StandDetail : ("Run complete at " + stationName + "."));
			}
			else if (zone.AtBoundary && zone.Status == AiWorkZoneStatus.Holding)
			{
				aiStatusData.Status = AiStatus.Stopped;
				aiStatusData.Detail = "Holding before " + zone.ZoneName + ", waiting for dispatcher instructions.";
			}
			else if (zone.AtBoundary && zone.Status == AiWorkZoneStatus.AwaitingRelease)
			{
				aiStatusData.Status = AiStatus.Stopped;
				aiStatusData.Detail = "Stopped before " + zone.ZoneName + ", waiting for a dispatcher to release it into the zone.";
			}
			else if (holdPlace != null && stopped && !double.IsNaN(direction.StopPosition) && Game.DispatcherDirection.DistanceAhead(direction.StopPosition, position, backwards) <= 10.0)
			{
				aiStatusData.Status = AiStatus.Stopped;
				aiStatusData.Detail = "Holding at " + holdPlace + ".";
			}
			else if (atStation && stationHold == "hold" && train.StationState == TrainStopState.Completed)
			{
				aiStatusData.Status = AiStatus.Stopped;
				aiStatusData.Detail = "Holding at " + stationName + ", waiting for dispatcher instructions.";
			}
			else if (atStation && stationHold == AiDirector.ReclaimStationHold && train.StationState == TrainStopState.Completed)
			{
				aiStatusData.Status = AiStatus.Stopped;
				aiStatusData.Detail = "Holding at " + stationName + " for its automatic reclaim by " + AiDirector.PlayerName(orders) + ".";
			}
			else if (orders.Authority == AiAuthority.NextStation && stopped && direction.StopNow)
			{
				aiStatusData.Status = AiStatus.Stopped;
				aiStatusData.Detail = "Holding where it stopped, waiting for dispatcher instructions.";
			}
			else if (holdNowhere)
			{
				aiStatusData.Status = AiStatus.Stopped;
				aiStatusData.Detail = (stopped ? "Holding where it stopped" : "Stopping where it is") + " for Hold at Next Station: Track " + train.FrontRail.ToString() + " has no station, and its journey no stop left, to hold at.";
			}
			else if (request.Rung == AiDirector.RequestRung.AtSignal || request.Rung == AiDirector.RequestRung.Running)
			{
				aiStatusData.Status = request.RungStatus;
				aiStatusData.Detail = request.RungDetail;
			}
			else if (crossover.Holding && crossover.Detail != null)
			{
				aiStatusData.Status = AiStatus.Stopped;
				aiStatusData.Detail = crossover.Detail;
			}
			else if (junctionOrder.State == JunctionSpeedState.StoppedShort)
			{
				aiStatusData.Status = AiStatus.Stopped;
				aiStatusData.Detail = junctionOrder.Detail;
			}
			else if (journey.StandDetail != null)
			{
				aiStatusData.Status = journey.StandStatus;
				aiStatusData.Detail = journey.StandDetail;
			}
			else if (atStation)
			{
				aiStatusData.Status = AiStatus.Completed;
				// Waiting for the signal is reported only when the departure is due and no
				// authorisation is pending.
				waitingForSignal = (!awaitingAuthorisation && departureDue);
				aiStatusData.Detail = (awaitingAuthorisation ? ("At " + stationName + ", waiting for a dispatcher to authorize departure.") : (waitingForSignal ? ("At " + stationName + (AiDirector.AnyDoorCommandedOpen(train) ? ", doors open," : ",") + " waiting for the departure signal to clear.") : ("At " + stationName + ".")));
			}
			else if (stopped && atRedSignal)
			{
				aiStatusData.Status = AiStatus.Stopping;
				aiStatusData.Detail = "Waiting at a signal showing stop.";
			}
			else if (driven.UnexplainedStopFor >= UnableToProceedAfterSeconds)
			{
				aiStatusData.Status = AiStatus.Stuck;
				aiStatusData.Detail = "Stopped with no signal, station or hold ahead to explain it.";
			}
			else if (zone.Bypassing)
			{
				aiStatusData.Status = AiStatus.Enroute;
				aiStatusData.Detail = "Bypassing " + zone.ZoneName + " under an emergency override.";
			}
			else if (zone.Status == AiWorkZoneStatus.Proceeding)
			{
				aiStatusData.Status = AiStatus.Working;
				aiStatusData.Detail = "Proceeding through " + zone.ZoneName + " at " + AiDirector.Kph(zone.LimitKph) + ".";
			}
			else if (zone.Status == AiWorkZoneStatus.Approaching)
			{
				aiStatusData.Status = AiStatus.Working;
				aiStatusData.Detail = "Approaching " + zone.ZoneName + (double.IsNaN(zone.StopAt) ? (", to enter at " + AiDirector.Kph(zone.LimitKph)) : ", stopping before it") + ".";
			}
			else if (!double.IsPositiveInfinity(limit))
			{
				aiStatusData.Status = AiStatus.Working;
				aiStatusData.Detail = ((junctionDetail != null) ? (junctionDetail + ((restrictions > 1) ? (" The lowest of " + restrictions.ToString(CultureInfo.InvariantCulture) + " restrictions in force.") : string.Empty)) : ((restricted ? "Proceeding at restricted speed, " : "Speed limited to ") + AiDirector.Kph(limitKph) + ((double.IsPositiveInfinity(limitTo) || double.IsNaN(limitTo)) ? " until cancelled" : (" until " + AiDirector.Metres(limitTo))) + ((restrictions > 1) ? (", the lowest of " + restrictions.ToString(CultureInfo.InvariantCulture) + " restrictions in force.") : ".")));
			}
			else if (junctionOrder.State == JunctionSpeedState.Braking || junctionOrder.State == JunctionSpeedState.FullService || junctionOrder.State == JunctionSpeedState.Emergency)
			{
				aiStatusData.Status = AiStatus.Working;
				aiStatusData.Detail = junctionOrder.Detail;
			}
			else
			{
				aiStatusData.Status = AiStatus.Enroute;
				string runDetail;
				if (holdPlace == null)
				{
					if (overranHold == null)
					{
						if (orders.Hold != AiHoldKind.NextStation)
						{
							runDetail = (crossover.RunDetail ?? journey.RunDetail) ?? string.Empty;
						}
						else
						{
							runDetail = "Running to hold at the next station.";
						}
					}
					else
					{
						runDetail = "Already past the hold location.";
					}
				}
				else
				{
					runDetail = "Running to hold at " + holdPlace + ".";
				}
				aiStatusData.Detail = runDetail;
			}
			// The Track 0 note is appended to whichever detail was chosen.
			if (zone.WaitsForTrack0 != null)
			{
				aiStatusData.Detail = (string.IsNullOrEmpty(aiStatusData.Detail) ? string.Empty : (aiStatusData.Detail + " ")) + "Its work zone instruction for " + zone.WaitsForTrack0 + " applies once it is on Track 0: the zone is there, and the train on Track " + train.FrontRail.ToString() + ".";
			}
			// Door wording is added only to Stopped or Completed reports. It is suppressed while
			// the doors are shut for the departure signal, unless held open by order or reopened.
			if (aiStatusData.Status == AiStatus.Stopped || aiStatusData.Status == AiStatus.Completed)
			{
				string openSide = AiDirector.OpenSide(aiStatusData);
				bool shutForSignal = (waitingForSignal || (departureHeld && !departureDue)) && !orders.HoldDoorsOpen && !aiStatusData.DoorsReopened;
				if (direction.HoldDoorsOpen && !shutForSignal)
				{
					aiStatusData.Detail = aiStatusData.Detail + (aiStatusData.DoorsReopened ? " Doors reopened and held open" : " Doors held open") + openSide + ".";
				}
				else if (driven.ShuttingDoors)
				{
					aiStatusData.Detail = aiStatusData.Detail + " Waiting for the doors to shut" + openSide + ".";
				}
			}
			// A jump refusal is placed in front of the detail and stays until the train next
			// moves.
			if (driven.JumpRefused != null)
			{
				aiStatusData.Detail = (string.IsNullOrEmpty(aiStatusData.Detail) ? driven.JumpRefused : (driven.JumpRefused + " " + aiStatusData.Detail));
			}
			// The recovery judge gets the same decisions used above. HoldReached repeats the test
			// of the "Holding at" branch: a hold label, stopped, and a stop target within 10 m
			// ahead.
			AiDirector.JudgeRecovery(trainId, train, orders, driven, aiStatusData, direction, new AiDirector.RecoveryScene
			{
				Stopped = stopped,
				AtStation = atStation,
				Station = station,
				FinalStop = finalStop,
				Immobilized = immobilized,
				Forced = forced,
				ViolationHeld = violationHeld,
				SafeState = safeState,
				AtRedSignal = atRedSignal,
				DepartureHeld = departureHeld,
				StationHold = stationHold,
				AwaitingAuthorisation = awaitingAuthorisation,
				HoldReached = (holdPlace != null && stopped && !double.IsNaN(direction.StopPosition) && Game.DispatcherDirection.DistanceAhead(direction.StopPosition, position, backwards) <= 10.0),
				HoldPlace = holdPlace,
				JumpingTo = jumpingTo,
				Zone = zone,
				Request = request,
				DoorsInterlocked = (aiStatusData.DoorBlock == AiDoorBlock.Interlock || (driven.DoorsInterlocked >= 0 && driven.DoorsInterlocked == train.Station))
			}, elapsed);
			// Records the section the front is in only after everything else, so Authorises in
			// earlier steps of the next call sees the section from this call.
			direction.FrontSection = train.CurrentSectionIndex;
			return aiStatusData;
		}
	}
}
