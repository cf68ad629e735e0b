using Xunit;

namespace Tests.Operations
{
	[Collection("Operations")]
	public class StationPassageTests
	{
		[Fact]
		public void PassingAStationTheTrainCallsAtWithoutStoppingIsReportedToTheServer()
		{
			using (var session = new Session())
			{
				Run alice = session.Game("alice");
				// The signal at A is cleared; alice drives off A, where she started, and on through B at full power without stopping.
				session.Dispatch("DISPATCHER_SET_SIGNAL", "SignalCommandData", "SectionIndex=0", "Mode=Aspect", "Colour=Clear", "DispatcherName=Dana", "--wait", "1");
				alice.Type("power 4");
				// Past B's stop the game reports the passed station once and tells the driver so; the server logs it.
				Assert.NotNull(alice.WaitFor("[message] Station B passed - reported to dispatcher."));
				Assert.NotNull(session.Server.WaitFor("Train violation BypassedStation by operator (ID=0) at 3"));
				// Driving off A, the station the train started in, was a departure, not a passed station.
				Assert.DoesNotContain(alice.Lines, l => l.Contains("Station A passed"));
				Assert.Single(session.Server.Lines, l => l.Contains("Train violation BypassedStation"));
			}
		}
	}
}
