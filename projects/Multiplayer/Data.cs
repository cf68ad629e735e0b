/*
 * Plain field-only classes carry the state a multiplayer client and dispatcher exchange: a
 * client's identity and operator details, a train's sampled running state, dispatcher commands,
 * signal control and failures, and violation and brake reports. AllData groups one client's latest
 * pieces of that state. The only logic sits in three static helpers that judge a passed stop
 * limit, merge and report emergency-brake causes, and grade a door side's phase. Several fields
 * start at -1, NaN, true or an empty value instead of the language default, so code reading them
 * must allow for those values.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Collections.Generic;
using Multiplayer.Data;


namespace Multiplayer
{
	/// <summary>
	/// One client's record: identity, operator details, latest train state and lifecycle, plus
	/// flags a dispatcher can set on it.
	/// </summary>
	public class AllData
	{
		public ClientData ClientData;
		public OperatorData OperatorData;
		public TrainData TrainData;
		public bool TrainJoinNotified;
		public OperatorLifecycleData Lifecycle;
		public bool ChatMutedByDispatcher;
		public int AccountId;
	}

	public class ClientData
	{
		public int ID;
		public ClientType Type;
	}

	public class OperatorData
	{
		public string TrainFolder;
		public string UserName;
		public string RouteName;
		public string RouteFile;
		public string ClientVersion;
		public bool AllowChat = true;
		public bool AllowPrivateMessages = true;
	}

	public class ChatPreferencesData
	{
		public bool AllowChat = true;
		public bool AllowPrivateMessages = true;
	}

	public class ChatRejectionData
	{
		public string Reason;
		public string OriginalMessage;
		public int TargetClientId = -1;
	}

	public class VersionRejectionData
	{
		public string RequiredVersion;
		public string ClientVersion;
		public string DownloadUrl;
		public string PackageUrl;
		public string PackageSha256;
	}

	public class PingData
	{
		public int ClientId;
		public int PingMs;
	}
	
	public class TrainData
	{
		public double Position;
		public double TimeElapsed;
		public double Speed;
		public bool IsDerailed;
		public bool[] DerailedCars;
		public int NumberOfCars;
		public int PowerNotch;
		public int BrakeNotch;
		public bool EmergencyBrake;
		public int ReverserPosition;
		public bool LeftDoorsOpen;
		public bool RightDoorsOpen;
		public bool Immobilized;
		public bool AiDriving;
		public bool AiAvailable;
		public bool AiDisabledByDispatcher;
		public ControlInputMethod ControlMethod;
		public uint Colour;
		public bool TimeFactorActive;
		public bool TimeFactorAvailable;
		public uint FrameRate;
		public DoorPhase LeftDoorPhase;
		public DoorPhase RightDoorPhase;
		public byte Horn;
		public double OccupiedSpan;
		public double ConsistLength;
		public double FrontOverhang;

		public double CarLength;

		public SignalViolationStage SignalViolationStage;

		public bool SignalAckUnmapped;

		public int FrontRail;
		public int RearRail;

		public double SampledUnixMs;

		public int[] CarMap;

		public int ConsistSequence;

		public bool[] NumberedCars;

		public SeparationHoldState SeparationHold;

		public bool SeparationBrakeUnrestorable;

		public int FolderCars;

		public int[] PermanentLinks;

		public List<ConsistScopeFolder> ScopeFolders;

		public PlayerLocationData PlayerLocation;

		/// <summary>
		/// Starts true, so a freshly built TrainData reads as time factor disabled until a sender
		/// sets it false.
		/// </summary>
		public bool TimeFactorDisabledByDispatcher = true;

		/// <summary>
		/// NaN defaults make every ordinary comparison false, so readers must test double.IsNaN
		/// before using these positions.
		/// </summary>
		public double Rail0Rear = double.NaN;
		public double Rail0Front = double.NaN;
	}

	public class OperatorLifecycleData
	{
		public int ClientId;
		public OperatorLifecycleState State;
		/// <summary>0-100 within <see cref="State"/>.</summary>
		public byte Progress;
		public string Detail;
		public uint Colour;
	}

	public class LaunchCommandData
	{
		public int TargetClientId;
		public byte CountdownSeconds;
		public bool AtPlace;
		public SpawnLocationKind PlaceKind;
		public string StationName;
		public int RailIndex;
		public int RequestId;
		/// <summary>
		/// These defaults are -1 and NaN instead of 0, because 0 is a valid index and position. A
		/// launch that never sets them can be told apart from one aimed at index 0 or position 0.
		/// </summary>
		public int StationIndex = -1;
		public double TrackPosition = double.NaN;
		public int SignalSection = -1;
		public double Front = double.NaN;
	}

	public class AiModeCommandData
	{
		public int TargetClientId;
		public bool Enabled;
	}

	public class TimeFactorCommandData
	{
		public int TargetClientId;
		public bool Enabled;
	}

	public class PlayerColourCommandData
	{
		public int TargetClientId;
		public uint Colour;
	}

	public class MuteChatCommandData
	{
		public int TargetClientId;
		public bool Muted;
	}

	public class ImmobilizeCommandData
	{
		public int TargetClientId;
		public bool Immobilized;
	}

	public class KickCommandData
	{
		public ClientData TargetClient;
		public string Reason;
		public RemovalKind Kind;
		public string ByDispatcher;
		public long ExpiresAtUnixMs;
	}

	public class SignalFailureData
	{
		public int SectionIndex;
		public SignalFailureEffect Effect;
		public int DelaySeconds;
		public byte FlickerSeverity;
		public bool BlankTrips;
		public byte ResetFlashRed;
		public byte ResetFlashYellow;
		public byte ResetFlashGreen;
		public uint FalseAspectSeed;
		public long ResetStartedUnixMs;
		public uint ResetDurationMs;
	}

	public class FalseAspectSeenData
	{
		public int TrainId;
		public int SectionIndex;
		public uint Seed;
		public FalseAspectSeenKind Kind;
		public int TrueNumber;
		public byte Spells;
		public int FalseMs;
		public float DistanceM;
		public float SpeedMs;
		/// <summary>
		/// Starts as an empty array rather than null, so a fresh object can be iterated without a
		/// null check.
		/// </summary>
		public int[] FalseNumbers = System.Array.Empty<int>();
	}

	public class SignalCommandRefusedData
	{
		public int SectionIndex;
		public string DispatcherName;
		public SignalColour Colour;
		public string Reason;
	}

	public class SignalCommandData
	{
		public int SectionIndex;
		public SignalControlMode Mode;
		public SignalColour Colour;
		public bool Locked;
		public bool BlockProtection;
		public string DispatcherName;
		public bool Standing;
		public bool ExtendedRed;
	}

	public class SignalAspectsData
	{
		public bool IsFullState;
		public SignalAspectEntry[] Entries;
	}

	public class SignalViolationData
	{
		public double SignalPosition;
		public int SectionIndex;
		public double SpeedBefore;
		public int PowerNotch;
		public int BrakeNotch;
		public int ReverserPosition;
		public bool EmergencyBrakeApplied;
		public string HandleSummary;
	}

	public class AcknowledgeViolationData
	{
		public ClientData TargetClient;
		public string DispatcherName;
		public ViolationAcknowledgmentStep Step;
		/// <summary>
		/// Defaults to an empty string, so a message that never sets a refusal carries "" rather
		/// than null.
		/// </summary>
		public string Refusal = string.Empty;
	}

	public class JumpStationData
	{
		public ClientData TargetClient;
		public int StationIndex;
		public string StationName;
	}

	public class DispatcherOrderData
	{
		public ClientData TargetClient;
		public string OrderType;
	}

	public class RequestJumpData
	{
		public int StationIndex;
		public string StationName;
	}

	public class OperatorChatMessageData
	{
		public string MessageText;
		/// <summary>
		/// Both targets default to -1. That value is distinct from any non-negative client or
		/// virtual id.
		/// </summary>
		public int TargetDispatcherVirtualId = -1;
		public int TargetOperatorClientId = -1;
	}

	public static class StopLimit
	{
		/// <summary>
		/// True only on the step where the negated distance crosses the forward tolerance. With
		/// tolerance 5, was -3 and now -6: 3 &lt; 5 and 6 &gt;= 5, so it returns true. On the next
		/// step, was -6 gives 6 &lt; 5, which is false, so the crossing fires once.
		/// </summary>
		public static bool Passed(double distanceWas, double distanceNow, double forwardTolerance)
		{
			// A NaN distance on either side returns false, since no crossing can be judged.
			return !double.IsNaN(distanceWas) && !double.IsNaN(distanceNow)
				&& -distanceWas < forwardTolerance && -distanceNow >= forwardTolerance;
		}
	}

	public class TrainViolationData
	{
		public TrainViolationKind Kind;
		public string StationName;
		public double Distance;
		public double Tolerance;
		public double TrackPosition;
		public double Speed;
		public double PassSpeed;
		public int StationIndex = -1;
	}

	public class DisconnectData
	{
		public DisconnectKind Kind;
		public string Detail;
	}

	public static class EmergencyBrakeCauses
	{
		/// <summary>Folds a fresh cause report into what is already noted. A specific report
		/// displaces an unknown one; otherwise only an uncoupling report displaces what is
		/// already noted.</summary>
		public static EmergencyBrakeCause Noted(EmergencyBrakeCause already, EmergencyBrakeCause cause)
		{
			// Traces: already DriverHandle with cause Uncoupling gives Uncoupling. Already
			// Uncoupling with cause DriverHandle keeps Uncoupling. Any Unknown report leaves the
			// noted cause unchanged.
			if (cause == EmergencyBrakeCause.Unknown) return already;
			if (already == EmergencyBrakeCause.Unknown) return cause;
			return cause == EmergencyBrakeCause.Uncoupling ? EmergencyBrakeCause.Uncoupling : already;
		}

		/// <summary>
		/// An unknown cause becomes Other while AI drives and DriverHandle otherwise, so the
		/// reported cause is Unknown only if an Unknown enum value equals one of those two.
		/// </summary>
		public static EmergencyBrakeCause Reported(EmergencyBrakeCause noted, bool aiDriving)
		{
			if (noted != EmergencyBrakeCause.Unknown) return noted;
			return aiDriving ? EmergencyBrakeCause.Other : EmergencyBrakeCause.DriverHandle;
		}
	}

	public class EmergencyBrakeApplicationData
	{
		public double TrackPosition;
		public double Speed;
		public EmergencyBrakeCause Cause;
	}

	public class RouteFileData
	{
		public string Content;
		public string RouteFile;
		public string Fingerprint;
	}

	public static class DoorPhases
	{
		/// <summary>
		/// One door side's phase from the lowest and highest door state across the consist
		/// (fraction open, 0–1) and whether an open command is active.
		/// </summary>
		public static DoorPhase Decide(double minState, double maxState, bool anyCommandedOpen, bool hasDoors = true)
		{
			// The checks run in order, and the first match wins. At min 0, max 0 with a command
			// active, the result is Opening. At min 1, max 1 with no command, the result is
			// Closing, because Closed needs max <= 0. At min 0.4, max 1 with a command active, the
			// result is Opening.
			if (!hasDoors) return DoorPhase.Closed;
			if (maxState <= 0.0 && !anyCommandedOpen) return DoorPhase.Closed;
			if (minState >= 1.0 && anyCommandedOpen) return DoorPhase.Open;
			if (!anyCommandedOpen) return DoorPhase.Closing;
			return DoorPhase.Opening;
		}
	}
}
