/*
 * Applies a dispatcher order that disables or re-enables the player's train. It acts only when the
 * packet names this client's ID and a player train exists, sets the train's immobilized flag, and
 * shows a red or green message that stays until the train moves.
 */
using Multiplayer;
using Multiplayer.Data;

namespace OpenBve.Multiplayer
{
	internal class DispatcherImmobilizeCommand : ClientCommand
	{
		public DispatcherImmobilizeCommand(Connection connection) : base(connection)
		{
		}
		public override void Invoke(Packet packet)
		{
			ImmobilizeCommandData data = PacketParser.Init(packet).GetData<ImmobilizeCommandData>();
			if (data == null || Connection.Data == null) return;

			// Only act on our own train
			if (data.TargetClientId != Connection.Data.ID) return;

			global::TrainManager.Trains.TrainBase train = global::TrainManager.TrainManagerBase.PlayerTrain;
			if (train == null) return;

			// A repeated order with the same state changes nothing, so no duplicate message
			// appears.
			if (train.MultiplayerImmobilized == data.Immobilized)
				return;

			train.MultiplayerImmobilized = data.Immobilized;

			if (data.Immobilized)
			{
				MultiplayerMessages.ShowUntilMoving("Your train is currently disabled by the dispatcher", OpenBveApi.Colors.MessageColor.Red);
				return;
			}

			// Re-enabled: traction stays off until a power handle left on is returned to off.
			train.MultiplayerAwaitingNeutral = train.Handles.Power.Driver != 0;

			// Example: re-enabled with the power handle at notch 3 gives true and the handle
			// instruction; notch 0 gives false and the plain re-enabled message.
			if (train.MultiplayerAwaitingNeutral)
			{
				MultiplayerMessages.ShowUntilMoving("Train re-enabled - return the power handle to off to regain traction.",
					OpenBveApi.Colors.MessageColor.Green);
			}
			else
			{
				MultiplayerMessages.ShowUntilMovingOrFor("Your train has been re-enabled by the dispatcher", OpenBveApi.Colors.MessageColor.Green);
			}
		}
	}
}
