/*
 * Applies a dispatcher's enabling or disabling of time acceleration for this client's train.
 * Packets for other IDs, and repeats of the current gate state, are ignored. Disabling also forces
 * the time factor back to 1, and the message shown depends on whether acceleration was running at
 * that moment.
 */
namespace OpenBve.Multiplayer
{
    internal class DispatcherSetTimeFactorCommand : ClientCommand
    {
        public DispatcherSetTimeFactorCommand(Connection connection) : base(connection)
        {
        }

        public override void Invoke(global::Multiplayer.Data.Packet packet)
        {
            global::Multiplayer.TimeFactorCommandData data = global::Multiplayer.Data.PacketParser.Init(packet).GetData<global::Multiplayer.TimeFactorCommandData>();
            if (data == null || Connection.Data == null)
            {
                return;
            }

            // Addressed to one passenger train.
            if (data.TargetClientId != Connection.Data.ID)
            {
                return;
            }

            // The packet carries the enabled sense, while the gate stores the disabled sense, so
            // Enabled=false becomes DisabledByDispatcher=true.
            bool disabled = !data.Enabled;
            if (MultiplayerTimeFactorGate.DisabledByDispatcher == disabled)
            {
                return; // nothing changed - do not announce the same state twice
            }

            MultiplayerTimeFactorGate.DisabledByDispatcher = disabled;
            if (disabled)
            {
                // Any running time acceleration drops back to real time.
                if (OpenBve.MainLoop.TimeFactor != 1)
                {
                    OpenBve.MainLoop.TimeFactor = 1;
                    MultiplayerMessages.Show("Time acceleration has been disabled by the dispatcher", OpenBveApi.Colors.MessageColor.Orange);
                }
                else
                {
                    // With the factor already at 1 there is nothing to reset, so only the standing
                    // restriction is announced.
                    MultiplayerMessages.Show("Time acceleration is disabled by the dispatcher", OpenBveApi.Colors.MessageColor.Orange);
                }
            }
            else
            {
                MultiplayerMessages.Show("Time acceleration has been enabled by the dispatcher", OpenBveApi.Colors.MessageColor.Green);
            }
        }
    }
}
