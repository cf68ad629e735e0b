using Multiplayer;
using Multiplayer.Data;

namespace Server.Multiplayer
{
    /// <summary>A train reporting a station visit. Noted for the lateness record and relayed to
    /// the dispatchers.</summary>
    class ClientStationVisitCommand : ServerCommand
    {
        public ClientStationVisitCommand(Connection connection) : base(connection) { }

        public override void Invoke(Packet packet)
        {
            if (!Connection.Server.IsValidConnection(Connection) )
            {
                return;
            }

            switch (Connection.Data.ClientData.Type)
            {
                case ClientType.Operator:
                case ClientType.AiHost:
                    StationVisitData visit = PacketParser.Init(packet).GetData<StationVisitData>();
                    if (visit == null)
                    {
                        return;
                    }
                    int sender = Connection.Data.ClientData.ID;
                    if (Connection.Server.HeldTrains.IsHeld(visit.TrainId)
                        ? !Connection.Server.HeldTrains.AcceptsPosition(sender, visit.TrainId)
                        : sender != visit.TrainId)
                    {
                        return;
                    }
                    Connection.Server.Lateness.Note(visit);
                    Connection.Server.BroadcastToDispatchers(PacketBuilder.Init()
                        .SetType(PacketType.CLIENT_STATION_VISIT)
                        .AddData(visit)
                        .Build());
                    break;
            }
        }
    }
}
