/*
 * Keeps the adapter book (Adapters, guarded by adapterGate) in step with couplings and
 * uncouplings, and drives each recoupling's preparation from a compatibility check through an
 * adapter unlock or fitting to setting the joint's valves. Recouplings live in Recouples under
 * recoupleGate. recoupleAdapterSteps maps a recoupling serial to the train, car key and end of the
 * adapter step it started, so a stopped step can fail the right recoupling. Each tick stops
 * adapter steps that may no longer go on, completes the due ones, advances preparing recouplings,
 * refreshes their verdicts and then publishes the adapter ends. AdvancePreparation either waits,
 * asks a dispatcher for authorization, starts a step through BeginRecoupleStep, or hands over to
 * OpenValvesForCoupling, which moves the recoupling on to CreepingToContact.
 */
using Multiplayer;
using Multiplayer.Data;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace Server.Multiplayer
{
	/// <summary>The coupler adapters, server side.</summary>
	internal partial class Server
    {
        /// <summary>Tells the adapter book a pair has coupled, logs the compatibility of the joint and each adapter the coupling locked, and refreshes the published adapter ends.</summary>
        private void AdaptersCoupled(int trainId, ConsistChangeData change, string by, long now)
        {
            // Each car map comes through a null-conditional read, so a missing half of the change
            // gives null instead of throwing.
            int[] remaining = change.Remaining?.CarMap;
            int[] other = change.Other?.CarMap;

            // With either half missing, or an empty other half, nothing is recorded, logged or
            // refreshed.
            if (remaining == null || other == null || other.Length == 0) return;

            // The adapter book's own car map for this train; when it is null the compatibility log
            // is skipped, but the coupling is still recorded below.
            var carMap = Adapters.MapOf(trainId);

            // OtherAhead means the other train stood ahead, so the joint is at our front and at
            // its rear; otherwise it is at our rear and its front.
            var ourEnd = change.OtherAhead ? ConsistEnd.Front : ConsistEnd.Rear;
            var otherEnd = change.OtherAhead ? ConsistEnd.Rear : ConsistEnd.Front;

            if (carMap != null)
            {
                var a = SideOf(trainId, new TrainData { CarMap = carMap }, ourEnd);
                // A negative OtherId leaves b null, which skips the compatibility log.
                var b = change.OtherId >= 0 ? SideOf(change.OtherId, change.Other, otherEnd) : null;

                if (a != null && b != null)
                {
                    // The verdict here is only logged; it does not decide whether the coupling is
                    // recorded.
                    var verdict = CouplerAdapterRules.Evaluate(a, b, Adapters.Catalogue());

                    Program.Logger.Info("[Adapter] COMPATIBILITY at the coupling of " + ConsistName(trainId) + " and " + ConsistName(change.OtherId) + " (" + by + "): " + CouplerAdapterRules.Describe(verdict) + ".");
                }
            }

            List<CouplerAdapterEndData> locked;

            // Coupled returns the ends whose adapters the coupling locked; the logging loop runs
            // after the lock is released.
            lock (adapterGate)
                locked = Adapters.Coupled(trainId, remaining, change.OtherId, ConsistCars.CoupledKeys(remaining, other, change.OtherAhead), change.Sequence, by, now);

            foreach (var item in locked)
            {
                LogAdapterLine("[Adapter] LOCKED by the coupling (" + by + "): the " + item.AdapterName + " on " + AdapterEndWords(trainId, change.Remaining, item.CarKey, item.CarRearEnd) + " holds the joint, Connected.");
            }

            // Forced, so the ends are republished even when no adapter locked.
            RefreshAdapterEnds(force: true);
        }

        /// <summary>Tells the adapter book each uncoupling's new shape, and says where each adapter landed — the lock is released, the adapter stays exactly where it is.</summary>
        private void AdaptersUncoupled(int trainId, ConsistChangeData change, long now)
        {
            List<CouplerAdapterEndData> released;

            // Both halves' car maps are passed, either possibly null; the returned list holds each
            // end whose lock the cut released.
            lock (adapterGate)
                released = Adapters.Uncoupled(trainId, change.Remaining?.CarMap, change.OtherId, change.Other?.CarMap, change.Sequence, "the uncoupling", now);

            foreach (var item in released)
            {
                // An end on the other train is described against the other half's car map, and any
                // other end against the remaining half.
                var who = item.TrainId == change.OtherId ? change.Other : change.Remaining;

                LogAdapterLine("[Adapter] UNLOCKED by the uncoupling: the " + item.AdapterName + " stays fitted to " + AdapterEndWords(item.TrainId, who, item.CarKey, item.CarRearEnd) + ", its lock released by the cut; remove it, or lock it, standing secured.");
            }

            RefreshAdapterEnds(force: true);
        }

        /// <summary>Stops every adapter step whose train no longer stands secured or has left the session, completes every step now due, advances the recouplings in preparation, refreshes their couplings and the published adapter ends. Called by the tick.</summary>
        private void TickAdapters(long now)
        {
            bool changed = false;

            // A step in hand whose train no longer stands still and secured, or has left the session, is stopped at once.
            foreach (var end in Adapters.InHand())
            {
                // A null report means the train is no longer heard from in the session.
                var who = LatestReportOf(end.TrainId);

                // A null ruling means the train still stands still and secured, so its step may go
                // on.
                var ruling = who == null ? ConsistName(end.TrainId) + " is no longer in the session" : CouplerAdapterRules.StandRefusal(PlainName(end.TrainId), who.Speed, StandsSecuredForAdapter(end.TrainId, who));

                if (ruling == null) continue;

                CouplerAdapterAction action;
                CouplerAdapterEndData stopped;

                // Stop gives the action that was in hand; None means there was nothing left to
                // stop, so nothing is logged or counted as a change.
                lock (adapterGate)
                    action = Adapters.Stop(end.TrainId, end.CarKey, end.CarRearEnd, out stopped);

                if (action == CouplerAdapterAction.None) continue;

                changed = true;

                // The tail of the message depends on the stopped action: an install leaves nothing
                // fitted, a removal leaves the adapter fitted, and otherwise the lock stays as it
                // was.
                LogAdapterLine("[Adapter] STOPPED: the " + CouplerAdapterRules.ActionText(action) + " of the " + end.AdapterName + " on " + (who == null ? "a car of " + ConsistName(end.TrainId) : AdapterEndWords(end.TrainId, who, end.CarKey, end.CarRearEnd)) + " -- " + ruling + (action == CouplerAdapterAction.Install ? " The adapter is not fitted." : action == CouplerAdapterAction.Remove ? " It stays fitted." : " Its lock is as it was."));

                // Fails the recoupling, if any, that had started this step.
                StoppedRecoupleStep(end.TrainId, end.CarKey, end.CarRearEnd, "the adapter's " + CouplerAdapterRules.ActionText(action) + " was stopped: " + ruling);
            }

            // The steps due now, done.
            List<CouplerAdapterBook.StepEvent> done;

            // Due hands back every step whose time has come by now, already completed in the book.
            lock (adapterGate)
                done = Adapters.Due(now);

            foreach (var step in done)
            {
                changed = true;

                var who = LatestReportOf(step.Adapter.TrainId);

                var end = who == null ? "a car of " + ConsistName(step.Adapter.TrainId) : AdapterEndWords(step.Adapter.TrainId, who, step.Adapter.CarKey, step.Adapter.CarRearEnd);

                LogAdapterLine("[Adapter] " + CouplerAdapterRules.DoneText(step.Action).ToUpperInvariant() + ": the " + step.Adapter.AdapterName + " on " + end + ", by " + step.Adapter.PendingBy + (step.Action == CouplerAdapterAction.Install ? " -- fitted locked; unlock it to couple." : step.Action == CouplerAdapterAction.Unlock ? " -- ready to couple." : "."));
            }

            // Each preparing recoupling is advanced once per tick; AdvancePreparation itself skips
            // those already opening valves.
            foreach (var request in Recouples.InHand().Where(x => RecoupleRules.IsPreparing(x.Status)))
            {
                AdvancePreparation(request.Serial, now);
            }

            // The published adapter ends are sent again only when a step changed.
            UpdateRecoupleCouplings();

            // changed is set only when a step was stopped or completed in this tick.
            RefreshAdapterEnds(changed);
        }

        /// <summary>The two sides of an in-hand recoupling's joint — each train's latest report and the end facing the other, or the measured ends once measured; false while either train is unheard of.</summary>
        private bool MeetingSides(RecoupleData r, out CouplingSide requester, out CouplingSide target)
        {
            // Both outs are cleared first, so a false return always leaves them null.
            requester = target = null;

            // other holds the requester's report and target2 the target's.
            var other = LatestReportOf(r.RequesterId);
            var target2 = LatestReportOf(r.TargetId);

            if (other == null || target2 == null) return false;

            bool measured;

            lock (recoupleGate)
                measured = recoupleEndsMeasured.Contains(r.Serial);

            // The ends count as measured when flagged in recoupleEndsMeasured or when a real
            // contact gap is recorded; with no measurements the NaN default leaves the flag
            // unchanged.
            measured |= !double.IsNaN(r.Measurements?.ContactGapMetres ?? double.NaN);

            // Unmeasured, each train's end is the one facing the other train by their latest
            // reports.
            var otherEnd = measured ? r.Measurements.RequesterEnd : ConsistControlRules.FacingEnd(other, target2);
            var targetEnd = measured ? r.Measurements.TargetEnd : ConsistControlRules.FacingEnd(target2, other);

            requester = SideOf(r.RequesterId, other, otherEnd);
            target = SideOf(r.TargetId, target2, targetEnd);

            // SideOf can give null, and then the sides are not usable.
            return requester != null && target != null;
        }

        /// <summary>Refreshes the planner's verdict and both end readings of each recoupling not yet coupled, announcing the recouplings if any changed.</summary>
        private void UpdateRecoupleCouplings()
        {
            bool changed = false;

            // The catalogue is read once and used for every recoupling in the pass.
            var catalogue = Adapters.Catalogue();

            foreach (var r in Recouples.InHand().Where(x => !RecoupleRules.Coupled(x.Status)))
            {
                // A recoupling with either train unheard of keeps its previous verdict.
                if (!MeetingSides(r, out var requester, out var target)) continue;

                var verdict = CouplerAdapterRules.Evaluate(requester, target, catalogue);

                var requesterRead = CouplerAdapterRules.EndStatus(requester, target, catalogue);
                var targetRead = CouplerAdapterRules.EndStatus(target, requester, catalogue);

                // A non-null return from SetCoupling is counted as a change.
                lock (recoupleGate)
                    changed |= Recouples.SetCoupling(r.Serial, verdict, requesterRead, targetRead) != null;
            }

            // Announced once after the whole pass, not once per recoupling.
            if (changed) AnnounceRecouples();
        }

        /// <summary>Advances one recoupling's preparation: reads the compatibility across the joint, then unlocks a fitted adapter, asks for or fits an arrangeable one, or opens the valves for the coupling; an incompatible joint fails it.</summary>
        private void AdvancePreparation(int serial, long now)
        {
            var r = Recouples.Get(serial);

            // OpeningValves is left out because OpenValvesForCoupling has taken the recoupling
            // over, so the valves are never set twice.
            if (r == null || !RecoupleRules.IsPreparing(r.Status) || r.Status == RecoupleStatus.OpeningValves) return;

            /* Without a report of each train the recoupling fails. */
            if (!MeetingSides(r, out var requester, out var target))
            {
                FailRecouple(serial, "Compatibility check failed: nothing has been heard of where one of the two trains stands.");
                return;
            }

            var catalogue = Adapters.Catalogue();
            var verdict = CouplerAdapterRules.Evaluate(requester, target, catalogue);
            var requesterRead = CouplerAdapterRules.EndStatus(requester, target, catalogue);
            var targetRead = CouplerAdapterRules.EndStatus(target, requester, catalogue);

            RecoupleData existing;

            // The verdict and readings are stored before any check, so even a failing recoupling
            // shows why.
            lock (recoupleGate)
                existing = Recouples.SetCoupling(serial, verdict, requesterRead, targetRead);

            if (existing != null)
            {
                Program.Logger.Info("[Adapter] Recoupling #" + serial + " COMPATIBILITY of " + ConsistName(r.RequesterId) + "'s " + (requester.End == ConsistEnd.Rear ? "rear" : "front") + " end and " + ConsistName(r.TargetId) + "'s " + (target.End == ConsistEnd.Rear ? "rear" : "front") + " end: " + CouplerAdapterRules.Describe(verdict) + ".");
                AnnounceRecouples();
            }

            // An engine refusal fails the recoupling even while an adapter step is in hand.
            if (!string.IsNullOrEmpty(verdict.EngineRefusal))
            {
                FailRecouple(serial, "Compatibility check failed: " + verdict.EngineRefusal + " Both trains stand secured.");
                return;
            }

            /* A step already in hand is left to complete. */
            if ((requester.Adapter?.Pending ?? CouplerAdapterAction.None) != CouplerAdapterAction.None
             || (target.Adapter?.Pending ?? CouplerAdapterAction.None) != CouplerAdapterAction.None) return;

            // Reached only with no step pending; the tick completes the step and the next pass
            // reads the joint again.
            if (verdict.Mechanical == MechanicalCompatibility.Incompatible)
            {
                FailRecouple(serial, "Compatibility check failed: " + verdict.Refusal + " Both trains stand secured.");
                return;
            }

            var by = "recoupling #" + serial + " (the AI's crew)";

            // An adapter already bridges the joint but the verdict still carries a refusal, so
            // that adapter is unlocked on whichever side it sits.
            if (verdict.Mechanical == MechanicalCompatibility.ViaAdapter && !string.IsNullOrEmpty(verdict.Refusal))
            {
                // AdapterOn Other means the adapter is on the target's end; any other value means
                // the requester's.
                var fitted = verdict.AdapterOn == CouplingSideKind.Other ? target : requester;

                BeginRecoupleStep(r, fitted, CouplerAdapterAction.Unlock, null, by, RecoupleStatus.UnlockingAdapter, "Unlocking the " + verdict.AdapterName + " on " + CouplerAdapterRules.EndWords(fitted.Car, fitted.CarRearEnd) + " of " + fitted.Name + ".", now);

                return;
            }

            if (verdict.Mechanical == MechanicalCompatibility.AdapterRequired)
            {
                // The crew fits only to the requester's end, so a required adapter cannot be added
                // there when one is already fitted.
                if (requester.Adapter != null)
                {
                    FailRecouple(serial, "Compatibility check failed: " + verdict.Refusal + " Both trains stand secured.");
                    return;
                }

                // May be null when the key is no longer in the catalogue; BeginRecoupleStep
                // refuses an install without a type.
                var fit = Adapters.AdapterType(verdict.AdapterKey);

                /* An adapter not yet authorized is asked for once, standing secured. */
                if (r.AdapterApproval != RecoupleAdapterApproval.Approved)
                {
                    // The request is made only once; while the recoupling awaits authorization
                    // each pass returns here.
                    if (r.Status == RecoupleStatus.AwaitingAdapter) return;

                    RecoupleData asked;

                    lock (recoupleGate)
                        asked = Recouples.MoveTo(serial, RecoupleStatus.AwaitingAdapter, RecoupleRules.AdapterRequestText(r.RequesterName, r.TargetName, verdict.AdapterName) + " " + verdict.Warning, now);

                    // A null result means the move did not happen, so nothing is logged or
                    // announced.
                    if (asked == null) return;

                    LogCritical("[Recouple] #" + serial + " ADAPTER AUTHORIZATION REQUESTED: " + RecoupleRules.AdapterRequestText(r.RequesterName, r.TargetName, verdict.AdapterName) + " " + CouplerAdapterRules.Describe(verdict) + ". Standing secured at the safety stop.");
                    AnnounceRecouples();

                    return;
                }

                /* The crew fits the authorized adapter to the requester's end. */
                BeginRecoupleStep(r, requester, CouplerAdapterAction.Install, fit, by, RecoupleStatus.InstallingAdapter, "The AI's crew fits the " + verdict.AdapterName + " to " + CouplerAdapterRules.EndWords(requester.Car, requester.CarRearEnd) + " of " + requester.Name + " (adapter authorized by " + r.AdapterApprovedBy + ").", now);

                return;
            }

            // Reached when no adapter needs unlocking or fitting, as with a direct match or an
            // adapter that carries no refusal.
            OpenValvesForCoupling(r, verdict, requester, target, now);
        }

        /// <summary>Begins a recoupling's adapter step in the adapter book, records it against the serial and moves the recoupling to the given status; a refusal fails the recoupling.</summary>
        private void BeginRecoupleStep(RecoupleData r, CouplingSide side, CouplerAdapterAction action, CouplerAdapterTypeData type, string by, RecoupleStatus status, string detail, long now)
        {
            var who = LatestReportOf(side.TrainId);

            // With no report the speed is NaN, and the stand check decides what follows from that.
            var refusal = CouplerAdapterRules.StandRefusal(side.Name, who?.Speed ?? double.NaN, StandsSecuredForAdapter(side.TrainId, who));

            // The catalogue check runs only when the stand itself is acceptable.
            if (refusal == null && action == CouplerAdapterAction.Install && type == null) refusal = "the adapter is no longer in the catalogue.";

            CouplerAdapterEndData end = null;

            if (refusal == null)
            {
                // Begin returns a refusal, or null with the begun end in the out parameter.
                lock (adapterGate)
                    refusal = Adapters.Begin(side.TrainId, side.CarKey, side.CarRearEnd, action, type, side.Profile?.Mechanical ?? string.Empty, by, CouplerAdapterRules.EndWords(side.Car, side.CarRearEnd) + " of " + side.Name, now, out end);
            }

            if (refusal != null)
            {
                FailRecouple(r.Serial, "The adapter's " + CouplerAdapterRules.ActionText(action) + " could not begin: " + refusal + " Both trains stand secured.");
                return;
            }

            // Recorded before the status move, so a stop on a later tick can find this serial
            // through StoppedRecoupleStep.
            lock (recoupleGate)
                recoupleAdapterSteps[r.Serial] = Tuple.Create(side.TrainId, side.CarKey, side.CarRearEnd);

            RecoupleData moved;

            lock (recoupleGate)
                moved = Recouples.MoveTo(r.Serial, status, detail, now);

            // The step's length in seconds from its millisecond timestamps; for example, 90000 ms
            // gives 90, printed as "90 s".
            var seconds = (end.PendingDueUnixMs - end.PendingStartedUnixMs) / 1000.0;

            LogAdapterLine("[Adapter] Recoupling #" + r.Serial + ": " + CouplerAdapterRules.ActionText(action).ToUpperInvariant() + " BEGUN by the AI's crew -- the " + end.AdapterName + " on " + CouplerAdapterRules.EndWords(side.Car, side.CarRearEnd) + " of " + side.Name + ", " + seconds.ToString("0", CultureInfo.InvariantCulture) + " s, standing secured.");

            if (moved != null) AnnounceRecouples();

            RefreshAdapterEnds(force: true);
        }

        /// <summary>Fails the in-preparation recoupling whose adapter step on the given end was stopped, with the reason.</summary>
        private void StoppedRecoupleStep(int trainId, int key, bool rearEnd, string why)
        {
            // Zero stands for no match; if several entries match, the last one enumerated wins.
            int serial = 0;

            lock (recoupleGate)
            {
                foreach (var pair in recoupleAdapterSteps)
                    if (pair.Value.Item1 == trainId && pair.Value.Item2 == key && pair.Value.Item3 == rearEnd)
                        serial = pair.Key;

                // The entry is removed so the same step cannot fail the recoupling twice.
                if (serial > 0)
                    recoupleAdapterSteps.Remove(serial);
            }

            var r = serial > 0 ? Recouples.Get(serial) : null;

            // Only a recoupling still in preparation is failed; one that has moved on is left
            // alone.
            if (r == null || !RecoupleRules.IsPreparing(r.Status)) return;

            FailRecouple(serial, "Prepare Coupling / Adapter failed: " + why + ". Both trains stand secured.");
        }

        /// <summary>Stops the adapter step a recoupling has in hand, by its serial, and logs why.</summary>
        private void StopRecoupleAdapterStep(int serial, string why)
        {
            Tuple<int, int, bool> mark;

            lock (recoupleGate)
            {
                // With no recorded step there is nothing to stop.
                if (!recoupleAdapterSteps.TryGetValue(serial, out mark)) return;

                recoupleAdapterSteps.Remove(serial);
            }

            CouplerAdapterAction stopped;

            lock (adapterGate)
                stopped = Adapters.Stop(mark.Item1, mark.Item2, mark.Item3, out _);

            // None means the step had already finished or was absent, so nothing is logged or
            // refreshed.
            if (stopped == CouplerAdapterAction.None) return;

            LogAdapterLine("[Adapter] STOPPED: recoupling #" + serial + "'s " + CouplerAdapterRules.ActionText(stopped) + " on a car end of " + ConsistName(mark.Item1) + " -- " + why + (stopped == CouplerAdapterAction.Install ? "; the adapter is not fitted." : "."));

            RefreshAdapterEnds(force: true);
        }

        /// <summary>Sets both trains' connecting end valves at the joint — open where the verdict gives pneumatic continuity, closed where not — then brackets the recoupling for the final coupling movement; a valve that cannot be set fails the recoupling.</summary>
        private void OpenValvesForCoupling(RecoupleData r, CouplingVerdictData v, CouplingSide requester, CouplingSide target, long now)
        {
            // No adapter step is left once the valves are reached, so the serial's entry is
            // dropped.
            lock (recoupleGate)
                recoupleAdapterSteps.Remove(r.Serial);

            RecoupleData prepared;

            // Moving to OpeningValves first makes later AdvancePreparation calls return early
            // while the valves are set.
            lock (recoupleGate)
                prepared = Recouples.MoveTo(r.Serial, RecoupleStatus.OpeningValves, "Compatible (" + CouplerAdapterRules.MechanicalText(v.Mechanical) + "): " + (v.Pneumatic == PneumaticCompatibility.Continuous ? "opening the connecting end valves." : "no pneumatic continuity, the valves stay closed."), now);

            // If the move did not happen, no valve is touched.
            if (prepared == null) return;

            // The valve changes are credited to the recoupling's authorizer, or to "a dispatcher"
            // when none is recorded.
            var by = (string.IsNullOrEmpty(r.AuthorizedBy) ? "a dispatcher" : r.AuthorizedBy) + " (recoupling #" + r.Serial + ")";
            // Open only with continuous pneumatics; in every other case both valves are set
            // closed.
            var open = v.Pneumatic == PneumaticCompatibility.Continuous;
            var sides = new[] { requester, target };
            var done = new List<string>();

            foreach (var side in sides)
            {
                var valve = ConsistControls.Get(side.TrainId)?.Valve(side.End);

                // A valve already in the wanted state is skipped; a missing valve reading still
                // goes to SetValve.
                if (valve != null && valve.IsOpen == open) continue;

                // The loop stops at the first refusal, so the requester's valve may already be
                // changed when the target's fails.
                var refusal = ConsistControls.SetValve(side.TrainId, side.End, open, by, now, out _);

                if (refusal != null)
                {
                    // On a refused close the words add why a closed valve is needed: an open one
                    // would vent the brake pipe.
                    var words = "The " + ConsistControlRules.ValveName(side.End).ToLowerInvariant() + " of " + side.Name + " cannot be " + (open ? "opened" : "closed") + " by the AI: " + refusal + (open ? string.Empty : " There is no pneumatic continuity (" + CouplerAdapterRules.NoContinuityWhy(v) + "), and an open valve would vent the brake pipe.");

                    LogCritical("[Recouple] #" + r.Serial + ": " + words);

                    FailRecouple(r.Serial, words + " Stopped and secured, not coupled.");

                    // Announced even on failure, since the first side's valve may already have
                    // changed.
                    AnnounceConsistControls();

                    return;
                }

                done.Add((open ? "opened" : "closed") + " the " + ConsistControlRules.ValveName(side.End).ToLowerInvariant() + " of " + ConsistName(side.TrainId));
            }

            // An empty done list means both valves already stood as wanted.
            LogAdapterLine("[Adapter] Recoupling #" + r.Serial + " VALVES: " + (open ? "pneumatic continuity across the joint: " + (done.Count == 0 ? "both connecting end valves stood open" : string.Join(" and ", done)) : "NO pneumatic continuity (" + CouplerAdapterRules.NoContinuityWhy(v) + "): the connecting end valves stay closed" + (done.Count == 0 ? string.Empty : "; " + string.Join(" and ", done))) + ". Prepared; the coupling approach next.");

            AnnounceConsistControls();

            RecoupleData bracketed;

            // The recoupling is bracketed for the final movement, capped at its coupling speed.
            lock (recoupleGate)
                bracketed = Recouples.MoveTo(r.Serial, RecoupleStatus.CreepingToContact, "Prepared: " + CouplerAdapterRules.Describe(v) + ". The final coupling movement to contact at no more than " + RecoupleRules.Mph(r.CouplingMph) + ".", now);

            if (bracketed != null) AnnounceRecouples();
        }

        /// <summary>A dispatcher's authorization of the adapter a recoupling asked for: logs it and advances the preparation at once.</summary>
        /// <returns>Null on success; otherwise the refusal's words.</returns>
        private string AuthorizeRecoupleAdapter(int serial, string by)
        {
            // Uses its own clock reading because it is called outside the tick.
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

            RecoupleData r;
            string refused;

            // AuthorizeAdapter returns null with the refusal's words when the authorization is not
            // accepted.
            lock (recoupleGate)
                r = Recouples.AuthorizeAdapter(serial, by, now, out refused);

            if (r == null)
            {
                Program.Logger.Info("[Recouple] Refused " + by + "'s adapter authorization for #" + serial + ": " + refused);

                return refused;
            }

            // The log differs by whether the recoupling was already awaiting the adapter or
            // authorized ahead of need.
            LogCritical("[Recouple] #" + serial + " ADAPTER AUTHORIZED by " + by + " at " + Clock(now) + " (" + RecoupleRules.StatusText(r.Status) + "): " + (r.Status == RecoupleStatus.AwaitingAdapter ? "the AI's crew fits it now." : "the AI's crew fits it if step 5 finds it required."));

            AnnounceRecouples();

            // Advanced at once instead of on the next tick; an awaiting recoupling goes straight
            // on to the fitting.
            AdvancePreparation(serial, now);

            return null;
        }

        /// <summary>Marks a recoupling's brake connection as verified across the joint.</summary>
        private void BrakeConnectionVerified(RecoupleData r)
        {
            // Without a stored verdict there is nothing to mark.
            if (r.Coupling == null) return;

            // Works on the result of Copy and stores it through SetCoupling, keeping both end
            // readings as they were.
            var verify = r.Coupling.Copy();

            verify.BrakeConnection = BrakeConnectionState.Verified;

            RecoupleData held;

            lock (recoupleGate)
                held = Recouples.SetCoupling(r.Serial, verify, r.RequesterEndStatus, r.TargetEndStatus);

            // A null result means nothing was stored, so nothing is logged.
            if (held != null)
            {
                Program.Logger.Info("[Adapter] Recoupling #" + r.Serial + ": brake connection VERIFIED across the joint by the brake validation.");
            }
        }

        /// <summary>Marks both read ends of a recoupling's joint as connected.</summary>
        private void RecoupleEndsConnected(RecoupleData r)
        {
            // With no readings at all there is nothing to mark.
            if (r.RequesterEndStatus == null && r.TargetEndStatus == null) return;

            var requesterRead = r.RequesterEndStatus?.Copy();
            var targetRead = r.TargetEndStatus?.Copy();

            // Each reading is updated on its own; a missing one is skipped and the other is still
            // marked.
            foreach (var read in new[] { requesterRead, targetRead })
            {
                if (read == null) continue;

                read.Connection = EndConnectionStatus.Connected;
                // Clears any blocking reason now that the ends are joined.
                read.Blocked = string.Empty;

                // An adapter ready to couple reads locked once coupled.
                if (read.Adapter == CouplerAdapterDisplay.Installed) read.Lock = CouplerAdapterLockDisplay.Locked;
            }

            // The result is not checked and nothing is announced here.
            lock (recoupleGate)
                Recouples.SetCoupling(r.Serial, r.Coupling, requesterRead, targetRead);
        }

        /// <summary>An admitted recoupling request's two trains' couplers and adapters read by the planner's own rule book, kept as the request's coupling verdict.</summary>
        private void RecoupleCouplersOf(RecoupleRequestFacts facts)
        {
            var requesterFolder = facts.RequesterFolder;
            var targetFolder = facts.TargetFolder;

            // These sides carry only the id, name, folder and the profile ProfileOf gives for that
            // folder; there is no report, car, end or fitted adapter.
            var requester = new CouplingSide { TrainId = facts.Request.RequesterId, Name = facts.RequesterName, Folder = requesterFolder, Profile = Adapters.ProfileOf(requesterFolder) };
            var target = new CouplingSide { TrainId = facts.Request.TargetId, Name = facts.TargetName, Folder = targetFolder, Profile = Adapters.ProfileOf(targetFolder) };

            // The verdict is kept on the facts as the request's coupling reading.
            facts.Coupling = CouplerAdapterRules.Evaluate(requester, target, Adapters.Catalogue());
        }
    }
}
