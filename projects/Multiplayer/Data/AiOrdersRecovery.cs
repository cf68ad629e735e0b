/*
 * Takes in what the train reports about the last recovery instruction. The consumed serial is
 * clamped as elsewhere; then, once the latest recovery is consumed, its outcome, block and detail
 * are taken.
 */
using System;
using System.Linq;

namespace Multiplayer.Data {
    public sealed partial class AiOrdersBook {
        /// <summary>
        /// What the train has done with the last recovery instruction: consumed, and with which outcome, block and detail.
        /// </summary>
        private static bool ApplyRecoveryStatus(AiOrdersData current, AiStatusData status, AiRecoveryChange change) {
            bool changed = false;
            int consumed = Math.Min(Math.Max(current.RecoveryConsumedSerial, status.RecoveryConsumedSerial), current.RecoverySerial);
            if (consumed != current.RecoveryConsumedSerial) {
                current.RecoveryConsumedSerial = consumed;
                change.Consumed = true;
                changed = true;
            }
            // Outcomes count only for the latest recovery.
            if (current.RecoverySerial <= 0 || status.RecoveryConsumedSerial != current.RecoverySerial) return changed;
            AiRecoveryOutcome outcome = status.RecoveryOutcome;
            if (outcome == AiRecoveryOutcome.None || !Enum.IsDefined(typeof(AiRecoveryOutcome), outcome)) return changed;
            AiRecoveryBlock block = Enum.IsDefined(typeof(AiRecoveryBlock), status.RecoveryBlock) ? status.RecoveryBlock : AiRecoveryBlock.AiError;
            string detail = AiRecovery.Clip(status.RecoveryDetail);
            // An identical report changes nothing; an undefined block has already become AiError.
            if (outcome == current.RecoveryOutcome && block == current.RecoveryBlock && detail == (current.RecoveryDetail ?? string.Empty)) return changed;
            current.RecoveryOutcome = outcome;
            current.RecoveryBlock = block;
            current.RecoveryDetail = detail;
            change.OutcomeChanged = true;
            return true;
        }
    }
}
