using System.Collections.Generic;

namespace Multiplayer.Data
{
    public enum PendingSpawnState : byte
    {
        Pending,
        Checking,
        Waiting,
        Committing,
        Committed,
        Failed,
        Dropped,
        Cancelled
    }

    /// <summary>What the server knows, at one moment, for judging its waiting spawns.</summary>
    public class PendingSpawnWorld
    {
        public string RouteFingerprint;
        /// <summary>The trains the server's own game can load, or null while none has said.</summary>
        public List<string> Catalogue;
        public string WhyNoCatalogue;
        public HashSet<int> WaitingPlayers;
    }
}
