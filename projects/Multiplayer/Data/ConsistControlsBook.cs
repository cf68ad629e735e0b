using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Multiplayer.Data
{
    /// <summary>The dispatcher-owned coupling state of every train on the server.</summary>
    /// <remarks>
    /// It is *keyed by train id*, not by the exact set of cars: the moment a deliberate uncouple happens the
    /// detached half is not in the same consist any more, and a book keyed by membership would have already
    /// forgotten the very joint being uncoupled. Car identity within a train is carried by the car map each
    /// record was last observed with, and every end-valve and split is re-seated whenever that map changes.
    /// Every method that touches the book locks, so concurrent callers cannot race each other.
    /// </remarks>
    public sealed class ConsistControlsBook
    {
        /// <summary>How long a remote mover waits for its separation to open or close before failing.</summary>
        public const long RemoteWaitMs = 30000;

        /// <summary>The session the book belongs to.</summary>
        public readonly long SessionUnixMs;
        private readonly object gate = new object();

        private readonly Dictionary<int, Entry> trains = new Dictionary<int, Entry>();
        private readonly Dictionary<string, CarGroupingEntry> groupings =
            new Dictionary<string, CarGroupingEntry>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, CarGroupingEntry> autoGroupings =
            new Dictionary<string, CarGroupingEntry>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<int, PendingRemote> remotes = new Dictionary<int, PendingRemote>();

        public ConsistControlsBook(long sessionUnixMs)
        {
            SessionUnixMs = sessionUnixMs;
        }

        /// <summary>The train's car map as last reported, or a whole one when a report predates car data.</summary>
        private static int[] MapOf(TrainData report)
        {
            if (report?.CarMap != null && report.CarMap.Length > 0) return report.CarMap;
            return ConsistCars.Whole(report?.DerailedCars?.Length ?? 0);
        }

        /// <summary>
        /// Re-seat a record's end-valve controls against the car end facing each end under <paramref name="map"/>.
        /// A car end that still faces an end of the consist keeps the controls it had; an end new to that
        /// position starts with default controls. Where several candidates name the same end, the first
        /// listed one wins.
        /// </summary>
        private static void Rekey(ConsistControlRecord record, int[] map, params EndValveData[] candidates)
        {
            foreach (ConsistEnd end in new[] { ConsistEnd.Front, ConsistEnd.Rear })
            {
                ConsistControlRules.EndOf(map, end, out int car, out bool rearEnd);
                EndValveData prior =
                    candidates.FirstOrDefault(v => v != null && car >= 0 && v.Is(car, rearEnd));
                EndValveData data = prior ?? new EndValveData { CarIndex = car, CarRearEnd = rearEnd };
                data = data.Copy();
                if (end == ConsistEnd.Rear) record.Rear = data;
                else record.Front = data;
            }
        }

        private Entry Ensure(int trainId, int[] map)
        {
            if (trains.TryGetValue(trainId, out Entry entry)) return entry;
            entry = new Entry { Record = new ConsistControlRecord { TrainId = trainId }, Map = map };
            Rekey(entry.Record, map);
            trains[trainId] = entry;
            return entry;
        }

        /// <summary>
        /// Drop an authorized split whose joint no longer exists under the latest car map.
        /// </summary>
        private static void LapseSplit(Entry entry)
        {
            if (!entry.Record.HasSplit) return;
            if (ConsistControlRules.JointIndex(entry.Map, entry.Record.SplitFrontCar, entry.Record.SplitRearCar) >= 0)
                return;
            entry.Record.SplitFrontCar = entry.Record.SplitRearCar = -1;
            entry.Record.SplitBy = string.Empty;
            entry.Record.SplitUnixMs = 0;
        }

        /// <summary>
        /// Note what the server knows about a train. A train the book has never seen simply starts with
        /// default controls; one whose consist changed has its controls moved with its cars. A report carrying
        /// an older <see cref="TrainData.ConsistSequence"/> than one we have already acted on is ignored
        /// outright, so a stale snapshot cannot undo a coupling.
        /// </summary>
        public bool Observe(int trainId, TrainData report)
        {
            if (trainId < 0 || report == null) return false;
            int[] map = MapOf(report);
            lock (gate)
            {
                bool known = trains.ContainsKey(trainId);
                Entry entry = Ensure(trainId, map);
                if (!known)
                {
                    entry.Record.ConsistSequence = report.ConsistSequence;
                    return false;
                }
                if (report.ConsistSequence < entry.Record.ConsistSequence) return false;
                entry.Record.ConsistSequence = report.ConsistSequence;
                if (ConsistCars.Same(entry.Map, map)) return false;

                ConsistControlRecord before = entry.Record.Copy();
                Rekey(entry.Record, map, before.Front, before.Rear);
                entry.Map = map;
                LapseSplit(entry);
                return !before.IsDefault || !entry.Record.IsDefault;
            }
        }

        /// <summary>
        /// A train was split in two. The remaining train keeps the controls of whichever of its ends it still
        /// has; the detached train takes the permission and car numbers the train had before the split, and
        /// whichever of the previous end valves it now carries.
        /// </summary>
        public void Uncoupled(int trainId, TrainData remaining, int detachedId, TrainData detached, int sequence)
        {
            lock (gate)
            {
                int[] map = MapOf(remaining);
                Entry entry = Ensure(trainId, map);
                ConsistControlRecord before = entry.Record.Copy();
                Rekey(entry.Record, map, before.Front, before.Rear);
                entry.Map        = map;
                entry.Record.ConsistSequence = Math.Max(entry.Record.ConsistSequence, sequence);
                LapseSplit(entry);
                if (detachedId < 0 || detached == null) return;

                int[] detachedMap = MapOf(detached);
                Entry sectionTail = new Entry
                {
                    Record = new ConsistControlRecord
                    {
                        TrainId = detachedId,
                        Permission = before.Permission,
                        PermissionBy = before.PermissionBy,
                        PermissionUnixMs = before.PermissionUnixMs,
                        ConsistSequence = detached.ConsistSequence,
                        CarNumbers = before.CarNumbers == null ? null : (string[])before.CarNumbers.Clone()
                    },
                    Map = detachedMap
                };
                Rekey(sectionTail.Record, detachedMap, before.Front, before.Rear);
                trains[detachedId] = sectionTail;
            }
        }

        /// <summary>
        /// A coupling joins two controlled consists into one. The resulting <paramref name="merged"/>
        /// consist's end valves are taken from the surviving train's own ends first, then from the absorbed
        /// train's ends carried over to their new car positions. The absorbed train's record is dropped.
        /// <para>Where both trains file numbers under a common piece, the surviving train's own label is the
        /// one kept; the absorbed train's numbers only fill pieces that have none.</para>
        /// </summary>
        public void Coupled(int trainId, TrainData merged, int absorbedId, int sequence,
            TrainData absorbedBefore = null, bool absorbedAhead = false)
        {
            lock (gate)
            {
                int[] map = MapOf(merged);
                Entry entry        = Ensure(trainId, map);
                trains.TryGetValue(absorbedId, out Entry absorbedEntry);
                int[] absorbedMap = absorbedBefore?.CarMap != null && absorbedBefore.CarMap.Length > 0
                    ? absorbedBefore.CarMap : absorbedEntry?.Map;

                Dictionary<int, int> moved =
                    ConsistCars.CoupledKeys(map, absorbedMap, absorbedAhead);
                ConsistControlRecord before = entry.Record.Copy();
                Rekey(entry.Record, map, before.Front, before.Rear,
                    Moved(absorbedEntry?.Record.Front, moved), Moved(absorbedEntry?.Record.Rear, moved));
                entry.Map             = map;
                entry.Record.ConsistSequence = Math.Max(entry.Record.ConsistSequence, sequence);
                string[] absorbedNumbers        = absorbedEntry?.Record.CarNumbers;
                if (absorbedNumbers != null)
                {
                    string[] numbers = entry.Record.CarNumbers ?? new string[0];
                    for (int i = 0; i < absorbedNumbers.Length; i++)
                    {
                        if (string.IsNullOrEmpty(absorbedNumbers[i])) continue;
                        int k = ConsistCars.Moved(moved, i);
                        if (k < 0 || k >= 65536) continue;
                        if (numbers.Length <= k) Array.Resize(ref numbers, k + 1);
                        if (string.IsNullOrEmpty(numbers[k])) numbers[k] = absorbedNumbers[i];
                    }
                    entry.Record.CarNumbers = numbers;
                }
                LapseSplit(entry);
                if (absorbedId != trainId) trains.Remove(absorbedId);
            }
        }

        /// <summary>
        /// A traveller-train exchange moves pieces between two live consists, so every valve and number is
        /// re-seated against both surviving trains.
        /// </summary>
        public void Exchanged(int trainId, TrainData train, int sectionId, TrainData section, int sequence)
        {
            lock (gate)
            {
                int[] trainMap = MapOf(train);
                int[] sectionMap = MapOf(section);
                Entry local = Ensure(trainId, trainMap);
                Entry remote = Ensure(sectionId, sectionMap);
                ConsistControlRecord beforeLocal = local.Record.Copy();
                ConsistControlRecord beforeRemote = remote.Record.Copy();
                EndValveData[] prior =
                {
                    beforeLocal.Front, beforeLocal.Rear, beforeRemote.Front, beforeRemote.Rear
                };
                Rekey(local.Record, trainMap, prior);
                Rekey(remote.Record, sectionMap, prior[2], prior[3], prior[0], prior[1]);
                local.Map = trainMap;
                remote.Map = sectionMap;
                local.Record.ConsistSequence = Math.Max(local.Record.ConsistSequence, sequence);
                remote.Record.ConsistSequence = Math.Max(remote.Record.ConsistSequence, sequence);
                string[] numbers = MergedNumbers(beforeLocal.CarNumbers, beforeRemote.CarNumbers);
                local.Record.CarNumbers = numbers == null ? null : (string[])numbers.Clone();
                remote.Record.CarNumbers = numbers == null ? null : (string[])numbers.Clone();
                LapseSplit(local);
                LapseSplit(remote);
            }
        }

        private static string[] MergedNumbers(string[] a, string[] b)
        {
            if (a == null) return b == null ? null : (string[])b.Clone();
            if (b == null) return (string[])a.Clone();
            // Elementwise: the local piece's own number wins where both files have one.
            string[] merged = new string[Math.Max(a.Length, b.Length)];
            for (int i = 0; i < merged.Length; i++)
            {
                string mine = i < a.Length ? a[i] : null;
                string theirs = i < b.Length ? b[i] : null;
                merged[i] = string.IsNullOrEmpty(mine) ? theirs : mine;
            }
            return merged;
        }

        /// <summary>A valve carried to another consist, under the car index it moved to.</summary>
        private static EndValveData Moved(EndValveData valve, Dictionary<int, int> moved)
        {
            if (valve == null || moved == null || moved.Count == 0) return valve;
            EndValveData copy = valve.Copy();
            copy.CarIndex = ConsistCars.Moved(moved, valve.CarIndex);
            return copy;
        }

        /// <summary>
        /// Forget a train that is no longer a live consist. Any pending remote coupling for it is
        /// dropped too.
        /// </summary>
        public bool Forget(int trainId)
        {
            lock (gate)
            {
                remotes.Remove(trainId);
                return trains.Remove(trainId);
            }
        }

        public ConsistControlRecord Get(int trainId)
        {
            lock (gate) return trains.TryGetValue(trainId, out Entry e) ? e.Record.Copy() : null;
        }

        /// <summary>The car map a train's controls are currently recorded against, or null.</summary>
        public int[] MapOf(int trainId)
        {
            lock (gate) return trains.TryGetValue(trainId, out Entry e) ? (int[])e.Map?.Clone() : null;
        }

        /// <summary>
        /// Set one end's <see cref="EndValveState"/>. The end belongs to the consist as it stands.
        /// <para>An end under a dispatcher override refuses the change.</para>
        /// </summary>
        public string SetValve(int trainId, ConsistEnd end, bool open, string by, long nowMs, out bool changed)
        {
            changed = false;
            lock (gate)
            {
                if (!trains.TryGetValue(trainId, out Entry entry)) return "That train is not on the railway.";
                EndValveData data = entry.Record.Valve(end);
                if (data.Override != EndValveOverride.None) return ConsistControlRules.HeldByDispatcher(end, data);
                EndValveState next = open ? EndValveState.Open : EndValveState.Closed;
                changed = data.State != next;
                data.State = next;
                data.By = by ?? string.Empty;
                data.UnixMs = nowMs;
                return null;
            }
        }

        /// <summary>Set or release a dispatcher override on an end valve.</summary>
        public string OverrideValve(int trainId, ConsistEnd end, EndValveOverride value, string by, long nowMs,
            out bool changed)
        {
            changed = false;
            lock (gate)
            {
                if (!trains.TryGetValue(trainId, out Entry entry)) return "That train is not on the railway.";
                if (!Enum.IsDefined(typeof(EndValveOverride), value))
                    return "An override is Force Open, Force Closed or released.";
                EndValveData data = entry.Record.Valve(end);
                changed = data.Override != value;
                data.Override = value;
                data.OverrideBy = by ?? string.Empty;
                data.OverrideUnixMs = nowMs;
                return null;
            }
        }

        /// <summary>Set who is allowed to couple or uncouple a train.</summary>
        public string SetPermission(int trainId, CouplingPermission permission, string by, long nowMs, out bool changed)
        {
            changed = false;
            lock (gate)
            {
                if (!trains.TryGetValue(trainId, out Entry entry)) return "That train is not on the railway.";
                if (!Enum.IsDefined(typeof(CouplingPermission), permission))
                    return "Coupling permission is Dispatcher Only, Authorized Players or Open.";
                changed = entry.Record.Permission != permission;
                entry.Record.Permission = permission;
                entry.Record.PermissionBy = by ?? string.Empty;
                entry.Record.PermissionUnixMs = nowMs;
                return null;
            }
        }

        /// <summary>
        /// One authorised future separation of exactly the named adjacent cars. Only the most recent permission
        /// is kept.
        /// </summary>
        public string AuthorizeSplit(int trainId, int frontCar, int rearCar, string by, long nowMs)
        {
            lock (gate)
            {
                if (!trains.TryGetValue(trainId, out Entry entry)) return "That train is not on the railway.";
                int joint = ConsistControlRules.JointIndex(entry.Map, frontCar, rearCar);
                if (joint < 0)
                    return ConsistControlRules.NoSuchJoint(
                        (frontCar + 1).ToString(CultureInfo.InvariantCulture),
                        (rearCar + 1).ToString(CultureInfo.InvariantCulture));
                // Stored by piece rather than position, so it still names this joint whichever way the train
                // is running.
                entry.Record.SplitFrontCar = ConsistCars.IndexOf(entry.Map[joint]);
                entry.Record.SplitRearCar = ConsistCars.IndexOf(entry.Map[joint + 1]);
                entry.Record.SplitBy = by ?? string.Empty;
                entry.Record.SplitUnixMs = nowMs;
                return null;
            }
        }

        public string RevokeSplit(int trainId)
        {
            lock (gate)
            {
                if (!trains.TryGetValue(trainId, out Entry entry)) return "That train is not on the railway.";
                if (!entry.Record.HasSplit) return "No split is authorized on that train.";
                entry.Record.SplitFrontCar = entry.Record.SplitRearCar = -1;
                entry.Record.SplitBy = string.Empty;
                entry.Record.SplitUnixMs = 0;
                return null;
            }
        }

        /// <summary>
        /// Take a train's pending split authorization if it names the given joint, returning the record as it
        /// was. A second call finds nothing left to consume.
        /// </summary>
        public ConsistControlRecord ConsumeSplit(int trainId, int frontCar, int rearCar)
        {
            lock (gate)
            {
                if (!trains.TryGetValue(trainId, out Entry entry) || !entry.Record.HasSplit) return null;
                if (!ConsistControlRules.SameJoint(frontCar, rearCar,
                    entry.Record.SplitFrontCar, entry.Record.SplitRearCar))
                    return null;
                ConsistControlRecord copy = entry.Record.Copy();
                entry.Record.SplitFrontCar = entry.Record.SplitRearCar = -1;
                entry.Record.SplitBy = string.Empty;
                entry.Record.SplitUnixMs = 0;
                return copy;
            }
        }

        /// <summary>Remember that a mover's separation must be performed on the server-side remote.</summary>
        public void NoteRemote(PendingRemote remote)
        {
            if (remote == null) return;
            lock (gate) remotes[remote.TrainId] = remote;
        }

        /// <summary>Take a pending remote coupling if it is still the one belonging to the caller.</summary>
        public PendingRemote TakeRemote(int trainId, int requestId, ConsistControlKind kind, long nowMs)
        {
            if (requestId <= 0) return null;
            lock (gate)
            {
                if (!remotes.TryGetValue(trainId, out PendingRemote r)) return null;
                if (r.RequestId != requestId || r.Kind != kind) return null;
                remotes.Remove(trainId);
                return nowMs - r.UnixMs <= RemoteWaitMs ? r : null;
            }
        }

        /// <summary>Set or clear a body-folder grouping. Zero clears and returns to automatic grouping.</summary>
        public string SetGrouping(string trainModel, int piecesPerCar, string by, long nowMs, out bool changed)
        {
            changed = false;
            string m = CarGrouping.ModelOf(trainModel);
            if (m.Length == 0) return "Name the train folder to group.";
            if (piecesPerCar < 0 || piecesPerCar > 16)
                return CarGrouping.Refusal(1, piecesPerCar);
            lock (gate)
            {
                int old = EffectiveUnderGate(m);
                if (piecesPerCar == 0)
                {
                    changed = groupings.Remove(m);
                    return null;
                }
                groupings.TryGetValue(m, out CarGroupingEntry before);
                changed = before == null || before.PiecesPerCar != piecesPerCar || EffectiveUnderGate(m) != old;
                groupings[m] = new CarGroupingEntry
                {
                    TrainModel = m, PiecesPerCar = piecesPerCar, By = by ?? string.Empty, UnixMs = nowMs
                };
                return null;
            }
        }

        /// <summary>
        /// Remember the most recent number of participating pieces observed for a body. A dispatcher's explicit
        /// grouping always wins over it.
        /// </summary>
        public bool SetAutoGrouping(string trainModel, int piecesPerCar, long nowMs)
        {
            string m = CarGrouping.ModelOf(trainModel);
            if (m.Length == 0 || piecesPerCar < 2 ||
                piecesPerCar > 16) return false;
            lock (gate)
            {
                if (autoGroupings.TryGetValue(m, out CarGroupingEntry e) && e.PiecesPerCar == piecesPerCar)
                    return false;
                autoGroupings[m] = new CarGroupingEntry
                {
                    TrainModel = m, PiecesPerCar = piecesPerCar, By = string.Empty, UnixMs = nowMs
                };
                return true;
            }
        }

        /// <summary>Whether a dispatcher has set a grouping for this train folder.</summary>
        public bool DispatcherGrouped(string trainFolder)
        {
            lock (gate) return groupings.ContainsKey(CarGrouping.ModelOf(trainFolder));
        }

        public int PiecesPerCar(string trainFolder)
        {
            lock (gate) return EffectiveUnderGate(CarGrouping.ModelOf(trainFolder));
        }

        private int EffectiveUnderGate(string model)
        {
            if (groupings.TryGetValue(model, out CarGroupingEntry d)) return Math.Max(1, d.PiecesPerCar);
            if (autoGroupings.TryGetValue(model, out CarGroupingEntry a)) return a.PiecesPerCar;
            return 1;
        }

        /// <summary>Dispatcher-set car numbers, one per piece; null clears them.</summary>
        public bool SetCarNumbers(int trainId, string[] numbers)
        {
            lock (gate)
            {
                if (!trains.TryGetValue(trainId, out Entry entry))
                {
                    if (numbers == null) return false;
                    entry = new Entry { Record = new ConsistControlRecord { TrainId = trainId }, Map = new int[0] };
                    trains[trainId] = entry;
                }
                string[] before = entry.Record.CarNumbers;
                if (before == null ? numbers == null : numbers != null && before.SequenceEqual(numbers))
                    return false;
                entry.Record.CarNumbers = numbers == null ? null : (string[])numbers.Clone();
                return true;
            }
        }

        public ConsistControlsData ToWire()
        {
            lock (gate)
            {
                return new ConsistControlsData
                {
                    SessionUnixMs = SessionUnixMs,
                    Groupings = groupings.Values.Concat(autoGroupings.Values
                            .Where(a => !groupings.ContainsKey(a.TrainModel)))
                        .OrderBy(g => g.TrainModel, StringComparer.OrdinalIgnoreCase)
                        .Select(g => new CarGroupingEntry
                        {
                            TrainModel = g.TrainModel,
                            PiecesPerCar = g.PiecesPerCar,
                            By = g.By,
                            UnixMs = g.UnixMs
                        }).ToList(),
                    Trains = trains.Values.Select(e => e.Record)
                        .Where(r => !r.IsDefault)
                        .OrderBy(r => r.TrainId)
                        .Select(r => r.Copy())
                        .ToList()
                };
            }
        }

        private sealed class Entry
        {
            internal ConsistControlRecord Record;
            internal int[] Map;
        }

        /// <summary>A remote mover's separation waiting for the server to perform it.</summary>
        public sealed class PendingRemote
        {
            public ConsistControlKind Kind;
            public int RequestId;
            public int TrainId;
            public string By = string.Empty;
            public bool EmergencyBoth;
            public bool Notify;
            public long UnixMs;
        }
    }
}
