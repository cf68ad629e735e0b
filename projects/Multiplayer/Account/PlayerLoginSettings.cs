using System;
using System.Collections.Generic;
using System.Globalization;

namespace Multiplayer.Account
{
    /// <summary>
    /// Player login's resolved environment:
    ///   OBND_MP_PLAYER_LOGIN   off/0/false/no (default) or required/on/1/true/yes
    ///   SITE_URL               the website, http or https
    ///   BRIDGE_TOKEN           the secret the server authenticates with
    ///   SERVER_ID              the website's id of this server
    ///   OBND_MP_LOGIN_MIN_CLIENT_VERSION  the lowest client version that can sign in, if not the required one
    /// An unrecognised OBND_MP_PLAYER_LOGIN value is read as required. A problem never quotes
    /// the bridge token.
    /// </summary>
    public sealed class PlayerLoginSettings
    {
        public const string ModeVariable = "OBND_MP_PLAYER_LOGIN";

        public const int DefaultTimeoutMs = 8000;

        private static readonly string[] OffValues = { "", "off", "0", "false", "no" };

        private static readonly string[] OnValues = { "required", "on", "1", "true", "yes" };

        private readonly List<string> problems = new List<string>();

        private readonly List<string> warnings = new List<string>();

        private PlayerLoginSettings()
        {
        }

        public PlayerLoginMode Mode { get; private set; }

        public bool UnrecognisedModeValue { get; private set; }

        public Uri SiteUri { get; private set; }

        public string SiteUrl { get; private set; }

        public string BridgeToken { get; private set; }

        public int ServerId { get; private set; }

        public int TimeoutMs { get; private set; }

        /// <summary>Null when not given.</summary>
        public string LoginMinClientVersion { get; private set; }

        /// <summary>True when SITE_URL and BRIDGE_TOKEN are both set, whatever the mode.</summary>
        public bool SiteAndTokenConfigured
        {
            get { return !string.IsNullOrWhiteSpace(SiteUrl) && !string.IsNullOrEmpty(BridgeToken); }
        }

        /// <summary>Why login, being required, cannot work; empty while login is off.</summary>
        public IReadOnlyList<string> Problems
        {
            get { return problems; }
        }

        public IReadOnlyList<string> Warnings
        {
            get { return warnings; }
        }

        public bool Misconfigured
        {
            get { return Mode == PlayerLoginMode.Required && problems.Count > 0; }
        }

        /// <summary>Resolves the settings from an environment reader. Never throws for a bad value.</summary>
        public static PlayerLoginSettings Parse(Func<string, string> environment)
        {
            if (environment == null) throw new ArgumentNullException("environment");

            PlayerLoginSettings settings = new PlayerLoginSettings();
            string value = (environment(ModeVariable) ?? string.Empty).Trim().ToLowerInvariant();
            bool off = Array.IndexOf(OffValues, value) >= 0;
            settings.Mode = off ? PlayerLoginMode.Off : PlayerLoginMode.Required;
            settings.UnrecognisedModeValue = !off && Array.IndexOf(OnValues, value) < 0;
            settings.TimeoutMs = DefaultTimeoutMs;
            string minimum = (environment("OBND_MP_LOGIN_MIN_CLIENT_VERSION") ?? string.Empty).Trim();
            settings.LoginMinClientVersion = minimum.Length == 0 ? null : minimum;

            settings.SiteUrl = (environment("SITE_URL") ?? string.Empty).Trim();
            settings.BridgeToken = (environment("BRIDGE_TOKEN") ?? string.Empty).Trim();
            Uri site;
            if (Uri.TryCreate(settings.SiteUrl, UriKind.Absolute, out site) && (site.Scheme == Uri.UriSchemeHttp || site.Scheme == Uri.UriSchemeHttps))
            {
                settings.SiteUri = site;
            }
            int serverId;
            if (int.TryParse((environment("SERVER_ID") ?? string.Empty).Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out serverId))
            {
                settings.ServerId = serverId;
            }

            if (settings.Mode == PlayerLoginMode.Off) return settings;

            if (settings.SiteUri == null)
            {
                settings.problems.Add(settings.SiteUrl.Length == 0 ? "SITE_URL is not set." : "SITE_URL is not an http or https address.");
            }
            else if (site.Scheme == Uri.UriSchemeHttp && !site.IsLoopback)
            {
                settings.warnings.Add("SITE_URL is plain http, so the bridge token travels unencrypted.");
            }
            if (settings.BridgeToken.Length == 0) settings.problems.Add("BRIDGE_TOKEN is not set.");
            if (settings.ServerId <= 0) settings.problems.Add("SERVER_ID is not a positive whole number.");
            return settings;
        }
    }
}
