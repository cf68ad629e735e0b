using System;
using System.Collections.Generic;
using Multiplayer.Data;

namespace Multiplayer.Account
{
    /// <summary>
    /// The site-content path's resolved environment:
    ///   OBND_MP_SITE_CONTENT        off/0/false/no (default) or on/1/true/yes
    ///   OBND_MP_CONTENT_SITE_URL    the content site's variable name
    /// The site URL, bridge token, server id and timeout are resolved by the player
    /// login settings' own parsing, with player login treated as required.
    ///
    /// An unrecognised OBND_MP_SITE_CONTENT value counts as off. The settings'
    /// problems are only carried while the path is on.
    /// </summary>
    public sealed class SiteContentSettings
    {
        public const string ModeVariable = "OBND_MP_SITE_CONTENT";

        public const string ContentSiteVariable = "OBND_MP_CONTENT_SITE_URL";

        /// <summary>
        /// The spellings that mean off. Any value neither here nor among the on
        /// spellings also counts as off, but is flagged as unrecognised.
        /// </summary>
        private static readonly string[] OffValues = { "", "off", "0", "false", "no" };

        private static readonly string[] OnValues = { "on", "1", "true", "yes" };

        private readonly List<string> problems = new List<string>();

        private SiteContentSettings()
        {
        }

        /// <summary>
        /// The resolved path mode. Anything but the on spellings - unset, "off", "0",
        /// "false", "no", blank or an unrecognised value - resolves to
        /// <see cref="SiteContentMode.Off"/>, with <see cref="UnrecognisedModeValue"/>
        /// set only for a value that is not one of the off spellings either.
        /// </summary>
        public SiteContentMode Mode { get; private set; }

        /// <summary>
        /// True only when OBND_MP_SITE_CONTENT carried a value that is neither an on
        /// nor an off spelling.
        /// </summary>
        public bool UnrecognisedModeValue { get; private set; }

        /// <summary>The reasons the path cannot turn on; empty while nothing is wrong or the path is off.</summary>
        public IReadOnlyList<string> Problems
        {
            get { return problems; }
        }

        /// <summary>True when the path is switched on and its settings have no problems.</summary>
        public bool Usable
        {
            get { return Mode == SiteContentMode.On && problems.Count == 0; }
        }

        /// <summary>The site URL from the shared player login settings.</summary>
        public Uri SiteUri { get; private set; }

        /// <summary>The raw site URL value from the shared player login settings.</summary>
        public string SiteUrl { get; private set; }

        /// <summary>The bridge token from the shared player login settings.</summary>
        public string BridgeToken { get; private set; }

        /// <summary>The server id from the shared player login settings.</summary>
        public int ServerId { get; private set; }

        /// <summary>The timeout in milliseconds from the shared player login settings.</summary>
        public int TimeoutMs { get; private set; }

        /// <summary>
        /// Resolves the path settings from an environment reader - process
        /// environment in production, an injected reader in tests. Never throws for
        /// a bad value.
        /// </summary>
        public static SiteContentSettings Parse(Func<string, string> environment)
        {
            if (environment == null) throw new ArgumentNullException("environment");

            SiteContentSettings settings = new SiteContentSettings();

            string raw = environment(ModeVariable);
            // Null, padding and case are normalised: " YES " is on, while "enabled" is off and
            // flagged as unrecognised.
            string value = (raw ?? string.Empty).Trim().ToLowerInvariant();
            if (Array.IndexOf(OnValues, value) >= 0)
            {
                settings.Mode = SiteContentMode.On;
            }
            else
            {
                settings.Mode = SiteContentMode.Off;
                // Set only on the off branch, so an on value never carries the flag.
                settings.UnrecognisedModeValue = Array.IndexOf(OffValues, value) < 0;
            }

            // The shared settings are parsed with player login treated as required,
            // so they keep their own grammar, validation and secret handling.
            PlayerLoginSettings shared = PlayerLoginSettings.Parse(delegate(string name)
            {
                // The shared parser always sees "required" for OBND_MP_PLAYER_LOGIN, whatever the
                // real value. It therefore validates site URL, bridge token, server id and timeout
                // for this path even when player login itself is off.
                return name == "OBND_MP_PLAYER_LOGIN" ? "required" : environment(name);
            });

            // These values are copied whether the path is on or off. Only the problems are gated
            // on the mode.
            settings.SiteUri = shared.SiteUri;
            settings.SiteUrl = shared.SiteUrl;
            settings.BridgeToken = shared.BridgeToken;
            settings.ServerId = shared.ServerId;
            settings.TimeoutMs = shared.TimeoutMs;
            if (settings.Mode == SiteContentMode.On)
            {
                // While off, the shared settings' problems are dropped, so Problems is empty and
                // nothing is reported for an unused path.
                settings.problems.AddRange(shared.Problems);
            }
            return settings;
        }
    }
}
