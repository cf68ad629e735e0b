using Xunit;

namespace Tests.Operations
{
	[Collection("Operations")]
	public class SpawnTests
	{
		[Fact]
		public void DispatchersSpawnIsCheckedByTheAiHostAndPutIntoService()
		{
			using (var session = new Session(aiHost: true))
			{
				Run alice = session.Game("alice");
				// The server's own game tells the server which trains it can load; until then a request waits.
				Assert.NotNull(session.Server.WaitFor("[HeldTrain] The AI host reports 1 train(s) it can load; players who join are set down at station 0 ('A')."));
				Run dana = session.Dispatch("DISPATCHER_AI_COMMAND", "AiCommandData", "CommandId=1", "TrainId=-1", "Kind=SpawnTrain", "TrainFolder=Train1", "StationIndex=1", "StationName=B", "Label=Extra", "DispatcherName=Dana", "--wait", "1");
				Assert.Contains(dana.Lines, l => l.StartsWith("<- AiCommandResult") && l.Contains("\"Accepted\":true") && l.Contains("\"SpawnRequestId\":1"));
				Assert.NotNull(session.Server.WaitFor("[HeldTrain] Spawn request 1 committed as train ID=3 at station 1 ('B')."));
				Assert.NotNull(alice.WaitFor("AI#3's train 'Train1' (operator 3) appeared at 298.0 m"));
			}
		}
	}
}
