using Xunit;

namespace Tests.Operations
{
	[Collection("Operations")]
	public class TrainViolationTests
	{
		[Fact]
		public void TravellingInReverseIsReportedToTheServerAndTheDispatcher()
		{
			using (var session = new Session())
			{
				Run alice = session.Game("alice");
				// A dispatcher is on the desk while it happens (the server passes train violations on to the dispatchers).
				Run dana = session.StartDispatcher("DISPATCHER_AI_SETTINGS", "--wait", "20");
				Assert.NotNull(dana.WaitFor("<- CONNECTION_WELCOME"));
				// The driver sets the reverser to Reverse and takes power: the train runs backwards for more than two seconds.
				alice.Type("reverser Reverse");
				alice.Type("power 2");
				// The game reports it once and tells the driver so; the server logs it and passes it on to the dispatcher.
				Assert.NotNull(alice.WaitFor("[message] Travelling in reverse - reported to dispatcher."));
				Assert.NotNull(session.Server.WaitFor("Train violation Reversing by operator (ID=0) at -"));
				Assert.NotNull(dana.WaitFor("<- CLIENT_TRAIN_VIOLATION", "ClientData{\"ID\":0,\"Type\":\"Operator\"}", "\"Kind\":\"Reversing\""));
				// Sent once for the occurrence, however long it runs backwards.
				System.Threading.Thread.Sleep(3000);
				Assert.Single(session.Server.Lines, l => l.Contains("Train violation Reversing"));
			}
		}
	}
}
