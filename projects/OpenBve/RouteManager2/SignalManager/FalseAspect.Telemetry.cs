namespace RouteManager2.SignalManager {
	/// <summary>One false spell has replaced a signal's true stored aspect.</summary>
	public sealed class FalseAspectShown {
		/// <summary>The authored plan that produced this spell.</summary>
		public FalseAspectPlan Plan;
		/// <summary>The stopping driver's remaining distance when shown (m).</summary>
		public double DistanceM;
		/// <summary>The stopping driver's speed when shown (m/s).</summary>
		public double SpeedMs;
		/// <summary>The aspect the signal genuinely held.</summary>
		public FalseAspectClass TrueClass;
		/// <summary>The class now being shown.</summary>
		public FalseAspectClass FalseClass;
	}

	/// <summary>
	/// The false epoch has ended; the true aspect has been restored.
	/// </summary>
	public sealed class FalseAspectEnded {
		/// <summary>Why it ended.</summary>
		public FalseAspectEndReason Reason;
		/// <summary>Spells shown this epoch.</summary>
		public int Spells;
		/// <summary>Seconds spent showing a false aspect this epoch.</summary>
		public double FalseSeconds;
		/// <summary>The distinct classes shown this epoch.</summary>
		public FalseAspectClass[] FalseClasses;
		/// <summary>The aspect it was before this epoch.</summary>
		public FalseAspectClass TrueClass;
		/// <summary>The train's remaining distance at this moment (m).</summary>
		public double DistanceM;
		/// <summary>The train's speed at this moment.</summary>
		public double SpeedMs;
	}
}
