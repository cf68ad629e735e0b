using System;
using System.Collections.Generic;
using System.Linq;

namespace Multiplayer.Data {
    public sealed partial class AiOrdersBook {
        /// <summary>
        /// Start the hand-back window for a train waiting for its player, at a station or (with a negative station index) at a track position. Returns the updated entry, or null if nothing needed writing.
        /// </summary>
        public AiOrdersData HandBackReady(int trainId, int stationIndex, long deadlineUnixMs) => HandBackReady(trainId, stationIndex, double.NaN, deadlineUnixMs);

        public AiOrdersData HandBackReady(int trainId, int stationIndex, double position, long deadlineUnixMs) {
            if (deadlineUnixMs <= 0) return null;
            bool byTrack = stationIndex < 0;
            if (byTrack && (double.IsNaN(position) || double.IsInfinity(position))) return null;
            lock (lockObject) {
                if (!orders.TryGetValue(trainId, out AiOrdersData current)) return null;
                if (!(current.ReturnToPlayer || current.ForceControl) || current.ReturningPlayerId < 0) return null;
                if (current.AwaitingHandBack) {
                    // The same place again: nothing new to say.
                    if (byTrack ? current.HandBackAtPosition && Math.Abs(current.HandBackPosition - position) <= HandBackSameWaitWithin
                                : current.HandBackStationIndex == stationIndex) return null;
                }
                current.HandBackStationIndex = byTrack ? -1 : stationIndex;
                current.HandBackPosition = byTrack ? position : double.NaN;
                current.HandBackDeadlineUnixMs = deadlineUnixMs;
                current.ReclaimPosition = double.NaN;
                current.ReclaimDenied = string.Empty;
                current.ReclaimDeniedUnixMs = 0L;
                current.Revision++;
                return current.Copy();
            }
        }

        /// <summary>
        /// Record that a reclaim was refused because the train is not fully on Track 0, with <paramref name="what"/> appended when given.
        /// </summary>
        public AiOrdersData NoteReclaimDenied(int trainId, string what, long nowMs) {
            lock (lockObject) {
                if (!orders.TryGetValue(trainId, out AiOrdersData current)) current = AiOrdersData.Default(trainId);
                current.ReclaimDenied = "Reclaim Denied – Unsupported Track: The AI train is not fully positioned on Track 0. The entire train must return to Track 0 before player control can be restored." + (string.IsNullOrEmpty(what) ? string.Empty : " (" + what + ")");
                current.ReclaimDeniedUnixMs = nowMs;
                current.Revision++;
                orders[trainId] = current;
                return current.Copy();
            }
        }

        /// <summary>
        /// Clear a recorded reclaim refusal. No-op (null) when none was recorded.
        /// </summary>
        public AiOrdersData ClearReclaimDenied(int trainId) {
            lock (lockObject) {
                if (!orders.TryGetValue(trainId, out AiOrdersData current) || string.IsNullOrEmpty(current.ReclaimDenied)) return null;
                current.ReclaimDenied = string.Empty;
                current.ReclaimDeniedUnixMs = 0L;
                current.Revision++;
                return current.Copy();
            }
        }

        /// <summary>
        /// Every train currently waiting for an automatic reclaim.
        /// </summary>
        public List<AiOrdersData> ActiveAutoReclaims() {
            lock (lockObject) {
                return orders.Values.Where(AutoReclaim.IsActive).Select(o => o.Copy()).ToList();
            }
        }

        /// <summary>
        /// Arm a Queue Automatic Reclaim order.
        /// </summary>
        private static void QueueAutoReclaim(AiOrdersData next, AiCommandData command, long nowMs) {
            next.AutoReclaim = AutoReclaimState.Pending;
            next.AutoReclaimLocation = AutoReclaim.LocationOf(command);
            next.AutoReclaimStationIndex = next.AutoReclaimLocation == AutoReclaimLocation.NextStation ? command.StationIndex : -1;
            next.AutoReclaimSignalSection = next.AutoReclaimLocation == AutoReclaimLocation.Signal ? command.SignalSection : -1;
            next.AutoReclaimPosition = SpawnRules.IsFinite(command.TrackPosition) ? command.TrackPosition : double.NaN;
            next.AutoReclaimLabel = !string.IsNullOrWhiteSpace(command.Label) ? command.Label.Trim()
                : next.AutoReclaimLocation == AutoReclaimLocation.NextStation ? command.StationName ?? string.Empty : string.Empty;
            next.AutoReclaimTransfer = command.AutoReclaimTransfer;
            next.AutoReclaimNotify = command.AutoReclaimNotify;
            next.AutoReclaimCancelOnDisconnect = command.AutoReclaimCancelOnDisconnect;
            next.AutoReclaimBy = command.DispatcherName ?? string.Empty;
            next.AutoReclaimUnixMs = nowMs;
            next.AutoReclaimMet = AutoReclaimConditions.None;
            next.AutoReclaimDetail = string.Empty;
            next.AutoReclaimSinceUnixMs = nowMs;
        }

        /// <summary>
        /// End an armed reclaim: gives back Force Control if the reclaim had raised it (unless completed), and records the state and the words. False when this train has no armed reclaim.
        /// </summary>
        private static bool EndAutoReclaim(AiOrdersData next, AutoReclaimState end, string detail, long nowMs) {
            if (!AutoReclaim.IsActive(next)) return false;
            if (end != AutoReclaimState.Completed && AutoReclaim.OwnsForceControl(next)) {
                next.ForceControl = false;
                next.ForceControlBy = null;
                next.ForceControlUnixMs = 0L;
                EndHandBackWait(next);
            }
            next.AutoReclaim = end;
            next.AutoReclaimDetail = detail ?? string.Empty;
            next.AutoReclaimSinceUnixMs = nowMs;
            return true;
        }

        private static void SupersedeAutoReclaim(AiOrdersData next, string what, string by, long nowMs) {
            EndAutoReclaim(next, AutoReclaimState.Cancelled, "Superseded by " + what + ", by " + (string.IsNullOrEmpty(by) ? "a dispatcher" : by) + ".", nowMs);
        }

        /// <summary>
        /// Record a reclaim's progress. No-op (null) when nothing has changed.
        /// </summary>
        public AiOrdersData AutoReclaimProgress(int trainId, AutoReclaimState state, AutoReclaimConditions met, string detail, long nowMs) {
            lock (lockObject) {
                if (!orders.TryGetValue(trainId, out AiOrdersData current) || !AutoReclaim.IsActive(current)) return null;
                detail = detail ?? string.Empty;
                if (current.AutoReclaim == state && current.AutoReclaimMet == met && current.AutoReclaimDetail == detail) return null;
                if (current.AutoReclaim != state) current.AutoReclaimSinceUnixMs = nowMs;
                current.AutoReclaim = state;
                current.AutoReclaimMet = met;
                current.AutoReclaimDetail = detail;
                current.Revision++;
                return current.Copy();
            }
        }

        /// <summary>
        /// Move a standing reclaim to Transferring and put Force Control on in the same step.
        /// </summary>
        public AiOrdersData BeginAutoReclaimTransfer(int trainId, AutoReclaimConditions met, long nowMs) {
            lock (lockObject) {
                if (!orders.TryGetValue(trainId, out AiOrdersData current) || !AutoReclaim.Stands(current)) return null;
                if (current.ReturnToPlayer || current.ForceControl || current.ReturningPlayerId < 0) return null;
                current.AutoReclaim = AutoReclaimState.Transferring;
                current.AutoReclaimMet = met;
                current.AutoReclaimDetail = "Transferring control to " + (string.IsNullOrEmpty(current.ReturningPlayerName) ? "the player" : current.ReturningPlayerName) + ".";
                current.AutoReclaimSinceUnixMs = nowMs;
                current.ForceControl = true;
                current.ForceControlBy = AutoReclaim.ForceControlBy(current);
                current.ForceControlUnixMs = nowMs;
                if (current.HasRequest) EndRequest(current, AiRequestEnd.ForceControl);
                DropPassAuthority(current);
                current.Revision++;
                return current.Copy();
            }
        }

        /// <summary>
        /// Close an armed reclaim with the given state and words. No-op (null) when there was no reclaim armed.
        /// </summary>
        public AiOrdersData FinishAutoReclaim(int trainId, AutoReclaimState end, string detail, long nowMs) {
            lock (lockObject) {
                if (!orders.TryGetValue(trainId, out AiOrdersData current) || !EndAutoReclaim(current, end, detail, nowMs)) return null;
                current.Revision++;
                return current.Copy();
            }
        }

        /// <summary>
        /// The player an armed reclaim was for has left: cancel it if it asks to be cancelled on disconnect, otherwise put it back to Pending.
        /// </summary>
        private static bool AutoReclaimPlayerLeft(AiOrdersData current, AiOrdersData next, int playerId, long nowMs) {
            if (!AutoReclaim.IsActive(current) || current.ReturningPlayerId != playerId) return false;
            string quotedName = string.IsNullOrEmpty(current.ReturningPlayerName) ? "The player" : current.ReturningPlayerName;
            if (current.AutoReclaimCancelOnDisconnect) return EndAutoReclaim(next, AutoReclaimState.Cancelled, quotedName + " disconnected: cancelled, as \"Cancel if player disconnects\" asks.", nowMs);
            if (AutoReclaim.OwnsForceControl(next)) {
                next.ForceControl = false;
                next.ForceControlBy = null;
                next.ForceControlUnixMs = 0L;
                EndHandBackWait(next);
            }
            next.AutoReclaim = AutoReclaimState.Pending;
            next.AutoReclaimMet &= ~AutoReclaimConditions.PlayerConnected;
            next.AutoReclaimDetail = quotedName + " disconnected: still pending, for them to come back.";
            next.AutoReclaimSinceUnixMs = nowMs;
            return true;
        }
    }
}
