namespace Multiplayer.Account
{
    /// <summary>What the website said of one join ticket. Only Verified admits anybody.</summary>
    public sealed class VerifyResult
    {
        public VerifyOutcome Kind;
        public Multiplayer.Data.JoinRefusal Code;
        /// <summary>The website's own words for a refusal, fit to show the player.</summary>
        public string Reason;
        /// <summary>For the server's log; never a ticket or token.</summary>
        public string Detail;
        /// <summary>The HTTP status, 0 when nothing answered.</summary>
        public int HttpStatus;
        public int AccountId;
        public string UserName;
    }

    /// <summary>The website's answer to the server's readiness check.</summary>
    public sealed class ProbeResult
    {
        public ProbeOutcome Kind;
        public int HttpStatus;
        public int ServerId;
        public string ServerName;
        public int ServerPort;
        public string Detail;

        public override string ToString()
        {
            string status = HttpStatus > 0 ? "HTTP " + HttpStatus : "no answer";
            return string.IsNullOrEmpty(Detail) ? status : status + ": " + Detail;
        }
    }
}
