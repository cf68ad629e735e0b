using System;

namespace RouteManager2.SignalManager {
	public static partial class SignalLampFlicker {
		/// <summary>The lamp's behaviour for a failure's flicker severity, 1 (mild) to 3 (heavy); a severity
		/// outside that takes the nearest.</summary>
		static Severity SeverityOf(int severity) {
			return Severities[Math.Max(0, Math.Min(Severities.Length - 1, severity - 1))];
		}
	}
}
