/*
 * Keeps, under one lock, every train the AI drives for a client ID. These are trains left by
 * departing players (OperatorLeft) and trains made by Spawn or Detach. A left-behind train waits
 * as Awaiting until Decide, Dispose or Expire keeps it or removes it, while spawned and detached
 * trains start as Kept. Each driven train has one host game, chosen from its pin, the AI host and
 * the operator IDs passed in, skipping games that reported through CannotLoad that they can't load
 * it. Every change stamps the train with a roster-wide revision, and callers only get Copy()
 * results.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Multiplayer.Data
{
    public sealed class HeldTrainRoster
    {
        /// <summary>
        /// 5 × 60 × 1000 = 300000 ms, the default time an Awaiting train waits before Expire keeps
        /// it.
        /// </summary>
        public const long DecisionWindowMs = 5 * 60 * 1000;

        /// <summary>
        /// A reported speed at or below this magnitude counts as stopped, both when deciding
        /// whether a left-behind train needs securing and when ending securing.
        /// </summary>
        public const double StoppedSpeed = 0.05;

        public static double TakeOverPlaceTolerance(double reportSpeed)
        {
            // The tolerance is never below 20, and it grows with the reported speed's magnitude.
            // Speed -35 gives 35, and speed 5 gives 20.
            return Math.Max(20.0, Math.Abs(reportSpeed));
        }

        private readonly object lockObject = new object();
        private readonly Dictionary<int, HeldTrain> trains = new Dictionary<int, HeldTrain>();
        private readonly long decisionWindowMs;
        private readonly long securingLimitMs;
        /// <summary>
        /// This is the outer lock for every method that picks or checks display names. It may be
        /// shared through the constructor, and it is always taken before lockObject, never inside
        /// it.
        /// </summary>
        private readonly object nameGate;
        /// <summary>
        /// This supplies the names of players now in the session. A null callback means no live
        /// names.
        /// </summary>
        private readonly Func<IEnumerable<string>> liveNames;
        /// <summary>
        /// -1 means there is no AI host. ChooseHost prefers this game over ordinary operators, and
        /// ClientLeft clears it.
        /// </summary>
        private int aiHostId = -1;
        /// <summary>
        /// Maps a game ID to the train IDs that game said it can't load. A game with no entry can
        /// load every train.
        /// </summary>
        private readonly Dictionary<int, HashSet<int>> cannotLoad = new Dictionary<int, HashSet<int>>();
        /// <summary>
        /// Only ever goes up, so a higher Revision on a copy means a later change to that train.
        /// </summary>
        private int lastRevision;

        public const long SecuringLimitMs = 60 * 1000;

        public HeldTrainRoster(long decisionWindowMs = 5 * 60 * 1000, long securingLimitMs = 60 * 1000,
            Func<IEnumerable<string>> liveNames = null, object nameGate = null)
        {
            // A window or limit of zero or less falls back to the class default.
            this.decisionWindowMs = decisionWindowMs > 0 ? decisionWindowMs : DecisionWindowMs;
            this.securingLimitMs = securingLimitMs > 0 ? securingLimitMs : SecuringLimitMs;
            this.liveNames = liveNames;
            this.nameGate = nameGate ?? new object();
        }

        private string[] Live()
        {
            IEnumerable<string> names = liveNames?.Invoke();
            // Blank names are dropped so they can never match a candidate name.
            return names == null ? new string[0] : names.Where(n => !string.IsNullOrWhiteSpace(n)).ToArray();
        }

        /// <summary>
        /// Checks live player names first, then every other held train's departed driver and
        /// display name, skipping the train keyed by exceptTrainId so it never collides with
        /// itself. The first match sets the refusal text.
        /// </summary>
        private bool IsSomebodysName(string displayName, int exceptTrainId, string[] live, out string refusal)
        {
            foreach (string name in live)
            {
                if (HeldTrainDisplayName.Presents(displayName, name))
                {
                    refusal = "There is already a player called \"" + name.Trim() + "\" in this session.";
                    return true;
                }
            }
            foreach (KeyValuePair<int, HeldTrain> other in trains)
            {
                if (other.Key == exceptTrainId)
                {
                    continue;
                }
                HeldTrain train = other.Value;
                string driven = train.OperatorData?.UserName;
                if (HeldTrainDisplayName.Presents(displayName, driven))
                {
                    refusal = "\"" + driven.Trim() + "\" is the player whose train the AI is already driving.";
                    return true;
                }
                if (HeldTrainDisplayName.Presents(displayName, train.DisplayName))
                {
                    refusal = "Another train is already called \"" + train.DisplayName + "\".";
                    return true;
                }
            }
            refusal = null;
            return false;
        }

        private void Name(HeldTrain train, string[] live)
        {
            int clientId = train.ClientData?.ID ?? -1;
            string driver = train.OperatorData?.UserName;
            // The loop tries numbered candidates from HeldTrainDisplayName until one collides with
            // nobody. At n == limit the candidate is taken even if it collides, so a name is
            // always assigned. Example: 3 live names and 2 trains give limit 6 + 8 + 1 = 15.
            int limit = 2 * live.Length + 4 * trains.Count + 1;
            for (int n = 0; n <= limit; n++)
            {
                string candidate = HeldTrainDisplayName.ForDepartedPlayer(driver, clientId, n);
                if (n == limit || !IsSomebodysName(candidate, clientId, live, out string refusal))
                {
                    train.DisplayName = candidate;
                    return;
                }
            }
        }

        private void Bump(HeldTrain train)
        {
            train.Revision = ++lastRevision;
        }

        public HeldTrain OperatorLeft(ClientData client, OperatorData operatorData, TrainData lastPosition, long nowMs, IEnumerable<int> operatorIds, int accountId = 0)
        {
            if (client == null || operatorData == null || lastPosition == null)
            {
                return null;
            }

            lock (lockObject)
            {
                // Moving faster than StoppedSpeed at departure means the train must be secured
                // (stopped on the emergency brake) by its new host. UpdatePosition or
                // GiveUpUnconfirmedStops ends that.
                var train = new HeldTrain
                {
                    ClientData = client,
                    OperatorData = operatorData,
                    TrainData = lastPosition,
                    State = HeldTrainState.Awaiting,
                    DeadlineMs = nowMs + decisionWindowMs,
                    Securing = System.Math.Abs(lastPosition.Speed) > StoppedSpeed,
                    AccountId = accountId > 0 ? accountId : 0,
                };
                // Rehost must run first because SecuringHostId is copied from the HostId it
                // chooses.
                Rehost(train, operatorIds);
                train.SecuringDeadlineMs = train.Securing ? nowMs + securingLimitMs : 0;
                train.SecuringHostId = train.Securing ? train.HostId : -1;
                Bump(train);
                // This replaces any train already held under the same client ID, unlike Spawn and
                // Detach, which refuse in that case.
                trains[client.ID] = train;
                return train.Copy();
            }
        }

        public HeldTrain Spawn(ClientData client, string trainFolder, TrainData at, IEnumerable<int> operatorIds,
            string runId = null, string callSign = null)
        {
            lock (nameGate)
            {
                return SpawnUnderGate(client, trainFolder, at, operatorIds, runId, callSign);
            }
        }

        private HeldTrain SpawnUnderGate(ClientData client, string trainFolder, TrainData at, IEnumerable<int> operatorIds,
            string runId, string callSign)
        {
            if (client == null || at == null)
            {
                return null;
            }
            // Live names are read while holding only nameGate, so the liveNames callback never
            // runs under lockObject.
            string[] live = Live();
            lock (lockObject)
            {
                if (trains.ContainsKey(client.ID))
                {
                    return null;
                }
                var train = new HeldTrain
                {
                    ClientData = client,
                    OperatorData = new OperatorData
                    {
                        UserName = PlayerName.ForSpawnedTrain(client.ID),
                        TrainFolder = trainFolder ?? string.Empty,
                    },
                    TrainData = at,
                    State = HeldTrainState.Kept,
                    Spawned = true,
                    DeadlineMs = 0,
                    Securing = false,
                    SecuringDeadlineMs = 0,
                    SecuringHostId = -1,
                    AccountId = 0,
                    DecidedBy = string.Empty,
                    RunId = runId ?? string.Empty,
                    CallSign = callSign ?? string.Empty,
                };
                Rehost(train, operatorIds);
                Name(train, live);
                Bump(train);
                trains[client.ID] = train;
                return train.Copy();
            }
        }

        public HeldTrain Detach(ClientData client, string trainFolder, TrainData at, int parentId, string parentName,
            int sequence, int hostId, IEnumerable<int> operatorIds)
        {
            lock (nameGate)
            {
                return DetachUnderGate(client, trainFolder, at, parentId, parentName, sequence, hostId, operatorIds);
            }
        }

        private HeldTrain DetachUnderGate(ClientData client, string trainFolder, TrainData at, int parentId, string parentName,
            int sequence, int hostId, IEnumerable<int> operatorIds)
        {
            if (client == null || at == null)
            {
                return null;
            }
            string[] live = Live();
            lock (lockObject)
            {
                if (trains.ContainsKey(client.ID))
                {
                    return null;
                }
                var train = new HeldTrain
                {
                    ClientData = client,
                    OperatorData = new OperatorData
                    {
                        UserName = PlayerName.ForSpawnedTrain(client.ID),
                        TrainFolder = trainFolder ?? string.Empty,
                    },
                    TrainData = at,
                    State = HeldTrainState.Kept,
                    Spawned = true,
                    DeadlineMs = 0,
                    Securing = false,
                    SecuringDeadlineMs = 0,
                    SecuringHostId = -1,
                    AccountId = 0,
                    DecidedBy = string.Empty,
                    Detached = true,
                    ParentId = parentId,
                    CarMap = at.CarMap,
                    DetachedStatus = DetachedConsistStatus.Unassigned,
                    ParentName = parentName ?? string.Empty,
                    ConsistSequence = sequence,
                    PinnedHostId = hostId,
                };
                Rehost(train, operatorIds);
                NameDetached(train, live);
                Bump(train);
                trains[client.ID] = train;
                return train.Copy();
            }
        }

        private void NameDetached(HeldTrain train, string[] live)
        {
            int id = train.ClientData?.ID ?? -1;
            string stem = HeldTrainDisplayName.ForDetachedConsist(id);
            int limit = 2 * live.Length + 4 * trains.Count + 1;
            for (int n = 0; n <= limit; n++)
            {
                // Candidate 0 is the bare stem, and later ones add the train ID and attempt
                // number. Id 7, attempt 2 gives stem + " (#7-2)".
                string candidate = n == 0
                    ? stem
                    : stem + " (#"
                        + id.ToString(CultureInfo.InvariantCulture) + "-"
                        + n.ToString(CultureInfo.InvariantCulture) + ")";
                if (n == limit || !IsSomebodysName(candidate, id, live, out string refusal))
                {
                    train.DisplayName = candidate;
                    return;
                }
            }
        }

        public HeldTrain Pin(int clientId, int hostId, IEnumerable<int> operatorIds)
        {
            lock (lockObject)
            {
                // Only Kept trains can be pinned, so Awaiting trains keep the host they were
                // given.
                if (!trains.TryGetValue(clientId, out HeldTrain train) || train.State != HeldTrainState.Kept)
                {
                    return null;
                }
                int[] ids = operatorIds?.ToArray() ?? new int[0];
                train.PinnedHostId = hostId;
                int previousHost = train.HostId;
                Rehost(train, ids);
                // Because the pin was just set to hostId, the revision only goes up when the
                // chosen host actually moved.
                if (previousHost != train.HostId || train.PinnedHostId != hostId)
                {
                    Bump(train);
                }
                return train.Copy();
            }
        }

        public HeldTrain Exchanged(int clientId, TrainData at, int sequence)
        {
            if (at == null)
            {
                return null;
            }
            lock (lockObject)
            {
                if (!trains.TryGetValue(clientId, out HeldTrain train) || !train.Detached || train.State != HeldTrainState.Kept)
                {
                    return null;
                }
                train.TrainData = at;
                // Position data always replaces the stored copy, but the car map is only replaced
                // when ConsistCars says the new one is usable.
                if (ConsistCars.IsUsable(at.CarMap))
                {
                    train.CarMap = at.CarMap;
                }
                // The sequence never goes backwards: 5 followed by a late 3 stays 5.
                train.ConsistSequence = Math.Max(train.ConsistSequence, sequence);
                Bump(train);
                return train.Copy();
            }
        }

        public List<HeldTrain> DetachedConsists()
        {
            lock (lockObject)
            {
                return trains.Values.Where(t => t.Detached).Select(t => t.Copy()).ToList();
            }
        }

        public HeldTrain SetTakeover(int clientId, DetachedConsistStatus status, TakeoverMode mode, string by, long unixMs, string reason, int serial)
        {
            lock (lockObject)
            {
                if (!trains.TryGetValue(clientId, out HeldTrain train) || !train.Detached || train.State != HeldTrainState.Kept)
                {
                    return null;
                }
                train.DetachedStatus = status;
                train.TakeoverMode = mode;
                train.TakeoverBy = by ?? string.Empty;
                train.TakeoverUnixMs = unixMs;
                // The stored reason is whatever TakeoverRules.Clip returns, not the raw text.
                train.TakeoverReason = TakeoverRules.Clip(reason);
                train.TakeoverSerial = serial;
                Bump(train);
                return train.Copy();
            }
        }

        public HeldTrain Decide(int clientId, bool keep, string decidedBy, IEnumerable<int> operatorIds)
        {
            lock (nameGate)
            {
                return DecideUnderGate(clientId, keep, decidedBy, operatorIds);
            }
        }

        private HeldTrain DecideUnderGate(int clientId, bool keep, string decidedBy, IEnumerable<int> operatorIds)
        {
            string[] live = Live();
            lock (lockObject)
            {
                // Only Awaiting trains can be decided. A second decision, or one for an unknown
                // ID, returns null.
                if (!trains.TryGetValue(clientId, out HeldTrain train) || train.State != HeldTrainState.Awaiting)
                {
                    return null;
                }

                train.DecidedBy = decidedBy ?? string.Empty;
                if (keep)
                {
                    train.State = HeldTrainState.Kept;
                    Rehost(train, operatorIds);
                    Name(train, live);
                }
                else
                {
                    // A discarded train is cleared of host and securing state and removed, but its
                    // copy is still returned with a new revision so callers can announce the
                    // removal.
                    train.State = HeldTrainState.Disposed;
                    train.HostId = -1;
                    train.NobodyCanLoad = false;
                    train.Securing = false;
                    train.SecuringDeadlineMs = 0;
                    train.SecuringHostId = -1;
                    trains.Remove(clientId);
                }
                Bump(train);
                return train.Copy();
            }
        }

        public HeldTrain SetDisplayName(int clientId, string displayName, out string refusal)
        {
            lock (nameGate)
            {
                return SetDisplayNameUnderGate(clientId, displayName, out refusal);
            }
        }

        private HeldTrain SetDisplayNameUnderGate(int clientId, string displayName, out string refusal)
        {
            string[] live = Live();
            lock (lockObject)
            {
                if (!trains.TryGetValue(clientId, out HeldTrain train))
                {
                    refusal = "That train is not being held: only a train the AI has taken over can be renamed.";
                    return null;
                }
                if (train.State != HeldTrainState.Kept)
                {
                    refusal = "That train is still waiting for a decision. Keep it first: its player may yet come back for it.";
                    return null;
                }
                // A null or empty name means "pick one automatically". Any other name is stored
                // exactly as given if nothing else presents as it.
                if (string.IsNullOrEmpty(displayName))
                {
                    Name(train, live);
                }
                else
                {
                    if (IsSomebodysName(displayName, clientId, live, out refusal))
                    {
                        return null;
                    }
                    train.DisplayName = displayName;
                }
                Bump(train);
                refusal = null;
                return train.Copy();
            }
        }

        public HeldTrain Dispose(int clientId, string decidedBy)
        {
            lock (lockObject)
            {
                if (!trains.TryGetValue(clientId, out HeldTrain train))
                {
                    return null;
                }
                // Unlike Decide, this removes a train in any state, including Kept and spawned
                // trains.
                trains.Remove(clientId);
                train.State = HeldTrainState.Disposed;
                train.HostId = -1;
                train.NobodyCanLoad = false;
                train.Securing = false;
                train.SecuringDeadlineMs = 0;
                train.SecuringHostId = -1;
                train.DecidedBy = decidedBy ?? string.Empty;
                Bump(train);
                return train.Copy();
            }
        }

        public HeldTrain Get(int clientId)
        {
            lock (lockObject)
            {
                return trains.TryGetValue(clientId, out HeldTrain train) ? train.Copy() : null;
            }
        }

        public HeldTrain FindByUserName(string userName)
        {
            if (string.IsNullOrWhiteSpace(userName))
            {
                return null;
            }
            lock (lockObject)
            {
                // Matching ignores case and excludes spawned trains. If several trains match, the
                // one with the latest DeadlineMs, meaning the most recent departure, wins.
                return trains.Values
                    .Where(t => !IsSpawned(t) && string.Equals(t.OperatorData?.UserName, userName, StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(t => t.DeadlineMs)
                    .FirstOrDefault()?.Copy();
            }
        }

        public HeldTrain FindReturning(int accountId, string userName)
        {
            lock (lockObject)
            {
                // With no account and no name there is nothing to match, so the search is skipped.
                if (accountId <= 0 && string.IsNullOrWhiteSpace(userName))
                {
                    return null;
                }
                return trains.Values
                    .Where(t => IsReturningTo(t, accountId, userName))
                    .OrderByDescending(t => t.DeadlineMs)
                    .FirstOrDefault()?.Copy();
            }
        }

        public List<int> SameTrainAs(string trainFolder)
        {
            if (string.IsNullOrWhiteSpace(trainFolder))
            {
                return new List<int>();
            }
            lock (lockObject)
            {
                // Only trains with no account are listed, because account holders are found by
                // FindReturning. The IDs come most recent departure first.
                return trains.Values
                    .Where(t => t.ClientData != null
                        && !IsSpawned(t)
                        && t.AccountId <= 0
                        && TrainTakeOver.SameTrain(t.OperatorData?.TrainFolder, trainFolder))
                    .OrderByDescending(t => t.DeadlineMs)
                    .Select(t => t.ClientData.ID)
                    .ToList();
            }
        }

        private static bool IsReturningTo(HeldTrain train, int accountId, string userName)
        {
            if (IsSpawned(train))
            {
                return false;
            }
            // A positive account ID matches on account alone. A name only matches trains that have
            // no account, so a name can't claim a train held for an account.
            if (accountId > 0)
            {
                return train.AccountId == accountId;
            }
            if (train.AccountId <= 0 && !string.IsNullOrWhiteSpace(userName))
            {
                return string.Equals(train.OperatorData?.UserName, userName, StringComparison.OrdinalIgnoreCase);
            }
            return false;
        }

        public HeldTrain PresentingAs(string name, int accountId)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return null;
            }
            string wanted = name.Trim();
            lock (lockObject)
            {
                // Returns the first train, in dictionary order, that presents as the wanted name,
                // is not the caller's own returning train, and whose display name does not present
                // as its own departed driver's name.
                foreach (HeldTrain train in trains.Values)
                {
                    if (IsReturningTo(train, accountId, wanted))
                    {
                        continue;
                    }
                    if (!HeldTrainDisplayName.Presents(train.DisplayName, wanted))
                    {
                        continue;
                    }
                    if (!HeldTrainDisplayName.Presents(train.DisplayName, train.OperatorData?.UserName))
                    {
                        return train.Copy();
                    }
                }
                return null;
            }
        }

        public List<HeldTrain> Expire(long nowMs, IEnumerable<int> operatorIds)
        {
            lock (nameGate)
            {
                return ExpireUnderGate(nowMs, operatorIds);
            }
        }

        private List<HeldTrain> ExpireUnderGate(long nowMs, IEnumerable<int> operatorIds)
        {
            var expired = new List<HeldTrain>();
            string[] live = Live();
            lock (lockObject)
            {
                int[] ids = operatorIds?.ToArray() ?? new int[0];
                foreach (HeldTrain train in trains.Values)
                {
                    // The deadline is inclusive. A train kept this way has an empty DecidedBy,
                    // which tells it apart from a train kept through Decide.
                    if (train.State == HeldTrainState.Awaiting && nowMs >= train.DeadlineMs)
                    {
                        train.State = HeldTrainState.Kept;
                        train.DecidedBy = string.Empty;
                        Rehost(train, ids);
                        Name(train, live);
                        Bump(train);
                        expired.Add(train.Copy());
                    }
                }
            }
            return expired;
        }

        public List<HeldTrain> GiveUpUnconfirmedStops(long nowMs)
        {
            var released = new List<HeldTrain>();
            lock (lockObject)
            {
                foreach (HeldTrain train in trains.Values)
                {
                    if (!train.Securing)
                    {
                        continue;
                    }
                    // If the train has no host, or its host changed since securing started, the
                    // clock restarts for the current host. Each host gets a full limit: with a
                    // limit of 60000 and a change seen at 100000, the new deadline is 160000. A
                    // hostless train keeps being reset and is never released here.
                    if (train.HostId < 0 || train.HostId != train.SecuringHostId)
                    {
                        train.SecuringHostId = train.HostId;
                        train.SecuringDeadlineMs = nowMs + securingLimitMs;
                        continue;
                    }
                    // The same host held the train for the whole limit without reporting a secured
                    // stop, so securing ends and the train is returned as released.
                    if (nowMs >= train.SecuringDeadlineMs)
                    {
                        train.Securing = false;
                        train.SecuringDeadlineMs = 0;
                        train.SecuringHostId = -1;
                        Bump(train);
                        released.Add(train.Copy());
                    }
                }
            }
            return released;
        }

        public List<HeldTrain> ClientLeft(int clientId, IEnumerable<int> remainingOperatorIds)
        {
            var changed = new List<HeldTrain>();
            lock (lockObject)
            {
                // The departing game stops being AI host and loses its cannot-load list, so it no
                // longer affects GamesThatCannotLoad.
                if (clientId == aiHostId)
                {
                    aiHostId = -1;
                }
                cannotLoad.Remove(clientId);
                // The leaving client is removed from the candidates even if the caller still lists
                // it, so no train is rehosted back onto it.
                int[] ids = (remainingOperatorIds ?? new int[0]).Where(id => id != clientId).ToArray();
                foreach (HeldTrain train in trains.Values)
                {
                    if (train.PinnedHostId == clientId)
                    {
                        train.PinnedHostId = -1;
                    }
                    // Only trains it was hosting move. Trains it only pinned keep their current
                    // host, and their pin is cleared.
                    if (IsDriven(train.State) && train.HostId == clientId)
                    {
                        Rehost(train, ids);
                        Bump(train);
                        changed.Add(train.Copy());
                    }
                }
            }
            return changed;
        }

        public List<HeldTrain> SetAiHost(int hostId, IEnumerable<int> operatorIds)
        {
            var changed = new List<HeldTrain>();
            lock (lockObject)
            {
                // Every driven train is re-evaluated, because a new AI host, or -1 for none, can
                // change the choice for any of them. Only trains whose host or NobodyCanLoad flag
                // changed are returned.
                aiHostId = hostId;
                int[] ids = operatorIds?.ToArray() ?? new int[0];
                foreach (HeldTrain train in trains.Values)
                {
                    if (!IsDriven(train.State))
                    {
                        continue;
                    }
                    int host = ChooseHost(IdOf(train), ids, train.PinnedHostId);
                    bool nobodyCanLoad = NobodyCouldLoad(host, ids);
                    if (host != train.HostId || nobodyCanLoad != train.NobodyCanLoad)
                    {
                        train.HostId = host;
                        train.NobodyCanLoad = nobodyCanLoad;
                        Bump(train);
                        changed.Add(train.Copy());
                    }
                }
            }
            return changed;
        }

        public List<HeldTrain> OperatorJoined(int operatorId)
        {
            var changed = new List<HeldTrain>();
            lock (lockObject)
            {
                foreach (HeldTrain train in trains.Values)
                {
                    // A newly joined operator only takes trains that have no host at all. It never
                    // takes trains already hosted elsewhere.
                    if (IsDriven(train.State) && train.HostId < 0 && CanLoadLocked(operatorId, IdOf(train)))
                    {
                        train.HostId = operatorId;
                        train.NobodyCanLoad = false;
                        Bump(train);
                        changed.Add(train.Copy());
                    }
                }
            }
            return changed;
        }

        public bool AcceptsPosition(int senderId, int trainId)
        {
            lock (lockObject)
            {
                return trains.TryGetValue(trainId, out HeldTrain train) && IsDriven(train.State) && train.HostId == senderId;
            }
        }

        /// <summary>
        /// Returns null both when the update is refused and when it is only stored. A copy comes
        /// back only when this position ends securing.
        /// </summary>
        public HeldTrain UpdatePosition(int senderId, int trainId, TrainData position)
        {
            if (position == null)
            {
                return null;
            }
            lock (lockObject)
            {
                if (!trains.TryGetValue(trainId, out HeldTrain train) || !IsDriven(train.State) || train.HostId != senderId)
                {
                    return null;
                }
                train.TrainData = position;
                if (train.Detached && ConsistCars.IsUsable(position.CarMap))
                {
                    train.CarMap = position.CarMap;
                }
                if (!train.Securing)
                {
                    return null;
                }
                // Securing ends only when the train is at or below StoppedSpeed with the emergency
                // brake applied. Stopping without the brake does not count.
                if (Math.Abs(position.Speed) > StoppedSpeed || !position.EmergencyBrake)
                {
                    return null;
                }

                train.Securing = false;
                train.SecuringDeadlineMs = 0;
                train.SecuringHostId = -1;
                Bump(train);
                return train.Copy();
            }
        }

        private static bool IsSpawned(HeldTrain train)
        {
            // A train counts as spawned either by its flag or by carrying a synthetic player name.
            return train != null && (train.Spawned || PlayerName.IsSynthetic(train.OperatorData?.UserName));
        }

        private static bool IsDriven(HeldTrainState state)
        {
            return state == HeldTrainState.Awaiting || state == HeldTrainState.Kept;
        }

        public bool IsHeld(int trainId)
        {
            lock (lockObject)
            {
                return trains.ContainsKey(trainId);
            }
        }

        public List<HeldTrain> All()
        {
            lock (lockObject)
            {
                return trains.Values.Select(t => t.Copy()).ToList();
            }
        }

        public List<HeldTrain> CannotLoad(int gameId, IEnumerable<int> trainIds, IEnumerable<int> operatorIds)
        {
            var changed = new List<HeldTrain>();
            lock (lockObject)
            {
                // The list sent for a game replaces its earlier one, and an empty list clears it.
                var declined = new HashSet<int>(trainIds ?? new int[0]);
                if (declined.Count == 0)
                {
                    cannotLoad.Remove(gameId);
                }
                else
                {
                    cannotLoad[gameId] = declined;
                }
                int[] ids = operatorIds?.ToArray() ?? new int[0];
                foreach (HeldTrain train in trains.Values)
                {
                    if (!IsDriven(train.State))
                    {
                        continue;
                    }
                    // Two kinds of train are retried: trains this game hosts and now declines, and
                    // hostless trains marked NobodyCanLoad, since the new list may have freed a
                    // game for them.
                    bool declinesIt = train.HostId == gameId && declined.Contains(IdOf(train));
                    bool unowned = train.HostId < 0 && train.NobodyCanLoad;
                    if (!declinesIt && !unowned)
                    {
                        continue;
                    }
                    int previousHost = train.HostId;
                    bool wasNobody = train.NobodyCanLoad;
                    Rehost(train, ids);
                    if (previousHost != train.HostId || wasNobody != train.NobodyCanLoad)
                    {
                        Bump(train);
                        changed.Add(train.Copy());
                    }
                }
            }
            return changed;
        }

        public bool CanLoad(int gameId, int trainId)
        {
            lock (lockObject)
            {
                return CanLoadLocked(gameId, trainId);
            }
        }

        public int GamesThatCannotLoad(int trainId)
        {
            lock (lockObject)
            {
                // This counts games whose current list declines the train. Games that have left no
                // longer count, because ClientLeft drops their entry.
                return cannotLoad.Values.Count(list => list.Contains(trainId));
            }
        }

        private bool CanLoadLocked(int gameId, int trainId)
        {
            return !cannotLoad.TryGetValue(gameId, out HashSet<int> list) || !list.Contains(trainId);
        }

        private static int IdOf(HeldTrain train)
        {
            return train.ClientData?.ID ?? -1;
        }

        /// <summary>
        /// The order is: the pin, if it is among the operators and can load the train; then the AI
        /// host, which need not be in the list; then the lowest non-negative operator ID that can
        /// load it. Example: operators {7, 3, 5}, no pin, no AI host, and game 3 declined the
        /// train, so 5 is chosen. -1 means no host.
        /// </summary>
        private int ChooseHost(int trainId, IEnumerable<int> operatorIds, int pinned = -1)
        {
            int[] ids = (operatorIds as int[]) ?? (operatorIds ?? new int[0]).ToArray();
            if (pinned >= 0 && ids.Contains(pinned) && CanLoadLocked(pinned, trainId))
            {
                return pinned;
            }
            operatorIds = ids;
            if (aiHostId >= 0 && CanLoadLocked(aiHostId, trainId))
            {
                return aiHostId;
            }
            int best = -1;
            foreach (int id in operatorIds ?? new int[0])
            {
                if (id >= 0 && (best < 0 || id < best) && CanLoadLocked(id, trainId))
                {
                    best = id;
                }
            }
            return best;
        }

        private bool NobodyCouldLoad(int host, IEnumerable<int> operatorIds)
        {
            // This is true only when there were candidates but every one declined. A train with no
            // candidates at all gets false, which keeps the hostless trains that CannotLoad
            // retries apart from ones that are simply waiting for an operator.
            return host < 0 && (aiHostId >= 0 || (operatorIds ?? new int[0]).Any(id => id >= 0));
        }

        private void Rehost(HeldTrain train, IEnumerable<int> operatorIds)
        {
            // The operator list is turned into an array once so it can be enumerated again by both
            // ChooseHost and NobodyCouldLoad.
            int[] ids = (operatorIds as int[]) ?? (operatorIds ?? new int[0]).ToArray();
            train.HostId = ChooseHost(IdOf(train), ids, train.PinnedHostId);
            train.NobodyCanLoad = NobodyCouldLoad(train.HostId, ids);
        }
    }
}
