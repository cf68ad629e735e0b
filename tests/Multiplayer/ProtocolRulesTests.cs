using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Multiplayer.Account;
using Multiplayer.Data;
using Xunit;

namespace Tests.Multiplayer
{
	public class ProtocolRulesTests
	{
		private static readonly string Ticket = new string('a', 60) + "09fe";

		/// <summary>A one-answer stand-in for the website on 127.0.0.1; returns the verifier's result and the token it was sent.</summary>
		private static VerifyResult VerifyAgainst(int status, string json, out string token)
		{
			TcpListener free = new TcpListener(IPAddress.Loopback, 0);
			free.Start();
			int port = ((IPEndPoint)free.LocalEndpoint).Port;
			free.Stop();
			HttpListener site = new HttpListener();
			site.Prefixes.Add("http://127.0.0.1:" + port + "/");
			site.Start();
			Task<HttpListenerContext> asked = site.GetContextAsync();
			Task<VerifyResult> verified = Task.Run(() => new PlayerVerifier(new Uri("http://127.0.0.1:" + port), "bridge-secret", 5000).Verify(Ticket, 7));
			HttpListenerContext call = asked.Result;
			token = call.Request.Headers["X-Bridge-Token"];
			byte[] body = Encoding.UTF8.GetBytes(json);
			call.Response.StatusCode = status;
			call.Response.OutputStream.Write(body, 0, body.Length);
			call.Response.Close();
			VerifyResult result = verified.Result;
			site.Close();
			return result;
		}

		[Fact]
		public void JoinTicketIsCheckedForShapeThenByTheWebsite()
		{
			foreach (string bad in new[] { null, "", Ticket.ToUpperInvariant(), Ticket.Substring(1), Ticket + "0", Ticket.Replace('a', 'g') })
			{
				VerifyResult refused = new PlayerVerifier(new Uri("http://127.0.0.1:9"), "t", 100).Verify(bad, 7);
				Assert.Equal(VerifyOutcome.Refused, refused.Kind);
				Assert.Equal(JoinRefusal.TicketInvalid, refused.Code);
			}

			VerifyResult ok = VerifyAgainst(200, "{\"success\":true,\"allowed\":true,\"user\":{\"id\":42,\"username\":\"Ann\"}}", out string token);
			Assert.Equal("bridge-secret", token);
			Assert.Equal(VerifyOutcome.Verified, ok.Kind);
			Assert.Equal(42, ok.AccountId);
			Assert.Equal("Ann", ok.UserName);

			VerifyResult banned = VerifyAgainst(200, "{\"success\":true,\"allowed\":false,\"code\":\"forum_banned\"}", out token);
			Assert.Equal(JoinRefusal.AccountNotAllowed, banned.Code);
			Assert.Equal(VerifyOutcome.Unavailable, VerifyAgainst(200, "<html>", out token).Kind);
			Assert.Equal(VerifyOutcome.Unavailable, VerifyAgainst(503, "<html>", out token).Kind);
			Assert.Equal(VerifyOutcome.Misconfigured, VerifyAgainst(503, "{\"success\":false}", out token).Kind);
			Assert.Equal(VerifyOutcome.Unavailable, new PlayerVerifier(new Uri("http://127.0.0.1:9"), "t", 2000).Verify(Ticket, 7).Kind);
		}

		[Fact]
		public void SiteContentTakesTheLoginSettingsWhileOn()
		{
			Dictionary<string, string> env = new Dictionary<string, string> { { "OBND_MP_SITE_CONTENT", "yes" }, { "SITE_URL", "http://127.0.0.1:8080" }, { "BRIDGE_TOKEN", "tok" }, { "SERVER_ID", "3" } };
			Func<string, string> read = name => env.TryGetValue(name, out string value) ? value : null;
			SiteContentSettings on = SiteContentSettings.Parse(read);
			Assert.True(on.Usable);
			Assert.Equal(3, on.ServerId);
			env.Remove("BRIDGE_TOKEN");
			env["SERVER_ID"] = "x";
			Assert.Equal(2, SiteContentSettings.Parse(read).Problems.Count);
			env["OBND_MP_SITE_CONTENT"] = "maybe";
			SiteContentSettings odd = SiteContentSettings.Parse(read);
			Assert.True(odd.UnrecognisedModeValue);
			Assert.False(odd.Usable);
			Assert.Empty(odd.Problems);
		}

		[Fact]
		public void ClientVersionGateMatchesTheBuildLine()
		{
			Assert.True(ClientVersionGate.IsAccepted(null, "anything"));
			Assert.True(ClientVersionGate.IsAccepted("not a version", null));
			Assert.True(ClientVersionGate.IsAccepted("1.8.2", "1.8.2.77-beta"));
			Assert.True(ClientVersionGate.IsAccepted("1.8", "1.8.0"));
			Assert.False(ClientVersionGate.IsAccepted("1.8.2", "1.8.3"));
			Assert.False(ClientVersionGate.IsAccepted("1.8.2", "1"));
			Assert.False(ClientVersionGate.IsAccepted("1.8.2", null));
			Assert.Equal("unknown", ClientVersionGate.Describe("v1"));
		}

		[Fact]
		public void ChatIsRefusedOnlyWhereThePlayerSaysSo()
		{
			ChatPreferences noPrivate = new ChatPreferences { AllowPrivateMessages = false };
			Assert.True(ChatDeliveryGate.IsDeliverable(null, ChatMessageKind.Direct, out string refusal));
			Assert.True(ChatDeliveryGate.IsDeliverable(noPrivate, ChatMessageKind.Broadcast, out refusal));
			Assert.False(ChatDeliveryGate.IsDeliverable(noPrivate, ChatMessageKind.Direct, out refusal));
			Assert.Equal(ChatDeliveryGate.PrivateMessagesDisabledRefusal, refusal);
			ChatPreferences off = new ChatPreferences { AllowChat = false };
			Assert.False(ChatDeliveryGate.IsDeliverable(off, ChatMessageKind.Broadcast, out refusal));
			Assert.Equal(ChatDeliveryGate.ChatDisabledRefusal, refusal);
			Assert.True(ChatDeliveryGate.IsDeliverable(off, ChatMessageKind.Order, out refusal));
		}

		[Fact]
		public void ChatTextNeverSplitsACharacter()
		{
			Assert.Equal("a", ChatText.RemoveLastCharacter("a\U0001F44D\U0001F3FD"));
			Assert.Equal("a", ChatText.RemoveLastCharacter("a\u2764\uFE0F"));
			Assert.Equal("ab", ChatText.RemoveLastCharacter("abc"));
			Assert.Equal("ab", ChatText.AppendCharacter("ab", '\uD83D', 3));
			Assert.Equal("ab", ChatText.AppendCharacter("ab", '\uDC4D', 9));
			Assert.Equal("a", ChatText.TruncateToCodeUnits("a\U0001F44D", 2));
		}
	}
}
