using System;
using System.Globalization;
using System.Text;
using Multiplayer.Data;
using Newtonsoft.Json.Linq;

namespace Multiplayer.Account
{
	/// <summary>
	/// The simulator client's calls to the Multiplayer website's account interface: sign in, account, the join ticket and sign out.
	/// 
	/// Each method is its own request with its own timeout, and may block for that long.
	/// 
	/// A call always returns. Every failure is carried in the result: the website's own refusal, an unusable answer, or a site that
	/// could not be reached at all. The error text is for the UI only.
	/// 
	/// A token never appears in the text of an error: every result has its caller's token stripped out of its error text.
	/// </summary>
	public sealed class WebsiteAccount
	{
		/// <summary>The site the client talks to unless another address is given.</summary>
		public const string DefaultBaseUrl = "https://www.simulator-community.example";

		/// <summary>How long each request may take, in milliseconds, unless another timeout is given.</summary>
		public const int DefaultTimeoutMs = 8000;

		/// <summary>The longest member name the client accepts from an answer.</summary>
		private const int MaxUserNameLength = 80;

		private readonly string baseUrl;
		private readonly int timeoutMs;

		public WebsiteAccount()
			: this(new Uri(DefaultBaseUrl), DefaultTimeoutMs)
		{
		}

		public WebsiteAccount(Uri baseUri, int timeoutMs = DefaultTimeoutMs)
		{
			if (baseUri == null)
			{
				throw new ArgumentNullException("baseUri");
			}
			baseUrl = baseUri.GetLeftPart(UriPartial.Path).TrimEnd('/');
			// A zero or negative timeout falls back to 8000 ms.
			this.timeoutMs = timeoutMs > 0 ? timeoutMs : DefaultTimeoutMs;
		}

		/// <summary>
		/// Signs a member in. The password is stripped from the error text of a failed result.
		/// </summary>
		public LoginResult Login(string email, string password)
		{
			LoginResult result = new LoginResult();
			// A null email or password goes out as an empty field, and the site decides.
			JObject json = Call("/api/login", result, Form("email", email ?? string.Empty, "password", password ?? string.Empty));
			if (json == null)
			{
				return Hidden(result, password);
			}
			if (!IsSuccess(json, result))
			{
				result.Status = WebsiteAccountStatus.Refused;
				return Hidden(result, password);
			}
			string token = JsonHttp.GetString(json, "token");
			long expiresAt;
			// A missing token or a non-positive expiry makes the answer unusable (Unavailable),
			// not a refusal.
			if (string.IsNullOrEmpty(token) || !JsonHttp.TryGetInt64(json, "token_expires_at", out expiresAt) || expiresAt <= 0)
			{
				// Malformed writes fixed text over the error, so there is no password to strip
				// here.
				return Malformed(result, "the answer has no usable token");
			}
			if (!ReadUser(json, result))
			{
				return result;
			}
			result.Token = token;
			result.ExpiresAtUnix = expiresAt;
			result.Status = WebsiteAccountStatus.Ok;
			return result;
		}

		/// <summary>Re-reads who the token belongs to. A missing or refused token gives SessionInvalid; a missing or unusable member part
		/// gives nothing usable.</summary>
		public AccountResult Account(string token)
		{
			AccountResult result = new AccountResult();
			// No request is sent without a token.
			if (string.IsNullOrEmpty(token))
			{
				result.Status = WebsiteAccountStatus.SessionInvalid;
				result.Error = "no token";
				return result;
			}
			JObject json = Call("/api/account", result, Form("token", token));
			if (json == null)
			{
				return Hidden(result, token);
			}
			if (!IsSuccess(json, result))
			{
				// Any refusal counts as SessionInvalid, whatever code the site gave.
				result.Status = WebsiteAccountStatus.SessionInvalid;
				return Hidden(result, token);
			}
			if (!ReadUser(json, result))
			{
				return Hidden(result, token);
			}
			long expiresAt;
			// Unlike Login, the expiry is optional here; a missing or non-positive one leaves
			// ExpiresAtUnix untouched.
			if (JsonHttp.TryGetInt64(json, "token_expires_at", out expiresAt) && expiresAt > 0)
			{
				result.ExpiresAtUnix = expiresAt;
			}
			result.Status = WebsiteAccountStatus.Ok;
			return Hidden(result, token);
		}

		/// <summary>
		/// A join ticket for joining this server and the token's member. The member the website named comes back with it.
		/// </summary>
		public TicketResult JoinTicket(string token, int serverId)
		{
			TicketResult result = new TicketResult { ServerId = serverId };
			if (string.IsNullOrEmpty(token))
			{
				result.Status = WebsiteAccountStatus.SessionInvalid;
				result.Error = "no token";
				return result;
			}
			// A non-positive id is refused without a request, with the same code a site refusal
			// would carry.
			if (serverId <= 0)
			{
				result.Status = WebsiteAccountStatus.Refused;
				result.Code = "unknown_server";
				result.Error = "no server id";
				return result;
			}
			JObject json = Call("/api/join_ticket", result,
				Form("token", token, "server_id", serverId.ToString(CultureInfo.InvariantCulture)));
			if (json == null)
			{
				return Hidden(result, token);
			}
			if (!IsSuccess(json, result))
			{
				// Only the "session_invalid" code ends the session; every other refusal is
				// Refused.
				result.Status = result.Code == "session_invalid" ? WebsiteAccountStatus.SessionInvalid : WebsiteAccountStatus.Refused;
				return Hidden(result, token);
			}
			string ticket = JsonHttp.GetString(json, "ticket");
			if (!JoinTicketFormat.IsWellFormed(ticket))
			{
				return Hidden(Malformed(result, "the answer has no usable ticket"), token);
			}
			int ticketServerId;
			// The answer need not name a server; only one that names a different server is
			// rejected.
			if (JsonHttp.TryGetInt32(json, "server_id", out ticketServerId) && ticketServerId != serverId)
			{
				return Hidden(Malformed(result, "the ticket is for another server"), token);
			}
			if (!ReadUser(json, result))
			{
				return Hidden(result, token);
			}
			long expiresAt;
			if (JsonHttp.TryGetInt64(json, "expires_at", out expiresAt) && expiresAt > 0)
			{
				result.TicketExpiresAtUnix = expiresAt;
			}
			result.Ticket = ticket;
			result.Status = WebsiteAccountStatus.Ok;
			// The ticket is stripped from the error text as well as the token.
			result.Error = JsonHttp.Hide(result.Error, ticket);
			return Hidden(result, token);
		}

		/// <summary>
		/// Closes a session on the website. The call is never retried, and its outcome is not reported to the caller.
		/// </summary>
		public void Logout(string token)
		{
			if (string.IsNullOrEmpty(token))
			{
				return;
			}
			try
			{
				// Any exception, a timeout included, is swallowed.
				Post("/api/logout", Form("token", token));
			}
			catch (Exception)
			{
				// A failed sign-out is ignored.
			}
		}

		/// <summary>
		/// The result of one call, or null when nothing usable came back (the result then says which, with no part of the answer shown).
		/// A 401 or 403 answer that says it did not succeed is a refusal in its own words, carried as-is.
		/// </summary>
		private JObject Call(string path, WebsiteAccountResult result, byte[] body)
		{
			JsonHttpResponse response;
			try
			{
				response = Post(path, body);
			}
			catch (Exception ex)
			{
				result.Status = WebsiteAccountStatus.Unavailable;
				// Only the exception's type name goes into the text, never its message.
				result.Error = "the request failed (" + ex.GetType().Name + ")";
				return null;
			}
			result.HttpStatus = response.Status;
			// A 2xx answer with JSON passes even if it reports failure; IsSuccess decides that.
			if (response.Status >= 200 && response.Status < 300 && response.Json != null)
			{
				return response.Json;
			}
			bool answerSaysSo;
			// A 401 or 403 passes only with an explicit "success": false; any other shape counts
			// as Unavailable.
			if ((response.Status == 401 || response.Status == 403) && response.Json != null &&
				JsonHttp.TryGetBool(response.Json, "success", out answerSaysSo) && !answerSaysSo)
			{
				return response.Json;
			}
			result.Status = WebsiteAccountStatus.Unavailable;
			// A status of 0 means no HTTP answer; the failure text, or "no answer", is used
			// instead.
			result.Error = response.Status != 0
				? (response.Json == null && response.Failure != null ? "HTTP " + response.Status + ", " + response.Failure : "unexpected HTTP status " + response.Status)
				: (response.Failure ?? "no answer");
			return null;
		}

		/// <summary>One form POST to the site.</summary>
		private JsonHttpResponse Post(string path, byte[] body)
		{
			// OR-ing adds TLS 1.2 to the protocols already enabled without removing any; the
			// setting applies to the whole process.
			System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
			return JsonHttp.Post(new Uri(baseUrl + path), "application/x-www-form-urlencoded", body, null, timeoutMs, true);
		}

		/// <summary>Success is the site's own flag; a refusal keeps its code and message for the caller to match and display.</summary>
		private static bool IsSuccess(JObject json, WebsiteAccountResult result)
		{
			bool success;
			// A missing or non-boolean "success" counts as a refusal.
			if (JsonHttp.TryGetBool(json, "success", out success) && success)
			{
				return true;
			}
			result.Code = JsonHttp.GetString(json, "code");
			result.Error = JsonHttp.GetString(json, "error");
			return false;
		}

		/// <summary>The member an answer names: a positive id, and a name only where it is sane for display and comparison.</summary>
		private static bool ReadUser(JObject json, WebsiteAccountResult result)
		{
			JObject user = JsonHttp.GetObject(json, "user");
			int userId;
			// A missing or non-positive id fails the whole answer.
			if (!JsonHttp.TryGetInt32(user, "id", out userId) || userId <= 0)
			{
				Malformed(result, "the answer has no usable member id");
				return false;
			}
			result.UserId = userId;
			string userName = PlayerName.Normalised(JsonHttp.GetString(user, "username"));
			// An unacceptable name becomes null, but the id is kept and the call can still
			// succeed.
			result.UserName = PlayerName.IsAcceptable(userName, MaxUserNameLength) ? userName : null;
			return true;
		}

		/// <summary>A usable part is missing: nothing else from that answer is to be used.</summary>
		private static T Malformed<T>(T result, string error) where T : WebsiteAccountResult
		{
			result.Status = WebsiteAccountStatus.Unavailable;
			result.Error = error;
			// Every usable field is cleared, so nothing set before the failure survives.
			result.Token = null;
			result.UserId = 0;
			result.UserName = null;
			TicketResult ticket = result as TicketResult;
			if (ticket != null)
			{
				ticket.Ticket = null;
			}
			return result;
		}

		/// <summary>Strips the caller's secret out of the error text so it cannot be shown, stored or logged.</summary>
		private static T Hidden<T>(T result, string secret) where T : WebsiteAccountResult
		{
			result.Error = JsonHttp.Hide(result.Error, secret);
			return result;
		}

		/// <summary>An application/x-www-form-urlencoded body, UTF-8, in the given key and value order.</summary>
		private static byte[] Form(params string[] pairs)
		{
			System.Text.StringBuilder builder = new System.Text.StringBuilder();
			// A trailing key without a value is dropped.
			for (int i = 0; i + 1 < pairs.Length; i += 2)
			{
				if (builder.Length > 0)
				{
					builder.Append('&');
				}
				builder.Append(Escape(pairs[i])).Append('=').Append(Escape(pairs[i + 1]));
			}
			return Encoding.UTF8.GetBytes(builder.ToString());
		}

		/// <summary>
		/// A form value, escaped. EscapeDataString has a length ceiling, so a long value is escaped piecewise without splitting a
		/// surrogate pair.
		/// </summary>
		private static string Escape(string value)
		{
			if (string.IsNullOrEmpty(value))
			{
				return string.Empty;
			}
			// Uri.EscapeDataString is given at most 32000 characters at a time.
			if (value.Length <= 32000)
			{
				return Uri.EscapeDataString(value);
			}
			StringBuilder escaped = new StringBuilder();
			int index = 0;
			while (index < value.Length)
			{
				int length = Math.Min(32000, value.Length - index);
				// A high surrogate at the end of a chunk is held back for the next chunk, so a
				// pair is never split; the last chunk needs no check.
				if (index + length < value.Length && char.IsHighSurrogate(value[index + length - 1]))
				{
					length--;
				}
				escaped.Append(Uri.EscapeDataString(value.Substring(index, length)));
				index += length;
			}
			return escaped.ToString();
		}
	}
}
