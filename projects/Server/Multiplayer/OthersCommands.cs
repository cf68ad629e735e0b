using System;
using Multiplayer;
using Multiplayer.Data;
using Server.Logging;

namespace Server.Multiplayer
{
	/// <summary>Forwards a dispatcher's order to the operator it is addressed to.</summary>
	internal class DispatcherOrderCommand : ServerCommand
    {

        public DispatcherOrderCommand(Connection connection) : base(connection) { }

        public override void Invoke(Packet packet)
		{
			PrintInfoAboutPacket(packet);

			if (!Connection.Server.IsValidConnection(Connection))
				return;

			if (Connection.Data.ClientData.Type != ClientType.Dispatcher)
			{
				Program.Logger.Info($"Non-dispatcher client (ID={Connection.Data.ClientData.ID}) attempted to send a dispatcher order. Ignoring.");
				return;
			}

			// We now validate the structure and target client here before forwarding
            DispatcherOrderData order = PacketParser.Init(packet).GetData<DispatcherOrderData>();

            if (order?.TargetClient == null)
            {
                Program.Logger.Info($"Dispatcher (ID={Connection.Data.ClientData.ID}) sent a dispatcher order with no target client. Ignoring.");
                return;
            }

			order.OrderType = Connection.Server.JudgedChatOrder(order.OrderType, Connection.Data.ClientData.ID);

			Program.Logger.Info(
				$"Dispatcher (ID={Connection.Data.ClientData.ID}) sent order '{order.OrderType}' to operator (ID={order.TargetClient.ID}).");

			ChatLog.Append("DISPATCHER", Connection.Data.ClientData.ID, "",
				$"OPERATOR #{order.TargetClient.ID}", order.OrderType);

			bool isChat = DispatcherText.IsChat(order.OrderType);
			ChatMessageKind kind = isChat ? ChatMessageKind.Direct : ChatMessageKind.Order;

			// A chat to a train the AI is driving would reach no player, so it is refused and the sender told.
			if (isChat && Connection.Server.HeldTrains.IsHeld(order.TargetClient.ID)
				&& DispatcherText.TryParseChatHeader(order.OrderType, out _, out int id, out _) && id >= 0)
			{
				Program.Logger.Info(
					$"Dispatcher chat (ID={Connection.Data.ClientData.ID}) to operator (ID={order.TargetClient.ID}) refused: the AI is driving that train.");
				OperatorChatMessageCommand.SendChatRejection(Connection,
					"Message not sent — the AI is driving this train, so there is no player to read it.",
					order.TargetClient.ID, order.OrderType);
				return;
			}

			if (isChat)
				ChatHistory.AddDispatcherMessage(order.OrderType, Connection.Data.ClientData.ID);

			// Caution, stop and hold orders go through the quick-action path; when that handles the order,
			// nothing is forwarded.
			AiQuickAction? replayed = order.OrderType switch
			{
				"caution" => AiQuickAction.Caution,
				"stop" => AiQuickAction.StopAtNextSignal,
				"hold" => AiQuickAction.Hold,
				_ => (AiQuickAction?)null
			};

			if (replayed != null)
			{
				Connection.Server.ApplyQuickAction(order.TargetClient.ID, replayed.Value, -1, QuickActionBy, out bool handled);
				if (handled)
					return;
			}

			// Rewrite the packet with the judged order before forwarding it.
			packet = global::Multiplayer.Account.JoinPacketSanitizer.Replacing(packet, order);

			bool targetFound = false;
			string refusal = null;

			Connection.Server.ExecuteForEachConnection((targetId, targetConnection) =>
			{
				if (targetId != order.TargetClient.ID)
					return;

				targetFound = true;

				if (!ChatDeliveryGate.IsDeliverable(ChatDeliveryGate.From(targetConnection.Data.OperatorData),
				                                    kind, out refusal))
					return;

				targetConnection.SendData(packet);
			});

			// An order the operator would not receive is reported back to the dispatcher.
			if (targetFound && refusal != null)
			{
				Program.Logger.Info(
					$"Dispatcher chat (ID={Connection.Data.ClientData.ID}) to operator (ID={order.TargetClient.ID}) refused: {refusal}");
				OperatorChatMessageCommand.SendChatRejection(Connection, refusal,
					order.TargetClient.ID, order.OrderType);
			}
		}
	}

	/// <summary>Stores the privacy settings of this operator and tells every connected dispatcher.</summary>
	internal class ChatPreferencesUpdateCommand : ServerCommand
	{
		public ChatPreferencesUpdateCommand(Connection connection) : base(connection) { }

		public override void Invoke(Packet packet)
		{
			PrintInfoAboutPacket(packet);

			if (!Connection.Server.IsValidConnection(Connection))
				return;

			if (Connection.Data.ClientData.Type != ClientType.Operator || Connection.Data.OperatorData == null)
			{
				Program.Logger.Info($"Non-operator client (ID={Connection.Data.ClientData.ID}) sent chat preferences. Ignoring.");
				return;
			}

			ChatPreferencesData preferences = PacketParser.Init(packet).GetData<ChatPreferencesData>();

			if (preferences == null)
				return;

			Connection.Data.OperatorData.AllowChat = preferences.AllowChat;
			Connection.Data.OperatorData.AllowPrivateMessages = preferences.AllowPrivateMessages;

			Program.Logger.Info(
				$"Operator (ID={Connection.Data.ClientData.ID}) chat preferences: chat={preferences.AllowChat}, private={preferences.AllowPrivateMessages}");

			Connection.Server.ExecuteForEachConnection((_, conn) =>
			{
				if (conn.Data.ClientData.Type != ClientType.Dispatcher)
					return;

				conn.SendData(PacketBuilder.Init().SetType(PacketType.CHAT_PREFERENCES_UPDATE)
					.AddData(preferences).AddData(Connection.Data.ClientData).Build());
			});
		}
	}

	/// <summary>
	/// Lets a dispatcher allow or withhold AI mode for one operator. Forwarded only to that
	/// operator's connection.
	/// </summary>
	internal class DispatcherSetAiModeCommand : ServerCommand
	{
		public DispatcherSetAiModeCommand(Connection connection) : base(connection) { }

		public override void Invoke(Packet packet)
		{
			PrintInfoAboutPacket(packet);

			if (!Connection.Server.IsValidConnection(Connection))
				return;

			if (Connection.Data.ClientData.Type != ClientType.Dispatcher)
			{
				Program.Logger.Info($"Non-dispatcher client (ID={Connection.Data.ClientData.ID}) attempted to change another operator's AI mode. Ignoring.");
				return;
			}

			AiModeCommandData command = PacketParser.Init(packet).GetData<AiModeCommandData>();

			if (command == null)
			{
				Program.Logger.Info($"Dispatcher (ID={Connection.Data.ClientData.ID}) sent a AI mode command with no payload. Ignoring.");
				return;
			}

			bool targetFound = false;

			Connection.Server.ExecuteForEachConnection((id, targetConnection) =>
			{
				if (id != command.TargetClientId)
					return;

				targetFound = true;
				targetConnection.SendData(packet);
			});

			if (!targetFound)
			{
				Program.Logger.Info($"Dispatcher (ID={Connection.Data.ClientData.ID}) sent a AI mode command to operator (ID={command.TargetClientId}), who is not connected.");
				return;
			}

			Program.Logger.Info($"Dispatcher (ID={Connection.Data.ClientData.ID}) {(command.Enabled ? "allowed" : "withheld")} AI mode for operator (ID={command.TargetClientId}).");
		}
	}

	/// <summary>
	/// Lets a dispatcher allow or forbid faster than realtime time acceleration for one operator's
	/// simulation. Forwarded only to that operator's connection.
	/// </summary>
	internal class DispatcherSetTimeFactorCommand : ServerCommand
	{
		public DispatcherSetTimeFactorCommand(Connection connection) : base(connection) { }

		public override void Invoke(Packet packet)
		{
			PrintInfoAboutPacket(packet);

			if (!Connection.Server.IsValidConnection(Connection))
				return;

			if (Connection.Data.ClientData.Type != ClientType.Dispatcher)
			{
				Program.Logger.Info($"Non-dispatcher client (ID={Connection.Data.ClientData.ID}) attempted to change another operator's time acceleration. Ignoring.");
				return;
			}

			TimeFactorCommandData command = PacketParser.Init(packet).GetData<TimeFactorCommandData>();

			if (command == null)
			{
				Program.Logger.Info($"Dispatcher (ID={Connection.Data.ClientData.ID}) sent a time acceleration command with no payload. Ignoring.");
				return;
			}

			bool targetFound = false;

			Connection.Server.ExecuteForEachConnection((id, targetConnection) =>
			{
				if (id != command.TargetClientId)
					return;

				targetFound = true;
				targetConnection.SendData(packet);
			});

			if (!targetFound)
			{
				Program.Logger.Info($"Dispatcher (ID={Connection.Data.ClientData.ID}) sent a time acceleration command to operator (ID={command.TargetClientId}), who is not connected.");
				return;
			}

			Program.Logger.Info($"Dispatcher (ID={Connection.Data.ClientData.ID}) {(command.Enabled ? "allowed" : "withheld")} time acceleration for operator (ID={command.TargetClientId}).");
		}
	}

	/// <summary>
	/// Lets a dispatcher set the colour another client's clients/trains all show up in. Forwarded
	/// only to that client's connection.
	/// </summary>
	internal class DispatcherSetPlayerColourCommand : ServerCommand
	{
		public DispatcherSetPlayerColourCommand(Connection connection) : base(connection) { }

		public override void Invoke(Packet packet)
		{
			PrintInfoAboutPacket(packet);

			if (!Connection.Server.IsValidConnection(Connection))
				return;

			if (Connection.Data.ClientData.Type != ClientType.Dispatcher)
			{
				Program.Logger.Info($"Non-dispatcher client (ID={Connection.Data.ClientData.ID}) attempted to change another operator's colour. Ignoring.");
				return;
			}

			PlayerColourCommandData command = PacketParser.Init(packet).GetData<PlayerColourCommandData>();

			if (command == null)
			{
				Program.Logger.Info($"Dispatcher (ID={Connection.Data.ClientData.ID}) sent a colour command with no payload. Ignoring.");
				return;
			}

			bool targetFound = false;

			Connection.Server.ExecuteForEachConnection((id, targetConnection) =>
			{
				if (id != command.TargetClientId)
					return;

				targetFound = true;
				targetConnection.SendData(packet);
			});

			if (!targetFound)
			{
				Program.Logger.Info($"Dispatcher (ID={Connection.Data.ClientData.ID}) sent a colour command to operator (ID={command.TargetClientId}), who is not connected.");
				return;
			}

			Program.Logger.Info($"Dispatcher (ID={Connection.Data.ClientData.ID}) set operator (ID={command.TargetClientId}) colour to #{command.Colour:X6}.");
		}
	}

	/// <summary>A dispatcher silences (or restores) an operator's public main-channel chat.</summary>
	internal class DispatcherMuteChatCommand : ServerCommand
	{
		public DispatcherMuteChatCommand(Connection connection) : base(connection) { }

		public override void Invoke(Packet packet)
		{
			PrintInfoAboutPacket(packet);

			if (!Connection.Server.IsValidConnection(Connection))
				return;

			if (Connection.Data.ClientData.Type != ClientType.Dispatcher)
			{
				Program.Logger.Info($"Non-dispatcher client (ID={Connection.Data.ClientData.ID}) tried to mute chat. Ignoring.");
				return;
			}

			MuteChatCommandData command = PacketParser.Init(packet).GetData<MuteChatCommandData>();

			if (command == null)
				return;

			bool found = false;

			Connection.Server.ExecuteForEachConnection((id, conn) =>
			{
				if (conn.Data.ClientData.Type != ClientType.Operator)
					return;

				if (conn.Data.ClientData.ID != command.TargetClientId)
					return;

				conn.Data.ChatMutedByDispatcher = command.Muted;
				found = true;
			});

			if (!found)
			{
				Program.Logger.Info($"Chat mute for unknown operator (ID={command.TargetClientId}). Ignoring.");
				return;
			}

			Program.Logger.Info(
				$"[Chat] Dispatcher (ID={Connection.Data.ClientData.ID}) {(command.Muted ? "muted" : "unmuted")} operator (ID={command.TargetClientId}) on the main channel.");
		}
	}

	/// <summary>
	/// Relays an operator's typed message: a private one to the named operator, anything else to
	/// the dispatchers.
	/// </summary>
	internal class OperatorChatMessageCommand : ServerCommand
	{
		/// <summary>The refusal shown to an operator whose main-channel chat has been switched off.</summary>
		public const string MutedRefusal =
			"A dispatcher has turned off your main channel messages. You can still send private messages.";

		public OperatorChatMessageCommand(Connection connection) : base(connection) { }

		/// <summary>Tells a sender their message was not delivered, and why, leaving it in their box to fix.</summary>
		internal static void SendChatRejection(Connection sender, string reason, int targetClientId,
			string originalMessage)
		{
			try
			{
				sender.SendData(PacketBuilder.Init().SetType(PacketType.ChatMessageRejected)
					.AddData(new ChatRejectionData
					{
						Reason = reason,
						TargetClientId = targetClientId,
						OriginalMessage = originalMessage ?? ""
					}).Build());
			}
			catch (Exception ex)
			{
				Program.Logger.Error("Failed to send chat rejection: " + ex.Message);
			}
		}

		public override void Invoke(Packet packet)
		{
			PrintInfoAboutPacket(packet);

			if (!Connection.Server.IsValidConnection(Connection))
				return;

			if (Connection.Data.ClientData.Type != ClientType.Operator)
			{
				Program.Logger.Info($"Non-operator client (ID={Connection.Data.ClientData.ID}) sent a chat message. Ignoring.");
				return;
			}

			OperatorChatMessageData chat = PacketParser.Init(packet).GetData<OperatorChatMessageData>();

			if (chat == null)
				return;

			string userName = Connection.Data.OperatorData?.UserName ?? "";

			Program.Logger.Info($"Operator (ID={Connection.Data.ClientData.ID}) chat: {chat.MessageText}");

			string destination = chat.TargetOperatorClientId >= 0
				? $"OPERATOR #{chat.TargetOperatorClientId}"
				: chat.TargetDispatcherVirtualId >= 0
					? $"DISPATCHER VID={chat.TargetDispatcherVirtualId}"
					: "ALL DISPATCHERS";
			ChatLog.Append("OPERATOR", Connection.Data.ClientData.ID, userName, destination, chat.MessageText);

			// Retain the message in the chat history.
			ChatHistory.AddOperatorMessage(userName, Connection.Data.ClientData, chat);

			// Stamp the sender onto the packet before it is forwarded.
			packet = global::Multiplayer.Account.JoinPacketSanitizer.StampSender(packet, Connection.Data.ClientData);

			if (chat.TargetOperatorClientId >= 0)
			{
				// Covers the case where the recipient is missing or has switched their inbox off, so that
				// a message addressed to nobody does not simply look as though it was delivered.
				bool targetFound = false;
				string refusal = null;

				Connection.Server.ExecuteForEachConnection((id, conn) =>
				{
					if (id == Connection.Data.ClientData.ID)
						return;

					if (conn.Data.ClientData.Type != ClientType.Operator || conn.Data.ClientData.ID != chat.TargetOperatorClientId)
						return;

					targetFound = true;

					if (!ChatDeliveryGate.IsDeliverable(ChatDeliveryGate.From(conn.Data.OperatorData),
					                                    ChatMessageKind.Direct, out refusal))
						return;

					conn.SendData(packet);
				});

				// A message to oneself is skipped above and is not reported as refused.
				if (!targetFound && chat.TargetOperatorClientId != Connection.Data.ClientData.ID)
				{
					refusal = Connection.Server.HeldTrains.IsHeld(chat.TargetOperatorClientId)
						? "Message not sent — the AI is driving this train, so there is no player to read it."
						: "Message not sent — this player is no longer connected.";
				}

				if (refusal != null)
				{
					Program.Logger.Info(
						$"Chat from operator (ID={Connection.Data.ClientData.ID}) to operator (ID={chat.TargetOperatorClientId}) refused: {refusal}");
					SendChatRejection(Connection, refusal, chat.TargetOperatorClientId, chat.MessageText);
				}
			}
			else
			{
				// The main channel is refused to an operator a dispatcher has muted, but the message is kept
				// in their box so they can send it once permitted again.
				if (chat.TargetDispatcherVirtualId < 0 && Connection.Data.ChatMutedByDispatcher)
				{
					Program.Logger.Info(
						$"Main-channel chat from muted operator (ID={Connection.Data.ClientData.ID}) refused.");
					SendChatRejection(Connection, MutedRefusal, -1, chat.MessageText);
					return;
				}

				Connection.Server.ExecuteForEachConnection((id, conn) =>
				{
					if (id == Connection.Data.ClientData.ID)
						return;

					if (conn.Data.ClientData.Type == ClientType.Dispatcher)
						conn.SendData(packet);
				});
			}
		}
	}
}
