namespace OpenBve.Multiplayer
{
    /// <summary>Whether AI Mode may be engaged this session. It starts allowed, until the dispatcher
    /// disables it.</summary>
    internal static class MultiplayerAiGate
    {
        internal static bool DisabledByDispatcher;
        internal const string DisabledMessage = "AI Mode is disabled by the dispatcher";

        internal static void Reset()
        {
            // Restores the allowed state, so a new session does not inherit an earlier ban.
            DisabledByDispatcher = false;
        }
    }
}
