using Multiplayer;
using Multiplayer.Data;

namespace Server.Multiplayer
{
    /// <summary>A train's driver has coupled or uncoupled; the change is handed to the server to
    /// update its record of the consist.</summary>
    class ClientConsistChangeCommand : ServerCommand
    {
        public ClientConsistChangeCommand(Connection connection) : base(connection) { }

        public override void Invoke(Packet packet)
        {
            if (!Connection.Server.IsValidConnection(Connection) )
            {
                return;
            }
            if (Connection.Data.ClientData.Type != ClientType.Operator
                && Connection.Data.ClientData.Type != ClientType.AiHost)
            {
                return;
            }

            ConsistChangeData change = PacketParser.Init(packet).GetData<ConsistChangeData>();
            if (change == null)
            {
                return;
            }

            Connection.Server.ConsistChanged(Connection, change);
        }
    }
}
