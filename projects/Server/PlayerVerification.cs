using System;
using System.Net;
using System.Threading;
using Multiplayer;
using Multiplayer.Account;
using Multiplayer.Data;

namespace Server
{
	/// <summary>
	/// The server's half of optional player login (OBND_MP_PLAYER_LOGIN), and the place the settings are read and the
	/// website contacted at start-up.
	/// </summary>
	internal static class PlayerVerification
	{
		/// <summary>Throttles join verification, per remote address and overall.</summary>
		private static readonly JoinThrottle throttle = new JoinThrottle();

		/// <summary>How long a failure of the website is held against it's callers.</summary>
		private static readonly TimeSpan OutageWindow = TimeSpan.FromSeconds(60);

		/// <summary>Throttles joins refused because the website failed them.</summary>
		private static readonly JoinThrottle outages = new JoinThrottle(() => DateTime.UtcNow, 16, 4, OutageFailureLimit,
			OutageWindow);

		private const int OutageFailureLimit = 3;

		/// <summary>
		/// The tick at which a failure of the website was last reported, as a UTC tick value. Race-free: claimed
		/// with <see cref="Interlocked.CompareExchange(ref long,long,long)"/>, not checked and then written.
		/// </summary>
		private static long lastOutageLogTicks;

		/// <summary>Failures since the last one reported, so each report can say how many went unsaid.</summary>
		private static int suppressedOutageLogs;

		/// <summary>
		/// Whether this website failure should be reported now, and how many went unsaid since the last one was
		/// reported.
		/// </summary>
		/// <param name="suppressed">The number of failures not reported since the last report; 0 when this one is not reported.</param>
		private static bool ShouldLogOutage(out int suppressed)
		{
			long now = DateTime.UtcNow.Ticks;
			long last = Interlocked.Read(ref lastOutageLogTicks);
			if (now - last < TimeSpan.TicksPerMinute
				|| Interlocked.CompareExchange(ref lastOutageLogTicks, now, last) != last)
			{
				Interlocked.Increment(ref suppressedOutageLogs);
				suppressed = 0;
				return false;
			}

			suppressed = Interlocked.Exchange(ref suppressedOutageLogs, 0);
			return true;
		}

		/// <summary>The part of a log line that says how many failures went unsaid, or nothing.</summary>
		/// <param name="suppressed">The number of failures not reported since the last report.</param>
		private static string AndOthers(int suppressed) =>
			suppressed > 0 ? $" ({suppressed} more since the last report)" : string.Empty;

		/// <summary>
		/// The parsed login settings, written by <see cref="Initialize"/> or parsed on first read.
		/// </summary>
		private static PlayerLoginSettings settings;

		/// <summary>The parsed login settings.</summary>
		public static PlayerLoginSettings Settings
		{
			get
			{
				PlayerLoginSettings present = Volatile.Read(ref settings);
				if (present != null)
					return present;

				Interlocked.CompareExchange(ref settings,
					PlayerLoginSettings.Parse(Environment.GetEnvironmentVariable), null);
				return Volatile.Read(ref settings);
			}
		}

		/// <summary>True when joins must prove the name is real.</summary>
		public static bool LoginRequired => Settings.Mode == PlayerLoginMode.Required;

		/// <summary>The website checker, null when login is off or unusable.</summary>
		private static PlayerVerifier verifier;

		/// <summary>Reads the settings, checks the AI-host key, and contacts the website in the background.</summary>
		public static void Initialize()
		{
			PlayerLoginSettings its = PlayerLoginSettings.Parse(Environment.GetEnvironmentVariable);
			Volatile.Write(ref settings, its);

			AiHostKey.Current = AiHostKey.Resolve(Environment.GetEnvironmentVariable("OBND_MP_AI_HOST_KEY"));

			if (its.Mode == PlayerLoginMode.Off)
			{
				if (its.SiteAndTokenConfigured)
				{
					Program.Logger.Info(
						"[Login] WARNING: Player login: off, although SITE_URL and BRIDGE_TOKEN are both set. " +
						"Player names are not verified; set OBND_MP_PLAYER_LOGIN=required to verify player names.");
				}
				else
				{
					Program.Logger.Info("[Login] Player login: off (player names are not verified).");
				}

				return;
			}

			if (its.UnrecognisedModeValue)
			{
				Program.Logger.Error(
					"[Login] OBND_MP_PLAYER_LOGIN is neither on nor off. It is read as required, so player " +
					"names will be checked; set it to required or off to say which you meant.");
			}

			foreach (string warning in its.Warnings)
				Program.Logger.Info("[Login] WARNING: " + warning);

			if (its.Misconfigured)
			{
				foreach (string problem in its.Problems)
					Program.Logger.Error("[Login] Player login: required, but " + problem);

				Program.Logger.Error(
					"[Login] Player login is not set up correctly; every player join will be refused until it is.");
				return;
			}

			PlayerVerifier checker;
			try
			{
				PlayerVerifier.Configure(its.SiteUri);
				checker = new PlayerVerifier(its.SiteUri, its.BridgeToken, its.TimeoutMs);
			}
			catch (Exception ex)
			{
				Program.Logger.Error("[Login] Player login: required, but the website check could not be set up (" +
					ex.GetType().Name + "); every player join will be refused.");
				return;
			}

			Volatile.Write(ref verifier, checker);
			Program.Logger.Info(
				$"[Login] Player login: required, checking with {its.SiteUri.Host} as server #{its.ServerId}.");

			StartProbe(checker, its.ServerId);
		}

		/// <summary>
		/// Asks the website whether this server is listed and the bridge token good, without blocking start-up.
		/// </summary>
		/// <remarks>Every join is verified again before it is accepted, so a failed probe only costs a log line here.</remarks>
		private static void StartProbe(PlayerVerifier checker, int serverId)
		{
			Thread probe = new Thread(() =>
			{
				try
				{
					LogProbe(checker.Probe(serverId), serverId);
				}
				catch (Exception ex)
				{
					try
					{
						Program.Logger.Error("[Login] The startup check with the website failed (" +
							ex.GetType().Name + ").");
					}
					catch
					{
						// The logger itself may be what failed.
					}
				}
			});
			probe.IsBackground = true;
			probe.Name = "PlayerLoginProbe";
			probe.Start();
		}

		/// <summary>Reports what the startup check with the website found.</summary>
		/// <remarks>An unreachable website is reported as a warning; every other refusal is an error.</remarks>
		private static void LogProbe(ProbeResult result, int serverId)
		{
			switch (result.Kind)
			{
				case ProbeOutcome.Ok:
					Program.Logger.Info("[Login] The website accepts this server as #" + serverId +
						(string.IsNullOrEmpty(result.ServerName) ? string.Empty : " '" + result.ServerName + "'") +
						(result.ServerPort > 0 ? ", port " + result.ServerPort : string.Empty) + ".");

					int listenPort = Server.Multiplayer.Server.ResolveListenPort();
					if (result.ServerPort > 0 && result.ServerPort != listenPort)
					{
						Program.Logger.Info(
							"[Login] WARNING: the website lists server #" + serverId + " on port " + result.ServerPort +
							", but this server listens on " + listenPort + ". SERVER_ID may name another server.");
					}
					break;

				case ProbeOutcome.TokenRefused:
					Program.Logger.Error("[Login] BRIDGE_TOKEN was refused by the website (" + result +
						"). Every player join will be refused until it is fixed.");
					break;

				case ProbeOutcome.NotEnabled:
					Program.Logger.Error("[Login] The website has join tickets or the bridge token switched off (" +
						result + "). Every player join will be refused until it is fixed.");
					break;

				case ProbeOutcome.UnknownServer:
					Program.Logger.Error("[Login] SERVER_ID " + serverId + " is not a listed server (" + result +
						"). Every player join will be refused until it is fixed.");
					break;

				case ProbeOutcome.Unavailable:
					Program.Logger.Info("[Login] WARNING: the website is not reachable yet (" + result +
						"); joins will be refused until it is.");
					break;

				default:
					Program.Logger.Error("[Login] The website did not accept this server's sign-in settings (" +
						result + "). Check SITE_URL.");
					break;
			}
		}

		// ---- Deciding joins ----------------------------------------------------------------------------

		/// <summary>
		/// Decides a UserCommand packet, applying the client-version check (always) and the login check (when
		/// required). Reads the packet; sends nothing.
		/// </summary>
		/// <param name="connection">The connection the packet came from.</param>
		/// <param name="packet">The packet.</param>
		/// <param name="ticket">The join ticket, or null if none was present.</param>
		public static JoinDecision Decide(Server.Multiplayer.Connection connection, Packet packet, JoinTicketData ticket)
		{
			try
			{
				return DecideUnchecked(connection, packet, ticket);
			}
			catch (Exception ex)
			{
				// A join whose checks go wrong is refused rather than left unanswered, and the secrets the join
				// carried are masked out of the logged message.
				string text = Mask(ex.Message, ticket?.Ticket);
				text = Mask(text, AiHostKey.Current);
				text = Mask(text, Settings.BridgeToken);
				try
				{
					Program.Logger.Error(string.Format(
						"[Login] Could not decide the join of client ID={0}: {1}: {2}",
						connection?.Data?.ClientData?.ID, ex.GetType().Name, text));
				}
				catch
				{
					// The logger itself may be what failed.
				}

				return JoinDecision.Refuse(JoinRefusal.ServiceUnavailable, null,
					"the join could not be checked (" + ex.GetType().Name + ")");
			}
		}

		/// <summary>
		/// The body of <see cref="Decide"/>; see there, which adds the last-resort guard around it.
		/// </summary>
		private static JoinDecision DecideUnchecked(Server.Multiplayer.Connection connection, Packet packet,
			JoinTicketData ticket)
		{
			PacketParser parser = PacketParser.Init(packet);
			ClientData client = parser.GetData<ClientData>();
			ClientType clientType = client?.Type ?? ClientType.None;

			OperatorData operatorData = parser.GetData<OperatorData>();
			if (operatorData == null)
			{
				// Without operator data only a dispatcher is let through; anything else is ignored.
				return clientType == ClientType.Dispatcher ? JoinDecision.Dispatcher() : JoinDecision.Ignore();
			}

			// Checked before anything verifies a ticket, so a join that could not be admitted anyway spends neither the
			// website's limit nor this server's own.
			string requiredVersion = Server.Multiplayer.Server.RequiredClientVersion;
			if (!ClientVersionGate.IsAccepted(requiredVersion, operatorData.ClientVersion))
				return JoinDecision.RejectVersion(operatorData, requiredVersion, false, ticket == null);

			// The server's own game must hold the server's key and connect from this machine.
			if (clientType == ClientType.AiHost)
			{
				bool holdsKey = AiHostKey.Matches(AiHostKey.Current, ticket?.HostKey);
				bool calledFromHere = AiHostKey.IsLoopback(connection.RemoteAddress);
				if (holdsKey && calledFromHere)
					return JoinDecision.AiHost(operatorData);

				return JoinDecision.Refuse(JoinRefusal.NotAllowedHere, null,
					!holdsKey
						? "it claimed to be the server's own game without the server's key"
						: "it claimed to be the server's own game from another machine");
			}

			PlayerLoginSettings login = Settings;

			if (login.Mode == PlayerLoginMode.Off)
				return JoinDecision.Admit(operatorData, 0, operatorData.UserName);

			PlayerVerifier checker = Volatile.Read(ref verifier);
			if (login.Misconfigured || checker == null)
				return JoinDecision.Refuse(JoinRefusal.ServerMisconfigured, null,
					"this server's sign-in settings are not usable");

			// A client that sent no ticket at all is told the version that login needs.
			if (ticket == null)
				return JoinDecision.RejectVersion(operatorData, Server.Multiplayer.Server.LoginMinClientVersion,
					true, true);
			if (string.IsNullOrEmpty(ticket.Ticket))
				return JoinDecision.Refuse(JoinRefusal.LoginRequired, null, "no join ticket");

			IPAddress remote = connection.RemoteAddress;
			if (!JoinTicketFormat.IsWellFormed(ticket.Ticket))
			{
				// Counted against the address (so a flood of malformed tickets is stopped before any network work),
				// but never against the website's budget: nothing reaches it.
				throttle.NoteFailure(remote);
				return JoinDecision.Refuse(JoinRefusal.TicketInvalid, null, "the ticket is malformed");
			}

			if (throttle.IsBlocked(remote))
				return JoinDecision.Refuse(JoinRefusal.Busy, null,
					"this address has presented too many bad tickets recently");

			if (outages.IsBlocked(remote))
				return JoinDecision.Refuse(JoinRefusal.ServiceUnavailable, null,
					"the website failed this address's recent checks; not asking it again yet");

			if (!throttle.TryEnter(remote))
				return JoinDecision.Refuse(JoinRefusal.Busy, null,
					"too many joins are being checked at once");

			VerifyResult result;
			try
			{
				result = checker.Verify(ticket.Ticket, login.ServerId);
			}
			finally
			{
				throttle.Exit(remote);
			}

			switch (result.Kind)
			{
				case VerifyOutcome.Verified:
					return JoinDecision.Admit(operatorData, result.AccountId, result.UserName);

				case VerifyOutcome.Refused:
					// Only an invalid ticket is counted against the address it came from.
					if (result.Code == JoinRefusal.TicketInvalid)
						throttle.NoteFailure(remote);

					return JoinDecision.Refuse(result.Code, result.Reason, Describe(result));

				case VerifyOutcome.Misconfigured:
					// Counted against the website, and reported at most once a minute.
					outages.NoteFailure(remote);
					if (ShouldLogOutage(out int suppressedMisconfigured))
						Program.Logger.Error(
							$"[Login] The website refused this server's check of client ID={connection.Data.ClientData.ID} " +
							$"({Describe(result)}){AndOthers(suppressedMisconfigured)}. Check SITE_URL, BRIDGE_TOKEN and SERVER_ID.");
					return JoinDecision.Refuse(JoinRefusal.ServerMisconfigured, null, Describe(result));

				default:
					// The check could not be completed: counted against the website, and reported at most once a
					// minute.
					outages.NoteFailure(remote);
					if (ShouldLogOutage(out int suppressedUnreachable))
						Program.Logger.Info(
							$"[Login] WARNING: could not check client ID={connection.Data.ClientData.ID} " +
							$"with the website ({Describe(result)}){AndOthers(suppressedUnreachable)}.");
					return JoinDecision.Refuse(JoinRefusal.ServiceUnavailable, null, Describe(result));
			}
		}

		/// <summary>A result in a form the server can log.</summary>
		private static string Describe(VerifyResult result)
		{
			string status = result.HttpStatus > 0 ? "HTTP " + result.HttpStatus : "no answer";
			return string.IsNullOrEmpty(result.Detail) ? status : status + ": " + result.Detail;
		}

		/// <summary>
		/// Replaces <paramref name="secret"/> wherever it appears in <paramref name="text"/>, so a logged message cannot
		/// carry it.
		/// </summary>
		private static string Mask(string text, string secret)
		{
			return string.IsNullOrEmpty(text) || string.IsNullOrEmpty(secret) || secret.Length < 8
				? text
				: text.Replace(secret, "[hidden]");
		}
	}
}
