/*
 * Stores an AI-host client's catalogue of the trains it holds. Invalid connections, other client
 * types and unparseable packets are dropped.
 */
namespace Server.Multiplayer {
	using global::Multiplayer;
	using global::Multiplayer.Data;

	internal class ClientTrainCatalogueCommand : ServerCommand {

		public ClientTrainCatalogueCommand(Connection connection) : base(connection) { }

		/// <summary>A spawn watcher's catalogue of the trains it holds.</summary>
		public override void Invoke(Packet packet) {
			PrintInfoAboutPacket(packet);

			if (!Connection.Server.IsValidConnection(Connection)) {
				return;
			}

			if (Connection.Data?.ClientData?.Type != ClientType.AiHost) {
				return;
			}

			TrainCatalogueData catalogue = PacketParser.Init(packet).GetData<TrainCatalogueData>();

			if (catalogue == null) {
				return;
			}

			// The catalogue is recorded against the sending client's ID.
			Connection.Server.NoteTrainCatalogue(catalogue, Connection.Data.ClientData.ID);
		}
	}
}
