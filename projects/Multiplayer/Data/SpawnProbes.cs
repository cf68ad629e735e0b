using System;
using System.Collections.Generic;
using System.Threading;
using Multiplayer.Data;

namespace Multiplayer.Data
{
    /// <summary>
    ///     The questions asked of the server's own game about whether a place is clear, and the answers to them.
    /// </summary>
    /// <remarks>
    ///     The server never reads the route and knows one position per train and no length, so whether a place is clear is asked of its own
    ///     game and the answer is waited for here.
    /// </remarks>
    public sealed class SpawnProbeBook
    {
        /// <remarks>
        ///     One question waiting for its answer; disposed once the question is deregistered.
        /// </remarks>
        private sealed class PendingProbe : IDisposable
        {
            /// <summary>
            /// Answer sets this inside the lock after storing Result, so a waiter woken by it
            /// always finds the answer already in place.
            /// </summary>
            public readonly ManualResetEventSlim Answered = new ManualResetEventSlim(false);
            public SpawnProbeResultData Result;

            public void Dispose()
            {
                this.Answered.Dispose();
            }
        }


        /// <summary>
        /// Interlocked gives concurrent callers distinct ids. The first id is 1. Past int.MaxValue
        /// the counter wraps to negative ids.
        /// </summary>
        public int NextProbeId()
        {
            return Interlocked.Increment(ref lastProbeId);
        }

        private readonly Dictionary<int, PendingProbe> probes = new Dictionary<int, PendingProbe>();
        private int lastProbeId;

        public int Waiting
        {
            get
            {
                lock (this.probes) return this.probes.Count;
            }
        }

        /// <summary>Register a question, send it, wait for the answer or the deadline, and deregister.</summary>
        /// <remarks>
        ///     <paramref name="send" /> answers how many games took the question; when none did, or it threw, or no answer came in time, the
        ///     result is a refusal saying so.
        /// </remarks>
        public SpawnProbeResultData Ask(int probeId, Func<int> send, int timeoutMs)
        {
            using (PendingProbe pending = new PendingProbe())
            {
                // The question is registered before it is sent, so Answer can match a reply that
                // arrives before send returns.
                lock (this.probes) this.probes[probeId] = pending;

                try
                {
                    int delivered;
                    try
                    {
                        // A null sender counts as no game having taken the question.
                        delivered = send == null ? 0 : send();
                    }
                    catch (Exception e)
                    {
                        return Refused(probeId, "the question could not be sent to the server's own game (" + e.Message + "), so nothing has confirmed the place is clear.");
                    }

                    if (delivered <= 0)
                    {
                        return Refused(probeId, "the server has no game of its own in the session, and it cannot tell on its own whether a place is clear: it never reads the route and knows one position per train with no lengths.");
                    }

                    // Wait returns false at the deadline. The answer, if one comes, is read only
                    // after Answer has set the event.
                    if (!pending.Answered.Wait(timeoutMs))
                    {
                        // Integer division: a timeout of 2500 ms reads as "2 s".
                        return Refused(probeId, "the server's own game did not answer within " + (timeoutMs/1000) + " s, so nothing " + "has confirmed the place is clear.");
                    }

                    return pending.Result;
                }
                finally
                {
                    // This runs on every path, before the using block disposes the event. A late
                    // Answer therefore finds no entry instead of setting a disposed event.
                    lock (this.probes) this.probes.Remove(probeId);
                }
            }
        }

        /// <summary>
        ///     <c>true</c> when there was a question waiting for this answer, which then lets whoever is waiting on it go.
        ///     An answer that names a question nobody is asking -- already answered, already given up on -- is dropped.
        /// </summary>
        public bool Answer(SpawnProbeResultData result)
        {
            if (result == null) return false;

            lock (this.probes)
            {
                if (!this.probes.TryGetValue(result.ProbeId, out PendingProbe pending)) return false;

                pending.Result = result;
                // This is set under the same lock as the removal in Ask, so it cannot race the
                // event's disposal.
                pending.Answered.Set();

                return true;
            }
        }

        private static SpawnProbeResultData Refused(int probeId, string reason)
        {
            SpawnProbeResultData result = SpawnRules.Refused(reason);
            // The refusal carries the probe id so it matches the question like a real answer.
            result.ProbeId = probeId;
            return result;
        }
    }
}
