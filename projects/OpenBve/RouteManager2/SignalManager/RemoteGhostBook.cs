/*
 * Keeps one entry per remote client, holding its latest position report and a RemoteTrainGhost
 * that occupies route sections for it. Sample stores reports, and Tick, Arm and GoLive turn them
 * into occupancy through Place. Depart, HandOver, TakeCensus and Clear free sections through
 * Release, and each hold or release is appended to the caller's change list. Depart puts a client
 * in a departed set that refuses its samples until Announce or Readmit. While sections are dark
 * nothing is placed, and holding ghosts removed from the book meanwhile wait in a stranded list
 * that GoLive releases.
 */
using System;
using System.Collections.Generic;
using Rail0Extent = Multiplayer.Data.TrainRail0Part;
using OpenBveApi.Trains;

namespace RouteManager2.SignalManager
{
    public sealed class RemoteGhostBook
    {
        /// <summary>
        /// Upper bound on the age used to extrapolate a stale report when padding its span.
        /// </summary>
        public const double MaximumPaddingSeconds = 2.0;

        private sealed class Entry
        {
            internal string Name;
            internal bool HasPosition;
            internal double Position;
            internal double Length;
            internal double Speed;
            internal Rail0Extent Extent;
            internal double Rail0Rear = double.NaN;
            internal double Rail0Front = double.NaN;
            internal double SampledAt;
            internal double FirstSampledAt;
            internal RemoteTrainGhost Ghost;
            /// <summary>
            /// Census count at which the entry was last announced, readmitted or created; an entry
            /// whose value is not below the current count survives the next census even when absent
            /// from the railway list.
            /// </summary>
            internal int VouchedAtCensus;
        }

        private readonly Dictionary<int, Entry> entries = new Dictionary<int, Entry>();
        private readonly HashSet<int> departed = new HashSet<int>();
        private int censusesTaken;
        /// <summary>
        /// Ghosts that still held sections when their entries left the book while sections were
        /// dark; GoLive releases them.
        /// </summary>
        private readonly List<RemoteTrainGhost> strandedWhileDark =
            new List<RemoteTrainGhost>();

        public bool SectionsLive { get; private set; }

        public int Count
        {
            get { return entries.Count; }
        }

        public static bool ShouldOccupy(bool positionKnown, bool sectionsLive, bool loadedTrainCounts)
        {
            return positionKnown && sectionsLive && !loadedTrainCounts;
        }

        /// <summary>
        /// Grows the span in the direction of travel by the distance covered over the report's age,
        /// with the age clamped to 0..2 and the whole span kept within MaximumLength. Example:
        /// position 1000, length 100, speed 20 and age 5 give padding 2 and 40 travelled, so rear
        /// 900 and front 1040. At speed -20 the result is rear 860 and front 1000.
        /// </summary>
        public static void PaddedSpan(double position, double length, double speed, double age,
            out double rear, out double front)
        {
            double padding = Math.Max(0.0, Math.Min(age, MaximumPaddingSeconds));
            double travelled = Math.Abs(speed) * padding;
            double clamp = Math.Max(0.0, RemoteTrainGhost.MaximumLength - length);
            // The comparison is negated so that a NaN distance also takes the clamp.
            if (!(travelled <= clamp))
                travelled = clamp;

            rear = position - length;
            front = position;
            if (speed > 0.0)
                front += travelled;
            else if (speed < 0.0)
                rear -= travelled;
        }

        public static bool PaddedRail0Span(double position, double length, double speed, double age,
            Rail0Extent extent, double rail0Rear, double rail0Front,
            out double rear, out double front)
        {
            double nominalRear;
            double nominalFront;
            PaddedSpan(position, length, speed, age, out nominalRear, out nominalFront);
            switch (extent)
            {
                case Rail0Extent.Whole:
                    rear = nominalRear;
                    front = nominalFront;
                    return true;

                // A partial report keeps its rail-0 bounds, normalised with min and max. The front
                // is padded only when moving forward and the rail-0 front is at the train's front
                // within PartTolerance. The rear is padded likewise only when moving backward and
                // the rail-0 rear reaches the train's rear.
                case Rail0Extent.Part:
                    rear = Math.Min(rail0Rear, rail0Front);
                    front = Math.Max(rail0Rear, rail0Front);
                    if (speed > 0.0 && front >= position - RailOccupancy.PartTolerance)
                        front = Math.Max(front, nominalFront);
                    if (speed < 0.0 && rear <= position - length + RailOccupancy.PartTolerance)
                        rear = Math.Min(rear, nominalRear);
                    return true;

                // Any other extent puts nothing on rail 0, so the bounds are NaN and the result is
                // false.
                default:
                    rear = front = double.NaN;
                    return false;
            }
        }

        /// <summary>
        /// Clears a departure and vouches for the client at the current census; a blank name keeps
        /// any earlier name.
        /// </summary>
        public void Announce(int clientId, string name)
        {
            departed.Remove(clientId);
            Entry entry = Find(clientId, true);
            entry.VouchedAtCensus = censusesTaken;
            if (!string.IsNullOrWhiteSpace(name))
            {
                entry.Name = name;
            }
        }

        /// <summary>
        /// Unlike Announce, creates no entry; an unknown client is only removed from the departed
        /// set.
        /// </summary>
        public void Readmit(int clientId)
        {
            departed.Remove(clientId);
            Entry entry;
            if (entries.TryGetValue(clientId, out entry))
                entry.VouchedAtCensus = censusesTaken;
        }

        public bool Sample(int clientId, double position, double length, double speed, double now)
        {
            return Sample(clientId, position, length, speed, now,
                Rail0Extent.Whole, double.NaN, double.NaN);
        }

        public bool Sample(int clientId, double position, double length, double speed, double now,
            Rail0Extent extent, double rail0Rear, double rail0Front)
        {
            // The report is refused, returning false, when a partial extent lacks finite rail-0
            // bounds, when position, speed, length or time is non-finite, when length is not
            // positive, or when the client has departed.
            if (extent == Rail0Extent.Part
                && (double.IsNaN(rail0Rear) || double.IsInfinity(rail0Rear)
                    || double.IsNaN(rail0Front) || double.IsInfinity(rail0Front)))
            {
                return false;
            }
            if (double.IsNaN(position) || double.IsInfinity(position)
                || double.IsNaN(speed) || double.IsInfinity(speed)
                || double.IsNaN(length) || double.IsInfinity(length) || length <= 0.0
                || double.IsNaN(now) || double.IsInfinity(now))
            {
                return false;
            }
            if (departed.Contains(clientId)) return false;
            Entry entry = Find(clientId, true);
            if (!entry.HasPosition) entry.FirstSampledAt = now;
            entry.HasPosition = true;
            entry.Position = position;
            // Length is capped at the ghost's maximum. Storing a report moves no sections; that
            // waits for Tick or Arm.
            entry.Length = Math.Min(length, RemoteTrainGhost.MaximumLength);
            entry.Speed = speed;
            entry.Extent = extent;
            entry.Rail0Rear = extent == Rail0Extent.Part ? rail0Rear : double.NaN;
            entry.Rail0Front = extent == Rail0Extent.Part ? rail0Front : double.NaN;
            entry.SampledAt = now;
            // The ghost is created on the first accepted report, so entries made by Announce or a
            // census have none and are skipped by Tick.
            if (entry.Ghost == null)
            {
                entry.Ghost = new RemoteTrainGhost(clientId);
            }
            return true;
        }

        public bool Contains(int clientId)
        {
            return entries.ContainsKey(clientId);
        }

        public bool TryGetPosition(int clientId, out double position)
        {
            position = 0.0;
            Entry entry;
            if (!entries.TryGetValue(clientId, out entry) || !entry.HasPosition)
            {
                return false;
            }
            position = entry.Position;
            return true;
        }

        public bool TryGetRail0Report(int clientId, double now,
            out double rear, out double front, out double speed, out double age)
        {
            rear = front = speed = age = double.NaN;
            Entry entry;
            if (!entries.TryGetValue(clientId, out entry) || !entry.HasPosition)
            {
                return false;
            }
            speed = entry.Speed;
            // Age is clamped at zero, so a report timed after now adds no padding.
            age = Math.Max(0.0, now - entry.SampledAt);
            return PaddedRail0Span(entry.Position, entry.Length, entry.Speed, age,
                entry.Extent, entry.Rail0Rear, entry.Rail0Front, out rear, out front);
        }

        public double SecondsSinceLastPosition(int clientId, double now)
        {
            Entry entry;
            if (!entries.TryGetValue(clientId, out entry) || !entry.HasPosition)
            {
                // -1 marks an unknown client or one with no report yet; the difference itself is
                // not clamped.
                return -1.0;
            }
            return now - entry.SampledAt;
        }

        public double SecondsSinceFirstPosition(int clientId, double now)
        {
            Entry entry;
            if (!entries.TryGetValue(clientId, out entry) || !entry.HasPosition)
            {
                return -1.0;
            }
            return now - entry.FirstSampledAt;
        }

        public RemoteTrainGhost GhostOf(int clientId)
        {
            Entry entry;
            return entries.TryGetValue(clientId, out entry) ? entry.Ghost : null;
        }

        public string NameOf(int clientId)
        {
            Entry entry;
            return entries.TryGetValue(clientId, out entry) ? entry.Name : null;
        }

        public List<int> ClientIds()
        {
            // TakeCensus removes entries while walking this copy, and sorting fixes the order in
            // which changes are recorded.
            List<int> ids = new List<int>(entries.Keys);
            ids.Sort();
            return ids;
        }

        public bool Depart(int clientId, CurrentRoute route, string reason, List<RemoteGhostChange> changes)
        {
            // The client is marked departed even without an entry, so its later samples are
            // refused until Announce or Readmit.
            departed.Add(clientId);
            Entry entry;
            if (!entries.TryGetValue(clientId, out entry))
            {
                return false;
            }
            // The entry is removed before Release, so that while sections are dark Release strands
            // the ghost for GoLive.
            entries.Remove(clientId);
            Release(clientId, entry, route, reason, changes);
            return true;
        }

        public List<int> TakeCensus(ICollection<int> onTheRailway, CurrentRoute route,
            List<RemoteGhostChange> changes, ICollection<int> loadedTrains = null)
        {
            List<int> gone = new List<int>();
            // With no railway list nothing is removed and the census count does not advance.
            if (onTheRailway == null)
            {
                return gone;
            }
            if (loadedTrains != null)
            {
                // Entries created here for loaded trains are vouched at the current count, so they
                // survive this census.
                foreach (int clientId in loadedTrains)
                {
                    Find(clientId, true);
                }
            }
            foreach (int clientId in ClientIds())
            {
                Entry entry = entries[clientId];
                // Kept if on the railway list or vouched since the previous census. Example:
                // Announce at count 3 sets 3, this census keeps it and moves the count to 4, and
                // the next census drops it unless it is on the list.
                if (onTheRailway.Contains(clientId) || entry.VouchedAtCensus >= censusesTaken)
                {
                    continue;
                }
                entries.Remove(clientId);
                Release(clientId, entry, route, "census", changes);
                gone.Add(clientId);
            }
            censusesTaken++;
            return gone;
        }

        public void Clear(CurrentRoute route, string reason, List<RemoteGhostChange> changes)
        {
            // Entries are copied out and cleared first, so that while sections are dark Release
            // strands every ghost still holding.
            List<KeyValuePair<int, Entry>> held =
                new List<KeyValuePair<int, Entry>>(entries);
            entries.Clear();
            departed.Clear();
            censusesTaken = 0;
            foreach (KeyValuePair<int, Entry> pair in held)
            {
                Release(pair.Key, pair.Value, route, reason, changes);
            }
        }

        public void GoDark()
        {
            SectionsLive = false;
        }

        public void GoLive(CurrentRoute route, double now, Func<int, bool> loadedTrainCounts,
            List<RemoteGhostChange> changes)
        {
            SectionsLive = true;
            if (route != null)
            {
                foreach (RemoteTrainGhost stranded in strandedWhileDark)
                {
                    // Indices are read before Release resets them, and a change is recorded only
                    // when a section was actually left.
                    int first = stranded.FirstSectionIndex;
                    int last = stranded.LastSectionIndex;
                    if (stranded.Release(route))
                    {
                        changes?.Add(new RemoteGhostChange
                        {
                            ClientId = stranded.OwnerClientId,
                            Holds = false,
                            Reason = "departed-while-loading",
                            FirstSection = first,
                            LastSection = last,
                            Rear = stranded.RearCarTrackPosition,
                            Front = stranded.FrontCarTrackPosition
                        });
                    }
                }
            }
            // The stranded list is emptied even when route is null; Tick then places or releases
            // every entry.
            strandedWhileDark.Clear();
            Tick(route, now, loadedTrainCounts, changes);
        }

        public void Tick(CurrentRoute route, double now, Func<int, bool> loadedTrainCounts,
            List<RemoteGhostChange> changes, Func<int, AbstractTrain> loadedTrainOf = null)
        {
            if (!SectionsLive || route == null) return;
            foreach (KeyValuePair<int, Entry> pair in entries)
            {
                Entry entry = pair.Value;
                if (entry.Ghost == null) continue;
                bool loaded = loadedTrainCounts != null && loadedTrainCounts(pair.Key);
                if (ShouldOccupy(entry.HasPosition, true, loaded))
                {
                    Place(pair.Key, entry, route, now, "report", changes);
                }
                else
                {
                    // When a loaded train counts for the client, the ghost's passes go to that
                    // train before its sections are freed.
                    if (loaded && loadedTrainOf != null)
                    {
                        AbstractTrain train = loadedTrainOf(pair.Key);
                        if (train != null) entry.Ghost.GivePassesTo(train);
                    }
                    Release(pair.Key, entry, route, "loaded-train", changes);
                }
            }
        }

        public bool Arm(int clientId, CurrentRoute route, double now, string reason,
            List<RemoteGhostChange> changes, AbstractTrain leaving = null)
        {
            Entry entry;
            if (!SectionsLive || route == null || !entries.TryGetValue(clientId, out entry)
                || entry.Ghost == null || !entry.HasPosition)
            {
                return false;
            }
            Place(clientId, entry, route, now, reason, changes);
            // Passes are taken after placing, so they land on the sections the ghost now holds.
            if (leaving != null) entry.Ghost.TakePassesFrom(leaving);
            return entry.Ghost.HoldsSections;
        }

        public bool HandOver(int clientId, CurrentRoute route, List<RemoteGhostChange> changes,
            AbstractTrain takingOver = null)
        {
            Entry entry;
            if (!entries.TryGetValue(clientId, out entry))
            {
                return false;
            }
            // The entry stays in the book; only its sections are freed.
            if (takingOver != null) entry.Ghost?.GivePassesTo(takingOver);
            return Release(clientId, entry, route, "handover", changes);
        }

        private Entry Find(int clientId, bool create)
        {
            Entry entry;
            if (!entries.TryGetValue(clientId, out entry) && create)
            {
                // A new entry is vouched at the current census so the next census does not drop
                // it.
                entry = new Entry { VouchedAtCensus = censusesTaken };
                entries[clientId] = entry;
            }
            return entry;
        }

        private static void Place(int clientId, Entry entry, CurrentRoute route, double now,
            string reason, List<RemoteGhostChange> changes)
        {
            RemoteTrainGhost ghost = entry.Ghost;
            bool wasHolding = ghost.HoldsSections;
            int firstSection = ghost.FirstSectionIndex;
            int lastSection = ghost.LastSectionIndex;
            double rear = ghost.RearCarTrackPosition;
            double front = ghost.FrontCarTrackPosition;
            double rear2;
            double front2;
            if (!PaddedRail0Span(entry.Position, entry.Length, entry.Speed, now - entry.SampledAt,
                entry.Extent, entry.Rail0Rear, entry.Rail0Front, out rear2, out front2))
            {
                // With the extent off rail 0, a holding ghost is released, and the change carries
                // the range and ends it held before.
                if (wasHolding && ghost.Release(route))
                {
                    changes?.Add(new RemoteGhostChange
                    {
                        ClientId = clientId,
                        Holds = false,
                        Reason = "off-rail-0",
                        FirstSection = firstSection,
                        LastSection = lastSection,
                        Rear = rear,
                        Front = front
                    });
                }
                return;
            }
            ghost.Occupy(route, rear2, front2);
            // Only transitions are recorded. Starting to hold reports the new range and ceasing to
            // hold reports the old one; moving while holding records nothing.
            if (!wasHolding && ghost.HoldsSections)
            {
                changes?.Add(new RemoteGhostChange
                {
                    ClientId = clientId,
                    Holds = true,
                    Reason = reason,
                    FirstSection = ghost.FirstSectionIndex,
                    LastSection = ghost.LastSectionIndex,
                    Rear = ghost.RearCarTrackPosition,
                    Front = ghost.FrontCarTrackPosition
                });
            }
            else if (wasHolding && !ghost.HoldsSections)
            {
                changes?.Add(new RemoteGhostChange
                {
                    ClientId = clientId,
                    Holds = false,
                    Reason = "off-sections",
                    FirstSection = firstSection,
                    LastSection = lastSection,
                    Rear = rear,
                    Front = front
                });
            }
        }

        private bool Release(int clientId, Entry entry, CurrentRoute route, string reason, List<RemoteGhostChange> changes)
        {
            RemoteTrainGhost ghost = entry.Ghost;
            if (ghost == null || !ghost.HoldsSections)
            {
                return false;
            }
            // While dark, a ghost whose entry has already left the book is stranded for GoLive;
            // one still in the book keeps its sections until Tick runs after GoLive.
            if (!SectionsLive || route == null)
            {
                if (!entries.ContainsKey(clientId)) strandedWhileDark.Add(ghost);
                return false;
            }
            // Indices are read before the ghost's Release resets them. Its ends are not reset, so
            // Rear and Front give the last span.
            int firstSection = ghost.FirstSectionIndex;
            int lastSection = ghost.LastSectionIndex;
            ghost.Release(route);
            changes?.Add(new RemoteGhostChange
            {
                ClientId = clientId,
                Holds = false,
                Reason = reason,
                FirstSection = firstSection,
                LastSection = lastSection,
                Rear = ghost.RearCarTrackPosition,
                Front = ghost.FrontCarTrackPosition
            });
            // True even if the ghost found no section to leave.
            return true;
        }
    }
}
