namespace Multiplayer.Data
{
    /// <summary>The rank of who changes the session's uncoupling authority, lowest first.</summary>
    public enum UncouplingAuthorityRole : byte
    {
        None,
        Moderator,
        Owner
    }

    public enum UncouplingAuthorization : byte
    {
        NotEvaluated,
        Authorized,
        Unauthorized,
        MechanicalError,
        NotRequired
    }
}
