/*
 * Hands the parsed census, together with the connection, to RemoteGhosts.TakeCensus in the calling
 * thread instead of queuing it as an action.
 */
namespace OpenBve.Multiplayer
{
    /// <summary>The server's periodic roster census, handed to the remote ghosts.</summary>
    internal class ServerRosterCensusCommand : ClientCommand
    {
        public ServerRosterCensusCommand(Connection connection) : base(connection)
        {
        }

        public override void Invoke(global::Multiplayer.Data.Packet packet)
        {
            global::Multiplayer.Data.RosterCensusData census =
                global::Multiplayer.Data.PacketParser.Init(packet).GetData<global::Multiplayer.Data.RosterCensusData>();
            // A packet that parses to null is dropped.
            if (census == null)
            {
                return;
            }
            RemoteGhosts.TakeCensus(Connection, census);
        }
    }
}
