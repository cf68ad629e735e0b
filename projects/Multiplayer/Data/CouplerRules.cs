using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Multiplayer.Data
{
    /// <summary>Pure, static rules of the coupler failure feature.</summary>
    public static class CouplerRules
    {
        // --- Settings ----------------------------------------------------------------------------
        public const bool DefaultEnabled = true;
        public const double DefaultTugFailurePercent = 3.0;
        public const double DefaultDelayedFailurePercent = 1.0;
        public const int DefaultPowerNotch = 0;              // 0 = the train's highest notch
        public const double DefaultHazardPercentPerMinute = 5.0;
        public const double MaximumFailurePercent = 50;
        public const double MaximumHazardPercentPerMinute = 90;
        public const int MaximumPowerNotch = 32;

        // --- Sampling --------------------------------------------------------------------------
        public const double ReferenceForceN = 200000.0;      // hazard scaling reference
        public const double ReferenceMassKg = 300000.0;
        public const double WeakHazardFactor = 0.1;          // a coupling that fails its tug test parts sooner under power
        public const double TriggerMinimumMph = 1.0;         // the delayed failure window
        public const double TriggerMaximumMph = 5.0;
        public const double MetresPerSecondPerMph = 0.44704; // mph to m/s
        public const double TriggerLeadSeconds = 0.1;        // notice at least this far in advance
        public const double TelemetrySeconds = 0.1;
        public const double MaximumSampleSeconds = 0.5;
        public const double WindowSpeed = 2.2352;            // 5 mph in m/s
        public const double ChargedShare = 0.7;              // pipe counts as charged at 70 % of normal pressure
        public const int MaximumJoints = 512;
        public const int MaximumSeparations = 32;
        public const long OrderRetryMs = 3000;

        // --- The tug test -----------------------------------------------------------------
        public const double TugGiveUpSeconds = 8;
        public const double PullingAfterSeconds = 0.3;
        public const double TugSettleSeconds = 1.5;

        public const string CriticalText = "Mechanical Failure – Separation of Coupled cars";
        public const string LogTag = "coupler";

        // --- User-facing refusals (one shared wording for UI, chat and log) ---------------
        public const string TugNotInSession = "The tug test is for multiplayer sessions: a coupling is verified by the server.";
        public const string TugNothingToTest = "There is no unverified coupling on your train to test: couple first (after a separation, recouple both sections).";
        public const string TugBrakesFirst = "Apply the brakes first: the tug test pulls against them.";
        public const string TugRunning = "A tug test is already being made.";
        public const string TugHeld = "The train is held: a tug test needs the controls.";
        public const string SecureBeforeRecoupling = "Secure your train first: apply the brakes before recoupling the separated section.";

        /// <summary>The highest notch of a tug test: half the train's highest notch, rounded up, kept
        /// between 1 and 2. A single-notch train tugs at 1.</summary>
        public static int LowNotch(int maximumNotch)
        {
            // Integer division rounds up through the +1. Highest notch 1 or 2 gives 1, 3 and above
            // gives 2, and 0 or a negative value gives 1.
            return Math.Max(1, Math.Min(2, (maximumNotch + 1) / 2));
        }

        /// <summary>Null when a settings object could be applied; otherwise the server's refusal, worded once.</summary>
        public static string SettingsRefusal(CouplerSettingsData s)
        {
            if (s == null) return "No settings were given.";
            if (!InRange(s.TugFailurePercent, 0, MaximumFailurePercent)) return "The tug test failure chance is 0 to " + Percent(MaximumFailurePercent) + ".";
            if (!InRange(s.DelayedFailurePercent, 0, MaximumFailurePercent)) return "The delayed failure chance is 0 to " + Percent(MaximumFailurePercent) + ".";
            if (s.PowerNotch < 0 || s.PowerNotch > MaximumPowerNotch) return "The excessive power notch is 0 (the train's highest) to " + MaximumPowerNotch.ToString(CultureInfo.InvariantCulture) + ".";
            if (!InRange(s.HazardPercentPerMinute, 0, MaximumHazardPercentPerMinute)) return "The excessive power hazard is 0 to " + Percent(MaximumHazardPercentPerMinute) + " a minute.";
            return null;
        }

        /// <summary>Only a moderator or a server owner may change the coupler failure settings.</summary>
        public static string RoleRefusal(UncouplingAuthorityRole role)
        {
            return role == UncouplingAuthorityRole.Moderator || role == UncouplingAuthorityRole.Owner
                ? null
                : "Only a moderator or a server owner may change the coupler failure settings.";
        }

        private static bool InRange(double value, double low, double high)
        {
            // The small tolerance accepts values that miss a bound only by rounding. NaN and
            // infinities are always refused.
            return !double.IsNaN(value) && !double.IsInfinity(value) && value >= low - 1e-9 && value <= high + 1e-9;
        }

        public static string Describe(CouplerSettingsData s)
        {
            if (s == null) return "none";
            return (s.Enabled ? "on" : "OFF")
                + "; tug test " + Percent(s.TugFailurePercent) + ", delayed " + Percent(s.DelayedFailurePercent)
                + "; hazard from " + (s.PowerNotch <= 0 ? "the highest notch" : "notch " + s.PowerNotch.ToString(CultureInfo.InvariantCulture))
                + ", " + Percent(s.HazardPercentPerMinute) + " a minute at "
                + (ReferenceForceN / 1000.0).ToString("0", CultureInfo.InvariantCulture) + " kN on "
                + (ReferenceMassKg / 1000.0).ToString("0", CultureInfo.InvariantCulture) + " t";
        }

        public static string Percent(double value)
        {
            // Up to two decimals with no trailing zeros: 3 gives "3 %" and 1.5 gives "1.5 %".
            return value.ToString("0.##", CultureInfo.InvariantCulture) + " %";
        }

        /// <summary>A deterministic, non-negative seed from the session seed and a failure serial.</summary>
        public static int SeedOf(int sessionSeed, int serial)
        {
            // Overflow in the mixing wraps instead of throwing.
            unchecked
            {
                int h = sessionSeed * 31 + serial * 7919;
                h = (h ^ (h >> 13)) * 1540483477;
                // Masking the sign bit keeps the seed non-negative for every input.
                h = (h ^ (h >> 15)) & int.MaxValue;
                return h;
            }
        }

        /// <summary>The roll for one failure. Three draws, nothing else consumes the generator.</summary>
        public static CouplerRoll Roll(CouplerSettingsData settings, int seed)
        {
            // A null settings object is rolled as a default-constructed one, not refused.
            var s = settings ?? new CouplerSettingsData();
            var random = new Random(seed);
            // The three draws are always taken, in this order, before any early return, so one
            // seed gives the same draws whatever the settings are. Enabling the feature or
            // changing a chance never shifts which value feeds which decision.
            double overTest = random.NextDouble();   // comparison with the tug test and delayed failure chances
            double overDelay = random.NextDouble();  // the excessive power hazard threshold
            double trigger = random.NextDouble();    // where in the 1-5 mph window the failure comes
            // These defaults mean "never": a NaN trigger speed makes DelayedTriggered return
            // false, and an infinite threshold is never crossed by accumulated hazard.
            var roll = new CouplerRoll { Seed = seed, Outcome = CouplerOutcome.Holds, TriggerMph = double.NaN, HazardThreshold = double.PositiveInfinity };
            if (!s.Enabled) return roll;
            double failTest = Math.Max(0, s.TugFailurePercent) / 100.0;
            double failDelay = Math.Max(0, s.DelayedFailurePercent) / 100.0;
            // The tug and delayed chances are stacked bands of one draw. With 3 % and 1 %, a draw
            // of 0.02 fails the tug test, 0.035 is a delayed failure, and 0.05 holds.
            if (overTest < failTest) roll.Outcome = CouplerOutcome.FailsTugTest;
            else if (overTest < failTest + failDelay) roll.Outcome = CouplerOutcome.DelayedFailure;
            if (roll.Outcome == CouplerOutcome.DelayedFailure)
                roll.TriggerMph = TriggerMinimumMph + (TriggerMaximumMph - TriggerMinimumMph) * trigger;
            if (s.HazardPercentPerMinute > 0)
            {
                // Turns a uniform draw into an exponential threshold with mean 1, which
                // ChanceParted inverts. A draw of 0.5 gives ln 2 ≈ 0.693. The cap keeps the
                // logarithm finite, so the threshold is at most about 27.6.
                roll.HazardThreshold = -Math.Log(1.0 - Math.Min(overDelay, 1.0 - 1e-12));
                // A draw of 0.5 becomes 0.0693, reached after a tenth of the exposure.
                if (roll.Outcome == CouplerOutcome.FailsTugTest) roll.HazardThreshold *= WeakHazardFactor;
            }
            return roll;
        }

        /// <summary>An override list: comma or semicolon separated items; "holds",
        /// "tug", "delayed[:mph]", "hazard[:threshold]".</summary>
        public static List<string> ParseOverride(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return new List<string>();
            // Items are trimmed and lowercased here. Forced compares case-sensitively, so it
            // expects items from this list. Whitespace-only items are dropped.
            return text.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Trim().ToLowerInvariant()).Where(p => p.Length > 0).ToList();
        }

        /// <summary>One override item as a canned roll; false when the item is unrecognised.</summary>
        public static bool Forced(string entry, out CouplerRoll roll)
        {
            roll = new CouplerRoll { Outcome = CouplerOutcome.Holds, TriggerMph = double.NaN, HazardThreshold = double.PositiveInfinity, Forced = true };
            if (string.IsNullOrEmpty(entry)) return false;
            var back = entry.Split(':');
            // Only the part after the first colon is read; further segments are ignored. A missing
            // or unparsable value becomes NaN, and each case picks its own default.
            double value = back.Length > 1 && double.TryParse(back[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : double.NaN;
            switch (back[0])
            {
                case "hold": case "holds": case "off":
                    return true;
                case "tug":
                    roll.Outcome = CouplerOutcome.FailsTugTest;
                    return true;
                case "delayed":
                    roll.Outcome = CouplerOutcome.DelayedFailure;
                    // With no value the trigger is the middle of the window, 3 mph. Given values
                    // are clamped to 1–5 mph.
                    roll.TriggerMph = double.IsNaN(value) ? (TriggerMinimumMph + TriggerMaximumMph) / 2 : Math.Max(TriggerMinimumMph, Math.Min(TriggerMaximumMph, value));
                    return true;
                case "hazard":
                    // The outcome stays Holds, and only the hazard threshold is set. A missing or
                    // non-positive value gives a tiny threshold, so the coupling parts at almost
                    // the first hazard accumulated under excessive power.
                    roll.HazardThreshold = double.IsNaN(value) || value <= 0 ? 1e-6 : value;
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>The notch the excessive-power window uses: the configured notch (capped at this train's),
        /// or the train's highest when the setting is 0.</summary>
        public static int ExcessiveNotch(int settingNotch, int maximumNotch)
        {
            // A train reporting no notches is treated as having one, so the result is always at
            // least 1.
            int maximum = Math.Max(1, maximumNotch);
            return settingNotch <= 0 ? maximum : Math.Min(settingNotch, maximum);
        }

        /// <summary>Whether the power notch is at or above the excessive-power notch.</summary>
        public static bool IsExcessivePower(int powerNotch, int maximumNotch, int settingNotch)
        {
            // Notch 0 is never excessive, even when the window notch is 1.
            return powerNotch > 0 && powerNotch >= ExcessiveNotch(settingNotch, maximumNotch);
        }

        /// <summary>The hazard accumulates at a rate that gives the configured probability over one minute at
        /// 200 kN on 300 t, scaled linearly by traction force and mass. Without force or mass the rate is zero.</summary>
        public static double HazardRate(double percentPerMinute, double tractionForceN, double massKg)
        {
            // The negated comparisons also return zero for NaN inputs.
            if (!(percentPerMinute > 0) || !(tractionForceN > 0) || !(massKg > 0)) return 0;
            // The cap keeps 1 − p above zero, so the logarithm stays finite even for 100 %.
            double p = Math.Min(percentPerMinute, 99.999) / 100.0;
            // At 5 % a minute, 200 kN and 300 t, the rate is −ln 0.95 / 60 ≈ 0.000855 a second.
            // Sixty seconds add 0.0513, and ChanceParted(0.0513) = 5 %. Doubling force or mass
            // doubles the rate.
            return (-Math.Log(1.0 - p) / 60.0) * (tractionForceN / ReferenceForceN) * (massKg / ReferenceMassKg);
        }

        /// <summary>The hazard one sample adds: during the excessive power window only, by its rate.</summary>
        public static double HazardStep(CouplerSettingsData settings, CouplerSample sample)
        {
            if (settings == null || !settings.Enabled) return 0;
            if (!IsExcessivePower(sample.PowerNotch, sample.MaximumPowerNotch, settings.PowerNotch)) return 0;
            // A sample counts for at most half a second, so a long gap between samples cannot add
            // one large step. NaN or negative durations add nothing.
            double seconds = double.IsNaN(sample.Seconds) ? 0 : Math.Max(0, Math.Min(MaximumSampleSeconds, sample.Seconds));
            return HazardRate(settings.HazardPercentPerMinute, sample.TractionForceN, sample.MassKg) * seconds;
        }

        /// <summary>The "might part during the power: X %" figure: the chance that a hazard this high was
        /// crossed at least once over the window's exposure.</summary>
        public static double ChanceParted(double hazard)
        {
            // This is the chance that an exponential threshold with mean 1 lies at or below this
            // hazard, so it matches how Roll draws thresholds.
            return hazard <= 0 ? 0 : 1.0 - Math.Exp(-hazard);
        }

        /// <summary>The delayed failure wakes once the speed, plus the forward acceleration over the lead time,
        /// reaches the roll's trigger speed.</summary>
        public static bool DelayedTriggered(double triggerMph, CouplerSample sample)
        {
            if (double.IsNaN(triggerMph) || double.IsNaN(sample.Speed)) return false;
            double speed = Math.Abs(sample.Speed);
            // Only acceleration in the direction of travel brings the trigger forward. At
            // standstill, positive acceleration counts as forward.
            double forward = double.IsNaN(sample.Acceleration) ? 0 : Math.Max(0, sample.Acceleration * Math.Sign((double.IsNaN(sample.Speed) || sample.Speed == 0) ? 1 : sample.Speed));
            // Speeds are in m/s. For a 3 mph trigger (1.341 m/s), 1.30 m/s plus 0.5 m/s² × 0.1 s
            // gives 1.35 and triggers.
            return speed + forward * TriggerLeadSeconds >= triggerMph * MetresPerSecondPerMph;
        }

        /// <summary>The failure type a delayed failure reports: a section whose coupling passed its tug test is
        /// a delayed failure after a passed tug test; any other could not be tug tested at all.</summary>
        public static CouplerFailureType DelayedType(CouplerJointState state)
        {
            // Any state other than Verified reports a failure without a tug test.
            return state == CouplerJointState.Verified ? CouplerFailureType.AfterPassedTugTest : CouplerFailureType.DelayedWithoutTugTest;
        }

        /// <summary>Both sections' brake pipes connected and charged: the valves open, no electric command,
        /// and both pressures at least the charged share of their normal pressure.</summary>
        public static bool PipeCharged(bool valvesOpen, double aheadPa, double aheadNormalPa, double behindPa, double behindNormalPa, bool electricCommand)
        {
            // An electric brake command alone rules out a charged pipe, whatever the pressures.
            if (!valvesOpen || electricCommand) return false;
            return Charged(aheadPa, aheadNormalPa) && Charged(behindPa, behindNormalPa);
        }

        private static bool Charged(double pa, double normalPa)
        {
            // A zero or negative normal pressure never counts as charged. At 70 %, a 500 kPa
            // normal needs at least 350 kPa.
            return !double.IsNaN(pa) && normalPa > 0 && pa >= ChargedShare * normalPa;
        }

        // --- The tug test -----------------------------------------------------------------

        /// <summary>The facts a tug test pull is judged on.</summary>
        public struct PullFacts
        {
            public bool PlayerDriving;
            public bool JointToTest;
            public int BrakeNotch;
            public bool EmergencyBrake;
            public int PowerNotch;
            public int PowerReached;
            public int MaximumPowerNotch;
            public double MovedMetres;
        }

        public static bool QualifyingPull(PullFacts f)
        {
            // A pull only counts against applied, non-emergency brakes.
            if (!f.PlayerDriving || !f.JointToTest || f.EmergencyBrake || f.BrakeNotch < 1) return false;
            // The power must be within the low tug notches, and must have reached at least notch
            // 1.
            if (f.PowerNotch < 1 || f.PowerNotch > LowNotch(f.MaximumPowerNotch) || f.PowerReached < 1) return false;
            return !double.IsNaN(f.MovedMetres) && f.MovedMetres <= PullingAfterSeconds;
        }

        public static string TypeText(CouplerFailureType type)
        {
            switch (type)
            {
                case CouplerFailureType.DuringTugTest: return "during the tug test";
                case CouplerFailureType.AfterPassedTugTest: return "after a passed tug test (delayed failure)";
                case CouplerFailureType.SkippedTestExcessivePower: return "tug test skipped, excessive power";
                case CouplerFailureType.DelayedWithoutTugTest: return "delayed failure, no tug test made";
                default: return "unknown";
            }
        }

        public static string EventText(CouplingEventKind kind)
        {
            switch (kind)
            {
                case CouplingEventKind.Connect: return "Connect";
                case CouplingEventKind.RemoteConnect: return "dispatcher's Connect";
                case CouplingEventKind.Recouple: return "AI recoupling";
                default: return "coupling";
            }
        }

        public static string StateText(CouplerJointState state)
        {
            switch (state)
            {
                case CouplerJointState.Verified: return "Verified";
                default: return "Unverified";
            }
        }

        public static string JointText(string frontCar, string rearCar)
        {
            return "between cars " + (string.IsNullOrEmpty(frontCar) ? "?" : frontCar) + " and " + (string.IsNullOrEmpty(rearCar) ? "?" : rearCar);
        }

        public static string OperatorAlert(string frontCar, string rearCar, bool pressureLoss)
        {
            return "Train separation " + JointText(frontCar, rearCar) + "! "
                + (pressureLoss ? "Brake pipe separated: emergency brake on both sections. " : string.Empty)
                + "Stop, secure both sections and notify the dispatcher. Recouple, then make a new tug test.";
        }

        /// <summary>The human detail line of a coupler report: kind, span, speed, time, brake pipe.</summary>
        public static string Detail(CouplerFailureType type, int rail, double position, double speed, long unixMs, bool valvesOpen, bool charged, double aheadKpa, double behindKpa)
        {
            string pipe = !valvesOpen
                ? "brake pipe isolated at the joint (valves not both open as coupled): no pressure-loss emergency"
                : charged ? "brake pipe connected and charged (" + Kpa(aheadKpa) + " / " + Kpa(behindKpa) + "): both sections in emergency"
                    : "brake pipe not charged (" + Kpa(aheadKpa) + " / " + Kpa(behindKpa) + "): no pressure-loss emergency";
            string kind = TypeText(type);
            // TypeText never returns an empty string, so the first character always exists. Speed
            // is converted from m/s to km/h without its sign, and negative times are shown as the
            // epoch.
            return char.ToUpperInvariant(kind[0]) + kind.Substring(1) + "; Track " + rail.ToString(CultureInfo.InvariantCulture)
                + " at " + (double.IsNaN(position) ? "?" : position.ToString("0.0", CultureInfo.InvariantCulture)) + " m, "
                + (Math.Abs(double.IsNaN(speed) ? 0 : speed) * 3.6).ToString("0.0", CultureInfo.InvariantCulture) + " km/h, "
                + DateTimeOffset.FromUnixTimeMilliseconds(Math.Max(0, unixMs)).UtcDateTime.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + " UTC; "
                + pipe + ".";
        }

        private static string Kpa(double kpa)
        {
            return double.IsNaN(kpa) ? "?" : kpa.ToString("0", CultureInfo.InvariantCulture) + " kPa";
        }

        public static string TugMoving(double speed)
        {
            return "Stop the train to make a tug test: it is moving at " + (Math.Abs(speed) * 3.6).ToString("0.0", CultureInfo.InvariantCulture) + " km/h.";
        }

        public static string TugPassed(string frontCar, string rearCar)
        {
            return "Tug test passed " + JointText(frontCar, rearCar) + ": the coupling is verified.";
        }
    }
}
