using Xunit;

namespace Tests.Operations
{
	[Collection("Operations")]
	public class HandleTests
	{
		[Fact]
		public void ImmobilizedTrainDoesNotMoveUnderPower()
		{
			using (var session = new Session())
			{
				Run alice = session.Game("alice");
				session.Dispatch("DISPATCHER_IMMOBILIZE", "ImmobilizeCommandData", "TargetClientId=0", "Immobilized=true");
				Assert.NotNull(alice.WaitFor("[message] Your train is currently disabled by the dispatcher"));
				alice.Type("power 3");
				System.Threading.Thread.Sleep(3000);
				Assert.True(session.Reported("\"Speed\":0\\.0,.*\"PowerNotch\":3,", 10));
			}
		}

		[Fact]
		public void BrakeHandleOutOfEmergencyReleasesTheEmergencyBrake()
		{
			using (var session = new Session())
			{
				Run alice = session.Game("alice");
				alice.Type("eb");
				Assert.True(session.Reported("\"EmergencyBrake\":true", 10));
				// The brake handle brought back to a notch takes the emergency brake off; power moves the train again.
				alice.Type("brake 0");
				alice.Type("power 3");
				Assert.True(session.Reported("\"Speed\":[1-9][0-9.]*,.*\"PowerNotch\":3,\"BrakeNotch\":0,\"EmergencyBrake\":false", 10));
			}
		}
	}
}
