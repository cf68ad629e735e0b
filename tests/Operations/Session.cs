using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace Tests.Operations
{
	/// <summary>One program of the tree started as a user starts it (under mono), its output kept line by line.</summary>
	internal sealed class Run : IDisposable
	{
		public static readonly string Root = FindRoot();
		private readonly Process process;
		private readonly List<string> lines = new List<string>();

		public Run(string exe, string args, IDictionary<string, string> env = null, string directory = null)
		{
			var start = new ProcessStartInfo("mono", "--debug \"" + Path.Combine(Root, exe) + "\" " + args)
			{
				UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
				WorkingDirectory = directory ?? Path.GetDirectoryName(Path.Combine(Root, exe))
			};
			foreach (var pair in env ?? new Dictionary<string, string>()) start.EnvironmentVariables[pair.Key] = pair.Value;
			process = new Process { StartInfo = start };
			process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
			process.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
			process.Start();
			process.BeginOutputReadLine();
			process.BeginErrorReadLine();
		}

		public string[] Lines { get { lock (lines) return lines.ToArray(); } }

		/// <summary>Types a line into the program's standard input.</summary>
		public void Type(string line) { process.StandardInput.WriteLine(line); process.StandardInput.Flush(); }

		/// <summary>The first line holding every one of the texts, waiting up to 30 s for it; null if none came.</summary>
		public string WaitFor(params string[] texts)
		{
			for (DateTime until = DateTime.UtcNow.AddSeconds(30); DateTime.UtcNow < until; Thread.Sleep(100))
			{
				string line = Lines.FirstOrDefault(l => texts.All(l.Contains));
				if (line != null) return line;
			}
			return null;
		}

		public Run Exited() { if (process.WaitForExit(60000)) process.WaitForExit(); return this; }

		public void Dispose() { try { if (!process.HasExited) process.Kill(); } catch (InvalidOperationException) { } }

		private static string FindRoot()
		{
			string dir = AppDomain.CurrentDomain.BaseDirectory;
			while (!File.Exists(Path.Combine(dir, "OpenBveMultiplayer.sln"))) dir = Path.GetDirectoryName(dir);
			return dir;
		}
	}

	/// <summary>The operations tests run one after another: each starts a server and games of its own.</summary>
	[Xunit.CollectionDefinition("Operations")]
	public sealed class OperationsCollection { }

	/// <summary>Server.exe on a free port of 127.0.0.1 with sign-in off, and the games and dispatchers that join it.</summary>
	internal sealed class Session : IDisposable
	{
		public readonly int Port = global::Tests.Server.ServerFixture.FreePort();
		public readonly string Folder = Path.Combine(Path.GetTempPath(), "obmp-ops-" + Guid.NewGuid().ToString("N"));
		public readonly Run Server;
		private readonly List<Run> runs = new List<Run>();

		/// <param name="env">Further settings of the server.</param>
		/// <param name="aiHost">Whether the server starts its AI host (OpenBve.exe, its folder the openBVE one under XDG_CONFIG_HOME).</param>
		public Session(IDictionary<string, string> env = null, bool aiHost = false)
		{
			var settings = new Dictionary<string, string> { { "OPENBVE_MP_DEV_PORT", Port.ToString() }, { "OPENBVE_MP_BRIDGE", "0" }, { "OBND_MP_AI_HOST", aiHost ? "1" : "0" }, { "OBND_MP_PLAYER_LOGIN", "off" } };
			foreach (var pair in env ?? new Dictionary<string, string>()) settings[pair.Key] = pair.Value;
			if (aiHost)
			{
				World(Path.Combine(Folder, "config", "openBVE"));
				settings["XDG_CONFIG_HOME"] = Path.Combine(Folder, "config");
				settings["OBND_MP_AI_HOST_EXE"] = Path.Combine(Run.Root, "projects/OpenBve/bin/Debug/OpenBve.exe");
				settings["OBND_MP_ROUTE_FILE"] = "line.csv";
			}
			Server = Keep(new Run("projects/Server/bin/Debug/Server.exe", "/filesystem=" + Path.Combine(Folder, "server"), settings));
			Server.WaitFor("Server listening on port");
		}

		/// <summary>The stand-in game joined as the player named, with its own folder holding the route line.csv (stations A at 0 m,
		/// B at 300 m, C at 600 m; signals at 0, 100, 200 and 400 m) and the four-car train named, the only train in that folder.</summary>
		public Run Game(string name, string args = "", string train = "Train1")
		{
			string folder = World(Path.Combine(Folder, name), train);
			Run game = Keep(new Run("projects/OpenBve/bin/Debug/OpenBve.exe", "/server=127.0.0.1:" + Port + " /route=line.csv /train=" + train + " /name=" + name + " /filesystem=" + folder + " " + args));
			game.WaitFor("Joined as '" + name + "'");
			Thread.Sleep(2000); // its first position report reaches the server
			return game;
		}

		private static string World(string folder, string train = "Train1")
		{
			Directory.CreateDirectory(Path.Combine(folder, "Multiplayer", "Railway", "Route"));
			Directory.CreateDirectory(Path.Combine(folder, "Multiplayer", "Train", train));
			File.WriteAllText(Path.Combine(folder, "Multiplayer", "Railway", "Route", "line.csv"), "0,.Sta A\n100,.Section 0;2;4\n200,.Section 0;2;4\n300,.Sta B\n400,.Section 0;2;4\n600,.Sta C\n");
			File.WriteAllText(Path.Combine(folder, "Multiplayer", "Train", train, "train.dat"), "OPENBVE\n#CAR\n40\n2\n30\n2\n20\n");
			return folder;
		}

		/// <summary>The game's log.txt.</summary>
		public string Log(string name) => File.ReadAllText(Path.Combine(Folder, name, "Logs", "log.txt"));

		/// <summary>alice (the first player, ID=0) quits, her train is held by the game of client 1, and the dispatcher Dana keeps it there for its AI.</summary>
		public void KeepAlicesTrain(Run alice)
		{
			alice.Type("quit");
			Xunit.Assert.NotNull(Server.WaitFor("[HeldTrain] Train of 'alice' (ID=0) is Awaiting, driven by client 1"));
			Dispatch("DISPATCHER_TRAIN_DECISION", "TrainDecisionData", "ClientId=0", "Keep=true", "DispatcherName=Dana", "--wait", "1");
			Xunit.Assert.NotNull(Server.WaitFor("[HeldTrain] Train of 'alice' (ID=0) is Kept, driven by client 1, decided by Dana"));
		}

		/// <summary>Whether a position report of alice's train (ID=0) matching the pattern reaches a dispatcher within about as many seconds as tries.</summary>
		public bool Reported(string pattern, int tries)
		{
			for (int i = 0; i < tries; i++)
				if (Dispatch("DISPATCHER_AI_SETTINGS", "--wait", "1").Lines.Any(l => l.StartsWith("<- CLIENT_UPDATE_POSITION") && l.Contains("\"ID\":0,") && System.Text.RegularExpressions.Regex.IsMatch(l, pattern))) return true;
			return false;
		}

		/// <summary>The dispatcher stand-in started with the command line given; it stays on the desk for its --wait.</summary>
		public Run StartDispatcher(params string[] args) => Keep(new Run("stubs/Dispatcher/bin/Debug/Dispatcher.exe", "127.0.0.1:" + Port + " " + string.Join(" ", args.Select(a => "\"" + a.Replace("\"", "\\\"") + "\""))));

		/// <summary>The dispatcher stand-in, run to its end with the command line given.</summary>
		public Run Dispatch(params string[] args) => StartDispatcher(args).Exited();

		public Run Keep(Run run) { runs.Add(run); return run; }

		public void Dispose() { foreach (Run run in runs) run.Dispose(); }
	}
}
