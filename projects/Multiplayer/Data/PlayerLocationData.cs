using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Multiplayer.Data.Binary;
namespace Multiplayer.Data
{
    /// <summary>
    /// One player's place in their train, plus the state of any cab change or section transfer, as
    /// it is sent on the wire. The keys are -1 while unset.
    /// </summary>
    public sealed class PlayerLocationData
    {
        /// <summary>The car the player is in, -1 while none.</summary>
        public int PlayerCarKey = -1;
        /// <summary>The cab the player sits in, -1 while none.</summary>
        public int ActiveCabKey = -1;
        /// <summary>Whether the seated cab looks down the line.</summary>
        public bool ActiveCabFacesDown;
        /// <summary>The cabs of the player's train.</summary>
        public List<PlayerLocationCab> Cabs = new List<PlayerLocationCab>();
        /// <summary>Where a cab change stands.</summary>
        public CabTransferState Transfer;
        /// <summary>
        /// The car a cab change is aimed at. It is -1 when none, and also when the encoded data
        /// ends before it.
        /// </summary>
        public int TransferCarKey = -1;
        public int TransferSerial;
        public string TransferBy = string.Empty;
        public CabTransferTrigger TransferTrigger;
        public long TransferUnixMs;
        public string TransferReason = string.Empty;
        public string Panel = string.Empty;
        public string Plugin = string.Empty;

        /// <summary>Which section of the train the player is in.</summary>
        public PlayerSection Section;
        /// <summary>The other section's key, -1 while none.</summary>
        public int OtherSectionId = -1;
        /// <summary>The section's lock, if any.</summary>
        public SectionLockState SectionLock;
        /// <summary>Who set the lock.</summary>
        public string SectionLockBy = string.Empty;
        public long SectionLockUnixMs;

        // A transfer of the player's section's consist: -1 / empty outside one.
        /// <summary>The key of the section the consist is to be handed to, -1 outside a transfer.</summary>
        public int TransferSectionId = -1;
        /// <summary>The player's section as it was before the transfer.</summary>
        public string PreviousSectionName = string.Empty;
        public string PreviousSectionModel = string.Empty;
        public int[] PreviousSectionCars;
        public SectionController PreviousSectionController;
        public string PreviousSectionControllerName = string.Empty;
        public bool PreviousSectionLeftByTransfer;
        public long PreviousSectionUnixMs;
        /// <summary>Who assigned the lock being overridden.</summary>
        public string SectionLockAssignedBy = string.Empty;
        /// <summary>When a dispatcher's override lapses, in Unix ms.</summary>
        public long OverrideExpiresUnixMs;
        public string SectionSwitching = string.Empty;

        /// <summary>
        /// MemberwiseClone shares the cab list and the car array with the original, so both are
        /// rebuilt here. Strings stay shared because they are immutable. Null cabs are dropped, and
        /// a null Cabs list becomes an empty one.
        /// </summary>
        public PlayerLocationData Copy()
        {
            PlayerLocationData copy = (PlayerLocationData)MemberwiseClone();
            copy.Cabs = (Cabs ?? new List<PlayerLocationCab>()).Where(c => c != null).Select(c => c.Copy()).ToList();
            copy.PreviousSectionCars = PreviousSectionCars == null ? null : (int[])PreviousSectionCars.Clone();
            return copy;
        }

        /// <summary>The cab of this train carrying a key, or null.</summary>
        public PlayerLocationCab CabOf(int carKey)
        {
            List<PlayerLocationCab> cabs = Cabs;
            return cabs == null ? null : cabs.FirstOrDefault(c => c != null && c.CarKey == carKey);
        }

        /// <summary>Whether two locations stand at the very same cab in the very same place in the change.</summary>
        public static bool SameCab(PlayerLocationData a, PlayerLocationData b)
        {
            // Two nulls count as the same cab; a null and a non-null never do.
            if (a == null || b == null) return a == null && b == null;
            // The cab list, the reasons and the times are left out of the comparison. The serial
            // tells two changes that have reached the same state apart.
            return a.ActiveCabKey == b.ActiveCabKey
                && a.ActiveCabFacesDown == b.ActiveCabFacesDown
                && a.PlayerCarKey == b.PlayerCarKey
                && a.Transfer == b.Transfer
                && a.TransferSerial == b.TransferSerial;
        }

        public override string ToString()
        {
            // Any negative key prints as "none", not just -1.
            return "player car " + (PlayerCarKey < 0 ? "none" : ConsistCars.DescribeKey(PlayerCarKey))
                + ", cab " + (ActiveCabKey < 0 ? "none" : ConsistCars.DescribeKey(ActiveCabKey))
                + (ActiveCabFacesDown ? " (down)" : " (up)")
                + ", cabs [" + string.Join(", ", (Cabs ?? new List<PlayerLocationCab>()).Select(c => c == null ? null : c.ToString())) + "]"
                + ", transfer " + Transfer + " #" + TransferSerial.ToString(CultureInfo.InvariantCulture)
                + (string.IsNullOrEmpty(TransferReason) ? string.Empty : ": " + TransferReason);
        }
    }
}
