using System;
using System.Collections.Generic;
using System.Globalization;

namespace Multiplayer.Data
{
    /// <summary>
    /// The answer that decides whether a pending request may still be acted on, and its route's
    /// own reference.
    /// </summary>
    public static class PendingSpawns
    {
        /// <summary>
        /// Why a request can no longer be met, or <c>null</c> if it still can.
        /// </summary>
        public static string Impossibility(PendingSpawn request, PendingSpawnWorld world)
        {
            // Each test below applies only when both sides are known. A null fingerprint, player
            // list or catalogue skips its test rather than failing it.
            if (request == null)
            {
                return "there is no request.";
            }

            // A folder that cannot be anyone's train is refused outright.
            string nameless = SpawnTrainFolder.Refusal(request.TrainFolder);
            if (nameless != null)
            {
                return nameless;
            }

            if (request.RouteFingerprint != null && world.RouteFingerprint != null &&
                !string.Equals(request.RouteFingerprint, world.RouteFingerprint, StringComparison.Ordinal))
            {
                return "the route has changed since the train was asked for, so the " +
                    (request.LocationKind == SpawnLocationKind.Station ? "station" : "place") + " " +
                    "it named is not a place on this one.";
            }

            if (request.PlayerId >= 0 && world.WaitingPlayers != null && !world.WaitingPlayers.Contains(request.PlayerId))
            {
                return "the player is no longer waiting in the Queue to be launched: they have left, " +
                    "or been launched another way.";
            }

            // With no catalogue yet, nothing is dropped here, and Tick holds the request instead.
            if (world.Catalogue != null && !InCatalogue(request.TrainFolder, world.Catalogue))
            {
                return "'" + SpawnTrainFolder.Key(request.TrainFolder) + "' is not among the trains the " +
                    "server's own game can load, " +
                    (request.PlayerId >= 0
                        ? "so it cannot measure the player's train to check the place for it."
                        : "so it can never be put into service.");
            }

            return null;
        }

        /// <summary>
        /// Whether a train folder is one of those on a catalogue's list.
        /// </summary>
        public static bool InCatalogue(string trainFolder, IEnumerable<string> catalogue)
        {
            // Both sides go through the same key, with backslashes turned into slashes and case
            // ignored, so spellings that differ only in separator or case compare equal.
            string key = FolderKey(trainFolder);
            // An empty key never matches, not even an empty catalogue entry.
            if (key.Length == 0 || catalogue == null)
            {
                return false;
            }
            foreach (string listed in catalogue)
            {
                if (string.Equals(FolderKey(listed), key, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        private static string FolderKey(string folder)
        {
            return SpawnTrainFolder.Key(folder).Replace('\\', '/');
        }

        /// <summary>
        /// A fingerprint of the route file's own content — cheap to compare, and changed by any
        /// edit to it.
        /// </summary>
        /// <remarks>
        /// FNV-1a 64-bit over the UTF-16 code units, prefixed with the content's length.
        /// </remarks>
        public static string RouteFingerprint(string routeContent)
        {
            if (routeContent == null)
            {
                return null;
            }
            // FNV-1a: start from the offset basis, then for each whole 16-bit char xor it in and
            // multiply by the 64-bit prime. The multiply wraps modulo 2^64.
            ulong hash = 0xcbf29ce484222325UL;
            foreach (char c in routeContent)
            {
                hash ^= c;
                hash *= 0x100000001b3UL;
            }
            // The length prefix means two contents clash only if both hash and length match. The
            // empty string gives "0:cbf29ce484222325".
            return routeContent.Length.ToString(CultureInfo.InvariantCulture) + ":" +
                hash.ToString("x16", CultureInfo.InvariantCulture);
        }
    }
}
