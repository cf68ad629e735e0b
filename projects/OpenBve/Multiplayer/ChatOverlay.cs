using System;
using System.Collections.Generic;
using Multiplayer;
using Multiplayer.Data;
using OpenBveApi.Interface;
using OpenBveApi.Trains;

namespace OpenBve.Multiplayer
{
	internal static class ChatOverlay
	{
		// Maximum last chat messages held in memory while the overlay is shown.
		private const int MaxMessages = 50;

		// Maximum number of sends allowed within one SpamWindowMs window.
		private const int SpamMaxMessages = 5;

		// Sliding window length over which SpamMaxMessages applies.
		private const long SpamWindowMs = 10000;

		// Minimum interval between consecutive sends.
		private const long SpamMinIntervalMs = 750;

		// Maximum length of the input line.
		private const int MaxInputLength = 200;

		// Monotonic stopwatch for the send-side rate-limit gate — the gate
		// uses elapsed time, not wall-clock DateTime.
		private static readonly System.Diagnostics.Stopwatch _clock
			= System.Diagnostics.Stopwatch.StartNew();

		// Last successful send time (ms on the monotonic clock); before any send, one interval before the clock started.
		private static long _lastSendTick = -SpamMinIntervalMs;

		// Counter for the current 10s sliding window.
		private static int _windowCount;

		// Window start time (ms on the monotonic clock).
		private static long _windowStartTick;

		// True while the user is actively typing in the chat box (chat mode ON).
		internal static bool IsActive = false;

		// True when a message arrived while chat was not active.
		internal static bool HasUnread = false;

		/// <summary>
		/// Character buffer for the user's active input line.
		/// </summary>
		internal static string InputText = string.Empty;

		// ChatEnabled = master switch for the chat console.
		// AllowPrivateMessages = the player's private-message preference.
		// ApplyPreferences applies both locally; SetPreferences also stores
		// them in the options and sends them to the server.
		internal static bool ChatEnabled = true;
		internal static bool AllowPrivateMessages = true;

		// Name of the current direct-chat target, with the dispatcher's
		// virtual id (or -1) and the operator's client id (or -1).
		// An empty name means the general channel.
		internal static string TargetDispatcherName = string.Empty;
		internal static int TargetDispatcherVirtualId = -1;
		internal static int TargetOperatorClientId = -1;
		// Dispatcher list. Each entry has the dispatcher's virtual id and
		// the network ClientId of a connected dispatcher client.
		public struct DispatcherEntry
		{
			public string Name;
			// >= 0 for cron-created virtual dispatchers.
			public int VirtualId;
			// >= 0 for real connected dispatcher clients.
			public int ClientId;
		}
		private static readonly List<DispatcherEntry> _dispatchers = new List<DispatcherEntry>();
		// Clickable target list — recomputed each frame at draw time.
		public struct ClickTarget
		{
			public int X, Y, W, H;
			public string Name;
			// >= 0 for cron-created virtual dispatchers.
			public int VirtualId;
			// >= 0 for a real connected train-operator client.
			public int OperatorClientId;
			public bool IsDispatcher;
		}
		private const int MaxClickTargets = 24;
		internal static readonly ClickTarget[] ClickTargets = new ClickTarget[MaxClickTargets];
		internal static int ClickTargetCount;

		// Button rectangles, set when the overlay is drawn. A width of zero
		// means the button is not shown.
		internal static int SendButtonX;
		internal static int SendButtonY;
		internal static int SendButtonW;
		internal static int SendButtonH;
		internal static int ClearButtonX;
		internal static int ClearButtonY;
		internal static int ClearButtonW;
		internal static int ClearButtonH;
		internal static int ToggleButtonX;
		internal static int ToggleButtonY;
		internal static int ToggleButtonW;
		internal static int ToggleButtonH;

		/// <summary>A single line in the chat history.</summary>
		public struct ChatMessage
		{
			public string SenderName;
			public string Text;
			public bool IsFromSelf;
			public DateTime Timestamp;
			public bool IsDirect;
			public string PeerName;
		}

		private static readonly Queue<ChatMessage> _messages = new Queue<ChatMessage>();

		/// <summary>
		/// Remembers which direct conversation was lost and to whom, so it
		/// can be resumed when that player comes back.
		/// </summary>
		private static readonly ChatRoster.LostConversation _lostConversation
			= new ChatRoster.LostConversation();

		/// <summary>Applies the chat preferences locally.</summary>
		internal static void ApplyPreferences(bool chatEnabled, bool allowPrivateMessages)
		{
			ChatEnabled = chatEnabled;
			AllowPrivateMessages = allowPrivateMessages;
			if (!ChatEnabled)
			{
				InputText = string.Empty;
				HasUnread = false;
				ClearReplyTarget();
			}
		}

		/// <summary>Applies the chat preferences, stores them in the options and tells the server.</summary>
		internal static void SetPreferences(bool chatEnabled, bool allowPrivateMessages)
		{
			ApplyPreferences(chatEnabled, allowPrivateMessages);
			Interface.CurrentOptions.ChatEnabled = chatEnabled;
			Interface.CurrentOptions.ChatAllowPrivateMessages = allowPrivateMessages;
			if (Program.Connection == null) return;
			var packet = PacketBuilder.Init()
				.SetType(PacketType.CHAT_PREFERENCES_UPDATE)
				.AddData(new ChatPreferencesData
				{
					AllowChat            = chatEnabled,
					AllowPrivateMessages = allowPrivateMessages
				})
				.Build();
			Program.Connection.SendData(packet);
		}

		/// <summary>Adds a system line to the conversation currently shown.</summary>
		internal static void AddSystemNotice(string text)
		{
			if (string.IsNullOrEmpty(text)) return;
			ChatRoster.Filing filing = ChatRoster.Filing.Notice(TargetDispatcherName);
			AddMessage("System", text, false, filing.IsDirect, filing.PeerName);
		}

		// An id is online, not necessarily a human player: AI crew rows are
		// published under a real client id too.

		/// <summary>~ Is this client a human that can read a message? ~</summary>
		internal static bool IsMessageable(int clientId, OperatorData op)
		{
			// A missing row is a departure.
			if (op == null) return false;
			return ChatRoster.IsMessageable(HeldTrains.EverHeld(clientId), op.UserName);
		}

		/// <summary>
		/// ~ Will this client still be reachable? ~
		///
		/// Takes the connection rather than reading the active one.
		/// </summary>
		private static bool IsMessageable(Connection connection, int clientId)
		{
			AllData c;
			return connection?.Clients != null
				&& connection.Clients.TryGetValue(clientId, out c)
				&& IsMessageable(clientId, c?.OperatorData);
		}

		/// <summary>
		/// ~ The reason a direct message cannot be sent, or null when it can ~
		/// </summary>
		private static string RefusalFor(Connection connection, int clientId)
		{
			AllData client;

			// Absent from the roster, or without an operator row.
			if (connection?.Clients == null
				|| !connection.Clients.TryGetValue(clientId, out client)
				|| client?.OperatorData == null)
			{
				return "Message not sent — this player is no longer connected.";
			}

			// The row exists, but the train is no longer driven by a player.
			if (!IsMessageable(clientId, client.OperatorData))
				return "Message not sent — the AI is driving this train, so there is no player to read it.";

			return null;
		}

		/// <summary>
		/// Read-only snapshot of the dispatcher list for the chat
		/// console panel. Names + IDs only — clicking an entry
		/// calls SetReplyTarget.
		/// </summary>
		internal static IReadOnlyList<DispatcherEntry> Dispatchers
		{
			get { return _dispatchers; }
		}

		// Sets a dispatcher as the direct-chat target. A new target
		// replaces the previous one.
		internal static void SetReplyTarget(string name, int virtualId)
		{
			TargetDispatcherName = name;
			TargetDispatcherVirtualId = virtualId;
			TargetOperatorClientId = -1;
			_lostConversation.Forget();
			UpdateDispatcherEntry(name, virtualId);
		}
		/// <summary>
		/// Keep the clickable dispatcher roster in step with a reply
		/// target, so chat can reply to the dispatcher before the
		/// dispatcher list has arrived.
		/// </summary>
		internal static void UpdateDispatcherEntry(string name, int virtualId)
		{
			if (virtualId < 0 || string.IsNullOrEmpty(name))
				return;
			for (int i = 0; i < _dispatchers.Count; i++)
			{
				var entry = _dispatchers[i];
				if (entry.VirtualId == virtualId)
				{
					entry.Name = name;
					_dispatchers[i] = entry;
					return;
				}
			}
			for (int i = 0; i < _dispatchers.Count; i++)
			{
				var entry = _dispatchers[i];
				if (entry.VirtualId < 0)
				{
					entry.Name = name;
					entry.VirtualId = virtualId;
					_dispatchers[i] = entry;
					return;
				}
			}
			_dispatchers.Add(new DispatcherEntry
			{
				Name = name,
				VirtualId = virtualId,
				ClientId = -1
			});
		}
		// Direct mode where the other end is a train operator, reached at
		// their client id.
		internal static void SetOperatorTarget(string name, int clientId)
		{
			TargetDispatcherName = name;
			TargetDispatcherVirtualId = -1;
			TargetOperatorClientId = clientId;
			_lostConversation.Forget();
		}
		// Dispatcher list helpers.
		internal static void RegisterDispatcher(int clientId)
		{
			for (int i = 0; i < _dispatchers.Count; i++)
			{
				if (_dispatchers[i].ClientId == clientId) return;
			}
			// Placeholder name for a connected dispatcher client.
			_dispatchers.Add(new DispatcherEntry
			{
				Name = "Dispatcher #" + clientId,
				VirtualId = -1,
				ClientId = clientId
			});
		}
		internal static void UnregisterDispatcher(int clientId)
		{
			for (int i = _dispatchers.Count - 1; i >= 0; i--)
			{
				if (_dispatchers[i].ClientId == clientId)
				{
					_dispatchers.RemoveAt(i);
					return;
				}
			}
		}

		// Clears the direct-chat target. After this, outbound
		// messages go to the general channel.
		internal static void ClearReplyTarget()
		{
			TargetDispatcherName = string.Empty;
			TargetDispatcherVirtualId = -1;
			TargetOperatorClientId = -1;
			_lostConversation.Forget();
		}

		/// <summary>Resets the last-dispatcher memory on disconnect.</summary>
		internal static void Reset()
		{
			ClearReplyTarget();
		}

		// Called after the client roster changes. Validates only an operator
		// id target: a target that is no longer messageable is moved to the
		// same player under a new id, or else dropped and remembered as a
		// lost conversation. With no operator target, a lost conversation is
		// resumed when its player returns.
		internal static void RevalidateTarget(Connection connection)
		{
			if (connection == null) return;
			if (Program.MultiplayerTestMode) NoteRoster(connection);

			int clientId = TargetOperatorClientId;
			if (clientId < 0)
			{
				FollowBack(connection);
				return;
			}
			if (IsMessageable(connection, clientId)) return;

			int retargeted = ChatRoster.Retarget(TargetDispatcherName, clientId, Candidates(connection));
			if (retargeted >= 0)
			{
				TargetOperatorClientId = retargeted;
				return;
			}

			string name = TargetDispatcherName;
			ClearReplyTarget();
			_lostConversation.Lose(name, clientId);
			AddSystemNotice(ChatRoster.LeftNotice(name));
		}

		/// <summary>
		/// Resumes a lost direct conversation when its player is back on
		/// the roster.
		/// </summary>
		private static void FollowBack(Connection connection)
		{
			// Nothing was lost, so there is nothing to take back.
			if (!_lostConversation.IsRemembered) return;

			string key = _lostConversation.Key;
			int id = _lostConversation.FollowBack(!IsInDirectConversation, Candidates(connection));

			if (id < 0) return;

			SetOperatorTarget(key, id);
			AddSystemNotice(ChatRoster.BackNotice(key));
		}

		/// <summary>
		/// The roster as the chat logic sees it — one row per client with
		/// an operator row, keyed by name, with whether it is messageable.
		/// </summary>
		private static IEnumerable<ChatRoster.Candidate> Candidates(Connection connection)
		{
			if (connection?.Clients == null)
				yield break;

			foreach (var c in connection.Clients)
			{
				var op = c.Value?.OperatorData;
				if (op == null) continue;

				yield return new ChatRoster.Candidate(
					c.Key, OperatorName.Key(op.UserName, c.Key), IsMessageable(c.Key, op));
			}
		}

		/// <summary>
		/// Notes which clients the chat shows and hides, and reports it to
		/// the test metrics only when that changes.
		/// </summary>
		private static string _notedRoster;

		private static void NoteRoster(Connection connection)
		{
			if (connection.Clients == null) return;

			var list = new System.Collections.Generic.List<int>();
			var hidden = new System.Collections.Generic.List<int>();

			foreach (var c in connection.Clients)
			{
				// Judge the row directly — no IsMessageable(id) inside, which
				// would go back through this same dictionary mid-enumeration.
				var op = c.Value?.OperatorData;

				if (op == null)
					continue;

				if (IsMessageable(c.Key, op)) list.Add(c.Key);
				else hidden.Add(c.Key);
			}

			list.Sort();
			hidden.Sort();

			var shown = string.Join(",", list);
			var missed = string.Join(",", hidden);

			string note = shown + "|" + missed;
			if (note == _notedRoster) return;
			_notedRoster = note;

			var selfId = connection.Data?.ID ?? -1;

			global::Multiplayer.Diagnostics.MultiplayerTestMetrics.Emit(
				"chat_roster",
				("ids", shown), ("count", list.Count),
				("hidden", missed), ("self", selfId));
		}

		/// <summary>
		/// Thread-safe snapshot of the retained chat history (FIFO order).
		/// </summary>
		internal static ChatMessage[] GetMessages()
		{
			lock (_messages) { return _messages.ToArray(); }
		}

		// Thread-safe snapshot of the conversation currently being held: the
		// messages shown for the current target.
		internal static ChatMessage[] GetConversationMessages()
		{
			lock (_messages)
			{
				var all = _messages.ToArray();
				string target = TargetDispatcherName;
				int n = 0;
				for (int i = 0; i < all.Length; i++)
				{
					if (ChatRoster.IsShownIn(target, all[i].IsDirect, all[i].PeerName)) n++;
				}
				var visible = new ChatMessage[n];
				int j = 0;
				for (int i = 0; i < all.Length; i++)
				{
					if (ChatRoster.IsShownIn(target, all[i].IsDirect, all[i].PeerName))
						visible[j++] = all[i];
				}
				return visible;
			}
		}

		// True while a direct-chat target is set.
		internal static bool IsInDirectConversation
		{
			get { return !string.IsNullOrEmpty(TargetDispatcherName); }
		}

		// The label shown for the current target.
		internal static string TargetLabel
		{
			get { return TargetDispatcherName; }
		}

		// ~ Toggle / open / close ~
		internal static void Activate() { IsActive = true; HasUnread = false; }

		/// <summary>Toggles the chat on or off, keeping the private-message preference.</summary>
		internal static void ToggleChat()
		{
			SetPreferences(!ChatEnabled, AllowPrivateMessages);
		}
		internal static void Deactivate()
		{
			IsActive = false;
			InputText = string.Empty;
			ClearReplyTarget();
		}

		// ~ Input ~
		/// <summary> Appends a character to the active input line. </summary>
		internal static void AppendChar(char c)
		{
			if (!ChatEnabled) return;
			InputText = ChatText.AppendCharacter(InputText, c, MaxInputLength);
		}
		/// <summary> Removes the last character from the input line. </summary>
		internal static void Backspace()
		{
			if (!ChatEnabled) return;
			if (InputText.Length > 0)
				InputText = ChatText.RemoveLastCharacter(InputText);
			else if (IsInDirectConversation)
			{
				// On an empty line, Backspace returns to the general channel.
				ClearReplyTarget();
			}
		}

		// ~ Message store ~
		// Called from any thread (send loop / message parser).
		internal static void AddMessage(string senderName, string text, bool isFromSelf = false, bool isDirect = false, string peerName = "")
		{
			lock (_messages)
			{
				_messages.Enqueue(new ChatMessage
				{
					SenderName = senderName,
					Text       = text,
					IsFromSelf = isFromSelf,
					Timestamp  = DateTime.Now,
					IsDirect   = isDirect,
					PeerName   = peerName
				});
				while (_messages.Count > MaxMessages) _messages.Dequeue();
			}
			if (!IsActive) HasUnread = true;
		}

		// ~ Click handling ~
		internal static bool TryHandleClick(int x, int y)
		{
			if (!IsActive) return false;
			if (ToggleButtonW > 0
				&& x >= ToggleButtonX && x <= ToggleButtonX + ToggleButtonW
				&& y >= ToggleButtonY && y <= ToggleButtonY + ToggleButtonH)
			{
				ToggleChat();
				return true;
			}
			if (!ChatEnabled) return true;
			if (SendButtonW > 0
				&& x >= SendButtonX && x <= SendButtonX + SendButtonW
				&& y >= SendButtonY && y <= SendButtonY + SendButtonH)
			{
				// Same path as the Return key.
				Submit();
				return true;
			}
			if (ClearButtonW > 0
				&& x >= ClearButtonX && x <= ClearButtonX + ClearButtonW
				&& y >= ClearButtonY && y <= ClearButtonY + ClearButtonH)
			{
				ClearReplyTarget();
				return true;
			}
			for (int i = 0; i < ClickTargetCount; i++)
			{
				var t = ClickTargets[i];
				if (x >= t.X && x <= t.X + t.W
					&& y >= t.Y && y <= t.Y + t.H)
				{
					if (t.VirtualId >= 0)
						SetReplyTarget(t.Name, t.VirtualId);
					else if (t.IsDispatcher) SetReplyTarget(t.Name, -1);
					else if (IsMessageable(Program.Connection, t.OperatorClientId))
						SetOperatorTarget(t.Name, t.OperatorClientId);
					return true;
				}
			}
			return false;
		}

		// ~ Send ~
		internal static void Submit()
		{
			string raw = InputText;
			string text = raw.Trim();
			InputText = string.Empty;
			if (string.IsNullOrEmpty(text) || Program.Connection == null) return;
			if (!ChatEnabled) return;	// chat disabled; suppress outbound.

			// A chosen operator must still be a reachable player.
			string refusal = TargetOperatorClientId >= 0
				? RefusalFor(Program.Connection, TargetOperatorClientId)
				: null;

			ChatRoster.Verdict outcome = ChatRoster.Weigh(
				refusal, _lostConversation,
				!IsInDirectConversation,
				raw);

			InputText = outcome.LeftInBox;
			if (!outcome.Sends)
			{
				AddSystemNotice(outcome.Notice);
				return;
			}

			// Monotonic clock — gate must survive a system-clock skip.
			long now = _clock.ElapsedMilliseconds;
			if ((now - _lastSendTick) < SpamMinIntervalMs) return;
			if ((now - _windowStartTick) > SpamWindowMs)
			{
				_windowStartTick = now;
				_windowCount = 0;
			}
			if (++_windowCount > SpamMaxMessages) return;
			_lastSendTick = now;

			// Capture direct-state at send time so the local echo
			// stays consistent with what the packet carries.
			bool direct = IsInDirectConversation;
			string outboundSender = Interface.CurrentOptions.MultiplayerUserName;

			var chatData = new OperatorChatMessageData
			{
				MessageText                = text,
				TargetDispatcherVirtualId  = direct ? TargetDispatcherVirtualId : -1,
				TargetOperatorClientId     = TargetOperatorClientId
			};
			var packet = PacketBuilder.Init()
				.SetType(PacketType.OPERATOR_CHAT_MESSAGE)
				.AddData(chatData)
				.Build();
			Program.Connection.SendData(packet);

			// Local echo of the line just sent.
			AddMessage(outboundSender, text, true, direct, direct ? TargetDispatcherName : "");
		}
	}
}
