using System;
using System.Globalization;
using OpenBveApi.Math;

namespace Multiplayer.Data
{
	public class JoinTicketData
	{
		public string Ticket;

		public string HostKey;

		public int LoginProtocol;

		public override string ToString()
		{
			// Only the presence of the ticket and host key is written, so logging this object
			// never prints either value.
			return "JoinTicketData("
				+ "ticket " + (string.IsNullOrEmpty(Ticket) ? "absent" : "present")
				+ ", host key " + (string.IsNullOrEmpty(HostKey) ? "absent" : "present")
				+ ", protocol " + LoginProtocol.ToString(CultureInfo.InvariantCulture) + ')';
		}
	}

	public class PlayerAccountData
	{
		public int AccountId = 0;
		public string UserName;
	}

	public class JoinResultData
	{
		public bool Accepted;
		public string UserName;
		public string Reason;
		public JoinRefusal ReasonCode;
	}

	public class ServerLoginInfoData
	{
		public bool LoginRequired;
		public int LoginProtocol;
	}

	/// <summary>
	/// The exit codes of an AI host this server started, named here because both ends read them:
	/// the AI host says why it stopped and the server decides what that means.
	/// </summary>
	public static class AiHostExitCodes
	{
		/// <summary>The server did not let the AI host join.</summary>
		public const int Refused = 64;

		/// <summary>The AI host could not get as far as joining.</summary>
		public const int CouldNotStart = 65;

		/// <summary>
		/// The AI host could not get the content it was told to load, or what it got did not match the
		/// website's checksums.
		/// </summary>
		public const int ContentDidNotDownload = 66;

		/// <summary>The route the AI host was told to load is not in its railway folder.</summary>
		public const int RouteNotFound = 67;

		/// <summary>The same, for the train the AI host was told to open.</summary>
		public const int TrainNotFound = 68;

		/// <summary>The AI host could not connect to this server.</summary>
		public const int ServerUnreachable = 69;

		/// <summary>True for any code the AI host uses when it could not go on at all, whatever the cause.</summary>
		public static bool IsCouldNotStart(int exitCode)
		{
			// This covers 65 through 69 and leaves out Refused (64). A new failure code has to
			// fall inside this range, or the range has to be widened.
			return exitCode >= CouldNotStart && exitCode <= ServerUnreachable;
		}

		/// <summary>What a stopped AI host's exit code says, for a dispatcher who finds it stopped.</summary>
		public static string Describe(int exitCode)
		{
			switch (exitCode)
			{
				case ContentDidNotDownload:
					return "its content would not download, or did not match the website's checksums.";
				case RouteNotFound:
					return "the route it was told to load is not in its railway folder. "
						+ "If OBND_MP_ROUTE_FILE names one the website's listing does not, remove it or name the listing's route.";
				case TrainNotFound:
					return "the train it was told to load is not in its train folder. "
						+ "If OBND_MP_AI_HOST_TRAIN names one the website's listing does not, remove it or name one of the listing's trains.";
				case ServerUnreachable:
					return "it could not connect to this server.";
				case CouldNotStart:
					return "it could not get as far as joining.";
				// Refused and unknown codes give null, so callers must be ready for no
				// description.
				default:
					return null;
			}
		}

		/// <summary>
		/// How long to wait after the nth failure in a row before starting again.
		/// Twenty seconds first, doubling each time up to ten minutes.
		/// </summary>
		public static TimeSpan RestartDelay(int failedStartsInARow)
		{
			// For example, failure counts 1, 2, 3 … 5 give 20s, 40s, 80s … 320s; 6 would give 640s
			// but is capped at 600s. Counts of zero or less give 20s.
			TimeSpan delay = FirstRestartDelay;
			for (int attempt = 1; attempt < failedStartsInARow && delay < LongestRestartDelay; attempt++)
			{
				// The loop stops once the cap is reached, so large failure counts cannot overflow
				// the tick count.
				delay = TimeSpan.FromTicks(delay.Ticks * 2);
			}

			return delay < LongestRestartDelay ? delay : LongestRestartDelay;
		}

		public static readonly TimeSpan FirstRestartDelay = TimeSpan.FromSeconds(20);
		public static readonly TimeSpan LongestRestartDelay = TimeSpan.FromMinutes(10);
	}

	/// <summary>
	/// Wording for <see cref="JoinResultData.ReasonCode"/>. A code this client does not know
	/// reads as a generic refusal.
	/// </summary>
	public static class JoinRefusalText
	{
		/// <summary>Longest reason a server may send that we will show or write down.</summary>
		public const int MaxLength = 300;

		/// <summary>The line to show the player.</summary>
		public static string For(JoinRefusal code)
		{
			switch (code)
			{
				case JoinRefusal.None:
					// None is not a refusal, so there is no text to show.
					return string.Empty;
				case JoinRefusal.LoginRequired:
					return "This server needs you to be signed in. Sign in and join again.";
				case JoinRefusal.TicketInvalid:
					return "Your sign-in could not be confirmed. Please join again.";
				case JoinRefusal.AccountNotAllowed:
					return "Your website account cannot join multiplayer.";
				case JoinRefusal.Restricted:
					return "You are not allowed to join multiplayer at the moment.";
				case JoinRefusal.ServiceUnavailable:
					return "The login service could not be reached. Try again shortly.";
				case JoinRefusal.ServerMisconfigured:
					return "This server's sign-in check is not set up correctly. Please tell the server owner.";
				case JoinRefusal.AlreadyConnected:
					return "Your account is already in this session. Leave the other game first, or wait a minute if it closed.";
				case JoinRefusal.Busy:
					return "The server is busy checking other players. Try again in a minute.";
				case JoinRefusal.NotAllowedHere:
					return "This connection may not join as the server's own game.";
				case JoinRefusal.NameReserved:
					return "Names beginning with \"AI:\" are the server's own. "
						+ "Please choose another name and join again.";
				case JoinRefusal.NameNotAllowed:
					return "That name is not one this server can show. Please choose another name and join again.";
				case JoinRefusal.NameTaken:
					return "Somebody in this session is already using that name. Please choose another name and join again.";
				case JoinRefusal.NameFallbackForm:
					return "That name is one this session draws for a player whose name it does not know. "
						+ "Please choose another name and join again.";
				case JoinRefusal.NameSynthetic:
					return "Names beginning with \"AI#\" belong to trains the "
						+ "dispatchers have put into service. Please choose another name and join again.";
				case JoinRefusal.TrainFolderNotAllowed:
					return "The train you are joining with is not one folder in the multiplayer train folder. "
						+ "Please choose another train and join again.";
			}

			// Codes not handled above, including ones from newer servers, fall through to this
			// generic line.
			return "The server refused to let you join.";
		}

		/// <summary>
		/// Makes a reason a server sent safe to show and safe to store. Line breaks and tabs become
		/// spaces; other control characters are dropped; anything longer than <see cref="MaxLength"/>
		/// is shortened at the end.
		/// </summary>
		public static string Clean(string reason)
		{
			if (string.IsNullOrEmpty(reason))
			{
				return string.Empty;
			}

			System.Text.StringBuilder text = new System.Text.StringBuilder(reason.Length);
			foreach (char c in reason)
			{
				// CR, LF and tab each become one space, so "a\r\nb" becomes "a  b".
				if (c == '\r' || c == '\n' || c == '\t')
				{
					text.Append(' ');
				}
				else if (!char.IsControl(c))
				{
					text.Append(c);
				}
			}

			// Trimming happens after the replacement, so line breaks at either end disappear
			// completely. The length limit is measured on the cleaned text.
			string cleaned = text.ToString().Trim();
			if (cleaned.Length > MaxLength)
			{
				int cut = MaxLength;
				if (char.IsHighSurrogate(cleaned[cut - 1]))
				{
					// Never cut between the two halves of a surrogate pair.
					cut--;
				}

				// The TrimEnd after the cut can leave the result shorter than MaxLength.
				cleaned = cleaned.Substring(0, cut).TrimEnd();
			}

			return cleaned;
		}
	}

	public class ChatPreferences
	{
		/// <summary>Whether this player accepts messages at all. On by default.</summary>
		public bool AllowChat = true;

		/// <summary>
		/// Whether this player accepts private messages. On by default, and ignored
		/// while <see cref="AllowChat"/> is off.
		/// </summary>
		public bool AllowPrivateMessages = true;
	}

	public static class ChatDeliveryGate
	{
		/// <summary>Refused when the player has turned messages off.</summary>
		public const string ChatDisabledRefusal = "Message not sent — this player has messages turned off.";

		/// <summary>Refused for private messages when the player has turned them off.</summary>
		public const string PrivateMessagesDisabledRefusal = "Unable to send message — player messaging is disabled.";

		/// <summary>Refused when the AI is driving the train.</summary>
		public const string AiOperatedRefusal = "Message not sent — the AI is driving this train, so there is no player to read it.";

		/// <summary>Refused when the player is no longer connected.</summary>
		public const string NotConnectedRefusal = "Message not sent — this player is no longer connected.";

		/// <summary>
		/// The gate for a client, from what it last declared. Null means it has no declaration on record,
		/// which is not refused anything.
		/// </summary>
		public static ChatPreferences From(OperatorData data)
		{
			// A null result means no declaration is on record; IsDeliverable and CanSend then
			// refuse nothing.
			if (data == null)
			{
				return null;
			}

			return new ChatPreferences
			{
				AllowChat = data.AllowChat,
				AllowPrivateMessages = data.AllowPrivateMessages
			};
		}

		/// <summary>
		/// True when the message may be delivered. Orders are always delivered; otherwise the refusal to
		/// show is returned.
		/// </summary>
		public static bool IsDeliverable(ChatPreferences preferences, ChatMessageKind kind, out string refusal)
		{
			refusal = null;
			// Orders are checked before the preferences, so not even a player with chat turned off
			// can refuse them.
			if (kind == ChatMessageKind.Order)
			{
				return true;
			}

			if (preferences == null)
			{
				return true;
			}

			if (!preferences.AllowChat)
			{
				refusal = ChatDisabledRefusal;
				return false;
			}

			// The private setting is only consulted once chat is on. With chat off, a direct
			// message gets the chat-disabled refusal instead.
			if (kind == ChatMessageKind.Direct && !preferences.AllowPrivateMessages)
			{
				refusal = PrivateMessagesDisabledRefusal;
				return false;
			}

			return true;
		}

		/// <summary>Whether somebody may be sent a message at all.</summary>
		public static bool CanSend(ChatPreferences preferences)
		{
			// Only AllowChat counts here; a player who refuses private messages can still be sent
			// messages.
			return preferences == null || preferences.AllowChat;
		}
	}
}
