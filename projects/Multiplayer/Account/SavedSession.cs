using System;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Multiplayer.Account
{
    /// <summary>
    /// A stored login session.
    ///
    /// The stored form is a DPAPI protection of the token, its expiry and the
    /// account under a program-specific entropy, base64-wrapped so it is one line
    /// of text. Decryption is per profile: data copied to another Windows account
    /// or machine fails its integrity check and is treated as no session. An entry
    /// whose expiry has passed is dropped on reading.
    /// </summary>
    public sealed class SavedSession
    {
        /// <summary>The payload's own version, checked on unprotect.</summary>
        private const int PayloadVersion = 1;

        /// <summary>
        /// The mixed-in secret DPAPI protects under: another program cannot decrypt
        /// the data even under the same Windows account.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("OBND-MP-SESSION-v1");

        /// <summary>
        /// Held as a plain string. ToString reports only whether it is present.
        /// </summary>
        public string Token;

        /// <summary>Unix seconds (display only; the server is what counts).</summary>
        public long ExpiresAtUnix;

        public int UserId;
        public string UserName;

        /// <summary>
        /// True when sessions can be protected and decrypted at all (Windows only).
        /// </summary>
        public static bool IsProtectionSupported
        {
            get { return TokenProtector.IsSupported; }
        }

        /// <summary>
        /// Protects the session as one line of text.
        /// Throws when protection is unavailable (not Windows) or the session
        /// carries no token; save only under IsProtectionSupported.
        /// </summary>
        public static string Protect(SavedSession session)
        {
            if (session == null) throw new ArgumentNullException("session");
            if (string.IsNullOrEmpty(session.Token))
            {
                throw new ArgumentNullException("session", "The session has no token.");
            }

            // Compact JSON inside, base64 outside. The buffer holding the token is
            // scrubbed before it is released.
            JObject payload = new JObject
            {
                { "v", PayloadVersion },
                { "token", session.Token },
                { "exp", session.ExpiresAtUnix },
                { "id", session.UserId },
                { "name", session.UserName }
            };

            // animi holds the plaintext JSON, token included. The finally clears it whether
            // Protect returns or throws.
            byte[] animi = Encoding.UTF8.GetBytes(payload.ToString(Formatting.None));
            try
            {
                // Unprotect must pass the same Entropy. Changing it makes every stored session
                // unreadable.
                return Convert.ToBase64String(TokenProtector.Protect(animi, Entropy));
            }
            finally
            {
                Array.Clear(animi, 0, animi.Length);
            }
        }

        /// <summary>Protect without letting a protection failure escape.</summary>
        public static bool TryProtect(SavedSession session, out string blob)
        {
            blob = null;
            try
            {
                // Any exception gives false with blob left null: a null session, a missing token
                // or a non-Windows platform.
                blob = Protect(session);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Unprotects a stored form and validates it again. Returns null on any
        /// mismatch, an unknown version, an expired entry or a missing field.
        /// </summary>
        public static SavedSession Unprotect(string blob, long nowUnix)
        {
            // Off Windows this returns null before any decoding.
            if (string.IsNullOrWhiteSpace(blob) || !TokenProtector.IsSupported)
            {
                return null;
            }

            byte[] animi = null;
            try
            {
                // Trim tolerates whitespace or a line break around the stored line.
                animi = TokenProtector.Unprotect(Convert.FromBase64String(blob.Trim()), Entropy);
                JObject payload = JsonHttp.ParseObject(Encoding.UTF8.GetString(animi));
                if (payload == null)
                {
                    return null;
                }

                int version;
                // A payload of any other version is dropped, never interpreted.
                if (!JsonHttp.TryGetInt32(payload, "v", out version) || version != PayloadVersion)
                {
                    return null;
                }

                string token = JsonHttp.GetString(payload, "token");
                if (string.IsNullOrEmpty(token))
                {
                    return null;
                }

                long exp;
                // Expired entries are treated as absent; an expiry equal to now is
                // already over.
                if (!JsonHttp.TryGetInt64(payload, "exp", out exp) || exp <= nowUnix)
                {
                    return null;
                }

                int id;
                // A zero or negative account id rejects the whole entry.
                if (!JsonHttp.TryGetInt32(payload, "id", out id) || id <= 0)
                {
                    return null;
                }

                JToken name = payload["name"];
                // The name may be absent, null or a string. Any other type rejects the entry as a
                // foreign payload.
                if (name != null && name.Type != JTokenType.String && name.Type != JTokenType.Null)
                {
                    return null;
                }

                return new SavedSession
                {
                    Token = token,
                    ExpiresAtUnix = exp,
                    UserId = id,
                    UserName = JsonHttp.GetString(payload, "name")
                };
            }
            catch (Exception)
            {
                // Bad base64, tampered ciphertext, another profile or a foreign
                // payload: all the same answer, not a usable session.
                return null;
            }
            finally
            {
                // The decrypted bytes are cleared on every exit, including the early null returns
                // and the catch.
                if (animi != null) Array.Clear(animi, 0, animi.Length);
            }
        }

        /// <summary>Never the token itself.</summary>
        public override string ToString()
        {
            return "SavedSession(account " + UserId + ", expires " + ExpiresAtUnix
                + ", token " + (string.IsNullOrEmpty(Token) ? "absent" : "present") + ")";
        }
    }
}
