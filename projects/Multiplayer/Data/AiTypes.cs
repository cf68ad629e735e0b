/*
 * Enums and plain data structs that describe an AI-driven train: its authority, braking, commands,
 * dwell, holds, horn, idle causes, journey, recovery, dispatcher requests, signals, work zones and
 * auto-reclaim. Every enum here is byte-backed, so each member must stay within 0 to 255. Several
 * enums give early members explicit values and let later ones number on implicitly, so inserting a
 * member ahead of an implicit one shifts every value after it. The System import supplies the
 * Flags attribute used by the two flag sets.
 */
using System;

namespace Multiplayer.Data
{
	/// <summary>
	/// The members after Hold number on implicitly, from ByProcedure at 4 to Secure at 7.
	/// </summary>
	public enum AiAuthority : byte
	{
		Normal = 0,
		Restricted = 1,
		Supervised = 2,
		Hold = 3,
		ByProcedure,
		NextStation,
		Passing,
		Secure
	}

	public struct AiBrakingJudgement
	{
		public AiBrakingTarget Target;
		public double Room;
		public double Onset;
		public double Required;
		public bool Brakes;
		public bool Near;
		public bool Emergency;
	}

	/// <summary>
	/// None is 0, so an unset or default-valued field of this type reads as None.
	/// </summary>
	public enum AiBrakingTargetKind : byte
	{
		None = 0,
		StationStop = 1,
		RedSignal = 2,
		SignalAtDanger = 3,
		Aspect = 4,
		RouteLimit = 5,
		StopPosition = 6,
		StopNow = 7,
		Restriction = 8,
		TrainAhead = 9,
		TrackEnd = 10,
		Buffer = 11,
		SkippedStop = 12,
		Crossover = 13,
		JunctionSpeed = 14
	}

	public enum AiClaimBasis : byte
	{
		None = 0,
		Account = 1,
		Name = 2,
		SameTrain = 3,
		TakeOver = 4,
		Chosen = 5,
		Paired = 6
	}

	/// <summary>
	/// Value 45 has no member, and no member is 0, so a default-valued AiCommandKind names no
	/// command. After CrossoverOverride at 52 the implicit members run from CutStateOnly at 53 to
	/// AiReclaimRequest at 58.
	/// </summary>
	public enum AiCommandKind : byte
	{
		SetEnabled = 1,
		SetSpeedControl = 2,
		ProceedRestricted = 3,
		CancelSpeedControl = 4,
		HoldAtNextStation = 5,
		HoldAtLocation = 6,
		ReleaseHold = 7,
		ResumeTimetable = 8,
		SkipNextStop = 9,
		AuthorizeDeparture = 10,
		SetAuthority = 11,
		ReturnControlToPlayer = 12,
		CompleteRunAndDispose = 13,
		Dispose = 14,
		HoldAtNextSignal = 15,
		AcknowledgeAlert = 16,
		AllowTakeOver = 17,
		EditSpeedControl = 18,
		AcknowledgeIdle = 19,
		SetHornEvent = 20,
		EditHornEvent = 21,
		CancelHornEvent = 22,
		EnableHornEvent = 23,
		SetHoldDoorsOpen = 24,
		SetDoorReopenThreshold = 25,
		CloseDoorsNow = 26,
		SetWorkZoneInstruction = 27,
		ClearWorkZoneInstruction = 28,
		ReleaseWorkZoneHold = 29,
		SetHeldTrainName = 30,
		SpawnTrain = 31,
		CancelSpawn = 32,
		ForceControlToPlayer = 33,
		AnswerAiRequest = 34,
		RecoverAi = 35,
		SetDwellTime = 36,
		LaunchPlayer = 37,
		ChooseReturningPlayer = 38,
		SpawnTfo = 39,
		SkipJourneyStep = 40,
		ClearJourney = 41,
		SetJourney = 42,
		SetSpecialInstructions = 43,
		RequestTakeover = 44,
		SetAiPath = 46,
		QueueAutoReclaim = 47,
		UncoupleTrain = 48,
		RecoupleTrain = 49,
		ConsistOperation = 50,
		EnableSpeedControl = 51,
		CrossoverOverride = 52,
		CutStateOnly,
		Reposition,
		InitiateNewHost,
		CeaseDispatchingDeadTraction,
		AssignTrainToPlayer,
		AiReclaimRequest
	}

	public enum AiDoorBlock : byte
	{
		None = 0,
		Moving = 1,
		OutsideStoppingZone = 2,
		BrakesReleased = 3,
		Interlock = 4
	}

	/// <summary>
	/// The fields ending in UnixMs are long because Unix time in milliseconds is far beyond the
	/// Int32 range.
	/// </summary>
	public struct AiDwellPlan
	{
		public double BoardingSeconds;
		public AiDwellSource Source;
		public double DepartureRouteTime;
		public long ArrivedUnixMs;
		public long DepartureDueUnixMs;
		public long ScheduledDepartureUnixMs;
	}

	public enum AiDwellSource : byte
	{
		None = 0,
		Default = 1,
		Override = 2,
		Timetable = 3
	}

	public enum AiHoldKind : byte
	{
		None = 0,
		NextStation = 1,
		Location = 2,
		NextSignal = 3
	}

	/// <summary>
	/// Up and Down follow Reverse implicitly, as 3 and 4.
	/// </summary>
	public enum AiHornDirection : byte
	{
		Both = 0,
		Forward = 1,
		Reverse = 2,
		Up,
		Down
	}

	/// <summary>
	/// AutomaticChimeWarning and Passing follow Music implicitly, as 4 and 5.
	/// </summary>
	public enum AiHornType : byte
	{
		None = 0,
		Primary = 1,
		Secondary = 2,
		Music = 3,
		AutomaticChimeWarning,
		Passing
	}

	/// <summary>
	/// Values 9 to 11 are unused. WaitingForDeparture is 12, and the implicit members continue from
	/// None at 13 up to WorkZoneYield at 23. None is therefore not 0 here, and a default-valued
	/// AiIdleCause reads as Moving.
	/// </summary>
	public enum AiIdleCause : byte
	{
		Moving = 0,
		StationDwell = 1,
		AwaitingAuthorisation = 2,
		RedSignal = 3,
		HoldOrder = 4,
		Immobilized = 5,
		NoInstruction = 6,
		AwaitingRelease = 7,
		AwaitingInstruction = 8,
		WaitingForDeparture = 12,
		None,
		AtPassingOccasion,
		HardwareProtection,
		HeldFromGone,
		HoldingAtTheLine,
		Junction,
		PlannedHold,
		SignalAspect,
		StartHold,
		TimetableWait,
		UnreportableReason,
		WorkZoneYield
	}

	public enum AiIdleLevel : byte
	{
		None = 0,
		Notice = 1,
		Requesting = 2,
		Assistance = 3,
		Awaiting = 4
	}

	public enum AiJourneyActionWhen : byte
	{
		Approach = 0,
		Reach = 1,
		SignalFault = 2,
		Pass = 3
	}

	public enum AiJourneyDoors : byte
	{
		None = 0,
		Left = 1,
		Right = 2,
		Both = 3
	}

	public enum AiJourneyEnd : byte
	{
		Dispose = 0,
		HoldForDispatcher = 1
	}

	/// <summary>
	/// The members after Finished number on implicitly, from Arrived at 6 to WaitingForDeparture at
	/// 11.
	/// </summary>
	public enum AiJourneyPhase : byte
	{
		None = 0,
		Running = 1,
		Dwelling = 2,
		ClosingDoors = 3,
		WaitingForDispatcher = 4,
		Finished = 5,
		Arrived,
		AtStep,
		Completed,
		Departing,
		Stopped,
		WaitingForDeparture
	}

	public enum AiJourneyStepKind : byte
	{
		Pass = 0,
		Stop = 1
	}

	public enum AiPassOccasion : byte
	{
		Short = 0,
		Crossing = 1,
		Beyond = 2,
		CrossedEarlier = 3,
		Stale = 4
	}

	/// <summary>
	/// Both is the same value as Left | Right, so a test such as HasFlag(Left) is also true for
	/// Both.
	/// </summary>
	[Flags]
	public enum AiPlatformSide : byte
	{
		None = 0,
		Left = 1,
		Right = 2,
		Both = 3
	}

	/// <summary>
	/// Numbering starts at 1, so a default-valued AiQuickAction is 0 and names no action.
	/// </summary>
	public enum AiQuickAction : byte
	{
		Caution = 1,
		StopAtNextSignal = 2,
		Hold = 3,
		Immobilize = 4,
		Release = 5,
		Jump = 6
	}

	public enum AiRecoveryBlock : byte
	{
		None = 0,
		RedSignal = 1,
		RouteBlocked = 2,
		DoorsNotSecured = 3,
		HoldInstruction = 4,
		NoValidPath = 5,
		AiError = 6
	}

	public struct AiRecoveryFacts
	{
		public AiRecoveryMode Mode;
		public double Seconds;
		public bool Derailed;
		public string AiFault;
		public string HoldReason;
		public bool DoorsOpen;
		public bool DoorsInterlocked;
		public bool AtRedSignal;
		public bool BlockOccupied;
		public string NoPathReason;
		public bool Moving;
		public bool DwellAhead;
		public bool Starting;
	}

	public enum AiRecoveryMode : byte
	{
		None = 0,
		RestartLogic = 1,
		ResumeNormal = 2,
		ForceRecovery = 3
	}

	/// <summary>
	/// Judging follows Failed implicitly, as 5.
	/// </summary>
	public enum AiRecoveryOutcome : byte
	{
		None = 0,
		Recovering = 1,
		Resumed = 2,
		Unable = 3,
		Failed = 4,
		Judging
	}

	public enum AiRequestEnd : byte
	{
		None = 0,
		Answered = 1,
		ConditionCleared = 2,
		HandedBack = 3,
		ForceControl = 4
	}

	public enum AiRequestInstruction : byte
	{
		None = 0,
		OvershootProceed = 1,
		OvershootOpenDoors = 2,
		OvershootLeaveRestricted = 3,
		SignalProceedRestricted = 4,
		SignalHold = 5,
		SignalSafetyStop = 6,
		SignalProceedNormal = 7,
		CrossoverGrantTfo = 8,
		CrossoverPlayerFirst = 9,
		ReportAcknowledge = 10,
		ReportProceed = 11
	}

	/// <summary>
	/// BoardTrainCrew follows RouteComplete implicitly, as 8.
	/// </summary>
	public enum AiRequestKind : byte
	{
		None = 0,
		StationOvershoot = 1,
		UnknownSignal = 2,
		FollowUpSignal = 3,
		CrossoverHold = 4,
		CrossoverConflict = 5,
		SpecialInstructionReport = 6,
		RouteComplete = 7,
		BoardTrainCrew
	}

	public enum AiRequestState : byte
	{
		None = 0,
		Open = 1,
		Held = 2
	}

	/// <summary>
	/// Resumed follows Done implicitly, as 6.
	/// </summary>
	public enum AiSafetyStopPhase : byte
	{
		None = 0,
		Approach = 1,
		Stopped = 2,
		Waiting = 3,
		Passing = 4,
		Done = 5,
		Resumed
	}

	public enum AiSignalCondition : byte
	{
		None = 0,
		Off = 1,
		UnexplainedRed = 2
	}

	public enum AiSignalIndication : byte
	{
		Unknown = 0,
		Off = 1,
		Red = 2,
		Caution = 3,
		Clear = 4
	}

	public enum AiSpeedUnit : byte
	{
		Kph = 0,
		Mph = 1
	}

	/// <summary>
	/// The members from Idle onward number on implicitly, from 9 to AgainstBlock at 25.
	/// </summary>
	public enum AiStatus : byte
	{
		NormalOperation = 0,
		RestrictedSpeed = 1,
		Holding = 2,
		AwaitingSignal = 3,
		AtStation = 4,
		PlayerReconnecting = 5,
		UnableToProceed = 6,
		EmergencySafeState = 7,
		AwaitingDispatcher = 8,
		Idle,
		Pending,
		Running,
		Proceeding,
		Stopping,
		Stopped,
		Waiting,
		Warning,
		Yielding,
		Working,
		Enroute,
		Parked,
		Completed,
		Stuck,
		Fault,
		TrackTrouble,
		AgainstBlock
	}

	public enum AiTrainKind : byte
	{
		None = 0,
		AwaitingTrain = 1,
		KeptTrain = 2,
		PlayerAi = 3
	}

	public enum AiWorkZoneInstruction : byte
	{
		None = 0,
		Hold = 1,
		Proceed = 2,
		RequestRelease = 3,
		Bypass = 4
	}

	public enum AiWorkZoneStatus : byte
	{
		None = 0,
		Approaching = 1,
		Holding = 2,
		AwaitingRelease = 3,
		Proceeding = 4,
		Cleared = 5
	}

	/// <summary>
	/// All is 127, the seven single-bit members combined (1+2+4+8+16+32+64). A value equals All
	/// only when every condition bit is set. Bit 128 is unused.
	/// </summary>
	[Flags]
	public enum AutoReclaimConditions : byte
	{
		None = 0,
		OnTrack0 = 1,
		ClearedCrossover = 2,
		AtLocation = 4,
		Stopped = 8,
		BrakesSecured = 16,
		PlayerConnected = 32,
		NoRestrictions = 64,
		All = 127
	}

	public enum AutoReclaimLocation : byte
	{
		None = 0,
		NextStation = 1,
		Signal = 2,
		Position = 3
	}

	public enum AutoReclaimState : byte
	{
		None = 0,
		Pending = 1,
		AwaitingDispatcher = 2,
		Notifying = 3,
		Transferring = 4,
		Completed = 5,
		Cancelled = 6,
		Failed = 7
	}

	public enum AutoReclaimStep : byte
	{
		Watch = 0,
		AwaitDispatcher = 1,
		Notify = 2,
		Transfer = 3,
		Fail = 4,
		BackToPending = 5
	}
}
