using System;
using System.Net;
using System.Net.Sockets;
using System.Collections.Generic;
using Multiplayer;
using Multiplayer.Data;
using Server.Logging;
using Data = Multiplayer.Data;

namespace Server.Multiplayer
{
    internal partial class Server
    {
        /// <summary>
        /// A game's answer to a station jump: the hold waiting on it is settled, and
        /// every dispatcher is told. A game's refusal of its own request is only logged
        /// and passed on.
        /// </summary>
        public void StationJumpAnswered(StationJumpResultData result)
        {
            if (result.OwnRequest)
            {
                if (result.Jumped)
                    return;
                Program.Logger.Info("[Jump] Train ID=" + result.TrainId +
                                    " asked to be jumped to station #" + result.StationIndex +
                                    " '" + result.StationName + "', and its own game refused: " +
                                    result.Reason);
                BroadcastToDispatchers(PacketBuilder
                    .Init()
                    .SetType(PacketType.CLIENT_STATION_JUMP_RESULT)
                    .AddData(result)
                    .Build());
                return;
            }
            bool held = StationJumps.Answer(result.TrainId, result.StationIndex, result.Jumped,
                                            TrainNameOf(result.TrainId));
            string hold = held
                ? (result.Jumped ? ", held 3000 ms more" : ", released")
                : ", which no hold was waiting on";
            Program.Logger.Info("[Jump] Train ID=" + result.TrainId + " " +
                                (result.Jumped ? "jumped" : "not jumped: " + result.Reason + ";") +
                                " station #" + result.StationIndex + " '" + result.StationName + "'" + hold);
            BroadcastToDispatchers(PacketBuilder
                .Init()
                .SetType(PacketType.CLIENT_STATION_JUMP_RESULT)
                .AddData(result)
                .Build());
        }

        /// <summary>
        /// Rules on a game's claim on the stretch of track a station jump would use.
        /// The ruling goes to the game that asked only.
        /// </summary>
        public void StationJumpClaimed(Connection game, StationJumpClaimData claim)
        {
            string refusal = Reservations.Refusal(claim.Rear, claim.Front, claim.TrainId)
                             ?? StationJumps.Claim(claim.TrainId, claim.StationIndex,
                                                   claim.Rear, claim.Front);
            Program.Logger.Info("[Jump] Train ID=" + claim.TrainId + " claimed " +
                                claim.Rear.ToString("0.##") + ".." + claim.Front.ToString("0.##") +
                                " m for station " + "#" + claim.StationIndex + ": " +
                                (refusal == null ? "granted" : "refused: " + refusal));
            game.SendData(PacketBuilder
                .Init()
                .SetType(PacketType.CLIENT_STATION_JUMP_CLAIM)
                .AddData(new StationJumpClaimData
                {
                    TrainId = claim.TrainId,
                    StationIndex = claim.StationIndex,
                    Rear = claim.Rear,
                    Front = claim.Front,
                    Granted = refusal == null,
                    Reason = refusal
                })
                .Build());
        }

        /// <summary>
        /// Jumps whose answer never came: a human game's stop is given back, and an AI
        /// train's jump is withdrawn from its orders and refused.
        /// </summary>
        private void ExpireStationJumps(long nowMs)
        {
            foreach (var outstanding in StationJumps.TakeExpired())
            {
                if (!outstanding.AiDriven)
                {
                    // A human game's train cannot be run to the platform from here, so what
                    // was held is given back rather than held indefinitely.
                    Program.Logger.Info("[Jump] Train ID=" + outstanding.TrainId +
                                        ": its game never answered the jump to station #" +
                                        outstanding.StationIndex + " '" + outstanding.StationName +
                                        "' in " + outstanding.HeldMs + " ms, so the stop is given back.");
                    continue;
                }
                var withdrawn = AiOrders.WithdrawJump(outstanding.TrainId, outstanding.OrderSerial, nowMs);
                AnnounceAiOrders(withdrawn);
                RefuseStationJump(outstanding.TrainId, outstanding.StationIndex,
                                  outstanding.StationName, StationJumpText.CalledOff(180000));
            }
        }

        public void AnnounceAiOrders(AiOrdersData orders)
        {
            if (orders == null)
                return;
            // A new instruction for the train takes back the hand-back both ways (4A15):
            // the host's, which is now back to rendering it, and the dispatchers', who
            // are no longer told of a train being given back.
            if ((!orders.ReturnToPlayer && !orders.ForceControl) || !orders.AwaitingHandBack)
            {
                lock (handBacksSent)
                    handBacksSent.Remove(orders.TrainId);
            }
            Program.Logger.Info("[AiOrders] Train ID=" + orders.TrainId +
                                ": authority " + orders.Authority +
                                ", enabled " + orders.Enabled +
                                ", speed " + orders.SpeedLimitKph.ToString("0.#") + " km/h" +
                                ", hold " + orders.Hold +
                                ", revision " + orders.Revision +
                                (orders.ForceControl ? ", FORCE CONTROL by " + orders.ForceControlBy : string.Empty) +
                                (orders.SpeedControls.Count > 0
                                    ? ", speed controls [" + string.Join(", ", orders.SpeedControls) + "]"
                                    : string.Empty) +
                                (orders.Journey != null
                                    ? ", journey " + AiJourneys.Progress(orders) + " (" + orders.JourneyPhase + ")"
                                    : string.Empty) +
                                (string.IsNullOrEmpty(orders.LastCommandBy) ? string.Empty : ", last by " + orders.LastCommandBy));
            Broadcast(PacketBuilder
                .Init()
                .SetType(PacketType.AiOrders)
                .AddData(orders)
                .Build());
        }

        /// <summary>
        /// Every train handling decision done under judgment (an uncoupling that was
        /// not reported, or the EB that stopped it) belongs in the server's log.
        /// </summary>
        public void LogClaims(IEnumerable<ClaimEvent> events)
        {
            if (events == null)
                return;
            foreach (var claim in events)
            {
                if (claim == null)
                    continue;
                Program.Logger.Info("[Claim] " + claim.InWords());
            }
        }

        /// <summary>
        /// A packet that reaches the dispatchers' screens only.
        /// </summary>
        public void BroadcastToDispatchers(Packet packet)
        {
            ExecuteForEachConnection((id, connection) =>
            {
                if (connection.Data?.ClientData?.Type == ClientType.Dispatcher)
                    connection.SendData(packet);
            });
        }

        /// <summary>
        /// A packet only what is actually running hears: the games, not the dispatchers.
        /// </summary>
        public void BroadcastToGames(Packet packet)
        {
            ExecuteForEachConnection((id, connection) =>
            {
                var type = connection.Data?.ClientData?.Type;
                if (type == ClientType.Operator || type == ClientType.AiHost)
                    connection.SendData(packet);
            });
        }

        /// <summary>A game's clock-and-zone file (4A37), carrying the instant as well.</summary>
        public Packet ServerClockPacket()
        {
            var now = DateTimeOffset.Now;
            return PacketBuilder
                .Init()
                .SetType(PacketType.SetServerClock)
                .AddData(new ServerClockData
                {
                    UnixMs = now.ToUnixTimeMilliseconds(),
                    UtcOffsetMinutes = (int)Math.Round(now.Offset.TotalMinutes)
                })
                .Build();
        }

        private void AnnounceServerClock(long nowMs)
        {
            if (nowMs - lastServerClockMs < ServerClockPeriodMs)
                return;
            lastServerClockMs = nowMs;
            BroadcastToGames(ServerClockPacket());
        }


        /// <summary>
        /// Takes a train out of service for good and makes every roster entry that was
        /// following it face the fact: a disposal path that stopped at the roster left
        /// a member working toward a train that no longer existed.
        /// </summary>
        public void DisposeHeldTrain(int trainId, string decidedBy)
        {
            var heldBefore = HeldTrains.Get(trainId);
            var owner = Data.TrainDisposal.OwnerOf(heldBefore, HeldTrains.Get, out int ownerId);
            var orders = AiOrders.Get(trainId);
            string report = heldBefore == null ? null
                : Data.TrainDisposal.Describe(heldBefore, owner, ownerId, LatestReportOf(trainId),
                                              Data.TrainDisposal.ControlMode(orders, heldBefore.HostId >= 0),
                                              decidedBy);
            var disposed = HeldTrains.Dispose(trainId, decidedBy);
            if (disposed == null)
                return;
            Program.Logger.Info("[Disposal] " + report);
            AnnounceHeldTrain(disposed);
            SectionGone(trainId, decidedBy, heldBefore, orders);
            ForgetAiTrain(trainId);
            if (Takeovers.Forget(trainId) != null)
            {
                Program.Logger.Info("[Takeover] Detached consist ID=" + trainId +
                                    " was disposed of (" + decidedBy + ") with a takeover in hand; it is forgotten.");
            }
            // One side of a split that ends disposed of leaves the other running on for
            // good: the part is forgotten whichever one goes.
            var separated = Separations.Forget(trainId);
            if (separated != null)
            {
                Program.Logger.Info("[Separation] " + Data.BrakePipeSeparationBook.Describe(separated) +
                                    " was disposed of (" + decidedBy + "); " +
                                    (Separations.IsOpen(separated.PartnerId)
                                        ? "train ID=" + separated.PartnerId + " stays held for its separation."
                                        : "nothing else is held for it."));
            }
            // A trail coupling held on a train that no longer exists is no coupling.
            ForgetConsistControls(trainId, "disposed of (" + decidedBy + ")");
        }

        /// <summary>
        /// Gives a held train the name a dispatcher chose for it, and tells every dispatcher,
        /// so their rosters show one name whether the train is out of service or running.
        /// </summary>
        public HeldTrain RenameHeldTrain(int trainId, string displayName,
                                         string dispatcherName, out string refusal)
        {
            string before = HeldTrains.Get(trainId)?.DisplayName;
            var renamed = HeldTrains.SetDisplayName(trainId, displayName, out refusal);
            if (renamed == null)
                return null;
            // The log would be missing what the world is calling the train, so it names
            // the train by the name it was given too.
            Program.Logger.Info("[HeldTrain] Train of '" +
                                renamed.OperatorData?.UserName + "' (ID=" + trainId + ") renamed from " +
                                "'" + before + "' to '" + renamed.DisplayName + "' by " +
                                (string.IsNullOrEmpty(dispatcherName) ? "a dispatcher" : dispatcherName));
            AnnounceHeldTrain(renamed);
            return renamed;
        }

        /// <summary>
        /// The names nobody else can speak under: every game connected at this moment,
        /// and the AI host's own name.
        /// </summary>
        public List<string> LiveNames()
        {
            var names = new List<string>();
            ExecuteForEachConnection((id, connection) =>
            {
                var type = connection.Data?.ClientData?.Type;
                if (type != ClientType.Operator && type != ClientType.AiHost)
                    return;
                string userName = connection.Data.OperatorData?.UserName;
                if (!string.IsNullOrWhiteSpace(userName))
                    names.Add(userName);
            });
            names.Add(AiHostService.HostName);
            return names;
        }

        /// <summary>
        /// A chat header with the wire's name checked: a name that could split it, or
        /// that carries no name at all, comes out as the dispatcher's own.
        /// </summary>
        public string JudgedChatOrder(string orderType, int dispatcherClientId)
        {
            if (!Data.DispatcherText.TryParseChatHeader(orderType, out var name,
                                                        out int orderId, out var text))
            {
                return orderType;
            }
            return Data.DispatcherText.FormatChatHeader(
                JudgedSpeaker(name, dispatcherClientId), orderId, text);
        }

        /// <summary>
        /// The name a dispatcher may speak under: the one given, if it is fit to travel
        /// in a chat header and nobody else is using it; the dispatcher's own otherwise.
        /// </summary>
        public string JudgedSpeaker(string name, int dispatcherClientId)
        {
            string dispatcher = Data.DispatcherText.ForConnection(dispatcherClientId);
            string trimmed = Data.PlayerName.Attribution(name);
            if (trimmed.Length == 0)
                return dispatcher;
            if (!Data.DispatcherText.FitsInChatHeader(trimmed))
                return dispatcher;
            if (Data.HeldTrainDisplayName.IsReserved(trimmed))
                return dispatcher;
            if (Data.PlayerName.IsSynthetic(trimmed))
                return dispatcher;
            if (Data.PlayerName.IsFallbackForm(trimmed))
                return dispatcher;
            foreach (string live in LiveNames())
            {
                if (string.Equals(live.Trim(), trimmed, StringComparison.OrdinalIgnoreCase))
                    return dispatcher;
            }
            // A held train presenting under the name keeps it, which holds over a
            // restart that has dropped its owner's socket.
            if (HeldTrains.PresentingAs(trimmed, accountId: 0) != null)
                return dispatcher;
            return trimmed;
        }

        /// <summary>
        /// Puts an AI train into service at <paramref name="at"/>: a synthetic client id,
        /// no game driving it (<c>HostId = -1</c>), so <see cref="AiHostService"/> will
        /// pick it up and write its route orders back on it.
        /// </summary>
        public Data.HeldTrain SpawnAiTrain(string trainFolder, TrainData at, string displayName = null,
                                           string runId = null, string callSign = null,
                                           AiJourneyData journey = null, string journeyBy = null,
                                           List<SpecialInstructionData> instructions = null,
                                           List<SpecialJourneyData> instructionJourneys = null)
        {
            if (at == null)
                return null;
            var synthetic = new ClientData { ID = NextID(), Type = ClientType.Operator };
            var held = HeldTrains.Spawn(synthetic, trainFolder, at, DrivingOperatorIds(-1),
                                        runId: runId, callSign: callSign);
            if (held == null)
            {
                Program.Logger.Error("[HeldTrain] An AI train could not be put into service as ID=" +
                                     synthetic.ID + ": the roster already holds a train under that id.");
                return null;
            }
            if (!string.IsNullOrWhiteSpace(displayName))
            {
                var renamed = HeldTrains.SetDisplayName(synthetic.ID, displayName, out string refusal);
                if (renamed != null)
                    held = renamed;
                else
                {
                    Program.Logger.Info("[HeldTrain] AI train ID=" + synthetic.ID +
                                        " could not be called '" + ChatLog.OneLine(displayName) + "' (" +
                                        refusal + "); it keeps '" + held.DisplayName + "'.");
                }
            }
            TrainMotion.Note(held.ClientData.ID, at.Position, at.Speed);
            Program.Logger.Info("[HeldTrain] AI train '" + held.OperatorData.UserName +
                                "' (ID=" + held.ClientData.ID + ") put into " +
                                "service at " + at.Position.ToString("0.0") + " m" +
                                (at.FrontRail != 0 ? " on Track " + at.FrontRail : string.Empty) +
                                " as '" + held.DisplayName + "', train '" + held.OperatorData.TrainFolder + "'" +
                                (string.IsNullOrEmpty(held.RunId) ? string.Empty : ", run '" + held.RunId + "'") +
                                (string.IsNullOrEmpty(held.CallSign) ? string.Empty : ", call sign '" + held.CallSign + "'") +
                                (held.HostId >= 0 ? ", driven by client " + held.HostId + "." : ", with no game in the world to drive it yet."));
            // The train enters the world holding, and with its name and length already
            // announced: a client that draws an unannounced train ignores every orders
            // packet about it, so an instruction arriving first would go nowhere at all.
            long nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            AnnounceAiOrders(AiOrders.SeedStartHold(held.ClientData.ID,
                AiSpawnStart.Until(nowMs), nowMs));
            Program.Logger.Info("[HeldTrain] AI train ID=" + held.ClientData.ID +
                                " stands for 15 s before its AI sets off, " +
                                "so every game draws it where it was put first.");
            if (journey != null)
            {
                // Stated before the train is announced, so nothing addressed to this
                // train id travels ahead of its own definition, and before its Special
                // Instructions.
                var seeded = AiOrders.SeedJourney(held.ClientData.ID, journey, journeyBy,
                                                  DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                AnnounceAiOrders(seeded);
                Program.Logger.Info("[HeldTrain] AI train ID=" + held.ClientData.ID + " runs " +
                                    AiJourneys.Describe(journey) + "; its orders carry the journey " + "before the train is announced.");
                ApplyJourneyActions(held.ClientData.ID);
            }
            if (instructions != null && instructions.Count > 0)
            {
                var withInstructions = AiOrders.SeedSpecialInstructions(
                    held.ClientData.ID, instructions, journeyBy,
                    DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), instructionJourneys);
                AnnounceAiOrders(withInstructions);
                Program.Logger.Info("[SpecialInstruction] AI train ID=" + held.ClientData.ID +
                                    " carries " + instructions.Count + " Special Instruction(s) from its " +
                                    "library definition: " +
                                    string.Join(", ", System.Linq.Enumerable.Select(instructions,
                                        i => i.Id + " '" + i.Name + "'")) + ".");
            }
            Broadcast(RosterAnnouncement(held.ClientData, held.OperatorData, held.AccountId));
            Broadcast(PacketBuilder
                .Init()
                .SetType(PacketType.CLIENT_UPDATE_POSITION)
                .AddData(held.ClientData)
                .AddData(held.TrainData)
                .Build());
            AnnounceHeldTrain(held);
            return held;
        }

        /// <summary>
        /// A change to which cars are in a game's consist: uncoupling cars off its
        /// train, which leaves them as a detached consist, or coupling to a detached
        /// consist, which is then disposed of. A report that arrives without a change
        /// record at all carries nothing and is discarded.
        /// </summary>
        public void ConsistChanged(Connection from, ConsistChangeData change)
        {
            if (from?.Data?.ClientData == null || change == null)
                return;
            lock (consistGate)
            {
                long nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                // A hosted train is the consist itself and can be split or added to, so
                // the uncoupling and the recoupling are two directions of the same thing.
                if (change.Hosted || from.Data.ClientData.Type == ClientType.AiHost)
                {
                    if (change.Kind == ConsistChangeKind.Coupled)
                    {
                        HostedCoupled(from, change, nowMs);
                        return;
                    }
                    HostedConsistChanged(from, change, nowMs);
                    return;
                }
                int hostId = from.Data.ClientData.ID;
                string userName = from.Data.OperatorData?.UserName ?? string.Empty;
                if (change.Kind == ConsistChangeKind.Transferred)
                {
                    SectionTransferred(from, change, nowMs);
                    return;
                }

                change.TrainId = hostId;
                change.UserName = userName;
                change.UnixMs = nowMs;
                change.Refusal = string.Empty;
                // Coupling a detached consist needs no authority first: the judgment is
                // for a separation only.
                UncouplingDecision consistAllowed = change.Kind == ConsistChangeKind.Uncoupled
                                                     ? Uncoupling.Evaluate(userName,
                                                                           change.SpeedAtSeparation)
                                                     : null;
                Data.CouplerFailureBook.Order mechanical =
                    MechanicalFailureOf(hostId, change);
                if (mechanical != null)
                {
                    // The driver pulled the handle; the coupler made the parting.
                    consistAllowed = MechanicalDecision(change);
                }
                else if (change.Kind == ConsistChangeKind.Uncoupled)
                {
                    consistAllowed = JudgeConsistUncoupling(hostId, userName, change,
                                                            consistAllowed, nowMs);
                }
                else
                {
                    JudgeConsistCoupling(hostId, change, nowMs);
                }
                change.Authorization = consistAllowed != null ? consistAllowed.Authorization
                                                                : Data.UncouplingAuthorization.NotRequired;
                change.AuthorizedBy = consistAllowed?.By ?? string.Empty;
                change.AuthorizedUnixMs = consistAllowed != null ? consistAllowed.UnixMs : 0;
                change.AuthorizationReason = consistAllowed?.Reason ?? string.Empty;

                string authNote = consistAllowed == null
                    ? string.Empty
                    : " " + Data.UncouplingRules.Describe(consistAllowed) + ".";
                if (change.Remaining != null)
                {
                    // The car map echoed must be the one the host sent, or its seqNum
                    // guard reverts the change.
                    from.Data.TrainData = change.Remaining;
                    TrainMotion.Note(hostId, change.Remaining.Position, change.Remaining.Speed);
                }

                string hostText = "'" + ChatLog.OneLine(userName) + "' (ID=" + hostId + ")";
                string remainingArr = Data.ConsistCars.Describe(change.Remaining?.CarMap) +
                                      " (" + (change.Remaining?.CarMap?.Length ?? 0) + " cars)";
                string otherArr = Data.ConsistCars.Describe(change.Other?.CarMap) +
                                  " (" + (change.Other?.CarMap?.Length ?? 0) + " cars)";
                string atText = (change.Remaining?.Position ?? double.NaN)
                                    .ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) +
                                " m at " +
                                (Math.Abs(change.SpeedAtSeparation) * 3.6)
                                    .ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) +
                                " km/h";

                Packet packet;
                switch (change.Kind)
                {
                    case ConsistChangeKind.Uncoupled:
                        if (change.Other == null)
                        {
                            change.Refusal = "The cars cut off were not described, so there is no detached consist to keep.";
                            LogCritical("[Consist] " + hostText + " uncoupled at " + atText +
                                        ", change " + change.Sequence + ": now " + remainingArr + "; " +
                                        change.Refusal + authNote);
                            ConsistControls.Uncoupled(hostId, change.Remaining, -1, null, change.Sequence);
                            packet = ConsistChangePacket(change);
                            from.SendData(packet);
                            BroadcastToDispatchers(packet);
                            RelayConsistReport(from, change.Remaining);
                            AnnounceConsistControls();
                            break;
                        }
                        var detached = new ClientData { ID = NextID(), Type = ClientType.Operator };
                        var consist = HeldTrains.Detach(detached,
                                                        DetachedFolder(change,
                                                                       from.Data.OperatorData?.TrainFolder),
                                                        change.Other, hostId, userName, change.Sequence,
                                                        hostId, DrivingOperatorIds(-1));
                        if (consist == null)
                        {
                            change.Refusal = "The detached consist could not be kept: the roster already " +
                                             "holds a train as ID " + detached.ID + ".";
                            LogCritical("[Consist] " + hostText + " uncoupled at " + atText +
                                        ", change " + change.Sequence + ": now " + remainingArr + "; " +
                                        change.Refusal + authNote);
                            ConsistControls.Uncoupled(hostId, change.Remaining, -1, null, change.Sequence);
                            packet = ConsistChangePacket(change);
                            from.SendData(packet);
                            BroadcastToDispatchers(packet);
                            RelayConsistReport(from, change.Remaining);
                            AnnounceConsistControls();
                            break;
                        }
                        change.OtherId = consist.ClientData.ID;
                        // The trail couplings ride with the consists they became.
                        ConsistControls.Uncoupled(hostId, change.Remaining, change.OtherId,
                                                  change.Other, change.Sequence);
                        TrainMotion.Note(change.OtherId, change.Other.Position, change.Other.Speed);
                        // A moving parting opens the brake pipe between the trains and
                        // lifts EMG; a stationary one opens nothing.
                        change.SeparationOpen = mechanical != null
                            ? OpenMechanicalSeparation(hostId, change, mechanical, nowMs)
                            : Separations.Open(hostId, change.Remaining?.Position ?? double.NaN,
                                               change.OtherId, change.Other.Position,
                                               change.SpeedAtSeparation, nowMs);
                        if (change.SeparationOpen)
                        {
                            StampSeparation(hostId, change.Remaining);
                            StampSeparation(change.OtherId, change.Other);
                            // What the roster keeps for the detached consist is stamped as
                            // well when it is not the report itself.
                            if (!ReferenceEquals(consist.TrainData, change.Other))
                                StampSeparation(change.OtherId, consist.TrainData);
                        }

                        packet = ConsistChangePacket(change);
                        from.SendData(packet);
                        BroadcastToDispatchers(packet);
                        // A new entry on every dispatcher's roster, and its train on
                        // everyone's, so a dispatcher can look at it without waiting
                        // for the driver's next entry.
                        Broadcast(RosterAnnouncement(consist.ClientData, consist.OperatorData,
                                                     consist.AccountId));
                        Broadcast(PacketBuilder
                            .Init()
                            .SetType(PacketType.CLIENT_UPDATE_POSITION)
                            .AddData(consist.ClientData)
                            .AddData(consist.TrainData)
                            .Build());
                        AnnounceHeldTrain(consist);
                        SectionSplit(hostId, consist, change, nowMs);
                        RelayConsistReport(from, change.Remaining);
                        LogCritical("[Consist] " + hostText + " uncoupled at " + atText + ", change " +
                                    change.Sequence + ": now " + remainingArr + "; the cars cut off " +
                                    (change.OtherAhead ? "ahead" : "behind") + ", " + otherArr +
                                    ", are detached consist ID=" + consist.ClientData.ID +
                                    " '" + consist.DisplayName + "', " +
                                    Data.DetachedConsists.StatusText(consist.DetachedStatus, consist.TakeoverMode) +
                                    ", hosted by client " + consist.HostId + "." + authNote);
                        if (change.SeparationOpen)
                        {
                            LogCritical("[Separation] " + (mechanical != null
                                                              ? "MECHANICAL FAILURE"
                                                              : "MOVING UNCOUPLING") +
                                        " / EMG ACTIVATED: " + hostText + " parted at " + atText +
                                        ": Brake Pipe Separation. The player's " +
                                        "train (ID=" + hostId + ") and detached consist ID=" +
                                        change.OtherId + " are both held in emergency braking, EMG ACTIVE, until each is " +
                                        "recoupled or given a Brake Pipe Recovery; Permit and Force EB Reset are refused for both meanwhile.");
                        }
                        VerifyUncoupling(hostId, from.Data.OperatorData?.TrainFolder,
                                         change, nowMs);
                        if (!string.IsNullOrEmpty(change.RemoteBy))
                        {
                            Program.Logger.Info("[Consist] remote: the uncoupling of " + hostText +
                                                " was dispatcher '" + Logging.ChatLog.OneLine(change.RemoteBy) + "''s (request " +
                                                change.RemoteRequestId + ")" +
                                                (change.RemoteEmergencyBoth
                                                    ? ", both sections on their emergency brake"
                                                    : string.Empty) +
                                                (change.RemoteNotify ? ", every dispatcher notified" : string.Empty) +
                                                ".");
                        }
                        AnnounceConsistControls();
                        if (mechanical != null)
                            MechanicalSeparation(hostId, change, mechanical, nowMs);
                        else
                            CouplersUncoupled(hostId, change);
                        break;
                    case ConsistChangeKind.Coupled:
                        if (PlayerRecoupled(from, change, nowMs))
                            break;

                        var prior = change.OtherId >= 0 ? HeldTrains.Get(change.OtherId) : null;
                        if (prior == null || !prior.Detached)
                        {
                            change.Refusal = change.OtherId < 0
                                ? "The cars coupled to were no detached consist the server knows of; " +
                                  "nothing was disposed of."
                                : "Train " + change.OtherId + " is not a detached consist; it was not disposed of.";
                        }
                        else if (prior.HostId != hostId)
                        {
                            change.Refusal = "Detached consist " + change.OtherId + " is hosted by client " +
                                             prior.HostId + ", not by the game that coupled to it; it stays where it is.";
                        }
                        packet = ConsistChangePacket(change);
                        from.SendData(packet);
                        BroadcastToDispatchers(packet);
                        // The report is about the train that is still here, so a
                        // dispatcher with it selected watches it drive off.
                        RelayConsistReport(from, change.Remaining);
                        string coupledAgainstTaps = CouplingAgainstBook(hostId, change);
                        bool meetingValvesOpen2 = MeetingValvesOpen(hostId, change);
                        ConsistControls.Coupled(hostId, change.Remaining,
                                                change.Refusal.Length == 0 ? change.OtherId : -1,
                                                change.Sequence, change.Other, change.OtherAhead);
                        if (change.Refusal.Length == 0)
                        {
                            // A coupling that closes a part's brake pipe lifts its held EMG.
                            foreach (var rejoined in Separations.Coupled(hostId, change.OtherId))
                            {
                                Program.Logger.Info("[Separation] " + Data.BrakePipeSeparationBook.Describe(rejoined) +
                                                    ": its brake pipe is closed by the recoupling; it is no longer held for it.");
                            }
                            CouplingRegistered(hostId, change,
                                change.RemoteBy.Length > 0
                                    ? CouplingEventKind.RemoteConnect
                                    : CouplingEventKind.Connect,
                                change.RemoteBy.Length > 0
                                    ? "dispatcher " + change.RemoteBy
                                    : "Connect by " + (userName.Length > 0 ? userName : "client " + hostId),
                                meetingValvesOpen2, 0, nowMs);
                            DisposeHeldTrain(change.OtherId,
                                             "coupled to " + (userName.Length > 0 ? userName : "client " + hostId));
                        }
                        LogCritical("[Consist] " + hostText + " coupled " +
                                    (change.OtherAhead ? "ahead of" : "behind") + " its train at " + atText +
                                    ", change " + change.Sequence + ": " +
                                    "now " + remainingArr + "; detached consist ID=" + change.OtherId + ", " +
                                    otherArr + ", " +
                                    (change.Refusal.Length == 0
                                        ? "is part of it now and disposed of."
                                        : "NOT disposed of: " + change.Refusal) + coupledAgainstTaps);
                        AnnounceConsistControls();
                        break;
                }
            }
        }

        private static Packet ConsistChangePacket(ConsistChangeData change)
        {
            return PacketBuilder
                .Init()
                .SetType(PacketType.CLIENT_CONSIST_CHANGE)
                .AddData(change)
                .Build();
        }

        /// <summary>
        /// A train's report as it stands after the change, passed on exactly as a
        /// client's own reports go out to the others.
        /// </summary>
        private void RelayConsistReport(Connection from, TrainData report)
        {
            if (report == null)
                return;
            var packet = PacketBuilder
                .Init()
                .SetType(PacketType.CLIENT_UPDATE_POSITION)
                .AddData(from.Data.ClientData)
                .AddData(report)
                .Build();
            int sender = from.Data.ClientData.ID;
            ExecuteForEachConnection((id, connection) =>
            {
                if (id != sender)
                    connection.SendData(packet);
            });
        }


        /// <summary>
        /// The trains an AI host has catalogued for the server.
        /// </summary>
        public List<string> AiHostTrainCatalogue
        {
            get { lock (trainCatalogue) return new List<string>(trainCatalogue); }
        }

        /// <summary>
        /// The catalogue, but only while the host that announced it is still connected
        /// (null otherwise), so a vanished host's catalogue is not believed.
        /// </summary>
        private List<string> CatalogueFromAHostHereNow(out bool anyHost)
        {
            int setDownStationIndex;
            string setDownStationName;
            return CatalogueFromAHostHereNow(out anyHost, out setDownStationIndex, out setDownStationName);
        }

        /// <summary>The station the set-down was taken at (4A40.7).</summary>
        private List<string> CatalogueFromAHostHereNow(out bool anyHost,
                                                       out int setDownStationIndex,
                                                       out string setDownStationName)
        {
            List<double> lengths;
            return CatalogueFromAHostHereNow(out anyHost, out setDownStationIndex,
                                             out setDownStationName, out lengths);
        }

        /// <summary>The length each catalogued train's timetable expects (4A45).</summary>
        private List<string> CatalogueFromAHostHereNow(out bool anyHost,
                                                       out int setDownStationIndex,
                                                       out string setDownStationName,
                                                       out List<double> lengths)
        {
            int fromId;
            int setDown;
            string setDownAt;
            List<string> folders;
            List<double> catalogueLengths;
            lock (trainCatalogue)
            {
                fromId = trainCatalogueFrom;
                folders = new List<string>(trainCatalogue);
                catalogueLengths = new List<double>(trainCatalogueLengths);
                setDown = trainCatalogueSetDownIndex;
                setDownAt = trainCatalogueSetDownName;
            }
            bool here = false;
            bool hosts = false;
            ExecuteForEachConnection((id, connection) =>
            {
                if (connection.Data?.ClientData?.Type != ClientType.AiHost)
                    return;
                hosts = true;
                if (id == fromId)
                    here = true;
            });
            anyHost = hosts;
            bool known = fromId >= 0 && here;
            setDownStationIndex = known ? setDown : -1;
            setDownStationName = known ? setDownAt : null;
            lengths = known ? catalogueLengths : null;
            return known ? folders : null;
        }
    }
}
