namespace OpenBve.Multiplayer
{
    /// <summary>A dispatcher's AI orders for one train. Recorded on every client and applied on the manager thread, where the driver programs are read by the simulation thread.</summary>
    internal class ServerAiOrdersCommand : ClientCommand
    {
        public ServerAiOrdersCommand(Connection connection) : base(connection)
        {
        }

        public override void Invoke(global::Multiplayer.Data.Packet packet)
        {
            // The reclaim notice is handled on the receive thread before the orders are queued, so
            // it takes effect without waiting for the manager thread.
            global::Multiplayer.Data.AiOrdersData orders =
                global::Multiplayer.Data.PacketParser.Init(packet).GetData<global::Multiplayer.Data.AiOrdersData>();
            if (orders == null)
            {
                return;
            }

            // A reclaim notice is noted the moment it arrives.
            AiDirector.NoteReclaimNotice(Connection, orders);

            // Driver programs are read by the simulation thread; mutate there.
            Connection.AddActionForPrecessing(() =>
            {
                AiDirector.NoteOrders(orders);
            }, "AiOrders id=" + orders.TrainId);
        }
    }
}
