using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Multiplayer;
using Multiplayer.Data;
using Multiplayer.Diagnostics;
using static OpenBve.Game;
using OpenBveApi;
using OpenBveApi.Colors;
using OpenBveApi.FileSystem;
using OpenBveApi.Runtime;
using OpenBveApi.Trains;
using RouteManager2.Stations;
using TrainManager.Car;
using TrainManager.Handles;
using TrainManager.Trains;

namespace OpenBve.Multiplayer
{
	/// <summary>
	/// The trains whose drivers have quit or been dropped by the server, and so have been handed to
	/// this process.
	///
	/// <para>
	/// Where the server has said so, a train is driven by the game's own AI. Where its owner left it
	/// moving, it is secured: the emergency brake is applied and kept on until it stops. A detached
	/// consist is either stood secured or taken up, as the server's announcement says.
	/// </para>
	/// </summary>
	internal static class HeldTrains
	{
		private const double SendIntervalSeconds = 0.25;

		private static double sinceSend;
		private static double sinceMetric;

		/// <summary>The latest announcement for each train that is still this session's.</summary>
		private static readonly Dictionary<int, HeldTrainData> Known = new Dictionary<int, HeldTrainData>();

		/// <summary>The trains this process is currently driving itself, keyed by the id of their owner.</summary>
		private static readonly Dictionary<int, TrainBase> Driving = new Dictionary<int, TrainBase>();

		/// <summary>The trains whose owners went away with an emergency brake they had applied, keyed by the id of their owner.</summary>
		private static readonly Dictionary<int, Secured> SecuringTrains = new Dictionary<int, Secured>();

		/// <summary>Why the AI has not taken each waiting train yet, so that the reason is written down once and not every frame.</summary>
		private static readonly Dictionary<int, string> Refusals = new Dictionary<int, string>();

		/// <summary>The newest revision that has taken effect, per client: an older or equal arrival is dropped.</summary>
		private static readonly Dictionary<int, int> NotedRevisions = new Dictionary<int, int>();

		/// <summary>The newest revision the reconciliation below has been run for, per client.</summary>
		private static readonly Dictionary<int, int> AppliedRevisions = new Dictionary<int, int>();

		/// <summary>Every client the server has ever announced as holding a train.</summary>
		private static readonly HashSet<int> NotedIds = new HashSet<int>();

		private static readonly HeldTrainNotices Notices = new HeldTrainNotices();

		private static readonly Dictionary<int, KeptRun> Runs = new Dictionary<int, KeptRun>();

		/// <summary>The detached consists this process is hosting, standing secured, keyed by their own id.</summary>
		private static readonly Dictionary<int, TrainBase> Standing = new Dictionary<int, TrainBase>();

		internal static bool IsHeld(int clientId) => Known.ContainsKey(clientId);

		/// <summary>Whether this process has ever been told that a client holds a train.</summary>
		internal static bool WasHeld(int clientId) => NotedIds.Contains(clientId);

		/// <summary>
		/// Whether a client has a train or is known to have had one.
		/// </summary>
		internal static bool EverHeld(int clientId) => IsHeld(clientId) || WasHeld(clientId);

		internal static bool IsDriving(int clientId) => Driving.ContainsKey(clientId);

		/// <summary>Whether this process is holding a client's train with an emergency brake the game's own AI applied.</summary>
		internal static bool IsSecuring(int clientId) => SecuringTrains.ContainsKey(clientId);

		/// <summary>The trains this process is driving, keyed by their owners' ids.</summary>
		internal static IEnumerable<KeyValuePair<int, TrainBase>> Driven => Driving;

		/// <summary>The train this process is driving for a client, or null.</summary>
		internal static TrainBase DrivenTrain(int clientId)
		{
			return Driving.TryGetValue(clientId, out TrainBase train) ? train : null;
		}

		internal static void Note(HeldTrainData data)
		{
			if (data == null)
				return;
			NotedIds.Add(data.ClientId);
			if (!IsNewer(NotedRevisions, data, "note"))
				return;
			MultiplayerTestMetrics.Emit("held_train_noted",
				("operatorId", data.ClientId), ("state", data.State.ToString()), ("hostId", data.HostId),
				("securing", data.Securing), ("revision", data.Revision));
			if (data.State == HeldTrainState.Disposed)
				Known.Remove(data.ClientId);
			else
				Known[data.ClientId] = data;
		}

		/// <summary>
		/// The announcements arrive over a channel the server repeats, so an older one may arrive
		/// after a newer one: applying it would undo the newer one. Zero means the server is not
		/// stamping revisions: then it is all there is.
		/// </summary>
		private static bool IsNewer(Dictionary<int, int> revisions, HeldTrainData data, string path)
		{
			if (data.Revision <= 0)
				return true;
			if (revisions.TryGetValue(data.ClientId, out int held) && data.Revision <= held)
			{
				MultiplayerTestMetrics.Emit("held_train_stale_announcement",
					("operatorId", data.ClientId), ("path", path), ("revision", data.Revision), ("held", held));
				return false;
			}
			revisions[data.ClientId] = data.Revision;
			return true;
		}

		/// <summary>Whether a train has been passed on to some other client, so that this client is no longer its host.</summary>
		private static bool ReassignedAway(HeldTrainData data, int myId)
		{
			return data != null && data.HostId >= 0 && data.HostId != myId;
		}

		/// <summary>
		/// Applied on the client's own thread, so it may change the simulation directly.
		/// </summary>
		internal static void Apply(Connection connection, HeldTrainData data)
		{
			if (connection == null || data == null || !IsNewer(AppliedRevisions, data, "apply"))
				return;
			string notice = Notices.Notice(data);
			if (notice != null)
				MultiplayerMessages.ShowBriefly(notice, MessageColor.Green);
			int myId = connection.Data?.ID ?? -1;
			switch (data.State)
			{
				case HeldTrainState.Awaiting:
					MultiplayerMessages.ShowBriefly(
						data.Securing
							? NameOf(data) + " left their train moving. The emergency brake is on until it stops."
							: NameOf(data) + "'s train is stopped, waiting for a dispatcher.",
						MessageColor.Orange);
					break;
				case HeldTrainState.Kept:
					/* Another client hosts the train now: whatever this process was doing with it stops. */
					if (data.HostId != myId)
					{
						StopDriving(data.ClientId);
						if (data.HostId >= 0)
							LetGoOfDetached(data.ClientId, true);
						if (ReassignedAway(data, myId))
							ReleaseSecuring(data.ClientId, true, "another client hosts it");
					}
					break;
				case HeldTrainState.Disposed:
					/* The driver is gone for good: retire their ghost, stop anything this process
					   was doing with their train, and remove them from the roster. */
					RemoteGhosts.Depart(data.ClientId, "held-train-disposed");
					StopDriving(data.ClientId);
					LetGoOfDetached(data.ClientId);
					ReleaseSecuring(data.ClientId, false, "disposed of");
					if (connection.DoesClientExist(data.ClientId))
						connection.RemoveOperator(new ClientData { ID = data.ClientId, Type = ClientType.Operator }, true);
					break;
			}
		}

		/// <summary>For whenever the client that owned a train is no longer in the roster at all.</summary>
		internal static void Forget(int clientId, string reason)
		{
			bool held = Known.Remove(clientId);
			Notices.Forget(clientId);
			bool driving = Driving.ContainsKey(clientId);
			bool securing = SecuringTrains.ContainsKey(clientId);
			StopDriving(clientId);
			LetGoOfDetached(clientId);
			ReleaseSecuring(clientId, false, reason);
			if (held || driving || securing)
				Program.FileSystem.AppendToLogFile(
					"multiplayer: the held train of client " + clientId + " is forgotten (" + reason + ")"
					+ (driving ? "; this game was driving it" : string.Empty)
					+ (securing ? "; this game was braking it" : string.Empty) + ".");
		}

		/// <summary>
		/// After this game joins, it waits until every train the server says is held is live in the
		/// world here. Those still missing when the cap has passed are reported to the server as
		/// trains this game cannot take.
		/// </summary>
		private static bool aiHostReadinessPending;
		private static double aiHostReadinessWaited;

		private const double AiHostReadinessCapSeconds = 180;

		internal static void BeginAiHostReadiness()
		{
			aiHostReadinessPending = true;
			aiHostReadinessWaited = 0;
			UpdateAiHostReadiness(0);
		}

		internal static void UpdateAiHostReadiness(double realTimeElapsed)
		{
			if (!aiHostReadinessPending)
				return;
			if (Program.Connection?.Data == null)
				return;

			aiHostReadinessWaited += realTimeElapsed;

			int kept = 0;
			List<int> notInTime = new List<int>();
			foreach (HeldTrainData data in Known.Values)
			{
				if (data.State != HeldTrainState.Kept)
					continue;
				kept++;
				if (Program.Connection.UnloadableTrains.ContainsKey(data.ClientId))
					continue;
				if (Program.Connection.OperatorsTrain.TryGetValue(data.ClientId, out TrainBase train)
					&& Program.Connection.IsOperatorTrainLiveInSimulation(train))
					continue;
				notInTime.Add(data.ClientId);
			}

			/* Stopped the moment every train the server says it is keeping is in the world here,
			   or when the cap has passed. */
			if (notInTime.Count > 0 && aiHostReadinessWaited < AiHostReadinessCapSeconds)
				return;

			aiHostReadinessPending = false;
			foreach (int id in notInTime)
				Program.Connection.UnloadableTrains[id] =
					"it was not loaded here within " + AiHostReadinessCapSeconds.ToString("F0") + " s of this game joining";
			if (notInTime.Count > 0)
				Program.Connection.ReportUnloadableTrains();
			Program.FileSystem.AppendToLogFile(
				"multiplayer: the server's own game says it is in the world after "
				+ aiHostReadinessWaited.ToString("F1") + " s: "
				+ (kept == 0
					? "no kept train to take over."
					: (kept - notInTime.Count) + " of its " + kept + " kept train(s) loaded here and following their reports"
						+ (notInTime.Count > 0
							? "; it waited no longer for the rest, and has told the server it cannot take " + string.Join(", ", notInTime) + "."
							: ".")));
			MultiplayerTestMetrics.Emit("ai_host_ready", ("kept", kept), ("waiting", notInTime.Count), ("notTaken", string.Join(",", notInTime)), ("waitedSeconds", aiHostReadinessWaited));
			MultiplayerLifecycle.Report(OperatorLifecycleState.Countdown);
		}

		/// <summary>
		/// Called once per simulated frame, on this client's own thread.
		/// </summary>
		internal static void Update(double realTimeElapsed)
		{
			Connection connection = Program.Connection;
			if (connection?.Data == null)
				return;
			int myId = connection.Data.ID;

			foreach (HeldTrainData data in Known.Values.ToList())
			{
				if (data.HostId != myId || !connection.OperatorsTrain.TryGetValue(data.ClientId, out TrainBase train))
					continue;
				if (data.Detached && DetachedConsists.StandsSecured(data.DetachedStatus))
				{
					StandDetached(connection, data, train);
					continue;
				}
				if (data.Detached && !Driving.ContainsKey(data.ClientId))
				{
					TakeUpDetached(connection, data, train);
					continue;
				}

				if (data.Securing && !SecuringTrains.ContainsKey(data.ClientId) && connection.IsOperatorTrainLiveInSimulation(train) && HandlesReady(train))
					StartSecuring(data.ClientId, train);

				if (data.State == HeldTrainState.Kept
					&& !Driving.ContainsKey(data.ClientId)
					&& StartDriving(connection, data.ClientId, train, data.Securing))
					MultiplayerMessages.ShowBriefly(
						string.IsNullOrEmpty(data.DisplayName)
							? "The AI is driving " + NameOf(data) + "'s train from this game."
							: data.DisplayName + " is being driven from this game.",
						MessageColor.Green);
			}

			UpdateSecuring(connection, myId);

			/* Only given up when the train itself is gone or replaced, not merely when the announcement is. */
			foreach (int clientId in Driving.Keys.ToList())
			{
				if (!connection.OperatorsTrain.TryGetValue(clientId, out TrainBase train) || train != Driving[clientId] || !connection.IsOperatorTrainLiveInSimulation(train))
				{
					Driving.Remove(clientId);
					Refusals.Remove(clientId);
					SignalViolationMonitor.LetGo(clientId);
				}
			}
			foreach (int clientId in Standing.Keys.ToList())
			{
				if (!connection.OperatorsTrain.TryGetValue(clientId, out TrainBase train) || train != Standing[clientId] || !connection.IsOperatorTrainLiveInSimulation(train))
					Standing.Remove(clientId);
			}

			WatchRuns();

			foreach (TrainBase train in Driving.Values)
				HornReporter.Sample(train);
			foreach (Secured held in SecuringTrains.Values)
				HornReporter.Sample(held.Train);

			if (Driving.Count == 0 && SecuringTrains.Count == 0 && Standing.Count == 0)
			{
				sinceSend = 0;
				return;
			}

			sinceSend += realTimeElapsed;
			/* A door that opens or closes is reported at once rather than at the next interval:
			   see TrainPositionSender.DoorsWorthAReport. */
			if (sinceSend < SendIntervalSeconds && !DoorsMoved())
				return;
			double elapsed = sinceSend;
			sinceSend = 0;
			sinceMetric += elapsed;
			bool emitMetric = sinceMetric >= 2.0;
			if (emitMetric)
				sinceMetric = 0;

			foreach (KeyValuePair<int, TrainBase> driven in Driving)
				SendPosition(connection, driven.Key, driven.Value, elapsed, true, false, emitMetric);
			foreach (KeyValuePair<int, Secured> secured in SecuringTrains)
				SendPosition(connection, secured.Key, secured.Value.Train, elapsed, false, true, !secured.Value.Stopped || emitMetric);
			foreach (KeyValuePair<int, TrainBase> held in Standing)
				SendPosition(connection, held.Key, held.Value, elapsed, false, false, emitMetric, true);
		}

		/// <summary>
		/// Holds a detached consist this game hosts at a stand: power off, emergency brake on and
		/// reverser in neutral. Unless it is made of its own cars, its copy is first taken up where
		/// its last report has it.
		/// </summary>
		private static void StandDetached(Connection connection, HeldTrainData data, TrainBase train)
		{
			if (Standing.ContainsKey(data.ClientId))
				return;
			if (!connection.IsOperatorTrainLiveInSimulation(train) || !HandlesReady(train))
				return;
			StopDriving(data.ClientId);
			ReleaseSecuring(data.ClientId, false, "a detached consist stands secured");
			bool ownCars = ConsistChanges.HasOwnCars(data.ClientId);
			AllData client = null;
			if (!ownCars)
			{
				connection.Clients.TryGetValue(data.ClientId, out client);
				PlaceAtLastReport(data.ClientId, train, client?.TrainData);
			}
			train.AI = null;
			train.Handles.Power.ApplyState(0, false, false);
			EmergencyBrakeMonitor.Noting(train, EmergencyBrakeCause.Client);
			train.Handles.EmergencyBrake.Apply();
			train.Handles.Reverser.ApplyState(ReverserPosition.Neutral);
			Standing[data.ClientId] = train;
			if (!ownCars)
				SeparationHolds.TakeUp(data.ClientId, train, client?.TrainData, "as a detached consist");
			Program.FileSystem.AppendToLogFile(
				"multiplayer: detached consist " + data.ClientId
				+ " (" + ConsistCars.Describe(data.CarMap) + ") is hosted by this game, "
				+ (ownCars ? "its own cars, as they were cut off," : "its copy taken up where it was last reported,")
				+ " standing secured at " + train.FrontCarTrackPosition.ToString("0.0", CultureInfo.InvariantCulture)
				+ " m: " + DetachedConsists.StatusText(data.DetachedStatus, data.TakeoverMode) + ".");
			MultiplayerTestMetrics.Emit("detached_consist_hosted",
				("operatorId", data.ClientId), ("ownCars", ownCars), ("cars", train.Cars.Length),
				("map", ConsistCars.Describe(data.CarMap)),
				("trackPosition", train.FrontCarTrackPosition), ("speed", train.CurrentSpeed));
		}

		/// <summary>
		/// Hands a detached consist this game hosts to the AI, as a dispatcher asked. One that cannot
		/// be taken up is stood secured instead, and the server is told why.
		/// </summary>
		private static void TakeUpDetached(Connection connection, HeldTrainData data, TrainBase train)
		{
			if (!connection.IsOperatorTrainLiveInSimulation(train) || !HandlesReady(train))
			{
				StandDetached(connection, data, train);
				if (connection.IsOperatorTrainLiveInSimulation(train) && train?.Cars != null && train.Cars.Length > 0 && !HandlesReady(train))
					DetachedTakeover.ReportCannotTakeUp(
						connection,
						data,
						train,
						"It has no car to drive it from: its driver car is not one of its cars.");
				return;
			}
			string problem = DetachedTakeover.TakeUp(data.ClientId, train, data);

			if (problem != null)
			{
				StandDetached(connection, data, train);
				DetachedTakeover.ReportCannotTakeUp(connection, data, train, problem);
				return;
			}

			bool wasStanding = Standing.Remove(data.ClientId);
			if (!StartDriving(connection, data.ClientId, train, false))
			{
				/* The AI could not take it up after all: put it back where it was. */
				if (wasStanding)
					Standing[data.ClientId] = train;
				return;
			}

			bool ownCars = ConsistChanges.HasOwnCars(data.ClientId);
			Program.FileSystem.AppendToLogFile(
				"multiplayer: detached consist " + data.ClientId
				+ " (" + ConsistCars.Describe(data.CarMap) + ") is taken over by "
				+ TakeoverRules.ModeWords(data.TakeoverMode) + " from this game, "
				+ (ownCars ? "its own cars, " : "its copy, ")
				+ "where it stood at " + train.FrontCarTrackPosition.ToString("0.0", CultureInfo.InvariantCulture)
				+ " m on Track " + train.FrontRail + " in section " + train.CurrentSectionIndex
				+ ", as " + (string.IsNullOrEmpty(data.TakeoverBy) ? "a dispatcher" : data.TakeoverBy)
				+ " asked (request " + data.TakeoverSerial + "): "
				+ DetachedConsists.StatusText(data.DetachedStatus, data.TakeoverMode) + ".");
			MultiplayerTestMetrics.Emit("detached_consist_taken_over",
				("operatorId", data.ClientId), ("serial", data.TakeoverSerial), ("mode", data.TakeoverMode.ToString()), ("status", data.DetachedStatus.ToString()),
				("ownCars", ownCars), ("wasStanding", wasStanding), ("type", train.Type.ToString()),
				("trackPosition", train.FrontCarTrackPosition), ("section", train.CurrentSectionIndex),
				("rail", train.FrontRail), ("driverCar", train.DriverCar), ("powerNotches", train.Handles.Power.MaximumNotch),
				("separationHeld", SeparationHolds.IsHeld(train)));
			MultiplayerMessages.ShowBriefly(
				(string.IsNullOrEmpty(data.DisplayName) ? "Detached Consist " + data.ClientId : data.DisplayName)
				+ " is taken over by " + TakeoverRules.ModeWords(data.TakeoverMode) + " from this game.",
				MessageColor.Green);
		}

		/// <summary>Whether this process is hosting a detached consist and holding it at a stand.</summary>
		internal static bool IsStanding(int clientId) => Standing.ContainsKey(clientId);

		/// <summary>
		/// Lets go of a detached consist this game was standing. When it is handed to the follower, a
		/// consist of its own cars is handed away instead, and a copy goes back to following its
		/// reports.
		/// </summary>
		internal static void LetGoOfDetached(int clientId, bool toFollower = false)
		{
			bool wasStanding = Standing.TryGetValue(clientId, out TrainBase standing);
			Standing.Remove(clientId);
			SeparationHolds.LetGo(clientId);
			if (!toFollower)
				return;
			if (ConsistChanges.HasOwnCars(clientId))
			{
				ConsistChanges.HandedAway(clientId);
				return;
			}
			if (!wasStanding || standing == null || standing.State == TrainState.DisposePending || standing.State == TrainState.Bogus)
				return;
			standing.AI = new WebFollowerDriverAI(standing, true);
		}

		/// <summary>
		/// Drops everything this game holds for a client's train without handing the train to
		/// anything else.
		/// </summary>
		internal static void LetGoOfCoupled(int clientId)
		{
			Driving.Remove(clientId);
			Refusals.Remove(clientId);
			Runs.Remove(clientId);
			Standing.Remove(clientId);
			SecuringTrains.Remove(clientId);
			SignalViolationMonitor.LetGo(clientId);
			SeparationHolds.LetGo(clientId);
		}

		/// <summary>Whether the doors of any train this game drives or secures have moved enough to be reported at once.</summary>
		private static bool DoorsMoved()
		{
			foreach (TrainBase train in Driving.Values)
				if (TrainPositionSender.DoorsWorthAReport(train))
					return true;
			foreach (Secured held in SecuringTrains.Values)
				if (TrainPositionSender.DoorsWorthAReport(held.Train))
					return true;
			return false;
		}

		/// <summary>
		/// Follows the timetable run of every train this game drives, so that its station visits are
		/// sent to the server and written to the log.
		/// </summary>
		private static void WatchRuns()
		{
			foreach (int id in Runs.Keys.Where(id => !Driving.ContainsKey(id)).ToList())
				Runs.Remove(id);
			RouteStation[] stations = Program.CurrentRoute?.Stations;
			if (Driving.Count == 0 || stations == null || stations.Length == 0)
				return;
			long now = MultiplayerClock.NowUnixMs;
			foreach (KeyValuePair<int, TrainBase> driven in Driving)
			{
				TrainBase train = driven.Value;
				if (train?.Cars == null || train.Cars.Length == 0)
					continue;
				if (!Runs.TryGetValue(driven.Key, out KeptRun run))
				{
					run = new KeptRun();
					int trainId = driven.Key;
					run.Watch.Tracker.Recorded = (stationIndex, kind, unixMs) =>
					{
						StationVisitSender.Send(Program.Connection, trainId, stationIndex, kind, unixMs);
						RouteStation[] current = Program.CurrentRoute?.Stations;
						string name = current != null && stationIndex >= 0 && stationIndex < current.Length ? current[stationIndex].Name : string.Empty;
						Program.FileSystem.AppendToLogFile(
							"multiplayer: timetable: train " + trainId + " " + kind + " " + name
							+ " (station " + stationIndex + "), driven from this game.");
					};
					Runs[driven.Key] = run;
				}
				if (run.Stations == null || run.StationsFor != stations || run.Cars != train.NumberOfCars)
				{
					run.Stations = OperatingTimetableScreen.StationsFor(train, stations);
					run.StationsFor = stations;
					run.Cars = train.NumberOfCars;
				}
				run.Watch.Frame(TimetablePassThrough.TimetableFor(driven.Key), run.Stations,
					Program.CurrentRoute.PlayerFirstStationIndex, now, train.FrontCarTrackPosition,
					train.CurrentSpeed, train.Station, OperatingTimetableScreen.Arrived(train));
			}
		}

		/// <summary>The scheduled departure from a station of a train this game drives, or zero when it has no timetable run here.</summary>
		internal static long ScheduledDeparture(int trainId, TrainBase train, int stationIndex)
		{
			TrainTimetableData timetable = TimetablePassThrough.TimetableFor(trainId);
			if (timetable == null || train == null || !Runs.TryGetValue(trainId, out KeptRun run) || run.Stations == null)
				return 0;
			OperatingTimetableModel model = OperatingTimetable.Build(timetable, run.Stations, run.Watch.Tracker,
				MultiplayerClock.NowUnixMs, train.FrontCarTrackPosition, train.MultiplayerImmobilized,
				Program.CurrentRoute.PlayerFirstStationIndex);
			return AiDwell.ScheduledDeparture(model, stationIndex);
		}

		/// <summary>How late a train this game drives is running, in seconds, or NaN when that is not known.</summary>
		internal static double LatenessSeconds(int trainId, TrainBase train)
		{
			TrainTimetableData timetable = TimetablePassThrough.TimetableFor(trainId);
			if (timetable == null || train == null || !Runs.TryGetValue(trainId, out KeptRun run) || run.Stations == null)
				return double.NaN;
			OperatingTimetableModel model = OperatingTimetable.Build(timetable, run.Stations, run.Watch.Tracker,
				MultiplayerClock.NowUnixMs, train.FrontCarTrackPosition, train.MultiplayerImmobilized,
				Program.CurrentRoute.PlayerFirstStationIndex);
			return model.PerformanceSeconds ?? double.NaN;
		}

		/// <summary>
		/// Resets all state for a session that is being left or redone.
		/// </summary>
		internal static void Reset()
		{
			Known.Clear();
			Driving.Clear();
			Runs.Clear();
			SecuringTrains.Clear();
			Standing.Clear();
			Refusals.Clear();
			NotedRevisions.Clear();
			AppliedRevisions.Clear();
			NotedIds.Clear();
			Notices.Clear();
			sinceSend = 0;
			sinceMetric = 0;
		}

		/// <summary>
		/// Starts the emergency-brake stop for a train whose owning client has gone, unless a
		/// later announcement hands it to the AI instead.
		/// </summary>
		private static void StartSecuring(int clientId, TrainBase train)
		{
			double speed = train.CurrentSpeed;
			double trackPosition = train.FrontCarTrackPosition;
			Driving.Remove(clientId);
			train.AI = null;
			train.Handles.Power.ApplyState(0, false, false);
			EmergencyBrakeMonitor.Noting(train, EmergencyBrakeCause.Client);
			train.Handles.EmergencyBrake.Apply();
			train.Handles.Reverser.ApplyState(ReverserPosition.Neutral);
			SecuringTrains[clientId] = new Secured { Train = train, StartTrackPosition = trackPosition, Stopped = false };
			Program.FileSystem.AppendToLogFile(
				"multiplayer: client " + clientId + " left their train moving at "
				+ Math.Abs(speed).ToString("F1") + "m/s; emergency brake applied from this game at " + trackPosition.ToString("F0") + "m.");
			AllData owner;
			Program.Connection.Clients.TryGetValue(clientId, out owner);
			SeparationHolds.TakeUp(clientId, train, owner?.TrainData, "braking to a stand");
			MultiplayerTestMetrics.Emit("held_train_securing",
				("operatorId", clientId), ("speed", speed), ("trackPosition", trackPosition));
		}

		/// <summary>
		/// Watches a client's train being brought to a stop, so that the operator is told when it
		/// stands. The train is left on its brake when it stops. A train that is no longer this
		/// game's, or that another client now hosts, is handed back to its follower instead.
		/// </summary>
		private static void UpdateSecuring(Connection connection, int myId)
		{
			if (SecuringTrains.Count == 0)
				return;
			foreach (int clientId in SecuringTrains.Keys.ToList())
			{
				if (!SecuringTrains.TryGetValue(clientId, out Secured secured))
					continue;
				TrainBase train = secured.Train;
				if (!connection.OperatorsTrain.TryGetValue(clientId, out TrainBase current) || current != train || !connection.IsOperatorTrainLiveInSimulation(train))
				{
					ReleaseSecuring(clientId, true, "no longer this game's train to brake");
					continue;
				}
				HeldTrains.Known.TryGetValue(clientId, out HeldTrainData data);
				if (ReassignedAway(data, myId))
				{
					ReleaseSecuring(clientId, true, "another client hosts it");
					continue;
				}
				if (!secured.Stopped && Math.Abs(train.CurrentSpeed) <= 0.05)
				{
					secured.Stopped = true;
					double trackPosition = train.FrontCarTrackPosition;
					double metresBraked = Math.Abs(trackPosition - secured.StartTrackPosition);
					Program.FileSystem.AppendToLogFile(
						"multiplayer: the train of client " + clientId + " is at a stand at " + trackPosition.ToString("F0")
						+ "m, " + metresBraked.ToString("F0") + "m after the emergency brake went on.");
					MultiplayerTestMetrics.Emit("held_train_secured",
						("operatorId", clientId), ("trackPosition", trackPosition), ("metresBraked", metresBraked));
				}
			}
		}

		private static void ReleaseSecuring(int clientId, bool handBackToFollower, string reason)
		{
			if (!SecuringTrains.TryGetValue(clientId, out Secured secured))
				return;
			SecuringTrains.Remove(clientId);
			Refusals.Remove(clientId);
			if (handBackToFollower)
				SeparationHolds.LetGo(clientId);
			TrainBase train = secured.Train;
			if (!handBackToFollower || train == null || train.State == TrainState.DisposePending || train.State == TrainState.Bogus)
				return;
			train.AI = new WebFollowerDriverAI(train, true);
			MultiplayerTestMetrics.Emit("held_train_handed_on",
				("operatorId", clientId), ("reason", reason), ("stopped", secured.Stopped), ("speed", train.CurrentSpeed));
		}

		/// <summary>
		/// Puts the game's own AI at a train this process has been handed.
		///
		/// <para>
		/// A train that is not in the simulation here, whose controls are not ready, that is still
		/// being secured, or that is still moving while braked is not taken: the reason is noted,
		/// and it is tried again on a later frame.
		/// </para>
		/// </summary>
		private static bool StartDriving(Connection connection, int clientId, TrainBase train, bool securing)
		{
			string waiting = null;
			if (train == null || !connection.IsOperatorTrainLiveInSimulation(train))
				waiting = "its train is not in the simulation here";
			else if (!HandlesReady(train))
				waiting = "its controls are not ready";
			else if (securing)
				waiting = "it is still being brought to a stand";
			else if (SecuringTrains.ContainsKey(clientId) && Math.Abs(train.CurrentSpeed) > 0.05)
				waiting = "it is still moving here";
			if (waiting != null)
			{
				NoteRefusal(clientId, waiting, train);
				return false;
			}
			Refusals.Remove(clientId);
			ReleaseSecuring(clientId, false, "the AI is taking it");

			AllData client;
			connection.Clients.TryGetValue(clientId, out client);
			PlaceAtLastReport(clientId, train, client?.TrainData);
			TakeUpTheStop(clientId, train);
			global::Multiplayer.SignalViolationStage stageAtTakeUp =
				client?.TrainData?.SignalViolationStage ?? global::Multiplayer.SignalViolationStage.None;
			bool keptSecured = AiDirector.IsForceSecured(clientId)
				|| (AiDirector.IsBeingHandedBack(clientId) && Math.Abs(train.CurrentSpeed) <= 0.05)
				|| stageAtTakeUp != global::Multiplayer.SignalViolationStage.None;
			keptSecured |= RecoupleProcedure.HoldsSecured(clientId);

			/* A train held for separation from another one is met stopped as well. */
			SeparationHolds.TakeUp(clientId, train, client?.TrainData, "for the AI");
			keptSecured |= SeparationHolds.IsHeld(train);

			bool startHeld = AiDirector.IsStartHeld(clientId);

			if (keptSecured)
			{
				train.Handles.Power.ApplyState(0, false, false);
				EmergencyBrakeMonitor.Noting(train, EmergencyBrakeCause.Client);
				train.Handles.EmergencyBrake.Apply();
				train.Handles.Reverser.ApplyState(ReverserPosition.Neutral);
			}
			else if (startHeld)
			{
				AiDirector.SecureOnServiceBrake(train);
				keptSecured = true;
			}
			else
			{
				/* Let go before the AI so that SimpleHumanDriverAI sees the train ready to be driven
				   rather than braked. */
				train.Handles.EmergencyBrake.Release();
				train.Handles.Reverser.ApplyState(ReverserPosition.Forwards);
			}
			double takenAsFound = train.CurrentSectionLimit;
			train.CurrentSectionLimit = SignalPassWatch.LimitTakenOver(
				takenAsFound,
				stageAtTakeUp != global::Multiplayer.SignalViolationStage.None);
			train.AI = new SimpleHumanDriverAI(train, double.PositiveInfinity);
			Driving[clientId] = train;
			SignalViolationMonitor.TakeOver(clientId, train, stageAtTakeUp);
			Program.FileSystem.AppendToLogFile(
				"multiplayer: the AI is driving the train of client " + clientId + " from this game, at "
				+ train.FrontCarTrackPosition.ToString("F0") + "m"
				+ (stageAtTakeUp != global::Multiplayer.SignalViolationStage.None
					? ", held for a signal violation (" + stageAtTakeUp + ")."
					: AiDirector.IsStartHeld(clientId)
						? ", kept secured while it stands for its start."
						: keptSecured
							? ", kept secured for the player it is being handed back to."
							: ".")
				+ (takenAsFound == 0
					&& train.CurrentSectionLimit != 0
						? " Its block reads danger with the train in it; that is not a signal it"
						  + " passed, and it carries no limit until the next one."
						: string.Empty));
			MultiplayerTestMetrics.Emit("held_train_driving",
				("operatorId", clientId), ("trackPosition", train.FrontCarTrackPosition), ("keptSecured", keptSecured),
				("emergencyBrake", train.Handles.EmergencyBrake.Driver), ("reverser", train.Handles.Reverser.Driver.ToString()),
				("signalViolationStage", stageAtTakeUp.ToString()),
				("speed", train.CurrentSpeed), ("section", train.CurrentSectionIndex),
				("redTakenAsFound", takenAsFound == 0 && train.CurrentSectionLimit != 0));
			return true;
		}

		/// <summary>
		/// Moves this game's copy of a train to where its owner's last report had it, when the two
		/// differ by more than the tolerance for the reported speed.
		/// </summary>
		private static void PlaceAtLastReport(int clientId, TrainBase train, TrainData report)
		{
			if (report == null || train.Cars == null || train.Cars.Length == 0
				|| train.Cars[0]?.FrontAxle?.Follower == null)
				return;
			double current = train.Cars[0].FrontAxle.Follower.TrackPosition;
			double gap = current - report.Position;
			if (double.IsNaN(gap) || Math.Abs(gap) <= HeldTrainRoster.TakeOverPlaceTolerance(report.Speed))
				return;
			/* The cars are placed without the sound events that moving them would otherwise trigger. */
			using (SoundManager.SoundsBase.SuppressSoundEventsScope())
				train.PlaceCarsFromNetworkPosition(report);
			foreach (CarBase car in train.Cars)
				if (car != null)
					car.CurrentSpeed = report.Speed;
			Program.FileSystem.AppendToLogFile(
				"multiplayer: the train of client " + clientId + " is taken up where its last report has it, "
				+ report.Position.ToString("F1") + " m at " + (report.Speed * 3.6).ToString("F1")
				+ " km/h: this game's copy stood " + gap.ToString("F1") + " m from it.");
			MultiplayerTestMetrics.Emit("held_train_placed_at_last_report",
				("operatorId", clientId), ("copyPosition", current),
				("reportPosition", report.Position), ("reportSpeed", report.Speed), ("offMetres", gap));
		}

		/// <summary>
		/// Puts a train taken up with its doors open into the station it stands at, when it is
		/// within the tolerances of one of that station's stops and the station opens those doors.
		/// </summary>
		private static void TakeUpTheStop(int clientId, TrainBase train)
		{
			RouteStation[] stations = Program.CurrentRoute?.Stations;
			if (train.Station >= 0 || stations == null || train.Cars == null || train.Cars.Length == 0
				|| train.FrontRail != 0)
				return;
			bool left = false, right = false;
			foreach (CarBase car in train.Cars)
				if (car?.Doors != null && car.Doors.Length >= 2)
				{
					left |= car.Doors[0] != null && car.Doors[0].AnticipatedOpen;
					right |= car.Doors[1] != null && car.Doors[1].AnticipatedOpen;
				}
			if (!left && !right)
				return;
			CarBase frontCar = train.Cars[train.CurrentDirection == TrackDirection.Reverse ? train.Cars.Length - 1 : 0];
			if (frontCar?.FrontAxle?.Follower == null)
				return;
			double worldPosition = frontCar.FrontAxle.Follower.TrackPosition - frontCar.FrontAxle.Position + 0.5 * frontCar.Length;
			for (int i = 0; i < stations.Length; i++)
			{
				RouteStation station = stations[i];
				if (station == null || station.Stops == null || station.Stops.Length == 0
					|| !station.StopsHere(train))
					continue;
				if (!(station.OpenLeftDoors && left || station.OpenRightDoors && right))
					continue;
				int stopIndex = station.GetStopIndex(train);
				if (stopIndex < 0 || stopIndex >= station.Stops.Length)
					continue;
				double distance = station.Stops[stopIndex].TrackPosition - worldPosition;
				if (!(distance < station.Stops[stopIndex].BackwardTolerance && -distance < station.Stops[stopIndex].ForwardTolerance))
					continue;
				train.EnterStation(i, 1);
				Program.FileSystem.AppendToLogFile(
					"multiplayer: the train of client " + clientId + " is taken up calling at "
					+ station.Name + " (station " + i + "), where it stands with its doors open: this game's copy of it never came into the station.");
				MultiplayerTestMetrics.Emit("held_train_stop_taken_up",
					("operatorId", clientId), ("stationIndex", i), ("distance", distance), ("left", left), ("right", right));
				return;
			}
		}

		private static void NoteRefusal(int clientId, string reason, TrainBase train)
		{
			if (Refusals.TryGetValue(clientId, out string held) && held == reason)
				return;
			Refusals[clientId] = reason;
			Program.FileSystem.AppendToLogFile(
				"multiplayer: the AI has not taken the train of client " + clientId + " yet: " + reason + ".");
			MultiplayerTestMetrics.Emit("held_train_ai_waiting",
				("operatorId", clientId), ("reason", reason), ("speed", train?.CurrentSpeed ?? 0));
		}

		private static void StopDriving(int clientId)
		{
			if (!Driving.TryGetValue(clientId, out TrainBase train))
				return;
			Driving.Remove(clientId);
			Refusals.Remove(clientId);
			Runs.Remove(clientId);
			/* The game, not the driver, was prompting this one: its own alert ceases with its driving. */
			SignalViolationMonitor.LetGo(clientId);
			SeparationHolds.LetGo(clientId);
			if (train != null && train.State != TrainState.DisposePending && train.State != TrainState.Bogus)
				train.AI = new WebFollowerDriverAI(train, true);
		}

		private static void SendPosition(Connection connection, int clientId, TrainBase train, double elapsed, bool aiDriving, bool securing, bool emitMetric, bool standing = false)
		{
			if (train == null)
				return;
			connection.Clients.TryGetValue(clientId, out AllData client);
			TrainData data = TrainPositionSender.Describe(train, elapsed);
			data.AiDriving = aiDriving;
			if (standing)
				data.EmergencyBrake = true;
			if (securing)
				data.EmergencyBrake = true;
			/* While the AI drives, the stage is this process's own; otherwise it is the owner's last report's. */
			SignalViolationStage stage = aiDriving
				? SignalViolationMonitor.StageOf(clientId)
				: (client?.TrainData?.SignalViolationStage ?? SignalViolationStage.None);
			data.SignalViolationStage = stage;
			if (stage != SignalViolationStage.None)
				data.EmergencyBrake = true;
			if (emitMetric)
				MultiplayerTestMetrics.Emit("held_train_position",
					("operatorId", clientId), ("trackPosition", data.Position), ("speed", data.Speed),
					("powerNotch", data.PowerNotch), ("brakeNotch", data.BrakeNotch), ("emergencyBrake", data.EmergencyBrake),
					("securing", securing), ("signalViolationStage", stage.ToString()));
			/* The colour is carried over from the owner's last report. */
			data.Colour = client?.TrainData?.Colour ?? 0;
			if (client != null)
				client.TrainData = data;
			ConsistChanges.Reported(clientId, data);
			RemoteGhosts.Sample(connection, clientId, data);
			connection.SendData(PacketBuilder.Init()
				.SetType(PacketType.CLIENT_UPDATE_POSITION)
				.AddData(client?.ClientData ?? new ClientData { ID = clientId, Type = ClientType.Operator })
				.AddData(data)
				.Build());
			MultiplayerMotionTrace.Sent(clientId, data);
			HornReporter.Sent(train);
			TrainPositionSender.DoorsReported(train, data);
		}

		/// <summary>
		/// Whether a train's handles and cars are far enough put together for the AI to drive it:
		/// an AI built over a train whose driver car or handles are still mid-load throws from its
		/// constructor, where it is correct to wait until the next frame instead.
		/// </summary>
		internal static bool HandlesReady(TrainBase train)
		{
			return train != null
				&& train.Handles.Power != null
				&& train.Handles.Brake != null
				&& train.Handles.EmergencyBrake != null
				&& train.Handles.Reverser != null
				&& train.Cars != null
				&& train.DriverCar >= 0
				&& train.DriverCar < train.Cars.Length
				&& train.Cars[train.DriverCar] != null;
		}

		private static string NameOf(HeldTrainData data)
		{
			if (!string.IsNullOrEmpty(data.DisplayName))
				return data.DisplayName;
			if (!string.IsNullOrEmpty(data.UserName))
				return data.UserName;
			return "Player" + data.ClientId;
		}

		/// <summary>The display name a client's train was announced under, if any.</summary>
		internal static string DisplayNameOf(int clientId) =>
			Known.TryGetValue(clientId, out var data) && !string.IsNullOrEmpty(data.DisplayName) ? data.DisplayName : null;

		internal static HeldTrainData Announced(int clientId) =>
			Known.TryGetValue(clientId, out var data) ? data : null;

		private sealed class Secured
		{
			/// <summary>The train handed over for an emergency-brake stop.</summary>
			internal TrainBase Train;

			/// <summary>Where on the line the brake went on, for the figures written to the log and the metrics.</summary>
			internal double StartTrackPosition;

			/// <summary>Whether the train has yet been heard to stop, so that the message about it is sent once.</summary>
			internal bool Stopped;
		}

		private sealed class KeptRun
		{
			/// <summary>The timetable's station list for the run, rebuilt when the route's stations or the train's cars change.</summary>
			internal List<TimetableStation> Stations;
			internal RouteStation[] StationsFor;

			/// <summary>Follows the train's run and records its station visits.</summary>
			internal readonly TimetableRunWatch Watch = new TimetableRunWatch();

			/// <summary>The number of cars the station list was built for.</summary>
			internal int Cars = -1;
		}
	}

}
