// Stand-in for openBVE's OpenBveApi library (OpenBveApi.FileSystem.FileSystem): only the members the project calls, written from its callers.
// The folders are real: by default beneath the user's application data folder (openBVE), or beneath the folder given as /filesystem=<folder>.
using System;
using System.IO;
using System.Text;
using OpenBveApi.Hosts;

namespace OpenBveApi.FileSystem
{
	/// <summary>Where the program keeps its settings, logs, routes and trains.</summary>
	public partial class FileSystem
	{
		/// <summary>The user's folder all others are beneath.</summary>
		public readonly string UserFolder;

		public readonly string SettingsFolder;

		public readonly string LogsFolder;

		/// <summary>The railway folder multiplayer routes are found in (Route beneath it).</summary>
		public readonly string RouteMultiplayerDirectory;

		/// <summary>The folder multiplayer trains are found in.</summary>
		public readonly string TrainMultiplayerDirectory;

		private readonly object logLock = new object();

		private FileSystem(string userFolder)
		{
			UserFolder = userFolder;
			SettingsFolder = System.IO.Path.Combine(userFolder, "Settings");
			LogsFolder = System.IO.Path.Combine(userFolder, "Logs");
			RouteMultiplayerDirectory = System.IO.Path.Combine(userFolder, "Multiplayer", "Railway");
			TrainMultiplayerDirectory = System.IO.Path.Combine(userFolder, "Multiplayer", "Train");
		}

		/// <summary>The file system the command line names with /filesystem=, else the default one.</summary>
		public static FileSystem FromCommandLineArgs(string[] args, HostInterface host)
		{
			foreach (string arg in args ?? new string[0])
			{
				if (arg.StartsWith("/filesystem=", StringComparison.OrdinalIgnoreCase))
				{
					return new FileSystem(System.IO.Path.GetFullPath(arg.Substring(12)));
				}
			}
			return new FileSystem(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "openBVE"));
		}

		/// <summary>Creates every folder that does not exist yet.</summary>
		public void CreateFileSystem()
		{
			foreach (string folder in new[] { SettingsFolder, LogsFolder, System.IO.Path.Combine(RouteMultiplayerDirectory, "Route"), TrainMultiplayerDirectory })
			{
				Directory.CreateDirectory(folder);
			}
		}

		/// <summary>Adds a line to log.txt in the logs folder; a log that cannot be written is passed over.</summary>
		public void AppendToLogFile(string text, bool addTimestamp = true)
		{
			try
			{
				if (addTimestamp) text = DateTime.Now.ToString("HH:mm:ss") + "  " + text;
				lock (logLock)
				{
					File.AppendAllText(System.IO.Path.Combine(LogsFolder, "log.txt"), text + Environment.NewLine, new UTF8Encoding(false));
				}
			}
			catch (Exception)
			{
			}
		}
	}
}
