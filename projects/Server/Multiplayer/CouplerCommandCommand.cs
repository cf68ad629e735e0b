using Multiplayer;
using Multiplayer.Data;

namespace Server.Multiplayer
{
    /// <summary>A remote coupler command, handed to the server to pass on to the train it names.</summary>
    class CouplerCommandCommand : ServerCommand
    {
        public CouplerCommandCommand(Connection connection) : base(connection) { }

        public override void Invoke(Packet packet)
        {
            if (!Connection.Server.IsValidConnection(Connection) )
            {
                return;
            }

            CouplerCommandData command = PacketParser.Init(packet).GetData<CouplerCommandData>();
            if (command == null)
            {
                return;
            }

            Connection.Server.CouplerCommand(Connection, command);
        }
    }
}
