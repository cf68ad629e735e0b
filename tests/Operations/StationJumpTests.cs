using Xunit;

namespace Tests.Operations
{
	[Collection("Operations")]
	public class StationJumpTests
	{
		[Fact]
		public void DriversJumpRequestIsApprovedAndTheTrainMovesToTheStation()
		{
			using (var session = new Session())
			{
				Run alice = session.Game("alice");
				alice.Type("brake 1");
				alice.Type("jump 1");
				Assert.NotNull(session.Server.WaitFor("No dispatcher connected; auto-approved jump for operator ID=0."));
				Assert.NotNull(session.Server.WaitFor("[Jump] Train ID=0 jumped station #1 'B'"));
				Assert.NotNull(alice.WaitFor("[message] Dispatcher has approved your jump to B."));
			}
		}

		[Fact]
		public void DispatchersJumpOfATrainWithoutItsBrakesIsRefusedByItsGame()
		{
			using (var session = new Session())
			{
				Run alice = session.Game("alice");
				session.Dispatch("DISPATCHER_JUMP_STATION", "JumpStationData", "TargetClient={\"ID\":0}", "StationIndex=1", "StationName=B");
				Assert.NotNull(alice.WaitFor("[message] Train must come to a complete stop with the brakes applied"));
				Assert.NotNull(session.Server.WaitFor("[Jump] Train ID=0 not jumped: The train was not stopped with the brakes applied.; station #1 'B', released"));
			}
		}
	}
}
