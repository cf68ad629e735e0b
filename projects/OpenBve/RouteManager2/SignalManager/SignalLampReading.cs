namespace RouteManager2.SignalManager {
	/// <summary>What one signal's lamp shows at a moment, read from the section and the lamp clocks:
	/// the aspect drawn and the steady one under it, and the failure, reset and dark states behind them.</summary>
	public struct SignalLampReading {
		/// <summary>How strongly the lamp shines, 0 when dark.</summary>
		public double Lamp;
		public int Drawn;
		public int Steady;
		public bool Protection;
		public int Effect;
		public bool LampOnly;
		public bool Dark;
		public bool Resetting;
		public bool ResetInProgress;
		public double ResetT;
		public SignalResetSequence.Phase ResetPhase;
		public double ResetLevel;
		/// <summary>Whether a false aspect is set on the signal.</summary>
		public bool Armed;

		/// <summary>Everything but the levels, so a reading that changes only in brightness is the same.</summary>
		public string Key {
			get { return Drawn + "/" + Steady + "/" + Effect + (LampOnly ? "L" : "") + (Dark ? "D" : "") + (Protection ? "P" : "") + (Armed ? "A" : "") + (Resetting ? "R" + ResetPhase : ""); }
		}

		/// <summary>Whether the lamp is anything but plainly lit: failed, resetting or put out.</summary>
		public static bool Watched(Section section) {
			return section.FailureEffect != 0 || section.ResetInProgress || section.DispatcherDark;
		}

		public static SignalLampReading Read(Section section, double routeSeconds, double sharedSeconds, double flashSeconds) {
			SignalLampReading r = new SignalLampReading {
				Steady = section.SteadyDisplayAspectIndex(routeSeconds),
				Drawn = section.DisplayAspectIndex(routeSeconds, sharedSeconds, flashSeconds),
				Protection = section.DispatcherBlockProtection,
				Effect = section.FailureEffect,
				LampOnly = section.FailureLampOnly,
				Resetting = section.ResetRunning(sharedSeconds),
				ResetInProgress = section.ResetInProgress,
				ResetT = section.ResetT(sharedSeconds),
				Armed = section.FalseAspectSeed != 0
			};
			if (r.Resetting) {
				r.ResetPhase = SignalResetSequence.PhaseAt(r.ResetT, section.ResetDurationSeconds);
				r.ResetLevel = SignalResetSequence.Level(r.ResetT, section.ResetDurationSeconds, section.ResetLamps);
			}
			r.Dark = section.DispatcherDark || r.Drawn < 0;
			r.Lamp = r.Dark ? 0.0 : r.Resetting ? r.ResetLevel : section.FailureFlickerSeverity > 0 ? SignalLampFlicker.Level(sharedSeconds, section.TrackPosition, section.FailureFlickerSeverity) : r.LampOnly ? SignalLampPower.Level(sharedSeconds, section.TrackPosition) : 1.0;
			return r;
		}
	}
}
