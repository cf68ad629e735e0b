/*
 * Handles an AI train's status report. It first checks that the sender may speak for that train,
 * folds the report into the server's AI orders and logs each change that came of it. It then
 * passes the report to the route, idle and request tracking and to the dispatchers. For a train
 * the server holds, it goes on to hand-back and disposal. The train is offered back only with its
 * whole consist on Track 0, is secured for its returning player with a deadline, and is handed
 * back or disposed of when its run or journey ends. Side, LogRecovery and LogRequest turn the
 * change records from ApplyStatus into log lines.
 */
namespace Server.Multiplayer {
	using System;
	using System.Collections.Generic;
	using global::Multiplayer;
	using global::Multiplayer.Data;

	internal class ClientAiStatusCommand : ServerCommand {

		public ClientAiStatusCommand(Connection connection) : base(connection) { }

		/// <summary>An AI train reporting where it is and what it is doing.</summary>
		public override void Invoke(Packet packet) {
			// Reports from a connection the server does not recognise are dropped before the
			// packet is read.
			if (!Connection.Server.IsValidConnection(Connection)) {
				return;
			}

			ClientType type = Connection.Data.ClientData.Type;
			// Only Operator and AiHost clients are handled; any other client type falls out of the
			// switch with nothing done.
			switch (type) {
				case ClientType.Operator:
				case ClientType.AiHost:
					// A packet that does not parse to status data is dropped.
					AiStatusData status = PacketParser.Init(packet).GetData<AiStatusData>();
					if (status == null) {
						return;
					}
					int reporter = Connection.Data.ClientData.ID;
					// Whether the server holds this train decides both the ownership test below
					// and whether the hand-back and disposal part runs at all.
					bool held = Connection.Server.HeldTrains.IsHeld(status.TrainId);
					// A held train's report is accepted from whoever holds it; any other
					// train's report only from its own client.
					if (held ? !Connection.Server.HeldTrains.AcceptsPosition(reporter, status.TrainId) :
						reporter != status.TrainId) {
						return;
					}

					// ApplyStatus fills these outs. The loops below enumerate expired, sounded,
					// cleared and completed with no null check, so each must come back as a list,
					// which may be empty.
					List<AiSpeedControlData> expired = null;
					List<AiHornEventData> sounded = null;
					List<AiHornEventData> cleared = null;
					AiDoorChange doors = default(AiDoorChange);
					AiRequestChange requests = null;
					AiRecoveryChange recovery = null;
					List<AiHornEventData> completed = null;
					// The current Unix time in milliseconds is passed with the report. The
					// returned orders may be null, and every use of their fields below is guarded
					// by a null check on reported.
					AiOrdersData reported = Connection.Server.AiOrders.ApplyStatus(status,
						DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), out expired,
						out sounded, out cleared, out doors,
						out requests, out recovery,
						out completed);
					if (reported != null) {
						LogRequest(status, reported, requests);
					}
					if (reported != null) {
						LogRecovery(status, reported, recovery);
					}
					// The safe-state stop is logged only when the report gives a reason and the
					// orders now hold that very reason.
					if (reported != null && !string.IsNullOrEmpty(status.AlertReason) &&
						reported.AlertReason == status.AlertReason) {
						Program.Logger.Info($"[AiOrders] AI train ID={status.TrainId} stopped in a safe state: {status.AlertReason}");
					}
					// Each cleared speed control is logged together with the number of controls
					// the updated orders still carry.
					foreach (AiSpeedControlData expiredControl in expired) {
						Program.Logger.Info($"[AiOrders] Train ID={status.TrainId} has cleared speed control {expiredControl.Id} " +
							$"({expiredControl.SpeedKph:0.#} km/h from {expiredControl.FromPosition:0.#} m to " +
							$"{expiredControl.ToPosition:0.#} m, set by {(string.IsNullOrEmpty(expiredControl.SetBy) ? "a dispatcher" : expiredControl.SetBy)}); " +
							$"{reported.SpeedControls.Count} left");
					}
					foreach (AiHornEventData horn in sounded) {
						Program.Logger.Info($"[AiOrders] Train ID={status.TrainId} sounded horn event {horn.Id} " +
							$"({horn}, set by {(string.IsNullOrEmpty(horn.SetBy) ? "a dispatcher" : horn.SetBy)})");
					}
					foreach (AiHornEventData clear in cleared) {
						Program.Logger.Info($"[AiOrders] Train ID={status.TrainId} is clear of horn event {clear.Id} " +
							$"({clear}); it will sound again on the train's next passage");
					}
					foreach (AiHornEventData done in completed) {
						Program.Logger.Info($"[AiOrders] Train ID={status.TrainId} has completed one-time horn event {done.Id} " +
							$"({done}, set by {(string.IsNullOrEmpty(done.SetBy) ? "a dispatcher" : done.SetBy)}); it is taken off the train");
					}
					// The door change can carry Reopened, Closed and Armed at once, and each is
					// logged on its own.
					if (reported != null && doors.Reopened) {
						Program.Logger.Info(
							$"[AiOrders] Train ID={status.TrainId} reopened its {Side(status.PlatformSide)} doors " +
							$"at station {status.StationIndex} after standing {status.SecondsPastDeparture:0.#} s past its " +
							$"departure (threshold {AiDoors.InWords(reported.DoorReopenSeconds)}, at a stand " +
							$"in the stopping zone with the brakes applied); it will not reopen them again at this stop");
					}
					if (reported != null && doors.Closed) {
						Program.Logger.Info($"[AiOrders] Train ID={status.TrainId} has closed its doors as told " +
							$"(closing {reported.CloseDoorsConsumedSerial} of {reported.CloseDoorsSerial}); the automatic " +
							"reopen is spent for this stop, so the AI will not undo it");
					}
					if (reported != null && doors.Armed) {
						Program.Logger.Info($"[AiOrders] Train ID={status.TrainId} has left station {doors.StationIndex}; " +
							"its doors may be reopened again at the next stop");
					}
					// Announced even when ApplyStatus returned null.
					Connection.Server.AnnounceAiOrders(reported);
					// Journey actions are applied only while the orders have an active path.
					if (reported != null && AiPaths.Active(reported) != null) {
						Connection.Server.ApplyJourneyActions(status.TrainId);
					}
					// These three run for every accepted report, held train or not.
					Connection.Server.AskRouteComplete(status.TrainId);
					Connection.Server.ReportAiIdle(status);
					Connection.Server.ReportAiRequest(status);
					// A held train is offered back to its player only with its whole consist on Track 0.
					bool atTrackZero = !held ||
						(Connection.Server.OnTrack0(status.TrainId) && status.RailIndex == 0);
					// For a held train that is not yet fully on Track 0, readiness is withdrawn on
					// the report itself. This happens before the broadcast, so dispatchers and the
					// hand-back steps below both see it as not ready. For an unheld train
					// atTrackZero is true and the flag is left alone.
					if (status.ReadyForHandBack && !atTrackZero) {
						// ReclaimBlock's description of where the train stands is used when
						// present; otherwise the rail index is named.
						Program.Logger.Info($"[AiOrders] Train ID={status.TrainId} reports itself ready for its player but is " +
							$"{(Connection.Server.ReclaimBlock(status.TrainId) ?? $"on rail {status.RailIndex}")}; " +
							"not offered until the whole consist is on Track 0, its crossing over");
						status.ReadyForHandBack = false;
						status.HandBackPosition = double.NaN;
					}
					Connection.Server.BroadcastToDispatchers(PacketBuilder.Init()
						.SetType(PacketType.CLIENT_AI_STATUS).AddData(status).Build());
					// From here on only held trains continue, with the report noted against the
					// client that sent it.
					if (held) {
						Connection.Server.NoteTakeoverAiStatus(reporter, status);
					}
					if (!held) {
						return;
					}
					Connection.Server.NoteAiStatus(status);
					// Once on Track 0, any earlier refusal to reclaim is cleared and the resulting
					// orders are announced.
					if (atTrackZero) {
						Connection.Server.AnnounceAiOrders(Connection.Server.AiOrders.ClearReclaimDenied(status.TrainId));
					}
					// Orders are read again because the steps above may have changed them.
					AiOrdersData now = Connection.Server.AiOrders.Get(status.TrainId);
					bool reclaiming = now.ReturnToPlayer || now.ForceControl;
					// A hand-back is secured only when the train is ready, being returned or
					// forced, and has a returning player (ID 0 or above). The deadline is now plus
					// HandBackWindowMs. Otherwise HandBackNotReady is asked, and a null result
					// means nothing changed.
					AiOrdersData settled = status.ReadyForHandBack && reclaiming && now.ReturningPlayerId >= 0 ?
						Connection.Server.AiOrders.HandBackReady(status.TrainId, status.StationIndex,
							status.HandBackPosition, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + Server.HandBackWindowMs) :
						Connection.Server.AiOrders.HandBackNotReady(status.TrainId);
					// A changed settlement is logged, any earlier offer is withdrawn, the new
					// orders are announced and become the current ones for the checks below. The
					// window is logged in whole seconds by integer division: 45500 ms prints as 45
					// s.
					if (settled != null) {
						Program.Logger.Info(settled.AwaitingHandBack ?
							$"[AiOrders] Train ID={status.TrainId} is secured {Server.HandBackPlace(settled.HandBackStationIndex, settled.HandBackPosition)} " +
							$"on rail {status.RailIndex} for '{settled.ReturningPlayerName}' (client {settled.ReturningPlayerId}), and waits " +
							(settled.ForceControl ? "for them for as long as it takes, its control forced to them" :
								$"{Server.HandBackWindowMs / 1000} s for them") :
							$"[AiOrders] Train ID={status.TrainId} is no longer standing where it was secured for its player; their offer is withdrawn");
						// An extra line is logged for a hand-back away from a station under Return
						// Control; it is not logged under forced control.
						if (settled.AwaitingHandBack && settled.HandBackAtPosition && !settled.ForceControl) {
							Program.Logger.Info($"[AiOrders] Train ID={status.TrainId} is being handed back under Return Control to Player away from a station, " +
								$"at {settled.HandBackPosition:0.0} m: {status.Detail}");
						}
						Connection.Server.WithdrawHandBack(status.TrainId);
						Connection.Server.AnnounceAiOrders(settled);
						now = settled;
					}
					// The train is handed over only while it is still ready, being reclaimed and
					// awaiting hand-back, and only if the returning player has an operator whose
					// state is not in game. Without HandBackAtPosition the position goes as NaN.
					// Failing that, a completed run disposes of the train as asked, or as its
					// journey says. Forced control blocks both disposals.
					if (status.ReadyForHandBack && (now.ReturnToPlayer || now.ForceControl) &&
						now.ReturningPlayerId >= 0 && now.AwaitingHandBack &&
						Connection.Server.OperatorOf(now.ReturningPlayerId, out OperatorLifecycleState state) != null &&
						!TrainTakeOver.InGame(state)) {
						Connection.Server.HandBack(status.TrainId, now.ReturningPlayerId,
							now.HandBackStationIndex, now.HandBackAtPosition ? now.HandBackPosition : double.NaN,
							status.RailIndex);
					} else if (status.RunComplete && now.CompleteRun && !now.ForceControl) {
						Program.Logger.Info($"[AiOrders] Train ID={status.TrainId} completed its run; disposing as {now.CompleteRunBy} asked");
						Connection.Server.DisposeHeldTrain(status.TrainId, now.CompleteRunBy);
					} else if (status.RunComplete && AiJourneys.EndsInDisposal(now) && !now.ForceControl) {
						string what = $"its journey ({AiJourneys.Describe(now.Journey)})";
						Program.Logger.Info($"[AiOrders] Train ID={status.TrainId} finished its journey; disposing as {what} says");
						Connection.Server.DisposeHeldTrain(status.TrainId, "its journey");
					}
					break;
			}
		}

		/// <summary>Names the side of the train the platform is on.</summary>
		private static string Side(AiPlatformSide side) {
			switch (side) {
				case AiPlatformSide.Left:
					return "left-hand";
				case AiPlatformSide.Right:
					return "right-hand";
				case AiPlatformSide.Both:
					return "left- and right-hand";
				case AiPlatformSide.None:
					return "platform-side";
				default:
					return $"platform-side ({(int)side})";
			}
		}

		/// <summary>Logs what came of a recovery the train carried out on this report.</summary>
		private static void LogRecovery(AiStatusData status, AiOrdersData orders, AiRecoveryChange change) {
			// With no change record, the recovery did nothing on this report.
			if (change == null) {
				return;
			}

			string act = $"AI recovery {orders.RecoverySerial} ({AiRecovery.InWords(orders.RecoveryMode)}, by " +
				(string.IsNullOrEmpty(orders.RecoveryBy) ? "a dispatcher" : orders.RecoveryBy) + ")";

			// Consumed means the train carried out the recovery on this report, logged with its
			// position and speed.
			if (change.Consumed) {
				Program.Logger.Info($"[AiOrders] Train ID={status.TrainId} carried out {act} at {status.TrackPosition:0.#} m, " +
					$"{status.SpeedKph:0.#} km/h");
			}

			// The outcome is logged only when it changed. An outcome other than the three cases
			// below logs nothing.
			if (!change.OutcomeChanged) {
				return;
			}

			// Extra detail is appended after a dash only when the orders carry some.
			string detail = string.IsNullOrEmpty(orders.RecoveryDetail) ? string.Empty : $" -- {orders.RecoveryDetail}";

			switch (orders.RecoveryOutcome) {
				case AiRecoveryOutcome.Resumed:
					Program.Logger.Info($"[AiOrders] Train ID={status.TrainId}'s {act}: " +
						$"AI reset successful, resuming operation{detail}");
					break;
				case AiRecoveryOutcome.Unable:
					Program.Logger.Info($"[AiOrders] Train ID={status.TrainId}'s {act}: " +
						$"AI reset complete, unable to proceed: {AiRecovery.InWords(orders.RecoveryBlock)}{detail}");
					break;
				case AiRecoveryOutcome.Failed:
					Program.Logger.Info($"[AiOrders] Train ID={status.TrainId}'s {act}: " +
						$"AI reset failed: {AiRecovery.InWords(orders.RecoveryBlock)}{detail}");
					break;
			}
		}

		/// <summary>Logs the signal-request transitions of a report the train has made.</summary>
		private static void LogRequest(AiStatusData status, AiOrdersData orders, AiRequestChange change) {
			if (change == null) {
				return;
			}

			// Any raised kind other than None is logged with the request's serial and reason.
			if (change.Raised != AiRequestKind.None) {
				Program.Logger.Info($"[AiRequest] Train ID={status.TrainId} asks the dispatchers " +
					$"(request {orders.RequestSerial}): {orders.RequestReason}");
			}

			if (change.Ended == AiRequestEnd.ConditionCleared) {
				Program.Logger.Info($"[AiRequest] Train ID={status.TrainId}'s request about signal section " +
					$"{change.EndedSection} (request {change.EndedSerial}) is closed: condition cleared: " +
					$"signal now shows {AiRequests.InWords(change.NowShows)}.");
			}

			// Passing a signal goes to the critical log, with the time of the authority shown as
			// UTC hours, minutes and seconds.
			if (change.Passed) {
				Server.LogCritical($"[AiRequest] Train ID={status.TrainId} PASSED signal section {change.PassedSection} at " +
					$"{change.PassedPosition:0.#} m, {change.PassedSpeedKph:0.#} km/h, under the authority " +
					$"{(string.IsNullOrEmpty(orders.PassBy) ? "a dispatcher" : orders.PassBy)} gave at " +
					$"{DateTimeOffset.FromUnixTimeMilliseconds(orders.PassUnixMs):HH:mm:ss} UTC: " +
					$"{AiRequests.InWords(orders.AnswerInstruction, orders.AnswerSpeedKph, orders.AnswerApproachSpeedKph, orders.AnswerStopSeconds, orders.AnswerMaxHoldSeconds)}");
			}

			// Retired takes precedence, so a report that both retires and finishes a restriction
			// logs only the retirement.
			if (change.Retired) {
				Program.Logger.Info($"[AiRequest] Train ID={status.TrainId} is clear of signal section {change.RetiredSection}; " +
					"the authority to pass it is spent.");
			} else if (change.RestrictionDone) {
				Program.Logger.Info($"[AiRequest] Train ID={status.TrainId} has finished the restricted running answer " +
					$"{change.RestrictionDoneSerial} asked of it.");
			}

			if (change.PhaseChanged) {
				// The label depends on whether the answer was a signal safety stop.
				string act = orders.AnswerInstruction == AiRequestInstruction.SignalSafetyStop ? "safety stop" : "stop before passing";
				Program.Logger.Info($"[AiRequest] Train ID={status.TrainId} {act}: {orders.SafetyStopPhase}.");
			}
		}
	}
}
