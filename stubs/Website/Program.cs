// Stand-in for the Multiplayer website's sign-in service (not in the tree): serves /api/login, /api/account, /api/join_ticket and
// /api/logout to the game, and /api/verify_player and /api/server_config to the server, on 127.0.0.1, from the accounts and servers
// in its JSON file. Join tickets are random, single-use and short-lived; only tickets it issued are verified.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace Website
{
	internal sealed class Website
	{
		private sealed class Grant { public int AccountId; public int ServerId; public DateTime ExpiresUtc; }

		private const int TokenSeconds = 24 * 3600, TicketSeconds = 120;
		private readonly JObject config;
		private readonly HttpListener listener = new HttpListener();
		private readonly Dictionary<string, Grant> sessions = new Dictionary<string, Grant>(), tickets = new Dictionary<string, Grant>();
		public readonly int Port;

		public Website(JObject config, int port)
		{
			this.config = config;
			Port = port > 0 ? port : (int?)config["port"] ?? 8765;
			listener.Prefixes.Add("http://127.0.0.1:" + Port + "/");
		}

		public void Start()
		{
			listener.Start();
			new Thread(() => { while (listener.IsListening) { try { Answer(listener.GetContext()); } catch (Exception) { } } }) { IsBackground = true }.Start();
		}

		public void Stop() => listener.Close();

		private void Answer(HttpListenerContext context)
		{
			string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
			int status = 200;
			JObject reply;
			lock (sessions)
			{
				reply = Handle(context.Request.Url.AbsolutePath, context.Request.Headers["X-Bridge-Token"], body, ref status);
			}
			Console.WriteLine(DateTime.Now.ToString("HH:mm:ss") + " " + context.Request.Url.AbsolutePath + " -> " + status);
			byte[] bytes = Encoding.UTF8.GetBytes(reply.ToString(Newtonsoft.Json.Formatting.None));
			context.Response.StatusCode = status;
			context.Response.ContentType = "application/json";
			context.Response.OutputStream.Write(bytes, 0, bytes.Length);
			context.Response.Close();
		}

		private JObject Handle(string path, string bridgeToken, string body, ref int status)
		{
			if (path == "/api/verify_player" || path == "/api/server_config")
			{
				if (bridgeToken != (string)config["bridge_token"]) { status = 403; return Fail("bad_token"); }
				JObject request = JObject.Parse(body);
				JObject server = Server((int?)request["server_id"] ?? 0);
				if (server == null) { status = 404; return Fail("unknown_server"); }
				JObject about = new JObject { ["id"] = server["id"], ["name"] = server["name"], ["port"] = server["port"] };
				if (path == "/api/server_config")
					return new JObject { ["success"] = true, ["server"] = about, ["route"] = server["route"], ["trains"] = server["trains"], ["content"] = new JObject { ["files"] = (string.IsNullOrEmpty((string)server["route"]?["file"]) ? 0 : 1) + ((server["trains"] as JArray)?.Count ?? 0) } };
				if ((bool?)request["probe"] == true) return new JObject { ["success"] = true, ["probe"] = true, ["server"] = about };
				string ticket = (string)request["ticket"] ?? string.Empty;
				if (!tickets.TryGetValue(ticket, out Grant grant) || grant.ExpiresUtc < DateTime.UtcNow || grant.ServerId != (int)server["id"]) return Fail("ticket_invalid");
				tickets.Remove(ticket);
				JObject account = Account(grant.AccountId);
				if (!(bool)account["active"]) return new JObject { ["success"] = true, ["allowed"] = false, ["code"] = "account_inactive", ["reason"] = "This account is not active." };
				return new JObject { ["success"] = true, ["allowed"] = true, ["user"] = User(account) };
			}
			Dictionary<string, string> form = body.Split('&').Select(p => p.Split(new[] { '=' }, 2)).Where(p => p.Length == 2)
				.ToDictionary(p => Uri.UnescapeDataString(p[0].Replace('+', ' ')), p => Uri.UnescapeDataString(p[1].Replace('+', ' ')));
			form.TryGetValue("token", out string token);
			if (path == "/api/login")
			{
				JObject account = config["accounts"].Children<JObject>().FirstOrDefault(a => string.Equals((string)a["email"], form.ContainsKey("email") ? form["email"] : null, StringComparison.OrdinalIgnoreCase) && (string)a["password"] == (form.ContainsKey("password") ? form["password"] : null));
				if (account == null) { status = 401; return Fail("invalid_credentials", "The e-mail address or password is wrong."); }
				string issued = Random(32);
				sessions[issued] = new Grant { AccountId = (int)account["id"], ExpiresUtc = DateTime.UtcNow.AddSeconds(TokenSeconds) };
				return new JObject { ["success"] = true, ["token"] = issued, ["token_expires_at"] = Unix(sessions[issued].ExpiresUtc), ["user"] = User(account) };
			}
			if (path == "/api/logout") { if (token != null) sessions.Remove(token); return new JObject { ["success"] = true }; }
			if (path != "/api/account" && path != "/api/join_ticket") { status = 404; return Fail("not_found"); }
			if (token == null || !sessions.TryGetValue(token, out Grant session) || session.ExpiresUtc < DateTime.UtcNow) { status = 401; return Fail("session_invalid", "Please sign in again."); }
			JObject member = Account(session.AccountId);
			if (path == "/api/account") return new JObject { ["success"] = true, ["user"] = User(member), ["token_expires_at"] = Unix(session.ExpiresUtc) };
			int serverId = int.TryParse(form.ContainsKey("server_id") ? form["server_id"] : null, out int id) ? id : 0;
			if (Server(serverId) == null) { status = 403; return Fail("unknown_server", "No such server."); }
			string joinTicket = Random(32);
			tickets[joinTicket] = new Grant { AccountId = session.AccountId, ServerId = serverId, ExpiresUtc = DateTime.UtcNow.AddSeconds(TicketSeconds) };
			return new JObject { ["success"] = true, ["ticket"] = joinTicket, ["server_id"] = serverId, ["expires_at"] = Unix(tickets[joinTicket].ExpiresUtc), ["user"] = User(member) };
		}

		private JObject Server(int id) => config["servers"].Children<JObject>().FirstOrDefault(s => (int)s["id"] == id);
		private JObject Account(int id) => config["accounts"].Children<JObject>().First(a => (int)a["id"] == id);
		private static JObject User(JObject account) => new JObject { ["id"] = account["id"], ["username"] = account["username"] };
		private static JObject Fail(string code, string error = null) => new JObject { ["success"] = false, ["code"] = code, ["error"] = error };
		private static long Unix(DateTime utc) => new DateTimeOffset(utc).ToUnixTimeSeconds();

		private static string Random(int bytes)
		{
			byte[] data = new byte[bytes];
			using (RandomNumberGenerator random = RandomNumberGenerator.Create()) random.GetBytes(data);
			return string.Concat(data.Select(b => b.ToString("x2")));
		}
	}

	internal static class Program
	{
		/// <summary>Website.exe [config.json] [--port n]: serves until Ctrl+C.</summary>
		private static int Main(string[] args)
		{
			int at = Array.IndexOf(args, "--port");
			string file = args.Where((a, i) => !a.StartsWith("--") && (at < 0 || i != at + 1)).FirstOrDefault() ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "website.json");
			Website site = new Website(JObject.Parse(File.ReadAllText(file)), at >= 0 && at + 1 < args.Length ? int.Parse(args[at + 1]) : 0);
			site.Start();
			Console.WriteLine("Website stand-in listening on http://127.0.0.1:" + site.Port + "/ (accounts and servers from " + file + ")");
			ManualResetEvent stop = new ManualResetEvent(false);
			Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
			stop.WaitOne();
			site.Stop();
			return 0;
		}
	}
}
