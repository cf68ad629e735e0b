using System.Text.RegularExpressions;
using Xunit;

namespace Tests.Operations
{
	[Collection("Operations")]
	public class HandBackTests
	{
		[Fact]
		public void KeptTrainStopsAtTheNextStationAndIsHandedBackThereToItsReturningPlayer()
		{
			using (var session = new Session(aiHost: true))
			{
				Run alice = session.Game("alice");
				Assert.NotNull(session.Server.WaitFor("[HeldTrain] The server's own game (ID=1) has loaded and will drive the kept trains."));
				session.KeepAlicesTrain(alice);
				// alice comes back and waits in the lobby: she claims her train.
				Run back = session.Game("alice", "--lobby");
				string id = Regex.Match(back.WaitFor("Joined as 'alice'"), @"\(id (\d+)\)").Groups[1].Value;
				Assert.NotNull(session.Server.WaitFor("[Claim] Train ID=0: client " + id + " ('alice') claims it, matched by name"));
				// The signal at A is cleared and the AI sets off; Return Control to Player: the AI stops at B, the next station it calls at, and is secured there.
				session.Dispatch("DISPATCHER_SET_SIGNAL", "SignalCommandData", "SectionIndex=0", "Mode=Aspect", "Colour=Clear", "DispatcherName=Dana", "--wait", "1");
				Run dana = session.Dispatch("DISPATCHER_AI_COMMAND", "AiCommandData", "CommandId=1", "TrainId=0", "Kind=ReturnControlToPlayer", "Flag=true", "DispatcherName=Dana", "--wait", "1");
				Assert.Contains(dana.Lines, l => l.StartsWith("<- AiCommandResult") && l.Contains("\"Accepted\":true"));
				string offered = "[AiOrders] Handing train ID=0 back to its player, now client " + id + ", at station 1 on rail 0";
				Assert.NotNull(session.Server.WaitFor(offered) ?? session.Server.WaitFor(offered));
				Assert.Contains("AI train 0 at “B” boards for", session.Log("config/openBVE"));
				// The dispatcher launches alice from the lobby: in the world, her game takes the train over at B.
				session.Dispatch("DISPATCHER_LAUNCH", "LaunchCommandData", "TargetClientId=" + id, "CountdownSeconds=1", "--wait", "0");
				Assert.NotNull(back.WaitFor("[message] The train is in your hands at “B”."));
				Assert.NotNull(session.Server.WaitFor("[AiOrders] Train ID=0 taken back by its player, now client " + id + ", at station 1 on rail 0"));
			}
		}

		[Fact]
		public void ReturnControlToPlayerIsRefusedUntilThePlayerHasComeBack()
		{
			using (var session = new Session())
			{
				Run alice = session.Game("alice");
				session.Game("bob");
				session.KeepAlicesTrain(alice);
				Run dana = session.Dispatch("DISPATCHER_AI_COMMAND", "AiCommandData", "CommandId=1", "TrainId=0", "Kind=ReturnControlToPlayer", "Flag=true", "DispatcherName=Dana", "--wait", "1");
				Assert.Contains(dana.Lines, l => l.StartsWith("<- AiCommandResult") && l.Contains("\"Accepted\":false,\"Reason\":\"The train's player has not reconnected.\""));
				Assert.NotNull(session.Server.WaitFor("[AiOrders] Refused ReturnControlToPlayer for train ID=0 from Dana: The train's player has not reconnected."));
			}
		}
	}
}
