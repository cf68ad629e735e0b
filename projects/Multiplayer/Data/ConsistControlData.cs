using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Multiplayer.Data
{
	/// <summary>One train's physical end valves: the brake valve between its first and second cars, or
	/// between its last and second-to-last, and who keeps them from exchanging air (sections 7.4 and
	/// 7.6.11). The host may force a player's valve, and the player's own value then stops winning
	/// (section 7.6.11a).</summary>
	public sealed class EndValveData
	{
		/// <summary>
		/// -1 while no car has been named for this valve.
		/// </summary>
		public int CarIndex = -1;
		/// <summary>False: the valve between this train's first two cars; true: the one between its
		/// last two.</summary>
		public bool CarRearEnd;
		/// <summary>The player's own setting.</summary>
		public EndValveState State;
		public long UnixMs;
		/// <summary>Whose name the setting goes under ("" for the host).</summary>
		public string By = "";
		/// <summary>Who forced the valve around the player's setting, and when.</summary>
		public EndValveOverride Override;
		public long OverrideUnixMs;
		public string OverrideBy = "";

		/// <summary>The state the simulation actually uses: the forced one while an override holds.</summary>
		public EndValveState Effective
		{
			get
			{
				// Any override other than the two forcing ones falls through, so the player's own
				// State applies.
				switch (Override)
				{
					case EndValveOverride.ForceOpen: return EndValveState.Open;
					case EndValveOverride.ForceClosed: return EndValveState.Closed;
					default: return State;
				}
			}
		}

		/// <summary>True when the simulation runs with this valve open, player's value acknowledged or not.</summary>
		public bool IsOpen
		{
			get { return Effective == EndValveState.Open; }
		}

		/// <summary>
		/// Only the setting and the override count: a named car, a name or a timestamp alone still
		/// leaves the valve default.
		/// </summary>
		public bool IsDefault
		{
			get { return State == default(EndValveState) && Override == EndValveOverride.None; }
		}

		public bool Is(int carIndex, bool carRearEnd)
		{
			return CarIndex == carIndex && CarRearEnd == carRearEnd;
		}

		public EndValveData Copy()
		{
			// A shallow copy is enough here: every field is a value or a string, and a shared
			// string cannot change.
			return (EndValveData)MemberwiseClone();
		}
	}

	/// <summary>Consist-control state for one train (sections 6.7a and 7.9): the two end valves, who of
	/// the train's players may couple on this train's ends, and any confirmed consist split. A record
	/// with unset valves and permission, no split and no car numbers is the default.</summary>
	public sealed class ConsistControlRecord
	{
		public int TrainId = -1;
		public EndValveData Front = new EndValveData();
		/// <summary>
		/// The rear valve starts marked as the rear end, so Is(carIndex, true) can match it before
		/// any car is named.
		/// </summary>
		public EndValveData Rear = new EndValveData { CarRearEnd = true };
		public CouplingPermission Permission;
		public string PermissionBy = "";
		public long PermissionUnixMs;
		public int SplitFrontCar = -1;
		public int SplitRearCar = -1;
		public string SplitBy = "";
		public long SplitUnixMs;
		/// <summary>Incremented by the host each time the published vehicle list changes (section
		/// 6.7a.3), so a client's held split can be checked against the list it was approved on.</summary>
		public int ConsistSequence;
		/// <summary>The identity each vehicle will have once ConsistSequence's consist exists, one per
		/// vehicle, published with the sequence; "" for a vehicle without one, and the
		/// whole array null from a host that does not number its cars.</summary>
		public string[] CarNumbers;

		/// <summary>True when the host has confirmed a split of this train (section 6.7a.3).</summary>
		public bool HasSplit
		{
			// Both cars must be set; a record with only one side set reports no split.
			get { return SplitFrontCar >= 0 && SplitRearCar >= 0; }
		}

		public EndValveData Valve(ConsistEnd end)
		{
			// Any end other than Rear answers with the front valve.
			return end == ConsistEnd.Rear ? Rear : Front;
		}

		/// <summary>The identity on a vehicle at the time the sequence was published, or null: the
		/// array's length need not match either vehicle list's.</summary>
		public string NumberOf(int carIndex)
		{
			// An index past the array and a blank entry both give null, so callers handle a single
			// "no identity" case.
			if (CarNumbers == null || carIndex < 0 || carIndex >= CarNumbers.Length || string.IsNullOrEmpty(CarNumbers[carIndex]))
			{
				return null;
			}
			return CarNumbers[carIndex];
		}

		/// <summary>True when the record carries nothing worth sending: the defaults.</summary>
		public bool IsDefault
		{
			get
			{
				// TrainId, ConsistSequence and the name and time fields are not checked, so a
				// record whose only change is its sequence still counts as default.
				return Front.IsDefault && Rear.IsDefault
					&& Permission == default(CouplingPermission)
					&& !HasSplit
					&& CarNumbers == null;
			}
		}

		public ConsistControlRecord Copy()
		{
			// MemberwiseClone shares the valves and the number array with the original; each is
			// replaced below, or an edit to the copy would show in the original.
			ConsistControlRecord r = (ConsistControlRecord)MemberwiseClone();
			r.Front = Front.Copy();
			r.Rear = Rear.Copy();
			r.CarNumbers = CarNumbers == null ? null : (string[])CarNumbers.Clone();
			return r;
		}
	}

	/// <summary>One train folder's remembered car grouping (section 6.7a.2): how many of the folder's
	/// rigid pieces one physical car is.</summary>
	public sealed class CarGroupingEntry
	{
		public string TrainModel = "";
		/// <summary>
		/// One piece per car is the ungrouped reading.
		/// </summary>
		public int PiecesPerCar = 1;
		public string By = "";
		public long UnixMs;
	}

	/// <summary>The host's current consist-control state (section 7.9c.3).</summary>
	public sealed class ConsistControlsData
	{
		public List<ConsistControlRecord> Trains = new List<ConsistControlRecord>();
		/// <summary>The server's per-folder car groupings (section 6.7a.2): the train folders and the
		/// pieces-per-car each is grouped at. Matched on the train's own folder, never its number.</summary>
		public List<CarGroupingEntry> Groupings = new List<CarGroupingEntry>();
		/// <summary>The host's clock when this state was built: a session anchor and the base of the
		/// @T trigger (section 7.9c.2).</summary>
		public long SessionUnixMs;

		public ConsistControlRecord For(int trainId)
		{
			List<ConsistControlRecord> trains = Trains;
			// Null entries are skipped; with two records for one train, the earlier one wins.
			return trains == null ? null : trains.FirstOrDefault(t => t != null && t.TrainId == trainId);
		}

		/// <summary>The remembered grouping for the train folder a vehicle rides, or null when the server
		/// holds none (one piece per car).</summary>
		public CarGroupingEntry GroupingFor(string trainFolder)
		{
			string model = CarGrouping.ModelOf(trainFolder);
			// Unlike PiecesPerCarFor, this returns the entry exactly as stored, including a
			// PiecesPerCar below 1.
			return model.Length == 0 || Groupings == null
				? null
				: Groupings.FirstOrDefault(g => g != null && string.Equals(g.TrainModel, model, StringComparison.OrdinalIgnoreCase));
		}

		/// <summary>The pieces-per-car a vehicle's train folder is grouped at: one, when the server holds
		/// no grouping for it or its folder name cannot be compared.</summary>
		public int PiecesPerCarFor(string trainFolder)
		{
			string model = CarGrouping.ModelOf(trainFolder);
			if (model.Length == 0 || Groupings == null)
			{
				return 1;
			}
			CarGroupingEntry entry = Groupings.FirstOrDefault(g => g != null && string.Equals(g.TrainModel, model, StringComparison.OrdinalIgnoreCase));
			// A stored count of 0 or less reads as 1, so callers never divide by it or get an
			// empty car.
			return entry == null ? 1 : Math.Max(1, entry.PiecesPerCar);
		}
	}

	/// <summary>One consist-control operation, in either direction (section 7.9c.3b). A client sends the
	/// request half; the host applies it and sends the result back carrying the same request identity
	/// (section 7.6.11.1).</summary>
	public sealed class ConsistControlCommandData
	{
		public ConsistControlKind Kind;
		/// <summary>The requester's strictly increasing number, echoed back by the host's result.</summary>
		public int RequestId;
		/// <summary>The train whose control applies (the host's train id).</summary>
		public int TrainId = -1;
		/// <summary>A train the operation is about besides TrainId: the other train of a coupling, or the
		/// host's train a split originated from. -1 when there is none.</summary>
		public int OtherId = -1;
		/// <summary>A preserved consist's own end cars, packed as ConsistCars.Key. -1 from a host or
		/// client without the knowledge.</summary>
		public int FrontCar = -1;
		public int RearCar = -1;
		public ConsistEnd End;
		public bool EmergencyBoth;
		public byte Value;
		public bool Notify;
		/// <summary>For a MayCouple request: the timetable train folder the player's consist runs.</summary>
		public string TrainModel = "";
		/// <summary>The grouping a player asserts for the train in hand - pieces per car, and the number
		/// each car shows (CarNumbers) - so the host can check it against its own count of the folder's
		/// pieces (section 6.7a.2).</summary>
		public int PiecesPerCar;
		public string[] CarNumbers;
		/// <summary>Whose name the operation goes under.</summary>
		public string By = "";
		/// <summary>A client's declared consist layout for a split request.</summary>
		public int ConsistSequence;
		/// <summary>When the host says so (section 7.9c.3b).</summary>
		public long UnixMs;
		/// <summary>A refused operation's reason, for the reporter rather than the simulation.</summary>
		public string Refusal = "";
		/// <summary>For a result: the operation it reports.</summary>
		public ConsistControlKind ResultOf;
		/// <summary>For a result: true once the operation has completed, false while it waits.</summary>
		public bool Done;
		public string Note = "";
	}

	/// <summary>Car grouping: a train folder can hold several pieces per physical car, rigid truck
	/// pieces with body pieces between them. Only the count of the cars in a consist matters, never a
	/// per-piece roster (section 6.7a).</summary>
	public static class CarGrouping
	{
		/// <summary>The largest number of pieces one car may be counted as.</summary>
		public const int MaximumPiecesPerCar = 16;

		/// <summary>The share of the longest piece below which a piece is a truck rather than a body.</summary>
		public const double TruckLengthShare = 0.7;

		/// <summary>The train folder's own name: a host that sends whole paths is not trusted to send
		/// tidy ones, and the grouping is persisted under this name alone.</summary>
		public static string ModelOf(string trainFolder)
		{
			if (string.IsNullOrWhiteSpace(trainFolder))
			{
				return "";
			}
			// Whitespace is trimmed first, so trailing separators behind spaces are removed too: "
			// a/b\\c/ " becomes "c".
			string path = trainFolder.Trim().TrimEnd('\\', '/');
			// Either separator counts, whichever comes later.
			int separator = Math.Max(path.LastIndexOf('\\'), path.LastIndexOf('/'));
			// A name that is nothing but separators ends up "", which the lookups treat as having
			// no grouping.
			return separator < 0 ? path : path.Substring(separator + 1);
		}

		/// <summary>The reason a grouping cannot apply, or null when it can: it must be a whole number of
		/// pieces per car, dividing the folder's own piece count evenly.</summary>
		public static string Refusal(int folderPieces, int piecesPerCar)
		{
			// The range check comes first, so a zero never reaches the modulo below.
			if (piecesPerCar < 1 || piecesPerCar > MaximumPiecesPerCar)
			{
				return "Pieces per car is a whole number from 1 to "
					+ MaximumPiecesPerCar.ToString(CultureInfo.InvariantCulture) + ".";
			}
			if (folderPieces <= 0)
			{
				return "No train of that folder has said how many pieces it has yet.";
			}
			// Example: 10 pieces at 4 per car is refused with "2 would be left over".
			if (folderPieces % piecesPerCar != 0)
			{
				return piecesPerCar.ToString(CultureInfo.InvariantCulture) + " pieces per car does not divide the train's "
					+ folderPieces.ToString(CultureInfo.InvariantCulture) + " pieces: "
					+ (folderPieces % piecesPerCar).ToString(CultureInfo.InvariantCulture) + " would be left over.";
			}
			return null;
		}

		/// <summary>For each piece of a train, the piece its car counts from (section 7.6.11): one grouped
		/// at <paramref name="piecesPerCar"/> pieces a car; pieces named in <paramref name="permanentLinks"/>
		/// also join the next piece to their own car. Out-of-range input degrades toward the ungrouped
		/// roster: a train should never lose its cars over a malformed note.</summary>
		public static int[] Heads(
			int folderPieces,
			int piecesPerCar,
			IEnumerable<int> permanentLinks)
		{
			if (folderPieces <= 0)
			{
				return new int[0];
			}
			// Capped at 1024, the width of one scope's block in ScopedHeads, so a plain map always
			// fits inside one block.
			folderPieces = Math.Min(folderPieces, 1024);
			HashSet<int> links = permanentLinks == null ? new HashSet<int>() : new HashSet<int>(permanentLinks);
			// A count that does not divide the folder, or is out of range, is ignored completely
			// and only the links group pieces.
			bool grouped = piecesPerCar > 1 && piecesPerCar <= MaximumPiecesPerCar && folderPieces % piecesPerCar == 0;
			int[] heads = new int[folderPieces];
			for (int i = 1; i < folderPieces; i++)
			{
				// Example: 6 pieces at 3 per car gives [0,0,0,3,3,3]; adding link 2 also joins
				// piece 3 to piece 0's car, and piece 4 follows it, giving [0,0,0,0,0,0].
				bool sameCar = (grouped && i % piecesPerCar != 0) || links.Contains(i - 1);
				heads[i] = sameCar ? heads[i - 1] : i;
			}
			return heads;
		}

		/// <summary>True when any piece counts from another: the consist has fewer cars than pieces.</summary>
		public static bool IsGrouped(int[] heads)
		{
			// A null map means no grouping.
			if (heads == null)
			{
				return false;
			}
			for (int i = 0; i < heads.Length; i++)
			{
				if (heads[i] != i)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>The piece a vehicle counts from: a vehicle with no head counts from itself.</summary>
		public static int HeadOf(int[] heads, int carIndex)
		{
			// Negative keys are returned unchanged, so "no car" values such as -1 pass through.
			if (carIndex < 0)
			{
				return carIndex;
			}
			int scope = ConsistCars.ScopeOfKey(carIndex);
			int folder = ConsistCars.FolderIndexOfKey(carIndex);
			// Only a map longer than one 1024 block is treated as scoped and indexed by the whole
			// key; a shorter one is indexed by folder index, and the key's scope is put back on
			// the result.
			if (heads != null && heads.Length > 1024)
			{
				// An already-scoped map: a key names its own block.
				if (carIndex < heads.Length)
				{
					return heads[carIndex];
				}
				// A key past the scoped map: the folder keeps its head, in the key's own scope.
				int headFolder = folder < 1024 ? ConsistCars.FolderIndexOfKey(heads[folder]) : folder;
				return ConsistCars.Key(scope, headFolder);
			}
			// A folder beyond the map counts from itself.
			int raw = heads != null && folder < heads.Length ? heads[folder] : folder;
			return ConsistCars.Key(scope, raw);
		}

		/// <summary>Widens a plain head map to the scoped space ConsistCars.Key builds in (section
		/// 6.7a.2): folder i maps to key(scope, head(i)) for every scope up to the highest one given,
		/// a scope without its own heads taking <paramref name="ownHeads"/>. The own heads unchanged
		/// when no usable scope is given.</summary>
		public static int[] ScopedHeads(int[] ownHeads, IDictionary<int, int[]> scopeHeads)
		{
			if (scopeHeads == null || scopeHeads.Count == 0)
			{
				return ownHeads;
			}
			// Only scopes 0 to 63 are used, so the widened map is at most 64 × 1024 entries.
			int highest = scopeHeads.Keys.Where(s => s >= 0 && s < 64).DefaultIfEmpty(-1).Max();
			if (highest < 0)
			{
				return ownHeads;
			}
			// Entry index is scope * 1024 + folder; example: highest scope 2 gives 3072 entries.
			int[] scoped = new int[(highest + 1) * 1024];
			for (int scope = 0; scope <= highest; scope++)
			{
				// A scope whose heads are missing or null borrows the caller's own heads.
				int[] folderHeads = scopeHeads.TryGetValue(scope, out int[] stored) && stored != null ? stored : ownHeads;
				for (int folder = 0; folder < 1024; folder++)
				{
					int head = folderHeads != null && folder < folderHeads.Length ? folderHeads[folder] : folder;
					scoped[scope * 1024 + folder] = ConsistCars.Key(scope, head);
				}
			}
			return scoped;
		}

		/// <summary>Every scope's own heads, for adopting: each train folder of <paramref name="scopeFolders"/>
		/// grouped by its own remembered pieces-per-car, widened by ScopedHeads (section 6.7a.2).</summary>
		public static int[] HeadsWithScopes(int[] ownHeads, IEnumerable<ConsistScopeFolder> scopeFolders, Func<string, int> piecesPerCar)
		{
			if (scopeFolders == null)
			{
				return ownHeads;
			}
			Dictionary<int, int[]> headsByScope = new Dictionary<int, int[]>();
			foreach (ConsistScopeFolder scope in scopeFolders)
			{
				// The first folder listed for a scope wins; later ones for the same scope are
				// ignored.
				if (scope != null && scope.Scope >= 0 && scope.Scope < 64
					&& !headsByScope.ContainsKey(scope.Scope))
				{
					// A null pieces-per-car function groups each scope by its links alone.
					headsByScope[scope.Scope] = Heads(scope.FolderCars, piecesPerCar == null ? 1 : piecesPerCar(scope.TrainFolder), scope.PermanentLinks);
				}
			}
			return ScopedHeads(ownHeads, headsByScope);
		}

		/// <summary>True when two positions can never part: both vehicles count from one piece (section
		/// 7.6.11).</summary>
		public static bool SameCar(int[] heads, int a, int b)
		{
			// A negative position is never in the same car as anything, not even another negative
			// one.
			return a >= 0
				&& b >= 0
				&& HeadOf(heads, a) == HeadOf(heads, b);
		}

		/// <summary>For each car-map position, true when it is the first piece of its physical car, so
		/// the car's number shows once. Null when the train is not grouped at all, or has no map.</summary>
		public static bool[] NumberedCars(int[] carMap, int[] heads)
		{
			if (carMap == null || !IsGrouped(heads))
			{
				return null;
			}
			// Maps each head to its lowest piece index in the map; this depends on index order,
			// not map order.
			Dictionary<int, int> firstOf = new Dictionary<int, int>();
			foreach (int packed in carMap)
			{
				int piece = ConsistCars.IndexOf(packed);
				int head = HeadOf(heads, piece);
				if (!firstOf.TryGetValue(head, out int first) || piece < first)
				{
					firstOf[head] = piece;
				}
			}
			bool[] numbered = new bool[carMap.Length];
			for (int i = 0; i < carMap.Length; i++)
			{
				int piece = ConsistCars.IndexOf(carMap[i]);
				// Every map position of one car shares the same head, so only the lowest piece is
				// marked true.
				numbered[i] = firstOf[HeadOf(heads, piece)] == piece;
			}
			return numbered;
		}

		/// <summary>The piece a car-map position answers for on the board (section 6.10.7a): the first
		/// piece of its physical car in the map. The position itself when there is no map or no earlier
		/// piece of its car.</summary>
		public static int NumberedPieceOf(int[] carMap, int[] heads, int carIndex)
		{
			int head = HeadOf(heads, carIndex);
			// The position itself is a candidate even when the map does not list it.
			int first = carIndex;
			if (carMap == null)
			{
				return first;
			}
			foreach (int packed in carMap)
			{
				int piece = ConsistCars.IndexOf(packed);
				if (HeadOf(heads, piece) == head && piece < first)
				{
					first = piece;
				}
			}
			return first;
		}

		/// <summary>How many cars the car map holds: the distinct heads it names (section 6.7a.1).</summary>
		public static int CarCount(int[] carMap, int[] heads)
		{
			// Counts distinct heads, so repeated map entries and a car's several pieces are each
			// counted once.
			return carMap == null
				? 0
				: carMap.Select(packed => HeadOf(heads, ConsistCars.IndexOf(packed))).Distinct().Count();
		}

		/// <summary>The ordinal a row should be numbered with: its place among the consist's cars, so a
		/// car's own pieces sit together under its number, while an ungrouped train keeps its plain
		/// ordinals unchanged.</summary>
		public static int CarOrdinal(int[] carMap, int[] heads, int mapIndex)
		{
			// Out of range, the plain ordinal is returned: -1 gives 0.
			if (carMap == null || mapIndex < 0 || mapIndex >= carMap.Length)
			{
				return mapIndex + 1;
			}
			int ordinal = 0;
			int previousHead = int.MinValue;
			// The ordinal goes up each time the head changes from one row to the next, so it
			// counts runs: rows with heads A,A,B,A get 1,1,2,3.
			for (int i = 0; i <= mapIndex; i++)
			{
				int head = HeadOf(heads, ConsistCars.IndexOf(carMap[i]));
				if (i == 0 || head != previousHead)
				{
					ordinal++;
				}
				previousHead = head;
			}
			return ordinal;
		}

		/// <summary>A car's base number: the label without the letters trailing its digits
		/// (section 7.3a): "005R" is "005"; a label not ending in letters after a digit passes through
		/// trimmed.</summary>
		public static string BaseNumber(string label)
		{
			if (string.IsNullOrEmpty(label))
			{
				return label;
			}
			string trimmed = label.Trim();
			int digitsEnd = trimmed.Length;
			// "005R" stops at 3; "R" stops at 0 and "12" stays at 2, and both of those come back
			// trimmed but otherwise unchanged.
			while (digitsEnd > 0 && char.IsLetter(trimmed[digitsEnd - 1]))
			{
				digitsEnd--;
			}
			return digitsEnd > 0 && digitsEnd < trimmed.Length && char.IsDigit(trimmed[digitsEnd - 1])
				? trimmed.Substring(0, digitsEnd)
				: trimmed;
		}

		/// <summary>The message for a request to divide a car between two pieces of one unit
		/// (section 7.6.11.1).</summary>
		public static string InsideCar(string carLabel)
		{
			return "Car " + carLabel + " is permanently joined here: cut between cars.";
		}

		/// <summary>The permanent links as the host's log is to show them, in order ("none" when there
		/// are none).</summary>
		public static string DescribeLinks(IEnumerable<int> permanentLinks)
		{
			// Duplicates are kept; a null or empty list both read "none".
			List<int> links = permanentLinks == null ? null : permanentLinks.OrderBy(i => i).ToList();
			if (links == null)
			{
				links = new List<int>();
			}
			return links.Count == 0
				? "none"
				: string.Join(",", links.Select(i => i.ToString(CultureInfo.InvariantCulture)));
		}

		/// <summary>Reads a unit's car boundaries from its pieces' lengths and the gaps between them
		/// (section 6.7a.2): every piece no longer than TruckLengthShare of the longest is a truck; a
		/// truck between two bodies belongs to the one across the shorter gap. Null when the reading
		/// cannot place every piece, including a tie or a missing gap between two bodies.</summary>
		public static int[] AutoHeads(IList<double> lengths, IList<double> gaps)
		{
			// With fewer than two pieces there is nothing to group; the 1024 cap matches the one
			// in Heads.
			if (lengths == null || lengths.Count < 2 || lengths.Count > 1024)
			{
				return null;
			}
			int n = lengths.Count;
			double longest = lengths.Max();
			// Written this way so a NaN longest length is refused as well.
			if (!(longest > 0))
			{
				return null;
			}
			// A length of zero or less is never a truck, so such a piece reads as a body.
			bool[] truck = lengths.Select(l => l > 0 && l <= TruckLengthShare * longest).ToArray();
			// Without both trucks and bodies, nothing marks where one car ends and the next
			// begins.
			if (truck.All(t => t) || !truck.Any(t => t))
			{
				return null;
			}
			int[] belongsTo = new int[n];
			for (int i = 0; i < n; i++)
			{
				if (!truck[i])
				{
					belongsTo[i] = i;
					continue;
				}
				bool leftTruck = i > 0 && !truck[i - 1];
				bool rightTruck = i + 1 < n && !truck[i + 1];
				if (leftTruck && rightTruck)
				{
					// gaps[i - 1] is the gap between pieces i - 1 and i; example: left 0.5 and
					// right 1.2 puts the truck with piece i - 1.
					double left = GapOf(gaps, i - 1);
					double right = GapOf(gaps, i);
					if (double.IsNaN(left) || double.IsNaN(right) || left == right)
					{
						return null;
					}
					belongsTo[i] = left < right ? i - 1 : i + 1;
				}
				else if (leftTruck)
				{
					belongsTo[i] = i - 1;
				}
				else if (rightTruck)
				{
					belongsTo[i] = i + 1;
				}
				else
				{
					int body = FindBody(truck, i);
					if (body < 0)
					{
						return null;
					}
					belongsTo[i] = body;
				}
			}
			// A piece's head is the earliest index of the run of neighbours that belong to the
			// same body.
			int[] heads = new int[n];
			for (int i = 0; i < n; i++)
			{
				int head = i;
				while (head > 0 && belongsTo[head - 1] == belongsTo[i])
				{
					head--;
				}
				heads[i] = head;
			}
			for (int i = 1; i < n; i++)
			{
				if (belongsTo[i] != belongsTo[i - 1] && heads[i] != i)
				{
					return null;
				}
			}
			return heads;
		}

		/// <summary>Which pieces a geometric reading says are trucks: no longer than TruckLengthShare of
		/// the train's own longest piece. Empty for a train that names no pieces at all.</summary>
		public static bool[] TruckPieces(IList<double> lengths)
		{
			if (lengths == null || lengths.Count == 0)
			{
				return new bool[0];
			}
			double longest = lengths.Max();
			return lengths.Select(l => longest > 0 && l > 0 && l <= TruckLengthShare * longest).ToArray();
		}

		/// <summary>The pieces-per-car a geometric reading computes for a folder (section 6.7a.2): the
		/// size of the first car when every car has that same size; otherwise one.</summary>
		public static int AutoPiecesPerCar(IList<double> lengths, IList<double> gaps)
		{
			// Example: lengths [3,15,3,3,15,3] read T,B,T,T,B,T, giving heads [0,0,0,3,3,3] and 3
			// pieces per car.
			int[] heads = AutoHeads(lengths, gaps);
			if (heads == null)
			{
				return 1;
			}
			int n = heads.Length;
			int first = 1;
			// first becomes the size of the first car.
			while (first < n && heads[first] == 0)
			{
				first++;
			}
			// A one-piece first car, an oversized one, or one that leaves a remainder gives the
			// ungrouped count.
			if (first < 2 || first > MaximumPiecesPerCar || n % first != 0)
			{
				return 1;
			}
			// Every later car must match the evenly spaced layout; [0,0,2,2,2,5] is refused even
			// though it has 6 pieces.
			int[] expected = Heads(n, first, null);
			for (int i = 0; i < n; i++)
			{
				if (expected[i] != heads[i])
				{
					return 1;
				}
			}
			return first;
		}

		private static double GapOf(IList<double> gaps, int i)
		{
			// NaN marks a missing gap, and AutoHeads refuses to read one.
			return gaps == null || i < 0 || i >= gaps.Count ? double.NaN : gaps[i];
		}

		/// <summary>The body a truck with a truck on one side and a body on the other belongs to
		/// (section 7.6.11); -1 when nothing qualifies.</summary>
		private static int FindBody(bool[] truck, int i)
		{
			if (i > 0 && truck[i - 1] && i + 1 < truck.Length && !truck[i + 1])
			{
				return i + 1;
			}
			if (i + 1 < truck.Length && truck[i + 1] && i > 0 && !truck[i - 1])
			{
				return i - 1;
			}
			return -1;
		}
	}

	/// <summary>The host's facts about two trains at the moment of a connect press (sections 6.6 and
	/// 6.10.6): the request crosses as nothing but two train ids, so every question the player's
	/// client asks is answered from here.</summary>
	public sealed class ConnectFacts
	{
		/// <summary>False when the host is not tracking this session's both trains at all.</summary>
		public bool InSession = true;
		public string OwnName = "your train";
		public double OwnSpeed;
		public bool Found;
		public string OtherName = "";
		public double OtherSpeed;
		/// <summary>The distance between the two trains at the press.</summary>
		public double Gap;
		/// <summary>The largest gap the press is allowed.</summary>
		public double AllowedGap = 1d;
		/// <summary>Why the host refuses the coupling by identity; empty or null when everything is
		/// fine.</summary>
		public string MayCoupleRefusal;
		/// <summary>Whether the press is made by a dispatcher (section 6.10.6).</summary>
		public bool ByDispatcher;
		/// <summary>The coupling permission that applies (section 7.6.11.1).</summary>
		public CouplingPermission Permission;
		public string OwnCar = "";
		public string OtherCar = "";
		/// <summary>Whether the connecting player controls the other train's brakes - the host's own
		/// session knowledge (section 6.10.6).</summary>
		public bool PlayerAuthorized;
		/// <summary>Per side: the end its pickup is on, and its end valve right now.</summary>
		public ConsistEnd OwnEnd;
		public EndValveState OwnValve;
		public ConsistEnd OtherEnd;
		public EndValveState OtherValve;
		/// <summary>The verdict of the two preserved consists this join would couple (section 7.6.11e.5):
		/// null when the host has no question to put to the selector.</summary>
		public CouplingVerdictData Coupling;
		/// <summary>What the host refuses the press for by its own policy, or null.</summary>
		public string EngineRefusal;
	}
}
