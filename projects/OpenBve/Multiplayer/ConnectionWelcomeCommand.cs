/*
 * Handles the server's welcome. The first welcome stores the packet's client record as the
 * connection's data, and later ones replace only its ID. The radio is then connected unless the
 * game is in AI host mode or the server requires login. Test mode logs the assigned ID.
 */
namespace OpenBve.Multiplayer
{
    internal class ConnectionWelcomeCommand : ClientCommand
    {
        public ConnectionWelcomeCommand(Connection connection) : base(connection)
        {
        }

        public override void Invoke(global::Multiplayer.Data.Packet packet)
        {
            if (Connection.Data == null)
            {
                Connection.Data = global::Multiplayer.Data.PacketParser.Init(packet).GetData<global::Multiplayer.ClientData>();
            }
            else
            {
                Connection.Data.ID = global::Multiplayer.Data.PacketParser.Init(packet).GetData<global::Multiplayer.ClientData>().ID;
            }

            // On login-gated servers the radio connects once the join is accepted
            // (ServerJoinResultCommand); ungated servers connect here.
            if (!Program.MultiplayerAiHostMode && !Connection.LoginRequired)
            {
                RadioOverlay.Connect();
            }

            if (Program.MultiplayerTestMode)
            {
                global::Multiplayer.Diagnostics.MultiplayerHitchLog.WriteAlways("OPENBVE_MP_TEST: self operator id=" + Connection.Data.ID);
            }
        }
    }
}
