using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using OpenBveApi.Interface;

namespace OpenBve.Multiplayer
{
    /// <summary>
    /// Diagnostic switches for multiplayer test runs, read from environment variables.
    /// </summary>
    internal static class MultiplayerTestDiagnostics
    {
        /// <summary>
        /// Value of <see cref="AiLastStop"/> meaning the last reachable station.
        /// </summary>
        internal const int AiLastStopIsLastReached = -2;

        /// <summary>
        /// Disables unloading of unused textures for the test instance.
        /// </summary>
        internal static bool DisableTextureUnload => IsTruthy(
            Environment.GetEnvironmentVariable("OPENBVE_MP_TEST_DISABLE_TEXTURE_UNLOAD"));

        // Opt-in: absent the switch the configuration is untouched.
        internal static bool DisableShadows => IsTruthy(
            Environment.GetEnvironmentVariable("OPENBVE_MP_TEST_DISABLE_SHADOWS"));

        /// <summary>
        /// Overrides VSync for the test process only, without changing the user's settings files.
        /// Null when no override applies.
        /// </summary>
        internal static bool? VSyncOverride
        {
            get
            {
                // Gated on the raw variable being exactly "1", not on Program.MultiplayerTestMode
                // like the other switches.
                if (Environment.GetEnvironmentVariable("OPENBVE_MP_TEST") != "1") return null;
                string value = Environment.GetEnvironmentVariable("OPENBVE_MP_TEST_VSYNC");
                switch (value?.Trim().ToLowerInvariant())
                {
                    case "on":
                    case "1":
                    case "true":
                        return true;
                    case "off":
                    case "0":
                    case "false":
                        return false;
                    default:
                        return null;
                }
            }
        }

        /// <summary>
        /// Milliseconds per main-thread frame the remote warm-up may consume. 0 keeps the
        /// default.
        /// </summary>
        internal static double RemoteWarmBudgetMs
        {
            get
            {
                string raw = Environment.GetEnvironmentVariable("OPENBVE_MP_TEST_REMOTE_WARM_BUDGET_MS");
                // A missing variable fails to parse. Zero, negative or unparsable values all
                // return 0, the "keep default" value.
                if (double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) && v > 0.0)
                {
                    return v;
                }
                return 0.0;
            }
        }

        internal static double WatchdogTimeoutSeconds
        {
            get
            {
                string raw = Environment.GetEnvironmentVariable("OPENBVE_MP_TEST_WATCHDOG_SECONDS");
                if (double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out double value) && value > 0.0)
                {
                    return value;
                }
                // Default of 20 seconds. Unlike most switches here, this is not gated on test
                // mode.
                return 20.0;
            }
        }

        /// <summary>
        /// Test-only delay before a remote train is committed. 0 = inactive.
        /// </summary>
        internal static double HoldRemoteCommitSeconds
        {
            get
            {
                if (!Program.MultiplayerTestMode) return 0.0;
                string raw = Environment.GetEnvironmentVariable("OPENBVE_MP_TEST_HOLD_REMOTE_COMMIT_SECONDS");
                // NaN fails the "> 0" test; infinity is rejected explicitly, so only a finite
                // positive delay is returned.
                if (double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out double value)
                    && value > 0.0 && !double.IsInfinity(value))
                {
                    return value;
                }
                return 0.0;
            }
        }

        /// <summary>
        /// Test-only receiver degradation: accept a peer's TrainDeparted but never shadow it.
        /// </summary>
        internal static bool SuppressGhostDepartures => Program.MultiplayerTestMode
            && IsTruthy(Environment.GetEnvironmentVariable("OPENBVE_MP_TEST_SUPPRESS_GHOST_DEPARTURES"));

        /// <summary>
        /// Test-only receiver miss: drop a peer's TrainDeparted, so the receiver learns about
        /// the train only from its later updates.
        /// </summary>
        internal static bool LoseTrainDepartures => Program.MultiplayerTestMode
            && IsTruthy(Environment.GetEnvironmentVariable("OPENBVE_MP_TEST_LOSE_TRAIN_DEPARTURES"));

        /// <summary>
        /// Test-only warm-up poison: a remote train whose folder name equals this value
        /// fails to load.
        /// </summary>
        internal static bool FailsRemoteTrainFolder(string trainFolder)
        {
            if (!Program.MultiplayerTestMode || string.IsNullOrWhiteSpace(trainFolder)) return false;
            string poison = Environment.GetEnvironmentVariable("OPENBVE_MP_TEST_FAIL_REMOTE_TRAIN_FOLDER");
            if (string.IsNullOrWhiteSpace(poison)) return false;
            // Trailing separators are removed first, so ".../Foo/" compares as "Foo". The match is
            // case-insensitive.
            string leaf = Path.GetFileName(trainFolder.TrimEnd('\\', '/'));
            return string.Equals(leaf, poison.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Test-only warm-up miss: a remote train fails its first load attempt and is allowed to
        /// succeed from then on.
        /// </summary>
        private static readonly HashSet<string> FailedOnce = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        internal static bool FailsRemoteTrainLoadOnce(string trainFolder)
        {
            if (!Program.MultiplayerTestMode || string.IsNullOrWhiteSpace(trainFolder)) return false;
            string configured = Environment.GetEnvironmentVariable("OPENBVE_MP_TEST_FAIL_REMOTE_TRAIN_LOAD_ONCE");
            if (string.IsNullOrWhiteSpace(configured)) return false;
            string leaf = Path.GetFileName(trainFolder.TrimEnd('\\', '/'));
            if (!string.Equals(leaf, configured.Trim(), StringComparison.OrdinalIgnoreCase)) return false;
            // Add returns true only the first time for this folder in the process, so only the
            // first load fails. The lock serialises concurrent loaders.
            lock (FailedOnce) return FailedOnce.Add(leaf.ToLowerInvariant());
        }

        // Read once: an environment lookup per AI decision would be hot-path work for a
        // diagnostic that never changes mid-run.
        private static readonly Lazy<bool> AiCoastsIntoStationsSetting = new Lazy<bool>(() =>
            Program.MultiplayerTestMode &&
            IsTruthy(Environment.GetEnvironmentVariable("OPENBVE_MP_TEST_AI_COAST_INTO_STATIONS")));

        internal static bool AiCoastsIntoStations => AiCoastsIntoStationsSetting.Value;

        /// <summary>
        /// Test-only arrival nudge: "short" or "past"; any other value disables it.
        /// </summary>
        private static readonly Lazy<string> AiHandBackNudgeSetting = new Lazy<string>(() =>
        {
            if (!Program.MultiplayerTestMode) return null;
            string value = Environment.GetEnvironmentVariable("OPENBVE_MP_TEST_AI_HAND_BACK_NUDGE")?.Trim().ToLowerInvariant();
            // Returned lowercased; any other value, including an empty one, gives null.
            return (value == "short" || value == "past") ? value : null;
        });

        internal static string AiHandBackNudge => AiHandBackNudgeSetting.Value;

        /// <summary>
        /// Test-only race injector: seconds for which the local launch place counts as taken.
        /// 0 = inactive; values of an hour or more are ignored.
        /// </summary>
        private static readonly Lazy<double> LaunchPlaceTakenSecondsSetting = new Lazy<double>(() =>
        {
            if (!Program.MultiplayerTestMode) return 0.0;
            string raw = Environment.GetEnvironmentVariable("OPENBVE_MP_TEST_LAUNCH_PLACE_TAKEN_SECONDS")?.Trim();
            return double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out double v)
                && v > 0.0 && v < 3600.0 ? v : 0.0;
        });

        internal static double LaunchPlaceTakenSeconds => LaunchPlaceTakenSecondsSetting.Value;

        /// <summary>
        /// Test-only last stop: a station index, "last" for <see cref="AiLastStopIsLastReached"/>,
        /// or -1 when not set.
        /// </summary>
        private static readonly Lazy<int> AiLastStopSetting = new Lazy<int>(() =>
        {
            if (!Program.MultiplayerTestMode) return -1;
            string value = Environment.GetEnvironmentVariable("OPENBVE_MP_TEST_AI_LAST_STOP")?.Trim();
            if (string.Equals(value, "last", StringComparison.OrdinalIgnoreCase)) return AiLastStopIsLastReached;
            // "last" is case-insensitive. Negative numbers give -1, so -2 can only be chosen
            // through "last".
            return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) && v >= 0 ? v : -1;
        });

        internal static int AiLastStop => AiLastStopSetting.Value;

        /// <summary>
        /// Test-only fault: the station index at which the AI faults, or -1 when not set.
        /// </summary>
        private static readonly Lazy<int> AiFaultOnRailSetting = new Lazy<int>(() =>
        {
            if (!Program.MultiplayerTestMode) return -1;
            string value = Environment.GetEnvironmentVariable("OPENBVE_MP_TEST_AI_FAULT")?.Trim();
            return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) && v >= 0 ? v : -1;
        });

        internal static int AiFaultOnRail => AiFaultOnRailSetting.Value;
        internal static bool TakeoverFaultArmed { get; private set; }
        /// <summary>
        /// One-shot pair: Arm sets the flag in test mode, and Take reports it once and clears it. A
        /// second Take returns false until armed again.
        /// </summary>
        internal static bool ArmTakeoverFault()
        {
            if (!Program.MultiplayerTestMode) return false;
            TakeoverFaultArmed = true;
            return true;
        }
        internal static bool TakeTakeoverFault()
        {
            if (!TakeoverFaultArmed) return false;
            TakeoverFaultArmed = false;
            return true;
        }

        /// <summary>
        /// Test-only overshoot: ride past a stop's mark instead of braking to it. Metres is the
        /// distance past the mark (0 to 1000), Standing selects the "standing" form over "moving",
        /// and StationIndex limits it to one station (-1 = every stop).
        /// </summary>
        internal sealed class OvershootTest
        {
            internal double Metres;
            internal bool Standing;
            internal int StationIndex = -1;
        }

        private static OvershootTest ParseOvershoot(string value)
        {
            if (string.IsNullOrEmpty(value)) return null;
            var result = new OvershootTest();
            // Format is metres[:moving|standing][@station], e.g. "12.5:standing@3" gives 12.5 m,
            // standing, station 3. '@' is split off first, so the station must come last.
            int at = value.IndexOf('@');
            if (at >= 0)
            {
                if (!int.TryParse(value.Substring(at + 1), NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out result.StationIndex) || result.StationIndex < 0)
                {
                    return null;
                }
                value = value.Substring(0, at);
            }
            int colon = value.IndexOf(':');
            if (colon >= 0)
            {
                string atti = value.Substring(colon + 1);
                // The caller has already lowercased the value, so an exact comparison is enough
                // here.
                if (atti != "moving" && atti != "standing") return null;
                result.Standing = atti == "standing";
                value = value.Substring(0, colon);
            }
            if (!double.TryParse(value, NumberStyles.Float,
                    CultureInfo.InvariantCulture, out result.Metres) ||
                !(result.Metres >= 0.0) || result.Metres > 1000.0)
            {
                return null;
            }
            return result;
        }

        internal static OvershootTest[] AiOvershoots => AiOvershootSetting.Value;

        private static readonly Lazy<OvershootTest[]> AiOvershootSetting = new Lazy<OvershootTest[]>(() =>
        {
            if (!Program.MultiplayerTestMode) return null;
            string value = Environment.GetEnvironmentVariable("OPENBVE_MP_TEST_AI_OVERSHOOT")?.Trim().ToLowerInvariant();
            if (string.IsNullOrEmpty(value)) return null;
            // Comma-separated list, one entry per stop. In a list of more than one entry every
            // entry must name its station; a single unscoped value means every stop.
            string[] parts = value.Split(',');
            OvershootTest[] list = new OvershootTest[parts.Length];
            for (int i = 0; i < parts.Length; i++)
            {
                list[i] = ParseOvershoot(parts[i].Trim());
                // One bad entry discards the whole list, not just that entry.
                if (list[i] == null || (parts.Length > 1 && list[i].StationIndex < 0)) return null;
            }
            return list;
        });

        /// <summary>
        /// Test-only freeze: "boarding@station" holds the train at a boarding wait,
        /// "freeze@position" and "freeze-eb@position" hold it at a track position.
        /// </summary>
        internal sealed class StuckTest
        {
            internal string Kind;
            internal double Position = double.NaN;
            internal int StationIndex = -1;
        }

        private static StuckTest ParseStuck(string value)
        {
            int at = string.IsNullOrEmpty(value) ? -1 : value.IndexOf('@');
            // "at <= 0" rejects both a missing '@' and an empty kind such as "@5".
            if (at <= 0) return null;
            var result = new StuckTest { Kind = value.Substring(0, at) };
            string number = value.Substring(at + 1);
            if (result.Kind == "boarding")
            {
                // Scoped to a station; an unscoped boarding freeze is refused.
                if (!int.TryParse(number, NumberStyles.Integer, CultureInfo.InvariantCulture, out result.StationIndex) ||
                    result.StationIndex < 0)
                {
                    return null;
                }
                return result;
            }
            if (result.Kind != "freeze" && result.Kind != "freeze-eb") return null;
            if (!double.TryParse(number, NumberStyles.Float,
                    CultureInfo.InvariantCulture, out result.Position) ||
                !(result.Position >= 0.0))
            {
                return null;
            }
            return result;
        }

        internal static StuckTest[] AiStuck => AiStuckSetting.Value;

        private static readonly Lazy<StuckTest[]> AiStuckSetting = new Lazy<StuckTest[]>(() =>
        {
            if (!Program.MultiplayerTestMode) return null;
            string value = Environment.GetEnvironmentVariable("OPENBVE_MP_TEST_AI_STUCK")?.Trim().ToLowerInvariant();
            if (string.IsNullOrEmpty(value)) return null;
            // Comma-separated, so several independent holds can be configured together.
            string[] parts = value.Split(',');
            StuckTest[] list = new StuckTest[parts.Length];
            for (int i = 0; i < parts.Length; i++)
            {
                list[i] = ParseStuck(parts[i].Trim());
                // As with overshoots, a single bad entry disables every hold.
                if (list[i] == null) return null;
            }
            return list;
        });

        /// <summary>
        /// Test-only brake trace for AI trains. Never enabled outside test mode.
        /// </summary>
        private static readonly Lazy<bool> AiBrakeTraceSetting = new Lazy<bool>(() =>
            Program.MultiplayerTestMode && IsTruthy(Environment.GetEnvironmentVariable("OPENBVE_MP_TEST_AI_BRAKE_TRACE")));

        internal static bool AiBrakeTrace => AiBrakeTraceSetting.Value;

        /// <summary>
        /// Test-only race injector: every Nth pre-decoded texture is uploaded by the main thread
        /// while the loader thread decodes it. 0 changes nothing.
        /// </summary>
        internal static int PredecodeRaceEvery => PredecodeRaceEverySetting.Value;

        private static readonly Lazy<int> PredecodeRaceEverySetting = new Lazy<int>(() =>
            Program.MultiplayerTestMode ? PositiveInt("OPENBVE_MP_TEST_PREDECODE_RACE_EVERY", 0) : 0);

        /// <summary>
        /// Per-frame ceiling on dispatched remote packets; defaults to 30 when not set to a
        /// positive value.
        /// </summary>
        internal static int NetworkPacketBudget => PositiveInt("OPENBVE_MP_TEST_NETWORK_PACKET_BUDGET", 30);

        /// <summary>
        /// Per-frame ceiling on deferred network actions; defaults to 1 when not set to a
        /// positive value.
        /// </summary>
        internal static int DeferredActionBudget => PositiveInt("OPENBVE_MP_TEST_DEFERRED_ACTION_BUDGET", 1);

        /// <summary>
        /// Applies the diagnostic-only startup configuration in test mode.
        /// </summary>
        internal static void ApplyStartupOptions()
        {
            // Options are changed only in test mode, and only for switches that are set.
            if (!Program.MultiplayerTestMode) return;

            if (DisableShadows)
            {
                Interface.CurrentOptions.ShadowResolution = ShadowMapResolution.Off;
                Program.FileSystem.AppendToLogFile("OPENBVE_MP_TEST: shadows disabled via diagnostic switch.", true);
            }

            if (DisableTextureUnload)
            {
                Interface.CurrentOptions.UnloadUnusedTextures = false;
                Program.FileSystem.AppendToLogFile("OPENBVE_MP_TEST: texture unload disabled via diagnostic switch.", true);
            }

            double budget = RemoteWarmBudgetMs;
            if (budget > 0.0)
            {
                Loading.SetRemoteWarmFrameBudgetMs(budget);
                Program.FileSystem.AppendToLogFile("OPENBVE_MP_TEST: remote warm budget set to " + budget.ToString("F0") + "ms.", true);
            }

            if (PredecodeRaceEvery > 0)
            {
                Loading.UploadEveryNthPredecodeMeanwhile(PredecodeRaceEvery);
                Program.FileSystem.AppendToLogFile("OPENBVE_MP_TEST: every " + PredecodeRaceEvery +
                                                   " pre-decoded texture(s), the main thread uploads it while the loader decodes it.", true);
            }
        }

        private static bool IsTruthy(string value)
        {
            // Only "1" or "true" (any case) count as set. "yes" and "on" do not, although
            // VSyncOverride accepts "on".
            return !string.IsNullOrEmpty(value) &&
                   (value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase));
        }

        private static int PositiveInt(string key, int fallback)
        {
            string raw = Environment.GetEnvironmentVariable(key);
            return int.TryParse(raw, out int value) && value > 0 ? value : fallback;
        }
    }
}
