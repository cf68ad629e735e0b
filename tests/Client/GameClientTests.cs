using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Multiplayer;
using Multiplayer.Data;
using Newtonsoft.Json.Linq;
using Tests.Operations;
using Tests.Server;
using Xunit;

namespace Tests.Client
{
	/// <summary>Server.exe on the sample route and the stand-in games joining it from their command lines, each with the samples folder.</summary>
	public class GameClientTests : IDisposable
	{
		private readonly int port = ServerFixture.FreePort();
		private readonly string folder = Path.Combine(Path.GetTempPath(), "obmp-client-" + Guid.NewGuid().ToString("N"));
		private readonly List<Run> runs = new List<Run>();

		private Run Server(params string[] settings)
		{
			var env = new Dictionary<string, string> { { "OPENBVE_MP_DEV_PORT", port.ToString() }, { "OPENBVE_MP_BRIDGE", "0" }, { "OBND_MP_AI_HOST", "0" },
				{ "OBND_MP_PLAYER_LOGIN", "off" }, { "OBND_MP_REQUIRED_CLIENT_VERSION", "" }, { "OBND_MP_ROUTE_FILE", Samples("server") + "/Railway/Route/Sample.csv" } };
			for (int i = 0; i < settings.Length; i += 2) env[settings[i]] = settings[i + 1];
			Run server = Keep(new Run("projects/Server/bin/Debug/Server.exe", "/filesystem=" + Path.Combine(folder, "server"), env));
			Assert.NotNull(server.WaitFor("Server listening on port"));
			return server;
		}

		/// <summary>The samples copied to a user folder's Multiplayer folder.</summary>
		private string Samples(string user)
		{
			string samples = Path.Combine(Run.Root, "samples", "Multiplayer"), multiplayer = Path.Combine(folder, user, "Multiplayer");
			foreach (string file in Directory.GetFiles(samples, "*", SearchOption.AllDirectories))
			{
				Directory.CreateDirectory(Path.GetDirectoryName(multiplayer + file.Substring(samples.Length)));
				File.Copy(file, multiplayer + file.Substring(samples.Length), true);
			}
			return multiplayer;
		}

		private Run Game(string user, string train, string args = "")
		{
			Samples(user);
			return Keep(new Run("projects/OpenBve/bin/Debug/OpenBve.exe", "/filesystem=" + Path.Combine(folder, user) + " /server=127.0.0.1:" + port + " /route=Sample.csv /train=" + train + " " + args));
		}

		private Run Keep(Run run) { runs.Add(run); return run; }

		public void Dispose() { foreach (Run run in runs) run.Dispose(); }

		[Fact]
		public void TwoOperatorsSeeEachOthersTrainAppearAndMove()
		{
			Server();
			Run alice = Game("alice", "SampleA", "/name=alice"), bob = Game("bob", "SampleB", "/name=bob");
			Assert.NotNull(alice.WaitFor("Joined as 'alice'"));
			Assert.NotNull(bob.WaitFor("Joined as 'bob'"));
			alice.Type("power 4");
			bob.Type("power 4");
			Assert.NotNull(bob.WaitFor("alice's train 'SampleA'", "appeared"));
			Assert.NotNull(bob.WaitFor("alice's train 'SampleA'", " is at "));
			Assert.NotNull(alice.WaitFor("bob's train 'SampleB'", "appeared"));
			Assert.NotNull(alice.WaitFor("bob's train 'SampleB'", " is at "));
		}

		[Fact]
		public void ChatLineReachesTheOtherOperatorAndTheServersChatLog()
		{
			Server();
			Run alice = Game("alice", "SampleA", "/name=alice"), bob = Game("bob", "SampleB", "/name=bob");
			Assert.NotNull(alice.WaitFor("Joined as 'alice'"));
			Assert.NotNull(bob.WaitFor("alice's train", "appeared"));
			bob.Type("to alice");
			bob.Type("chat good morning alice");
			Assert.NotNull(alice.WaitFor("[chat] bob: good morning alice"));
			Assert.Contains(File.ReadAllLines(Path.Combine(folder, "server", "Logs", "chat.log")), line => line.Contains("\"bob\"") && line.EndsWith("good morning alice"));
		}

		[Fact]
		public void FirstChatLineTypedOnJoiningIsSent()
		{
			Run server = Server(), alice = Game("alice", "SampleA", "/name=alice");
			Assert.NotNull(alice.WaitFor("Joined as 'alice'"));
			alice.Type("chat good morning");
			Assert.NotNull(server.WaitFor("chat: good morning"));
		}

		[Fact]
		public void GameOfAnotherVersionIsTurnedAwayWithTheVersionMessage()
		{
			Server("OBND_MP_REQUIRED_CLIENT_VERSION", "9.9.9");
			Assert.NotNull(Game("alice", "SampleA", "/name=alice").WaitFor("This server requires OBND version 9.9.9"));
		}

		[Fact]
		public void SignedInPlayerJoinsWithItsTicketUnderItsAccountName()
		{
			int web = ServerFixture.FreePort();
			new global::Website.Website(JObject.Parse("{bridge_token:'bridge-token-9',servers:[{id:1,name:'Test',port:" + port + ",route:{},trains:[]}],"
				+ "accounts:[{id:1,username:'carol',email:'carol@example.org',password:'pw',active:true}]}"), web).Start();
			string site = "http://127.0.0.1:" + web + "/";
			Server("OBND_MP_PLAYER_LOGIN", "required", "SITE_URL", site, "BRIDGE_TOKEN", "bridge-token-9", "SERVER_ID", "1");
			Assert.NotNull(Game("carol", "SampleA", "/login=carol@example.org /password=pw /site=" + site + " /serverid=1").WaitFor("Joined as 'carol'"));
		}

		[Fact]
		public void KickedPlayerEndsWithTheRemovedFromSessionNotice()
		{
			Server();
			Run alice = Game("alice", "SampleA", "/name=alice");
			string joined = alice.WaitFor("Joined as 'alice' (id ");
			int id = int.Parse(joined.Split(new[] { "(id " }, StringSplitOptions.None)[1].Split(')')[0]);
			using (var dispatcher = new TestClient(port))
			{
				dispatcher.Join(null, null, null, ClientType.Dispatcher);
				dispatcher.SendData(PacketBuilder.Init().SetType(PacketType.CLIENT_KICK).AddData(new KickCommandData { TargetClient = new ClientData { ID = id }, Reason = "testing the kick" }).Build());
				Assert.NotNull(alice.WaitFor("You were kicked from the session", "testing the kick"));
			}
		}

		[Fact]
		public void ServerStartsItsAiHostWhichJoinsAsTheAiHost()
		{
			Samples(Path.Combine("config", "openBVE"));
			Run server = Server("OBND_MP_AI_HOST", "1", "OBND_MP_AI_HOST_TRAIN", "SampleA", "XDG_CONFIG_HOME", Path.Combine(folder, "config"),
				"OBND_MP_AI_HOST_EXE", Path.Combine(Run.Root, "projects/OpenBve/bin/Debug/OpenBve.exe"));
			Assert.NotNull(server.WaitFor("AI host launched"));
			Assert.NotNull(server.WaitFor("Joined as 'Server AI'"));
		}
	}
}
