using Multiplayer;
using Multiplayer.Data;

namespace Server.Multiplayer
{
    /// <summary>A train claiming a station jump, accepted only from the connection that drives
    /// that train.</summary>
    class ClientStationJumpClaimCommand : ServerCommand
    {
        public ClientStationJumpClaimCommand(Connection connection) : base(connection) { }

        public override void Invoke(Packet packet)
        {
            PrintInfoAboutPacket(packet);

            if (!Connection.Server.IsValidConnection(Connection) )
            {
                return;
            }

            switch (Connection.Data.ClientData.Type)
            {
                case ClientType.Operator:
                case ClientType.AiHost:
                    StationJumpClaimData claim = PacketParser.Init(packet).GetData<StationJumpClaimData>();
                    if (claim == null)
                    {
                        return;
                    }
                    int sender = Connection.Data.ClientData.ID;
                    if (Connection.Server.HeldTrains.IsHeld(claim.TrainId)
                        ? !Connection.Server.HeldTrains.AcceptsPosition(sender, claim.TrainId)
                        : sender != claim.TrainId)
                    {
                        return;
                    }
                    Connection.Server.StationJumpClaimed(Connection, claim);
                    break;
            }
        }
    }
}
