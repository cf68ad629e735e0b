/*
 * Byte-backed enums and plain structs for trains at crossovers: dispatcher answers, hold causes,
 * override offers and their outcomes, priority decisions between trains, and reservation actions,
 * kinds and states. The structs only carry values; none defines conversions, so data moves between
 * the look-alike structs field by field.
 */
namespace Multiplayer.Data
{
	public enum CrossoverDispatcherAnswer : byte
	{
		None = 0,
		GrantTfo = 1,
		PlayerFirst = 2,
		Hold = 3
	}

	/// <summary>
	/// AwaitingDispatcher, AwaitingProtection and NoProtectingSignal follow ProtectionUnconfirmed
	/// implicitly, as 8, 9 and 10.
	/// </summary>
	public enum CrossoverHoldCause : byte
	{
		None = 0,
		NotConfirmed = 1,
		StaleInformation = 2,
		SignalUnsafe = 3,
		AreaOccupied = 4,
		WithinReach = 5,
		Reservation = 6,
		ProtectionUnconfirmed = 7,
		AwaitingDispatcher,
		AwaitingProtection,
		NoProtectingSignal
	}

	public enum CrossoverOverrideAfter : byte
	{
		ReturnToAiControl = 0,
		HoldAtNextSignal = 1
	}

	public enum CrossoverOverrideOffer : byte
	{
		None = 0,
		Offered = 1,
		Granted = 2,
		NotHolding = 3,
		PlayerMoving = 4,
		PlayerPastSignal = 5,
		SectionOccupied = 6,
		JunctionCrossed = 7,
		SignalUnsafe = 8,
		BlockProtectionOff = 9,
		StaleInformation = 10,
		AreaReserved = 11,
		NoTrack0Train = 12,
		AiNotReady = 13,
		NotConfirmed = 14,
		RunsDown = 15
	}

	public enum CrossoverOverrideOutcome : byte
	{
		None = 0,
		Cleared = 1,
		Cancelled = 2,
		AutoCancelled = 3,
		DispatcherReleased = 4,
		Withdrawn = 5
	}

	/// <summary>
	/// This struct has CrossoverSignal's three fields plus BlockProtection. The two are distinct
	/// types with no conversion between them.
	/// </summary>
	public struct CrossoverOverrideSignal
	{
		public int Section;
		public double Position;
		public string Unsafe;
		public bool BlockProtection;
	}

	public struct CrossoverOverrideTrain
	{
		public int Id;
		public string Name;
		public double Front;
		public double Rear;
		public double Speed;
		public double SilentSeconds;
	}

	public enum CrossoverPriorityBasis : byte
	{
		None = 0,
		FirstCome = 1,
		CannotStop = 2,
		Timetable = 3,
		Dispatcher = 4,
		AreaReserved = 5,
		Conflict = 6
	}

	/// <summary>
	/// Outcome defaults to Grant (0) and Basis to None, so a default-valued decision reads as a
	/// grant with no basis.
	/// </summary>
	public struct CrossoverPriorityDecision
	{
		public CrossoverPriorityOutcome Outcome;
		public CrossoverPriorityBasis Basis;
		public int OtherTrainId;
		public string OtherTrainName;
		public string Reason;
		public bool AskDispatchers;
	}

	public enum CrossoverPriorityOutcome : byte
	{
		Grant = 0,
		Wait = 1,
		Protect = 2
	}

	/// <summary>
	/// This struct has CrossoverOverrideTrain's fields plus TimeFactor and LatenessSeconds. The two
	/// are distinct types, so values must be copied field by field.
	/// </summary>
	public struct CrossoverPriorityTrain
	{
		public int Id;
		public string Name;
		public double Front;
		public double Rear;
		public double Speed;
		public double SilentSeconds;
		public double TimeFactor;
		public double LatenessSeconds;
	}

	public enum CrossoverReservationAction : byte
	{
		None = 0,
		Request = 1,
		Confirm = 2,
		Unconfirm = 3,
		Crossing = 4,
		Release = 5,
		Cancel = 6,
		DispatcherRelease = 7,
		Resend = 8
	}

	/// <summary>
	/// Junction and Repeat follow Custom implicitly, as 2 and 3.
	/// </summary>
	public enum CrossoverReservationKind : byte
	{
		Crossover = 0,
		Custom = 1,
		Junction,
		Repeat
	}

	/// <summary>
	/// Working follows Releasing implicitly, as 7.
	/// </summary>
	public enum CrossoverReservationState : byte
	{
		None = 0,
		Requested = 1,
		Waiting = 2,
		Protecting = 3,
		Granted = 4,
		Confirmed = 5,
		Releasing = 6,
		Working
	}

	public struct CrossoverSignal
	{
		public int Section;
		public double Position;
		public string Unsafe;
	}

	/// <summary>
	/// Clear and HoldingShort follow Emergency implicitly, as 6 and 7.
	/// </summary>
	public enum CrossoverState : byte
	{
		None = 0,
		Approaching = 1,
		Holding = 2,
		Crossing = 3,
		Stopping = 4,
		Emergency = 5,
		Clear,
		HoldingShort
	}

	public struct CrossoverStretch
	{
		public int Rail;
		public double Entry;
		public double Exit;
		public bool OntoRail0;
	}

	public struct CrossoverUnheard
	{
		public string Name;
		public double SilentSeconds;
	}
}
