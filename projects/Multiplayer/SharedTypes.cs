/*
 * Enums and two plain structs used across the multiplayer code: client types, input methods,
 * disconnect and removal kinds, door phases, emergency-brake causes, operator lifecycle, and
 * signal state, failures and violations. All but ClientType are byte-backed. The System import
 * supplies the Flags attribute on SignalProtectionFlags.
 */
using System;

namespace Multiplayer
{
	public enum ClientType
	{
		None = 0,
		Operator = 1,
		Dispatcher = 2,
		AiHost = 3
	}

	public enum ControlInputMethod : byte
	{
		Unknown = 0,
		Keyboard = 1,
		Joystick = 2
	}

	public enum DisconnectKind : byte
	{
		Unknown = 0,
		Left = 1,
		ConnectionClosed = 2,
		ConnectionLost = 3,
		TimedOut = 4,
		Error = 5,
		Kicked = 6,
		Rejected = 7
	}

	/// <summary>
	/// Unavailable follows Closing implicitly, as 4.
	/// </summary>
	public enum DoorPhase : byte
	{
		Closed = 0,
		Opening = 1,
		Open = 2,
		Closing = 3,
		Unavailable
	}

	/// <summary>
	/// The members after Other number on implicitly, from Client at 4 to Unrecorded at 13.
	/// </summary>
	public enum EmergencyBrakeCause : byte
	{
		Unknown = 0,
		DriverHandle = 1,
		Uncoupling = 2,
		Other = 3,
		Client,
		Spawning,
		CabTransfer,
		HandleReset,
		AiHandBack,
		Separation,
		BrakePipeSeparation,
		NoCreditInCab,
		VoltageLost,
		Unrecorded
	}

	public enum FalseAspectSeenKind : byte
	{
		Shown = 0,
		Ended = 1
	}

	/// <summary>
	/// The members after Dead number on implicitly, from Accepted at 9 to Failed at 13.
	/// </summary>
	public enum OperatorLifecycleState : byte
	{
		Unknown = 0,
		Installing = 1,
		Verifying = 2,
		Ready = 3,
		Launching = 4,
		Loading = 5,
		Initialized = 6,
		Departed = 7,
		Dead = 8,
		Accepted,
		TakingControl,
		TookControl,
		Countdown,
		// Failed stays last: the wire clamps to it.
		Failed
	}

	public enum RemovalKind : byte
	{
		Kick = 0,
		Ban = 1
	}

	public struct SignalAspectEntry
	{
		public int SectionIndex;
		public double TrackPosition;
		public int Aspect;
		public double SpeedLimit;
		public int AspectCount;
		public SignalControlMode Mode;
		public bool Locked;
		public bool BlockProtection;
		public SignalProtectionFlags Protection;
	}

	public enum SignalColour : byte
	{
		Danger = 0,
		Caution = 1,
		Clear = 2
	}

	public enum SignalControlMode : byte
	{
		Route = 0,
		Aspect = 1,
		Dark = 2,
		Dispatcher,
		Protection,
		Restrictive
	}

	public enum SignalFailureEffect : byte
	{
		None = 0,
		StuckRed = 1,
		StuckPrevious = 2,
		Flicker = 3,
		Delayed = 4,
		Blank = 5,
		FalseOccupancy = 6,
		FailedLampNormal = 7,
		FailingPower = 8,
		MomentaryFalseAspect = 9,
		FlickerLampOnly = 10,
		FailingPowerLampOnly = 11
	}

	/// <summary>
	/// Each member is one bit and they combine, for example Held | Red is 3. Bits 16 to 128 are
	/// unused.
	/// </summary>
	[Flags]
	public enum SignalProtectionFlags : byte
	{
		None = 0,
		Held = 1,
		Red = 2,
		Extended = 4,
		HeldByExtendedRedAhead = 8
	}

	public enum SignalViolationStage : byte
	{
		None = 0,
		EmergencyBraking = 1,
		AwaitingDispatcher = 2,
		ResetAuthorized = 3,
		AwaitingOperatorAcknowledgment = 4,
		AcknowledgedAwaitingSafeBrake = 5
	}

	/// <summary>
	/// Numbering starts at 1, so a default-valued TrainViolationKind names no violation.
	/// </summary>
	public enum TrainViolationKind : byte
	{
		StoppedOutsidePlatform = 1,
		BypassedStation = 2,
		Reversing = 3
	}

	/// <summary>
	/// Value 2 has no member. Halt follows BrakePipeRecovery implicitly, as 4.
	/// </summary>
	public enum ViolationAcknowledgmentStep : byte
	{
		PermitReset = 0,
		OperatorAcknowledgmentOverride = 1,
		BrakePipeRecovery = 3,
		Halt
	}
}
