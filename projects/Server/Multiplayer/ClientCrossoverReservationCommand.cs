using Multiplayer;
using Multiplayer.Data;

namespace Server.Multiplayer
{
    /// <summary>A request to reserve a crossover, handed to the server to decide.</summary>
    class ClientCrossoverReservationCommand : ServerCommand
    {
        public ClientCrossoverReservationCommand(Connection connection) : base(connection) { }

        public override void Invoke(Packet packet)
        {
            if (!Connection.Server.IsValidConnection(Connection) )
            {
                return;
            }

            CrossoverReservationRequestData request = PacketParser.Init(packet).GetData<CrossoverReservationRequestData>();
            if (request == null)
            {
                return;
            }

            Connection.Server.CrossoverReservationReceived(Connection, request);
        }
    }
}
