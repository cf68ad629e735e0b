/*
 * Works out, for each AI train on each call, its junction speed-zone state, its holds for
 * uncoupling and recoupling, and its hold at spawn. The results are written into the shared
 * Game.DispatcherDirection and into the train's Driven record, and returned or reported through
 * AiStatusData. Junction merges the speed windows on the rail path with remembered windows the
 * train still stands in, and puts every uncleared window into the direction. It then picks the
 * slowest zone the train is inside and the nearest zone ahead, and latches a stop-short once the
 * direction reports the StopShort braking level for that zone. Uncouple and Recouple fold their
 * procedures' stop points, limits and securing into the direction. StandForStart keeps a fresh
 * train on its service brake until its start time passes, then FollowSettingOff watches it move
 * off. Each of these logs and emits metrics only when its state changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace OpenBve.Multiplayer {
	internal static partial class AiDirector {

		private static JunctionOrder Junction(int trainId, global::TrainManager.Trains.TrainBase train, Driven driven, global::Multiplayer.Data.AiStatusData status, Game.DispatcherDirection direction, double speed, bool stopped, bool runsReverse, bool safeState) {
			JunctionOrder order = default(JunctionOrder);
			// Cleared on every call; it is set again only while a latched stop-short is still
			// being driven towards.
			direction.JunctionStopShort = false;
			double front = train.FrontCarTrackPosition;
			double rear = train.RearCarTrackPosition;
			// Running reversed, the lower track position leads: with front 1200 and rear 1000, the
			// leading end is 1200 forwards and 1000 reversed.
			double leadingEnd = runsReverse ? Math.Min(front, rear) : Math.Max(front, rear);
			// Keyed by connection id, so each connection contributes one window; a repeated id
			// keeps the last one enumerated.
			Dictionary<string, global::Multiplayer.Data.JunctionSpeedWindow> windows = new Dictionary<string, global::Multiplayer.Data.JunctionSpeedWindow>();
			foreach (global::Multiplayer.Data.JunctionSpeedWindow window in global::Multiplayer.Data.JunctionSpeedZones.OnPath(train.MultiplayerRailPath, TrackConnectionsBook.Connections)) {
				windows[window.ConnectionId] = window;
			}
			global::Multiplayer.Data.JunctionSpeedWindow kept = default(global::Multiplayer.Data.JunctionSpeedWindow);
			// Windows from the previous call that have dropped off the path are kept only while
			// the train's front or rear still lies in them and the connection can still be found,
			// so a zone is not lost under the train.
			foreach (string connectionId in driven.JunctionZones.Keys) {
				if (!windows.ContainsKey(connectionId) && global::Multiplayer.Data.JunctionSpeedZones.TryGetWindow(TrackConnectionsBook.Find(connectionId), out kept) && global::Multiplayer.Data.JunctionSpeedZones.Holds(kept, front, rear)) {
					windows[connectionId] = kept;
				}
			}
			// Rebuilt below from the uncleared windows only, so the next call carries over exactly
			// this call's live zones.
			driven.JunctionZones.Clear();
			global::Multiplayer.Data.JunctionSpeedWindow ahead = default(global::Multiplayer.Data.JunctionSpeedWindow);
			bool hasAhead = false;
			// Starts at infinity so the first positive entry distance found becomes the nearest
			// one.
			double toEntry = double.PositiveInfinity;
			int aheadId = 0;
			foreach (global::Multiplayer.Data.JunctionSpeedWindow window in windows.Values) {
				// Cleared windows get no speed window, no id use and no carry-over.
				if (global::Multiplayer.Data.JunctionSpeedZones.Cleared(window, front, rear, runsReverse)) {
					continue;
				}
				driven.JunctionZones[window.ConnectionId] = window;
				int windowId;
				if (!driven.JunctionIds.TryGetValue(window.ConnectionId, out windowId)) {
					// Ids count down from JunctionIdBase as new connections appear
					// (JunctionIdBase, then JunctionIdBase - 1, and so on) and stay fixed per
					// connection because JunctionIds is never cleared here.
					windowId = JunctionIdBase - driven.JunctionIds.Count;
					driven.JunctionIds[window.ConnectionId] = windowId;
				}
				// Km/h is divided by 3.6 to give the m/s limit: a 40 km/h zone becomes about 11.11
				// m/s.
				direction.SpeedWindows.Add(new Game.DispatcherDirection.SpeedWindow { Id = windowId, Limit = window.Kph / 3.6, From = window.Low, To = window.High, BrakeAhead = true, Junction = true });
				if (global::Multiplayer.Data.JunctionSpeedZones.Holds(window, front, rear)) {
					order.InsideCount++;
					// Every held window is counted, but the window reported as Inside is the one
					// with the lowest Kph.
					if (!order.IsInside || window.Kph < order.Inside.Kph) {
						order.Inside = window;
					}
					order.IsInside = true;
				} else {
					double distance = global::Multiplayer.Data.JunctionSpeedZones.ToEntry(window, front, rear, runsReverse);
					// Zero or negative distances are ignored; among positive ones the smallest
					// wins, and its id is kept to match against the direction's report.
					if (distance > 0.0 && distance < toEntry) {
						toEntry = distance;
						ahead = window;
						hasAhead = true;
						aheadId = windowId;
					}
				}
			}
			// When the nearest zone ahead changes or disappears, the approach braking level starts
			// again at Normal.
			if (!hasAhead || driven.JunctionApproachId != ahead.ConnectionId) {
				driven.JunctionApproachId = hasAhead ? ahead.ConnectionId : null;
				driven.JunctionApproachLevel = global::Multiplayer.Data.JunctionBrakingLevel.Normal;
			}
			// The level only ratchets upwards, and only from a report about this same window, so
			// it never falls while one zone stays ahead.
			if (hasAhead && direction.JunctionWindowId == aheadId && direction.JunctionLevel > driven.JunctionApproachLevel) {
				driven.JunctionApproachLevel = direction.JunctionLevel;
			}
			// The latch is taken only once, while the train is still moving and no other
			// stop-short is latched, using the distance and deceleration current at that moment.
			if (driven.JunctionStopShortId == null && hasAhead && direction.JunctionWindowId == aheadId && direction.JunctionLevel == global::Multiplayer.Data.JunctionBrakingLevel.StopShort && !stopped) {
				driven.JunctionStopShortId = ahead.ConnectionId;
				driven.JunctionStopShortWindow = ahead;
				driven.JunctionStoppedText = null;
				driven.JunctionSafeStateSeen = false;
				Program.FileSystem.AppendToLogFile("multiplayer: AI train " + trainId.ToString() + " is " + Metres(toEntry) + " short of the junction speed zone of " + ahead.Name + " at " + Kph(speed * 3.6) + ": it would need " + direction.JunctionRequired.ToString("0.00", CultureInfo.InvariantCulture) + " m/s² to be down to " + global::Multiplayer.Data.JunctionSpeedZones.Speed(ahead.Kph) + " by its entry, more than its emergency brake can be counted on for; it stops before the junction.", true);
				global::Multiplayer.Diagnostics.MultiplayerTestMetrics.Emit("ai_junction_stop_short", new (string, object)[] {
					("trainId", trainId),
					("connection", ahead.ConnectionId ?? string.Empty),
					("kph", ahead.Kph),
					("toEntry", toEntry),
					("speed", speed),
					("required", direction.JunctionRequired)
				});
			}
			global::Multiplayer.Data.JunctionSpeedWindow current = default(global::Multiplayer.Data.JunctionSpeedWindow);
			// A latched stop-short overrides the normal Inside or ahead states until it is
			// released in one of the branches below.
			if (driven.JunctionStopShortId != null) {
				global::Multiplayer.Data.JunctionSpeedWindow stopWindow = driven.JunctionStopShortWindow;
				bool present = global::Multiplayer.Data.JunctionSpeedZones.TryGetWindow(TrackConnectionsBook.Find(driven.JunctionStopShortId), out current);
				// Still moving, but the zone can no longer be found in the book: the latch is
				// dropped and normal handling resumes next call.
				if (!stopped && !present) {
					Program.FileSystem.AppendToLogFile("multiplayer: AI train " + trainId.ToString() + " no longer stops for the junction speed zone of " + stopWindow.Name + ": it has been taken away or disabled.", true);
					driven.JunctionStopShortId = null;
				} else if (!stopped) {
					direction.JunctionStopShort = true;
					order.State = global::Multiplayer.Data.JunctionSpeedState.StoppingShort;
					order.Zone = current;
				} else {
					if (driven.JunctionStoppedText == null) {
						// The stop is described as before the zone when the leading end has not
						// reached the junction's near edge, which is JunctionHigh when reversed
						// and JunctionLow otherwise.
						bool beforeZone = runsReverse ? leadingEnd > stopWindow.JunctionHigh : leadingEnd < stopWindow.JunctionLow;
						driven.JunctionStoppedText = global::Multiplayer.Data.JunctionSpeedZones.StoppedText(stopWindow.Name, stopWindow.Kph, beforeZone);
						Program.FileSystem.AppendToLogFile("multiplayer: AI train " + trainId.ToString() + " stands at " + Metres(leadingEnd) + ": " + driven.JunctionStoppedText, true);
					}
					// Release needs safeState to have been true on some call while standing and
					// then false on a later one; the text is logged only once per latch.
					if (safeState) {
						driven.JunctionSafeStateSeen = true;
					} else if (driven.JunctionSafeStateSeen) {
						Program.FileSystem.AppendToLogFile("multiplayer: AI train " + trainId.ToString() + "'s stop before " + stopWindow.Name + " was acknowledged: it goes on, held to " + global::Multiplayer.Data.JunctionSpeedZones.Speed(stopWindow.Kph) + ".", true);
						driven.JunctionStopShortId = null;
					}
					if (driven.JunctionStopShortId != null) {
						order.State = global::Multiplayer.Data.JunctionSpeedState.StoppedShort;
						// Falls back to the window stored at latch time if the book no longer
						// holds the connection.
						order.Zone = present ? current : stopWindow;
						order.Trouble = driven.JunctionStoppedText;
					}
				}
			}
			// With no stop-short in force, being inside a zone takes precedence over the zone
			// ahead.
			if (order.State == global::Multiplayer.Data.JunctionSpeedState.None) {
				if (order.IsInside) {
					order.State = global::Multiplayer.Data.JunctionSpeedState.Inside;
					order.Zone = order.Inside;
				} else if (hasAhead) {
					double limit = ahead.Kph / 3.6;
					// Braking is required when above the limit and within 1.2 × onset + 2 m + one
					// second's travel at the limit: if Onset gave 100 m for a 40 km/h zone, that
					// is 120 + 2 + 11.1 = about 133 m.
					bool mustBrake = speed > limit && toEntry <= 1.2 * global::Multiplayer.Data.AiBrakingCurve.Onset(speed, limit, PlanningDeceleration, CrossoverLagSeconds) + 2.0 + limit * 1.0;
					global::Multiplayer.Data.JunctionSpeedState approachState = global::Multiplayer.Data.JunctionSpeedZones.StateOf(driven.JunctionApproachLevel, mustBrake);
					// A plain Approaching state is reported only within 600 m of entry; any other
					// approach state is reported at any distance.
					if (approachState != global::Multiplayer.Data.JunctionSpeedState.Approaching || toEntry <= 600.0) {
						order.State = approachState;
						order.Zone = ahead;
					}
				}
			}
			if (order.State != global::Multiplayer.Data.JunctionSpeedState.None) {
				// The zone end quoted in the detail is its far end in the direction of travel.
				double zoneEnd = runsReverse ? order.Zone.Low : order.Zone.High;
				order.Detail = global::Multiplayer.Data.JunctionSpeedZones.Detail(order.State, order.Zone.Name, order.Zone.Kph, zoneEnd);
			}
			bool inZone = order.State != global::Multiplayer.Data.JunctionSpeedState.None;
			status.JunctionState = order.State;
			// With no zone, the connection id is sent as an empty string and the limit as 0.
			status.JunctionConnectionId = inZone ? order.Zone.ConnectionId ?? string.Empty : string.Empty;
			status.JunctionLimitKph = inZone ? order.Zone.Kph : 0.0;
			string connection = inZone ? order.Zone.ConnectionId : null;
			// Logging and metrics fire only when the state or the connection differs from the pair
			// last logged, and that pair is updated straight after.
			if (order.State != driven.JunctionStateLogged || connection != driven.JunctionIdLogged) {
				Program.FileSystem.AppendToLogFile("multiplayer: AI train " + trainId.ToString() + " junction speed " + (connection ?? "-") + ": " + driven.JunctionStateLogged.ToString() + " -> " + order.State.ToString() + (inZone ? " (" + global::Multiplayer.Data.JunctionSpeedZones.Speed(order.Zone.Kph) + ", " + order.Zone.Name + ")" : string.Empty) + ", leading end at " + Metres(leadingEnd) + ", " + Kph(speed * 3.6) + ".", true);
				global::Multiplayer.Diagnostics.MultiplayerTestMetrics.Emit("ai_junction_speed", new (string, object)[] {
					("trainId", trainId),
					("state", order.State.ToString()),
					("was", driven.JunctionStateLogged.ToString()),
					("connection", connection ?? string.Empty),
					("zone", inZone ? order.Zone.ZoneId ?? string.Empty : string.Empty),
					("kph", inZone ? order.Zone.Kph : 0.0),
					("leadingEnd", leadingEnd),
					("speed", speed),
					("toEntry", hasAhead ? toEntry : double.NaN),
					("required", direction.JunctionRequired)
				});
				driven.JunctionStateLogged = order.State;
				driven.JunctionIdLogged = connection;
			}
			return order;
		}

		/// <summary>
		/// Merges the uncouple procedure's order into the direction; securing is reapplied on every
		/// call, while the log and HandBackBrake change only on a transition.
		/// </summary>
		private static UncoupleProcedure.UncoupleOrder Uncouple(int trainId, global::TrainManager.Trains.TrainBase train, Driven driven, Game.DispatcherDirection direction, double front, bool runsReverse, ref string holdPlace) {
			UncoupleProcedure.UncoupleOrder order = UncoupleProcedure.Direct(trainId, train, front, runsReverse);
			if (!double.IsNaN(order.StopAt)) {
				// The uncouple stop replaces the direction's stop only when there is none yet, or
				// when the uncouple stop is nearer ahead; holdPlace follows whichever stop wins.
				if (double.IsNaN(direction.StopPosition) || Game.DispatcherDirection.DistanceAhead(order.StopAt, front, runsReverse) < Game.DispatcherDirection.DistanceAhead(direction.StopPosition, front, runsReverse)) {
					direction.StopPosition = order.StopAt;
					holdPlace = order.Place;
				}
			}
			if (order.StopNow) {
				direction.StopNow = true;
			}
			if (order.Secure) {
				direction.HoldDeparture = true;
				direction.ForceSecured = true;
				Secure(train);
			}
			if (order.Secure != driven.UncoupleSecured) {
				driven.UncoupleSecured = order.Secure;
				if (!order.Secure) {
					// On release the emergency brake handle's current state is recorded in
					// HandBackBrake.
					driven.HandBackBrake = train.Handles.EmergencyBrake.Driver;
				}
				Program.FileSystem.AppendToLogFile("multiplayer: AI train " + trainId.ToString() + (order.Secure ? " is held secured for its Uncouple Train (" + order.Place + ") at " + front.ToString("0.0", CultureInfo.InvariantCulture) + " m." : " is let go of by its Uncouple Train; the AI carries on under its orders."), true);
				global::Multiplayer.Diagnostics.MultiplayerTestMetrics.Emit("ai_uncouple_secured", new (string, object)[] {
					("trainId", trainId),
					("on", order.Secure),
					("trackPosition", front)
				});
			}
			return order;
		}

		/// <summary>
		/// Unlike Uncouple, a driving recouple order overwrites the stop position outright and also
		/// sets the coupling target and stand-off, which are cleared to null and NaN when it is not
		/// driving.
		/// </summary>
		private static RecoupleProcedure.RecoupleOrder Recouple(int trainId, global::TrainManager.Trains.TrainBase train, Driven driven, Game.DispatcherDirection direction, double front, bool runsReverse, ref string holdPlace) {
			RecoupleProcedure.RecoupleOrder order = RecoupleProcedure.Direct(trainId, train, front, runsReverse);
			direction.CouplingTarget = order.Drives ? order.CouplingTarget : null;
			direction.CouplingStandOff = order.Drives ? order.StandOff : double.NaN;
			if (order.Drives) {
				direction.StopPosition = order.StopAt;
				holdPlace = order.Place;
				// The request limit is only ever lowered, never raised.
				if (order.LimitMs < direction.RequestLimit) {
					direction.RequestLimit = order.LimitMs;
				}
				// A recouple speed window is added only when it has a limit and a range of
				// positive length.
				if (!double.IsNaN(order.WindowLimit) && order.WindowTo > order.WindowFrom) {
					direction.SpeedWindows.Add(new Game.DispatcherDirection.SpeedWindow { Id = RecoupleWindowId, Limit = order.WindowLimit, From = order.WindowFrom, To = order.WindowTo, BrakeAhead = true });
				}
				direction.RequestInForce = true;
				// Section numbers below zero mean unset, so a section already set on the direction
				// is not overwritten.
				if (order.PassSection >= 0 && direction.AuthorisedSection < 0) {
					direction.AuthorisedSection = order.PassSection;
				}
				if (order.EnteredSection >= 0 && direction.EnteredSection < 0) {
					direction.EnteredSection = order.EnteredSection;
				}
			}
			// Securing for a recouple also sets StopNow, which the uncouple securing does not.
			if (order.Secure) {
				direction.StopNow = true;
				direction.HoldDeparture = true;
				direction.ForceSecured = true;
				Secure(train);
			}
			if (order.Secure != driven.RecoupleSecured) {
				driven.RecoupleSecured = order.Secure;
				if (!order.Secure) {
					driven.HandBackBrake = train.Handles.EmergencyBrake.Driver;
				}
				Program.FileSystem.AppendToLogFile("multiplayer: AI train " + trainId.ToString() + (order.Secure ? " is held secured for its recoupling (" + order.Place + ") at " + front.ToString("0.0", CultureInfo.InvariantCulture) + " m." : " is let go of by its recoupling; the AI carries on under its orders."), true);
				global::Multiplayer.Diagnostics.MultiplayerTestMetrics.Emit("ai_recouple_secured", new (string, object)[] {
					("trainId", trainId),
					("on", order.Secure),
					("trackPosition", front)
				});
			}
			return order;
		}

		/// <summary>
		/// False when the train has no orders; otherwise AiSpawnStart.Holds decides using the
		/// start-hold time and the multiplayer clock.
		/// </summary>
		internal static bool IsStartHeld(int trainId) {
			global::Multiplayer.Data.AiOrdersData orders;
			return Orders.TryGetValue(trainId, out orders) && global::Multiplayer.Data.AiSpawnStart.Holds(orders.StartHoldUntilUnixMs, MultiplayerClock.NowUnixMs);
		}

		/// <summary>
		/// Holds a train at a stand: releases the emergency brake, sets power to notch 0, applies
		/// the standing brake notch from AiSpawnStart.StandingBrake, and moves the reverser to
		/// neutral if it is not already there. An air brake handle takes the notch as an
		/// AirBrakeHandleState.
		/// </summary>
		internal static void SecureOnServiceBrake(global::TrainManager.Trains.TrainBase train) {
			if (train.Handles.EmergencyBrake.Driver) {
				train.Handles.EmergencyBrake.Release();
			}
			train.Handles.Power.ApplyState(0, false, false);
			bool airBrake = train.Handles.Brake is global::TrainManager.Handles.AirBrakeHandle;
			int notch = global::Multiplayer.Data.AiSpawnStart.StandingBrake(airBrake, train.Handles.Brake.MaximumNotch, train.Handles.Brake.MaximumDriverNotch);
			if (airBrake) {
				train.Handles.Brake.ApplyState((global::TrainManager.Handles.AirBrakeHandleState)notch);
			} else {
				train.Handles.Brake.ApplyState(notch, false, false);
			}
			if (train.Handles.Reverser.Driver != global::TrainManager.Handles.ReverserPosition.Neutral) {
				train.Handles.Reverser.ApplyState(global::TrainManager.Handles.ReverserPosition.Neutral);
			}
		}

		/// <summary>
		/// Returns null when the hold does not apply, so the caller drives normally; while held, it
		/// reapplies the service brake on every call and returns an Idle status with cause
		/// StartHold. A hold counts only when kept is true and the start time has not passed.
		/// </summary>
		private static global::Multiplayer.Data.AiStatusData StandForStart(int trainId, global::TrainManager.Trains.TrainBase train, global::Multiplayer.Data.AiOrdersData orders, Driven driven, bool kept) {
			long now = MultiplayerClock.NowUnixMs;
			bool held = kept && global::Multiplayer.Data.AiSpawnStart.Holds(orders.StartHoldUntilUnixMs, now);
			Game.DispatcherDirection direction = driven.Direction;
			if (!held) {
				// The release steps run once, on the first call after a hold ends; they arm
				// StartFromStand and StartEndedUnixMs for FollowSettingOff.
				if (driven.StartHeld) {
					driven.StartHeld = false;
					direction.ForceSecured = false;
					direction.SecureOnService = false;
					direction.StartFromStand = true;
					driven.StartEndedUnixMs = now;
					driven.StartHandles = null;
					driven.HandBackBrake = train.Handles.EmergencyBrake.Driver;
					Program.FileSystem.AppendToLogFile("multiplayer: AI train " + trainId.ToString() + " has stood for its start; its AI sets off under its orders.", true);
					global::Multiplayer.Diagnostics.MultiplayerTestMetrics.Emit("ai_start_released", new (string, object)[] {
						("trainId", trainId),
						("trackPosition", train.FrontCarTrackPosition),
						("speed", train.CurrentSpeed)
					});
				}
				// Runs on every call that is not held, but returns at once unless a start has just
				// ended.
				FollowSettingOff(trainId, train, driven, now);
				return null;
			}
			RunningDirection(trainId, train, orders);
			SecureOnServiceBrake(train);
			direction.ForceSecured = true;
			direction.SecureOnService = true;
			direction.HoldDeparture = true;
			// The status detail and the first log line show the whole seconds left from
			// AiSpawnStart.SecondsLeft.
			int secondsLeft = global::Multiplayer.Data.AiSpawnStart.SecondsLeft(orders.StartHoldUntilUnixMs, now);
			if (!driven.StartHeld) {
				driven.StartHeld = true;
				Program.FileSystem.AppendToLogFile("multiplayer: AI train " + trainId.ToString() + " stands for its start at " + train.FrontCarTrackPosition.ToString("0.0", CultureInfo.InvariantCulture) + " m on its service brake, " + secondsLeft.ToString(CultureInfo.InvariantCulture) + " s more, before its AI sets off.", true);
				global::Multiplayer.Diagnostics.MultiplayerTestMetrics.Emit("ai_start_held", new (string, object)[] {
					("trainId", trainId),
					("trackPosition", train.FrontCarTrackPosition),
					("secondsLeft", secondsLeft),
					("untilUnixMs", orders.StartHoldUntilUnixMs)
				});
			}
			// The event lists are sent empty because no speed controls or horn events are handled
			// while the train stands for its start.
			return new global::Multiplayer.Data.AiStatusData {
				TrainId = trainId,
				Driving = true,
				Status = global::Multiplayer.Data.AiStatus.Idle,
				Cause = global::Multiplayer.Data.AiIdleCause.StartHold,
				Detail = global::Multiplayer.Data.AiSpawnStart.Detail(secondsLeft),
				TrackPosition = train.FrontCarTrackPosition,
				SpeedKph = Math.Abs(train.CurrentSpeed) * 3.6,
				RailIndex = train.Cars[0].FrontAxle.Follower.TrackIndex,
				ActiveSpeedControls = new List<int>(),
				CompletedSpeedControls = new List<int>(),
				FiredHornEvents = new List<int>(),
				ClearedHornEvents = new List<int>()
			};
		}

		/// <summary>
		/// Logs each change in handle positions after a start ends, then finishes once the train
		/// moves or 30 s pass. For example, a start ending at 10 000 ms, checked at 25 500 ms,
		/// gives 15.5 s.
		/// </summary>
		private static void FollowSettingOff(int trainId, global::TrainManager.Trains.TrainBase train, Driven driven, long now) {
			if (driven.StartEndedUnixMs <= 0L) {
				return;
			}
			double seconds = (now - driven.StartEndedUnixMs) / 1000.0;
			string handles = (train.Handles.EmergencyBrake.Driver ? "emergency brake, " : string.Empty) + "brake " + train.Handles.Brake.Driver.ToString(CultureInfo.InvariantCulture) + ", power " + train.Handles.Power.Driver.ToString(CultureInfo.InvariantCulture) + ", reverser " + train.Handles.Reverser.Driver.ToString();
			// The driver car's brake cylinder pressure is divided by 1000 to give the kPa value
			// logged.
			double cylinderKpa = train.Cars[train.DriverCar].CarBrake.BrakeCylinder.CurrentPressure / 1000.0;
			if (handles != driven.StartHandles) {
				driven.StartHandles = handles;
				Program.FileSystem.AppendToLogFile("multiplayer: AI train " + trainId.ToString() + " setting off, " + seconds.ToString("0.0", CultureInfo.InvariantCulture) + " s after its start: " + handles + ", cylinder " + cylinderKpa.ToString("0", CultureInfo.InvariantCulture) + " kPa, " + (Math.Abs(train.CurrentSpeed) * 3.6).ToString("0.0", CultureInfo.InvariantCulture) + " km/h.", true);
			}
			// Moving means at least 0.1 m/s in either direction.
			bool moved = Math.Abs(train.CurrentSpeed) >= 0.1;
			if (!moved && seconds < 30.0) {
				return;
			}
			Program.FileSystem.AppendToLogFile("multiplayer: AI train " + trainId.ToString() + (moved ? " moved off " + seconds.ToString("0.0", CultureInfo.InvariantCulture) + " s after its start ended." : " has not moved off in the 30 s since its start ended: " + handles + "."), true);
			global::Multiplayer.Diagnostics.MultiplayerTestMetrics.Emit("ai_start_moved", new (string, object)[] {
				("trainId", trainId),
				("moved", moved),
				("seconds", seconds),
				("trackPosition", train.FrontCarTrackPosition)
			});
			// Zeroing the end time makes later calls return at once, so the final report is
			// written only once per start.
			driven.StartEndedUnixMs = 0L;
			driven.Direction.StartFromStand = false;
		}

		/// <summary>
		/// Orders maps each train id to its orders, and Trains maps it to its Driven record.
		/// </summary>
		private static readonly Dictionary<int, global::Multiplayer.Data.AiOrdersData> Orders = new Dictionary<int, global::Multiplayer.Data.AiOrdersData>();
		private static readonly Dictionary<int, Driven> Trains = new Dictionary<int, Driven>();
		private static readonly Dictionary<int, long> reclaimNoticesShown = new Dictionary<int, long>();
		/// <summary>
		/// Marked volatile, so every read sees the latest value written by any thread.
		/// </summary>
		private static volatile int defaultDwellSeconds = 20;
		private static List<global::Multiplayer.Data.SpecialStation> instructionStations = new List<global::Multiplayer.Data.SpecialStation>();
		private static List<global::Multiplayer.Data.SpecialSignal> instructionSignals = new List<global::Multiplayer.Data.SpecialSignal>();
		/// <summary>
		/// Internal and not readonly, so another implementation can be assigned in place of the
		/// default ReservationAuthority.
		/// </summary>
		internal static ICrossoverAuthority CrossoverAuthority = new ReservationAuthority();
		/// <summary>
		/// Keyed by string, each entry holds a reservation action paired with a number.
		/// </summary>
		private static readonly Dictionary<string, KeyValuePair<global::Multiplayer.Data.CrossoverReservationAction, double>> reservationSent = new Dictionary<string, KeyValuePair<global::Multiplayer.Data.CrossoverReservationAction, double>>();

		private sealed partial class Driven {
			internal int SkipDone;
			internal int DepartureDone;
			internal int JumpDone;
			internal int DepartureInHand;
			internal string NextSignalLabel;
			internal RouteManager2.Stations.HandBackArea HandBack;
			internal global::TrainManager.Trains.TrainBase HandBackTrain;
			internal bool HandBackBrake;
			internal bool Forced;
			internal bool HandBackNudged;
			internal double HandBackNudgeClock;
			internal bool PlacedByJump;
			internal string JumpRefused;
			internal global::Multiplayer.Data.StationJumpResultData JumpAnswer;
			internal double UnexplainedStopFor;
			internal double EmergencyFor;
			internal string PendingAlert;
			internal int AlertSerialWhenRaised;
			internal int AcknowledgedSeen;
			internal string Faulted;
			internal bool TestFaultMet;
			internal global::Multiplayer.Data.AiStatusData LastSent;
			internal int CloseDoorsDone;
			internal global::TrainManager.Car.DoorMode? DoorCloseModeWas;
			internal global::TrainManager.Trains.TrainBase DoorTrain;
			internal bool OwnedDoors;
			internal bool ShuttingDoors;
			internal bool ReopenMade;
			internal bool ForcedShut;
			internal global::TrainManager.Trains.TrainBase HornTrain;
			internal AiDirector.Blast Sounding;
			internal int WorkZoneReleaseDone;
			internal int WorkZoneBypassDone;
			internal int WorkZoneHornZone;
			internal bool WorkZoneHornSounded;
			internal global::Multiplayer.Data.AiHornEventData WorkZoneHorn;
			internal bool RequestsTaken;
			internal int AnswerDone;
			internal int PassedDone;
			internal double PassedSpeedKph;
			internal int RestrictionDone;
			internal int PassShortSerial;
			internal int PassWatchSerial;
			internal bool OvershootWatchPast;
			internal long OvershootSinceMs;
			internal bool DoorsRefusalNoted;
			internal double DoorsRefusedFor;
			internal int PhaseSerial;
			internal global::Multiplayer.Data.AiSafetyStopPhase Phase;
			internal double PhaseSeconds;
			internal global::Multiplayer.Data.AiSignalCondition ConditionNoted;
			internal int FollowUpNoted;
			internal bool RecoveryTaken;
			internal int RecoveryDone;
			internal global::Multiplayer.Data.AiRecoveryMode RecoveryMode;
			internal string RecoveryBy;
			internal global::Multiplayer.Data.AiRecoveryOutcome RecoveryOutcome;
			internal global::Multiplayer.Data.AiRecoveryBlock RecoveryBlock;
			internal double RecoverySeconds;
			internal double RecoveryWatchSeconds;
			internal global::Multiplayer.Data.AiDwellPlan DwellPlan;
			internal double DwellOverrideUsed;
			internal int DwellDefaultUsed;
			internal global::TrainManager.Trains.TrainBase DwellTrain;
			internal AiDirector.AwayHandBack Away;
			internal double StandingFor;
			internal string RefusedWhy;
			internal global::Multiplayer.Data.ReturnHandOverStep AwayStepWas;
			internal global::Multiplayer.Data.AiJourneyPhase JourneyPhase;
			internal long JourneyArrivedUnixMs;
			internal long JourneyFinishedUnixMs;
			internal bool JourneyDoorsOpened;
			internal double JourneyDoorsRefusedFor;
			internal string JourneyKey;
			internal double JourneyOverrunMetres;
			internal long JourneyOverrunUnixMs;
			internal double InstructionsClock;
			internal global::Multiplayer.Data.CrossoverState CrossoverState;
			internal string CrossoverId;
			internal global::Multiplayer.Data.CrossoverVerdict CrossoverVerdict;
			internal bool CrossoverStopping;
			internal bool CrossoverHeldShort;
			internal double CrossoverClearFor;
			internal global::Multiplayer.Data.RailPath.Crossing? CrossingLatched;
			internal string RailPathLogged;
			internal string RailPathProblemLogged;
			internal global::Multiplayer.Data.CollisionLevel CrossoverLevel;
			internal string UnresolvedKey;
			internal AiDirector.CrossoverConflict? OverrideConflict;
			internal string OverrideLogged;
			/// <summary>
			/// The connection of the nearest zone ahead, whose braking level is kept in
			/// JunctionApproachLevel; both reset when that connection changes.
			/// </summary>
			internal string JunctionApproachId;
			internal global::Multiplayer.Data.JunctionBrakingLevel JunctionApproachLevel;
			/// <summary>
			/// Non-null while a stop-short is latched, with the window kept in case the connection
			/// later disappears from the book.
			/// </summary>
			internal string JunctionStopShortId;
			internal global::Multiplayer.Data.JunctionSpeedWindow JunctionStopShortWindow;
			internal string JunctionStoppedText;
			/// <summary>
			/// Set when safeState is seen while standing short; a later call with safeState false
			/// then releases the latch.
			/// </summary>
			internal bool JunctionSafeStateSeen;
			/// <summary>
			/// The state and connection last logged; logging and metrics fire only when the current
			/// pair differs.
			/// </summary>
			internal global::Multiplayer.Data.JunctionSpeedState JunctionStateLogged;
			internal string JunctionIdLogged;
			/// <summary>
			/// UncoupleSecured and RecoupleSecured hold the last securing state, so a change is
			/// noticed and logged once.
			/// </summary>
			internal bool UncoupleSecured;
			internal bool RecoupleSecured;
			internal bool StartHeld;
			/// <summary>
			/// Zero when no start is being followed; otherwise the clock time in ms when the start
			/// hold ended.
			/// </summary>
			internal long StartEndedUnixMs;
			/// <summary>
			/// The handle text last logged while setting off; it is cleared when a start ends, so
			/// the first reading is always logged.
			/// </summary>
			internal string StartHandles;
		}
	}
}
