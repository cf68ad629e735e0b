using System;
using System.Collections.Generic;
using System.Net;

namespace Server
{
	/// <summary>
	/// Limits join checks: how many run at once, overall and per remote address, and how many failures an address may have
	/// within a window before it is blocked until they age out.
	/// </summary>
	internal sealed class JoinThrottle
	{
		private readonly Func<DateTime> clock;
		private readonly int maxInFlight;
		private readonly int maxInFlightPerAddress;
		private readonly int maxFailures;
		private readonly TimeSpan window;
		private readonly object gate = new object();
		private readonly Dictionary<string, int> inFlight = new Dictionary<string, int>();
		private readonly Dictionary<string, List<DateTime>> failures = new Dictionary<string, List<DateTime>>();
		private int inFlightTotal;

		public JoinThrottle() : this(() => DateTime.UtcNow, 16, 4, 5, TimeSpan.FromMinutes(5))
		{
		}

		public JoinThrottle(Func<DateTime> clock, int maxInFlight, int maxInFlightPerAddress, int maxFailures, TimeSpan window)
		{
			this.clock = clock;
			this.maxInFlight = maxInFlight;
			this.maxInFlightPerAddress = maxInFlightPerAddress;
			this.maxFailures = maxFailures;
			this.window = window;
		}

		private static string KeyOf(IPAddress remote) => remote == null ? string.Empty : remote.ToString();

		/// <summary>Counts a failure against the address.</summary>
		public void NoteFailure(IPAddress remote)
		{
			lock (gate)
			{
				if (!failures.TryGetValue(KeyOf(remote), out List<DateTime> times))
					failures[KeyOf(remote)] = times = new List<DateTime>();
				times.Add(clock());
			}
		}

		/// <summary>True while the address has as many failures within the window as are allowed.</summary>
		public bool IsBlocked(IPAddress remote)
		{
			lock (gate)
			{
				if (!failures.TryGetValue(KeyOf(remote), out List<DateTime> times))
					return false;
				DateTime since = clock() - window;
				times.RemoveAll(t => t <= since);
				return times.Count >= maxFailures;
			}
		}

		/// <summary>Starts a check for the address, or false when too many are running; each started check is ended with <see cref="Exit"/>.</summary>
		public bool TryEnter(IPAddress remote)
		{
			lock (gate)
			{
				inFlight.TryGetValue(KeyOf(remote), out int running);
				if (inFlightTotal >= maxInFlight || running >= maxInFlightPerAddress)
					return false;
				inFlight[KeyOf(remote)] = running + 1;
				inFlightTotal++;
				return true;
			}
		}

		/// <summary>Ends a check started with <see cref="TryEnter"/>.</summary>
		public void Exit(IPAddress remote)
		{
			lock (gate)
			{
				inFlight.TryGetValue(KeyOf(remote), out int running);
				if (running <= 1) inFlight.Remove(KeyOf(remote));
				else inFlight[KeyOf(remote)] = running - 1;
				inFlightTotal--;
			}
		}
	}
}
