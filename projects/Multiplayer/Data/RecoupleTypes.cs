namespace Multiplayer.Data
{
    /// <summary>The steps of a Recouple Train, in the order it works them; the active ones run from
    /// AwaitingAuthorization to HandingOver. RecoupleRules compares them: a step goes in its place.</summary>
    public enum RecoupleStatus : byte
    {
        AwaitingAuthorization,
        Approaching,
        Holding,
        FinalApproach,
        SafetyStop,
        ValidatingConsist,
        AwaitingAdapter,
        InstallingAdapter,
        UnlockingAdapter,
        PreparingCoupling,
        OpeningValves,
        Aligning,
        CreepingToContact,
        Connected,
        BrakeValidation,
        TugTest,
        Verification,
        Verified,
        MirroringRelease,
        HandingOver,
        Completed,
        Denied,
        Failed,
        StuckFailsafe,
        Cancelled
    }

    public enum RecoupleTargetKind : byte
    {
        NotFound,
        Player,
        Driven,
        Standing
    }

    public enum RecoupleConditionKind : byte
    {
        CompatibleModels,
        TargetSecured,
        Alignment,
        Couplers,
        EndValves,
        StoppingDistance,
        ClearTrack
    }

    public enum RecoupleConditionState : byte
    {
        NotMet,
        Met
    }

    public enum RecoupleSignalPermission : byte
    {
        None
    }

    /// <summary>Who has the joined train after: AI (Continue), TFO, AI-TFO, Hold, or a player.</summary>
    public enum RecouplePostControl : byte
    {
        None,
        Continue,
        Tfo,
        AiTfo,
        Hold,
        Player,
        Ai,
        TfoArrival
    }

    /// <summary>The cab the joined train is driven from: the one the rules choose, or the one selected.</summary>
    public enum RecouplePostCab : byte
    {
        Automatic,
        Selected
    }

    public enum RecoupleAdapterApproval : byte
    {
        None,
        Approved
    }

    /// <summary>What a dispatcher's command does to a Recouple Train.</summary>
    public enum RecoupleAction : byte
    {
        Authorize,
        Deny,
        Cancel,
        Assign,
        AuthorizeAdapter,
        AuthorizeBypass,
        Settings
    }
}
