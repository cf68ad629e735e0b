namespace Multiplayer.Data
{
    /// <summary>A left player's train: waiting for the player's decision, kept for the AI, or gone.</summary>
    public enum HeldTrainState : byte
    {
        Awaiting,
        Kept,
        Disposed
    }

    public enum DetachedConsistStatus : byte
    {
        None,
        Unassigned,
        AiTakeoverRequested,
        TfoTakeoverRequested,
        TakeoverPending,
        AiControlled,
        TfoControlled,
        TakeoverDenied,
        UnableToProceed,
        MovedTogether,
        Stopped,
        LocallyHeldAi
    }

    /// <summary>Whose control a taken-over train runs under: AI, TFO, or AI-TFO.</summary>
    public enum TakeoverMode : byte
    {
        None,
        Ai,
        Tfo,
        AiTfo,
        SomewhereSecured,
        TakeOver,
        Arrival,
        Automatic,
        Cancel,
        Permission,
        Signal,
        UntilRequested
    }
}
