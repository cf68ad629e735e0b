/*
 * Handles a client's report that it has taken back a secured train. If the sender is the player
 * the orders name as returning, it logs the hand-back, completes the automatic reclaim with the
 * client's reported data, and then disposes of the server's held train under that player's name.
 */
namespace Server.Multiplayer {
	using global::Multiplayer.Data;

	internal class ClientHandBackDoneCommand : ServerCommand {

		public ClientHandBackDoneCommand(Connection connection) : base(connection) { }

		/// <summary>A client reporting a secured train has been taken back by its player.</summary>
		public override void Invoke(Packet packet) {
			PrintInfoAboutPacket(packet);

			if (!Connection.Server.IsValidConnection(Connection)) {
				return;
			}

			HandBackData handBack = PacketParser.Init(packet).GetData<HandBackData>();

			if (handBack == null) {
				return;
			}

			// Accepted only from the client the train was promised to.
			AiOrdersData known = Connection.Server.AiOrders.Get(handBack.TrainId);
			// A report from any other client is dropped without a log line.
			if (known.ReturningPlayerId != Connection.Data.ClientData.ID) {
				return;
			}

			// The report is still accepted when neither Return Control nor forced control is set.
			// The log then notes that the offer was being called off.
			Program.Logger.Info($"[AiOrders] Train ID={handBack.TrainId} taken back by its player, now client {known.ReturningPlayerId}, " +
				$"{Server.HandBackPlace(handBack.StationIndex, handBack.TrackPosition)} on rail {handBack.RailIndex}" +
				(known.ForceControl ? ", its control forced to them" : string.Empty) +
				(known.ReturnToPlayer || known.ForceControl ? string.Empty : ", as the offer was being called off"));

			Connection.Server.CompleteAutoReclaim(handBack.TrainId, handBack);
			Connection.Server.DisposeHeldTrain(handBack.TrainId, known.ReturningPlayerName);
		}
	}
}
