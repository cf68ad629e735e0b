namespace Multiplayer.Data
{
    /// <summary>
    /// What happened to a section of a player's train, carried in a section notice's value
    /// (<see cref="ConsistControlKind.Section"/>) to the player it concerns and to the dispatchers.
    /// </summary>
    public enum SectionEvent : byte
    {
        Reset = 0,
        Split = 1,
        TransferRefused = 2,
        TransferAccepted = 3,
        Transferred = 4,
        TransferFailed = 5,
        OverrideGiven = 6,
        OverrideLapsed = 7,
        OverrideRevokedNotified = 8,
        Locked = 9,
        Unlocked = 10,
        SectionResetNotified = 11
    }
}
