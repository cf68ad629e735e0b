using System;
using System.Linq;
using TrainManager.Car;

namespace OpenBve.Multiplayer
{
    internal class ClientConnectedCommand : ClientCommand
    {
        public ClientConnectedCommand(Connection connection) : base(connection)
        {
            
        }

        public override void Invoke(global::Multiplayer.Data.Packet packet)
        {
            global::Multiplayer.Data.PacketParser parser = global::Multiplayer.Data.PacketParser.Init(packet);
            var clientData = parser.GetData<global::Multiplayer.ClientData>();
            var operatorData = parser.GetData<global::Multiplayer.OperatorData>();

            if (clientData == null)
            {
                return;
            }

            if (clientData.Type == global::Multiplayer.ClientType.Dispatcher)
            {
                // Register the newly connected dispatcher for chat and start the
                // signal aspect tracking afresh.
                ChatOverlay.RegisterDispatcher(clientData.ID);
                SignalAspectSender.Reset();
                FalseAspectWatch.Reset();
                return;
            }

            if (clientData.Type != global::Multiplayer.ClientType.Operator || operatorData == null)
            {
                return;
            }

            // Learn the peer's operator name for the remote-voice label.
            RemoteGhosts.Announce(Connection, clientData, operatorData);

            if (Connection.DoesClientExist(clientData.ID))
            {
                return;
            }

            // Only the manager thread may mutate the client dictionary and operator collection,
            // so the new operator is queued to it rather than added from the receive thread.
            Connection.AddActionForPrecessing(() =>
            {
                Connection.AddOperator(clientData, operatorData);
            }, "AddOperator id=" + clientData.ID);
        }
    }
}
