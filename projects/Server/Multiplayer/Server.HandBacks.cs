/*
 * Returns AI-driven trains to their players, runs the once-a-second background loop that drives
 * this and the other held-train work, and handles session setup: test spawns from the environment,
 * route-file lookup and loading, the listen port and the accept loop. The handBacksSent set links
 * the hand-back steps. HandBack adds a train's id before sending, HandBackRefused removes it,
 * LaunchForAutoReclaim acts only while the id is there, and ForgetAiTrain clears it along with the
 * other per-train stores. TickAutoReclaims gathers facts, including the statuses NoteAiStatus
 * keeps in lastAiStatus, asks AutoReclaim for a step, stores the result through AiOrders and
 * announces it. Each StartHeldTrainTimer call starts one more loop thread, and Start blocks its
 * caller for ever while it accepts TCP clients.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using Multiplayer;
using Multiplayer.Data;
using Newtonsoft.Json;
using Server.Logging;

namespace Server.Multiplayer
{
    internal partial class Server
    {
        /// <summary>Puts the test trains named in the environment into service, once.</summary>
        public void SpawnTestTrainIfAsked(string trainFolder)
        {
            // When the variable is unset or blank, this returns before the flag is touched, so a
            // later call made once the variable is set can still spawn.
            string stations = Environment.GetEnvironmentVariable(SpawnTestVariable);
            if (string.IsNullOrWhiteSpace(stations))
            {
                return;
            }

            // Interlocked.Exchange sets the flag to 1 and returns the old value in one atomic
            // step, so only the first caller that gets this far goes on, even across threads;
            // every later call returns here.
            if (Interlocked.Exchange(ref testTrainSpawned, 1) != 0)
            {
                return;
            }

            // A non-empty folder variable replaces the folder passed in, and it is used for every
            // entry below.
            string folder = Environment.GetEnvironmentVariable(SpawnTestFolderVariable);
            if (!string.IsNullOrEmpty(folder))
            {
                trainFolder = folder;
            }

            // Entries are separated by semicolons, and each is a station index that may be
            // followed by '@' and a station name; "3@Central; 5" asks for a train at station 3
            // labelled Central and one at station 5 with no name.
            foreach (string entry in stations.Split(';'))
            {
                if (string.IsNullOrWhiteSpace(entry))
                {
                    continue;
                }

                string index = entry.Trim();
                string stationName = string.Empty;
                // Only the first '@' splits the entry, so any later '@' stays in the name, and the
                // text before it must be the index.
                int at = index.IndexOf('@');
                if (at >= 0)
                {
                    stationName = index.Substring(at + 1).Trim();
                    index = index.Substring(0, at).Trim();
                }

                // The index is parsed with the invariant culture, and a negative value is rejected
                // just like unparsable text; the loop logs the entry and goes on with the next
                // one.
                if (!int.TryParse(index, NumberStyles.Integer, CultureInfo.InvariantCulture, out int stationIndex) || stationIndex < 0)
                {
                    Program.Logger.Error("[HeldTrain] OBND_MP_SPAWN_AI_TRAIN_AT has '" + ChatLog.OneLine(entry.Trim())
                        + "', which is not a station index (optionally followed by '@' and the station's name). No AI train was put into service for it.");
                    continue;
                }

                // A null result from RequestSpawn means the train could not even be queued, and
                // the reason comes back through why; a non-null result is not looked at further
                // here.
                if (RequestSpawn(trainFolder, stationIndex, stationName, 0, string.Empty, SpawnTestVariable, out string why) == null)
                {
                    Program.Logger.Error(string.Format("[HeldTrain] {0} asked for a train at station {1}", SpawnTestVariable, stationIndex)
                        + StationLabel(ChatLog.OneLine(stationName)) + ", and it could not even be taken to wait: " + why);
                }
            }
        }

        /// <summary>Forgets a train that exists no longer, so a new train that happens to reuse its number cannot inherit its intentions.</summary>
        public void ForgetAiTrain(int trainId)
        {
            // Each per-train store is cleared by id, so a later train that reuses this number
            // starts with no jumps, orders, watches, motion, lateness, timetable or status left
            // over.
            StationJumps.Forget(trainId);
            AiOrders.Remove(trainId);
            IdleWatch.Forget(trainId);
            RequestWatch.Forget(trainId);
            CrossoverWatch.Clear(trainId);
            TrainMotion.Forget(trainId);
            Lateness.Forget(trainId);

            // Only when NoteDriven reports true is the crossover protection broadcast again;
            // otherwise nobody is told.
            if (Reservations.NoteDriven(trainId, false))
            {
                BroadcastCrossoverProtection();
            }

            // Each collection is locked on itself, the same object the other methods here lock
            // when they touch it.
            lock (handBacksSent) { handBacksSent.Remove(trainId); }
            lock (Timetables) { Timetables.Remove(trainId); }
            lock (lastAiStatus) { lastAiStatus.Remove(trainId); }
            lock (autoReclaimLaunched) { autoReclaimLaunched.Remove(trainId); }
        }

        /// <summary>An error the server's own world model cannot be trusted over, set apart in the console log where it is to be read first.</summary>
        public static void LogCritical(string message) => Program.Logger.Error("[CRITICAL] " + message);

        /// <summary>Every train currently inside a work zone.</summary>
        public List<int> TrainsInside(AiWorkZoneData zone)
        {
            // A null zone gives an empty list, not null, so callers can iterate the result without
            // a check.
            var inside = new List<int>();
            if (zone == null)
            {
                return inside;
            }

            // Connected players' trains are checked first; a connection that has no train or
            // client data yet is skipped.
            ExecuteForEachConnection((id, connection) =>
            {
                var place = connection.Data.TrainData;
                if (place == null || connection.Data.ClientData == null)
                {
                    return;
                }

                if (zone.Contains(place.Position))
                {
                    inside.Add(connection.Data.ClientData.ID);
                }
            });

            // The trains in HeldTrains are then checked the same way by their last known position,
            // and one without train or client data is skipped.
            foreach (var held in HeldTrains.All())
            {
                if (held.TrainData != null && held.ClientData != null
                    && zone.Contains(held.TrainData.Position))
                {
                    inside.Add(held.ClientData.ID);
                }
            }

            return inside;
        }

        /// <summary>Stops waiting for the player who was to take a train, after the window has gone unused.</summary>
        private void ExpireHandBacks(long nowMs)
        {
            // LapseHandBacks gets the current time and ClaimantOnTheWay as the test of whether the
            // returning player is still coming; each item it returns is a hand-back whose window
            // has run out.
            foreach (var lapsed in AiOrders.LapseHandBacks(
                nowMs, playerId => ClaimantOnTheWay(playerId)))
            {
                var orders = lapsed.Orders;
                // A negative station index with a real position marks a hand-back that was to
                // happen where the train stands rather than at a station; only the wording of the
                // log depends on it.
                bool offStation = lapsed.StationIndex < 0 && !double.IsNaN(lapsed.Position);
                Program.Logger.Info($"[AiOrders] Train ID={orders.TrainId} waited {HandBackWindowMs / 1000} s, secured "
                    + $"{HandBackPlace(lapsed.StationIndex, lapsed.Position)}, for '{orders.ReturningPlayerName}' (client {orders.ReturningPlayerId}) "
                    + "to take it back, and they did not come; the hand-over is called off"
                    + (offStation
                        ? " -- away from a station: a train halted there carries on under the AI, and one with no station left stays secured where it stands."
                        : " and the AI carries on with the train.") + " Return Control to Player hands it back again.");
                // The orders as LapseHandBacks left them are announced, so the called-off
                // hand-over is not kept only in the log.
                AnnounceAiOrders(orders);
            }
        }

        // ---- automatic transfer of control -----------------------------------------------------

        /// <summary>Whether a player is close enough to taking a train over for a hand-back to be held open for them: launched, and not yet in game.</summary>
        private bool ClaimantOnTheWay(int playerId)
        {
            // A player that OperatorOf cannot find is not on the way, and the hand-back window is
            // not kept open for them.
            if (OperatorOf(playerId, out var operatorState) == null)
            {
                return false;
            }

            // Only Ready and Loading count as on the way; any other state, including a player
            // already in game, lets the window lapse.
            return operatorState == OperatorLifecycleState.Ready
                || operatorState == OperatorLifecycleState.Loading;
        }

        /// <summary>Sends a work zone to everyone.</summary>
        public void AnnounceWorkZone(AiWorkZoneData zone)
        {
            // A null zone sends nothing.
            if (zone == null)
            {
                return;
            }

            // Broadcast sends the zone to every connection, unlike HandBack, which sends to one
            // player only.
            Broadcast(PacketBuilder.Init()
                .SetType(PacketType.DISPATCHER_SET_WORK_ZONE)
                .AddData(zone)
                .Build());
        }

        /// <summary>Hands a train back to the player it was taken from, once the host's AI has given it up.</summary>
        public void HandBack(int trainId, int playerId, int stationIndex, double trackPosition, int railIndex)
        {
            // A player is only to be handed a train which is wholly on Track 0.
            if (railIndex != 0 || !OnTrack0(trainId))
            {
                // ReclaimBlock supplies the reason when it has one, and otherwise the rail number
                // is given; nothing is recorded in handBacksSent on this path, so a later call can
                // try again.
                Program.Logger.Info($"[AiOrders] Train ID={trainId} is not handed back to client {playerId}: it is "
                    + (ReclaimBlock(trainId) ?? $"on rail {railIndex}") + ", and a player is given a train only wholly on Track 0, its crossing over");
                return;
            }

            lock (handBacksSent)
            {
                // Add returns false when the id is already in the set, so a repeated HandBack for
                // a train not yet refused or forgotten sends nothing.
                if (!handBacksSent.Add(trainId))
                {
                    return;
                }
            }

            Program.Logger.Info($"[AiOrders] Handing train ID={trainId} back to its player, now client {playerId}, "
                + $"{HandBackPlace(stationIndex, trackPosition)} on rail {railIndex}");
            // TrackPosition is filled only when there is no station (negative index) and is NaN at
            // a station; station 4 gives NaN, while station -1 at 1234.5 m gives 1234.5, which
            // HandBackPlace then words as where the train stands.
            var data = new HandBackData { TrainId = trainId, PlayerId = playerId, StationIndex = stationIndex, StationName = string.Empty, RailIndex = railIndex, TrackPosition = stationIndex < 0 ? trackPosition : double.NaN };
            var packet = PacketBuilder.Init()
                .SetType(PacketType.HandBack)
                .AddData(data)
                .Build();
            // Only the connection whose id matches playerId gets the packet; if no such connection
            // exists, nothing is sent, but the train stays marked in handBacksSent.
            ExecuteForEachConnection((id, connection) =>
            {
                if (id == playerId)
                {
                    connection.SendData(packet);
                }
            });
        }

        /// <summary>Where a train is handed back, in words: at a station, or -- where the server must decide it has reached -- where it stands.</summary>
        internal static string HandBackPlace(int stationIndex, double trackPosition)
            => stationIndex >= 0 || double.IsNaN(trackPosition) || double.IsInfinity(trackPosition)
                ? "at station " + stationIndex.ToString(System.Globalization.CultureInfo.InvariantCulture)
                : "where it stands, at " + trackPosition.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " m";

        /// <summary>The host's game could not comply with a hand-back, so the server stops waiting rather than treating the train as handed over.</summary>
        public void HandBackRefused(int trainId, int playerId, int stationIndex, double trackPosition, string why)
        {
            // Only a hand-back marked as sent is refused, so a second refusal, or one for a train
            // never handed back, returns here; removing the id lets a later HandBack send again.
            lock (handBacksSent)
            {
                if (!handBacksSent.Remove(trainId))
                {
                    return;
                }
            }

            Program.Logger.Info($"[AiOrders] Train ID={trainId} was not taken back by client {playerId} "
                + $"{HandBackPlace(stationIndex, trackPosition)}: {why}");

            // An automatic transfer under way ends too, and the AI keeps the train.
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // Only a transfer in the Transferring state is ended as Failed here, and automatic
            // transfers in any other state are left as they are.
            var transferState = AiOrders.Get(trainId).AutoReclaim;
            if (transferState == AutoReclaimState.Transferring)
            {
                var orders = AiOrders.FinishAutoReclaim(trainId, AutoReclaimState.Failed,
                    "The player's game could not take the train there: "
                    + (string.IsNullOrEmpty(why) ? "it turned the hand-over down" : why) + ". The AI keeps the train.", now);
                // The log line is skipped when FinishAutoReclaim returns null, but the result is
                // still passed to AnnounceAiOrders, as TickAutoReclaims also does with a null
                // update.
                if (orders != null)
                {
                    Program.Logger.Info($"[AutoReclaim] Train ID={trainId}: failed -- {orders.AutoReclaimDetail}");
                }
                AnnounceAiOrders(orders);
            }

            // An alert is raised for every refusal that passed the check above, whether or not an
            // automatic transfer was under way; a blank reason gets a fixed wording.
            AnnounceAiOrders(AiOrders.RaiseAlert(trainId,
                "The train could not be handed over: " + (string.IsNullOrEmpty(why) ? "the player's game turned it down" : why), now));
        }

        /// <summary>Keeps the latest status the host reported for an AI train.</summary>
        public void NoteAiStatus(AiStatusData status)
        {
            // A null status is ignored, and the last one stored for the train stays.
            if (status == null)
            {
                return;
            }

            lock (lastAiStatus)
            {
                // The result of Copy is stored by train id, replacing any earlier report for that
                // train, so only the latest is ever read by AutoReclaimFactsOf.
                lastAiStatus[status.TrainId] = status.Copy();
            }
        }

        /// <summary>Why an automatic transfer of control cannot be asked for as given, or null if it can.</summary>
        public string AutoReclaimRefusal(AiCommandData command)
        {
            // A train that HeldTrains does not hold cannot be transferred.
            var held = HeldTrains.Get(command.TrainId);
            if (held == null)
            {
                return "That train is not being driven by the AI.";
            }

            var orders = AiOrders.Get(command.TrainId);
            // A spawned or detached train needs a returning player, given by id or by name; other
            // held trains pass this check without one.
            if ((held.Spawned || held.Detached)
                && orders.ReturningPlayerId < 0 && string.IsNullOrEmpty(orders.ReturningPlayerName))
            {
                return "The train has no player to give it back to. Allow a player to take it over first.";
            }

            // Without any train data the place cannot be checked against the train, so the request
            // is allowed.
            var train = held.TrainData;
            if (train == null)
            {
                return null;
            }

            // For a signal the target is 15 m short of the given position, and other kinds use the
            // position as given; a signal at 2000 m gives a target of 1985 m.
            double target = command.LocationKind == SpawnLocationKind.Signal ? command.TrackPosition - 15d : command.TrackPosition;
            // A non-finite target skips the position checks and is allowed.
            if (!SpawnRules.IsFinite(target))
            {
                return null;
            }

            // The front of the train is its position plus its front overhang, and the
            // behind-the-train test below is measured from it.
            double front = train.Position + train.FrontOverhang;
            string place = command.LocationKind == SpawnLocationKind.Station
                ? (string.IsNullOrEmpty(command.StationName) ? "That station" : command.StationName)
                : "That place";
            // A target more than 12 m behind the front is refused only when the front is on rail
            // 0; with the front at 1000 m, 988 m passes and 987 m is refused.
            if (train.FrontRail == 0 && target < front - 12d)
            {
                return place + " is behind the train (its front is at " + AiReclaim.PositionWords(front) + "): choose one ahead of it on Track 0.";
            }

            // When the AI path ends on Track 0 and a finite reclaim position is known, a target
            // more than 12 m short of it is refused; with a reclaim position of 3000 m, 2990 m
            // passes and 2987 m is refused.
            if (AiPaths.EndsOnTrack0(orders.AiPath) && SpawnRules.IsFinite(orders.ReclaimPosition) && target < orders.ReclaimPosition - 12d)
            {
                return place + " is short of where the whole train has cleared its return crossover: choose a place at "
                    + AiReclaim.PositionWords(orders.ReclaimPosition) + " or beyond.";
            }

            return null;
        }

        /// <summary>What the server knows of a train that bears on its automatic transfer of control.</summary>
        private AutoReclaimFacts AutoReclaimFactsOf(AiOrdersData orders, HeldTrain held)
        {
            // The train data may be null, and it is passed on as At just as it is.
            var train = held.TrainData;
            AiStatusData status;
            // The latest status is read under lastAiStatus's own lock; with no status, the station
            // index is -1 and the train does not count as at a work zone.
            lock (lastAiStatus)
            {
                lastAiStatus.TryGetValue(orders.TrainId, out status);
            }

            var playerState = default(OperatorLifecycleState);
            // A negative returning id skips the lookup, so the player counts as neither connected
            // nor in game, and playerState keeps its default.
            var player = orders.ReturningPlayerId >= 0 ? OperatorOf(orders.ReturningPlayerId, out playerState) : null;
            return new AutoReclaimFacts
            {
                At = train,
                Orders = orders,
                CrossoverHeld = Reservations.All().Any(r => r.TrainId == orders.TrainId),
                StationIndex = status != null ? status.StationIndex : -1,
                AtWorkZone = status != null && status.Cause == AiIdleCause.WorkZoneYield,
                PlayerConnected = player != null,
                PlayerInGame = player != null && TrainTakeOver.InGame(playerState),
                ViaRails = ViaRailsAt(train)
            };
        }

        /// <summary>Moves every automatic transfer of control on by one step.</summary>
        private void TickAutoReclaims(long nowMs)
        {
            // Every active transfer is read afresh each tick, and one whose train is no longer
            // held is skipped without change.
            foreach (var orders in AiOrders.ActiveAutoReclaims())
            {
                var held = HeldTrains.Get(orders.TrainId);
                if (held == null)
                {
                    continue;
                }

                // Read turns the facts into a reading of met conditions and any block, and Decide
                // picks this tick's step from the orders, the reading and the time.
                var reading = AutoReclaim.Read(AutoReclaimFactsOf(orders, held));
                var step = AutoReclaim.Decide(orders, reading, nowMs);
                int trainId = orders.TrainId;
                string player = string.IsNullOrEmpty(orders.ReturningPlayerName) ? "the player" : orders.ReturningPlayerName;
                // updated stays null when the step changes nothing, and the orders as read are
                // then used for the launch check after the switch.
                AiOrdersData updated = null;
                switch (step)
                {
                    case AutoReclaimStep.AwaitDispatcher:
                        updated = AiOrders.AutoReclaimProgress(trainId, AutoReclaimState.AwaitingDispatcher, reading.Met,
                            "Every condition is met: the train waits secured " + AutoReclaim.LocationWords(orders)
                            + " for a dispatcher to transfer control to " + player + ".", nowMs);
                        // This is logged only when AutoReclaimProgress returns orders, so the step
                        // is recorded in the log together with the stored change.
                        if (updated != null)
                        {
                            Program.Logger.Info($"[AutoReclaim] Train ID={trainId}: every condition is met {AutoReclaim.LocationWords(orders)}; "
                                + "automatic transfer is off, so it waits for a dispatcher");
                        }
                        break;

                    case AutoReclaimStep.BackToPending:
                        // The reading's block becomes the stored detail, so the reason the train
                        // is no longer ready is shown with its orders.
                        updated = AiOrders.AutoReclaimProgress(trainId, AutoReclaimState.Pending, reading.Met, reading.Block, nowMs);
                        if (updated != null)
                        {
                            Program.Logger.Info($"[AutoReclaim] Train ID={trainId}: no longer ready for its transfer -- {reading.Block}");
                        }
                        break;

                    case AutoReclaimStep.Notify:
                        updated = AiOrders.AutoReclaimProgress(trainId, AutoReclaimState.Notifying, reading.Met,
                            "Every condition is met: " + player + " is told, and control is transferred in 10 s.", nowMs);
                        if (updated != null)
                        {
                            Program.Logger.Info($"[AutoReclaim] Train ID={trainId}: every condition is met {AutoReclaim.LocationWords(orders)}; "
                                + $"{player} (client {orders.ReturningPlayerId}) is told: \"{AutoReclaim.NoticeMessage(orders)}\"");
                        }
                        break;

                    case AutoReclaimStep.Transfer:
                        // If the orders returned here are in the Transferring state, the launch
                        // check after the switch acts in this same tick.
                        updated = AiOrders.BeginAutoReclaimTransfer(trainId, reading.Met, nowMs);
                        if (updated != null)
                        {
                            var train = held.TrainData;
                            // With no train data, the front and speed log as NaN and the brake
                            // notch as empty, so the line is still written.
                            Program.Logger.Info($"[AutoReclaim] Train ID={trainId}: every condition is met; transferring control to {player} (client {orders.ReturningPlayerId}) "
                                + string.Format("{0} by Force Control to Player -- front at {1:0.0} m, ",
                                    AutoReclaim.LocationWords(orders), train == null ? double.NaN : train.Position + train.FrontOverhang)
                                + string.Format("{0:0.00} m/s, brake notch {1}{2}; conditions {3}",
                                    train == null ? double.NaN : train.Speed,
                                    train?.BrakeNotch,
                                    train != null && train.EmergencyBrake ? ", emergency brake" : string.Empty,
                                    AutoReclaim.MetInWords(reading.Met)));
                        }
                        break;

                    case AutoReclaimStep.Fail:
                        updated = AiOrders.FinishAutoReclaim(trainId, AutoReclaimState.Failed, AutoReclaim.FailureReason(orders, reading), nowMs);
                        if (updated != null)
                        {
                            Program.Logger.Info($"[AutoReclaim] Train ID={trainId}: failed, no transfer -- {updated.AutoReclaimDetail} The AI keeps the train.");
                        }
                        break;

                    default:
                        // With no step, a pending transfer still records the latest met conditions
                        // and block, but it logs only when the met conditions differ from those
                        // stored, so an unchanged reading is not logged every second.
                        if (orders.AutoReclaim == AutoReclaimState.Pending)
                        {
                            updated = AiOrders.AutoReclaimProgress(trainId, AutoReclaimState.Pending, reading.Met, reading.Block, nowMs);
                            if (updated != null && updated.AutoReclaimMet != orders.AutoReclaimMet)
                            {
                                Program.Logger.Info($"[AutoReclaim] Train ID={trainId}: conditions {AutoReclaim.MetInWords(reading.Met)}"
                                    + (reading.Block == null ? string.Empty : " -- " + reading.Block));
                            }
                        }
                        else if (orders.AutoReclaim != AutoReclaimState.Transferring)
                        {
                            // Any other state except Transferring keeps its state and detail, and
                            // only its met conditions are refreshed; Transferring orders are left
                            // untouched here.
                            updated = AiOrders.AutoReclaimProgress(trainId, orders.AutoReclaim, reading.Met, orders.AutoReclaimDetail, nowMs);
                        }
                        break;
                }

                // This is called even when updated is null.
                AnnounceAiOrders(updated);
                var current = updated ?? orders;
                // This is checked every tick, so a transfer under way tries the launch again each
                // second; LaunchForAutoReclaim's own checks keep it to one launch per player and
                // train.
                if (current.AutoReclaim == AutoReclaimState.Transferring)
                {
                    LaunchForAutoReclaim(current);
                }
            }
        }

        /// <summary>Launches the player waiting in the queue to take a train whose transfer of control is under way, once per player and train.</summary>
        private void LaunchForAutoReclaim(AiOrdersData orders)
        {
            const int countdownSeconds = 3;
            int playerId = orders.ReturningPlayerId;
            // A transfer with no returning player id has nobody to launch.
            if (playerId < 0)
            {
                return;
            }

            // The player is launched only once the train's id is in handBacksSent, which HandBack
            // adds when it sends the hand-back.
            lock (handBacksSent)
            {
                if (!handBacksSent.Contains(orders.TrainId))
                {
                    return;
                }
            }

            // Only a player found in the Accepted state is launched, and a player missing or in
            // any other state is left until a later tick.
            if (OperatorOf(playerId, out var playerState) == null || playerState != OperatorLifecycleState.Accepted)
            {
                return;
            }

            // autoReclaimLaunched keeps the last player launched for each train. The same player
            // is not launched twice for the same train, but a different returning player replaces
            // the entry and is launched; ForgetAiTrain clears the entry.
            lock (autoReclaimLaunched)
            {
                if (autoReclaimLaunched.TryGetValue(orders.TrainId, out int launchedFor) && launchedFor == playerId)
                {
                    return;
                }

                autoReclaimLaunched[orders.TrainId] = playerId;
            }

            var launch = PacketBuilder.Init()
                .SetType(PacketType.DISPATCHER_LAUNCH)
                .AddData(new LaunchCommandData { TargetClientId = playerId, CountdownSeconds = countdownSeconds })
                .Build();
            // The launch packet goes only to the connection whose id is the player's.
            ExecuteForEachConnection((id, connection) =>
            {
                if (id == playerId)
                {
                    connection.SendData(launch);
                }
            });
            CancelLaunchesFor(playerId);
            Program.Logger.Info($"[AutoReclaim] Train ID={orders.TrainId} is offered to '{orders.ReturningPlayerName}' (client {playerId}); "
                + $"launched them from the Queue to take it ({countdownSeconds} s countdown)");
        }

        /// <summary>Records that a train under automatic transfer of control has reached its player.</summary>
        public void CompleteAutoReclaim(int trainId, HandBackData done)
        {
            // Only a transfer in the Transferring state is completed here, and the orders are
            // otherwise left as they are.
            if (AiOrders.Get(trainId).AutoReclaim != AutoReclaimState.Transferring)
            {
                return;
            }

            string player = AiOrders.Get(trainId).ReturningPlayerName;
            // The place text comes from the data the player's game reported in done, not from the
            // orders.
            var orders = AiOrders.FinishAutoReclaim(trainId, AutoReclaimState.Completed,
                "Control was transferred to " + (string.IsNullOrEmpty(player) ? "the player" : player) + " "
                + HandBackPlace(done.StationIndex, done.TrackPosition) + ".",
                DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            if (orders == null)
            {
                return;
            }

            Program.Logger.Info($"[AutoReclaim] Train ID={trainId}: completed -- {orders.AutoReclaimDetail}");
            AnnounceAiOrders(orders);
        }

        /// <summary>Reports a held train whose stop was never confirmed, and lets it go.</summary>
        private void GaveUpOnStop(HeldTrain train)
        {
            // A negative HostId is logged as "any client".
            string host = train.HostId >= 0 ? "client " + train.HostId : "any client";
            // The null-conditional reads let the message be built even when operator, client or
            // train data is missing, and a missing value formats as empty.
            Program.Logger.Info($"[HeldTrain] Train of '{train.OperatorData?.UserName}' (ID={train.ClientData?.ID}) was never confirmed stopped: "
                + $"no position at rest under the emergency brake arrived from {host} within {SecuringLimitMs / 1000} s. "
                + string.Format("It was last reported at {0:0.0} m doing {1:0.00} m/s. ", train.TrainData?.Position, train.TrainData?.Speed)
                + "Giving up on the stop so the train is not held out of service for ever; it may not have stopped.");
            // The train is announced after the log line, so the others see that it is no longer
            // held for its stop.
            AnnounceHeldTrain(train);
        }

        /// <summary>Starts the background timer that looks after held and AI-driven trains once a second.</summary>
        public void StartHeldTrainTimer()
        {
            // These settings are written to the log once, when the timer starts.
            var idle = IdleWatch.Settings;
            Program.Logger.Info(idle.Enabled
                ? $"[AiIdle] AI trains left standing will ask for instructions after {idle.FirstMs / 1000} s, "
                    + $"repeating every {idle.RepeatMs / 1000} s, escalating at {idle.YellowMs / 1000} s, "
                    + $"{idle.OrangeMs / 1000} s and {idle.RedMs / 1000} s."
                : "[AiIdle] OBND_MP_AI_IDLE is off; AI trains left standing will not ask for instructions.");
            Program.Logger.Info("[AiRequest] An AI train standing at a signal whose condition is unknown asks the dispatchers after "
                + $"{RequestWatch.Settings.UnknownSignalSeconds} s (OBND_MP_AI_UNKNOWN_SIGNAL_SECONDS, until a dispatcher sets it).");
            Program.Logger.Info($"[AiDwell] AI trains without a timetable board for {DwellSettings.DefaultSeconds} s at every stop, "
                + "until a dispatcher sets the default boarding time.");

            // The thread is a background thread, so it does not keep the process alive, and its
            // loop never exits.
            new Thread(() =>
            {
                while (true)
                {
                    try
                    {
                        // The sleep comes before the work, so the first pass runs a second after
                        // start, and each pass is one second plus the time the work takes.
                        Thread.Sleep(1000);
                        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                        // Each train that HeldTrains.Expire returns is announced, given the
                        // current time and the ids from DrivingOperatorIds.
                        foreach (var expired in HeldTrains.Expire(now, DrivingOperatorIds(-1)))
                        {
                            AnnounceHeldTrain(expired);
                        }

                        foreach (var unconfirmed in HeldTrains.GiveUpUnconfirmedStops(now))
                        {
                            GaveUpOnStop(unconfirmed);
                        }

                        // The steps run in this fixed order within one pass, so changes that
                        // ExpireHandBacks makes to the orders are already in place when
                        // TickAutoReclaims reads them.
                        AnnounceIdleTrains(now);
                        AnnounceAiRequests(now);
                        DecideCrossovers(now, false);
                        TickCrossoverOverrides(now);
                        ExpireHandBacks(now);
                        TickAutoReclaims(now);
                        ExpireStationJumps(now);
                        ExpireTakeovers(now);
                        TickUncoupleTrains(now);
                        TickRecouples(now);
                        TickSections(now);
                        TickConsistOperations(now);
                        TickCouplers(now);
                        TickAdapters(now);
                        CheckPendingSpawns();
                        AnnounceSpawnRequests();
                        AnnounceServerClock(now);
                    }
                    catch (Exception ex)
                    {
                        // An exception ends the rest of this pass, is logged by message only, and
                        // the loop carries on with the next pass; a failure while logging is
                        // swallowed, so the thread does not die.
                        try
                        {
                            Program.Logger.Error("Held train timer error: " + ex.Message);
                        }
                        catch
                        {
                        }
                    }
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>The client version players must run, if any.</summary>
        public static string RequiredClientVersion
            => Environment.GetEnvironmentVariable("OBND_MP_REQUIRED_CLIENT_VERSION") ?? string.Empty;

        /// <summary>The lowest client version allowed to log in.</summary>
        public static string LoginMinClientVersion
            => PlayerVerification.Settings.LoginMinClientVersion ?? RequiredClientVersion;

        /// <summary>Where players can download the client.</summary>
        public static string ClientDownloadUrl
            => Environment.GetEnvironmentVariable("OBND_MP_CLIENT_DOWNLOAD_URL") ?? string.Empty;

        /// <summary>Where the client package is fetched from.</summary>
        public static string ClientPackageUrl
            => Environment.GetEnvironmentVariable("OBND_MP_CLIENT_PACKAGE_URL") ?? string.Empty;

        /// <summary>The SHA-256 of the client package.</summary>
        public static string ClientPackageSha256
            => Environment.GetEnvironmentVariable("OBND_MP_CLIENT_PACKAGE_SHA256") ?? string.Empty;

        /// <summary>Finds a route file, as given or beneath the multiplayer route folder, or null if it is not there.</summary>
        public static string ResolveRouteFile(string routeFile)
        {
            // A null, empty or blank name gives null.
            if (string.IsNullOrWhiteSpace(routeFile))
            {
                return null;
            }

            // A rooted path is used as it is, and only if the file exists.
            if (Path.IsPathRooted(routeFile))
            {
                return File.Exists(routeFile) ? routeFile : null;
            }

            string directory = Program.FileSystem.RouteMultiplayerDirectory;
            if (string.IsNullOrWhiteSpace(directory))
            {
                return null;
            }

            // A relative name is looked for under the multiplayer route directory, first directly
            // and then in its Route subfolder, and the first one that exists wins; "a.csv" checks
            // dir/a.csv, then dir/Route/a.csv.
            foreach (string candidate in new[] { routeFile, Path.Combine("Route", routeFile) })
            {
                // A candidate that throws ArgumentException here is skipped, and the next one is
                // tried.
                try
                {
                    string path = Path.Combine(directory, candidate);
                    if (File.Exists(path))
                    {
                        return path;
                    }
                }
                catch (ArgumentException)
                {
                }
            }

            return null;
        }

        public static string ResolveClientRouteFile(string routeFile)
            => RailwayRouteFile.ResolveClientRouteFile(Program.FileSystem.RouteMultiplayerDirectory, routeFile);

        public static string ClientRouteFileForHost(string routeFile)
            => RailwayRouteFile.ForHost(Program.FileSystem.RouteMultiplayerDirectory, routeFile);

        /// <summary>The route file named in the environment, if any.</summary>
        public static string ConfiguredRouteFile
            => Environment.GetEnvironmentVariable("OBND_MP_ROUTE_FILE") ?? string.Empty;

        /// <summary>The route of this session: the configured one, else the one the website lists.</summary>
        public static string SessionRouteFile
        {
            get
            {
                // A configured route is returned whether or not the file exists, and only a blank
                // one falls back to the website's listing, or to empty if that is null.
                string configured = ConfiguredRouteFile;
                if (!string.IsNullOrWhiteSpace(configured))
                {
                    return configured;
                }

                return SiteContent.RouteFile ?? string.Empty;
            }
        }

        /// <summary>Loads the configured route, or the one the website lists, if either is set.</summary>
        public void LoadConfiguredRoute()
        {
            // A configured route takes precedence, the website's listed one is loaded only when
            // the configured one is blank, and with neither the map follows the first operator to
            // join.
            string configured = ConfiguredRouteFile;
            if (string.IsNullOrWhiteSpace(configured))
            {
                string listed = SiteContent.RouteFile;
                if (!string.IsNullOrWhiteSpace(listed))
                {
                    LoadListedRoute(listed);
                    return;
                }

                Program.Logger.Info("[Route] OBND_MP_ROUTE_FILE is not set; the map will follow the first operator to join.");
                return;
            }

            // Errors while resolving or reading are logged rather than thrown, so the server
            // starts without a route.
            try
            {
                string path = ResolveRouteFile(configured);
                if (path == null)
                {
                    Program.Logger.Error("[Route] OBND_MP_ROUTE_FILE names '" + configured + "', which was not found. The map will fall back to the first operator to join.");
                    return;
                }

                string content = File.ReadAllText(path);
                SetRouteContent(content, path);
                Program.Logger.Info("[Route] Loaded configured route '" + path + "' (" + content.Length + " chars).");
            }
            catch (Exception ex)
            {
                Program.Logger.Error("[Route] Failed to read OBND_MP_ROUTE_FILE '" + configured + "': " + ex.Message);
            }
        }

        /// <summary>Whether two routes have the same file name, whatever their folders.</summary>
        public static bool SameRouteName(string a, string b)
            => string.Equals(RouteFileName(a), RouteFileName(b), StringComparison.OrdinalIgnoreCase);

        private static string RouteFileName(string route)
        {
            // A null route counts as empty, and the name is what follows the last slash or
            // backslash; "Routes\\X/line.csv" gives "line.csv", which SameRouteName compares
            // ignoring case.
            string trimmed = (route ?? string.Empty).Trim();
            int slash = trimmed.LastIndexOfAny(new[] { '\\', '/' });
            return slash < 0 ? trimmed : trimmed.Substring(slash + 1);
        }

        private void LoadListedRoute(string listed)
        {
            try
            {
                // The website's route is resolved by the client-side rule in RailwayRouteFile, not
                // by ResolveRouteFile as the configured one is.
                string path = ResolveClientRouteFile(listed);
                if (path == null)
                {
                    Program.Logger.Info("[Route] The website lists this server on route '" + listed
                        + "', which is not on this machine yet. The map will be sent to dispatchers when the first game joins on it -- the server's own game, once it has downloaded it.");
                    return;
                }

                string content = File.ReadAllText(path);
                SetRouteContent(content, path);
                Program.Logger.Info("[Route] Loaded the website's route '" + path + "' (" + content.Length + " chars).");
            }
            catch (Exception ex)
            {
                Program.Logger.Error("[Route] Failed to read the website's route '" + listed + "': " + ex.Message);
            }
        }

        /// <summary>The port to listen on: the development override if it is a valid port, else the default.</summary>
        public static int ResolveListenPort()
        {
            // Only a value that parses as an integer from 1 to 65535 is used; anything else,
            // including 0 or a number out of range, gives the default port.
            string value = Environment.GetEnvironmentVariable("OPENBVE_MP_DEV_PORT");
            if (!string.IsNullOrEmpty(value)
                && int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int port)
                && port > 0 && port <= 65535)
            {
                return port;
            }

            return DefaultListenPort;
        }

        /// <summary>Accepts clients for ever, reading each on its own thread.</summary>
        public void Start()
        {
            // This loop never returns, so the caller's thread is given over to accepting clients,
            // each of which is read on a thread of its own.
            while (true)
            {
                TcpClient client = serverSocket.AcceptTcpClient();
                // A send timeout of 0 means sends to this client never time out.
                client.SendTimeout = 0;
                Program.Logger.Info("New Client Connection");
                var connection = new Connection(client, this);
                var thread = new Thread(() =>
                {
                    try
                    {
                        connection.StartReading();
                    }
                    catch (Exception ex)
                    {
                        // An error while logging, for instance in building the message, is
                        // swallowed, and either way the thread then ends.
                        try
                        {
                            Program.Logger.Error("Exception while running connection " + connection.Data.ClientData.ID
                                + "\nConnection data is: " + JsonConvert.SerializeObject(connection.Data, Formatting.Indented)
                                + "\nExpection  data is: " + ex);
                        }
                        catch
                        {
                        }
                    }
                });
                thread.Start();
                // Every thread is kept in threads, and this loop never removes one.
                threads.Add(thread);
            }
        }

        /// <summary>Adds a connected player, keyed by their ID.</summary>
        public void AddConnection(Connection connection)
        {
            // Connections is changed under LockObject, and the id is read from the connection's
            // client data at the moment it is added.
            lock (LockObject)
            {
                int id = connection.Data.ClientData.ID;
                Program.Logger.Info("Added client ID = " + id);
                Connections.Add(id, connection);
            }
        }
    }
}
