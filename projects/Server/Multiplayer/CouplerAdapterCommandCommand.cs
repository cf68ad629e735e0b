using Multiplayer;
using Multiplayer.Data;

namespace Server.Multiplayer
{
    /// <summary>A remote coupler adapter command, handed to the server to pass on to the train it
    /// names.</summary>
    class CouplerAdapterCommandCommand : ServerCommand
    {
        public CouplerAdapterCommandCommand(Connection connection) : base(connection) { }

        public override void Invoke(Packet packet)
        {
            if (!Connection.Server.IsValidConnection(Connection) )
            {
                return;
            }

            CouplerAdapterCommandData command = PacketParser.Init(packet).GetData<CouplerAdapterCommandData>();
            if (command == null)
            {
                return;
            }

            Connection.Server.CouplerAdapterCommand(Connection, command);
        }
    }
}
