using System;
using System.Globalization;

namespace OpenBve.Multiplayer
{
	/// <summary>This run's identity and uptime, as crash reports carry them.</summary>
	internal static class CrashSession
	{
		/// <summary>A fresh ID per run, so crashes from different runs are told apart.</summary>
		internal static readonly string Id = Guid.NewGuid().ToString();

		/// <summary>UTC, so the uptime does not jump when the system clock changes between time zones or daylight saving.</summary>
		internal static readonly DateTime StartedUtc = DateTime.UtcNow;

		/// <summary>Elapsed time since <see cref="StartedUtc"/>, as hh:mm:ss, the hours not wrapping at a day.</summary>
		internal static string Uptime
		{
			// A run of 1 day, 2 h, 5 min and 3 s reads "26:05:03"; past 99 hours the hours grow to
			// three digits.
			get
			{
				TimeSpan elapsed = DateTime.UtcNow - StartedUtc;

				// The system clock can be set back after start; clamping keeps the uptime from
				// going negative.
				if (elapsed < TimeSpan.Zero)
				{
					elapsed = TimeSpan.Zero;
				}

				// TotalHours rather than Hours, so a run past a day keeps counting hours instead of dropping the days.
				return ((int)elapsed.TotalHours).ToString("00", CultureInfo.InvariantCulture) +
				       elapsed.ToString(@"\:mm\:ss", CultureInfo.InvariantCulture);
			}
		}
	}
}
