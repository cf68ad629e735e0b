/*
 * Passes a peer's lifecycle stage to the remote ghosts, keyed by that peer's client ID.
 */
namespace OpenBve.Multiplayer
{
    /// <summary>A peer's operator-lifecycle announcement - the scenario is loaded, or the rostered ride has ended.</summary>
    internal class OperatorStageCommand : ClientCommand
    {
        public OperatorStageCommand(Connection connection) : base(connection)
        {
        }

        public override void Invoke(global::Multiplayer.Data.Packet packet)
        {
            global::Multiplayer.OperatorLifecycleData data =
                global::Multiplayer.Data.PacketParser.Init(packet).GetData<global::Multiplayer.OperatorLifecycleData>();
            // Announcements carrying this client's own ID are dropped, and so is every packet
            // while the connection's data is still unset.
            if (data == null || Connection.Data == null || data.ClientId == Connection.Data.ID)
            {
                return;
            }
            RemoteGhosts.NoteStage(data.ClientId, data.State);
        }
    }
}
