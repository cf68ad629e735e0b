using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Multiplayer;
using Multiplayer.Data;
using OpenBveApi.Routes;
using OpenBveApi.Runtime;
using Server.Multiplayer;

namespace Server.Multiplayer
{
    internal partial class Server
    {
        /// <summary>
        /// Puts a recoupled train under the control chosen for it: held where it coupled, run as a TFO or an
        /// AI-TFO, or left on its own orders. Returns the refusal, or null, and says in done what was done.
        /// </summary>
        private string RecoupleControlOn(RecoupleData r, out string done)
        {
            int requester = r.RequesterId;
            string name = PlainName(requester);
            AiOrdersData prior = AiOrders.Get(requester);
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            switch(r.PostControl)
            {
                case RecouplePostControl.Hold:
                    string home = HoldWhereItStands(requester, LatestReportOf(requester), r.AuthorizedBy, "Recoupling #" + r.Serial + ": held");
                    done = name + " is held where it coupled (Hold)";
                    return home;
                case RecouplePostControl.Tfo:
                    AiCommandData plan = RouteFor(r.PostRoute, requester, TakeoverMode.TakeOver);
                    if(plan?.Journey == null)
                    {
                        done = string.Empty;
                        return "TFO control needs a route.";
                    }
                    plan.Journey.TfoId = prior?.Journey?.TfoId ?? plan.Journey.TfoId;
                    if(string.IsNullOrEmpty(plan.Journey.Name)) plan.Journey.Name = prior?.Journey?.Name ?? string.Empty;
                    plan.DispatcherName = r.AuthorizedBy;
                    string flaw = JourneyRefusal(requester, plan.Journey, true);
                    if(flaw != null)
                    {
                        done = string.Empty;
                        return flaw;
                    }
                    string lost;
                    AiOrdersData applied = AiOrders.Apply(plan, AiTrainKindOf(requester), now, out lost);
                    if(applied == null)
                    {
                        done = string.Empty;
                        return lost;
                    }
                    AnnounceAiOrders(applied);
                    ApplyJourneyActions(requester);
                    done = name + " runs " + AiJourneys.Describe(applied.Journey) + " as a TFO";
                    return null;
                case RecouplePostControl.AiTfo:
                    AiCommandData ai = RouteFor(r.PostRoute, requester, TakeoverMode.AiTfo);
                    if(ai?.Journey == null)
                    {
                        done = string.Empty;
                        return "AI-TFO control needs a route.";
                    }
                    ai.DispatcherName = r.AuthorizedBy;
                    string flawAi = AiPaths.Refusal(ai.Journey) ?? AiPathRefusal(requester, ai.Journey);
                    if(flawAi != null)
                    {
                        done = string.Empty;
                        return flawAi;
                    }
                    string lostAi;
                    AiOrdersData appliedAi = AiOrders.Apply(ai, AiTrainKindOf(requester), now, out lostAi);
                    if(appliedAi == null)
                    {
                        done = string.Empty;
                        return lostAi;
                    }
                    AnnounceAiOrders(appliedAi);
                    ApplyJourneyActions(requester);
                    done = name + " runs a " + AiPaths.Describe(appliedAi.AiPath) + " as an AI-TFO";
                    return null;
                default:
                    done = name + " goes on under its own orders (AI, continue)";
                    return null;
            }
        }

        /// <summary>
        /// Settles a failed recoupling: the train is held where it stands when it was still uncoupling, its
        /// signal protection is restored and its adapter step is stopped.
        /// </summary>
        private void FailedRecouple(RecoupleData failed, long now)
        {
            bool uncoupling = !RecoupleRules.Coupled(failed.History.Count > 1 ? failed.History[failed.History.Count - 2].Status : RecoupleStatus.Completed);
            if(uncoupling && HeldTrains.Get(failed.RequesterId) != null)
            {
                string failure = HoldWhereItStands(failed.RequesterId, LatestReportOf(failed.RequesterId), failed.AuthorizedBy, "Recoupling #" + failed.Serial + " failed: held");
                if(failure != null) Program.Logger.Info($"[Recouple] #{failed.Serial}: {ConsistName(failed.RequesterId)} could not be held on its orders: {failure}");
            }
            RestoreRecoupleBypass(failed, now, "the recoupling failed");
            StopRecoupleAdapterStep(failed.Serial, "the recoupling failed");
        }

        /// <summary>
        /// Records a recoupling having failed, says so loudly so that a dispatcher takes it in hand, settles
        /// it and announces the register.
        /// </summary>
        private void FailRecouple(int serial, string reason)
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            RecoupleData failed;
            lock(recoupleGate) failed = Recouples.Fail(serial, reason, now);
            if(failed == null) return;
            LogCritical($"[Recouple] #{failed.Serial} FAILED for {ConsistName(failed.RequesterId)} and {ConsistName(failed.TargetId)} at {Clock(now)}: {failed.Reason} " +
                        "Stopped and secured; a dispatcher is needed.");
            FailedRecouple(failed, now);
            AnnounceRecouples();
        }

        /// <summary>
        /// Records a recoupling that has ended: its signal protection is restored, its adapter step stopped,
        /// its sections released, and a train moved for it is pinned back to the client it was with.
        /// </summary>
        private void EndedRecouple(RecoupleData r, long now)
        {
            RestoreRecoupleBypass(r, now, "the recoupling is " + RecoupleRules.StatusText(r.Status).ToLowerInvariant());
            StopRecoupleAdapterStep(r.Serial, "the recoupling is " + RecoupleRules.StatusText(r.Status).ToLowerInvariant());
            SectionsRecoupleEnded(r, now);
            KeyValuePair<int, int> moved;
            bool wasMoved;
            lock(recoupleGate) { wasMoved = recoupleMoves.TryGetValue(r.Serial, out moved); recoupleMoves.Remove(r.Serial); recoupleValvesOpened.Remove(r.Serial); recoupleEndsMeasured.Remove(r.Serial); }
            if(!wasMoved || HeldTrains.Get(moved.Key) == null) return;
            HeldTrain back = HeldTrains.Pin(moved.Key, moved.Value, DrivingOperatorIds(-1));
            if(back == null) return;
            AnnounceHeldTrain(back);
            Program.Logger.Info($"[Recouple] #{r.Serial}: {ConsistName(moved.Key)}, moved for the coupling that never was, is pinned as it was before (client {moved.Value}); " + $"hosted by client {back.HostId}.");
        }

        /// <summary>
        /// Puts a recoupling's signal protection back, and says so loudly, naming what was done under the
        /// one permission that allowed it. Does nothing when there is no bypass to restore.
        /// </summary>
        private void RestoreRecoupleBypass(RecoupleData r, long now, string why)
        {
            RecoupleData restored;
            lock(recoupleGate) restored = Recouples.RestoreBypass(r.Serial, now);
            if(restored == null) return;
            LogCritical($"[Recouple] #{restored.Serial} SIGNAL PROTECTION RESTORED at {Clock(now)} ({why}): the bypass {restored.BypassBy} authorized for {ConsistName(restored.RequesterId)} " +
                         (restored.BypassUsed ? $"was used at section {restored.BypassSection} ({restored.BypassSignalPosition.ToString("0", CultureInfo.InvariantCulture)} m) and" : "was never used, and") +
                         " is withdrawn: every signal protects its block again for it.");
        }

        /// <summary>
        /// Works on every recoupling still in hand: one that has run out of time or lost one of its trains
        /// fails, and one whose train is hosted by another client now is carried on by that client.
        /// </summary>
        private void TickRecouples(long now)
        {
            foreach(KeyValuePair<RecoupleData, string> overdue in Recouples.Expired(now)) FailRecouple(overdue.Key.Serial, overdue.Value);
            foreach(RecoupleData r in Recouples.InHand())
            {
                HeldTrain held = HeldTrains.Get(r.RequesterId);
                bool finishing = RecoupleRules.Coupled(r.Status);
                if(held == null && !(finishing && r.TargetKind == RecoupleTargetKind.Player))
                {
                    FailRecouple(r.Serial, ConsistName(r.RequesterId) + " is no longer in the session.");
                    continue;
                }
                if(r.TargetKind == RecoupleTargetKind.Player ? PlayerConnection(r.TargetId) == null : HeldTrains.Get(r.TargetId) == null && !finishing) FailRecouple(r.Serial, ConsistName(r.TargetId) + " is no longer in the session" + (r.TargetKind == RecoupleTargetKind.Player ? ": its player left." : "."));
                else if(RecoupleRules.Before(r.Status, RecoupleStatus.BrakeValidation) && held != null && held.HostId >= 0 && held.HostId != r.HostId)
                {
                    RecoupleData taken;
                    lock(recoupleGate) taken = Recouples.Rehost(r.Serial, held.HostId, -1);
                    if(taken != null)
                    {
                        Program.Logger.Info($"[Recouple] #{taken.Serial}: {ConsistName(taken.RequesterId)} is hosted by client {held.HostId} now; it carries the recoupling on from " +
                                            RecoupleRules.StatusText(taken.Status) + ".");
                        AnnounceRecouples();
                    }
                }
            }
        }

        /// <summary>
        /// The conditions as words, each with its own account; empty when neither side has been reported
        /// yet.
        /// </summary>
        private static string ConditionsWords(RecoupleData r)
        {
            return string.Join("; ", (r.Conditions ?? new List<RecoupleConditionData>()).Where(c => c != null).Select(c => RecoupleRules.ConditionText(c.Kind) + " " + (c.State == RecoupleConditionState.Met ? "OK" : c.State == RecoupleConditionState.NotMet ? "FAILED" : "?") + (string.IsNullOrEmpty(c.Detail) ? string.Empty : " (" + c.Detail + ")")));
        }

        /// <summary>
        /// The gap and the requester's speed on the approach, when they have been measured.
        /// </summary>
        private static string Figures(RecoupleData r)
        {
            return double.IsNaN(r.DistanceMetres) ? string.Empty : " (gap " + r.DistanceMetres.ToString("0.0", CultureInfo.InvariantCulture) + " m, " + r.RequesterSpeedKph.ToString("0.0", CultureInfo.InvariantCulture) + " km/h)";
        }

        /// <summary>
        /// The pipe around the joint before and after, every car's pipe across the two trains, and the
        /// lowest cylinder-to-service ratio seen among the cylinders measured.
        /// </summary>
        private static string BrakeWords(RecoupleData r)
        {
            RecoupleMeasurementsData m = r.Measurements ?? new RecoupleMeasurementsData();
            return "brake pipe at the joint " + RecoupleRules.Kpa(m.PipeRequesterBeforeKpa * 1000d) + " / " + RecoupleRules.Kpa(m.PipeTargetBeforeKpa * 1000d) + " before, " + RecoupleRules.Kpa(m.PipeRequesterAfterKpa * 1000d) + " / " + RecoupleRules.Kpa(m.PipeTargetAfterKpa * 1000d) + " after (requester / target), " + RecoupleRules.Kpa(m.PipeSpreadKpa * 1000d) + " across the train, every cylinder at " + (double.IsNaN(m.CylinderLowestRatio) ? "?" : (m.CylinderLowestRatio * 100d).ToString("0", CultureInfo.InvariantCulture)) + "% or more of service";
        }

        /// <summary>
        /// The tug: the notch held, how long, the movement, the joint at its narrowest and widest, the
        /// coupler at its narrowest and widest, and the cars in one train at the end.
        /// </summary>
        private static string TugWords(RecoupleData r)
        {
            RecoupleMeasurementsData m = r.Measurements ?? new RecoupleMeasurementsData();
            return "notch " + m.TugNotch + " for " + (double.IsNaN(m.TugSeconds) ? "?" : m.TugSeconds.ToString("0.0", CultureInfo.InvariantCulture)) + " s against the service brake, moved " + RecoupleRules.Metres(m.TugMovementMetres) + ", the joint " + RecoupleRules.Metres(m.TugGapMinMetres) + " to " + RecoupleRules.Metres(m.TugGapMaxMetres) + " (coupler " + RecoupleRules.Metres(m.CouplerMinMetres) + " to " + RecoupleRules.Metres(m.CouplerMaxMetres) + "), " + m.CombinedCars + " pieces one train";
        }

        /// <summary>
        /// The register of consist operations, to be put on a dispatcher's screen.
        /// </summary>
        public Packet ConsistOperationsPacket()
        {
            return PacketBuilder.Init().SetType(PacketType.ConsistOperations).AddData(ConsistOperations.ToWire()).Build();
        }

        /// <summary>
        /// Hands the register of consist operations to every dispatcher, as it stands now.
        /// </summary>
        public void AnnounceConsistOperations()
        {
            BroadcastToDispatchers(ConsistOperationsPacket());
        }

        private static string OpName(int serial)
        {
            return "Operation #" + serial.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Carries out what a dispatcher asked of a consist operation. Returns the refusal, or null.
        /// </summary>
        public string ConsistOperationCommand(AiCommandData command)
        {
            string by = string.IsNullOrEmpty(command.DispatcherName) ? "a dispatcher" : command.DispatcherName;
            ConsistOperationData request = command.ConsistOperation;
            int s = request?.Serial ?? 0;
            ConsistRequestData req = request?.Requests?.FirstOrDefault();
            switch(command.ConsistOperationAction)
            {
                case ConsistOperationAction.Create:
                    if(request == null) return "No operation came with the request.";
                    return CreateOperation(command.TrainId, request, by);
                case ConsistOperationAction.Authorize:
                    return AuthorizeOperation(s, by);
                case ConsistOperationAction.Deny:
                    return DenyOperation(s, by, command.Label);
                case ConsistOperationAction.Hold:
                    return HoldOperation(s, by);
                case ConsistOperationAction.Pause:
                    return Intervene(s, "Pause", by, now =>
                    {
                        string refusal;
                        return ConsistOperations.Pause(s, by, now, out refusal) != null ? null : refusal;
                    });
                case ConsistOperationAction.Resume:
                    return ResumeOperation(s, by);
                case ConsistOperationAction.Cancel:
                    return CancelOperation(s, by);
                case ConsistOperationAction.Reroute:
                    if(request == null) return "No new plan came with the reroute.";
                    return RerouteOperation(s, request, by);
                case ConsistOperationAction.GrantProtection:
                case ConsistOperationAction.DenyProtection:
                case ConsistOperationAction.AuthorizeRightOfWay:
                    if(req == null) return "Say which request is answered.";
                    return AnswerOperation(s, req.Id, command.ConsistOperationAction != ConsistOperationAction.DenyProtection, command.ConsistOperationAction == ConsistOperationAction.AuthorizeRightOfWay, req.Mode, by);
                default:
                    return "That is not something a consist operation can be asked.";
            }
        }

        /// <summary>
        /// Applies a dispatcher's intervention on an operation under the operation lock, logs and announces
        /// what it changed, and returns the refusal when it could not be applied.
        /// </summary>
        private string Intervene(int serial, string what, string by, Func<long, string> change)
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            string refusal;
            lock(operationGate) refusal = change(now);
            if(refusal != null)
            {
                Program.Logger.Info("[ConsistOp] Refused " + by + "'s " + what + " of " + OpName(serial) + ": " + refusal);
                return refusal;
            }
            ConsistOperationData o = ConsistOperations.Get(serial);
            LogCritical($"[ConsistOp] #{serial} {what.ToUpperInvariant()} by {by} at {Clock(now)}: {o?.Detail}");
            AnnounceConsistOperations();
            return null;
        }

        /// <summary>
        /// The refusal of a command for a train that is in a consist operation, when there is one. An AI
        /// reposition is let through.
        /// </summary>
        public string ConsistOperationConflict(AiCommandData command)
        {
            if(command == null || command.TrainId < 0 || command.Kind == AiCommandKind.Reposition) return null;
            return ConsistOperationRules.ConflictRefusal(ConsistOperations.Active(command.TrainId), command.Kind, ConsistName(command.TrainId));
        }

        /// <summary>
        /// The facts a new consist operation is assessed from, read where they are rather than trusted to
        /// the dispatcher's console: whether the train is held, driven and hosted, whether it runs a TFO,
        /// whether any of its trains is busy elsewhere, and which targets are missing or driven by players.
        /// </summary>
        private ConsistOperationFacts OperationFactsOf(ConsistOperationData request)
        {
            int id = request.TrainId;
            HeldTrain held = HeldTrains.Get(id);
            AiOrdersData tfo = held == null ? null : AiOrders.Get(id);
            bool driven = held != null && held.State == HeldTrainState.Kept && (tfo?.Enabled ?? true) && (held.Detached ? TakeoverRules.IsTakenOver(held.DetachedStatus) : true);
            string busy = null;
            foreach(int th in ConsistOperationBook.TrainsOf(request))
            {
                ConsistOperationData active = ConsistOperations.Active(th);
                RecoupleData recoupling = Recouples.Active(th);
                UncoupleInstructionData uncoupling = UncoupleTrains.Active(th);
                if(active != null) busy = ConsistName(th) + " is in " + OpName(active.Serial) + " already (" + ConsistOperationRules.StatusText(active.Status) + ").";
                else if(recoupling != null) busy = ConsistName(th) + " is in recoupling #" + recoupling.Serial + ": an operation waits until it is done.";
                else if(uncoupling != null) busy = "Uncouple Train #" + uncoupling.Serial + " is in hand for " + ConsistName(th) + ": an operation waits until it is done.";
                if(busy != null) break;
            }
            List<int> missing = ConsistOperationBook.TrainsOf(request).Where(t => t != id && HeldTrains.Get(t) == null && PlayerConnection(t) == null).ToList();
            return new ConsistOperationFacts
            {
                Request = request,
                TrainName = PlainName(id),
                Held = held != null,
                Driven = driven,
                Hosted = held != null && held.HostId >= 0 && GameConnection(held.HostId) != null,
                Report = LatestReportOf(id),
                IsTfo = tfo?.Journey != null,
                Busy = busy,
                ForceControl = tfo?.ForceControl ?? false,
                SeparationOpen = Separations.IsOpen(id),
                MissingTargets = missing,
                PlayerTargets = ConsistOperationBook.TrainsOf(request).Where(t => t != id && HeldTrains.Get(t) == null && PlayerConnection(t) != null).ToList(),
            };
        }

        /// <summary>
        /// Creates an operation awaiting a dispatcher's authorization, logged and announced. The train it is
        /// for, who asked and the names in it are set as the server knows them, and the requests it carries
        /// are checked against the right of way other trains hold.
        /// </summary>
        private string CreateOperation(int trainId, ConsistOperationData asked, string by)
        {
            ConsistOperationData request = asked.Copy();
            request.TrainId = trainId;
            request.By = by;
            request.TrainName = PlainName(trainId);
            if(request.TargetId >= 0) request.TargetName = PlainName(request.TargetId);
            for(int i = 0; i < request.Steps.Count; i++)
            {
                ConsistStepData step = request.Steps[i];
                if(step?.Kind != ConsistStepKind.Recouple) continue;
                step.TargetName = step.TargetId >= 0 ? PlainName(step.TargetId) : step.TargetId == -2
                    ? "the cars cut off at step " + request.Steps.Take(i).Select((x, k) => x != null && x.Kind == ConsistStepKind.Uncouple ? k + 1 : 0).DefaultIfEmpty(0).Max()
                    : string.Empty;
            }
            // Every leg's route runs on to its destination.
            foreach(ConsistLegData everyLeg in request.Steps.Where(s => s?.Legs != null).SelectMany(s => s.Legs).Where(l => l?.Route?.Journey != null)) everyLeg.Route.Journey.End = AiJourneyEnd.HoldForDispatcher;
            string flaw = ConsistOperationRules.CreateRefusal(OperationFactsOf(request));
            if(flaw != null)
            {
                Program.Logger.Info("[ConsistOp] Refused " + by + "'s " + ConsistOperationRules.KindText(request.Kind) + " for " + ConsistName(trainId) + ": " + flaw);
                return flaw;
            }
            if(request.PostRoute != null) request.PostRoute = RouteFor(request.PostRoute, trainId, request.PostControl == RecouplePostControl.AiTfo ? TakeoverMode.AiTfo : TakeoverMode.TakeOver);
            // Of the requests the plan carries, only crossover reservations are kept; right of way is added below.
            request.Requests = (request.Requests ?? new List<ConsistRequestData>()).Where(r => r != null && r.Kind == ConsistRequestKind.Track0Protection).ToList();
            // Each move of cars is checked against what the other trains claim; the operation's own trains are exempt.
            HashSet<int> exempt = new HashSet<int>(ConsistOperationBook.TrainsOf(request));
            List<ConsistRightOfWayClaim> claims = RightOfWayClaims(exempt);
            for(int s = 0; s < request.Steps.Count; s++)
            {
                ConsistStepData step = request.Steps[s];
                if(step?.Kind != ConsistStepKind.Move) continue;
                for(int l = 0; l < step.Legs.Count; l++)
                {
                    ConsistLegData leg = step.Legs[l];
                    ConsistRightOfWayClaim lost = ConsistRightOfWay.Conflict(ConsistRightOfWay.SpansOf(leg.Route.Journey, leg.FromPosition, TrackConnectionSet?.Connections), claims, exempt);
                    if(lost != null) request.Requests.Add(RightOfWayRequest(lost, s, l));
                }
            }
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            ConsistOperationData o;
            lock(operationGate) o = ConsistOperations.Begin(request, now);
            if(o == null) return "A train of the operation is in another one already: cancel it first.";
            LogCritical($"[ConsistOp] #{o.Serial} AWAITING AUTHORIZATION: {ConsistOperationRules.Describe(o, ConsistName(trainId))}, created by {by} at {Clock(now)}." +
                        (o.Requests.Count > 0 ? " It asks for: " + string.Join("; ", o.Requests.Select(ConsistOperationRules.RequestWords)) + "." : " It asks for no protection or right of way."));
            foreach(string note in o.Notes) Program.Logger.Info($"[ConsistOp] #{o.Serial} plan: {note}");
            AnnounceConsistOperations();
            return null;
        }

        /// <summary>
        /// The pending request for right of way a move makes when it meets another train's claim: the span
        /// of rail, the other train, and the step and leg it holds up.
        /// </summary>
        private static ConsistRequestData RightOfWayRequest(ConsistRightOfWayClaim claim, int step, int leg)
        {
            return new ConsistRequestData
            {
                Kind = ConsistRequestKind.RightOfWay,
                Step = step,
                Leg = leg,
                Rail = claim.Span.Rail,
                Low = claim.Span.Low,
                High = claim.Span.High,
                OtherTrainId = claim.TrainId,
                OtherTrainName = claim.TrainName,
                Why = ConsistRightOfWay.Words(claim),
                State = ConsistRequestState.Requested,
            };
        }

        /// <summary>
        /// What every train not exempt claims right now, held trains from their orders and players' trains
        /// from where they stand, against the crossover reservations and the track connections.
        /// </summary>
        private List<ConsistRightOfWayClaim> RightOfWayClaims(ICollection<int> exempt)
        {
            List<ConsistRightOfWayClaim> claims = new List<ConsistRightOfWayClaim>();
            List<CrossoverReservationData> reservations = Reservations.All();
            List<TrackConnectionData> connections = TrackConnectionSet?.Connections ?? new List<TrackConnectionData>();
            foreach(HeldTrain ht in HeldTrains.All())
            {
                int id = ht.ClientData?.ID ?? -1;
                if(id < 0 || exempt.Contains(id) || ht.State == HeldTrainState.Disposed) continue;
                claims.AddRange(ConsistRightOfWay.ClaimsOf(id, PlainName(id), AiOrders.Get(id), ht.TrainData, reservations, connections));
            }
            ExecuteForEachConnection((id, connection) =>
            {
                if(exempt.Contains(id) || connection.Data?.ClientData?.Type != ClientType.Operator || connection.Data.TrainData == null) return;
                claims.AddRange(ConsistRightOfWay.ClaimsOf(id, connection.Data.OperatorData?.UserName ?? "Train " + id, null, connection.Data.TrainData, reservations, connections));
            });
            return claims;
        }
    }
}
