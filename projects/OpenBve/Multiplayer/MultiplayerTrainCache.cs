/*
 * Keeps small pools of fully loaded train models per key so multiplayer spawns can take a ready
 * train instead of parsing one. Keys come from folder names under the multiplayer train directory.
 * RequestPreload checks the folder, reserves the key with TryBeginPreload and queues a background
 * load; StoreReady clears that reservation and adds the result to the pool. Callers take trains
 * with TryTakeReady and can put them back at the front with ReturnReady. The ready pools, the
 * preload reservations and the operator-load counts are all guarded by one lock, and
 * IsTrainActive, set from outside, keeps trains in use from being disposed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Multiplayer.Data;

namespace OpenBve.Multiplayer
{
	using TrainManager = global::TrainManager;
	/// <summary>Cache ready-to-use train models keyed by the bound host train folder.</summary>
    internal static class MultiplayerTrainCache
    {
        /// <summary>
        /// Cap on ready trains per key, checked by TryBeginPreload and StoreReady, and the default
        /// target of TopUpPreloadPool.
        /// </summary>
        private const int MaxReadyPerKey = 2;
        /// <summary>
        /// When this is null, every train counts as inactive, so StoreReady and DisposeCached may
        /// dispose any old entry.
        /// </summary>
        internal static Func<TrainManager.Trains.TrainBase, bool> IsTrainActive;
        /// <summary>Train folder name → the key it is loaded and cached under.</summary>
        internal static string KeyFromRelativeName(string trainFolderName)
        {
            return SpawnTrainFolder.Key(trainFolderName);
        }

        /// <summary>
        /// A path inside the multiplayer train directory is keyed by the part after that directory.
        /// For example, with the directory "C:\mp\" trimmed to "C:\mp", the path "C:\mp\Foo" passes
        /// "\Foo" to KeyFromRelativeName. Any other path, or an unset directory, falls back to the
        /// last path segment.
        /// </summary>
        internal static string KeyFromFullPath(string fullPath)
        {
            if (string.IsNullOrWhiteSpace(fullPath) || Program.FileSystem?.TrainMultiplayerDirectory == null)
                return Path.GetFileName(fullPath ?? string.Empty);
            string mp = Program.FileSystem.TrainMultiplayerDirectory.TrimEnd('\\', '/');
            if (fullPath.StartsWith(mp, StringComparison.OrdinalIgnoreCase))
                return KeyFromRelativeName(fullPath.Substring(mp.Length));
            return Path.GetFileName(fullPath);
        }

        /// <summary>
        /// Reserves the key for a single preload. It returns false for an empty key, an existing
        /// reservation, a running operator load, or a pool already at the cap. On true the caller
        /// owns the reservation, and StoreReady, MarkPreloadFinished or AbandonPreload must clear
        /// it.
        /// </summary>
        internal static bool TryBeginPreload(string cacheKey)
        {
            if (string.IsNullOrEmpty(cacheKey))
                return false;
            lock (Sync)
            {
                if (InFlight.Contains(cacheKey) || GetOperatorLoadsInFlight(cacheKey) > 0)
                    return false;
                Queue<TrainManager.Trains.TrainBase> pool;
                if (Ready.TryGetValue(cacheKey, out pool) && pool.Count >= MaxReadyPerKey)
                    return false;
                InFlight.Add(cacheKey);
                return true;
            }
        }

        internal static void AbandonPreload(string cacheKey)
        {
            if (string.IsNullOrEmpty(cacheKey))
                return;
            lock (Sync)
            {
                // Logs only when a reservation was actually removed, so repeated abandons log
                // once.
                if (InFlight.Remove(cacheKey))
                {
	                OpenBveApi.FileSystem.FileSystem fileSystem = Program.FileSystem;
	                if (fileSystem == null)
		                return;
	                fileSystem.AppendToLogFile("multiplayer: abandoned preload '" + cacheKey + "'", true);
                }
            }
        }

        /// <summary>
        /// Clears every reservation without logging. Monitor locks are re-entrant, so DisposeCached
        /// can call this while already holding Sync.
        /// </summary>
        internal static void AbandonAllInFlightPreloads()
        {
            lock (Sync)
                InFlight.Clear();
        }

        internal static void MarkPreloadFinished(string cacheKey)
        {
            if (string.IsNullOrEmpty(cacheKey))
                return;
            lock (Sync)
                InFlight.Remove(cacheKey);
        }

        internal static void StoreReady(string cacheKey, TrainManager.Trains.TrainBase train)
        {
            if (string.IsNullOrEmpty(cacheKey) || train == null)
                return;
            // A cut-down train is refused before the lock is taken and is not disposed here.
            if (IsCutDown(train))
            {
                Program.FileSystem.AppendToLogFile(
                    "multiplayer: a train cut down to some of its cars was not cached as '" + cacheKey + "'", true);
                return;
            }
            lock (Sync)
            {
                InFlight.Remove(cacheKey);
                Queue<TrainManager.Trains.TrainBase> pool;
                if (!Ready.TryGetValue(cacheKey, out pool))
                {
                    pool = new Queue<TrainManager.Trains.TrainBase>();
                    Ready[cacheKey] = pool;
                }
                // Rebuilds the pool in order. Null entries are dropped, dead entries that are not
                // active are disposed, and the rest are kept.
                Queue<TrainManager.Trains.TrainBase> next = new Queue<TrainManager.Trains.TrainBase>();
                while (pool.Count > 0)
                {
                    TrainManager.Trains.TrainBase old = pool.Dequeue();
                    if (old == null)
                        continue;
                    bool active = IsTrainActive != null && IsTrainActive(old);
                    if (!active && IsDead(old))
                        TryDispose(old);
                    else
                        next.Enqueue(old);
                }
                // Trims from the front to make room, stopping at the first active train, which
                // moves to the back. With a cap of 2 and inactive A, B, A is disposed, leaving B
                // and then the new train. If A is active, the result is B, A and the new train,
                // which is three entries.
                while (next.Count >= MaxReadyPerKey)
                {
                    TrainManager.Trains.TrainBase drop = next.Dequeue();
                    if (IsTrainActive != null && IsTrainActive(drop))
                    {
                        next.Enqueue(drop);
                        break;
                    }
                    TryDispose(drop);
                }
                // New trains go to the back, so TryTakeReady hands out the oldest first.
                next.Enqueue(train);
                Ready[cacheKey] = next;
            }
            Program.FileSystem.AppendToLogFile("multiplayer: cached ready train '" + cacheKey + "'", true);
        }

        internal static void TopUpPreloadPool(string cacheKeyOrFolderName, int targetReady = MaxReadyPerKey)
        {
            string key = KeyFromRelativeName(cacheKeyOrFolderName);
            if (string.IsNullOrEmpty(key))
                return;
            lock (Sync)
            {
                // The count is the ready trains, plus one for a reserved preload, plus any
                // operator loads. Another preload is requested only while that total is below the
                // target.
                int ready = Ready.TryGetValue(key, out Queue<TrainManager.Trains.TrainBase> pool) ? pool.Count : 0;
                int pending = ready + (InFlight.Contains(key) ? 1 : 0) + GetOperatorLoadsInFlight(key);
                if (pending >= targetReady)
                    return;
            }
            // Runs outside the lock because it touches the file system. TryBeginPreload still
            // refuses a key that is already reserved, so each call adds at most one preload.
            RequestPreload(key);
        }

        /// <summary>
        /// Each call must be paired with EndOperatorLoad. While the count is above zero,
        /// TryBeginPreload refuses the key.
        /// </summary>
        internal static void BeginOperatorLoad(string cacheKey)
        {
            if (string.IsNullOrEmpty(cacheKey))
                return;
            lock (Sync)
            {
                int n;
                if (!OperatorLoadsInFlight.TryGetValue(cacheKey, out n))
                    n = 0;
                OperatorLoadsInFlight[cacheKey] = n + 1;
            }
        }

        internal static void EndOperatorLoad(string cacheKey)
        {
            if (string.IsNullOrEmpty(cacheKey))
                return;
            lock (Sync)
            {
                int n;
                // An end with no matching begin is ignored. The entry is removed at zero, so a
                // stored count is always positive.
                if (!OperatorLoadsInFlight.TryGetValue(cacheKey, out n))
                    return;
                n--;
                if (n <= 0)
                    OperatorLoadsInFlight.Remove(cacheKey);
                else
                    OperatorLoadsInFlight[cacheKey] = n;
            }
        }

        /// <summary>
        /// Reads the dictionary without locking, so the caller must already hold Sync.
        /// </summary>
        private static int GetOperatorLoadsInFlight(string cacheKey)
        {
            int n;
            return OperatorLoadsInFlight.TryGetValue(cacheKey, out n) ? n : 0;
        }

        /// <summary>
        /// Puts the train at the front so it is the next one taken. No cap or dead check happens
        /// here, so the pool can exceed MaxReadyPerKey.
        /// </summary>
        internal static void ReturnReady(string cacheKey, TrainManager.Trains.TrainBase train)
        {
            if (string.IsNullOrEmpty(cacheKey) || train == null || IsCutDown(train))
                return;
            lock (Sync)
            {
                Queue<TrainManager.Trains.TrainBase> pool;
                if (!Ready.TryGetValue(cacheKey, out pool))
                {
                    pool = new Queue<TrainManager.Trains.TrainBase>();
                    Ready[cacheKey] = pool;
                }
                Queue<TrainManager.Trains.TrainBase> next = new Queue<TrainManager.Trains.TrainBase>();
                next.Enqueue(train);
                while (pool.Count > 0)
                    next.Enqueue(pool.Dequeue());
                Ready[cacheKey] = next;
            }
        }

        /// <summary>
        /// A cut-down train counts as dead, as do disposed, bogus and carless trains.
        /// </summary>
        private static bool IsDead(TrainManager.Trains.TrainBase train)
        {
            return train == null || train.State == OpenBveApi.Trains.TrainState.Disposed ||
                   train.State == OpenBveApi.Trains.TrainState.Bogus || train.Cars == null ||
                   train.Cars.Length == 0 || IsCutDown(train);
        }

        /// <summary>MP cuts a bound (or lent) train down to the players' cars. A cut train must never
        /// be reused as a full model.</summary>
        internal static bool IsCutDown(TrainManager.Trains.TrainBase train)
        {
            return train?.MultiplayerFolderCars != null;
        }

        /// <summary>
        /// Exceptions from Dispose are swallowed so the cleanup loops carry on.
        /// </summary>
        private static void TryDispose(TrainManager.Trains.TrainBase train)
        {
            try
            {
                train?.Dispose();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Takes the front entry without checking whether it is dead. A null entry still uses up
        /// its slot and yields false.
        /// </summary>
        internal static bool TryTakeReady(string cacheKey, out TrainManager.Trains.TrainBase train)
        {
            train = null;
            if (string.IsNullOrEmpty(cacheKey))
                return false;
            lock (Sync)
            {
                if (!Ready.TryGetValue(cacheKey, out Queue<TrainManager.Trains.TrainBase> pool) || pool.Count == 0)
                    return false;
                train = pool.Dequeue();
                return train != null;
            }
        }

        internal static void RequestPreload(string trainFolderName)
        {
            if (Program.FileSystem?.TrainMultiplayerDirectory == null)
                return;
            // A malformed path must not reach the cache or the loader.
            string dir = SpawnTrainFolder.PathUnder(
                Program.FileSystem.TrainMultiplayerDirectory, trainFolderName, out string key, out _);
            if (dir == null || !Directory.Exists(dir))
                return;
            // While the main load is still running, a key that matches the train folder currently
            // being loaded is skipped.
            if (!Loading.Complete && !string.IsNullOrEmpty(key))
            {
                string currentFolder = KeyFromFullPath(Loading.CurrentTrainFolder);
                if (!string.IsNullOrEmpty(currentFolder) &&
                    string.Equals(currentFolder, key, StringComparison.OrdinalIgnoreCase))
                    return;
            }
            if (!TryBeginPreload(key))
                return;
            Loading.QueueRemoteTrainPreload(dir, key);
        }

        /// <summary>
        /// Yields only folder names that SpawnTrainFolder.Admit maps exactly (ordinal) to
        /// themselves. Directories are read only when the sequence is enumerated.
        /// </summary>
        internal static IEnumerable<string> InstalledTrainFolders()
        {
            if (Program.FileSystem?.TrainMultiplayerDirectory == null ||
                !Directory.Exists(Program.FileSystem.TrainMultiplayerDirectory))
                yield break;
            foreach (string dir in Directory.GetDirectories(Program.FileSystem.TrainMultiplayerDirectory))
            {
                string folderName = Path.GetFileName(dir);
                string key = SpawnTrainFolder.Admit(folderName, out _);
                if (key != null && string.Equals(key, folderName, StringComparison.Ordinal))
                    yield return key;
            }
        }

        /// <summary>
        /// Calls inspect on the first live train while holding Sync, without removing it from the
        /// pool. It returns false when no live train exists.
        /// </summary>
        internal static bool TryInspectReady(string cacheKey, Action<TrainManager.Trains.TrainBase> inspect)
        {
            if (string.IsNullOrEmpty(cacheKey) || inspect == null)
                return false;
            lock (Sync)
            {
                if (!Ready.TryGetValue(cacheKey, out Queue<TrainManager.Trains.TrainBase> pool))
                    return false;
                foreach (TrainManager.Trains.TrainBase t in pool)
                {
                    if (t != null && !IsDead(t))
                    {
                        inspect(t);
                        return true;
                    }
                }
            }
            return false;
        }

        internal static void PreloadAllInstalledTrains()
        {
            foreach (string folderName in InstalledTrainFolders())
                RequestPreload(folderName);
        }

        /// <summary>
        /// Disposes every ready train that is not active, keeps active ones under their keys, and
        /// clears all reservations and operator-load counts.
        /// </summary>
        internal static void DisposeCached()
        {
            lock (Sync)
            {
                Dictionary<string, Queue<TrainManager.Trains.TrainBase>> preserved =
                    new Dictionary<string, Queue<TrainManager.Trains.TrainBase>>(StringComparer.OrdinalIgnoreCase);
                foreach (KeyValuePair<string, Queue<TrainManager.Trains.TrainBase>> kv in Ready)
                {
                    Queue<TrainManager.Trains.TrainBase> keep = new Queue<TrainManager.Trains.TrainBase>();
                    while (kv.Value.Count > 0)
                    {
                        TrainManager.Trains.TrainBase t = kv.Value.Dequeue();
                        if (t != null && IsTrainActive != null && IsTrainActive(t))
                            keep.Enqueue(t);
                        else
                            try
                            {
                                t?.Dispose();
                            }
                            catch
                            {
                            }
                    }
                    if (keep.Count > 0)
                        preserved[kv.Key] = keep;
                }
                // Refills Ready with the kept queues only after enumeration ends, because the
                // dictionary cannot change during the foreach.
                Ready.Clear();
                foreach (KeyValuePair<string, Queue<TrainManager.Trains.TrainBase>> kv in preserved)
                    Ready[kv.Key] = kv.Value;
                AbandonAllInFlightPreloads();
                OperatorLoadsInFlight.Clear();
            }
        }

		private static readonly object Sync = new object();

        /// <summary>Two per key: one on the front, one warming up behind it — so back-to-back loads do not
        /// mean back-to-back parses.</summary>
        private static readonly Dictionary<string, Queue<TrainManager.Trains.TrainBase>> Ready =
            new Dictionary<string, Queue<TrainManager.Trains.TrainBase>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Keys with a reserved preload. Because it is a set, each key has at most one.
        /// </summary>
        private static readonly HashSet<string> InFlight = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Per-key counts of operator loads in progress, added by BeginOperatorLoad and removed by
        /// EndOperatorLoad.
        /// </summary>
        private static readonly Dictionary<string, int> OperatorLoadsInFlight =
            new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
    }
}
