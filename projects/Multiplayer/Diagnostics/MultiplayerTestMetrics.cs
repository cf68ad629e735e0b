/*
 * Emits test metrics as one JSON object per event, stamped with the event name, the hitch log's
 * current frame number and the UTC time. Each line is passed to the sink after a fixed marker
 * prefix, and it is also appended to metrics.jsonl when an artifact directory is set. Nothing
 * happens until Initialize installs a non-null sink. Field values are written as bare JSON for
 * booleans, null and common numeric types, and as quoted strings for everything else.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace Multiplayer.Diagnostics
{
    /// <summary>
    /// Opt-in structured metric stream for process-level tests. Each JSON object
    /// is written with a stdout marker and mirrored to metrics.jsonl in the artifact
    /// directory. It does nothing unless a test host explicitly initializes a writer.
    /// </summary>
    public static class MultiplayerTestMetrics
    {
        private static readonly object Sync = new object();
        private static Action<string> WriteLine;
        private static string ArtifactDir;

        /// <summary>
        /// True only while a sink is installed; passing null to Initialize turns emission off
        /// again.
        /// </summary>
        public static bool Enabled { get { return WriteLine != null; } }

        public static void Initialize(Action<string> writeLine, string artifactDir)
        {
            WriteLine = writeLine;
            ArtifactDir = artifactDir;
        }

        /// <summary>
        /// The JSON line is built outside the lock; printing and appending happen together under
        /// Sync, so the sink output and the file list events in the same order.
        /// </summary>
        public static void Emit(string eventName, params (string Key, object Value)[] fields)
        {
            if (WriteLine == null) return;
            long frame = MultiplayerHitchLog.CurrentFrame();
            string json = BuildJsonLine(eventName, frame, fields);
            lock (Sync)
            {
                WriteLine("OPENBVE_MP_TEST_METRIC: " + json);
                // With no artifact directory, only the marker line is written.
                if (string.IsNullOrEmpty(ArtifactDir)) return;
                try
                {
                    // CreateDirectory does nothing when the directory already exists, so calling
                    // it on every event is harmless; file errors are swallowed, but sink errors
                    // are not.
                    Directory.CreateDirectory(ArtifactDir);
                    File.AppendAllText(Path.Combine(ArtifactDir, "metrics.jsonl"), json + Environment.NewLine);
                }
                catch { }
            }
        }

        private static string BuildJsonLine(string eventName, long frame, (string Key, object Value)[] fields)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append('{').Append("\"event\":\"").Append(Escape(eventName)).Append("\"");
            sb.Append(",\"frame\":").Append(frame.ToString(CultureInfo.InvariantCulture));
            // The "o" round-trip format keeps full precision and the UTC marker.
            sb.Append(",\"utc\":\"").Append(DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture)).Append("\"");
            if (fields != null)
            {
                for (int i = 0; i < fields.Length; i++)
                {
                    // Keys are written in the order given, and duplicate keys are not detected.
                    sb.Append(",\"").Append(Escape(fields[i].Key)).Append("\":");
                    AppendValue(sb, fields[i].Value);
                }
            }
            sb.Append('}');
            return sb.ToString();
        }

        private static void AppendValue(StringBuilder sb, object value)
        {
            if (value == null) { sb.Append("null"); return; }
            if (value is bool) { sb.Append(((bool)value) ? "true" : "false"); return; }
            // Only these numeric types are written bare; others, such as short or uint, fall
            // through and become quoted strings, so (short)5 is written as "5".
            if (value is int || value is long || value is float || value is double || value is decimal)
            {
                sb.Append(Convert.ToString(value, CultureInfo.InvariantCulture));
                return;
            }
            sb.Append('"').Append(Escape(value.ToString())).Append('"');
        }

        private static string Escape(string raw)
        {
            // Null and empty strings both become empty; only backslash and double quote are
            // escaped.
            if (string.IsNullOrEmpty(raw)) return string.Empty;
            return raw.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }
    }
}
