/*
 * Models the hold on a train after a signal violation as a stage machine. Trip, or Resume at a
 * given stage, starts the hold. Update moves it on from speed and brake readings, and Permit
 * records the dispatcher's permission. The acknowledge and override calls end the hold through
 * Release. The usual path is EmergencyBraking, then AwaitingDispatcher once stopped, then
 * ResetAuthorized or AwaitingOperatorAcknowledgment depending on the brake, then released.
 * IsSafeBrake and FullServiceNotch can compute the brakeSafe flag from controller notches. Reset
 * clears every field at once.
 */
using System;

namespace Multiplayer.Data
{
    /// <summary>The hold placed on a train after a signal violation, and the steps that release it.</summary>
    public sealed class SignalViolationReset
    {
        /// <summary>
        /// Compared against the absolute speed, so a speed of -0.03 also counts as stopped.
        /// </summary>
        public const double StoppedSpeed = 0.05;
        /// <summary>
        /// An air brake counts as safe only at exactly this notch, not above it.
        /// </summary>
        public const int AirBrakeService = 2;

        public SignalViolationStage Stage { get; private set; }

        public bool Held
        {
            get { return Stage != SignalViolationStage.None; }
        }

        public string PermittedBy { get; private set; }

        public string OverriddenBy { get; private set; }

        public SignalViolationReleaser ReleasedBy { get; private set; }

        /// <summary>
        /// A second trip while held changes nothing, so braking is not restarted and an existing
        /// PermittedBy is kept.
        /// </summary>
        public SignalViolationOutcome Trip()
        {
            if (Held) return SignalViolationOutcome.Unchanged;
            Stage = SignalViolationStage.EmergencyBraking;
            PermittedBy = null;
            OverriddenBy = null;
            ReleasedBy = SignalViolationReleaser.None;
            return SignalViolationOutcome.Tripped;
        }

        /// <summary>
        /// Refused while held or when given None. A stage whose value lies outside EmergencyBraking
        /// to AcknowledgedAwaitingSafeBrake is replaced by AwaitingDispatcher.
        /// </summary>
        public SignalViolationOutcome Resume(SignalViolationStage stage)
        {
            if (Held || stage == SignalViolationStage.None) return SignalViolationOutcome.Unchanged;
            Stage = stage >= SignalViolationStage.EmergencyBraking && stage <= SignalViolationStage.AcknowledgedAwaitingSafeBrake
                ? stage
                : SignalViolationStage.AwaitingDispatcher;
            PermittedBy = null;
            OverriddenBy = null;
            ReleasedBy = SignalViolationReleaser.None;
            return SignalViolationOutcome.Resumed;
        }

        /// <summary>
        /// AwaitingDispatcher and None are never moved here; only Permit or Reset leaves
        /// AwaitingDispatcher. The two post-permission stages swap back and forth as brakeSafe
        /// changes from call to call.
        /// </summary>
        public SignalViolationOutcome Update(double speed, bool brakeSafe)
        {
            switch (Stage)
            {
                case SignalViolationStage.EmergencyBraking:
                    if (Math.Abs(speed) <= StoppedSpeed)
                    {
                        Stage = SignalViolationStage.AwaitingDispatcher;
                        return SignalViolationOutcome.Stopped;
                    }
                    return SignalViolationOutcome.Unchanged;

                case SignalViolationStage.ResetAuthorized:
                    if (brakeSafe)
                    {
                        Stage = SignalViolationStage.AwaitingOperatorAcknowledgment;
                        return SignalViolationOutcome.BrakeSafe;
                    }
                    return SignalViolationOutcome.Unchanged;

                case SignalViolationStage.AwaitingOperatorAcknowledgment:
                    if (!brakeSafe)
                    {
                        Stage = SignalViolationStage.ResetAuthorized;
                        return SignalViolationOutcome.BrakeNotSafe;
                    }
                    return SignalViolationOutcome.Unchanged;

                case SignalViolationStage.AcknowledgedAwaitingSafeBrake:
                    // After a dispatcher override, the release happens on the first update that
                    // reports a safe brake.
                    return brakeSafe ? Release(SignalViolationReleaser.Override) : SignalViolationOutcome.Unchanged;

                default:
                    return SignalViolationOutcome.Unchanged;
            }
        }

        /// <summary>
        /// Permission is taken only in AwaitingDispatcher. Later stages answer AlreadyPermitted and
        /// keep the first PermittedBy. The next stage depends on whether the brake is safe at that
        /// moment.
        /// </summary>
        public SignalViolationOutcome Permit(string dispatcher, bool brakeSafe)
        {
            switch (Stage)
            {
                case SignalViolationStage.None:
                    return SignalViolationOutcome.NotHeld;
                case SignalViolationStage.EmergencyBraking:
                    return SignalViolationOutcome.StillStopping;
                case SignalViolationStage.AwaitingDispatcher:
                    PermittedBy = dispatcher;
                    Stage = brakeSafe ? SignalViolationStage.AwaitingOperatorAcknowledgment : SignalViolationStage.ResetAuthorized;
                    return SignalViolationOutcome.Authorized;
                default:
                    return SignalViolationOutcome.AlreadyPermitted;
            }
        }

        public SignalViolationOutcome OperatorAcknowledge(bool brakeSafe)
        {
            return Acknowledge(SignalViolationReleaser.Operator, brakeSafe);
        }

        public SignalViolationOutcome AiAcknowledge(bool brakeSafe)
        {
            return Acknowledge(SignalViolationReleaser.Ai, brakeSafe);
        }

        /// <summary>
        /// Accepted only after permission. With a safe brake, the train is released at once as
        /// Override. Otherwise the stage waits for Update to see a safe brake. A second override at
        /// that stage is refused, and the first OverriddenBy is kept.
        /// </summary>
        public SignalViolationOutcome Override(string dispatcher, bool brakeSafe)
        {
            switch (Stage)
            {
                case SignalViolationStage.None:
                    return SignalViolationOutcome.NotHeld;
                case SignalViolationStage.EmergencyBraking:
                    return SignalViolationOutcome.StillStopping;
                case SignalViolationStage.AwaitingDispatcher:
                    return SignalViolationOutcome.NotPermitted;
                case SignalViolationStage.AcknowledgedAwaitingSafeBrake:
                    return SignalViolationOutcome.AlreadyAcknowledged;
                default:
                    OverriddenBy = dispatcher;
                    if (brakeSafe) return Release(SignalViolationReleaser.Override);
                    Stage = SignalViolationStage.AcknowledgedAwaitingSafeBrake;
                    return SignalViolationOutcome.AcknowledgedPendingSafeBrake;
            }
        }

        /// <summary>
        /// Unlike Release, this also clears PermittedBy, OverriddenBy and ReleasedBy, and it works
        /// from any stage.
        /// </summary>
        public void Reset()
        {
            Stage = SignalViolationStage.None;
            PermittedBy = null;
            OverriddenBy = null;
            ReleasedBy = SignalViolationReleaser.None;
        }

        /// <summary>
        /// Any power notch fails, and emergency passes whatever the brake notch is. Otherwise the
        /// brake must be at or past full service, and a full-service notch of 0 or less never
        /// passes. For example, notch 5 with full service 4 gives true.
        /// </summary>
        public static bool IsSafeBrake(int powerNotch, bool emergency, int brakeNotch, bool airBrake, int brakeFullServiceNotch)
        {
            if (powerNotch != 0) return false;
            if (emergency) return true;
            if (airBrake) return brakeNotch == AirBrakeService;
            return brakeFullServiceNotch > 0 && brakeNotch >= brakeFullServiceNotch;
        }

        /// <summary>
        /// Takes the lower notch: (8, 6) gives 6.
        /// </summary>
        public static int FullServiceNotch(int maximumNotch, int maximumDriverNotch)
        {
            return Math.Min(maximumNotch, maximumDriverNotch);
        }

        /// <summary>
        /// Brake safety is checked here from the flag passed in, so ResetAuthorized can be released
        /// directly without Update moving it on first. From AcknowledgedAwaitingSafeBrake, the
        /// release is recorded as Override, whoever acknowledges.
        /// </summary>
        private SignalViolationOutcome Acknowledge(SignalViolationReleaser by, bool brakeSafe)
        {
            switch (Stage)
            {
                case SignalViolationStage.None:
                    return SignalViolationOutcome.NotHeld;
                case SignalViolationStage.EmergencyBraking:
                    return SignalViolationOutcome.StillStopping;
                case SignalViolationStage.AwaitingDispatcher:
                    return SignalViolationOutcome.NotPermitted;
                default:
                    if (!brakeSafe) return SignalViolationOutcome.BrakeNotInBrakeOrEmergency;
                    return Release(Stage == SignalViolationStage.AcknowledgedAwaitingSafeBrake ? SignalViolationReleaser.Override : by);
            }
        }

        /// <summary>
        /// PermittedBy and OverriddenBy stay readable after release until the next Trip, Resume or
        /// Reset.
        /// </summary>
        private SignalViolationOutcome Release(SignalViolationReleaser by)
        {
            Stage = SignalViolationStage.None;
            ReleasedBy = by;
            return SignalViolationOutcome.Released;
        }
    }
}
