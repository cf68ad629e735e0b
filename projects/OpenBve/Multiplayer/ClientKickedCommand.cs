namespace OpenBve.Multiplayer
{
    /// <summary>A server message that this client has been kicked or banned; the removal notice is recorded with the server's reason.</summary>
    internal class ClientKickedCommand : ClientCommand
    {
        public ClientKickedCommand(Connection connection) : base(connection)
        {
        }

        public override void Invoke(global::Multiplayer.Data.Packet packet)
        {
            global::Multiplayer.KickCommandData data =
                global::Multiplayer.Data.PacketParser.Init(packet).GetData<global::Multiplayer.KickCommandData>();
            // An unreadable payload records no notice, so nothing tells the player of the removal.
            if (data == null)
            {
                return;
            }

            // The expiry is stored as received, in Unix milliseconds, without conversion.
            MultiplayerKickNotice.Set(new MultiplayerRemovalNotice
            {
                Kind = data.Kind,
                Reason = data.Reason,
                ByDispatcher = data.ByDispatcher,
                ExpiresAtUnixMs = data.ExpiresAtUnixMs,
            });
        }
    }
}
