using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Multiplayer;
using Multiplayer.Data;

namespace Server.Multiplayer
{
    /// The Consist Operation service, in the dispatcher's game.  It drives OPERATIONS step by
    /// step and gives every leg its orders through the AI service's dispatcher authority, so a
    /// train in an operation is driven exactly like any AI train.
    internal partial class Server
    {
        /// <summary>
        /// Puts back what a dropped bypass request took: a granted one for the current step is
        /// restored, a still-open one is dropped with its owner.
        /// </summary>
        private void RestoreBypassRequest(ConsistOperationData op, ConsistStepData s, long now)
        {
            lock (operationGate)
            {
                ConsistOperations.Change(op.Serial, o =>
                {
                    foreach (ConsistRequestData request in o.Requests.Where(r => r.Kind == ConsistRequestKind.SignalBypass
                        && r.Step == o.StepIndex && ConsistOperationRules.Open(r.State)))
                    {
                        request.State = request.State == ConsistRequestState.Granted
                            ? ConsistRequestState.Restored : ConsistRequestState.Withdrawn;
                        request.RestoredUnixMs = now;
                    }
                    return null;
                }, out _);
            }
        }

        /// <summary>
        /// Raises a request this game works out for itself -- right of way across another
        /// operation's route, say -- and notes it on the operation as asked.
        /// </summary>
        private void RaiseRequest(int serial, ConsistRequestData request, long now)
        {
            ConsistOperationData changed;
            lock (operationGate)
            {
                changed = ConsistOperations.Change(serial, op =>
                {
                    if (op.Requests.Count >= ConsistOperationRules.MaximumRequests)
                    {
                        return "full";
                    }
                    ConsistRequestData copy = request.Copy();
                    copy.Id = op.Requests.Count == 0 ? 1 : op.Requests.Max(r => r.Id) + 1;
                    copy.State = ConsistRequestState.Requested;
                    copy.RequestedUnixMs = now;
                    op.Requests.Add(copy);
                    ConsistOperationBook.Note(op, "Asks: " + ConsistOperationRules.RequestWords(copy) + ".", now);
                    return null;
                }, out _);
            }
            if (changed == null)
            {
                return;
            }
            LogCritical("[ConsistOp] #" + serial + " REQUEST: " + changed.Detail);
            AnnounceConsistOperations();
        }

        /// <summary>
        /// Drives a step's move leg by leg: verifies each leg at the moment it is given, gives
        /// the train the leg's journey through the dispatcher authority exactly as an AI order
        /// would be given, then watches it to its end.
        /// </summary>
        private void DriveMove(ConsistOperationData op, ConsistStepData s, long now)
        {
            if (s.Leg >= s.Legs.Count)
            {
                StepDone(op.Serial, "Made: " + ConsistName(op.TrainId) + " stands at "
                    + ConsistOperationRules.Metres(s.Position) + " on Track " + s.Rail + ".", now);
                return;
            }
            ConsistLegData leg = s.Legs[s.Leg];
            TrainData report = LatestReportOf(op.TrainId);
            if (report == null)
            {
                return;
            }
            if (leg.Status == ConsistStepStatus.Running)
            {
                WatchLeg(op, s, leg, report, now);
                return;
            }
            if (Math.Abs(report.Speed) >= ConsistOperationRules.StandingSpeed)
            {
                return;
            }
            // It stands with no leg in hand: verify afresh, then give the move (a first leg,
            // or the next after the last made one).
            string blocked = LegBlocked(op, s.Leg, leg, report, now, out AiCommandData route);
            if (blocked != null)
            {
                Wait(op.Serial, blocked, now);
                return;
            }
            if (AiOrders.Get(op.TrainId) is AiOrdersData held && held.Hold != AiHoldKind.None)
            {
                AiOrdersData released = AiOrders.Apply(new AiCommandData
                    { TrainId = op.TrainId, Kind = AiCommandKind.ReleaseHold, DispatcherName = ActorOf(op) },
                    AiTrainKindOf(op.TrainId), now, out string releaseRefusal);
                if (released != null)
                {
                    AnnounceAiOrders(released);
                }
                else
                {
                    Program.Logger.Info("[ConsistOp] #" + op.Serial + ": " + ConsistName(op.TrainId)
                        + "'s hold could not be released for its move: " + releaseRefusal);
                }
            }
            AiOrdersData given = AiOrders.Apply(route, AiTrainKindOf(op.TrainId), now, out string reason);
            if (given == null)
            {
                Wait(op.Serial, "Leg " + (s.Leg + 1) + " of step " + (op.StepIndex + 1)
                    + " was not taken on the train's orders: " + reason + " Reroute it, or cancel.", now);
                return;
            }
            AnnounceAiOrders(given);
            ApplyJourneyActions(op.TrainId);
            int legIndex = s.Leg;
            SetLink(op.Serial, op.StepIndex, x =>
            {
                x.Status = ConsistStepStatus.Running;
                x.Legs[legIndex].Status = ConsistStepStatus.Running;
                x.Legs[legIndex].StartedUnixMs = now;
                x.Detail = "Leg " + (legIndex + 1) + " of " + x.Legs.Count + ": "
                    + (string.IsNullOrEmpty(leg.Label) ? AiJourneys.Describe(route.Journey) : leg.Label) + ".";
            });
            if (op.Status == ConsistOperationStatus.Held)
            {
                Unwait(op.Serial, "Verified at the moment of the move: leg " + (legIndex + 1) + " of step "
                    + (op.StepIndex + 1) + " given.", now);
            }
            string granted = string.Join(", ", op.Requests.Where(r => r.Step == op.StepIndex
                && r.Leg == legIndex && r.State == ConsistRequestState.Granted)
                .Select(r => "request " + r.Id + " (" + ConsistOperationRules.RequestKindText(r.Kind).ToLowerInvariant() + ", " + r.By + ")"));
            LogCritical("[ConsistOp] #" + op.Serial + " step " + (op.StepIndex + 1) + " LEG " + (legIndex + 1) + " of "
                + s.Legs.Count + " GIVEN at " + Clock(now) + ": " + leg.Label + " -- "
                + (route.Kind == AiCommandKind.SetAiPath ? AiPaths.Describe(route.Journey) : AiJourneys.Describe(route.Journey))
                + ", from its leading end at " + ConsistOperationRules.Metres(LeadingEnd(report, route.Journey.RunsDown))
                + " on Track " + report.FrontRail + (leg.Reverses ? ", turning round" : string.Empty) + ". "
                + "Verified at the moment of the move" + (granted.Length > 0 ? ": " + granted : ": nothing to grant")
                + "; the train " + Metres(report.ConsistLength)
                + (leg.Fit != null ? ", the room where it ends " + Metres(ConsistFit.Room(leg.Fit)) : string.Empty) + ".");
            AnnounceConsistOperations();
        }

        /// Why a move cannot be given whole from where its train stands, or null.  Every
        /// condition is verified now -- at the moment of the move, not only when it begins.
        private string LegBlocked(ConsistOperationData op, int legIndex,
            ConsistLegData leg, TrainData report, long now, out AiCommandData route)
        {
            route = null;
            int step = op.StepIndex;
            // Track 0 protection asked for this leg must be granted before it moves.
            string legWords = "Leg " + (legIndex + 1) + " of step " + (step + 1);
            foreach (ConsistRequestData track0 in op.Requests.Where(r => r.Kind == ConsistRequestKind.Track0Protection
                && r.Step == step && r.Leg == legIndex))
            {
                if (track0.State != ConsistRequestState.Granted)
                {
                    return legWords + " needs Track 0 protection: " + ConsistOperationRules.RequestWords(track0)
                        + " is " + ConsistOperationRules.RequestStateText(track0.State).ToLowerInvariant()
                        + ". Set protection or hold players' trains, and grant it; until then it holds short.";
                }
            }
            AiOrdersData orders = AiOrders.Get(op.TrainId);
            bool continuing = orders?.Journey != null;
            route = leg.Route.Copy();
            route.TrainId = op.TrainId;
            route.CommandId = 0;
            route.DispatcherName = ActorOf(op);
            route.Kind = continuing ? AiCommandKind.SetJourney : AiCommandKind.SetAiPath;
            route.Journey.End = AiJourneyEnd.HoldForDispatcher;
            if (continuing)
            {
                route.Journey.TfoId = orders.Journey.TfoId;
                if (string.IsNullOrEmpty(route.Journey.Name))
                {
                    route.Journey.Name = orders.Journey.Name ?? string.Empty;
                }
            }
            else
            {
                route.Journey.TfoId = AiPaths.IdOf(op.TrainId);
            }
            // The leading end in the running direction of the orders; the spans and
            // protections below are measured from it.
            double leading = LeadingEnd(report, route.Journey.RunsDown);
            // The spans the journey would pass over, against every other operation's claim;
            // the operation's own trains, and those split off by its steps, never conflict.
            HashSet<int> moving = new HashSet<int>(ConsistOperationBook.TrainsOf(op));
            foreach (ConsistStepData split in op.Steps.Where(x => x.SeparatedId >= 0))
            {
                moving.Add(split.SeparatedId);
            }
            List<ConsistRailSpan> withdrawn = ConsistRightOfWay.SpansOf(route.Journey, leading,
                    TrackConnectionSet?.Connections);
            foreach (ConsistRightOfWayClaim claim in RightOfWayClaims(moving))
            {
                if (ConsistRightOfWay.Conflict(withdrawn, new[] { claim }, moving) == null)
                {
                    continue;
                }
                ConsistRequestData held = op.Requests.FirstOrDefault(r => r.Kind == ConsistRequestKind.RightOfWay
                    && r.Step == step && r.Leg == legIndex && r.OtherTrainId == claim.TrainId
                    && ConsistOperationRules.Open(r.State));
                if (held == null || held.State != ConsistRequestState.Granted)
                {
                    if (held == null)
                    {
                        // Asked once: it sleeps beside the operation until a dispatcher
                        // answers it, and the block re-verifies when it is granted.
                        RaiseRequest(op.Serial, RightOfWayRequest(claim, step, legIndex), now);
                        return legWords + ": " + ConsistRightOfWay.Words(claim)
                            + " Authorize the right of way for this move, reroute it, or cancel; until then it holds short.";
                    }
                    return legWords + ": " + ConsistRightOfWay.Words(claim) + " Request " + held.Id + " is "
                        + ConsistOperationRules.RequestStateText(held.State).ToLowerInvariant()
                        + "; until it is authorized it holds short.";
                }
            }
            string fit = ConsistFit.RefusalNow(leg.Fit, report.ConsistLength);
            if (fit != null)
            {
                return legWords + ": " + fit + " Reroute it.";
            }
            string refusal = continuing ? JourneyRefusal(op.TrainId, route.Journey, true)
                : (AiPaths.Refusal(route.Journey) ?? AiPathRefusal(op.TrainId, route.Journey));
            if (refusal != null)
            {
                return legWords + " cannot be given from where the train stands: " + refusal + " Reroute it from there.";
            }
            // Granted Track 0 protection with signals becomes journey protections, numbered
            // from 901, triggered just ahead of the leading end and released past both the
            // request's range and the leg's end.
            int added = 900;
            foreach (ConsistRequestData request in op.Requests.Where(r => r.Kind == ConsistRequestKind.Track0Protection
                && r.Step == step && r.Leg == legIndex && r.State == ConsistRequestState.Granted
                && r.Mode == ConsistProtectionMode.Signals && r.Signals.Count > 0))
            {
                bool down = route.Journey.RunsDown;
                double trigger = down ? leading - 1d : leading + 1d;
                double release = down
                    ? Math.Min(request.Low, leg.ToPosition) - 1d
                    : Math.Max(request.High, leg.ToPosition) + 1d;
                route.Journey.Protections.Add(new AiJourneyProtectionData
                {
                    Id = ++added,
                    Label = OpName(op.Serial) + " request " + request.Id,
                    TriggerPosition = trigger,
                    ReleasePosition = release,
                    Signals = request.Signals.Select(x => new ProtectionSignalData
                    {
                        Section = x.Section,
                        Position = x.Position,
                        Aspect = x.Aspect,
                        Extended = x.Extended,
                        Role = ProtectionRole.Permissive
                    }).ToList()
                });
            }
            // The journey must be able to hold the protections it was given.
            string ackClash = AiJourneys.ProtectionRefusal(route.Journey);
            if (ackClash != null)
            {
                return legWords + ": the protection it was granted cannot be held as asked: " + ackClash;
            }
            return null;
        }

        /// The leading end of the CONSIST on a route: ahead of the front end ordinarily,
        /// behind it of a train running backwards (whose rear end leads) -- the position the
        /// journey is measured in and manoeuvres end at.
        private static double LeadingEnd(TrainData report, bool runsDown)
        {
            double front = report.Position + report.FrontOverhang;
            return runsDown ? front - report.ConsistLength : front;
        }

        /// Watches a leg on its journey, and marks it made once the train has stood at its end for a moment.
        private void WatchLeg(ConsistOperationData op, ConsistStepData s, ConsistLegData leg, TrainData report, long now)
        {
            AiOrdersData orders = AiOrders.Get(op.TrainId);
            bool done = AiPaths.Active(orders) == null || AiJourneys.IsFinished(orders) || AiPaths.IsFinished(orders);
            // The end that leads on this leg is the one its stop is judged by.
            double leading = LeadingEnd(report, leg.RunsDown);
            bool stopped = Math.Abs(report.Speed) < ConsistOperationRules.StandingSpeed;
            bool atEnd = report.FrontRail == leg.ToRail && Math.Abs(leading - leg.ToPosition) <= ConsistOperationRules.StandWithinMetres;
            if (!stopped || !atEnd || !done)
            {
                legStoodSince.Remove(op.Serial);
                if (stopped && Math.Abs(leading - leg.FromPosition) < 2d
                    && now - leg.StartedUnixMs > ConsistOperationRules.LegTakeUpWithinMs)
                {
                    Wait(op.Serial, "Leg " + (s.Leg + 1) + " of step " + (op.StepIndex + 1)
                        + " has not set off in 120 s: "
                        + AiJourneys.Progress(orders)
                        + ". Look at the train, then hold, reroute or cancel.", now);
                }
                return;
            }
            if (!legStoodSince.TryGetValue(op.Serial, out long settled))
            {
                legStoodSince[op.Serial] = now;
                return;
            }
            if (now - settled < 3000d)
            {
                return;
            }
            legStoodSince.Remove(op.Serial);
            int legIndex = s.Leg;
            bool last = legIndex + 1 >= s.Legs.Count;
            ConsistOperationData changed;
            lock (operationGate)
            {
                changed = ConsistOperations.Change(op.Serial, o =>
                {
                    ConsistStepData live = o.Steps[o.StepIndex];
                    live.Legs[legIndex].Status = ConsistStepStatus.Done;
                    live.Legs[legIndex].DoneUnixMs = now;
                    live.Leg = legIndex + 1;
                    if (leg.ToRail != 0)
                    {
                        // A leg that ends off Track 0 restores the requests granted for it.
                        foreach (ConsistRequestData request in o.Requests.Where(r => r.Step == o.StepIndex
                            && r.Leg == legIndex && r.State == ConsistRequestState.Granted))
                        {
                            request.State = ConsistRequestState.Restored;
                            request.RestoredUnixMs = now;
                        }
                    }
                    ConsistOperationBook.Note(o, "Leg " + (legIndex + 1) + " of " + live.Legs.Count + " made: "
                        + ConsistName(op.TrainId) + " stands with its leading end at "
                        + ConsistOperationRules.Metres(leading) + " on Track " + report.FrontRail + (last
                        ? "."
                        : "; the next leg is verified before it is given."), now);
                    return null;
                }, out _);
            }
            if (changed == null)
            {
                return;
            }
            LogCritical("[ConsistOp] #" + op.Serial + " step " + (op.StepIndex + 1) + " LEG " + (legIndex + 1)
                + " MADE at " + Clock(now) + ": " + ConsistName(op.TrainId) + " stands at " + ConsistOperationRules.Metres(leading)
                + " on Track " + report.FrontRail + " (" + Metres(Math.Abs(leading - leg.ToPosition)) + " from its stop), "
                + Metres(report.ConsistLength) + ", after "
                + ((now - leg.StartedUnixMs) / 1000.0).ToString("0", CultureInfo.InvariantCulture) + " s.");
            if (leg.ToRail != 0)
            {
                // The reservations held for this leg are released once it is made.
                ReleaseOperationReservations(changed, ActorOf(changed), op.StepIndex, legIndex);
            }
            AnnounceConsistOperations();
        }

        /// Drives a step in its hold: hold where it stands, then -- after its time -- finish the step.
        private void DriveHold(ConsistOperationData op, ConsistStepData s, long now)
        {
            if (s.Status == ConsistStepStatus.Pending || s.Status == ConsistStepStatus.Waiting)
            {
                // First time in: hold the train where it stands and set how long the step lasts.
                string held = HoldWhereItStands(op.TrainId, LatestReportOf(op.TrainId), ActorOf(op),
                    OpName(op.Serial) + ": hold step");
                SetLink(op.Serial, op.StepIndex, x =>
                {
                    x.Status = ConsistStepStatus.Running;
                    x.Detail = held == null
                        ? "Held where it stands" + (s.HoldSeconds > 0
                            ? " for " + s.HoldSeconds.ToString("0", CultureInfo.InvariantCulture) + " s."
                            : " until a dispatcher resumes it.")
                        : "Could not be held: " + held;
                });
                lock (operationGate)
                {
                    holdStepUntil[op.Serial] = s.HoldSeconds > 0 ? now + (long)(s.HoldSeconds * 1000.0) : long.MaxValue;
                }
                if (s.HoldSeconds <= 0)
                {
                    lock (operationGate)
                    {
                        ConsistOperations.Hold(op.Serial, ActorOf(op) + " (the operation's Hold step)", false, now, out _);
                    }
                    LogCritical("[ConsistOp] #" + op.Serial + " step " + (op.StepIndex + 1)
                        + ": held where it stands until a dispatcher resumes it.");
                }
                AnnounceConsistOperations();
                return;
            }
            long until;
            lock (operationGate)
            {
                if (!holdStepUntil.TryGetValue(op.Serial, out until))
                {
                    holdStepUntil[op.Serial] = until = now;
                }
            }
            if (now >= until)
            {
                StepDone(op.Serial, "Held for " + s.HoldSeconds.ToString("0", CultureInfo.InvariantCulture) + " s.", now);
            }
        }

        /// <summary>
        /// Finishes the current step -- idempotent, so a step finished while its control's own
        /// consequences are still running is not finished twice.
        /// </summary>
        private void StepDone(int serial, string detail, long now)
        {
            ConsistOperationData done;
            lock (operationGate)
            {
                done = ConsistOperations.Change(serial, op =>
                {
                    ConsistStepData step = op.Current;
                    if (step == null || step.Status == ConsistStepStatus.Done)
                    {
                        return "done";
                    }
                    step.Status = ConsistStepStatus.Done;
                    step.DoneUnixMs = now;
                    step.Detail = detail;
                    int was = op.StepIndex;
                    op.StepIndex++;
                    if (op.Status == ConsistOperationStatus.Held)
                    {
                        op.Status = ConsistOperationStatus.Running;
                    }
                    ConsistOperationBook.Note(op, "Step " + (was + 1) + " of " + op.Steps.Count + " done: " + detail
                        + (op.StepIndex < op.Steps.Count
                            ? (op.Status == ConsistOperationStatus.Paused
                                ? " Paused: the next waits for Resume."
                                : " Next: " + ConsistOperationRules.StepWords(op.Steps[op.StepIndex], op.StepIndex) + ".")
                            : string.Empty), now);
                    return null;
                }, out _);
                // The finished step's sleep persists into the next hold step state otherwise.
                holdStepUntil.Remove(serial);
                recoupleFailingSince.Remove(serial);
                legStoodSince.Remove(serial);
            }
            if (done == null)
            {
                return;
            }
            LogCritical("[ConsistOp] #" + serial + " STEP " + done.StepIndex + " DONE at " + Clock(now) + ": " + detail
                + " (" + Math.Round(100 * ConsistOperationRules.Progress(done)) + "% of the operation).");
            AnnounceConsistOperations();
        }

        /// Whether the operation's last step recoupled its cars onto a player's train that is
        /// no longer held.
        private bool TakenInByPlayer(ConsistOperationData op)
        {
            ConsistStepData last = op.Steps.LastOrDefault();
            if (last == null || last.Kind != ConsistStepKind.Recouple || last.RecoupleSerial <= 0
                || HeldTrains.Get(last.TargetId) != null)
            {
                return false;
            }
            RecoupleData couple = Recouples.Get(last.RecoupleSerial);
            return couple != null && couple.TargetKind == RecoupleTargetKind.Player
                && (RecoupleRules.Coupled(couple.Status) || couple.Status == RecoupleStatus.HandingOver);
        }

        /// Completes the operation once the control after it is on, and logs its final movement authority.
        private void FinishOperation(ConsistOperationData op, long now)
        {
            string done;
            string failure = HeldTrains.Get(op.TrainId) == null && TakenInByPlayer(op)
                ? HandedToPlayer(op, out done)
                : OperationControlOn(op, out done);
            if (failure != null)
            {
                FailOperation(op.Serial, "The control after the operation could not be put on: " + failure, true);
                return;
            }
            // The protection the operation set is restored; its words go on the log.
            string restored = RestoreOperationProtection(op, ActorOf(op));
            ConsistOperationData record;
            lock (operationGate)
            {
                record = ConsistOperations.Complete(op.Serial, "Completed: " + done + ".", now);
            }
            if (record == null)
            {
                return;
            }
            LogCritical("[ConsistOp] #" + op.Serial + " COMPLETED at " + Clock(now) + ": "
                + ConsistOperationRules.Describe(record, ConsistName(record.TrainId)) + ". FINAL MOVEMENT AUTHORITY: " + done + "." + restored);
            EndedOperation(op.Serial);
            AnnounceConsistOperations();
        }

        /// The last step handed the train to the player with the operation's cars: nothing is
        /// left for the AI to drive.
        private string HandedToPlayer(ConsistOperationData op, out string done)
        {
            int taker = op.Steps.Last().TargetId;
            done = PlainName(taker) + " is the player's again with the operation's cars, with full "
                + "controls in their own game; the AI has nothing left to drive";
            return null;
        }
    }
}
