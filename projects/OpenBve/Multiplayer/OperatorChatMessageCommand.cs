/*
 * Shows an operator chat message in the chat overlay, labelled with the sender's user name from
 * the client list or "Operator" when none is known. A target operator ID of zero or more marks it
 * as targeted, so it is emphasised and badged with that name.
 */
using Multiplayer;
using Multiplayer.Data;
namespace OpenBve.Multiplayer
{
	internal class OperatorChatMessageCommand : ClientCommand
	{
		public OperatorChatMessageCommand(Connection connection) : base(connection) { }

		public override void Invoke(Packet packet)
		{
			PacketParser parser = PacketParser.Init(packet);
			OperatorChatMessageData data = parser.GetData<OperatorChatMessageData>();

			ClientData sender = parser.GetData<ClientData>();
			if (data == null || sender == null)
				return;

			// Look up operator name
			string operatorName = "Operator";
			if (Connection.Clients.TryGetValue(sender.ID, out AllData senderData))
			{
				if (senderData?.OperatorData != null && !string.IsNullOrEmpty(senderData.OperatorData.UserName))
				{
					operatorName = senderData.OperatorData.UserName;
				}
			}

			bool emphasize = data.TargetOperatorClientId >= 0;  // targeted = highlight
			ChatOverlay.AddMessage(operatorName, data.MessageText, false, emphasize, emphasize ? operatorName : "");
		}
	}
}
