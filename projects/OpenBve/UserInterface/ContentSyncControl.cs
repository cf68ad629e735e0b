/*
 * Keeps per-file restart requests, a one-way abort flag and the WebClient currently downloading
 * each file id, all behind one lock. A download loop registers its client with BeginDownload and
 * removes it with EndDownload. Other threads call RequestRestart, CancelDownload or CancelAll,
 * which copy client references under the lock and call CancelAsync after releasing it. The loop
 * then consumes pending restarts through TryTakeRestart or TryTakeAnyRestart.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace OpenBve.UserInterface {

    /// <summary>
    /// Tracks restart and cancel requests for content downloads, together with
    /// the web clients currently downloading each file. All state is guarded by a lock.
    /// </summary>
    internal sealed class ContentSyncControl {

        private readonly object _gate = new object();
        private readonly HashSet<int> _requested = new HashSet<int>();
        private readonly Dictionary<int, WebClient> _active = new Dictionary<int, WebClient>();
        private bool _abortRequested;

        internal bool AbortRequested {
            get {
                lock (_gate) {
                    return _abortRequested;
                }
            }
        }

        /// <summary>
        /// Records the id even when nothing is downloading it, so a later loop still sees the
        /// restart; adding an id already present changes nothing.
        /// </summary>
        internal void RequestRestart(int fileId) {
            WebClient client;
            lock (_gate) {
                _requested.Add(fileId);
                _active.TryGetValue(fileId, out client);
            }
            // Runs after the lock is released; with no active client the value is null and Cancel
            // returns at once.
            Cancel(client);
        }

        internal void CancelAll() {
            WebClient[] clients;
            lock (_gate) {
                // Nothing in this class clears the flag, so once set it stays set for this
                // instance.
                _abortRequested = true;
                // Copies the clients so they are cancelled outside the lock while BeginDownload or
                // EndDownload may change the dictionary.
                clients = new WebClient[_active.Count];
                _active.Values.CopyTo(clients, 0);
            }
            foreach (WebClient client in clients) {
                Cancel(client);
            }
        }

        /// <summary>
        /// Swallows the two exceptions a finished or disposed client can throw, so a cancel racing
        /// completion does not fail the caller.
        /// </summary>
        private static void Cancel(WebClient client) {
            if (client == null) {
                return;
            }
            try {
                client.CancelAsync();
            } catch (ObjectDisposedException) {
                /* The download raced the cancellation to completion. */
            } catch (InvalidOperationException) {
                /* Not downloading any more. */
            }
        }

        internal bool IsRestartRequested(int fileId) {
            lock (_gate) {
                return _requested.Contains(fileId);
            }
        }

        internal bool TryTakeRestart(int fileId) {
            lock (_gate) {
                return _requested.Remove(fileId);
            }
        }

        /// <summary>
        /// Returns -1 when empty; with several pending ids, which one First picks is not defined by
        /// HashSet.
        /// </summary>
        internal bool TryTakeAnyRestart(out int fileId) {
            lock (_gate) {
                if (_requested.Count == 0) {
                    fileId = -1;
                    return false;
                }
                fileId = _requested.First();
                _requested.Remove(fileId);
                return true;
            }
        }

        internal void BeginDownload(int fileId, WebClient client) {
            lock (_gate) {
                // A second BeginDownload for the same id replaces the earlier client.
                _active[fileId] = client;
            }
        }

        internal void CancelDownload(int fileId) {
            WebClient client;
            lock (_gate) {
                _active.TryGetValue(fileId, out client);
            }
            Cancel(client);
        }

        internal void EndDownload(int fileId) {
            lock (_gate) {
                _active.Remove(fileId);
            }
        }
    }
}
