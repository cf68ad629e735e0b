using System.Collections.Generic;
using System.Linq;

namespace Multiplayer.Data
{
	/// <summary>A train's coupler profile: its mechanical, pneumatic and electrical coupler types,
	/// where they came from, and who last set them.</summary>
	public sealed class CouplerProfileData
	{
		public string TrainModel = string.Empty;
		public CouplerProfileSource Source;
		public string Mechanical = string.Empty;
		public string Pneumatic = string.Empty;
		public string Electrical = string.Empty;
		public long UnixMs;
		public string By = string.Empty;

		public CouplerProfileData Copy()
		{
			// This is a shallow copy. Reassigning a field on the copy leaves the original
			// untouched, but any field holding a mutable object would be shared.
			return (CouplerProfileData)MemberwiseClone();
		}
	}
	/// <summary>An adapter catalogue entry: its mechanical role pair, the lines it carries, and its
	/// last edit.</summary>
	public sealed class CouplerAdapterTypeData
	{
		public string Key = string.Empty;
		public string Name = string.Empty;
		public string MechanicalA = string.Empty;
		public string MechanicalB = string.Empty;
		public bool Pneumatic;
		public bool Electrical;
		public long UnixMs;
		public string By = string.Empty;

		public CouplerAdapterTypeData Copy()
		{
			// This is a shallow copy, as with CouplerProfileData.Copy.
			return (CouplerAdapterTypeData)MemberwiseClone();
		}
	}
	/// <summary>One end of one car: an adapter in transit (install/remove with its due time), an
	/// adapter installed there, and its lock.</summary>
	public sealed class CouplerAdapterEndData
	{
		/// <summary>
		/// These stay -1 until set, so a fresh entry matches Is(-1, false).
		/// </summary>
		public int TrainId = -1;
		public int CarKey = -1;
		public bool CarRearEnd;
		public CouplerAdapterPlace Place;
		public string AdapterKey = string.Empty;
		public string AdapterName = string.Empty;
		public string MechanicalA = string.Empty;
		public string MechanicalB = string.Empty;
		public bool Pneumatic;
		public bool Electrical;
		public bool Installed;
		public bool Locked;
		public CouplerAdapterAction Pending;
		public long PendingStartedUnixMs;
		public long PendingDueUnixMs;
		public string PendingBy = string.Empty;
		public long UnixMs;
		public string By = string.Empty;
		public string LockBy = string.Empty;
		public long LockUnixMs;

		public bool Ready
		{
			// Installed, unlocked and with nothing pending.
			get
			{
				return Installed && !Locked && Pending == CouplerAdapterAction.None;
			}
		}

		/// <summary>
		/// This compares car key and end only and leaves the train id to the caller, as AdapterAt
		/// does.
		/// </summary>
		public bool Is(int carKey, bool carRearEnd)
		{
			return CarKey == carKey && CarRearEnd == carRearEnd;
		}

		public CouplerAdapterEndData Copy()
		{
			// This is a shallow copy, as with CouplerProfileData.Copy.
			return (CouplerAdapterEndData)MemberwiseClone();
		}
	}
	/// <summary>What a facing pair says about a forming coupling. Carried as a copy on the ends'
	/// statuses.</summary>
	public sealed class CouplingVerdictData
	{
		public MechanicalCompatibility Mechanical;
		public string OwnModel = string.Empty;
		public string OtherModel = string.Empty;
		public string OwnMechanical = string.Empty;
		public string OtherMechanical = string.Empty;
		public bool AdapterRequired;
		public string AdapterKey = string.Empty;
		public string AdapterName = string.Empty;
		public bool AdapterPneumatic;
		public bool AdapterElectrical;
		public CouplingSideKind AdapterOn;
		public PneumaticCompatibility Pneumatic;
		public string OwnPneumatic = string.Empty;
		public string OtherPneumatic = string.Empty;
		public ElectricalCompatibility Electrical;
		public string OwnElectrical = string.Empty;
		public string OtherElectrical = string.Empty;
		public BrakeConnectionState BrakeConnection;
		public bool ValvesOpen;
		public string Refusal = string.Empty;
		public string Warning = string.Empty;
		public string Hint = string.Empty;
		public string EngineRefusal = string.Empty;

		public CouplingVerdictData Copy()
		{
			// This is a shallow copy, as with CouplerProfileData.Copy.
			return (CouplingVerdictData)MemberwiseClone();
		}
	}
	/// <summary>The coupler status of one consist end: what the car there has, its adapter, the
	/// reason the end is blocked, and the forming coupling's verdict.</summary>
	public sealed class CouplerEndStatusData
	{
		public int TrainId = -1;
		public ConsistEnd End;
		public int CarKey = -1;
		public bool CarRearEnd;
		public string Model = string.Empty;
		public string Mechanical = string.Empty;
		public string Pneumatic = string.Empty;
		public string Electrical = string.Empty;
		public CouplerAdapterDisplay Adapter;
		public string AdapterKey = string.Empty;
		public string AdapterName = string.Empty;
		public CouplerAdapterLockDisplay Lock;
		public CouplerAdapterAction Pending;
		public long PendingDueUnixMs;
		public EndValveState Valve;
		public int FacingId = -1;
		public ConsistEnd FacingEnd;
		public EndCompatibility Compatibility;
		public string Blocked = string.Empty;
		public EndConnectionStatus Connection;
		public CouplingVerdictData Verdict;

		public CouplerEndStatusData Copy()
		{
			var copy = (CouplerEndStatusData)MemberwiseClone();
			// Verdict is a class, so without its own copy both statuses would share one verdict,
			// and an edit through either would show in the other. A null verdict stays null.
			copy.Verdict = Verdict?.Copy();
			return copy;
		}
	}
	/// <summary>The coupling book's coupler section: the coupler profiles, the adapter catalogue,
	/// what each car end has and is doing, and each consist end's status.</summary>
	public sealed class CouplerAdapterBookData
	{
		public long SessionUnixMs;
		/// <summary>
		/// The lists start empty rather than null, yet AdapterAt and EndOf still cope if Adapters
		/// or Ends are set to null.
		/// </summary>
		public List<CouplerProfileData> Profiles = new List<CouplerProfileData>();
		public List<CouplerAdapterTypeData> Catalogue = new List<CouplerAdapterTypeData>();
		public List<CouplerAdapterEndData> Adapters = new List<CouplerAdapterEndData>();
		public List<CouplerEndStatusData> Ends = new List<CouplerEndStatusData>();
		public double InstallSeconds = 180;
		public double RemoveSeconds = 120;
		public double LockSeconds = 20;
		public double UnlockSeconds = 20;

		public CouplerProfileData ProfileOf(string trainFolder)
		{
			return CouplerAdapterRules.ProfileOf(Profiles, trainFolder);
		}

		// The card's queries.

		public CouplerAdapterEndData AdapterAt(int trainId, int carKey, bool carRearEnd)
		{
			// Null when nothing's there (or *Adapters* is absent).
			var adapters = Adapters;
			// Null entries are skipped. If several entries name the same car end, only the first
			// counts. The train id is checked here because Is compares only the car key and end.
			return adapters?.FirstOrDefault(a => a != null && a.TrainId == trainId
				&& a.Is(carKey, carRearEnd));
		}

		public CouplerEndStatusData EndOf(int trainId, ConsistEnd end)
		{
			// Null when the train isn't in the book (or *Ends* is absent).
			var ends = Ends;
			// Null entries are skipped. If a train has two entries for one end, only the first is
			// returned.
			return ends?.FirstOrDefault(e => e != null && e.TrainId == trainId && e.End == end);
		}
	}
	/// <summary>An adapter command: installation, removal, locking, or a profile/catalogue
	/// edit.</summary>
	public sealed class CouplerAdapterCommandData
	{
		public CouplerAdapterCommandKind Kind;
		public int RequestId;
		public int TrainId = -1;
		public ConsistEnd End;
		public string AdapterKey = string.Empty;
		/// <summary>A profile or catalogue replacement (the editor's full lists).</summary>
		public List<CouplerProfileData> Profiles;
		public List<CouplerAdapterTypeData> Catalogue;
		public long UnixMs;
		public string By = string.Empty;
		/// <summary>On a result: which command this answers.</summary>
		public CouplerAdapterCommandKind ResultOf;
		public string Refusal = string.Empty;
		public string Note = string.Empty;
		public bool Done;
	}

	/// <summary>One side of one candidate coupling: the consist end, its coupler profile and car
	/// end, its adapter, and the end's valves.</summary>
	public sealed class CouplingSide
	{
		public int TrainId = -1;
		public string Name = string.Empty;
		public CouplerProfileData Profile;
		public ConsistEnd End;
		public bool CarRearEnd;
		public CouplerAdapterEndData Adapter;
		public string Folder = string.Empty;
		public int CarKey = -1;
		public string Car = string.Empty;
		public EndValveState Valve;
	}
}
