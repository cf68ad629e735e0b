using global::Multiplayer.Data;

namespace OpenBve.Multiplayer
{
    /// <summary>A server announcement about a driven player's held train. Recorded on every client and applied on its manager thread.</summary>
    internal class ServerHeldTrainCommand : ClientCommand
    {
        public ServerHeldTrainCommand(Connection connection) : base(connection)
        {
        }

        public override void Invoke(global::Multiplayer.Data.Packet packet)
        {
            HeldTrainData data = global::Multiplayer.Data.PacketParser.Init(packet).GetData<HeldTrainData>();
            if (data == null || Connection.Data == null || data.ClientId == Connection.Data.ID)
            {
                return; // our own driving state is applied locally
            }

            // Chaos drill: a disposal announcement is dropped to simulate a lost departure.
            if (data.State == HeldTrainState.Disposed && MultiplayerTestDiagnostics.LoseTrainDepartures)
            {
                global::Multiplayer.Diagnostics.MultiplayerHitchLog.WriteAlways(
                    "multiplayer: held train " + data.ClientId + " disposal lost for a test");
                global::Multiplayer.Diagnostics.MultiplayerTestMetrics.Emit("remote_departure_lost",
                    ("operatorId", data.ClientId), ("reason", "held-train-disposed"));
                return;
            }

            // IsHeld is asked after Note, so it sees this announcement's state.
            HeldTrains.Note(data);

            // A held train's operator is readmitted among the remote ghosts.
            if (HeldTrains.IsHeld(data.ClientId))
            {
                // Readmission happens on the receive thread; only the driving state is deferred to
                // the manager thread.
                RemoteGhosts.Readmit(data.ClientId);
            }

            // Driving state is read by the simulation thread; mutate it there.
            Connection.AddActionForPrecessing(() =>
            {
                HeldTrains.Apply(Connection, data);
            }, "HeldTrain id=" + data.ClientId);
        }
    }
}
