using Multiplayer;
using Multiplayer.Data;

namespace Server.Multiplayer
{
    /// <summary>A dispatcher saying "they're ready — go": forwards the countdown to the one operator
    /// it names. No other operator is told, and a client can't send this.</summary>
    class DispatcherLaunchCommand : ServerCommand
    {
        public DispatcherLaunchCommand(Connection connection) : base(connection) { }

        public override void Invoke(Packet packet)
        {
            PrintInfoAboutPacket(packet);

            if (!Connection.Server.IsValidConnection(Connection) )
            {
                return;
            }

            if (Connection.Data.ClientData.Type != ClientType.Dispatcher)
            {
                Program.Logger.Info($"Non-dispatcher client (ID={Connection.Data.ClientData.ID}) attempted to launch a player. Ignoring.");
                return;
            }

            LaunchCommandData launch = PacketParser.Init(packet).GetData<LaunchCommandData>();
            if (launch == null)
            {
                Program.Logger.Info($"Dispatcher (ID={Connection.Data.ClientData.ID}) sent a launch with no payload. Ignoring.");
                return;
            }

            // Re-send only the launch data (never the dispatcher's own identity) so the target
            // operator never learns who launched it.
            Packet relayed = PacketBuilder.Init()
                .SetType(PacketType.DISPATCHER_LAUNCH)
                .AddData(new LaunchCommandData
                {
                    TargetClientId = launch.TargetClientId,
                    CountdownSeconds = launch.CountdownSeconds
                })
                .Build();

            bool targetFound = false;
            Connection.Server.ExecuteForEachConnection((id, targetConnection) =>
            {
                if (id != launch.TargetClientId)
                {
                    return;
                }
                targetFound = true;
                targetConnection.SendData(relayed);
            });

            if (targetFound)
                Connection.Server.CancelLaunchesFor(launch.TargetClientId);

            if (!targetFound)
            {
                Program.Logger.Info($"Dispatcher (ID={Connection.Data.ClientData.ID}) tried to launch "
                    + $"operator (ID={launch.TargetClientId}), who is not connected.");
                return;
            }
            Program.Logger.Info($"[Lifecycle] Dispatcher (ID={Connection.Data.ClientData.ID}) launched "
                + $"operator (ID={launch.TargetClientId}) with a {launch.CountdownSeconds}s countdown.");
        }
    }
}
