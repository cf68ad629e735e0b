/*
 * Dispatcher commands on consist operations (authorize, deny, hold, resume, cancel, reroute,
 * answer a request) each read the clock once and change the operation store under operationGate. A
 * null result from the store is logged and its error returned; otherwise the change is logged,
 * announced, and null is returned. Authorize, Resume and a granted Answer then tick at once. The
 * tick hands each authorized, unheld operation to Drive, which stamps the current step's start and
 * sends it to the driver for its kind. Uncouple and recouple steps register an instruction, keep
 * its serial on the step through SetLink, and follow its status on later passes, where a serial of
 * zero means nothing is given yet.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Multiplayer;
using Multiplayer.Data;
using Server.Logging;

namespace Server.Multiplayer
{
    internal partial class Server
    {
        // THE CONSIST OPERATIONS. A whole move's worth of compositions: cut two trains off, drive one 
        // on past the other to another road, and put them back together. These members agree, run and 
        // watch that: Authorize, Deny, Hold, Resume, Cancel, Reroute and Answer, and the cycle that 
        // drives every step on.

        /// <summary>The dispatcher authorizes an operation: from now it may be given effect.</summary>
        private string AuthorizeOperation(int serial, string by)
        {
            // Unix milliseconds, taken once so the store, the logged clock time and the tick all
            // see the same instant.
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            ConsistOperationData operation;
            string error;

            // A null operation means the store refused the authorization, with its reason in
            // error.
            lock (operationGate) operation = ConsistOperations.Authorize(serial, by, now, out error);

            if (operation == null)
            {
                Program.Logger.Info("[ConsistOp] Refused " + by + "'s Authorize of " + OpName(serial) + ": " + error);
                return error;
            }

            // Counts only requests still in the Requested state; granted or refused ones are not
            // counted.
            LogCritical(
                $"[ConsistOp] #{serial} AUTHORIZED by {by} at {Clock(now)}: {ConsistOperationRules.Describe(operation, ConsistName(operation.TrainId))}. " +
                $"{operation.Requests.Count(r => r.State == ConsistRequestState.Requested)} request(s) still to be granted, each before the move that needs it.");

            AnnounceConsistOperations();
            // Ticks straight away, so the first step can begin without waiting for the next cycle.
            TickConsistOperations(now);
            return null;
        }

        /// <summary>The dispatcher refuses an operation: it is never given effect and is not retried.</summary>
        private string DenyOperation(int serial, string by, string reason)
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            ConsistOperationData operation;
            string error;

            // A blank or whitespace reason is stored as null; any other is flattened to one line
            // first.
            lock (operationGate) operation = ConsistOperations.Deny(serial, by, string.IsNullOrWhiteSpace(reason) ? null : ChatLog.OneLine(reason), now, out error);

            if (operation == null)
            {
                Program.Logger.Info("[ConsistOp] Refused " + by + "'s Deny of " + OpName(serial) + ": " + error);
                return error;
            }

            // No tick follows a denial, because a denied operation is never driven.
            LogCritical($"[ConsistOp] #{serial} DENIED by {by} at {Clock(now)}: {operation.Reason}");
            AnnounceConsistOperations();
            return null;
        }

        /// <summary>Whether the current step's coupling or cut has already begun on the train.</summary>
        private bool OperationUnderWay(ConsistOperationData op)
        {
            // A null operation or no current step counts as not under way.
            ConsistStepData s = op?.Current;
            if (s == null) return false;

            // A recouple step is under way once its recoupling reaches a status
            // RecoupleRules.Coupled accepts; a serial of 0 means none is assigned yet, so it is
            // not under way.
            if (s.Kind == ConsistStepKind.Recouple && s.RecoupleSerial > 0)
            {
                RecoupleData recouple = Recouples.Get(s.RecoupleSerial);
                return recouple != null && RecoupleRules.Coupled(recouple.Status);
            }

            // An uncouple step is under way once the instruction's cut has started by
            // UncoupleRules.CutStarted.
            if (s.Kind == ConsistStepKind.Uncouple && s.UncoupleSerial > 0)
            {
                UncoupleInstructionData t = UncoupleTrains.Get(s.UncoupleSerial);
                return t != null && UncoupleRules.CutStarted(t.Status);
            }

            return false;
        }

        /// <summary>
        /// THE HOLD BUTTON. The operation, and its train with it, goes nowhere until resumed.
        /// </summary>
        private string HoldOperation(int serial, string by)
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // Read before the gate is taken so OperationUnderWay can report whether the step's
            // coupling or cut has begun; that flag goes to the store's Hold with the request.
            ConsistOperationData operation = ConsistOperations.Get(serial);
            ConsistOperationData held;
            string error;

            lock (operationGate) held = ConsistOperations.Hold(serial, by, OperationUnderWay(operation), now, out error);

            if (held == null)
            {
                Program.Logger.Info("[ConsistOp] Refused " + by + "'s Hold of " + OpName(serial) + ": " + error);
                return error;
            }

            // The step being held is stopped short: an active recoupling or cut is cancelled, to be 
            // given again on resume, and the train is held where it stands.
            string stopped = StopStep(held, by, "Operation #" + serial + " held");

            // StepIndex is zero-based, so it is logged plus one: index 0 shows as step 1.
            LogCritical(
                $"[ConsistOp] #{serial} HELD by {by} at {Clock(now)} at step {held.StepIndex + 1}: {stopped}. Resume goes on with it.");

            AnnounceConsistOperations();
            return null;
        }

        /// <summary>Stops a step short: an assigned recoupling is cancelled, an uncouple stops being given, and the train is held where it stands.</summary>
        private string StopStep(ConsistOperationData op, string by, string label)
        {
            // Nothing is cancelled when there is no current step, but the train may still be held
            // below.
            ConsistStepData s = op.Current;
            var notes = new List<string>();

            // Only a recoupling still active is cancelled; one already completed, failed or
            // cancelled is left alone.
            if (s != null && s.Kind == ConsistStepKind.Recouple && s.RecoupleSerial > 0)
            {
                RecoupleData recouple = Recouples.Get(s.RecoupleSerial);
                if (recouple != null && RecoupleRules.IsActive(recouple.Status))
                {
                    string cancelled = CancelRecouple(s.RecoupleSerial, by);
                    notes.Add(cancelled == null
                        ? "recoupling #" + s.RecoupleSerial + " cancelled, to be assigned again on Resume"
                        : "recoupling #" + s.RecoupleSerial + " could not be cancelled: " + cancelled);

                    // The serial is reset to 0 only when the cancel succeeded, so DriveRecouple
                    // assigns a new recoupling on resume; a failed cancel keeps the link to the
                    // old one.
                    if (cancelled == null) SetLink(op.Serial, op.StepIndex, x => x.RecoupleSerial = 0);
                }
            }

            if (s != null && s.Kind == ConsistStepKind.Uncouple && s.UncoupleSerial > 0)
            {
                UncoupleInstructionData cut = UncoupleTrains.Get(s.UncoupleSerial);
                if (cut != null && UncoupleRules.IsActive(cut.Status))
                {
                    // CancelUncouple is called with the operation's train id, not the
                    // instruction's serial.
                    string cancelled = CancelUncouple(op.TrainId, by);
                    notes.Add(cancelled == null
                        ? "Uncouple Train #" + s.UncoupleSerial + " cancelled, to be given again on Resume"
                        : "Uncouple Train #" + s.UncoupleSerial + " could not be cancelled: " + cancelled);

                    if (cancelled == null) SetLink(op.Serial, op.StepIndex, x => x.UncoupleSerial = 0);
                }
            }

            // The hold is applied only when HeldTrains still has the train.
            if (HeldTrains.Get(op.TrainId) != null)
            {
                string held = HoldWhereItStands(op.TrainId, LatestReportOf(op.TrainId), by, label);
                notes.Add(held == null ? ConsistName(op.TrainId) + " held where it stands" : ConsistName(op.TrainId) + " could not be held: " + held);
            }

            // The stopped operation's entry in legStoodSince is dropped under the gate, so nothing
            // recorded for it carries into the next pass.
            lock (operationGate) legStoodSince.Remove(op.Serial);

            // Notes are joined with semicolons, such as "recoupling #7 cancelled, to be assigned
            // again on Resume; <train> held where it stands"; with nothing done the result is an
            // empty string.
            return string.Join("; ", notes);
        }

        /// <summary>Changes one step of an operation under the gate.</summary>
        private void SetLink(int serial, int step, Action<ConsistStepData> set)
        {
            // Takes the gate itself, so callers outside it can use this; C# locks are re-entrant,
            // so calling it while already holding the gate also works.
            lock (operationGate)
            {
                string error;
                ConsistOperations.Change(serial, op =>
                {
                    // A step index out of range changes nothing and returns "no step"; the error
                    // is ignored here.
                    if (step < 0 || step >= op.Steps.Count) return "no step";

                    set(op.Steps[step]);
                    return null;
                }, out error);
            }
        }

        /// <summary>THE RESUME BUTTON. A held train is given again exactly what it was doing when it stopped.</summary>
        private string ResumeOperation(int serial, string by)
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // Read before Resume so the step that was current while held is known afterwards.
            ConsistOperationData plan = ConsistOperations.Get(serial);
            ConsistOperationData operation;
            string error;

            lock (operationGate) operation = ConsistOperations.Resume(serial, by, now, out error);

            if (operation == null)
            {
                Program.Logger.Info("[ConsistOp] Refused " + by + "'s Resume of " + OpName(serial) + ": " + error);
                return error;
            }

            // A hold without a time of its own ends when it is resumed.
            ConsistStepData held = plan?.Current;
            // An untimed hold step (HoldSeconds 0 or less) that had started ends with the resume
            // itself; a timed one is left for DriveHold to end.
            if (held != null && held.Kind == ConsistStepKind.Hold && held.StartedUnixMs > 0 && held.HoldSeconds <= 0)
                StepDone(serial, "Held until " + by + " resumed it.", now);

            LogCritical($"[ConsistOp] #{serial} RESUMED by {by} at {Clock(now)}: {operation.Detail}");
            AnnounceConsistOperations();
            TickConsistOperations(now);
            return null;
        }

        /// <summary>THE CANCEL BUTTON. The operation is stopped; the train is left as it stood.</summary>
        private string CancelOperation(int serial, string by)
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            ConsistOperationData plan = ConsistOperations.Get(serial);
            // Captured before Cancel, which changes the status.
            bool failed = plan != null && plan.Status == ConsistOperationStatus.Failed;
            ConsistOperationData operation;
            string error;

            // Whether the step's coupling or cut has begun is worked out under the gate and handed
            // to the store's Cancel.
            lock (operationGate) operation = ConsistOperations.Cancel(serial, by, OperationUnderWay(plan), now, out error);

            if (operation == null)
            {
                Program.Logger.Info("[ConsistOp] Refused " + by + "'s Cancel of " + OpName(serial) + ": " + error);
                return error;
            }

            // An operation that had already failed is not stopped again; any other has its step
            // stopped and its train held.
            string stopped = failed ? "cleared; the train stands as its failure left it" : StopStep(plan, by, OpName(serial) + " cancelled: held");
            string restored = RestoreOperationProtection(operation, by);

            LogCritical($"[ConsistOp] #{serial} CANCELLED by {by} at {Clock(now)}: {stopped}.{restored}");
            // Called after the cancellation is logged and before it is announced.
            EndedOperation(serial);
            AnnounceConsistOperations();

            return null;
        }

        /// <summary>THE REROUTE BUTTON. A different plan is put in the operation's place.</summary>
        private string RerouteOperation(int serial, ConsistOperationData plan, string by)
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            ConsistOperationData old = ConsistOperations.Get(serial);
            ConsistOperationData operation;
            string error;

            // Every leg of the new plan ends its journey with a stop.
            foreach (ConsistLegData leg in (plan.Steps ?? new List<ConsistStepData>()).Where(s => s?.Legs != null).SelectMany(s => s.Legs).Where(l => l?.Route?.Journey != null))
                leg.Route.Journey.End = AiJourneyEnd.HoldForDispatcher;

            // The store receives the plan with its journeys' ends already set to HoldForDispatcher
            // by the loop above.
            lock (operationGate) operation = ConsistOperations.Reroute(serial, by, OperationUnderWay(old), plan, now, out error);

            if (operation == null)
            {
                Program.Logger.Info("[ConsistOp] Refused " + by + "'s Reroute of " + OpName(serial) + ": " + error);
                return error;
            }

            ConsistStepData current = old?.Current;
            // Counts as in motion only when the old current step is a Move whose current leg index
            // is within its legs and that leg is Running.
            bool inMotion = current != null && current.Kind == ConsistStepKind.Move && current.Leg < current.Legs.Count
                            && current.Legs[current.Leg].Status == ConsistStepStatus.Running;

            // The train is held before protection is restored and before the new plan is
            // announced.
            if (inMotion)
                HoldWhereItStands(operation.TrainId, LatestReportOf(operation.TrainId), by,
                    OpName(serial) + " rerouted: held");

            // Unlike CancelOperation, the text returned here is not logged.
            RestoreOperationProtection(operation, by);

            LogCritical($"[ConsistOp] #{serial} REROUTED by {by} at {Clock(now)}: {operation.Detail}" +
                        (inMotion ? " The leg it was running is held; the new route is given from where it stands." : string.Empty));

            // Each note the store left on the new plan is logged as its own line.
            foreach (string note in operation.Notes)
                Program.Logger.Info($"[ConsistOp] #{serial} plan: {note}");

            AnnounceConsistOperations();
            return null;
        }

        /// <summary>A dispatcher grants, or refuses, an operation's request.</summary>
        private string AnswerOperation(int serial, int requestId, bool grant, bool rightOfWay, ConsistProtectionMode mode, string by)
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            ConsistOperationData operation;
            string error;

            lock (operationGate) operation = ConsistOperations.Answer(serial, requestId, grant, rightOfWay, mode, by, now, out error);

            // The right-of-way flag takes precedence in the wording: with rightOfWay true this
            // reads "right of way authorization" whether or not grant is set.
            string what = rightOfWay ? "right of way authorization" : grant ? "grant" : "denial";

            if (operation == null)
            {
                Program.Logger.Info($"[ConsistOp] Refused {by}'s {what} of request {requestId} of {OpName(serial)}: {error}");
                return error;
            }

            ConsistRequestData request = operation.Request(requestId);
            string route = request.Kind == ConsistRequestKind.RightOfWay
                ? "TRACK 0 PROTECTION"
                : request.Kind == ConsistRequestKind.SignalBypass
                    ? "SIGNAL BYPASS"
                    : "RIGHT OF WAY";

            LogCritical(
                $"[ConsistOp] #{serial} {route} {(grant ? (rightOfWay ? "AUTHORIZED" : "GRANTED") : "DENIED")} by {by} at {Clock(now)}: {ConsistOperationRules.RequestWords(request)}" +
                (grant && request.Kind == ConsistRequestKind.RightOfWay ? " -- " + ConsistOperationRules.ModeText(request.Mode) : string.Empty) +
                "." +
                (grant ? " Verified again at the moment of the move." : " The train holds short of the move until it is granted, rerouted or cancelled."));

            // A granted signal bypass for a recoupling step already under assignment is handed to
            // that recoupling now instead of waiting for DriveRecouple's next pass.
            if (grant && request.Kind == ConsistRequestKind.SignalBypass && operation.Current?.Kind == ConsistStepKind.Recouple && operation.Current.RecoupleSerial > 0)
            {
                string taken = AuthorizeRecoupleBypass(operation.Current.RecoupleSerial, by);
                if (taken != null) Program.Logger.Info($"[ConsistOp] #{serial}: the bypass of recoupling #{operation.Current.RecoupleSerial} was not taken: {taken}");
            }

            AnnounceConsistOperations();
            // Only a grant ticks; after a denial the train keeps holding short, as the log says.
            if (grant) TickConsistOperations(now);

            return null;
        }

        /// <summary>The cycle: drives every authorized operation on one step.</summary>
        private void TickConsistOperations(long now)
        {
            // Each operation runs in its own try, so one that throws is logged and retried next
            // cycle without stopping the others.
            foreach (ConsistOperationData op in ConsistOperations.InHand())
            {
                try
                {
                    // The train itself must still be in the session: a reconfigured or removed train
                    // ends the operation rather than moving a lost train on.
                    if (HeldTrains.Get(op.TrainId) == null && !TakenInByPlayer(op))
                    {
                        FailOperation(op.Serial, ConsistName(op.TrainId) + " is no longer in the session.", false);
                        continue;
                    }

                    // Unauthorized or held operations are passed over, but only after the presence
                    // check above has run for them too.
                    if (!ConsistOperationRules.Authorized(op.Status) || op.Status == ConsistOperationStatus.Held) continue;

                    Drive(op, now);
                }
                catch (Exception error)
                {
                    Program.Logger.Error($"[ConsistOp] #{op.Serial} could not be driven on: {error}");
                }
            }
        }

        /// <summary>One pass over one operation: keeps a step in hand until its condition is met.</summary>
        private void Drive(ConsistOperationData op, long now)
        {
            ConsistStepData step = op.Current;

            // No current step means every step has been passed, so the operation is finished here.
            if (step == null)
            {
                FinishOperation(op, now);
                return;
            }

            // Waiting on a person: nothing moves until they answer.
            if (op.Status == ConsistOperationStatus.Waiting && step.StartedUnixMs <= 0) return;

            // Done, held or failed steps are not driven.
            if (step.Status == ConsistStepStatus.Done || step.Status == ConsistStepStatus.Held || step.Status == ConsistStepStatus.Failed) return;

            // A step's start is stamped the first time it is driven.
            if (step.StartedUnixMs <= 0)
            {
                // The start is stored through SetLink under the gate; the log shows the step
                // 1-based with the total, such as "STEP 2 of 5".
                SetLink(op.Serial, op.StepIndex, s => s.StartedUnixMs = now);
                Program.Logger.Info($"[ConsistOp] #{op.Serial} STEP {op.StepIndex + 1} of {op.Steps.Count} BEGINS: {ConsistOperationRules.StepWords(step, op.StepIndex)}.");
            }

            // Any kind not listed here does nothing on this pass.
            switch (step.Kind)
            {
                case ConsistStepKind.Uncouple: DriveUncouple(op, step, now); break;
                case ConsistStepKind.Recouple: DriveRecouple(op, step, now); break;
                case ConsistStepKind.Move: DriveMove(op, step, now); break;
                case ConsistStepKind.Hold: DriveHold(op, step, now); break;
            }
        }

        /// <summary>
        /// An operation authorized by nobody recorded acts as "a dispatcher".
        /// </summary>
        private static string ActorOf(ConsistOperationData op)
        {
            return string.IsNullOrEmpty(op.AuthorizedBy) ? "a dispatcher" : op.AuthorizedBy;
        }

        /// <summary>
        /// The uncouple: the operation registers an Uncouple Train instruction, then follows the 
        /// instruction's own progress. The cut is EXECUTED by the instruction.
        /// </summary>
        private void DriveUncouple(ConsistOperationData op, ConsistStepData s, long now)
        {
            // No instruction yet, either because the step is new or because StopStep reset the
            // serial after a cancel.
            if (s.UncoupleSerial <= 0)
            {
                TrainData report = LatestReportOf(op.TrainId);
                // The step's stored template, or an empty one, is copied and the copy is filled
                // in: serial 0 for a fresh registration, the operation's train and actor, the
                // train's current location, executed now.
                UncoupleInstructionData want = (s.Uncouple ?? new UncoupleInstructionData()).Copy();
                want.Serial = 0;
                want.TrainId = op.TrainId;
                want.By = ActorOf(op);
                want.LocationKind = UncoupleLocationKind.Current;
                want.Execute = UncoupleExecute.Now;
                // The consist sequence comes from the latest report when there is one; otherwise
                // the template's value stays.
                want.ConsistSequence = report != null ? report.ConsistSequence : want.ConsistSequence;

                // CutAfterCars of 3 asks for the joint between car 3 and car 4; JointAfterCar
                // resolves it into front and rear car values, and the template's label is cleared.
                if (s.CutAfterCars > 0)
                {
                    // "BETWEEN car n AND car n+1", resolved against the train as it is now.
                    if (report?.CarMap == null ||
                        !UncoupleRules.JointAfterCar(report.CarMap, HeadsOf(op.TrainId, report), s.CutAfterCars, out int front, out int rear))
                    {
                        // Fails with no report, no car map, or no car after the given count, such
                        // as cutting after car 6 of a six-car train.
                        FailOperation(op.Serial, ConsistName(op.TrainId) + " has no car after car " + s.CutAfterCars + " to be cut after.", true);
                        return;
                    }

                    want.FrontCar = front;
                    want.RearCar = rear;
                    want.Label = string.Empty;
                }

                // A template asking to keep control of the remaining cars is given AI control
                // instead.
                if (want.RemainingControl == UncoupleControl.Keep)
                    want.RemainingControl = UncoupleControl.Ai;

                string refused = BeginUncouple(want, out UncoupleInstructionData taken);
                if (refused != null)
                {
                    FailOperation(op.Serial, "The Uncouple Train of step " + (op.StepIndex + 1) + " was refused: " + refused, true);
                    return;
                }

                // The instruction's serial is kept on the step and the step goes to Running; later
                // passes take the follow-up branch below.
                SetLink(op.Serial, op.StepIndex, x =>
                {
                    x.UncoupleSerial = taken.Serial;
                    x.Status = ConsistStepStatus.Running;
                    x.Detail = "Uncouple Train #" + taken.Serial + " given: " + UncoupleRules.Describe(taken, PlainName(op.TrainId)) + ".";
                });

                Program.Logger.Info($"[ConsistOp] #{op.Serial} step {op.StepIndex + 1}: Uncouple Train #{taken.Serial} given in its name.");
                AnnounceConsistOperations();
                return;
            }

            // The instruction drives itself; the operation follows it.
            UncoupleInstructionData our = UncoupleTrains.Get(s.UncoupleSerial);
            // An instruction no longer found leaves the step as it is for this pass.
            if (our == null) return;

            if (our.Status == UncoupleStatus.Completed)
            {
                // The separated train's id is stored on the step before it is marked done.
                SetLink(op.Serial, op.StepIndex, x => x.SeparatedId = our.SeparatedId);
                StepDone(op.Serial, "Uncouple Train #" + our.Serial + " completed: " + ConsistName(op.TrainId) + " keeps its id; the cars cut off are " +
                                    ConsistName(our.SeparatedId) + ".", now);
                return;
            }

            // A failed or cancelled instruction fails the whole operation with its reason.
            if (our.Status == UncoupleStatus.Failed || our.Status == UncoupleStatus.Cancelled)
            {
                FailOperation(op.Serial, "Uncouple Train #" + our.Serial + " is " + UncoupleRules.StatusText(our.Status) + ": " + our.Reason, false);
                return;
            }

            // The step's detail is rewritten, and announced, only when it differs from the
            // instruction's detail.
            if (s.Detail != our.Detail)
            {
                SetLink(op.Serial, op.StepIndex, x => x.Detail = "Uncouple Train #" + our.Serial + ", " + UncoupleRules.StatusText(our.Status) + ": " + our.Detail);
                AnnounceConsistOperations();
            }
        }

        /// <summary>
        /// The recoupling: an instruction is ASSIGNED under the operation, its bypass request is raised 
        /// and taken on the operation like any other, and its authorization is given in the operation's 
        /// name once its safety conditions are met. A recoupled train goes on; a failed one fails the 
        /// operation.
        /// </summary>
        private void DriveRecouple(ConsistOperationData op, ConsistStepData s, long now)
        {
            if (s.RecoupleSerial <= 0)
            {
                // At most three recouplings are assigned per step: Attempts rises on each
                // assignment, so after a third one is cancelled or reset this pass fails the
                // operation.
                if (s.Attempts >= 3)
                {
                    FailOperation(op.Serial, "Step " + (op.StepIndex + 1) + " has assigned " + s.Attempts + " recouplings already: no more are assigned, so the target is never run at again and again.", true);
                    return;
                }

                // A negative target means no train to recouple to.
                int target = ConsistOperationRules.TargetOf(op, op.StepIndex);
                if (target < 0)
                {
                    FailOperation(op.Serial, "Step " + (op.StepIndex + 1) + " recouples to the cars an earlier step cut off, and no cut left any.", true);
                    return;
                }

                // A target not held by the server but with a player connection is handed back to
                // the player after coupling; any other goes to AI.
                bool remoteTarget = HeldTrains.Get(target) == null && PlayerConnection(target) != null;

                var want = new RecoupleData
                {
                    TargetId = target,
                    ApproachMph = s.ApproachMph,
                    CouplingMph = s.CouplingMph,
                    PostControl = remoteTarget ? RecouplePostControl.Player : RecouplePostControl.Ai
                };

                string refused = AssignRecouple(op.TrainId, want, ActorOf(op));
                // The assigned recoupling is looked up as the train's active one; a refusal or no
                // active recoupling both fail the step.
                RecoupleData taken = refused == null ? Recouples.Active(op.TrainId) : null;
                if (taken == null)
                {
                    FailOperation(op.Serial, "The recoupling of step " + (op.StepIndex + 1) + " was refused: " + (refused ?? "it was not taken."), true);
                    return;
                }

                // The serial, attempt count, status and detail are set in one change, the target's
                // name in a second.
                SetLink(op.Serial, op.StepIndex, x =>
                {
                    x.RecoupleSerial = taken.Serial;
                    x.Attempts++;
                    x.Status = ConsistStepStatus.Running;
                    x.Detail = "Recoupling #" + taken.Serial + " assigned (attempt " + x.Attempts + " of " + 3 + "): awaiting the requester's request.";
                });
                SetLink(op.Serial, op.StepIndex, x => x.TargetName = PlainName(target));

                Program.Logger.Info($"[ConsistOp] #{op.Serial} step {op.StepIndex + 1}: recoupling #{taken.Serial} of {ConsistName(op.TrainId)} to {ConsistName(target)} assigned in its name.");
                AnnounceConsistOperations();
                return;
            }

            RecoupleData our = Recouples.Get(s.RecoupleSerial);
            if (our == null) return;

            switch (our.Status)
            {
                case RecoupleStatus.AwaitingAuthorization:
                    // Authorization is only considered once the requester has sent its request,
                    // that is when RequestedUnixMs is positive.
                    if (our.RequestedUnixMs <= 0) break;

                    // A null result means no reason to refuse, so the recoupling may be
                    // authorized.
                    string safe = RecoupleRules.AuthorizeRefusal(our);
                    if (safe == null)
                    {
                        // Clears the unmet-since time, so a later failure starts a fresh twenty
                        // seconds.
                        recoupleFailingSince.Remove(op.Serial);

                        // Its safety conditions are met, so its authorization is given.
                        if (AuthorizeRecouple(our.Serial, ActorOf(op)) == null)
                        {
                            Program.Logger.Info($"[ConsistOp] #{op.Serial} step {op.StepIndex + 1}: recoupling #{our.Serial} authorized in the operation's name ({ActorOf(op)}).");

                            // The operation was holding on this very condition: it goes on now.
                            if (op.Status == ConsistOperationStatus.Waiting) Unwait(op.Serial, "The recoupling's safety conditions are met: authorized.", now);
                        }
                    }
                    else
                    {
                        // The first unmet pass records now; later passes measure from it. First
                        // seen at 100000 ms, a pass at 120001 ms waits, while one at exactly
                        // 120000 does not.
                        if (!recoupleFailingSince.TryGetValue(op.Serial, out long since)) recoupleFailingSince[op.Serial] = since = now;

                        // Unmet for longer than twenty seconds: the operation says what is holding it.
                        if (now - since > 20000) Wait(op.Serial, "Recoupling #" + our.Serial + " cannot be authorized yet: " + safe, now);
                    }
                    break;

                case RecoupleStatus.Completed:
                    // The bypass request is restored before the step is marked done.
                    RestoreBypassRequest(op, s, now);

                    // The recoupled train is one train.
                    StepDone(op.Serial, "Recoupling #" + our.Serial + " completed: " + ConsistName(op.TrainId) + " is one train with " +
                                        (string.IsNullOrEmpty(our.TargetName) ? ConsistName(our.TargetId) : our.TargetName) + "'s cars, " +
                                        (our.Measurements?.CombinedCars ?? 0) + " pieces.", now);
                    return;

                case RecoupleStatus.Failed:
                case RecoupleStatus.Cancelled:
                    // A failed or cancelled recoupling fails the operation; it is not assigned
                    // again.
                    FailOperation(op.Serial, "Recoupling #" + our.Serial + " is " + RecoupleRules.StatusText(our.Status) + ": " + our.Reason + " It is not assigned again by itself.", false);
                    return;
            }

            // A bypass the requester has not asked for: asked for in the operation's name, and given
            // there, because the order to run past the red is the operation's and not the requester's.
            if (our.BypassNeeded && our.BypassUnixMs <= 0 && RecoupleRules.IsActive(our.Status) && !RecoupleRules.Coupled(our.Status))
            {
                // An open signal-bypass request for this step is reused, so the same bypass is not
                // raised twice.
                ConsistRequestData have = op.Requests.FirstOrDefault(x =>
                    x.Kind == ConsistRequestKind.SignalBypass && x.Step == op.StepIndex && ConsistOperationRules.Open(x.State));

                if (have == null)
                {
                    // The request spans from the bypass signal's position to the target's end
                    // position; its signal list is left empty when the section is negative.
                    RaiseRequest(op.Serial, new ConsistRequestData
                    {
                        Kind = ConsistRequestKind.SignalBypass,
                        Step = op.StepIndex,
                        Rail = 0,
                        Low = our.BypassSignalPosition,
                        High = our.TargetEndPosition,
                        Signals = our.BypassSection < 0 ? new List<ProtectionSignalData>() : new List<ProtectionSignalData> { new ProtectionSignalData { Section = our.BypassSection, Position = our.BypassSignalPosition } },
                        OtherTrainId = our.TargetId,
                        OtherTrainName = PlainName(our.TargetId),
                        Why = "pass the red at section " + our.BypassSection + " (" + ConsistOperationRules.Metres(our.BypassSignalPosition) + ") protecting " + PlainName(our.TargetId) + "'s block, for recoupling #" + our.Serial
                    }, now);
                }
                else if (have.State == ConsistRequestState.Granted)
                {
                    // The bypass is given in the name of whoever granted the request.
                    string taken = AuthorizeRecoupleBypass(our.Serial, have.By);
                    if (taken != null) Program.Logger.Info($"[ConsistOp] #{op.Serial}: the bypass of recoupling #{our.Serial} was not taken: {taken}");
                }
                else if (our.Status == RecoupleStatus.Holding)
                {
                    // While the recoupling holds at the red and the request is still ungranted,
                    // the operation waits, naming the request id to grant.
                    Wait(op.Serial, "Recoupling #" + our.Serial + " holds short of the red protecting " + PlainName(our.TargetId) + ": grant request " + have.Id + " (the signal bypass).", now);
                }
            }
            else if (op.Status == ConsistOperationStatus.Waiting && RecoupleRules.Authorized(our.Status) && our.Status != RecoupleStatus.Holding)
            {
                // Once the recoupling is authorized and no longer holding, a Waiting operation
                // goes on.
                Unwait(op.Serial, "Recoupling #" + our.Serial + " goes on: " + RecoupleRules.StatusText(our.Status) + ".", now);
            }

            // Rewritten and announced only when this text differs from the step's stored detail.
            string detail = "Recoupling #" + our.Serial + ", " + RecoupleRules.StatusText(our.Status) + (string.IsNullOrEmpty(our.Detail) ? "." : ": " + our.Detail);

            if (s.Detail != detail)
            {
                SetLink(op.Serial, op.StepIndex, x => x.Detail = detail);
                AnnounceConsistOperations();
            }
        }
    }
}
