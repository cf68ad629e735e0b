using System;
using System.Collections.Generic;
using System.IO;

namespace OpenBve.UserInterface {

    /// <summary>
    /// The content directories a multiplayer session holds locked, so their files cannot
    /// change under the session.
    /// </summary>
    internal static class MultiplayerContentSync {

        private static readonly List<FileStream> _locks = new List<FileStream>();

        /// <summary>Lets go of every content directory lock the session holds.</summary>
        internal static void UnlockContentDirectories(Action<string> log) {
            FileStream[] held;
            lock (_locks) {
                held = _locks.ToArray();
                _locks.Clear();
            }
            foreach (FileStream stream in held) {
                try {
                    stream.Dispose();
                } catch (IOException ex) {
                    log?.Invoke("could not unlock " + stream.Name + ": " + ex.Message);
                }
            }
            if (held.Length != 0) {
                log?.Invoke("unlocked " + held.Length + " content director" + (held.Length == 1 ? "y" : "ies"));
            }
        }
    }
}
