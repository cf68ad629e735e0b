/*
 * Handles an incoming packet by parsing it as consist control command data and passing that, with
 * this command's connection, to ConsistControls.Command; a packet that yields no data is ignored.
 */
using Multiplayer.Data;

namespace OpenBve.Multiplayer;

internal class ConsistControlCommandCommand : ClientCommand
{
    public ConsistControlCommandCommand(Connection connection) : base(connection)
    {
    }

    public override void Invoke(Packet packet)
    {
        var data = PacketParser.Init(packet).GetData<ConsistControlCommandData>();
        if (data is null)
        {
            return;
        }

        ConsistControls.Command(this.Connection, data);
    }
}
