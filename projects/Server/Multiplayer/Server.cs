using System;
using System.Collections.Generic;
using Multiplayer;
using Multiplayer.Data;
using System.Linq;
using System.Net.Sockets;
using System.Globalization;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Threading;
using log4net;
using Newtonsoft.Json;
using OpenBveApi;

using OpenBveApi.Interface;
using OpenBveApi.Routes;
using OpenBveApi.Runtime;
using Server.Logging;

namespace Server.Multiplayer
{
    partial class Server
    {
        Dictionary<int, Connection> Connections;
        private TcpListener serverSocket;
        private List<Thread> threads;
        private readonly ClientIdAllocator clientIds;
        private object LockObject;

        /// <summary>The held trains: trains the TFO has stopped because nobody is driving them.</summary>
        public readonly HeldTrainRoster HeldTrains = new HeldTrainRoster();

        /// <summary>
        /// Train ids whose "no game can load it" alert has been raised, so it is raised once per train.
        /// </summary>
        private readonly HashSet<int> unloadableEverywhere = new HashSet<int>();

        /// <summary>What each TFO train has been told to do, and what it last answered.</summary>
        public readonly AiOrdersBook AiOrders = new AiOrdersBook();

        /// <summary>
        /// How long the TFO gives a train to stand in neutral after one cause for stopping is gone
        /// before it moves, and whether a train that goes on standing asks someone about it.
        /// </summary>
        public readonly AiIdleWatch IdleWatch = new AiIdleWatch();

        /// <summary>
        /// How long the TFO gives an operator to answer a message the game could not show them
        /// before it acts on its own, and the deadline each open message is out by.
        /// </summary>
        public readonly AiRequestWatch RequestWatch = new AiRequestWatch();

        /// <summary>
        /// How long a junction's crossover protection stands down so a Track 0 train can limp over
        /// it; a junction entered on a different line needs more than one that stayed on its own.
        /// </summary>
        public readonly AiCrossoverHoldWatch CrossoverWatch = new AiCrossoverHoldWatch();

        /// <summary>
        /// The crossover protection reservations held at junctions between tracks.
        /// </summary>
        public readonly CrossoverReservationBook Reservations = new CrossoverReservationBook(() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());

        /// <summary>How late each TFO train is running, from its timetable and the game's own clock.</summary>
        public readonly TimetableLatenessBook Lateness = new TimetableLatenessBook();

        /// <summary>
        /// Serialises a decision over the read-then-apply steps that are not atomic on their own.
        /// </summary>
        private readonly object crossoverDecisionGate = new object();

        /// <summary>What a driver or a dispatcher told each TFO train, and how each train did it.</summary>
        public readonly UncouplingAuthorityBook Uncoupling = new UncouplingAuthorityBook(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());

        /// <summary>
        /// The name the TFO server gives as the origin of orders from its route plan.
        /// </summary>
        public const string RoutePlanActor = "TFO route plan";

        /// <summary>Trains told to part while held.</summary>
        public readonly BrakePipeSeparationBook Separations = new BrakePipeSeparationBook();

        /// <summary>Train takeovers still announced, by every game and every dispatcher's station.</summary>
        public readonly TakeoverBook Takeovers = new TakeoverBook();
        private readonly object takeoverGate = new object();

        /// <summary>Train takeovers that have already been handed back, each only once.</summary>
        private readonly HashSet<int> handBacksSent = new HashSet<int>();

        /// <summary>Station jump requests still announced, by every game and every dispatcher's list.</summary>
        public readonly StationJumpBook StationJumps = new StationJumpBook(() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());

        public const long ServerClockPeriodMs = 60000L;
        private long lastServerClockMs;

        /// <summary>What the route puts where, last sent whole to every game and any that asks.</summary>
        private readonly object consistGate = new object();
        private readonly List<string> trainCatalogue = new List<string>();
        private readonly List<double> trainCatalogueLengths = new List<double>();
        private int trainCatalogueFrom;
        private int trainCatalogueSetDownIndex;
        private string trainCatalogueSetDownName;

        /// <summary>
        /// How long a game has to say it has not got the place before the station is set down elsewhere.
        /// </summary>
        private const int ProbeTimeoutMs = 15000;

        /// <summary>Probes waiting on a game, per game.</summary>
        private readonly SpawnProbeBook probes = new SpawnProbeBook();

        /// <summary>Where players last chose to have their train appear, and when each last changed it.</summary>
        public readonly PendingSpawnBook PendingSpawns = new PendingSpawnBook(() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        private readonly object spawnCommitGate = new object();

        public readonly TrainMotionWatch TrainMotion = new TrainMotionWatch(() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());

        /// <summary>The spawn-test train published last, so a returning game is sent it once more.</summary>
        private byte[] lastSpawnReport;
        private readonly object spawnReportGate = new object();

        public const long LaunchHoldMs = 15L * 60L * 1000L;

        /// <summary>Which player each operator with a train to place has been given.</summary>
        private readonly Dictionary<int, PlayerLaunch> launchedToPlace = new Dictionary<int, PlayerLaunch>();
        private int rosterCensusSerial;

        public const string SpawnTestVariable = "OBND_MP_SPAWN_AI_TRAIN_AT";

        public const string SpawnTestFolderVariable = "OBND_MP_SPAWN_AI_TRAIN_FOLDER";
        private int testTrainSpawned;

        /// <summary>Stations the TFO trains stop at, keyed by train id.</summary>
        public readonly Dictionary<int, TrainTimetableData> Timetables = new Dictionary<int, TrainTimetableData>();

        /// <summary>
        /// The work zones in the stations' throats where a train of the TFO's is signalled.
        /// </summary>
        public readonly AiWorkZoneBook WorkZones = new AiWorkZoneBook();

        public const string CriticalMarker = "[CRITICAL]";

        public const int AutoReclaimLaunchCountdownSeconds = 3;

        /// <summary>
        /// The per-train AI status of the most recent report, so a train whose launch is still
        /// arranging shows up while it has nothing to do *and* has no motion, signal or uncoupling
        /// verdict to echo yet. Keyed by train id and dropped the moment the train has a player.
        /// </summary>
        private readonly Dictionary<int, AiStatusData> lastAiStatus = new Dictionary<int, AiStatusData>();

        /// <summary>
        /// What each TFO train has already been launched with automatically, keyed by train id with
        /// the player launched: the train spawns at its station waiting to start, so without this
        /// every join *and* every disconnect would launch (and move) it again. Entries are cleared if
        /// that player is removed, so a train nobody is driving is put on again once somebody joins.
        /// A player's own walk-on '/launch' and the dispatcher's '/launch <player> <train>' are
        /// never recorded, so an explicit launch of the same train still goes ahead.
        /// </summary>
        private readonly Dictionary<int, int> autoReclaimLaunched = new Dictionary<int, int>();
        private const int DefaultListenPort = 54781;
        private readonly Dictionary<int, int> accountOwners = new Dictionary<int, int>();
        private const int DefaultJoinTimeoutSeconds = 30;
        private const int DefaultRejectionHoldSeconds = 600;
        private const int PingIntervalMs = 5000;
        /// <summary>Who operates what on the shared route, and what nobody is to touch at all.</summary>
        public readonly ConsistControlsBook ConsistControls = new ConsistControlsBook(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());

        /// <summary>Trains told to split from their consist, by train id.</summary>
        public readonly UncoupleTrainBook UncoupleTrains = new UncoupleTrainBook(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());

        /// <summary>
        /// Dependents a leg may leave standing behind: leg train id -> dependent train ids.
        /// </summary>
        private readonly Dictionary<int, HashSet<int>> uncoupleWaitsOn = new Dictionary<int, HashSet<int>>();

        /// <summary>
        /// Uncoupling instructions, by train id.
        /// </summary>
        private readonly Dictionary<int, UncoupleInstructionData> reservations = new Dictionary<int, UncoupleInstructionData>();

        /// <summary>
        /// Consists the TFO gave up putting apart, retried once a while after the game's own
        /// operator has been heard to answer the question they asked.
        /// </summary>
        private readonly Dictionary<int, TakeoverRetry> takeoverRetries = new Dictionary<int, TakeoverRetry>();

        /// <summary>How long a contested takeover is left standing before it is offered again.</summary>
        private const long TakeoverRetryMs = 10000;

        /// <summary>Most goes at one takeover before it is handed back for someone to settle.</summary>
        private const int TakeoverRetries = 15;
        private readonly object uncoupleGate = new object();

        /// <summary>Layout reconfigurations still announced, by every game.</summary>
        public readonly RecoupleBook Recouples = new RecoupleBook(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        private readonly object recoupleGate = new object();
        private readonly Dictionary<int, KeyValuePair<int, int>> recoupleMoves = new Dictionary<int, KeyValuePair<int, int>>();
        private readonly HashSet<int> recoupleValvesOpened = new HashSet<int>();
        private bool testRequesterMoved;

        /// <summary>Train operations still announced, by every game.</summary>
        public readonly ConsistOperationBook ConsistOperations = new ConsistOperationBook(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        private readonly object operationGate = new object();
        private readonly Dictionary<int, long> legStoodSince = new Dictionary<int, long>();
        private readonly Dictionary<int, long> holdStepUntil = new Dictionary<int, long>();

        /// <summary>
        /// How long a train stood at a physically complete assembly while the other trains were
        /// still being put together. Once it has stood a while the manoeuvre is finished out loud,
        /// so a consist that never completed because its adapter had to be turned first announces
        /// itself as having failed instead of standing silent with a train already in service.
        /// Cleared again as soon as the train moves.
        /// </summary>
        private readonly Dictionary<int, long> recoupleFailingSince = new Dictionary<int, long>();

        /// <summary>Couplers still announced broken, by every game and any that asks.</summary>
        public readonly CouplerFailureBook Couplers = NewCouplerBook();
        private readonly object couplerGate = new object();

        /// <summary>The standing adapter stock, each end's roman numeral and which track it is on.</summary>
        public readonly CouplerAdapterBook Adapters = NewAdapterBook();

        /// <summary>
        /// The open coupler ends, sorted by track and then roman numeral, in the shape the route
        /// sent to each game; what tells us whether the set of ends has changed since anybody was
        /// last told about it.
        /// </summary>
        private readonly object adapterGate = new object();
        private List<CouplerEndStatusData> adapterEnds;
        private string adapterEndsSignature;

        /// <summary>
        /// How each leg left standing is being fitted out where it is, while the others catch up.
        /// </summary>
        private readonly Dictionary<int, Tuple<int, int, bool>> recoupleAdapterSteps = new Dictionary<int, Tuple<int, int, bool>>();
        private readonly HashSet<int> recoupleEndsMeasured = new HashSet<int>();

        public readonly PlayerSectionBook Sections = new PlayerSectionBook();

        /// <summary>
        /// A train's speed control resets whose restart is being held back by a driver boarding the
        /// train, by train ID.
        /// </summary>
        private readonly Dictionary<int, int> resetsAwaitingHandover = new Dictionary<int, int>();
        private readonly Dictionary<int, AiStatusData> crossoverStatus = new Dictionary<int, AiStatusData>();
        private readonly Dictionary<string, string> standingOrderWaits = new Dictionary<string, string>();
        public string CurrentRouteContent { get; private set; }
        public string CurrentRouteFile { get; private set; }

        /// <summary>
        /// Records the route a game told the server about, which is sent to everyone who joins
        /// afterwards so their game can check it has the same one.
        /// </summary>
        public void SetRouteContent(string content, string routeFile)
        {
            lock (LockObject)
            {
                CurrentRouteContent = content;
                CurrentRouteFile = content == null ? null : RouteFileName(routeFile);
            }
        }

        /// <summary>The route a joining game is to check it has, if any game has told the server one.</summary>
        public RouteFileData RouteFilePayload()
        {
            string content, file;
            lock (LockObject)
            {
                content = CurrentRouteContent;
                file = CurrentRouteFile;
            }
            if (content == null) return null;
            return new RouteFileData
            {
                Content = content,
                RouteFile = string.IsNullOrEmpty(file) ? null : file,
                Fingerprint = global::Multiplayer.Data.PendingSpawns.RouteFingerprint(content)
            };
        }
        /// <summary>
        /// Broadcasts a packet to every connected game.
        /// </summary>
        public void Broadcast(Packet packet)
        {
            ExecuteForEachConnection((id, connection) => { connection.SendData(packet); });
        }

        /// <summary>
        /// How long a held train waits for a decision, in milliseconds. From the server's own
        /// seconds setting, defaulting to five minutes.
        /// </summary>
        private static long HeldTrainDecisionWindowMs()
        {
            return SecondsSetting("OBND_MP_HELD_TRAIN_DECISION_SECONDS", 5L * 60L * 1000L);
        }

        /// <summary>
        /// How long a train whose driver has gone away may keep moving under the spring-set
        /// emergency brake that carries it to a stand, in milliseconds, before it is given up on
        /// as stopped where it is. From the server's own seconds setting, defaulting to one
        /// minute.
        /// </summary>
        private static long HeldTrainSecuringLimitMs()
        {
            return SecondsSetting("OBND_MP_HELD_TRAIN_SECURING_SECONDS", 60L * 1000L);
        }

        /// <summary>The given seconds setting in milliseconds, or a positive default when unset or unusable.</summary>
        private static long SecondsSetting(string name, long defaultMs)
        {
            string text = Environment.GetEnvironmentVariable(name);
            int seconds;
            return !string.IsNullOrEmpty(text) && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out seconds) && seconds > 0
                ? seconds * 1000L
                : defaultMs;
        }

        /// <summary>
        /// Identifiers of the connected games whose person is driving: connected, not a lineside
        /// viewer, and holding the train.
        /// </summary>
        public List<int> DrivingOperatorIds(int excluding = -1)
        {
            List<int> ids = new List<int>();
            ExecuteForEachConnection((id, connection) =>
            {
                if (id == excluding || connection.Data == null || connection.Data.ClientData == null || connection.Data.ClientData.Type != ClientType.Operator) return;
                OperatorLifecycleData lifecycle = connection.Data.Lifecycle;
                if (lifecycle == null || lifecycle.State != OperatorLifecycleState.Initialized) return;
                ids.Add(id);
            });
            return ids;
        }

        /// <summary>
        /// Logs a held train's state, broadcasts it to every game, and tells the dispatchers when
        /// no game can load it.
        /// </summary>
        public void AnnounceHeldTrain(HeldTrain train)
        {
            if (train == null) return;
            Program.Logger.Info($"[HeldTrain] Train of '{train.OperatorData?.UserName}' (ID={train.ClientData?.ID}) is {train.State}"
                                + (train.Securing ? ", still coming to a stand under the emergency brake" : string.Empty)
                                + (train.HostId >= 0 ? $", driven by client {train.HostId}" : string.Empty)
                                + (string.IsNullOrEmpty(train.DecidedBy) ? string.Empty : ", decided by " + train.DecidedBy));
            Broadcast(PacketBuilder.Init()
                .SetType(PacketType.HeldTrain)
                .AddData(train.ToWire())
                .Build());
            TellDispatchersIfNobodyCanLoad(train);
        }

        /// <summary>
        /// Tells the dispatcher consoles when a train is held and no connected game anywhere
        /// can load it. Announced once per train until it stops being stranded. Held
        /// trains with a host are not reported: a game has offered to drive it.
        /// </summary>
        private void TellDispatchersIfNobodyCanLoad(HeldTrain train)
        {
            int trainId = train.ClientData?.ID ?? -1;
            if (trainId < 0) return;
            bool stranded = (train.State == HeldTrainState.Awaiting || train.State == HeldTrainState.Kept)
                            && train.HostId < 0 && train.NobodyCanLoad;
            lock (unloadableEverywhere)
            {
                if (!stranded)
                {
                    unloadableEverywhere.Remove(trainId);
                    return;
                }
                if (!unloadableEverywhere.Add(trainId)) return;
            }
            string folder = train.OperatorData?.TrainFolder;
            int reported = HeldTrains.GamesThatCannotLoad(trainId);
            string verb = train.State == HeldTrainState.Kept ? "The AI cannot drive this train" : "Nothing can brake or drive this train";
            string text = verb + ": no game in the session can load it"
                + (string.IsNullOrWhiteSpace(folder) ? string.Empty : " ('" + folder.Trim() + "')")
                + $" -- {reported} game(s) reported they have not got it. It stands where it was last reported until a game "
                + "that has the train joins, or it is disposed of; acknowledge this for the AI to drive it then.";
            Program.Logger.Info($"[HeldTrain] Train ID={trainId} has no host: {text}");
            AnnounceAiOrders(AiOrders.RaiseAlert(trainId, text, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));
        }

        /// <summary>
        /// Records the trains a game reported it cannot load, and announces every held train
        /// that this changes.
        /// </summary>
        public void NoteUnloadableTrains(int gameId, UnloadableTrainsData report)
        {
            List<SpawnUnloadableTrain> trains = report != null ? report.Trains : null;
            if (trains == null) trains = new List<SpawnUnloadableTrain>();
            List<int> trainIds = trains.Where(t => t != null).Select(t => t.TrainId).ToList();
            Program.Logger.Info($"[HeldTrain] Client ID={gameId} cannot load {trainIds.Count} train(s)"
                + (trainIds.Count == 0 ? "." : ": " + string.Join(", ", trains.Where(t => t != null).Select(t => $"ID={t.TrainId} ({ChatLog.OneLine(t.Reason ?? string.Empty)})")) + "."));
            foreach (HeldTrain answer in HeldTrains.CannotLoad(gameId, trainIds, DrivingOperatorIds()))
            {
                AnnounceHeldTrain(answer);
            }
        }

        /// <summary>
        /// Records one TFO train's idle report and, once the train is no longer waiting for an
        /// instruction, takes its request down.
        /// </summary>
        public void ReportAiIdle(AiStatusData status)
        {
            if (status == null) return;
            long nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            if (!IdleWatch.Report(status.TrainId, status.Cause, status.TrackPosition, nowMs)) return;

            Program.Logger.Info($"[AiIdle] Train ID={status.TrainId} is no longer waiting for an instruction ({status.Cause}); "
                                + "taking the request down.");
            AnnounceAiOrders(AiOrders.ClearIdle(status.TrainId));
        }

        /// <summary>
        /// Takes a train's open request for an instruction down, because the console has sent it
        /// one. The clock is started again too: if the train is still standing when it finishes,
        /// that is a change of circumstances of its own and the TFO gets to ask about it once more.
        /// </summary>
        public void AnsweredAiIdle(int trainId, string what)
        {
            bool wasGiven = IdleWatch.Clear(trainId);
            AnnounceAiOrders(AiOrders.ClearIdle(trainId));
            if (!wasGiven) return;
            Program.Logger.Info($"[AiIdle] Train ID={trainId} was asking for an instruction and has been answered ({what}); "
                                + "the clock starts again if it is still standing.");
        }

        /// <summary>
        /// Records one TFO train's open request for an operator with the request and crossover
        /// watches, and notes its crossover status.
        /// </summary>
        public void ReportAiRequest(AiStatusData status)
        {
            if (status == null) return;
            long nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            RequestWatch.Report(status.TrainId, status, nowMs);
            CrossoverWatch.Report(status.TrainId, status, nowMs);
            NoteCrossoverStatus(status);
        }

        /// <summary>
        /// The junctions between ends of different tracks every connected game has been told about.
        /// Null until the first one is made.
        /// </summary>
        public TrackConnectionsData TrackConnectionSet { get; private set; }

        /// <summary>
        /// Records the connections a dispatcher confirmed and uploaded, and tells every game. An
        /// empty set is recorded too: it withdraws the old ones.
        /// </summary>
        public void SetTrackConnections(TrackConnectionsData data, string from)
        {
            if (data == null) return;
            TrackConnectionsData set = new TrackConnectionsData
            {
                RouteFile = data.RouteFile ?? string.Empty,
                Fingerprint = data.Fingerprint ?? string.Empty,
                SetBy = PlayerName.Attribution(data.SetBy) ?? string.Empty,
                SetUnixMs = data.SetUnixMs
            };
            string routeContent;
            lock (LockObject) routeContent = CurrentRouteContent;
            string fingerprint = routeContent == null ? null : global::Multiplayer.Data.PendingSpawns.RouteFingerprint(routeContent);
            if (fingerprint != null && !string.IsNullOrEmpty(set.Fingerprint) && !string.Equals(fingerprint, set.Fingerprint, StringComparison.Ordinal))
            {
                // Worked out against some other route: recorded without connections, under the
                // server's route fingerprint.
                Program.Logger.Info("[TrackLayout] The connections from " + from + " were checked against route '" + set.RouteFile + "' (" + set.Fingerprint + "), not the server's ("
                    + fingerprint + "); no train crosses between tracks until the layout is sent for this route.");
                set.Fingerprint = fingerprint;
            }
            else
            {
                foreach (TrackConnectionData connection in data.Connections ?? new List<TrackConnectionData>())
                {
                    string problem = TrackConnections.Refusal(connection);
                    if (problem != null)
                    {
                        Program.Logger.Info("[TrackLayout] Left out connection '" + connection?.Id + "' from " + from + ": " + problem);
                        continue;
                    }
                    if (set.Connections.Count >= TrackConnections.MaximumConnections) break;
                    TrackConnectionData copy = connection.Copy();
                    string speedProblem = JunctionSpeedZones.Refusal(copy);
                    if (speedProblem != null)
                    {
                        Program.Logger.Info("[TrackLayout] Left out the speed zone of connection '" + copy.Id + "' from " + from + ": " + speedProblem);
                        copy.SpeedZoneId = string.Empty;
                        copy.SpeedZoneKph = 0;
                        copy.SpeedZoneStart = double.NaN;
                        copy.SpeedZoneEnd = double.NaN;
                        copy.SpeedZoneEnabled = false;
                    }
                    set.Connections.Add(copy);
                }
            }
            TrackConnectionSet = set;
            Program.Logger.Info($"[TrackLayout] {set.Connections.Count} confirmed connection{(set.Connections.Count == 1 ? "" : "s")} between tracks for "
                                + "'" + set.RouteFile + "' (" + set.Fingerprint + "), last changed by " + (string.IsNullOrEmpty(set.SetBy) ? "nobody yet" : set.SetBy) + ": "
                                + (set.Connections.Count == 0 ? "none." : string.Join("; ", set.Connections.Select(TrackConnections.Describe)) + "."));
            BroadcastToGames(TrackConnectionsPacket());
        }

        /// <summary>The stored connection set, wrapped for an individual game; null before any is known.</summary>
        public Packet TrackConnectionsPacket()
        {
            TrackConnectionsData set = TrackConnectionSet;
            return set == null
                ? null
                : PacketBuilder.Init().SetType(PacketType.DISPATCHER_TRACK_CONNECTIONS).AddData(set).Build();
        }

        /// <summary>The packet that sends the reservations: every game drives its train against it.</summary>
        public Packet CrossoverProtectionPacket()
        {
            // Which trains are still driven is re-read at every broadcast rather than only when a
            // driver changes.
            foreach (int trainId in Reservations.Trains()) Reservations.NoteDriven(trainId, IsDriven(trainId));
            return PacketBuilder.Init().SetType(PacketType.CrossoverProtection).AddData(Reservations.Snapshot()).Build();
        }

        public void BroadcastCrossoverProtection()
        {
            Broadcast(CrossoverProtectionPacket());
        }

        /// <summary>
        /// Whether someone is driving this train: an operator connection driving it, or a held
        /// train a game has agreed to drive.
        /// </summary>
        private bool IsDriven(int trainId)
        {
            HeldTrain heldTrain = HeldTrains.Get(trainId);
            if (heldTrain != null) return heldTrain.HostId >= 0;
            OperatorLifecycleState state;
            return OperatorOf(trainId, out state) != null;
        }

        /// <summary>
        /// Acts on what a game reported a train it drives is doing at a junction between tracks:
        /// reserves ground, hears that the train is through, lets go, or cancels. A game owns the
        /// train it is driving; a dispatcher's console only inspects the reservations or releases
        /// one of them, and says who.
        /// </summary>
        public void CrossoverReservationReceived(Connection from, CrossoverReservationRequestData request)
        {
            if (request == null || from == null || from.Data?.ClientData == null) return;
            ClientType type = from.Data.ClientData.Type;
            int connectionId = from.Data.ClientData.ID;
            if (type == ClientType.Dispatcher)
            {
                if (request.Action == CrossoverReservationAction.Resend)
                {
                    from.SendData(CrossoverProtectionPacket());
                    return;
                }
                if (request.Action != CrossoverReservationAction.DispatcherRelease) return;
                string by = PlayerName.Attribution(request.By);
                if (string.IsNullOrEmpty(by)) by = "dispatcher connection " + connectionId;
                CrossoverReservationChange released = Reservations.DispatcherRelease(request.ReservationId, by);
                if (released == null)
                {
                    Program.Logger.Info($"[Protection] {by} asked to release reservation '{request.ReservationId}', which the book does not have.");
                    return;
                }
                Program.Logger.Info($"[CRITICAL] [Protection] {by} RELEASED crossover protection {CrossoverProtection.Describe(released.Reservation)}"
                                    + ": its signals go back to the route and the dispatchers.");
                AfterChange(released);
                BroadcastCrossoverProtection();
                return;
            }
            if (type != ClientType.Operator && type != ClientType.AiHost) return;
            if (HeldTrains.IsHeld(request.TrainId)
                    ? !HeldTrains.AcceptsPosition(connectionId, request.TrainId)
                    : connectionId != request.TrainId)
            {
                Program.Logger.Info($"[Protection] Client ID={connectionId} sent {request.Action} about train ID={request.TrainId}, which it does not drive. Ignored.");
                return;
            }
            if (request.Action == CrossoverReservationAction.Request)
            {
                string refusal = null;
                bool releaseNow = false;
                CrossoverReservationData taken = Reservations.Request(request, TrainNameOf(request.TrainId), out refusal, out releaseNow);
                if (taken == null)
                {
                    Program.Logger.Info($"[Protection] Train ID={request.TrainId} asked for protection of '{request.ConnectionId}', refused: {refusal}");
                    return;
                }
                if (!releaseNow) return;
                Program.Logger.Info($"[Protection] Train ID={request.TrainId} reached its approach trigger and asked for {CrossoverProtection.Describe(taken)}; "
                                    + "released at " + TrackConnections.Metres(taken.ReleasePosition) + ".");
                DecideCrossovers(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), force: true);
                return;
            }
            CrossoverReservationChange change = null;
            switch (request.Action)
            {
                case CrossoverReservationAction.Confirm:
                    change = Reservations.Confirm(request.TrainId, request.ReservationId);
                    break;
                case CrossoverReservationAction.Unconfirm:
                    change = Reservations.Unconfirm(request.TrainId, request.ReservationId, request.Detail);
                    break;
                case CrossoverReservationAction.Crossing:
                    change = Reservations.Crossing(request.TrainId, request.ReservationId);
                    break;
                case CrossoverReservationAction.Release:
                    change = Reservations.Release(request.TrainId, request.ReservationId);
                    break;
                case CrossoverReservationAction.Cancel:
                    change = Reservations.Cancel(request.TrainId, request.ReservationId, request.Detail);
                    break;
            }
            if (change == null) return;
            Program.Logger.Info($"[Protection] Reservation {change.Reservation.Id} of train ID={change.Reservation.TrainId} "
                                + $"({change.Reservation.TrainName}): {CrossoverProtection.InWords(change.Was)} -> {change.What}.");
            AfterChange(change);
            BroadcastCrossoverProtection();
        }

        /// <summary>
        /// Raises or clears the conflict request one change implies, after the reservation book is
        /// re-worked.
        /// </summary>
        private void AfterChange(CrossoverReservationChange change)
        {
            CrossoverReservationData reservation = change?.Reservation;
            if (reservation == null || reservation.Kind != CrossoverReservationKind.Crossover) return;
            CrossoverOverrideEnded(change);
            long nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            if (change.AskDispatchers)
            {
                AiOrdersData raised = AiOrders.RaiseCrossoverConflict(reservation.TrainId, reservation.ConnectionId,
                    double.NaN, reservation.Reason, nowMs);
                if (raised != null)
                {
                    Program.Logger.Info($"[AiRequest] Train ID={reservation.TrainId} and {(string.IsNullOrEmpty(reservation.OtherTrainName) ? "a Track 0 train" : reservation.OtherTrainName)} "
                                        + $"(ID={reservation.OtherTrainId}) both want '{reservation.Name}': the protecting signals are held at danger and the TFO holds; asking the dispatchers "
                                        + $"(request {raised.RequestSerial}): {reservation.Reason}");
                    AnnounceAiOrders(raised);
                }
                return;
            }
            if (!change.Released && reservation.State == CrossoverReservationState.Waiting) return;
            AiOrdersData closed = AiOrders.CloseCrossoverConflict(reservation.TrainId, nowMs);
            if (closed != null)
            {
                Program.Logger.Info($"[AiRequest] Train ID={reservation.TrainId}'s crossover conflict request is taken down: the reservation is "
                                    + (change.Released ? "given up" : CrossoverProtection.InWords(reservation.State)) + ".");
                AnnounceAiOrders(closed);
            }
        }

        /// <summary>
        /// Applies a dispatcher's answer to a conflict request and decides again, so the answer is
        /// in the same change the decision makes.
        /// </summary>
        public void AnswerCrossoverConflict(int trainId, AiRequestInstruction instruction, string by)
        {
            CrossoverDispatcherAnswer answer = instruction == AiRequestInstruction.CrossoverPlayerFirst
                ? CrossoverDispatcherAnswer.PlayerFirst
                : instruction == AiRequestInstruction.CrossoverGrantTfo
                    ? CrossoverDispatcherAnswer.GrantTfo
                    : CrossoverDispatcherAnswer.Hold;
            CrossoverReservationData decided = Reservations.Answer(trainId, answer, by);
            Program.Logger.Info($"[Protection] {(string.IsNullOrEmpty(by) ? "A dispatcher" : by)} answered the crossover conflict "
                                + $"of train ID={trainId}: {AiRequests.InWords(instruction, 0, 0, 0, 0)}"
                                + (decided == null ? "; it has no reservation waiting on a decision any more." : " (reservation " + decided.Id + ")."));
            if (decided != null) DecideCrossovers(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), force: true);
        }

        /// <summary>
        /// Every train whose reservation may be decided: the connected games' own, then the trains a
        /// game already agreed to drive.
        /// </summary>
        private List<CrossoverPriorityTrain> Rail0Trains(long nowMs)
        {
            List<CrossoverPriorityTrain> trains = new List<CrossoverPriorityTrain>();
            ExecuteForEachConnection((id, connection) =>
            {
                if (connection.Data == null || connection.Data.ClientData == null || connection.Data.ClientData.Type != ClientType.Operator) return;
                Add(id, PlayerName.Attribution(
                    connection.Data.OperatorData?.UserName) ?? id.ToString(),
                    connection.Data.TrainData);
            });
            foreach (HeldTrain held in HeldTrains.All())
            {
                if (held.ClientData == null) continue;
                Add(held.ClientData.ID, string.IsNullOrWhiteSpace(held.DisplayName) ? held.OperatorData?.UserName : held.DisplayName, held.TrainData);
            }
            return trains;

            void Add(int trainId, string name, TrainData train)
            {
                trains.Add(new CrossoverPriorityTrain
                {
                    Id = trainId,
                    Name = name,
                    Speed = train == null ? double.NaN : train.Speed,
                    Front = train == null ? double.NaN : train.Position
                });
            }
        }

        /// <summary>
        /// How late a TFO train is running, from its timetable and the game's own clock; NaN for a
        /// train that has none.
        /// </summary>
        private double LatenessOf(int trainId, long nowMs)
        {
            TrainTimetableData timetable;
            lock (Timetables) Timetables.TryGetValue(trainId, out timetable);
            return timetable == null ? double.NaN : Lateness.Seconds(trainId, timetable, nowMs);
        }

        /// <summary>
        /// Decides every undecided reservation, and broadcasts the result when anything changed
        /// (or when forced, for a train withdrawn without a book change).
        /// </summary>
        public void DecideCrossovers(long nowMs, bool force = false)
        {
            bool changed = false;
            lock (crossoverDecisionGate)
            {
                List<CrossoverReservationData> undecided = Reservations.Undecided();
                if (undecided.Count > 0)
                {
                    List<CrossoverPriorityTrain> online = Rail0Trains(nowMs);
                    List<CrossoverReservationData> all = Reservations.All();
                    foreach (CrossoverReservationData reservation in undecided)
                    {
                        CrossoverPriorityDecision decision = CrossoverPriority.Decide(new CrossoverPriorityFacts
                        {
                            Reservation = reservation,
                            TfoLatenessSeconds = LatenessOf(reservation.TrainId, nowMs),
                            Trains = online,
                            Others = all
                        });
                        CrossoverReservationChange change = Reservations.Decide(reservation.Id, decision);
                        if (change == null) continue;
                        changed = true;
                        Program.Logger.Info($"[Protection] Reservation {reservation.Id} of train ID={reservation.TrainId} ({reservation.TrainName}) at '{reservation.Name}': "
                                            + $"{CrossoverProtection.InWords(change.Was)} -> {change.What}; "
                                            + (decision.OtherTrainId >= 0 ? $"the other train is ID={decision.OtherTrainId} ({decision.OtherTrainName}). " : string.Empty)
                                            + (decision.Reason ?? string.Empty)
                                            + (change.Reservation.State == CrossoverReservationState.Protecting ? " Signals held: " + CrossoverProtection.SignalsInWords(change.Reservation.Signals) + "." : string.Empty));
                        AfterChange(change);
                        all = Reservations.All();
                    }
                }
                // Every train's driver is looked up at every decision.
                foreach (int trainId in Reservations.Trains())
                {
                    if (!Reservations.NoteDriven(trainId, IsDriven(trainId))) continue;
                    changed = true;
                    Program.Logger.Info($"[Protection] Train ID={trainId} is {(IsDriven(trainId) ? "driven by a game again" : "driven by no game")}; "
                                        + "its crossover protection stands until it is released.");
                }
            }
            if (changed || force) BroadcastCrossoverProtection();
        }

        /// <summary>
        /// The dwell settings AI requests are held against.
        /// </summary>
        public AiDwellSettings DwellSettings { get; private set; }

        /// <summary>
        /// Applies a dispatcher's per-session timing settings: the unknown-signal wait and the
        /// default dwell.
        /// </summary>

        public void SetAiRequestSettings(DispatcherAiSettingsData settings, string from)
        {
            if (settings == null) return;
            if (settings.UnknownSignalSeconds > 0)
            {
                string by = PlayerName.Attribution(settings.By);
                if (string.IsNullOrEmpty(by)) by = from ?? "a dispatcher";
                int previous = RequestWatch.Settings.UnknownSignalSeconds;
                string refusal = RequestWatch.SetUnknownSignalSeconds(settings.UnknownSignalSeconds, by,
                    DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                if (refusal != null)
                {
                    Program.Logger.Info($"[AiRequest] Refused an unknown signal wait time of {settings.UnknownSignalSeconds} s from {by}: {refusal} "
                                        + $"It stays at {previous} s.");
                }
                else
                {
                    Program.Logger.Info(settings.UnknownSignalSeconds == previous
                        ? $"[AiRequest] The unknown signal wait time is {previous} s, as {by} last set it."
                        : $"[AiRequest] {by} set the unknown signal wait time to {settings.UnknownSignalSeconds} s (it was {previous} s).");
                }
            }
            if (settings.DefaultDwellSeconds > 0)
            {
                SetDefaultDwell(settings, from);
            }
        }
    }
}
