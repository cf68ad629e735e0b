/*
 * Reads a chat rejection from the packet and shows its reason as a system notice in the chat
 * overlay. A missing body or an empty reason shows nothing.
 */
using Multiplayer;
using Multiplayer.Data;

namespace OpenBve.Multiplayer
{
	internal class ChatMessageRejectedCommand : ClientCommand
	{
		public ChatMessageRejectedCommand(Connection connection) : base(connection)
		{
		}

		public override void Invoke(Packet packet)
		{
			ChatRejectionData data = PacketParser.Init(packet).GetData<ChatRejectionData>();
			if (data == null || string.IsNullOrEmpty(data.Reason)) return;

			ChatOverlay.AddSystemNotice(data.Reason);
		}
	}
}
