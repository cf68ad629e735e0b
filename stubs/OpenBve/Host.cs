// Stand-in for the openBVE game's start and main loop as the multiplayer game carries them: it reads the server, route and train
// from the command line (or the OBND_MP_AI_HOST_* settings the server gives its AI host), signs in at the website, loads the route
// and the player's train plainly, joins the server and runs the client's work each frame until the connection ends or the game quits.
// What the game would show on screen (remote trains, messages, chat) is written to standard output.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using Multiplayer;
using Multiplayer.Account;
using Multiplayer.Data;
using OpenBve.Multiplayer;
using OpenBveApi.Routes;
using OpenBveApi.Trains;
using RouteManager2.SignalManager;
using RouteManager2.Stations;
using TrainManager.Trains;

namespace OpenBve
{
	internal static class GameStart
	{
		/// <summary>Lines typed on standard input, run by the frame loop.</summary>
		internal static readonly ConcurrentQueue<string> Typed = new ConcurrentQueue<string>();
		private static readonly Dictionary<int, double> shownTrains = new Dictionary<int, double>();
		private static readonly HashSet<MessageManager.AbstractMessage> shownMessages = new HashSet<MessageManager.AbstractMessage>();
		private static DateTime shownChat = DateTime.MinValue;
		private static double sinceShown;
		/// <summary>Seconds left of the countdown of a player launched from the lobby, until the game is in the world; NaN when none runs.</summary>
		private static double inWorldIn = double.NaN;

		/// <summary>The value of /key=value on the command line, or null.</summary>
		private static string Arg(string[] args, string key)
		{
			string arg = args.FirstOrDefault(a => a.StartsWith("/" + key + "=", StringComparison.OrdinalIgnoreCase));
			return arg?.Substring(key.Length + 2);
		}

		/// <summary>Loads the route and the train, signs in and joins the server. 0 when joined, else the exit code.</summary>
		internal static int Start(string[] args)
		{
			Program.FileSystem = OpenBveApi.FileSystem.FileSystem.FromCommandLineArgs(args, Program.CurrentHost);
			Program.FileSystem.CreateFileSystem();
			Program.MultiplayerAiHostMode = Environment.GetEnvironmentVariable("OBND_MP_AI_HOST") == "1";
			string host = Arg(args, "server") ?? Environment.GetEnvironmentVariable("OBND_MP_AI_HOST_IP") + ":" + Environment.GetEnvironmentVariable("OBND_MP_AI_HOST_PORT");
			MainLoop.currentResult.RouteFile = Arg(args, "route") ?? Environment.GetEnvironmentVariable("OBND_MP_AI_HOST_ROUTE") ?? string.Empty;
			MainLoop.currentResult.TrainFolder = Arg(args, "train") ?? Environment.GetEnvironmentVariable("OBND_MP_AI_HOST_TRAIN") ?? string.Empty;
			Interface.CurrentOptions.MultiplayerUserName = Arg(args, "name") ?? Environment.GetEnvironmentVariable("OBND_MP_AI_HOST_NAME") ?? string.Empty;
			GameExtras.Start();

			string route = RailwayRouteFile.ResolveClientRouteFile(Program.FileSystem.RouteMultiplayerDirectory, MainLoop.currentResult.RouteFile);
			if (route == null)
			{
				Console.WriteLine("The route '" + MainLoop.currentResult.RouteFile + "' is not in " + Program.FileSystem.RouteMultiplayerDirectory);
				return AiHostExitCodes.RouteNotFound;
			}
			string train = SpawnTrainFolder.PathUnder(Program.FileSystem.TrainMultiplayerDirectory, MainLoop.currentResult.TrainFolder, out string trainKey, out string refusal);
			if (train == null || !File.Exists(Path.Combine(train, "train.dat")))
			{
				Console.WriteLine("The train '" + MainLoop.currentResult.TrainFolder + "' is not in " + Program.FileSystem.TrainMultiplayerDirectory + " " + refusal);
				return AiHostExitCodes.TrainNotFound;
			}
			LoadProfiler.Mark("route");
			LoadRoute(route);
			LoadProfiler.Mark("train");
			LoadPlayerTrain(train, trainKey);

			string ticket = null;
			if (Arg(args, "login") != null)
			{
				WebsiteAccount site = new WebsiteAccount(new Uri(Arg(args, "site")));
				MultiplayerSession.SignIn(site.Login(Arg(args, "login"), Arg(args, "password")));
				if (!MultiplayerSession.IsSignedIn)
				{
					Console.WriteLine("Could not sign in at " + Arg(args, "site"));
					return AiHostExitCodes.CouldNotStart;
				}
				ticket = site.JoinTicket(MultiplayerSession.Current.Token, int.Parse(Arg(args, "serverid") ?? "1", CultureInfo.InvariantCulture)).Ticket;
			}

			LoadProfiler.Mark("join");
			int colon = host.LastIndexOf(':');
			TcpClient tcp;
			try
			{
				tcp = new TcpClient(host.Substring(0, colon), int.Parse(host.Substring(colon + 1), CultureInfo.InvariantCulture));
			}
			catch (Exception ex)
			{
				Console.WriteLine("Could not connect to " + host + ": " + ex.Message);
				return AiHostExitCodes.ServerUnreachable;
			}
			Program.Connection = new Connection(tcp) { ServerAddress = host };
			Program.Connection.Run();
			if (!Join(Program.Connection, ticket, trainKey)) return Environment.ExitCode != 0 ? Environment.ExitCode : AiHostExitCodes.Refused;
			// In the world: a player's game says so; the server's own game says so once the trains the server keeps are loaded here.
			if (Program.MultiplayerAiHostMode) { HeldTrains.BeginAiHostReadiness(); SpawnPlacement.ReportTrainCatalogue(); }
			// With --lobby a player's game waits in the lobby (the Queue), as formMultiplayerLobby reports, until a dispatcher launches it.
			else MultiplayerLifecycle.Report(args.Contains("--lobby") ? OperatorLifecycleState.Accepted : OperatorLifecycleState.Initialized);
			if (args.Contains("--lobby")) MultiplayerLifecycle.LaunchApproved += countdown => inWorldIn = countdown;
			GameExtras.SimulationReady();
			// The world here is loaded from the start: when a launch is approved the stand is up, and a player launched to a place (a signal) is put down there.
			MultiplayerLifecycle.LaunchApproved += countdown => LaunchPlacement.WorldReady();
			return 0;
		}

		/// <summary>Reads the stations (.Sta at the line's track position), their stops, the sections (.Section) and the curves (.Curve radius)
		/// of a CSV route, and lays Track 0 as an element every block, turned by the curve it is in.</summary>
		private static void LoadRoute(string file)
		{
			List<RouteStation> stations = new List<RouteStation>();
			List<double> sections = new List<double> { 0.0 };
			double position = 0.0;
			SortedDictionary<double, double> curves = new SortedDictionary<double, double>();
			foreach (string line in File.ReadAllLines(file))
			{
				string[] parts = line.Split(',');
				if (double.TryParse(parts[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double at)) position = at;
				foreach (string part in parts.Select(p => p.Trim()))
				{
					if (part.StartsWith(".Sta ", StringComparison.OrdinalIgnoreCase)) stations.Add(new RouteStation { Name = part.Substring(5).Split(';')[0].Trim(), DefaultTrackPosition = position, Stops = new[] { new StationStop { TrackPosition = position } } });
					if (part.StartsWith(".Section", StringComparison.OrdinalIgnoreCase) && position > sections.Last()) sections.Add(position);
					if (part.StartsWith(".Curve ", StringComparison.OrdinalIgnoreCase)) curves[position] = double.Parse(part.Substring(7).Split(';')[0], CultureInfo.InvariantCulture);
				}
			}
			Program.CurrentRoute.Stations = stations.ToArray();
			Program.CurrentRoute.Sections = sections.Select(p => new Section { TrackPosition = p }).ToArray();
			for (int i = 0; i + 1 < Program.CurrentRoute.Sections.Length; i++) Program.CurrentRoute.Sections[i].NextSection = Program.CurrentRoute.Sections[i + 1];
			List<TrackElement> elements = new List<TrackElement>();
			OpenBveApi.Math.Vector3 world = new OpenBveApi.Math.Vector3(0.0, 0.0, 0.0);
			double heading = 0.0, block = Program.CurrentRoute.BlockLength;
			for (double p = 0.0; p <= position; p += block)
			{
				double radius = curves.Where(c => c.Key <= p).Select(c => c.Value).LastOrDefault();
				OpenBveApi.Math.Vector3 direction = new OpenBveApi.Math.Vector3(Math.Sin(heading), 0.0, Math.Cos(heading));
				elements.Add(new TrackElement { StartingTrackPosition = p, CurveRadius = radius, WorldPosition = world, WorldDirection = direction, WorldSide = new OpenBveApi.Math.Vector3(direction.Z, 0.0, -direction.X) });
				world += block * direction;
				if (radius != 0.0) heading += block / radius;
			}
			TrackFollower.Tracks[0] = new Track { Elements = elements.ToArray() };
			Program.CurrentRoute.BufferTrackPositions.Add(new RouteManager2.BufferStop { TrackPosition = position });
			Program.CurrentRoute.Information.RouteFile = file;
			Game.LogRouteName = Path.GetFileName(file);
		}

		/// <summary>Loads the player's train and sets it down at the first station's stop.</summary>
		private static void LoadPlayerTrain(string folder, string key)
		{
			TrainBase train = Loading.LoadTrainThreaded(folder, key);
			train.Type = TrainType.Normal;
			train.AI = null;
			train.State = TrainState.Available;
			train.PlaceAt(Program.CurrentRoute.Stations.Length > 0 ? Program.CurrentRoute.Stations[0].StopPosition : 0.0, 0);
			// The player starts in the first station, at its stop, as openBVE starts a player: driving off there is a departure.
			if (Program.CurrentRoute.Stations.Length > 0) train.EnterStation(0, 1);
			global::TrainManager.TrainManagerBase.PlayerTrain = train;
			Program.TrainManager.Trains.Add(train);
			Loading.CurrentTrainFolder = folder;
			Loading.Complete = true;
			Game.LogTrainName = key;
			Program.CurrentHost.SimulationState = SimulationState.Running;
		}

		/// <summary>Sends the join the server waits for after its welcome, and waits for its answer.</summary>
		private static bool Join(Connection connection, string ticket, string trainKey)
		{
			Stopwatch wait = Stopwatch.StartNew();
			while (connection.Data == null && connection.IsConnected && wait.Elapsed.TotalSeconds < 10)
			{
				connection.ProcessActions();
				Thread.Sleep(10);
			}
			if (connection.Data == null) return false;
			connection.Data.Type = Program.MultiplayerAiHostMode ? ClientType.AiHost : ClientType.Operator;
			PacketBuilder join = PacketBuilder.Init().SetType(PacketType.CLIENT_CONNECTED).AddData(connection.Data).AddData(new OperatorData
			{
				UserName = Interface.CurrentOptions.MultiplayerUserName,
				TrainFolder = trainKey,
				RouteName = Game.LogRouteName,
				RouteFile = RailwayRouteFile.ForHost(Program.FileSystem.RouteMultiplayerDirectory, Program.CurrentRoute.Information.RouteFile),
				ClientVersion = typeof(GameStart).Assembly.GetName().Version.ToString(3),
				AllowChat = Interface.CurrentOptions.ChatEnabled,
				AllowPrivateMessages = Interface.CurrentOptions.ChatAllowPrivateMessages
			});
			join.AddData(new JoinTicketData { Ticket = ticket, HostKey = Environment.GetEnvironmentVariable(AiHostKey.EnvironmentVariable), LoginProtocol = 1 });
			connection.SendData(join.Build());
			while (!connection.JoinResultReceived.IsSet && connection.LastVersionRejection == null && connection.IsConnected)
			{
				connection.ProcessActions();
				Thread.Sleep(10);
			}
			connection.ProcessActions();
			if (connection.LastVersionRejection != null)
			{
				Console.WriteLine("This server requires OBND version " + ClientVersionGate.Describe(connection.LastVersionRejection.RequiredVersion) + ". You are running version " + ClientVersionGate.Describe(connection.LastVersionRejection.ClientVersion) + ". You cannot join until you update.");
				return false;
			}
			if (connection.LastJoinResult == null || !connection.LastJoinResult.Accepted)
			{
				Console.WriteLine("The server refused the join: " + Connection.DescribeRefusal(connection.LastJoinResult));
				return false;
			}
			Console.WriteLine("Joined as '" + connection.LastJoinResult.UserName + "' (id " + connection.Data.ID + ") with train '" + trainKey + "'");
			return true;
		}

		/// <summary>Frames until the connection ends or the game quits; then says why a kicked player was removed.</summary>
		internal static void RunHeadless()
		{
			new Thread(() =>
			{
				for (string line; (line = Console.In.ReadLine()) != null;) Typed.Enqueue(line);
			}) { IsBackground = true }.Start();
			Stopwatch clock = Stopwatch.StartNew();
			while (Program.Connection.IsConnected && MainLoop.Quit == QuitMode.NoQuit)
			{
				Thread.Sleep(15);
				double dt = clock.Elapsed.TotalSeconds;
				clock.Restart();
				Frame(dt);
				GameExtras.BeforeSwap(0, 0);
				GameExtras.AfterSwap();
			}
			End();
		}

		/// <summary>Leaves the server, and shows the removal notice of a kicked player.</summary>
		internal static void End()
		{
			GameExtras.Exit();
			Program.Connection.Dispose();
			if (MultiplayerKickNotice.TryConsume(out MultiplayerRemovalNotice notice))
			{
				Console.WriteLine("You were " + (notice.Kind == RemovalKind.Ban ? "banned" : "kicked") + " from the session" + (string.IsNullOrWhiteSpace(notice.ByDispatcher) ? "" : " by " + notice.ByDispatcher) + ": " + notice.Reason);
			}
			Console.WriteLine(MainLoop.Quit == QuitMode.NoQuit ? "Disconnected (" + Program.Connection.DisconnectKind + ")" : "Left the server");
		}

		/// <summary>One frame of the game's work as the multiplayer client needs it.</summary>
		internal static void Frame(double dt)
		{
			double real = dt;
			GameExtras.Frame(ref real, ref dt);
			while (Typed.TryDequeue(out string line)) StandInCommands.Run(line);
			// The launch countdown is over: the game is in the world.
			if ((inWorldIn -= dt) <= 0.0) { inWorldIn = double.NaN; MultiplayerLifecycle.Report(OperatorLifecycleState.Initialized); }
			Connection connection = Program.Connection;
			int pendingPackets = connection.GetPendingPacketCount(), deferredActions = connection.GetDeferredActionQueueCount();
			MultiplayerClock.NoteFrame();
			connection.ProcessActions();
			if (!connection.IsConnected) return;
			// The loading thread is done with remote trains loaded since the last frame: they go into the simulation.
			foreach (TrainBase loaded in connection.OperatorsTrain.Values.Where(t => t != null && t.State == TrainState.Loading).ToList()) Loading.EnqueueRemoteTrainCommit(loaded);
			// A remote train it could not load: the connection is told (it keeps the operator for another try and tells the server), the operator is dropped meanwhile.
			foreach (KeyValuePair<int, TrainBase> failed in connection.OperatorsTrain.Where(p => p.Value?.State == TrainState.Bogus && connection.Clients.ContainsKey(p.Key)).ToList())
			{
				AllData who = connection.Clients[failed.Key];
				connection.NoteOperatorTrainFailedToLoad(who.ClientData, who.OperatorData, "'" + who.OperatorData?.TrainFolder + "' has no train.dat in this game");
				connection.RemoveOperator(who.ClientData, false);
			}
			while (Loading.RemoteTrainCommits.Count > 0)
			{
				TrainBase train = Loading.RemoteTrainCommits.Dequeue();
				Loading.CommitRemoteTrain(train);
				connection.NotifyOperatorTrainReady(train);
			}
			Simulate(dt);
			TrainPositionSender.SendInfo(dt);
			connection.ReconcileRosterWithSimulation(dt);
			connection.ProcessDeferredOperatorLoadsIfNeeded();
			AiDirector.Update(dt);
			CabSwitching.Update(dt);
			CouplerFailures.Update(dt);
			FalseAspectWatch.Update(dt);
			HeldTrains.UpdateAiHostReadiness(dt);
			HeldTrains.Update(dt);
			LaunchPlacement.Update(dt);
			RecoupleProcedure.Update(dt);
			RemoteHorns.Update(dt);
			SeparationHolds.Update(dt);
			SignalAspectSender.Update(dt);
			SpawnPlacement.Update(dt);
			StationJumpRequester.Update(dt);
			StationJumpClaims.Update(dt);
			UncoupleProcedure.Update(dt);
			ConsistCutPanel.Update();
			CouplerSoundEvents.Update();
			EmergencyBrakeMonitor.Update();
			TrainViolationMonitor.Update();
			SignalViolationMonitor.Update();
			OperatingTimetableScreen.Update();
			PlayerPingProbe.Update();
			ProtectionHoldsBook.Update();
			TimetablePassThrough.Update();
			TrackConnectionsBook.Update();
			GameExtras.Updated(pendingPackets, deferredActions);
			Show(connection, dt);
		}

		/// <summary>Moves the trains: those driven here by their handles, those following another game's reports by the speed their driver gives them.</summary>
		private static void Simulate(double dt)
		{
			TrainBase[] trains;
			lock (Program.TrainManager.TrainsLock) trains = Program.TrainManager.Trains.ToArray();
			Program.CurrentRoute.SecondsSinceMidnight += dt; // the route's clock runs with the simulation, as openBVE's main loop runs it
			foreach (TrainBase train in trains.Where(t => t.State == TrainState.Available))
			{
				train.AI?.Trigger(dt);
				// A cab transfer or a recoupling procedure holds the handles where it puts them, over the driver and the AI.
				MultiplayerHandleHold hold = train.MultiplayerCabHold ?? train.MultiplayerRecoupleHold;
				if (hold != null)
				{
					train.Handles.Power.ApplyState(hold.Power, false);
					train.Handles.Brake.ApplyState(hold.Brake, false);
					if (hold.Emergency) train.Handles.EmergencyBrake.Apply(); else train.Handles.EmergencyBrake.Release();
					if (hold.Reverser.HasValue) train.Handles.Reverser.ApplyState(hold.Reverser.Value);
				}
				if (!(train.AI is WebFollowerDriverAI))
				{
					// Power pulls the way the reverser is set (backwards in Reverse), unless the dispatcher immobilized the train or, re-enabled, its
					// power handle has not been back at off yet; the brakes work against the motion, down to a stand.
					if (train.Handles.Power.Driver == 0) train.MultiplayerAwaitingNeutral = false;
					double pull = train.Handles.EmergencyBrake.Actual || train.MultiplayerImmobilized || train.MultiplayerAwaitingNeutral ? 0.0 : 0.25 * train.Handles.Power.Actual * (train.Handles.Reverser.Actual == global::TrainManager.Handles.ReverserPosition.Reverse ? -1.0 : 1.0);
					double speed = train.CurrentSpeed + pull * dt, braking = train.Handles.EmergencyBrake.Actual ? 1.5 : 0.15 * train.Handles.Brake.Actual;
					train.CurrentSpeed = Math.Sign(speed) * Math.Max(0.0, Math.Abs(speed) - braking * dt);
					// The brake cylinders follow the brake: their service maximum at full service, their emergency maximum on the emergency brake.
					foreach (global::TrainManager.Car.CarBase car in train.Cars.Where(c => c.CarBrake != null))
						car.CarBrake.BrakeCylinder.CurrentPressure = train.Handles.EmergencyBrake.Actual ? car.CarBrake.BrakeCylinder.EmergencyMaximumPressure : car.CarBrake.BrakeCylinder.ServiceMaximumPressure * train.Handles.Brake.Actual / Math.Max(1, train.Handles.Brake.MaximumNotch);
				}
				foreach (global::TrainManager.Car.CarBase car in train.Cars) car.Move(car.TrackPosition + car.CurrentSpeed * dt);
				// Trains do not run through each other: one driven here that ran into the train ahead stands against its buffers, at the slower speed.
				foreach (TrainBase ahead in trains.Where(t => t != train && t.State == TrainState.Available && t.Cars.Length > 0 && !(train.AI is WebFollowerDriverAI)))
				{
					double overlap = train.FrontCarTrackPosition - ahead.RearCarTrackPosition;
					if (overlap <= 0.0 || overlap > train.Cars[0].Length || train.CurrentSpeed <= 0.0) continue;
					foreach (global::TrainManager.Car.CarBase car in train.Cars) car.Move(car.TrackPosition - overlap);
					train.CurrentSpeed = Math.Min(train.CurrentSpeed, ahead.CurrentSpeed);
				}
				train.ResyncSignallingSections();
				// A train driven here by its handles passes through the stations as every train does (the AI's own stops are in its driver): moving off completes a stop.
				if (train.AI == null) train.UpdateStation(() => Math.Abs(train.CurrentSpeed) >= 0.1);
			}
		}

		/// <summary>Writes what the player would see: remote trains appearing, moving and leaving, messages and chat.</summary>
		private static void Show(Connection connection, double dt)
		{
			sinceShown += dt;
			foreach (KeyValuePair<int, TrainBase> entry in connection.OperatorsTrain.ToList())
			{
				if (!connection.IsRemoteOperatorTrainFinalized(entry.Key, entry.Value) || !connection.Clients.TryGetValue(entry.Key, out AllData data) || (entry.Value.AI as WebFollowerDriverAI)?.HasReport == false) continue;
				double at = entry.Value.FrontCarTrackPosition;
				string who = data.OperatorData?.UserName + "'s train '" + entry.Value.MultiplayerCacheKey + "' (operator " + entry.Key + ")";
				if (!shownTrains.TryGetValue(entry.Key, out double shown))
				{
					Console.WriteLine(who + " appeared at " + at.ToString("0.0", CultureInfo.InvariantCulture) + " m");
					shownTrains[entry.Key] = at;
				}
				else if (Math.Abs(at - shown) >= 1.0 && sinceShown >= 1.0)
				{
					Console.WriteLine(who + " is at " + at.ToString("0.0", CultureInfo.InvariantCulture) + " m, " + (entry.Value.CurrentSpeed * 3.6).ToString("0", CultureInfo.InvariantCulture) + " km/h");
					shownTrains[entry.Key] = at;
				}
			}
			foreach (int gone in shownTrains.Keys.Where(id => !connection.OperatorsTrain.ContainsKey(id)).ToList())
			{
				Console.WriteLine("The train of operator " + gone + " left");
				shownTrains.Remove(gone);
			}
			if (sinceShown >= 1.0) sinceShown = 0.0;
			foreach (MessageManager.AbstractMessage message in MessageManager.TextualMessages.Where(m => shownMessages.Add(m)).ToList()) Console.WriteLine("[message] " + message.InternalText);
			foreach (ChatOverlay.ChatMessage chat in ChatOverlay.GetMessages().Where(m => m.Timestamp > shownChat))
			{
				Console.WriteLine("[chat] " + chat.SenderName + ": " + chat.Text);
				shownChat = chat.Timestamp;
			}
		}
	}
}
