using System.Linq;
using Multiplayer;
using Multiplayer.Data;

namespace Server.Multiplayer
{
    /// <summary>A dispatcher's station jump for one train: relayed to the operator it names, or
    /// taken as an order when the server drives that train.</summary>
    class DispatcherJumpStationCommand : ServerCommand
    {
        public DispatcherJumpStationCommand(Connection connection) : base(connection) { }

        public override void Invoke(Packet packet)
        {
            PrintInfoAboutPacket(packet);

            if (!Connection.Server.IsValidConnection(Connection) )
            {
                return;
            }

            if (Connection.Data.ClientData.Type != ClientType.Dispatcher)
            {
                Program.Logger.Info($"Non-dispatcher client (ID={Connection.Data.ClientData.ID}) attempted to request a station jump. Ignoring.");
                return;
            }

            JumpStationData jumpData = PacketParser.Init(packet).GetData<JumpStationData>();

            if (jumpData?.TargetClient == null)
            {
                Program.Logger.Info($"Dispatcher (ID={Connection.Data.ClientData.ID}) sent a jump request with no target client. Ignoring.");
                return;
            }

            Program.Logger.Info($"Dispatcher (ID={Connection.Data.ClientData.ID}) requested station jump for operator (ID={jumpData.TargetClient.ID}) to station #{jumpData.StationIndex} '{jumpData.StationName}'.");

            // A train the server drives takes the jump as an order; a named train's jump is refused
            // while its orders are pending; every other train gets the request relayed.
            int targetTrainId = jumpData.TargetClient.ID;
            AiTrainKind jumpKind = Connection.Server.AiTrainKindOf(targetTrainId);
            bool aiTarget = jumpKind == AiTrainKind.AwaitingTrain || jumpKind == AiTrainKind.KeptTrain;
            string jumpRefusal = Connection.Server.StationJumps.TryBegin(targetTrainId, Connection.Server.TrainNameOf(targetTrainId), jumpData.StationIndex, jumpData.StationName,
                aiDriven: jumpKind == AiTrainKind.KeptTrain);
            if (jumpRefusal != null)
            {
                Connection.Server.RefuseStationJump(targetTrainId, jumpData.StationIndex, jumpData.StationName, jumpRefusal);
                return;
            }
            else if (aiTarget)
            {
                // The jump becomes an order for the server's driver; its serial is noted so the
                // answer can be matched to it.
                string jumpApply = Connection.Server.ApplyQuickAction(targetTrainId, AiQuickAction.Jump, jumpData.StationIndex, QuickActionBy, out _);
                if (jumpApply != null)
                {
                    Connection.Server.StationJumps.Cancel(targetTrainId, jumpData.StationIndex);
                    Connection.Server.RefuseStationJump(targetTrainId, jumpData.StationIndex, jumpData.StationName, jumpApply);
                    return;
                }
                AiOrdersData jumpOrders = Connection.Server.AiOrders.Get(targetTrainId);
                if (jumpOrders != null && jumpOrders.JumpStationIndex == jumpData.StationIndex)
                    Connection.Server.StationJumps.NoteOrder(targetTrainId, jumpData.StationIndex, jumpOrders.JumpSerial);
                return;
            }
            else if (jumpKind == AiTrainKind.PlayerAi)
            {
                // A named train's jump is still refused while its orders are pending.
                AiOrdersData winding = Connection.Server.AiOrders.Get(targetTrainId);
                if (winding != null && winding.HasRequest)
                {
                    Connection.Server.StationJumps.Cancel(targetTrainId, jumpData.StationIndex);
                    Connection.Server.RefuseStationJump(targetTrainId, jumpData.StationIndex, jumpData.StationName, AiOrdersBook.JumpWhileAskingRefusal(winding));
                    return;
                }
            }

            // Relay to the targeted operator only; if that train is gone, the jump is refused.
            bool sent = false;
            Connection.Server.ExecuteForEachConnection((id, targetConnection) =>
            {
                if (id == targetTrainId)
                {
                    targetConnection.SendData(packet);
                    sent = true;
                }
            });
            if (!sent)
            {
                Connection.Server.StationJumps.Cancel(targetTrainId, jumpData.StationIndex);
                Connection.Server.RefuseStationJump(targetTrainId, jumpData.StationIndex, jumpData.StationName, "That train is no longer in the session.");
            }
        }
    }
}
