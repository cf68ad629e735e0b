using System.Linq;
using Data = Multiplayer.Data;

namespace Server.Multiplayer
{
    internal class DispatcherAiCommandCommand : ServerCommand
    {
        /// <summary>The longest launch countdown a dispatcher may ask for, in seconds. Longer requests are clamped to it.</summary>
        private const int MaximumLaunchCountdownSeconds = 60;

        public DispatcherAiCommandCommand(Connection connection) : base(connection)
        {
        }

        public override void Invoke(global::Multiplayer.Data.Packet packet)
        {
            PrintInfoAboutPacket(packet);
            if (!Connection.Server.IsValidConnection(Connection))
                return;
            if (Connection.Data.ClientData.Type != global::Multiplayer.ClientType.Dispatcher)
            {
                Program.Logger.Info($"Non-dispatcher client (ID={Connection.Data.ClientData.ID}) tried to command an AI train. Ignoring.");
                return;
            }
            global::Multiplayer.Data.AiCommandData command = global::Multiplayer.Data.PacketParser.Init(packet).GetData<global::Multiplayer.Data.AiCommandData>();
            if (command == null)
                return;
            command.DispatcherName = global::Multiplayer.Data.PlayerName.Attribution(command.DispatcherName);

            // ---- Decide whether the order may stand at all --------------------------
            global::Multiplayer.Data.AiTrainKind trainKind = Connection.Server.AiTrainKindOf(command.TrainId);
            string refusal;
            int controlId = command.ControlId;
            int hornEventId = command.HornEventId;
            int spawnRequestId = command.SpawnRequestId;
            global::Multiplayer.Data.AiOrdersData orders = null;
            global::Multiplayer.Data.AiRequestChange requestChange = null;
            global::Multiplayer.Data.AiRecoveryChange recoveryChange = null;
            var claimEvents = new System.Collections.Generic.List<global::Multiplayer.Data.ClaimEvent>();

            string ownershipRefusal = trainKind == global::Multiplayer.Data.AiTrainKind.KeptTrain ? RefuseTakeOver(command) : null;
            // Whether Automatic Reclaim was active on this train before the order, so that an order ending it can be logged.
            bool autoReclaimBefore = command.TrainId >= 0 && global::Multiplayer.Data.AutoReclaim.IsActive(Connection.Server.AiOrders.Get(command.TrainId));

            if (command.Kind == global::Multiplayer.Data.AiCommandKind.SpawnTrain || command.Kind == global::Multiplayer.Data.AiCommandKind.SpawnTfo)
            {
                refusal = RequestSpawn(command, out spawnRequestId);
            }
            else if (command.Kind == global::Multiplayer.Data.AiCommandKind.LaunchPlayer)
            {
                refusal = RequestLaunch(command, out spawnRequestId);
            }
            else if (command.Kind == global::Multiplayer.Data.AiCommandKind.CancelSpawn)
            {
                Connection.Server.CancelSpawn(command.SpawnRequestId, command.DispatcherName, out refusal);
            }
            else if (command.Kind == global::Multiplayer.Data.AiCommandKind.ConsistOperation)
            {
                refusal = Connection.Server.ConsistOperationCommand(command);
            }
            else if (Connection.Server.ConsistOperationConflict(command) is string lockedOut)
            {
                refusal = lockedOut;
            }
            else if (command.Kind == global::Multiplayer.Data.AiCommandKind.UncoupleTrain)
            {
                refusal = Connection.Server.UncoupleTrainCommand(command);
            }
            else if (command.Kind == global::Multiplayer.Data.AiCommandKind.RecoupleTrain)
            {
                refusal = Connection.Server.RecoupleCommand(command);
            }
            else if (Connection.Server.UncoupleConflict(command) is string notBeforeRecoupling)
            {
                refusal = notBeforeRecoupling;
            }
            else if (Connection.Server.RecoupleConflict(command) is string notWhileSeparating)
            {
                refusal = notWhileSeparating;
            }
            else if (command.Kind == global::Multiplayer.Data.AiCommandKind.RequestTakeover)
            {
                refusal = Connection.Server.RequestTakeover(command);
            }
            else if (command.Kind == global::Multiplayer.Data.AiCommandKind.CrossoverOverride)
            {
                refusal = Connection.Server.CrossoverOverrideCommand(command, false);
            }
            else if (ownershipRefusal != null)
            {
                refusal = ownershipRefusal;
            }
            else if (global::Multiplayer.Data.AiReclaim.Reclaims(command) && trainKind == global::Multiplayer.Data.AiTrainKind.KeptTrain
                && Connection.Server.OnTrack0(command.TrainId) == false)
            {
                // Player control cannot be restored on a train that is not wholly on Track 0.
                refusal = "Reclaim Denied – Unsupported Track: The AI train is not fully positioned on Track 0. The entire train must return to Track 0 before player control can be restored.";
                Connection.Server.DenyReclaimIfOffTrack0(command.TrainId,
                    (command.Kind == global::Multiplayer.Data.AiCommandKind.ForceControlToPlayer ? "Force Control to Player" : "Return Control to Player")
                    + " by " + (string.IsNullOrEmpty(command.DispatcherName) ? "a dispatcher" : command.DispatcherName));
            }
            else if (command.Kind == global::Multiplayer.Data.AiCommandKind.SetAiPath
                && Connection.Server.AiPathRefusal(command.TrainId, command.Journey) is string pathRefusal)
            {
                refusal = pathRefusal;
            }
            else if (command.Kind == global::Multiplayer.Data.AiCommandKind.QueueAutoReclaim && command.Flag
                && trainKind == global::Multiplayer.Data.AiTrainKind.KeptTrain
                && Connection.Server.AutoReclaimRefusal(command) is string autoReclaimRefusal)
            {
                refusal = autoReclaimRefusal;
            }
            else if (command.Kind == global::Multiplayer.Data.AiCommandKind.SetEnabled && command.Flag
                && Connection.Server.Separations.RefuseAiEnable(
                    command.TrainId, Connection.Server.LatestReportOf(command.TrainId)?.SeparationHold
                        ?? global::Multiplayer.Data.SeparationHoldState.None) is string busyShunting)
            {
                refusal = busyShunting;
            }
            else if (command.Kind == global::Multiplayer.Data.AiCommandKind.Dispose)
            {
                refusal = trainKind == global::Multiplayer.Data.AiTrainKind.KeptTrain || trainKind == global::Multiplayer.Data.AiTrainKind.AwaitingTrain
                    ? null : "Only a train whose player has left can be disposed of.";
                if (refusal == null)
                {
                    Connection.Server.DisposeHeldTrain(command.TrainId, command.DispatcherName);
                }
            }
            else if (command.Kind == global::Multiplayer.Data.AiCommandKind.SetHeldTrainName)
            {
                refusal = RenameHeldTrain(command);
            }
            else if (command.Kind == global::Multiplayer.Data.AiCommandKind.SetJourney && SetJourneyRefusal(command) is string journeyRefusal)
            {
                refusal = journeyRefusal;
            }
            else
            {
                global::Multiplayer.Data.AiWorkZoneData zone = command.WorkZoneId > 0 ? Connection.Server.WorkZones.Get(command.WorkZoneId) : null;
                global::Multiplayer.SignalViolationStage violationStage = command.Kind == global::Multiplayer.Data.AiCommandKind.AnswerAiRequest
                    ? Connection.Server.SignalViolationStageOf(command.TrainId) : global::Multiplayer.SignalViolationStage.None;
                long now = System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                orders = Connection.Server.AiOrders.Apply(
                    command, trainKind, now, zone, violationStage, out refusal, out var speedChange, out var hornChange, out var doorChange,
                    out var workZoneChange, out requestChange, out recoveryChange, out var claimChange);
                claimEvents.AddRange(claimChange.Events);
                if (orders != null && requestChange.Ended == global::Multiplayer.Data.AiRequestEnd.ForceControl)
                {
                    Connection.Server.RequestWatch.Rearm(command.TrainId);
                }
                if (orders != null && (command.Kind == global::Multiplayer.Data.AiCommandKind.AcknowledgeIdle
                    || global::Multiplayer.Data.AiIdle.IsMovementInstruction(command)))
                {
                    // The dispatcher is answering the train, whether it closed the request or gave it work.
                    Connection.Server.AnsweredAiIdle(command.TrainId,
                        command.Kind == global::Multiplayer.Data.AiCommandKind.AcknowledgeIdle
                            ? "closed by " + (string.IsNullOrEmpty(command.DispatcherName) ? "a dispatcher" : command.DispatcherName)
                            : command.Kind.ToString());
                }
                Connection.Server.AnnounceAiOrders(orders);
                if (orders != null)
                {
                    controlId = LogSpeedControl(command, speedChange, orders);
                    hornEventId = LogHornEvent(command, hornChange, orders);
                    LogDoors(command, doorChange, orders);
                    LogDwell(command, orders);
                    LogWorkZone(command, workZoneChange, zone, orders);
                }
                if (orders != null && command.Flag && orders.ReturningPlayerId >= 0
                    && (command.Kind == global::Multiplayer.Data.AiCommandKind.AllowTakeOver || command.Kind == global::Multiplayer.Data.AiCommandKind.ChooseReturningPlayer))
                {
                    // A candidate chosen for this train gives up its claims on any other.
                    foreach (var cleared in Connection.Server.AiOrders.ForgetCandidateElsewhere(orders.ReturningPlayerId, orders.TrainId, now, claimEvents))
                        Connection.Server.AnnounceAiOrders(cleared);
                }
                Connection.Server.LogClaims(claimEvents);
                if (orders != null && global::Multiplayer.Data.AiReclaim.Claims(command))
                {
                    // A train must be wholly on Track 0 before player control can be restored.
                    Connection.Server.DenyReclaimIfOffTrack0(command.TrainId,
                        (command.Kind == global::Multiplayer.Data.AiCommandKind.AllowTakeOver ? "Allow Take Over" : "Choose Returning Player")
                        + " by " + (string.IsNullOrEmpty(command.DispatcherName) ? "a dispatcher" : command.DispatcherName)
                        + ": the claim is kept pending");
                }
            }

            if (command.Kind != global::Multiplayer.Data.AiCommandKind.SpawnTrain && command.Kind != global::Multiplayer.Data.AiCommandKind.CancelSpawn
                && command.Kind != global::Multiplayer.Data.AiCommandKind.LaunchPlayer && command.Kind != global::Multiplayer.Data.AiCommandKind.SpawnTfo)
            {
                if (refusal != null)
                    Program.Logger.Info($"[AiOrders] Refused {command.Kind} for train ID={command.TrainId} from {command.DispatcherName}: {refusal}");
                else if (command.Kind == global::Multiplayer.Data.AiCommandKind.AcknowledgeAlert)
                    Program.Logger.Info($"[AiOrders] Alert for train ID={command.TrainId} acknowledged by {command.DispatcherName}");
                else if (command.Kind == global::Multiplayer.Data.AiCommandKind.AcknowledgeIdle)
                    Program.Logger.Info($"[AiIdle] Request for instructions from train ID={command.TrainId} closed by {command.DispatcherName}");
                else if (command.Kind == global::Multiplayer.Data.AiCommandKind.AllowTakeOver)
                    Program.Logger.Info(command.Flag
                        ? $"[AiOrders] {command.DispatcherName} allowed client {command.PlayerId} ({command.Label}) to take over train ID={command.TrainId}"
                        : $"[AiOrders] {command.DispatcherName} withdrew the take-over of train ID={command.TrainId}");
                else if (command.Kind == global::Multiplayer.Data.AiCommandKind.ForceControlToPlayer)
                {
                    if (command.Flag)
                        Server.LogCritical($"[AiOrders] {command.DispatcherName} FORCED CONTROL of train ID={command.TrainId} to its player: "
                            + "secured where it stands, the AI locked out");
                    else
                        Program.Logger.Info($"[AiOrders] {command.DispatcherName} released Force Control of train ID={command.TrainId}: the AI carries on");
                    if (requestChange != null && requestChange.Ended == global::Multiplayer.Data.AiRequestEnd.ForceControl)
                        Program.Logger.Info($"[AiRequest] Train ID={command.TrainId}'s request about {Data.AiRequests.InWords(requestChange.EndedKind)} "
                            + $"(request {requestChange.EndedSerial}) is taken down: Force Control to Player is on. It is raised again if "
                            + "the situation still stands when Force Control is released.");
                    if (requestChange != null && requestChange.AuthorityWithdrawn)
                        Program.Logger.Info($"[AiRequest] Train ID={command.TrainId}'s authority to pass "
                            + (requestChange.WithdrawnSection >= 0 ? $"signal section {requestChange.WithdrawnSection}" : "a signal")
                            + " is withdrawn: Force Control to Player is on. A train that meets the signal again stops short of it and asks.");
                }
                else if (command.Kind == global::Multiplayer.Data.AiCommandKind.AnswerAiRequest)
                {
                    LogAnswer(command, orders, requestChange);
                    if (orders != null && requestChange != null && requestChange.Answered
                        && requestChange.AnsweredKind == global::Multiplayer.Data.AiRequestKind.CrossoverConflict)
                        Connection.Server.AnswerCrossoverConflict(command.TrainId, command.Instruction, command.DispatcherName);
                }
                else if (command.Kind == global::Multiplayer.Data.AiCommandKind.RecoverAi)
                    LogRecovery(command, orders, recoveryChange);
                else if (command.Kind == global::Multiplayer.Data.AiCommandKind.SkipJourneyStep && orders != null)
                {
                    Program.Logger.Info($"[AiOrders] {(string.IsNullOrEmpty(command.DispatcherName) ? "A dispatcher" : command.DispatcherName)} skipped "
                        + $"step {command.JourneyStep + 1} of train ID={command.TrainId}'s journey ({Data.AiJourneys.Describe(orders.Journey)}); it is now on "
                        + global::Multiplayer.Data.AiJourneys.Progress(orders));
                    Connection.Server.ApplyJourneyActions(command.TrainId);
                }
                else if (command.Kind == global::Multiplayer.Data.AiCommandKind.SetJourney && orders != null)
                {
                    Program.Logger.Info($"[AiOrders] {(string.IsNullOrEmpty(command.DispatcherName) ? "A dispatcher" : command.DispatcherName)} gave "
                        + $"train ID={command.TrainId} a new route from the Route Planner: {Data.AiJourneys.Describe(orders.Journey)}"
                        + (orders.Journey.Actions.Count > 0 ? $", carrying {orders.Journey.Actions.Count} AI command(s)" : string.Empty)
                        + "; it is now on " + global::Multiplayer.Data.AiJourneys.Progress(orders));
                    Connection.Server.ApplyJourneyActions(command.TrainId);
                }
                else if (command.Kind == global::Multiplayer.Data.AiCommandKind.SetAiPath && orders != null)
                {
                    Program.Logger.Info($"[AiOrders] {(string.IsNullOrEmpty(command.DispatcherName) ? "A dispatcher" : command.DispatcherName)} "
                        + (orders.AiPath == null ? $"cancelled train ID={command.TrainId}'s track path; it runs its timetable on Track 0"
                            : $"gave train ID={command.TrainId} a {Data.AiPaths.Describe(orders.AiPath)}"
                                + (orders.AiPath.Actions.Count > 0 ? $", carrying {orders.AiPath.Actions.Count} AI command(s)" : string.Empty)
                                + (double.IsNaN(orders.ReclaimPosition) ? string.Empty : "; designated Track 0 reclaim position " + global::Multiplayer.Data.AiReclaim.PositionWords(orders.ReclaimPosition))));
                    Connection.Server.ApplyJourneyActions(command.TrainId);
                }
                else if (command.Kind == global::Multiplayer.Data.AiCommandKind.QueueAutoReclaim && orders != null)
                    Program.Logger.Info(command.Flag
                        ? $"[AutoReclaim] {(string.IsNullOrEmpty(command.DispatcherName) ? "A dispatcher" : command.DispatcherName)} queued an automatic reclaim of train ID={command.TrainId} "
                          + $"by '{orders.ReturningPlayerName}' (client {orders.ReturningPlayerId}): "
                          + $"{Data.AutoReclaim.Describe(orders)}. {Data.AutoReclaim.PendingMessage(orders)}"
                        : $"[AutoReclaim] Train ID={command.TrainId}: {orders.AutoReclaimDetail}");
                else if (command.Kind == global::Multiplayer.Data.AiCommandKind.ClearJourney && orders != null)
                    Program.Logger.Info($"[AiOrders] {(string.IsNullOrEmpty(command.DispatcherName) ? "A dispatcher" : command.DispatcherName)} cleared "
                        + $"train ID={command.TrainId}'s journey; it stays {Data.AiJourneys.Describe(orders.Journey)}, under its other orders");
                else if (command.Kind == global::Multiplayer.Data.AiCommandKind.SetSpecialInstructions && orders != null)
                    Program.Logger.Info($"[SpecialInstruction] {(string.IsNullOrEmpty(command.DispatcherName) ? "A dispatcher" : command.DispatcherName)} assigned "
                        + $"train ID={command.TrainId} "
                        + (orders.SpecialInstructions.Count == 0
                            ? "no Special Instructions (all unassigned)"
                            : $"{orders.SpecialInstructions.Count} Special Instruction(s)"
                              + (string.IsNullOrEmpty(orders.SpecialInstructionsProfile) ? string.Empty : $" as profile '{orders.SpecialInstructionsProfile}'")
                              + ": " + string.Join(", ", orders.SpecialInstructions.Select(i => $"{i.Id} '{i.Name}' (priority {i.Priority})")))
                        + $"; {orders.SpecialInstructionProgress.Count} run(s) carried on");
            }
            // An order that ends Automatic Reclaim on a train is logged.
            if (autoReclaimBefore && orders != null
                && command.Kind != global::Multiplayer.Data.AiCommandKind.QueueAutoReclaim
                && !global::Multiplayer.Data.AutoReclaim.IsActive(orders))
                Program.Logger.Info($"[AutoReclaim] Train ID={command.TrainId}: {Data.AutoReclaim.InWords(orders.AutoReclaim)} -- {orders.AutoReclaimDetail}");
            Connection.Server.BroadcastToDispatchers(global::Multiplayer.Data.PacketBuilder.Init().SetType(global::Multiplayer.Data.PacketType.AiCommandResult)
                .AddData(new global::Multiplayer.Data.AiCommandResultData
                {
                    CommandId = command.CommandId, TrainId = command.TrainId, Kind = command.Kind,
                    Accepted = refusal == null, Reason = refusal ?? string.Empty, DispatcherName = command.DispatcherName ?? string.Empty,
                    ControlId = controlId, HornEventId = hornEventId, WorkZoneId = command.WorkZoneId, SpawnRequestId = spawnRequestId
                }).Build());
        }

        /// <summary>Records an accepted AI recovery in the log.</summary>
        private static void LogRecovery(global::Multiplayer.Data.AiCommandData command, global::Multiplayer.Data.AiOrdersData orders,
            global::Multiplayer.Data.AiRecoveryChange change)
        {
            if (orders == null || change == null || !change.Accepted) return;
            string dispatcher = string.IsNullOrEmpty(command.DispatcherName) ? "a dispatcher" : command.DispatcherName;
            Program.Logger.Info($"[AiOrders] {dispatcher} reset the AI of train ID={command.TrainId}: {Data.AiRecovery.InWords(orders.RecoveryMode)} "
                + $"(recovery {orders.RecoverySerial}, reset {orders.RecoveryCount} this session); the train keeps its place, its run "
                + "and every instruction it was given"
                + (change.Replaced ? "; it replaces a recovery the driving game never carried out" : string.Empty));
            if (change.AlertAcknowledged)
                Program.Logger.Info($"[AiOrders] Alert for train ID={command.TrainId} acknowledged by {dispatcher} with the AI recovery: {change.AlertReason}");
        }

        /// <summary>Records an answered train request in the log.</summary>
        private static void LogAnswer(global::Multiplayer.Data.AiCommandData command, global::Multiplayer.Data.AiOrdersData orders, global::Multiplayer.Data.AiRequestChange change)
        {
            if (orders == null || change == null || !change.Answered) return;
            string dispatcher = string.IsNullOrEmpty(command.DispatcherName) ? "a dispatcher" : command.DispatcherName;
            string instruction = global::Multiplayer.Data.AiRequests.InWords(orders.AnswerInstruction, orders.AnswerSpeedKph, orders.AnswerApproachSpeedKph,
                orders.AnswerStopSeconds, orders.AnswerMaxHoldSeconds);
            string about = change.AnsweredKind == global::Multiplayer.Data.AiRequestKind.StationOvershoot
                ? $"station {orders.RequestStationIndex}, {orders.RequestOvershootMetres:0} m past its stop"
                : $"signal section {orders.RequestSection} ({Data.AiRequests.InWords(orders.RequestIndication)}, "
                  + "section device " + (orders.RequestSectionDeviceActive ? "Active" : "Inactive") + ")";
            switch (orders.AnswerInstruction)
            {
                case global::Multiplayer.Data.AiRequestInstruction.OvershootOpenDoors:
                    Server.LogCritical($"[AiRequest] {dispatcher} AUTHORISED OPENING THE DOORS OUTSIDE THE STOPPING ZONE of train ID={command.TrainId} "
                        + $"at {about}, with {orders.RequestCarsAtPlatform} car(s) beside the platform (request {change.AnsweredSerial})");
                    break;
                case global::Multiplayer.Data.AiRequestInstruction.SignalProceedNormal:
                    Server.LogCritical($"[AiRequest] {dispatcher} AUTHORISED train ID={command.TrainId} TO PASS {about} AT NORMAL SPEED, "
                        + $"confirmed (request {change.AnsweredSerial}); it is to stop short of the next signal and report in");
                    break;
                default:
                    Program.Logger.Info($"[AiRequest] {dispatcher} answered train ID={command.TrainId} about {Data.AiRequests.InWords(change.AnsweredKind)} "
                        + $"at {about} (request {change.AnsweredSerial}): {instruction}"
                        + (change.Held ? orders.RequestHoldUntilUnixMs > 0
                            ? $"; held until {System.DateTimeOffset.FromUnixTimeMilliseconds(orders.RequestHoldUntilUnixMs):HH:mm:ss} UTC, when the request opens again"
                            : "; held until a dispatcher releases it" : string.Empty)
                        + (change.PassGranted ? $"; authorised to pass signal section {orders.PassSection}"
                            + (orders.PassLimitKph > 0 ? $" at no more than {orders.PassLimitKph:0.#} km/h" : string.Empty) : string.Empty)
                        + (change.DepartureAuthorised ? "; this is also its departure authorisation" : string.Empty));
                    break;
            }
        }

        /// <summary>Why the journey a dispatcher sets on a train cannot stand, or null where it can.</summary>
        private string SetJourneyRefusal(global::Multiplayer.Data.AiCommandData command)
        {
            return Connection.Server.JourneyRefusal(command.TrainId, command.Journey, false);
        }

        /// <summary>Asks the server to bring a new train into the simulation: refuses a request the server cannot make sense of, and otherwise queues it.</summary>
        private string RequestSpawn(global::Multiplayer.Data.AiCommandData command, out int requestId)
        {
            requestId = command.SpawnRequestId;
            string refusal = SpawnRefusal(command, out string displayName);
            // Only a TFO carries a journey; a spawn request never does.
            global::Multiplayer.Data.AiJourneyData journey = command.Kind == global::Multiplayer.Data.AiCommandKind.SpawnTfo ? command.Journey : null;
            if (refusal == null && command.Kind == global::Multiplayer.Data.AiCommandKind.SpawnTfo)
                refusal = global::Multiplayer.Data.AiJourneys.Refusal(journey);
            // Special Instructions attach only to a brought-in train; a spawn request carries none.
            var specialInstructions = command.Kind == global::Multiplayer.Data.AiCommandKind.SpawnTfo
                ? (command.SpecialInstructions ?? new System.Collections.Generic.List<global::Multiplayer.Data.SpecialInstructionData>())
                : new System.Collections.Generic.List<global::Multiplayer.Data.SpecialInstructionData>();
            if (refusal == null && specialInstructions.Count > 0)
                refusal = global::Multiplayer.Data.AiOrdersBook.RefuseSpecialInstructions(specialInstructions);
            // A journey that changes track is refused where the server has no connections between tracks yet,
            // or where its path cannot be found through them.
            if (refusal == null && journey != null && global::Multiplayer.Data.AiJourneys.ChangesTrack(journey))
            {
                var sets = Connection.Server.TrackConnectionSet;
                refusal = sets == null
                    ? "The server has not been sent the route's confirmed connections between tracks yet, so the journey cannot change track."
                    : global::Multiplayer.Data.AiJourneys.PathRefusal(journey,
                        command.LocationKind == global::Multiplayer.Data.SpawnLocationKind.TrackPosition
                            ? command.TrackPosition : double.NaN,
                        sets.Connections);
            }
            if (refusal != null)
            {
                string dispatcher = string.IsNullOrEmpty(command.DispatcherName) ? "a dispatcher" : command.DispatcherName;
                Program.Logger.Info($"[HeldTrain] A {(command.Kind == global::Multiplayer.Data.AiCommandKind.SpawnTfo ? "TFO" : "spawn")} request from {dispatcher} was not taken: {refusal}");
                return refusal;
            }

            var request = Connection.Server.RequestSpawn(new global::Multiplayer.Data.PendingSpawn
            {
                TrainFolder = command.TrainFolder ?? string.Empty, StationIndex = command.StationIndex,
                StationName = command.StationName ?? string.Empty, RailIndex = command.RailIndex,
                LocationKind = command.LocationKind, TrackPosition = command.TrackPosition, SignalSection = command.SignalSection,
                DisplayName = displayName,
                RequestedBy = command.DispatcherName ?? string.Empty, RunId = command.RunId, CallSign = command.CallSign, Timetable = command.Timetable,
                Journey = journey, SpecialInstructions = specialInstructions,
                SpecialJourneys = command.Kind == global::Multiplayer.Data.AiCommandKind.SpawnTfo ? (command.SpecialJourneys ?? new System.Collections.Generic.List<global::Multiplayer.Data.SpecialJourneyData>()) : new System.Collections.Generic.List<global::Multiplayer.Data.SpecialJourneyData>(),
                RunsDown = journey != null && journey.RunsDown
            }, out refusal);
            if (request != null)
                requestId = request.Id;
            return refusal;
        }

        /// <summary>Carries a launch out as a spawn request aimed at the target player's own train, after a countdown.</summary>
        private string RequestLaunch(global::Multiplayer.Data.AiCommandData command, out int requestId)
        {
            requestId = command.SpawnRequestId;
            Connection target = null;
            Connection.Server.ExecuteForEachConnection((id, connection) =>
            {
                if (id == command.PlayerId) target = connection;
            });
            string dispatcher = string.IsNullOrEmpty(command.DispatcherName) ? "a dispatcher" : command.DispatcherName;
            string refusal = null;
            if (target == null || !(target.Data?.ClientData?.Type == global::Multiplayer.ClientType.Operator) || !target.Announced)
                refusal = "That player is not connected.";
            else
            {
                var targetLifecycle = target.Data.Lifecycle;
                if (targetLifecycle == null || targetLifecycle.State != global::Multiplayer.OperatorLifecycleState.Accepted)
                    refusal = "Only a player waiting in the Queue, verified and not yet launched, can be launched to a place.";
                else if (string.IsNullOrWhiteSpace(target.Data.OperatorData?.TrainFolder))
                    refusal = "That player has no train the server knows of, so there is nothing to measure the place for.";
            }
            if (refusal != null)
            {
                Program.Logger.Info($"[Lifecycle] A launch of client {command.PlayerId} to a place from {dispatcher} was not taken: {refusal}");
                return refusal;
            }
            int countdown = global::Multiplayer.Data.SpawnRules.IsFinite(command.DurationSeconds)
                ? (int)System.Math.Round(System.Math.Max(0, System.Math.Min(MaximumLaunchCountdownSeconds, command.DurationSeconds))) : 0;
            var request = Connection.Server.RequestSpawn(new global::Multiplayer.Data.PendingSpawn
            {
                PlayerId = command.PlayerId, CountdownSeconds = countdown,
                TrainFolder = target.Data.OperatorData.TrainFolder, StationIndex = command.StationIndex,
                StationName = command.StationName ?? string.Empty, RailIndex = 0,
                LocationKind = command.LocationKind, TrackPosition = command.TrackPosition, SignalSection = command.SignalSection,
                DisplayName = target.Data.OperatorData.UserName ?? string.Empty,
                RequestedBy = command.DispatcherName ?? string.Empty
            }, out refusal);
            if (request != null)
                requestId = request.Id;
            return refusal;
        }

        /// <summary>Checks a train request's own details: the label is trimmed and formatted, and the run, call sign and timetable are checked.</summary>
        private static string SpawnRefusal(global::Multiplayer.Data.AiCommandData command, out string displayName)
        {
            displayName = string.Empty;
            string label = command.Label == null ? string.Empty : command.Label.Trim();
            if (label.Length > 0)
            {
                if (!global::Multiplayer.Data.HeldTrainDisplayName.IsAcceptable(label, out string why))
                    return why;
                displayName = global::Multiplayer.Data.HeldTrainDisplayName.Format(label);
            }
            return global::Multiplayer.Data.SpawnService.RunIdRefusal(command.RunId)
                ?? global::Multiplayer.Data.SpawnService.CallSignRefusal(command.CallSign)
                ?? global::Multiplayer.Data.SpawnService.TimetableRefusal(command.Timetable);
        }

        /// <summary>Records a speed-control change in the log and returns the id the controls touched now carry.</summary>
        private static int LogSpeedControl(global::Multiplayer.Data.AiCommandData command, global::Multiplayer.Data.AiSpeedControlChange change,
            global::Multiplayer.Data.AiOrdersData after)
        {
            string dispatcher = string.IsNullOrEmpty(command.DispatcherName) ? "a dispatcher" : command.DispatcherName;
            switch (command.Kind)
            {
                case global::Multiplayer.Data.AiCommandKind.SetSpeedControl:
                    if (change.Added == null)
                    {
                        Program.Logger.Info($"[AiOrders] {dispatcher} set train ID={after.TrainId} to {after.SpeedLimitKph:0.#} km/h until cancelled");
                        break;
                    }
                    Program.Logger.Info($"[AiOrders] {dispatcher} set speed control {change.Added.Id} on train ID={after.TrainId}: "
                        + $"{change.Added.SpeedKph:0.#} km/h from {change.Added.FromPosition:0.#} m to {change.Added.ToPosition:0.#} m "
                        + (change.Added.Unit == global::Multiplayer.Data.AiSpeedUnit.Mph ? $"(typed as {change.Added.SpeedKph / 1.609344:0.#} mph) " : string.Empty)
                        + $"({after.SpeedControls.Count} now on the train)");
                    return change.Added.Id;
                case global::Multiplayer.Data.AiCommandKind.EditSpeedControl:
                    if (change.EditedTo == null)
                        break;
                    Program.Logger.Info($"[AiOrders] {dispatcher} changed speed control {change.EditedTo.Id} on train ID={after.TrainId} "
                        + $"from {(change.EditedFrom == null ? "?" : change.EditedFrom.ToString())}, to {change.EditedTo}");
                    return change.EditedTo.Id;
                case global::Multiplayer.Data.AiCommandKind.EnableSpeedControl:
                    if (change.EditedTo == null)
                        break;
                    Program.Logger.Info($"[AiOrders] {dispatcher} switched speed control {change.EditedTo.Id} on train ID={after.TrainId} "
                        + (change.EditedTo.Enabled ? "on" : "off: kept on the train, holding it to nothing")
                        + $": {change.EditedTo}");
                    return change.EditedTo.Id;
                case global::Multiplayer.Data.AiCommandKind.CancelSpeedControl:
                    foreach (var removed in change.Removed)
                        Program.Logger.Info($"[AiOrders] {dispatcher} cancelled speed control {removed.Id} on train ID={after.TrainId}: "
                            + $"{removed.SpeedKph:0.#} km/h from {removed.FromPosition:0.#} m to {removed.ToPosition:0.#} m");
                    if (command.ControlId <= 0)
                        Program.Logger.Info($"[AiOrders] {dispatcher} cancelled the speed control of train ID={after.TrainId}");
                    break;
                case global::Multiplayer.Data.AiCommandKind.ResumeTimetable:
                case global::Multiplayer.Data.AiCommandKind.SetAuthority:
                {
                    if (change.Removed.Count == 0)
                        break;
                    string removing = command.Kind == global::Multiplayer.Data.AiCommandKind.ResumeTimetable
                        ? "Resume Timetable" : "Authority Normal";
                    Program.Logger.Info($"[AiOrders] {dispatcher}'s {removing} cleared {change.Removed.Count} programmed speed "
                        + $"control{(change.Removed.Count == 1 ? string.Empty : "s")} from train ID={after.TrainId}: "
                        + string.Join(", ", change.Removed));
                    break;
                }
            }
            return command.ControlId;
        }

        /// <summary>Records a horn-event change in the log and returns the id the events touched now carry.</summary>
        private static int LogHornEvent(global::Multiplayer.Data.AiCommandData command, global::Multiplayer.Data.AiHornEventChange horns,
            global::Multiplayer.Data.AiOrdersData after)
        {
            string dispatcher = string.IsNullOrEmpty(command.DispatcherName) ? "a dispatcher" : command.DispatcherName;
            switch (command.Kind)
            {
                case global::Multiplayer.Data.AiCommandKind.SetHornEvent:
                    if (horns.Added == null)
                        break;
                    Program.Logger.Info($"[AiOrders] {dispatcher} set horn event {horns.Added.Id} on train ID={after.TrainId}: "
                        + $"{horns.Added} ({after.HornEvents.Count} now on the train)");
                    return horns.Added.Id;
                case global::Multiplayer.Data.AiCommandKind.EditHornEvent:
                    if (horns.EditedTo == null)
                        break;
                    Program.Logger.Info($"[AiOrders] {dispatcher} changed horn event {horns.EditedTo.Id} on train ID={after.TrainId} "
                        + $"from {(horns.EditedFrom == null ? "?" : horns.EditedFrom.ToString())}, to {horns.EditedTo}");
                    return horns.EditedTo.Id;
                case global::Multiplayer.Data.AiCommandKind.EnableHornEvent:
                    if (horns.EditedTo == null)
                        break;
                    bool rearmed = horns.EditedFrom != null && horns.EditedFrom.Fired && !horns.EditedTo.Fired;
                    Program.Logger.Info($"[AiOrders] {dispatcher} switched horn event {horns.EditedTo.Id} on train ID={after.TrainId} "
                        + (horns.EditedTo.Enabled ? "on" : "off")
                        + (rearmed ? ", arming it again after it had sounded" : string.Empty)
                        + $": {horns.EditedTo}");
                    return horns.EditedTo.Id;
                case global::Multiplayer.Data.AiCommandKind.CancelHornEvent:
                    foreach (var removed in horns.Removed)
                        Program.Logger.Info($"[AiOrders] {dispatcher} cancelled horn event {removed.Id} on train ID={after.TrainId}: {removed}");
                    if (command.HornEventId <= 0)
                        Program.Logger.Info($"[AiOrders] {dispatcher} cancelled the horn events of train ID={after.TrainId}");
                    break;
            }
            return command.HornEventId;
        }

        /// <summary>Logs a door-hold change or a door reopen threshold in full sentences.</summary>
        private static void LogDoors(global::Multiplayer.Data.AiCommandData command, global::Multiplayer.Data.AiDoorChange doors,
            global::Multiplayer.Data.AiOrdersData after)
        {
            string dispatcher = string.IsNullOrEmpty(command.DispatcherName) ? "a dispatcher" : command.DispatcherName;
            switch (command.Kind)
            {
                case global::Multiplayer.Data.AiCommandKind.SetHoldDoorsOpen:
                    Program.Logger.Info($"[AiOrders] {dispatcher} switched Hold Doors Open " + (after.HoldDoorsOpen ? "on" : "off")
                        + $" for train ID={after.TrainId}: doors already open at a station "
                        + (after.HoldDoorsOpen ? "now stay open while a hold is in force" : "now shut for departure as usual"));
                    break;
                case global::Multiplayer.Data.AiCommandKind.SetDoorReopenThreshold:
                    Program.Logger.Info($"[AiOrders] {dispatcher} set the door reopen threshold on train ID={after.TrainId} to "
                        + global::Multiplayer.Data.AiDoors.InWords(after.DoorReopenSeconds));
                    break;
                case global::Multiplayer.Data.AiCommandKind.CloseDoorsNow:
                    Program.Logger.Info($"[AiOrders] {dispatcher} told train ID={after.TrainId} to close its doors now "
                        + $"(closing {after.CloseDoorsSerial}, {after.CloseDoorsConsumedSerial} carried out so far); "
                        + "the AI will not reopen them by itself at this stop");
                    break;
                case global::Multiplayer.Data.AiCommandKind.ResumeTimetable:
                case global::Multiplayer.Data.AiCommandKind.SetAuthority:
                {
                    if (!doors.HoldDoorsOpenCleared)
                        break;
                    string removing = command.Kind == global::Multiplayer.Data.AiCommandKind.ResumeTimetable
                        ? "Resume Timetable" : "Authority Normal";
                    Program.Logger.Info($"[AiOrders] {dispatcher}'s {removing} took Hold Doors Open off train ID={after.TrainId} "
                        + "with the holds it rides on; the door reopen threshold is untouched at "
                        + global::Multiplayer.Data.AiDoors.InWords(after.DoorReopenSeconds));
                    break;
                }
            }
        }

        /// <summary>Logs a change of an AI train's programmed boarding dwell: set, or put back on the default.</summary>
        private void LogDwell(global::Multiplayer.Data.AiCommandData command, global::Multiplayer.Data.AiOrdersData after)
        {
            if (command.Kind != global::Multiplayer.Data.AiCommandKind.SetDwellTime) return;
            string dispatcher = string.IsNullOrEmpty(command.DispatcherName) ? "a dispatcher" : command.DispatcherName;
            Program.Logger.Info(after.DwellSeconds == 0
                ? $"[AiDwell] {dispatcher} put train ID={after.TrainId} back on the default boarding time "
                    + $"({Connection.Server.DwellSettings.DefaultSeconds} s)"
                : $"[AiDwell] {dispatcher} set the boarding time of train ID={after.TrainId} to "
                    + $"{Data.AiDwell.InWords(after.DwellSeconds)} "
                    + $"(dispatcher override; the default is {Connection.Server.DwellSettings.DefaultSeconds} s): "
                    + "a timetable's departure still comes first where it is later");
        }

        /// <summary>Logs a work-zone change: told about, asked for and released from, or taken off.</summary>
        private static void LogWorkZone(global::Multiplayer.Data.AiCommandData command, global::Multiplayer.Data.AiWorkZoneChange zones,
            global::Multiplayer.Data.AiWorkZoneData zone, global::Multiplayer.Data.AiOrdersData after)
        {
            if (zones == null) return;
            string dispatcher = string.IsNullOrEmpty(command.DispatcherName) ? "a dispatcher" : command.DispatcherName;
            string named = zone == null ? "work zone " + command.WorkZoneId
                : "work zone " + zone.Id + " ('" + zone.Name + "', " + zone.FromPosition.ToString("0.#") + " m to "
                  + zone.ToPosition.ToString("0.#") + " m at " + zone.SpeedKph.ToString("0.#") + " km/h)";
            switch (command.Kind)
            {
                case global::Multiplayer.Data.AiCommandKind.SetWorkZoneInstruction:
                    if (zones.Bypassed)
                    {
                        Server.LogCritical($"[AiOrders] {dispatcher} BYPASSED {named} with train ID={after.TrainId}: "
                            + $"emergency override {after.WorkZoneBypassSerial}, the train will pass without obeying the zone");
                        break;
                    }
                    string detail = after.WorkZoneInstruction == global::Multiplayer.Data.AiWorkZoneInstruction.Proceed
                        ? " " + after.WorkZoneSpeedKph.ToString("0.#") + " km/h at the boundary" : string.Empty;
                    string horn = after.WorkZoneSoundHorn ? "on at " + after.WorkZoneHornMetres.ToString("0.#") + " m" : "off";
                    Program.Logger.Info($"[AiOrders] {dispatcher} told train ID={after.TrainId} at {named}: "
                        + global::Multiplayer.Data.AiWorkZones.InWords(after.WorkZoneInstruction) + detail
                        + " (brake early " + OnOff(after.WorkZoneBrakeEarly) + ", horn " + horn
                        + ", resume after " + OnOff(after.WorkZoneResumeAfter) + ")"
                        + (zones.Asked ? ", ask " + after.WorkZoneAskSerial : string.Empty));
                    break;
                case global::Multiplayer.Data.AiCommandKind.ReleaseWorkZoneHold:
                    Program.Logger.Info($"[AiOrders] {dispatcher} released train ID={after.TrainId} at {named} "
                        + $"(ask {after.WorkZoneAskSerial}, release {after.WorkZoneReleaseSerial})");
                    break;
                case global::Multiplayer.Data.AiCommandKind.ClearWorkZoneInstruction:
                    if (zones.Before == null) break;
                    Program.Logger.Info($"[AiOrders] {dispatcher} took the work-zone instruction off train ID={after.TrainId}: "
                        + $"it was {Data.AiWorkZones.InWords(zones.Before.Instruction)} at work zone {zones.Before.ZoneId}, "
                        + "and the train now obeys that zone's own limit");
                    break;
                case global::Multiplayer.Data.AiCommandKind.ResumeTimetable:
                case global::Multiplayer.Data.AiCommandKind.SetAuthority:
                {
                    if (zones.Before == null) break;
                    string removing = command.Kind == global::Multiplayer.Data.AiCommandKind.ResumeTimetable
                        ? "Resume Timetable" : "Authority Normal";
                    Program.Logger.Info($"[AiOrders] {dispatcher}'s {removing} took the work-zone instruction off train "
                        + $"ID={after.TrainId}: it was {Data.AiWorkZones.InWords(zones.Before.Instruction)} at work zone "
                        + $"{zones.Before.ZoneId}, and the train now obeys that zone's own limit");
                    break;
                }
            }
        }

        private static string OnOff(bool on)
        {
            return on ? "on" : "off";
        }

        /// <summary>Sets or clears a held train's display name, or refuses it with the words that say why.</summary>
        private string RenameHeldTrain(global::Multiplayer.Data.AiCommandData command)
        {
            string label = command.Label == null ? string.Empty : command.Label.Trim();
            string displayName = null;
            if (command.Flag)
            {
                if (!global::Multiplayer.Data.HeldTrainDisplayName.IsAcceptable(label, out string why))
                    return why;
                displayName = global::Multiplayer.Data.HeldTrainDisplayName.Format(label);
            }
            Connection.Server.RenameHeldTrain(command.TrainId, displayName, command.DispatcherName, out string refusal);
            return refusal;
        }

        /// <summary>Why this held train cannot be handed to the player the order names, or null where it can.</summary>
        private string RefuseTakeOver(global::Multiplayer.Data.AiCommandData command)
        {
            if (!command.Flag)
                return null;
            var heldTrain = Connection.Server.HeldTrains.Get(command.TrainId);
            int clientId;
            if (command.Kind == global::Multiplayer.Data.AiCommandKind.AllowTakeOver)
            {
                clientId = command.PlayerId;
                if (clientId < 0)
                    return null;
            }
            else if (command.Kind == global::Multiplayer.Data.AiCommandKind.AiReclaimRequest)
            {
                clientId = Connection.Server.AiOrders.Get(command.TrainId).ReturningPlayerId;
                if (clientId < 0)
                    return null;
            }
            else if (command.Kind == global::Multiplayer.Data.AiCommandKind.ChooseReturningPlayer)
            {
                clientId = command.PlayerId;
                if (clientId < 0)
                    return null;
                var operatorName = Connection.Server.OperatorOf(clientId, out global::Multiplayer.OperatorLifecycleState operatorState);
                string choiceRefusal = global::Multiplayer.Data.TrainTakeOver.RefuseChoice(heldTrain, operatorName, operatorState, Connection.Server.AiOrders.ClaimedBy(clientId),
                    Connection.Server.AiOrders.Get(command.TrainId), clientId);
                if (choiceRefusal == null)
                    command.Label = operatorName.UserName ?? string.Empty;
                return choiceRefusal;
            }
            else
            {
                return null;
            }
            var requestingName = Connection.Server.OperatorOf(clientId, out global::Multiplayer.OperatorLifecycleState requestingState);
            string refusal = global::Multiplayer.Data.TrainTakeOver.Refuse(heldTrain, requestingName, requestingState, Connection.Server.AiOrders.ClaimedBy(clientId));
            if (refusal == null && command.Kind == global::Multiplayer.Data.AiCommandKind.AllowTakeOver)
                command.Label = requestingName.UserName ?? string.Empty;
            return refusal;
        }
    }
}
