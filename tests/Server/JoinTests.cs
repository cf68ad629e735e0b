using System.IO;
using Multiplayer;
using Multiplayer.Data;
using Xunit;

namespace Tests.Server
{
	[Collection("Server")]
	public class JoinTests
	{
		private readonly ServerFixture server;

		public JoinTests(ServerFixture server) { this.server = server; }

		private static JoinResultData Result(Packet packet) => PacketParser.Init(packet).GetData<JoinResultData>();

		[Fact]
		public void TicketTheWebsiteIssuedIsAdmittedUnderItsAccountName()
		{
			using (var game = new TestClient(server.Port))
			{
				JoinResultData result = Result(game.Join("not-alice", "1.2.3", server.Ticket("alice")));
				Assert.True(result.Accepted);
				Assert.Equal("alice", result.UserName);
			}
		}

		[Fact]
		public void JoinIsRefusedForWrongVersionMadeUpTicketTakenNameAndSecondSession()
		{
			using (var old = new TestClient(server.Port))
				Assert.Equal("1.2.3", PacketParser.Init(old.Join("x", "1.1.0", new string('a', 64))).GetData<VersionRejectionData>().RequiredVersion);
			using (var forger = new TestClient(server.Port))
				Assert.False(Result(forger.Join("x", "1.2.3", new string('0', 64))).Accepted);
			using (var first = new TestClient(server.Port))
			using (var second = new TestClient(server.Port))
			{
				Assert.True(Result(first.Join("bob", "1.2.3", server.Ticket("bob"))).Accepted);
				JoinResultData again = Result(second.Join("bob", "1.2.3", server.Ticket("bob")));
				Assert.False(again.Accepted);
				Assert.Equal(JoinRefusal.AlreadyConnected, again.ReasonCode);
				using (var namesake = new TestClient(server.Port))
					Assert.Equal(JoinRefusal.NameTaken, Result(namesake.Join("bob", "1.2.3", server.Ticket("bob2"))).ReasonCode);
			}
		}

		[Fact]
		public void ChatIsRelayedLoggedAndReplayedToALaterJoiner()
		{
			using (var dispatcher = new TestClient(server.Port))
			using (var carol = new TestClient(server.Port))
			using (var dave = new TestClient(server.Port))
			{
				Assert.NotNull(dispatcher.Join(null, null, null, ClientType.Dispatcher));
				Assert.True(Result(carol.Join("carol", "1.2.3", server.Ticket("carol"))).Accepted);
				carol.SendData(PacketBuilder.Init().SetType(PacketType.OPERATOR_CHAT_MESSAGE)
					.AddData(new OperatorChatMessageData { MessageText = "hello dispatch", TargetOperatorClientId = -1, TargetDispatcherVirtualId = -1 }).Build());
				Assert.Equal("hello dispatch", PacketParser.Init(dispatcher.Next(PacketType.OPERATOR_CHAT_MESSAGE)).GetData<OperatorChatMessageData>().MessageText);

				Assert.True(Result(dave.Join("dave", "1.2.3", server.Ticket("dave"))).Accepted);
				Assert.Equal("hello dispatch", PacketParser.Init(dave.Next(PacketType.OPERATOR_CHAT_MESSAGE)).GetData<OperatorChatMessageData>().MessageText);
				Assert.Contains(File.ReadAllLines(Path.Combine(server.Root, "Logs", "chat.log")), line => line.Contains("\"carol\"") && line.EndsWith("hello dispatch"));
			}
		}
	}
}
