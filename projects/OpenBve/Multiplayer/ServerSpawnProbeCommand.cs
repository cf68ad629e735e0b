namespace OpenBve.Multiplayer
{
    /// <summary>A dispatcher's question whether a train may be placed at a spot, which the server hands to the clients to answer from their own traffic.</summary>
    internal class ServerSpawnProbeCommand : ClientCommand
    {
        public ServerSpawnProbeCommand(Connection connection) : base(connection)
        {
        }

        public override void Invoke(global::Multiplayer.Data.Packet packet)
        {
            global::Multiplayer.Data.SpawnProbeData probe =
                global::Multiplayer.Data.PacketParser.Init(packet).GetData<global::Multiplayer.Data.SpawnProbeData>();
            // An unreadable probe gets no answer from this client.
            if (probe == null)
            {
                return;
            }

            // Game objects are read by the simulation thread; mutate there.
            Connection.AddActionForPrecessing(() =>
            {
                // No target check: every client answers every probe from its own traffic, on the
                // manager thread.
                SpawnPlacement.Answer(probe);
            }, "SpawnProbe id=" + probe.ProbeId);
        }
    }
}
