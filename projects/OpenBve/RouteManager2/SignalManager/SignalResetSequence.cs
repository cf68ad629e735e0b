namespace RouteManager2.SignalManager {
    using System;

    /// <summary>
    /// The timing of a signal lamp reset sequence.
    /// </summary>
    /// <remarks>
    /// The lamps first go out for a second. Then cycles of eighteen seconds follow: three five-second
    /// slots, each blinking one lamp on for half of every second, and a three-second gap. Once no
    /// further whole cycle fits, the sequence reports a restart until the proving pass, which starts
    /// eleven seconds before the end of the duration and ramps each of the three lamps up in turn. Two
    /// seconds before the end the sequence is confirmed, and five seconds after the end it is no
    /// longer running. Durations are clamped between <see cref="MinDurationSeconds"/> and
    /// <see cref="MaxDurationSeconds"/>.
    /// </remarks>
    public static class SignalResetSequence {
        /// <summary>The level a proving lamp ramps up from.</summary>
        public const double MinLit = 0.30;

        /// <summary>
        /// The shortest duration; any shorter one is treated as this.
        /// </summary>
        public const double MinDurationSeconds = 30d;

        public const double MaxDurationSeconds = 4294967.295D;
        public const double LampsOutSeconds = 1.0d;
        public const double BlinkSlotSeconds = 5.0d;
        public const double BlinkPeriodSeconds = 1.0d;
        public const double BlinkOnSeconds = 0.5d;
        /// <summary>
        /// Three slots of BlinkSlotSeconds. CycleSeconds is this plus GapSeconds, and
        /// UncycledSeconds is LampsOutSeconds plus ClosingSeconds, so these change together.
        /// </summary>
        public const double BlinkTestSeconds = 15.0d;
        public const double GapSeconds = 3.0d;
        public const double CycleSeconds = 18.0d;
        public const double UncycledSeconds = 12.0d;
        public const double ProveSlotSeconds = 3.0d;
        public const double ProveRampSeconds = 1.5d;
        public const double ProveHoldSeconds = 1.0d;
        public const double ConfirmSeconds = 2.0d;
        public const double ClosingSeconds = 11.0d;
        public const double AnswerGraceSeconds = 5.0d;
        public const int NoColour = -1;
        /// <summary>
        /// Bit n stands for lamp slot n.
        /// </summary>
        public const int AllLamps = 0b111;

        /// <summary>
        /// Clamps a duration to between the minimum and the maximum.
        /// </summary>
        public static double Duration(double durationSeconds) {
            // NaN fails the comparison and becomes the minimum, as does anything at or below 30 s.
            return durationSeconds > MinDurationSeconds ? Math.Min(durationSeconds, MaxDurationSeconds) : MinDurationSeconds;
        }

        /// <summary>
        /// How many blink cycles fit. At least one.
        /// </summary>
        public static int CycleCount(double durationSeconds) {
            return (int)Cycles(Duration(durationSeconds));
        }

        /// <summary>
        /// At least one.
        /// </summary>
        private static double Cycles(double d) {
            // For 60 s, (60 − 12) / 18 = 2.67, so two cycles fit.
            return Math.Max(1.0d, Math.Floor((d - UncycledSeconds) / CycleSeconds));
        }

        private static double Ease(double a, double b, double f) {
            f = Math.Min(1.0d, Math.Max(0.0d, f));
            return a + (b - a) * (f * f * (3.0d - 2.0d * f));
        }

        /// <summary>
        /// The phase at an instant, the cycle when there is one, the lamp slot in show at that moment,
        /// and how brightly it is shown -- from one reading of the clock, so a caller asking several
        /// questions at one tick cannot see two different phases.
        /// </summary>
        private static Phase StepAt(double t, double durationSeconds, out int cycle, out int slot, out double level) {
            cycle = -1;
            slot = -1;
            level = 0.0d;
            double d = Duration(durationSeconds);
            // !(t >= 0) also catches NaN. Order matters: the Confirmed window lies inside the
            // closing one, and the closing one would otherwise fall into the cycle arithmetic.
            if (!(t >= 0.0d) || t >= d + AnswerGraceSeconds) return Phase.NotRunning;
            if (t < LampsOutSeconds) return Phase.LampsOut;
            // Confirmed runs from 2 s before the end to 5 s after it.
            if (t >= d - ConfirmSeconds) return Phase.Confirmed;
            double at = t - LampsOutSeconds;
            double closing = d - ClosingSeconds;
            if (t >= closing) {
                double u = t - closing;
                double c = Math.Min(2.0d, Math.Floor(u / ProveSlotSeconds));
                double into = u - c * ProveSlotSeconds;
                // Lamps are proved in the order 2, 1, 0, three seconds each. In the last 0.5 s of
                // each slot the level is left at 0 while slot stays set.
                slot = 2 - (int)c;
                if (into < ProveRampSeconds) level = Ease(MinLit, 1.0d, into / ProveRampSeconds);
                else if (into < ProveRampSeconds + ProveHoldSeconds) level = 1.0d;
                return Phase.Proving;
            }
            double k = Math.Floor(at / CycleSeconds);
            // Cycles that would run into the closing part report Restart instead. For 60 s, the
            // cycles cover 1 to 37 s and Restart covers 37 to 49 s.
            if (k >= Cycles(d)) return Phase.Restart;
            cycle = (int)k;
            double into2 = at - k * CycleSeconds;
            if (into2 >= BlinkTestSeconds) return Phase.Gap;
            double c2 = Math.Min(2.0d, Math.Floor(into2 / BlinkSlotSeconds));
            double into3 = into2 - c2 * BlinkSlotSeconds;
            // Blinks also run slots 2, 1, 0. Slot is set even in the off half-seconds, so SlotAt
            // can be 0 or more while IsDark is true.
            slot = 2 - (int)c2;
            // On for the first half of every second: 2.3 s into a slot leaves 0.3, so the lamp is
            // lit.
            if (into3 - Math.Floor(into3 / BlinkPeriodSeconds) * BlinkPeriodSeconds < BlinkOnSeconds) level = 1.0d;
            return Phase.Blink;
        }

        /// <summary>The phase at an instant, for a sequence of a given duration.</summary>
        public static Phase PhaseAt(double t, double durationSeconds) {
            int cycle, slot;
            double level;
            return StepAt(t, durationSeconds, out cycle, out slot, out level);
        }

        /// <summary>Which cycle runs at an instant, -1 outside them.</summary>
        public static int CycleAt(double t, double durationSeconds) {
            int cycle, slot;
            double level;
            StepAt(t, durationSeconds, out cycle, out slot, out level);
            return cycle;
        }

        /// <summary>Which lamp slot is in show at an instant, -1 while none is.</summary>
        public static int SlotAt(double t, double durationSeconds) {
            int cycle, slot;
            double level;
            StepAt(t, durationSeconds, out cycle, out slot, out level);
            return slot;
        }

        /// <summary>The colour a lamp is showing at an instant, -1 for dark.</summary>
        public static int ColourAt(double t, double durationSeconds, int lamps) {
            int cycle, slot;
            double level;
            StepAt(t, durationSeconds, out cycle, out slot, out level);
            // slot < 0 is tested before the shift, so -1 never reaches it.
            return level <= 0.0d || slot < 0 || (lamps & (1 << slot)) == 0 ? NoColour : slot;
        }

        /// <summary>How brightly a lamp is being shown at an instant: 0 for dark.</summary>
        public static double Level(double t, double durationSeconds, int lamps) {
            int cycle, slot;
            double level;
            StepAt(t, durationSeconds, out cycle, out slot, out level);
            return level <= 0.0d || slot < 0 || (lamps & (1 << slot)) == 0 ? 0.0d : level;
        }

        /// <summary>Whether <see cref="ColourAt"/> returns <see cref="NoColour"/>.</summary>
        public static bool IsDark(double t, double durationSeconds, int lamps) {
            return ColourAt(t, durationSeconds, lamps) == NoColour;
        }

        /// <summary>The lamps available for the given aspects, as a bit mask.</summary>
        public static int LampsOf(SectionAspect[] aspects) {
            return (int)SignalFalseAspect.AvailableClasses(aspects);
        }

        public enum Phase : byte {
            NotRunning, LampsOut, Blink, Gap, Restart, Proving, Confirmed
        }
    }
}
