namespace Multiplayer.Data
{
    /// <summary>What a look at a train's signal section found.</summary>
    public enum SignalPassVerdict : byte
    {
        None,
        PassedAtDanger,
        PassedOnAuthority,
        RanOn
    }

    /// <summary>What a step of a signal violation's reset did.</summary>
    public enum SignalViolationOutcome : byte
    {
        Unchanged,
        Tripped,
        Resumed,
        Stopped,
        BrakeSafe,
        BrakeNotSafe,
        BrakeNotInBrakeOrEmergency,
        NotHeld,
        StillStopping,
        Authorized,
        AlreadyPermitted,
        NotPermitted,
        AlreadyAcknowledged,
        AcknowledgedPendingSafeBrake,
        Released,
        BrakeDemand,
        Held
    }

    /// <summary>Who released a signal violation's hold.</summary>
    public enum SignalViolationReleaser : byte
    {
        None,
        Operator,
        Ai,
        Override
    }

    /// <summary>What the server decides about a signal showing a condition its schedule cannot explain.</summary>
    public enum UnknownSignalVerdict : byte
    {
        Proceed,
        StopShort,
        StopShortAndReport,
        ReportIfLong,
        MeansStopInactiveProtection
    }

    /// <summary>What is known of a signal for <see cref="UnknownSignalRule"/>.</summary>
    public struct UnknownSignalFacts
    {
        public bool LampDark;
        public bool LampRed;
        public bool EnforcedDanger;
        public bool FailureHoldsBlock;
        public bool ProtectionActive;
        public bool DispatcherRed;
        public bool DispatcherLocked;
        public bool ExtendedRed;
        public bool Occupied;
        public bool DepartureHold;
    }

    /// <summary>Whether a separation hold is braking a train or holding it stopped.</summary>
    public enum SeparationHoldState : byte
    {
        None,
        Braking,
        Stopped
    }
}
