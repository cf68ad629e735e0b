/*
 * Passes a spawn probe result from an AI-host client to the server. Invalid connections, other
 * client types and packets that do not parse are dropped.
 */
namespace Server.Multiplayer {
	using global::Multiplayer;
	using global::Multiplayer.Data;

	internal class ClientSpawnProbeResultCommand : ServerCommand {

		public ClientSpawnProbeResultCommand(Connection connection) : base(connection) { }

		/// <summary>A spawn watcher reporting the result of a spawn probe.</summary>
		public override void Invoke(Packet packet) {
			PrintInfoAboutPacket(packet);

			if (!Connection.Server.IsValidConnection(Connection)) {
				return;
			}

			// A connection without data or client data compares as not AiHost and is dropped.
			if (Connection.Data?.ClientData?.Type != ClientType.AiHost) {
				return;
			}

			SpawnProbeResultData result = PacketParser.Init(packet).GetData<SpawnProbeResultData>();

			if (result == null) {
				return;
			}

			Connection.Server.NoteSpawnProbeResult(result);
		}
	}
}
