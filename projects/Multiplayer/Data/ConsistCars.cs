using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Multiplayer.Data.Binary;

namespace Multiplayer.Data
{
    /// <summary>
    /// A train's consist as runs of cars rather than as a list. A value is the drive-relative index of
    /// the unit's original folder packed with whether it runs reversed against it.
    ///
    /// A consist may also carry each unit's scope. The scope rides beside the packed values as its own
    /// word list, present only when some unit comes from a scope other than 0. Within a scoped consist
    /// an index is taken within its scope.
    /// </summary>
    public static class ConsistCars
    {
        /// <summary>The most cars a consist may hold, several trainsets together</summary>
        public const int MaximumCars = 1024;

        /// <summary>The width of one scope's index space within a stored key</summary>
        public const int ScopeStride = 1024;
        /// <summary>The greatest number of scopes one consist carries.</summary>
        public const int MaximumScopes = 64;

        /// <summary>The packing of a unit's original folder on its drive and its orientation</summary>
        public static int Pack(int originalIndex, bool reversed)
        {
            // The index may be a full key, so for scope 2, folder 5 reversed: Key gives 2053 and
            // this gives 2053 * 2 + 1 = 4107.
            return originalIndex * 2 + (reversed ? 1 : 0);
        }

        /// <summary>The drive-relative index of a packed value's original folder</summary>
        public static int IndexOf(int packed)
        {
            // The shift drops only the orientation bit, so 4107 gives back key 2053 and 4106 gives
            // 2053 too.
            return packed >> 1;
        }

        /// <summary>The globally unique identity of a drive-relative folder index in a scoped consist.</summary>
        public static int Key(int scope, int folderIndex)
        {
            // The folder index must stay below ScopeStride, or it spills into the next scope.
            // Scope 2, folder 5 gives 2 * 1024 + 5 = 2053.
            return scope * ScopeStride + folderIndex;
        }

        /// <summary>The scope half of a key. Keys without a scope belong to the ordinary one-scope consist.</summary>
        public static int ScopeOfKey(int key)
        {
            // Key 2053 gives 2053 / 1024 = 2. A negative key counts as scope 0 rather than
            // dividing to a negative scope.
            return key >= 0 ? key / ScopeStride : 0;
        }

        /// <summary>The drive-relative half of a key.</summary>
        public static int FolderIndexOfKey(int key)
        {
            // Key 2053 gives 5. A negative key comes back unchanged rather than as a negative
            // remainder.
            return key >= 0 ? key % ScopeStride : key;
        }

        /// <summary>The drive-relative index of a packed value's original folder</summary>
        public static int FolderIndexOf(int packed)
        {
            return FolderIndexOfKey(IndexOf(packed));
        }

        /// <summary>The scope a packed value's unit comes from. Nought everywhere in an unscoped
        /// consist.</summary>
        public static int ScopeOf(int packed)
        {
            return ScopeOfKey(IndexOf(packed));
        }

        /// <summary>Whether a packed value is the far way round</summary>
        public static bool IsReversed(int packed)
        {
            return (packed & 1) != 0;
        }

        /// <summary>The wholly normal consist of a number of cars</summary>
        public static int[] Whole(int cars)
        {
            // A negative count gives an empty map rather than throwing.
            int[] map = new int[Math.Max(0, cars)];
            for (int i = 0; i < map.Length; i++)
            {
                map[i] = Pack(i, false);
            }
            return map;
        }

        /// <summary>
        /// Two nulls are the same, but null and an empty map are not. Order counts, so a reordered
        /// consist differs.
        /// </summary>
        public static bool Same(int[] a, int[] b)
        {
            if (a == null || b == null)
            {
                return a == null && b == null;
            }
            if (a.Length != b.Length)
            {
                return false;
            }
            for (int i = 0; i < a.Length; i++)
            {
                if (a[i] != b[i])
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>Whether a map is a distinct per-unit mapping</summary>
        public static bool IsUsable(int[] map)
        {
            if (map == null || map.Length == 0 || map.Length > MaximumCars)
            {
                return false;
            }
            HashSet<int> seen = new HashSet<int>();
            foreach (int packed in map)
            {
                // Duplicates are judged on the key without the orientation bit. The same folder in
                // two scopes is still distinct, but one folder twice, either way round, is not.
                if (packed < 0 || ScopeOf(packed) >= MaximumScopes || !seen.Add(IndexOf(packed)))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>The scopes a consist's units come from, ascending, without repeats.</summary>
        public static int[] ScopesOf(int[] map)
        {
            // Null gives an empty array, never null.
            return map == null ? new int[0] : map.Select(ScopeOf).Distinct().OrderBy(s => s).ToArray();
        }

        /// <summary>
        /// Maps each scope of the absorbed consist to the lowest scope the survivor does not use.
        /// Numbering always restarts from 0. Survivor scopes {0} and absorbed {0,1} give {0→1,
        /// 1→2}. An empty result means the absorbed consist keeps its scopes. Null means the 64
        /// scopes ran out.
        /// </summary>
        public static Dictionary<int, int> ScopesForCoupling(
            int[] survivor,
            int[] absorbed,
            bool always = false)
        {
            Dictionary<int, int> scopes = new Dictionary<int, int>();
            if (survivor == null || absorbed == null)
            {
                return scopes;
            }
            HashSet<int> keys = new HashSet<int>(survivor.Select(IndexOf));
            // Without 'always', renumbering happens only when some key is in both consists.
            if (!always && !absorbed.Any(packed => keys.Contains(IndexOf(packed))))
            {
                return scopes;
            }
            HashSet<int> taken = new HashSet<int>(survivor.Select(ScopeOf));
            int next = 0;
            foreach (int scope in ScopesOf(absorbed))
            {
                while (taken.Contains(next))
                {
                    next++;
                }
                if (next >= MaximumScopes)
                {
                    return null;
                }
                scopes[scope] = next;
                // Each assigned scope is marked taken, so two absorbed scopes never share a
                // target.
                taken.Add(next);
            }
            return scopes;
        }

        /// <summary>
        /// Scopes missing from the dictionary keep their values. With no mapping the same array
        /// instance comes back, not a copy.
        /// </summary>
        public static int[] Rescoped(int[] map, IDictionary<int, int> scopes)
        {
            return map == null || scopes == null || scopes.Count == 0
                ? map
                : map.Select(packed => scopes.TryGetValue(ScopeOf(packed), out int scope)
                    ? Pack(Key(scope, FolderIndexOf(packed)), IsReversed(packed))
                    : packed).ToArray();
        }

        /// <summary>
        /// The taken cars must be the front of the coupled consist when takenAhead, otherwise its
        /// back. They are matched on folder index alone, ignoring scope and orientation. One
        /// mismatch gives an empty result. Otherwise each taken key that moved maps to its new key:
        /// taken key 5 found as 1029 (scope 1, folder 5) gives {5: 1029}.
        /// </summary>
        public static Dictionary<int, int> CoupledKeys(int[] coupled, int[] taken, bool takenAhead)
        {
            Dictionary<int, int> matches = new Dictionary<int, int>();
            if (coupled == null || taken == null || taken.Length == 0 || taken.Length > coupled.Length)
            {
                return matches;
            }
            int start = takenAhead? 0: coupled.Length - taken.Length;
            for (int i = 0; i < taken.Length; i++)
            {
                if (FolderIndexOf(coupled[start + i]) != FolderIndexOf(taken[i]))
                {
                    return new Dictionary<int, int>();
                }
            }
            for (int i = 0; i < taken.Length; i++)
            {
                if (IndexOf(coupled[start + i]) != IndexOf(taken[i]))
                {
                    matches[IndexOf(taken[i])] = IndexOf(coupled[start + i]);
                }
            }
            return matches;
        }

        public static int Moved(IDictionary<int, int> keys, int key)
        {
            // Negative keys and keys with no entry pass through unchanged.
            return keys != null && key >= 0 && keys.TryGetValue(key, out int moved) ? moved : key;
        }

        /// <summary>Whether every unit of a map runs the way reversed against its original folder</summary>
        public static bool AllReversed(int[] map)
        {
            // An empty or null map is not all-reversed.
            if (map == null || map.Length == 0)
            {
                return false;
            }
            foreach (int packed in map)
            {
                if (!IsReversed(packed))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// One train's consist map in words, runs of cars being counted by the cars as labelled on the
        /// train rather than by folders: "1-4,r4-1,5-8" when a middle pair is coupled the far way round.
        /// In a scoped consist each run's units are further marked by their scope. A consist without
        /// scopes carries no marks.
        /// </summary>
        public static string Describe(int[] map)
        {
            if (map == null)
            {
                return "not said";
            }
            if (map.Length == 0)
            {
                return "no cars";
            }
            StringBuilder description = new StringBuilder();
            // Runs split at every scope change, so each run carries a single scope and one mark.
            foreach (Run run in Runs(map))
            {
                if (description.Length > 0)
                {
                    description.Append(',');
                }
                int scope = ScopeOfKey(run.Start);
                int folder = FolderIndexOfKey(run.Start);
                // Labels count from 1, so folder 0 reads as 1.
                int first = folder + 1;
                // Descending from folder 3 over 4 cars: first = 4, last = 3 - 4 + 2 = 1. Ascending
                // from folder 0 over 4 cars: last = 4.
                int last = run.Descending ? folder - run.Length + 2 : folder + run.Length;
                string mark = (run.Reversed ? "r" : string.Empty) + ScopeMark(scope);
                description.Append(first.ToString(CultureInfo.InvariantCulture)).Append(mark);
                if (run.Length > 1)
                {
                    description.Append('-').Append(last.ToString(CultureInfo.InvariantCulture)).Append(mark);
                }
            }
            return description.ToString();
        }

        /// <summary>The scope tag of a word list; none for scope 0, to keep ordinary names undecorated.</summary>
        public static string ScopeMark(int scope)
        {
            if (scope <= 0)
            {
                return string.Empty;
            }
            // Scope 1 gives a bare apostrophe, scope 3 gives "'3". Zero and negative scopes give
            // nothing.
            return scope == 1 ? "'" : "'" + scope.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>One key named the way a run of the word list is.</summary>
        public static string DescribeKey(int key)
        {
            return (FolderIndexOfKey(key) + 1).ToString(CultureInfo.InvariantCulture) + ScopeMark(ScopeOfKey(key));
        }

        /// <summary>Write a consist map as a word list of runs: a count of runs, and for each run how it runs</summary>
        public static void Write(PayloadWriter w, int[] map)
        {
            // A map that cannot be encoded is written as the absent marker 0, which Read turns
            // into null. An empty map writes 1, meaning zero runs.
            if (map == null || map.Length > MaximumCars || Array.Exists(map, packed => packed < 0 || ScopeOf(packed) >= MaximumScopes))
            {
                w.UInt(0);
                return;
            }
            // Scopes are stripped before the runs are built, since they travel separately in
            // WriteScopes. Runs here may therefore cross scope boundaries.
            List<Run> runs = Runs(map.Select(packed => Pack(FolderIndexOf(packed), IsReversed(packed))).ToArray());
            w.UInt(unchecked((uint)(runs.Count + 1)));
            foreach (Run run in runs)
            {
                // The lowest bit is set for a run which runs the way reversed against its folders, the
                // next for a run descending in folder order, the rest the folder it starts from.
                w.UInt(unchecked((uint)(run.Start << 2 | (run.Descending ? 2 : 0) | (run.Reversed ? 1 : 0))));
                w.UInt(unchecked((uint)run.Length));
            }
        }

        /// <summary>
        /// Write the per-unit scopes of a scoped consist: a word list of runs like the map's, a scope
        /// and how many successive units it holds. Writes an empty list for an unscoped consist.
        /// </summary>
        public static void WriteScopes(PayloadWriter w, int[] map)
        {
            // An all-scope-0 map writes 0, which ReadScopes takes as leaving every unit on scope
            // 0.
            if (map == null || map.Length > MaximumCars || Array.Exists(map, packed => packed < 0 || ScopeOf(packed) >= MaximumScopes) || map.All(packed => ScopeOf(packed) == 0))
            {
                w.UInt(0);
                return;
            }
            List<KeyValuePair<int, int>> runs = new List<KeyValuePair<int, int>>();
            foreach (int packed in map)
            {
                int scope = ScopeOf(packed);
                // Successive units of one scope share a run. Scopes [0,0,1] write count 3, then
                // (0,2), (1,1).
                if (runs.Count > 0 && runs[runs.Count - 1].Key == scope)
                {
                    runs[runs.Count - 1] = new KeyValuePair<int, int>(scope, runs[runs.Count - 1].Value + 1);
                }
                else
                {
                    runs.Add(new KeyValuePair<int, int>(scope, 1));
                }
            }
            w.UInt(unchecked((uint)(runs.Count + 1)));
            foreach (KeyValuePair<int, int> run in runs)
            {
                w.UInt(unchecked((uint)run.Key));
                w.UInt(unchecked((uint)run.Value));
            }
        }

        /// <summary>Write the real folder boundary table of a scoped consist.</summary>
        public static void WriteScopeFolders(PayloadWriter w, IList<ConsistScopeFolder> folders)
        {
            // Scopes outside 0..63 are dropped and at most 64 groups are written. Repeated scopes
            // are not removed here; the reader keeps the first.
            List<ConsistScopeFolder> distinct = folders == null ? null : folders.Where(
                f => f != null && f.Scope >= 0 && f.Scope < MaximumScopes).Take(MaximumScopes).ToList();
            if (distinct == null || distinct.Count == 0)
            {
                w.UInt(0);
                return;
            }
            w.UInt(unchecked((uint)(distinct.Count + 1)));
            foreach (ConsistScopeFolder folder in distinct)
            {
                w.UInt(unchecked((uint)folder.Scope));
                w.String(folder.TrainFolder ?? string.Empty);
                w.Int(folder.FolderCars);
                int links = folder.PermanentLinks == null ? 0 : Math.Min(folder.PermanentLinks.Length, MaximumCars);
                w.UInt(unchecked((uint)links));
                for (int i = 0; i < links; i++)
                {
                    // Negative links are written as 0, since the field is unsigned.
                    w.UInt(unchecked((uint)Math.Max(0, folder.PermanentLinks[i])));
                }
                w.Byte((byte)((folder.Trainline ? 1 : 0) | (folder.BrakePipe ? 2 : 0)));
            }
        }

        /// <summary>Read a scope-folder table. Null means absent or rejected.</summary>
        public static List<ConsistScopeFolder> ReadScopeFolders(PayloadReader r)
        {
            uint groups = r.UInt();
            // Groups is at least 1 here, so the unsigned subtraction cannot wrap.
            if (groups == 0 || groups - 1 > MaximumScopes)
            {
                return null;
            }
            List<ConsistScopeFolder> folders = new List<ConsistScopeFolder>();
            for (uint i = 0; i < groups - 1; i++)
            {
                // The fields are read in the order written. The scope is clamped so the cast to
                // int never turns negative.
                ConsistScopeFolder folder = new ConsistScopeFolder { Scope = unchecked((int)Math.Min(r.UInt(), int.MaxValue)), TrainFolder = r.String() ?? string.Empty, FolderCars = r.Int() };
                uint links = r.UInt();
                if (links > MaximumCars)
                {
                    // Keeps the groups already read and stops reading the table there.
                    return folders.Count == 0 ? null : folders;
                }
                if (links > 0)
                {
                    folder.PermanentLinks = new int[links];
                    for (int j = 0; j < links; j++)
                    {
                        // Each link is clamped to MaximumCars, so a huge value cannot become
                        // negative.
                        folder.PermanentLinks[j] = unchecked((int)Math.Min(r.UInt(), MaximumCars));
                    }
                }
                byte flags = r.Byte();
                folder.Trainline = (flags & 1) != 0;
                folder.BrakePipe = (flags & 2) != 0;
                // A group is read in full before being judged, so the reader stays aligned. Scopes
                // of 64 and above, and repeats after the first, are dropped.
                if (folder.Scope < MaximumScopes && folders.All(x => x.Scope != folder.Scope))
                {
                    folders.Add(folder);
                }
            }
            return folders.Count == 0 ? null : folders;
        }

        /// <summary>Find one scope's complete folder definition, treating null as an ordinary consist.</summary>
        public static ConsistScopeFolder ScopeFolderOf(IEnumerable<ConsistScopeFolder> folders, int scope)
        {
            return folders == null ? null : folders.FirstOrDefault(f => f != null && f.Scope == scope);
        }

        /// <summary>
        /// Apply a scope word list to a map of unscoped indices. A packet without the scope words leaves
        /// each unit on scope 0.
        /// </summary>
        public static int[] ReadScopes(PayloadReader r, int[] map)
        {
            uint count = r.UInt();
            // Zero, or more runs than cars, leaves the map as it came.
            if (count == 0 || count - 1 > ConsistCars.MaximumCars)
            {
                return map;
            }
            List<int> scopes = new List<int>();
            bool plausible = true;
            for (uint i = 0; i < count - 1; i++)
            {
                uint scope = r.UInt();
                uint length = r.UInt();
                if (scope >= MaximumScopes || length == 0 || scopes.Count + (long)length > MaximumCars)
                {
                    plausible = false;
                    // The remaining pairs are still read so the reader stays aligned, but the
                    // whole list is then discarded.
                    continue;
                }
                for (uint j = 0; j < length; j++)
                {
                    scopes.Add(unchecked((int)scope));
                }
            }
            // The scope list must cover exactly one scope per unit, or the map stays unscoped.
            if (!plausible || map == null || scopes.Count != map.Length)
            {
                return map;
            }
            int[] scoped = new int[map.Length];
            for (int i = 0; i < map.Length; i++)
            {
                // Any scope already on the value is stripped before the read scope is applied.
                scoped[i] = Pack(Key(scopes[i], FolderIndexOf(map[i])), IsReversed(map[i]));
            }
            return scoped;
        }

        /// <summary>
        /// Read a word list of runs back into a map, and reject a packet which contradicts itself: a
        /// run longer than the consist it claims to make up.
        /// </summary>
        public static int[] Read(PayloadReader r)
        {
            uint count = r.UInt();
            // Zero is the marker Write uses for a null or rejected map. A count of 1 gives an
            // empty map.
            if (count == 0)
            {
                return null;
            }
            uint runs = count - 1;
            if (runs > MaximumCars)
            {
                return null;
            }
            List<int> map = new List<int>();
            for (uint n = 0; n < runs; n++)
            {
                uint description = r.UInt();
                uint length = r.UInt();
                uint start = description >> 2;
                bool descending = (description & 2) != 0;
                bool reversed = (description & 1) != 0;
                // A run which reaches below its first folder, or past the most cars, could not arise
                // but for a corrupted packet.
                if (length == 0 || length > MaximumCars || map.Count + (long)length > MaximumCars ||
                    start >= MaximumCars ||
                    (descending && start + 1u < length))
                {
                    return null;
                }
                for (int i = 0; i < length; i++)
                {
                    map.Add(Pack(descending ? unchecked((int)start - i) : unchecked((int)start) + i, reversed));
                }
            }
            return map.ToArray();
        }

        /// <summary>
        /// Start is a key, not a packed value. Descending means something only when Length exceeds
        /// 1.
        /// </summary>
        private struct Run
        {
            internal int Start;
            internal int Length;
            internal bool Descending;
            internal bool Reversed;
        }

        /// <summary>
        /// A greedy split: a run grows while orientation and scope stay the same and each key steps
        /// by the same +1 or -1. Keys 3, 2, 1, 0, all reversed, make one descending run from 3 of
        /// length 4. A lone car counts as ascending.
        /// </summary>
        private static List<Run> Runs(int[] map)
        {
            List<Run> runs = new List<Run>();
            int i = 0;
            while (i < map.Length)
            {
                Run run = new Run { Start = IndexOf(map[i]), Length = 1, Reversed = IsReversed(map[i]) };
                int direction = 0;
                while (i + run.Length < map.Length)
                {
                    int packed = map[i + run.Length];
                    if (IsReversed(packed) != run.Reversed || ScopeOf(packed) != ScopeOf(map[i]))
                    {
                        break;
                    }
                    int step = IndexOf(packed) - IndexOf(map[i + run.Length - 1]);
                    if (direction == 0)
                    {
                        if (step != 1 && step != -1)
                        {
                            break;
                        }
                        direction = step;
                    }
                    else if (step != direction)
                    {
                        break;
                    }
                    run.Length++;
                }
                run.Descending = direction < 0;
                runs.Add(run);
                i += run.Length;
            }
            return runs;
        }
    }
}
