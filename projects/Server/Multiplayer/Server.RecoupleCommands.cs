/*
 * Records how each section's takeover came out for a sectional uncoupling, and runs the recoupling
 * commands dispatchers give. NoteUncoupleTakeover matches a reported section to the uncoupling
 * waiting on it and then completes that uncoupling, notes progress, queues a retry through
 * RetryTakeover, or fails it. TickTakeoverRetries later picks up the due retries and asks again.
 * The uncoupling waits, reservations and retry entries are shared state, read and changed under
 * uncoupleGate; the Recouples register is changed under recoupleGate. RecoupleCommand sends each
 * recoupling action to a handler that changes the register, logs the outcome and broadcasts the
 * new list through AnnounceRecouples.
 */
using Multiplayer;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Sockets;

namespace Server.Multiplayer {
    internal partial class Server {
        /// <summary>
        /// Notes what came of a section's takeover: a section that stands where it should counts towards
        /// completing the uncoupling waiting on it, a lost takeover whose way is not clear yet is asked for
        /// again, and anything else fails the uncoupling with the section secured where it stands.
        /// </summary>
        private void NoteUncoupleTakeover(int sectionId, global::Multiplayer.Data.DetachedConsistStatus status, string reason) {
            // Stays -1 unless some uncoupling's waiting set holds the section; -1 later means the
            // report concerns no uncoupling in hand.
            int serial = -1;
            bool allSecured = false;
            lock (uncoupleGate) {
                // Each entry maps an uncoupling's serial to the sections it still waits on, and
                // the first set holding the section decides. Only AiControlled or TfoControlled
                // take the section out. For example, with {12, 15} waiting, a report of 12
                // AiControlled leaves {15} and allSecured false; a later report of 15 empties the
                // set and sets allSecured true. The break means a section is counted against one
                // uncoupling only.
                foreach (KeyValuePair<int, HashSet<int>> pair in uncoupleWaitsOn) {
                    if (pair.Value.Contains(sectionId)) {
                        serial = pair.Key;
                        if (status == global::Multiplayer.Data.DetachedConsistStatus.AiControlled || status == global::Multiplayer.Data.DetachedConsistStatus.TfoControlled) {
                            pair.Value.Remove(sectionId);
                            allSecured = pair.Value.Count == 0;
                        }
                        break;
                    }
                }
                // Runs in the same lock as the search, so the check on serial and the removal see
                // one state. A section held locally or taken over keeps its reservation.
                if (serial < 0 && status != global::Multiplayer.Data.DetachedConsistStatus.LocallyHeldAi
                    && status != global::Multiplayer.Data.DetachedConsistStatus.AiControlled
                    && status != global::Multiplayer.Data.DetachedConsistStatus.TfoControlled) {
                    // A section not waited on coming to nothing: its reservation goes.
                    reservations.Remove(sectionId);
                }
            }
            // A section no uncoupling waits on has nothing further to complete or fail.
            if (serial < 0) return;
            if (status == global::Multiplayer.Data.DetachedConsistStatus.AiControlled
                || status == global::Multiplayer.Data.DetachedConsistStatus.TfoControlled) {
                // One section has reached its stand: once every section has, the uncoupling is complete;
                // until then it waits for the other.
                global::Multiplayer.Data.HeldTrain failedHeld = HeldTrains.Get(sectionId);
                // Despite its name, this text describes the section as it now stands, not a
                // failure. With no held train known, the mode reads as UntilRequested, and the
                // Force Control suffix appears only when the section's orders have ForceControl
                // set.
                string
                    failedText = ConsistName(sectionId) + " is " + global::Multiplayer.Data.DetachedConsists.StatusText(status, failedHeld?.TakeoverMode ?? global::Multiplayer.Data.TakeoverMode.UntilRequested)
                        + (AiOrders.Get(sectionId)?.ForceControl ?? false
                            ? ", Force Control to Player on: reserved for a player" : string.Empty);
                // The last section to reach its stand completes the uncoupling, and this text is
                // passed on to it.
                if (allSecured) {
                    CompleteUncouple(serial, failedText);
                    return;
                }
                global::Multiplayer.Data.UncoupleInstructionData failed;
                // The uncoupling's detail is rewritten under uncoupleGate with the current time,
                // so it shows which section is still missing.
                lock (uncoupleGate) failed = UncoupleTrains.Detail(serial,
                    failedText + "; waiting for the other section.",
                    DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                // Clients are told only when Detail returned a record. A null result means there
                // was nothing to refresh.
                if (failed != null) AnnounceUncoupleTrains();
                return;
            }
            if (status == global::Multiplayer.Data.DetachedConsistStatus.LocallyHeldAi) {
                // The section stays in the waiting set, so the uncoupling neither completes nor
                // fails on this report.
                return; // parked and ready for a host: full success at this rung
            }
            // Only a denial can be retried, and RetryTakeover returns true only when it has queued
            // a new try. Every other status, and any denial it turns down, falls through to the
            // failure below.
            if (status == global::Multiplayer.Data.DetachedConsistStatus.TakeoverDenied
                && RetryTakeover(serial, sectionId, reason)) {
                // Held back for another try, over a bounded number of tries.
                return;
            }
            // The reservation is dropped before the uncoupling fails, so the section is not later
            // put under Force Control for a player. An empty reason closes the sentence with a
            // plain full stop.
            lock (uncoupleGate) reservations.Remove(sectionId);
            FailUncouple(serial, "The takeover of " + ConsistName(sectionId) + " came to "
                + global::Multiplayer.Data.DetachedConsists.StatusText(status) + (string.IsNullOrEmpty(reason) ? "."
                : ": " + reason) + " It stands secured where it is.");
        }

        /// <summary>
        /// Whether a takeover that came back without landing is worth asking for again: only while its
        /// uncoupling still waits on the other section, only when the refusal was for a route that is not
        /// clear yet, only when the other section is not held secured and the section is not the train
        /// itself parting under a mode that waits to be asked, and only until the tries are used up.
        /// </summary>
        private bool RetryTakeover(int serial, int sectionId, string reason) {
            global::Multiplayer.Data.UncoupleInstructionData u = UncoupleTrains.Get(serial);
            // A gone uncoupling, one already past ValidatingSections, or a reason without the
            // exact case-sensitive text "route is not clear" cannot be retried. A false result
            // makes NoteUncoupleTakeover fail the uncoupling.
            if (u == null || u.Status != global::Multiplayer.Data.UncoupleStatus.ValidatingSections
                || reason == null || reason.IndexOf("route is not clear", StringComparison.Ordinal) < 0)
                return false;
            // This picks the other section's control, whose leaving is what would clear the way. A
            // section equal to SeparatedId reads RemainingControl, and any other section reads
            // SeparatedControl.
            global::Multiplayer.Data.UncoupleControl control = sectionId == u.SeparatedId
                ? u.RemainingControl : u.SeparatedControl;
            if (control == global::Multiplayer.Data.UncoupleControl.Hold
                || (sectionId == u.TrainId
                    && global::Multiplayer.Data.UncoupleRules.TakeoverModeFor(control) == global::Multiplayer.Data.TakeoverMode.UntilRequested))
                // A section held Secured leaves nowhere to ask for, and a parting of the train itself
                // under Until Requested has already been answered by the refusal.
                return false;
            // The same timestamp is used for the due time and for the uncoupling's detail.
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            int tries;
            lock (uncoupleGate) {
                // A section with no entry counts as attempt 1. Attempts are never reset here, so
                // every denial of the same section counts up. For example, if TakeoverRetries were
                // 3, the fourth denial returns false and the uncoupling fails.
                takeoverRetries.TryGetValue(sectionId, out TakeoverRetry held);
                tries = (held?.Attempts ?? 0) + 1;
                if (tries > TakeoverRetries) return false;
                // The entry is replaced, not changed in place. It carries the serial that
                // TickTakeoverRetries checks, and a DueMs above zero, which marks it as waiting to
                // be picked up.
                takeoverRetries[sectionId] = new TakeoverRetry { Serial = serial, DueMs = now + TakeoverRetryMs, Attempts = tries };
            }
            global::Multiplayer.Data.UncoupleInstructionData waiting;
            // The wait shows in whole seconds because the cast truncates, so 15000 ms reads 15 s.
            // TrimEnd('.') keeps the reason's own full stop from doubling before the added one.
            lock (uncoupleGate) waiting = UncoupleTrains.Detail(serial, "Waiting for the way of " + ConsistName(sectionId) + " to clear: "
                + reason.TrimEnd('.') + ". Asked again in " + ((int)(TakeoverRetryMs / 1000)).ToString()
                + " s, once the other section has moved on (attempt " + tries + ").", now);
            Program.Logger.Info("[UncoupleTrain] #" + serial + ": the takeover of " + ConsistName(sectionId)
                + " was denied for its way (" + reason.TrimEnd('.') + "); the other section is to move "
                + "off under " + global::Multiplayer.Data.UncoupleRules.ControlText(control)
                + ", so it is asked for again in " + (TakeoverRetryMs / 1000) + " s (attempt " + tries + " of " + TakeoverRetries + ").");
            // As above, clients are told only when Detail found the uncoupling.
            if (waiting != null) AnnounceUncoupleTrains();
            // True means the denial is in hand, and the caller must not fail the uncoupling.
            return true;
        }

        /// <summary>
        /// Asks again, once due, for a bounced takeover of a waiting uncoupling's section. Refused again
        /// and not queued for another try, the uncoupling fails.
        /// </summary>
        private void TickTakeoverRetries(long now) {
            List<KeyValuePair<int, TakeoverRetry>> due;
            lock (uncoupleGate) {
                // An entry is due once DueMs has passed. DueMs of 0 marks an entry that an earlier
                // round has already taken. Zeroing inside the lock keeps a concurrent tick from
                // taking the same entry twice. Entries are kept rather than removed, so their
                // Attempts go on counting in RetryTakeover.
                due = takeoverRetries.Where(r => r.Value.DueMs <= now && r.Value.DueMs > 0).ToList();
                foreach (KeyValuePair<int, TakeoverRetry> r in due) r.Value.DueMs = 0; // taken for this round
            }
            // The takeover requests run outside the lock. The list is a snapshot, so RetryTakeover
            // can change the dictionary meanwhile.
            foreach (KeyValuePair<int, TakeoverRetry> entry in due) {
                int sectionId = entry.Key;
                // Only while the uncoupling the section belongs to is still a live one.
                global::Multiplayer.Data.UncoupleInstructionData u = UncoupleTrains.Get(entry.Value.Serial);
                // An entry for an uncoupling that is gone or has moved on is skipped and left with
                // DueMs 0, so it is never picked up again.
                if (u == null || u.Status != global::Multiplayer.Data.UncoupleStatus.ValidatingSections) continue;
                // Here the section's own side is found by comparing it with TrainId. Its own
                // control decides the takeover mode, and the route too when that control needs
                // one.
                bool remaining = sectionId == u.TrainId;
                global::Multiplayer.Data.UncoupleControl control = remaining ? u.RemainingControl : u.SeparatedControl;
                global::Multiplayer.Data.TakeoverMode mode = global::Multiplayer.Data.UncoupleRules.TakeoverModeFor(control);
                global::Multiplayer.Data.AiCommandData route = global::Multiplayer.Data.UncoupleRules.NeedsRoute(control)
                    ? RouteFor(remaining ? u.RemainingRoute : u.SeparatedRoute, sectionId, mode) : null;
                Program.Logger.Info("[UncoupleTrain] #" + u.Serial + ": asking again for "
                        + global::Multiplayer.Data.TakeoverRules.ModeWords(mode) + " to take over " + ConsistName(sectionId)
                        + " (attempt " + entry.Value.Attempts + ").");
                // A null result means the request went out. Any other value is the refusal's text.
                string failed = RequestTakeover(new global::Multiplayer.Data.AiCommandData {
                    TrainId = sectionId, Kind = global::Multiplayer.Data.AiCommandKind.InitiateNewHost,
                    TakeoverMode = mode, Journey = route?.Journey, Label = route?.Label ?? string.Empty, DispatcherName = u.By
                });
                // A DueMs above zero again means RetryTakeover has queued this section anew since
                // this round took it. In that case a refusal here does not end the uncoupling.
                bool requeued;
                lock (uncoupleGate) {
                    requeued = takeoverRetries.TryGetValue(sectionId, out TakeoverRetry r) && r.DueMs > 0;
                }
                // The uncoupling fails only on a refusal that nothing has queued for another try.
                if (failed != null && !requeued) FailUncouple(u.Serial, "The takeover of " + ConsistName(sectionId) + " was refused: " + failed);
            }
        }

        /// <summary>
        /// Puts a section reserved for a player under Force Control to Player and, where the reserved
        /// player may still have it, assigns it to that player to take over from the Queue. Returns the
        /// refreshed orders (to be announced), or null when there is no reservation for the section or
        /// Force Control was refused. A player it cannot be given to is reported in the log.
        /// </summary>
        private global::Multiplayer.Data.AiOrdersData ReserveForPlayer(int id, long now) {
            global::Multiplayer.Data.UncoupleInstructionData u;
            // With no reservation for the section, null is returned before any orders are touched.
            lock (uncoupleGate) if (!reservations.TryGetValue(id, out u)) return null;
            // Force Control comes first, applied as a kept train in the name of whoever gave the
            // uncoupling. Without it nothing is assigned.
            global::Multiplayer.Data.AiOrdersData cleared = AiOrders.Apply(new global::Multiplayer.Data.AiCommandData
            {
                TrainId = id, Kind = global::Multiplayer.Data.AiCommandKind.ForceControlToPlayer, Flag = true, DispatcherName = u.By
            }, global::Multiplayer.Data.AiTrainKind.KeptTrain, now, out string refusal);
            // A refused Force Control is logged, and null tells the caller there is nothing to
            // announce.
            if (cleared == null) {
                Program.Logger.Info("[UncoupleTrain] #" + u.Serial + ": Force Control to Player for " + ConsistName(id)
                    + " was refused: " + refusal);
                return null;
            }
            string assigned = string.Empty;
            // A negative ReservePlayerId means no player was named, so the section is left under
            // Force Control alone.
            if (u.ReservePlayerId >= 0) {
                global::Multiplayer.OperatorData reserved = OperatorOf(u.ReservePlayerId, out global::Multiplayer.OperatorLifecycleState reservedState);
                // Only a player still alive and free gets it: one logged off or already assigned leaves the
                // section to the AI's own hold, logged and reported.
                string refuseAssign = global::Multiplayer.Data.TrainTakeOver.Refuse(HeldTrains.Get(id), reserved, reservedState, AiOrders.ClaimedBy(u.ReservePlayerId));
                global::Multiplayer.Data.AiOrdersData gave = refuseAssign == null ? AiOrders.Apply(new global::Multiplayer.Data.AiCommandData
                {
                    TrainId = id, Kind = global::Multiplayer.Data.AiCommandKind.AssignTrainToPlayer, Flag = true,
                    PlayerId = u.ReservePlayerId, Label = reserved?.UserName ?? u.ReservePlayerName, DispatcherName = u.By
                }, global::Multiplayer.Data.AiTrainKind.KeptTrain, now, out refuseAssign) : null;
                // A successful assignment's orders replace the Force Control orders as the result;
                // otherwise the Force Control orders are returned.
                if (gave != null) cleared = gave;
                assigned = gave == null ? "; '" + Logging.ChatLog.OneLine(u.ReservePlayerName) + "' could not be given it: " + refuseAssign
                    : "; '" + Logging.ChatLog.OneLine(reserved?.UserName ?? u.ReservePlayerName) + "' (client " + u.ReservePlayerId + ") may take it over from the Queue";
            }
            // The reservation is logged as critical whether or not the player was given the
            // section; the assigned text tells which.
            LogCritical("[UncoupleTrain] #" + u.Serial + " RESERVED FOR PLAYER: " + ConsistName(id) + " is the AI's under Force Control to Player by " + u.By
                + " -- secured where it stands, the AI locked out, waiting for its player" + assigned + ".");
            return cleared;
        }

        /// <summary>
        /// Carries out a special instruction's sectional Uncouple Train after the row's car, through
        /// BeginUncouple. Returns the words reported on it: the uncoupling given, or why it was refused
        /// or there was nothing to do.
        /// </summary>
        private string SpecialUncouple(int trainId, global::Multiplayer.Data.SpecialFiring firing, global::Multiplayer.Data.SpecialInstructionBlockData row, int block, global::Multiplayer.Data.AiCommandData command) {
            global::Multiplayer.Data.HeldTrain held = HeldTrains.Get(trainId);
            // Without a car map, the joint cannot be found.
            if (held?.TrainData?.CarMap == null) return "nothing to do: Nothing has been heard of where that train stands yet.";
            // A bare UncoupleTrain command is enough to test for an operation already in hand on
            // the train.
            string conflict = ConsistOperationConflict(new global::Multiplayer.Data.AiCommandData { TrainId = trainId, Kind = global::Multiplayer.Data.AiCommandKind.UncoupleTrain });
            if (conflict != null) return "refused: " + conflict;
            int[] heads = HeadsOf(trainId, held.TrainData);
            // JointAfterCar looks for the pair of cars at the joint behind car row.Number. False
            // means there is no car behind it, and the number is written with the invariant
            // culture.
            if (!global::Multiplayer.Data.UncoupleRules.JointAfterCar(held.TrainData.CarMap, heads, row.Number, out int frontCar, out int rearCar))
                return "refused: the train has no car after car " + row.Number.ToString(CultureInfo.InvariantCulture) + " to be cut after";
            // The templates that will operate the two sections, and whether the valves stay open, as the
            // row's text gives them.
            global::Multiplayer.Data.UncoupleRules.ParseActionText(row.Text, out string separatedAction, out string remainingAction, out bool valveOpen);
            // With no orders, an empty list still gives TemplateRoute something to search.
            var journeys = AiOrders.Get(trainId)?.SpecialJourneys ?? new List<global::Multiplayer.Data.SpecialJourneyData>();
            // The body of the command is copied, so the firing's row stays as it was.
            global::Multiplayer.Data.UncoupleInstructionData uncouple = (command.Uncouple ?? new global::Multiplayer.Data.UncoupleInstructionData()).Copy();
            uncouple.TrainId = trainId;
            uncouple.By = global::Multiplayer.Data.SpecialInstructions.ActorOf(firing.Instruction);
            uncouple.FrontCar = frontCar;
            uncouple.RearCar = rearCar;
            uncouple.ConsistSequence = held.TrainData.ConsistSequence;
            // A row whose subject is the rear separates the part behind the joint. Every other
            // subject separates the part ahead.
            uncouple.Separate = row.Subject == global::Multiplayer.Data.SpecialSubject.Rear ? global::Multiplayer.Data.UncoupleSide.Behind : global::Multiplayer.Data.UncoupleSide.Ahead;
            // The row's Value sets the remaining section's control, and Value2 sets the separated
            // section's control.
            uncouple.RemainingControl = global::Multiplayer.Data.UncoupleRules.ControlOf(row.Value);
            uncouple.SeparatedControl = global::Multiplayer.Data.UncoupleRules.ControlOf(row.Value2);
            uncouple.RemainingRoute = TemplateRoute(remainingAction, journeys, firing, block);
            uncouple.SeparatedRoute = TemplateRoute(separatedAction, journeys, firing, block);
            // Labels are set only on routes a template produced.
            if (uncouple.RemainingRoute != null) uncouple.RemainingRoute.Label = "template " + remainingAction;
            if (uncouple.SeparatedRoute != null) uncouple.SeparatedRoute.Label = "template " + separatedAction;
            // One flag from the row's text sets both valves.
            uncouple.AheadValveOpen = uncouple.BehindValveOpen = valveOpen;
            // Only the separated section's missing route is refused here; a missing remaining
            // route is left to BeginUncouple.
            if (global::Multiplayer.Data.UncoupleRules.NeedsRoute(uncouple.SeparatedControl) && uncouple.SeparatedRoute == null)
                return "refused: no route came with the instruction for template " + separatedAction + " (assign it again once the template is saved)";
            // BeginUncouple returns null when the uncoupling was given, and then fills in the
            // record with its serial.
            string refusal = BeginUncouple(uncouple, out global::Multiplayer.Data.UncoupleInstructionData given);
            return refusal != null ? "refused: " + refusal
                : "Uncouple Train #" + given.Serial + " given: " + global::Multiplayer.Data.UncoupleRules.Describe(given, ConsistName(trainId));
        }

        // -- Recouplings ---------------------------------------------------------------------------
        /// <summary>The active recouplings to every client (the Recouplings page's source).</summary>
        public global::Multiplayer.Data.Packet RecouplesPacket() =>
            global::Multiplayer.Data.PacketBuilder.Init().SetType(global::Multiplayer.Data.PacketType.RecoupleTrains)
                .AddData(Recouples.ToWire()).Build();

        /// <summary>Sends the active recouplings to every connected client (a recoupling's every turn).</summary>
        public void AnnounceRecouples() => Broadcast(RecouplesPacket());

        /// <summary>
        /// Carries one command taken on the recoupling's surfaces. Returns null when it stood, else the
        /// words a gate or a refusal gave.
        /// </summary>
        public string RecoupleCommand(global::Multiplayer.Data.AiCommandData command) {
            // An unnamed dispatcher is logged as "a dispatcher".
            string by = string.IsNullOrEmpty(command.DispatcherName) ? "a dispatcher" : command.DispatcherName;
            // Without a recoupling body the serial is 0, and the handlers below receive that 0.
            int serial = command.Recouple?.Serial ?? 0;
            switch (command.RecoupleAction) {
                // Assign needs the whole body; the handlers for the other actions take the serial,
                // and Settings takes the body too.
                case global::Multiplayer.Data.RecoupleAction.Assign: return command.Recouple == null
                    ? "No recoupling came with the request." : AssignRecouple(command.TrainId, command.Recouple, by);
                case global::Multiplayer.Data.RecoupleAction.Authorize: return AuthorizeRecouple(serial, by);
                case global::Multiplayer.Data.RecoupleAction.Deny: return DenyRecouple(serial, by, command.Label);
                case global::Multiplayer.Data.RecoupleAction.AuthorizeBypass: return AuthorizeRecoupleBypass(serial, by);
                case global::Multiplayer.Data.RecoupleAction.Cancel: return CancelRecouple(serial, by);
                case global::Multiplayer.Data.RecoupleAction.Settings: return RecoupleSettings(serial, command.Recouple, by);
                case global::Multiplayer.Data.RecoupleAction.AuthorizeAdapter: return AuthorizeRecoupleAdapter(serial, by);
                // Any action not listed is answered with words, not an exception.
                default: return "That is not something a recoupling can be asked.";
            }
        }

        /// <summary>The facts of one recoupling's two sides, as the server's register holds them (the library's gates read these).</summary>
        private global::Multiplayer.Data.RecoupleRequestFacts RecoupleFactsOf(global::Multiplayer.Data.RecoupleData request) {
            int requester = request.RequesterId;
            int target = request.TargetId;
            global::Multiplayer.Data.HeldTrain requesterHeld = HeldTrains.Get(requester);
            // Orders are looked up only for a held requester; for any other, ForceControl,
            // RequesterIsTfo and the enabled check use their fallbacks.
            global::Multiplayer.Data.AiOrdersData requesterOrders = requesterHeld == null ? null : AiOrders.Get(requester);
            global::Multiplayer.Data.HeldTrain targetHeld = HeldTrains.Get(target);
            // A player connection is sought only when no held train has the target's id.
            Connection targetPlayer = targetHeld == null ? PlayerConnection(target) : null;
            // A held target that is detached and stands secured is Standing, and any other held
            // target is Driven. A target that is not held but has a player connection is Player.
            // Anything else is NotFound.
            global::Multiplayer.Data.RecoupleTargetKind targetKind = targetHeld != null
                ? (targetHeld.Detached && global::Multiplayer.Data.DetachedConsists.StandsSecured(targetHeld.DetachedStatus)
                    ? global::Multiplayer.Data.RecoupleTargetKind.Standing : global::Multiplayer.Data.RecoupleTargetKind.Driven)
                : targetPlayer != null ? global::Multiplayer.Data.RecoupleTargetKind.Player
                : global::Multiplayer.Data.RecoupleTargetKind.NotFound;
            // The requester counts as driven only when it is Kept, its orders are enabled or
            // absent, and it is either not detached or taken over.
            bool requesterDriven = requesterHeld != null && requesterHeld.State == global::Multiplayer.Data.HeldTrainState.Kept
                && (requesterOrders?.Enabled ?? true)
                && (!requesterHeld.Detached || global::Multiplayer.Data.TakeoverRules.IsTakenOver(requesterHeld.DetachedStatus));
            string busy = null;
            // The requester is checked before the target, and each is checked for a recoupling
            // before an uncoupling. The first one found sets busy and stops the loop, so only one
            // reason is reported.
            foreach (int member in new[] { requester, target }) {
                global::Multiplayer.Data.RecoupleData other = Recouples.Active(member);
                global::Multiplayer.Data.UncoupleInstructionData unc = UncoupleTrains.Active(member);
                if (other != null) busy = ConsistName(member) + " is in recoupling #" + other.Serial + " already ("
                    + global::Multiplayer.Data.RecoupleRules.StatusText(other.Status) + ").";
                else if (unc != null) busy = "Uncouple Train #" + unc.Serial + " is in hand for " + ConsistName(member)
                    + ": a recoupling waits until it is done.";
                if (busy != null) break;
            }
            // A side counts as hosted only with a host id of zero or more and a live game
            // connection. A Player target always counts as hosted.
            global::Multiplayer.Data.RecoupleRequestFacts facts = new global::Multiplayer.Data.RecoupleRequestFacts {
                Request = request,
                RequesterName = PlainName(requester),
                TargetName = PlainName(target),
                RequesterHeld = requesterHeld != null,
                RequesterDriven = requesterDriven,
                RequesterHosted = requesterHeld != null && requesterHeld.HostId >= 0 && GameConnection(requesterHeld.HostId) != null,
                TargetFound = targetKind != global::Multiplayer.Data.RecoupleTargetKind.NotFound,
                TargetKind = targetKind,
                TargetHosted = targetKind == global::Multiplayer.Data.RecoupleTargetKind.Player
                    || (targetHeld != null && targetHeld.HostId >= 0 && GameConnection(targetHeld.HostId) != null),
                RequesterFolder = FolderOf(requester),
                TargetFolder = FolderOf(target),
                RequesterReport = LatestReportOf(requester),
                TargetReport = LatestReportOf(target),
                Busy = busy,
                ForceControl = requesterOrders?.ForceControl ?? false,
                SeparationOpen = Separations.IsOpen(requester) || Separations.IsOpen(target),
                RequesterIsTfo = requesterOrders?.Journey != null,
                RequesterDetached = requesterHeld != null && requesterHeld.Detached
            };
            // The coupler facts are added to the finished object before it goes to the gates.
            RecoupleCouplersOf(facts); // the couplers' facts
            return facts;
        }

        /// <summary>
        /// Prefers the held train's display name, then the player's user name flattened to one
        /// line, and otherwise falls back to "Train" and the id. For example, an unknown id 42
        /// reads "Train 42".
        /// </summary>
        private string PlainName(int trainId) {
            global::Multiplayer.Data.HeldTrain held = HeldTrains.Get(trainId);
            if (held != null) return string.IsNullOrEmpty(held.DisplayName) ? "Train " + trainId : held.DisplayName;
            string name = PlayerConnection(trainId)?.Data?.OperatorData?.UserName;
            return string.IsNullOrEmpty(name) ? "Train " + trainId : Logging.ChatLog.OneLine(name);
        }

        private string AssignRecouple(int requesterId, global::Multiplayer.Data.RecoupleData asked, string by) {
            // The incoming body is copied, so the command's own record is not changed by the
            // defaults below.
            global::Multiplayer.Data.RecoupleData request = asked.Copy();
            request.RequesterId = requesterId;
            request.By = by;
            // A missing, NaN or non-positive speed falls back to 5.0 mph for the approach and 3.0
            // mph for coupling. For example, an ApproachMph of 0 becomes 5.0, while 8 stays 8.
            request.ApproachMph = double.IsNaN(request.ApproachMph) || request.ApproachMph <= 0
                ? 5.0 : request.ApproachMph;
            request.CouplingMph = double.IsNaN(request.CouplingMph) || request.CouplingMph <= 0
                ? 3.0 : request.CouplingMph;
            global::Multiplayer.Data.RecoupleRequestFacts facts = RecoupleFactsOf(request);
            request.TargetKind = facts.TargetKind; // pinned on the record: the approach's target does not move under it
            // A player target with no post-coupling choice is held by default.
            if (request.TargetKind == global::Multiplayer.Data.RecoupleTargetKind.Player && request.PostControl == global::Multiplayer.Data.RecouplePostControl.None)
                request.PostControl = global::Multiplayer.Data.RecouplePostControl.Hold;
            // The library's gates are asked first, and the post-cab check runs only when they
            // pass.
            string refusal = global::Multiplayer.Data.RecoupleRules.AssignRefusal(facts) ?? PostCabRefusal(request, request.TargetKind);
            if (refusal != null) {
                Program.Logger.Info("[Recouple] Refused " + by + "'s recoupling of " + ConsistName(requesterId)
                    + " to " + ConsistName(request.TargetId) + ": " + refusal);
                return refusal;
            }
            global::Multiplayer.Data.HeldTrain requesterHeld = HeldTrains.Get(requesterId);
            // The requester's host runs the approach.
            long now;
            // This happens once per run, guarded by testRequesterMoved, and only for a pinned
            // requester recoupling with a player. Pinning to -1 lets go of the pin. If Pin returns
            // null, the requester keeps its old record and host.
            if (TestFirstRequesterOnAiHost && !testRequesterMoved && request.TargetKind == global::Multiplayer.Data.RecoupleTargetKind.Player
                && requesterHeld.PinnedHostId >= 0) {
                // Test: the first requester is let go of its pin, to be hosted elsewhere for the recoupling.
                testRequesterMoved = true;
                global::Multiplayer.Data.HeldTrain moved = HeldTrains.Pin(requesterId, -1, DrivingOperatorIds(-1));
                if (moved != null) {
                    AnnounceHeldTrain(moved);
                    LogCritical("[Recouple] TEST: " + ConsistName(requesterId) + " let go of its pin to client "
                        + requesterHeld.HostId + "; hosted by client " + moved.HostId + " for the recoupling.");
                    requesterHeld = moved;
                }
            }
            request.RequesterName = facts.RequesterName;
            request.TargetName = facts.TargetName;
            // The model comes from the requester's folder and feeds the couplers detail below.
            request.Model = global::Multiplayer.Data.CarGrouping.ModelOf(facts.RequesterFolder);
            // A post route is resolved for the requester. Continue asks for it under Permission,
            // and any other post control under Signal.
            if (request.PostRoute != null)
                request.PostRoute = RouteFor(request.PostRoute, requesterId, request.PostControl == global::Multiplayer.Data.RecouplePostControl.Continue
                    ? global::Multiplayer.Data.TakeoverMode.Permission : global::Multiplayer.Data.TakeoverMode.Signal);
            now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            global::Multiplayer.Data.RecoupleData begun;
            lock (recoupleGate) {
                // Begin and SetCondition run in one lock, so no other recoupling can start between
                // them. The requester's host id is recorded as the host that runs the approach.
                begun = Recouples.Begin(request, requesterHeld.HostId, now);
                if (begun == null) return "One of the two trains is in a recoupling already: cancel it first.";
                // The Couplers condition is always marked Met; only its detail changes. Matching
                // standards from the same folder describe the cars, and anything else names both
                // models and the adapter description. If SetCondition returns null, Begin's record
                // is kept.
                bool standards = facts.Coupling == null || facts.Coupling.Mechanical == global::Multiplayer.Data.MechanicalCompatibility.Compatible;
                begun = Recouples.SetCondition(begun.Serial, new global::Multiplayer.Data.RecoupleConditionData {
                    Kind = global::Multiplayer.Data.RecoupleConditionKind.Couplers,
                    State = global::Multiplayer.Data.RecoupleConditionState.Met,
                    Detail = standards && global::Multiplayer.Data.CouplerAdapterRules.SameFolder(facts.RequesterFolder, facts.TargetFolder)
                        ? "both " + (string.IsNullOrEmpty(request.Model) ? "of one train folder" : request.Model) + ", " + global::Multiplayer.Data.RecoupleRules.CarsInWords(facts.RequesterReport.CarMap, facts.TargetReport.CarMap)
                        : global::Multiplayer.Data.CarGrouping.ModelOf(facts.RequesterFolder) + " and " + global::Multiplayer.Data.CarGrouping.ModelOf(facts.TargetFolder) + ": " + global::Multiplayer.Data.CouplerAdapterRules.Describe(facts.Coupling)
                }) ?? begun;
            }
            LogCritical("[Recouple] #" + begun.Serial + " AWAITING AUTHORIZATION: " + global::Multiplayer.Data.RecoupleRules.Describe(begun, ConsistName(requesterId), ConsistName(begun.TargetId)) + ", assigned by " + by + " at "
                + Clock(now) + "; sent to the game driving the requester (client " + begun.HostId + ") to check the safety conditions and raise the request."
                + (begun.TargetKind == global::Multiplayer.Data.RecoupleTargetKind.Player ? " Post-Coupling Cab: " + PostCabWords(begun) + "." : string.Empty));
            AnnounceRecouples();
            // Null tells RecoupleCommand the assignment stood.
            return null;
        }

        private string AuthorizeRecouple(int serial, string by) {
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            global::Multiplayer.Data.RecoupleData began;
            string refusal;
            // Authorize returns the updated record, or null with the refusal in its out argument.
            lock (recoupleGate) began = Recouples.Authorize(serial, by, now, out refusal);
            if (began == null) { Program.Logger.Info("[Recouple] Refused " + by + "'s Authorize Recoupling for #" + serial + ": " + refusal); return refusal; }
            // A held requester has its hold released for the recoupling.
            global::Multiplayer.Data.AiOrdersData orders = AiOrders.Get(began.RequesterId);
            string held = string.Empty;
            // The hold is released only when orders exist and hold something. A failed release
            // does not undo the authorization; it is only added to the log line.
            if (orders != null && orders.Hold != global::Multiplayer.Data.AiHoldKind.None) {
                global::Multiplayer.Data.AiOrdersData released = AiOrders.Apply(new global::Multiplayer.Data.AiCommandData { TrainId = began.RequesterId, Kind = global::Multiplayer.Data.AiCommandKind.ReleaseHold, DispatcherName = by }, AiTrainKindOf(began.RequesterId), now, out string releaseRefusal);
                if (released != null) { AnnounceAiOrders(released); held = " Its hold was released for the recoupling."; }
                else held = " Its hold could not be released: " + releaseRefusal;
            }
            // The bypass wording depends on whether a bypass time has been recorded.
            LogCritical("[Recouple] #" + began.Serial + " RECOUPLING AUTHORIZED by " + by + " at " + Clock(now) + ": " + ConsistName(began.RequesterId) + " approaches "
                + ConsistName(began.TargetId) + " at no more than " + global::Multiplayer.Data.RecoupleRules.Mph(began.ApproachMph) + "; signal bypass "
                + (began.BypassUnixMs > 0 ? "authorized by " + began.BypassBy
                    : "NOT authorized (it holds at any red protecting the target)") + "." + held);
            AnnounceRecouples();
            return null;
        }

        private string DenyRecouple(int serial, string by, string reason) {
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            global::Multiplayer.Data.RecoupleData denied;
            string refusal;
            // A blank reason is passed as null; any other reason is flattened to one line before
            // it is stored.
            lock (recoupleGate) denied = Recouples.Deny(serial, by, string.IsNullOrWhiteSpace(reason) ? null : Logging.ChatLog.OneLine(reason), now, out refusal);
            if (denied == null) { Program.Logger.Info("[Recouple] Refused " + by + "'s Deny Request for #" + serial + ": " + refusal); return refusal; }
            LogCritical("[Recouple] #" + denied.Serial + " DENIED by " + by + " at " + Clock(now) + ": " + ConsistName(denied.RequesterId) + "'s request to recouple with "
                + ConsistName(denied.TargetId) + ". " + denied.Reason);
            AnnounceRecouples();
            return null;
        }

        private string AuthorizeRecoupleBypass(int serial, string by) {
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            global::Multiplayer.Data.RecoupleData bypassed;
            string refusal;
            lock (recoupleGate) bypassed = Recouples.AuthorizeBypass(serial, by, now, out refusal);
            if (bypassed == null) { Program.Logger.Info("[Recouple] Refused " + by + "'s signal bypass for #" + serial + ": " + refusal); return refusal; }
            // A known section also gives the signal's position in whole metres, so 1234.6 reads
            // 1235. The closing sentence tells whether the recoupling itself is already
            // authorized.
            LogCritical("[Recouple] #" + bypassed.Serial + " SIGNAL PROTECTION BYPASS AUTHORIZED by " + by + " at " + Clock(now) + " (Signal Permission "
                + global::Multiplayer.Data.RecoupleRules.SignalPermissionText(bypassed.SignalPermission) + "): " + ConsistName(bypassed.RequesterId)
                + " may pass the red " + (bypassed.BypassSection >= 0 ? "at section " + bypassed.BypassSection + " (" + bypassed.BypassSignalPosition.ToString("0", CultureInfo.InvariantCulture) + " m)" : "signals")
                + " protecting " + ConsistName(bypassed.TargetId) + "'s block, and no other; protection is restored when the movement ends. "
                + (global::Multiplayer.Data.RecoupleRules.Authorized(bypassed.Status) ? "The recoupling is authorized." : "The recoupling itself is still to be authorized."));
            AnnounceRecouples();
            return null;
        }

        private string CancelRecouple(int serial, string by) {
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            global::Multiplayer.Data.RecoupleData cancelled;
            string refusal;
            bool wasRunning;
            // The status is read before Cancel in the same lock, so wasRunning shows whether the
            // recoupling was Approaching just before this cancellation.
            lock (recoupleGate) {
                global::Multiplayer.Data.RecoupleData asked = Recouples.Get(serial);
                wasRunning = asked != null && asked.Status == global::Multiplayer.Data.RecoupleStatus.Approaching;
                cancelled = Recouples.Cancel(serial, by, now, out refusal);
            }
            if (cancelled == null) { Program.Logger.Info("[Recouple] Refused " + by + "'s Cancel for #" + serial + ": " + refusal); return refusal; }
            if (!wasRunning) {
                // A recoupling cancelled after its authorization, before it was moving, holds the
                // requester where it stands.
                bool wasAuthorized = global::Multiplayer.Data.RecoupleRules.Authorized(cancelled.History.Count > 1
                    ? cancelled.History[cancelled.History.Count - 2].Status : default(global::Multiplayer.Data.RecoupleStatus));
                if (wasAuthorized) {
                    // HoldWhereItStands returns null when the hold was set. Any other text
                    // explains the failure, and that is only logged.
                    string held = HoldWhereItStands(cancelled.RequesterId, LatestReportOf(cancelled.RequesterId), by, "Recoupling #" + cancelled.Serial + " cancelled: held");
                    if (held != null) Program.Logger.Info("[Recouple] #" + cancelled.Serial + ": " + ConsistName(cancelled.RequesterId) + " could not be held where it stands: " + held);
                }
            }
            Program.Logger.Info("[Recouple] #" + cancelled.Serial + " CANCELLED by " + by + " at " + Clock(now) + ": " + cancelled.Detail);
            // Every successful cancellation, moving or not, goes through EndedRecouple before the
            // list is broadcast.
            EndedRecouple(cancelled, now);
            AnnounceRecouples();
            return null;
        }

    }
}
