using System;
using System.Collections.Generic;
using System.Globalization;
using Multiplayer.Data;
using Multiplayer.Diagnostics;
using TrainManager;
using TrainManager.Trains;
using OpenBveApi.FileSystem;
using OpenBveApi.Routes;

namespace OpenBve.Multiplayer
{
	/// <summary>The dispatcher's confirmed connections between tracks, and where they foul Track 0.</summary>
	internal static class TrackConnectionsBook
	{
		private static TrackConnectionsData current;
		private static bool foulingDue;

		internal static TrackConnectionsData Current
		{
			get { return current; }
		}

		internal static List<TrackConnectionData> Connections
		{
			get { return current?.Connections ?? new List<TrackConnectionData>(); }
		}

		internal static bool Known
		{
			get { return current != null; }
		}

		/// <summary>Takes the dispatcher's connections, stores them for every reader, and says so in the log.</summary>
		internal static void Note(TrackConnectionsData data)
		{
			if (data == null) return;
			current = data;
			TrainManagerBase.RailConnections = data.Connections ?? new List<TrackConnectionData>();
			foulingDue = true;
			TrainBase.MultiplayerRailsChanged = delegate(TrainBase train)
			{
				RemoteTrainRails.Emit(Program.Connection?.GetTrainID(train) ?? -1, train, "path");
			};
			Program.FileSystem.AppendToLogFile("multiplayer: the route's confirmed connections between tracks: " + Connections.Count + (Connections.Count == 0 ? "" : " (" + string.Join("; ", Connections.ConvertAll(TrackConnections.Describe)) + ")") + ", for '" + data.RouteFile + "' (" + data.Fingerprint + ").", true);
		}

		/// <summary>Which connection has this id.</summary>
		internal static TrackConnectionData Find(string id)
		{
			return TrackConnections.Find(current?.Connections, id);
		}

		/// <summary>
		/// Measures where the confirmed connections touch Track 0, once the route has been built; waits while Track 0 has not yet been laid.
		/// </summary>
		internal static void Update()
		{
			if (!foulingDue || current == null) return;
			RouteManager2.CurrentRoute route = Program.CurrentRoute;
			if (route?.Tracks == null || !route.Tracks.ContainsKey(0) || route.Tracks[0].Elements == null || route.Tracks[0].Elements.Length == 0) return;
			foulingDue = false;
			RailFouling fouling = Measure(route, current.Connections);
			TrainManagerBase.RailFouling = fouling;
			Program.FileSystem.AppendToLogFile("multiplayer: where the rails of the confirmed connections foul Track 0 (within " + 3.5.ToString("0.0", CultureInfo.InvariantCulture) + " m): " + fouling + ".", true);
			MultiplayerTestMetrics.Emit("track_connections", ("count", Connections.Count), ("ids", string.Join(",", Connections.ConvertAll(c => c.Id))), ("fingerprint", current.Fingerprint ?? string.Empty), ("fouling", fouling.ToString()));
		}

		/// <summary>Forgets a previous game's connections, so that a new game working another route does not act on them.</summary>
		internal static void Reset()
		{
			current = null;
			foulingDue = false;
			TrainManagerBase.RailConnections = null;
			TrainManagerBase.RailFouling = null;
		}

		/// <summary>
		/// Where each confirmed connection's rails lie within 3.5 m of Track 0, probed metre by metre over the connection's extent
		/// and 100 m either side of it.
		/// </summary>
		internal static RailFouling Measure(RouteManager2.CurrentRoute route, List<TrackConnectionData> connections)
		{
			RailFouling fouling = new RailFouling();
			if (connections == null) return fouling;
			TrackFollower onRail0 = new TrackFollower(Program.CurrentHost, null, null) {TrackIndex = 0};
			foreach (TrackConnectionData connection in connections)
			{
				if (TrackConnections.Refusal(connection) != null) continue;
				int[] rails = { connection.FromRail, connection.ToRail, connection.ViaRail };
				for (int i = 0; i < rails.Length; i++)
				{
					int rail = rails[i];
					if (rail <= 0 || !route.Tracks.ContainsKey(rail)) continue;
					TrackFollower onRail = new TrackFollower(Program.CurrentHost, null, null) {TrackIndex = rail};
					double low = TrackConnections.Low(connection) - 100.0, high = TrackConnections.High(connection) + 100.0;
					foreach (RailFouling.Span span in RailFouling.Where(low, high, 1.0, delegate (double position) { return Apart(onRail, onRail0, rail, position); }, 3.5))
						fouling.Add(rail, span.Low, span.High);
				}
			}
			return fouling;
		}

		private static double Apart(TrackFollower onRail, TrackFollower onRail0, int rail, double position)
		{
			if (position < 0.0 || !TrainBase.IsLaidAt(rail, position) || !TrainBase.IsLaidAt(0, position)) return double.NaN;
			onRail.UpdateAbsolute(position, true, false);
			onRail0.UpdateAbsolute(position, true, false);
			return (onRail.WorldPosition - onRail0.WorldPosition).Norm();
		}
	}
}
