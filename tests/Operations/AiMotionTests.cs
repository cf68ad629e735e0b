using Xunit;

namespace Tests.Operations
{
	[Collection("Operations")]
	public class AiMotionTests
	{
		[Fact]
		public void DispatchersHoldAtLocationDrivesAKeptTrainThereAndStopsIt()
		{
			using (var session = new Session(aiHost: true))
			{
				Run alice = session.Game("alice");
				Assert.NotNull(session.Server.WaitFor("[HeldTrain] The server's own game (ID=1) has loaded and will drive the kept trains."));
				session.KeepAlicesTrain(alice);
				Run dana = session.Dispatch("DISPATCHER_AI_COMMAND", "AiCommandData", "CommandId=1", "TrainId=0", "Kind=HoldAtLocation", "Position=60", "Label=the 60 m board", "DispatcherName=Dana", "--wait", "1");
				Assert.Contains(dana.Lines, l => l.StartsWith("<- AiCommandResult") && l.Contains("\"Accepted\":true"));
				// The signal at 0 m shows danger (the AI waits short of it): the dispatcher clears it, and the AI drives on to the board.
				session.Dispatch("DISPATCHER_SET_SIGNAL", "SignalCommandData", "SectionIndex=0", "Mode=Aspect", "Colour=Clear", "DispatcherName=Dana", "--wait", "1");
				// It stands at the board (the position reported is the train's middle, 2 m behind its front), its brakes on.
				Assert.True(session.Reported("\"Position\":5[5-8]\\.\\d+,\"TimeElapsed\":[0-9.]+,\"Speed\":0\\.0,", 15));
			}
		}
	}
}
