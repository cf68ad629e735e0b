using Xunit;

namespace Tests.Operations
{
	[Collection("Operations")]
	public class SignalsMoreTests
	{
		[Fact]
		public void PassingTheDispatchersRedTripsTheTrainUntilTheResetIsPermittedAndAcknowledged()
		{
			using (var session = new Session())
			{
				Run alice = session.Game("alice");
				alice.Type("power 4");
				session.Dispatch("DISPATCHER_SET_SIGNAL", "SignalCommandData", "SectionIndex=1", "Mode=Aspect", "Colour=Danger", "DispatcherName=Dana");
				System.Threading.Thread.Sleep(7000);
				alice.Type("power 0"); // coasting at about 9 m/s, it runs past the red at 100 m
				Assert.NotNull(session.Server.WaitFor("Signal violation by operator (ID=0) at position 100.0m"));
				Assert.NotNull(alice.WaitFor("[message] Train held after a signal violation. Waiting for a dispatcher to permit the reset."));
				session.Dispatch("DISPATCHER_ACKNOWLEDGE_VIOLATION", "AcknowledgeViolationData", "TargetClient={\"ID\":0}", "Step=PermitReset", "DispatcherName=Dana");
				Assert.NotNull(session.Server.WaitFor("acknowledged the signal violation for operator (ID=0) (permitted the reset)"));
				Assert.NotNull(alice.WaitFor("[message] Reset authorized by"));
				alice.Type("acknowledge");
				Assert.NotNull(alice.WaitFor("[message] Signal violation acknowledged - train released."));
			}
		}

		[Fact]
		public void KeptTrainHeldForASignalViolationIsReleasedByItsAiOnceTheResetIsPermitted()
		{
			using (var session = new Session())
			{
				Run alice = session.Game("alice");
				session.Game("bob");
				alice.Type("power 4");
				session.Dispatch("DISPATCHER_SET_SIGNAL", "SignalCommandData", "SectionIndex=1", "Mode=Aspect", "Colour=Danger", "DispatcherName=Dana");
				System.Threading.Thread.Sleep(7000);
				alice.Type("power 0");
				Assert.NotNull(alice.WaitFor("[message] Train held after a signal violation."));
				// alice leaves her held train; bob's game drives it for the AI, still held.
				session.KeepAlicesTrain(alice);
				session.Dispatch("DISPATCHER_ACKNOWLEDGE_VIOLATION", "AcknowledgeViolationData", "TargetClient={\"ID\":0}", "Step=PermitReset", "DispatcherName=Dana");
				Assert.NotNull(session.Server.WaitFor("acknowledged the signal violation for AI train (ID=0, driven by client 1) (permitted the reset)"));
				for (int i = 0; i < 50 && !session.Log("bob").Contains("signal violation of AI train 0 released by the ai, the reset permitted by 'Dana'"); i++) System.Threading.Thread.Sleep(200);
				Assert.Contains("signal violation of AI train 0 released by the ai, the reset permitted by 'Dana'", session.Log("bob"));
			}
		}

		[Fact]
		public void EmergencyBrakeOnTheMoveIsReportedToTheServer()
		{
			using (var session = new Session())
			{
				Run alice = session.Game("alice");
				alice.Type("power 4");
				System.Threading.Thread.Sleep(3000);
				alice.Type("eb");
				Assert.NotNull(alice.WaitFor("[message] Emergency brake applied - reported to dispatcher."));
				Assert.NotNull(session.Server.WaitFor("Emergency brake application by operator (ID=0) at position"));
			}
		}

		[Fact]
		public void DispatchersTrackConnectionsAreKeptByTheServerAndNotedByTheGame()
		{
			using (var session = new Session())
			{
				Run alice = session.Game("alice");
				session.Dispatch("DISPATCHER_TRACK_CONNECTIONS", "TrackConnectionsData", "SetBy=Dana", "Connections=[{\"Id\":\"X1\",\"Kind\":\"Diverge\",\"FromRail\":0,\"ToRail\":1,\"LeavePosition\":150,\"JoinPosition\":250,\"Increasing\":true}]");
				Assert.NotNull(session.Server.WaitFor("[TrackLayout] 1 confirmed connection between tracks", "last changed by Dana", "turnout X1 Track 0 → Track 1"));
				for (int i = 0; i < 50 && !session.Log("alice").Contains("the route's confirmed connections between tracks: 1 (turnout X1 Track 0 → Track 1"); i++) System.Threading.Thread.Sleep(200);
				Assert.Contains("the route's confirmed connections between tracks: 1 (turnout X1 Track 0 → Track 1", session.Log("alice"));
			}
		}

		[Fact]
		public void DispatcherReadsTheCrossoverProtectionBookAndCannotReleaseAReservationItDoesNotHold()
		{
			using (var session = new Session())
			{
				Run book = session.Dispatch("CLIENT_CROSSOVER_RESERVATION", "CrossoverReservationRequestData", "Action=Resend");
				Assert.Contains(book.Lines, l => l.StartsWith("<- CrossoverProtection") && l.Contains("\"Reservations\":[]"));
				session.Dispatch("CLIENT_CROSSOVER_RESERVATION", "CrossoverReservationRequestData", "Action=DispatcherRelease", "ReservationId=R9", "By=Dana");
				Assert.NotNull(session.Server.WaitFor("[Protection] Dana asked to release reservation 'R9', which the book does not have."));
			}
		}

		[Fact]
		public void ArmedSignalShowsTheDriverAFalseAspectAndTheSightingReachesTheDispatcher()
		{
			using (var session = new Session())
			{
				Run alice = session.Game("alice");
				Run dana = session.StartDispatcher("DISPATCHER_SET_SIGNAL_FAILURE", "SignalFailureData", "SectionIndex=1", "Effect=None", "FalseAspectSeed=7", "--wait", "30");
				Assert.NotNull(dana.WaitFor("-> DISPATCHER_SET_SIGNAL_FAILURE"));
				alice.Type("power 2");
				Assert.NotNull(dana.WaitFor("<- CLIENT_FALSE_ASPECT_SEEN", "\"TrainId\":0,\"SectionIndex\":1,\"Seed\":7,\"Kind\":\"Shown\",\"TrueNumber\":4"));
			}
		}
	}
}
