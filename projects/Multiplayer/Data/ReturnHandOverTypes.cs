namespace Multiplayer.Data
{
    /// <summary>What a train handed back does next.</summary>
    public enum ReturnHandOverStep : byte
    {
        RunToStation,
        DrawForward,
        StopHere,
        StandHere,
        SecureHere,
        Away
    }

    /// <summary>Why a train handed back is secured where it is.</summary>
    public enum ReturnHandOverReason : byte
    {
        None,
        NoStationLeft,
        Halted
    }
}
