/*
 * Tracks hitching in a session: it keeps summary counters for frame times, update and render cost,
 * queue depth, process memory and texture work, and it writes timing lines through a sink that
 * Initialize installs. Counters are updated under one lock and are kept even when Enabled is
 * false; only the log output checks that flag. RecordJoinFrame marks joins, so that later frames
 * also count toward the after-join figures. BeginRuntimeWindow restarts the scenario maxima, the
 * memory baselines and the texture totals without touching frame or join stats. WriteSummary
 * writes the counters out as a JSON file, then logs a one-line digest.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using Multiplayer.Data;

namespace Multiplayer.Diagnostics
{
    /// <summary>
    /// Instrumentation for tracking real-time hitching in player sessions.
    /// Measured phases are logged when they take at least a few ms; phases at or
    /// above the warn threshold (16 ms) are marked SLOW.
    ///
    /// Summary counters (cheap):
    ///   max real dt, worst frame index, frames over 16ms / 33ms
    /// </summary>
    public static class MultiplayerHitchLog
    {
        /// <summary>
        /// Gates Write, WriteAlways and LogDuration only; every Record method keeps counting when
        /// this is false.
        /// </summary>
        public static bool Enabled { get; set; } = true;

        /// <summary>
        /// Serialises calls into the sink, so lines from different threads are never passed to it
        /// concurrently.
        /// </summary>
        private static readonly object Sync = new object();
        /// <summary>
        /// Null until Initialize is called; while it is null, every log line is dropped.
        /// </summary>
        private static Action<string> WriteLine;
        /// <summary>
        /// The thread that gets the "main" label in log prefixes; Initialize and SetMainThread set
        /// it to the calling thread.
        /// </summary>
        private static int MainThreadId;
        private static long FrameCounter;
        /// <summary>
        /// Durations at or above this value are labelled SLOW by LogDuration.
        /// </summary>
        private static double WarnThresholdMs = 16.0;
        /// <summary>
        /// LogDuration drops durations below this value unless the caller asks for it to log
        /// always.
        /// </summary>
        private static double AlwaysLogThresholdMs = 5.0;

        // summary state
        private static readonly object SummarySync = new object();
        private static long summaryFrameSamples;
        private static double summaryMaxRealDtMs;
        private static long summaryMaxRealDtFrame;
        private static long summaryFramesOver16;
        private static long summaryFramesOver33;
        private static double summaryMaxRealDtAfterJoinMs;
        private static long summaryMaxRealDtAfterJoinFrame;
        private static long summaryFramesOver16AfterJoin;
        private static long summaryFramesOver33AfterJoin;
        private static long summaryFrameSamplesAfterJoin;
        /// <summary>
        /// A value of -1 means no join has been recorded; RecordFrame updates the after-join stats
        /// only after this is set.
        /// </summary>
        private static long summaryFirstJoinFrame = -1;
        private static long summaryLastJoinFrame = -1;
        private static int summaryJoinCount;
        private static double summaryMaxUpdateWorkMs;
        private static double summaryMaxRenderMs;
        private static double summaryMaxScenarioUpdateWorkMs;
        private static double summaryMaxScenarioRenderMs;
        private static int summaryMaxPendingPackets;
        private static int summaryMaxDeferredActions;
        /// <summary>
        /// Baseline for the growth figures in WriteSummary; a zero value makes the next memory
        /// sample become the new baseline.
        /// </summary>
        private static long summaryInitialPrivateBytes;
        private static long summaryMaxPrivateBytes;
        private static long summaryFinalPrivateBytes;
        private static long summaryInitialWorkingSetBytes;
        private static long summaryMaxWorkingSetBytes;
        private static long summaryFinalWorkingSetBytes;
        private static long summaryInitialManagedBytes;
        private static long summaryMaxManagedBytes;
        private static long summaryFinalManagedBytes;
        private static int summaryInitialGen2Collections;
        private static int summaryFinalGen2Collections;
        private static long summaryTextureUploads;
        private static long summaryTextureUploadBytes;
        private static long summaryTextureUnloads;
        private static long summaryTextureLoadFailures;
        private static double summaryTextureScanMs;
        private static double summaryTextureUploadCallMs;
        private static double summaryTextureMipmapMs;
        /// <summary>
        /// Wall-clock ticks of the last periodic memory sample; zero forces a sample on the next
        /// RecordUpdateWork.
        /// </summary>
        private static long summaryLastRuntimeSampleTicks;
        /// <summary>
        /// Set by BeginRuntimeWindow; until then, the scenario update and render maxima stay at
        /// zero.
        /// </summary>
        private static bool summaryRuntimeWindowStarted;

        public static void Initialize(Action<string> writeLine)
        {
            WriteLine = writeLine;
            MainThreadId = Thread.CurrentThread.ManagedThreadId;
            WriteAlways("multiplayer hitch logging started mainThread=" + MainThreadId);
        }

        /// <summary>
        /// Rebinds the "main" label to the calling thread without logging anything.
        /// </summary>
        public static void SetMainThread() { MainThreadId = Thread.CurrentThread.ManagedThreadId; }

        /// <summary>Monotonic frame index.</summary>
        public static long NextFrame() { return Interlocked.Increment(ref FrameCounter); }
        /// <summary>
        /// Interlocked.Read gives an untorn 64-bit read, even on 32-bit platforms where a plain
        /// long read could be split.
        /// </summary>
        public static long CurrentFrame() { return Interlocked.Read(ref FrameCounter); }

        /// <summary>Records one frame with the real dt in milliseconds.</summary>
        public static void RecordFrame(long frame, double realDtMs)
        {
            // The 16 and 33 ms cut-offs are fixed here and do not follow WarnThresholdMs; a 40 ms
            // frame counts in both buckets.
            lock (SummarySync)
            {
                summaryFrameSamples++;
                if (realDtMs > summaryMaxRealDtMs) { summaryMaxRealDtMs = realDtMs; summaryMaxRealDtFrame = frame; }
                if (realDtMs >= 16.0) summaryFramesOver16++;
                if (realDtMs >= 33.0) summaryFramesOver33++;
                // Frames numbered before the first join are left out of the after-join stats, even
                // if they are recorded after the join.
                if (summaryFirstJoinFrame >= 0 && frame >= summaryFirstJoinFrame)
                {
                    summaryFrameSamplesAfterJoin++;
                    if (realDtMs > summaryMaxRealDtAfterJoinMs) { summaryMaxRealDtAfterJoinMs = realDtMs; summaryMaxRealDtAfterJoinFrame = frame; }
                    if (realDtMs >= 16.0) summaryFramesOver16AfterJoin++;
                    if (realDtMs >= 33.0) summaryFramesOver33AfterJoin++;
                }
            }
        }

        /// <summary>
        /// Clears every counter, including the join markers, then re-baselines memory at the
        /// current values.
        /// </summary>
        public static void ResetSummary()
        {
            lock (SummarySync)
            {
                summaryFrameSamples = 0;
                summaryMaxRealDtMs = 0;
                summaryMaxRealDtFrame = 0;
                summaryFramesOver16 = 0;
                summaryFramesOver33 = 0;
                summaryMaxRealDtAfterJoinMs = 0;
                summaryMaxRealDtAfterJoinFrame = 0;
                summaryFramesOver16AfterJoin = 0;
                summaryFramesOver33AfterJoin = 0;
                summaryFrameSamplesAfterJoin = 0;
                summaryFirstJoinFrame = -1;
                summaryLastJoinFrame = -1;
                summaryJoinCount = 0;
                summaryMaxUpdateWorkMs = 0;
                summaryMaxRenderMs = 0;
                summaryMaxScenarioUpdateWorkMs = 0;
                summaryMaxScenarioRenderMs = 0;
                summaryMaxPendingPackets = 0;
                summaryMaxDeferredActions = 0;
                summaryTextureUploads = 0;
                summaryTextureUploadBytes = 0;
                summaryTextureUnloads = 0;
                summaryTextureLoadFailures = 0;
                summaryTextureScanMs = 0;
                summaryTextureUploadCallMs = 0;
                summaryTextureMipmapMs = 0;
                summaryLastRuntimeSampleTicks = 0;
                summaryRuntimeWindowStarted = false;
                // Initial and final memory values are not zeroed above; this sample overwrites
                // both with current readings.
                CaptureMemorySample(true);
            }
        }

        /// <summary>
        /// Starts an explicit metric window. This prevents bootstrap work from
        /// being counted as player-scenario upload or peak-update cost.
        /// </summary>
        public static void BeginRuntimeWindow()
        {
            // Frame-time, join and overall update and render maxima survive; only the
            // scenario-scoped figures start again from here.
            lock (SummarySync)
            {
                summaryRuntimeWindowStarted = true;
                summaryMaxScenarioUpdateWorkMs = 0;
                summaryMaxScenarioRenderMs = 0;
                summaryMaxPendingPackets = 0;
                summaryMaxDeferredActions = 0;
                summaryInitialPrivateBytes = 0;
                summaryInitialWorkingSetBytes = 0;
                summaryInitialManagedBytes = 0;
                summaryInitialGen2Collections = 0;
                summaryMaxPrivateBytes = 0;
                summaryMaxWorkingSetBytes = 0;
                summaryMaxManagedBytes = 0;
                summaryTextureUploads = 0;
                summaryTextureUploadBytes = 0;
                summaryTextureUnloads = 0;
                summaryTextureLoadFailures = 0;
                summaryTextureScanMs = 0;
                summaryTextureUploadCallMs = 0;
                summaryTextureMipmapMs = 0;
                // With the peaks zeroed just above, this sample makes the initial, peak and final
                // memory values all equal the current reading.
                CaptureMemorySample(true);
            }
        }

        /// <summary>
        /// Records one update pass: the overall maximum always updates, while the scenario maximum
        /// updates only inside a runtime window.
        /// </summary>
        public static void RecordUpdateWork(double updateMs, int pendingPackets, int deferredActions)
        {
            lock (SummarySync)
            {
                if (updateMs > summaryMaxUpdateWorkMs) summaryMaxUpdateWorkMs = updateMs;
                if (summaryRuntimeWindowStarted && updateMs > summaryMaxScenarioUpdateWorkMs) summaryMaxScenarioUpdateWorkMs = updateMs;
                if (pendingPackets > summaryMaxPendingPackets) summaryMaxPendingPackets = pendingPackets;
                if (deferredActions > summaryMaxDeferredActions) summaryMaxDeferredActions = deferredActions;
                long now = DateTime.UtcNow.Ticks;
                // Memory sampling is throttled to about once per second of wall-clock time; at a
                // 16 ms update rate, that is roughly every 63rd call.
                if (summaryLastRuntimeSampleTicks == 0 || now - summaryLastRuntimeSampleTicks >= TimeSpan.TicksPerSecond)
                {
                    summaryLastRuntimeSampleTicks = now;
                    CaptureMemorySample(false);
                }
            }
        }

        /// <summary>
        /// Keeps render-time maxima the same way RecordUpdateWork keeps update maxima, and adds the
        /// texture figures of each call into running totals.
        /// </summary>
        public static void RecordRender(double renderMs, long textureUploads, long textureUploadBytes,
            double textureScanMs, double textureUploadCallMs, double textureMipmapMs,
            long textureUnloads = 0, long textureLoadFailures = 0)
        {
            lock (SummarySync)
            {
                if (renderMs > summaryMaxRenderMs) summaryMaxRenderMs = renderMs;
                if (summaryRuntimeWindowStarted && renderMs > summaryMaxScenarioRenderMs) summaryMaxScenarioRenderMs = renderMs;
                // Negative inputs are clamped to zero, so the totals can never decrease.
                summaryTextureUploads += Math.Max(0, textureUploads);
                summaryTextureUploadBytes += Math.Max(0, textureUploadBytes);
                summaryTextureUnloads += Math.Max(0, textureUnloads);
                summaryTextureLoadFailures += Math.Max(0, textureLoadFailures);
                summaryTextureScanMs += Math.Max(0, textureScanMs);
                summaryTextureUploadCallMs += Math.Max(0, textureUploadCallMs);
                summaryTextureMipmapMs += Math.Max(0, textureMipmapMs);
            }
        }

        /// <summary>
        /// Each caller in this class holds SummarySync when it calls this, so the fields written
        /// here are not updated concurrently.
        /// </summary>
        private static void CaptureMemorySample(bool initialize)
        {
            try
            {
                long privateBytes;
                long workingSet;
                using (Process process = Process.GetCurrentProcess())
                {
                    privateBytes = process.PrivateMemorySize64;
                    workingSet = process.WorkingSet64;
                }
                long managedBytes = GC.GetTotalMemory(false);
                int gen2 = GC.CollectionCount(2);
                // Initialize forces a new baseline; otherwise a baseline is taken only while the
                // private-bytes baseline is still zero.
                if (initialize || summaryInitialPrivateBytes == 0)
                {
                    summaryInitialPrivateBytes = privateBytes;
                    summaryInitialWorkingSetBytes = workingSet;
                    summaryInitialManagedBytes = managedBytes;
                    summaryInitialGen2Collections = gen2;
                }
                // Final values are overwritten on every sample, while the peak values only ever
                // grow.
                summaryFinalPrivateBytes = privateBytes;
                summaryFinalWorkingSetBytes = workingSet;
                summaryFinalManagedBytes = managedBytes;
                summaryFinalGen2Collections = gen2;
                summaryMaxPrivateBytes = Math.Max(summaryMaxPrivateBytes, privateBytes);
                summaryMaxWorkingSetBytes = Math.Max(summaryMaxWorkingSetBytes, workingSet);
                summaryMaxManagedBytes = Math.Max(summaryMaxManagedBytes, managedBytes);
            }
            catch
            {
                // Diagnostics must never affect gameplay.
            }
        }

        /// <summary>
        /// The first join frame stays fixed until ResetSummary; the last join frame and the count
        /// change on every call.
        /// </summary>
        public static void RecordJoinFrame(long frame)
        {
            lock (SummarySync)
            {
                summaryJoinCount++;
                if (summaryFirstJoinFrame < 0) summaryFirstJoinFrame = frame;
                summaryLastJoinFrame = frame;
            }
        }

        /// <summary>
        /// Takes a fresh memory sample, then builds the JSON under the lock; the growth figures are
        /// final minus initial, so a private size going from 100 MB to 140 MB reports 40 MB.
        /// </summary>
        public static void WriteSummary(string path)
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            string content;
            lock (SummarySync)
            {
                CaptureMemorySample(false);
                StringBuilder sb = new StringBuilder();
                sb.Append("{\n");
                sb.Append("  \"frameSamples\": ").Append(summaryFrameSamples).Append(",\n");
                sb.Append("  \"maxRealDtMs\": ").Append(summaryMaxRealDtMs.ToString("F2", inv)).Append(",\n");
                sb.Append("  \"maxRealDtFrame\": ").Append(summaryMaxRealDtFrame).Append(",\n");
                sb.Append("  \"framesOver16ms\": ").Append(summaryFramesOver16).Append(",\n");
                sb.Append("  \"framesOver33ms\": ").Append(summaryFramesOver33).Append(",\n");
                sb.Append("  \"joinCount\": ").Append(summaryJoinCount).Append(",\n");
                sb.Append("  \"firstJoinFrame\": ").Append(summaryFirstJoinFrame).Append(",\n");
                sb.Append("  \"lastJoinFrame\": ").Append(summaryLastJoinFrame).Append(",\n");
                sb.Append("  \"maxRealDtAfterJoinMs\": ").Append(summaryMaxRealDtAfterJoinMs.ToString("F2", inv)).Append(",\n");
                sb.Append("  \"maxRealDtAfterJoinFrame\": ").Append(summaryMaxRealDtAfterJoinFrame).Append(",\n");
                sb.Append("  \"framesOver16msAfterJoin\": ").Append(summaryFramesOver16AfterJoin).Append(",\n");
                sb.Append("  \"framesOver33msAfterJoin\": ").Append(summaryFramesOver33AfterJoin).Append(",\n");
                sb.Append("  \"frameSamplesAfterJoin\": ").Append(summaryFrameSamplesAfterJoin).Append(",\n");
                sb.Append("  \"maxUpdateWorkMs\": ").Append(summaryMaxUpdateWorkMs.ToString("F2", inv)).Append(",\n");
                sb.Append("  \"maxRenderMs\": ").Append(summaryMaxRenderMs.ToString("F2", inv)).Append(",\n");
                sb.Append("  \"maxScenarioUpdateWorkMs\": ").Append(summaryMaxScenarioUpdateWorkMs.ToString("F2", inv)).Append(",\n");
                sb.Append("  \"maxScenarioRenderMs\": ").Append(summaryMaxScenarioRenderMs.ToString("F2", inv)).Append(",\n");
                sb.Append("  \"maxPendingPackets\": ").Append(summaryMaxPendingPackets).Append(",\n");
                sb.Append("  \"maxDeferredActions\": ").Append(summaryMaxDeferredActions).Append(",\n");
                sb.Append("  \"initialPrivateBytes\": ").Append(summaryInitialPrivateBytes).Append(",\n");
                sb.Append("  \"maxPrivateBytes\": ").Append(summaryMaxPrivateBytes).Append(",\n");
                sb.Append("  \"finalPrivateBytes\": ").Append(summaryFinalPrivateBytes).Append(",\n");
                sb.Append("  \"privateGrowthBytes\": ").Append(summaryFinalPrivateBytes - summaryInitialPrivateBytes).Append(",\n");
                sb.Append("  \"maxPrivateGrowthBytes\": ").Append(summaryMaxPrivateBytes - summaryInitialPrivateBytes).Append(",\n");
                sb.Append("  \"initialWorkingSetBytes\": ").Append(summaryInitialWorkingSetBytes).Append(",\n");
                sb.Append("  \"maxWorkingSetBytes\": ").Append(summaryMaxWorkingSetBytes).Append(",\n");
                sb.Append("  \"finalWorkingSetBytes\": ").Append(summaryFinalWorkingSetBytes).Append(",\n");
                sb.Append("  \"workingSetGrowthBytes\": ").Append(summaryFinalWorkingSetBytes - summaryInitialWorkingSetBytes).Append(",\n");
                sb.Append("  \"initialManagedBytes\": ").Append(summaryInitialManagedBytes).Append(",\n");
                sb.Append("  \"maxManagedBytes\": ").Append(summaryMaxManagedBytes).Append(",\n");
                sb.Append("  \"finalManagedBytes\": ").Append(summaryFinalManagedBytes).Append(",\n");
                sb.Append("  \"managedGrowthBytes\": ").Append(summaryFinalManagedBytes - summaryInitialManagedBytes).Append(",\n");
                sb.Append("  \"gen2Collections\": ").Append(summaryFinalGen2Collections - summaryInitialGen2Collections).Append(",\n");
                sb.Append("  \"textureUploads\": ").Append(summaryTextureUploads).Append(",\n");
                sb.Append("  \"textureUploadBytes\": ").Append(summaryTextureUploadBytes).Append(",\n");
                sb.Append("  \"textureUnloads\": ").Append(summaryTextureUnloads).Append(",\n");
                sb.Append("  \"textureLoadFailures\": ").Append(summaryTextureLoadFailures).Append(",\n");
                sb.Append("  \"textureTransparencyScanMs\": ").Append(summaryTextureScanMs.ToString("F2", inv)).Append(",\n");
                sb.Append("  \"textureUploadCallMs\": ").Append(summaryTextureUploadCallMs.ToString("F2", inv)).Append(",\n");
                sb.Append("  \"textureMipmapMs\": ").Append(summaryTextureMipmapMs.ToString("F2", inv)).Append("\n");
                sb.Append("}\n");
                content = sb.ToString();
            }
            // File.WriteAllText replaces any existing file, and runs outside the lock; an I/O
            // exception from it propagates to the caller.
            System.IO.File.WriteAllText(path, content);
            // The digest goes through WriteAlways, so it is dropped when logging is disabled or no
            // sink is set, even though the file was written.
            WriteAlways("hitch summary: maxRealDt=" + summaryMaxRealDtMs.ToString("F1", inv) +
                        "ms (frame " + summaryMaxRealDtFrame + "), afterJoinMax=" + summaryMaxRealDtAfterJoinMs.ToString("F1", inv) +
                        "ms over33AfterJoin=" + summaryFramesOver33AfterJoin + " joins=" + summaryJoinCount);
        }

        /// <summary>
        /// Behaves exactly like WriteAlways: it drops the message when disabled or without a sink,
        /// and otherwise adds the thread prefix.
        /// </summary>
        public static void Write(string message)
        {
            if (!Enabled) return;
            if (WriteLine == null) return;
            WriteRaw(FormatThreadPrefix() + message);
        }

        public static void WriteAlways(string message)
        {
            if (!Enabled) return;
            if (WriteLine == null) return;
            WriteRaw(FormatThreadPrefix() + message);
        }

        /// <summary>
        /// On success, the elapsed time goes through LogDuration's thresholds; on an exception, a
        /// FAILED line with the elapsed time is logged and the exception is rethrown, with no
        /// duration line.
        /// </summary>
        public static void Measure(string label, Action action)
        {
            Stopwatch sw = Stopwatch.StartNew();
            try { action(); }
            catch (Exception ex) { sw.Stop(); WriteAlways(label + " FAILED after " + sw.Elapsed.TotalMilliseconds.ToString("F1") + "ms: " + ex.GetType().Name + " " + ex.Message); throw; }
            sw.Stop();
            LogDuration(label, sw.Elapsed.TotalMilliseconds, false);
        }

        /// <summary>
        /// Here the finally block runs on both paths, so a failing func logs a FAILED line followed
        /// by a duration line.
        /// </summary>
        public static T Measure<T>(string label, Func<T> func)
        {
            Stopwatch sw = Stopwatch.StartNew();
            try { return func(); }
            catch (Exception ex) { sw.Stop(); WriteAlways(label + " FAILED after " + sw.Elapsed.TotalMilliseconds.ToString("F1") + "ms: " + ex.GetType().Name + " " + ex.Message); throw; }
            finally { sw.Stop(); LogDuration(label, sw.Elapsed.TotalMilliseconds, false); }
        }

        /// <summary>
        /// With the default thresholds, 3 ms is skipped, 8 ms logs "ok label 8.0ms" and 20 ms logs
        /// "SLOW label 20.0ms".
        /// </summary>
        public static void LogDuration(string label, double elapsedMs, bool always = false)
        {
            if (!Enabled) return;
            if (always || elapsedMs >= AlwaysLogThresholdMs)
            {
                string severity = elapsedMs >= WarnThresholdMs ? "SLOW" : "ok";
                WriteAlways(severity + " " + label + " " + elapsedMs.ToString("F1") + "ms");
            }
        }

        /// <summary>
        /// Produces "hitch [main] " for the registered main thread and, for example, "hitch [T7] "
        /// for managed thread 7.
        /// </summary>
        private static string FormatThreadPrefix()
        {
            int tid = Thread.CurrentThread.ManagedThreadId;
            string label = tid == MainThreadId ? "main" : ("T" + tid);
            return "hitch [" + label + "] ";
        }

        /// <summary>
        /// Any exception the sink throws is swallowed, so logging cannot break the caller.
        /// </summary>
        private static void WriteRaw(string line)
        {
            lock (Sync)
            {
                try { WriteLine(line); } catch { }
            }
        }
    }
}
