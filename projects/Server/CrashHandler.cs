/*
 * Handles crashes of the server process. The two handlers are registered at startup, one for
 * unhandled exceptions on any thread and one for the Windows Forms thread. They report the
 * exception in a message box, write a crash log through LogCrash and end the process with exit
 * code 0. LogCrash names a fresh file from CrashLogPattern via GetUniqueLogName and records the
 * time, the version, the live connections, the exception text and memory figures. CrashLogPattern
 * is built from Program.FileSystem when the class is first used, so the file system must be set up
 * before any handler runs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using OpenBveApi; using Path = OpenBveApi.Path; using OpenBveApi.Hosts;

namespace Server
{
	internal class CrashHandler
	{
		private static readonly string CrashLogPattern = Path.CombineFile(Program.FileSystem.LogsFolder, "OBND Server Crash-{0}.log");

		internal static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
		{
			// On macOS in a 64-bit process no message box is shown: the exception goes to the
			// console and the process exits at once.
			if (Program.CurrentHost.Platform == HostPlatform.AppleOSX && IntPtr.Size != 4)
			{
				Console.WriteLine(@"UNHANDLED EXCEPTION:");
				Console.WriteLine(@"--------------------");
				Console.WriteLine(e.ExceptionObject);
				Environment.Exit(0);
			}

			try
			{
				// If ExceptionObject is not an Exception, this cast throws, and the catch below
				// shows its own message and ends the process.
				Exception ex = (Exception)e.ExceptionObject;
				// Custom handling for limitations of the Raw Input API
				if (ex is ArgumentOutOfRangeException && ex.Message == "Specified argument was out of the range of valid values.\r\nParameter name: button")
				{
					MessageBox.Show("An unsupported joystick is connected: \n \n Too many buttons. \n \n Please unplug all USB joysticks & gamepads and try again.");
					Environment.Exit(0);
				}
				// Both joystick cases are matched by exact message text, including the
				// "\r\nParameter name:" line, so any other wording falls through to the generic
				// message box.
				if (ex is ArgumentOutOfRangeException && ex.Message == "Specified argument was out of the range of valid values.\r\nParameter name: axis")
				{
					MessageBox.Show("An unsupported joystick is connected: \n \n Too many axis. \n \n Please unplug all USB joysticks & gamepads and try again.");
					Environment.Exit(0);
				}
				MessageBox.Show("Unhandled exception:\n\n" + ex.Message, @"OBND Server", MessageBoxButtons.OK, MessageBoxIcon.Error);
				// The log gets the exception, then the handler's own call stack, then the
				// exception's stack trace.
				LogCrash(ex + Environment.StackTrace + "\n" + ex.StackTrace);
			}
			catch (Exception ex)
			{
				try
				{
					MessageBox.Show("A fatal exception occured inside the UnhandledExceptionHandler:" + Environment.NewLine + Environment.NewLine + ex.Message, "", MessageBoxButtons.OK, MessageBoxIcon.Error);
					LogCrash(ex + Environment.StackTrace);
				}
				finally
				{
					// The finally exits even if the message box or logging in this catch throws
					// again.
					Environment.Exit(0);
				}
			}
		}

		internal static void UIThreadException(object sender, System.Threading.ThreadExceptionEventArgs t)
		{
			if (Program.CurrentHost.Platform == HostPlatform.AppleOSX && IntPtr.Size != 4)
			{
				Console.WriteLine(@"UNHANDLED EXCEPTION:");
				Console.WriteLine(@"--------------------");
				Console.WriteLine(t.Exception);
				Environment.Exit(0);
			}

			try
			{
				MessageBox.Show("An unhandled Windows Forms Exception occured. " + "\r\n\r\n" + @" OBND will now exit. Please consider reporting this with the ""Report Problem"" button on the bottom left of the main menu.", @"OBND Crashed", MessageBoxButtons.OK, MessageBoxIcon.Error);
				LogCrash(t.Exception + Environment.NewLine + Environment.StackTrace);
			}
			catch (Exception ex)
			{
				try
				{
					MessageBox.Show(@"Fatal Error: A fatal exception occured inside the UIThreadException handler");
					LogCrash(ex + Environment.StackTrace);
				}
				finally
				{
					Environment.Exit(0);
				}
			}

			// Whichever path is taken above, the process ends here, so control never returns to
			// the Windows Forms message loop.
			Environment.Exit(0);
		}

		internal static void LogCrash(string ExceptionText)
		{
			string LogPath;
			LogPath = GetUniqueLogName(CrashLogPattern);

			// The crash log's path is noted in the main log first, so it can be found from there.
			Program.FileSystem.AppendToLogFile("WARNING: Program crashing. Creating CrashLog file: " + LogPath, true);
			using (StreamWriter sw = new StreamWriter(LogPath))
			{
				sw.WriteLine(DateTime.Now);
				sw.WriteLine(@"OBND " + Application.ProductVersion + @" Crash Log");

				if (Program.Server != null)
				{
					// Log the current connections with their data
					var connections = Program.Server.GetCurrentConnections();
					if (connections.Count > 0)
					{
						sw.WriteLine("Current server connections are:");
					}

					foreach (var c in connections)
					{
						var d = c.Data;
						// Fields are joined by ", ", and the first one present is indented by
						// three spaces. A connection with none of the three data parts writes an
						// empty line.
						string line = string.Empty;
						if (d.ClientData != null)
						{
							line += $"   ID: {d.ClientData.ID}, Type: {d.ClientData.Type.ToString()}";
						}

						if (d.OperatorData != null)
						{
							line += (line == string.Empty ? "   " : ", ") + "Train: " + d.OperatorData.TrainFolder;
						}

						if (d.TrainData != null)
						{
							line += (line == string.Empty ? "   " : ", ") + "Position: " + d.TrainData.Position.ToString();
						}
						sw.WriteLine(line);
					}
				}



				sw.WriteLine("The exception caught was as follows: ");
				sw.WriteLine(ExceptionText);

				try
				{
					double privBytes;
					using (Process currentProcess = Process.GetCurrentProcess())
					{
						privBytes = currentProcess.PrivateMemorySize64;
					}

					// Private bytes are shown in megabytes to two places: 157286400 bytes gives
					// 150.
					sw.WriteLine("Current program memory usage: " + Math.Round(privBytes / 1024 / 1024d, 2) + "mb");
					// Either memory figure can throw, for example where the performance counter is
					// unavailable. The catch writes a note instead, so the rest of the log is
					// still written.
					var perfMemAvail = new PerformanceCounter("Memory", "Available MBytes");
					sw.WriteLine("System memory free: " + perfMemAvail.NextValue() + "mb");
				}
				catch
				{
					// No need to do anything, we were just gathering some analytics.
					sw.WriteLine("Unable to determine the current used / free memory figures.");
					sw.WriteLine("This may indicate a wider system issue.");
				}
			}

		}

		private static string GetUniqueLogName(string pattern)
		{
			// The pattern's {0} becomes this timestamp with '[t-' and the managed thread ID
			// appended, e.g. '[t-7]'. Two threads that crash at the same microsecond therefore get
			// separate files.
			string timestamp = DateTime.Now.ToString("yyyy.M.dd[HH.mm.ss.ffffff]");
			string threadId = $"[t-{System.Threading.Thread.CurrentThread.ManagedThreadId}]";

			return string.Format(pattern, timestamp + threadId);
		}




	}
}
