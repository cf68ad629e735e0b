/*
 * Applies a dispatcher's colour change to this client's own train and tells the player about it.
 */
namespace OpenBve.Multiplayer
{
    internal class DispatcherSetPlayerColourCommand : ClientCommand
    {
        public DispatcherSetPlayerColourCommand(Connection connection) : base(connection)
        {
        }

        public override void Invoke(global::Multiplayer.Data.Packet packet)
        {
            global::Multiplayer.PlayerColourCommandData data = global::Multiplayer.Data.PacketParser.Init(packet).GetData<global::Multiplayer.PlayerColourCommandData>();
            if (data == null || Connection.Data == null)
            {
                return;
            }

            // A dispatcher colouring one passenger's train does not repaint
            // every other client in the room.
            if (data.TargetClientId != Connection.Data.ID)
            {
                return;
            }

            // Masking with 0xffffff keeps only the low 24 bits, so any higher bits are dropped;
            // for example, 0x12AABBCC becomes 0xAABBCC.
            MultiplayerLifecycle.Colour = data.Colour & 0xffffff;
            MultiplayerMessages.Show("A dispatcher has changed your train colour", OpenBveApi.Colors.MessageColor.White);
        }
    }
}
