using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests.Operations
{
	[Collection("Operations")]
	public class HandleTests
	{
		/// <summary>Whether a position report of alice's train (ID=0) matching the pattern reaches a dispatcher within about 10 s.</summary>
		private static bool Reported(Session session, string pattern)
		{
			for (int i = 0; i < 10; i++)
				if (session.Dispatch("DISPATCHER_AI_SETTINGS", "--wait", "1").Lines.Any(l => l.StartsWith("<- CLIENT_UPDATE_POSITION") && l.Contains("\"ID\":0,") && Regex.IsMatch(l, pattern))) return true;
			return false;
		}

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
				Assert.True(Reported(session, "\"Speed\":0\\.0,.*\"PowerNotch\":3,"));
			}
		}

		[Fact]
		public void BrakeHandleOutOfEmergencyReleasesTheEmergencyBrake()
		{
			using (var session = new Session())
			{
				Run alice = session.Game("alice");
				alice.Type("eb");
				Assert.True(Reported(session, "\"EmergencyBrake\":true"));
				// The brake handle brought back to a notch takes the emergency brake off; power moves the train again.
				alice.Type("brake 0");
				alice.Type("power 3");
				Assert.True(Reported(session, "\"Speed\":[1-9][0-9.]*,.*\"PowerNotch\":3,\"BrakeNotch\":0,\"EmergencyBrake\":false"));
			}
		}
	}
}
