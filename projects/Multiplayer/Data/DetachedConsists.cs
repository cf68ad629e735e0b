namespace Multiplayer.Data
{
    /// <summary>Vocabulary shared by the server and the client for detached consists</summary>
    public static class DetachedConsists
    {
        public static string StatusText(DetachedConsistStatus status)
        {
            switch (status)
            {
                case DetachedConsistStatus.Unassigned:
                    return "Detached — Unassigned";
                case DetachedConsistStatus.AiTakeoverRequested:
                    return "AI Takeover Requested";
                case DetachedConsistStatus.TfoTakeoverRequested:
                    return "TFO Takeover Requested";
                case DetachedConsistStatus.TakeoverPending:
                    return "Takeover Pending";
                case DetachedConsistStatus.AiControlled:
                    return "AI Controlled";
                case DetachedConsistStatus.TfoControlled:
                    return "TFO Controlled";
                case DetachedConsistStatus.TakeoverDenied:
                    return "Takeover Denied";
                case DetachedConsistStatus.UnableToProceed:
                    return "Unable to Proceed";
                // An unlisted status shows as empty text.
                default:
                    return string.Empty;
            }
        }

        /// <summary>The status line of a remote train in the train list. An AI-TFO takeover is phrased for
        /// its mode while it is wanted or obtained; every other state reads the same for either mode.</summary>
        public static string StatusText(DetachedConsistStatus status, TakeoverMode mode)
        {
            // Only these two states read differently for an AI-TFO takeover. The rest fall through
            // to the common wording.
            if (mode == TakeoverMode.AiTfo)
            {
                if (status == DetachedConsistStatus.AiTakeoverRequested) return "AI-TFO Takeover Requested";
                if (status == DetachedConsistStatus.AiControlled) return "AI-TFO Controlled";
            }
            return StatusText(status);
        }

        /// <summary>Whether a detached train stands in a state where it is neither under control nor
        /// about to be taken over.</summary>
        public static bool StandsSecured(DetachedConsistStatus status)
        {
            // A requested takeover still counts as standing secured, since nobody controls the
            // train yet. Pending and both controlled states are excluded.
            return status == DetachedConsistStatus.Unassigned
                || status == DetachedConsistStatus.AiTakeoverRequested
                || status == DetachedConsistStatus.TfoTakeoverRequested
                || status == DetachedConsistStatus.TakeoverDenied
                || status == DetachedConsistStatus.UnableToProceed;
        }
    }
}
