namespace OpenBve.Multiplayer
{
    /// <summary>Records the host's authoritative route clock so remote drivers see it pass while they wait.</summary>
    internal class ServerClockCommand : ClientCommand
    {
        public ServerClockCommand(Connection connection) : base(connection)
        {
        }

        public override void Invoke(global::Multiplayer.Data.Packet packet)
        {
            global::Multiplayer.Data.ServerClockData clock =
                global::Multiplayer.Data.PacketParser.Init(packet).GetData<global::Multiplayer.Data.ServerClockData>();
            // Noted on the receive thread straight away, not queued like the train commands.
            MultiplayerClock.Note(clock);
        }
    }
}
