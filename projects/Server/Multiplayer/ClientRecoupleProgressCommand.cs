using Multiplayer;
using Multiplayer.Data;

namespace Server.Multiplayer
{
    /// <summary>How far a train's driver has got through the re-coupling plan.</summary>
    class ClientRecoupleProgressCommand : ServerCommand
    {
        public ClientRecoupleProgressCommand(Connection connection) : base(connection) { }

        public override void Invoke(Packet packet)
        {
            if (!Connection.Server.IsValidConnection(Connection) )
            {
                return;
            }
            if (Connection.Data.ClientData.Type != ClientType.Operator
                && Connection.Data.ClientData.Type != ClientType.AiHost)
            {
                return;
            }

            RecoupleBookData swapIn = PacketParser.Init(packet).GetData<RecoupleBookData>();
            if (swapIn == null)
            {
                return;
            }

            Connection.Server.RecoupleProgress(Connection, swapIn);
        }
    }
}
