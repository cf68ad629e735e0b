/*
 * Manages train spawn requests for the multiplayer session. It keeps the AI host's list of
 * loadable trains and turns each dispatcher or player request into a pending spawn. A pending
 * spawn is checked by asking the AI host whether the place is clear, measuring that place against
 * every train in the session and any reservations, and then committing. Committing either launches
 * a waiting player operator to the place or puts a new AI train into service. Three things are
 * shared across threads: the catalogue fields, the launchedToPlace map and the last spawn report
 * sent. Each is guarded by its own lock, and a separate gate serializes commits. A background
 * thread also sends every game the ids of the trains on the railway.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Multiplayer;
using Multiplayer.Data;
using Multiplayer.Data.Binary;
using Server.Logging;

namespace Server.Multiplayer
{
    internal partial class Server
    {
        // The AI host reports the train folders it can load. The folders arrive in a request a caller
        // elsewhere in this session wrote (so could be malformed or unsafe), so the trains the session
        // will accept are kept here already checked.
        public void NoteTrainCatalogue(TrainCatalogueData catalogue, int fromClientId)
        {
            // A null report leaves the previous catalogue as it was and announces nothing.
            if (catalogue == null) return;
            int count;
            int dropped = 0;
            // Nothing negative, its station's name along with its number (shown in a refusal).
            int setDown = catalogue.SetDownStationIndex >= 0 ? catalogue.SetDownStationIndex : -1;
            // The name is null when no set-down station was given, and an empty string when an
            // index came without a name.
            string setDownName = setDown < 0 ? (string)null : (catalogue.SetDownStationName ?? string.Empty);
            // Its lengths, present and of the right number, or none at all (no train needs one then).
            List<double> lengths = catalogue.Lengths != null && catalogue.Folders != null
                && catalogue.Lengths.Count == catalogue.Folders.Count ? catalogue.Lengths : null;
            // The two lists and the three set-down fields are replaced together under this one
            // lock. Code taking the same lock sees one report, never a mix of two.
            lock (trainCatalogue)
            {
                // Each report replaces the whole catalogue rather than adding to it.
                trainCatalogue.Clear();
                trainCatalogueLengths.Clear();
                trainCatalogueFrom = fromClientId;
                trainCatalogueSetDownIndex = setDown;
                trainCatalogueSetDownName = setDownName;
                List<string> folders = catalogue.Folders ?? new List<string>();
                // The loop runs on the folder index, so lengths[i] stays matched to folders[i]
                // even when folders are skipped. The lengths list is used only when its count
                // equals the folder count.
                for (int i = 0; i < folders.Count; i++)
                {
                    string folder = folders[i];
                    // Blank entries are skipped without being counted as dropped.
                    if (string.IsNullOrWhiteSpace(folder)) continue;
                    // Admit returns the form of the folder to keep, or null to refuse it. For
                    // example, five folders with one blank and one refused leave three trains kept
                    // and dropped at 1.
                    string admitted = SpawnTrainFolder.Admit(folder, out _);
                    if (admitted == null) { dropped++; continue; }
                    trainCatalogue.Add(admitted);
                    // One length is added for each admitted folder, so trainCatalogueLengths stays
                    // parallel to trainCatalogue.
                    double length = lengths == null ? 0 : lengths[i];
                    // NaN, infinite, zero and negative lengths are stored as 0. For example, 182.5
                    // is kept as 182.5, while -3 becomes 0.
                    trainCatalogueLengths.Add(SpawnRules.IsFinite(length) && length > 0 ? length : 0);
                }
                // The count is read inside the lock, so the log line describes this report and not
                // a later one.
                count = trainCatalogue.Count;
            }
            Program.Logger.Info("[HeldTrain] The AI host reports " + count + " train(s) it can load"
                + (dropped == 0 ? "" : "; " + dropped + " folder name(s) no request could name were left out")
                + (setDown >= 0 ? "; players who join are set down at station " + setDown
                    + " ('" + setDownName + "')." : "."));
            // Called after the lock is released. The report it builds includes the new catalogue,
            // and it is broadcast only if its encoding differs from the last one sent.
            AnnounceSpawnRequests();
        }

        // The AI host's answer to a spawn probe question.
        public void NoteSpawnProbeResult(SpawnProbeResultData result)
        {
            // The answer goes to probes, which pairs it with the caller blocked in probes.Ask for
            // the same probe id.
            probes.Answer(result);
        }

        // Puts the question to the AI host.
        public SpawnProbeResultData AskTheHostWhereATrainMayGo(string trainFolder, int stationIndex,
            string stationName, int railIndex)
        {
            // Null strings become empty. Every other field of the request keeps its default.
            return AskTheHostWhereATrainMayGo(new PendingSpawn
                { TrainFolder = trainFolder ?? string.Empty, StationIndex = stationIndex,
                  StationName = stationName ?? string.Empty, RailIndex = railIndex });
        }

        /// <summary>
        /// Blocks the calling thread until probes.Ask returns, with ProbeTimeoutMs as its limit.
        /// The caller at the check step treats a null result as a refusal.
        /// </summary>
        public SpawnProbeResultData AskTheHostWhereATrainMayGo(PendingSpawn request)
        {
            // A fresh probe id is taken for each question, and the answer is matched to the
            // question by that id. ForPlayer is true for any PlayerId of 0 or more, so -1 marks a
            // request for an AI train.
            SpawnProbeData probe = new SpawnProbeData
            {
                ProbeId = probes.NextProbeId(),
                TrainFolder = request.TrainFolder ?? string.Empty,
                StationIndex = request.StationIndex,
                StationName = request.StationName ?? string.Empty,
                RailIndex = request.RailIndex,
                LocationKind = request.LocationKind,
                TrackPosition = request.TrackPosition,
                SignalSection = request.SignalSection,
                ForPlayer = request.PlayerId >= 0,
                RunsDown = request.RunsDown
            };
            // The packet is built once and the same one is sent to every AI host connection.
            Packet packet = PacketBuilder.Init().SetType(PacketType.SpawnProbe).AddData(probe).Build();
            // The send is passed to probes.Ask as a delegate, and the delegate returns how many
            // connections the probe actually went to.
            return probes.Ask(probe.ProbeId, delegate
            {
                int sentTo = 0;
                ExecuteForEachConnection((id, connection) =>
                {
                    // Only AI host connections are asked. Operators and dispatchers never receive
                    // a probe.
                    if (connection.Data?.ClientData?.Type != ClientType.AiHost) return;
                    // sentTo counts only sends that did not throw. A failing connection is logged,
                    // and the remaining hosts are still tried.
                    try { connection.SendData(packet); sentTo++; }
                    catch (Exception e) { Program.Logger.Error($"[HeldTrain] Spawn probe {probe.ProbeId} could not be sent to client {id}: {e.Message}"); }
                });
                return sentTo;
            }, ProbeTimeoutMs);
        }

        /// <summary>
        /// Builds the snapshot PendingSpawns judges requests against: the route fingerprint, the
        /// catalogue, the reason when there is no catalogue, and the players waiting to be
        /// launched.
        /// </summary>
        private PendingSpawnWorld SpawnWorld()
        {
            bool catalogueFresh;
            // When the catalogue comes back null, the out flag chooses between the two reasons
            // below. True gives the "still starting" text, and false gives the "no game of its
            // own" text.
            List<string> catalogue = CatalogueFromAHostHereNow(out catalogueFresh);
            return new PendingSpawnWorld
            {
                RouteFingerprint = global::Multiplayer.Data.PendingSpawns.RouteFingerprint(CurrentRouteContent),
                Catalogue = catalogue,
                WhyNoCatalogue = catalogue != null ? null
                    : (catalogueFresh
                        ? "the server's own game has not yet said which trains it can load -- it is still starting -- and nothing is asked of it until it has."
                        : "the server has no game of its own in the session to check the place with, and it cannot tell on its own."),
                WaitingPlayers = PlayersWaitingToBeLaunched()
            };
        }

        /// <summary>
        /// Collects the ids of operators that have announced themselves and whose lifecycle state
        /// is Accepted. A connection with no lifecycle is left out.
        /// </summary>
        private HashSet<int> PlayersWaitingToBeLaunched()
        {
            HashSet<int> waiting = new HashSet<int>();
            ExecuteForEachConnection((id, connection) =>
            {
                if (connection.Data?.ClientData?.Type != ClientType.Operator || !connection.Announced) return;
                if (connection.Data.Lifecycle?.State == OperatorLifecycleState.Accepted) waiting.Add(id);
            });
            return waiting;
        }

        public PendingSpawn RequestSpawn(string trainFolder, int stationIndex, string stationName,
            int railIndex, string displayName, string requestedBy, out string refusal)
        {
            // Loose arguments are wrapped into a request with null strings made empty, and passed
            // to the full overload.
            return RequestSpawn(new PendingSpawn
            {
                TrainFolder = trainFolder ?? string.Empty, StationIndex = stationIndex,
                StationName = stationName ?? string.Empty, RailIndex = railIndex,
                DisplayName = displayName ?? string.Empty, RequestedBy = requestedBy ?? string.Empty
            }, out refusal);
        }

        // Receives the request as fully described, so a request for a player operator carries the
        // assignment (line, stop, time, set) it is to be launched on, which a request does not otherwise
        // have anywhere to put it.
        public PendingSpawn RequestSpawn(PendingSpawn wanted, out string refusal)
        {
            // PendingSpawns.Request decides whether the request is taken. A null return means it
            // was refused, with refusal set.
            PendingSpawn request = PendingSpawns.Request(wanted, SpawnWorld(), out refusal);
            // On the refusal path, wanted may itself be null, so each of its fields is read with
            // ?. and flattened by ChatLog.OneLine.
            Program.Logger.Info(request == null
                ? "[HeldTrain] A " + (wanted != null && wanted.PlayerId >= 0 ? "launch of client " + wanted.PlayerId : "train")
                    + " '" + ChatLog.OneLine(wanted?.TrainFolder) + "' at " + ChatLog.OneLine(SpawnPlaces.Describe(wanted))
                    + " for '" + ChatLog.OneLine(wanted?.RequestedBy) + "' was not taken to wait: " + refusal
                : $"[HeldTrain] Spawn request {request.Id}: "
                    + (request.PlayerId >= 0
                        ? $"launch of player '{request.DisplayName}' (ID={request.PlayerId}), train '{request.TrainFolder}',"
                        : $"train '{request.TrainFolder}'")
                    + $" at {SpawnPlaces.Describe(request)} for {Requester(request.RequestedBy)}"
                    + (request.PlayerId >= 0 || string.IsNullOrEmpty(request.DisplayName) ? string.Empty : $" as '{request.DisplayName}'")
                    + (string.IsNullOrEmpty(request.RunId) ? string.Empty : $", run '{request.RunId}'")
                    + (string.IsNullOrEmpty(request.CallSign) ? string.Empty : $", call sign '{request.CallSign}'")
                    + ", waiting for its place to be confirmed clear.");
            // Dispatchers are told only when a request was actually taken.
            if (request != null) AnnounceSpawnRequests();
            return request;
        }

        /// <summary>
        /// An empty or null requester is shown as "somebody".
        /// </summary>
        private static string Requester(string requestedBy) => string.IsNullOrEmpty(requestedBy) ? "somebody" : requestedBy;

        public PendingSpawn CancelSpawn(int requestId, string dispatcherName, out string refusal)
        {
            // A null return means nothing was cancelled, and refusal says why. A returned request
            // in the Failed state means a failed request was cleared rather than a waiting one
            // cancelled.
            PendingSpawn request = PendingSpawns.Cancel(requestId, dispatcherName, out refusal);
            string named = ChatLog.OneLine(dispatcherName);
            Program.Logger.Info(request == null
                ? $"[HeldTrain] Spawn request {requestId} was not cancelled for '{named}': {refusal}"
                : request.State == PendingSpawnState.Failed
                    ? $"[HeldTrain] Spawn request {requestId} ({SpawnPlaces.Describe(request)}), "
                    + "which had failed, cleared: " + Reason(request.EndReason)
                    : $"[HeldTrain] Spawn request {requestId} ({SpawnPlaces.Describe(request)}) "
                    + $"cancelled by '{named}'; it had been waiting because "
                    + Reason(request.WaitingReason));
            if (request != null) AnnounceSpawnRequests();
            return request;
        }

        // The dispatchers' spawn list, live and ended, with the trains the AI host can load and where
        // it is meant to set a player's train down.
        public SpawnRequestsData SpawnReport()
        {
            // The catalogue, the set-down station and the lengths are fetched together, so the
            // report carries one consistent set.
            bool catalogueAvailable;
            int setDownIndex;
            string setDownName;
            List<double> lengths;
            List<string> catalogue = CatalogueFromAHostHereNow(out catalogueAvailable,
                out setDownIndex, out setDownName, out lengths);
            // The report combines live and ended requests with the catalogue details.
            return SpawnRequests.Report(PendingSpawns.All(), PendingSpawns.Ended(), catalogue, catalogueAvailable,
                setDownIndex, setDownName, lengths);
        }

        // Reports are only sent to the dispatchers when they have changed.
        public void AnnounceSpawnRequests()
        {
            // Exceptions are logged and never propagated, because this method is called from
            // finally blocks and after every change of state.
            try
            {
                // The gate serializes building, comparing and sending. Without it, two callers
                // could both pass the comparison and send the same report, or overwrite
                // lastSpawnReport out of order.
                lock (spawnReportGate)
                {
                    SpawnRequestsData report = SpawnReport();
                    PayloadId payloadId = default(PayloadId);
                    byte[] encoded = null;
                    // A report that cannot be encoded is not sent, and lastSpawnReport keeps its
                    // old bytes.
                    if (!PayloadRegistry.TryEncode(report, out payloadId,
                        out encoded)) return;
                    // The first report is always sent because lastSpawnReport starts null. After
                    // that, a report whose bytes match the previous one is skipped.
                    if (lastSpawnReport != null && encoded.SequenceEqual(lastSpawnReport)) return;
                    lastSpawnReport = encoded;
                    // The packet is built from the report object, and the encoded bytes serve only
                    // for the comparison.
                    BroadcastToDispatchers(PacketBuilder.Init()
                        .SetType(PacketType.SpawnRequests).AddData(report).Build());
                }
            }
            catch (Exception e) { Program.Logger.Error("[HeldTrain] The spawn requests could not be announced to the dispatchers: " + e.Message); }
        }

        private void CheckPendingSpawns()
        {
            // With no requests at all, Tick is not run and no world snapshot is built.
            if (PendingSpawns.Count == 0) return;
            // Tick splits the requests three ways: ones to drop, ones still held, and checks to
            // run now.
            PendingSpawnTick tick = PendingSpawns.Tick(SpawnWorld());
            foreach (PendingSpawn request in tick.Dropped)
                Program.Logger.Info($"[HeldTrain] Spawn request {request.Id} (train '{request.TrainFolder}' at "
                    + SpawnPlaces.Describe(request) + ") was dropped, because " + Reason(request.EndReason));
            foreach (PendingSpawn request in tick.Held)
                Program.Logger.Info($"[HeldTrain] Spawn request {request.Id} ({SpawnPlaces.Describe(request)}) "
                    + "is waiting: " + Reason(request.WaitingReason));
            foreach (PendingSpawnCheck check in tick.Checks)
            {
                // Each queued work item gets its own check value.
                PendingSpawnCheck asked = check;
                // Each check runs on the thread pool because asking the AI host blocks until an
                // answer or the timeout. The caller of this method is not held up by slow probes.
                ThreadPool.QueueUserWorkItem(_ => CheckPendingSpawn(asked));
            }
        }

        private void CheckPendingSpawn(PendingSpawnCheck check)
        {
            PendingSpawn request = check.Request;
            // Becomes true only once TryBeginCommit has succeeded. The catch block reads it to
            // decide whether the request may be retried.
            bool committing = false;
            try
            {
                // The time is taken before the probe is asked, and it is passed to HoldReason with
                // the answer.
                long nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                // A missing answer is replaced by a refusal, so it goes through the same checks as
                // any other refusal.
                SpawnProbeResultData answer = AskTheHostWhereATrainMayGo(request)
                    ?? SpawnRules.Refused("the place was not confirmed clear.");
                // The reason is reworded for dispatchers before it is logged or stored.
                answer.Reason = DispatcherText.Reason(answer.Reason);

                // Impossible is permanent and says why; it is not the same as somewhere merely busy
                // for now, and keeping it apart is what keeps a request from waiting forever.
                if (answer.Impossible)
                {
                    // The check's attempt number goes along with the request id. When Impossible
                    // returns null, nothing was dropped and nothing is logged.
                    PendingSpawn dropped = PendingSpawns.Impossible(check.RequestId, check.Attempt, answer.Reason);
                    if (dropped != null)
                        Program.Logger.Info($"[HeldTrain] Spawn request {dropped.Id} (train '{dropped.TrainFolder}' at "
                            + SpawnPlaces.Describe(dropped) + ") was dropped: the server's own game refused it for good, because " + Reason(dropped.EndReason));
                    return;
                }
                // A place that is not clear keeps the request waiting with the host's reason.
                if (!answer.Clear)
                {
                    StillWaiting(check, "the server's own game refused the place -- " + Reason(answer.Reason));
                    return;
                }

                // The measurement and the committing must not interleave with another spawn's.
                lock (spawnCommitGate)
                {
                    // The census leaves out the train whose id equals the requesting player's id,
                    // so a player's own train never blocks its own launch.
                    string caught = SpawnCensus.HoldReason(
                        SessionTrains().Where(t => t.Id != request.PlayerId),
                        answer, nowMs, request.RailIndex);
                    // A player launch sends answer.Front to the player's game, so an answer
                    // without a finite front holds the request even when the census finds nothing
                    // in the way.
                    if (caught == null && request.PlayerId >= 0 && !SpawnRules.IsFinite(answer.Front))
                        caught = "the server's own game did not say where the front of the player's train would stand.";
                    if (caught != null)
                    {
                        StillWaiting(check, "the place looked clear, but " + Reason(caught));
                        return;
                    }

                    string held = null;
                    // Only requests on rail 0 are checked against reservations and held as a
                    // station jump. Other rails skip both steps, and held stays null.
                    if (request.RailIndex == 0)
                    {
                        // The span from..to is worked out from the answer. The method's own return
                        // value is not used.
                        StationJumpBook.TrySpawnFootprint(answer, out double from, out double to);
                        // Reservations are checked first, and TryHoldSpawn is reached only when
                        // they refuse nothing. TryHoldSpawn holds the span under the request id,
                        // so every later failure below calls ReleaseSpawn.
                        held = Reservations.Refusal(from, to, -1)
                            ?? StationJumps.TryHoldSpawn(check.RequestId, SpawnedTrainName(request),
                                request.StationIndex, request.StationName, from, to);
                    }
                    if (held != null)
                    {
                        StillWaiting(check, "the place looked clear, but " + Reason(held));
                        return;
                    }

                    // The attempt number lets PendingSpawns refuse a commit for a request that was
                    // cancelled or answered while the probe was out.
                    if (!PendingSpawns.TryBeginCommit(check.RequestId, check.Attempt))
                    {   // Cancelled (or already answered) between the check and the commit.
                        StationJumps.ReleaseSpawn(check.RequestId);
                        Program.Logger.Info($"[HeldTrain] Spawn request {check.RequestId} was answered clear, but it had been "
                            + "cancelled or already answered by then; no train was put into service for it.");
                        return;
                    }
                    // From here on, a failure cannot be treated as "not yet tried", because a
                    // train may already have been sent somewhere.
                    committing = true;

                    // A request for a player operator is launched rather than put into service: its train
                    // already exists and is sent to this place.
                    if (request.PlayerId >= 0)
                    {
                        // LaunchToPlace returns null on success, or a refusal when the player has
                        // left or is no longer waiting.
                        string launchRefusal = LaunchToPlace(request, answer);
                        if (launchRefusal != null)
                        {
                            StationJumps.ReleaseSpawn(check.RequestId);
                            PendingSpawns.CommitFailed(check.RequestId, launchRefusal);
                            Program.Logger.Info($"[Lifecycle] Spawn request {check.RequestId}'s place was clear, but the launch was not sent: {launchRefusal}");
                            return;
                        }
                        // For a launch, the hold is kept for LaunchHoldMs. It is released early by
                        // NoteLaunchedTrainReported or ForgetLaunch.
                        StationJumps.SpawnCommitted(check.RequestId, LaunchHoldMs);
                        // The request is recorded as committed under the player's own id and
                        // display name.
                        PendingSpawns.Committed(check.RequestId, request.PlayerId, request.DisplayName);
                        return;
                    }

                    // The new train's first report is built from the host's answer, so it has a
                    // position and span before it ever reports itself.
                    HeldTrain held2 = SpawnAiTrain(request.TrainFolder, FirstReport(answer, request.RailIndex),
                        request.DisplayName, request.RunId, request.CallSign,
                        // The request's trip is the train's too, the same as for a held train taken from
                        // the roster.
                        request.Journey, request.RequestedBy, request.SpecialInstructions,
                        request.SpecialJourneys);
                    // A null result means the roster refused the train. The hold is released and
                    // the request is marked failed.
                    if (held2 == null)
                    {
                        StationJumps.ReleaseSpawn(check.RequestId);
                        PendingSpawns.CommitFailed(check.RequestId, "the roster would not take the train.");
                        return;
                    }
                    // Unlike a player launch, no hold duration is passed here.
                    StationJumps.SpawnCommitted(check.RequestId);

                    // The request is recorded as committed under the id the roster gave the new
                    // train.
                    PendingSpawns.Committed(check.RequestId, held2.ClientData.ID, held2.OperatorData?.UserName);
                    Program.Logger.Info($"[HeldTrain] Spawn request {check.RequestId} committed as train ID={held2.ClientData.ID} at "
                        + SpawnPlaces.Describe(request) + ".");
                }
            }
            catch (Exception e)
            {
                // A train that reached somebody must not be described as one that did not: how far a
                // commit had got is kept apart, because the two call for different decisions.
                string why = DispatcherText.Reason(e.Message);
                // Before committing began, a failure only marks the request blocked under this
                // attempt, so it stays waiting.
                if (!committing)
                {
                    Program.Logger.Error($"[HeldTrain] Checking spawn request {check.RequestId} failed: {why}");
                    PendingSpawns.Blocked(check.RequestId, check.Attempt, "checking it failed (" + why + ").");
                    return;
                }
                // After committing began, the request is marked failed for good. When CommitThrew
                // returns null, the log line leaves out that a dispatcher can clear it.
                PendingSpawn failed = PendingSpawns.CommitThrew(check.RequestId,
                    "putting the train into service failed part of the way through (" + why + "), so whether it reached anybody is not known; it will not be tried again.");
                Program.Logger.Error($"[HeldTrain] Spawn request {check.RequestId} ({SpawnPlaces.Describe(request)}"
                    + ") failed while its train was being put into service, and will not be tried again: " + why
                    + (failed == null ? string.Empty : " A dispatcher can clear it."));
            }
            finally { AnnounceSpawnRequests(); }
        }

        // The spawned train's first report, made from the AI host's answer.
        internal static TrainData FirstReport(SpawnProbeResultData answer, int railIndex)
        {
            // Both the front and rear rails are set to the request's rail index, and the position
            // and span come from the host's answer.
            return new TrainData
            {
                Position = answer.Position,
                OccupiedSpan = RemoteTrainSpan.SpanOfSpawn(answer),
                FrontRail = railIndex,
                RearRail = railIndex
            };
        }

        // What a dispatcher calls a train before anybody has said a word about it.
        private static string SpawnedTrainName(PendingSpawn request)
        {
            // For example, a player request with DisplayName " Blue " gives "Blue's train". An AI
            // request with no name and TrainFolder "Stock" gives "A new Stock train".
            if (request.PlayerId >= 0) return (string.IsNullOrWhiteSpace(request.DisplayName) ? "A player" : request.DisplayName.Trim()) + "'s train";
            if (!string.IsNullOrWhiteSpace(request.DisplayName)) return request.DisplayName.Trim();
            if (!string.IsNullOrWhiteSpace(request.TrainFolder)) return "A new " + request.TrainFolder.Trim() + " train";
            return "A new train";
        }

        private bool IsBeingLaunchedToAPlace(int clientId)
        {
            // True from the moment a launch is recorded until the first report arrives or the
            // operator leaves.
            lock (launchedToPlace) return launchedToPlace.ContainsKey(clientId);
        }

        private string LaunchToPlace(PendingSpawn request, SpawnProbeResultData answer)
        {
            Connection target = null;
            // The whole connection list is walked, and the last connection with the player's id is
            // taken.
            ExecuteForEachConnection((id, connection) => { if (id == request.PlayerId) target = connection; });
            // A missing connection and a connection that is not an operator both give the same
            // refusal.
            if (target?.Data?.ClientData?.Type != ClientType.Operator) return "the player has left.";
            if (target.Data.Lifecycle?.State != OperatorLifecycleState.Accepted)
                return "the player is no longer waiting in the Queue.";

            // The countdown is clamped to fit a byte. For example, 300 becomes 255 and -5 becomes
            // 0.
            LaunchCommandData command = new LaunchCommandData
            {
                TargetClientId = request.PlayerId,
                CountdownSeconds = (byte)Math.Max(0, Math.Min(255, request.CountdownSeconds)),
                AtPlace = true,
                PlaceKind = request.LocationKind,
                StationIndex = request.StationIndex,
                StationName = request.StationName ?? string.Empty,
                TrackPosition = request.TrackPosition,
                SignalSection = request.SignalSection,
                Front = answer.Front,
                RailIndex = request.RailIndex,
                RequestId = request.Id
            };
            // The launch is recorded before the packet goes out, so a first report that arrives
            // right after the send finds it. From this point, SessionTrains also counts the player
            // even without a position.
            lock (launchedToPlace) launchedToPlace[request.PlayerId] = new PlayerLaunch
            {
                RequestId = request.Id,
                Place = SpawnPlaces.Describe(request),
                Front = answer.Front,
                LaunchedUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            };
            // An exception here reaches CheckPendingSpawn's catch with committing already true, so
            // the request is not retried.
            target.SendData(PacketBuilder.Init().SetType(PacketType.DISPATCHER_LAUNCH).AddData(command).Build());
            Program.Logger.Info($"[Lifecycle] {Requester(request.RequestedBy)} launched operator '{request.DisplayName}' (ID={request.PlayerId}) "
                + $"with a {command.CountdownSeconds}s countdown to start at {SpawnPlaces.Describe(request)}, front at {answer.Front:0.0} m "
                + $"(spawn request {request.Id}), the place having been confirmed clear for train '{request.TrainFolder}', "
                + $"{answer.ConsistLength:0.0} m long.");
            // Null tells the caller the launch was sent.
            return null;
        }

        public void NoteLaunchedTrainReported(int clientId, TrainData at)
        {
            PlayerLaunch launch;
            lock (launchedToPlace)
            {
                // Only the first report after a launch does anything. The entry is removed under
                // the lock, so only one caller goes on to release the hold.
                if (!launchedToPlace.TryGetValue(clientId, out launch)) return;
                launchedToPlace.Remove(clientId);
            }
            StationJumps.ReleaseSpawn(launch.RequestId);
            // The elapsed time is measured from the moment the launch was recorded, which is just
            // before the packet was sent.
            long elapsedMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - launch.LaunchedUnixMs;
            Program.Logger.Info($"[Lifecycle] Operator (ID={clientId}), launched to {launch.Place} (front at {launch.Front:0.0} m), "
                + $"is in the game: its first report puts its front axle at {(at != null ? at.Position : double.NaN):0.0} m, "
                + $"{elapsedMs / 1000.0:0} s after the launch.");
        }

        // The player is launched to the joining station instead, so any spawn request still live for
        // them and not yet committed is cancelled.
        public void CancelLaunchesFor(int clientId)
        {
            // Only requests that are live and not yet committed are cancelled. Each cancellation
            // logs and announces on its own.
            foreach (PendingSpawn request in PendingSpawns.All())
                if (request.PlayerId == clientId && request.Live && request.State != PendingSpawnState.Committed)
                    CancelSpawn(request.Id, "the plain launch to the joining station", out _);
        }

        // The operator left the session between being launched and being reported at its place: the
        // place it was launched to must not be held for it.
        public void ForgetLaunch(int clientId)
        {
            PlayerLaunch launch;
            lock (launchedToPlace)
            {
                // Same removal under the lock as for a reported launch, so the hold is released at
                // most once per launch.
                if (!launchedToPlace.TryGetValue(clientId, out launch)) return;
                launchedToPlace.Remove(clientId);
            }
            StationJumps.ReleaseSpawn(launch.RequestId);
            Program.Logger.Info($"[Lifecycle] Operator (ID={clientId}) left before being set down at {launch.Place}; the place is no longer held for them.");
        }

        private void StillWaiting(PendingSpawnCheck check, string reason)
        {
            // When Blocked returns false, the reason is not logged.
            if (!PendingSpawns.Blocked(check.RequestId, check.Attempt, reason)) return;
            Program.Logger.Info($"[HeldTrain] Spawn request {check.RequestId} ({SpawnPlaces.Describe(check.Request)}) is waiting: " + reason);
        }

        // The trains in the session that a spawn's place is measured against.
        private List<SpawnCensusTrain> SessionTrains()
        {
            // A fresh list is built on every check, from the connections and the roster at that
            // moment.
            List<SpawnCensusTrain> trains = new List<SpawnCensusTrain>();
            ExecuteForEachConnection((id, connection) =>
            {
                // Only a train that is actually being moved by a client that is actually there:
                // a client that has not announced itself is not.
                if (!connection.Announced || connection.Data?.ClientData?.Type != ClientType.Operator) return;
                TrainData position = connection.Data.TrainData;
                // An operator with no position yet is still counted while it is being launched to
                // a place. Such an entry has HasPosition false and zeros for its position, speed
                // and rails.
                if (position == null && !IsBeingLaunchedToAPlace(connection.Data.ClientData.ID)) return;
                trains.Add(new SpawnCensusTrain
                {
                    Id = connection.Data.ClientData.ID,
                    Name = connection.Data.OperatorData?.UserName,
                    HasPosition = position != null,
                    Position = position != null ? position.Position : 0,
                    Speed = position != null ? position.Speed : 0,
                    FrontRail = position != null ? position.FrontRail : 0,
                    RearRail = position != null ? position.RearRail : 0,
                    LastJumpUnixMs = TrainMotion.LastJumpUnixMs(connection.Data.ClientData.ID)
                });
            });
            // A train held in the roster is in the session as well, even while nobody holds its controls.
            foreach (HeldTrain held in HeldTrains.All())
            {
                // A held train without client data has no id and is left out.
                if (held.ClientData == null) continue;
                trains.Add(new SpawnCensusTrain
                {
                    Id = held.ClientData.ID,
                    Name = string.IsNullOrWhiteSpace(held.DisplayName) ? held.OperatorData?.UserName : held.DisplayName,
                    HasPosition = held.TrainData != null,
                    Position = held.TrainData?.Position ?? 0,
                    Speed = held.TrainData?.Speed ?? 0,
                    FrontRail = held.TrainData?.FrontRail ?? 0,
                    RearRail = held.TrainData?.RearRail ?? 0,
                    LastJumpUnixMs = TrainMotion.LastJumpUnixMs(held.ClientData.ID)
                });
            }
            // A train can appear twice if its id is both on a connection and in the roster.
            return trains;
        }

        // How often the census was asked to be sent, from OBND_MP_ROSTER_CENSUS_SECONDS.
        private static long RosterCensusRequestedMs
        {
            get
            {
                // The default of 5000 is in milliseconds, the same unit RosterCensusPeriodMs is
                // divided by 1000 to show.
                return SecondsSetting("OBND_MP_ROSTER_CENSUS_SECONDS", 5000L);
            }
        }

        // The trains on the railway: each one running for a player, and every one held in the roster.
        // Read from the connections and the roster rather than from the poses clients report, so a
        // train with no pose yet still counts.
        public List<int> TrainsOnTheRailway()
        {
            // The SortedSet drops duplicate ids, such as one that is both on a connection and in
            // the roster, and returns the ids in ascending order.
            SortedSet<int> ids = new SortedSet<int>();
            ExecuteForEachConnection((id, connection) =>
            {
                ClientData data = connection.Data?.ClientData;
                // Operators count here whether or not they have announced themselves or reported a
                // pose.
                if (data != null && data.Type == ClientType.Operator) ids.Add(data.ID);
            });
            foreach (HeldTrain held in HeldTrains.All())
                if (held.ClientData != null) ids.Add(held.ClientData.ID);
            return ids.ToList();
        }

        // Sent to every game that can draw a train at all; a dispatcher's game draws none, and must not
        // be burdened with it. Numbered, so a late or lost one is never held against a newer one.
        public RosterCensusData SendRosterCensus()
        {
            // The serial is raised before each send, so every census carries a larger number than
            // the one before.
            RosterCensusData census = new RosterCensusData { Serial = ++rosterCensusSerial, TrainIds = TrainsOnTheRailway() };
            Packet packet = PacketBuilder.Init().SetType(PacketType.RosterCensus).AddData(census).Build();
            ExecuteForEachConnection((id, connection) =>
            {
                ClientType? type = connection.Data?.ClientData?.Type;
                // AI hosts always receive the census, and operators receive it only once they have
                // announced themselves. Dispatchers never do, and failed sends are ignored.
                if (type == ClientType.AiHost || (type == ClientType.Operator && connection.Announced))
                    try { connection.SendData(packet); } catch { }
            });
            return census;
        }

        public void StartRosterCensus()
        {
            Program.Logger.Info(string.Format("[Census] Every game is sent the trains on the railway every {0} s.",
                RosterCensusPeriodMs / 1000));

            // When the requested value differs from the period in use, the log names the 1–300 s
            // range and the period actually used.
            long requested = RosterCensusRequestedMs;
            if (requested != RosterCensusPeriodMs)
                Program.Logger.Info(string.Format(
                    "[Census] {0} asked for {1} s, which is outside {2}-{3} s; the census is sent every {4} s instead.",
                    "OBND_MP_ROSTER_CENSUS_SECONDS", requested / 1000, 1, 300, RosterCensusPeriodMs / 1000));

            // The thread is a background thread, so it does not keep the process alive. It sleeps
            // first, so the first census goes out one period after the start.
            new Thread(() =>
            {
                while (true)
                {
                    try
                    {
                        Thread.Sleep((int)RosterCensusPeriodMs);
                        SendRosterCensus();
                    }
                    catch (Exception e)
                    {
                        // Logging is wrapped too, so a failure to log cannot end the loop.
                        try { Program.Logger.Error("Roster census error: " + e.Message); } catch { }
                    }
                }
            })
            { IsBackground = true, Name = "RosterCensus" }.Start();
        }

        // " ('Preston Park')" when a station has a name, and nothing when it has none.
        private static string StationLabel(string stationName) =>
            string.IsNullOrWhiteSpace(stationName) ? string.Empty : " ('" + stationName.Trim() + "')";

        /// <summary>
        /// Normalizes a reason for the log. For example, null gives "no reason was given.", " busy
        /// " gives "busy.", and "done." is left unchanged.
        /// </summary>
        private static string Reason(string reason)
        {
            string text = string.IsNullOrWhiteSpace(reason) ? "no reason was given" : reason.Trim();
            return text.EndsWith(".", StringComparison.Ordinal) ? text : text + ".";
        }
    }
}
