using Multiplayer;
using Multiplayer.Data;

namespace Server.Multiplayer
{
    /// <summary>An operator's playable-lifecycle change (countdown, driving, finished, …). The
    /// client never names itself, so we stamp its own ID on, record its state on the connection,
    /// and pass it to every dispatcher who lists players by it.</summary>
    class OperatorLifecycleCommand : ServerCommand
    {
        public OperatorLifecycleCommand(Connection connection) : base(connection) { }

        public override void Invoke(Packet packet)
        {
            PrintInfoAboutPacket(packet);

            if (!Connection.Server.IsValidConnection(Connection) )
            {
                return;
            }
            // The server's own game reports its lifecycle like any other client.
            bool self = Connection.Data.ClientData.Type == ClientType.AiHost;
            if (Connection.Data.ClientData.Type != ClientType.Operator && !self)
            {
                return;
            }

            OperatorLifecycleData data = PacketParser.Init(packet).GetData<OperatorLifecycleData>();
            if (data == null)
            {
                return;
            }

            // Never trust the client to name itself — attribute by the connection it arrived on.
            data.ClientId = Connection.Data.ClientData.ID;

            if (self)
            {
                // Only the server's own game's Countdown counts: it then takes over the held trains.
                if (data.State != OperatorLifecycleState.Countdown)
                {
                    return;
                }
                Connection.SendData(Connection.Server.ServerClockPacket());
                Program.Logger.Info($"[HeldTrain] The server's own game (ID={data.ClientId}) has loaded and will drive the kept trains.");
                foreach (HeldTrain handed in Connection.Server.HeldTrains.SetAiHost(data.ClientId, Connection.Server.DrivingOperatorIds(excluding: -1)))
                {
                    Connection.Server.AnnounceHeldTrain(handed);
                }
                Connection.Server.BroadcastToDispatchers(PacketBuilder.Init()
                    .SetType(PacketType.OPERATOR_LIFECYCLE)
                    .AddData(data)
                    .Build());
                Program.Logger.Info($"[Lifecycle] The server's own game (ID={data.ClientId}) has loaded.");
                return;
            }

            OperatorLifecycleState previous = Connection.Data.Lifecycle?.State ?? OperatorLifecycleState.Unknown;
            Connection.Data.Lifecycle = data;

            if (TrainTakeOver.InGame(data.State))
            {
                // The operator is in the game: she gets the server's clock, the held trains learn
                // she has joined, and her orders are settled against the trains handed back.
                Connection.SendData(Connection.Server.ServerClockPacket());
                foreach (HeldTrain joined in Connection.Server.HeldTrains.OperatorJoined(data.ClientId))
                {
                    Connection.Server.AnnounceHeldTrain(joined);
                }
                System.Collections.Generic.List<ClaimEvent> resolved = new System.Collections.Generic.List<ClaimEvent>();
                foreach (AiOrdersData cleared in Connection.Server.AiOrders.PlayerEnteredGame(data.ClientId, Connection.Server.HandedBackTrains(), System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), resolved))
                {
                    Program.Logger.Info($"[AiOrders] Operator (ID={data.ClientId}) went into the game with a train of their own; train ID={cleared.TrainId} stays with the AI");
                    Connection.Server.AnnounceAiOrders(cleared);
                }
                Connection.Server.LogClaims(resolved);
                Connection.Server.SpawnTestTrainIfAsked(Connection.Data.OperatorData?.TrainFolder);
            }

            Packet stamped = PacketBuilder.Init()
                .SetType(PacketType.OPERATOR_LIFECYCLE)
                .AddData(data)
                .Build();

            Connection.Server.ExecuteForEachConnection((id, conn) =>
            {
                if (conn.Data.ClientData.Type == ClientType.Dispatcher)
                    conn.SendData(stamped);
            });

            // The games are told only when the state has changed.
            if (previous != data.State)
                Connection.Server.BroadcastToGames(stamped);

            Program.Logger.Info($"[Lifecycle] Operator (ID={data.ClientId}) is {data.State}" + (data.Progress > 0 ? $" at {data.Progress}%" : string.Empty) + ".");
        }
    }
}
