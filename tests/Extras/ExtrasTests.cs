using System;
using System.IO;
using OpenBve;
using OpenBve.Multiplayer;
using Tests.Operations;
using Xunit;

namespace Tests.Extras
{
	/// <summary>The client updater, crash reports, voice radio, test automation and load benchmark.</summary>
	public class ExtrasTests
	{
		private static string Value(Run site, string name) => site.WaitFor(name + "=").Substring(name.Length + 1);

		[Fact]
		public void UpdaterFetchesTheLiveVersionAndStartsOnlyAnInstallerWhoseHashMatches()
		{
			using (Run site = new Run("stubs/UpdateSite/bin/Debug/UpdateSite.exe", "--port 55411"))
			{
				Environment.SetEnvironmentVariable("OBND_MP_CLIENT_VERSION_URL", Value(site, "OBND_MP_CLIENT_VERSION_URL"));
				string url = Value(site, "OBND_MP_CLIENT_PACKAGE_URL"), sha = Value(site, "OBND_MP_CLIENT_PACKAGE_SHA256");
				LiveVersionInfo live = LiveVersion.Fetch(out string error);
				Environment.SetEnvironmentVariable("OBND_MP_CLIENT_VERSION_URL", null);
				Assert.True(live != null, error);
				Assert.Equal(url, live.InstallerUrl);
				Assert.Equal(sha, live.Checksum);
				string wrong = sha.Substring(0, 63) + (sha[63] == '0' ? '1' : '0');
				Assert.Equal(ClientUpdater.Result.HashMismatch, ClientUpdater.DownloadAndLaunch(url, wrong, out string detail));
				Assert.Equal(ClientUpdater.Result.Started, ClientUpdater.DownloadAndLaunch(url, sha, out detail));
			}
		}

		[Fact]
		public void CrashIsKeptOfferedOnceAndSubmittedForACaseNumber()
		{
			using (Run site = new Run("stubs/UpdateSite/bin/Debug/UpdateSite.exe", "--port 55412"))
			{
				Environment.SetEnvironmentVariable("OBND_MP_CRASH_REPORT_URL", Value(site, "OBND_MP_CRASH_REPORT_URL"));
				Program.FileSystem = OpenBveApi.FileSystem.FileSystem.FromCommandLineArgs(new[] { "/filesystem=" + Path.Combine(Path.GetTempPath(), "obmp-crash-" + Guid.NewGuid().ToString("N")) }, null);
				GameExtras.Crashed(new InvalidOperationException("points failed"));
				Assert.True(CrashReportStore.TryTakePending(out CrashReport report));
				Assert.Equal("InvalidOperationException", report.ExceptionType);
				CrashReportResult result = CrashReportSubmitter.Submit(report);
				Environment.SetEnvironmentVariable("OBND_MP_CRASH_REPORT_URL", null);
				Assert.True(result.Success, result.Error);
				Assert.StartsWith("CR-", result.CaseNumber);
				CrashReportStore.MarkHandled(report, "sent " + result.CaseNumber);
				Assert.False(CrashReportStore.TryTakePending(out report));
			}
		}

		/// <summary>Server.exe on a port of 127.0.0.1, sign-in off.</summary>
		private static Run Server(int port, string folder)
		{
			Run server = new Run("projects/Server/bin/Debug/Server.exe", "/filesystem=" + Path.Combine(folder, "server"), new System.Collections.Generic.Dictionary<string, string> { { "OPENBVE_MP_DEV_PORT", port.ToString() }, { "OPENBVE_MP_BRIDGE", "0" }, { "OBND_MP_AI_HOST", "0" }, { "OBND_MP_PLAYER_LOGIN", "off" }, { "OBND_MP_REQUIRED_CLIENT_VERSION", "" } });
			Assert.NotNull(server.WaitFor("Server listening on port"));
			return server;
		}

		/// <summary>The stand-in game with the samples in its user folder, joining the server with the settings given.</summary>
		private static Run Game(int port, string folder, string user, string train, params string[] settings)
		{
			string samples = Path.Combine(Run.Root, "samples", "Multiplayer");
			foreach (string file in Directory.GetFiles(samples, "*", SearchOption.AllDirectories))
			{
				string copy = Path.Combine(folder, user, "Multiplayer") + file.Substring(samples.Length);
				Directory.CreateDirectory(Path.GetDirectoryName(copy));
				File.Copy(file, copy, true);
			}
			var env = new System.Collections.Generic.Dictionary<string, string>();
			for (int i = 0; i < settings.Length; i += 2) env[settings[i]] = settings[i + 1];
			return new Run("projects/OpenBve/bin/Debug/OpenBve.exe", "/filesystem=" + Path.Combine(folder, user) + " /server=127.0.0.1:" + port + " /route=Sample.csv /train=" + train + " /name=" + user, env);
		}

		[Fact]
		public void TestScenarioFromTheOptionsRunsToItsResultAndHitchSummary()
		{
			string folder = Path.Combine(Path.GetTempPath(), "obmp-scenario-" + Guid.NewGuid().ToString("N")), artifacts = Path.Combine(folder, "artifacts");
			using (Run server = Server(55415, folder))
			{
				foreach (string[] run in new[] { new[] { "good", "profile-start run; wait 1; power 3; wait 2; checkpoint; brake 4; wait-stopped 60; profile-stop" }, new[] { "bad", "power 3; wait 1; wait-stopped 1" } })
				{
					using (Run game = Game(55415, folder, run[0], "SampleA", "OPENBVE_MP_TEST", "1", "OPENBVE_MP_TEST_SCRIPT", run[1], "OPENBVE_MP_TEST_ARTIFACT_DIR", artifacts,
						"OPENBVE_MP_TEST_USER_NAME", run[0], "OPENBVE_MP_TEST_BARRIER_DIR", Path.Combine(folder, "barrier-" + run[0]), "OPENBVE_MP_TEST_SCENARIO_EXIT_DELAY_SECONDS", "0"))
					{
						for (DateTime until = DateTime.UtcNow.AddSeconds(30); !File.Exists(Path.Combine(folder, "barrier-" + run[0], "ready-" + run[0] + ".flag")); System.Threading.Thread.Sleep(100)) Assert.True(DateTime.UtcNow < until, "never ready");
						File.WriteAllText(Path.Combine(folder, "barrier-" + run[0], "scenario-armed.flag"), "go");
						Assert.NotNull(game.Exited().WaitFor("Left the server"));
					}
				}
			}
			Assert.Contains("\"passed\": true", File.ReadAllText(Path.Combine(artifacts, "scenario-result-good.json")));
			Assert.Contains("did not come to a stand within 1s", File.ReadAllText(Path.Combine(artifacts, "scenario-result-bad.json")));
			Assert.Contains("\"frameSamples\"", File.ReadAllText(Path.Combine(artifacts, "hitch-summary-good.json")));
			// The frame loop times its update work and its drawing, and counts the frames of the render profile window.
			Assert.Matches("\"maxUpdateWorkMs\": (?!0\\.00,)", File.ReadAllText(Path.Combine(artifacts, "hitch-summary-good.json")));
			Assert.Matches("\"maxRenderMs\": (?!0\\.00,)", File.ReadAllText(Path.Combine(artifacts, "hitch-summary-good.json")));
			Assert.Matches("render profile run: [1-9][0-9]* frames", File.ReadAllText(Path.Combine(folder, "good", "Logs", "log.txt")));
		}

		[Fact]
		public void LoadProfileIsWrittenAfterTheFirstFrameAndRemoteTrainsComeFromTheCache()
		{
			string folder = Path.Combine(Path.GetTempPath(), "obmp-load-" + Guid.NewGuid().ToString("N")), profile = Path.Combine(folder, "profile.json");
			using (Run server = Server(55416, folder))
			using (Run bob = Game(55416, folder, "bob", "SampleB"))
			{
				Assert.NotNull(bob.WaitFor("Joined as 'bob'"));
				using (Run alice = Game(55416, folder, "alice", "SampleA", "OPENBVE_LOAD_PROFILE", profile, "OPENBVE_LOAD_QUIT_AFTER_FIRST_FRAME", "1"))
				{
					Assert.NotNull(alice.Exited().WaitFor("Left the server"));
				}
			}
			Assert.Contains("\"route\":\"Sample.csv\",\"train\":\"SampleA\"", File.ReadAllText(profile));
			// The load is timed from the start of the process: the route is loaded a while after it, the first frame after the join.
			string json = File.ReadAllText(profile);
			double Ms(string stage) => double.Parse(System.Text.RegularExpressions.Regex.Match(json, "\"" + stage + "\":([0-9.]+)").Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
			Assert.True(Ms("route") > 100 && Ms("firstFrameMs") > Ms("join"), json);
			Assert.Contains("using cached train 'SampleB'", File.ReadAllText(Path.Combine(folder, "alice", "Logs", "log.txt")));
		}

		private static void Until(Func<bool> condition, string what)
		{
			for (DateTime until = DateTime.UtcNow.AddSeconds(20); !condition(); System.Threading.Thread.Sleep(50)) Assert.True(DateTime.UtcNow < until, what);
		}

		[Fact]
		public void GamesRadiosAreRefusedTheBusyFloorCallEachOtherAndHearAnEmergency()
		{
			int port = global::Tests.Server.ServerFixture.FreePort();
			using (Run relay = new Run("stubs/VoiceServer/bin/Debug/VoiceServer.exe", "--port " + port))
			using (var session = new Session())
			{
				relay.WaitFor("voice relay on");
				Environment.SetEnvironmentVariable("OBND_MP_VOICE_URL", "ws://127.0.0.1:" + port);
				Run alice = session.Game("alice"), bob = session.Game("bob");
				Environment.SetEnvironmentVariable("OBND_MP_VOICE_URL", null);
				Until(() => session.Log("alice").Contains("[voice] joined room as") && session.Log("bob").Contains("[voice] joined room as"), "both radios in the room");
				alice.Type("ptt");
				Assert.NotNull(relay.WaitFor("alice: ptt-request"));
				bob.Type("ptt");
				Until(() => session.Log("bob").Contains("[voice] ptt denied: busy"), "bob is refused while alice talks");
				alice.Type("release");
				bob.Type("call 0");
				Assert.NotNull(relay.WaitFor("bob: private-call-request"));
				System.Threading.Thread.Sleep(1000); // alice's radio rings
				alice.Type("accept");
				Until(() => session.Log("bob").Contains("[voice] private call up with Train 0"), "the call is up");
				bob.Type("emergency");
				Until(() => session.Log("alice").Contains("[voice] EMERGENCY raised by"), "alice's radio sounds bob's emergency");
			}
		}
	}
}
