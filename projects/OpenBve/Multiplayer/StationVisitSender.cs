using Multiplayer;
using Multiplayer.Data;
using Multiplayer.Diagnostics;

namespace OpenBve.Multiplayer
{
	/// <summary>Sends a station visit the moment it is recorded.</summary>
	internal static class StationVisitSender
	{
		/// <summary>Sends a station visit.</summary>
		/// <param name="connection">The connection.</param>
		/// <param name="trainId">The train's id.</param>
		/// <param name="stationIndex">The route's station index.</param>
		/// <param name="recorded">What happened, as the settlement decides it - "arrived" or "departed".</param>
		/// <param name="unixMs">The moment, in the players' clock.</param>
		internal static void Send(Connection connection, int trainId, int stationIndex, string recorded, long unixMs)
		{
			StationVisitKind kind = TimetableRunTracker.KindOf(recorded);

			if (connection?.Data == null || kind == StationVisitKind.None || stationIndex < 0 || unixMs <= 0)
			{
				return;
			}

			var route = Program.CurrentRoute?.Stations;
			string name = route != null && stationIndex < route.Length ? route[stationIndex].Name ?? string.Empty : string.Empty;

			connection.SendData(PacketBuilder.Init().SetType(PacketType.CLIENT_STATION_VISIT).AddData(new StationVisitData
			{
				TrainId = trainId,
				StationIndex = stationIndex,
				Kind = kind,
				UnixMs = unixMs,
				StationName = name
			}).Build());

			MultiplayerTestMetrics.Emit("station_visit_sent",
				("trainId", trainId), ("stationIndex", stationIndex), ("stationName", name),
				("kind", recorded), ("unixMs", unixMs));
		}
	}
}
