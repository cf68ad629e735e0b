namespace RouteManager2.SignalManager {
	/// <summary>The fixed recipe for one false-aspect encounter: how long the false aspect runs,
	/// how long each spell lasts, the one coin for which colour it is when a choice exists,
	/// where inside the approach it begins, and how long a train standing still at the window
	/// is waited for before it begins anyway.</summary>
	/// <remarks>A plan depends only on its seed, which is what keeps two passings of the same
	/// signal visibly the same.</remarks>
	public sealed class FalseAspectPlan {
		public readonly uint Seed;
		public readonly int Spells;
		public readonly double[] SpellSeconds;
		public readonly double[] GapSeconds;
		/// <summary>Total time of the Spells spells after they have been scaled to fit, at least
		/// two seconds.  DurationSeconds is TotalFalseSeconds plus the gaps, so the false aspect
		/// runs for exactly that long.</summary>
		public readonly double TotalFalseSeconds;
		/// <summary>Which colour the false aspect settles on when the rules still leave a choice.
		/// 0..1, drawn once -- one man's test is one colour, not one per passing.</summary>
		public readonly double ColourDraw;
		/// <summary>How far into the spare part of the approach the false aspect begins, 0.1..0.9,
		/// drawn on its own coin so it is independent of ColourDraw.</summary>
		public readonly double StartFraction;
		/// <summary>How long, in seconds, a train standing still inside the standing window is
		/// waited for before the false aspect starts anyway.</summary>
		public readonly double StoppedWait;

		// Inert draws, kept so that a plan can be re-derived for a new approach size without asking
		// the seed again -- the seed and these are everything that made this plan.
		internal readonly double[] Weights;
		internal readonly double[] DrawnGaps;

		/// <summary>
		/// weights needs at least spells entries and drawnGaps at least spells - 1. A spells value
		/// below 1 fails on the gap array, and totalFalseSeconds below spells * MinSpellSeconds
		/// makes the shared space negative. Both arrays are kept by reference, and a compressed
		/// plan shares them with the plan it came from.
		/// </summary>
		internal FalseAspectPlan(uint seed, int spells, double totalFalseSeconds, double[] weights,
			double[] drawnGaps, double colourDraw, double startFraction, double stoppedWait) {
			Seed = seed;
			Spells = spells;
			TotalFalseSeconds = totalFalseSeconds;
			Weights = weights;
			DrawnGaps = drawnGaps;
			ColourDraw = colourDraw;
			StartFraction = startFraction;
			StoppedWait = stoppedWait;

			SpellSeconds = new double[spells];
			double sum = 0;
			for (int i = 0; i < spells; i++) sum += weights[i];
			// Each spell gets MinSpellSeconds plus its weight's share of the rest. E.g. a total of
			// 6 s, 3 spells and weights 1.0, 0.5, 1.5 leave a space of 3, giving 2.0, 1.5 and 2.5
			// s.
			double spaceForWeights = totalFalseSeconds - spells * SignalFalseAspect.MinSpellSeconds;
			for (int i = 0; i < spells; i++)
				SpellSeconds[i] = SignalFalseAspect.MinSpellSeconds + spaceForWeights * weights[i] / sum;

			// Only the first spells - 1 drawn gaps are used.
			GapSeconds = new double[spells - 1];
			for (int i = 0; i < spells - 1; i++) GapSeconds[i] = drawnGaps[i];
		}

		/// <summary>Seconds the whole false aspect lasts once it has begun, gaps included.</summary>
		public double DurationSeconds {
			// Recomputed on every read. E.g. spells of 2.0, 1.5 and 2.5 with gaps of 1.2 and 3.0
			// give 10.2 s.
			get {
				double total = TotalFalseSeconds;
				for (int i = 0; i < GapSeconds.Length; i++) total += GapSeconds[i];
				return total;
			}
		}

		/// <summary>Which spell is showing after t seconds of the running plan -- an index into
		/// SpellSeconds -- or -1 inside a gap, before it, or after it.</summary>
		public int SpellAt(double t) {
			// With the example above, t 2.5 falls 0.5 s into the first gap and gives -1, and t 3.5
			// gives spell 1.
			if (t < 0) return -1;
			for (int i = 0; i < Spells; i++) {
				if (t < SpellSeconds[i]) return i;
				t -= SpellSeconds[i];
				if (i < GapSeconds.Length) {
					if (t < GapSeconds[i]) return -1;
					t -= GapSeconds[i];
				}
			}
			return -1;
		}
	}
}
