using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Tests.Operations;
using Xunit;

namespace Tests.Screens
{
	/// <summary>Server.exe and two stand-in games in their windows (--window, on the test's X display), in test mode.</summary>
	public sealed class TwoWindows : IDisposable
	{
		internal readonly Session Session = new Session(new Dictionary<string, string> { { "OBND_MP_REQUIRED_CLIENT_VERSION", "" } });
		internal readonly Run Alice;

		public TwoWindows()
		{
			Alice = Window("alice");
			Window("bob");
		}

		/// <summary>A game in its window, with its own folder holding a route with a curve and a two-car train.</summary>
		private Run Window(string name)
		{
			string folder = Path.Combine(Session.Folder, name);
			Directory.CreateDirectory(Path.Combine(folder, "Multiplayer", "Railway", "Route"));
			Directory.CreateDirectory(Path.Combine(folder, "Multiplayer", "Train", "Train1"));
			File.WriteAllText(Path.Combine(folder, "Multiplayer", "Railway", "Route", "curve.csv"), "100,.Sta A\n200,.Curve 300\n700,.Sta B\n");
			File.WriteAllText(Path.Combine(folder, "Multiplayer", "Train", "Train1", "train.dat"), "OPENBVE\n#CAR\n40\n2\n30\n0\n20\n");
			var env = new Dictionary<string, string> { { "OPENBVE_MP_TEST", "1" }, { "OPENBVE_MP_TEST_SCRIPT", "hold 600" }, { "OPENBVE_MP_TEST_WATCHDOG_SECONDS", "600" } };
			Run game = Session.Keep(new Run("projects/OpenBve/bin/Debug/OpenBve.exe", "/server=127.0.0.1:" + Session.Port + " /route=curve.csv /train=Train1 /name=" + name + " /filesystem=" + folder + " --window", env));
			Assert.NotNull(game.WaitFor("Joined as '" + name + "'"));
			return game;
		}

		/// <summary>The first line of alice's log holding every one of the texts, waiting up to 30 s for it.</summary>
		public string AliceLog(params string[] texts)
		{
			for (DateTime until = DateTime.UtcNow.AddSeconds(30); DateTime.UtcNow < until; Thread.Sleep(200))
			{
				string line = Session.Log("alice").Split('\n').FirstOrDefault(l => texts.All(l.Contains));
				if (line != null) return line;
			}
			return null;
		}

		public void Dispose() => Session.Dispose();
	}

	public class ScreensTests : IClassFixture<TwoWindows>
	{
		private readonly TwoWindows windows;

		public ScreensTests(TwoWindows windows)
		{
			this.windows = windows;
		}

		[Fact]
		public void LiveMapShowsBothPlayersTrains()
		{
			Assert.NotNull(windows.AliceLog("f9_map_labels", "\"count\":2", "=player=alice", "=player=bob"));
		}

		[Fact]
		public void PlayersPageListsBothPlayersOnItsKey()
		{
			windows.Alice.Type("key F2");
			Assert.NotNull(windows.AliceLog("f9_roster", "\"playerCount\":2", "=alice", "=bob"));
			windows.Alice.Type("key F2");
			windows.Alice.Type("key F1");
		}

		[Fact]
		public void ChatLineTypedInTheOverlayIsSent()
		{
			windows.Alice.Type("key Enter");
			windows.Alice.Type("type hello from the overlay");
			windows.Alice.Type("key Enter");
			windows.Alice.Type("key Escape");
			Assert.NotNull(windows.Session.Server.WaitFor("chat: hello from the overlay"));
		}

		[Fact]
		public void ConsistCutPanelOpensOnItsKey()
		{
			windows.Alice.Type("key F4");
			Assert.NotNull(windows.AliceLog("the Uncoupling & Brake System panel is open."));
			windows.Alice.Type("key F4");
		}
	}
}
