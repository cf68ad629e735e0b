using System;

namespace RouteManager2.SignalManager {
	/// <summary>What one faulty signal lamp is doing at a given moment.</summary>
	public static partial class SignalLampFlicker {
		/// <summary>The dimmest a lit lamp is ever drawn.</summary>
		public const double MinLit = 0.06;
		/// <summary>
		/// These layers are 1 to 5 and SignalFalseAspect's are 41 to 46, so lamp draws and plan
		/// draws never share a layer.
		/// </summary>
		const uint LayerSpell = 1;
		const uint LayerWander = 2;
		const uint LayerShimmer = 3;
		const uint LayerEvent = 4;
		const uint LayerStutter = 5;
		/// <summary>Event cells per second.</summary>
		const double EventRate = 2.0;
		/// <summary>
		/// Must equal 1 / EventRate; MomentAt uses the literal 0.5 as the cell length.
		/// </summary>
		const double EventCell = 0.5;

		/// <summary>Rate of the slow gate that makes events come in spells.</summary>
		const double SpellRate = 0.25;
		/// <summary>Smooth slow texture under ShimmerRate -- the baseline of a healthy lamp</summary>
		const double WanderRate = 2.5;
		const double ShimmerRate = 14.0;
		/// <summary>Length of one on/off slot of a stutter.</summary>
		const double StutterSlot = 0.05;
		const double MaxEventChance = 0.95;
		const double DipShortest = 0.08;
		const double DipLongest = 0.25;
		const double SurgeShortest = 0.06;
		const double SurgeLongest = 0.18;

		public static uint Seed(double trackPosition) {
			return SignalLampNoise.Seed(trackPosition);
		}

		/// <summary>Which event is running at time t, if any.  cell is the half-second cell t falls
		/// in, u how far through the event it is (0..1), and since the seconds into it.</summary>
		static LampEvent MomentAt(uint seed, Severity p, double t, out double cell, out double u, out double since) {
			// E.g. t 12.3 s is cell 24, 0.3 s into it.
			double w = t * EventRate;
			cell = Math.Floor(w);
			u = 0;
			since = 0;
			double span = (w - cell) / EventRate;
			// The gate is read at the cell's start, so the chance is fixed for the whole cell.
			double gate = SignalLampNoise.ValueNoise(seed, LayerSpell, cell / EventRate, SpellRate);
			// E.g. a Chance of 0.5 gives 0.15 with a gate of 0 and 0.85 with a gate of 1. It is
			// never above 0.95.
			double chance = Math.Min(MaxEventChance, p.Chance * (0.3 + 1.4 * gate));
			if (SignalLampNoise.Rnd(seed, LayerEvent, cell, 0) >= chance) return LampEvent.None;

			double kindDraw = SignalLampNoise.Rnd(seed, LayerEvent, cell, 1);
			LampEvent kind = kindDraw < p.DipUpTo ? LampEvent.Dip
				: kindDraw < p.SurgeUpTo ? LampEvent.Surge
				: kindDraw < p.StutterUpTo ? LampEvent.Stutter
				: LampEvent.Blackout;
			double shortest, longest;
			switch (kind) {
				case LampEvent.Dip: shortest = DipShortest; longest = DipLongest; break;
				case LampEvent.Surge: shortest = SurgeShortest; longest = SurgeLongest; break;
				case LampEvent.Stutter: shortest = p.StutterShortest; longest = p.StutterLongest; break;
				default: shortest = p.BlackoutShortest; longest = p.BlackoutLongest; break;
			}
			double length = SignalLampNoise.Lerp(shortest, longest, SignalLampNoise.Rnd(seed, LayerEvent, cell, 2));
			// Places the event so it ends by the end of its cell, with offset running from 0 to
			// 0.5 - length. No event crosses a cell boundary, which is why only t's own cell is
			// examined. This holds while every longest length stays at or below 0.5, as all the
			// table entries do.
			double offset = (0.5 - length) * SignalLampNoise.Rnd(seed, LayerEvent, cell, 3);
			since = span - offset;
			u = since / length;
			// Outside the event's span within the cell the lamp is normal.
			if (u < 0 || u >= 1) return LampEvent.None;
			return kind;
		}

		/// <summary>The stutter's on/off draw for the slot this instant falls in, 0..1.  It stays the
		/// same for a whole StutterSlot.</summary>
		static double StutterDraw(uint seed, double cell, double since) {
			// since / StutterSlot picks the 50 ms slot.
			return SignalLampNoise.Rnd(seed, LayerStutter, cell, SignalLampNoise.Wrap(Math.Floor(since / StutterSlot)));
		}

		/// <param name="sharedClock">timesync based clock</param>
		/// <param name="trackPosition">metres down the route</param>
		/// <returns>the event running at that moment -- dip, surge, stutter or blackout -- or None</returns>
		public static LampEvent EventAt(double sharedClock, double trackPosition, int severity) {
			// Non-finite input means no event. For the same input Level draws full brightness and
			// IsDark reports lit.
			if (!SignalLampNoise.Finite(sharedClock, trackPosition)) return LampEvent.None;
			double cell;
			double u;
			double since;
			return MomentAt(Seed(trackPosition), SeverityOf(severity), sharedClock, out cell, out u, out since);
		}

		/// <summary>The brightness to draw the lamp at: MinLit..1, or 0 while it is dark.</summary>
		/// <param name="sharedClock">SignalLampClock.Shared, so every PC agrees</param>
		/// <param name="trackPosition">metres down the route, this object's own SignalObject.Location</param>
		public static double Level(double sharedClock, double trackPosition, int severity) {
			if (!SignalLampNoise.Finite(sharedClock, trackPosition)) return 1;
			uint seed = Seed(trackPosition);
			Severity p = SeverityOf(severity);

			double since;
			double draw;
			double cell;
			LampEvent running = MomentAt(seed, p, sharedClock, out cell, out draw, out since);
			if (running == LampEvent.Blackout) return 0;  // a blackout is off

			double stutter = 0;
			// A lit stutter slot with a draw equal to StutterDark is drawn at 0.25, and one near 1
			// at nearly 0.7.
			if (running == LampEvent.Stutter) {
				stutter = StutterDraw(seed, cell, since);
				if (stutter < p.StutterDark) return 0;  // the low slot of a stutter is off
			}

			double wander = SignalLampNoise.ValueNoise(seed, LayerWander, sharedClock, WanderRate);
			double jitter = SignalLampNoise.ValueNoise(seed, LayerShimmer, sharedClock, ShimmerRate);
			// E.g. the first severity row with a wander of 0.5 and a jitter of 0.5 gives 0.92 -
			// 0.14 * 0.25 + 0 = 0.885.
			double level = p.Base - p.Wander * wander * wander + p.Shimmer * (2.0 * jitter - 1.0);

			switch (running) {
				case LampEvent.Dip: {
					// Brief, trough-to-crest
					double floor = SignalLampNoise.Lerp(p.DipFloorLow, p.DipFloorHigh, SignalLampNoise.Rnd(seed, LayerEvent, cell, 4));
					// A quarter ramps down, a quarter holds the trough, the last half eases back out.
					double depth = draw < 0.25 ? draw / 0.25 : draw < 0.5 ? 1.0 : 1.0 - (draw - 0.5) / 0.5;
					// E.g. a floor of 0.5 at full depth halves the level.
					level = level * (1.0 - depth * (1.0 - floor));
					break;
				}
				case LampEvent.Surge: {
					// A quick rise towards full brightness, easing back over the rest of the event.
					double shape = draw < 0.2 ? draw / 0.2 : 1.0 - (draw - 0.2) / 0.8;
					// Moves shape's share of the way from the level up to 1.
					level = level + (1d - level) * shape;
					break;
				}
				case LampEvent.Stutter:
					// The stutter replaces the normal level: lit slots sit between 0.25 and 0.7.
					level = 0.25 + 0.45 * (stutter - p.StutterDark) / (1.0 - p.StutterDark);
					break;
			}

			// Only a blackout and the dark stutter slot return 0; everything else is clamped to
			// MinLit..1.
			return Math.Min(1.0, Math.Max(MinLit, level));
		}

		/// <summary>Whether the lamp is dark at this moment -- the same draws Level makes, so the two
		/// never disagree.</summary>
		public static bool IsDark(double sharedClock, double trackPosition, int severity) {
			// Must mirror Level's two dark tests, so change both together.
			if (!SignalLampNoise.Finite(sharedClock, trackPosition)) return false;
			// First of the two, Level's own blackout test.
			uint seed = Seed(trackPosition);
			Severity p = SeverityOf(severity);
			double since;
			double draw;
			double cell;

			LampEvent running = MomentAt(seed, p, sharedClock, out cell, out draw, out since);

			if (running == LampEvent.Blackout) return true;
			// The same comparison Level's early return for a stutter performs.
			return running == LampEvent.Stutter && StutterDraw(seed, cell, since) < p.StutterDark;
		}

		/// <summary>
		/// Rows rise in event chance (0.20, 0.50, 0.85) and fall in base level. DipUpTo, SurgeUpTo
		/// and StutterUpTo are cumulative: in the first row 55% of events are dips, 20% surges, 10%
		/// stutters and 15% blackouts.
		/// </summary>
		static readonly Severity[] Severities = {
			new Severity { Base = 0.92, Wander = 0.14, Shimmer = 0.03,
				Chance = 0.20, DipUpTo = 0.55, SurgeUpTo = 0.75, StutterUpTo = 0.85,
				DipFloorLow = 0.45, DipFloorHigh = 0.70, BlackoutShortest = 0.12, BlackoutLongest = 0.30,
				StutterShortest = 0.20, StutterLongest = 0.35, StutterDark = 0.45},
			new Severity { Base = 0.86, Wander = 0.26, Shimmer = 0.06,
				Chance = 0.50, DipUpTo = 0.40, SurgeUpTo = 0.55, StutterUpTo = 0.80,
				DipFloorLow = 0.30, DipFloorHigh = 0.60, BlackoutShortest = 0.15, BlackoutLongest = 0.40,
				StutterShortest = 0.20, StutterLongest = 0.45, StutterDark = 0.50},
			new Severity { Base = 0.78, Wander = 0.40, Shimmer = 0.10,
				Chance = 0.85, DipUpTo = 0.30, SurgeUpTo = 0.40, StutterUpTo = 0.75,
				DipFloorLow = 0.15, DipFloorHigh = 0.45, BlackoutShortest = 0.20, BlackoutLongest = 0.45,
				StutterShortest = 0.25, StutterLongest = 0.48, StutterDark = 0.60},
		};

		sealed class Severity {
			internal double Base, Wander, Shimmer;
			internal double Chance, DipUpTo, SurgeUpTo, StutterUpTo;
			internal double DipFloorLow, DipFloorHigh;

			/// <summary>Shortest and longest length of a blackout and of a stutter, per
			/// severity.</summary>
			internal double BlackoutShortest, BlackoutLongest;
			internal double StutterShortest, StutterLongest;
			/// <summary>Stutter draws below this are dark.</summary>
			internal double StutterDark;
		}

		/// <summary>The four ways an event can show, most drastic last.</summary>
		public enum LampEvent {
			None = 0,
			Dip,
			Surge,
			Stutter,
			Blackout
		}
	}
}
