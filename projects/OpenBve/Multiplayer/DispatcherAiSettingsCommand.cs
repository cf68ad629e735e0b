namespace OpenBve.Multiplayer
{
    /// <summary>The dispatcher program's own settings, applied the moment the person at the console changes them.</summary>
    internal class DispatcherAiSettingsCommand : ClientCommand
    {
        public DispatcherAiSettingsCommand(Connection connection) : base(connection)
        {
        }

        public override void Invoke(global::Multiplayer.Data.Packet packet)
        {
            // No target check and no queuing: every client that receives the settings passes them
            // to the AI director on the receive thread.
            global::Multiplayer.Data.DispatcherAiSettingsData settings =
                global::Multiplayer.Data.PacketParser.Init(packet).GetData<global::Multiplayer.Data.DispatcherAiSettingsData>();

            // The settings are handed to the AI director as they arrive.
            AiDirector.NoteAiSettings(settings);
        }
    }
}
