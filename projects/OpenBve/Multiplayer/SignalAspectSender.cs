using System;
using System.Collections.Generic;
using Multiplayer;
using Multiplayer.Data;
using RouteManager2.SignalManager;

namespace OpenBve.Multiplayer {

	/// <summary>
	/// Sends a signalling host's signal aspects to the server (<see cref="PacketType.CLIENT_SIGNAL_ASPECTS"/>).
	/// Only the designated reporter sends, and only at a limited rate; on becoming the reporter it sends
	/// the full state, afterwards only the signals that changed.
	///
	/// The host sends what every signal <i>shows</i>, plus the dispatcher control mode and the live
	/// protection (hold, red-holding, red-extending, shunt overlap), so the spectators replicate the
	/// host's signalling.
	/// </summary>
	static class SignalAspectSender {

		/// <summary>Was this client the signalling reporter in the last Update?</summary>
		private static bool WasReporter;

		/// <summary>Seconds since the last batch was sent.</summary>
		private static double SinceLastSend;

		/// <summary>Minimum interval between sends.</summary>
		private const double SendIntervalSeconds = 0.25;

		/// <summary>Cap on the changes carried in one packet.</summary>
		private const int MaxChangesPerUpdate = 250;

		/// <summary>Last sent fingerprint per section index.</summary>
		private static readonly Dictionary<int, long> LastAspect = new Dictionary<int, long>();

		internal static void Reset() {
			LastAspect.Clear();
			WasReporter = false;
			SinceLastSend = 0.0;
		}

		/// <summary>
		/// True if this client is the host whose signal state the spectators replicate: no other player
		/// in the world has a lower ID (in AI host mode, no other player is in the world at all).
		/// </summary>
		internal static bool IsReporter() {
			Connection conn = Program.Connection;
			if (conn == null || conn.Data == null)
				return false;
			int own = conn.Data.ID;
			foreach (var kvp in conn.Clients) {
				AllData other = kvp.Value;
				if (!IsPlayerInTheWorld(other))
					continue;
				// In AI host mode, defer to any player in the world; otherwise to a lower ID.
				if (Program.MultiplayerAiHostMode || other.ClientData.ID < own)
					return false;
			}
			return true;
		}

		private static bool IsPlayerInTheWorld(AllData other) {
			if (other == null || other.ClientData == null) return false;
			if (other.ClientData.Type != ClientType.Operator) return false;
			if (other.TrainData == null) return false;                             // no train in the world
			return !HeldTrains.IsHeld(other.ClientData.ID);
		}

		/// <summary>
		/// The aspect number that this section currently shows, or -1 if it shows nothing steady or the
		/// displayed index is out of range.
		/// </summary>
		private static int ShownAspectNumber(Section section, double now) {
			int idx = section.SteadyDisplayAspectIndex(now);
			if (idx == int.MinValue) return -1;                     // no continuous display this frame
			if (idx < 0 || section.Aspects == null || idx >= section.Aspects.Length) return -1;
			return section.Aspects[idx].Number;
		}

		private static SignalProtectionFlags ProtectionOf(Section section) {
			SignalProtectionFlags p = SignalProtectionFlags.None;
			if (section.HasProtectionHold) {
				p |= SignalProtectionFlags.Held;
				if (section.ProtectionHoldsRed) p |= SignalProtectionFlags.Red;
				if (section.ProtectionExtendsRed) p |= SignalProtectionFlags.Extended;
			}
			// Shunt overlap
			Section over = section.ExtendedRedAhead;
			if (over != null && over.ProtectionExtendsRed) p |= SignalProtectionFlags.HeldByExtendedRedAhead;
			return p;
		}

		private static double SpeedLimitOf(Section section) {
			return section.PermittedSpeed();
		}

		/// <summary>
		/// Called once per frame. Cheap when there is nothing to send.
		/// </summary>
		internal static void Update(double timeElapsed) {
			Connection conn = Program.Connection;
			if (conn == null) return;
			Section[] sections = Program.CurrentRoute == null ? null : Program.CurrentRoute.Sections;
			if (sections == null || sections.Length == 0) return;

			SinceLastSend += timeElapsed;
			if (SinceLastSend < SendIntervalSeconds) return;
			SinceLastSend = 0.0;

			if (!IsReporter()) {
				if (WasReporter) Reset();
				return;
			}
			bool sendAll = !WasReporter;            // just became the reporter → send the full state
			WasReporter = true;

			List<SignalAspectEntry> entries = new List<SignalAspectEntry>();
			for (int i = 0; i < sections.Length; i++) {
				Section s = sections[i];
				if (s == null || s.Invisible) continue;
				int shown = ShownAspectNumber(s, Program.CurrentRoute.SecondsSinceMidnight);   // what the signal SHOWS
				// Per-signal control mode: a dispatcher's dark or explicit aspect, otherwise protection-driven.
				SignalControlMode mode =
					s.DispatcherDark ? SignalControlMode.Restrictive :
					s.DispatcherAspect >= 0 ? SignalControlMode.Dispatcher :
					SignalControlMode.Protection;
				long fp = (shown + 1) & 0xFFFFFFFF;                       // 0 = dark (display-shown side of the fingerprint)
				fp |= (long)((uint)(int)mode) << 32;                      // bits 32–33: control mode (Protection/Dispatcher/Restrictive)
				if (s.DispatcherLocked)        fp |= (1L << 40);          // bit 40: dispatcher lock
				if (s.DispatcherBlockProtection) fp |= (1L << 41);        // bit 41: dispatcher block protection
				fp |= ((s.CurrentAspect + 1) & 0xFFFFL) << 42;            // bits 42–57: current aspect
				if (s.DispatcherExtendedRed)   fp |= (1L << 58);          // bit 58: dispatcher extended red
				fp |= (long)((uint)(int)ProtectionOf(s)) << 59;           // bits 59–62: protection flags
				long prev;
				if (!sendAll && LastAspect.TryGetValue(i, out prev) && prev == fp) continue;
				if (entries.Count >= MaxChangesPerUpdate) break;          // rate-limit; the rest go next send
				LastAspect[i] = fp;
				entries.Add(new SignalAspectEntry {
					SectionIndex = i,
					TrackPosition = s.TrackPosition,
					Aspect = shown,
					SpeedLimit = SpeedLimitOf(s),
					AspectCount = s.Aspects == null ? 0 : s.Aspects.Length,
					Mode = mode,
					Locked = s.DispatcherLocked,
					BlockProtection = s.DispatcherBlockProtection,
					Protection = ProtectionOf(s)
				});
			}
			if (entries.Count == 0) return;

			SignalAspectsData data = new SignalAspectsData {
				IsFullState = sendAll,
				Entries = entries.ToArray()
			};
			conn.SendData(PacketBuilder.Init().SetType(PacketType.CLIENT_SIGNAL_ASPECTS).AddData(data).Build());
		}
	}
}
