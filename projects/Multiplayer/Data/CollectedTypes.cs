/*
 * Coordinates station jumps and train spawns so that two trains are not moved onto the same
 * station or overlapping track span at once. It also tracks retry back-off for trains that fail to
 * load, flags position reports that move farther than speed allows, and holds timetable data with
 * formatting helpers for variance, clock time and distance. For a jump, TryBegin reserves it with
 * a deadline, Claim then fixes the landing span, and Answer removes the reservation and leaves a
 * short-lived landing record. TakeExpired collects jumps whose deadline passed. Spawns are held
 * and released through TryHoldSpawn, SpawnCommitted and ReleaseSpawn, and every deadline is
 * measured in milliseconds from the injected clock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
namespace Multiplayer.Data
{
    public sealed class StationJumpBook
    {
        /// <summary>
        /// Milliseconds a jump from a player-driven train stays open after TryBegin before
        /// TakeExpired reports it. AiAnswerMs is the matching window for AI-driven trains.
        /// </summary>
        public const long PlayerAnswerMs = 20000;
        public const long AiAnswerMs = 180000;
        /// <summary>
        /// Lifetime of a landing record written by Answer, and the default hold for a spawn; until
        /// it passes, the record blocks its station and span.
        /// </summary>
        public const long SettleMs = 3000;
        /// <summary>
        /// A successful Claim resets the jump's deadline to now plus this value, replacing whatever
        /// was left of the answer window.
        /// </summary>
        public const long LandingMs = 10000;
        /// <summary>
        /// Spans longer than this are refused in Claim. For example, rear 100 and front 2200 differ
        /// by 2100, so Claim returns the Unchecked message.
        /// </summary>
        public const double LongestClaimMetres = 2000;
        private readonly Func<long> clock;
        /// <summary>
        /// Guards all three dictionaries. Every instance method takes it, and Prune is only called
        /// while it is held.
        /// </summary>
        private readonly object gate = new object();
        /// <summary>
        /// Keyed by train id, so each train has at most one open jump, and a new TryBegin
        /// overwrites a Sent one.
        /// </summary>
        private readonly Dictionary<int, Jump> jumps = new Dictionary<int, Jump>();
        /// <summary>
        /// Keyed by train id; each entry is a recent arrival that keeps blocking until Prune drops
        /// it after SettleMs.
        /// </summary>
        private readonly Dictionary<int, Arrival> landings = new Dictionary<int, Arrival>();
        /// <summary>
        /// Keyed by the caller's spawn key, not by train id.
        /// </summary>
        private readonly Dictionary<int, Arrival> spawns = new Dictionary<int, Arrival>();
        /// <summary>
        /// A reserved jump. Rear and Front stay NaN until Claim sets them, so an unclaimed jump
        /// never matches in Overlaps.
        /// </summary>
        private sealed class Jump
        {
            internal int TrainId;
            internal string TrainName;
            internal int StationIndex;
            internal string StationName;
            internal long Began;
            internal long Until;
            internal Stage Stage;
            internal bool AiDriven;
            /// <summary>
            /// Set by NoteOrder and handed back by TakeExpired; it stays zero if no order was
            /// noted.
            /// </summary>
            internal int OrderSerial;
            internal double Rear = double.NaN;
            internal double Front = double.NaN;
        }
        /// <summary>
        /// A landing or a held spawn. Its span may be NaN when unknown; HasSpan is then false and
        /// span checks skip it, but station-index checks still match it.
        /// </summary>
        private sealed class Arrival
        {
            internal string TrainName;
            internal int StationIndex;
            internal string StationName;
            internal long Until;
            internal double Rear = double.NaN;
            internal double Front = double.NaN;
            internal bool HasSpan
            {
                get
                {
                    return !double.IsNaN(Rear) && !double.IsNaN(Front);
                }
            }
        }
        private enum Stage
        {
            Sent,
            Claimed
        }
        public StationJumpBook(Func<long> clock)
        {
            if (clock == null)
            {
                throw new ArgumentNullException("clock");
            }
            this.clock = clock;
        }
        /// <summary>
        /// Returns null when the jump is reserved, otherwise a message naming the blocker. Open
        /// jumps are checked first, then landings, then held spawns.
        /// </summary>
        public string TryBegin(int trainId, string trainName, int stationIndex, string stationName, bool aiDriven)
        {
            long now = clock();
            lock (gate)
            {
                // Prune drops only expired landings and spawns. Stale jumps remain until Answer,
                // Cancel, Forget or TakeExpired removes them, which is why each loop also tests
                // Until.
                Prune(now);
                foreach (Jump open in jumps.Values)
                {
                    if (open.Until <= now)
                    {
                        continue;
                    }
                    // Two cases block. This train's own Claimed jump blocks at any station and is
                    // reported with the station it is already landing at. Another train's live
                    // jump blocks at the same station. This train's own Sent jump does not block
                    // and is replaced below.
                    bool own = open.TrainId == trainId && open.Stage == Stage.Claimed;
                    if (!own && (open.TrainId == trainId || open.StationIndex != stationIndex))
                    {
                        continue;
                    }
                    return StationJumpText.AlreadyJumping(open.TrainName, Station(own ? open.StationName : stationName, open.StationName));
                }
                // Another train that landed at this station within SettleMs blocks the jump; this
                // train's own landing record does not.
                foreach (KeyValuePair<int, Arrival> pair in landings)
                {
                    if (pair.Key == trainId || pair.Value.StationIndex != stationIndex)
                    {
                        continue;
                    }
                    return StationJumpText.JustJumped(pair.Value.TrainName, Station(stationName, pair.Value.StationName));
                }
                // Any held spawn at the station blocks, whatever its key.
                foreach (Arrival spawn in spawns.Values)
                {
                    if (spawn.StationIndex != stationIndex)
                    {
                        continue;
                    }
                    return StationJumpText.BeingSpawned(spawn.TrainName, Station(stationName, spawn.StationName));
                }
                jumps[trainId] = new Jump
                {
                    TrainId = trainId,
                    TrainName = Name(trainName),
                    StationIndex = stationIndex,
                    StationName = stationName,
                    Began = now,
                    Until = now + (aiDriven ? AiAnswerMs : PlayerAnswerMs),
                    Stage = Stage.Sent,
                    AiDriven = aiDriven
                };
                return null;
            }
        }
        /// <summary>
        /// Ignored when the train has no jump or the jump is for another station. The deadline is
        /// not checked, so the serial can land on an expired jump.
        /// </summary>
        public void NoteOrder(int trainId, int stationIndex, int orderSerial)
        {
            lock (gate)
            {
                Jump jump;
                if (jumps.TryGetValue(trainId, out jump) && jump.StationIndex == stationIndex)
                {
                    jump.OrderSerial = orderSerial;
                }
            }
        }
        /// <summary>
        /// Fixes the landing span for a reserved jump. It returns null on success, otherwise a
        /// message, and the jump keeps its Sent stage when refused.
        /// </summary>
        public string Claim(int trainId, int stationIndex, double rear, double front)
        {
            long now = clock();
            lock (gate)
            {
                Prune(now);
                Jump jump;
                // Refuses when the reservation is gone, is for another station, or is past its
                // deadline.
                if (!jumps.TryGetValue(trainId, out jump) || jump.StationIndex != stationIndex || jump.Until <= now)
                {
                    return "The jump had been called off or replaced by the time the train could be moved. Send it again if it is still wanted.";
                }
                if (!IsFinite(rear) || !IsFinite(front) || Math.Abs(front - rear) > LongestClaimMetres)
                {
                    return StationJumpText.Unchecked(Station(jump.StationName, null));
                }
                // Ordering the ends lets reversed input work: rear 500 and front 300 give low 300
                // and high 500.
                double low = Math.Min(rear, front);
                double high = Math.Max(rear, front);
                // Only live Claimed jumps of other trains carry spans. Skipping this train's own
                // jump lets a second Claim replace its span.
                foreach (Jump other in jumps.Values)
                {
                    if (other.Until > now && other.TrainId != trainId && other.Stage == Stage.Claimed && Overlaps(low, high, other.Rear, other.Front))
                    {
                        return StationJumpText.LandingOnTheSameTrack(other.TrainName, Station(other.StationName, null));
                    }
                }
                foreach (KeyValuePair<int, Arrival> pair in landings)
                {
                    // Unlike TryBegin, this check is by span, not by station, so a landing
                    // recorded without a span never blocks here.
                    if (pair.Key != trainId && pair.Value.HasSpan && Overlaps(low, high, pair.Value.Rear, pair.Value.Front))
                    {
                        return StationJumpText.JustJumped(pair.Value.TrainName, Station(pair.Value.StationName, null));
                    }
                }
                foreach (Arrival spawn in spawns.Values)
                {
                    if (spawn.HasSpan && Overlaps(low, high, spawn.Rear, spawn.Front))
                    {
                        return StationJumpText.BeingSpawned(spawn.TrainName, Station(spawn.StationName, null));
                    }
                }
                // After this point, Cancel no longer removes the jump, and it expires LandingMs
                // after the claim.
                jump.Stage = Stage.Claimed;
                jump.Rear = low;
                jump.Front = high;
                jump.Until = now + LandingMs;
                return null;
            }
        }
        /// <summary>
        /// Removes the matching jump whatever the outcome. It returns true only when that jump was
        /// still within its deadline. When jumped is true, it records a landing that blocks for
        /// SettleMs.
        /// </summary>
        public bool Answer(int trainId, int stationIndex, bool jumped, string trainName = null)
        {
            long now = clock();
            lock (gate)
            {
                Prune(now);
                Jump jump;
                bool ours = jumps.TryGetValue(trainId, out jump) && jump.StationIndex == stationIndex;
                bool waiting = ours && jump.Until > now;
                if (ours)
                {
                    jumps.Remove(trainId);
                }
                if (!jumped)
                {
                    return waiting;
                }
                Arrival other;
                // With no matching jump, a repeated answer for a landing already recorded at this
                // station returns false and does not extend its settle window.
                if (!ours && landings.TryGetValue(trainId, out other) && other.StationIndex == stationIndex)
                {
                    return false;
                }
                // Without a matching jump, the name comes from the argument and the span is NaN.
                // Such a landing blocks by station in TryBegin, TryHoldSpawn and IsHeld, but is
                // ignored by Claim.
                landings[trainId] = new Arrival
                {
                    TrainName = ours ? jump.TrainName : Name(trainName),
                    StationIndex = stationIndex,
                    StationName = ours ? jump.StationName : null,
                    Rear = ours ? jump.Rear : double.NaN,
                    Front = ours ? jump.Front : double.NaN,
                    Until = now + SettleMs
                };
                return waiting;
            }
        }
        /// <summary>
        /// Only a Sent jump is dropped; a Claimed one stays until Answer, Forget or expiry.
        /// </summary>
        public void Cancel(int trainId, int stationIndex)
        {
            lock (gate)
            {
                Jump jump;
                if (jumps.TryGetValue(trainId, out jump) && jump.StationIndex == stationIndex && jump.Stage == Stage.Sent)
                {
                    jumps.Remove(trainId);
                }
            }
        }
        /// <summary>
        /// Removes the jump at any stage or station. Landing records for the train stay until they
        /// expire.
        /// </summary>
        public void Forget(int trainId)
        {
            lock (gate)
            {
                jumps.Remove(trainId);
            }
        }
        /// <summary>
        /// Removes and returns every jump whose deadline has passed, including Claimed ones past
        /// LandingMs. The list is empty when none have. HeldMs is the time since TryBegin: a jump
        /// begun at 1000 and collected at 21000 reports 20000.
        /// </summary>
        public List<ExpiredStationJump> TakeExpired()
        {
            long now = clock();
            List<ExpiredStationJump> expired = new List<ExpiredStationJump>();
            lock (gate)
            {
                // Iterating a copy allows removal from jumps inside the loop.
                foreach (Jump jump in new List<Jump>(jumps.Values))
                {
                    if (jump.Until > now)
                    {
                        continue;
                    }
                    jumps.Remove(jump.TrainId);
                    expired.Add(new ExpiredStationJump
                    {
                        TrainId = jump.TrainId,
                        StationIndex = jump.StationIndex,
                        StationName = jump.StationName,
                        AiDriven = jump.AiDriven,
                        OrderSerial = jump.OrderSerial,
                        HeldMs = now - jump.Began
                    });
                }
                Prune(now);
            }
            return expired;
        }
        /// <summary>
        /// Holds a spawn unless a live jump or a landing is at the same station, or a claimed span
        /// overlaps the spawn's span. Existing spawns do not block one another, and the same key
        /// overwrites its earlier hold.
        /// </summary>
        public string TryHoldSpawn(int key, string trainName, int stationIndex, string stationName, double rear, double front)
        {
            long now = clock();
            lock (gate)
            {
                Prune(now);
                // When either end is not finite, the spawn is stored without a span, and only
                // station-index matches can block it or be blocked by it.
                bool spanned = IsFinite(rear) && IsFinite(front);
                double low = spanned ? Math.Min(rear, front) : double.NaN;
                double high = spanned ? Math.Max(rear, front) : double.NaN;
                foreach (Jump jump in jumps.Values)
                {
                    if (jump.Until <= now)
                    {
                        continue;
                    }
                    // For a Sent jump, only the station index can match, because its span is still
                    // NaN.
                    bool claimed = jump.Stage == Stage.Claimed && spanned && Overlaps(low, high, jump.Rear, jump.Front);
                    if (jump.StationIndex != stationIndex && !claimed)
                    {
                        continue;
                    }
                    return StationJumpText.SpawnWaitsForJump(jump.TrainName, Station(jump.StationName, stationName));
                }
                foreach (Arrival lands in landings.Values)
                {
                    bool claimed = lands.HasSpan && spanned && Overlaps(low, high, lands.Rear, lands.Front);
                    if (lands.StationIndex != stationIndex && !claimed)
                    {
                        continue;
                    }
                    return StationJumpText.JustJumped(lands.TrainName, Station(lands.StationName, stationName));
                }
                // The first hold lasts SettleMs; SpawnCommitted can reset it.
                spawns[key] = new Arrival { TrainName = Name(trainName), StationIndex = stationIndex, StationName = stationName, Rear = low, Front = high, Until = now + SettleMs };
                return null;
            }
        }
        public void SpawnCommitted(int key)
        {
            SpawnCommitted(key, SettleMs);
        }
        /// <summary>
        /// Restarts the hold from now. A negative holdMs counts as zero, so the next Prune drops
        /// the hold. An unknown key is ignored.
        /// </summary>
        public void SpawnCommitted(int key, long holdMs)
        {
            long now = clock();
            lock (gate)
            {
                Arrival held;
                if (spawns.TryGetValue(key, out held))
                {
                    held.Until = now + Math.Max(0L, holdMs);
                }
            }
        }
        public void ReleaseSpawn(int key)
        {
            lock (gate)
            {
                spawns.Remove(key);
            }
        }
        /// <summary>
        /// True when a live jump at any stage, an unexpired landing, or a held spawn is at the
        /// station. Spans play no part here.
        /// </summary>
        public bool IsHeld(int stationIndex)
        {
            long now = clock();
            lock (gate)
            {
                Prune(now);
                foreach (Jump jump in jumps.Values)
                {
                    if (jump.Until > now && jump.StationIndex == stationIndex)
                    {
                        return true;
                    }
                }
                foreach (Arrival other in landings.Values)
                {
                    if (other.StationIndex == stationIndex)
                    {
                        return true;
                    }
                }
                foreach (Arrival spawn in spawns.Values)
                {
                    if (spawn.StationIndex == stationIndex)
                    {
                        return true;
                    }
                }
                return false;
            }
        }
        /// <summary>
        /// Does not prune; it only compares the jump's deadline with the clock.
        /// </summary>
        public bool IsJumping(int trainId)
        {
            long now = clock();
            lock (gate)
            {
                Jump jump;
                return jumps.TryGetValue(trainId, out jump) && jump.Until > now;
            }
        }
        /// <summary>
        /// Derives a spawn span around Position. For Position 1000, ConsistLength 200 and
        /// OccupiedSpan 50, ahead is 150, giving rear 800 and front 1150. When OccupiedSpan is not
        /// between 0 and the length, ahead is the full length, giving rear 800 and front 1200. It
        /// returns false with NaN ends for null input, a non-finite position or length, or a length
        /// of zero or less.
        /// </summary>
        public static bool TrySpawnFootprint(SpawnProbeResultData answer, out double rear, out double front)
        {
            rear = double.NaN;
            front = double.NaN;
            if (answer == null || !IsFinite(answer.Position) || !IsFinite(answer.ConsistLength) || answer.ConsistLength <= 0)
            {
                return false;
            }
            double ahead = answer.OccupiedSpan > 0 && answer.OccupiedSpan < answer.ConsistLength ? answer.ConsistLength - answer.OccupiedSpan : answer.ConsistLength;
            rear = answer.Position - answer.ConsistLength;
            front = answer.Position + ahead;
            return true;
        }
        private void Prune(long now)
        {
            // Keys are copied so that entries can be removed during the loop.
            foreach (int key in new List<int>(landings.Keys))
            {
                if (landings[key].Until <= now)
                {
                    landings.Remove(key);
                }
            }
            foreach (int key in new List<int>(spawns.Keys))
            {
                if (spawns[key].Until <= now)
                {
                    spawns.Remove(key);
                }
            }
        }
        /// <summary>
        /// The test uses strict inequalities, so touching spans do not overlap: [0,100] and
        /// [100,200] fail because 100 &gt; 100 is false. Only the B span is tested for NaN; callers
        /// pass a finite A span.
        /// </summary>
        private static bool Overlaps(double lowA, double highA, double lowB, double highB)
        {
            return !double.IsNaN(lowB) && !double.IsNaN(highB) && highA > lowB && lowA < highB;
        }
        private static bool IsFinite(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }
        private static string Name(string trainName)
        {
            return string.IsNullOrWhiteSpace(trainName) ? "Another train" : trainName;
        }
        /// <summary>
        /// Prefers the first non-blank name, then the second, and otherwise falls back to generic
        /// wording.
        /// </summary>
        private static string Station(string preferred, string fallback)
        {
            if (!string.IsNullOrWhiteSpace(preferred))
            {
                return preferred;
            }
            if (!string.IsNullOrWhiteSpace(fallback))
            {
                return fallback;
            }
            return "that station";
        }
    }
    /// <summary>
    /// Per-key record of load failures. It gives a growing retry delay for ordinary failures and
    /// marks permanent ones so they are never retried.
    /// </summary>
    public sealed class TrainLoadFailureBook<TKey>
    {
        /// <summary>
        /// Indexed by the number of earlier failures, with the last entry repeating. The first
        /// failure waits 15 s, the second 60 s, and the third and later 300 s.
        /// </summary>
        public static readonly double[] RetryDelaysSeconds = new[] { 15.0, 60.0, 300.0 };
        private sealed class Entry
        {
            internal TrainLoadFailureKind Kind;
            internal int Failures;
            internal double RetryAt;
            internal bool Retrying;
            internal string Reason;
        }
        private readonly Dictionary<TKey, Entry> entries = new Dictionary<TKey, Entry>();
        public int Count
        {
            get
            {
                return entries.Count;
            }
        }
        /// <summary>
        /// Returns the delay in seconds, or positive infinity for a permanent failure. Once an
        /// entry has failed as CannotLoad, later FailedToLoad reports keep it CannotLoad. Checking
        /// Failures &gt; 0 stops a fresh entry's default Kind from counting as an earlier failure.
        /// </summary>
        public double Failed(TKey key, TrainLoadFailureKind kind, string reason, double now)
        {
            Entry entry;
            if (!entries.TryGetValue(key, out entry))
            {
                entry = new Entry();
                entries[key] = entry;
            }
            entry.Reason = reason;
            if (kind == TrainLoadFailureKind.CannotLoad || (entry.Kind == TrainLoadFailureKind.CannotLoad && entry.Failures > 0))
            {
                entry.Kind = TrainLoadFailureKind.CannotLoad;
                ++entry.Failures;
                entry.Retrying = false;
                entry.RetryAt = double.PositiveInfinity;
                return double.PositiveInfinity;
            }
            entry.Kind = TrainLoadFailureKind.FailedToLoad;
            // Trace: with Failures 0 the index is 0 and the delay 15 s; with Failures 3 the index
            // is min(3,2) = 2 and the delay 300 s.
            double delay = RetryDelaysSeconds[Math.Min(entry.Failures, RetryDelaysSeconds.Length - 1)];
            ++entry.Failures;
            // Clearing Retrying makes the key count as waiting again, and lets TakeDue return it
            // once RetryAt passes.
            entry.Retrying = false;
            entry.RetryAt = now + delay;
            return delay;
        }
        public bool CannotLoad(TKey key)
        {
            Entry entry;
            return entries.TryGetValue(key, out entry) && entry.Kind == TrainLoadFailureKind.CannotLoad;
        }
        /// <summary>
        /// True only between an ordinary failure and its RetryAt. It turns false once TakeDue has
        /// marked the key as retrying.
        /// </summary>
        public bool IsWaiting(TKey key, double now)
        {
            Entry entry;
            return entries.TryGetValue(key, out entry) && entry.Kind == TrainLoadFailureKind.FailedToLoad && !entry.Retrying && now < entry.RetryAt;
        }
        public string ReasonFor(TKey key)
        {
            Entry entry;
            if (!entries.TryGetValue(key, out entry))
            {
                return null;
            }
            return entry.Reason;
        }
        /// <summary>
        /// Each returned key is marked Retrying, so it is handed out once per failure until Failed,
        /// Loaded or Forget changes it. Only Entry fields change during the loop, never the
        /// dictionary.
        /// </summary>
        public List<TKey> TakeDue(double now)
        {
            List<TKey> due = new List<TKey>();
            foreach (KeyValuePair<TKey, Entry> pair in entries)
            {
                if (pair.Value.Kind != TrainLoadFailureKind.FailedToLoad || pair.Value.Retrying || now < pair.Value.RetryAt)
                {
                    continue;
                }
                pair.Value.Retrying = true;
                due.Add(pair.Key);
            }
            return due;
        }
        /// <summary>
        /// Returns whether the key had any failure record.
        /// </summary>
        public bool Loaded(TKey key)
        {
            return entries.Remove(key);
        }
        public void Forget(TKey key)
        {
            entries.Remove(key);
        }
        public void Clear()
        {
            entries.Clear();
        }
    }
    /// <summary>
    /// Flags position reports that moved farther than the previous and current speeds allow in the
    /// time between them.
    /// </summary>
    public sealed class TrainMotionWatch
    {
        /// <summary>
        /// Extra metres allowed on top of the speed-based distance, which absorbs small position
        /// noise.
        /// </summary>
        public const double SlackMetres = 25.0;
        private struct Report
        {
            public double Position;
            public double Speed;
            public long ArrivedUnixMs;
        }
        private readonly Func<long> clock;
        private readonly object lockObject = new object();
        private readonly Dictionary<int, Report> last = new Dictionary<int, Report>();
        private readonly Dictionary<int, long> jumpedAt = new Dictionary<int, long>();
        public TrainMotionWatch(Func<long> clock)
        {
            // With no clock given, it uses the current UTC time in Unix milliseconds.
            this.clock = clock ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        }
        /// <summary>
        /// Allowed distance is the larger speed times the elapsed time, plus 0.5·t² for one unit of
        /// acceleration, plus the slack. For speeds 10 and 12 over 2 s, that is 24 + 2 + 25 = 51.
        /// Negative time counts as zero, leaving only the slack.
        /// </summary>
        public static double CouldHaveTravelled(double speedBefore, double speedAfter, double seconds)
        {
            double elapsed = Math.Max(0.0, seconds);
            return (Math.Max(Math.Abs(speedBefore), Math.Abs(speedAfter)) * elapsed) + (0.5 * elapsed * elapsed) + SlackMetres;
        }
        /// <summary>
        /// Returns true when a jump is detected. A train's first report never counts as one. For a
        /// prior report at 100 and one at 200 a second later, both at speed 10, the allowance is 10
        /// + 0.5 + 25 = 35.5; the move of 100 exceeds it, so the report is a jump.
        /// </summary>
        public bool Note(int trainId, double position, double speed)
        {
            long now = clock();
            lock (lockObject)
            {
                // A non-finite report counts as a jump and clears the stored report, so the next
                // finite one is treated as a first report.
                if (!SpawnRules.IsFinite(position) || !SpawnRules.IsFinite(speed))
                {
                    last.Remove(trainId);
                    jumpedAt[trainId] = now;
                    return true;
                }
                bool jumped = false;
                Report prior;
                if (last.TryGetValue(trainId, out prior))
                {
                    double elapsed = (now - prior.ArrivedUnixMs) / 1000.0;
                    jumped = Math.Abs(position - prior.Position) > CouldHaveTravelled(prior.Speed, speed, elapsed);
                }
                // The stored report is replaced whether or not a jump was found, so the next check
                // measures from this one.
                last[trainId] = new Report { Position = position, Speed = speed, ArrivedUnixMs = now };
                if (jumped)
                {
                    jumpedAt[trainId] = now;
                }
                return jumped;
            }
        }
        public double SecondsSinceReport(int trainId)
        {
            long now = clock();
            lock (lockObject)
            {
                Report prior;
                // Positive infinity when no report is stored; otherwise whole elapsed seconds,
                // never negative.
                return last.TryGetValue(trainId, out prior) ? Math.Max(0.0, (now - prior.ArrivedUnixMs) / 1000.0) : double.PositiveInfinity;
            }
        }
        public long LastJumpUnixMs(int trainId)
        {
            lock (lockObject)
            {
                long at;
                // Zero when no jump has been recorded for the train.
                return jumpedAt.TryGetValue(trainId, out at) ? at : 0L;
            }
        }
        public void Forget(int trainId)
        {
            lock (lockObject)
            {
                last.Remove(trainId);
                jumpedAt.Remove(trainId);
            }
        }
    }
    public class TrainTimetableData
    {
        public int TrainId;
        public string Name;
        public bool IsEmpty
        {
            get
            {
                // Only Passes and Stops count; recorded Visits do not make the timetable
                // non-empty.
                return (Passes == null || Passes.Count == 0) && (Stops == null || Stops.Count == 0);
            }
        }
        public List<TimetablePass> Passes = new List<TimetablePass>();
        public List<TimetableStopData> Stops = new List<TimetableStopData>();

        public string RunId = string.Empty;
        public string CallSign = string.Empty;
        public string JobAssignment = string.Empty;
        /// <summary>
        /// The defaults are stored as given; TimetableVariance.Normalise is applied only when a
        /// band is computed.
        /// </summary>
        public int OnTimeSeconds = TimetableVariance.DefaultOnTimeSeconds;
        public int OffTimeSeconds = TimetableVariance.DefaultOffTimeSeconds;
        public List<TimetableVisitData> Visits = new List<TimetableVisitData>();
        public string RunKey = string.Empty;
        public TrainServiceStatus ServiceStatus;
    }
    public class TimetablePass
    {
        public int StationIndex;
        public string StationName;
    }
    public class TimetableStopData
    {
        public int StationIndex;
        public string StationName;
        public bool Pass;
        /// <summary>
        /// -1 marks a missing offset; TimetableVariance.Offset returns an empty string for any
        /// negative value.
        /// </summary>
        public int ArriveOffsetSeconds = -1;
        public int DepartOffsetSeconds = -1;
    }
    public class TimetableVisitData
    {
        public int StationIndex;
        public long ArrivedUnixMs;
        public long DepartedUnixMs;
        public long PassedUnixMs;
        public bool Jumped;
    }
    public class StationVisitData
    {
        public int TrainId;
        public int StationIndex;
        public string StationName = string.Empty;
        public StationVisitKind Kind;
        public long UnixMs;
    }
    public static class TimetableFields
    {
        public const int MaxRunIdLength = 16;
        public const int MaxCallSignLength = 10;
        public const int MaxJobAssignmentLength = 60;

        /// <summary>
        /// Trims, then cuts to maxLength; null becomes empty. "  ABC  " with a limit of 2 gives
        /// "AB".
        /// </summary>
        public static string Clean(string text, int maxLength)
        {
            string cleaned = (text ?? string.Empty).Trim();
            return cleaned.Length <= maxLength ? cleaned : cleaned.Substring(0, maxLength);
        }
    }
    public static class TimetableVariance
    {
        public const int DefaultOnTimeSeconds = 60;
        public const int DefaultOffTimeSeconds = 300;
        public const int MaximumSeconds = 3600;

        /// <summary>
        /// Afterwards 0 ≤ on ≤ 3599 and on &lt; off ≤ 3600. Negative on and non-positive off take
        /// the defaults. If off is not above on, it becomes on + 1; for example on 200 and off 100
        /// give off 201.
        /// </summary>
        public static void Normalise(ref int onTimeSeconds, ref int offTimeSeconds)
        {
            if (onTimeSeconds < 0)
            {
                onTimeSeconds = DefaultOnTimeSeconds;
            }
            if (onTimeSeconds > MaximumSeconds - 1)
            {
                onTimeSeconds = MaximumSeconds - 1;
            }
            if (offTimeSeconds <= 0)
            {
                offTimeSeconds = DefaultOffTimeSeconds;
            }
            if (offTimeSeconds > MaximumSeconds)
            {
                offTimeSeconds = MaximumSeconds;
            }
            if (offTimeSeconds <= onTimeSeconds)
            {
                offTimeSeconds = onTimeSeconds + 1;
            }
        }

        /// <summary>
        /// Rounds before comparing. With the defaults of 60 and 300, -59.6 rounds to 60 and is
        /// OnTime, 61 is Slight, and 300 is Off.
        /// </summary>
        public static TimetableBand Band(double varianceSeconds, int onTimeSeconds, int offTimeSeconds)
        {
            Normalise(ref onTimeSeconds, ref offTimeSeconds);
            double magnitude = Math.Abs(Math.Round(varianceSeconds));
            if (magnitude <= onTimeSeconds)
            {
                return TimetableBand.OnTime;
            }
            return magnitude < offTimeSeconds ? TimetableBand.Slight : TimetableBand.Off;
        }

        /// <summary>
        /// Rounds to whole seconds, and shows hours only when there are any, without padding.
        /// 3725.4 gives "+1:02:05" and -75 gives "-01:15". Anything rounding to zero gives an
        /// unsigned "00:00".
        /// </summary>
        public static string Format(double varianceSeconds)
        {
            long total = (long)Math.Round(varianceSeconds);
            if (total == 0)
            {
                return "00:00";
            }
            string sign = total > 0 ? "+" : "-";
            long magnitude = Math.Abs(total);
            long hours = magnitude / 3600;
            long minutes = (magnitude % 3600) / 60;
            long seconds = magnitude % 60;
            return hours > 0
                ? sign + hours.ToString(CultureInfo.InvariantCulture) + ":" + Two(minutes) + ":" + Two(seconds)
                : sign + Two(minutes) + ":" + Two(seconds);
        }

        /// <summary>
        /// Unlike Band, the threshold is not normalised; a negative value counts as zero. A
        /// positive variance reads as late.
        /// </summary>
        public static string Word(double varianceSeconds, int onTimeSeconds)
        {
            double value = Math.Round(varianceSeconds);
            if (Math.Abs(value) <= Math.Max(0, onTimeSeconds))
            {
                return "ON TIME";
            }
            return value > 0 ? "LATE" : "EARLY";
        }

        /// <summary>
        /// Minutes are unpadded when there are no hours: 125 gives "+2:05" and 3725 gives
        /// "+1:02:05".
        /// </summary>
        public static string Offset(int seconds)
        {
            if (seconds < 0)
            {
                return string.Empty;
            }
            int hours = seconds / 3600;
            int minutes = seconds % 3600 / 60;
            int rest = seconds % 60;
            return hours > 0
                ? "+" + hours.ToString(CultureInfo.InvariantCulture) + ":" + Two(minutes) + ":" + Two(rest)
                : "+" + minutes.ToString(CultureInfo.InvariantCulture) + ":" + Two(rest);
        }

        private static string Two(long value)
        {
            return value.ToString("00", CultureInfo.InvariantCulture);
        }
    }
    public static class TimetableClock
    {
        public static string Time(long unixMs, int utcOffsetMinutes)
        {
            return At(unixMs, utcOffsetMinutes).ToString("HH:mm:ss", CultureInfo.InvariantCulture);
        }

        public static string Date(long unixMs, int utcOffsetMinutes)
        {
            return At(unixMs, utcOffsetMinutes).ToString("ddd, MMM d, yyyy", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Negative or too-large timestamps fall back to 0, the Unix epoch. The offset is clamped
        /// to ±840 minutes, which is ±14 hours.
        /// </summary>
        private static DateTimeOffset At(long unixMs, int utcOffsetMinutes)
        {
            if (unixMs < 0 || unixMs > 253402300799999L)
            {
                unixMs = 0;
            }
            int clamped = Math.Max(-840, Math.Min(840, utcOffsetMinutes));
            return DateTimeOffset.FromUnixTimeMilliseconds(unixMs).ToOffset(TimeSpan.FromMinutes(clamped));
        }
    }
    public static class TimetableDistance
    {
        private const double MetresPerMile = 1609.344;
        private const double MetresPerFoot = 0.3048;
        public const double EstimateSpeed = 2.0;

        /// <summary>
        /// Returns an empty string for NaN or infinity, and treats negative distances as zero. In
        /// miles mode, distances under 160.9344 m are shown in feet, so 100 m gives "328 ft". The
        /// estimate appears only from speed 2 upward and is at least one minute: 2500 m at speed 10
        /// is 4.17 min, rounded up to "(est. 5 min)".
        /// </summary>
        public static string Text(double metres, bool miles, double speed)
        {
            if (double.IsNaN(metres) || double.IsInfinity(metres))
            {
                return string.Empty;
            }
            metres = Math.Max(0, metres);
            string distance;
            if (miles)
            {
                distance = metres < 160.9344
                    ? (metres / MetresPerFoot).ToString("0", CultureInfo.InvariantCulture) + " ft"
                    : (metres / MetresPerMile).ToString("0.00", CultureInfo.InvariantCulture) + " miles";
            }
            else
            {
                distance = metres < 1000.0
                    ? metres.ToString("0", CultureInfo.InvariantCulture) + " m"
                    : (metres / 1000.0).ToString("0.00", CultureInfo.InvariantCulture) + " km";
            }
            string text = "In " + distance;
            double magnitude = Math.Abs(speed);
            if (magnitude >= EstimateSpeed)
            {
                int minutes = Math.Max(1, (int)Math.Ceiling(metres / magnitude / 60.0));
                text += " (est. " + minutes.ToString(CultureInfo.InvariantCulture) + " min)";
            }
            return text;
        }
    }
    public struct TimetableStation
    {
        public string Name;
        public bool Calls;
        public bool Dummy;
        public double StopPosition;
        public double ForwardTolerance;
        /// <summary>
        /// A negative tolerance is ignored. StopPosition 500, tolerance 20 and margin 5 give 525.
        /// </summary>
        public double PassedAt(double margin)
        {
            return StopPosition + Math.Max(0, ForwardTolerance) + margin;
        }
    }
    public sealed class StationVisit
    {
        public long ArrivedUnixMs;
        public long DepartedUnixMs;
        public long PassedUnixMs;
        public bool Jumped;
    }
}
