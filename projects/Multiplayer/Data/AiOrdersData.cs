/*
 * Holds the plain data passed around for dispatcher control of trains. An AiCommandData carries
 * one instruction, an AiCommandResultData answers it, and an AiOrdersData keeps everything
 * standing against one train. The classes have only public fields with initialisers, read-only
 * properties and Copy methods. Much of AiOrdersData comes in pairs of a serial and a consumed or
 * acknowledged serial, and its properties read an action as pending while the first runs ahead of
 * the second. Both Copy methods start from MemberwiseClone and then replace each list and nested
 * object with a new one built through the element's own Copy.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Multiplayer.Data {
	/// <summary>One instruction from a dispatcher about a train.</summary>
	public class AiCommandData {
		/// <summary>Distinguishes one command from another.</summary>
		public int CommandId;

		public int TrainId;
		public AiCommandKind Kind;

		public bool Flag;

		/// <summary>In kilometres per hour, in whichever unit <see cref="SpeedUnit" /> names.</summary>
		public double SpeedKph;

		public AiAuthority Authority;

		/// <summary>
		/// Starts at -1 rather than 0, which would look like a real index; TrackPosition and the
		/// other positions below start at NaN in the same way.
		/// </summary>
		public int StationIndex = -1;

		public double TrackPosition = double.NaN;

		public string Label;
		public string DispatcherName;

		public int ControlId;
		public int HornEventId;
		public AiHornType HornType;
		public double DurationSeconds;

		public bool Confirmed;

		public double FromPosition = double.NaN;
		public double ToPosition = double.NaN;
		public double Position = double.NaN;

		public int SignalSection = -1;

		public int PlayerId = -1;

		public int WorkZoneId;

		public AiWorkZoneInstruction WorkZoneInstruction;

		/// <summary>
		/// Defaults to 100 m, as AiOrdersData.WorkZoneHornMetres does. WorkZoneBrakeEarly and
		/// WorkZoneResumeAfter below default to false here but to true in AiOrdersData, so a
		/// command that leaves them unset carries false.
		/// </summary>
		public double WorkZoneHornMetres = 100;

		public bool WorkZoneBrakeEarly;
		public bool WorkZoneSoundHorn;
		public bool WorkZoneResumeAfter;

		public int JourneyStep;

		public int SpawnRequestId;

		public string TrainFolder;

		public string StationName;

		public SpawnLocationKind LocationKind;
		public int RailIndex;
		public string RunId;
		public string CallSign;
		public string Timetable;
		public int RequestSerial;
		public AiRequestInstruction Instruction;
		public double ApproachSpeedKph;
		public AiRecoveryMode RecoveryMode;
		public AiJourneyData Journey;
		public TakeoverMode TakeoverMode;
		public bool AutoReclaimTransfer;
		public bool AutoReclaimNotify;
		public bool AutoReclaimCancelOnDisconnect;
		public UncoupleInstructionData Uncouple;
		public RecoupleAction RecoupleAction;
		public RecoupleData Recouple;
		public ConsistOperationAction ConsistOperationAction;
		public ConsistOperationData ConsistOperation;
		public bool HornOneShot;

		/// <summary>The unit <see cref="SpeedKph" /> was entered in.</summary>
		public AiSpeedUnit SpeedUnit;

		public bool CrossoverExtendedRed;
		public CrossoverOverrideAfter CrossoverAfterCleared;
		public bool CrossoverNotify;
		public double StopSeconds;
		public double MaxHoldSeconds;
		public string HornPattern;
		public AiHornDirection HornDirection;
		/// <summary>
		/// These two start as empty strings, unlike Label, DispatcherName and the other strings in
		/// this class, which start null.
		/// </summary>
		public string CrossoverConnectionId = string.Empty;
		public string CrossoverNote = string.Empty;

		/// <summary>Extras a service is to pick up or put down along its run, in run order.</summary>
		public List<SpecialInstructionData> SpecialInstructions = new List<SpecialInstructionData>();

		public List<SpecialJourneyData> SpecialJourneys = new List<SpecialJourneyData>();

		/// <summary>A copy of this command, so nothing it points at is shared with the original.</summary>
		public AiCommandData Copy() {
			// MemberwiseClone copies every field, which settles the value fields and strings; the
			// lines after replace each reference to a list or nested object, since the clone would
			// otherwise point at the original's.
			AiCommandData copy = (AiCommandData) this.MemberwiseClone();
			copy.Journey = this.Journey == null ? null : this.Journey.Copy();
			// A null list becomes an empty list in the copy and null entries stay null in place,
			// so the copy's list is never null and keeps the original's length and order.
			copy.SpecialInstructions = (this.SpecialInstructions ?? new List<SpecialInstructionData>()).Select((SpecialInstructionData i) => i == null ? null : i.Copy()).ToList<SpecialInstructionData>();
			copy.SpecialJourneys = (this.SpecialJourneys ?? new List<SpecialJourneyData>()).Select((SpecialJourneyData j) => j == null ? null : j.Copy()).ToList<SpecialJourneyData>();
			// Each nested object is copied only when present; a null stays null.
			copy.Uncouple = this.Uncouple == null ? null : this.Uncouple.Copy();
			copy.Recouple = this.Recouple == null ? null : this.Recouple.Copy();
			copy.ConsistOperation = this.ConsistOperation == null ? null : this.ConsistOperation.Copy();
			return copy;
		}
	}

	/// <summary>The answer to one command: whether it was carried out, and why not where it was refused.</summary>
	public class AiCommandResultData {
		/// <summary>
		/// Repeats CommandId, TrainId, Kind, DispatcherName and the id fields of AiCommandData
		/// under the same names, and adds Accepted and Reason.
		/// </summary>
		public int CommandId;
		public int TrainId;
		public AiCommandKind Kind;
		public bool Accepted;
		public string Reason;
		public string DispatcherName;
		public int ControlId;
		public int HornEventId;
		public int WorkZoneId;
		public int SpawnRequestId;
	}

	/// <summary>The orders standing against one train.</summary>
	public class AiOrdersData {
		public int TrainId;
		public bool Enabled = true;
		public AiAuthority Authority;
		public double SpeedLimitKph;
		public bool SpeedIsRestricted;
		public double SpeedFromPosition = double.NaN;
		public double SpeedToPosition = double.NaN;
		public AiHoldKind Hold;
		public double HoldPosition = double.NaN;
		public string HoldLabel = string.Empty;
		/// <summary>
		/// Each serial and consumed-serial pair here and below reads as pending only while the
		/// first is greater, so both at zero means nothing is pending. Only the gap between the two
		/// matters, not their values.
		/// </summary>
		public int SkipSerial;
		public int SkipConsumedSerial;
		public int DepartureSerial;
		public int DepartureConsumedSerial;
		public bool ReturnToPlayer;
		public int ReturningPlayerId = -1;
		public string ReturningPlayerName = string.Empty;
		public bool CompleteRun;
		public string CompleteRunBy = string.Empty;
		public string LastCommandBy = string.Empty;
		public long UpdatedUnixMs;
		public int Revision;
		public bool Immobilized;
		public int JumpSerial;
		public int JumpConsumedSerial;
		public int JumpStationIndex = -1;
		public int AlertSerial;
		public int AlertAcknowledgedSerial;
		public string AlertReason = string.Empty;
		public string AlertAcknowledgedBy = string.Empty;
		public long AlertRaisedUnixMs;
		public AiIdleLevel IdleLevel;
		public long IdleSinceUnixMs;
		public int IdleSerial;
		public string TakeOverApprovedBy = string.Empty;

		/// <summary>
		/// NextSpeedControlId and NextHornEventId both start at 1, not 0.
		/// </summary>
		public List<AiSpeedControlData> SpeedControls = new List<AiSpeedControlData>();
		public int NextSpeedControlId = 1;
		public List<AiHornEventData> HornEvents = new List<AiHornEventData>();
		public int NextHornEventId = 1;

		public bool HoldDoorsOpen;
		public double DoorReopenSeconds;
		public string DoorSettingsBy = string.Empty;
		public int CloseDoorsSerial;
		public int CloseDoorsConsumedSerial;
		public bool DoorReopenSpent;
		public long DoorReopenedUnixMs;
		public int DoorReopenStationIndex = -1;

		public int WorkZoneId;
		public AiWorkZoneInstruction WorkZoneInstruction;
		public double WorkZoneSpeedKph;
		public bool WorkZoneBrakeEarly = true;
		public double WorkZoneHornMetres = 100;
		public bool WorkZoneSoundHorn;
		public bool WorkZoneResumeAfter = true;
		public string WorkZoneInstructionBy = string.Empty;
		public int WorkZoneAskSerial;
		public int WorkZoneReleaseSerial;
		public int WorkZoneReleaseConsumedSerial;
		public int WorkZoneBypassSerial;
		public int WorkZoneBypassConsumedSerial;
		public long WorkZoneInstructionUnixMs;

		/// <summary>
		/// AwaitingHandBack and HandBackAtPosition read these two fields, and the station takes
		/// precedence over the position.
		/// </summary>
		public int HandBackStationIndex = -1;
		public double HandBackPosition = double.NaN;
		public long HandBackDeadlineUnixMs;
		public long HandBackLapsedUnixMs;
		public bool ForceControl;
		public string ForceControlBy;
		public long ForceControlUnixMs;

		public int RequestSerial;
		public AiRequestKind RequestKind;
		public AiRequestState RequestState;
		public string RequestReason = string.Empty;
		public long RequestRaisedUnixMs;
		public long RequestHoldUntilUnixMs;
		public long RequestSinceUnixMs;
		public int RequestStationIndex = -1;
		public double RequestStopPosition = double.NaN;
		public double RequestOvershootMetres;
		public int RequestCarsAtPlatform;
		public int RequestSection = -1;
		public bool RequestSectionDeviceActive = true;
		public double RequestSignalPosition = double.NaN;
		public double RequestDistance = double.NaN;
		public AiSignalCondition RequestCondition;
		public AiSignalIndication RequestIndication;
		public SignalFailureEffect RequestFailureEffect;
		public int RequestLastSignalSection = -1;
		public AiSignalIndication RequestLastSignalIndication;
		public int RequestNextSignalSection = -1;
		public AiSignalIndication RequestNextSignalIndication;
		public AiRequestEnd RequestEnd;

		public int AnswerSerial;
		public int AnswerRequestSerial;
		public AiRequestInstruction AnswerInstruction;
		public double AnswerSpeedKph;
		public double AnswerApproachSpeedKph;
		public double AnswerStopSeconds;
		public double AnswerMaxHoldSeconds;
		public string AnswerBy = string.Empty;
		public long AnswerUnixMs;
		public int AnswerConsumedSerial;
		public int RestrictionDoneSerial;

		public AiSafetyStopPhase SafetyStopPhase;
		public long SafetyStopPhaseSinceUnixMs;

		/// <summary>
		/// PassAuthorised reads PassSection and PassSerial alone, with no consumed serial, so a
		/// pass stays authorised until one of them is reset.
		/// </summary>
		public int PassSection = -1;
		public double PassLimitKph;
		public int PassSerial;
		public string PassBy = string.Empty;
		public long PassUnixMs;
		public int PassedSection = -1;
		public int PassedSerial;
		public long PassedUnixMs;
		public bool FollowUpArmed;

		public int RecoverySerial;
		public int RecoveryConsumedSerial;
		public AiRecoveryMode RecoveryMode;
		public string RecoveryBy = string.Empty;
		public long RecoveryUnixMs;
		public int RecoveryCount;
		public AiRecoveryOutcome RecoveryOutcome;
		public AiRecoveryBlock RecoveryBlock;
		public string RecoveryDetail = string.Empty;

		public double DwellSeconds;
		public string DwellSetBy = string.Empty;

		public long ReturningPlayerJoinedUnixMs;
		public AiClaimBasis ClaimBasis;
		public string ClaimConfirmedBy = string.Empty;
		/// <summary>
		/// HasClaimCandidate treats -1 as no candidate; an id of 0 counts as a candidate.
		/// </summary>
		public int ClaimCandidateId = -1;
		public string ClaimCandidateName = string.Empty;
		public long ClaimCandidateJoinedUnixMs;
		public AiClaimBasis ClaimCandidateBasis;

		public AiJourneyData Journey;
		public int JourneyStepsDone;
		public AiJourneyPhase JourneyPhase;
		public long JourneyArrivedUnixMs;

		public string RequestCrossoverId = string.Empty;
		public int RequestCrossoverRail;
		public double RequestCrossoverPosition = double.NaN;
		public CrossoverHoldCause RequestCrossoverCause;
		public string RequestCrossoverDetail = string.Empty;

		public List<SpecialInstructionData> SpecialInstructions = new List<SpecialInstructionData>();
		public List<SpecialInstructionProgressData> SpecialInstructionProgress = new List<SpecialInstructionProgressData>();
		public string SpecialInstructionsBy = string.Empty;
		public string SpecialInstructionsProfile = string.Empty;
		public long SpecialInstructionsUnixMs;
		public List<SpecialJourneyData> SpecialJourneys = new List<SpecialJourneyData>();

		public AiJourneyData AiPath;
		public string AiPathBy = string.Empty;

		public double ReclaimPosition = double.NaN;
		public string ReclaimDenied = string.Empty;
		public long ReclaimDeniedUnixMs;

		public AutoReclaimState AutoReclaim;
		public AutoReclaimLocation AutoReclaimLocation;
		public int AutoReclaimStationIndex = -1;
		public int AutoReclaimSignalSection = -1;
		public double AutoReclaimPosition = double.NaN;
		public string AutoReclaimLabel = string.Empty;
		public bool AutoReclaimTransfer;
		public bool AutoReclaimNotify;
		public bool AutoReclaimCancelOnDisconnect;
		public string AutoReclaimBy = string.Empty;
		public long AutoReclaimUnixMs;
		public AutoReclaimConditions AutoReclaimMet;
		public long AutoReclaimSinceUnixMs;
		public string AutoReclaimDetail = string.Empty;

		public long StartHoldUntilUnixMs;

		/// <summary>Fresh orders for a train, with nothing set.</summary>
		public static AiOrdersData Default(int trainId) {
			// Only TrainId is set. Every other field keeps its initialiser, so fresh orders are
			// enabled and have -1 indexes, NaN positions, empty strings for most text, empty lists
			// and both next ids at 1.
			return new AiOrdersData { TrainId = trainId };
		}

		public bool AlertOpen {
			get {
				// Example: AlertSerial 3 with AlertAcknowledgedSerial 2 is open; once the
				// acknowledged serial reaches 3 it is closed, and 0 against 0 is never open.
				return this.AlertSerial > this.AlertAcknowledgedSerial;
			}
		}

		/// <summary>
		/// Uses the same comparison as AlertOpen; SkipPending, DepartureAuthorized,
		/// CloseDoorsPending, WorkZoneReleasePending, WorkZoneBypassPending, AnswerPending and
		/// RecoveryPending work the same way.
		/// </summary>
		public bool JumpPending {
			get {
				return this.JumpSerial > this.JumpConsumedSerial;
			}
		}

		public bool SkipPending {
			get {
				return this.SkipSerial > this.SkipConsumedSerial;
			}
		}

		public bool DepartureAuthorized {
			get {
				return this.DepartureSerial > this.DepartureConsumedSerial;
			}
		}

		public bool CloseDoorsPending {
			get {
				return this.CloseDoorsSerial > this.CloseDoorsConsumedSerial;
			}
		}

		public bool HasWorkZoneInstruction {
			get {
				// Needs both a positive zone id and an instruction other than None; an instruction
				// against zone 0 does not count.
				return this.WorkZoneId > 0 && this.WorkZoneInstruction != AiWorkZoneInstruction.None;
			}
		}

		public bool WorkZoneReleasePending {
			get {
				return this.WorkZoneReleaseSerial > this.WorkZoneReleaseConsumedSerial;
			}
		}

		public bool WorkZoneReleased {
			get {
				// Compares the release serial with the ask serial, not with a consumed serial. Ask
				// 2 with release 2 is released, ask 3 with release 2 is not, and with no ask at
				// all (0) it is never released.
				return this.WorkZoneAskSerial > 0 && this.WorkZoneReleaseSerial >= this.WorkZoneAskSerial;
			}
		}

		public bool WorkZoneBypassPending {
			get {
				return this.WorkZoneBypassSerial > this.WorkZoneBypassConsumedSerial;
			}
		}

		public bool AwaitingHandBack {
			get {
				// A positive deadline is needed in every case. Example: station 4 with a deadline
				// is awaiting; station -1, position 1200 and a deadline is awaiting at a position;
				// station -1 with a NaN position is not.
				return this.HandBackDeadlineUnixMs > 0 && (this.HandBackStationIndex >= 0 || this.HandBackAtPosition);
			}
		}

		public bool HandBackAtPosition {
			get {
				// Infinite positions are rejected along with NaN, and any station index of 0 or
				// above makes this false, so a station always wins over a position.
				return this.HandBackStationIndex < 0 && !double.IsNaN(this.HandBackPosition) && !double.IsInfinity(this.HandBackPosition);
			}
		}

		public bool HasRequest {
			get {
				// Open and Held both count as a standing request; every other state does not.
				return this.RequestState == AiRequestState.Open || this.RequestState == AiRequestState.Held;
			}
		}

		public bool RequestOpen {
			get {
				return this.RequestState == AiRequestState.Open;
			}
		}

		public bool RequestHeld {
			get {
				return this.RequestState == AiRequestState.Held;
			}
		}

		public bool AnswerPending {
			get {
				return this.AnswerSerial > this.AnswerConsumedSerial;
			}
		}

		public bool PassAuthorised {
			get {
				return this.PassSection >= 0 && this.PassSerial > 0;
			}
		}

		public bool RecoveryPending {
			get {
				return this.RecoverySerial > this.RecoveryConsumedSerial;
			}
		}

		public bool HasClaimCandidate {
			get {
				return this.ClaimCandidateId >= 0;
			}
		}

		public bool ClaimDecided {
			get {
				// Either an approval or a confirmation settles the claim; a null or empty string
				// counts as neither.
				return !string.IsNullOrEmpty(this.TakeOverApprovedBy) || !string.IsNullOrEmpty(this.ClaimConfirmedBy);
			}
		}

		/// <summary>A copy of these orders, so nothing they point at is shared with the original.</summary>
		public AiOrdersData Copy() {
			AiOrdersData copy = (AiOrdersData) this.MemberwiseClone();
			// A null source list gives an empty list in the copy, with its capacity sized to the
			// source count.
			copy.SpeedControls = new List<AiSpeedControlData>(this.SpeedControls == null ? 0 : this.SpeedControls.Count);
			if (this.SpeedControls != null) {
				foreach (AiSpeedControlData control in this.SpeedControls) {
					copy.SpeedControls.Add(control.Copy());
				}
			}

			copy.HornEvents = new List<AiHornEventData>(this.HornEvents == null ? 0 : this.HornEvents.Count);
			if (this.HornEvents != null) {
				foreach (AiHornEventData hornEvent in this.HornEvents) {
					copy.HornEvents.Add(hornEvent.Copy());
				}
			}

			// Journey and AiPath are copied separately, so the copy shares neither with the
			// original, even where both fields point at the same object.
			copy.Journey = this.Journey == null ? null : this.Journey.Copy();
			copy.AiPath = this.AiPath == null ? null : this.AiPath.Copy();
			// As in AiCommandData.Copy, null lists become empty and null entries stay null;
			// SpecialInstructionProgress and SpecialJourneys get the same treatment.
			copy.SpecialInstructions = (this.SpecialInstructions ?? new List<SpecialInstructionData>()).Select((SpecialInstructionData i) => i == null ? null : i.Copy()).ToList<SpecialInstructionData>();
			copy.SpecialInstructionProgress = (this.SpecialInstructionProgress ?? new List<SpecialInstructionProgressData>()).Select((SpecialInstructionProgressData p) => p == null ? null : p.Copy()).ToList<SpecialInstructionProgressData>();
			copy.SpecialJourneys = (this.SpecialJourneys ?? new List<SpecialJourneyData>()).Select((SpecialJourneyData j) => j == null ? null : j.Copy()).ToList<SpecialJourneyData>();
			return copy;
		}
	}
}
