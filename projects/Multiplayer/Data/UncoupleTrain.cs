/*
 * Keeps, behind one lock, the list of Uncouple Train instructions for a session and moves each
 * through its statuses. Begin opens an instruction only when the train has none active; the
 * hosting client then reports through Progress, Registered records the separated train, and
 * Complete, Fail or Cancel end it, while Expired lists instructions that sat too long in one
 * status. Every public method returns a copy, or null when nothing was done, so callers never hold
 * the stored record. Move and Note keep Status, its time and a capped history in step, and Trim
 * caps the finished instructions.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Multiplayer.Data
{
    public sealed class UncoupleTrainBook
    {
        private readonly long sessionUnixMs;
        /// <summary>
        /// Every public method locks this, and the private helpers ending in UnderGate expect it to
        /// be held already.
        /// </summary>
        private readonly object gate = new object();
        /// <summary>
        /// Kept in creation order, which the LastOrDefault lookups and Trim rely on to find the
        /// newest and oldest entries.
        /// </summary>
        private readonly List<UncoupleInstructionData> instructions = new List<UncoupleInstructionData>();
        /// <summary>
        /// Last serial handed out; Begin increments it before use, so the first serial is 1.
        /// </summary>
        private int lastSerial;

        public UncoupleTrainBook(long sessionUnixMs)
        {
            this.sessionUnixMs = sessionUnixMs;
        }

        /// <summary>
        /// Starts a new instruction from a copy of the request, or returns null for a null request
        /// or a train (or separated section) that already has an active one. Serial, times, host,
        /// SeparatedId, StopPosition, Reason and History are overwritten, so values passed in the
        /// request for these are not kept, and the first history step is AwaitingAuthorization.
        /// </summary>
        public UncoupleInstructionData Begin(UncoupleInstructionData request, int hostId, long nowUnixMs)
        {
            if (request == null)
            {
                return null;
            }

            lock (gate)
            {
                if (ActiveUnderGate(request.TrainId) != null)
                {
                    return null;
                }
                UncoupleInstructionData i = request.Copy();
                i.Serial = ++lastSerial;
                i.CreatedUnixMs = nowUnixMs;
                i.HostId = hostId;
                i.SeparatedId = -1;
                i.StopPosition = double.NaN;
                i.Reason = string.Empty;
                i.History = new List<UncoupleStepData>();
                Move(i, UncoupleStatus.AwaitingAuthorization,
                    "Sent to the game hosting the train (client " + hostId.ToString(CultureInfo.InvariantCulture) + ").", nowUnixMs);
                instructions.Add(i);
                Trim();
                return i.Copy();
            }
        }

        public UncoupleInstructionData Active(int trainId)
        {
            lock (gate)
            {
                return ActiveUnderGate(trainId)?.Copy();
            }
        }

        public UncoupleInstructionData Get(int serial)
        {
            lock (gate)
            {
                return instructions.FirstOrDefault(i => i.Serial == serial)?.Copy();
            }
        }

        /// <summary>
        /// All instructions whose status UncoupleRules.IsActive accepts, as copies in creation
        /// order.
        /// </summary>
        public List<UncoupleInstructionData> InHand()
        {
            lock (gate)
            {
                return instructions.Where(i => UncoupleRules.IsActive(i.Status))
                    .Select(i => i.Copy()).ToList();
            }
        }

        /// <summary>
        /// Applies a report from a hosting client. The instruction must match both serial and train
        /// id and belong to fromId; otherwise refusal says why and the result is null. A report in
        /// the same status only refreshes Detail and StopPosition, and yields null with refusal
        /// "unchanged" when neither differs. A new status must be one UncoupleRules.GameMayMove
        /// allows.
        /// </summary>
        public UncoupleInstructionData Progress(int fromId, UncoupleInstructionData report, long nowUnixMs, out string refusal)
        {
            refusal = null;
            if (report == null)
            {
                refusal = "nothing reported";
                return null;
            }
            lock (gate)
            {
                UncoupleInstructionData i = instructions.FirstOrDefault(x => x.Serial == report.Serial && x.TrainId == report.TrainId);
                if (i == null)
                {
                    refusal = "no such instruction";
                    return null;
                }
                if (i.HostId != fromId)
                {
                    refusal = "the instruction is client " + i.HostId + "'s to carry out, not client " + fromId + "'s";
                    return null;
                }
                if (report.Status == i.Status)
                {
                    // Stop positions count as equal within 0.05 (see Same), so 12.30 reported
                    // against 12.33 stored is not a change.
                    bool changed = i.Detail != (report.Detail ?? string.Empty)
                        || !Same(i.StopPosition, report.StopPosition);
                    i.Detail = report.Detail ?? string.Empty;
                    // A NaN stop position in a report never clears a known one.
                    if (!double.IsNaN(report.StopPosition))
                    {
                        i.StopPosition = report.StopPosition;
                    }
                    if (!changed)
                    {
                        refusal = "unchanged";
                    }
                    return changed ? i.Copy() : null;
                }
                if (!UncoupleRules.GameMayMove(i.Status, report.Status))
                {
                    refusal = "a game does not move it from " + UncoupleRules.StatusText(i.Status)
                        + " to " + UncoupleRules.StatusText(report.Status);
                    return null;
                }
                if (!double.IsNaN(report.StopPosition))
                {
                    i.StopPosition = report.StopPosition;
                }
                // A game-reported failure always carries a reason, falling back to a stock
                // sentence.
                if (report.Status == UncoupleStatus.Failed)
                {
                    i.Reason = string.IsNullOrEmpty(report.Reason) ? "The game hosting the train stopped it." : report.Reason;
                }
                Move(i, report.Status, report.Detail, nowUnixMs);
                return i.Copy();
            }
        }

        /// <summary>
        /// Records the separated train's id and puts an active instruction in ValidatingSections;
        /// from then on ActiveUnderGate also finds the instruction by that id. If it is already in
        /// that status only Detail changes, since Note adds no step when the last one has the same
        /// status.
        /// </summary>
        public UncoupleInstructionData Registered(int serial, int separatedId, string detail, long nowUnixMs)
        {
            lock (gate)
            {
                UncoupleInstructionData i = instructions.FirstOrDefault(x => x.Serial == serial);
                if (i == null || !UncoupleRules.IsActive(i.Status))
                {
                    return null;
                }
                i.SeparatedId = separatedId;
                if (i.Status != UncoupleStatus.ValidatingSections)
                {
                    Move(i, UncoupleStatus.ValidatingSections, detail, nowUnixMs);
                }
                else
                {
                    i.Detail = detail ?? string.Empty;
                    Note(i, UncoupleStatus.ValidatingSections, detail, nowUnixMs);
                }
                return i.Copy();
            }
        }

        /// <summary>
        /// Replaces Detail in any status, without a history step or a status-time change; null when
        /// the serial is unknown or the text is the same.
        /// </summary>
        public UncoupleInstructionData Detail(int serial, string detail, long nowUnixMs)
        {
            lock (gate)
            {
                UncoupleInstructionData i = instructions.FirstOrDefault(x => x.Serial == serial);
                if (i == null || i.Detail == (detail ?? string.Empty))
                {
                    return null;
                }
                i.Detail = detail ?? string.Empty;
                return i.Copy();
            }
        }

        public UncoupleInstructionData Complete(int serial, string detail, long nowUnixMs)
        {
            lock (gate)
            {
                UncoupleInstructionData i = instructions.FirstOrDefault(x => x.Serial == serial);
                // Completion is accepted only from ValidatingSections, the status Registered sets.
                if (i == null || i.Status != UncoupleStatus.ValidatingSections)
                {
                    return null;
                }
                Move(i, UncoupleStatus.Completed, detail, nowUnixMs);
                return i.Copy();
            }
        }

        /// <summary>
        /// Fails any active instruction; an empty reason becomes a stock sentence, which also goes
        /// into the history step.
        /// </summary>
        public UncoupleInstructionData Fail(int serial, string reason, long nowUnixMs)
        {
            lock (gate)
            {
                UncoupleInstructionData i = instructions.FirstOrDefault(x => x.Serial == serial);
                if (i == null || !UncoupleRules.IsActive(i.Status))
                {
                    return null;
                }
                i.Reason = string.IsNullOrEmpty(reason) ? "It could not be carried out." : reason;
                Move(i, UncoupleStatus.Failed, i.Reason, nowUnixMs);
                return i.Copy();
            }
        }

        /// <summary>
        /// Ends the train's active instruction or, when none is active, lets the caller clear its
        /// newest instruction if that one Failed. Clearing a failure keeps the original Reason and
        /// skips UncoupleRules.CancelRefusal; cancelling an active one needs that check to return
        /// null and writes a cancellation Reason.
        /// </summary>
        public UncoupleInstructionData Cancel(int trainId, string by, long nowUnixMs, out string refusal)
        {
            lock (gate)
            {
                UncoupleInstructionData i = ActiveUnderGate(trainId) ?? LatestFailedUnderGate(trainId);
                refusal = i == null ? "There is no Uncouple Train in hand for that train."
                    : i.Status == UncoupleStatus.Failed ? null
                    : UncoupleRules.CancelRefusal(i);
                if (refusal != null)
                {
                    return null;
                }
                bool clearing = i.Status == UncoupleStatus.Failed;
                string who = string.IsNullOrEmpty(by) ? "a dispatcher" : by;
                if (!clearing)
                {
                    i.Reason = "Cancelled by " + who + ".";
                }
                Move(i, UncoupleStatus.Cancelled,
                    clearing ? "Failed, cleared by " + who + ": the train is let go of."
                        : "Cancelled by " + who + " before the cut: nothing was uncoupled.", nowUnixMs);
                return i.Copy();
            }
        }

        /// <summary>
        /// Moves an active instruction to another hosting client; null when there is none or the
        /// host is already that one.
        /// </summary>
        public UncoupleInstructionData Rehost(int trainId, int hostId)
        {
            lock (gate)
            {
                UncoupleInstructionData i = ActiveUnderGate(trainId);
                // The TrainId check means a call naming only the separated train's id changes
                // nothing.
                if (i == null || i.HostId == hostId || i.TrainId != trainId)
                {
                    return null;
                }
                i.HostId = hostId;
                return i.Copy();
            }
        }

        /// <summary>
        /// Only reports instructions that stayed in one status longer than that status's limit,
        /// each with a reason; nothing is changed here. The clock is StatusUnixMs, which Move
        /// resets, so each status gets its full window.
        /// </summary>
        public List<KeyValuePair<UncoupleInstructionData, string>> Expired(long nowUnixMs)
        {
            List<KeyValuePair<UncoupleInstructionData, string>> out_ = new List<KeyValuePair<UncoupleInstructionData, string>>();
            lock (gate)
            {
                foreach (UncoupleInstructionData i in instructions.Where(x => UncoupleRules.IsActive(x.Status)))
                {
                    long since = nowUnixMs - i.StatusUnixMs;
                    string reason = null;
                    if (i.Status == UncoupleStatus.AwaitingAuthorization && since > UncoupleRules.TakeUpWithinMs)
                    {
                        reason = "The game hosting the train (client " + i.HostId + ") did not take it up within "
                            + Seconds(UncoupleRules.TakeUpWithinMs) + ".";
                    }
                    else if (i.Status == UncoupleStatus.Secured && since > UncoupleRules.SecureWithinMs)
                    {
                        reason = "The train did not stand secured within " + Seconds(UncoupleRules.SecureWithinMs) + ".";
                    }
                    else if (i.Status == UncoupleStatus.Cut && since > UncoupleRules.CutWithinMs)
                    {
                        reason = "The cut was not registered within " + Seconds(UncoupleRules.CutWithinMs) + ".";
                    }
                    else if (i.Status == UncoupleStatus.ValidatingSections && since > UncoupleRules.ControlsWithinMs)
                    {
                        reason = "The sections' controls were not in place within " + Seconds(UncoupleRules.ControlsWithinMs) + ".";
                    }
                    if (reason != null)
                    {
                        out_.Add(new KeyValuePair<UncoupleInstructionData, string>(i.Copy(), reason));
                    }
                }
            }
            return out_;
        }

        public UncoupleInstructionsData ToWire()
        {
            lock (gate)
            {
                return new UncoupleInstructionsData
                {
                    SessionUnixMs = sessionUnixMs,
                    Instructions = instructions.Select(i => i.Copy()).ToList(),
                };
            }
        }

        /// <summary>
        /// Newest active instruction for the train, found by its own id or by the separated id;
        /// negative ids give null, which keeps the -1 SeparatedId of unregistered instructions from
        /// matching.
        /// </summary>
        private UncoupleInstructionData ActiveUnderGate(int trainId)
        {
            if (trainId < 0)
            {
                return null;
            }
            return instructions.LastOrDefault(i => UncoupleRules.IsActive(i.Status)
                && (i.TrainId == trainId || i.SeparatedId == trainId));
        }

        /// <summary>
        /// Looks only at the newest instruction for the train of any status, so an older failure
        /// followed by a later instruction is not returned.
        /// </summary>
        private UncoupleInstructionData LatestFailedUnderGate(int trainId)
        {
            UncoupleInstructionData i = instructions.LastOrDefault(x => x.TrainId == trainId || x.SeparatedId == trainId);
            return i != null && i.Status == UncoupleStatus.Failed ? i : null;
        }

        /// <summary>
        /// Every status change goes through here so StatusUnixMs, Detail and the history move
        /// together.
        /// </summary>
        private static void Move(UncoupleInstructionData i, UncoupleStatus to, string detail, long nowUnixMs)
        {
            i.Status = to;
            i.StatusUnixMs = nowUnixMs;
            i.Detail = detail ?? string.Empty;
            Note(i, to, detail, nowUnixMs);
        }

        /// <summary>
        /// Adds a step only when the status differs from the last step's, and keeps at most 16
        /// steps by dropping the second-oldest, so the first step stays; adding a 17th step removes
        /// index 1.
        /// </summary>
        private static void Note(UncoupleInstructionData i, UncoupleStatus status, string detail, long nowUnixMs)
        {
            if (i.History == null)
            {
                i.History = new List<UncoupleStepData>();
            }
            UncoupleStepData last = i.History.LastOrDefault();
            if (last != null && last.Status == status)
            {
                return;
            }
            i.History.Add(new UncoupleStepData
            {
                Status = status,
                UnixMs = nowUnixMs,
                Detail = detail ?? string.Empty,
            });
            while (i.History.Count > 16)
            {
                i.History.RemoveAt(1);
            }
        }

        /// <summary>
        /// Drops the oldest finished instructions until at most 32 remain; active ones are never
        /// removed. With 35 finished, the loop runs for i = 0, 1, 2 and removes those three.
        /// </summary>
        private void Trim()
        {
            List<UncoupleInstructionData> old = instructions.Where(i => !UncoupleRules.IsActive(i.Status)).ToList();
            for (int i = 0; i + 32 < old.Count; i++)
            {
                instructions.Remove(old[i]);
            }
        }

        /// <summary>
        /// NaN equals only NaN; otherwise values closer than 0.05 match.
        /// </summary>
        private static bool Same(double a, double b)
        {
            return double.IsNaN(a) ? double.IsNaN(b) : !double.IsNaN(b) && System.Math.Abs(a - b) < 0.05;
        }

        /// <summary>
        /// Whole seconds, rounded down by integer division: 90500 ms prints as "90 s".
        /// </summary>
        private static string Seconds(long ms)
        {
            return (ms / 1000L).ToString(CultureInfo.InvariantCulture) + " s";
        }
    }
}
