using System;

namespace Multiplayer.Data
{
	/// <summary>
	/// The server's own decision about whether a client's version is acceptable.
	/// </summary>
	public static class ClientVersionGate
	{
		/// <summary>True when <paramref name="requiredVersion"/> is one the server can actually enforce.</summary>
		public static bool IsEnforced(string requiredVersion)
		{
			return TryParse(requiredVersion, out Version unused);
		}

		/// <summary>
		/// Whether a client reporting <paramref name="clientVersion"/> is allowed past, given the version the
		/// server requires. With nothing enforceable everyone is welcome; otherwise only a client with the
		/// same major, minor and build numbers is.
		/// </summary>
		public static bool IsAccepted(string requiredVersion, string clientVersion)
		{
			if (!TryParse(requiredVersion, out Version required))
			{
				// If the required version cannot be parsed, nothing is enforced and every client
				// passes.
				return true;
			}

			if (!TryParse(clientVersion, out Version client))
			{
				// If the server does enforce a version, a client whose version cannot be parsed is
				// refused.
				return false;
			}

			/* Same line only: major, minor and build must match; the revision is not compared. */
			return client.Major == required.Major
				&& client.Minor == required.Minor
				&& client.Build == required.Build;
		}

		/// <summary>What a client said it was, shortened to the part that identifies a build, for a disconnection to name.</summary>
		public static string Describe(string version)
		{
			// Two-part versions are padded, so "1.9" is described as "1.9.0"; a fourth number is
			// not shown.
			return TryParse(version, out Version parsed)
				? parsed.Major + "." + parsed.Minor + "." + parsed.Build
				: "unknown";
		}

		/// <summary>
		/// Reads the leading numeric version out of whatever a build reports. Anything a build ran together
		/// onto the number is dropped; a two-part version is padded with a zero build, since some builds
		/// report two numbers.
		/// </summary>
		private static bool TryParse(string value, out Version version)
		{
			version = null;
			if (string.IsNullOrEmpty(value) || string.IsNullOrEmpty(value.Trim()))
			{
				return false;
			}

			string trimmed = value.Trim();
			int end = 0;
			// Only leading digits and dots are kept. "1.9.2-beta" becomes "1.9.2", and "1.9."
			// becomes "1.9", which is then padded to "1.9.0".
			while (end < trimmed.Length && (char.IsDigit(trimmed[end]) || trimmed[end] == '.'))
			{
				end++;
			}

			trimmed = trimmed.Substring(0, end).TrimEnd('.');
			if (trimmed.Length == 0)
			{
				return false;
			}

			// A single number such as "5" is refused. Version.TryParse rejects more than four
			// parts and empty parts such as "1..2".
			int parts = trimmed.Split('.').Length;
			if (parts == 2)
			{
				trimmed += ".0";
			}
			else if (parts < 2)
			{
				return false;
			}

			return Version.TryParse(trimmed, out version);
		}
	}
}
