using Multiplayer;
using Multiplayer.Data;

namespace Server.Multiplayer
{
    /// <summary>A train's answer to a station jump, accepted only from the connection that drives
    /// that train.</summary>
    class ClientStationJumpResultCommand : ServerCommand
    {
        public ClientStationJumpResultCommand(Connection connection) : base(connection) { }

        public override void Invoke(Packet packet)
        {
            PrintInfoAboutPacket(packet);

            if (!Connection.Server.IsValidConnection(Connection))
            {
                return;
            }

            switch (Connection.Data.ClientData.Type)
            {
                case ClientType.Operator:
                case ClientType.AiHost:
                    StationJumpResultData result = PacketParser.Init(packet).GetData<StationJumpResultData>();
                    if (result == null)
                    {
                        return;
                    }
                    int sender = Connection.Data.ClientData.ID;
                    if (Connection.Server.HeldTrains.IsHeld(result.TrainId)
                        ? !Connection.Server.HeldTrains.AcceptsPosition(sender, result.TrainId)
                        : sender != result.TrainId)
                    {
                        return;
                    }
                    Connection.Server.StationJumpAnswered(result);
                    break;
            }
        }
    }
}
