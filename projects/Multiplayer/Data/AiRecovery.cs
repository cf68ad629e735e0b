/*
 * Results from recovery. A verdict pairs an outcome with a block and detail text, and counts as
 * decided for any outcome other than Recovering or None. AiRecoveryChange is a set of flags
 * reporting what one change did.
 */
namespace Multiplayer.Data
{
    public struct AiRecoveryVerdict
    {
        public AiRecoveryOutcome Outcome;
        public AiRecoveryBlock Block;
        public string Detail;

        public bool Decided { get { return Outcome != AiRecoveryOutcome.Recovering && Outcome != AiRecoveryOutcome.None; } }

        internal static AiRecoveryVerdict Of(AiRecoveryOutcome outcome, AiRecoveryBlock block, string detail)
        {
            // A null detail becomes the empty string, so Detail is never null when built here.
            return new AiRecoveryVerdict { Outcome = outcome, Block = block, Detail = detail ?? string.Empty };
        }
    }

    public sealed class AiRecoveryChange
    {
        public bool Accepted;
        public bool Replaced;
        public bool AlertAcknowledged;
        public string AlertReason;
        public bool Consumed;
        public bool OutcomeChanged;
    }
}
