/*
 * Lets a dispatcher set the route's track connections. Other client types are logged and ignored,
 * and unparseable packets are dropped.
 */
namespace Server.Multiplayer {
	using global::Multiplayer;
	using global::Multiplayer.Data;

	internal class DispatcherTrackConnectionsCommand : ServerCommand {

		public DispatcherTrackConnectionsCommand(Connection connection) : base(connection) { }

		/// <summary>A dispatcher setting the route's track connections.</summary>
		public override void Invoke(Packet packet) {
			PrintInfoAboutPacket(packet);

			if (!Connection.Server.IsValidConnection(Connection)) {
				return;
			}

			if (Connection.Data.ClientData.Type != ClientType.Dispatcher) {
				Program.Logger.Info($"Non-dispatcher client (ID={Connection.Data.ClientData.ID}) tried to set the route's track connections. Ignoring.");
				return;
			}

			TrackConnectionsData data = PacketParser.Init(packet).GetData<TrackConnectionsData>();

			if (data == null) {
				return;
			}

			// The source is named by connection ID, for example "dispatcher connection 3".
			Connection.Server.SetTrackConnections(data, $"dispatcher connection {Connection.Data.ClientData.ID}");
		}
	}
}
