using Xunit;

namespace Tests.Operations
{
	[Collection("Operations")]
	public class TrainKindTests
	{
		[Fact]
		public void DispatcherDisposesOfAKeptTrain()
		{
			using (var session = new Session())
			{
				Run alice = session.Game("alice");
				session.Game("bob");
				session.KeepAlicesTrain(alice);
				Run dana = session.Dispatch("DISPATCHER_AI_COMMAND", "AiCommandData", "CommandId=1", "TrainId=0", "Kind=Dispose", "DispatcherName=Dana", "--wait", "1");
				Assert.Contains(dana.Lines, l => l.StartsWith("<- AiCommandResult") && l.Contains("\"Accepted\":true"));
				Assert.NotNull(session.Server.WaitFor("[Disposal] Train disposal by Dana: ", "(ID=0), player-owned: alice (ID=0)"));
			}
		}

		[Fact]
		public void DispatchersJumpOfAKeptTrainIsAnOrderForTheGameDrivingIt()
		{
			using (var session = new Session())
			{
				Run alice = session.Game("alice");
				session.Game("bob");
				session.KeepAlicesTrain(alice);
				session.Dispatch("DISPATCHER_JUMP_STATION", "JumpStationData", "TargetClient={\"ID\":0}", "StationIndex=1", "StationName=B", "--wait", "1");
				Assert.NotNull(session.Server.WaitFor("[Jump] Train ID=0 jumped station #1 'B'"));
			}
		}
	}
}
