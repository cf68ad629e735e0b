using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Multiplayer;
using Multiplayer.Data;
using Tests.Server;
using Xunit;

namespace Tests.LoadTester
{
	public class LoadTesterTests
	{
		/// <summary>MultiplayerLoadTester.exe run as a user runs it; its exit code.</summary>
		private static int Run(params string[] args)
		{
			using (Process tester = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MultiplayerLoadTester.exe") + "\" " + string.Join(" ", args)) { UseShellExecute = false, RedirectStandardOutput = true }))
			{
				tester.StandardOutput.ReadToEnd();
				tester.WaitForExit();
				return tester.ExitCode;
			}
		}

		[Fact]
		public void FakeOperatorsJoinAndTheServerRelaysTheirPositions()
		{
			int port = ServerFixture.FreePort();
			var start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Server.exe") + "\" \"/filesystem=" + Path.Combine(Path.GetTempPath(), "obmp-load-" + port) + "\"") { UseShellExecute = false };
			start.EnvironmentVariables["OPENBVE_MP_DEV_PORT"] = port.ToString();
			start.EnvironmentVariables["OPENBVE_MP_BRIDGE"] = "0";
			start.EnvironmentVariables["OBND_MP_AI_HOST"] = "0";
			start.EnvironmentVariables["OBND_MP_PLAYER_LOGIN"] = "off";
			start.EnvironmentVariables.Remove("OBND_MP_REQUIRED_CLIENT_VERSION");
			using (Process server = Process.Start(start))
			{
				try
				{
					for (int i = 0; i < 200 && !ServerFixture.Listening(port); i++) Thread.Sleep(100);
					using (var dispatcher = new TestClient(port))
					{
						dispatcher.Join(null, null, null, ClientType.Dispatcher);
						Assert.Equal(0, Run("--train", "Train1", "--count", "2", "--stagger", "0", "--hold", "1", "--port", port.ToString()));
						var positions = new HashSet<double>();
						for (Packet packet; positions.Count < 2 && (packet = dispatcher.Next(PacketType.CLIENT_UPDATE_POSITION)) != null;)
							positions.Add(PacketParser.Init(packet).GetData<TrainData>().Position);
						Assert.Equal(new HashSet<double> { 0, 30 }, positions);
					}
				}
				finally { server.Kill(); }
			}
		}

		[Theory]
		[InlineData(2, "--count", "1")]
		[InlineData(1, "--train", "Train1", "--port", "1")]
		public void ExitCodeSaysWhatWentWrong(int code, params string[] args) => Assert.Equal(code, Run(args));
	}
}
