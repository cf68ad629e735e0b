namespace RouteManager2.SignalManager {
    using System;

    /// <summary>
    /// How strongly one signal lamp shines as its supply varies. The configuration a lamp is in over a
    /// span of time is drawn from the lamp's track position and the shared clock, so lamps at different
    /// positions do not move together, while the same lamp always reports the same level at the same
    /// moment. Pure and stateless, built on <see cref="SignalLampNoise"/>.
    /// </summary>
    public static class SignalLampPower {

        /// <summary>
        /// No lit lamp is ever handed a level below this.
        /// </summary>
        public const double MinLit = 0.02;

        /// <summary>
        /// Cumulative upper bounds on one roll, in PowerPhase order. The first bound above the roll
        /// picks the kind, so a roll of 0.5 gives NearDark, and rolls from 0.88 up keep ExtremeDim.
        /// The shares are 10, 12, 12, 14, 12, 14, 14 and 12 percent.
        /// </summary>
        private static readonly double[] KindUpTo = { 0.10, 0.22, 0.34, 0.48, 0.60, 0.74, 0.88 };
        /// <summary>
        /// Indexed by (int)PowerPhase from Fade to ExtremeDim. EpisodeOf never yields Steady, so
        /// eight entries suffice. A shortest span of 0 means the kind is never replaced.
        /// </summary>
        private static readonly double[] Shortest = { 2.5, 1.5, 2.0, 3.0, 1.5, 0.0, 0.0, 0.0 };
        private static readonly double[] EndLow = { 0.03, 0.03, 0.05, 0.04, 0.12, 0.04, 0.05, 0.03 };
        private static readonly double[] EndHigh = { 0.10, 0.08, 0.15, 0.12, 0.40, 0.20, 0.35, 0.07 };

        /// <summary>
        /// Each stream has its own layer, so draws made from one seed do not repeat one another.
        /// </summary>
        private const uint LayerEdge = 21, LayerEpisode = 22, LayerSupply = 23, LayerKeyEdge = 24, LayerKey = 25, LayerWander = 26, LayerShimmer = 27;

        /// <summary>
        /// Jitter below 1 keeps boundaries in order, which SpanOf relies on when it looks back only
        /// one cell. Episodes last between 5 × 0.2 = 1 s and 5 × 1.8 = 9 s, and keys between about
        /// 0.07 s and 0.83 s.
        /// </summary>
        private const double EpisodeCell = 5.0, EpisodeJitter = 0.8, KeyCell = 0.45, KeyJitter = 0.85;

        /// <summary>
        /// How fast the supply swings.
        /// </summary>
        private const double SupplyRate = 0.025;

        /// <summary>
        /// Below this supply an episode is likely to be drawn as <see cref="PowerPhase.ExtremeDim"/>.
        /// </summary>
        private const double LowSupply = 0.2, LowSupplyDim = 0.6, WanderRate = 1.7, ShimmerRate = 9.0;
        /// <summary>
        /// Wander and Shimmer together scale a level by at most ±17%. Snap is the seconds a snap
        /// takes. Edge is the seconds over which an episode's ends are drawn to its straight line.
        /// </summary>
        private const double Wander = 0.12, Shimmer = 0.05, Snap = 0.05, Edge = 0.35;
        private const double FadeHighLow = 0.6, FadeHighHigh = 1.0, FadeRise = 0.08;
        private const double DropHighLow = 0.85, DropHighHigh = 1.0, DropAtLow = 0.15, DropAtHigh = 0.45, DropRise = 0.30;
        private const double SwellPeakLow = 0.35, SwellPeakHigh = 0.75, SwellTopLow = 0.35, SwellTopHigh = 0.65;
        private const double DimLowLow = 0.04, DimLowHigh = 0.12, DimSettle = 0.10;
        private const double DimOnLow = 0.45, DimOnHigh = 0.70;
        private const double DimLengthLow = 0.06, DimLengthHigh = 0.14;
        private const double DimBack = 0.06, DimBrightLow = 0.80, DimBrightHigh = 1.0;

        private const double NearBeforeLow = 0.15, NearBeforeHigh = 0.40;
        private const double NearAtLow = 0.25, NearAtHigh = 0.60;
        private const double NearGoneLow = 0.12, NearGoneHigh = 0.60, NearGoneShare = 0.25, NearSettle = 0.30;
        private const double NearBackLow = 0.30, NearBackHigh = 0.80;
        private const double Ember = 0.05;
        private const double PulseHighChance = 0.45;
        private const double PulseHighLow = 0.25, PulseHighHigh = 0.60, PulseLowLow = 0.03, PulseLowHigh = 0.12;

        private const double StepLowUpTo = 0.45, StepMediumUpTo = 0.80;
        private const double StepLowLow = 0.03, StepLowHigh = 0.10;
        private const double StepMediumLow = 0.18, StepMediumHigh = 0.38;
        private const double StepHighLow = 0.55, StepHighHigh = 0.90, StepAt = 0.70;

        private const double ExtremeLow = 0.02, ExtremeHigh = 0.07;
        private const double OutChance = 0.06, OutShortestSpan = 0.2, OutShare = 0.6, OutLongest = 0.25;

        /// <summary>Which configuration an episode is in, one for the whole of it.</summary>
        public enum PowerPhase {
            /// <summary>
            /// Rises quickly to a high level, then eases down over the rest of the episode to a faded
            /// end level.
            /// </summary>
            Fade,

            /// <summary>
            /// Eases up to a high level, holds it, then snaps down to the episode's end level.
            /// </summary>
            Drop,

            /// <summary>
            /// Eases up to a moderate peak, then eases down to the episode's end level.
            /// </summary>
            Swell,

            /// <summary>
            /// Settles to a dim level and holds it, snaps to a bright level for a moment, returns to the
            /// dim level, then eases to the episode's end level.
            /// </summary>
            DimHold,

            /// <summary>
            /// Settles to a low level and holds it, goes dark for a moment, then recovers from an ember
            /// glow to the episode's end level.
            /// </summary>
            NearDark,

            /// <summary>Moves smoothly between randomly drawn high and low keys.</summary>
            Pulse,

            /// <summary>Holds a key level, then snaps to the next one.</summary>
            Stepper,

            /// <summary>Follows very dim keys and may go dark for a moment.</summary>
            ExtremeDim,

            /// <summary>Drawn the same way as <see cref="ExtremeDim"/>; reported when the inputs are not finite.</summary>
            Steady
        }

        /// <summary>
        /// The lamp's brightness factor at this moment, in <c>[<see cref="MinLit"/>, 1]</c>, or <c>0</c>
        /// while the lamp is dark. Non-finite inputs give <c>1</c>. Deterministic in
        /// <paramref name="sharedClock"/> and <paramref name="trackPosition"/>.
        /// </summary>
        public static double Level(double sharedClock, double trackPosition) {
            // Checked before Seed, so no non-finite value reaches the hashing.
            if (!SignalLampNoise.Finite(sharedClock, trackPosition)) return 1.0;
            uint seed = SignalLampNoise.Seed(trackPosition);
            PowerPhase phase;
            bool dark;
            double level = MomentAt(seed, sharedClock, out phase, out dark);
            // Returned before wander and shimmer, so a dark lamp gives exactly 0 rather than
            // MinLit.
            if (dark) return 0.0;

            double wander = SignalLampNoise.ValueNoise(seed, LayerWander, sharedClock, WanderRate);
            double shimmer = SignalLampNoise.ValueNoise(seed, LayerShimmer, sharedClock, ShimmerRate);
            // Each noise is mapped to [-1, 1). At wander 0.75 and shimmer 0.25 the multiplier is 1
            // + 0.06 − 0.025 = 1.035.
            level *= 1.0 + Wander * (2.0 * wander - 1.0) + Shimmer * (2.0 * shimmer - 1.0);
            return Math.Min(1.0, Math.Max(MinLit, level));
        }

        /// <summary>
        /// Whether the lamp is dark at this moment; <c>false</c> for non-finite inputs.
        /// </summary>
        public static bool IsDark(double sharedClock, double trackPosition) {
            if (!SignalLampNoise.Finite(sharedClock, trackPosition)) return false;
            PowerPhase phase;
            bool dark;
            MomentAt(SignalLampNoise.Seed(trackPosition), sharedClock, out phase, out dark);
            return dark;
        }

        /// <summary>
        /// Which configuration this lamp is in at this moment; <see cref="PowerPhase.Steady"/> for
        /// non-finite inputs.
        /// </summary>
        public static PowerPhase PhaseAt(double sharedClock, double trackPosition) {
            if (!SignalLampNoise.Finite(sharedClock, trackPosition)) return PowerPhase.Steady;
            PowerPhase phase;
            bool dark;
            MomentAt(SignalLampNoise.Seed(trackPosition), sharedClock, out phase, out dark);
            return phase;
        }

        /// <summary>
        /// The seed <see cref="Level"/> keys its streams on.
        /// </summary>
        public static uint Seed(double trackPosition) {
            return SignalLampNoise.Seed(trackPosition);
        }

        /// <summary>
        /// End is already mapped to its kind's range. A to D are raw draws in [0, 1), and each kind
        /// maps them onto its own ranges.
        /// </summary>
        private struct Episode {
            internal PowerPhase Kind;
            internal double End;
            internal double A, B, C, D;
        }

        private static double Ease(double a, double b, double f) {
            // The clamp lets callers pass fractions outside [0, 1] and get the nearer end level.
            f = Math.Min(1.0, Math.Max(0.0, f));
            return a + (b - a) * (f * f * (3.0 - 2.0 * f));
        }

        /// <summary>
        /// Stays at <paramref name="a"/> until <paramref name="y"/> passes zero, then moves to
        /// <paramref name="b"/> within <see cref="Snap"/> seconds.
        /// </summary>
        private static double SnapTo(double a, double b, double y) {
            if (y <= 0.0) return a;
            // Halfway at 0.025 s past zero, and at b from 0.05 s on.
            return a + (b - a) * Math.Min(1.0, y / Snap);
        }

        /// <summary>
        /// Where grid cell <paramref name="j"/> of a jittered lattice begins.
        /// </summary>
        private static double Boundary(uint seed, uint layer, double j, double cell, double jitter) {
            // The start is pushed forward by up to jitter × cell. With cell 5, jitter 0.8, j = 3
            // and a draw of 0.5, the start is (3 + 0.4) × 5 = 17 s.
            return (j + jitter * SignalLampNoise.Rnd(seed, layer, j, 0)) * cell;
        }

        /// <summary>
        /// The cell of a jittered lattice that holds <paramref name="t"/>, with its bounds.
        /// </summary>
        private static double SpanOf(uint seed, uint layer, double t, double cell, double jitter, out double from, out double to) {
            double j = Math.Floor(t / cell);
            double start = Boundary(seed, layer, j, cell, jitter);
            // A jittered start can fall after t, and then t lies in the cell before. Since the
            // jitter is below 1, that cell's start is always before t.
            if (t < start) {
                from = Boundary(seed, layer, j - 1, cell, jitter);
                to = start;
                return j - 1;
            }
            from = start;
            to = Boundary(seed, layer, j + 1, cell, jitter);
            return j;
        }

        /// <summary>
        /// The episode whose grid cell is <paramref name="j"/>, spanning <paramref name="from"/> to
        /// <paramref name="to"/>.
        /// </summary>
        private static Episode EpisodeOf(uint seed, double j, double from, double to) {
            double span = to - from;
            // A low supply at the start of the episode makes an extreme-dim episode likely.
            double supply = SignalLampNoise.ValueNoise(seed, LayerSupply, from, SupplyRate);
            PowerPhase kind = PowerPhase.ExtremeDim;
            // Sub-keys 1 to 7 each keep one purpose, so the gate, the kind roll, the end level and
            // A to D are separate draws.
            if (!(supply < LowSupply && SignalLampNoise.Rnd(seed, LayerEpisode, j, 2) < LowSupplyDim)) {
                double roll = SignalLampNoise.Rnd(seed, LayerEpisode, j, 1);
                for (int i = 0; i < KindUpTo.Length; i++) {
                    if (roll < KindUpTo[i]) {
                        kind = (PowerPhase)i;
                        break;
                    }
                }
            }
            // Too short for the shape of its kind: drawn as a pulse instead.
            if (span < Shortest[(int)kind]) kind = PowerPhase.Pulse;

            Episode e;
            e.Kind = kind;
            e.End = SignalLampNoise.Lerp(EndLow[(int)kind], EndHigh[(int)kind],
                SignalLampNoise.Rnd(seed, LayerEpisode, j, 3));
            e.A = SignalLampNoise.Rnd(seed, LayerEpisode, j, 4);
            e.B = SignalLampNoise.Rnd(seed, LayerEpisode, j, 5);
            e.C = SignalLampNoise.Rnd(seed, LayerEpisode, j, 6);
            e.D = SignalLampNoise.Rnd(seed, LayerEpisode, j, 7);
            return e;
        }

        /// <summary>
        /// The level key <paramref name="k"/> is drawn to for a phase.
        /// </summary>
        private static double KeyValue(uint seed, PowerPhase kind, double k) {
            double gate = SignalLampNoise.Rnd(seed, LayerKey, k, 1);
            double roll = SignalLampNoise.Rnd(seed, LayerKey, k, 2);
            switch (kind) {
                case PowerPhase.Pulse:
                    return gate < PulseHighChance
                        ? SignalLampNoise.Lerp(PulseHighLow, PulseHighHigh, roll)
                        : SignalLampNoise.Lerp(PulseLowLow, PulseLowHigh, roll);
                case PowerPhase.Stepper:
                    if (gate < StepLowUpTo) return SignalLampNoise.Lerp(StepLowLow, StepLowHigh, roll);
                    return gate < StepMediumUpTo
                        ? SignalLampNoise.Lerp(StepMediumLow, StepMediumHigh, roll)
                        : SignalLampNoise.Lerp(StepHighLow, StepHighHigh, roll);
                default:
                    return SignalLampNoise.Lerp(ExtremeLow, ExtremeHigh, roll);
            }
        }

        private static double MomentAt(uint seed, double t, out PowerPhase kind, out bool dark) {
            double from;
            double to;
            double j = SpanOf(seed, LayerEdge, t, EpisodeCell, EpisodeJitter, out from, out to);
            Episode e = EpisodeOf(seed, j, from, to);

            // The level the episode starts from is the end level of the one before it.
            double entered = EpisodeOf(seed, j - 1, Boundary(seed, LayerEdge, j - 1, EpisodeCell, EpisodeJitter), from).End;

            double span = to - from;
            double u = t - from;           // elapsed within this episode
            double v = e.End;              // where this episode ends
            kind = e.Kind;
            dark = false;
            switch (kind) {
                case PowerPhase.Fade: {
                    double high = SignalLampNoise.Lerp(FadeHighLow, FadeHighHigh, e.A);
                    // Eight percent of the span is the rise: in a 5 s episode the lamp rises for
                    // 0.4 s and fades for 4.6 s. Fade is never shorter than 2.5 s, so the divisor
                    // below is positive.
                    double drop = FadeRise * span;
                    if (u < drop) return Ease(entered, high, u / drop);
                    return Ease(high, v, (u - drop) / (span - drop));
                }
                case PowerPhase.Drop: {
                    double high = SignalLampNoise.Lerp(DropHighLow, DropHighHigh, e.A);
                    // With a span of 6 s and B at 0.5, the drop comes at 0.30 × 6 = 1.8 s after a
                    // 0.54 s rise. SnapTo then holds v once it is past Snap.
                    double at = SignalLampNoise.Lerp(DropAtLow, DropAtHigh, e.B) * span;
                    double rise = DropRise * at;
                    if (u < rise) return Ease(entered, high, u / rise);
                    if (u < at) return high;
                    return SnapTo(high, v, u - at);
                }
                case PowerPhase.Swell: {
                    double peak = SignalLampNoise.Lerp(SwellPeakLow, SwellPeakHigh, e.A);
                    // The rise covers 35 to 65% of the span, so the fall always has the rest.
                    double rise = SignalLampNoise.Lerp(SwellTopLow, SwellTopHigh, e.B) * span;
                    if (u < rise) return Ease(entered, peak, u / rise);
                    return Ease(peak, v, (u - rise) / (span - rise));
                }
                case PowerPhase.DimHold: {
                    double dim = SignalLampNoise.Lerp(DimLowLow, DimLowHigh, e.B);
                    double drop = DimSettle * span;
                    double on = SignalLampNoise.Lerp(DimOnLow, DimOnHigh, e.A) * span;
                    double length = SignalLampNoise.Lerp(DimLengthLow, DimLengthHigh, e.C) * span;
                    double back = DimBack * span;
                    double bright = SignalLampNoise.Lerp(DimBrightLow, DimBrightHigh, e.D);
                    double off = on + length;
                    // The marks stay in order. Drop (10%) comes before on (45 to 70%), and off +
                    // back reaches at most 0.70 + 0.14 + 0.06 = 90% of the span, so the last ease
                    // always has time left.
                    if (u < drop) return Ease(entered, dim, u / drop);
                    if (u < on) return dim;
                    if (u < off) return SnapTo(dim, bright, u - on);
                    if (u < off + back) return Ease(bright, dim, (u - off) / back);
                    return Ease(dim, v, (u - off - back) / (span - off - back));
                }
                case PowerPhase.NearDark: {
                    double near = SignalLampNoise.Lerp(NearBeforeLow, NearBeforeHigh, e.A);
                    double keep = SignalLampNoise.Lerp(NearAtLow, NearAtHigh, e.B) * span;
                    double gone = SignalLampNoise.Lerp(NearGoneLow, NearGoneHigh, e.C);
                    // Capped at a quarter of the span. With keep at most 60%, rest stays at least
                    // 15% of the span. For a 4 s span with B and C at 0.5: keep is 1.7 s, dark
                    // lasts 0.36 s, and rest is 1.94 s.
                    if (gone > NearGoneShare * span) gone = NearGoneShare * span;
                    double settle = NearSettle * keep;
                    double rest = span - keep - gone;
                    double resettle = SignalLampNoise.Lerp(NearBackLow, NearBackHigh, e.D) * rest;
                    if (u < settle) return Ease(entered, near, u / settle);
                    if (u < keep) return near;
                    if (u < keep + gone) { dark = true; return 0.0; }
                    if (u < keep + gone + resettle)
                        return Ease(Ember, v, (u - keep - gone) / resettle);
                    return v;
                }
                case PowerPhase.Pulse:
                case PowerPhase.Stepper:
                case PowerPhase.ExtremeDim:
                case PowerPhase.Steady:
                default: {
                    // A straight path from the entered level to the end level. The weight below
                    // pulls the level towards it near the ends.
                    double line = entered + (v - entered) * (u / span);
                    double toward0, toward1;
                    // Keys sit on their own finer lattice in t, independent of the episode, so one
                    // key cell may straddle an episode boundary.
                    double j2 = SpanOf(seed, LayerKeyEdge, t, KeyCell, KeyJitter, out toward0, out toward1);
                    double span2 = toward1 - toward0;
                    double first = KeyValue(seed, kind, j2);
                    // Key values depend only on seed, kind and index, so for one kind second here
                    // is first of the next key cell and the curve meets it without a jump.
                    double second = KeyValue(seed, kind, j2 + 1);
                    double landing;
                    if (kind == PowerPhase.Pulse) {
                        landing = Ease(first, second, (t - toward0) / span2);
                    } else if (kind == PowerPhase.Stepper) {
                        // The shortest key cell, about 0.07 s, still exceeds Snap, so hold is
                        // never negative. The snap ends by 0.7 × (span2 − Snap) + Snap, before the
                        // cell does, so the next cell starts from the level reached.
                        double hold = StepAt * SignalLampNoise.Rnd(seed, LayerKey, j2, 3) * (span2 - Snap);
                        landing = SnapTo(first, second, (t - toward0) - hold);
                    } else {
                        // A long enough key, clear of the episode's ends, may go dark for a moment at its start.
                        double outFor = System.Math.Min(OutLongest, OutShare * span2);
                        // The dark spell must start at least Edge after the episode starts and end
                        // at least Edge before it ends. It therefore never falls where the edge
                        // weight pulls the level towards the line.
                        bool flicker = span2 >= OutShortestSpan && SignalLampNoise.Rnd(seed, LayerKey, j2, 4) < OutChance
                            && toward0 - from >= Edge && toward0 + outFor <= to - Edge
                            && t - toward0 < outFor;
                        if (flicker) { dark = true; return 0.0; }
                        landing = first + (second - first) * ((t - toward0) / span2);
                    }
                    // Near the episode's ends the level is drawn towards the line between its start and end.
                    double weight = System.Math.Min(1.0, System.Math.Min(u, span - u) / Edge);
                    return line + (landing - line) * weight;
                }
            }
        }
    }
}
