/*
 * Handles the state a train's entry carries beside dispatcher commands: the idle level the train
 * reports, jump withdrawal, one-click quick actions, the commands Force Control refuses, and the
 * hand-back window's end and lapse. Methods that write take lockObject, raise Revision and return
 * a copy, or null when they change nothing. ApplyQuickAction works on a copy and stores it only
 * when Changed finds a field that differs.
 */
using System;
using System.Collections.Generic;

namespace Multiplayer.Data {
    public sealed partial class AiOrdersBook {
        /// <summary>
        /// Record what the train reports about its own inactivity. Returns the updated entry, or null when the report says exactly what the entry already says.
        /// </summary>
        public AiOrdersData SetIdle(int trainId, AiIdleLevel level, long idleSinceUnixMs, int serial) {
            // Reporting no idle level goes through ClearIdle, which creates no entry for an
            // unknown train.
            if (level == AiIdleLevel.None) return ClearIdle(trainId);
            lock (lockObject) {
                if (!orders.TryGetValue(trainId, out AiOrdersData current)) {
                    current = AiOrdersData.Default(trainId);
                    orders[trainId] = current;
                }
                // A report identical in level, start time and serial changes nothing and returns
                // null, so repeated reports raise no revision.
                if (current.IdleLevel == level && current.IdleSinceUnixMs == idleSinceUnixMs && current.IdleSerial == serial) return null;
                current.IdleLevel = level;
                current.IdleSinceUnixMs = idleSinceUnixMs;
                current.IdleSerial = serial;
                current.Revision++;
                return current.Copy();
            }
        }

        /// <summary>
        /// The train is no longer asking. Null for a train whose entry already says so.
        /// </summary>
        public AiOrdersData ClearIdle(int trainId) {
            lock (lockObject) {
                if (!orders.TryGetValue(trainId, out AiOrdersData current)) return null;
                // Already clear means level None and a zero start time.
                if (current.IdleLevel == AiIdleLevel.None && current.IdleSinceUnixMs == 0L) return null;
                ClearIdle(current);
                current.Revision++;
                return current.Copy();
            }
        }

        private static void ClearIdle(AiOrdersData orders) {
            // Only the level and start are cleared; IdleSerial is kept.
            orders.IdleLevel = AiIdleLevel.None;
            orders.IdleSinceUnixMs = 0L;
        }

        /// <summary>
        /// Withdraw a jump that is still waiting, by marking its serial consumed.
        /// Null when the jump has already been acted on or the train is gone.
        /// </summary>
        public AiOrdersData WithdrawJump(int trainId, int jumpSerial, long nowMs) {
            lock (lockObject) {
                if (!orders.TryGetValue(trainId, out AiOrdersData current)) return null;
                // Only the latest jump can be withdrawn, and only before the train has consumed
                // it. With JumpSerial 4 and 3 consumed, withdrawing 4 marks 4 consumed;
                // withdrawing 3, or 4 a second time, returns null.
                if (jumpSerial <= 0 || current.JumpSerial != jumpSerial || current.JumpConsumedSerial >= jumpSerial) return null;
                current.JumpConsumedSerial = jumpSerial;
                current.UpdatedUnixMs = nowMs;
                current.Revision++;
                return current.Copy();
            }
        }

        /// <summary>
        /// Apply a one-click action to a train. Returns the new book entry, or null when nothing changed or the action was refused.
        /// </summary>
        /// <param name="stationIndex">Only used by <see cref="AiQuickAction.Jump"/>; the station it's asked to head for.</param>
        public AiOrdersData ApplyQuickAction(int trainId, AiTrainKind kind, AiQuickAction action, int stationIndex, string dispatcherName, long nowMs, out string refusal) {
            // refusal stays null when an action is turned away silently, such as Immobilize or
            // Jump for a train that is not kept.
            refusal = null;
            switch (kind) {
                case AiTrainKind.None:
                    refusal = "That train is not being driven by the AI.";
                    return null;
                case AiTrainKind.AwaitingTrain:
                    refusal = "That train is waiting for a dispatcher to keep or dispose of it.";
                    return null;
                default: {
                        bool kept = kind == AiTrainKind.KeptTrain;
                        // Immobilize and Jump are only for kept trains; for others the action
                        // quietly does nothing.
                        if ((action == AiQuickAction.Immobilize || action == AiQuickAction.Jump) && !kept) return null;
                        if (action == AiQuickAction.Jump && stationIndex < 0) {
                            refusal = "Choose a station to jump the train to.";
                            return null;
                        }
                        lock (lockObject) {
                            AiOrdersData current = orders.TryGetValue(trainId, out AiOrdersData existing) ? existing : AiOrdersData.Default(trainId);
                            AiOrdersData next = current.Copy();
                            switch (action) {
                                case AiQuickAction.Caution:
                                    // An open-ended limit already at or below the caution speed stays as it is.
                                    if (!(next.SpeedLimitKph > 0 && next.SpeedLimitKph <= CautionSpeedKph && double.IsNaN(next.SpeedFromPosition) && double.IsNaN(next.SpeedToPosition))) {
                                        next.SpeedLimitKph = CautionSpeedKph;
                                        next.SpeedFromPosition = double.NaN;
                                        next.SpeedToPosition = double.NaN;
                                    }
                                    // Caution always marks the limit restricted, even when a lower
                                    // limit stays. An open-ended 20 km/h stays 20, while 50 km/h
                                    // or a positioned limit becomes an open-ended 30; either way
                                    // Release can lift it.
                                    next.SpeedIsRestricted = true;
                                    Restrict(next);
                                    break;
                                case AiQuickAction.StopAtNextSignal:
                                    next.Hold = AiHoldKind.NextSignal;
                                    next.HoldPosition = double.NaN;
                                    next.HoldLabel = string.Empty;
                                    Restrict(next);
                                    break;
                                case AiQuickAction.Hold:
                                    // The Hold action sets Hold authority directly and names no
                                    // hold place.
                                    next.Authority = AiAuthority.Hold;
                                    break;
                                case AiQuickAction.Immobilize:
                                    next.Immobilized = true;
                                    break;
                                case AiQuickAction.Release:
                                    // Release undoes what the other actions put on: Immobilize, a
                                    // next-signal hold, a restricted open-ended limit, and Hold
                                    // authority, which steps down to Restricted. Station and
                                    // location holds, plain limits and positioned controls stay.
                                    next.Immobilized = false;
                                    if (next.Hold == AiHoldKind.NextSignal) ClearHold(next);
                                    if (next.SpeedIsRestricted) ClearOpenEndedSpeed(next);
                                    if (next.Authority == AiAuthority.Hold) next.Authority = AiAuthority.Restricted;
                                    break;
                                case AiQuickAction.Jump:
                                    // Never over a question standing against the train.
                                    if (next.HasRequest) { refusal = JumpWhileAskingRefusal(next); return null; }
                                    // Each jump is a new one, one above the larger of the issued
                                    // and consumed serials, as for skipping a stop.
                                    next.JumpSerial = Math.Max(next.JumpSerial, next.JumpConsumedSerial) + 1;
                                    next.JumpStationIndex = stationIndex;
                                    // A jump also withdraws pass authority and drops any AI path
                                    // with its progress and reclaim position.
                                    DropPassAuthority(next);
                                    if (next.AiPath != null) {
                                        next.AiPath = null;
                                        next.AiPathBy = string.Empty;
                                        next.JourneyStepsDone = 0;
                                        next.JourneyPhase = AiJourneyPhase.None;
                                        next.JourneyArrivedUnixMs = 0;
                                        next.ReclaimPosition = double.NaN;
                                    }
                                    break;
                            }
                            if (AiIdle.IsMovementInstruction(action)) ClearIdle(next);
                            // Quick actions take back Special Instruction controls as the matching
                            // commands would.
                            NoteManualQuickAction(next, action, dispatcherName);
                            // An action that leaves every field as it was returns null and stores
                            // nothing.
                            if (!Changed(current, next)) return null;
                            next.LastCommandBy = dispatcherName ?? string.Empty;
                            next.UpdatedUnixMs = nowMs;
                            next.Revision = current.Revision + 1;
                            orders[trainId] = next;
                            return next.Copy();
                        }
                    }
            }
        }

        /// <summary>
        /// What a dispatcher is told for jumping a train that is asking a question.
        /// </summary>
        public static string JumpWhileAskingRefusal(AiOrdersData orders) =>
            "The train is asking the dispatchers about " + AiRequests.InWords(orders != null ? orders.RequestKind : AiRequestKind.None)
            + (orders != null && orders.RequestHeld ? ", held by " + (string.IsNullOrEmpty(orders.AnswerBy) ? "a dispatcher" : orders.AnswerBy) : string.Empty)
            + ". Answer its request before jumping it.";

        /// <summary>
        /// Whether any public field of the record differs between <paramref name="a"/> and <paramref name="b"/>.
        /// </summary>
        private static bool Changed(AiOrdersData a, AiOrdersData b) {
            // Reads every public field of AiOrdersData by reflection; properties are not compared.
            // Lists are compared item by item, everything else with object.Equals.
            foreach (System.Reflection.FieldInfo field in typeof(AiOrdersData).GetFields()) {
                object left = field.GetValue(a), right = field.GetValue(b);
                if (left is System.Collections.IList || right is System.Collections.IList) {
                    if (!SameItems(left as System.Collections.IList, right as System.Collections.IList)) return true;
                } else if (!Equals(left, right))
                    return true;
            }
            return false;
        }

        private static bool SameItems(System.Collections.IList a, System.Collections.IList b) {
            if (ReferenceEquals(a, b)) return true;
            // A null list and an empty one count as the same; null against a list with one item
            // counts as different.
            if (a == null || b == null) return (a ?? b).Count == 0;
            if (a.Count != b.Count) return false;
            for (int i = 0; i < a.Count; i++) if (!Equals(a[i], b[i])) return false;
            return true;
        }

        /// <summary>
        /// Whether <paramref name="command"/> is refused while Force Control to Player is on.
        /// </summary>
        public static bool ForceControlForbids(AiCommandData command) {
            // Speed controls, closing the doors and Force Control itself stay allowed. Disposal is
            // refused only when being turned on, and any other movement instruction is refused.
            if (command == null) return false;
            switch (command.Kind) {
                case AiCommandKind.SetSpeedControl:
                case AiCommandKind.CloseDoorsNow:
                    return false;
                case AiCommandKind.CompleteRunAndDispose:
                    return command.Flag;
                case AiCommandKind.ForceControlToPlayer:
                    return false;
                default:
                    return AiIdle.IsMovementInstruction(command);
            }
        }

        /// <summary>
        /// Stop a running hand-back window. Null when the train is not waiting for a hand-back.
        /// </summary>
        public AiOrdersData HandBackNotReady(int trainId) {
            lock (lockObject) {
                // Null when there is no entry or no window is running.
                if (!orders.TryGetValue(trainId, out AiOrdersData current) || !current.AwaitingHandBack) return null;
                EndHandBackWait(current);
                current.Revision++;
                return current.Copy();
            }
        }

        /// <summary>
        /// The same lapse as LapseHandBacks, with only the entries returned.
        /// </summary>
        public List<AiOrdersData> ExpireHandBacks(long nowMs, Func<int, bool> claimantOnTheWay)
            => LapseHandBacks(nowMs, claimantOnTheWay).ConvertAll(l => l.Orders);

        /// <summary>
        /// A window lapses when its deadline has passed and Force Control is off, but a claimant
        /// reported on the way keeps it open past the deadline. The lapse turns Return Control to
        /// Player off, records when, and returns the station or position the train waited at.
        /// </summary>
        public List<HandBackLapse> LapseHandBacks(long nowMs, Func<int, bool> claimantOnTheWay) {
            List<HandBackLapse> expired = new List<HandBackLapse>();
            lock (lockObject) {
                foreach (AiOrdersData current in orders.Values)
                    if (current.AwaitingHandBack && nowMs >= current.HandBackDeadlineUnixMs && !current.ForceControl) {
                        // A claimant still on his way keeps the window open.
                        if (claimantOnTheWay != null && current.ReturningPlayerId >= 0 && claimantOnTheWay(current.ReturningPlayerId)) continue;
                        // Read before EndHandBackWait, which clears both.
                        int station = current.HandBackStationIndex;
                        double position = current.HandBackAtPosition ? current.HandBackPosition : double.NaN;
                        current.ReturnToPlayer = false;
                        EndHandBackWait(current);
                        current.HandBackLapsedUnixMs = nowMs;
                        current.UpdatedUnixMs = nowMs;
                        current.Revision++;
                        expired.Add(new HandBackLapse { Orders = current.Copy(), StationIndex = station, Position = position });
                    }
            }
            return expired;
        }

        private static void EndHandBackWait(AiOrdersData orders) {
            // -1, NaN and 0 are the values HandBackReady writes over when a wait starts.
            orders.HandBackStationIndex = -1;
            orders.HandBackPosition = double.NaN;
            orders.HandBackDeadlineUnixMs = 0L;
        }
    }
}
