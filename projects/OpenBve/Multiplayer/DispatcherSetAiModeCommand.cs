namespace OpenBve.Multiplayer
{
    /// <summary>
    /// Turns this train's AI driving off or back on at the dispatcher's word.
    /// </summary>
    internal class DispatcherSetAiModeCommand : ClientCommand
    {
        public DispatcherSetAiModeCommand(Connection connection) : base(connection)
        {
        }

        public override void Invoke(global::Multiplayer.Data.Packet packet)
        {
            global::Multiplayer.AiModeCommandData data = global::Multiplayer.Data.PacketParser.Init(packet).GetData<global::Multiplayer.AiModeCommandData>();
            // Without our own ID the target can't be matched, so the command is dropped.
            if (data == null || Connection.Data == null)
            {
                return;
            }
            if (data.TargetClientId != Connection.Data.ID)
            {
                return;
            }

            // The command says the AI *enable* state; the game's gate wants the
            // opposite sense, so invert it once here rather than everywhere.
            bool disabled = !data.Enabled;
            if (MultiplayerAiGate.DisabledByDispatcher == disabled)
            {
                return; // nothing changed - don't announce the same state twice
            }
            MultiplayerAiGate.DisabledByDispatcher = disabled;

            if (disabled)
            {
                // Switching AI off clears the player train's driver program.
                global::TrainManager.Trains.TrainBase playerTrain = global::TrainManager.TrainManagerBase.PlayerTrain;
                // Clearing the driver program stops AI that is already running; the gate alone
                // would leave it in charge.
                if (playerTrain != null && playerTrain.AI != null)
                {
                    playerTrain.AI = null;
                }
                MultiplayerMessages.Show("AI Mode is disabled by the dispatcher", OpenBveApi.Colors.MessageColor.Orange);
            }
            else
            {
                MultiplayerMessages.Show("AI Mode has been re-enabled by the dispatcher", OpenBveApi.Colors.MessageColor.Green);
            }
        }
    }
}
