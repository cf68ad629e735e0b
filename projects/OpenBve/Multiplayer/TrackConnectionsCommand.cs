/*
 * Two commands each parse a server table, drop a null result and queue the recording to the
 * manager thread. Track connections go to TrackConnectionsBook, and crossover reservations go with
 * their serial to ProtectionHoldsBook.
 */
namespace OpenBve.Multiplayer
{
    /// <summary>The server's table of track connections, recorded on every client on the manager thread.</summary>
    internal class TrackConnectionsCommand : ClientCommand
    {
        public TrackConnectionsCommand(Connection connection) : base(connection)
        {
        }

        public override void Invoke(global::Multiplayer.Data.Packet packet)
        {
            global::Multiplayer.Data.TrackConnectionsData data =
                global::Multiplayer.Data.PacketParser.Init(packet).GetData<global::Multiplayer.Data.TrackConnectionsData>();
            if (data == null)
            {
                return;
            }
            // The label is built at queuing time and reads Connections.Count at once, for example
            // "TrackConnections count=3" for three entries.
            Connection.AddActionForPrecessing(() =>
            {
                TrackConnectionsBook.Note(data);
            }, "TrackConnections count=" + data.Connections.Count);
        }
    }

    /// <summary>The current crossover protection table with its serial number, recorded on every client on the manager thread.</summary>
    internal class CrossoverProtectionCommand : ClientCommand
    {
        public CrossoverProtectionCommand(Connection connection) : base(connection)
        {
        }

        public override void Invoke(global::Multiplayer.Data.Packet packet)
        {
            global::Multiplayer.Data.CrossoverProtectionData data =
                global::Multiplayer.Data.PacketParser.Init(packet).GetData<global::Multiplayer.Data.CrossoverProtectionData>();
            if (data == null)
            {
                return;
            }
            // The label is built at queuing time with both the serial and the reservation count,
            // as in "CrossoverProtection serial=7 count=2".
            Connection.AddActionForPrecessing(() =>
            {
                ProtectionHoldsBook.Note(data);
            }, "CrossoverProtection serial=" + data.Serial + " count=" + data.Reservations.Count);
        }
    }
}
