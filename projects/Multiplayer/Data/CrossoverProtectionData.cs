using System;
using System.Collections.Generic;
using OpenBveApi.Runtime;

namespace Multiplayer.Data
{
	/// <summary>One protecting or approach signal in the session's protection.</summary>
	public class ProtectionSignalData
	{
		public int Section = -1;
		public double Position = double.NaN;
		public ProtectionAspect Aspect;
		/// <summary>Extended junction protection.</summary>
		public bool Extended;
		public ProtectionRole Role;
		/// <summary>
		/// A field-by-field copy, which is enough only while every field is a value.
		/// </summary>
		public ProtectionSignalData Copy() { return (ProtectionSignalData)MemberwiseClone(); }
	}

	/// <summary>One AI's reservation, as the server carries it: the signals, the area with its
	/// fouling point, and the dispatcher's particulars. Times are Unix milliseconds (0 where none;
	/// an empty string is "none" for a missing name). The areas are distances along Track 0, NaN
	/// where unknown.</summary>
	public class CrossoverReservationData
	{
		public string Id = string.Empty;
		public int TrainId = -1;
		public string TrainName = string.Empty;
		public CrossoverReservationKind Kind;
		/// <summary>The connection whose crossover the hold stands short of.</summary>
		public string ConnectionId = string.Empty;
		public string Name = string.Empty;
		public bool RunsDown;
		public List<ProtectionSignalData> Signals = new List<ProtectionSignalData>();
		public double AreaRear = double.NaN;
		public double AreaFront = double.NaN;
		public double Fouling = double.NaN;
		public double ReleasePosition = double.NaN;
		public CrossoverReservationState State;
		public long RequestedUnixMs;
		public long GrantedUnixMs;
		public long ConfirmedUnixMs;
		public bool HostLost;
		public string Reason = string.Empty;
		public CrossoverPriorityBasis Basis;
		public int OtherTrainId = -1;
		public string OtherTrainName = string.Empty;
		public CrossoverDispatcherAnswer Answer;
		public string AnswerBy = string.Empty;
		/// <summary>Whether the dispatcher's override is in force.</summary>
		public bool Override;
		/// <summary>The dispatcher's name (an empty string is "none").</summary>
		public string OverrideBy = string.Empty;
		/// <summary>The optional note.</summary>
		public string OverrideNote = string.Empty;
		/// <summary>Auto-Cancel's fixed time, or 0 for Never.</summary>
		public long OverrideAutoCancelUnixMs;
		/// <summary>The condition that ends the override by itself.</summary>
		public CrossoverOverrideAfter OverrideAfterCleared;
		/// <summary>The player train the override names.</summary>
		public int OverridePlayerId = -1;
		public string OverridePlayerName = string.Empty;
		public double OriginalAreaRear = double.NaN;
		public bool OverrideNotify;
		public long OverrideBegunUnixMs;
		public long OverrideCrossingUnixMs;
		/// <summary>The held signals as they were before the override; null while the hold is
		/// ordinary. Cloned with the record, never shared.</summary>
		public List<ProtectionSignalData> OriginalSignals;
		public CrossoverReservationData Copy()
		{
			// MemberwiseClone copies fields shallowly, so the two signal lists would still be
			// shared with this record; both are rebuilt below with each signal copied. Strings are
			// immutable and can stay shared.
			var copy = (CrossoverReservationData)MemberwiseClone();
			// A null Signals list comes back as an empty list, and null entries are kept as null.
			copy.Signals = new List<ProtectionSignalData>(Signals == null ? 0 : Signals.Count);
			if (Signals != null) { foreach (var s in Signals) { copy.Signals.Add(s == null ? null : s.Copy()); } }
			// Unlike Signals, a null OriginalSignals stays null, because null marks an ordinary
			// hold rather than an empty one.
			copy.OriginalSignals = OriginalSignals == null ? null : OriginalSignals.ConvertAll(s => s == null ? null : s.Copy());
			return copy;
		}
	}

	/// <summary>The session's reservations, with the records of how overrides ended.</summary>
	public class CrossoverProtectionData
	{
		public int Serial;
		public List<CrossoverReservationData> Reservations = new List<CrossoverReservationData>();
		public List<CrossoverOverrideEndedData> Ended = new List<CrossoverOverrideEndedData>();
		public CrossoverProtectionData Copy()
		{
			// The lists would be shared after this shallow copy, so both are replaced below.
			// Serial is a value and is copied as it stands.
			var copy = (CrossoverProtectionData)MemberwiseClone();
			// A null Reservations list becomes an empty one. Each record goes through its own
			// Copy, so its signal lists are not shared either.
			copy.Reservations = new List<CrossoverReservationData>(Reservations == null ? 0 : Reservations.Count);
			if (Reservations != null) { foreach (var r in Reservations) { copy.Reservations.Add(r == null ? null : r.Copy()); } }
			// A null Ended list also becomes an empty list, and null entries stay null.
			copy.Ended = Ended == null ? new List<CrossoverOverrideEndedData>() : Ended.ConvertAll(e => e == null ? null : e.Copy());
			return copy;
		}
	}

	/// <summary>A client's ask about a reservation.</summary>
	public class CrossoverReservationRequestData
	{
		public CrossoverReservationAction Action;
		public int TrainId = -1;
		public string ReservationId = string.Empty;
		public string ConnectionId = string.Empty;
		public CrossoverReservationKind Kind;
		public bool RunsDown;
		public string Name = string.Empty;
		public List<ProtectionSignalData> Signals = new List<ProtectionSignalData>();
		public double AreaRear = double.NaN;
		public double AreaFront = double.NaN;
		public double Fouling = double.NaN;
		public double ReleasePosition = double.NaN;
		public string By = string.Empty;
		public string Detail = string.Empty;
	}
}
