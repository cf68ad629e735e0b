using Multiplayer;
using Multiplayer.Data;

namespace Server.Multiplayer
{
    /// <summary>A dispatcher locking an operator's cab controls (or letting go): relayed only to
    /// that operator — no one else is told. Mirrors DispatcherLaunchCommand.</summary>
    class DispatcherImmobilizeCommand : ServerCommand
    {
        public DispatcherImmobilizeCommand(Connection connection) : base(connection) { }

        public override void Invoke(Packet packet)
        {
            PrintInfoAboutPacket(packet);

            if (!Connection.Server.IsValidConnection(Connection) )
            {
                return;
            }

            if (Connection.Data.ClientData.Type != ClientType.Dispatcher)
            {
                Program.Logger.Info($"Non-dispatcher client (ID={Connection.Data.ClientData.ID}) attempted to immobilize a train. Ignoring.");
                return;
            }

            ImmobilizeCommandData command = PacketParser.Init(packet).GetData<ImmobilizeCommandData>();
            if (command == null)
            {
                Program.Logger.Info($"Dispatcher (ID={Connection.Data.ClientData.ID}) sent an immobilize command with no payload. Ignoring.");
                return;
            }

            // A train the server drives takes the command as an order, and nothing is relayed.
            Connection.Server.ApplyQuickAction(command.TargetClientId,
                command.Immobilized ? AiQuickAction.Hold : AiQuickAction.Release, -1,
                QuickActionBy, out bool handled);
            if (handled)
            {
                return;
            }

            bool targetFound = false;
            Connection.Server.ExecuteForEachConnection((id, targetConnection) =>
            {
                if (id != command.TargetClientId)
                {
                    return;
                }
                targetFound = true;
                targetConnection.SendData(packet);
            });

            if (!targetFound)
            {
                Program.Logger.Info($"Dispatcher (ID={Connection.Data.ClientData.ID}) tried to "
                    + $"{(command.Immobilized ? "immobilize" : "release")} operator (ID={command.TargetClientId}), who is not connected.");
                return;
            }

            Program.Logger.Info($"Dispatcher (ID={Connection.Data.ClientData.ID}) "
                + $"{(command.Immobilized ? "immobilized" : "released")} operator (ID={command.TargetClientId}).");
        }
    }
}
