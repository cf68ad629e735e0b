namespace Server.Multiplayer {
	using global::Multiplayer.Data;

	internal class ClientHandBackFailedCommand : ServerCommand {

		public ClientHandBackFailedCommand(Connection connection) : base(connection) { }

		/// <summary>A client being unable to take a train back under its control.</summary>
		public override void Invoke(Packet packet) {
			PrintInfoAboutPacket(packet);

			// This is the same validity gate as the success path, so a stale connection cannot
			// report a refusal.
			if (!Connection.Server.IsValidConnection(Connection)) {
				return;
			}

			HandBackData refused = PacketParser.Init(packet).GetData<HandBackData>();

			if (refused == null) {
				return;
			}

			// Accepted only from the client the train was promised to, and only while
			// the train is still being returned or forced to it.
			AiOrdersData known = Connection.Server.AiOrders.Get(refused.TrainId);
			if (known.ReturningPlayerId != Connection.Data.ClientData.ID ||
				(!known.ReturnToPlayer && !known.ForceControl)) {
				return;
			}

			// The sender's own ID is passed here, which the check above has already matched to
			// ReturningPlayerId.
			Connection.Server.HandBackRefused(refused.TrainId, Connection.Data.ClientData.ID,
				refused.StationIndex, refused.TrackPosition, refused.StationName);
		}
	}
}
