using Multiplayer;
using Multiplayer.Account;
using Multiplayer.Data;
using Server.Multiplayer;
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;

namespace Server
{
   /// <summary>
   /// Keeps an openBVE client running beside a dedicated server as its AI host: it is launched on the session's route and train, and started
   /// again whenever it exits.
   /// </summary>
   internal sealed class AiHostService : IDisposable
   {
      /// <summary>The name the host joins under when none is configured, so it is unmistakable for a real player's.</summary>
      private const string DefaultHostName = "Server AI";

      /// <summary>The environment variable the host reads (AiHostMode): if set, it is that catalogue's content identity.</summary>
      internal const string ContentIdVariable = "OBND_MP_AI_HOST_CONTENT_ID";

      private readonly object sync = new object();
      private Process _process;
      private Thread _watchdog;
      private int _serverPort;
      private string _route;
      private string _train;
      private bool _started;
      private bool _disposed;

      /// <summary>
      /// Subscribing here lets the host be killed when the server process exits or is stopped with
      /// Ctrl+C; Dispose removes both handlers again.
      /// </summary>
      public AiHostService()
      {
         AppDomain.CurrentDomain.ProcessExit += OnProcessExit;
         Console.CancelKeyPress += OnCancelKeyPress;
      }

      /// <summary>Whether to keep a host running at all: it is on by default, and OBND_MP_AI_HOST=0 or false turns it off.</summary>
      public static bool Enabled
      {
         get
         {
            string value = Environment.GetEnvironmentVariable("OBND_MP_AI_HOST");
            // An unset variable counts as on. Only "0", or "false" in any letter case, turns
            // hosting off, so "False" disables it but "no" does not.
            return value != "0" && !string.Equals(value, "false", StringComparison.OrdinalIgnoreCase);
         }
      }

      /// <summary>An explicit train for the host to start on, from OBND_MP_AI_HOST_TRAIN.</summary>
      internal static string ConfiguredTrain => Environment.GetEnvironmentVariable("OBND_MP_AI_HOST_TRAIN") ?? string.Empty;

      /// <summary>The train the host is to be started on: the configured one, or failing that the site content's.</summary>
      private static string SessionTrain
      {
         get
         {
            string configured = ConfiguredTrain;
            // A configured train that is only whitespace counts as unset, so the site content's
            // train is used instead.
            return string.IsNullOrWhiteSpace(configured) ? SiteContent.Train ?? string.Empty : configured;
         }
      }

      /// <summary>The name the host joins under.</summary>
      public static string HostName
      {
         get
         {
            string configured = Environment.GetEnvironmentVariable("OBND_MP_AI_HOST_NAME");
            if (string.IsNullOrWhiteSpace(configured))
            {
               return DefaultHostName;
            }

            if (HeldTrainDisplayName.IsReserved(configured))
            {
               // Exchange makes the error appear once per process, however often and from however
               // many threads HostName is read.
               if (Interlocked.Exchange(ref reservedNameReported, 1) == 0)
               {
                  Program.Logger.Error($"AI host: OBND_MP_AI_HOST_NAME is '{configured.Trim()}', and names beginning with '{HeldTrainDisplayName.Prefix.TrimEnd()}' are reserved for the trains of players who have left. The host will join as '{DefaultHostName}' instead.");
               }
               return DefaultHostName;
            }

            return configured;
         }
      }

      private static int reservedNameReported;

      /// <summary>Starts the host if hosting is on and there is a session to host for. The port is passed in, because it is already resolved by the time this is called.</summary>
      public void Start(int serverPort)
      {
         // The port is stored even when hosting is off or is deferred, so a later EnsureStartedFor
         // launch connects to the right port.
         _serverPort = serverPort;
         if (!Enabled)
         {
            Program.Logger.Info("AI host: disabled by OBND_MP_AI_HOST; departed players' trains will be driven from a player's game.");
            return;
         }

         string route = Server.Multiplayer.Server.SessionRouteFile;
         string train = SessionTrain;
         if (string.IsNullOrWhiteSpace(route) || string.IsNullOrWhiteSpace(train))
         {
            Program.Logger.Info("AI host: waiting for the first operator, to take the session's route and train from them.");
            return;
         }

         StartFor(route, train);
      }

      /// <summary>
      /// Hosts for the session on first need, from the first operator to load it.
      /// </summary>
      public void EnsureStartedFor(string routeFile, string trainFolder)
      {
         // The folder goes through Admit first. If what comes back is blank, nothing is started.
         trainFolder = SpawnTrainFolder.Admit(trainFolder, out string refusal);
         if (!Enabled || string.IsNullOrWhiteSpace(routeFile) || string.IsNullOrWhiteSpace(trainFolder))
         {
            return;
         }

         // This is only an early exit. StartFor checks _started again under the lock, so two
         // operators loading at once still launch a single host.
         lock (sync)
         {
            if (_started)
            {
               return;
            }
         }

         // A route or train the session already has wins over this operator's. The operator's
         // values only fill in what is unset.
         string route = Server.Multiplayer.Server.SessionRouteFile;
         if (string.IsNullOrWhiteSpace(route))
         {
            route = routeFile;
         }

         string train = SessionTrain;
         StartFor(route, string.IsNullOrWhiteSpace(train) ? trainFolder : train);
      }

      /// <summary>Launches the host for the session, once, and supervises it.</summary>
      private void StartFor(string route, string train)
      {
         lock (sync)
         {
            if (_started || _disposed)
            {
               return;
            }

            // For example, a rooted "C:\Routes\Line.csv" is stored as "Line.csv" on Windows.
            _route = RelativeRoute(route);
            _train = train;
            // _started is set before launching so that a concurrent call returns instead of
            // starting a second process.
            _started = true;
         }

         if (Launch())
         {
            _watchdog = new Thread(Supervise) { IsBackground = true, Name = "AiHostWatchdog" };
            _watchdog.Start();
            return;
         }

         // Clearing _started lets the next route load try again, but not after Dispose, so a
         // disposed service stays stopped.
         lock (sync) { if (_disposed) return; _started = false; }
         Server.Multiplayer.Server.LogCritical($"AI host: the server's own game did not start, so nothing on this server will drive a train the AI has -- neither a departed player's train a dispatcher kept nor one the dispatchers put into service -- unless a player's game happens to be in the world to do it. The reason is in the line above this one. It will be tried again the next time a player's route loads.");
      }

      /// <summary>A rooted route path is reduced to its file name; a relative one is kept as it is.</summary>
      private static string RelativeRoute(string route)
      {
         return Path.IsPathRooted(route) ? Path.GetFileName(route) : route;
      }

      private bool Launch()
      {
         string executable = ResolveClientExecutable();
         if (executable == null)
         {
            Program.Logger.Error("AI host: OpenBve.exe not found beside the server. Set OBND_MP_AI_HOST_EXE to point at it.");
            return false;
         }

         // UseShellExecute must be false for EnvironmentVariables to take effect. The host
         // connects back to this server over loopback on the resolved port.
         ProcessStartInfo startInfo = new ProcessStartInfo
         {
            FileName = executable,
            WorkingDirectory = Path.GetDirectoryName(executable),
            UseShellExecute = false,
            CreateNoWindow = true,
            EnvironmentVariables =
            {
               ["OBND_MP_AI_HOST"] = "1",
               ["OBND_MP_AI_HOST_ROUTE"] = _route,
               ["OBND_MP_AI_HOST_TRAIN"] = _train,
               ["OBND_MP_AI_HOST_IP"] = "127.0.0.1",
               ["OBND_MP_AI_HOST_PORT"] = _serverPort.ToString(CultureInfo.InvariantCulture),
               ["OBND_MP_AI_HOST_NAME"] = HostName,
               ["OBND_MP_AI_HOST_KEY"] = AiHostKey.Current,
            }
         };

         // The explicit setting wins.
         string contentId = Environment.GetEnvironmentVariable(ContentIdVariable);
         // The site's URL is passed only together with the site's own content id, never with an
         // explicitly configured one.
         if (!string.IsNullOrWhiteSpace(contentId))
         {
            startInfo.EnvironmentVariables[ContentIdVariable] = contentId;
         }
         else if (SiteContent.ContentServerId != null)
         {
            startInfo.EnvironmentVariables[ContentIdVariable] = SiteContent.ContentServerId;
            startInfo.EnvironmentVariables["OBND_MP_CONTENT_SITE_URL"] = SiteContent.SiteUrl;
         }

         try
         {
            Process process = Process.Start(startInfo);
            // _process is stored under the lock so that Dispose and Supervise see the same
            // process.
            lock (sync)
            {
               _process = process;
            }
            Program.Logger.Info($"AI host launched (PID {process.Id}) on route '{_route}', train '{_train}'.");
            return true;
         }
         catch (Exception ex)
         {
            Program.Logger.Error($"Failed to launch the AI host on route '{_route}', train '{_train}': {ex.Message}");
            return false;
         }
      }

      /// <summary>Restarts the host if it exits: it is not something the server can run without, so a crash of it is not the end of the session.</summary>
      private void Supervise()
      {
         // This counts only back-to-back could-not-start exits. Any other exit resets it to zero
         // before the restart delay is chosen.
         int consecutiveFailures = 0;

         do
         {
            Process process;
            lock (sync)
            {
               if (_disposed)
               {
                  return;
               }
               process = _process;
            }

            if (process == null)
            {
               return;
            }

            try
            {
               // Dispose kills and disposes the process, which either ends this wait or makes it
               // throw. Either way the loop then returns.
               process.WaitForExit();
            }
            catch
            {
               return;
            }

            // This is checked again after the wait so that an exit caused by Dispose's Kill is not
            // restarted.
            lock (sync)
            {
               if (_disposed)
               {
                  return;
               }
            }

            int exitCode;
            try
            {
               exitCode = process.ExitCode;
            }
            catch
            {
               // An exit code that cannot be read is treated as 0.
               exitCode = 0;
            }

            // Exit code 64 ends supervision for good. _started stays true, so EnsureStartedFor
            // will not launch it again either.
            if (exitCode == 64)
            {
               // The executable is not a build that can run as this server's host; starting it again will not help.
               Program.Logger.Error("AI host: the server's own game was refused; OBND_MP_AI_HOST_EXE must be the same build as the server. It will not be started again until the server restarts.");
               return;
            }

            consecutiveFailures = AiHostExitCodes.IsCouldNotStart(exitCode) ? consecutiveFailures + 1 : 0;
            TimeSpan wait = AiHostExitCodes.RestartDelay(consecutiveFailures);
            string waitText = wait.TotalSeconds.ToString("F0", CultureInfo.InvariantCulture) + "s";
            if (consecutiveFailures > 0)
            {
               Program.Logger.Error($"AI host: the server's own game could not start: {AiHostExitCodes.Describe(exitCode)} Its own log, in the Logs folder beside OpenBve.exe, has the details. Starting it again in {waitText}.");
            }
            else
            {
               Program.Logger.Info($"AI host stopped; starting it again in {waitText}.");
            }
            Thread.Sleep(wait);

            // This is checked after the sleep so that a Dispose during the delay does not get a
            // fresh process launched.
            lock (sync)
            {
               if (_disposed)
               {
                  return;
               }
            }
         }
         while (Launch());
      }

      /// <summary>Finds OpenBve.exe: the configured path, beside the server, or in the folder above it.</summary>
      private static string ResolveClientExecutable()
      {
         string configured = Environment.GetEnvironmentVariable("OBND_MP_AI_HOST_EXE");
         // A configured path that does not exist is passed over without a message, and the usual
         // locations are tried.
         if (!string.IsNullOrWhiteSpace(configured) && File.Exists(configured))
         {
            return configured;
         }

         // The search is relative to the server assembly, not the working directory.
         string assemblyDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
         string alongside = Path.GetFullPath(Path.Combine(assemblyDirectory, "OpenBve.exe"));
         if (File.Exists(alongside))
         {
            return alongside;
         }

         // The dedicated server lives under a Server/ subfolder of the client.
         string parent = Path.GetFullPath(Path.Combine(assemblyDirectory, "..", "OpenBve.exe"));
         return File.Exists(parent) ? parent : null;
      }

      private void OnProcessExit(object sender, EventArgs e)
      {
         Dispose();
      }

      private void OnCancelKeyPress(object sender, ConsoleCancelEventArgs e)
      {
         Dispose();
      }

      /// <summary>Stops the host when the server goes.</summary>
      public void Dispose()
      {
         Process process;
         // Setting _disposed and taking _process in one lock means Supervise sees the disposal
         // before the kill ends its wait.
         lock (sync)
         {
            if (_disposed)
            {
               return;
            }

            _disposed = true;
            process = _process;
            _process = null;
         }

         AppDomain.CurrentDomain.ProcessExit -= OnProcessExit;
         Console.CancelKeyPress -= OnCancelKeyPress;

         try
         {
            if (process != null && !process.HasExited)
            {
               process.Kill();
               Program.Logger.Info("AI host process killed.");
            }
            // HasExited or Kill can throw if the process ended in between, which the catch below
            // absorbs.
            process?.Dispose();
         }
         catch
         {
            // It may have exited on its own; there is nothing to do about it.
         }
      }
   }
}
