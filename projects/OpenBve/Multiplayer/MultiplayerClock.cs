using System;
using System.Diagnostics;

namespace OpenBve.Multiplayer
{
	/// <summary>
	/// The players' clock. Players' clocks are synchronised by the server, so every player reads the same
	/// time, whatever time their computer keeps.
	/// </summary>
	internal static class MultiplayerClock
	{
		private static readonly object Gate = new object();
		private static long offsetMs;
		private static int utcOffsetMinutes;
		private static bool known;

		/// <summary>A server clock put back by at least this much is believed, rather than taken for a delayed message.</summary>
		internal const long ClockPutBackMs = 60000L;

		/// <summary>
		/// Absorbs a clock sent by the server.
		///
		/// Where several are received, the one running furthest ahead is believed - a clock must not be put back by a delayed message, which would reorder things.
		/// </summary>
		/// <param name="clock">The clock sent by the server.</param>
		internal static void Note(global::Multiplayer.Data.ServerClockData clock)
		{
			// A missing or non-positive time is dropped, so it never sets an offset or marks the
			// clock known.
			if (clock == null || clock.UnixMs <= 0)
			{
				return;
			}

			long nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
			lock (Gate)
			{
				long measured = clock.UnixMs - nowMs;
				bool puttingBack = known && measured < offsetMs;
				// Only a put-back of ClockPutBackMs or more is believed. With a held offset of
				// 5000, a measured 4800 is taken as a delayed message and ignored, while a
				// measured -56000 (61000 back) replaces it. A first clock is always taken.
				bool largeEnough = offsetMs - measured >= ClockPutBackMs;

				if (!known || !puttingBack || largeEnough)
				{
					offsetMs = measured;
				}

				// The timezone is always taken from the latest message, even when its offset is
				// ignored.
				utcOffsetMinutes = clock.UtcOffsetMinutes;
				known = true;
				// The flash anchor follows, so every signal flashes together.
				RouteManager2.SignalManager.SignalLampClock.SetServerOffset(offsetMs);
			}
		}

		/// <summary>Put back when you leave a server, so the time is not inherited by the next session.</summary>
		internal static void Reset()
		{
			lock (Gate)
			{
				offsetMs = 0;
				utcOffsetMinutes = 0;
				known = false;
				// These are cleared so readings fall back to the live clock until the next
				// NoteFrame.
				frameUnixMs = 0;
				simulatedUnixMs = 0;
				RouteManager2.SignalManager.SignalLampClock.ClearServerOffset();
			}
		}

		/// <summary>The two offsets together, as one pair under the gate.</summary>
		/// <param name="lampOffsetMs">The offset the signal lamp flash anchor was last put back at.</param>
		/// <returns>The offset applied to the clock.</returns>
		internal static long OffsetMs(out long lampOffsetMs)
		{
			lock (Gate)
			{
				// This is read under Gate, which Note also holds while setting the lamp offset, so
				// the pair always matches.
				lampOffsetMs = RouteManager2.SignalManager.SignalLampClock.ServerOffsetMs;
				return offsetMs;
			}
		}

		/// <summary>Whether a clock has been received from the server.</summary>
		internal static bool Known
		{
			get
			{
				lock (Gate)
				{
					return known;
				}
			}
		}
		/// <summary>The players' time of day in seconds after midnight.</summary>
		internal static int LocalSecondsOfDay
		{
			get
			{
				long unixMs = NowUnixMs;
				int offset;
				bool timezoneKnown;
				lock (Gate)
				{
					offset = utcOffsetMinutes;
					timezoneKnown = known;
				}

				if (!timezoneKnown)
				{
					offset = (int)Math.Round(TimeZoneInfo.Local.GetUtcOffset(DateTime.UtcNow).TotalMinutes);
				}

				// Integer division truncates toward zero, so milliseconds before the epoch round
				// up to the next second.
				long localSeconds = unixMs / 1000L + offset * 60L;
				// Adding 86400 before the second modulo keeps the result in 0..86399 when
				// localSeconds is negative. For example, -3600 gives -3600, then 82800.
				return (int)((localSeconds % 86400L + 86400L) % 86400L);
			}
		}

		/// <summary>The current time in the players' clock, in milliseconds since the Unix epoch.</summary>
		internal static long NowUnixMs
		{
			get
			{
				long local = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
				lock (Gate)
				{
					return known ? local + offsetMs : local;
				}
			}
		}
		/// <summary>The UTC offset of the server's timezone, in minutes. When no time has been received, the players' own.</summary>
		internal static int UtcOffsetMinutes
		{
			get
			{
				lock (Gate)
				{
					if (known)
					{
						return utcOffsetMinutes;
					}
				}

				return (int)Math.Round(DateTimeOffset.Now.Offset.TotalMinutes);
			}
		}

		private static double frameUnixMs;
		private static double simulatedUnixMs;

		/// <summary>The instant the current render frame was stamped, in unix milliseconds. Every reading in the frame agrees.</summary>
		internal static double FrameUnixMs
		{
			get
			{
				lock (Gate)
				{
					// Zero means no frame has been stamped since start or Reset, so a live reading
					// is used instead.
					return frameUnixMs > 0 ? frameUnixMs : PreciseNowUnixMsLocked();
				}
			}
		}

		/// <summary>Stamps the start of a render frame.</summary>
		internal static void NoteFrame()
		{
			lock (Gate)
			{
				frameUnixMs = PreciseNowUnixMsLocked();
				// The simulated clock restarts at each frame's stamp, so its advance counts from
				// that instant.
				simulatedUnixMs = frameUnixMs;
			}
		}

		/// <summary>Where this frame has got to: the last real instant, plus as much as the simulation has advanced by.</summary>
		internal static double SimulatedUnixMs
		{
			get
			{
				lock (Gate)
				{
					return simulatedUnixMs > 0 ? simulatedUnixMs : PreciseNowUnixMsLocked();
				}
			}
		}
		/// <summary>Notes the simulated clock after an update step.</summary>
		/// <param name="unixMs">The simulated clock, in unix milliseconds.</param>
		internal static void NoteSimulated(double unixMs)
		{
			lock (Gate)
			{
				simulatedUnixMs = unixMs;
			}
		}

		/// <summary>The current time to the millisecond, read under the same anchor as the frame stamp.</summary>
		internal static double PreciseNowUnixMs
		{
			get
			{
				lock (Gate)
				{
					return PreciseNowUnixMsLocked();
				}
			}
		}

		private static double PreciseNowUnixMsLocked()
		{
			double local = PreciseLocalClock.UnixMs;
			// Lock already held.
			return known ? local + offsetMs : local;
		}
	}

	/// <summary>
	/// A wall clock read to the millisecond, between clock ticks.
	///
	/// On Windows the system's own precise clock. On other systems, and should the OS call ever be unavailable,
	/// the system clock carried forward by a stopwatch, re-anchored whenever the two drift more than 20 ms apart.
	/// </summary>
	internal static class PreciseLocalClock
	{
		private static readonly object Gate = new object();
		private static readonly Stopwatch Since = Stopwatch.StartNew();
		private static bool precise = Environment.OSVersion.Platform == PlatformID.Win32NT;

		private static double anchorUnixMs = double.NaN;
		private static double anchorAtMs;

		private const long UnixEpochFileTime = 116444736000000000L;

		[System.Runtime.InteropServices.DllImport("kernel32.dll")]
		private static extern void GetSystemTimePreciseAsFileTime(out long fileTime);

		internal static double UnixMs
		{
			get
			{
				if (precise)
				{
					try
					{
						long fileTime;
						GetSystemTimePreciseAsFileTime(out fileTime);
						// A FILETIME counts 100 ns ticks from 1601. Subtracting the 1601-to-1970
						// span and dividing by 10000 gives Unix milliseconds.
						return (fileTime - UnixEpochFileTime) / 10000.0;
					}
					catch (Exception ex) when (ex is EntryPointNotFoundException || ex is DllNotFoundException)
					{
						// This is cleared so later reads go straight to the stopwatch path and
						// skip the failing call.
						precise = false;
					}
				}

				lock (Gate)
				{
					double sinceMs = Since.Elapsed.TotalMilliseconds;
					double systemNow = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
					double projected = anchorUnixMs + (sinceMs - anchorAtMs);

					// The IsNaN test is needed because projected is NaN before the first anchor,
					// and Math.Abs(NaN) > 20 is false.
					if (double.IsNaN(anchorUnixMs) || Math.Abs(projected - systemNow) > 20.0)
					{
						// The stopwatch's projection and the system clock disagree, or the anchor has not been set: take the system clock.
						anchorUnixMs = systemNow;
						anchorAtMs = sinceMs;
						projected = systemNow;
					}

					return projected;
				}
			}
		}
	}
}
