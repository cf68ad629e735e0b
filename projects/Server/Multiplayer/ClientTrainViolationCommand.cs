/*
 * Relays a train violation reported by an operator to every dispatcher connection. The violation
 * is logged and rebuilt into a new packet carrying both the violation and the reporter's client
 * data.
 */
namespace Server.Multiplayer {
	using System;
	using global::Multiplayer;
	using global::Multiplayer.Data;

	internal class ClientTrainViolationCommand : ServerCommand {

		public ClientTrainViolationCommand(Connection connection) : base(connection) {
		}

		public override void Invoke(Packet packet) {
			PrintInfoAboutPacket(packet);

			if (!Connection.Server.IsValidConnection(Connection)) {
				return;
			}

			// Non-operator reports are logged and dropped.
			if (Connection.Data.ClientData.Type != ClientType.Operator) {
				Program.Logger.Info($"Non-operator client (ID={Connection.Data.ClientData.ID}) reported a train violation. Ignoring.");
				return;
			}

			TrainViolationData violation = PacketParser.Init(packet).GetData<TrainViolationData>();

			if (violation == null) {
				return;
			}

			Program.Logger.Info($"Train violation {violation.Kind} by operator (ID={Connection.Data.ClientData.ID}) at {violation.TrackPosition:0.0}m.");

			// The incoming packet is replaced, so each dispatcher receives the reporter's client
			// data after the violation.
			packet = PacketBuilder.Init().SetType(PacketType.CLIENT_TRAIN_VIOLATION)
				.AddData(violation)
				.AddData(Connection.Data.ClientData)
				.Build();

			Connection.Server.ExecuteForEachConnection(delegate (int id, Connection connection) {
				// Connections that have not yet sent their client data are skipped, and only
				// dispatchers are sent the packet.
				if (connection.Data == null || connection.Data.ClientData == null) {
					return;
				}

				if (connection.Data.ClientData.Type != ClientType.Dispatcher) {
					return;
				}

				connection.SendData(packet);
			});
		}
	}
}
