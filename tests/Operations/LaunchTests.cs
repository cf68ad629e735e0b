using System.Text.RegularExpressions;
using Xunit;

namespace Tests.Operations
{
	[Collection("Operations")]
	public class LaunchTests
	{
		[Fact]
		public void PlayerLaunchedToASignalIsPutDownThereOnceTheWorldHasLoaded()
		{
			using (var session = new Session(aiHost: true))
			{
				string id = InTheLobby(session, out Run alice);
				// The lobby reports her Accepted, waiting in the Queue; the dispatcher sends her to the signal at 200 m.
				Assert.NotNull(session.Server.WaitFor("[Lifecycle] Operator (ID=" + id + ") is Accepted."));
				Run dana = session.Dispatch("DISPATCHER_AI_COMMAND", "AiCommandData", "CommandId=1", "Kind=LaunchPlayer", "PlayerId=" + id, "LocationKind=Signal", "TrackPosition=200", "SignalSection=2", "DispatcherName=Dana", "--wait", "1");
				Assert.Contains(dana.Lines, l => l.StartsWith("<- AiCommandResult") && l.Contains("\"Accepted\":true"));
				// The server's own game confirms the place clear; alice's game puts her train down short of the signal once its world is up.
				Assert.NotNull(session.Server.WaitFor("[Lifecycle] Dana launched operator 'alice' (ID=" + id + ")", "to start at"));
				Assert.NotNull(alice.WaitFor("[message] You start at the signal at 0.20 km."));
				// 25 m short of the signal, where the server's own game measured the place; the first report from there tells the server she is in.
				Assert.Contains("put down at the signal at 0.20 km: front at 175.0 m", session.Log("alice"));
				Assert.NotNull(session.Server.WaitFor("[Lifecycle] Operator (ID=" + id + "), launched to signal section 2", "is in the game: its first report puts its front axle at 17"));
			}
		}

		[Fact]
		public void PlayerLaunchedToATrackPositionIsPutDownThere()
		{
			using (var session = new Session(aiHost: true))
			{
				string id = InTheLobby(session, out Run alice);
				Run dana = session.Dispatch("DISPATCHER_AI_COMMAND", "AiCommandData", "CommandId=1", "Kind=LaunchPlayer", "PlayerId=" + id, "LocationKind=TrackPosition", "TrackPosition=360", "DispatcherName=Dana", "--wait", "1");
				Assert.Contains(dana.Lines, l => l.StartsWith("<- AiCommandResult") && l.Contains("\"Accepted\":true"));
				Assert.NotNull(alice.WaitFor("[message] You start at 0.36 km."));
				Assert.Contains("put down at 0.36 km: front at 360.0 m", session.Log("alice"));
			}
		}

		/// <summary>alice joins and waits in the lobby (the Queue) while the server's own game says which trains it can load; her id.</summary>
		private static string InTheLobby(Session session, out Run alice)
		{
			alice = session.Game("alice", "--lobby");
			string id = Regex.Match(alice.WaitFor("Joined as 'alice'"), @"\(id (\d+)\)").Groups[1].Value;
			Assert.NotNull(session.Server.WaitFor("[HeldTrain] The AI host reports 1 train(s) it can load"));
			return id;
		}

		[Fact]
		public void OnlyAPlayerWaitingInTheQueueIsLaunchedToAPlace()
		{
			using (var session = new Session())
			{
				Run alice = session.Game("alice");
				// alice is in the game already (Initialized), not waiting in the Queue: the server takes no launch of her to a signal.
				Run dana = session.Dispatch("DISPATCHER_AI_COMMAND", "AiCommandData", "CommandId=1", "Kind=LaunchPlayer", "PlayerId=0", "LocationKind=Signal", "TrackPosition=200", "SignalSection=2", "DispatcherName=Dana", "--wait", "1");
				Assert.Contains(dana.Lines, l => l.StartsWith("<- AiCommandResult") && l.Contains("\"Accepted\":false") && l.Contains("Only a player waiting in the Queue"));
				Assert.NotNull(session.Server.WaitFor("[Lifecycle] A launch of client 0 to a place from Dana was not taken: Only a player waiting in the Queue"));
				Assert.DoesNotContain("launched to start at", session.Log("alice"));
			}
		}
	}
}
