using System;

namespace RouteManager2.SignalManager {
	/// <summary>The rules and the seeded recipe for false aspects: which classes a signal can show,
	/// which false class it picks, how close to the signal one may run, and the plan itself.</summary>
	public static class SignalFalseAspect {
		/// <summary>
		/// Entry uses the per-signal Window; this constant also bounds backing out in
		/// FalseAspectEncounter.
		/// </summary>
		public const double WindowMetres = 400.0;
		public const double StandingWindowMetres = 100.0;
		/// <summary>Kept in front of a train that is standing still, inclusive.</summary>
		public const double MinDistanceMetres = 10.0;
		/// <summary>Below this a train still counts as standing still for the test's purposes.</summary>
		public const double StandingSpeed = 0.3;
		/// <summary>
		/// ReactionSeconds and BrakeDeceleration make up the stopping distance in EndByDistance.
		/// </summary>
		public const double ReactionSeconds = 2.0;
		public const double BrakeDeceleration = 0.8;
		/// <summary>
		/// These bound the drawn TotalFalseSeconds, and Compress never goes below MinTotalSeconds.
		/// </summary>
		public const double MinTotalSeconds = 2.0;
		public const double MaxTotalSeconds = 15.0;
		public const double MinSpellSeconds = 1.0;
		public const double MinGapSeconds = 1.0;
		public const double MaxGapSeconds = 4.0;
		/// <summary>The shortest approach, in seconds, at which a false aspect is worth starting
		/// at all.</summary>
		public const double MinAvailableSeconds = MinTotalSeconds;
		/// <summary>Left over before the signal is reached when a false aspect is compressed to fit
		/// the time that is there.</summary>
		public const double CompressMarginSeconds = 0.5;
		/// <summary>How long an encounter that began inside the window, without its approach having
		/// been seen, waits before anything may start.</summary>
		public const double SettleSeconds = 5.0;
		/// <summary>The shortest time a standing train is waited for before the false aspect
		/// starts.</summary>
		public const double MinStoppedWait = 2.0;
		/// <summary>The upper end of the range each encounter's own standing wait is drawn
		/// from.</summary>
		public const double MaxStoppedWait = 20.0;
		/// <summary>Bounds of how far into the spare part of the approach -- the time beyond what the
		/// false aspect itself needs -- it is planned to begin.  Drawn once per plan; the lower bound
		/// leaves room clear of the window's entry.</summary>
		public const double MinStartFraction = 0.1;
		public const double MaxStartFraction = 0.9;
		/// <summary>Early enough that the redraw has happened by the time the drawing is due.</summary>
		public const double RedrawLeadSeconds = 0.1;
		/// <summary>How long the last redraw is still owed after the encounter comes to an end, so
		/// that whatever is waiting for the drawing to change sees it changing.</summary>
		public const double RedrawTailSeconds = 1.1;

		/// <summary>
		/// Each layer keys its own draw from the same seed. Changing any number here changes every
		/// plan.
		/// </summary>
		const uint LayerSpells = 41;
		const uint LayerTotal = 42;
		const uint LayerSplit = 43;
		const uint LayerColour = 44;
		const uint LayerStart = 45;
		const uint LayerWait = 46;

		/// <summary>The false aspect one man gets, on one client, at one signal.  Which signal it is
		/// arrives as the section index the client holds, and the ordinal carries the position on the
		/// route, because after passing a signal the very same one can be met once more, further on.
		/// The inputs are mixed in one after another with SignalLampNoise.Mix.  Keyed off the
		/// arming seed, one passing stays one story, and a signal can keep a different false aspect
		/// another day.</summary>
		public static uint EncounterSeed(uint armedSeed, int sectionIndex, int clientId, int ordinal) {
			// The order of mixing matters: swapping two inputs gives a different seed.
			uint mixed = SignalLampNoise.Mix((uint)sectionIndex);
			uint combined = SignalLampNoise.Mix(armedSeed ^ mixed);
			combined = SignalLampNoise.Mix(combined + (uint)clientId);
			return SignalLampNoise.Mix(combined + (uint)ordinal);
		}

		/// <summary>The plan for one encounter -- see EncounterSeed for the inputs.</summary>
		public static FalseAspectPlan Plan(uint armedSeed, int sectionIndex, int clientId, int ordinal) {
			return Plan(EncounterSeed(armedSeed, sectionIndex, clientId, ordinal));
		}

		/// <summary>The fixed recipe for one false-aspect encounter.  A pure function of the seed:
		/// two passings of the same signal show the same false aspect, the same spell lengths, the
		/// same running time.
		/// Spell count: 1 with p 0.45, 2 with 0.35, else 3.  Then the total false seconds, three
		/// weights of 0.5 + draw, two gaps, and one coin each for the colour, for where inside the
		/// approach the running time starts, and for how long a train left standing still there is
		/// waited for.</summary>
		public static FalseAspectPlan Plan(uint seed) {
			// None of the draws below depend on the previous one: each is keyed by its layer and
			// nothing else.  position is fixed at 0.0 for every one of them.
			const double position = 0.0;

			// E.g. a draw of 0.5 gives 2 spells and 0.8 gives 3.
			double spells = SignalLampNoise.Rnd(seed, LayerSpells, position, 0);
			int spellCount = spells < 0.45 ? 1 : spells < 0.8 ? 2 : 3;

			// Grows as draw^1.5: 0.25 gives 2 + 13 * 0.125 = 3.625 s, 0.5 about 6.6 s, 1 gives 15
			// s. The total is at least 2 s, so the drop below can only take 3 spells down to 2,
			// and only when the total is under 3 s.
			double durationDraw = SignalLampNoise.Rnd(seed, LayerTotal, position, 0);
			// Bent towards the shorter end.
			double totalFalseSeconds = MinTotalSeconds + (MaxTotalSeconds - MinTotalSeconds) * durationDraw * Math.Sqrt(durationDraw);

			// Drop spells that cannot each have their minimum length.
			while (spellCount > 1 && totalFalseSeconds < spellCount * MinSpellSeconds) spellCount -= 1;

			// Three weights and two gaps are always drawn whatever the spell count, so the count
			// never shifts other draws and Compress can reuse them.
			double[] weights = new double[3];
			for (uint slot = 0; slot < weights.Length; slot++)
				weights[slot] = 0.5 + SignalLampNoise.Rnd(seed, LayerSplit, 0, slot);

			double[] drawnGaps = new double[2];
			// The gaps share LayerSplit with the weights but use position 1, so they are separate
			// draws.
			for (uint g = 0; g < drawnGaps.Length; g++)
				drawnGaps[g] = SignalLampNoise.Lerp(MinGapSeconds, MaxGapSeconds, SignalLampNoise.Rnd(seed, LayerSplit, 1, g));

			// The colour coin is its own draw.
			double colourDraw = SignalLampNoise.Rnd(seed, LayerColour, position, 0);

			double startFraction = SignalLampNoise.Lerp(MinStartFraction, MaxStartFraction,
				SignalLampNoise.Rnd(seed, LayerStart, position, 0));

			double stoppedWait = SignalLampNoise.Lerp(MinStoppedWait, MaxStoppedWait,
				SignalLampNoise.Rnd(seed, LayerWait, position, 0));

			return new FalseAspectPlan(seed, spellCount, totalFalseSeconds, weights, drawnGaps, colourDraw, startFraction, stoppedWait);
		}

		/// <summary>The same plan, made to fit the time that is actually there to run it in.  The
		/// running time is cut to what is left after CompressMarginSeconds, never below
		/// MinTotalSeconds, and spells are dropped from the end until they and their gaps fit.  The
		/// seed and every draw are kept, so it is the same story told in less time rather than a
		/// differently drawn plan.  Returns the plan itself when nothing has to change.</summary>
		public static FalseAspectPlan Compress(FalseAspectPlan plan, double availableSeconds) {
			// E.g. a plan of 3 spells and 9 s with gaps of 2 and 3 s, given 8 s: room is 7.5 and
			// total 7.5. Both 7.5 + 5 and 7.5 + 2 exceed 7.5, so it drops to one spell of 7.5 s.
			double room = availableSeconds - CompressMarginSeconds;
			double total = Math.Max(MinTotalSeconds, Math.Min(plan.TotalFalseSeconds, room));
			// One spell is always kept.
			int spells = plan.Spells;
			while (spells > 1 && (total < spells * MinSpellSeconds || total + GapsFor(plan, spells) > Math.Max(room, total))) spells--;
			// Plan itself comes back only when room covers the whole drawn total and no spell is
			// dropped.
			if (spells == plan.Spells && total == plan.TotalFalseSeconds) return plan;
			return new FalseAspectPlan(plan.Seed, spells, total, plan.Weights, plan.DrawnGaps, plan.ColourDraw, plan.StartFraction, plan.StoppedWait);
		}

		static double GapsFor(FalseAspectPlan plan, int spells) {
			double total = 0;
			for (int i = 0; i < spells - 1; i++) total += plan.DrawnGaps[i];
			return total;
		}

		/// <summary>The class of a plain aspect number: 0 is red, 1 to 3 caution, 4 and up clear;
		/// a negative number is None.</summary>
		public static FalseAspectClass ClassOfNumber(int number) {
			if (number < 0) return FalseAspectClass.None;
			if (number == 0) return FalseAspectClass.Red;
			if (number < 4) return FalseAspectClass.Caution;
			return FalseAspectClass.Clear;
		}

		/// <summary>The class of the aspect at one index of a fixed-prefix aspect vector.</summary>
		public static FalseAspectClass ClassOf(SectionAspect[] aspects, int index) {
			// A null array or an out-of-range index gives None instead of throwing.
			if (aspects == null || index < 0 || index >= aspects.Length) return FalseAspectClass.None;
			return ClassOfNumber(aspects[index].Number);
		}

		/// <summary>
		/// -1 when the signal has no aspect of that class, and for None.
		/// </summary>
		public static int IndexForClass(SectionAspect[] aspects, FalseAspectClass falseClass) {
			if (aspects == null || aspects.Length == 0) return -1;
			switch (falseClass) {
				case FalseAspectClass.Red: {
					// Lowest number, not first in list order; among equal numbers the first listed.
					int redIndex = 0;
					for (int i = 1; i < aspects.Length; i++) {
						if (aspects[i].Number < aspects[redIndex].Number) redIndex = i;
					}
					// A negative number counts as lowest, and then no red is found even if a 0 is
					// listed: numbers {2, 0, -1} give -1.
					return aspects[redIndex].Number == 0 ? redIndex : -1;
				}
				case FalseAspectClass.Caution:
					// Scanned from the end, so the last listed aspect of the class wins.
					for (int i = aspects.Length - 1; i >= 0; i--)
						if (ClassOfNumber(aspects[i].Number) == FalseAspectClass.Caution) return i;
					return -1;
				case FalseAspectClass.Clear:
					for (int i = aspects.Length - 1; i >= 0; i--)
						if (ClassOfNumber(aspects[i].Number) == FalseAspectClass.Clear) return i;
					return -1;
			}
			return -1;
		}

		public static FalseAspectClasses AvailableClasses(SectionAspect[] aspects) {
			FalseAspectClasses available = FalseAspectClasses.None;
			if (IndexForClass(aspects, FalseAspectClass.Red) >= 0) available |= FalseAspectClasses.Red;
			if (IndexForClass(aspects, FalseAspectClass.Caution) >= 0) available |= FalseAspectClasses.Caution;
			if (IndexForClass(aspects, FalseAspectClass.Clear) >= 0) available |= FalseAspectClasses.Clear;
			return available;
		}

		public static bool Has(FalseAspectClasses available, FalseAspectClass falseClass) {
			switch (falseClass) {
				case FalseAspectClass.Red: return (available & FalseAspectClasses.Red) != 0;
				case FalseAspectClass.Caution: return (available & FalseAspectClasses.Caution) != 0;
				case FalseAspectClass.Clear: return (available & FalseAspectClasses.Clear) != 0;
				default: return false;
			}
		}

		/// <summary>Whether the signal can show at least two classes, so a false aspect is possible
		/// at all.</summary>
		public static bool CanLie(SectionAspect[] aspects) {
			int distinct = 0;
			// Null or empty aspects give no classes, and so false.
			FalseAspectClasses available = AvailableClasses(aspects);
			if ((available & FalseAspectClasses.Red) != 0) distinct++;
			if ((available & FalseAspectClasses.Caution) != 0) distinct++;
			if ((available & FalseAspectClasses.Clear) != 0) distinct++;
			return distinct >= 2;
		}

		/// <summary>The two false classes for a true class, in the order they are tried: from red,
		/// clear then caution (caution first when the draw is 0.7 or more); from caution, red or
		/// clear first by the 0.5 draw; from clear, red then caution (caution first from 0.7).
		/// Empty for any other true class.</summary>
		public static FalseAspectClass[] Preference(FalseAspectClass trueClass, double colourDraw) {
			FalseAspectClass preferred;
			FalseAspectClass other;
			if (!Order(trueClass, colourDraw, out preferred, out other)) return new FalseAspectClass[0];
			return new FalseAspectClass[] { preferred, other };
		}

		/// <summary>The one false aspect to show, or None when no class other than the true one is
		/// legal for this signal.</summary>
		public static FalseAspectClass PickFalse(FalseAspectClass trueClass, double colourDraw, FalseAspectClasses available) {
			FalseAspectClass preferred;
			FalseAspectClass other;
			// The true class never comes back, since Order never names it.
			if (!Order(trueClass, colourDraw, out preferred, out other)) return FalseAspectClass.None;
			if (Has(available, preferred)) return preferred;
			if (Has(available, other)) return other;
			return FalseAspectClass.None;  // only the true class is left on this signal
		}

		/// <summary>
		/// The threshold is 0.7 from clear and red and 0.5 from caution. E.g. a draw of 0.6 from
		/// red tries clear first, then caution.
		/// </summary>
		static bool Order(FalseAspectClass trueClass, double colourDraw, out FalseAspectClass first, out FalseAspectClass second) {
			switch (trueClass) {
				case FalseAspectClass.Clear:
					first = colourDraw < 0.7 ? FalseAspectClass.Red : FalseAspectClass.Caution;
					second = colourDraw < 0.7 ? FalseAspectClass.Caution : FalseAspectClass.Red;
					return true;
				case FalseAspectClass.Caution:
					first = colourDraw < 0.5 ? FalseAspectClass.Red : FalseAspectClass.Clear;
					second = colourDraw < 0.5 ? FalseAspectClass.Clear : FalseAspectClass.Red;
					return true;
				case FalseAspectClass.Red:
					first = colourDraw < 0.7 ? FalseAspectClass.Clear : FalseAspectClass.Caution;
					second = colourDraw < 0.7 ? FalseAspectClass.Caution : FalseAspectClass.Clear;
					return true;
			}
			first = FalseAspectClass.None;
			second = FalseAspectClass.None;
			return false;
		}

		/// <summary>How close to the signal a false aspect may still run, for a train at the given
		/// speed.  A false aspect less restrictive than the true one must end while the train could
		/// still stop: two seconds of reaction plus braking at 0.8 m/s squared.  Any other must end a
		/// second of running short of the signal.  Never less than MinDistanceMetres.</summary>
		public static double EndByDistance(double speed, FalseAspectClass trueClass, FalseAspectClass falseClass) {
			// Negative speeds are treated as standing.
			double trainSpeed = Math.Max(0, speed);
			// Relies on the declared order of FalseAspectClass. At 20 m/s the first branch gives
			// 40 + 400 / 1.6 = 290 m and the second 20 m. At 5 m/s they give 25.6 m and the 10 m
			// floor.
			if (falseClass > trueClass)
				return Math.Max(MinDistanceMetres, trainSpeed * ReactionSeconds + trainSpeed * trainSpeed / (2 * BrakeDeceleration));
			return Math.Max(MinDistanceMetres, trainSpeed * 1.0);
		}

		/// <summary>The window for a signal: WindowMetres, or the distance from the signal behind
		/// it when that is known and shorter.</summary>
		public static double Window(double distanceFromPreviousSignal) {
			// E.g. a previous signal 250 m back gives a 250 m window, and one 600 m back gives
			// 400.
			if (double.IsNaN(distanceFromPreviousSignal) || distanceFromPreviousSignal <= 0) return WindowMetres;
			return Math.Min(WindowMetres, distanceFromPreviousSignal);
		}
	}
}
