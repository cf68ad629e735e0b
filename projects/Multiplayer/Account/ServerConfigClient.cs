using System;
using System.Collections.Generic;
using Multiplayer.Data;
using Newtonsoft.Json.Linq;

namespace Multiplayer.Account
{
    /// <summary>
    /// One site-managed server's published configuration, as the website's
    /// /api/server_config answer carries it. Every field the website omitted or
    /// offered unusably is simply absent.
    /// <see cref="LeftOut"/> names the values that arrived but could not be adopted.
    /// </summary>
    public sealed class SiteServerConfig
    {
        /// <summary>
        /// Always equals the requested id, because Classify builds a config only when the answer
        /// names that id.
        /// </summary>
        public int ServerId;
        public string ServerName;

        /// <summary>The port the site publishes the server under; 0 when none was usable.</summary>
        public int ServerPort;

        /// <summary>The published route file name; null is no selection.</summary>
        public string RouteFile;

        /// <summary>The published route's own name; null is no selection.</summary>
        public string RouteName;

        /// <summary>
        /// The published train selection, one train folder per element, in the
        /// answer's order with duplicates dropped. An empty list means no site
        /// selection.
        /// </summary>
        public List<string> Trains = new List<string>();

        /// <summary>
        /// The site-reported content file count, or -1 when the answer carries no
        /// usable 'files' count. Zero is a valid count.
        /// </summary>
        public int ContentFiles = -1;

        /// <summary>
        /// What arrived but could not be adopted - trains over the cap or with
        /// unadmittable folder names, or a route file name that is not one a listing
        /// can carry. Empty is a fully adopted (or fully absent) config.
        /// </summary>
        public List<string> LeftOut = new List<string>();
    }

    /// <summary>
    /// The outcome of one /api/server_config fetch.
    /// </summary>
    public sealed class ServerConfigResult
    {
        /// <summary>Only Ok carries adoptable data.</summary>
        public ServerConfigOutcome Kind;

        /// <summary>The HTTP status, 0 when nothing answered.</summary>
        public int HttpStatus;

        /// <summary>Only with Kind == Ok.</summary>
        public SiteServerConfig Config;

        /// <summary>Never a token.</summary>
        public string Detail;

        public override string ToString()
        {
            return Kind + (HttpStatus > 0 ? ", HTTP " + HttpStatus : ", no answer")
                + (string.IsNullOrEmpty(Detail) ? string.Empty : ": " + Detail);
        }
    }

    /// <summary>
    /// A server's side of the website's POST /api/server_config: one synchronous
    /// fetch of the settings the website publishes for this server. Posts
    /// {"server_id":&lt;id&gt;} with X-Bridge-Token and returns the published name,
    /// port, route, train selection and content file count. Blocks: never call on
    /// the game thread.
    /// </summary>
    public sealed class ServerConfigClient
    {
        public const string EndpointPath = "/api/server_config";

        /// <summary>The most trains a fetched configuration adopts.</summary>
        public const int MaxTrains = 200;

        private readonly Uri endpoint;
        private readonly string bridgeToken;
        private readonly int timeoutMs;

        public ServerConfigClient(Uri siteUri, string bridgeToken, int timeoutMs)
        {
            if (siteUri == null) throw new ArgumentNullException("siteUri");
            if (string.IsNullOrEmpty(bridgeToken))
            {
                throw new ArgumentException("A bridge token is required.", "bridgeToken");
            }
            // Same construction as PlayerVerifier.EndpointFor, with this endpoint's path.
            this.endpoint = new Uri(siteUri.GetLeftPart(UriPartial.Path).TrimEnd('/') + EndpointPath);
            this.bridgeToken = bridgeToken;
            // A zero or negative timeout falls back to 8000 ms.
            this.timeoutMs = timeoutMs > 0 ? timeoutMs : 8000;
        }

        /// <summary>The full URL this client posts to (diagnostics/tests).</summary>
        public Uri Endpoint
        {
            get { return endpoint; }
        }

        /// <summary>
        /// One fetch for the server the site knows by this id. Blocks: never call
        /// on the game thread.
        /// </summary>
        public ServerConfigResult Fetch(int serverId)
        {
            ServerConfigResult result;
            try
            {
                // Without a server id no request is made, and HttpStatus stays 0.
                if (serverId <= 0)
                {
                    result = new ServerConfigResult { Kind = ServerConfigOutcome.Misconfigured, Detail = "no server id is configured" };
                }
                else
                {
                    JObject body = new JObject();
                    body["server_id"] = serverId;
                    result = Classify(JsonHttp.Post(endpoint, "application/json",
                        System.Text.Encoding.UTF8.GetBytes(body.ToString(Newtonsoft.Json.Formatting.None)),
                        new[] { new System.Collections.Generic.KeyValuePair<string, string>("X-Bridge-Token", bridgeToken) },
                        timeoutMs, false), serverId);
                }
            }
            catch (Exception ex)
            {
                // Only the exception's type name is reported, never its message.
                result = new ServerConfigResult { Kind = ServerConfigOutcome.Unavailable, Detail = "the request failed (" + ex.GetType().Name + ")" };
            }

            // Detail, ServerName, RouteName and every LeftOut entry are passed through Hide with
            // the bridge token before the result is returned.
            result.Detail = JsonHttp.Hide(result.Detail, bridgeToken);
            if (result.Config != null)
            {
                result.Config.ServerName = JsonHttp.Hide(result.Config.ServerName, bridgeToken);
            }
            if (result.Config != null)
            {
                result.Config.RouteName = JsonHttp.Hide(result.Config.RouteName, bridgeToken);
                for (int i = 0; i < result.Config.LeftOut.Count; i++)
                {
                    result.Config.LeftOut[i] = JsonHttp.Hide(result.Config.LeftOut[i], bridgeToken);
                }
            }
            return result;
        }

        private static ServerConfigResult Classify(JsonHttpResponse response, int serverId)
        {
            // HttpStatus is set before classifying, so every failure keeps the status that
            // answered.
            ServerConfigResult result = new ServerConfigResult { HttpStatus = response.Status };

            switch (response.Status)
            {
                case 0:
                    return Failed(result, ServerConfigOutcome.Unavailable, response.Failure ?? "no answer");
                case 400:
                    return Failed(result, ServerConfigOutcome.Misconfigured, "the website did not understand the request");
                case 403:
                    return Failed(result, ServerConfigOutcome.TokenRefused, "the website refused the bridge token");
                case 404:
                    // A JSON 404 is the endpoint answering about the id; a non-JSON 404
                    // is the website's own page - the endpoint does not exist at all.
                    return response.Json != null
                        ? Failed(result, ServerConfigOutcome.UnknownServer, "the website lists no server with this id")
                        : Failed(result, ServerConfigOutcome.Misconfigured, "the website has no " + EndpointPath + " endpoint (deploy the website first)");
                case 501:
                    return Failed(result, ServerConfigOutcome.Misconfigured,
                        "the website has no " + EndpointPath + " endpoint (deploy the website first)");
                case 503:
                    return IsSiteRefusal(response)
                        ? Failed(result, ServerConfigOutcome.NotEnabled, "the website has bridge access switched off")
                        : Failed(result, ServerConfigOutcome.Unavailable, "the website is unavailable (HTTP 503 without the endpoint's answer)");
            }
            // Every redirect is Misconfigured, since redirects are not followed.
            if (response.Status >= 300 && response.Status < 400)
            {
                return Failed(result, ServerConfigOutcome.Misconfigured, "the website answered with a redirect, which is not followed; check SITE_URL");
            }
            if (response.Status != 200)
            {
                return Failed(result, ServerConfigOutcome.Unavailable, "unexpected HTTP status");
            }

            JObject reply = response.Json;
            bool success;
            // A 200 that is not JSON, or lacks "success": true, is reported as a setup problem,
            // not an outage.
            if (reply == null || !JsonHttp.TryGetBool(reply, "success", out success) || !success)
            {
                return Failed(result, ServerConfigOutcome.Misconfigured,
                    reply == null ? "the website answered with a page, not JSON; it may not have the " + EndpointPath + " endpoint" : "the website did not answer as expected");
            }

            JObject server = JsonHttp.GetObject(reply, "server");
            int answered;
            // The answer must name the requested id. A configuration for another server is never
            // adopted.
            if (!JsonHttp.TryGetInt32(server, "id", out answered) || answered != serverId)
            {
                return Failed(result, ServerConfigOutcome.Misconfigured,
                    "the website answered about " + (answered > 0 ? "server #" + answered : "no server") + ", not #" + serverId);
            }

            SiteServerConfig config = new SiteServerConfig { ServerId = serverId };
            string name = JsonHttp.GetString(server, "name");
            config.ServerName = string.IsNullOrWhiteSpace(name) ? null : JoinRefusalText.Clean(name);
            int port;
            // A port outside 1 to 65535 is dropped, and ServerPort stays 0.
            if (JsonHttp.TryGetInt32(server, "port", out port) && port > 0 && port <= 65535)
            {
                config.ServerPort = port;
            }

            JObject route = JsonHttp.GetObject(reply, "route");
            string routeFile = JsonHttp.GetString(route, "file");
            // An absent route file leaves RouteFile null with nothing recorded. Only a present
            // name that no listing can carry goes to LeftOut. It is trimmed first so surrounding
            // whitespace alone does not reject it.
            if (routeFile != null)
            {
                routeFile = routeFile.Trim();
                if (RailwayRouteFile.IsListingName(routeFile))
                {
                    config.RouteFile = routeFile;
                }
                else
                {
                    config.LeftOut.Add("the route '" + JoinRefusalText.Clean(routeFile)
                        + "', which is not a route file name a listing can carry");
                }
            }
            string routeName = JsonHttp.GetString(route, "name");
            // A blank route name becomes null, meaning no selection.
            config.RouteName = string.IsNullOrWhiteSpace(routeName) ? null : JoinRefusalText.Clean(routeName);

            // Elements are either plain strings or objects with a "name".
            JArray trains = reply["trains"] as JArray;
            if (trains != null)
            {
                foreach (JToken element in trains)
                {
                    // Once 200 folders are adopted, one LeftOut entry stands for every remaining
                    // element. With exactly 200 adopted and no elements left, nothing is recorded.
                    if (config.Trains.Count >= MaxTrains)
                    {
                        config.LeftOut.Add("every train after the first " + MaxTrains);
                        break;
                    }
                    string candidate = element.Type == JTokenType.String ? element.Value<string>() : JsonHttp.GetString(element, "name");
                    // An element that yields no string is skipped without a LeftOut entry.
                    if (candidate == null) continue;
                    string trainError;
                    string folder = SpawnTrainFolder.Admit(candidate, out trainError);
                    if (folder == null)
                    {
                        config.LeftOut.Add("the train '" + JoinRefusalText.Clean(candidate) + "': " + trainError);
                    }
                    else if (!config.Trains.Contains(folder))
                    {
                        // Duplicates are compared on the admitted folder. Two candidates that
                        // admit to the same folder keep only the first, in answer order.
                        config.Trains.Add(folder);
                    }
                }
            }

            // Any non-negative 'files' count is adopted, including zero; an absent
            // or unusable count leaves ContentFiles at -1.
            JObject content = JsonHttp.GetObject(reply, "content");
            int files;
            if (JsonHttp.TryGetInt32(content, "files", out files) && files >= 0)
            {
                config.ContentFiles = files;
            }

            result.Kind = ServerConfigOutcome.Ok;
            result.Config = config;
            return result;
        }

        private static ServerConfigResult Failed(ServerConfigResult result, ServerConfigOutcome kind, string detail)
        {
            result.Kind = kind;
            result.Detail = detail;
            return result;
        }

        /// <summary>True when a 503's body is the endpoint's own unsuccessful answer, not a gateway error page.</summary>
        private static bool IsSiteRefusal(JsonHttpResponse response)
        {
            bool success;
            return response.Json != null && JsonHttp.TryGetBool(response.Json, "success", out success) && !success;
        }
    }
}
