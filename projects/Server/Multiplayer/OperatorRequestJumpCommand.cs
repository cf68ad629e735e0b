using Multiplayer;
using Multiplayer.Data;
using Multiplayer.Account;

namespace Server.Multiplayer
{
    /// <summary>An operator asking to jump to a station. Relayed to every connected dispatcher; with
    /// no dispatcher connected, the jump is approved at once.</summary>
    class OperatorRequestJumpCommand : ServerCommand
    {
        public OperatorRequestJumpCommand(Connection connection) : base(connection) { }

        public override void Invoke(Packet packet)
        {
            PrintInfoAboutPacket(packet);

            if (!Connection.Server.IsValidConnection(Connection) )
            {
                return;
            }

            if (Connection.Data.ClientData.Type != ClientType.Operator)
            {
                Program.Logger.Info($"Non-operator client (ID={Connection.Data.ClientData.ID}) attempted to request a station jump. Ignoring.");
                return;
            }

            RequestJumpData request = PacketParser.Init(packet).GetData<RequestJumpData>();

            if (request == null)
            {
                return;
            }

            Program.Logger.Info($"Operator (ID={Connection.Data.ClientData.ID}) requested jump to station #{request.StationIndex} '{request.StationName}'.");

            System.Collections.Generic.List<Connection> dispatchers = Connection.Server.SnapshotDispatcherConnections();
            if (dispatchers.Count == 0)
            {
                // Nobody to ask: unless the jump is refused, it is approved on the spot.
                int opTrainId = Connection.Data.ClientData.ID;
                string jumpRefusalAuto = Connection.Server.StationJumps.TryBegin(opTrainId, Connection.Server.TrainNameOf(opTrainId), request.StationIndex, request.StationName, aiDriven: false);
                if (jumpRefusalAuto != null)
                {
                    Connection.Server.RefuseStationJump(opTrainId, request.StationIndex, request.StationName, jumpRefusalAuto);
                    return;
                }

                JumpStationData approval = new JumpStationData
                {
                    TargetClient = Connection.Data.ClientData,
                    StationIndex = request.StationIndex,
                    StationName = request.StationName
                };
                Connection.SendData(PacketBuilder.Init()
                    .SetType(PacketType.DISPATCHER_JUMP_STATION)
                    .AddData(approval)
                    .Build());
                Program.Logger.Info($"No dispatcher connected; auto-approved jump for operator ID={Connection.Data.ClientData.ID}.");
                return;
            }

            // Stamp the sender on the way out, so the dispatchers know who is asking.
            packet = JoinPacketSanitizer.StampSender(packet, Connection.Data.ClientData);

            for (int i = 0; i < dispatchers.Count; i++)
            {
                if (dispatchers[i].Data.ClientData.ID == Connection.Data.ClientData.ID)
                {
                    continue;
                }
                dispatchers[i].SendData(packet);
            }
        }
    }
}
