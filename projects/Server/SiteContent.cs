using System;
using System.Globalization;
using System.Threading;
using Multiplayer.Account;

namespace Server
{
	/// <summary>
	/// The website's authoritative content listing for this server (OBND_MP_SITE_CONTENT).
	/// </summary>
	/// <remarks>
	/// Sits beside <see cref="PlayerVerification"/> rather than inside it because it is a different feature, though
	/// both use the same website settings.
	/// </remarks>
	internal static class SiteContent
	{
		/// <summary>The parsed settings.</summary>
		private static SiteContentSettings settings;

		/// <summary>The fetched listing, once fetching is on and it has succeeded; null otherwise.</summary>
		private static SiteServerConfig config;

		/// <summary>The fetched listing, once fetching is on and it has succeeded.</summary>
		public static SiteServerConfig Config => Volatile.Read(ref config);

		/// <summary>The route the website lists for this server, or null when none is in use.</summary>
		/// <remarks>
		/// <see cref="Server.Multiplayer.Server.ConfiguredRouteFile"/> takes precedence in the consumer, so a
		/// deliberate setting still wins over the website.
		/// </remarks>
		public static string RouteFile => Config?.RouteFile;

		/// <summary>The first of the trains the website lists for this server, or null when none is listed.</summary>
		public static string Train
		{
			get
			{
				SiteServerConfig present = Config;
				return present == null || present.Trains.Count <= 0 ? null : present.Trains[0];
			}
		}

		/// <summary>
		/// The listing's server id as the host's own game should fetch its content under, or null when none is served.
		/// </summary>
		public static string ContentServerId
		{
			get
			{
				SiteServerConfig present = Config;
				return present == null || present.ContentFiles <= 0 ? null : present.ServerId.ToString(CultureInfo.InvariantCulture);
			}
		}

		/// <summary>The website address the listing came from, or null when no listing was fetched.</summary>
		public static string SiteUrl => Config == null ? null : Volatile.Read(ref settings)?.SiteUrl;

		/// <summary>Reads the settings and, when fetching is on and usable, fetches the listing.</summary>
		/// <remarks>
		/// Runs synchronously; being unable to reach the website is bounded by the request timeout.
		/// </remarks>
		public static void Initialize()
		{
			SiteContentSettings its = SiteContentSettings.Parse(Environment.GetEnvironmentVariable);
			Volatile.Write(ref settings, its);

			if (its.UnrecognisedModeValue)
			{
				Program.Logger.Error(
					"[Site] OBND_MP_SITE_CONTENT is neither on nor off. It is read as off, so nothing is " +
					"taken from the website; set it to on or off to say which you meant.");
			}

			if (its.Mode == SiteContentMode.Off)
			{
				// A SERVER_ID with fetching off is worth a line, since turning this on is otherwise easy not to
				// notice.
				if (its.ServerId > 0 && !its.UnrecognisedModeValue)
				{
					Program.Logger.Info(
						"[Site] SERVER_ID is set, but OBND_MP_SITE_CONTENT is off: the route and the server's own " +
						"game follow the first player to join. Set OBND_MP_SITE_CONTENT=on to take them from the " +
						"website's listing instead.");
				}

				return;
			}

			if (!its.Usable)
			{
				foreach (string problem in its.Problems)
					Program.Logger.Error("[Site] OBND_MP_SITE_CONTENT is on, but " + problem);

				Program.Logger.Error(
					"[Site] Nothing is taken from the website; the route and the server's own game follow the " +
					"first player to join.");
				return;
			}

			ServerConfigResult result;
			try
			{
				PlayerVerifier.Configure(its.SiteUri);
				result = new ServerConfigClient(its.SiteUri, its.BridgeToken, its.TimeoutMs).Fetch(its.ServerId);
			}
			catch (Exception ex)
			{
				Program.Logger.Error("[Site] The website could not be asked (" + ex.GetType().Name + "); the " +
					"route and the server's own game follow the first player to join.");
				return;
			}

			if (result.Kind != ServerConfigOutcome.Ok)
			{
				LogRefusal(result, its.ServerId);
				return;
			}

			SiteServerConfig listing = result.Config;
			Volatile.Write(ref config, listing);

			LogListing(listing, its.SiteUri);
		}

		/// <summary>Reports what was fetched, and what part, if any, it leaves out.</summary>
		private static void LogListing(SiteServerConfig listing, Uri site)
		{
			Program.Logger.Info(
				"[Site] " + site.Host + " lists this server as #" + listing.ServerId +
				(string.IsNullOrEmpty(listing.ServerName) ? string.Empty : " '" + listing.ServerName + "'") +
				": route " + (listing.RouteFile == null ? "none" : "'" + listing.RouteFile + "'") +
				", " + (listing.Trains.Count == 0 ? "no trains" : "trains " + string.Join(", ", listing.Trains)) +
				", " + (listing.ContentFiles < 0
					? "content not counted"
					: listing.ContentFiles + " content file(s)") + ".");

			foreach (string omitted in listing.LeftOut)
				Program.Logger.Info("[Site] WARNING: left out of the listing: " + omitted + ".");

			int listenPort = Server.Multiplayer.Server.ResolveListenPort();
			if (listing.ServerPort > 0 && listing.ServerPort != listenPort)
			{
				Program.Logger.Info(
					"[Site] WARNING: the website lists server #" + listing.ServerId + " on port " + listing.ServerPort +
					", but this server listens on " + listenPort + ". SERVER_ID may name another server.");
			}

			/*
			 * OBND_MP_ROUTE_FILE wins over the listing's route, but the server's own game downloads only the
			 * listing's content.
			 */
			string configuredRoute = Server.Multiplayer.Server.ConfiguredRouteFile;
			if (!string.IsNullOrWhiteSpace(configuredRoute))
			{
				Program.Logger.Info(
					"[Site] OBND_MP_ROUTE_FILE is set, so its route '" + configuredRoute + "' is used rather than " +
					"the listing's.");
				if (listing.RouteFile != null &&
					!Server.Multiplayer.Server.SameRouteName(configuredRoute, listing.RouteFile))
				{
					Program.Logger.Error(
						"[Site] OBND_MP_ROUTE_FILE names '" + configuredRoute + "', but the listing's route is '" +
						listing.RouteFile + "'. The server's own game downloads only the listing's content, so it " +
						"will not find that route unless it is installed on this machine some other way. Remove " +
						"OBND_MP_ROUTE_FILE to use the listing's route.");
				}
			}
			else if (listing.RouteFile == null)
			{
				Program.Logger.Info(
					"[Site] WARNING: the listing names no route this server can use, so the map and the server's own " +
					"game follow the first player to join.");
			}

			// The same gate as the route above, for the train. Both conflicts can hold at once, and each line names
			// its own setting, because that is how it is corrected.
			if (!string.IsNullOrWhiteSpace(AiHostService.ConfiguredTrain))
			{
				Program.Logger.Info(
					"[Site] OBND_MP_AI_HOST_TRAIN is set, so the server's own game loads '" +
						AiHostService.ConfiguredTrain + "' rather than the listing's first train.");
				if (listing.Trains.Count > 0 &&
					!listing.Trains.Exists(train => string.Equals(train,
						AiHostService.ConfiguredTrain.Trim(), StringComparison.OrdinalIgnoreCase)))
				{
					Program.Logger.Error(
						"[Site] OBND_MP_AI_HOST_TRAIN names '" + AiHostService.ConfiguredTrain + "', which is not " +
						"one of the listing's trains. The server's own game downloads only the listing's content, " +
						"so it will not find that train unless it is installed on this machine some other way. " +
						"Remove OBND_MP_AI_HOST_TRAIN to use the listing's first train.");
				}
			}
			else if (listing.Trains.Count == 0)
			{
				Program.Logger.Info(
					"[Site] WARNING: the listing names no train, so the server's own game waits for the first " +
					"player and loads theirs.");
			}

			/*
			 * OBND_MP_AI_HOST_CONTENT_ID replaces the listing's content for the server's own game, as
			 * OBND_MP_AI_HOST_TRAIN does for the train.
			 */
			if (!string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("OBND_MP_AI_HOST_CONTENT_ID")))
			{
				Program.Logger.Info(
					"[Site] OBND_MP_AI_HOST_CONTENT_ID is set, so the server's own game " +
					"downloads that content rather than the listing's.");
				return;
			}

			if (listing.ContentFiles == 0)
			{
				Program.Logger.Info(
					"[Site] The listing has no content files, so the server's own game uses what is installed on " +
					"this machine.");
			}
			else if (listing.ContentFiles < 0)
			{
				Program.Logger.Info(
					"[Site] WARNING: the website did not say how many content files the listing has, so the " +
					"server's own game downloads nothing and uses what is installed on this machine.");
			}
		}

		/// <summary>Reports why the listing was not fetched.</summary>
		/// <remarks>
		/// Every refusal is an error rather than a warning: turning this on is a deliberate ask.
		/// </remarks>
		private static void LogRefusal(ServerConfigResult result, int serverId)
		{
			switch (result.Kind)
			{
				case ServerConfigOutcome.TokenRefused:
					Program.Logger.Error("[Site] BRIDGE_TOKEN was refused by the website (" + result +
						"). The route and the server's own game follow the first player to join.");
					break;

				case ServerConfigOutcome.NotEnabled:
					Program.Logger.Error("[Site] The website has bridge access switched off (" + result +
						"). The route and the server's own game follow the first player to join.");
					break;

				case ServerConfigOutcome.UnknownServer:
					Program.Logger.Error("[Site] SERVER_ID " + serverId + " is not a listed server (" + result +
						"). The route and the server's own game follow the first player to join.");
					break;

				case ServerConfigOutcome.Unavailable:
					Program.Logger.Error("[Site] The website could not be reached for this server's listing (" + result +
						"). The route and the server's own game follow the first player to join. It is asked " +
						"again when the server next starts.");
					break;

				default:
					Program.Logger.Error("[Site] The website did not answer for this server's listing as expected (" +
						result + "). Check SITE_URL. The route and the server's own game follow the first player " +
						"to join.");
					break;
			}
		}
	}
}
