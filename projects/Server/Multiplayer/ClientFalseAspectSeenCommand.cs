using Multiplayer;
using Multiplayer.Data;

namespace Server.Multiplayer
{
    /// <summary>A train's driver reporting a false aspect. Relayed to the dispatchers when it comes
    /// from that train's own connection and the train is not held.</summary>
    class ClientFalseAspectSeenCommand : ServerCommand
    {
        public ClientFalseAspectSeenCommand(Connection connection) : base(connection) { }

        public override void Invoke(Packet packet)
        {
            if (!Connection.Server.IsValidConnection(Connection) )
            {
                return;
            }

            if (Connection.Data.ClientData.Type != ClientType.Operator)
            {
                return;
            }

            FalseAspectSeenData sighting = PacketParser.Init(packet).GetData<FalseAspectSeenData>();

            if (sighting == null)
            {
                return;
            }

            if (Connection.Data.ClientData.ID != sighting.TrainId || Connection.Server.HeldTrains.IsHeld(sighting.TrainId))
            {
                return;
            }

            Connection.Server.BroadcastToDispatchers(PacketBuilder.Init()
                .SetType(PacketType.CLIENT_FALSE_ASPECT_SEEN)
                .AddData(sighting)
                .Build());
        }
    }
}
