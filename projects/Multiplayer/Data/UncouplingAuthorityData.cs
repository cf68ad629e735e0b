using System.Collections.Generic;

namespace Multiplayer.Data
{
    /// <summary>Uncoupling authority for one train and its last deliberate restriction setting.</summary>
    public class UncouplingTrainAuthorityData
    {
        public string UserName = string.Empty;
        public int TrainId = -1;
        public bool AllowUncouple;
        public string AllowBy = string.Empty;
        public long AllowUnixMs;
        /// <summary>
        /// True by default, so a train with no stored row may uncouple.
        /// </summary>
        public bool FeatureEnabled = true;
        public string FeatureBy = string.Empty;
        public long FeatureUnixMs;
    }

    /// <summary>The server's authoritative restrictions together with every known per-train grant.</summary>
    public class UncouplingAuthorityData
    {
        /// <summary>
        /// The session starts restricted until someone turns the restriction off.
        /// </summary>
        public bool Restricted = true;
        public string RestrictedBy = string.Empty;
        public long RestrictedUnixMs;
        public UncouplingAuthorityRole RestrictedByRole;
        public long SessionUnixMs;
        public List<UncouplingTrainAuthorityData> Trains = new List<UncouplingTrainAuthorityData>();
    }
}
