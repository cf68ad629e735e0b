using Xunit;

namespace Tests.Operations
{
	[Collection("Operations")]
	public class TakeoverTests
	{
		[Fact]
		public void TakeoverOfACutTrailerIsVerifiedByItsHostAndDenied()
		{
			using (var session = new Session())
			{
				Run alice = session.Game("alice");
				// The driver cuts the last car off with the consist cut panel: it stands as detached consist 1, hosted by alice's game.
				foreach (string key in new[] { "key F4", "exterior 2", "key Right", "key Enter", "key Enter" }) alice.Type(key);
				Assert.NotNull(session.Server.WaitFor("[Consist] 'alice' (ID=0) uncoupled", "are detached consist ID=1"));
				Run dana = session.Dispatch("DISPATCHER_AI_COMMAND", "AiCommandData", "CommandId=1", "TrainId=1", "Kind=RequestTakeover", "TakeoverMode=Ai", "DispatcherName=Dana", "--wait", "1");
				Assert.Contains(dana.Lines, l => l.StartsWith("<- AiCommandResult") && l.Contains("\"Accepted\":true"));
				Assert.NotNull(session.Server.WaitFor("[Takeover] REQUEST 1: the server's checks passed; asking the game hosting it (client 0) to verify it."));
				// The hosting game looks at the car it holds: a trailer alone has no power and cannot recharge its brakes.
				Assert.NotNull(session.Server.WaitFor("[Takeover] DENIED, request 1 by Dana", "by the game hosting it (client 0)", "It has no power of its own to move with."));
				Assert.Contains("takeover request 1 of detached consist 1 for AI: not verified", session.Log("alice"));
			}
		}

		[Fact]
		public void TakeoverOfACutWithAMotorCarIsVerifiedAndTheAiDrivesIt()
		{
			using (var session = new Session())
			{
				Run alice = session.Game("alice");
				// Train1 has two motor cars among four (openBVE lays them out as the 2nd and 3rd): the panel's first cut, behind the 2nd car, leaves the 3rd and 4th standing.
				foreach (string key in new[] { "key F4", "exterior 1", "key Enter", "key Enter" }) alice.Type(key);
				Assert.NotNull(session.Server.WaitFor("[Consist] 'alice' (ID=0) uncoupled", "are detached consist ID=1"));
				Run dana = session.Dispatch("DISPATCHER_AI_COMMAND", "AiCommandData", "CommandId=1", "TrainId=1", "Kind=RequestTakeover", "TakeoverMode=Ai", "DispatcherName=Dana", "--wait", "1");
				Assert.Contains(dana.Lines, l => l.StartsWith("<- AiCommandResult") && l.Contains("\"Accepted\":true"));
				// The hosting game finds a motor car to move it with and verifies it; the server approves, and the AI in alice's game takes it up.
				Assert.NotNull(session.Server.WaitFor("[Takeover] REQUEST 1: client 0 found", "2 car(s)", "1 motor", ": verified."));
				Assert.NotNull(session.Server.WaitFor("[Takeover] APPROVED, request 1:", "verified by the game hosting it (client 0)"));
				Assert.NotNull(session.Server.WaitFor("[Takeover] CONTROLLED, request 1:", "the AI in client 0's game drives it"));
				Assert.Contains("detached consist 1 (", session.Log("alice"));
				Assert.Contains("is taken over by AI from this game", session.Log("alice"));
			}
		}
	}
}
