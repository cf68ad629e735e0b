namespace OpenBve.Multiplayer
{
    /// <summary>
    /// Received from the server as the answer to a client's join. On acceptance by a
    /// login-gated server, the radio overlay is connected.
    /// </summary>
    internal class ServerJoinResultCommand : ClientCommand
    {
        public ServerJoinResultCommand(Connection connection) : base(connection)
        {
        }

        public override void Invoke(global::Multiplayer.Data.Packet packet)
        {
            global::Multiplayer.Data.JoinResultData data =
                global::Multiplayer.Data.PacketParser.Init(packet).GetData<global::Multiplayer.Data.JoinResultData>();
            // A rejected or unreadable result does nothing here.
            if (data == null || !data.Accepted)
            {
                return;
            }
            // The welcome connects the radio only when no login is required, and this handler only
            // when one is, so just one of the two connects it; the AI host never does.
            if (Connection.LoginRequired && !Program.MultiplayerAiHostMode)
            {
                RadioOverlay.Connect();
            }
        }
    }
}
