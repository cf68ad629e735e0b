namespace Multiplayer.Account
{
    /// <summary>The shape of a join ticket the website issues: 64 lowercase hex characters.</summary>
    public static class JoinTicketFormat
    {
        public const int Length = 64;

        public static bool IsWellFormed(string ticket)
        {
            if (ticket == null || ticket.Length != Length) return false;
            foreach (char c in ticket)
            {
                if (!(c >= '0' && c <= '9' || c >= 'a' && c <= 'f')) return false;
            }
            return true;
        }
    }
}
