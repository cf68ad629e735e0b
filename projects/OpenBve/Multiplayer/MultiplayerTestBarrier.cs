/*
 * Coordinates several test clients through flag files in a shared directory named by an
 * environment variable. Initialize must run first: it reads the directory, the user name and the
 * expected client count, and it enables the barrier only once that directory exists. Each client
 * writes ready-, done- or sync- flags named after its sanitized user name, and each check counts
 * the files with a prefix against the expected count. While the barrier is disabled, the marks do
 * nothing, the queries return true and the wait returns at once, so callers never block.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using Multiplayer.Diagnostics;

namespace OpenBve.Multiplayer
{
    internal static class MultiplayerTestBarrier
    {
        private static string BarrierDir;
        private static string UserName;
        private static bool Enabled;
        /// <summary>
        /// Stays 1 when the count variable is missing, not an integer, or not positive; for example
        /// "0" keeps 1.
        /// </summary>
        private static int ExpectedClients = 1;

        internal static void Initialize()
        {
            if (!Program.MultiplayerTestMode) return;
            BarrierDir = Environment.GetEnvironmentVariable("OPENBVE_MP_TEST_BARRIER_DIR");
            if (string.IsNullOrWhiteSpace(BarrierDir)) return;
            UserName = Environment.GetEnvironmentVariable("OPENBVE_MP_TEST_USER_NAME") ?? "client";
            string expected = Environment.GetEnvironmentVariable("OPENBVE_MP_TEST_BARRIER_CLIENT_COUNT");
            int n;
            if (!string.IsNullOrEmpty(expected) &&
                int.TryParse(expected, NumberStyles.Integer, CultureInfo.InvariantCulture, out n) &&
                n > 0)
            {
                ExpectedClients = n;
            }

            // If the directory cannot be created, Enabled stays false and every later call takes
            // its disabled path.
            try { Directory.CreateDirectory(BarrierDir); }
            catch { return; }
            Enabled = true;
        }

        internal static bool IsEnabled => Enabled;
        internal static int ExpectedClientCount => ExpectedClients;

        internal static void MarkSimulationReady()
        {
            if (!Enabled) return;
            try
            {
                string path = Path.Combine(BarrierDir, "ready-" + Sanitize(UserName) + ".flag");
                File.WriteAllText(path, DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
                // The count includes this client's own flag, so with three expected and one peer
                // already ready the log shows 2/3.
                MultiplayerHitchLog.WriteAlways("OPENBVE_MP_TEST: barrier ready (" + CountFiles("ready-") + "/" + ExpectedClients + ")");
                MultiplayerTestMetrics.Emit("barrier_ready", ("ready", CountFiles("ready-")), ("expected", ExpectedClients));
            }
            catch { }
        }

        internal static bool IsScenarioArmed()
        {
            // Without a barrier, the scenario counts as armed, so the caller proceeds.
            if (!Enabled) return true;
            return File.Exists(Path.Combine(BarrierDir, "scenario-armed.flag"));
        }

        internal static void MarkScenarioDone()
        {
            if (!Enabled) return;
            try
            {
                string path = Path.Combine(BarrierDir, "done-" + Sanitize(UserName) + ".flag");
                File.WriteAllText(path, DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
                MultiplayerHitchLog.WriteAlways("OPENBVE_MP_TEST: barrier done (" + CountFiles("done-") + "/" + ExpectedClients + ")");
                MultiplayerTestMetrics.Emit("barrier_done", ("done", CountFiles("done-")), ("expected", ExpectedClients));
            }
            catch { }
        }

        internal static bool AllPeersDone()
        {
            if (!Enabled) return true;
            // Uses >= so that more flags than expected still count as done.
            return CountFiles("done-") >= ExpectedClients;
        }

        /// <summary>
        /// Marks a named synchronisation point, then returns whether all
        /// expected clients have reached the same point. Unique point names let callers
        /// build reusable sequences such as initial-sync-1, initial-sync-2.
        /// </summary>
        internal static bool ReachSyncPoint(string name)
        {
            if (!Enabled) return true;
            // A blank name falls back to "checkpoint", so all unnamed calls share one point.
            string clean = Sanitize(string.IsNullOrWhiteSpace(name) ? "checkpoint" : name);
            // The trailing dash keeps point "a" from counting the flags of point "ab".
            string prefix = "sync-" + clean + "-";
            try
            {
                string path = Path.Combine(BarrierDir, prefix + Sanitize(UserName) + ".flag");
                // Writes the flag only on the first call, so the metric fires once per point and
                // later calls just poll the count.
                if (!File.Exists(path))
                {
                    File.WriteAllText(path, DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
                    MultiplayerTestMetrics.Emit("barrier_sync_reached", ("name", clean));
                }
            }
            catch
            {
                // A failed write reports the point as not reached, so the caller keeps waiting
                // instead of passing.
                return false;
            }
            return CountFiles(prefix) >= ExpectedClients;
        }

        internal static void WaitForAllPeersDone(double timeoutSeconds)
        {
            if (!Enabled) return;
            Stopwatch sw = Stopwatch.StartNew();
            // Polls every 500 ms; on timeout it logs the count and returns without throwing.
            while (sw.Elapsed.TotalSeconds < timeoutSeconds)
            {
                if (AllPeersDone())
                {
                    MultiplayerHitchLog.WriteAlways("OPENBVE_MP_TEST: all peers reported scenario done");
                    return;
                }
                System.Threading.Thread.Sleep(500);
            }
            MultiplayerHitchLog.WriteAlways("OPENBVE_MP_TEST: barrier done wait timed out after " + timeoutSeconds.ToString("F0") + "s (" + CountFiles("done-") + "/" + ExpectedClients + ")");
        }

        private static int CountFiles(string prefix)
        {
            // Any error counts as zero flags, so an unreadable directory reads as no peer having
            // arrived.
            try { return Directory.GetFiles(BarrierDir, prefix + "*.flag").Length; }
            catch { return 0; }
        }

        private static string Sanitize(string name)
        {
            // Null or empty names become "client", the same default as a missing user name.
            if (string.IsNullOrEmpty(name)) return "client";
            char[] invalid = Path.GetInvalidFileNameChars();
            char[] chars = name.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                // Characters not allowed in file names become '_', so a name such as "a/b" yields
                // "a_b".
                if (Array.IndexOf(invalid, chars[i]) >= 0) chars[i] = '_';
            }
            return new string(chars);
        }
    }
}
