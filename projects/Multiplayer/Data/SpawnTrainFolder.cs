using System;
using System.Globalization;
using System.IO;

namespace Multiplayer.Data
{
    /// <summary>
    ///     Whether a request naming a train to put into service -- a folder of the session's train directory -- names one, and how the folder
    ///     is found.
    /// </summary>
    /// <remarks>
    ///     The name is chosen by the requesting client and came straight off the wire, so it is judged before any path is built from it.
    /// </remarks>
    public static class SpawnTrainFolder
    {
        /// <summary>The canonical form a folder is judged and answered under: its leading and trailing separators and white space dropped, nothing else done to it.</summary>
        public static string Key(string folder)
        {
            // Null and empty both give "", which Judge refuses as no train named.
            if (string.IsNullOrEmpty(folder)) return string.Empty;

            int from = 0;
            int through = folder.Length;

            while (from < folder.Length && IsEdge(folder[from])) from++;
            while (through > from && IsEdge(folder[through - 1])) through--;

            // " /Foo/ " gives "Foo". Inner separators stay, so "a/b" is later refused as a path.
            return folder.Substring(from, through - from);
        }

        private static bool IsEdge(char c)
        {
            return char.IsWhiteSpace(c) || c == '/' || c == '\\';
        }

        /// <summary>Why <paramref name="folder" /> may not be accepted as a train folder, or <c>null</c> if it may.</summary>
        public static string Refusal(string folder)
        {
            return Judge(Key(folder));
        }

        /// <summary>The key for <paramref name="folder" />, or <c>null</c> with <paramref name="refusal" /> saying why it is not accepted.</summary>
        public static string Admit(string folder, out string refusal)
        {
            string key = Key(folder);
            refusal = Judge(key);

            if (refusal != null) return null;

            return key;
        }

        /// <summary>
        ///     The path of the folder <paramref name="folder" /> names inside <paramref name="trainDirectory" />, or <c>null</c> with
        ///     <paramref name="refusal" /> saying why there is none.
        /// </summary>
        public static string PathUnder(string trainDirectory, string folder, out string key, out string refusal)
        {
            key = Admit(folder, out refusal);

            // A refused name never has a path built from it.
            if (key == null) return null;

            // Guarded: a refusal that throws is no refusal at all.
            string joined;
            try
            {
                joined = OpenBveApi.Path.CombineDirectory(trainDirectory, key);
            }
            catch (Exception)
            {
                // An exception from combining becomes a refusal below, not an escape from the
                // caller.
                joined = null;
            }

            // The real train directory is checked again here, after Judge checked the notional
            // one.
            if (joined == null || !ResolvesInside(trainDirectory, joined))
            {
                refusal = "'" + key + "' does not name a folder inside the multiplayer train directory.";
                // The key is cleared along with the path, so a caller never holds a key together
                // with a refusal.
                key = null;
                return null;
            }

            return joined;
        }

        /// <summary>
        ///     Why this key may not be accepted as a train folder.
        /// </summary>
        /// <returns><c>null</c> when nothing is wrong with the key.</returns>
        private static string Judge(string key)
        {
            // This check comes first, so an empty key gets its own reason.
            if (key.Length == 0) return "no train was named.";

            if (!PlayerName.IsAcceptable(key, 80)) return "the train folder asked for is not a name this server will write down: it is empty, longer than " + 80.ToString(CultureInfo.InvariantCulture) + " characters, or has characters in it that do not draw as themselves.";

            if (key.IndexOf('/') >= 0 || key.IndexOf('\\') >= 0) return "'" + key + "' is a path, and a train is named by one folder in the multiplayer train directory."; // raw name from the client

            // Unrepresentable is checked alongside the platform's list because
            // GetInvalidFileNameChars differs by platform. On Unix it holds only '/' and '\0'.
            if (key.IndexOfAny(Unrepresentable) >= 0 || key.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return "'" + key + "' has characters in it no folder name can have.";

            if (key.EndsWith(".", StringComparison.Ordinal)) return "'" + key + "' ends in a dot, which the game reads as a directory other than the one it spells."; // raw name from the client

            // The fixed directory makes this judgement independent of which train directory is
            // configured.
            if (!ResolvesInside(NotionalDirectory, Path.Combine(NotionalDirectory, key))) return "'" + key + "' does not name a folder inside the multiplayer train directory.";

            return null;
        }

        /// <summary>Whether <paramref name="path" /> is a folder directly inside <paramref name="directory" />.</summary>
        public static bool ResolvesInside(string directory, string path)
        {
            if (string.IsNullOrEmpty(directory) || string.IsNullOrEmpty(path)) return false;

            try
            {
                char[] separators = { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
                // Trailing separators are trimmed so "x/" and "x" compare equal.
                string root = Path.GetFullPath(directory).TrimEnd(separators);
                string full = Path.GetFullPath(path).TrimEnd(separators);
                string parent = Path.GetDirectoryName(full);

                // Only a direct child passes. A path under root/a/ has parent root/a, and the root
                // itself fails the length check.
                return parent != null && full.Length > root.Length && string.Equals(parent.TrimEnd(separators), root, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                // Any path that cannot be resolved counts as outside.
                return false;
            }
        }

        // Characters no folder name can have, and a fixed directory no client ever sees, against which a key is checked before any real
        // train directory is involved.
        private static readonly char[] Unrepresentable = new[] { ':', '*', '?', '"', '<', '>', '|' };
        /// <summary>
        /// Only path strings are built from this. Nothing in this class creates the directory.
        /// </summary>
        private static readonly string NotionalDirectory = Path.Combine(Path.GetTempPath(), "obnd-multiplayer-trains");
    }
}
