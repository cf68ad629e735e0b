/*
 * Turns a dispatcher order packet into text for this client, handling untargeted orders and those
 * aimed at this client's ID. The three known keywords map to fixed orange messages, and a value
 * starting with '[' is parsed as an instant message for the chat overlay. Any other value is shown
 * after a generic prefix.
 */
using Multiplayer;
using Multiplayer.Data;
namespace OpenBve.Multiplayer
{
	internal class DispatcherOrderCommand : ClientCommand
	{
		public DispatcherOrderCommand(Connection connection) : base(connection)
		{
		}
		public override void Invoke(Packet packet)
		{
			DispatcherOrderData data = PacketParser.Init(packet).GetData<DispatcherOrderData>();
			if (data == null || Connection.Data == null) return;

			// Only act if this order is for us
			if (data.TargetClient != null && data.TargetClient.ID != Connection.Data.ID) return;

			string orderText;
			if (data.OrderType == "caution")
			{
				orderText = "Dispatcher: Proceed with caution. Reduce speed.";
			}
			else if (data.OrderType == "stop")
			{
				orderText = "Dispatcher: Hold at next signal.";
			}
			else if (data.OrderType == "hold")
			{
				orderText = "Dispatcher: Hold position until further notice.";
			}
			else if (data.OrderType != null && data.OrderType.StartsWith("["))
			{
				// IM message: [Name]: text or [Name|badgeType]: text
				string raw = data.OrderType;
				// Example: "[Ops|2]: hello" gives bracketClose 6 and senderPart "Ops|2"; skipping
				// the colon and space leaves imMessage "hello".
				int bracketClose = raw.IndexOf(']');
				if (bracketClose < 0)
				{
					ChatOverlay.AddMessage("Dispatcher", raw, false, false, "");
					return;
				}

				string senderPart = raw.Substring(1, bracketClose - 1);
				int textStart = bracketClose + 1;
				while (textStart < raw.Length && (raw[textStart] == ':' || raw[textStart] == ' '))
					textStart++;
				string imMessage = raw.Substring(textStart);

				// Parse sender name and optional badge type
				string senderName = senderPart;
				int badgeType = -1;
				int pipe = senderPart.IndexOf('|');
				if (pipe >= 0)
				{
					int bt;
					// The name is split only for a numeric suffix; "[Ops|x]" keeps "Ops|x" as the
					// sender with badge -1.
					if (int.TryParse(senderPart.Substring(pipe + 1), out bt))
					{
						senderName = senderPart.Substring(0, pipe);
						badgeType = bt;
					}
				}

				// Update contact list
				ChatOverlay.UpdateDispatcherEntry(senderName, badgeType);

				// Add message, emphasised when the sender has a badge
				bool emphasizeMsg = badgeType >= 0;
				// The badge argument carries the sender's name rather than the number, and is
				// empty for an unbadged sender.
				string msgBadgeType = badgeType >= 0 ? senderName : "";
				ChatOverlay.AddMessage(senderName, imMessage, false, emphasizeMsg, msgBadgeType);
				return;
			}
			else
			{
				// Unknown order type, display as is
				orderText = "Dispatcher order received: " + data.OrderType;
			}

			MultiplayerMessages.Show(orderText, OpenBveApi.Colors.MessageColor.Orange);
		}
	}
}
