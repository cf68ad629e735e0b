/*
 * Parses a packet into consist controls data and records it through ConsistControls.Note.
 */
using Multiplayer.Data;

namespace OpenBve.Multiplayer;

internal class ConsistControlsCommand : ClientCommand
{
    public ConsistControlsCommand(Connection connection) : base(connection)
    {
    }

    public override void Invoke(Packet packet)
    {
        var data = PacketParser.Init(packet).GetData<ConsistControlsData>();
        // Nothing is recorded when parsing yields no data or the connection holds no data.
        if (data is null || this.Connection.Data is null)
        {
            return;
        }

        ConsistControls.Note(data);
    }
}
