namespace OpenBve.Multiplayer
{
    /// <summary>A dispatcher passing a driven train back to its operator. Applied on the manager thread when it concerns this game's train.</summary>
    internal class ServerHandBackCommand : ClientCommand
    {
        public ServerHandBackCommand(Connection connection) : base(connection)
        {
        }

        public override void Invoke(global::Multiplayer.Data.Packet packet)
        {
            global::Multiplayer.Data.HandBackData handBack =
                global::Multiplayer.Data.PacketParser.Init(packet).GetData<global::Multiplayer.Data.HandBackData>();
            // Hand-backs of other players' trains are ignored, as is any before the welcome
            // supplies our ID.
            if (handBack == null || Connection.Data == null || handBack.PlayerId != Connection.Data.ID)
            {
                return; // not this game's train
            }

            // Driving state is read by the simulation thread; mutate there.
            Connection.AddActionForPrecessing(() =>
            {
                AiDirector.NoteHandBack(handBack);
            }, "HandBack id=" + handBack.TrainId);
        }
    }
}
