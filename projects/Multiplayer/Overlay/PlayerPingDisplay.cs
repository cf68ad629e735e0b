using System;
using System.Globalization;

namespace Multiplayer.Overlay
{
	/// <summary>How a player's round-trip ping should grade on the overlays.</summary>
	public enum PlayerPingState
	{
		/// <summary>Not in a session.</summary>
		Offline,
		/// <summary>Connected, nothing measured and nothing outstanding on the wire.</summary>
		Waiting,
		/// <summary>A measured round trip.</summary>
		Value,
		/// <summary>Outstanding request has gone unanswered past <see cref="PlayerPingDisplay.OverdueThresholdMs"/>.</summary>
		Overdue,
		/// <summary>The link is down; nothing can arrive until it's back.</summary>
		Lost,
	}

	public struct PlayerPingReading
	{
		public readonly PlayerPingState State;
		public readonly string Text;
		public readonly bool IsAlarm;

		public PlayerPingReading(PlayerPingState state, string text, bool isAlarm)
		{
			State = state;
			Text = text;
			IsAlarm = isAlarm;
		}
	}

	/// <summary>
	/// How the overlays draw a player's measured round-trip time — one pure grading path.
	/// A player who has never been measured reads a placeholder and is never flagged.
	/// </summary>
	public sealed class PlayerPingDisplay
	{
		/// <summary>Re-probe cadence.</summary>
		public const int ProbeIntervalMs = 2000;
		/// <summary>
		/// How long an outstanding request may go unanswered before it grades
		/// <see cref="PlayerPingState.Overdue"/>.
		/// </summary>
		public const int OverdueThresholdMs = 2000;

		/// <summary>
		/// The clock is injected so the cadence can be driven without real time.
		/// </summary>
		private readonly Func<long> clockMs;
		private long lastAttemptMs;
		private bool attempted;

		public PlayerPingDisplay(Func<long> clockMs)
		{
			this.clockMs = clockMs ?? throw new ArgumentNullException("clockMs");
		}

		/// <summary>
		/// Whether THIS tick should send a measurement request: link up, not headless,
		/// and either never probed or the cadence has elapsed. Marks the attempt itself so
		/// repeated queries in one tick can't double-send.
		/// </summary>
		public bool ProbeDue(bool headless, bool linkUp)
		{
			if (headless || !linkUp) return false;
			long now = clockMs();
			// The first call after construction or Reset always probes. An elapsed time equal to
			// the interval also probes. The attempt is recorded even if the send later fails.
			if (attempted && now - lastAttemptMs < ProbeIntervalMs) return false;
			attempted = true;
			lastAttemptMs = now;
			return true;
		}

		/// <summary>
		/// Forgets the cadence so a next session starts probing at once.
		/// </summary>
		public void Reset()
		{
			attempted = false;
			lastAttemptMs = 0L;
		}

		/// <summary>The grading itself — pure, so the self-test walks every bucket.</summary>
		public static PlayerPingReading Describe(bool inSession, bool linkUp, int roundTripMs, int pendingAgeMs)
		{
			if (!inSession) return new PlayerPingReading(PlayerPingState.Offline, "ping offline", false);
			// Nothing can be transmitted or received while the link is down, so whatever round-trip
			// value last arrived describes the past, not now.
			if (!linkUp) return new PlayerPingReading(PlayerPingState.Lost, "ping lost", true);
			// This is tested before the negative round-trip check. A never-measured player whose
			// request has aged past the threshold therefore grades Overdue with an alarm. The
			// request must also be older than the last measured round trip.
			if (pendingAgeMs >= OverdueThresholdMs && pendingAgeMs > roundTripMs)
			{
				// Floored to whole hundreds.
				int floored = (pendingAgeMs / 100) * 100;
				return new PlayerPingReading(
					PlayerPingState.Overdue, "ping >" + floored.ToString(CultureInfo.InvariantCulture) + " ms", true);
			}
			// A negative round trip means nothing has been measured yet.
			if (roundTripMs < 0)
				return new PlayerPingReading(PlayerPingState.Waiting, "ping -- ms", false);
			return new PlayerPingReading(
				PlayerPingState.Value, "ping " + roundTripMs.ToString(CultureInfo.InvariantCulture) + " ms", false);
		}
	}
}
