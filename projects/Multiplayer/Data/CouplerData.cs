/*
 * Data shapes for coupler settings, coupled joints, separations, failures, commands and roll
 * outcomes, held as public fields with no checks of their own. CouplerBookData gathers the
 * settings, joints and separations under a session timestamp, and its one query picks out a
 * train's joints.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Multiplayer.Data
{
	public sealed class CouplerSettingsData
	{
		public bool Enabled = true;
		public double TugFailurePercent = CouplerRules.DefaultTugFailurePercent;
		public double DelayedFailurePercent = CouplerRules.DefaultDelayedFailurePercent;
		public double HazardPercentPerMinute = CouplerRules.DefaultHazardPercentPerMinute;
		public int PowerNotch;
		public string By = string.Empty;
		public long UnixMs;
		public UncouplingAuthorityRole Role;

		/// <summary>
		/// A shallow clone is enough here: every field is a bool, number, enum or string, so
		/// editing the copy never reaches the original.
		/// </summary>
		public CouplerSettingsData Copy()
		{
			return (CouplerSettingsData)MemberwiseClone();
		}
	}

	public sealed class CouplerJointData
	{
		public int Serial;
		public int TrainId = -1;
		public int FrontKey = -1;
		public int RearKey = -1;
		public string FrontCar = string.Empty;
		public string RearCar = string.Empty;
		public string CoupledBy = string.Empty;
		public long CoupledUnixMs;
		public CouplingEventKind Event;
		public int RecoupleSerial;
		public bool ValvesOpen;
		public CouplerJointState State;
		public TugTestSource VerifiedSource;
		public string VerifiedBy = string.Empty;
		public long VerifiedUnixMs;
		public bool Watched;

		public CouplerJointData Copy()
		{
			return (CouplerJointData)MemberwiseClone();
		}
	}

	public sealed class CouplerSeparationData
	{
		public int Serial;
		public int JointSerial;
		public int TrainId = -1;
		public int SeparatedId = -1;
		public int FrontKey = -1;
		public int RearKey = -1;
		public string FrontCar = string.Empty;
		public string RearCar = string.Empty;
		public long UnixMs;
		public bool PressureLoss;
		public long ResolvedUnixMs;
		public string Resolution = string.Empty;

		public CouplerSeparationData Copy()
		{
			return (CouplerSeparationData)MemberwiseClone();
		}
	}

	public sealed class CouplerBookData
	{
		public long SessionUnixMs;
		public CouplerSettingsData Settings = new CouplerSettingsData();
		public List<CouplerJointData> Joints = new List<CouplerJointData>();
		public List<CouplerSeparationData> Separations = new List<CouplerSeparationData>();

		/// <summary>
		/// Copes with a null Joints list and null entries, and matches the train id exactly, so the
		/// -1 default selects joints whose TrainId was never set. The result is a new list sorted
		/// by Serial ascending, but it holds the book's own joint objects, so editing one edits the
		/// book.
		/// </summary>
		public List<CouplerJointData> JointsOf(int trainId)
		{
			return (Joints ?? new List<CouplerJointData>()).Where(j => j != null && j.TrainId == trainId).OrderBy(j => j.Serial).ToList();
		}
	}

	public sealed class CouplerCommandData
	{
		public CouplerCommandKind Kind;
		public int RequestId;
		public int TrainId = -1;
		public int JointSerial;
		public double Speed;
		public double Acceleration;
		public int PowerNotch;
		public int MaximumPowerNotch;
		public double TractionForceN;
		public double MassKg;
		public double Seconds;
		public TugTestPhase Phase;
		public TugTestSource Source;
		public bool ValvesOpen;
		/// <summary>
		/// These four start as NaN rather than zero. Any comparison with NaN is false, so code
		/// reading them must test double.IsNaN before treating them as measurements.
		/// </summary>
		public double MovementMetres = double.NaN;
		public double GapMinMetres = double.NaN;
		public double GapMaxMetres = double.NaN;
		public double PullSeconds = double.NaN;
		public int FrontKey = -1;
		public int RearKey = -1;
		public string Verdict = string.Empty;
		public string Refusal = string.Empty;
		public string Note = string.Empty;
		public string By = string.Empty;
		public CouplerSettingsData Settings;
		public CouplerCommandKind ResultOf;
		public bool Done;
		public long UnixMs;
		public UncouplingAuthorityRole Role;
	}

	public sealed class CouplerFailureData
	{
		public int Serial;
		public int JointSerial;
		public int TrainId = -1;
		public string TrainName = string.Empty;
		public int SeparatedId = -1;
		public string SeparatedName = string.Empty;
		public string RunId = string.Empty;
		public CouplerFailureType Type;
		public int FrontKey = -1;
		public int RearKey = -1;
		public string FrontCar = string.Empty;
		public string RearCar = string.Empty;
		public string CoupledBy = string.Empty;
		public CouplingEventKind Event;
		public long CoupledUnixMs;
		public double Position = double.NaN;
		public int Rail = -1;
		public double Speed;
		public long UnixMs;
		public bool ValvesOpen;
		public bool PipeCharged;
		public double PipeAheadKpa = double.NaN;
		public double PipeBehindKpa = double.NaN;
		public bool PressureLossEmergency;
		public bool RemainingEmergency;
		public bool SeparatedEmergency;
		public int RecoupleSerial;
		public int OperationSerial;
		public bool Verified;
		public int ConsistSequence;
		public string Text = string.Empty;
		public string Detail = string.Empty;
	}

	/// <summary>
	/// As a struct, a roll is copied whole on assignment, so a receiver's edits do not reach the
	/// sender's value.
	/// </summary>
	public struct CouplerRoll
	{
		public CouplerOutcome Outcome;
		public double TriggerMph;
		public double HazardThreshold;
		public int Seed;
		public bool Forced;

		/// <summary>
		/// Builds a culture-independent line from four parts: the outcome name, the trigger speed
		/// only for DelayedFailure, the hazard threshold or "never" when it is positive infinity,
		/// and then either the forced note or the seed. For example, Outcome DelayedFailure,
		/// TriggerMph 7.5, HazardThreshold 0.02, Seed 41, not forced, gives "DelayedFailure at 7.50
		/// mph, hazard threshold 0.0200, seed 41".
		/// </summary>
		public override string ToString()
		{
			return Outcome + (Outcome == CouplerOutcome.DelayedFailure ? " at " + TriggerMph.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + " mph" : string.Empty) + ", hazard threshold " + (double.IsPositiveInfinity(HazardThreshold) ? "never" : HazardThreshold.ToString("0.0000", System.Globalization.CultureInfo.InvariantCulture)) + (Forced ? " (forced by the test override)" : ", seed " + Seed.ToString(System.Globalization.CultureInfo.InvariantCulture));
		}
	}
}
