using System;
using System.Diagnostics;
using System.Threading;

namespace RouteManager2.SignalManager {
	/// <summary>One clock for everything that has to look the same no matter which PC is watching:
	/// the time of day as the whole world has it.</summary>
	/// <remarks>
	///   Shared is the UTC time of day moved by the server offset; Local is a monotonic clock.
	///   Inside a frame both are read once and held, so everything drawn in that frame sees the
	///   same time.
	/// </remarks>
	public static class SignalLampClock {
		/// <summary>
		/// Read and written through Interlocked because a long need not be read or written
		/// atomically in a 32-bit process.
		/// </summary>
		static long serverOffsetMs;
		const long MillisecondsPerDay = 86400000L;
		/// <summary>
		/// Per thread: each thread holds its own frame, and a thread that never began one reads
		/// live values.
		/// </summary>
		[ThreadStatic]
		static int frameDepth;
		[ThreadStatic]
		static double frameShared;
		[ThreadStatic]
		static double frameLocal;
		static readonly Stopwatch Monotonic = Stopwatch.StartNew();

		/// <returns>Seconds since midnight UTC, moved by the server offset.</returns>
		public static double Shared {
			get { return SharedAt(DateTime.UtcNow, Interlocked.Read(ref serverOffsetMs)); }
		}

		/// <summary>The shared time of day for an arbitrary UTC reading and offset in milliseconds.
		/// Split out so the conversion can be tested without waiting for a wall clock to say midnight.</summary>
		/// <remarks>
		///   The offset is folded to less than a day before it is added, and a negative result is
		///   wrapped back into [0, day).
		/// </remarks>
		public static double SharedAt(DateTime utc, long offsetMs) {
			// Ticks are taken as they stand, so the reading must already be UTC.
			long base0 = utc.Ticks % TimeSpan.TicksPerDay;
			// The offset is folded first so that multiplying by ticks per millisecond stays in
			// range. E.g. 23:59:59 with +2000 ms gives 1.0 s. 00:00:01 with -2000 ms goes negative
			// and is wrapped to 86399 s.
			long shifted = (base0 + offsetMs % MillisecondsPerDay * TimeSpan.TicksPerMillisecond) % TimeSpan.TicksPerDay;
			if (shifted < 0) shifted += TimeSpan.TicksPerDay;
			return new TimeSpan(shifted).TotalSeconds;
		}

		/// <summary>The time of day for a Unix millisecond count that is already on the shared
		/// clock.</summary>
		public static double SharedAtUnixMs(long unixMs) {
			// Not wrapped: only a non-negative count lands in [0, 86400).
			return unixMs % MillisecondsPerDay / 1000.0;
		}

		/// <summary>Record how far the server's clock stands ahead of this PC's, so everything keyed off
		/// Shared agrees with it.</summary>
		/// <remarks>
		///   There is no TimeSpan overload, the millisecond count is it: one unit for the field, the
		///   exchange that fills it and the caller all talk, and a constructor away -- `TimeSpan.FromMilliseconds(ms)`
		///   for an offset worked out in ticks, `(long)ts.TotalMilliseconds` for one worked out as a
		///   difference of DateTimes.  A TimeSpan here would have arrived carrying the writer's tick
		///   resolution with it, and this class would have to decide whether to keep that or quietly
		///   truncate on the way in.
		/// </remarks>
		public static void SetServerOffset(long offsetMs) {
			Interlocked.Exchange(ref serverOffsetMs, offsetMs);
		}

		/// <summary>Forget a server offset that can no longer be trusted; Shared falls back on this
		/// PC's own clock.</summary>
		public static void ClearServerOffset() {
			Interlocked.Exchange(ref serverOffsetMs, 0);
		}

		/// <summary>The offset currently used by Shared, millisecond-resolution, for an observable test</summary>
		public static long ServerOffsetMs {
			get { return Interlocked.Read(ref serverOffsetMs); }
		}

		/// <summary>This player's own clock: monotonic seconds since the program started.</summary>
		public static double Local {
			get { return Monotonic.Elapsed.TotalSeconds; }
		}

		/// <summary>Hold Shared and Local for the frame that begins; a nested call keeps the outer
		/// frame's values.</summary>
		public static void BeginFrame() {
			// Only the outermost call samples the clocks. Every BeginFrame needs its EndFrame, or
			// later frames keep the stale values.
			if (frameDepth++ > 0) return;  // a re-entrant caller inherits the outer frame
			frameShared = Shared;
			frameLocal = Local;
		}

		public static void EndFrame() {
			// An EndFrame without a matching BeginFrame is ignored.
			if (frameDepth > 0) frameDepth--;
		}

		/// <summary>The shared time held for the current frame, or Shared read live outside
		/// one.</summary>
		public static double FrameShared {
			get { return frameDepth > 0 ? frameShared : Shared; }
		}

		/// <summary>This player's monotonic time held for the current frame, or Local read live
		/// outside one.  Monotonic, so unaffected by a clock step, slew, DST change or NTP sync.</summary>
		public static double FrameLocal {
			get { return frameDepth > 0 ? frameLocal : Local; }
		}
	}
}
