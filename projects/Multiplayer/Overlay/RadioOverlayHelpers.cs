using System;

namespace Multiplayer.Overlay
{
	/// <summary>
	/// The radio overlay's session-role words and talker-naming, pure and OpenGL-free so the
	/// self-test pins what the overlay shows.
	/// </summary>
	public static class RadioOverlayHelpers
	{
		// Every string the overlay can show. Pure and OpenGL-free so the self-test can pin them.
		public const string RoleDispatcher = "Dispatcher";
		public const string RoleOperator = "Operator";
		public const string RoleListener = "Listener";
		public const string UnknownUnit = "unknown unit";

		/// <summary>
		/// The word a session-role token reads as on the screen.
		/// </summary>
		public static string RoleWord(string sessionRole)
		{
			// The token is trimmed and matched case-insensitively. "admin" and "mod" read as
			// Dispatcher. Null, blank or unrecognised tokens read as Operator.
			switch ((sessionRole ?? string.Empty).Trim().ToLowerInvariant())
			{
				case "dispatcher":
				case "admin":
				case "mod":
					return RoleDispatcher;
				case "listener":
					return RoleListener;
				default:
					return RoleOperator;
			}
		}

		/// <summary>True when the role names a dispatcher.</summary>
		public static bool IsDispatcherRole(string role)
		{
			return string.Equals(RoleWord(role), RoleDispatcher, StringComparison.Ordinal)
				|| string.Equals((role ?? string.Empty).Trim(), RoleDispatcher, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// "Train " and the train id when there is one, otherwise the name, otherwise the unknown unit.
		/// </summary>
		public static string DescribeUnit(string name, string trainId)
		{
			if (!string.IsNullOrEmpty(trainId)) return "Train " + trainId;
			if (!string.IsNullOrEmpty(name)) return name;
			return UnknownUnit;
		}

		/// <summary>
		/// The role joined to the train id (or the name when there is no id).
		/// </summary>
		public static string DescribeRoleAndUnit(string role, string name, string trainId)
		{
			// A train id is preferred over the name.
			string unit = string.IsNullOrEmpty(trainId) ? (name ?? string.Empty) : trainId;
			if (string.IsNullOrEmpty(role))
				return string.IsNullOrEmpty(unit) ? UnknownUnit : unit;
			return string.IsNullOrEmpty(unit) ? role : role + " " + unit;
		}

		/// <summary>
		/// A dispatcher speaks under the dispatcher role; anyone else as their unit.
		/// </summary>
		public static string DescribeIncomingSpeaker(string role, string name, string trainId)
		{
			// A dispatcher is always shown under the canonical word, whatever token arrived.
			// Example: role "admin" with train "12" reads "Dispatcher 12".
			if (IsDispatcherRole(role)) return DescribeRoleAndUnit(RoleDispatcher, name, trainId);
			return DescribeUnit(name, trainId);
		}
	}

	/// <summary>
	/// The penalty-cooldown notice's wording, pure and OpenGL-free so the self-test
	/// pins exactly what the player is told.
	/// </summary>
	public static class RadioCooldownHelpers
	{
		public const string Title = "RADIO COOLDOWN";

		// Whole seconds left until the cooldown ends, rounded up; 0 once over or when unset.
		public static int SecondsLeft(DateTime nowUtc, DateTime untilUtc)
		{
			// DateTime.MinValue, the default, means no cooldown is set.
			if (untilUtc <= DateTime.MinValue) return 0;
			double remainingMs = (untilUtc - nowUtc).TotalMilliseconds;
			if (remainingMs <= 0) return 0;
			// Rounded up so the notice never says 0 while time remains. Example: 1200 ms gives 2,
			// and 1 ms gives 1.
			return (int)Math.Ceiling(remainingMs / 1000.0);
		}

		// "Ns" under a minute, "M:SS" from a minute up.
		public static string FormatRemaining(int seconds)
		{
			if (seconds <= 0) return "0s";
			if (seconds < 60) return seconds.ToString() + "s";
			// Example: 125 s reads "2:05".
			int minutes = seconds / 60;
			int rest = seconds % 60;
			return minutes.ToString() + ":" + rest.ToString("00");
		}

		public static string DescribeNotice(int seconds)
		{
			return seconds <= 0
				? "Transmitting again now"
				: "Transmitting again in " + FormatRemaining(seconds);
		}

		/// <summary>
		/// The channel column's states — one place for the countdown wording.
		/// </summary>
		public static string DescribeChannelState(int seconds)
		{
			return seconds <= 0 ? "Channel active" : "Cooldown - " + FormatRemaining(seconds);
		}
	}
}
