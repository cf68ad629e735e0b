/*
 * Replies to a connection-check packet by sending back, over the same connection, a packet that
 * carries only the ConnectionCheckResponse type; the incoming packet's contents are ignored.
 */
using Multiplayer.Data;

namespace Multiplayer.Connection
{
    public class ConnectionCheckCommand: CommandBase
    {
        public ConnectionCheckCommand(ConnectionBase connection) : base(connection) { }

        public override void Invoke(global::Multiplayer.Data.Packet packet)
        {
            Connection.SendData(
                global::Multiplayer.Data.PacketBuilder.Init().SetType(global::Multiplayer.Data.PacketType.ConnectionCheckResponse).Build()
            );
        }
    }
}
