/*
 * Per-train timers, behind one lock, for how long a train has reported a signal condition on a
 * single section. Report starts, restarts or stops a train's timer. Tick lists trains whose wait
 * has reached the configured limit without changing anything. Publish writes one notice and marks
 * it raised. Rearm, Clear and Forget reopen, stop or drop a train.
 */
using System;
using System.Collections.Generic;

namespace Multiplayer.Data
{
    public sealed class AiRequestWatch
    {
        private AiRequestSettings settings;
        private readonly object lockObject = new object();
        private readonly Dictionary<int, Entry> trains = new Dictionary<int, Entry>();

        public AiRequestWatch(AiRequestSettings settings = null)
        {
            // The default is built with 30 as the seconds value, the same argument
            // SetUnknownSignalSeconds passes.
            this.settings = settings ?? new AiRequestSettings(30, "", 0);
        }

        public AiRequestSettings Settings { get { lock (lockObject) return settings; } }

        public string SetUnknownSignalSeconds(int seconds, string by, long nowMs)
        {
            // A non-null refusal string rejects the value and leaves the settings unchanged.
            // Running timers are kept, and Tick reads the new limit on its next call.
            string refusal = AiRequestSettings.Refuse(seconds);
            if (refusal != null)
                return refusal;
            lock (lockObject)
                settings = new AiRequestSettings(seconds, by, nowMs);
            return null;
        }

        public void Report(int trainId, AiStatusData status, long nowMs)
        {
            if (status == null)
                return;
            // A report is timing only when it has a condition and a section of 0 or more.
            bool timing = status.ConditionKind != AiSignalCondition.None && status.ConditionSection >= 0;
            lock (lockObject)
            {
                Entry entry;
                if (!trains.TryGetValue(trainId, out entry))
                {
                    // A train with no entry gets one only when it starts timing.
                    if (!timing)
                        return;
                    entry = new Entry();
                    trains[trainId] = entry;
                }
                if (!timing)
                {
                    Stop(entry);
                    return;
                }
                // A new section restarts the wait and bumps Clock, so notices built for the
                // earlier section fail the check in Publish. The same section only refreshes
                // Latest.
                if (!entry.Timing || entry.Section != status.ConditionSection)
                {
                    entry.Timing = true;
                    entry.Section = status.ConditionSection;
                    entry.SinceMs = nowMs;
                    entry.Raised = false;
                    entry.Clock++;
                }
                entry.Latest = status;
            }
        }

        public List<AiRequestNotice> Tick(long nowMs)
        {
            List<AiRequestNotice> found = new List<AiRequestNotice>();
            lock (lockObject)
            {
                long limit = settings.UnknownSignalMs;
                foreach (KeyValuePair<int, Entry> item in trains)
                {
                    Entry entry = item.Value;
                    // Raised is not set here, so each Tick offers the same notice again until
                    // Publish succeeds.
                    if (!entry.Timing || entry.Raised || entry.Latest == null)
                        continue;
                    long waited = nowMs - entry.SinceMs;
                    if (waited < limit)
                        continue;
                    found.Add(
                        new AiRequestNotice
                        {
                            TrainId = item.Key,
                            Facts = entry.Latest,
                            SinceUnixMs = entry.SinceMs,
                            WaitedMs = waited,
                            Clock = entry.Clock,
                        }
                    );
                }
            }
            return found;
        }

        /// <summary>
        /// Returns null unless the train is still timing, not yet raised, and on the same Clock as
        /// the notice. The write callback runs under the lock, so other threads' calls wait for it.
        /// When write returns null, the train stays unraised and is offered again.
        /// </summary>
        public AiOrdersData Publish(AiRequestNotice notice, Func<AiRequestNotice, AiOrdersData> write)
        {
            if (notice == null || write == null)
                return null;
            lock (lockObject)
            {
                Entry entry;
                if (!trains.TryGetValue(notice.TrainId, out entry))
                    return null;
                if (!entry.Timing || entry.Raised || entry.Clock != notice.Clock)
                    return null;
                AiOrdersData written = write(notice);
                if (written != null)
                    entry.Raised = true;
                return written;
            }
        }

        public void Rearm(int trainId)
        {
            lock (lockObject)
            {
                Entry entry;
                if (trains.TryGetValue(trainId, out entry))
                    entry.Raised = false;
            }
        }

        public void Clear(int trainId)
        {
            lock (lockObject)
            {
                Entry entry;
                if (trains.TryGetValue(trainId, out entry))
                    Stop(entry);
            }
        }

        public void Forget(int trainId)
        {
            lock (lockObject)
                trains.Remove(trainId);
        }

        public bool IsTiming(int trainId)
        {
            lock (lockObject)
            {
                Entry entry;
                return trains.TryGetValue(trainId, out entry) && entry.Timing;
            }
        }

        public long SinceOf(int trainId)
        {
            lock (lockObject)
            {
                Entry entry;
                // Returns 0 when the train is unknown or not timing.
                return trains.TryGetValue(trainId, out entry) && entry.Timing ? entry.SinceMs : 0;
            }
        }

        /// <summary>
        /// Clock is kept, so a later start still moves past every earlier notice's value.
        /// </summary>
        private static void Stop(Entry entry)
        {
            entry.Timing = false;
            entry.Section = -1;
            entry.SinceMs = 0;
            entry.Raised = false;
            entry.Latest = null;
        }

        private sealed class Entry
        {
            public bool Timing;
            public int Section = -1;
            public long SinceMs;
            public bool Raised;
            public long Clock;
            public AiStatusData Latest;
        }
    }
}
