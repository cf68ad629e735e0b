/*
 * Outcome codes for account sign-in, server probes and server configuration. ProbeOutcome and
 * ServerConfigOutcome match member for member in name and value, so a cast between them keeps each
 * name.
 */
namespace Multiplayer.Account
{
	public enum PlayerLoginMode
	{
		Off = 0,
		Required = 1
	}

	public enum ProbeOutcome
	{
		Ok = 0,
		TokenRefused = 1,
		NotEnabled = 2,
		UnknownServer = 3,
		Misconfigured = 4,
		Unavailable = 5
	}

	public enum ServerConfigOutcome
	{
		Ok = 0,
		TokenRefused = 1,
		NotEnabled = 2,
		UnknownServer = 3,
		Misconfigured = 4,
		Unavailable = 5
	}

	public enum SiteContentMode
	{
		Off = 0,
		On = 1
	}

	public enum VerifyOutcome
	{
		Verified = 0,
		Refused = 1,
		Unavailable = 2,
		Misconfigured = 3
	}

	public enum WebsiteAccountStatus
	{
		Ok = 0,
		Refused = 1,
		SessionInvalid = 2,
		Unavailable = 3
	}
}
