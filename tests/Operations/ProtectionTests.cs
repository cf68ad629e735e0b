using Xunit;

namespace Tests.Operations
{
	[Collection("Operations")]
	public class ProtectionTests
	{
		[Fact]
		public void KeptTrainAsksForTheProtectionItsTrackPathNamesTheServerHoldsTheSignalAndItIsReleasedOncePast()
		{
			using (var session = new Session(aiHost: true))
			{
				Run alice = session.Game("alice");
				Assert.NotNull(session.Server.WaitFor("[HeldTrain] The server's own game (ID=1) has loaded and will drive the kept trains."));
				session.KeepAlicesTrain(alice);
				session.Dispatch("DISPATCHER_TRACK_CONNECTIONS", "TrackConnectionsData", "SetBy=Dana", "Connections=[{\"Id\":\"X1\",\"Kind\":\"Diverge\",\"FromRail\":0,\"ToRail\":1,\"LeavePosition\":400,\"JoinPosition\":500,\"Increasing\":true}]");
				Assert.NotNull(session.Server.WaitFor("[TrackLayout] 1 confirmed connection between tracks"));
				// The kept train's track path takes it over X1 onto Track 1; from 190 m (its rear past the signal at 100 m) it is to be protected by that signal held at danger, until its rear is past 210 m.
				Run dana = session.Dispatch("DISPATCHER_AI_COMMAND", "AiCommandData", "CommandId=1", "TrainId=0", "Kind=SetAiPath", "DispatcherName=Dana",
					"Journey={\"TfoId\":\"P1\",\"RailIndex\":0,\"End\":\"HoldForDispatcher\",\"Steps\":[{\"Id\":1,\"Position\":550,\"RailIndex\":1,\"ConnectionId\":\"X1\",\"Kind\":\"Stop\"}]," +
					"\"Protections\":[{\"Id\":1,\"Label\":\"Yard protection\",\"TriggerPosition\":190,\"ReleasePosition\":210,\"Signals\":[{\"Section\":1,\"Position\":100,\"Aspect\":\"Red\"}]}]}", "--wait", "1");
				Assert.Contains(dana.Lines, l => l.StartsWith("<- AiCommandResult") && l.Contains("\"Accepted\":true"));
				Run watch = session.StartDispatcher("DISPATCHER_AI_SETTINGS", "--wait", "60");
				session.Dispatch("DISPATCHER_SET_SIGNAL", "SignalCommandData", "SectionIndex=0", "Mode=Aspect", "Colour=Clear", "DispatcherName=Dana", "--wait", "1");
				// At its trigger the AI host asks; the server grants it, and the signal at 100 m, free by then, is held at danger for it (what the AI host's signals show reaches the dispatcher).
				Assert.NotNull(session.Server.WaitFor("[Protection] Train ID=0 reached its approach trigger and asked for x1", "custom protection 'Yard protection', Track 0 100 m–210 m"));
				Assert.NotNull(session.Server.WaitFor("[Protection] Reservation x1 of train ID=0", "-> granted"));
				Assert.Contains("AI train 0 crossover protection Request protect1: Track 0 100 m–210 m, signals 100 m (section 1) red, released at 210 m.", session.Log("config/openBVE"));
				for (int i = 0; i < 50 && !session.Log("config/openBVE").Contains("protection holds on this game's signals: 1@100 m:Red(x1)"); i++) System.Threading.Thread.Sleep(200);
				Assert.Contains("protection holds on this game's signals: 1@100 m:Red(x1)", session.Log("config/openBVE"));
				Assert.NotNull(watch.WaitFor("<- CLIENT_SIGNAL_ASPECTS", "{\"SectionIndex\":1,\"TrackPosition\":100.0,\"Aspect\":0,", "\"Protection\":\"Held, Red\"}"));
				// Once its rear is past 210 m it lets go: the server releases the reservation and the hold is lifted.
				Assert.NotNull(session.Server.WaitFor("[Protection] Reservation x1 of train ID=0", "released: the TFO's rear has cleared the release point"));
				Assert.Contains("AI train 0 crossover protection Release x1: the trailing end is past 210 m.", session.Log("config/openBVE"));
				string log = session.Log("config/openBVE");
				for (int i = 0; i < 50 && log.LastIndexOf("protection holds on this game's signals: none.") < log.IndexOf("signals: 1@100 m:Red(x1)"); i++, log = session.Log("config/openBVE")) System.Threading.Thread.Sleep(200);
				Assert.True(log.LastIndexOf("protection holds on this game's signals: none.") > log.IndexOf("signals: 1@100 m:Red(x1)"));
				// A protection it already holds is not asked for again.
				Assert.Single(System.Text.RegularExpressions.Regex.Matches(log, "crossover protection Request protect1"));
			}
		}
	}
}
