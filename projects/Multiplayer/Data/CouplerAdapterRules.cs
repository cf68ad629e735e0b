using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Multiplayer.Data
{
	/// <summary>The rules of coupler profiles, adapters and couplings. They cover what an adapter is called, which adapter joins two coupler types, whether air and current cross a joint, and why a coupling or an adapter step is refused.
	/// Every method works from its arguments alone.</summary>
	public static class CouplerAdapterRules
	{
		/// <summary>The seconds an installation takes, unless a test value is given.</summary>
		public const double InstallSeconds = 180.0;

		/// <summary>
		/// The step times, used by StepSeconds: 180 s to install, 120 s to remove, and 20 s each to
		/// lock and unlock.
		/// </summary>
		public const double RemoveSeconds = 120.0;
		public const double LockSeconds = 20.0;
		public const double UnlockSeconds = 20.0;

		/// <summary>The name of the variable whose number of seconds, for testing, replaces the time of every step.</summary>
		public const string TestSecondsVariable = "OBND_MP_TEST_ADAPTER_SECONDS";

		public const string TestMixedTypesVariable = "OBND_MP_TEST_MIXED_TYPES";

		public const int MaximumProfiles = 256;
		public const int MaximumAdapterTypes = 64;

		public const int MaximumAdapters = 512;

		public const int MaximumEnds = 1024;
		public const int MaximumNameLength = 40;

		public const double FacingReach = 25.0;

		/// <summary>The word for an adapter where it has no name of its own.</summary>
		public const string LogTag = "adapter";

		/// <summary>Refused where two trains of different folders would be coupled into one consist and mixed train types are not supported.</summary>
		/// <param name="ownName">The train's name.</param>
		/// <param name="ownFolder">Its train folder.</param>
		/// <param name="otherName">The train it is coupling with: the sentence names both.</param>
		/// <param name="otherFolder">The other's train folder.</param>
		/// <returns>What to say, or none where nothing is in the way.</returns>
		public static string EngineRefusal(string ownName, string ownFolder, string otherName, string otherFolder)
		{
			// Always allowed while MixedTypesSupported is true; otherwise allowed only for the
			// same folder or model.
			if (MixedTypesSupported || SameFolder(ownFolder, otherFolder))
			{
				return null;
			}

			string own = CarGrouping.ModelOf(ownFolder);
			string other = CarGrouping.ModelOf(otherFolder);
			return Capital(Or(ownName, "this train")) + " (" + Or(own, "one train folder") + ") and " + Or(otherName, "the other train") + " (" + Or(other, "another") + ") are different train types: coupling them into one consist is pending engine support.";
		}

		/// <summary>Refused to a cab switch that turns round a consist made of more than one train type: refused where its cabs have not been reported, or where no leading cab faces the new direction.</summary>
		/// <param name="trainName">The train the switch is asked of.</param>
		/// <param name="ownFolder">That train's folder.</param>
		/// <param name="scopeFolders">The folders of the consist's cars.</param>
		/// <param name="turning">Whether the switch turns the train round.</param>
		/// <param name="location">The train's last reported location, or none where it has not been reported.</param>
		/// <param name="runsDown">Whether the train runs down the line after the turn.</param>
		/// <returns>What to say, or none where the switch is allowed.</returns>
		public static string CabSwitchRefusal(string trainName, string ownFolder, IEnumerable<ConsistScopeFolder> scopeFolders, bool turning, PlayerLocationData location = null, bool runsDown = false)
		{
			if (!turning || scopeFolders == null)
			{
				return null;
			}

			// The other train types among the consist's folders, each named once.
			var other = scopeFolders
				.Where(f => f != null)
				.Select(f => CarGrouping.ModelOf(f.TrainFolder))
				.Where(m => m.Length > 0 && !SameFolder(m, ownFolder))
				.Distinct(StringComparer.OrdinalIgnoreCase)
				.ToList();
			if (other.Count == 0)
			{
				return null;
			}

			string own = Or(CarGrouping.ModelOf(ownFolder), "its own type");
			string trains = "is a consist of two train types (" + own + " with " + string.Join(" and ", other) + " cars)";
			string named = Capital(Or(trainName, "the train")) + " " + trains;
			if (location == null)
			{
				// Where the location has not been reported, a turn is refused.
				return named + ": its game has not reported its cabs, so it cannot be turned round to be driven from its other end. It runs on the way it runs.";
			}

			// A leading cab facing the new direction lets the train be driven that way.
			if (location.Cabs != null && location.Cabs.Any(c => c != null && c.Leading && c.FacesDown == runsDown))
			{
				return null;
			}

			return named + ": its other end has no operating cab -- the car there has none of its own -- so it cannot be driven " + (runsDown ? "down" : "up") + " the line from there.";
		}

		/// <summary>The same train folder, or two folders of the same model.</summary>
		public static bool SameFolder(string a, string b)
		{
			// The model comparison applies only where a's model is not empty, so two folders with
			// no model match only through RecoupleRules.
			return RecoupleRules.SameFolder(a, b) || (CarGrouping.ModelOf(a).Length > 0 && string.Equals(CarGrouping.ModelOf(a), CarGrouping.ModelOf(b), StringComparison.OrdinalIgnoreCase));
		}

		/// <summary>A coupler type's key: the word itself, trimmed and case-blind -- 'TS4' and ' ts4' are one type.</summary>
		public static string TypeKey(string name)
		{
			return (name ?? string.Empty).Trim().ToLowerInvariant();
		}

		/// <summary>The same coupler type.</summary>
		public static bool SameType(string a, string b)
		{
			string x = TypeKey(a);
			string y = TypeKey(b);
			// Two blank types are never the same type, so an end with no known coupler matches
			// nothing, not even another blank one.
			return x.Length > 0 && x == y;
		}

		/// <summary>A train folder's starting coupler profile: its starting group for every system where it has one, else the folder's own model name for every system.</summary>
		/// <param name="trainFolder">The folder.</param>
		/// <returns>The profile, source 'starting' where a group was found and 'folder' where not.</returns>
		public static CouplerProfileData DefaultProfile(string trainFolder)
		{
			string model = CarGrouping.ModelOf(trainFolder);
			// A missed lookup yields a default pair whose Value is null, which the check below
			// treats as no group.
			string starting = StartingGroups.FirstOrDefault(g => string.Equals(g.Key, model, StringComparison.OrdinalIgnoreCase)).Value;
			if (!string.IsNullOrEmpty(starting))
			{
				return new CouplerProfileData { TrainModel = model, Mechanical = starting, Pneumatic = starting, Electrical = starting, Source = CouplerProfileSource.Starting };
			}

			return new CouplerProfileData { TrainModel = model, Mechanical = model, Pneumatic = model, Electrical = model, Source = CouplerProfileSource.Folder };
		}

		/// <summary>A folder's profile off a catalogue: its dispatcher row, with blank systems taken from the default profile, else the default profile.</summary>
		/// <param name="listed">The catalogue, or nothing.</param>
		/// <param name="trainFolder">The folder.</param>
		/// <returns>The one profile the folder's ends are judged by.</returns>
		public static CouplerProfileData ProfileOf(IEnumerable<CouplerProfileData> listed, string trainFolder)
		{
			string model = CarGrouping.ModelOf(trainFolder);
			CouplerProfileData fallback = DefaultProfile(model);
			// Only dispatcher rows count; catalogue rows of source Starting or Folder are ignored,
			// and the first matching row wins.
			CouplerProfileData own = (listed ?? Enumerable.Empty<CouplerProfileData>()).FirstOrDefault(p => p != null && p.Source == CouplerProfileSource.Dispatcher && string.Equals(p.TrainModel, model, StringComparison.OrdinalIgnoreCase));
			if (own == null)
			{
				return fallback;
			}

			return new CouplerProfileData
			{
				TrainModel = model,
				Mechanical = Blank(own.Mechanical) ? fallback.Mechanical : own.Mechanical.Trim(),
				Pneumatic = Blank(own.Pneumatic) ? fallback.Pneumatic : own.Pneumatic.Trim(),
				Electrical = Blank(own.Electrical) ? fallback.Electrical : own.Electrical.Trim(),
				Source = CouplerProfileSource.Dispatcher,
				By = own.By ?? string.Empty,
				UnixMs = own.UnixMs
			};
		}

		/// <summary>Why a name is refused: empty where a name is needed, too long, or holding control characters.</summary>
		/// <param name="what">What the name stands for, in the refusal's words.</param>
		/// <param name="name">The name.</param>
		/// <param name="mayBeEmpty">Whether an empty name is allowed.</param>
		public static string NameRefusal(string what, string name, bool mayBeEmpty)
		{
			string text = (name ?? string.Empty).Trim();
			// Whitespace-only names count as empty, and the length limit is on the trimmed text.
			if (text.Length == 0)
			{
				return mayBeEmpty ? null : Capital(what) + " needs a name.";
			}

			if (text.Length > MaximumNameLength)
			{
				return Capital(what) + " is at most " + MaximumNameLength.ToString(CultureInfo.InvariantCulture) + " characters.";
			}

			if (text.Any(char.IsControl))
			{
				return Capital(what) + " may not hold control characters.";
			}

			return null;
		}

		/// <summary>Why a profile is refused: no profile, no train folder, or a system name that is too long or holds control characters.</summary>
		public static string ProfileRefusal(CouplerProfileData p)
		{
			if (p == null)
			{
				return "No profile was given.";
			}

			if (CarGrouping.ModelOf(p.TrainModel).Length == 0)
			{
				return "Name the train folder whose couplers these are.";
			}

			// Blank systems are allowed and are filled in by ProfileOf; the first refusal wins,
			// mechanical first.
			return NameRefusal("the mechanical coupler type", p.Mechanical, true) ?? NameRefusal("the pneumatic system", p.Pneumatic, true) ?? NameRefusal("the electrical system", p.Electrical, true);
		}

		/// <summary>An adapter's identity: its two coupler types, case-blind and in ordinal order, so the adapter between 'A' and 'B' is the one between 'B' and 'A'. '' where either type is missing.</summary>
		public static string AdapterKey(string mechanicalA, string mechanicalB)
		{
			string a = TypeKey(mechanicalA);
			string b = TypeKey(mechanicalB);
			if (a.Length == 0 || b.Length == 0)
			{
				return string.Empty;
			}

			// Both halves are lower-cased before the ordinal compare, so 'TS4' with 'Scharf' and
			// 'scharf' with 'ts4' both give "scharf|ts4".
			return string.CompareOrdinal(a, b) <= 0 ? a + "|" + b : b + "|" + a;
		}

		/// <summary>An adapter's name: the one given, else the joint spelled out.</summary>
		public static string AdapterName(CouplerAdapterTypeData a)
		{
			if (a == null)
			{
				return string.Empty;
			}

			return Blank(a.Name) ? (a.MechanicalA ?? string.Empty).Trim() + " ↔ " + (a.MechanicalB ?? string.Empty).Trim() + " adapter" : a.Name.Trim();
		}

		/// <summary>Why an adapter type is refused: a missing or unfit name, or an adapter between a type and itself.</summary>
		public static string AdapterTypeRefusal(CouplerAdapterTypeData a)
		{
			if (a == null)
			{
				return "No adapter was given.";
			}

			string named = NameRefusal("the adapter's first coupler type", a.MechanicalA, false) ?? NameRefusal("the adapter's second coupler type", a.MechanicalB, false) ?? NameRefusal("the adapter's name", a.Name, true);
			if (named != null)
			{
				return named;
			}

			// The comparison is trimmed and case-blind, so 'TS4' and ' ts4' is refused as one
			// type.
			return SameType(a.MechanicalA, a.MechanicalB) ? "An adapter joins two different coupler types: " + a.MechanicalA.Trim() + " couples to itself without one." : null;
		}

		/// <summary>Why a catalogue is refused whole: too many of anything, an unfit entry, two profiles for one folder, two adapters between the same two types.</summary>
		public static string CatalogueRefusal(IList<CouplerProfileData> profiles, IList<CouplerAdapterTypeData> adapters)
		{
			profiles = profiles ?? new List<CouplerProfileData>();
			adapters = adapters ?? new List<CouplerAdapterTypeData>();
			// Counts are checked before any entry, so an oversize catalogue is refused whole
			// before any entry is judged.
			if (profiles.Count > MaximumProfiles)
			{
				return "At most " + MaximumProfiles.ToString(CultureInfo.InvariantCulture) + " coupler profiles may be kept.";
			}

			if (adapters.Count > MaximumAdapterTypes)
			{
				return "At most " + MaximumAdapterTypes.ToString(CultureInfo.InvariantCulture) + " adapters may be in the catalogue.";
			}

			var folders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			foreach (CouplerProfileData profile in profiles)
			{
				string refused = ProfileRefusal(profile);
				if (refused != null)
				{
					return refused;
				}

				// Folders are compared by model, case-blind; an unfit profile is reported before
				// any duplicate.
				if (!folders.Add(CarGrouping.ModelOf(profile.TrainModel)))
				{
					return "'" + CarGrouping.ModelOf(profile.TrainModel) + "' has two coupler profiles: give it one.";
				}
			}

			var joints = new HashSet<string>();
			foreach (CouplerAdapterTypeData adapter in adapters)
			{
				string refused = AdapterTypeRefusal(adapter);
				if (refused != null)
				{
					return refused;
				}

				// The keys are already lower-cased, so the set needs no comparer. They are never
				// '' here, because a blank type was refused just above. The refusal spells the
				// types as the second entry gives them.
				if (!joints.Add(AdapterKey(adapter.MechanicalA, adapter.MechanicalB)))
				{
					return "The catalogue has two adapters between " + adapter.MechanicalA.Trim() + " and " + adapter.MechanicalB.Trim() + ": keep one.";
				}
			}

			return null;
		}

		/// <summary>The catalogue's adapter between two coupler types, in either order.</summary>
		/// <param name="catalogue">The catalogue's adapters.</param>
		/// <param name="typeA">One coupler type.</param>
		/// <param name="typeB">The other.</param>
		/// <returns>The adapter by value, or none where nothing fits.</returns>
		public static CouplerAdapterTypeData FindAdapter(IEnumerable<CouplerAdapterTypeData> catalogue, string typeA, string typeB)
		{
			string key = AdapterKey(typeA, typeB);
			// Where either type is blank there is no key, so nothing is found.
			if (key.Length == 0)
			{
				return null;
			}

			return (catalogue ?? Enumerable.Empty<CouplerAdapterTypeData>()).FirstOrDefault(a => a != null && AdapterKey(a.MechanicalA, a.MechanicalB) == key);
		}

		/// <summary>Whether an adapter between two coupler types can be put on an end of a given type: one of them is its own coupler.</summary>
		/// <param name="mechanicalA">One of the adapter's types.</param>
		/// <param name="mechanicalB">The other's.</param>
		/// <param name="ownType">The end's own type.</param>
		/// <returns>Whether it fits an end of that type.</returns>
		public static bool Fits(string mechanicalA, string mechanicalB, string ownType)
		{
			return SameType(mechanicalA, ownType) || SameType(mechanicalB, ownType);
		}

		/// <summary>The coupler an end presents: its own, unless an adapter joins it to another type -- and then the adapter's other type. An adapter still being installed presents the end's own coupler.</summary>
		public static string FaceOf(string ownType, CouplerAdapterEndData adapter)
		{
			// An adapter still being installed presents the end's own coupler, so it neither
			// bridges a joint nor gets in the way. An adapter being removed, locked or unlocked
			// still presents its other type.
			if (adapter == null || (adapter.Pending == CouplerAdapterAction.Install && !adapter.Installed))
			{
				return ownType;
			}

			if (SameType(adapter.MechanicalA, ownType))
			{
				return adapter.MechanicalB;
			}

			if (SameType(adapter.MechanicalB, ownType))
			{
				return adapter.MechanicalA;
			}

			// An adapter that fits neither of the end's types presents this text as its face, so
			// the end does not meet a real coupler type.
			return "(" + (adapter.MechanicalA ?? string.Empty).Trim() + " ↔ " + (adapter.MechanicalB ?? string.Empty).Trim() + " adapter, not fitting)";
		}

		/// <summary>An adapter on an end of a car of a train, by value.</summary>
		/// <param name="trainId">The train's id.</param>
		/// <param name="carKey">The car's key.</param>
		/// <param name="carRearEnd">Whether its rear end.</param>
		/// <param name="type">The catalogue's adapter, by value.</param>
		public static CouplerAdapterEndData NewEnd(int trainId, int carKey, bool carRearEnd, CouplerAdapterTypeData type)
		{
			// The type must not be null and both of its coupler types must be set, since both are
			// trimmed here. The catalogue's pneumatic and electrical flags are copied onto the
			// end.
			return new CouplerAdapterEndData
			{
				TrainId = trainId,
				CarKey = carKey,
				CarRearEnd = carRearEnd,
				AdapterKey = AdapterKey(type.MechanicalA, type.MechanicalB),
				AdapterName = AdapterName(type),
				MechanicalA = type.MechanicalA.Trim(),
				MechanicalB = type.MechanicalB.Trim(),
				Pneumatic = type.Pneumatic,
				Electrical = type.Electrical
			};
		}

		/// <summary>Judges a coupling from the two sides and the catalogue alone.
		/// Each side's own coupler type decides whether an adapter is needed; the faces the two present decide whether the couplers meet. A pending adapter step, an adapter in the way, a missing or wrong adapter, or a locked one refuses the coupling.
		/// Air and current cross only where the two systems match and every adapter in the joint carries them.</summary>
		/// <param name="own">One train's coupling and its locally known adapters.</param>
		/// <param name="other">The other's.</param>
		/// <param name="catalogue">The catalogue's adapters, for what the two could be joined with.</param>
		/// <returns>The verdict.</returns>
		public static CouplingVerdictData Evaluate(CouplingSide own, CouplingSide other, IEnumerable<CouplerAdapterTypeData> catalogue)
		{
			own = own ?? new CouplingSide();
			other = other ?? new CouplingSide();
			CouplerProfileData ownProfile = own.Profile ?? DefaultProfile(own.Folder);
			CouplerProfileData otherProfile = other.Profile ?? DefaultProfile(other.Folder);
			var verdict = new CouplingVerdictData
			{
				OwnModel = CarGrouping.ModelOf(own.Folder),
				OtherModel = CarGrouping.ModelOf(other.Folder),
				OwnMechanical = ownProfile.Mechanical,
				OtherMechanical = otherProfile.Mechanical,
				OwnPneumatic = ownProfile.Pneumatic,
				OtherPneumatic = otherProfile.Pneumatic,
				OwnElectrical = ownProfile.Electrical,
				OtherElectrical = otherProfile.Electrical,
				ValvesOpen = own.Valve == EndValveState.Open && other.Valve == EndValveState.Open
			};
			// Whether an adapter is needed is judged on the own coupler types; whether the
			// couplers meet is judged on the faces the adapters present. E.g. a TS4 end fitted
			// with a TS4↔Scharf adapter facing a Scharf end: the types differ, but both faces are
			// Scharf, so the two meet.
			bool sameType = SameType(ownProfile.Mechanical, otherProfile.Mechanical);
			verdict.AdapterRequired = !sameType;
			string ownFace = FaceOf(ownProfile.Mechanical, own.Adapter);
			string otherFace = FaceOf(otherProfile.Mechanical, other.Adapter);
			bool meet = SameType(ownFace, otherFace);

			// The sides whose adapter bridges the two faces where they meet.
			var joined = new List<CouplingSide>();
			if (meet && own.Adapter != null && !SameType(ownFace, ownProfile.Mechanical))
				joined.Add(own);
			if (meet && other.Adapter != null && !SameType(otherFace, otherProfile.Mechanical))
				joined.Add(other);
			// Two adapters can both bridge one joint: an A end fitted with A↔B and a C end fitted
			// with C↔B both present B. The first joined side then names the adapter, while air and
			// current need every joined adapter to carry them.
			CouplerAdapterEndData adapter = joined.Count > 0 ? joined[0].Adapter : null;
			if (adapter != null)
				verdict.AdapterOn = ReferenceEquals(joined[0], own) ? CouplingSideKind.Own : CouplingSideKind.Other;

			// What would be needed where the own types differ: the catalogue's adapter, and whether it carries air and current.
			CouplerAdapterTypeData fits = sameType ? null : CouplerAdapterRules.FindAdapter(catalogue, ownProfile.Mechanical, otherProfile.Mechanical);
			if (adapter != null)
			{
				verdict.AdapterKey = adapter.AdapterKey;
				verdict.AdapterName = adapter.AdapterName;
				verdict.AdapterPneumatic = joined.All(s => s.Adapter.Pneumatic);
				verdict.AdapterElectrical = joined.All(s => s.Adapter.Electrical);
			}
			else if (fits != null)
			{
				verdict.AdapterKey = CouplerAdapterRules.AdapterKey(fits.MechanicalA, fits.MechanicalB);
				verdict.AdapterName = CouplerAdapterRules.AdapterName(fits);
				verdict.AdapterPneumatic = fits.Pneumatic;
				verdict.AdapterElectrical = fits.Electrical;
			}

			// A side with an adapter step still pending leads the refusal; otherwise the faces name it.
			CouplingSide pending = own.Adapter != null && (own.Adapter.Pending != CouplerAdapterAction.None) ? own : (other.Adapter != null && other.Adapter.Pending != CouplerAdapterAction.None ? other : null);
			if (meet)
			{
				verdict.Mechanical = joined.Count == 0 ? MechanicalCompatibility.Compatible : MechanicalCompatibility.ViaAdapter;
			}
			else if (sameType)
			{
				// Same own types whose faces still differ: an adapter is in the way, so this is
				// never AdapterRequired.
				verdict.Mechanical = MechanicalCompatibility.Incompatible;
			}
			else
			{
				// AdapterRequired only where the catalogue has an adapter between the two types
				// that is not yet bridging the joint.
				verdict.Mechanical = fits != null ? MechanicalCompatibility.AdapterRequired : MechanicalCompatibility.Incompatible;
			}

			// Only adapters that bridge the joint can lock it. A locked adapter refuses only where
			// nothing pending and no mismatch has refused first.
			CouplingSide locked = joined.FirstOrDefault(s => s.Adapter.Locked);
			if (pending != null)
			{
				verdict.Refusal = CouplerAdapterRules.InHand(pending);
			}
			else if (sameType && !meet)
			{
				// The types match, but an installed adapter changed one face. Own is blamed where
				// its adapter is installed, else the other side.
				CouplingSide adapterInTheWay = own.Adapter != null && own.Adapter.Installed ? own : other;
				verdict.Refusal = CouplerAdapterRules.AdapterInTheWay(adapterInTheWay, ownProfile.Mechanical);
			}
			else if (!meet)
			{
				// A fitted adapter that does not bridge is named before the catalogue is
				// consulted, so the player is told to remove it rather than to fit one.
				CouplingSide installed = own.Adapter != null && own.Adapter.Installed ? own : (other.Adapter != null && other.Adapter.Installed ? other : null);
				verdict.Refusal = installed != null ? CouplerAdapterRules.WrongAdapter(installed, ownProfile.Mechanical, otherProfile.Mechanical) : (fits == null ? CouplerAdapterRules.NoAdapter(own, ownProfile.Mechanical, other, otherProfile.Mechanical) : CouplerAdapterRules.AdapterNeeded(own, other, ownProfile.Mechanical, otherProfile.Mechanical, CouplerAdapterRules.AdapterName(fits)));
			}
			else if (locked != null)
			{
				verdict.Refusal = CouplerAdapterRules.AdapterLocked(locked);
			}

			// All over an empty list is true, so a joint that meets with no adapter carries air. A
			// joint that does not meet never carries air, whatever the standards.
			bool anyPneumatic = meet && joined.All(s => s.Adapter.Pneumatic);
			// Standards are compared on the profiles, not the faces, so differing brake-pipe
			// standards stay Incompatible even where an adapter joins the couplers.
			verdict.Pneumatic = !SameType(ownProfile.Pneumatic, otherProfile.Pneumatic) ? PneumaticCompatibility.Incompatible : (anyPneumatic ? PneumaticCompatibility.Continuous : PneumaticCompatibility.NoAirPath);
			// Evaluate never sets Verified; a continuous air path starts as NotVerified.
			verdict.BrakeConnection = verdict.Pneumatic == PneumaticCompatibility.Continuous ? BrakeConnectionState.NotVerified : (verdict.Pneumatic == PneumaticCompatibility.Incompatible ? BrakeConnectionState.Incompatible : BrakeConnectionState.NoContinuity);
			bool anyElectrical = meet && joined.All(s => s.Adapter.Electrical);
			verdict.Electrical = !SameType(ownProfile.Electrical, otherProfile.Electrical) ? ElectricalCompatibility.Incompatible : (anyElectrical ? ElectricalCompatibility.Compatible : ElectricalCompatibility.NoTrainline);
			// Stored as '' rather than null, so readers test it with IsNullOrEmpty.
			verdict.EngineRefusal = CouplerAdapterRules.EngineRefusal(own.Name, own.Folder, other.Name, other.Folder) ?? string.Empty;
			// Both read the finished verdict, so they must stay after every other field is set.
			verdict.Warning = CouplerAdapterRules.WarningOf(verdict);
			verdict.Hint = CouplerAdapterRules.HintOf(verdict, own, other);
			return verdict;
		}

		/// <summary>Why the end valves refuse a coupling: with a continuous air path both must be open; without one, an open valve would vent the brake pipe and must be closed.</summary>
		public static string ValveRefusal(CouplingVerdictData v, CouplingSide own, CouplingSide other)
		{
			// Where a verdict is given, both sides must be given too; they are read without a null
			// check.
			if (v == null)
			{
				return null;
			}

			if (v.Pneumatic == PneumaticCompatibility.Continuous)
			{
				// Both valves must be open for a continuous path; own is reported first.
				if (own.Valve != EndValveState.Open)
				{
					return ConsistControlRules.ValveClosed(own.End, own.Name, own.Car);
				}

				if (other.Valve != EndValveState.Open)
				{
					return ConsistControlRules.ValveClosed(other.End, other.Name, other.Car);
				}

				return null;
			}

			// Without continuity, any open valve is refused, own first, as it would vent the brake
			// pipe.
			if (own.Valve == EndValveState.Open)
			{
				return VentingValve(own, v);
			}

			if (other.Valve == EndValveState.Open)
			{
				return VentingValve(other, v);
			}

			return null;
		}

		/// <summary>Refused where the air path is not continuous and the player asks for the end valve to be open.</summary>
		public static string ValveOpenRefusal(CouplingVerdictData v, ConsistEnd end, string otherName)
		{
			if (v == null || v.Pneumatic == PneumaticCompatibility.Continuous)
			{
				return null;
			}

			return "No pneumatic continuity with " + Or(otherName, "the train facing it") + ": " + CouplerAdapterRules.NoContinuityWhy(v) + ". The " + ConsistControlRules.ValveName(end).ToLowerInvariant() + " stays closed.";
		}

		/// <summary>Why there is no pneumatic continuity: the standards that differ, an adapter that carries no air, couplers that differ with no air-carrying adapter fitted, or couplers that do not meet.</summary>
		public static string NoContinuityWhy(CouplingVerdictData v)
		{
			// The checks run in this order, so differing standards are named ahead of an adapter
			// that carries no air. The verdict must not be null.
			if (v.Pneumatic == PneumaticCompatibility.Incompatible)
			{
				return "the brake-pipe standards differ (" + v.OwnPneumatic + " and " + v.OtherPneumatic + ")";
			}

			if (v.AdapterOn != CouplingSideKind.None && !v.AdapterPneumatic)
			{
				return "the " + Or(v.AdapterName, LogTag) + " carries no air";
			}

			if (v.AdapterRequired)
			{
				return "the couplers differ (" + v.OwnMechanical + " and " + v.OtherMechanical + ") and no adapter with air connections is fitted";
			}

			return "the couplers do not meet";
		}

		/// <summary>The coarse summary of a verdict: are the coupler types compatible as they stand.</summary>
		/// <param name="v">The verdict.</param>
		/// <returns>'Unknown' where there is no verdict.</returns>
		public static EndCompatibility CompatibilityOf(CouplingVerdictData v)
		{
			if (v == null)
			{
				return EndCompatibility.Unknown;
			}

			if (!v.AdapterRequired)
			{
				return EndCompatibility.Compatible;
			}

			// AdapterKey is set from a bridging adapter or from the catalogue, so a missing key
			// means no adapter is known between the types.
			return string.IsNullOrEmpty(v.AdapterKey) ? EndCompatibility.Incompatible : EndCompatibility.AdapterRequired;
		}

		/// <summary>The status of one end of a train, judged against the facing end where there is one; without a facing end only its own adapter can block it.</summary>
		/// <param name="own">One train's coupling and its locally known adapters.</param>
		/// <param name="facing">The other's, or none where nothing is facing.</param>
		/// <param name="catalogue">The catalogue's adapters.</param>
		public static CouplerEndStatusData EndStatus(CouplingSide own, CouplingSide facing, IEnumerable<CouplerAdapterTypeData> catalogue)
		{
			CouplerProfileData profile = own.Profile ?? DefaultProfile(own.Folder);
			var status = new CouplerEndStatusData
			{
				TrainId = own.TrainId,
				End = own.End,
				CarKey = own.CarKey,
				CarRearEnd = own.CarRearEnd,
				Model = CarGrouping.ModelOf(own.Folder),
				Mechanical = profile.Mechanical,
				Pneumatic = profile.Pneumatic,
				Electrical = profile.Electrical,
				Valve = own.Valve,
				FacingId = facing != null ? facing.TrainId : -1,
				FacingEnd = facing != null ? facing.End : ConsistEnd.Front
			};
			// Pending Install shows as Installing even though Installed is false; a pending lock
			// or unlock leaves the display on Installed.
			CouplerAdapterEndData adapter = own.Adapter;
			if (adapter != null)
			{
				status.AdapterKey = adapter.AdapterKey;
				status.AdapterName = adapter.AdapterName;
				status.Pending = adapter.Pending;
				status.PendingDueUnixMs = adapter.PendingDueUnixMs;
				status.Adapter = adapter.Pending == CouplerAdapterAction.Install ? CouplerAdapterDisplay.Installing : (adapter.Pending == CouplerAdapterAction.Remove ? CouplerAdapterDisplay.Removing : (adapter.Installed ? CouplerAdapterDisplay.Installed : CouplerAdapterDisplay.NotInstalled));
				// An adapter not yet installed shows NotInstalled for its lock, even while its
				// installation is pending.
				status.Lock = !adapter.Installed ? CouplerAdapterLockDisplay.NotInstalled : (adapter.Pending == CouplerAdapterAction.Lock ? CouplerAdapterLockDisplay.Locking : (adapter.Pending == CouplerAdapterAction.Unlock ? CouplerAdapterLockDisplay.Unlocking : (adapter.Locked ? CouplerAdapterLockDisplay.Locked : CouplerAdapterLockDisplay.Unlocked)));
			}

			if (facing == null)
			{
				status.Compatibility = EndCompatibility.Unknown;
				// With nothing facing, a pending step blocks the end first, then a locked adapter.
				status.Blocked = adapter == null ? string.Empty : adapter.Pending != CouplerAdapterAction.None ? CouplerAdapterRules.InHand(own) : (adapter.Locked ? CouplerAdapterRules.AdapterLocked(own) : string.Empty);
				status.Connection = status.Blocked.Length == 0 ? EndConnectionStatus.Ready : EndConnectionStatus.Blocked;
				return status;
			}

			CouplingVerdictData verdict = CouplerAdapterRules.Evaluate(own, facing, catalogue);
			status.Verdict = verdict;
			status.Compatibility = CouplerAdapterRules.CompatibilityOf(verdict);
			// Required is shown only where no adapter entry exists and the catalogue offers one.
			if (adapter == null && verdict.AdapterRequired && !string.IsNullOrEmpty(verdict.AdapterKey))
			{
				status.Adapter = CouplerAdapterDisplay.Required;
			}

			// Precedence: the verdict's refusal, then the valves, then the engine refusal; ''
			// means Ready.
			status.Blocked = string.IsNullOrEmpty(verdict.Refusal) ? (CouplerAdapterRules.ValveRefusal(verdict, own, facing) ?? (string.IsNullOrEmpty(verdict.EngineRefusal) ? string.Empty : verdict.EngineRefusal)) : verdict.Refusal;
			status.Connection = status.Blocked.Length == 0 ? EndConnectionStatus.Ready : EndConnectionStatus.Blocked;
			return status;
		}

		/// <summary>The seconds a step takes: the test value where it is a number not below zero, else the step's own time.</summary>
		/// <param name="action">The step.</param>
		/// <param name="testSeconds">The test value, or 'double.NaN' where none is given.</param>
		public static double StepSeconds(CouplerAdapterAction action, double testSeconds)
		{
			// A test value of zero makes every step instant; negative values and NaN fall back to
			// the step's own time.
			if (!double.IsNaN(testSeconds) && testSeconds >= 0)
				return testSeconds;

			switch (action)
			{
				case CouplerAdapterAction.Install:
					return InstallSeconds;
				case CouplerAdapterAction.Remove:
					return RemoveSeconds;
				case CouplerAdapterAction.Lock:
					return LockSeconds;
				case CouplerAdapterAction.Unlock:
					return UnlockSeconds;
			}
			// None, or any other step, takes no time.
			return 0;
		}

		/// <summary>Why an adapter may not be worked: the train is moving, its speed is unknown, or it is not secured.</summary>
		/// <param name="trainName">The train, for the refusal.</param>
		/// <param name="speed">Its forward speed; 'double.NaN' counts as moving.</param>
		/// <param name="secured">Whether its last report said it is secured.</param>
		public static string StandRefusal(string trainName, double speed, bool secured)
		{
			// The speed is in metres a second, as Kph multiplies it by 3.6: 0.1388… m/s is 0.5
			// km/h, so anything from 0.5 km/h up, either way, counts as moving. NaN counts as
			// moving too, and is shown as 0.0 km/h.
			if (double.IsNaN(speed) || Math.Abs(speed) >= 0.1388888888888889)
				return Capital(Or(trainName, "the train")) + " is moving (" + Kph(speed) + "): the adapter is worked standing, with the train secured.";

			if (!secured)
				return "Secure " + Or(trainName, "the train") + " first: apply the brakes, then work the adapter.";

			return null;
		}

		/// <summary>Why an adapter step may not be asked, or none where it may: a step already pending refuses every other.</summary>
		/// <param name="action">What is asked.</param>
		/// <param name="entry">The end's own adapter entry, or none where none is known.</param>
		/// <param name="place">Where the end is; a joint is a coupled end.</param>
		/// <param name="ownType">The end's own coupler type.</param>
		/// <param name="adapter">The catalogue's adapter, by value, or none.</param>
		/// <param name="endWords">The end, spelled out.</param>
		public static string ActionRefusal(CouplerAdapterAction action, CouplerAdapterEndData entry, CouplerAdapterPlace place, string ownType, CouplerAdapterTypeData adapter, string endWords)
		{
			string end = Or(endWords, "that end");
			// Any pending step refuses every other request, including a second request of the same
			// kind.
			if (entry != null && entry.Pending != CouplerAdapterAction.None)
				return InHandWords(entry, end);
			switch (action)
			{
				case CouplerAdapterAction.Install:
					if (place == CouplerAdapterPlace.Joint)
						return Capital(end) + " is coupled: no adapter can be fitted to it. Uncouple first.";
					if (entry != null && entry.Installed)
						return "An adapter (" + entry.AdapterName + ") is fitted to " + end + " already.";
					if (adapter == null)
						return "That adapter is not in the catalogue.";
					if (!Fits(adapter.MechanicalA, adapter.MechanicalB, ownType))
						return "The " + AdapterName(adapter) + " does not fit " + end + ": its coupler is " + Or(ownType, "of another type") + ".";
					return null;
				case CouplerAdapterAction.Remove:
					if (entry == null || !entry.Installed)
						return "No adapter is fitted to " + end + ".";
					// Whether anything is fitted is checked before the joint, so an empty coupled
					// end says nothing is fitted.
					if (place == CouplerAdapterPlace.Joint)
						return "The adapter on " + end + " holds a coupling: uncouple first.";
					return null;
				// Locking is allowed on a joint; unlocking is not.
				case CouplerAdapterAction.Lock:
					if (entry == null || !entry.Installed)
						return "No adapter is fitted to " + end + ".";
					if (entry.Locked)
						return "The adapter on " + end + " is locked already.";
					return null;
				case CouplerAdapterAction.Unlock:
					if (entry == null || !entry.Installed)
						return "No adapter is fitted to " + end + ".";
					// The joint is checked before the lock, so an unlocked adapter on a joint
					// still gets the joint's refusal.
					if (place == CouplerAdapterPlace.Joint)
						return "The adapter on " + end + " holds a coupling: it stays locked until the train is uncoupled there.";
					if (!entry.Locked)
						return "The adapter on " + end + " is unlocked already.";
					return null;
				default:
					return "That is not something an adapter can be asked.";
			}
		}

		/// <summary>The catalogue's adapter for a facing pair, or none where the couplers are one type or nothing fits.</summary>
		/// <param name="catalogue">The catalogue's adapters.</param>
		/// <param name="ownType">This end's coupler.</param>
		/// <param name="facingType">The other's.</param>
		/// <returns>The adapter by value, or none.</returns>
		public static CouplerAdapterTypeData AdapterFor(IEnumerable<CouplerAdapterTypeData> catalogue, string ownType, string facingType)
		{
			// Where both ends already have the same type, no adapter is offered even if the
			// catalogue has one.
			return SameType(ownType, facingType) ? null : CouplerAdapterRules.FindAdapter(catalogue, ownType, facingType);
		}

		/// <summary>An adapter step's noun.</summary>
		/// <param name="action">The step.</param>
		public static string ActionText(CouplerAdapterAction action)
		{
			switch (action)
			{
				case CouplerAdapterAction.Install:
					return "installation";
				case CouplerAdapterAction.Remove:
					return "removal";
				case CouplerAdapterAction.Lock:
					return "locking";
				case CouplerAdapterAction.Unlock:
					return "unlocking";
			}
			return "nothing";
		}

		/// <summary>The completed word for a step of an adapter.</summary>
		/// <param name="action">The step.</param>
		public static string DoneText(CouplerAdapterAction action)
		{
			switch (action)
			{
				case CouplerAdapterAction.Install:
					return "installed";
				case CouplerAdapterAction.Remove:
					return "removed";
				case CouplerAdapterAction.Lock:
					return "locked";
				case CouplerAdapterAction.Unlock:
					return "unlocked";
			}
			return "left as it was";
		}

		/// <summary>An end's mechanical verdict in words; 'Not judged' otherwise.</summary>
		public static string MechanicalText(MechanicalCompatibility m)
		{
			switch (m)
			{
				case MechanicalCompatibility.Compatible:
					return "Compatible";
				case MechanicalCompatibility.ViaAdapter:
					return "Compatible (adapter)";
				case MechanicalCompatibility.AdapterRequired:
				case MechanicalCompatibility.Incompatible:
					return "Incompatible";
			}
			return "Not judged";
		}

		/// <summary>An end's pneumatic verdict in words; 'Not judged' otherwise.</summary>
		public static string PneumaticText(PneumaticCompatibility p)
		{
			switch (p)
			{
				case PneumaticCompatibility.Continuous:
					return "Continuous";
				case PneumaticCompatibility.NoAirPath:
					return "No air path";
				case PneumaticCompatibility.Incompatible:
					return "Incompatible";
			}
			return "Not judged";
		}

		/// <summary>An end's electrical verdict in words: 'Not Compatible' where the trainlines differ, 'No trainline' where no current crosses the joint; 'Not judged' otherwise.</summary>
		public static string ElectricalText(ElectricalCompatibility e)
		{
			switch (e)
			{
				case ElectricalCompatibility.Compatible:
					return "Compatible";
				case ElectricalCompatibility.NoTrainline:
					return "No trainline";
				case ElectricalCompatibility.Incompatible:
					return "Not Compatible";
			}
			return "Not judged";
		}

		/// <summary>An end's brake-connection verdict in words; 'Not judged' otherwise.</summary>
		public static string BrakeText(BrakeConnectionState b)
		{
			switch (b)
			{
				case BrakeConnectionState.NotVerified:
					return "Not Verified";
				case BrakeConnectionState.Verified:
					return "Verified";
				case BrakeConnectionState.NoContinuity:
					return "No Continuity";
				case BrakeConnectionState.Incompatible:
					return "Incompatible";
			}
			return "Not judged";
		}

		/// <summary>An end's adapter display in words.</summary>
		public static string AdapterText(CouplerAdapterDisplay a)
		{
			switch (a)
			{
				case CouplerAdapterDisplay.Required:
					return "Required";
				case CouplerAdapterDisplay.Installing:
					return "Installing";
				case CouplerAdapterDisplay.Installed:
					return "Installed";
				case CouplerAdapterDisplay.Removing:
					return "Removing";
			}
			return "Not Installed";
		}

		/// <summary>An adapter's lock display in words.</summary>
		public static string LockText(CouplerAdapterLockDisplay l)
		{
			switch (l)
			{
				case CouplerAdapterLockDisplay.Locked:
					return "Locked";
				case CouplerAdapterLockDisplay.Unlocked:
					return "Unlocked";
				case CouplerAdapterLockDisplay.Locking:
					return "Locking";
				case CouplerAdapterLockDisplay.Unlocking:
					return "Unlocking";
			}
			return "Not Installed";
		}

		/// <summary>An end's compatibility in words.</summary>
		public static string CompatibilityText(EndCompatibility c)
		{
			switch (c)
			{
				case EndCompatibility.Compatible:
					return "Compatible";
				case EndCompatibility.AdapterRequired:
					return "Adapter Required";
				case EndCompatibility.Incompatible:
					return "Incompatible";
			}
			return "—";
		}

		/// <summary>An end's connection in words.</summary>
		public static string ConnectionText(EndConnectionStatus c)
		{
			switch (c)
			{
				case EndConnectionStatus.Ready:
					return "Ready";
				case EndConnectionStatus.Blocked:
					return "Blocked";
				case EndConnectionStatus.Connected:
					return "Connected";
			}
			return "—";
		}

		/// <summary>A car's end in words, e.g. "car 3's rear end".</summary>
		public static string EndWords(string car, bool carRearEnd)
		{
			return (Blank(car) ? "a car" : "car " + car.Trim()) + "'s " + (carRearEnd ? "rear" : "front") + " end";
		}

		/// <summary>A verdict, spelled out in full: every field, and why it was refused.</summary>
		public static string Describe(CouplingVerdictData v)
		{
			if (v == null)
			{
				return "not judged";
			}

			return "mechanical " + CouplerAdapterRules.MechanicalText(v.Mechanical) + " (" + v.OwnMechanical + " / " + v.OtherMechanical + (v.AdapterRequired ? ", adapter " + (string.IsNullOrEmpty(v.AdapterName) ? "required, none in the catalogue" : v.AdapterName + (v.AdapterOn == CouplingSideKind.None ? ", not fitted" : ", fitted")) : string.Empty) + "); pneumatic " + CouplerAdapterRules.PneumaticText(v.Pneumatic) + " (" + v.OwnPneumatic + " / " + v.OtherPneumatic + "); electrical " + CouplerAdapterRules.ElectricalText(v.Electrical) + " (" + v.OwnElectrical + " / " + v.OtherElectrical + "); brake connection " + CouplerAdapterRules.BrakeText(v.BrakeConnection) + (string.IsNullOrEmpty(v.Refusal) ? string.Empty : "; refused: " + v.Refusal) + (string.IsNullOrEmpty(v.EngineRefusal) ? string.Empty : "; engine: " + v.EngineRefusal);
		}

		/// <summary>A verdict's warning: the incompatibility where the coupler types do not fit, else the refusal, else why no air crosses the joint, else the engine's refusal; '' where there is nothing to warn of.</summary>
		public static string WarningOf(CouplingVerdictData v)
		{
			// The verdict must not be null.
			switch (v.Mechanical)
			{
				case MechanicalCompatibility.AdapterRequired:
					return "Coupler types are incompatible. A compatible adapter must be installed and unlocked.";
				case MechanicalCompatibility.Incompatible:
					// Incompatible with matching types, or with a catalogue adapter, means an
					// adapter on the joint is at fault, so the refusal explains it. TrimDot keeps
					// the sentence to a single full stop.
					return (!v.AdapterRequired || !string.IsNullOrEmpty(v.AdapterKey)) ? "The couplers do not meet: " + TrimDot(v.Refusal) + "." : "Coupler types are incompatible, and the catalogue has no adapter between them.";
				default:
					if (!string.IsNullOrEmpty(v.Refusal))
					{
						return v.Refusal;
					}

					if (v.Pneumatic != PneumaticCompatibility.Continuous)
					{
						return "No pneumatic continuity: " + CouplerAdapterRules.NoContinuityWhy(v) + ". The brakes are not one brake across the joint.";
					}

					return string.IsNullOrEmpty(v.EngineRefusal) ? string.Empty : v.EngineRefusal;
			}
		}

		/// <summary>The steps left before a coupling: an adapter to install, valves to open or close, the incompatibility to resolve, or ready.</summary>
		public static string HintOf(CouplingVerdictData v, CouplingSide own, CouplingSide other)
		{
			var steps = new List<string>();
			// A pending installation already counts as fitted here; a ViaAdapter verdict that is
			// still refused asks for the adapter to be unlocked.
			if (v.Mechanical == MechanicalCompatibility.AdapterRequired && v.AdapterOn == CouplingSideKind.None)
			{
				steps.Add("install and unlock the " + Or(v.AdapterName, LogTag));
			}
			else if (v.Mechanical == MechanicalCompatibility.ViaAdapter && v.Refusal.Length > 0)
			{
				steps.Add("unlock the adapter");
			}

			if (v.Pneumatic == PneumaticCompatibility.Continuous && !v.ValvesOpen)
			{
				steps.Add("open the connecting end valves");
			}
			else if (v.Pneumatic != PneumaticCompatibility.Continuous)
			{
				if (own.Valve == EndValveState.Open || other.Valve == EndValveState.Open)
				{
					steps.Add("close the connecting end valves");
				}
			}

			// Incompatible returns the refusal alone, dropping any valve steps gathered above.
			if (v.Mechanical == MechanicalCompatibility.Incompatible)
			{
				return (!v.AdapterRequired || !string.IsNullOrEmpty(v.AdapterKey)) ? TrimDot(v.Refusal) + "." : "Add an adapter between " + v.OwnMechanical + " and " + v.OtherMechanical + " to the catalogue to proceed.";
			}

			if (steps.Count == 0)
			{
				return string.IsNullOrEmpty(v.EngineRefusal) ? "Ready to couple." : v.EngineRefusal;
			}

			// Steps are joined with commas and a final 'and'. E.g. two steps give "Install and
			// unlock the X adapter and open the connecting end valves to proceed."
			string list = steps.Count == 1 ? steps[0] : string.Join(", ", steps.Take(steps.Count - 1)) + " and " + steps[steps.Count - 1];
			return Capital(list) + " to proceed.";
		}

		public static string InHand(CouplingSide side)
		{
			return InHandWords(side.Adapter, EndWords(side.Car, side.CarRearEnd) + (string.IsNullOrEmpty(side.Name) ? string.Empty : " of " + side.Name));
		}

		private static string InHandWords(CouplerAdapterEndData a, string at)
		{
			// Called with a pending step; any step other than install, remove or lock reads as
			// unlocking.
			return "The adapter on " + at + " is " + (a.Pending == CouplerAdapterAction.Install ? "being installed" : (a.Pending == CouplerAdapterAction.Remove ? "being removed" : (a.Pending == CouplerAdapterAction.Lock ? "being locked" : "being unlocked"))) + ": wait for it, or cancel it.";
		}

		/// <summary>Why a side's locked adapter refuses a coupling.</summary>
		public static string AdapterLocked(CouplingSide side)
		{
			return "The adapter on " + EndWords(side.Car, side.CarRearEnd) + (string.IsNullOrEmpty(side.Name) ? string.Empty : " of " + side.Name) + " is locked: unlock it to couple.";
		}

		private static string AdapterInTheWay(CouplingSide side, string type)
		{
			return "The " + Or(side.Adapter?.AdapterName, LogTag) + " on " + EndWords(side.Car, side.CarRearEnd) + (string.IsNullOrEmpty(side.Name) ? string.Empty : " of " + side.Name) + " is in the way: both couplers are " + type + ". Remove it to couple.";
		}

		private static string WrongAdapter(CouplingSide side, string ownType, string otherType)
		{
			return "The " + Or(side.Adapter?.AdapterName, LogTag) + " on " + EndWords(side.Car, side.CarRearEnd) + (string.IsNullOrEmpty(side.Name) ? string.Empty : " of " + side.Name) + " does not join " + ownType + " and " + otherType + " couplers: remove it and fit one that does.";
		}

		private static string NoAdapter(CouplingSide own, string ownType, CouplingSide other, string otherType)
		{
			return "Couplers incompatible: " + Or(own.Name, "this train") + " has " + ownType + " couplers and " + Or(other.Name, "the other train") + " has " + otherType + ", and the adapter catalogue has none between them.";
		}

		private static string AdapterNeeded(CouplingSide own, CouplingSide other, string ownType, string otherType, string adapter)
		{
			string prefix = "Coupler types are incompatible (" + ownType + " and " + otherType + "): a compatible adapter (" + adapter + ") must be installed and unlocked on ";
			if (Blank(own.Car) || Blank(other.Car))
			{
				// Without both cars known the ends are named by their trains.
				return prefix + "the meeting end of " + TrainWords(own, "this train") + " or of " + TrainWords(other, "the other train") + "; the car at each end is named once the ends are measured.";
			}

			return prefix + EndWords(own.Car, own.CarRearEnd) + " of " + Or(own.Name, "this train") + " or " + EndWords(other.Car, other.CarRearEnd) + " of " + Or(other.Name, "the other train") + ".";
		}

		/// <summary>A train's name, with its folder's model added where the name does not hold it.</summary>
		private static string TrainWords(CouplingSide side, string otherwise)
		{
			string name = Or(side.Name, otherwise);
			string folder = CarGrouping.ModelOf(side.Folder);
			// The model is added only where the name does not already contain it, case-blind.
			return !Blank(folder) && name.IndexOf(folder, StringComparison.OrdinalIgnoreCase) < 0 ? name + " (" + folder + ")" : name;
		}

		private static string VentingValve(CouplingSide side, CouplingVerdictData v)
		{
			return "Close the " + ConsistControlRules.ValveName(side.End).ToLowerInvariant() + " on " + Or(side.Name, "the train") + (string.IsNullOrEmpty(side.Car) ? string.Empty : " (car " + side.Car + ")") + ": no pneumatic continuity (" + CouplerAdapterRules.NoContinuityWhy(v) + "), and an open valve would vent the brake pipe.";
		}

		/// <summary>Whether a word is absent: empty, or a run of blanks.</summary>
		private static bool Blank(string text)
		{
			return string.IsNullOrWhiteSpace(text);
		}

		/// <summary>The given text, else the fallback where it is empty.</summary>
		private static string Or(string text, string otherwise)
		{
			// Unlike Blank, a run of spaces counts as text here and is kept.
			return string.IsNullOrEmpty(text) ? otherwise : text;
		}

		/// <summary>A sentence with its full stops off the end.</summary>
		private static string TrimDot(string text)
		{
			// Every trailing full stop is removed, not just one.
			return (text ?? string.Empty).TrimEnd('.');
		}

		/// <summary>The text with its first letter upper-case.</summary>
		private static string Capital(string text)
		{
			return string.IsNullOrEmpty(text) ? text : char.ToUpperInvariant(text[0]) + text.Substring(1);
		}

		/// <summary>A speed in km/h to a tenth, by a point whatever the culture.</summary>
		private static string Kph(double speed)
		{
			return (Math.Abs(double.IsNaN(speed) ? 0 : speed) * 3.6).ToString("0.0", CultureInfo.InvariantCulture) + " km/h";
		}

		/// <summary>Whether trains of different folders may be coupled into one consist; where false, 'EngineRefusal' refuses it.</summary>
		public static bool MixedTypesSupported = true;

		/// <summary>Starting coupler groups by train folder model: a folder listed here starts with the group's name for every system.</summary>
		public static readonly IReadOnlyList<KeyValuePair<string, string>> StartingGroups = new[] {
			new KeyValuePair<string, string>(@"R142 [Jerome Set]", "R142"),
			new KeyValuePair<string, string>(@"R142 [Unionport Yard]", "R142") };
	}
}
