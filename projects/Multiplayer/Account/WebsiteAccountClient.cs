using System.Text;
using Newtonsoft.Json.Linq;

namespace Multiplayer.Account
{
    /// <summary>
    /// The common outcome of a website account request.
    /// </summary>
    public abstract class WebsiteAccountResult
    {
        public WebsiteAccountStatus Status;
        /// <summary>
        /// Never included in ToString.
        /// </summary>
        public string Token;

        /// <summary>Unix seconds.</summary>
        public long ExpiresAtUnix;

        public int UserId;
        public string UserName;
        public string Code;
        public string Error;

        /// <summary>The HTTP status, 0 when nothing answered.</summary>
        public int HttpStatus;

        /// <summary>Never the token itself.</summary>
        public override string ToString()
        {
            // GetType().Name makes each derived outcome print under its own type name.
            // TicketResult's Ticket is not printed either.
            StringBuilder text = new StringBuilder(GetType().Name);
            text.Append(": ").Append(Status);
            // A zero or negative UserId is left out of the text.
            if (UserId > 0)
            {
                text.Append(", account ").Append(UserId);
            }
            if (!string.IsNullOrEmpty(Code))
            {
                text.Append(", code ").Append(Code);
            }
            // A status of 0 prints as "no answer", not as HTTP 0.
            text.Append(HttpStatus > 0 ? ", HTTP " + HttpStatus : ", no answer");
            if (!string.IsNullOrEmpty(Error))
            {
                text.Append(": ").Append(Error);
            }
            return text.ToString();
        }
    }

    /// <summary>
    /// One login's outcome.
    /// </summary>
    public sealed class LoginResult : WebsiteAccountResult
    {
    }

    /// <summary>One account request's outcome.</summary>
    public sealed class AccountResult : WebsiteAccountResult
    {
    }

    /// <summary>
    /// One ticket request's outcome: Ticket is the join ticket, TicketExpiresAtUnix
    /// its expiry and ServerId the server the website bound it to.
    /// </summary>
    public sealed class TicketResult : WebsiteAccountResult
    {
        /// <summary>The join ticket; never logged.</summary>
        public string Ticket;

        /// <summary>Unix seconds (display only; the server is what counts).</summary>
        public long TicketExpiresAtUnix;

        /// <summary>The server the ticket is bound to.</summary>
        public int ServerId;
    }
}
