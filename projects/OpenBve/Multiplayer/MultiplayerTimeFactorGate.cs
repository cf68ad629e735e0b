namespace OpenBve.Multiplayer
{
	/// <summary>Whether time acceleration is withheld on this client. It starts disabled: the
	/// controls must not act online until the dispatcher has reported what is allowed. Without a
	/// connection nothing is withheld.</summary>
	internal static class MultiplayerTimeFactorGate
	{
		internal const string DisabledMessage = "Time acceleration is disabled by the dispatcher";
		internal const string RevokedMessage = "Time acceleration has been disabled by the dispatcher";

		/// <summary>Online, unless the dispatcher has allowed acceleration.</summary>
		internal static bool IsWithheld
		{
			get
			{
				// Offline the gate never withholds, whatever the flag says. The flag only counts
				// while connected.
				return Program.Connection != null && DisabledByDispatcher;
			}
		}

		internal static void Reset()
		{
			// Back to withheld, so the next session waits for the dispatcher's report before
			// acting.
			DisabledByDispatcher = true;
		}

		/// <summary>Disabled by the dispatcher until acceleration is reported as allowed.</summary>
		internal static bool DisabledByDispatcher = true;
	}
}
