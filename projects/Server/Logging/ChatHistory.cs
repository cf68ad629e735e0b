using System;
using System.Collections.Generic;
using Multiplayer;
using Multiplayer.Data;

namespace Server.Logging
{
	/// <summary>Keeps the session's chat text, to replay to an operator as it connects.</summary>
	internal static class ChatHistory
	{
		private const int MaxEntries = 50;
		private const long DedupWindowMs = 1000L;

		// The same dispatcher order text arriving again within the dedup window is kept only once,
		// so a joining operator is not replayed it twice. Suppression is keyed by text alone.
		private static readonly Dictionary<string, long> _dispatcherDedup = new Dictionary<string, long>();

		internal struct Entry
		{
			internal readonly bool IsDispatcherOrder;
			internal readonly string SenderName; // operator entries only
			internal readonly string Text;
			internal readonly int SenderClientId;
			internal readonly int TargetDispatcherVirtualId; // operator entries: -1 = broadcast
			/// <summary>For operator entries, the sender's packet-layer data so the receiver sees the right ClientType.</summary>
			internal readonly ClientData SenderClientData;

			internal Entry(bool isDispatcherOrder, string senderName, string text,
				int senderClientId, int targetDispatcherVirtualId, ClientData senderClientData)
			{
				IsDispatcherOrder = isDispatcherOrder;
				SenderName = senderName;
				Text = text;
				SenderClientId = senderClientId;
				TargetDispatcherVirtualId = targetDispatcherVirtualId;
				SenderClientData = senderClientData;
			}
		}

		private static readonly List<Entry> _entries = new List<Entry>();
		private static readonly object _lock = new object();

		internal static void AddOperatorMessage(string senderName, ClientData senderClientData, OperatorChatMessageData chat)
		{
			// Only broadcast messages are kept for replay; targeted ones are not replayed.
			if (chat.TargetOperatorClientId >= 0)
			{
				return;
			}
			lock (_lock)
			{
				_entries.Add(new Entry(false, senderName, chat.MessageText,
					senderClientData.ID, chat.TargetDispatcherVirtualId, senderClientData));
				Trim();
			}
		}

		internal static void AddDispatcherMessage(string text, int senderClientId)
		{
			// See _dispatcherDedup: collapse repeated copies of a dispatcher order into one entry.
			long now = DateTime.UtcNow.Ticks / 10000L;
			lock (_lock)
			{
				long last;
				if (_dispatcherDedup.TryGetValue(text, out last) && now - last < DedupWindowMs)
				{
					return;
				}
				_dispatcherDedup[text] = now;
				_entries.Add(new Entry(true, string.Empty, text, senderClientId, -1,
					new ClientData { ID = senderClientId, Type = ClientType.Dispatcher }));
				Trim();
			}
		}

		internal static void ReplayTo(Server.Multiplayer.Connection target)
		{
			Entry[] entries;
			lock (_lock)
			{
				entries = _entries.ToArray();
			}
			foreach (Entry entry in entries)
			{
				if (entry.IsDispatcherOrder)
				{
					Packet packet = PacketBuilder.Init()
						.SetType(PacketType.DISPATCHER_ORDER)
						.AddData(new DispatcherOrderData
						{
							TargetClient = new ClientData { ID = target.Data.ClientData.ID, Type = ClientType.Operator },
							OrderType = entry.Text
						})
						.Build();
					target.SendData(packet);
				}
				else
				{
					Packet packet = PacketBuilder.Init()
						.SetType(PacketType.OPERATOR_CHAT_MESSAGE)
						.AddData(new OperatorChatMessageData
						{
							MessageText = entry.Text,
							TargetDispatcherVirtualId = entry.TargetDispatcherVirtualId,
							TargetOperatorClientId = -1
						})
						.AddData(entry.SenderClientData)
						.Build();
					target.SendData(packet);
				}
			}
		}

		private static void Trim()
		{
			while (_entries.Count > MaxEntries)
			{
				_entries.RemoveAt(0);
			}
		}
	}
}
