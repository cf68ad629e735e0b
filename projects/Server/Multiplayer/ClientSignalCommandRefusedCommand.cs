using Multiplayer;
using Multiplayer.Data;
using Server.Logging;

namespace Server.Multiplayer
{
    /// <summary>A train reporting that a signal command was refused and why. Logged, and relayed to
    /// the dispatchers.</summary>
    class ClientSignalCommandRefusedCommand : ServerCommand
    {
        public ClientSignalCommandRefusedCommand(Connection connection) : base(connection) { }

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
                    SignalCommandRefusedData refused = PacketParser.Init(packet).GetData<SignalCommandRefusedData>();
                    if (refused == null)
                    {
                        return;
                    }

                    // The dispatcher's name is put into its attribution form before it is logged.
                    refused.DispatcherName = PlayerName.Attribution(refused.DispatcherName);
                    Program.Logger.Info($"Signal section {refused.SectionIndex} refused {refused.Colour} "
                        + $"from dispatcher '{refused.DispatcherName}': {ChatLog.OneLine(refused.Reason)}");
                    Connection.Server.BroadcastToDispatchers(packet);
                    break;
            }
        }
    }
}
