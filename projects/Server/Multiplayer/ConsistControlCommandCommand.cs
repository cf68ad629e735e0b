using Multiplayer;
using Multiplayer.Data;

namespace Server.Multiplayer
{
    /// <summary>A command for a consist's power or brakes, handed to the server to pass on.</summary>
    class ConsistControlCommandCommand : ServerCommand
    {
        public ConsistControlCommandCommand(Connection connection) : base(connection) { }

        public override void Invoke(Packet packet)
        {
            if (!Connection.Server.IsValidConnection(Connection) )
            {
                return;
            }

            ConsistControlCommandData control = PacketParser.Init(packet).GetData<ConsistControlCommandData>();
            if (control == null)
            {
                return;
            }

            Connection.Server.ConsistControlCommand(Connection, control);
        }
    }
}
