using System;
using System.Net;
using Multiplayer.Data;
using Newtonsoft.Json.Linq;

namespace Multiplayer.Account
{
    /// <summary>
    /// The game server's side of the website's POST /api/verify_player: one call
    /// that says whether a presented join ticket is genuine, whose it is and whether
    /// the account may play. The request carries the ticket, the server id and the
    /// bridge token the server authenticates with.
    ///
    /// THREADING. Verify blocks (connect, request, parse) and must not be called on
    /// the game thread.
    ///
    /// FAILING CLOSED. The only answer that admits a player is the endpoint's
    /// explicit success with a member id and username. Every other outcome - website
    /// unreachable, timeout, non-JSON answer, HTTP error, missing fields, or the
    /// endpoint's own switched-off answer - admits nobody, and each is reported
    /// separately because the remedies differ. A 503 is the one status with two
    /// meanings, so its answer is checked: only the endpoint's own unsuccessful
    /// answer under HTTP 503 means the endpoint is switched off; any other answer
    /// under HTTP 503 is reported as an unreachable website.
    /// </summary>
    public sealed class PlayerVerifier
    {
        /// <summary>
        /// Appended by EndpointFor after the site URL's query and fragment are dropped and its
        /// trailing slashes trimmed.
        /// </summary>
        public const string EndpointPath = "/api/verify_player";

        /// <summary>
        /// Passed to PlayerName.IsAcceptable for the endpoint's username. A longer name makes the
        /// answer unusable; it is never shortened to fit.
        /// </summary>
        public const int MaxUserNameLength = 80;

        /// <summary>
        /// The connection limit applied process-wide and to the website's service
        /// point, so concurrent verifications do not wait on each other.
        /// </summary>
        public const int ConnectionLimit = 16;

        private readonly Uri endpoint;
        private readonly string bridgeToken;
        /// <summary>
        /// Always positive, because the constructor replaces zero or a negative value with 8000.
        /// </summary>
        private readonly int timeoutMs;

        public PlayerVerifier(Uri siteUri, string bridgeToken, int timeoutMs)
        {
            if (siteUri == null) throw new ArgumentNullException("siteUri");
            if (string.IsNullOrEmpty(bridgeToken))
            {
                throw new ArgumentException("A bridge token is required.", "bridgeToken");
            }

            this.endpoint = EndpointFor(siteUri);
            this.bridgeToken = bridgeToken;
            // A zero or negative timeout falls back to 8000 ms, so such a value never reaches
            // JsonHttp.Post.
            this.timeoutMs = timeoutMs > 0 ? timeoutMs : 8000;
        }

        /// <summary>The full URL this verifier posts to (exposed for diagnostics and tests).</summary>
        public Uri Endpoint
        {
            get { return endpoint; }
        }

        /// <summary>
        /// The process-wide settings for posting to the website: TLS 1.2 and the
        /// raised connection limit, also applied to the site's service point.
        /// </summary>
        public static void Configure(Uri siteUri)
        {
            if (siteUri == null) throw new ArgumentNullException("siteUri");

            // OR-ing adds TLS 1.2 and keeps every protocol already enabled, rather than replacing
            // the set.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            // The limit is only ever raised. A higher limit set elsewhere is kept.
            if (ServicePointManager.DefaultConnectionLimit < ConnectionLimit)
            {
                ServicePointManager.DefaultConnectionLimit = ConnectionLimit;
            }
            // The service point for the website gets the same limit directly. A point that already
            // exists keeps the limit it was created with, so raising the default alone would not
            // reach it.
            Prepare(ServicePointManager.FindServicePoint(siteUri, null));
        }

        /// <summary>
        /// Verifies one join ticket for this server. Blocks: never call on the game
        /// thread.
        /// </summary>
        public VerifyResult Verify(string ticket, int serverId)
        {
            VerifyResult result;
            try
            {
                // The format is checked before any request. A malformed ticket costs no round trip
                // and is refused as invalid, not reported as a website problem.
                if (!JoinTicketFormat.IsWellFormed(ticket))
                {
                    return new VerifyResult
                    {
                        Kind = VerifyOutcome.Refused,
                        Code = JoinRefusal.TicketInvalid,
                        Detail = "the ticket is not 64 lowercase hex characters"
                    };
                }
                // A non-positive id is this server's own setup problem. It returns Misconfigured
                // with HTTP status 0 and never contacts the website.
                if (serverId <= 0)
                {
                    return Misconfigured(0, "no server id is configured");
                }

                JObject body = new JObject();
                body["ticket"] = ticket;
                body["server_id"] = serverId;
                // Any exception from building, posting or classifying lands in the catch below as
                // Unavailable, so Verify does not throw.
                result = Classify(Post(body));
            }
            catch (Exception ex)
            {
                // Only the exception's type name is reported, never its message.
                result = new VerifyResult
                {
                    Kind = VerifyOutcome.Unavailable,
                    Code = JoinRefusal.ServiceUnavailable,
                    Detail = "the check failed (" + ex.GetType().Name + ")"
                };
            }

            // Reason and Detail can carry the website's text or an exception name. Each is passed
            // through Hide with the ticket and then with the bridge token before the result is
            // returned.
            result.Reason = JsonHttp.Hide(JsonHttp.Hide(result.Reason, ticket), bridgeToken);
            result.Detail = JsonHttp.Hide(JsonHttp.Hide(result.Detail, ticket), bridgeToken);
            return result;
        }

        /// <summary>
        /// A readiness check: a probe request without a ticket that tells whether the
        /// website is reachable, whether the endpoint exists and is enabled, whether
        /// the bridge token is accepted and whether the server id is known. On
        /// success it also returns the server's published id, name and port.
        /// Blocks: never call on the game thread.
        /// </summary>
        public ProbeResult Probe(int serverId)
        {
            ProbeResult result;
            try
            {
                JObject body = new JObject();
                body["probe"] = true;
                body["server_id"] = serverId;
                // Unlike Verify, the id is sent as given. A zero or negative id is not refused
                // locally.
                result = ClassifyProbe(Post(body), serverId);
            }
            catch (Exception ex)
            {
                result = new ProbeResult
                {
                    Kind = ProbeOutcome.Unavailable,
                    ServerId = serverId,
                    Detail = "the probe failed (" + ex.GetType().Name + ")"
                };
            }

            // A probe carries no ticket, so only the bridge token is hidden here. ServerName is
            // the website's own text.
            result.ServerName = JsonHttp.Hide(result.ServerName, bridgeToken);
            result.Detail = JsonHttp.Hide(result.Detail, bridgeToken);
            return result;
        }

        internal static Uri EndpointFor(Uri siteUri)
        {
            // For a site URL with path /site/ and a query, the result has path
            // /site/api/verify_player. GetLeftPart drops the query and fragment, and TrimEnd stops
            // a double slash.
            return new Uri(siteUri.GetLeftPart(UriPartial.Path).TrimEnd('/') + EndpointPath);
        }

        private JsonHttpResponse Post(JObject body)
        {
            // The token travels only as a request header.
            byte[] json = System.Text.Encoding.UTF8.GetBytes(body.ToString(Newtonsoft.Json.Formatting.None));
            // The body holds only the ticket or probe flag and the server id. The bridge token is
            // added as a header here.
            return JsonHttp.Post(endpoint, "application/json", json,
                new[] { new System.Collections.Generic.KeyValuePair<string, string>("X-Bridge-Token", bridgeToken) },
                timeoutMs, false);
        }

        /// <summary>
        /// Applies the raised connection limit to the website's service point and
        /// switches off Expect: 100-continue.
        /// </summary>
        private static void Prepare(ServicePoint point)
        {
            if (point.ConnectionLimit < ConnectionLimit)
            {
                point.ConnectionLimit = ConnectionLimit;
            }
            // The POST body goes out with the headers instead of first waiting for a 100 Continue
            // reply.
            point.Expect100Continue = false;
        }

        private static VerifyResult Classify(JsonHttpResponse response)
        {
            int status = response.Status;

            // Status 0 means nothing answered. Failure carries the transport reason when one is
            // known.
            if (status == 0)
            {
                return Unavailable(0, response.Failure ?? "no answer");
            }
            // Redirects, 400, 403, 404, 501 and 503 point at setup, not at the ticket, so they
            // give Misconfigured, not Refused.
            if (IsSettingsStatus(status))
            {
                // A 503 whose body is not the endpoint's own "success": false answer counts as the
                // site being down, not switched off.
                if (status == 503 && !IsSiteRefusal(response))
                {
                    return Unavailable(status, "the website is unavailable (HTTP 503 without the endpoint's answer)");
                }
                return Misconfigured(status, DescribeSettingsStatus(status));
            }
            // Every other status, 500 or 502 for example, admits nobody and is reported as
            // Unavailable.
            if (status != 200)
            {
                return Unavailable(status, "unexpected HTTP status");
            }

            JObject reply = response.Json;
            if (reply == null)
            {
                return Unavailable(status, response.Failure ?? "the answer could not be read");
            }
            bool success;
            // A missing or non-boolean success flag is treated as an unreadable answer, not as a
            // refusal.
            if (!JsonHttp.TryGetBool(reply, "success", out success))
            {
                return Unavailable(status, "the answer has no success flag");
            }

            // "success": false is the website rejecting the ticket itself. Its code, if any, is
            // cleaned before it joins Detail.
            if (!success)
            {
                string code = JsonHttp.GetString(reply, "code");
                return new VerifyResult
                {
                    Kind = VerifyOutcome.Refused,
                    Code = JoinRefusal.TicketInvalid,
                    HttpStatus = status,
                    Detail = "the website did not accept the ticket"
                        + (string.IsNullOrEmpty(code) ? string.Empty : " (" + JoinRefusalText.Clean(code) + ")")
                };
            }

            bool allowed;
            // This flag is read only once success is true: the ticket is genuine, and "allowed"
            // decides whether the account may play.
            if (!JsonHttp.TryGetBool(reply, "allowed", out allowed))
            {
                return Unavailable(status, "the answer has no allowed flag");
            }

            if (!allowed)
            {
                string code = JsonHttp.GetString(reply, "code") ?? string.Empty;
                // An empty cleaned reason is stored as a null Reason.
                string reason = JoinRefusalText.Clean(JsonHttp.GetString(reply, "reason"));
                // Only these two codes mean a suspended account. Any other code, or none, maps to
                // Restricted.
                bool suspended = code == "account_inactive" || code == "forum_banned";
                return new VerifyResult
                {
                    Kind = VerifyOutcome.Refused,
                    Code = suspended ? JoinRefusal.AccountNotAllowed : JoinRefusal.Restricted,
                    Reason = reason.Length > 0 ? reason : null,
                    HttpStatus = status,
                    Detail = "the website refused the account"
                        + (code.Length > 0 ? " (" + JoinRefusalText.Clean(code) + ")" : string.Empty)
                };
            }

            JObject user = JsonHttp.GetObject(reply, "user");
            int accountId;
            // A zero or negative id counts as missing, so a successful answer without a real
            // member admits nobody.
            if (!JsonHttp.TryGetInt32(user, "id", out accountId) || accountId <= 0)
            {
                return Unavailable(status, "the answer has no usable member id");
            }
            // The name is normalised before the length check, so MaxUserNameLength applies to the
            // normalised form.
            string name = PlayerName.Normalised(JsonHttp.GetString(user, "username"));
            if (!PlayerName.IsAcceptable(name, MaxUserNameLength))
            {
                return Unavailable(status, "the answer has no usable member name");
            }

            return new VerifyResult
            {
                Kind = VerifyOutcome.Verified,
                Code = JoinRefusal.None,
                AccountId = accountId,
                UserName = name,
                HttpStatus = status
            };
        }

        /// <summary>
        /// Classifies the readiness check's answer. A JSON 404 is the endpoint
        /// answering about the server id; a non-JSON 404 means the endpoint does
        /// not exist.
        /// </summary>
        private static ProbeResult ClassifyProbe(JsonHttpResponse response, int serverId)
        {
            // ServerId starts as the requested id. Below, only a positive id from the answer
            // replaces it.
            ProbeResult result = new ProbeResult { HttpStatus = response.Status, ServerId = serverId };
            switch (response.Status)
            {
                case 0:
                    result.Kind = ProbeOutcome.Unavailable;
                    result.Detail = response.Failure ?? "no answer";
                    return result;
                // The probe reports 403 as its own TokenRefused outcome, where Verify folds it
                // into Misconfigured.
                case 403:
                    result.Kind = ProbeOutcome.TokenRefused;
                    result.Detail = "the website refused the bridge token";
                    return result;
                case 503:
                    if (!IsSiteRefusal(response))
                    {
                        result.Kind = ProbeOutcome.Unavailable;
                        result.Detail = "the website is unavailable (HTTP 503 without the endpoint's answer)";
                        return result;
                    }
                    result.Kind = ProbeOutcome.NotEnabled;
                    result.Detail = "the website has join tickets or the bridge token switched off";
                    return result;
                case 501:
                    result.Kind = ProbeOutcome.Misconfigured;
                    result.Detail = "the website has no /api/verify_player endpoint (deploy the website first)";
                    return result;
                // A JSON 404 comes from the endpoint itself and means the server id is unknown. A
                // non-JSON 404 means there is no such endpoint.
                case 404:
                    if (response.Json != null)
                    {
                        result.Kind = ProbeOutcome.UnknownServer;
                        result.Detail = "the website has no server with this id";
                    }
                    else
                    {
                        result.Kind = ProbeOutcome.Misconfigured;
                        result.Detail = "the website has no /api/verify_player endpoint";
                    }
                    return result;
            }
            // Only 400 and 3xx redirects get here, since 0, 403, 404, 501 and 503 are handled
            // above.
            if (IsSettingsStatus(response.Status))
            {
                result.Kind = ProbeOutcome.Misconfigured;
                result.Detail = DescribeSettingsStatus(response.Status);
                return result;
            }
            if (response.Status != 200)
            {
                result.Kind = ProbeOutcome.Unavailable;
                result.Detail = "unexpected HTTP status";
                return result;
            }

            JObject reply = response.Json;
            bool success;
            bool probed;
            // Readiness needs both "success" and "probe" to be true. A plain success answer to a
            // probe request is not taken as ready.
            if (reply == null
                || !JsonHttp.TryGetBool(reply, "success", out success) || !success
                || !JsonHttp.TryGetBool(reply, "probe", out probed) || !probed)
            {
                result.Kind = ProbeOutcome.Misconfigured;
                result.Detail = reply == null
                    ? "the website answered with a page, not JSON; it may not have the /api/verify_player endpoint"
                    : "the website did not answer the probe as expected";
                return result;
            }

            // The server fields are optional. A missing one leaves the default, and only positive
            // id and port values are adopted.
            result.Kind = ProbeOutcome.Ok;
            JObject server = JsonHttp.GetObject(reply, "server");
            int anId;
            if (JsonHttp.TryGetInt32(server, "id", out anId) && anId > 0)
            {
                result.ServerId = anId;
            }
            string name = JsonHttp.GetString(server, "name");
            result.ServerName = name == null ? null : JoinRefusalText.Clean(name);
            int aPort;
            if (JsonHttp.TryGetInt32(server, "port", out aPort) && aPort > 0)
            {
                result.ServerPort = aPort;
            }
            return result;
        }

        private static bool IsSettingsStatus(int status)
        {
            // Every 3xx counts as a settings status. Redirects are reported, not followed.
            return status == 400 || status == 403 || status == 404 || status == 501
                || status == 503 || (status >= 300 && status < 400);
        }

        /// <summary>
        /// True when a 503's body is the endpoint's own unsuccessful answer
        /// ("success": false) rather than a gateway error page.
        /// </summary>
        private static bool IsSiteRefusal(JsonHttpResponse response)
        {
            bool success;
            // Both a parsed JSON body and an explicit false are required. An absent flag, or
            // success true, under 503 is not the endpoint's refusal.
            return response.Json != null
                && JsonHttp.TryGetBool(response.Json, "success", out success) && !success;
        }

        private static string DescribeSettingsStatus(int status)
        {
            switch (status)
            {
                case 400: return "the website did not understand the request";
                case 403: return "the website refused the bridge token";
                case 404: return "the website does not know this server id, or has no /api/verify_player endpoint";
                case 501: return "the website has no /api/verify_player endpoint";
                case 503: return "the website has join tickets or the bridge token switched off";
                // Given IsSettingsStatus, only 3xx statuses reach the default.
                default: return "the website answered with a redirect, which is not followed; check SITE_URL";
            }
        }

        private static VerifyResult Unavailable(int status, string detail)
        {
            return new VerifyResult
            {
                Kind = VerifyOutcome.Unavailable,
                Code = JoinRefusal.ServiceUnavailable,
                HttpStatus = status,
                Detail = detail
            };
        }

        private static VerifyResult Misconfigured(int status, string detail)
        {
            return new VerifyResult
            {
                Kind = VerifyOutcome.Misconfigured,
                Code = JoinRefusal.ServerMisconfigured,
                HttpStatus = status,
                Detail = detail
            };
        }
    }
}
