using OpenBve;

namespace OpenBve.Multiplayer
{
    /// <summary>
    /// Starts this train's departure once the dispatcher approves it; the placement is noted before
    /// the countdown starts.
    /// </summary>
    internal class DispatcherLaunchCommand : ClientCommand
    {
        public DispatcherLaunchCommand(Connection connection) : base(connection)
        {
        }

        public override void Invoke(global::Multiplayer.Data.Packet packet)
        {
            global::Multiplayer.LaunchCommandData data = global::Multiplayer.Data.PacketParser.Init(packet).GetData<global::Multiplayer.LaunchCommandData>();
            // Without our own ID the target can't be matched, so the launch is dropped.
            if (data == null || Connection.Data == null)
            {
                return;
            }

            // The dispatcher's approval is addressed to one passenger train; the
            // others ignore it.
            if (data.TargetClientId != Connection.Data.ID)
            {
                return;
            }

            // Note where the dispatcher placed this train.
            LaunchPlacement.Note(data);

            // Start the approved departure countdown.
            MultiplayerLifecycle.OnLaunchApproved(data.CountdownSeconds);
        }
    }
}
