/*
 * Runs the client side of a multiplayer session: it keeps the roster of remote operators, keyed by
 * server client id, and carries each operator's train from its join data through loading and
 * committing into the simulation until it is shown. The constructor maps server packet types to
 * command objects, and PacketArrived also reads the welcome, join result, version rejection and
 * kick directly. AddOperator hands off to LoadOperatorTrain, which takes a pooled train, defers
 * behind a duplicate or still-warming train, or starts a threaded load. Loading later calls
 * NotifyOperatorTrainReady, which finalizes the train and announces the player. Per-frame hooks
 * (ProcessDeferredOperatorLoadsIfNeeded, ReconcileRosterWithSimulation) retry deferred or failed
 * loads and re-commit trains that dropped out. Clients, OperatorsTrain, PendingTrainData and the
 * two retry sets are shared state that removal and ClearRoster keep in step.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using LibRender2;
using Multiplayer;
using Multiplayer.Connection;
using Multiplayer.Data;
using Multiplayer.Diagnostics;
using OpenBveApi;
using OpenBveApi.Colors;
using OpenBveApi.FileSystem;
using OpenBveApi.Hosts;
using OpenBveApi.Interface;
using OpenBveApi.Trains;
using RouteManager2;
using TrainManager;
using TrainManager.Trains;

namespace OpenBve.Multiplayer
{
	/// <summary>
	/// Server connection built on ConnectionBase. The volatile fields and the two reset events
	/// carry what PacketArrived reads from the server to code that waits on it. The dictionaries
	/// and sets below are changed by packet commands, load callbacks and the per-frame hooks.
	/// </summary>
	internal class Connection : ConnectionBase
	{
        //Stores a reference to the Client's data structure
	    public ClientData Data;
        /// <summary>
        /// Starts at 0 and is not assigned anywhere in this class.
        /// </summary>
        public int ServerPort {get;set;} = 0;
        public string ServerName { get; set; } = string.Empty;
        public string ServerAddress { get; set; } = string.Empty;
        /// <summary>
        /// Set the first time a CONNECTION_WELCOME packet is read. Nothing in this class resets it,
        /// so once set, any later wait on it returns at once.
        /// </summary>
        internal readonly ManualResetEventSlim WelcomeReceived = new ManualResetEventSlim(false);
        /// <summary>
        /// Set after each JoinResult whose payload parses. lastJoinResult is written before Set, so
        /// a thread woken by the event finds the result in place.
        /// </summary>
        internal readonly ManualResetEventSlim JoinResultReceived = new ManualResetEventSlim(false);
        /// <summary>
        /// Stays false until the welcome arrives, and also stays false when the welcome carries no
        /// login data.
        /// </summary>
        internal volatile bool LoginRequired;
        /// <summary>The server reported its sign-in state in its welcome; a welcome without it is a server that predates the field.</summary>
        internal volatile bool ServerKnowsSignIn;
        /// <summary>
        /// Null until the first parsable JoinResult. Each later result replaces it, and a result
        /// whose payload fails to parse leaves it unchanged.
        /// </summary>
        private volatile JoinResultData lastJoinResult;
        /// <summary>
        /// Null until a VersionRejected packet with a readable payload arrives.
        /// </summary>
        private volatile VersionRejectionData lastVersionRejection;
        /// <summary>
        /// Frame time added up since the last reconcile pass. It goes back to 0 on each pass, so
        /// any time beyond the interval is dropped. For example, frames of 0.2 s reach 0.6 and
        /// trigger a pass, and the extra 0.1 is not carried over.
        /// </summary>
        private double reconcileElapsed;
        /// <summary>
        /// Minimum seconds of accumulated frame time between two ReconcileRosterWithSimulation
        /// passes.
        /// </summary>
        private const double ReconcileIntervalSeconds = 0.5;

        internal JoinResultData LastJoinResult => lastJoinResult;

        internal VersionRejectionData LastVersionRejection => lastVersionRejection;

        /// <summary>The trains this game decided it cannot load, keyed by the server's train id.</summary>
        internal readonly Dictionary<int, string> UnloadableTrains = new Dictionary<int, string>();

        /// <summary>The operators whose train failed to load, with the time each one is due another try.</summary>
        internal readonly TrainLoadFailureBook<int> OperatorLoadFailures = new TrainLoadFailureBook<int>();

        /// <summary>Tells the server which trains this game cannot load, so anyone looking at one of them by name can be told why it will not show.</summary>
        internal void NoteUnloadableTrain(int clientId, string reason)
        {
            // Writing by key keeps one reason per train id, so a new failure replaces the old
            // text. The full list is then sent again.
            UnloadableTrains[clientId] = reason;
            ReportUnloadableTrains();
        }

        /// <summary>Sends the whole list, so the server can forget a train this game no longer reports.</summary>
        internal void ReportUnloadableTrains()
        {
            // Built fresh on each call from UnloadableTrains. Because the whole set is resent, an
            // id left out tells the server to drop it.
            UnloadableTrainsData report = new UnloadableTrainsData();
            // Sorting by id keeps the report and its log line in the same order from one send to
            // the next.
            foreach (KeyValuePair<int, string> entry in UnloadableTrains.OrderBy(entry => entry.Key))
            {
                TrainBase train;
                // A train that is now live in the simulation is left out of the report even though
                // its entry stays in UnloadableTrains. This lets the server hear that it loaded
                // without the dictionary being cleared here.
                if (OperatorsTrain.TryGetValue(entry.Key, out train) && IsOperatorTrainLiveInSimulation(train))
                {
                    continue;
                }
                report.Trains.Add(new SpawnUnloadableTrain { TrainId = entry.Key, Reason = entry.Value });
            }
            Program.FileSystem.AppendToLogFile("multiplayer: telling the server this game cannot load " + report.Trains.Count + " train(s): " + string.Join(",", report.Trains.Select(t => t.TrainId)));
            MultiplayerTestMetrics.Emit("unloadable_trains_reported",
                ("trains", string.Join(",", report.Trains.Select(t => t.TrainId))));
            // A failed send is only logged. It is not thrown, so NoteUnloadableTrain and its
            // callers carry on.
            try
            {
                SendData(PacketBuilder.Init().SetType(PacketType.CLIENT_UNLOADABLE_TRAINS).AddData(report).Build());
            }
            catch (Exception ex)
            {
                Program.FileSystem.AppendToLogFile("multiplayer: the trains this game cannot load could not be reported: " + ex.Message, true);
            }
        }

        /// <summary>
        /// Wall-clock seconds taken from UtcNow ticks, at 10,000,000 ticks per second. Retry
        /// backoffs in OperatorLoadFailures are measured on this clock, so they do not follow
        /// simulation time or the time factor. For example, 3.5e7 ticks later reads as 3.5 s later.
        /// </summary>
        private static double LoadClockSeconds => System.DateTime.UtcNow.Ticks / (double)System.TimeSpan.TicksPerSecond;

        /// <summary>
        /// The train behind an operator could not be loaded. The operator is kept for another try after a backoff, and the server is told.
        /// </summary>
        internal void NoteOperatorTrainFailedToLoad(ClientData clientData, OperatorData operatorData, string reason)
        {
            // With no client there is no id to key the backoff, payload or report on, so nothing
            // is recorded.
            if (clientData == null)
            {
                return;
            }
            // Failed records the failure at the current time and returns how many seconds until
            // the next try. That number goes into the log with no decimals.
            double retryInSeconds = OperatorLoadFailures.Failed(clientData.ID, TrainLoadFailureKind.CannotLoad, reason, LoadClockSeconds);
            // The full join payload is kept, so the retry can add the operator again.
            FailedOperators[clientData.ID] = new AllData { ClientData = clientData, OperatorData = operatorData };
            Program.FileSystem.AppendToLogFile("multiplayer: operator " + clientData.ID + "'s train failed to load; trying again in " + retryInSeconds.ToString("0", CultureInfo.InvariantCulture) + " s");
            MultiplayerTestMetrics.Emit("operator_train_load_retry_scheduled", ("operatorId", clientData.ID), ("retryInSeconds", retryInSeconds));
            // The unloadable report is sent right away, with a note that another try is scheduled.
            NoteUnloadableTrain(clientData.ID, reason + ", and will try again");
        }

        /// <summary>Gives a train whose load failed another chance once its backoff has passed.</summary>
        private void RetryFailedOperatorLoads()
        {
            // Quick exit for the usual case where no load has failed.
            if (OperatorLoadFailures.Count == 0)
            {
                return;
            }
            // TakeDue yields the ids whose backoff has run out by now. Each one gets one
            // AddOperator attempt per pass.
            foreach (int clientId in OperatorLoadFailures.TakeDue(LoadClockSeconds))
            {
                // An id already back in Clients is skipped, since AddOperator returns early for an
                // id that is already present.
                if (Clients.ContainsKey(clientId))
                {
                    continue;
                }
                AllData operatorData;
                // Without a stored join payload, or once RemoteGhosts no longer knows the id,
                // there is nothing to retry. Both records are dropped so the id is not taken
                // again.
                if (!FailedOperators.TryGetValue(clientId, out operatorData) || !RemoteGhosts.Knows(clientId))
                {
                    OperatorLoadFailures.Forget(clientId);
                    FailedOperators.Remove(clientId);
                    continue;
                }
                Program.FileSystem.AppendToLogFile("multiplayer: trying operator " + clientId + "'s train again");
                MultiplayerTestMetrics.Emit("operator_train_load_retried", ("operatorId", clientId));
                // Re-runs the full join path with the stored data. NotifyOperatorTrainReady clears
                // the failure records if this attempt ends with a train in the simulation.
                AddOperator(operatorData.ClientData, operatorData.OperatorData);
            }
        }

        /// <summary>True when there is no train, or the train has been disposed.</summary>
        private static bool IsOperatorTrainDisposed(TrainBase train)
        {
            // Bogus is treated the same as Disposed: neither can be used as a live operator train.
            return train == null || train.State == TrainState.Disposed || train.State == TrainState.Bogus;
        }

	    /// <summary>
	    /// Operators accepted into the roster. An entry is added before its train starts loading,
	    /// so an entry may have no train in OperatorsTrain for a while.
	    /// </summary>
	    public Dictionary<int, AllData> Clients = new Dictionary<int, AllData>();

        /// <summary>The operators whose train this game could not load, kept with their join data for as long as a retry is pending.</summary>
        private readonly Dictionary<int, AllData> FailedOperators = new Dictionary<int, AllData>();
	    
	    /// <summary>
	    /// The train bound to each operator. It may still be loading, freshly taken from the pool,
	    /// disposed, or even null, because BindOperatorTrain stores whatever it is given.
	    /// </summary>
	    public Dictionary<int, TrainBase> OperatorsTrain = new Dictionary<int, TrainBase>();

	    /// <summary>
	    /// Train data that arrived before the operator's train was ready. NotifyOperatorTrainReady
	    /// moves it onto the operator's AllData.
	    /// </summary>
	    public Dictionary<int, TrainData> PendingTrainData = new Dictionary<int, TrainData>();

	    /// <summary>
	    /// Operators whose load waits because the same cache key is loading for the local player or
	    /// is not yet ready on a peer operator.
	    /// </summary>
	    private readonly HashSet<int> DuplicateLoadRetryPending = new HashSet<int>();

	    /// <summary>
	    /// Operators whose load waits until another remote train has been added to the simulation,
	    /// so that only one remote train warms at a time.
	    /// </summary>
	    private readonly HashSet<int> RemoteLoadRetryPending = new HashSet<int>();
        
		public Connection(TcpClient socket) : base(socket)
        {
            MultiplayerHitchLog.Initialize(message => Program.FileSystem.AppendToLogFile(message, true));
            MultiplayerHitchLog.SetMainThread();
            // Only logged when texture unloading is neither disabled for tests nor already on.
            // MaybeEnableDeferredTextureUnload switches it on later.
            if (!MultiplayerTestDiagnostics.DisableTextureUnload && !Interface.CurrentOptions.UnloadUnusedTextures) {
                Program.FileSystem.AppendToLogFile("Multiplayer session: texture unload will activate after roster is ready or on memory pressure.", true);
            }
            // Object update threads are turned off and any running ones stopped for the whole
            // session. OnDisconnect sets the flag back to false.
            TrainManagerBase.DisableObjectUpdateThreads = true;
            if (Program.TrainManager != null) {
                Program.TrainManager.StopUpdateThreads();
            }
            //Register all the packets this client expects to receive
                RegisterPacketCommand(PacketType.CONNECTION_WELCOME, new ConnectionWelcomeCommand(this));
                // Each command gets this connection to act on. CONNECTION_WELCOME, JoinResult and
                // CLIENT_KICK are also read directly in PacketArrived.
                RegisterPacketCommand(PacketType.CLIENT_CONNECTED, new ClientConnectedCommand(this));
                RegisterPacketCommand(PacketType.DISCONNECT, new ClientDisconnectedCommand(this));
                RegisterPacketCommand(PacketType.OPERATOR_LIFECYCLE, new OperatorStageCommand(this));
                RegisterPacketCommand(PacketType.CLIENT_UPDATE_POSITION, new ClientUpdatePositionCommand(this));
                RegisterPacketCommand(PacketType.DISPATCHER_ACKNOWLEDGE_VIOLATION, new DispatcherAcknowledgeViolationCommand(this));
                RegisterPacketCommand(PacketType.DISPATCHER_JUMP_STATION, new DispatcherJumpStationCommand(this));
                RegisterPacketCommand(PacketType.CLIENT_STATION_JUMP_RESULT, new StationJumpResultCommand(this));
                RegisterPacketCommand(PacketType.CLIENT_STATION_JUMP_CLAIM, new StationJumpClaimCommand(this));
                RegisterPacketCommand(PacketType.DISPATCHER_ORDER, new DispatcherOrderCommand(this));
                RegisterPacketCommand(PacketType.DISPATCHER_IMMOBILIZE, new DispatcherImmobilizeCommand(this));
                RegisterPacketCommand(PacketType.DISPATCHER_SET_SIGNAL, new DispatcherSetSignalCommand(this));
                RegisterPacketCommand(PacketType.DISPATCHER_SET_SIGNAL_FAILURE, new DispatcherSetSignalFailureCommand(this));
                RegisterPacketCommand(PacketType.HeldTrain, new ServerHeldTrainCommand(this));
                RegisterPacketCommand(PacketType.AiOrders, new ServerAiOrdersCommand(this));
                RegisterPacketCommand(PacketType.HandBack, new ServerHandBackCommand(this));
                RegisterPacketCommand(PacketType.SpawnProbe, new ServerSpawnProbeCommand(this));
                RegisterPacketCommand(PacketType.RosterCensus, new ServerRosterCensusCommand(this));
                RegisterPacketCommand(PacketType.DISPATCHER_SET_TIMETABLE, new DispatcherSetTimetableCommand(this));
                RegisterPacketCommand(PacketType.DISPATCHER_SET_WORK_ZONE, new DispatcherSetWorkZoneCommand(this));
                RegisterPacketCommand(PacketType.SetServerClock, new ServerClockCommand(this));
                RegisterPacketCommand(PacketType.DISPATCHER_AI_SETTINGS, new DispatcherAiSettingsCommand(this));
                RegisterPacketCommand(PacketType.DISPATCHER_TRACK_CONNECTIONS, new TrackConnectionsCommand(this));
                RegisterPacketCommand(PacketType.CrossoverProtection, new CrossoverProtectionCommand(this));
                RegisterPacketCommand(PacketType.DISPATCHER_LAUNCH, new DispatcherLaunchCommand(this));
                RegisterPacketCommand(PacketType.DISPATCHER_SET_AI_MODE, new DispatcherSetAiModeCommand(this));
                RegisterPacketCommand(PacketType.DISPATCHER_SET_TIME_FACTOR, new DispatcherSetTimeFactorCommand(this));
                RegisterPacketCommand(PacketType.DISPATCHER_SET_PLAYER_COLOUR, new DispatcherSetPlayerColourCommand(this));
                RegisterPacketCommand(PacketType.CLIENT_KICK, new ClientKickedCommand(this));
                RegisterPacketCommand(PacketType.OPERATOR_CHAT_MESSAGE, new OperatorChatMessageCommand(this));
                RegisterPacketCommand(PacketType.ChatMessageRejected, new ChatMessageRejectedCommand(this));
                RegisterPacketCommand(PacketType.JoinResult, new ServerJoinResultCommand(this));
                RegisterPacketCommand(PacketType.CLIENT_CONSIST_CHANGE, new ConsistChangeAnsweredCommand(this));
                RegisterPacketCommand(PacketType.DISPATCHER_UNCOUPLING_AUTHORITY, new UncouplingAuthorityCommand(this));
                RegisterPacketCommand(PacketType.CLIENT_TAKEOVER_PROBE, new TakeoverProbeCommand(this));
                RegisterPacketCommand(PacketType.ConsistControls, new ConsistControlsCommand(this));
                RegisterPacketCommand(PacketType.CONSIST_CONTROL_COMMAND, new ConsistControlCommandCommand(this));
                RegisterPacketCommand(PacketType.UncoupleInstruction, new UncoupleInstructionsCommand(this));
                RegisterPacketCommand(PacketType.RecoupleTrains, new RecoupleTrainsCommand(this));
                RegisterPacketCommand(PacketType.CouplerJoints, new CouplerJointsCommand(this));
                RegisterPacketCommand(PacketType.COUPLER_COMMAND, new CouplerCommandCommand(this));
                RegisterPacketCommand(PacketType.CouplerAdapters, new CouplerAdaptersCommand(this));
                RegisterPacketCommand(PacketType.COUPLER_ADAPTER_COMMAND, new CouplerAdapterCommandCommand(this));
                // Lets the train cache ask whether a train is still the one bound to an operator
                // before reusing or dropping it.
                MultiplayerTrainCache.IsTrainActive = IsActiveOperatorTrain;
                // These TrainManagerBase and TrainBase hooks route train events into the
                // multiplayer helpers. OnDisconnect sets them back to null.
                TrainManagerBase.ArrivalLateness = OperatingTimetableScreen.ArrivalLateness;
                TrainBase.MultiplayerConsistChanged = ConsistChanges.Changed;
                TrainBase.MultiplayerMayCouple = ConsistChanges.MayCouple;
                TrainBase.MultiplayerSpareCar = ConsistChanges.SpareCar;
                TrainBase.MultiplayerUncoupling = SeparationHolds.Separated;
                CouplerSoundEvents.Install();
            //Prepare for disconnections
                OnException += (e) =>
                {
	                // Collects what is known about the failure into one log text. It also decides
	                // whether the drop was a forced disconnect, which is logged only, or something
	                // to send to the crash log.
	                var connectionerror = "";
	                //Is a forcible disconnection?
	                bool forcibly = false;
	                //First fetch any known errors, starting with the current error
	                //That's only viable if we have an IO exception
	                if (e is System.IO.IOException && e.InnerException is SocketException) {
		                // The socket error code is only reachable when an IOException wraps a
		                // SocketException.
		                var details = ((SocketException)e.InnerException).SocketErrorCode;
		                connectionerror += "Exception during IO operation with the code: " + details + "\n";
		                forcibly = true;
	                }
	                else if (e is System.IO.IOException || e.InnerException is SocketException)
	                {
		                // Either half of the IO/socket pair alone is also treated as a forced
		                // disconnect, just without the error code line.
		                forcibly = true;
	                }
	                // The stack of the thread running this handler is added after the exception's
	                // own text.
	                connectionerror += e + Environment.StackTrace;
	                Program.FileSystem.AppendToLogFile("multiplayer: connection exception: " + connectionerror, true);
	                // Forced socket drops are logged only. Anything else also goes to the crash
	                // log.
	                if (!forcibly) {
					    CrashHandler.LogCrash(connectionerror);
	                }
                };
                OnProcessException += (e) =>
                {
	                Program.FileSystem.AppendToLogFile("multiplayer: packet processing exception: " + (e != null ? e.ToString() : null), true);
                };
                OnDisconnect += () =>
                {
	                // Teardown on disconnect: loading is cancelled, the time factor goes back to
	                // 1.0, and every static multiplayer helper is reset. The static train hooks
	                // are cleared and the roster is emptied before the goodbye packet is sent.
	                Loading.Cancel = true;
	                MultiplayerLifecycle.Reset();
	                MultiplayerTimeFactorGate.Reset();
	                MainLoop.TimeFactor = 1.0;
	                MultiplayerUncouplingGate.Reset();
	                SignalAspectSender.Reset();
	                FalseAspectWatch.Reset();
	                HeldTrains.Reset();
	                ChatOverlay.Reset();
	                AiDirector.Reset();
	                RemoteHorns.Reset();
	                StationJumpRequester.Reset();
	                LaunchPlacement.Reset();
	                TimetablePassThrough.Reset();
	                OperatingTimetableScreen.Reset();
	                MultiplayerClock.Reset();
	                // These hooks were installed in the constructor. Clearing them stops train
	                // code from calling back into a session that has ended.
	                TrainManagerBase.ArrivalLateness = null;
	                TrainBase.MultiplayerConsistChanged = null;
	                TrainBase.MultiplayerMayCouple = null;
	                TrainBase.MultiplayerSpareCar = null;
	                ConsistChanges.Reset();
	                ConsistControls.Reset();
	                ConsistCutPanel.Reset();
	                UncoupleProcedure.Reset();
	                RecoupleProcedure.Reset();
	                CabSwitching.Reset();
	                CouplerFailures.Reset();
	                CouplerAdapters.Reset();
	                TrainBase.MultiplayerUncoupling = null;
	                SeparationHolds.Reset();
	                DetachedTakeover.Reset();
	                PlayerPingProbe.Reset();
	                SignalViolationMonitor.Reset();
	                // Content directories are unlocked here, and any messages from that are logged
	                // with the multiplayer prefix.
	                UserInterface.MultiplayerContentSync.UnlockContentDirectories(m => Program.FileSystem.AppendToLogFile("multiplayer: " + m, true));
	                // Undoes the constructor's thread switch so single-player train updates can
	                // run threaded again.
	                TrainManagerBase.DisableObjectUpdateThreads = false;
	                // ClearRoster releases every operator train without keeping spare cars, then
	                // empties the roster collections.
	                ClearRoster();
	                MultiplayerTrainCache.DisposeCached();
	                RadioOverlay.DisconnectVoice();
	                // The kind is Kicked only when a kick was recorded, and only then is the
	                // detail sent. Every other disconnect is reported as Left with no detail.
	                SendData(PacketBuilder.Init().SetType(PacketType.DISCONNECT).AddData(new DisconnectData
	                {
		                Kind = DisconnectKind == DisconnectKind.Kicked ? DisconnectKind.Kicked : DisconnectKind.Left,
		                Detail = DisconnectKind == DisconnectKind.Kicked ? DisconnectDetail : null
	                }).Build());
	                // The quit mode is only changed when nothing else has asked to quit. A
	                // windowed game quits the application, the AI host quits the program, and a
	                // windowless non-host is left as it is.
	                var hasWindow = Program.Renderer != null && Program.Renderer.GameWindow != null;
	                if (MainLoop.Quit == QuitMode.NoQuit) {
		                if (hasWindow || Program.MultiplayerAiHostMode) {
			                // OBND_MP_AI_HOST runs the game without a window: no host loop will ever notice a socket that closed,
			                // so the process is told to quit here.
			                MainLoop.Quit = Program.MultiplayerAiHostMode ? QuitMode.QuitProgram : QuitMode.QuitApplication;
		                }
	                }
                };
                OnDisconnectStarted += () =>
                {
	                // Falls back to "unknown" when this client's data never arrived.
	                var playerid = Data?.ID.ToString() ?? "unknown";
	                CrashHandler.LogDisconnect("player with id " + playerid + " is disconnected from:\n" + Environment.StackTrace);
                };
                OnPacketsReceived += () =>
                {
	                if (IsDisconnectRequested) {
		                /*
		                 * HACK: If a timing issue occurs where we both have attempted to send
		                 * data and will quit the session, then give a bit of leeway for the
		                 * server to receive the disconnect packet. If no packet is received then
		                 * causality assumes the connection has crashed.
		                 */
		                Thread.Sleep(50);
	                }
                };
            // The welcome request is sent last, after every command and event handler is in place,
            // so the server's answer has somewhere to go. Reading that answer sets
            // WelcomeReceived.
            SendData(PacketBuilder.Init().SetType(PacketType.CONNECTION_WELCOME).Build());
			
		}   
		/// <summary>Called when a packet arrives from the server</summary>
		protected override void PacketArrived(Packet packet)
		{
			// A null packet has no type to dispatch on and is ignored.
			if (packet == null) return;

			try
			{
				// Only four packet types are read here. Every other type passes through the switch
				// untouched.
				switch (packet.Type)
				{
					case PacketType.CONNECTION_WELCOME:
						{
							// GetData yields null when the welcome has no payload, and that null
							// is what marks a server without the sign-in field.
							var data = PacketParser.Init(packet).GetData<ServerLoginInfoData>();
							// For example, a welcome with LoginRequired true sets both flags to
							// true, while an empty welcome sets both to false.
							ServerKnowsSignIn = data != null;
							LoginRequired = data != null && data.LoginRequired;
							WelcomeReceived.Set();
							break;
						}
					case PacketType.JoinResult:
						var result = PacketParser.Init(packet).GetData<JoinResultData>();
						// An unreadable result returns before the event is set, so a waiter keeps
						// waiting rather than seeing a null result.
						if (result == null) return;
						lastJoinResult = result;
						JoinResultReceived.Set();
						if (result.Accepted) {
							if (Program.MultiplayerTestMode) {
								MultiplayerHitchLog.WriteAlways("OPENBVE_MP_TEST: join accepted as '" + result.UserName + "'");
							}
						} else {
							NoteJoinRefused(result);
						}
						break;
					case PacketType.VersionRejected:
						var rejection = PacketParser.Init(packet).GetData<VersionRejectionData>();
						// Same rule: without a readable rejection nothing is stored and nothing is
						// shown.
						if (rejection == null) return;
						lastVersionRejection = rejection;
						if (Program.MultiplayerAiHostMode) {
							// A headless host has no window to put a message in; the exit code is what tells whoever launched it that this was refused, not a bug in what it did.
							Program.FileSystem.AppendToLogFile("OBND_MP_AI_HOST: the server refused this build (running " + ClientVersionGate.Describe(rejection.ClientVersion) + ", requires " + ClientVersionGate.Describe(rejection.RequiredVersion) + "); quitting");
							QuitAiHostRefused();
						} else {
							ClientVersionRejection.Show(rejection);
						}
						break;
					case PacketType.CLIENT_KICK:
						// The server closes the connection right behind this packet, before the frame loop runs the commands.
						RecordDisconnectReason(DisconnectKind.Kicked, PacketParser.Init(packet).GetData<KickCommandData>()?.Reason);
						// The kick reason is recorded first, so this command and OnDisconnect both
						// see DisconnectKind.Kicked when they send and show the reason.
						new ClientKickedCommand(this).Invoke(packet);
						break;
				}
			}
			catch (Exception ex)
			{
				// A parse failure is logged with the packet type and swallowed, so one bad packet
				// does not reach the connection's exception handlers.
				Program.FileSystem.AppendToLogFile("multiplayer: could not read a " + packet.Type + " packet (" + ex.Message + ")", true);
			}
		}

		/// <summary>Writes down a join the server refused: the server's word, translated by the reason code, with whatever it said as a fallback.</summary>
		private static void NoteJoinRefused(JoinResultData result)
		{
			// The refusal text is worked out once, then used for either the host log or the normal
			// and test logs.
			string reason = DescribeRefusal(result);
			if (Program.MultiplayerAiHostMode) {
				// A host that was refused has nothing to run: say why, and go.
				Program.FileSystem.AppendToLogFile("OBND_MP_AI_HOST: the server refused this game (" + result.ReasonCode + "): " + reason + "; quitting");
				// The host path returns here, so the refusal is logged once, with the host prefix
				// only.
				QuitAiHostRefused();
				return;
			}
			Program.FileSystem.AppendToLogFile("multiplayer: the server refused the join (" + result.ReasonCode + "): " + reason);
			if (Program.MultiplayerTestMode) {
				MultiplayerHitchLog.WriteAlways("OPENBVE_MP_TEST: join refused (" + result.ReasonCode + "): " + reason);
			}
		}

		/// <summary>Ends the run because the server turned this game away, so the exit code says it once more. Posting the quit lets the main loop leave cleanly rather than the packet handler pulling the process out from underneath itself.</summary>
		private static void QuitAiHostRefused()
		{
			// The exit code is set before the quit is posted, so it is the code the process ends
			// with when the main loop leaves.
			Environment.ExitCode = 64;
			MainLoop.Quit = QuitMode.QuitProgram;
		}

		/// <summary>What to say about a refused join. The server's own words win when they are there, with the reason code as the fallback, and a generic line when there is no result at all.</summary>
		internal static string DescribeRefusal(JoinResultData result)
		{
			// With no result there is neither text nor code, so the Incompatible text is used.
			if (result == null)
			{
				return JoinRefusalText.For(JoinRefusal.Incompatible);
			}

			// Cleaned server text wins. When cleaning leaves nothing, the text for the ReasonCode
			// is used instead.
			string say = JoinRefusalText.Clean(result.Reason);
			return say.Length > 0 ? say : JoinRefusalText.For(result.ReasonCode);
		}
	    
	    /// <summary>
	    /// Guards run in order: non-operators, a missing payload, an operator already in Clients,
	    /// and a join ConsistChanges claims each return with nothing added.
	    /// </summary>
	    public void AddOperator(ClientData clientData, OperatorData operatorData)
	    {
		    if (clientData.Type != ClientType.Operator)
			    return;
		    if (operatorData == null)
			    return;
		    // A repeated join for the same id is ignored. RetryFailedOperatorLoads depends on this
		    // when it skips ids that are still present.
		    if (Clients.ContainsKey(clientData.ID))
			    return;
		    // When TakeAnnounced returns true, ConsistChanges has taken over this join: no roster
		    // entry is made and no load starts.
		    if (ConsistChanges.TakeAnnounced(this, clientData, operatorData))
			    return;
		    string refusal;
		    // Admit returns a folder or null with a refusal. On null the server's string stays in
		    // the payload and the operator is still added, so LoadOperatorTrain's own PathUnder
		    // check decides what happens next.
		    string trainFolder = SpawnTrainFolder.Admit(operatorData.TrainFolder, out refusal);
		    if (trainFolder != null)
		    {
			    operatorData.TrainFolder = trainFolder;
		    }

		    AllData newOperator = new AllData { ClientData = clientData, OperatorData = operatorData };
		    // The entry goes in before the load starts, so NotifyOperatorTrainReady can find it
		    // and a repeat AddOperator returns early.
		    Clients[clientData.ID] = newOperator;
		    // The start time feeds loadDurationMs when the train becomes visible, and
		    // RemoveOperator drops it.
		    OperatorLoadQueuedUtc[clientData.ID] = System.DateTime.UtcNow;
		    Program.FileSystem.AppendToLogFile("multiplayer: operator " + clientData.ID + " connected, queueing train " + (trainFolder != null ? "'" + trainFolder + "'" : "(a folder this game will not load)"));
		    MultiplayerTestMetrics.Emit("operator_load_queued", ("operatorId", clientData.ID), ("train", trainFolder ?? string.Empty));
		    LoadOperatorTrain(clientData.ID, operatorData);
	    }

	    /// <summary>Called on the main thread after a remote operator's train has been committed and added to the simulation.</summary>
	    public void NotifyOperatorTrainReady(TrainBase train)
	    {
		    if (train == null) {
			    return;
		    }

		    // Uses the id stamped on the train when there is one. Otherwise it falls back to
		    // searching OperatorsTrain by reference.
		    int clientId = train.MultiplayerOperatorClientId;
		    if (clientId < 0) {
			    clientId = GetTrainID(train);
		    }
		    // A train whose operator has already left the roster is ignored.
		    if (clientId < 0 || !Clients.TryGetValue(clientId, out AllData allData)) {
			    return;
		    }

		    // Train data that was waiting for this train moves onto the roster entry and is
		    // dropped from the pending map.
		    if (PendingTrainData.TryGetValue(clientId, out TrainData pending)) {
			    allData.TrainData = pending;
			    PendingTrainData.Remove(clientId);
		    }

		    TrainPositionSender.NeedToUpdateForNewOperator = true;
		    // Until the train is fully in the simulation nothing more happens.
		    // FinalizeRemoteOperatorTrain is safe to repeat, so a later call can finish the job.
		    if (!FinalizeRemoteOperatorTrain(clientId, train)) {
			    return;
		    }

		    // When Loaded reports a failure on record for this operator, the failure payload and
		    // unloadable entry are cleared and the server gets a list without it. Otherwise, if
		    // the id is still listed, the list is resent, and ReportUnloadableTrains now skips
		    // this live train.
		    if (OperatorLoadFailures.Loaded(clientId))
		    {
			    FailedOperators.Remove(clientId);
			    UnloadableTrains.Remove(clientId);
			    MultiplayerTestMetrics.Emit("operator_train_load_recovered", ("operatorId", clientId));
			    ReportUnloadableTrains();
		    }
		    else if (UnloadableTrains.ContainsKey(clientId))
		    {
			    ReportUnloadableTrains();
		    }

		    // The visible log, join frame, metric and greeting happen once per roster entry,
		    // however many times this method runs.
		    if (allData.TrainJoinNotified)
			    return;
		    allData.TrainJoinNotified = true;
		    MultiplayerHitchLog.WriteAlways("multiplayer: operator " + clientId + " train visible '" + train.TrainFolder + "' (" + train.Cars.Length + " cars)");
		    MultiplayerHitchLog.RecordJoinFrame(MultiplayerHitchLog.CurrentFrame());

		    // For example, a train queued 1.2 s earlier reports 1200 ms. If there is no recorded
		    // start, it reports 0.
		    double loadMs = OperatorLoadQueuedUtc.TryGetValue(clientId, out var queued) ? (System.DateTime.UtcNow - queued).TotalMilliseconds : 0;
		    OperatorLoadQueuedUtc.Remove(clientId);
		    MultiplayerTestMetrics.Emit("operator_visible", ("operatorId", clientId), ("train", train.TrainFolder), ("cars", train.Cars.Length), ("trackPosition", train.FrontCarTrackPosition), ("loadDurationMs", loadMs));

		    var data = allData.OperatorData;
		    if (data != null)
		    {
			    // An empty name becomes "Player" plus the id, so id 7 shows as "Player7".
			    string name = data.UserName == string.Empty ? "Player" + clientId : data.UserName;
			    name += " " + Translations.GetInterfaceString(HostApplication.OpenBve, new[] { "multiplayer", "notification", "player_connected" });
			    // A failure to show the message is only logged, so the slot release and pool
			    // top-up below still run.
			    try
			    {
				    MultiplayerMessages.ShowBriefly(name, MessageColor.Green);
			    }
			    catch (Exception ex)
			    {
				    MultiplayerHitchLog.WriteAlways("multiplayer: operator " + clientId + " AddMessage failed: " + ex.Message);
			    }
		    }

		    // Ends this train's cache load. The pool for its key is topped up only when no other
		    // operator is still waiting on that same key.
		    ReleaseOperatorLoadSlot(train);
		    if (!string.IsNullOrEmpty(train.MultiplayerCacheKey) && !HasPendingOperatorLoadForKey(train.MultiplayerCacheKey)) {
			    MultiplayerTrainCache.TopUpPreloadPool(train.MultiplayerCacheKey, 2);
		    }
	    }

	    /// <summary>
	    /// Idempotent per operator: the consist reported by the server and the remote driver's AI or network position are applied before the train is exposed.
	    /// </summary>
	    private bool FinalizeRemoteOperatorTrain(int clientId, TrainBase train)
	    {
		    // Only a live remote player train can be finalized. Anything else reports false
		    // straight away.
		    if (train == null || train.Type != TrainType.RemotePlayerTrain || train.State == TrainState.Disposed || train.State == TrainState.Bogus) {
			    return false;
		    }

		    // A train missing from the manager is queued for commit again and reports false. The
		    // rest of the steps wait for a later call, once it is back.
		    if (Program.TrainManager != null && !Program.TrainManager.ContainsTrain(train)) {
			    MultiplayerHitchLog.WriteAlways("multiplayer: operator " + clientId + " train missing from simulation — re-committing '" + train.MultiplayerCacheKey + "'");
			    Loading.EnqueueRemoteTrainCommit(train);
			    return false;
		    }

		    // A missing follower on the first car's front axle means the train was never
		    // initialized. An Initialize failure is only logged, and the finalized check below
		    // fails on the same condition.
		    if (train.Cars[0]?.FrontAxle?.Follower == null) {
			    try {
				    train.Initialize();
			    } catch (Exception ex) {
				    MultiplayerHitchLog.WriteAlways("multiplayer: operator " + clientId + " Initialize failed: " + ex.Message);
			    }
		    }

		    // When Conform returns true, the train's current TrainData is fetched again. It goes
		    // to a WebFollowerDriverAI when that is the train's AI. In every other case (no
		    // conform, no data or another AI) the network position is applied.
		    int[] reportedMap = ConsistChanges.ReportedMapOf(this, clientId, out int reportedCount, out List<ConsistScopeFolder> scopeFolders);
		    TrainData reformed = ConsistChanges.Conform(clientId, train, reportedMap, reportedCount, scopeFolders, false) ? GetTrainData(train)?.TrainData : null;
		    WebFollowerDriverAI followerAi = reformed != null ? train.AI as WebFollowerDriverAI : null;
		    if (followerAi != null) {
			    followerAi.ConsistReformed(reformed);
		    } else {
			    Loading.ApplyRemoteTrainNetworkPosition(train);
		    }
		    // Cars not yet introduced are brought in here as part of the join.
		    if (train.MultiplayerIntroduceCarIndex < train.Cars.Length) {
			    Loading.IntroduceRemoteTrainForJoin(train);
		    }

		    // The operator's ghost hands over to the train now that it is part of the simulation.
		    RemoteGhosts.HandOver(this, clientId, train);

		    // The block reason is worked out up front but only appears in the log when the minimap
		    // would hide the dot.
		    string minimapDotBlock = MultiplayerMinimap.DescribeTrainDotBlock(train);
		    if (MultiplayerMinimap.WouldShowTrainDot(train)) {
			    MultiplayerHitchLog.WriteAlways("multiplayer: operator " + clientId + " minimap dot ok '" + train.TrainFolder + "'");
		    } else {
			    MultiplayerHitchLog.WriteAlways("multiplayer: operator " + clientId + " minimap dot blocked (" + minimapDotBlock + ") '" + train.TrainFolder + "'");
		    }

		    // The result depends only on the checks in IsRemoteOperatorTrainFinalized. A test
		    // roster line is written only on success.
		    bool finalized = IsRemoteOperatorTrainFinalized(clientId, train);
		    if (finalized) {
			    MaybeLogTestRosterSnapshot();
		    }
		    return finalized;
	    }

	    /// <summary>True when the operator's train is in the simulation, initialized, and has cars.</summary>
	    internal bool IsRemoteOperatorTrainFinalized(int clientId, TrainBase train)
	    {
		    // Same guard as FinalizeRemoteOperatorTrain. This method reads state only and changes
		    // nothing.
		    if (train == null || train.Type != TrainType.RemotePlayerTrain || train.State == TrainState.Disposed || train.State == TrainState.Bogus) {
			    return false;
		    }
		    if (!train.MultiplayerAddedToSimulation) {
			    return false;
		    }
		    if (Program.TrainManager == null || !Program.TrainManager.ContainsTrain(train)) {
			    return false;
		    }
		    if (train.Cars == null || train.Cars.Length == 0 || train.Cars[0]?.FrontAxle?.Follower == null) {
			    return false;
		    }
		    return true;
	    }

	    /// <summary>
	    /// Internal entry point for the private roster snapshot, which does nothing outside test
	    /// mode.
	    /// </summary>
	    internal void LogTestRosterSnapshot()
	    {
		    MaybeLogTestRosterSnapshot();
	    }

	    internal void LogTestSemanticSnapshot()
	    {
		    // Test-mode only. It lists the operators that MultiplayerTestVisibility counts as
		    // visible in the 3D world.
		    if (!Program.MultiplayerTestMode) {
			    return;
		    }
		    var visible = MultiplayerTestVisibility.CollectSemanticVisibleOperatorIds(this);
		    string ids = MultiplayerTestVisibility.FormatIdList(visible);
		    MultiplayerHitchLog.WriteAlways("OPENBVE_MP_TEST: semantic render3d=[" + ids + "]");
		    MultiplayerTestMetrics.Emit("semantic_render3d", ("operators", ids));
	    }

	    internal void LogTestPositionSnapshot()
	    {
		    // Needs the local player train, because every line is given relative to it.
		    if (!Program.MultiplayerTestMode || TrainManagerBase.PlayerTrain == null) {
			    return;
		    }

		    double selfPosition = TrainManagerBase.PlayerTrain.FrontCarTrackPosition;
		    var remotePositions = new List<string>();
		    var railSnapshot = new List<string>();
		    // Operators in id order, counting only trains live in the simulation. For example,
		    // operator 3 at 1234.5 on rails 0 and 0, 1.5 from rail 0, gives "3:1234.500" and
		    // "3:0/0:1.50". Invariant culture keeps the decimal point a dot.
		    foreach (var entry in OperatorsTrain.OrderBy(entry => entry.Key)) {
			    TrainBase remoteTrain = entry.Value;
			    if (remoteTrain == null || !IsOperatorTrainLiveInSimulation(remoteTrain)) {
				    continue;
			    }
			    remotePositions.Add(entry.Key.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" + remoteTrain.FrontCarTrackPosition.ToString("F3", System.Globalization.CultureInfo.InvariantCulture));
			    railSnapshot.Add(entry.Key.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" +
				    remoteTrain.FrontRail.ToString(System.Globalization.CultureInfo.InvariantCulture) + "/" + remoteTrain.RearRail.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" +
				    RemoteTrainRails.LateralFromRail0(remoteTrain).ToString("F2", System.Globalization.CultureInfo.InvariantCulture));
		    }

		    string remoteList = string.Join(",", remotePositions);
		    string railList = string.Join(",", railSnapshot);
		    MultiplayerHitchLog.WriteAlways("OPENBVE_MP_TEST: position snapshot self=" + selfPosition.ToString("F3", System.Globalization.CultureInfo.InvariantCulture) + " remotes=[" + remoteList + "] rails=[" + railList + "]");
		    MultiplayerTestMetrics.Emit("position_snapshot", ("selfPosition", selfPosition), ("remotes", remoteList), ("rails", railList));
	    }

	    /// <summary>
	    /// Builds three id sets from live operator trains: all visible, those the minimap would
	    /// show, and those visible in the 3D world. The last two are always subsets of the first.
	    /// </summary>
	    private void MaybeLogTestRosterSnapshot()
	    {
		    if (!Program.MultiplayerTestMode) {
			    return;
		    }
		    var visible = new HashSet<int>();
		    var minimap = new HashSet<int>();
		    var semantic = new HashSet<int>();
		    foreach (var entry in OperatorsTrain) {
			    TrainBase train = entry.Value;
			    if (train == null || !IsOperatorTrainLiveInSimulation(train)) {
				    continue;
			    }
			    visible.Add(entry.Key);
			    if (MultiplayerMinimap.WouldShowTrainDot(train)) {
				    minimap.Add(entry.Key);
			    }
			    if (MultiplayerTestVisibility.IsSemanticallyVisibleInWorld(train)) {
				    semantic.Add(entry.Key);
			    }
		    }
		    // Ids are sorted and formatted in invariant culture so test logs compare across runs.
		    string visibleList = string.Join(",", visible.OrderBy(id => id).Select(id => id.ToString(System.Globalization.CultureInfo.InvariantCulture)));
		    string minimapList = string.Join(",", minimap.OrderBy(id => id).Select(id => id.ToString(System.Globalization.CultureInfo.InvariantCulture)));
		    string semanticList = MultiplayerTestVisibility.FormatIdList(semantic);
		    MultiplayerHitchLog.WriteAlways("OPENBVE_MP_TEST: roster snapshot visible=[" + visibleList + "] minimap=[" + minimapList + "] render3d=[" + semanticList + "]");
	    }
	        
	    /// <summary>
	    /// Turns on texture unloading for the rest of the session, unless tests disable it or it is
	    /// already on. Nothing in this class turns it off again.
	    /// </summary>
	    internal void MaybeEnableDeferredTextureUnload()
	    {
		    if (MultiplayerTestDiagnostics.DisableTextureUnload || Interface.CurrentOptions.UnloadUnusedTextures) {
			    return;
		    }
		    Interface.CurrentOptions.UnloadUnusedTextures = true;
		    Program.FileSystem.AppendToLogFile("Enabling UnloadUnusedTextures for multiplayer session (deferred).", true);
	    }

	    /// <summary>
	    /// Drops the operator from the roster, releases its train and clears its pending data and
	    /// retry flags. Failure records are left for RetryFailedOperatorLoads, which drops them
	    /// once RemoteGhosts no longer knows the id.
	    /// </summary>
	    public void RemoveOperator(ClientData clientData, bool announce = true)
	    {
		    if (clientData.Type != ClientType.Operator)
			    return;

		    MultiplayerHitchLog.WriteAlways("RemoveOperator id=" + clientData.ID);
		    OperatorLoadQueuedUtc.Remove(clientData.ID);
		    MultiplayerTestMetrics.Emit("operator_removed", ("operatorId", clientData.ID));

		    OperatorData operatorData = null;
		    // The payload is read before the entry is removed, because the announcement below
		    // needs the name.
		    if (Clients.TryGetValue(clientData.ID, out var allData)) {
			    operatorData = allData?.OperatorData;
		    }

		    Clients.Remove(clientData.ID);
		    // Release keeps spare cars by default, and the map entry is removed only after the
		    // train has been released.
		    if (OperatorsTrain.TryGetValue(clientData.ID, out TrainBase train)) {
			    ReleaseOperatorTrainInstance(train);
			    OperatorsTrain.Remove(clientData.ID);
		    }
		    PendingTrainData.Remove(clientData.ID);
		    DuplicateLoadRetryPending.Remove(clientData.ID);
		    RemoteLoadRetryPending.Remove(clientData.ID);
		    Program.FileSystem.AppendToLogFile("multiplayer: operator " + clientData.ID + " removed from session (trains=" + (Program.TrainManager?.Trains.Count ?? 0) + ")");
		    // With announce false, or no payload, the operator leaves without a message.
		    if (operatorData != null && announce) {
			    string name = operatorData.UserName == string.Empty ? "Player" + clientData.ID : operatorData.UserName;
			    name += " " + Translations.GetInterfaceString(HostApplication.OpenBve, new[] { "multiplayer", "notification", "player_disconnected" });
			    MultiplayerMessages.ShowBriefly(name, MessageColor.Red);
		    }
		    MaybeLogTestRosterSnapshot();
	    }

	    /// <summary>
	    /// Live means not disposed, flagged as added, and actually held by the train manager. The
	    /// flag alone is not enough, because a train can fall out of the manager.
	    /// </summary>
	    internal bool IsOperatorTrainLiveInSimulation(TrainBase train)
	    {
		    if (train == null || IsOperatorTrainDisposed(train) || !train.MultiplayerAddedToSimulation) {
			    return false;
		    }
		    if (Program.TrainManager == null || !Program.TrainManager.ContainsTrain(train)) {
			    return false;
		    }
		    return true;
	    }

	    /// <summary>
	    /// A train with a stamped id must be the very instance stored for that id. For example, a
	    /// pooled train still stamped 5 while OperatorsTrain[5] holds another instance reports
	    /// false. Unstamped trains fall back to a search by reference.
	    /// </summary>
	    internal bool IsActiveOperatorTrain(TrainBase train)
	    {
		    if (train == null) {
			    return false;
		    }
		    if (train.MultiplayerOperatorClientId >= 0) {
			    return OperatorsTrain.TryGetValue(train.MultiplayerOperatorClientId, out TrainBase active) && ReferenceEquals(active, train);
		    }
		    foreach (var entry in OperatorsTrain) {
			    if (ReferenceEquals(entry.Value, train)) {
				    return true;
			    }
		    }
		    return false;
	    }

	    private void ReleaseOperatorTrainInstance(TrainBase train, bool keepCars = true)
	    {
		    if (train == null) {
			    return;
		    }
		    // Only remote player trains have an operator id. Every other type arms the ghost with
		    // -1.
		    int clientId = train.Type == TrainType.RemotePlayerTrain ? (train.MultiplayerOperatorClientId >= 0 ? train.MultiplayerOperatorClientId : GetTrainID(train)) : -1;
		    // Before Dispose runs: anything that lands on this train afterwards - an announcement still in flight,
		    // a driver command - finds out the operator left instead of finding a disposed train and a missing id.
		    RemoteGhosts.ArmBeforeDispose(clientId, train);
		    // Clearing the stamp makes later lookups fall back to the map search, and they miss
		    // once the map entry is removed.
		    train.MultiplayerOperatorClientId = -1;
		    // The load slot is released before Dispose while the cache key can still be read, and
		    // pending load or commit work is cancelled so none of it lands on a disposed train.
		    ReleaseOperatorLoadSlot(train);
		    Loading.CancelPendingRemoteTrainWork(train);
		    try {
			    MultiplayerHitchLog.Measure("ReleaseOperatorTrain.Dispose", () => train.Dispose());
			    // Spare cars are kept only after a successful Dispose. A failure in either step is
			    // logged, and removal from the manager still goes ahead.
			    if (keepCars) {
				    ConsistChanges.KeepSpareCars(train);
			    }
		    } catch (Exception ex) {
			    Program.FileSystem.AppendToLogFile("multiplayer: ReleaseOperatorTrain dispose failed: " + ex.Message, true);
		    }
		    // An update thread is only removed for a train the manager actually held, and only
		    // while object update threads are enabled.
		    if (Program.TrainManager != null && Program.TrainManager.RemoveTrain(train)) {
			    if (!TrainManagerBase.DisableObjectUpdateThreads) {
				    Program.TrainManager.RemoveUpdateThread();
			    }
		    }
	    }

	    public bool DoesClientExist(int ID)
	    {
		    return Clients.ContainsKey(ID);
	    }

	    public void ClearRoster()
	    {
		    // Ghosts are reset before trains are released. Trains go without keeping spare cars,
		    // and then every roster collection and load slot record is emptied.
		    RemoteGhosts.Reset();
		    foreach (KeyValuePair<int, TrainBase> entry in OperatorsTrain)
		    {
			    ReleaseOperatorTrainInstance(entry.Value, false);
		    }
		    Clients.Clear();
		    OperatorsTrain.Clear();
		    PendingTrainData.Clear();
		    OperatorLoadSlotsHeld.Clear();
		    DuplicateLoadRetryPending.Clear();
		    RemoteLoadRetryPending.Clear();
	    }

	    /// <summary>
	    /// Trains that hold a cache load slot opened by BeginOperatorLoad. Removing a train from
	    /// this set decides the single EndOperatorLoad call for it.
	    /// </summary>
	    readonly System.Collections.Generic.HashSet<TrainBase> OperatorLoadSlotsHeld = new System.Collections.Generic.HashSet<TrainBase>();
	    /// <summary>When each operator's load started, for the test suite's load-duration readings.</summary>
	    private readonly System.Collections.Generic.Dictionary<int, System.DateTime> OperatorLoadQueuedUtc = new System.Collections.Generic.Dictionary<int, System.DateTime>();

	    /// <summary>
	    /// Called right after a threaded load is queued, so the slot can be closed when the train
	    /// becomes ready or is released.
	    /// </summary>
	    private void TrackOperatorLoadSlot(TrainBase train)
	    {
		    if (train != null) {
			    OperatorLoadSlotsHeld.Add(train);
		    }
	    }

	    /// <summary>
	    /// Trains without a cache key, or whose slot is already closed, return early. This stops
	    /// EndOperatorLoad being called twice for one load.
	    /// </summary>
	    internal void ReleaseOperatorLoadSlot(TrainBase train)
	    {
		    if (train == null || string.IsNullOrEmpty(train.MultiplayerCacheKey)) {
			    return;
		    }
		    if (!OperatorLoadSlotsHeld.Remove(train)) {
			    return;
		    }
		    MultiplayerTrainCache.EndOperatorLoad(train.MultiplayerCacheKey);
	    }

	    /// <summary>Reloads an operator train skipped during join load (duplicate types vs local driven train).</summary>
	    public void RetryOperatorTrainLoadIfNeeded(int clientId)
	    {
		    // Nothing is reloaded while the join load is still running.
		    if (Loading.MultiplayerJoinLoadActive) {
			    return;
		    }
		    if (!Clients.TryGetValue(clientId, out AllData operatorData) || operatorData.OperatorData == null) {
			    return;
		    }
		    // An existing train that is live and has cars is left alone. One that has cars but
		    // fell out of the simulation is committed again rather than reloaded. One that is
		    // still loading, or has no cars but is not dead, is waited on. Only a disposed or
		    // bogus train is replaced.
		    if (OperatorsTrain.TryGetValue(clientId, out TrainBase existing) && existing != null) {
			    if (IsOperatorTrainLiveInSimulation(existing) && existing.Cars != null && existing.Cars.Length != 0) {
				    return;
			    }
			    if (!IsOperatorTrainDisposed(existing) && existing.State != TrainState.Loading && existing.Cars != null && existing.Cars.Length != 0) {
				    existing.MultiplayerAddedToSimulation = false;
				    MultiplayerHitchLog.WriteAlways("operator " + clientId + " train fell out of the simulation — re-committing '" + existing.MultiplayerCacheKey + "' instead of reloading");
				    MultiplayerTestMetrics.Emit("operator_train_recommitted", ("operatorId", clientId), ("train", existing.MultiplayerCacheKey));
				    Loading.EnqueueRemoteTrainCommit(existing);
				    return;
			    }
			    if (existing.State != TrainState.Disposed && existing.State != TrainState.Bogus) {
				    return;
			    }
		    }
		    // Releases the dead instance and its map entry before loading a fresh train for the
		    // same operator.
		    if (OperatorsTrain.TryGetValue(clientId, out TrainBase rolledBack) && rolledBack != null) {
			    ReleaseOperatorTrainInstance(rolledBack);
			    OperatorsTrain.Remove(clientId);
		    }
		    LoadOperatorTrain(clientId, operatorData.OperatorData);
	    }

	    /// <summary>
	    /// Steps run in order: refuse an unusable folder, release any old instance, take a pooled
	    /// train, defer behind a duplicate, defer behind a warming remote, and only then start a
	    /// threaded load.
	    /// </summary>
	    private void LoadOperatorTrain(int clientId, OperatorData operatorData)
	    {
		    // The train folder the server sent, resolved under this game's multiplayer train directory.
		    string trainFolder = SpawnTrainFolder.PathUnder(Program.FileSystem.TrainMultiplayerDirectory, operatorData?.TrainFolder, out string cacheKey, out string refusal);
		    if (trainFolder == null)
		    {
			    // No fallback train: anything else would appear under the operator's name without being the operator's train.
			    RefuseOperatorTrain(clientId, refusal);
			    return;
		    }

		    // Any earlier instance is released before a new one is bound, so at most one train is
		    // bound per operator.
		    if (OperatorsTrain.TryGetValue(clientId, out TrainBase existing) && existing != null) {
			    ReleaseOperatorTrainInstance(existing);
			    OperatorsTrain.Remove(clientId);
		    }

		    // A ready pooled train skips loading altogether and goes straight to commit.
		    if (TryTakeReadyForOperator(cacheKey, out TrainBase cachedTrain)) {
			    AssignCachedOperatorTrain(clientId, cacheKey, cachedTrain);
			    return;
		    }

		    if (TryDeferDuplicateTrainLoad(clientId, cacheKey)) {
			    return;
		    }

		    // Only one remote train warms at a time. Add returns false when the id is already
		    // waiting, so the deferral is logged only once.
		    if (AnotherRemoteTrainStillWarming(clientId)) {
			    if (RemoteLoadRetryPending.Add(clientId)) {
				    MultiplayerHitchLog.WriteAlways("operator " + clientId + " deferring load until prior remote train is visible");
			    }
			    return;
		    }
		    // The id leaves the waiting set as its load goes ahead.
		    RemoteLoadRetryPending.Remove(clientId);

		    // Start loading train (do not block)
		    MultiplayerTrainCache.BeginOperatorLoad(cacheKey);
		    // The returned train is bound at once, while it may still be loading, so other checks
		    // see this operator as having a train in progress.
		    TrainBase train = Loading.LoadTrainThreaded(trainFolder, cacheKey);
		    BindOperatorTrain(clientId, train);
		    TrackOperatorLoadSlot(train);
		    MultiplayerHitchLog.WriteAlways("operator " + clientId + " queued load '" + cacheKey + "'");
	    }

	    /// <summary>
	    /// The server asked for a train folder this game will not load: nothing is loaded, the server is told, and the operator is dropped.
	    /// </summary>
	    private void RefuseOperatorTrain(int clientId, string refusal)
	    {
		    // Both retry sets are cleared so a deferred pass does not try the refused folder
		    // again.
		    RemoteLoadRetryPending.Remove(clientId);
		    DuplicateLoadRetryPending.Remove(clientId);
		    Program.FileSystem.AppendToLogFile("multiplayer: operator " + clientId + " joined with a train folder this game will not load (" + refusal + "); dropping operator");
		    NoteUnloadableTrain(clientId, "its train folder is not one any game will load: " + refusal);
		    // Removal is queued as an action, not done inside the load path. When it runs it
		    // checks that the operator is still in Clients, and RemoveOperator then announces the
		    // leave.
		    AddActionForPrecessing(() => {
			    if (Clients.TryGetValue(clientId, out AllData current) && current?.ClientData != null) {
				    RemoveOperator(current.ClientData);
			    }
		    }, "RefusedOperatorTrain");
	    }

	    /// <summary>
	    /// Stamps the operator id on the train and marks it as not yet placed from the network. A
	    /// null train is stored too.
	    /// </summary>
	    private void BindOperatorTrain(int clientId, TrainBase train)
	    {
		    if (train != null) {
			    train.MultiplayerOperatorClientId = clientId;
			    train.MultiplayerPlacedFromNetwork = false;
		    }
		    OperatorsTrain[clientId] = train;
	    }

	    /// <summary>
	    /// Takes pooled trains for the key until one is usable. A train already bound to an
	    /// operator is put back and the search stops. Dead, carless or cut-down trains are dropped
	    /// and not put back.
	    /// </summary>
	    private bool TryTakeReadyForOperator(string cacheKey, out TrainBase train)
	    {
		    train = null;
		    while (MultiplayerTrainCache.TryTakeReady(cacheKey, out TrainBase cachedTrain)) {
			    if (IsActiveOperatorTrain(cachedTrain)) {
				    MultiplayerTrainCache.ReturnReady(cacheKey, cachedTrain);
				    return false;
			    }
			    if (IsOperatorTrainDisposed(cachedTrain) || cachedTrain.Cars == null || cachedTrain.Cars.Length == 0 || MultiplayerTrainCache.IsCutDown(cachedTrain)) {
				    MultiplayerHitchLog.WriteAlways("discarded dead pooled train '" + cacheKey + "' (state=" + (cachedTrain == null ? "null" : cachedTrain.State.ToString()) + ")");
				    continue;
			    }
			    train = cachedTrain;
			    return true;
		    }
		    return false;
	    }

	    private void AssignCachedOperatorTrain(int clientId, string cacheKey, TrainBase cachedTrain)
	    {
		    // Commit and introduce progress is reset to zero and the preload mark is removed, so
		    // the commit starts from the first car as an operator train.
		    cachedTrain.MultiplayerPreloadForCache = false;
		    cachedTrain.MultiplayerAddedToSimulation = false;
		    cachedTrain.MultiplayerIntroduceCarIndex = 0;
		    cachedTrain.MultiplayerActivationComplete = false;
		    cachedTrain.MultiplayerCommitCarIndex = 0;
		    BindOperatorTrain(clientId, cachedTrain);
		    // The train is bound before it is queued for commit, and the pool is topped up to
		    // replace the one taken.
		    MultiplayerTrainCache.TopUpPreloadPool(cacheKey, 2);
		    Loading.EnqueueRemoteTrainCommit(cachedTrain);
		    MultiplayerHitchLog.WriteAlways("operator " + clientId + " using cached train '" + cacheKey + "'");
	    }

	    /// <summary>
	    /// Returns true when the load is deferred or served from the pool. Returns false when a
	    /// normal load should go ahead. An empty key never defers.
	    /// </summary>
	    private bool TryDeferDuplicateTrainLoad(int clientId, string cacheKey)
	    {
		    if (string.IsNullOrEmpty(cacheKey)) {
			    return false;
		    }
		    if (TryDeferUntilLocalPlayerTrainReady(clientId, cacheKey)) {
			    return true;
		    }
		    TrainBase peer = FindPeerOperatorTrain(cacheKey, clientId);
		    if (peer == null) {
			    return false;
		    }
		    // A peer train with the same key that is not yet warmed or added holds this load back.
		    if (!peer.MultiplayerGpuWarmComplete || !peer.MultiplayerAddedToSimulation) {
			    if (DuplicateLoadRetryPending.Add(clientId)) {
				    MultiplayerHitchLog.WriteAlways("operator " + clientId + " deferring duplicate '" + cacheKey + "' until peer operator train is ready");
			    }
			    return true;
		    }
		    // Once the peer is ready, a pooled copy is used if one is there. Otherwise the id
		    // leaves the waiting set and a normal load follows.
		    if (TryTakeReadyForOperator(cacheKey, out TrainBase cachedTrain)) {
			    DuplicateLoadRetryPending.Remove(clientId);
			    AssignCachedOperatorTrain(clientId, cacheKey, cachedTrain);
			    return true;
		    }
		    DuplicateLoadRetryPending.Remove(clientId);
		    return false;
	    }

	    /// <summary>
	    /// While the local route and train are still loading, an operator with the same train key,
	    /// compared without case, waits.
	    /// </summary>
	    private bool TryDeferUntilLocalPlayerTrainReady(int clientId, string cacheKey)
	    {
		    if (Loading.Complete) {
			    return false;
		    }
		    string localCacheKey = MultiplayerTrainCache.KeyFromFullPath(Loading.CurrentTrainFolder);
		    if (string.IsNullOrEmpty(localCacheKey) || !string.Equals(localCacheKey, cacheKey, StringComparison.OrdinalIgnoreCase)) {
			    return false;
		    }
		    if (DuplicateLoadRetryPending.Add(clientId)) {
			    MultiplayerHitchLog.WriteAlways("operator " + clientId + " deferring '" + cacheKey + "' until local route/train load completes");
		    }
		    return true;
	    }

	    /// <summary>True when any operator train object exists (load or simulation).</summary>
	    internal bool HasAnyOperatorTrainInstance()
	    {
		    // Trains that are still loading count. Disposed and bogus ones do not.
		    foreach (KeyValuePair<int, TrainBase> entry in OperatorsTrain) {
			    if (entry.Value != null && !IsOperatorTrainDisposed(entry.Value)) {
				    return true;
			    }
		    }
		    return false;
	    }

	    /// <summary>
	    /// Works through every roster entry: loading trains wait, live ones lose their retry flags,
	    /// ones that fell out or were never added are committed, and dead ones are reloaded.
	    /// Operators with no train reload only when they are marked as waiting.
	    /// </summary>
	    internal void RetryDeferredOperatorLoads()
	    {
		    foreach (KeyValuePair<int, AllData> entry in Clients) {
			    int clientId = entry.Key;
			    OperatorData data = entry.Value?.OperatorData;
			    if (data == null) {
				    continue;
			    }
			    if (OperatorsTrain.TryGetValue(clientId, out TrainBase train) && train != null) {
				    if (train.State == TrainState.Loading) {
					    continue;
				    }
				    if (train.MultiplayerAddedToSimulation && IsOperatorTrainLiveInSimulation(train)) {
					    RemoteLoadRetryPending.Remove(clientId);
					    DuplicateLoadRetryPending.Remove(clientId);
					    continue;
				    }
				    // Flagged as added but missing from the manager: the flag is cleared before
				    // the train is queued for commit again.
				    if (train.MultiplayerAddedToSimulation && !IsOperatorTrainLiveInSimulation(train)) {
					    train.MultiplayerAddedToSimulation = false;
					    Loading.EnqueueRemoteTrainCommit(train);
					    continue;
				    }
				    // A dead or carless train needs a full reload, not a commit.
				    if (IsOperatorTrainDisposed(train) || train.Cars == null || train.Cars.Length == 0) {
					    LoadOperatorTrain(clientId, data);
					    continue;
				    }
				    // What is left has cars and was never added, so it only needs committing.
				    Loading.EnqueueRemoteTrainCommit(train);
				    continue;
			    }
			    if (RemoteLoadRetryPending.Contains(clientId) || DuplicateLoadRetryPending.Contains(clientId)) {
				    LoadOperatorTrain(clientId, data);
			    }
		    }
	    }

	    /// <summary>
	    /// First other operator's remote train with the same key, compared without case, that is
	    /// not disposed. The joining operator's own entry is skipped.
	    /// </summary>
	    private TrainBase FindPeerOperatorTrain(string cacheKey, int clientId)
	    {
		    foreach (KeyValuePair<int, TrainBase> entry in OperatorsTrain) {
			    if (entry.Key == clientId) {
				    continue;
			    }
			    TrainBase train = entry.Value;
			    if (train != null && train.Type == TrainType.RemotePlayerTrain && !IsOperatorTrainDisposed(train) && string.Equals(train.MultiplayerCacheKey, cacheKey, StringComparison.OrdinalIgnoreCase)) {
				    return train;
			    }
		    }
		    return null;
	    }

	    /// <summary>
	    /// When a remote train finishes warming, the pool is topped up if no operator is still
	    /// waiting on its key, and deferred loads get another try.
	    /// </summary>
	    internal void OnRemoteOperatorTrainWarmed(TrainBase train)
	    {
		    if (train == null || string.IsNullOrEmpty(train.MultiplayerCacheKey)) {
			    return;
		    }
		    if (!HasPendingOperatorLoadForKey(train.MultiplayerCacheKey)) {
			    MultiplayerTrainCache.TopUpPreloadPool(train.MultiplayerCacheKey, 2);
		    }
		    RetryDeferredOperatorLoads();
	    }

	    /// <summary>
	    /// An operator counts as pending for the key when its relative train folder maps to that
	    /// key and it is either waiting to retry or bound to a live train that is not yet added.
	    /// </summary>
	    private bool HasPendingOperatorLoadForKey(string cacheKey)
	    {
		    if (string.IsNullOrEmpty(cacheKey)) {
			    return false;
		    }
		    foreach (KeyValuePair<int, AllData> entry in Clients) {
			    int clientId = entry.Key;
			    string clientKey = MultiplayerTrainCache.KeyFromRelativeName(entry.Value?.OperatorData?.TrainFolder);
			    if (!string.Equals(clientKey, cacheKey, StringComparison.OrdinalIgnoreCase)) {
				    continue;
			    }
			    if (DuplicateLoadRetryPending.Contains(clientId) || RemoteLoadRetryPending.Contains(clientId)) {
				    return true;
			    }
			    if (OperatorsTrain.TryGetValue(clientId, out TrainBase train) && train != null && !IsOperatorTrainDisposed(train) && !train.MultiplayerAddedToSimulation) {
				    return true;
			    }
		    }
		    return false;
	    }

	    /// <summary>True while a duplicate or prior-remote load retry is still pending.</summary>
	    internal bool HasDeferredOperatorLoads()
	    {
		    return DuplicateLoadRetryPending.Count > 0 || RemoteLoadRetryPending.Count > 0;
	    }

	    /// <summary>Cheap per-frame guard before deferred-load retry work.</summary>
	    internal void ProcessDeferredOperatorLoadsIfNeeded()
	    {
		    // Failed loads are checked on every call, before the cheap check on the two retry
		    // sets.
		    RetryFailedOperatorLoads();
		    if (!HasDeferredOperatorLoads()) {
			    return;
		    }
		    RetryDeferredOperatorLoads();
	    }

	    /// <summary>
	    /// Re-commits an operator train that has left the simulation after it had been admitted.
	    /// </summary>
	    internal void ReconcileRosterWithSimulation(double timeElapsed)
	    {
		    // Skipped during the join load and when there is no train manager. Otherwise it runs
		    // at most once per interval of accumulated time.
		    if (Loading.MultiplayerJoinLoadActive || Program.TrainManager == null) {
			    return;
		    }
		    reconcileElapsed += timeElapsed;
		    if (reconcileElapsed < ReconcileIntervalSeconds) {
			    return;
		    }
		    reconcileElapsed = 0.0;
		    foreach (KeyValuePair<int, TrainBase> entry in OperatorsTrain) {
			    TrainBase train = entry.Value;
			    // Only remote trains that are alive, not loading and have cars are checked.
			    if (train == null || train.Type != TrainType.RemotePlayerTrain || IsOperatorTrainDisposed(train) || train.State == TrainState.Loading || train.Cars == null || train.Cars.Length == 0) {
				    continue;
			    }
			    // Only a fully warmed train: one still warming up is legitimately missing.
			    if (!train.MultiplayerGpuWarmComplete || Program.TrainManager.ContainsTrain(train)) {
				    continue;
			    }
			    MultiplayerHitchLog.WriteAlways("roster reconcile: operator " + entry.Key + " train '" + train.MultiplayerCacheKey + "' was missing from the simulation — re-committing");
			    MultiplayerTestMetrics.Emit("roster_reconciled", ("operatorId", entry.Key), ("train", train.MultiplayerCacheKey));
			    // The added flag is cleared before the commit is queued, as in the other re-commit
			    // paths.
			    train.MultiplayerAddedToSimulation = false;
			    Loading.EnqueueRemoteTrainCommit(train);
		    }
	    }

	    /// <summary>
	    /// An empty roster counts as ready. Otherwise no retry may be waiting, and every operator
	    /// needs a train that is live in the simulation with its join announced. One operator with
	    /// no train keeps this false.
	    /// </summary>
	    internal bool AreRemoteRosterTrainsReady()
	    {
		    if (Clients.Count == 0) {
			    return true;
		    }
		    if (DuplicateLoadRetryPending.Count > 0 || RemoteLoadRetryPending.Count > 0) {
			    return false;
		    }
		    foreach (KeyValuePair<int, AllData> entry in Clients) {
			    if (!OperatorsTrain.TryGetValue(entry.Key, out TrainBase train) || train == null) {
				    return false;
			    }
			    if (train.State == TrainState.Disposed || train.State == TrainState.Bogus) {
				    return false;
			    }
			    if (train.State == TrainState.Loading || !train.MultiplayerAddedToSimulation) {
				    return false;
			    }
			    if (!IsOperatorTrainLiveInSimulation(train)) {
				    return false;
			    }
			    if (!entry.Value.TrainJoinNotified) {
				    return false;
			    }
		    }
		    return true;
	    }

	    /// <summary>
	    /// For example, one operator with no train and one still warming gives " op4:no-train
	    /// op6:Loading/warming". Disposed trains are skipped, and fully live ones add nothing.
	    /// </summary>
	    internal string DescribeRosterLoadPending()
	    {
		    if (Clients.Count == 0) {
			    return string.Empty;
		    }
		    var sb = new System.Text.StringBuilder();
		    foreach (KeyValuePair<int, AllData> entry in Clients) {
			    int clientId = entry.Key;
			    if (!OperatorsTrain.TryGetValue(clientId, out TrainBase train) || train == null) {
				    sb.Append(" op").Append(clientId).Append(":no-train");
				    continue;
			    }
			    if (IsOperatorTrainDisposed(train)) {
				    continue;
			    }
			    if (train.State == TrainState.Loading || !train.MultiplayerAddedToSimulation) {
				    sb.Append(" op").Append(clientId).Append(':').Append(train.State);
				    if (!train.MultiplayerGpuWarmComplete) {
					    sb.Append("/warming");
				    }
				    continue;
			    }
			    if (!IsOperatorTrainLiveInSimulation(train)) {
				    sb.Append(" op").Append(clientId).Append(":not-in-sim");
			    }
		    }
		    return sb.ToString();
	    }

	    /// <summary>0..1 progress for remote roster loading (all operator trains placed in simulation).</summary>
	    internal double GetRemoteRosterLoadProgress()
	    {
		    // Ready over total roster size. For example, 3 operators with 2 live trains gives
		    // 0.667. An empty roster reads as 1.
		    if (Clients.Count == 0) {
			    return 1.0;
		    }
		    int total = 0;
		    int ready = 0;
		    foreach (KeyValuePair<int, AllData> entry in Clients) {
			    total++;
			    if (OperatorsTrain.TryGetValue(entry.Key, out TrainBase train) && train != null &&
				    train.State != TrainState.Loading && train.State < TrainState.Disposed &&
				    IsOperatorTrainLiveInSimulation(train)) {
				    ready++;
			    }
		    }
		    if (total == 0) {
			    return 1.0;
		    }
		    return ready / (double)total;
	    }

	    /// <summary>
	    /// Any other operator's remote train that is not disposed and not yet added counts as still
	    /// warming.
	    /// </summary>
	    private bool AnotherRemoteTrainStillWarming(int joiningClientId)
	    {
		    foreach (KeyValuePair<int, TrainBase> entry in OperatorsTrain) {
			    if (entry.Key == joiningClientId) {
				    continue;
			    }
			    TrainBase train = entry.Value;
			    if (train != null && train.Type == TrainType.RemotePlayerTrain && !IsOperatorTrainDisposed(train) && !train.MultiplayerAddedToSimulation) {
				    return true;
			    }
		    }
		    return false;
	    }

	    /// <summary>
	    /// Forces characterization for remote operators committed before local members finished loading.
	    /// </summary>
	    internal void FinalizeRemoteOperatorsForSimulation()
	    {
		    // Runs finalization for every bound train and ignores the results. Null and dead
		    // entries fall out at the guard.
		    foreach (KeyValuePair<int, TrainBase> entry in OperatorsTrain) {
			    FinalizeRemoteOperatorTrain(entry.Key, entry.Value);
		    }
	    }

	    /// <summary>
	    /// Uses the stamped id when present. Otherwise it returns the key of the first map entry
	    /// holding this instance, or -1 when none does.
	    /// </summary>
	    public int GetTrainID(TrainBase train)
	    {
		    if (train == null) {
			    return -1;
		    }
		    if (train.MultiplayerOperatorClientId >= 0) {
			    return train.MultiplayerOperatorClientId;
		    }
		    return OperatorsTrain.Where(x => x.Value == train).DefaultIfEmpty(new KeyValuePair<int, TrainBase>(-1, null)).First().Key;
	    }
        
	    /// <summary>
	    /// Get the train data based on the train object
	    /// </summary>
	    public AllData GetTrainData(TrainBase train)
	    {
		    // Null when the train has no operator id or that operator is no longer in Clients.
		    int clientId = GetTrainID(train);
		    if (clientId < 0 || !Clients.TryGetValue(clientId, out var trainData))
			    return null;
		    return trainData;
	    }
    }
}
