using Multiplayer;
using Multiplayer.Data;

namespace Server.Multiplayer
{
    /// <summary>An operator's report from the takeover probe, noted against the connection that
    /// sent it.</summary>
    class ClientTakeoverProbeCommand : ServerCommand
    {
        public ClientTakeoverProbeCommand(Connection connection) : base(connection) { }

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
                    TakeoverProbeData report = PacketParser.Init(packet).GetData<TakeoverProbeData>();
                    if (report == null)
                    {
                        return;
                    }

                    Connection.Server.NoteTakeoverProbe(Connection.Data.ClientData.ID, report);
                    break;
            }
        }
    }
}
