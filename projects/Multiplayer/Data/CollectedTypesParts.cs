namespace Multiplayer.Data
{
    /// <summary>A station jump whose answer never came.</summary>
    public class ExpiredStationJump
    {
        public int TrainId;
        public int StationIndex;
        public string StationName;
        public bool AiDriven;
        public int OrderSerial;
        public long HeldMs;
    }

    /// <summary>Why a train could not be loaded: once, and tried again, or never.</summary>
    public enum TrainLoadFailureKind : byte
    {
        FailedToLoad,
        CannotLoad
    }
}
