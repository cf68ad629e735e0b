using System;
using System.Collections.Generic;
using System.Globalization;
using Multiplayer.Data;
using OpenBveApi.Trains;
using RouteManager2;
using RouteManager2.SignalManager;
using RouteManager2.Stations;
using RouteManager2.Tracks;
using TrainManager;
using TrainManager.Car;
using TrainManager.Trains;
using Path = OpenBveApi.Path;

namespace OpenBve.Multiplayer
{
	/// <summary>
	/// Answers the server's questions about whether a train may be put at a place, on the game
	/// that drives the computer-run trains, and tells the server which trains this game has
	/// installed and how long they are.
	/// </summary>
	internal static class SpawnPlacement
	{
		/// <summary>
		/// The installed trains, and their measured lengths in the same order, as last reported
		/// to the server.
		/// </summary>
		private static List<string> reportedCatalogue;
		private static List<double> reportedLengths;

		/// <summary>
		/// The last report sent, kept for the station the players join at.
		/// </summary>
		private static TrainCatalogueData reportedSetDown;

		/// <summary>
		/// Seconds since this game last looked whether a train not yet measured can now be measured.
		/// </summary>
		private static double sinceLengthsLooked;
		private const double LengthsLookSeconds = 10.0;

		/// <summary>
		/// Answers a spawn probe, if this game is the one that drives the computer-run trains.
		/// Always answers once it gets that far, with a refusal if the place could not be checked.
		/// </summary>
		internal static void Answer(SpawnProbeData probe)
		{
			Connection connection = Program.Connection;
			if (probe == null || connection == null)
			{
				return;
			}

			// A game that is not the AI host does not act on such a question.
			if (!Program.MultiplayerAiHostMode)
			{
				Program.FileSystem.AppendToLogFile("multiplayer: a spawn probe reached a game that is not the AI host; ignored.", true);
				return;
			}

			SpawnProbeResultData result;
			try
			{
				result = Decide(probe);
				result.Seen = SeenTrainIds();
				result.Unloadable = UnloadableTrains(connection);
			}
			catch (Exception ex)
			{
				result = SpawnRules.Refused("the server's own game could not check the place (" + ex.GetType().Name + ": " + ex.Message + ").");
				result.Seen = new List<int>();
				result.Unloadable = new List<SpawnUnloadableTrain>();
			}

			// Tells the server which question this answers.
			result.ProbeId = probe.ProbeId;

			try
			{
				Program.FileSystem.AppendToLogFile("multiplayer: spawn probe " + probe.ProbeId + " for '" + DispatcherText.Reason(probe.TrainFolder) + "'"
					+ (probe.ForPlayer ? " (a player's start)" : string.Empty)
					+ " at " + DispatcherText.Reason(SpawnPlaces.Describe(probe.LocationKind, probe.StationIndex, probe.StationName, probe.TrackPosition, probe.SignalSection))
					+ " on rail " + probe.RailIndex + ": "
					+ (result.Clear
						? "clear at " + result.Position.ToString("0.0", CultureInfo.InvariantCulture) + " m over " + result.ConsistLength.ToString("0.0", CultureInfo.InvariantCulture) + " m, front at " + result.Front.ToString("0.0", CultureInfo.InvariantCulture) + " m"
						: (result.Impossible ? "impossible -- " : "refused -- ") + result.Reason)
					+ " (" + result.Seen.Count + " train(s) measured, " + result.Unloadable.Count + " this game cannot load)", true);

				connection.SendData(PacketBuilder.Init().SetType(PacketType.CLIENT_SPAWN_PROBE_RESULT).AddData(result).Build());
			}
			catch (Exception ex)
			{
				Program.FileSystem.AppendToLogFile("multiplayer: spawn probe " + probe.ProbeId + " could not be answered: " + ex.Message, true);
			}
		}

		/// <summary>
		/// Sends the server the trains installed in this game's multiplayer folder that some train
		/// plugin can load, with their measured lengths and the station the players join at.
		/// Only on the AI host.
		/// </summary>
		internal static void ReportTrainCatalogue()
		{
			Connection connection = Program.Connection;
			if (connection == null || !Program.MultiplayerAiHostMode)
			{
				return;
			}

			TrainCatalogueData data = new TrainCatalogueData();

			// The station the players join at.
			RouteManager2.CurrentRoute route = Program.CurrentRoute;
			int set = route == null ? -1 : route.PlayerFirstStationIndex;
			if (route != null && route.Stations != null && set >= 0 && set < route.Stations.Length)
			{
				data.SetDownStationIndex = set;
				data.SetDownStationName = route.Stations[set].Name ?? string.Empty;
			}
			int skipped = 0;

			foreach (string folder in MultiplayerTrainCache.InstalledTrainFolders())
			{
				// A folder that no train plugin will load is left out.
				string path = Path.CombineDirectory(Program.FileSystem.TrainMultiplayerDirectory, folder);
				if (AnyPluginCanLoad(path))
				{
					data.Folders.Add(folder);
				}
				else
				{
					skipped++;
				}
			}
			data.Lengths = MeasuredLengths(data.Folders);
			reportedCatalogue = new List<string>(data.Folders);
			reportedLengths = new List<double>(data.Lengths);
			reportedSetDown = data;
			Program.FileSystem.AppendToLogFile("OBND_MP_AI_HOST: reporting " + data.Folders.Count + " installed train(s) to the server" + (skipped == 0 ? "" : "; " + skipped + " folder(s) no train plugin can load were left out") + (data.SetDownStationIndex >= 0 ? ", and that players join at station " + data.SetDownStationIndex + " (" + data.SetDownStationName + ")." : "."), true);

			connection.SendData(PacketBuilder.Init().SetType(PacketType.CLIENT_TRAIN_CATALOGUE).AddData(data).Build());
		}

		/// <summary>
		/// Every few seconds, looks whether a train reported with no length can now be measured,
		/// and if so sends the catalogue again with the new lengths.
		/// </summary>
		internal static void Update(double realTimeElapsed)
		{
			if (!Program.MultiplayerAiHostMode || reportedCatalogue == null || reportedLengths == null)
			{
				return;
			}

			sinceLengthsLooked += realTimeElapsed;
			if (sinceLengthsLooked < LengthsLookSeconds)
			{
				return;
			}
			sinceLengthsLooked = 0.0;

			// Nothing can have changed if everything has been measured already.
			if (!reportedLengths.Contains(0.0))
			{
				return;
			}

			List<double> measured = MeasuredLengths(reportedCatalogue);
			bool changed = false;
			for (int i = 0; i < measured.Count && i < reportedLengths.Count; i++)
			{
				if (reportedLengths[i] <= 0.0 && measured[i] > 0.0)
				{
					changed = true;
				}
			}
			if (!changed)
			{
				return;
			}

			Connection connection = Program.Connection;
			if (connection == null)
			{
				return;
			}
			TrainCatalogueData data = new TrainCatalogueData
			{
				Folders = new List<string>(reportedCatalogue),
				Lengths = measured,
				SetDownStationIndex = reportedSetDown == null ? -1 : reportedSetDown.SetDownStationIndex,
				SetDownStationName = reportedSetDown == null ? null : reportedSetDown.SetDownStationName
			};
			reportedLengths = new List<double>(measured);
			Program.FileSystem.AppendToLogFile("OBND_MP_AI_HOST: reporting the trains again, now that " + measured.FindAll(length => length > 0.0).Count + " of " + measured.Count + " can be measured.", true);

			try
			{
				connection.SendData(PacketBuilder.Init().SetType(PacketType.CLIENT_TRAIN_CATALOGUE).AddData(data).Build());
			}
			catch (Exception ex)
			{
				Program.FileSystem.AppendToLogFile("OBND_MP_AI_HOST: the train lengths could not be reported: " + ex.Message, true);
			}
		}

		/// <summary>
		/// The length of every train in the list, in its order: measured from a ready cached copy,
		/// or else from a copy in the world, and zero where neither can be measured.
		/// </summary>
		private static List<double> MeasuredLengths(List<string> folders)
		{
			List<double> lengths = new List<double>(folders.Count);
			foreach (string folder in folders)
			{
				string key = MultiplayerTrainCache.KeyFromRelativeName(folder);
				TrainBase found = null;
				MultiplayerTrainCache.TryInspectReady(key, train => found = train);
				if (!Measurable(found))
				{
					found = InTheWorld(key);
				}
				double length = Measurable(found) ? Measure(found).Length : 0.0;
				lengths.Add(SpawnRules.IsFinite(length) && length > 0.0 ? length : 0.0);
			}
			return lengths;
		}

		/// <summary>
		/// Whether some train-loading plugin in this game would load the folder.
		/// </summary>
		private static bool AnyPluginCanLoad(string trainFolder)
		{
			if (Program.CurrentHost == null || Program.CurrentHost.Plugins == null)
			{
				return false;
			}
			for (int i = 0; i < Program.CurrentHost.Plugins.Length; i++)
			{
				if (Program.CurrentHost.Plugins[i].Train != null && Program.CurrentHost.Plugins[i].Train.CanLoadTrain(trainFolder))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// The answer to a probe: the rail and the place are checked first, then the train is
		/// found, and then the place is checked against it.
		/// </summary>
		private static SpawnProbeResultData Decide(SpawnProbeData probe)
		{
			string refusal = SpawnRules.RailRefusal(probe.RailIndex) ?? SpawnRules.KindRailRefusal(probe.LocationKind, probe.RailIndex, probe.ForPlayer);
			if (refusal != null)
			{
				return SpawnRules.Impossible(refusal);
			}

			RouteManager2.CurrentRoute route = Program.CurrentRoute;
			bool permanent;
			refusal = PlaceRefusal(probe, route, out permanent);
			if (refusal != null)
			{
				return permanent ? SpawnRules.Impossible(refusal) : SpawnRules.Refused(refusal);
			}

			string consistRefusal;
			bool never;
			TrainBase consist = ConsistFor(probe.TrainFolder, out consistRefusal, out never);
			if (consist == null)
			{
				return never ? SpawnRules.Impossible(consistRefusal) : SpawnRules.Refused(consistRefusal);
			}

			return Check(probe, route, consist, null);
		}

		/// <summary>
		/// Whether this game's own train may be put at the place a launch command names. The own
		/// train is the one measured and is not counted against the place.
		/// </summary>
		internal static SpawnProbeResultData CheckLaunch(global::Multiplayer.LaunchCommandData launch, TrainBase own)
		{
			SpawnProbeData probe = new SpawnProbeData
			{
				StationIndex = launch.StationIndex,
				StationName = launch.StationName ?? string.Empty,
				RailIndex = launch.RailIndex,
				LocationKind = launch.PlaceKind,
				TrackPosition = launch.TrackPosition,
				SignalSection = launch.SignalSection,
				// Judged the same way as a player's own start.
				ForPlayer = true
			};
			try
			{
				string refusal = SpawnRules.RailRefusal(probe.RailIndex) ?? SpawnRules.KindRailRefusal(probe.LocationKind, probe.RailIndex, true);
				if (refusal != null)
				{
					return SpawnRules.Impossible(refusal);
				}

				RouteManager2.CurrentRoute route = Program.CurrentRoute;
				bool permanent;
				refusal = PlaceRefusal(probe, route, out permanent);
				if (refusal != null)
				{
					return permanent ? SpawnRules.Impossible(refusal) : SpawnRules.Refused(refusal);
				}

				if (!Measurable(own))
				{
					return SpawnRules.Refused("this game's own train is not loaded yet.");
				}
				return Check(probe, route, own, own);
			}
			catch (Exception ex)
			{
				return SpawnRules.Refused("this game could not check the place (" + ex.GetType().Name + ": " + ex.Message + ").");
			}
		}

		/// <summary>
		/// Whether the place itself could hold a train on this game's route, whatever train is
		/// asked about. <paramref name="permanent"/> tells whether a refusal can never change.
		/// </summary>
		private static string PlaceRefusal(SpawnProbeData probe, RouteManager2.CurrentRoute route, out bool permanent)
		{
			permanent = true;
			switch (probe.LocationKind)
			{
				case SpawnLocationKind.Station:
					// A station is checked by index and by name (see StationRefusal).
					RouteManager2.Stations.RouteStation[] stations = route == null ? null : route.Stations;
					int count = stations == null ? 0 : stations.Length;
					bool have = probe.StationIndex >= 0 && probe.StationIndex < count;
					string gone = SpawnRules.StationRefusal(probe.StationIndex, count, probe.StationName, have ? stations[probe.StationIndex].Name : string.Empty);
					if (gone != null)
					{
						permanent = SpawnRules.StationRefusalIsPermanent(count);
						return gone;
					}
					return SpawnRules.SetDownRefusal(probe.StationIndex, route.PlayerFirstStationIndex, stations[probe.StationIndex].Name);
				case SpawnLocationKind.TrackPosition:
					// Anywhere on the line: only a missing route refuses it, and only for now.
					if (route == null || route.Sections == null || route.Stations == null)
					{
						permanent = false;
						return "the game answering this has no route loaded, so it has no track to put a train on.";
					}
					return null;
				case SpawnLocationKind.Signal:
					Section[] sections = route == null ? null : route.Sections;
					int sectionCount = sections == null ? 0 : sections.Length;
					bool have2 = probe.SignalSection >= 0 && probe.SignalSection < sectionCount && sections[probe.SignalSection] != null;
					string refused = SpawnRules.SignalRefusal(probe.SignalSection, sectionCount, have2 && !sections[probe.SignalSection].Invisible, have2 ? sections[probe.SignalSection].TrackPosition : double.NaN, probe.TrackPosition);
					permanent = SpawnRules.SignalRefusalIsPermanent(sectionCount);
					return refused;
				default:
					return "this game does not know that kind of place, so it cannot put a train there.";
			}
		}

		private static SpawnProbeResultData Check(SpawnProbeData probe, RouteManager2.CurrentRoute route, TrainBase consist, TrainBase exempt)
		{
			SpawnTrack track = TrackOf(route, probe.RailIndex, probe.LocationKind == SpawnLocationKind.TrackPosition ? probe.TrackPosition : double.NaN);
			switch (probe.LocationKind)
			{
				case SpawnLocationKind.Station:
					return At(probe, route, route.Stations[probe.StationIndex], consist, track, exempt);
				case SpawnLocationKind.Signal:
					// The front of the train is put ahead of the section's own marker.
					return SpawnRules.PlaceAt(probe.RailIndex,
						SpawnRules.FrontBeforeSignal(route.Sections[probe.SignalSection].TrackPosition),
						Measure(consist), track, SectionsOf(route, exempt), OnTheRailway(exempt), false);
				default:
					return SpawnRules.PlaceAt(probe.RailIndex, probe.TrackPosition, Measure(consist), track, SectionsOf(route, exempt), OnTheRailway(exempt), probe.RunsDown);
			}
		}

		/// <summary>
		/// The check for a platform: the train's front is put at this game's own stop for it, and
		/// checked against the sections, the trains on the railway and the rail's buffer stops.
		/// <paramref name="exempt"/> is not counted against the place.
		/// </summary>
		private static SpawnProbeResultData At(SpawnProbeData probe, RouteManager2.CurrentRoute route, RouteManager2.Stations.RouteStation station, TrainBase consist, SpawnTrack track, TrainBase exempt)
		{
			// A station where the service does not call is refused, except for a player's own start.
			string notCalled = probe.ForPlayer ? null : SpawnRules.CallRefusal(SpawnRules.AiTrainCallsAt(station.StopMode), station.Name);
			if (notCalled != null)
			{
				return SpawnRules.Impossible(notCalled);
			}

			int stop = station.Stops == null || station.Stops.Length == 0 ? -1 : station.GetStopIndex(consist);
			string refusal = SpawnRules.StopRefusal(stop, station.Name, consist.NumberOfCars);
			if (refusal != null)
			{
				return SpawnRules.Impossible(refusal);
			}
			return SpawnRules.Place(probe.RailIndex, station.Stops[stop].TrackPosition, Measure(consist), SectionsOf(route, exempt), OnTheRailway(exempt), BufferStopsOn(route, probe.RailIndex),
				track.SetDownZone, track.SetDownStationName);
		}

		/// <summary>
		/// This game's answer about the rail: whether it exists, where it starts and ends, its
		/// buffer stops, and where the players are put when they join.
		/// </summary>
		/// <param name="at">
		/// When given, the run of the rail around this position is looked up
		/// (<see cref="RouteRails.TryGetRun"/>).
		/// </param>
		private static SpawnTrack TrackOf(RouteManager2.CurrentRoute route, int railIndex, double at = double.NaN)
		{
			SpawnTrack track = new SpawnTrack { Start = 0.0, End = double.NaN, Buffers = BufferStopsOn(route, railIndex) };
			OpenBveApi.Routes.Track rail;
			if (route != null && route.Tracks != null && route.Tracks.TryGetValue(railIndex, out rail) && rail != null && rail.Elements != null && rail.Elements.Length != 0)
			{
				track.Start = Math.Min(0.0, rail.Elements[0].StartingTrackPosition);
				track.End = rail.Elements[rail.Elements.Length - 1].StartingTrackPosition + route.BlockLength;
				track.RailExists = true;
				int line = route == null ? -1 : route.PlayerFirstStationIndex;
				if (railIndex != 0 && RouteRails.TryGetRun(route, railIndex, at, out double runFrom, out double runTo))
				{
					track.RunFrom = runFrom;
					track.RunTo = runTo;
				}

				// Where the game will put the players when they join: only on the main line and
				// only at the station the players start at (see SpawnRules.TrySetDownZone).
				if (railIndex == 0 && route != null && route.Stations != null && line >= 0 && line < route.Stations.Length
					&& route.Stations[line].Stops != null)
				{
					List<double> stops = new List<double>();
					foreach (StationStop stop in route.Stations[line].Stops)
					{
						stops.Add(stop.TrackPosition);
					}
					SpawnFootprint zone = default(SpawnFootprint);
					if (SpawnRules.TrySetDownZone(stops, track.Buffers, out zone))
					{
						track.SetDownZone = zone;
						track.SetDownStationName = route.Stations[line].Name;
					}
				}
			}
			return track;
		}

		/// <summary>
		/// Where the rail's buffer stops are, in this game's own measure.
		/// </summary>
		private static List<double> BufferStopsOn(RouteManager2.CurrentRoute route, int railIndex)
		{
			List<double> stops = new List<double>();
			if (route == null || route.BufferTrackPositions == null)
			{
				return stops;
			}
			foreach (BufferStop stop in route.BufferTrackPositions)
			{
				if (stop != null && stop.TrackIndex == railIndex)
				{
					stops.Add(stop.TrackPosition);
				}
			}
			return stops;
		}

		/// <summary>
		/// A train for the check: a ready copy from the cache, or else one in the world. Where
		/// there is none, the refusal says why, and <paramref name="never"/> whether it can never
		/// be had; a train not yet loaded is put at the head of the preload queue.
		/// </summary>
		private static TrainBase ConsistFor(string trainFolder, out string refusal, out bool never)
		{
			refusal = null;
			never = false;

			string path = SpawnTrainFolder.PathUnder(Program.FileSystem.TrainMultiplayerDirectory, trainFolder, out string key, out refusal);
			if (path == null)
			{
				never = true;
				return null;
			}

			TrainBase found = null;
			MultiplayerTrainCache.TryInspectReady(key, train => found = train);
			if (Measurable(found))
			{
				NoteLoaded(key);
				return found;
			}

			found = InTheWorld(key);
			if (Measurable(found))
			{
				NoteLoaded(key);
				return found;
			}

			if (!System.IO.Directory.Exists(path))
			{
				never = true;
				refusal = "the game that would drive it has no train '" + key + "' installed.";
				return null;
			}
			if (!AnyPluginCanLoad(path))
			{
				never = true;
				refusal = "no train plugin in the game that would drive it will load '" + key + "'.";
				return null;
			}
			if (CannotLoad(key))
			{
				never = true;
				refusal = "the game that would drive it tried to load '" + key + "' and could not.";
				return null;
			}
			if (WaitingToRetry(key))
			{
				refusal = "the game that would drive it failed to load '" + key + "', and will try again shortly.";
				return null;
			}

			// Starts the load if none has; the probe is asked again until the train arrives.
			MultiplayerTrainCache.TopUpPreloadPool(key, 2);
			refusal = "the game that would drive it has not loaded '" + key + "' yet; try again in a moment.";
			return null;
		}

		/// <summary>
		/// The clock, in seconds, that load failures are recorded against.
		/// </summary>
		private static double LoadClockSeconds
		{
			get { return DateTime.UtcNow.Ticks / 1e7; }
		}

		/// <summary>
		/// Records that a train could not be loaded.
		/// </summary>
		internal static void NoteTrainFailedToLoad(string cacheKey, TrainLoadFailureKind kind)
		{
			if (string.IsNullOrEmpty(cacheKey))
			{
				return;
			}
			lock (failedToLoad)
			{
				failedToLoad.Failed(cacheKey.ToLowerInvariant(), kind, null, LoadClockSeconds);
			}
		}

		/// <summary>
		/// Whether the train is one this game has failed to load for good.
		/// </summary>
		private static bool CannotLoad(string cacheKey)
		{
			lock (failedToLoad)
			{
				return failedToLoad.CannotLoad(cacheKey.ToLowerInvariant());
			}
		}

		/// <summary>
		/// Whether a failed load of the train is waiting to be retried.
		/// </summary>
		private static bool WaitingToRetry(string cacheKey)
		{
			lock (failedToLoad)
			{
				string key = cacheKey.ToLowerInvariant();
				return failedToLoad.IsWaiting(key, LoadClockSeconds);
			}
		}

		/// <summary>
		/// Records that the train has been found loaded.
		/// </summary>
		private static void NoteLoaded(string cacheKey)
		{
			lock (failedToLoad)
			{
				failedToLoad.Loaded(cacheKey.ToLowerInvariant());
			}
		}

		private static bool Measurable(TrainBase train)
		{
			return train != null && train.Cars != null && train.Cars.Length != 0 && train.Cars[0] != null
				&& train.State != TrainState.Disposed && train.State != TrainState.Pending;
		}

		/// <summary>
		/// A train this game has in the world for the key: the player's own train, matched by its
		/// folder, or a loaded train matched by its cache key or its folder.
		/// </summary>
		private static TrainBase InTheWorld(string key)
		{
			TrainBase own = TrainManagerBase.PlayerTrain;
			if (Measurable(own) && string.Equals(MultiplayerTrainCache.KeyFromFullPath(own.TrainFolder), key, StringComparison.OrdinalIgnoreCase))
			{
				return own;
			}
			foreach (TrainBase train in LoadedTrains())
			{
				if (Measurable(train) && (string.Equals(train.MultiplayerCacheKey, key, StringComparison.OrdinalIgnoreCase)
					|| string.Equals(MultiplayerTrainCache.KeyFromFullPath(train.TrainFolder), key, StringComparison.OrdinalIgnoreCase)))
				{
					return train;
				}
			}
			return null;
		}

		private static SpawnConsist Measure(TrainBase train)
		{
			List<double> lengths = new List<double>(train.Cars.Length);
			List<double> couplings = new List<double>(train.Cars.Length);
			for (int i = 0; i < train.Cars.Length; i++)
			{
				global::TrainManager.Car.CarBase car = train.Cars[i];
				lengths.Add(car == null ? 0.0 : car.Length);
				couplings.Add(car == null || car.Coupler == null ? 0.0 : 0.5 * (car.Coupler.MinimumDistanceBetweenCars + car.Coupler.MaximumDistanceBetweenCars));
			}
			// Measured with the front axle of the first car and the rear axle of the last.
			global::TrainManager.Car.CarBase rear = train.Cars[train.Cars.Length - 1];
			return SpawnConsist.Measure(lengths, couplings,
				train.Cars[0].FrontAxle.Position,
				rear == null || rear.RearAxle == null ? double.NaN : rear.RearAxle.Position);
		}

		/// <summary>
		/// Every signalling section, with the first train on it other than
		/// <paramref name="exempt"/>.
		/// </summary>
		internal static List<SpawnSection> SectionsOf(RouteManager2.CurrentRoute route, TrainBase exempt)
		{
			List<SpawnSection> sections = new List<SpawnSection>();
			if (route == null || route.Sections == null)
			{
				return sections;
			}
			for (int i = 0; i < route.Sections.Length; i++)
			{
				Section section = route.Sections[i];
				if (section == null)
				{
					continue;
				}
				sections.Add(new SpawnSection { Index = i, TrackPosition = section.TrackPosition, OccupiedBy = FirstTrainIn(section, exempt) });
			}
			return sections;
		}

		private static string FirstTrainIn(Section section, TrainBase exempt)
		{
			if (section.Trains == null)
			{
				return null;
			}
			foreach (OpenBveApi.Trains.AbstractTrain train in section.Trains)
			{
				if (train != null && !IsScaffolding(train) && !ReferenceEquals(train, exempt))
				{
					return NameOf(train);
				}
			}
			return null;
		}

		/// <summary>
		/// On the AI host, its own player train counts for nothing in the checks.
		/// </summary>
		internal static bool IsScaffolding(OpenBveApi.Trains.AbstractTrain train)
		{
			return Program.MultiplayerAiHostMode && (train is global::TrainManager.Trains.TrainBase own) && own.IsPlayerTrain;
		}

		/// <summary>
		/// Whether a train is actually on the railway and counts in the checks.
		/// </summary>
		internal static bool IsOnTheRailway(TrainBase train)
		{
			return train != null && train.State == TrainState.Available && Measurable(train) && !IsScaffolding(train)
				&& (train.Type != TrainType.AiStatic || train.MultiplayerPlacedFromNetwork);
		}

		/// <summary>
		/// The connection's ids of the trains on the railway in this game.
		/// </summary>
		private static List<int> SeenTrainIds()
		{
			List<int> seen = new List<int>();
			Connection connection = Program.Connection;
			if (connection == null)
			{
				return seen;
			}
			foreach (TrainBase train in LoadedTrains())
			{
				if (!IsOnTheRailway(train))
				{
					continue;
				}
				int id = connection.GetTrainID(train);
				if (id >= 0 && !seen.Contains(id))
				{
					seen.Add(id);
				}
			}
			return seen;
		}

		/// <summary>
		/// The trains this game could not load, with the reason, copied from the connection.
		/// </summary>
		private static List<SpawnUnloadableTrain> UnloadableTrains(Connection connection)
		{
			List<SpawnUnloadableTrain> unloadable = new List<SpawnUnloadableTrain>();
			foreach (KeyValuePair<int, string> entry in connection.UnloadableTrains)
			{
				unloadable.Add(new SpawnUnloadableTrain { TrainId = entry.Key, Reason = entry.Value });
			}
			return unloadable;
		}

		/// <summary>
		/// Every train on the railway other than <paramref name="exempt"/>, with its rails, its
		/// footprint and its speed.
		/// </summary>
		private static List<SpawnOccupant> OnTheRailway(TrainBase exempt)
		{
			List<SpawnOccupant> occupants = new List<SpawnOccupant>();
			foreach (TrainBase train in LoadedTrains())
			{
				if (!IsOnTheRailway(train) || ReferenceEquals(train, exempt))
				{
					continue;
				}
				// A train following reported states is taken as last reported (see
				// SpawnRules.AsLastReported).
				SpawnOccupant occupant = new SpawnOccupant
				{
					Name = NameOf(train),
					RailIndex = train.FrontRail,
					RearRailIndex = train.RearRail == train.FrontRail ? (int?)null : train.RearRail,
					Footprint = SpawnFootprint.Spanning(CarEnds(train)),
					Speed = train.Cars[0].CurrentSpeed
				};
				if (train.AI is WebFollowerDriverAI schedule && schedule.HasReport)
				{
					occupant = SpawnRules.AsLastReported(occupant, schedule.LastReportedSpeed, schedule.SecondsSinceLastReport);
				}
				occupants.Add(occupant);
			}
			return occupants;
		}

		/// <summary>
		/// Where each car's ends are along the track, read off its front axle.
		/// </summary>
		internal static IEnumerable<double> CarEnds(TrainBase train)
		{
			foreach (global::TrainManager.Car.CarBase car in train.Cars)
			{
				if (car != null)
				{
					double centre = car.FrontAxle.Follower.TrackPosition - car.FrontAxle.Position;
					yield return centre - 0.5 * car.Length;
					yield return centre + 0.5 * car.Length;
				}
			}
		}

		/// <summary>
		/// A copy of the train manager's list of trains, taken under its lock.
		/// </summary>
		internal static List<TrainBase> LoadedTrains()
		{
			if (Program.TrainManager == null || Program.TrainManager.Trains == null)
			{
				return new List<TrainBase>();
			}
			lock (Program.TrainManager.TrainsLock)
			{
				return new List<TrainBase>(Program.TrainManager.Trains);
			}
		}

		internal static string NameOf(OpenBveApi.Trains.AbstractTrain train)
		{
			if (train is RouteManager2.SignalManager.RemoteTrainGhost ghost)
			{
				// The driver's name where it is known.
				string name = RemoteGhosts.NameOf(ghost.OwnerClientId);
				return string.IsNullOrWhiteSpace(name) ? "a train" : name;
			}
			if (!(train is TrainBase own))
			{
				return "a train";
			}
			if (own.IsPlayerTrain)
			{
				return "the game's own train";
			}
			global::Multiplayer.AllData data = Program.Connection == null ? null : Program.Connection.GetTrainData(own);
			string user = data == null || data.OperatorData == null ? null : data.OperatorData.UserName;
			return string.IsNullOrWhiteSpace(user) ? "a train" : user;
		}

		/// <summary>
		/// The trains this game failed to load, against <see cref="LoadClockSeconds"/>.
		/// </summary>
		private static readonly TrainLoadFailureBook<string> failedToLoad = new TrainLoadFailureBook<string>();
	}
}
