/*
 * Records a client's list of trains it could not load, accepted only from operator and AI-host
 * clients.
 */
namespace Server.Multiplayer {
	using global::Multiplayer;
	using global::Multiplayer.Data;

	internal class ClientUnloadableTrainsCommand : ServerCommand {

		public ClientUnloadableTrainsCommand(Connection connection) : base(connection) { }

		/// <summary>A client's report of the trains it could not load.</summary>
		public override void Invoke(Packet packet) {
			PrintInfoAboutPacket(packet);

			if (!Connection.Server.IsValidConnection(Connection)) {
				return;
			}

			// A missing client data gives null, which fails both comparisons and is dropped.
			ClientType? type = Connection.Data?.ClientData?.Type;
			if (type != ClientType.Operator && type != ClientType.AiHost) {
				return;
			}

			UnloadableTrainsData data = PacketParser.Init(packet).GetData<UnloadableTrainsData>();

			if (data == null) {
				return;
			}

			Connection.Server.NoteUnloadableTrains(Connection.Data.ClientData.ID, data);
		}
	}
}
