/*
 * Byte-backed enums and plain data structs for consists: brake piping, cab transfers, coupling and
 * coupler adapters, tug tests and separation, and multi-step consist operations with their steps,
 * protection and requests. Several enums mix explicit and implicit values, so members placed after
 * the last explicit one take the next numbers in order. Moving or inserting such a member
 * renumbers every one after it.
 */
namespace Multiplayer.Data
{
	public enum BrakeConnectionState : byte
	{
		Unknown = 0,
		NotVerified = 1,
		Verified = 2,
		NoContinuity = 3,
		Incompatible = 4
	}

	public struct BrakePiece
	{
		public bool Cab;
		public double MainReservoir;
		public double BrakePipe;
		public double StraightAir;
		public double BrakeCylinder;
		public bool Compressor;
		public bool CompressorRunning;
	}

	/// <summary>
	/// Preparing, Refused and Resyncing follow Failed implicitly, as 5, 6 and 7, so the highest
	/// value is 7.
	/// </summary>
	public enum CabTransferState : byte
	{
		None = 0,
		Pending = 1,
		InProgress = 2,
		Completed = 3,
		Failed = 4,
		Preparing,
		Refused,
		// Resyncing stays last: the wire clamps to it.
		Resyncing
	}

	/// <summary>
	/// Requested, Panel and Change follow Automatic implicitly, as 5, 6 and 7.
	/// </summary>
	public enum CabTransferTrigger : byte
	{
		None = 0,
		Player = 1,
		Dispatcher = 2,
		Recouple = 3,
		Automatic = 4,
		Requested,
		Panel,
		// Change stays last: the wire clamps to it.
		Change
	}

	public enum ConsistChangeKind : byte
	{
		None = 0,
		Uncoupled = 1,
		Coupled = 2,
		Transferred = 3
	}

	/// <summary>
	/// Capacity, CouplingFailures and Intentional follow SectionNotice implicitly, as 17, 18 and
	/// 19.
	/// </summary>
	public enum ConsistControlKind : byte
	{
		None = 0,
		SetValve = 1,
		OverrideValve = 2,
		SetPermission = 3,
		AuthorizeSplit = 4,
		RevokeSplit = 5,
		RemoteUncouple = 6,
		RemoteConnect = 7,
		SetGrouping = 8,
		SetCarNumbers = 9,
		Result = 10,
		IntegrityAlert = 11,
		SelectCab = 12,
		CabTransfer = 13,
		TransferSection = 14,
		AuthorizeControlTransfer = 15,
		SectionNotice = 16,
		Capacity,
		CouplingFailures,
		Intentional
	}

	/// <summary>
	/// Front is 0, so a default-valued ConsistEnd reads as Front.
	/// </summary>
	public enum ConsistEnd : byte
	{
		Front = 0,
		Rear = 1
	}

	public enum ConsistOperationAction : byte
	{
		None = 0,
		Create = 1,
		Authorize = 2,
		Deny = 3,
		Hold = 4,
		Pause = 5,
		Resume = 6,
		Cancel = 7,
		Reroute = 8,
		GrantProtection = 9,
		DenyProtection = 10,
		AuthorizeRightOfWay = 11
	}

	public enum ConsistOperationKind : byte
	{
		None = 0,
		Uncouple = 1,
		Recouple = 2,
		TrainRecovery = 3,
		Rearrangement = 4
	}

	public enum ConsistOperationStatus : byte
	{
		None = 0,
		AwaitingAuthorization = 1,
		Running = 2,
		Waiting = 3,
		Held = 4,
		Paused = 5,
		Completed = 6,
		Failed = 7,
		Cancelled = 8,
		Denied = 9
	}

	public enum ConsistProtectionMode : byte
	{
		Dispatcher = 0,
		Signals = 1
	}

	public enum ConsistRequestKind : byte
	{
		None = 0,
		Track0Protection = 1,
		RightOfWay = 2,
		SignalBypass = 3
	}

	public enum ConsistRequestState : byte
	{
		None = 0,
		Requested = 1,
		Granted = 2,
		Denied = 3,
		Restored = 4,
		Withdrawn = 5
	}

	public enum ConsistRouting : byte
	{
		Dispatcher = 0,
		Automatic = 1
	}

	public enum ConsistStepKind : byte
	{
		None = 0,
		Uncouple = 1,
		Recouple = 2,
		Move = 3,
		Hold = 4
	}

	public enum ConsistStepStatus : byte
	{
		Pending = 0,
		Running = 1,
		Waiting = 2,
		Held = 3,
		Done = 4,
		Failed = 5,
		Skipped = 6
	}

	public enum CouplerAdapterAction : byte
	{
		None = 0,
		Install = 1,
		Remove = 2,
		Lock = 3,
		Unlock = 4
	}

	public enum CouplerAdapterCommandKind : byte
	{
		None = 0,
		Profiles = 1,
		Install = 2,
		Remove = 3,
		Lock = 4,
		Unlock = 5,
		Cancel = 6,
		Result = 7
	}

	/// <summary>
	/// Unknown follows Removing implicitly, as 5. A default-valued display is therefore
	/// NotInstalled, not Unknown.
	/// </summary>
	public enum CouplerAdapterDisplay : byte
	{
		NotInstalled = 0,
		Required = 1,
		Installing = 2,
		Installed = 3,
		Removing = 4,
		Unknown
	}

	public enum CouplerAdapterLockDisplay : byte
	{
		NotInstalled = 0,
		Locked = 1,
		Unlocked = 2,
		Locking = 3,
		Unlocking = 4
	}

	public enum CouplerAdapterPlace : byte
	{
		Unknown = 0,
		Front = 1,
		Rear = 2,
		Joint = 3
	}

	public enum CouplerCommandKind : byte
	{
		None = 0,
		Settings = 1,
		Telemetry = 2,
		TugTest = 3,
		Separate = 4,
		Separated = 5,
		Result = 6
	}

	public enum CouplerFailureType : byte
	{
		None = 0,
		DuringTugTest = 1,
		AfterPassedTugTest = 2,
		SkippedTestExcessivePower = 3,
		DelayedWithoutTugTest = 4
	}

	public enum CouplerJointState : byte
	{
		Unverified = 0,
		Verified = 1
	}

	public enum CouplerOutcome : byte
	{
		Holds = 0,
		FailsTugTest = 1,
		DelayedFailure = 2
	}

	public enum CouplerProfileSource : byte
	{
		Folder = 0,
		Starting = 1,
		Dispatcher = 2
	}

	public struct CouplerSample
	{
		public double Speed;
		public double Acceleration;
		public int PowerNotch;
		public int MaximumPowerNotch;
		public double TractionForceN;
		public double MassKg;
		public double Seconds;
	}

	public enum CouplingEventKind : byte
	{
		None = 0,
		Connect = 1,
		RemoteConnect = 2,
		Recouple = 3
	}

	/// <summary>
	/// NotNeeded follows Open implicitly, as 3. A default-valued permission reads as
	/// DispatcherOnly.
	/// </summary>
	public enum CouplingPermission : byte
	{
		DispatcherOnly = 0,
		AuthorizedPlayers = 1,
		Open = 2,
		NotNeeded
	}

	/// <summary>
	/// None is 0, the value an unset side holds.
	/// </summary>
	public enum CouplingSideKind : byte
	{
		None = 0,
		Own = 1,
		Other = 2
	}
}
