using Xunit;

namespace Tests.Operations
{
	[Collection("Operations")]
	public class RecoupleTests
	{
		[Fact]
		public void CutOffCarsTakenOverByAiAreRecoupledToThePlayersTrain()
		{
			using (var session = new Session())
			{
				Run alice = session.Game("alice");
				// A moderator turns the coupler failures off, so the coupling the recoupling makes holds.
				session.Dispatch("COUPLER_COMMAND", "CouplerCommandData", "Kind=Settings", "RequestId=1", "Settings={\"Enabled\":true,\"TugFailurePercent\":0,\"DelayedFailurePercent\":0,\"HazardPercentPerMinute\":0}", "By=Dana", "Role=Moderator", "--wait", "1");
				// The driver cuts the last two cars (one a motor car) off with the consist cut panel and draws ahead 15 m
				// (the cut is detached consist 2: the moderator's dispatcher program was client 1).
				foreach (string key in new[] { "key F4", "exterior 1", "key Enter", "key Enter" }) alice.Type(key);
				Assert.NotNull(session.Server.WaitFor("[Consist] 'alice' (ID=0) uncoupled", "are detached consist ID=2"));
				alice.Type("brake 0");
				alice.Type("power 4");
				System.Threading.Thread.Sleep(4000);
				alice.Type("power 0");
				alice.Type("brake 8");
				// A dispatcher has the AI take the cut over (it draws up behind alice's train), then assigns and authorizes its recoupling to alice.
				session.Dispatch("DISPATCHER_AI_COMMAND", "AiCommandData", "CommandId=1", "TrainId=2", "Kind=RequestTakeover", "TakeoverMode=Ai", "DispatcherName=Dana", "--wait", "1");
				Assert.NotNull(session.Server.WaitFor("[Takeover] CONTROLLED, request 1:"));
				Run assign = session.Dispatch("DISPATCHER_AI_COMMAND", "AiCommandData", "CommandId=2", "TrainId=2", "Kind=RecoupleTrain", "RecoupleAction=Assign", "Recouple={\"TargetId\":0}", "DispatcherName=Dana", "--wait", "1");
				Assert.Contains(assign.Lines, l => l.StartsWith("<- AiCommandResult") && l.Contains("\"Accepted\":true"));
				// The game driving the cut checks the safety conditions and raises the request.
				Assert.NotNull(session.Server.WaitFor("[Recouple] #1 AI REQUEST:"));
				session.Dispatch("DISPATCHER_AI_COMMAND", "AiCommandData", "CommandId=3", "TrainId=2", "Kind=RecoupleTrain", "RecoupleAction=Authorize", "Recouple={\"Serial\":1}", "DispatcherName=Dana", "--wait", "1");
				Assert.NotNull(session.Server.WaitFor("[Recouple] #1 RECOUPLING AUTHORIZED by Dana"));
				// The procedure stops it 10 m short, prepares the coupling, creeps into contact and couples: alice's train is whole again.
				Assert.NotNull(session.Server.WaitFor("[Recouple] #1 SAFETY STOP:"));
				Assert.NotNull(session.Server.WaitFor("[Consist] COUPLING CONFIRMED: 'alice' (ID=0) coupled Detached Consist 2 (ID=2) behind it", "now 1-4 (4 cars)"));
				// Its brakes are validated and a tug test made before the train is verified and handed back to alice.
				Assert.NotNull(session.Server.WaitFor("[Recouple] #1 BRAKE VALIDATION PASSED: brake pipe at the joint 490 kPa / 490 kPa before, 490 kPa / 490 kPa after"));
				Assert.NotNull(session.Server.WaitFor("[Recouple] #1 TUG TEST PASSED: notch 1 for 3.0 s against the service brake"));
				Assert.NotNull(session.Server.WaitFor("[Recouple] #1 COMPLETED", "alice is the player's again, 4 pieces"));
				Assert.NotNull(alice.WaitFor("[message] Detached Consist 2 is coupled to your train: 4 pieces, brakes validated, tug test passed. Your train, your controls."));
				Assert.Contains("consist changed: the player's train is 4 cars", session.Log("alice"));
			}
		}

		[Fact]
		public void APlayersOwnTrainIsRefusedAsTheRequester()
		{
			using (var session = new Session())
			{
				Run alice = session.Game("alice");
				foreach (string key in new[] { "key F4", "exterior 1", "key Enter", "key Enter" }) alice.Type(key);
				Assert.NotNull(session.Server.WaitFor("[Consist] 'alice' (ID=0) uncoupled", "are detached consist ID=1"));
				// Only a train the server keeps approaches a target: the player's own train is refused, and the dispatcher told why.
				Run dana = session.Dispatch("DISPATCHER_AI_COMMAND", "AiCommandData", "CommandId=1", "TrainId=0", "Kind=RecoupleTrain", "RecoupleAction=Assign", "Recouple={\"TargetId\":1}", "DispatcherName=Dana", "--wait", "1");
				Assert.Contains(dana.Lines, l => l.StartsWith("<- AiCommandResult") && l.Contains("\"Accepted\":false") && l.Contains("alice is not a train the server keeps: only a kept or AI train approaches a target."));
				Assert.NotNull(session.Server.WaitFor("[Recouple] Refused Dana's recoupling of 'alice' (ID=0) to Detached Consist 1 (ID=1)"));
			}
		}
	}
}
