namespace OpenBve.Multiplayer
{
    internal class ClientDisconnectedCommand : ClientCommand
    {
        public ClientDisconnectedCommand(Connection connection) : base(connection)
        {

        }

        public override void Invoke(global::Multiplayer.Data.Packet packet)
        {
            global::Multiplayer.Data.PacketParser parser = global::Multiplayer.Data.PacketParser.Init(packet);
            var clientData = parser.GetData<global::Multiplayer.ClientData>();

            // Without our own ID a peer's departure can't be told apart from ours, so it is
            // ignored.
            if (clientData == null || Connection.Data == null)
            {
                return;
            }

            // The server reporting our own ID as gone ends this connection rather than removing a
            // peer.
            if (clientData.ID == Connection.Data.ID)
            {
                Connection.Disconnect();
            }
            else
            {
                // The dispatcher registration is dropped even when the drill below keeps the
                // ghost.
                ChatOverlay.UnregisterDispatcher(clientData.ID);

                // Chaos drill: the departure is ignored outright, so this client
                // keeps ghosting and simulating a peer whose game has gone.
                if (MultiplayerTestDiagnostics.LoseTrainDepartures && Connection.DoesClientExist(clientData.ID))
                {
                    global::Multiplayer.Diagnostics.MultiplayerHitchLog.WriteAlways(
                        "multiplayer: operator " + clientData.ID + " departure lost for a test");
                    global::Multiplayer.Diagnostics.MultiplayerTestMetrics.Emit("remote_departure_lost",
                        ("operatorId", clientData.ID), ("reason", "departed"));
                    return;
                }

                // The departing operator's ghost ends, unless the dispatcher holds
                // that operator's train.
                if (!HeldTrains.IsHeld(clientData.ID))
                {
                    RemoteGhosts.Depart(clientData.ID, "departed");
                }

                // A held train stays under the dispatcher's command, so it is not
                // dropped here.
                if (HeldTrains.IsHeld(clientData.ID))
                {
                    return;
                }

                // RemoveOperator mutates the client dictionary and operator maps,
                // so never do it on the receive thread; queue it to the manager thread.
                Connection.AddActionForPrecessing(() =>
                {
                    // Rechecked when the queued action runs: the client may already be gone, or
                    // its train may have become held after this packet arrived.
                    if (Connection.DoesClientExist(clientData.ID) && !HeldTrains.IsHeld(clientData.ID))
                    {
                        Connection.RemoveOperator(clientData, true);
                    }
                }, "RemoveOperator id=" + clientData.ID);
            }
        }
    }
}
