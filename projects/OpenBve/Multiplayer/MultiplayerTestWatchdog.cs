using System;
using System.Diagnostics;
using System.Threading;
using Multiplayer.Diagnostics;

namespace OpenBve.Multiplayer
{
    /// <summary>
    /// Ends a test run whose scenario stopped making progress: the scenario touches the heartbeat
    /// every frame, and a heartbeat older than <see cref="MultiplayerTestDiagnostics.WatchdogTimeoutSeconds"/>
    /// ends the process.
    /// </summary>
    internal static class MultiplayerTestWatchdog
    {
        private static readonly Stopwatch SinceHeartbeat = new Stopwatch();
        private static Thread thread;

        internal static void Start()
        {
            if (thread != null)
            {
                return;
            }
            SinceHeartbeat.Restart();
            thread = new Thread(Watch) { IsBackground = true, Name = "multiplayer test watchdog" };
            thread.Start();
        }

        internal static void TouchHeartbeat()
        {
            lock (SinceHeartbeat)
            {
                SinceHeartbeat.Restart();
            }
        }

        private static void Watch()
        {
            double timeout = MultiplayerTestDiagnostics.WatchdogTimeoutSeconds;
            while (true)
            {
                Thread.Sleep(500);
                double seconds;
                lock (SinceHeartbeat)
                {
                    seconds = SinceHeartbeat.Elapsed.TotalSeconds;
                }
                if (seconds < timeout)
                {
                    continue;
                }
                MultiplayerHitchLog.WriteAlways("OPENBVE_MP_TEST: watchdog: no heartbeat for " + seconds.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " s, ending the run");
                MultiplayerTestMetrics.Emit("watchdog_timeout", ("seconds", seconds));
                Environment.Exit(3);
            }
        }
    }
}
