/*
 * Turns a dispatcher's keep-or-leave decision into a HeldTrains.Decide call, which also receives
 * the IDs from DrivingOperatorIds(-1). The held train that Decide returns is then announced.
 */
using Multiplayer;
using Multiplayer.Data;

namespace Server.Multiplayer
{
	/// <summary>Applies a dispatcher's decision on a held train and announces the result.</summary>
	class DispatcherTrainDecisionCommand : ServerCommand
	{
		public DispatcherTrainDecisionCommand(Connection connection) : base(connection) { }

		public override void Invoke(global::Multiplayer.Data.Packet packet)
		{
			PrintInfoAboutPacket(packet);

			if (!Connection.Server.IsValidConnection(Connection))
				return;

			if (Connection.Data.ClientData.Type != ClientType.Dispatcher)
			{
				Program.Logger.Info(string.Format("Non-dispatcher client (ID={0}) tried to decide a held train. Ignoring.", Connection.Data.ClientData.ID));
				return;
			}

			var decision = PacketParser.Init(packet).GetData<TrainDecisionData>();

			if (decision == null)
				return;

			decision.DispatcherName = PlayerName.Attribution(decision.DispatcherName);

			var held = Connection.Server.HeldTrains.Decide(decision.ClientId, decision.Keep, decision.DispatcherName, Connection.Server.DrivingOperatorIds(-1));

			// A null result from Decide ends the command with nothing announced.
			if (held == null)
				return;

			// The announcement comes before ForgetAiTrain, so a disposed train is still announced
			// first.
			Connection.Server.AnnounceHeldTrain(held);

			//A train that is left is forgotten as an AI train
			if (held.State == HeldTrainState.Disposed)
				Connection.Server.ForgetAiTrain(decision.ClientId);
		}
	}
}
