using System;
using System.Collections.Generic;
using System.Globalization;

namespace Multiplayer.Data
{
    /// <summary>
    /// The book of pending launches — trains waiting for their place on the route to be clear
    /// before they are put into service.
    /// </summary>
    /// <remarks>
    /// A waiting request is checked for the first time on the next tick, and then again every
    /// <see cref="RecheckIntervalMs"/> until it is put into service, cancelled or dropped.
    /// </remarks>
    public sealed class PendingSpawnBook
    {
        /// <summary>
        /// How many may wait at once, whoever asks for them.
        /// </summary>
        public const int MaximumPendingSpawns = 16;

        /// <summary>
        /// How often a waiting request is checked again, at the earliest.
        /// </summary>
        public const long RecheckIntervalMs = 3000;

        /// <summary>How many ended launches are kept around.</summary>
        public const int MaximumEndedKept = 16;

        /// <summary>
        /// How long an ended launch is kept in the listing — ten minutes, so that a dispatcher
        /// returning a few minutes later still finds out what became of one they had asked for.
        /// </summary>
        public const long EndedKeptMs = 10 * 60 * 1000;

        /// <summary>
        /// Every timestamp the book writes comes from this one clock, so tests can drive recheck
        /// and forgetting times by hand.
        /// </summary>
        private readonly Func<long> clock;
        /// <summary>
        /// Guards requests, ended and lastId. Every public member takes it, and only results of
        /// Copy() leave it, never the stored objects.
        /// </summary>
        private readonly object lockObject = new object();
        /// <summary>
        /// Keyed by Id. Holds waiting, checking and committing requests, and failed ones until they
        /// are cleared or trimmed.
        /// </summary>
        private readonly Dictionary<int, PendingSpawn> requests = new Dictionary<int, PendingSpawn>();
        /// <summary>
        /// Newest first. Trimmed by age and count on every insert and on every read.
        /// </summary>
        private readonly List<PendingSpawn> ended = new List<PendingSpawn>();
        /// <summary>
        /// Only incremented under the lock, so ids are unique and rise in the order requests were
        /// accepted. A refused request uses none.
        /// </summary>
        private int lastId;

        /// <param name="clock">A timestamp in milliseconds; the wall clock when none is given.</param>
        public PendingSpawnBook(Func<long> clock)
        {
            // Unix milliseconds in UTC, so differences in Tick and ForgetEnded are plain elapsed
            // milliseconds.
            this.clock = clock ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        }

        /// <summary>How many launches are still live.</summary>
        public int Count
        {
            get { lock (lockObject) { return LiveCount(); } }
        }

        /// <summary>
        /// The caller must hold the lock. Only Live entries count, so anything the dictionary keeps
        /// that is not Live takes none of the MaximumPendingSpawns places.
        /// </summary>
        private int LiveCount()
        {
            int count = 0;
            foreach (PendingSpawn request in requests.Values)
            {
                if (request.Live)
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// What a pending request is for, or <c>null</c> once it has closed (or never was).
        /// </summary>
        public PendingSpawn Get(int id)
        {
            lock (lockObject)
            {
                PendingSpawn request;
                // Returns null both for an id never issued and for one that has ended; ended
                // launches are found only through Ended().
                return requests.TryGetValue(id, out request) ? request.Copy() : null;
            }
        }

        /// <summary>
        /// A copy of each launch still held, in the order they were asked for.
        /// </summary>
        public List<PendingSpawn> All()
        {
            lock (lockObject)
            {
                List<PendingSpawn> all = new List<PendingSpawn>(requests.Count);
                foreach (PendingSpawn request in requests.Values)
                {
                    all.Add(request.Copy());
                }
                // Dictionary order is not guaranteed, so the copies are sorted by Id, which rises
                // with each accepted request.
                all.Sort(delegate (PendingSpawn a, PendingSpawn b) { return a.Id.CompareTo(b.Id); });
                return all;
            }
        }

        /// <summary>
        /// A copy of each launch that has ended and is still remembered — put into service,
        /// cancelled, or dropped — newest first.
        /// </summary>
        /// <remarks>
        /// Bounded both ways: at most <see cref="MaximumEndedKept"/> kept, each for
        /// <see cref="EndedKeptMs"/>.
        /// </remarks>
        public List<PendingSpawn> Ended()
        {
            lock (lockObject)
            {
                // Pruned on read as well as on insert, so an entry older than EndedKeptMs is not
                // shown even when nothing has ended since.
                ForgetEnded(clock());
                List<PendingSpawn> all = new List<PendingSpawn>(ended.Count);
                foreach (PendingSpawn request in ended)
                {
                    all.Add(request.Copy());
                }
                return all;
            }
        }

        /// <summary>
        /// Books a new launch, or refuses it with the reason in <paramref name="refusal"/>.
        /// </summary>
        public PendingSpawn Request(PendingSpawn request, PendingSpawnWorld world, out string refusal)
        {
            // The checks before the lock need nothing from the book, so they run unlocked. Each
            // returns the first reason found and books nothing.
            if (request == null)
            {
                refusal = "No train was asked for.";
                return null;
            }
            if (string.IsNullOrWhiteSpace(request.TrainFolder))
            {
                refusal = "No train was named, so there is nothing to put into service.";
                return null;
            }
            // An empty name is allowed; any other must pass the 80-character check after
            // normalising.
            string stationName = PlayerName.Normalised(request.StationName);
            if (stationName.Length != 0 && !PlayerName.IsAcceptable(stationName, 80))
            {
                refusal = "The station name given is not one this server will write down, " +
                    "so it cannot be checked against the route.";
                return null;
            }
            string badPlace = SpawnPlaces.Refusal(request);
            if (badPlace != null)
            {
                refusal = badPlace;
                return null;
            }
            // The ?? keeps the first refusal: the rail itself, then whether the place kind fits
            // it. The last argument says whether this launch is for a player.
            string badRail = SpawnRules.RailRefusal(request.RailIndex) ??
                SpawnRules.KindRailRefusal(request.LocationKind, request.RailIndex, request.PlayerId >= 0);
            if (badRail != null)
            {
                refusal = Sentence(badRail);
                return null;
            }

            // A train running down the line can only be put down at a track position.
            string badRunsDown = null;
            if (request.RunsDown && request.LocationKind != SpawnLocationKind.TrackPosition)
            {
                badRunsDown = "A train running down the line is put down at a track position, " +
                    "with its leading end there.";
            }
            // Each later check runs only while badRunsDown is still null, so the first failure
            // found is the one reported.
            badRunsDown = badRunsDown ?? SpawnRules.RunsDownRefusal(request.RailIndex, request.RunsDown);

            // A journey must fit the train asked for: not for a player, on the same track, in the
            // same direction, and starting where the train will stand.
            double nominalFront;
            if (badRunsDown == null && request.Journey != null)
            {
                badRunsDown = AiJourneys.Refusal(request.Journey);
                if (badRunsDown == null && request.PlayerId >= 0)
                {
                    badRunsDown = "A player is not given a journey.";
                }
                if (badRunsDown == null && request.Journey.RailIndex != request.RailIndex)
                {
                    badRunsDown = "The journey is on Track " +
                        request.Journey.RailIndex.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                        ", and the train was asked for on Track " +
                        request.RailIndex.ToString(System.Globalization.CultureInfo.InvariantCulture) + ".";
                }
                if (badRunsDown == null && request.Journey.RunsDown != request.RunsDown)
                {
                    badRunsDown = "The journey runs the other way from the train asked for.";
                }
                // A station gives NaN here, so its journey's start is not checked against a
                // position.
                nominalFront = SpawnPlaces.NominalFront(request.LocationKind, request.TrackPosition);
                if (badRunsDown == null && SpawnRules.IsFinite(nominalFront))
                {
                    badRunsDown = AiJourneys.StartRefusal(request.Journey, nominalFront);
                }
            }
            if (badRunsDown != null)
            {
                refusal = Sentence(badRunsDown);
                return null;
            }

            // The world check, the duplicate scan, the count limit and the insert all happen under
            // one lock. Two requests racing for the same place or the last slot therefore cannot
            // both be accepted.
            PendingSpawn pending;
            lock (lockObject)
            {
                pending = request.Copy();
                pending.TrainFolder = SpawnTrainFolder.Key(request.TrainFolder);
                pending.StationName = stationName;
                pending.DisplayName = request.DisplayName ?? string.Empty;
                pending.RequestedBy = PlayerName.Attribution(request.RequestedBy);
                // A request without a fingerprint takes the current route's, so Impossibility can
                // drop it later if the route changes.
                pending.RouteFingerprint = request.RouteFingerprint ?? world.RouteFingerprint;

                // Only the way of naming a place that was used is kept.
                if (pending.LocationKind == SpawnLocationKind.Station)
                {
                    // Clearing the unused fields keeps Same and Describe from reading stale
                    // values. A signal keeps its section and position, a track position only the
                    // position, a station only its index and name.
                    pending.TrackPosition = double.NaN;
                    pending.SignalSection = -1;
                }
                else
                {
                    pending.StationIndex = -1;
                    pending.StationName = string.Empty;
                    if (pending.LocationKind == SpawnLocationKind.TrackPosition)
                    {
                        pending.SignalSection = -1;
                    }
                }
                if (pending.PlayerId < 0)
                {
                    // Every negative id becomes -1, so "not a player" has one spelling.
                    pending.PlayerId = -1;
                }
                // Clamped into a byte: 300 becomes 255 and -5 becomes 0.
                pending.CountdownSeconds = Math.Max(
                    0, Math.Min(byte.MaxValue, request.CountdownSeconds));

                // Checked again with the normalised fields, so a request passes the same test Tick
                // applies before it is booked.
                string impossible = PendingSpawns.Impossibility(pending, world);
                if (impossible != null)
                {
                    refusal = Sentence(impossible);
                    return null;
                }

                // Ended entries are no longer in the dictionary and non-live ones are skipped, so
                // only launches still in play block a new one.
                foreach (PendingSpawn waiting in requests.Values)
                {
                    if (!waiting.Live)
                    {
                        continue;
                    }
                    string waitingName = string.IsNullOrEmpty(waiting.RequestedBy) ? "somebody" : waiting.RequestedBy;

                    // One player cannot wait for two launches at once.
                    if (pending.PlayerId >= 0 && waiting.PlayerId == pending.PlayerId)
                    {
                        refusal = "This player's launch is already waiting for its place at " +
                            SpawnPlaces.Describe(waiting) + ", asked for by " + waitingName + ". " +
                            "Cancel that one first.";
                        return null;
                    }
                    if (SpawnPlaces.Same(waiting, pending))
                    {
                        // Two requests for one place would both be put into it once it cleared.
                        refusal = "A train is already waiting to be put into service at " +
                            SpawnPlaces.Describe(waiting) + ", asked for by " + waitingName + ". " +
                            "Two requests for one place would both be put into it the moment it " +
                            "cleared; cancel that one first.";
                        return null;
                    }
                }

                // Counted after the duplicate scan, so a duplicate gets its own reason even when
                // the book is full.
                if (LiveCount() >= MaximumPendingSpawns)
                {
                    refusal = MaximumPendingSpawns.ToString(CultureInfo.InvariantCulture) +
                        " trains are already waiting to be put into service, which is as many as " +
                        "may wait at once. Cancel one first.";
                    return null;
                }

                // Every progress field is reset whatever the caller sent. Checks = 0 makes the
                // first Tick check the request at once.
                pending.Id = ++lastId;
                pending.State = PendingSpawnState.Waiting;
                pending.RequestedUnixMs = clock();
                pending.WaitingReason = string.Empty;
                pending.LastCheckedUnixMs = 0;
                pending.Checks = 0;
                pending.Attempt = 0;
                pending.TrainId = -1;
                pending.TrainUserName = string.Empty;
                pending.EndReason = string.Empty;
                pending.EndedUnixMs = 0;

                // Service strings are kept only if well-formed — anything else is dropped
                // wholesale rather than half-kept.
                pending.RunId = Service(request.RunId, SpawnService.RunIdRefusal);
                pending.CallSign = Service(request.CallSign, SpawnService.CallSignRefusal);
                pending.Timetable = Service(request.Timetable, SpawnService.TimetableRefusal);

                // The caller gets a copy; later changes go through the book by Id.
                requests[pending.Id] = pending;
                refusal = null;
                return pending.Copy();
            }
        }

        /// <summary>
        /// Gives each waiting launch a turn: drops those that can no longer be met, holds those
        /// that cannot be checked yet, and asks for a check of those that are due one.
        /// </summary>
        public PendingSpawnTick Tick(PendingSpawnWorld world)
        {
            // The clock is read once, so every request in this tick is judged against the same
            // moment.
            PendingSpawnTick tick = new PendingSpawnTick();
            long now = clock();
            lock (lockObject)
            {
                // A snapshot of the keys is needed because End removes entries during the loop,
                // which would break enumerating the dictionary itself. Sorting handles the oldest
                // requests first.
                List<int> ids = new List<int>(requests.Keys);
                ids.Sort();
                foreach (int id in ids)
                {
                    PendingSpawn request = requests[id];
                    // Checking, Committing and Failed entries are left alone, so a request never
                    // has more than one check outstanding.
                    if (request.State != PendingSpawnState.Waiting)
                    {
                        continue;
                    }
                    string impossible = PendingSpawns.Impossibility(request, world);
                    if (impossible != null)
                    {
                        tick.Dropped.Add(End(request, PendingSpawnState.Dropped, impossible));
                        continue;
                    }

                    // Until the server's game has said which trains it can load, nothing is
                    // checked. The reason is reported only when it changes.
                    if (world.Catalogue == null)
                    {
                        string waitingFor = string.IsNullOrWhiteSpace(world.WhyNoCatalogue)
                            ? "the server's own game has not yet said which trains it can load, and nothing " +
                              "is asked of it until it has."
                            : world.WhyNoCatalogue.Trim();
                        if (!string.Equals(request.WaitingReason, waitingFor, StringComparison.Ordinal))
                        {
                            request.WaitingReason = waitingFor;
                            tick.Held.Add(request.Copy());
                        }
                        continue;
                    }

                    // Checked at once if never checked before, and otherwise once the recheck
                    // interval has passed.
                    if (request.Checks <= 0 || now - request.LastCheckedUnixMs >= RecheckIntervalMs)
                    {
                        // The Attempt number goes out with the check. An answer carrying an older
                        // number fails IsCurrent, so a late answer cannot act on a newer check.
                        request.State = PendingSpawnState.Checking;
                        request.Attempt++;
                        tick.Checks.Add(new PendingSpawnCheck
                        {
                            RequestId = id,
                            Attempt = request.Attempt,
                            Request = request.Copy()
                        });
                    }
                }
            }
            return tick;
        }

        /// <summary>
        /// A check was performed and the place is not clear: the request goes back to waiting
        /// for the next one. Returns whether the waiting reason changed.
        /// </summary>
        public bool Blocked(int id, int attempt, string reason)
        {
            lock (lockObject)
            {
                PendingSpawn request;
                if (!IsCurrent(id, attempt, out request))
                {
                    return false;
                }

                string state = string.IsNullOrWhiteSpace(reason) ? "the place was not confirmed clear." : reason.Trim();
                bool changed = !string.Equals(request.WaitingReason, state, StringComparison.Ordinal);
                request.State = PendingSpawnState.Waiting;
                request.WaitingReason = state;
                // The recheck interval counts from when the answer came back, not from when the
                // check was asked for.
                request.LastCheckedUnixMs = clock();
                request.Checks++;
                // Lets the caller tell the dispatcher only when the reason is new.
                return changed;
            }
        }

        /// <summary>
        /// The request can no longer be met at all, and is dropped.
        /// </summary>
        public PendingSpawn Impossible(int id, int attempt, string reason)
        {
            lock (lockObject)
            {
                PendingSpawn request;
                if (!IsCurrent(id, attempt, out request))
                {
                    return null;
                }

                // Counted as a check too, so the ended record shows how many were made.
                request.Checks++;
                request.LastCheckedUnixMs = clock();
                return End(
                    request,
                    PendingSpawnState.Dropped,
                    string.IsNullOrWhiteSpace(reason) ? "it can no longer be met." : reason.Trim());
            }
        }

        /// <summary>
        /// Returns <c>true</c> when the train should now be built, and marks the request as being
        /// put into service so that it can no longer be cancelled.
        /// </summary>
        public bool TryBeginCommit(int id, int attempt)
        {
            lock (lockObject)
            {
                PendingSpawn request;
                if (!IsCurrent(id, attempt, out request))
                {
                    return false;
                }
                // Committing takes the request out of Tick's reach and makes Cancel refuse, so no
                // second check or cancellation can overlap the build.
                request.State = PendingSpawnState.Committing;
                request.Checks++;
                request.LastCheckedUnixMs = clock();
                return true;
            }
        }

        /// <summary>
        /// The train was put into service — closing the request, with the train's id and name.
        /// </summary>
        public PendingSpawn Committed(int id, int trainId, string trainUserName = null)
        {
            lock (lockObject)
            {
                PendingSpawn request;
                // Matched on state alone, not on attempt. Only TryBeginCommit sets Committing, and
                // only for the current attempt.
                if (!requests.TryGetValue(id, out request) || request.State != PendingSpawnState.Committing)
                {
                    return null;
                }
                request.TrainId = trainId;
                request.TrainUserName = trainUserName ?? string.Empty;
                return End(request, PendingSpawnState.Committed, string.Empty);
            }
        }

        /// <summary>
        /// Putting the train into service was refused: the request goes back to waiting, and the
        /// next check decides.
        /// </summary>
        public bool CommitFailed(int id, string reason)
        {
            lock (lockObject)
            {
                PendingSpawn request;
                if (!requests.TryGetValue(id, out request) || request.State != PendingSpawnState.Committing)
                {
                    return false;
                }
                // TryBeginCommit already advanced LastCheckedUnixMs and Checks, so the next check
                // waits a full recheck interval.
                request.State = PendingSpawnState.Waiting;
                request.WaitingReason = string.IsNullOrWhiteSpace(reason)
                    ? "the train could not be put into service."
                    : reason.Trim();
                return true;
            }
        }

        /// <summary>
        /// The build itself threw — unlike <see cref="CommitFailed"/>, the request is marked as
        /// failed rather than going back to waiting, so that a second train is not put on the
        /// line for it. Only the newest <see cref="MaximumEndedKept"/> failed requests are kept.
        /// </summary>
        public PendingSpawn CommitThrew(int id, string reason)
        {
            lock (lockObject)
            {
                PendingSpawn request;
                if (!requests.TryGetValue(id, out request) || request.State != PendingSpawnState.Committing)
                {
                    return null;
                }
                // Failed entries stay in the dictionary rather than moving to ended. Tick never
                // picks them up again because it looks only at Waiting ones.
                request.State = PendingSpawnState.Failed;
                request.EndReason = string.IsNullOrWhiteSpace(reason)
                    ? "putting the train into service failed part of the way through."
                    : reason.Trim();
                request.WaitingReason = string.Empty;
                List<PendingSpawn> failed = new List<PendingSpawn>();
                foreach (PendingSpawn candidate in requests.Values)
                {
                    if (candidate.State == PendingSpawnState.Failed)
                    {
                        failed.Add(candidate);
                    }
                }
                failed.Sort(delegate (PendingSpawn a, PendingSpawn b) { return a.Id.CompareTo(b.Id); });
                // Sorted by Id, the oldest come first. With 18 failed, the two lowest ids are
                // removed outright, without being remembered.
                for (int i = 0; i < failed.Count - MaximumEndedKept; i++)
                {
                    requests.Remove(failed[i].Id);
                }
                return request.Copy();
            }
        }

        /// <summary>
        /// Ends a launch because someone asked for it to stop.
        /// </summary>
        public PendingSpawn Cancel(int id, string by, out string refusal)
        {
            lock (lockObject)
            {
                PendingSpawn request;
                if (!requests.TryGetValue(id, out request))
                {
                    refusal = "No train is waiting to be put into service as request " +
                        id.ToString(CultureInfo.InvariantCulture) + ".";
                    return null;
                }
                // A Checking request can still be cancelled. It leaves the dictionary, so the
                // check's later answer fails IsCurrent and is ignored.
                if (request.State == PendingSpawnState.Committing)
                {
                    refusal = "That train is being put into service now, and can no longer be cancelled.";
                    return null;
                }
                refusal = null;

                string who = PlayerName.Attribution(by);
                if (who.Length == 0)
                {
                    who = "a dispatcher";
                }
                if (request.State == PendingSpawnState.Failed)
                {
                    // A failed request keeps its failure reason, noting who cleared it.
                    request.EndReason = request.EndReason.TrimEnd('.') + "; cleared by " + who + ".";
                    // Removed and remembered by hand rather than through End, so its state stays
                    // Failed.
                    requests.Remove(request.Id);
                    Remember(request);
                    return request.Copy();
                }
                return End(
                    request, PendingSpawnState.Cancelled,
                    "cancelled by " + who + ".");
            }
        }

        /// <summary>
        /// An answer counts only if the request is still in the dictionary, still Checking, and on
        /// the same attempt.
        /// </summary>
        private bool IsCurrent(int id, int attempt, out PendingSpawn request)
        {
            return requests.TryGetValue(id, out request) &&
                request.State == PendingSpawnState.Checking &&
                request.Attempt == attempt;
        }

        /// <summary>
        /// The caller must hold the lock. The stored object moves from requests to ended, and the
        /// returned copy is what callers report.
        /// </summary>
        private PendingSpawn End(PendingSpawn request, PendingSpawnState state, string reason)
        {
            request.State = state;
            request.EndReason = reason ?? string.Empty;
            requests.Remove(request.Id);
            Remember(request);
            return request.Copy();
        }

        /// <summary>
        /// Keeps a copy of the ended launch, newest first, forgetting the old ones and any over
        /// the bound.
        /// </summary>
        private void Remember(PendingSpawn request)
        {
            long now = clock();
            // The ended time is stamped here, and ForgetEnded ages entries against it.
            request.EndedUnixMs = now;
            ended.Insert(0, request.Copy());
            ForgetEnded(now);
        }

        /// <summary>
        /// Forgets launches that ended too long ago, or too many.
        /// </summary>
        private void ForgetEnded(long now)
        {
            // Age first, then count. Entries beyond MaximumEndedKept sit at the end of the list,
            // which is the oldest end.
            ended.RemoveAll(delegate (PendingSpawn request) { return now - request.EndedUnixMs > EndedKeptMs; });
            if (ended.Count > MaximumEndedKept)
            {
                ended.RemoveRange(MaximumEndedKept, ended.Count - MaximumEndedKept);
            }
        }

        /// <summary>
        /// A clause as a sentence — capitalised.
        /// </summary>
        private static string Sentence(string clause)
        {
            if (string.IsNullOrEmpty(clause))
            {
                return clause;
            }
            // "the route has changed" becomes "The route has changed"; null and empty come back
            // unchanged.
            return char.ToUpperInvariant(clause[0]) + clause.Substring(1);
        }

        /// <summary>
        /// A proposed service string is kept only if it is well-formed — anything else is
        /// dropped wholesale rather than half-kept.
        /// </summary>
        private static string Service(string text, Func<string, string> refusal)
        {
            // The refusal is judged on the raw text, and only accepted text is normalised.
            return refusal(text) == null ? SpawnService.Normalised(text) : string.Empty;
        }
    }

    /// <summary>
    /// What the book reports back after giving each waiting launch a turn.
    /// </summary>
    public sealed class PendingSpawnTick
    {
        public readonly List<PendingSpawnCheck> Checks = new List<PendingSpawnCheck>();
        /// <summary>
        /// Holds the copies End returned; those requests already appear in Ended().
        /// </summary>
        public readonly List<PendingSpawn> Dropped = new List<PendingSpawn>();
        /// <summary>
        /// Filled only when a request's waiting reason changes, so an unchanged hold is not
        /// reported every tick.
        /// </summary>
        public readonly List<PendingSpawn> Held = new List<PendingSpawn>();
    }

    /// <summary>
    /// One asked-for check, for the server to carry out. Carries a copy of the request, so that
    /// nothing it goes on to do can race the book.
    /// </summary>
    public sealed class PendingSpawnCheck
    {
        public int RequestId;
        /// <summary>
        /// Must be passed back unchanged to Blocked, Impossible and TryBeginCommit; any other
        /// number is taken as a stale answer.
        /// </summary>
        public int Attempt;
        public PendingSpawn Request;
    }
}
