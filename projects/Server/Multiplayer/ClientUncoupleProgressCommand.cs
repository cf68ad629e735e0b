using Multiplayer;
using Multiplayer.Data;

namespace Server.Multiplayer
{
    /// <summary>How far a train's driver has got through the uncoupling instructions.</summary>
    class ClientUncoupleProgressCommand : ServerCommand
    {
        public ClientUncoupleProgressCommand(Connection connection) : base(connection) { }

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

            UncoupleInstructionsData progress = PacketParser.Init(packet).GetData<UncoupleInstructionsData>();
            if (progress == null)
            {
                return;
            }

            Connection.Server.UncoupleProgress(Connection, progress);
        }
    }
}
