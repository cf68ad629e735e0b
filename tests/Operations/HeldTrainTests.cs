using Xunit;

namespace Tests.Operations
{
	[Collection("Operations")]
	public class HeldTrainTests
	{
		[Fact]
		public void LeftTrainIsHeldKeptForTheAiInAnotherGameAndClaimedOnReturn()
		{
			using (var session = new Session())
			{
				Run alice = session.Game("alice");
				Run bob = session.Game("bob");
				session.KeepAlicesTrain(alice);
				Assert.NotNull(bob.WaitFor("[message] The AI is now driving the train alice left."));
				session.Game("alice");
				Assert.NotNull(session.Server.WaitFor("[Claim] Train ID=0: client 3 ('alice') claims it, matched by name"));
			}
		}

		[Fact]
		public void KeptTrainIsGivenAConsistCutByTheDispatcher()
		{
			using (var session = new Session())
			{
				Run alice = session.Game("alice");
				session.Game("bob");
				session.KeepAlicesTrain(alice);
				Run dana = session.Dispatch("DISPATCHER_AI_COMMAND", "AiCommandData", "CommandId=1", "TrainId=0", "Kind=ConsistOperation", "ConsistOperationAction=Create", "ConsistOperation={\"Kind\":\"Uncouple\",\"Steps\":[{\"Kind\":\"Uncouple\",\"CutAfterCars\":2,\"Uncouple\":{\"TrackPosition\":0,\"RailIndex\":0}}]}", "DispatcherName=Dana", "--wait", "1");
				Assert.Contains(dana.Lines, l => l.StartsWith("<- AiCommandResult") && l.Contains("\"Accepted\":true"));
				Assert.NotNull(session.Server.WaitFor("[ConsistOp] #1 AWAITING AUTHORIZATION: Operation #1 Uncouple for AI: alice (ID=0)", "created by Dana"));
				session.Dispatch("DISPATCHER_AI_COMMAND", "AiCommandData", "CommandId=2", "TrainId=0", "Kind=ConsistOperation", "ConsistOperationAction=Authorize", "ConsistOperation={\"Serial\":1}", "DispatcherName=Dana", "--wait", "1");
				// Authorized, its step cuts the kept train where it stands, now: the Uncouple Train is given in the operation's name.
				Assert.NotNull(session.Server.WaitFor("[ConsistOp] #1 step 1: Uncouple Train #1 given in its name."));
			}
		}

		[Fact]
		public void DisposedTrainLeavesTheOtherGames()
		{
			using (var session = new Session())
			{
				Run alice = session.Game("alice");
				Run bob = session.Game("bob");
				Assert.NotNull(bob.WaitFor("alice's train 'Train1' (operator 0) appeared"));
				alice.Type("quit");
				session.Dispatch("DISPATCHER_TRAIN_DECISION", "TrainDecisionData", "ClientId=0", "Keep=false", "DispatcherName=Dana");
				Assert.NotNull(session.Server.WaitFor("[HeldTrain] Train of 'alice' (ID=0) is Disposed", "decided by Dana"));
				Assert.NotNull(bob.WaitFor("The train of operator 0 left"));
			}
		}
	}
}
