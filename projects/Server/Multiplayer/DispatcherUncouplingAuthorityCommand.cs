using Multiplayer;
using Multiplayer.Data;

namespace Server.Multiplayer
{
    /// <summary>A dispatcher setting the uncoupling authorization for a train. Only a dispatcher
    /// may send it.</summary>
    class DispatcherUncouplingAuthorityCommand : ServerCommand
    {
        public DispatcherUncouplingAuthorityCommand(Connection connection) : base(connection) { }

        public override void Invoke(Packet packet)
        {
            if (!Connection.Server.IsValidConnection(Connection) )
            {
                return;
            }

            if (Connection.Data.ClientData.Type != ClientType.Dispatcher)
            {
                Program.Logger.Info($"Non-dispatcher client (ID={Connection.Data.ClientData.ID}) tried to set the uncoupling authorization. Ignoring.");
                return;
            }

            UncouplingAuthorityData command = PacketParser.Init(packet).GetData<UncouplingAuthorityData>();
            if (command == null)
            {
                return;
            }

            Connection.Server.SetUncouplingAuthority(Connection, command);
        }
    }
}
