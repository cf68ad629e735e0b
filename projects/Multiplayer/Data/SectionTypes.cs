namespace Multiplayer.Data
{
    /// <summary>Which section of a cut train the player stands in.</summary>
    public enum PlayerSection : byte
    {
        None,
        Front,
        Home,
        Mixed,
        Rear
    }

    /// <summary>Who has the other section of a cut train; Player is the last on the wire.</summary>
    public enum SectionController : byte
    {
        None,
        Held,
        Requested,
        Ai,
        Tfo,
        AiTfo,
        Unable,
        Nobody,
        Player
    }

    /// <summary>The lock on the other section; LockedByAiTfo is the last on the wire.</summary>
    public enum SectionLockState : byte
    {
        None,
        OverrideAuthorized,
        LockedByAiTfo
    }

    /// <summary>One cab of the player's train, by its car.</summary>
    public sealed class PlayerLocationCab
    {
        public int CarKey = -1;
        public bool FacesDown;
        public bool Leading;
        public bool Active;

        public PlayerLocationCab Copy()
        {
            return (PlayerLocationCab)MemberwiseClone();
        }

        public override string ToString()
        {
            return ConsistCars.DescribeKey(CarKey) + (FacesDown ? " down" : " up") + (Leading ? ", leading" : string.Empty) + (Active ? ", active" : string.Empty);
        }
    }
}
