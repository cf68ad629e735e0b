/*
 * Builds the player-facing sentences for signal-violation holds. Fixed messages are constants, and
 * methods insert dispatcher names, key names and signal positions into sentences. Who gives the
 * dispatcher phrase used by every builder, and Capitalised raises it at a sentence start. Refusal
 * maps acknowledge outcomes back to the matching constant.
 */
using System.Globalization;

namespace Multiplayer.Data
{
    /// <summary>The messages shown to players about signal violations.</summary>
    public static class SignalViolationText
    {
        public const string ControlName = "Signal Violation Acknowledgment";
        public const string WhereToMap = "in the menu under Customise controls";
        public const string NotMappedTitle = "Signal Violation Acknowledgment Not Mapped";
        public const string NotMappedSubtitle = "ACTION REQUIRED (RECOMMENDED)";
        public const string NotMappedHeading = "Signal Violation Acknowledgment has not been configured.";
        public const string NotMappedBody = "This control is used to acknowledge a signal violation after the dispatcher has granted a reset. Assigning a key or button allows the operator to complete the acknowledgment process and resume operation when permitted.";
        public const string NotMappedBoxCaption = "CONTROL NOT CONFIGURED";
        public const string NotMappedBoxMissing = "No key/button is currently assigned, or the required control entry could not be found.";
        /// <summary>
        /// Ends with "However, " and reads on into NotMappedBoxKeepsAppearing as one sentence.
        /// </summary>
        public const string NotMappedBoxMayContinue = "You may continue and join the server without configuring it. However, ";
        public const string NotMappedBoxKeepsAppearing = "this notification will continue to appear until a valid control is assigned.";
        public const string OpenControlsCaption = "Open Controls";
        public const string OpenControlsSubtitle = "Assign a key or button now (Recommended)";
        public const string BypassCaption = "Bypass for Now";
        public const string BypassSubtitle = "Continue without assigning the control.";
        public const string NotMappedInGame = "Signal Violation Acknowledgment is not mapped. Assign a key in the menu under Customise controls so you can acknowledge a signal violation once a dispatcher permits the reset.";
        public const string Tripped = "Signal violation - emergency brake applied. The train is held until a dispatcher permits the reset.";
        public const string Stopped = "Train held after a signal violation. Waiting for a dispatcher to permit the reset.";
        public const string OperatorReleased = "Signal violation acknowledged - train released.";
        public const string AiStatusPrefix = "Signal violation:";
        public const string BrakeNotSafe = "Put the brake controller in Brake/EMG with power off first.";
        public const string NotPermitted = "A dispatcher has not permitted the reset yet.";
        public const string StillStopping = "The train is still stopping. A dispatcher permits the reset once it stands.";
        public const string NotHeld = "There is no signal violation to acknowledge.";

        /// <summary>
        /// When unmapped, the sentence ends with how to assign the control instead of a key prompt.
        /// Otherwise the key name is added in parentheses only when non-empty. With a null
        /// dispatcher and no key name, the text reads "Reset authorized by a dispatcher. Put the
        /// brake controller in Brake/EMG with power off, then press Signal Violation
        /// Acknowledgment."
        /// </summary>
        public static string Authorized(string dispatcher, string keyName, bool unmapped)
        {
            string text = "Reset authorized by " + Who(dispatcher) + ". Put the brake controller in Brake/EMG with power off";
            if (unmapped)
            {
                return text + ". Signal Violation Acknowledgment is not mapped: assign it in the menu under Customise controls, or ask the dispatcher to acknowledge for you.";
            }
            return text + ", then press Signal Violation Acknowledgment"
                + (string.IsNullOrEmpty(keyName) ? string.Empty : " (" + keyName + ")") + ".";
        }

        public static string OverriddenReleased(string dispatcher)
        {
            // Capitalised only turns the fallback "a dispatcher" into "A dispatcher"; a quoted
            // name is left as it is.
            return Capitalised(Who(dispatcher)) + " acknowledged the signal violation on your behalf - train released.";
        }

        public static string OverriddenPendingSafeBrake(string dispatcher)
        {
            return Capitalised(Who(dispatcher)) + " acknowledged the signal violation on your behalf. Put the brake controller in Brake/EMG with power off to release the train.";
        }

        public static string ReleasedOnSafeBrake(string dispatcher)
        {
            return "Brake controller in Brake/EMG - train released (acknowledged by " + Who(dispatcher) + ").";
        }

        public static string AiReleased(string dispatcher)
        {
            return "Reset authorized by " + Who(dispatcher) + " - the AI acknowledged the signal violation and the train is released.";
        }

        /// <summary>
        /// A NaN or infinite position becomes "a signal". Otherwise the position is rounded to
        /// whole metres with the invariant culture, so 1234.6 gives "the signal at 1235 m".
        /// </summary>
        public static string AiHeld(SignalViolationStage stage, double signalPosition)
        {
            string signal = double.IsNaN(signalPosition) || double.IsInfinity(signalPosition)
                ? "a signal"
                : "the signal at " + signalPosition.ToString("0", CultureInfo.InvariantCulture) + " m";
            switch (stage)
            {
                case SignalViolationStage.EmergencyBraking:
                    return "Signal violation: passed " + signal + " at danger; stopping on the emergency brake, held until a dispatcher permits the reset.";
                case SignalViolationStage.ResetAuthorized:
                // All three stages after permission share the acknowledging message.
                // AwaitingDispatcher and any other stage fall through to the held text.
                case SignalViolationStage.AwaitingOperatorAcknowledgment:
                case SignalViolationStage.AcknowledgedAwaitingSafeBrake:
                    return "Signal violation: reset permitted after passing " + signal + " at danger; the AI is acknowledging.";
                default:
                    return "Signal violation: passed " + signal + " at danger; held on the emergency brake until a dispatcher permits the reset.";
            }
        }

        /// <summary>
        /// Returns null for every outcome that is not a refusal, such as Released or Authorized.
        /// </summary>
        public static string Refusal(SignalViolationOutcome outcome)
        {
            switch (outcome)
            {
                case SignalViolationOutcome.BrakeNotInBrakeOrEmergency:
                    return BrakeNotSafe;
                case SignalViolationOutcome.NotPermitted:
                    return NotPermitted;
                case SignalViolationOutcome.StillStopping:
                    return StillStopping;
                case SignalViolationOutcome.NotHeld:
                    return NotHeld;
                default:
                    return null;
            }
        }

        /// <summary>
        /// A null, empty or whitespace name gives "a dispatcher". Any other name is wrapped in
        /// curly quotes without trimming.
        /// </summary>
        private static string Who(string dispatcher)
        {
            return string.IsNullOrWhiteSpace(dispatcher) ? "a dispatcher" : "“" + dispatcher + "”";
        }

        /// <summary>
        /// Only a leading lowercase 'a' is raised, so in practice only the fallback phrase changes.
        /// An empty string passes through unchanged.
        /// </summary>
        private static string Capitalised(string who)
        {
            return who.Length > 0 && who[0] == 'a' ? "A" + who.Substring(1) : who;
        }
    }
}
