/*
 * Converts a player's location, cab and section state to a byte payload and back, picks the cab to
 * drive after a coupling, and builds the refusal and log wording for cab changes. Encode writes
 * every field in one fixed order and Decode reads them back in that same order, so any field
 * added, moved or removed must change both together. Decode accepts shorter payloads: it stops
 * after the section lock fields when nothing follows, and a few keys fall back to -1 when the
 * bytes run out.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Multiplayer.Data.Binary;
namespace Multiplayer.Data
{
    /// <summary>Serialises player location and cab changes.</summary>
    public static class PlayerLocations
    {
        /// <summary>
        /// Encode writes at most this many cabs, and Decode treats a larger count as zero cabs.
        /// </summary>
        public const int MaximumCabs = 64;
        /// <summary>
        /// Clip cuts every string to this many characters before it is written.
        /// </summary>
        public const int MaximumText = 400;

        // The reasons a request is refused.
        public const string TransferUnderWay =
            "A cab transfer is already under way on this train: wait for it to finish.";
        public const string NoPlayerTrain =
            "Select Operating Cab is for a player's train: that train is not one here, or its player's game has not reported it.";
        public const string NoCabsReported =
            "The train's game has not reported its cabs: it is too old to change them, or has not reported yet.";

        public static void Write(PayloadWriter w, PlayerLocationData d)
        {
            // The whole encoding goes out as a single bytes field, so Read can take it back in one
            // piece with r.Bytes.
            w.Bytes(Encode(d));
        }

        public static byte[] Encode(PlayerLocationData d)
        {
            // Null data encodes as null, and Decode turns null back into null, so the two stay
            // symmetric.
            if (d == null) return null;
            var w = new PayloadWriter();
            w.Int(d.PlayerCarKey);
            w.Int(d.ActiveCabKey);
            w.Bool(d.ActiveCabFacesDown);
            // Null cabs are dropped and only the first 64 are kept, so the count written next
            // always matches the entries that follow it.
            List<PlayerLocationCab> cabs = (d.Cabs ?? new List<PlayerLocationCab>()).Where(c => c != null).Take(MaximumCabs).ToList();
            w.UInt((uint)cabs.Count);
            foreach (PlayerLocationCab cab in cabs)
            {
                w.Int(cab.CarKey);
                // The flags are packed as bit 1 = FacesDown, bit 2 = Leading and bit 4 = Active; a
                // leading cab facing down that is not active gives 1|2 = 3. Decode unpacks the
                // same bits.
                w.Byte((byte)((cab.FacesDown ? 1 : 0) | (cab.Leading ? 2 : 0) | (cab.Active ? 4 : 0)));
            }
            // Enums go out as single bytes, and Decode clamps any value above the highest known
            // member.
            w.Byte((byte)d.Transfer);
            w.Int(d.TransferSerial);
            w.Byte((byte)d.TransferTrigger);
            w.Int(d.TransferCarKey);
            w.String(Clip(d.TransferBy));
            w.Long(d.TransferUnixMs);
            w.String(Clip(d.TransferReason));
            w.String(Clip(d.Panel));
            w.String(Clip(d.Plugin));
            w.Byte((byte)d.Section);
            w.Byte((byte)d.SectionLock);
            w.Int(d.OtherSectionId);
            w.String(Clip(d.SectionLockBy));
            w.Long(d.SectionLockUnixMs);
            // Everything from here on is the tail that Decode reads only when bytes remain after
            // SectionLockUnixMs; moving a field across that boundary would break payloads that end
            // there.
            w.Int(d.TransferSectionId);
            w.String(Clip(d.PreviousSectionName));
            w.String(Clip(d.PreviousSectionModel));
            // The cars are followed by their scopes, and Decode reads them in the same order, Read
            // first and then ReadScopes.
            ConsistCars.Write(w, d.PreviousSectionCars);
            ConsistCars.WriteScopes(w, d.PreviousSectionCars);
            w.Byte((byte)d.PreviousSectionController);
            w.String(Clip(d.PreviousSectionControllerName));
            w.Bool(d.PreviousSectionLeftByTransfer);
            w.Long(d.PreviousSectionUnixMs);
            w.String(Clip(d.SectionLockAssignedBy));
            w.Long(d.OverrideExpiresUnixMs);
            w.String(Clip(d.SectionSwitching));
            return w.ToArray();
        }

        public static PlayerLocationData Read(PayloadReader r)
        {
            return Decode(r.Bytes());
        }

        public static PlayerLocationData Decode(byte[] bytes)
        {
            if (bytes == null) return null;
            var r = new PayloadReader(bytes);
            var d = new PlayerLocationData();
            // An empty payload yields default data, with every key at -1 and every string empty.
            if (!r.HasMore) return d; // declared and empty
            d.PlayerCarKey = r.Int();
            // A payload that ends after PlayerCarKey leaves ActiveCabKey at -1.
            d.ActiveCabKey = r.HasMore ? r.Int() : -1;
            d.ActiveCabFacesDown = r.Bool();
            uint count = r.UInt();
            // A count above 64 reads no cabs at all, and the loop also stops early once the bytes
            // run out.
            if (count > MaximumCabs) count = 0; // an absurd count is taken as corruption, not trusted
            for (uint n = 0; n < count && r.HasMore; n++)
            {
                int car = r.Int();
                byte flags = r.Byte();
                d.Cabs.Add(new PlayerLocationCab { CarKey = car, FacesDown = (flags & 1) != 0, Leading = (flags & 2) != 0, Active = (flags & 4) != 0 });
            }
            // Math.Min maps any byte beyond Resyncing to Resyncing, so an unknown state never
            // becomes an out-of-range enum value.
            d.Transfer = (CabTransferState)Math.Min(r.Byte(), (byte)CabTransferState.Resyncing);
            d.TransferSerial = r.Int();
            d.TransferTrigger = (CabTransferTrigger)Math.Min(r.Byte(), (byte)CabTransferTrigger.Change);
            d.TransferCarKey = r.HasMore ? r.Int() : -1;
            d.TransferBy = r.String() ?? string.Empty;
            d.TransferUnixMs = r.Long();
            d.TransferReason = r.String() ?? string.Empty;
            d.Panel = r.String() ?? string.Empty;
            d.Plugin = r.String() ?? string.Empty;
            d.Section = (PlayerSection)Math.Min(r.Byte(), (byte)PlayerSection.Rear);
            d.SectionLock = (SectionLockState)Math.Min(r.Byte(), (byte)SectionLockState.LockedByAiTfo);
            d.OtherSectionId = r.HasMore ? r.Int() : -1;
            d.SectionLockBy = r.String() ?? string.Empty;
            d.SectionLockUnixMs = r.Long();
            // A payload that ends here leaves TransferSectionId at -1, the previous-section
            // strings empty and PreviousSectionCars null.
            if (!r.HasMore) return d;
            d.TransferSectionId = r.Int();
            d.PreviousSectionName = r.String() ?? string.Empty;
            d.PreviousSectionModel = r.String() ?? string.Empty;
            d.PreviousSectionCars = ConsistCars.ReadScopes(r, ConsistCars.Read(r));
            d.PreviousSectionController = (SectionController)Math.Min(r.Byte(), (byte)SectionController.Player);
            d.PreviousSectionControllerName = r.String() ?? string.Empty;
            d.PreviousSectionLeftByTransfer = r.Bool();
            d.PreviousSectionUnixMs = r.Long();
            d.SectionLockAssignedBy = r.String() ?? string.Empty;
            d.OverrideExpiresUnixMs = r.Long();
            d.SectionSwitching = r.String() ?? string.Empty;
            return d;
        }

        private static string Clip(string text)
        {
            // Null turns into an empty string, so the other side reads an empty string rather than
            // null.
            if (string.IsNullOrEmpty(text)) return string.Empty;
            return text.Length <= MaximumText ? text : text.Substring(0, MaximumText);
        }

        /// <summary>The cab to stand on once the player has coupled or uncoupled: the cab the
        /// dispatcher's selection names if it is at an end of the train, else the cab leading the way
        /// the train ran, else the cab the player was sitting in. -1 while none applies, with the
        /// reason to record.</summary>
        public static int PostCouplingCab(IList<PlayerLocationCab> cabs, bool runsDown, int ownCabKey, int selectedKey, out string why)
        {
            // With a selection, only that cab can win: if it is missing or not Leading, the method
            // returns -1 instead of falling back to the automatic choices.
            List<PlayerLocationCab> all = (cabs ?? new List<PlayerLocationCab>()).Where(c => c != null).ToList();
            if (selectedKey >= 0)
            {
                PlayerLocationCab selected = all.FirstOrDefault(c => c.CarKey == selectedKey);
                if (selected != null && selected.Leading)
                {
                    why = "the dispatcher's selected cab";
                    return selected.CarKey;
                }
                why = selected == null ? "the dispatcher's selected car has no cab in the combined train" : "the dispatcher's selected cab is not at an end of the combined train";
                return -1;
            }
            // The first Leading cab facing the way the train ran wins. With runsDown true and cabs
            // [A leading up, B leading down], the result is B.
            PlayerLocationCab lead = all.FirstOrDefault(c => c.Leading && c.FacesDown == runsDown);
            if (lead != null)
            {
                why = "Automatic: the cab leading " + (runsDown ? "down" : "up") + " the line, the way the train ran";
                return lead.CarKey;
            }
            // The player's own cab key is returned as given, without checking it against the cab
            // list.
            if (ownCabKey >= 0)
            {
                why = "Automatic: no cab leads " + (runsDown ? "down" : "up") + " the line; the player's own";
                return ownCabKey;
            }
            why = "Automatic: the combined train has no cab to drive from";
            return -1;
        }

        /// <summary>One cab's car as the logs and the client window name it.</summary>
        public static string CabWords(string carNumber, string model, bool facesDown)
        {
            // A missing car number becomes "the car" and a missing model becomes "its own type".
            string car = string.IsNullOrEmpty(carNumber) ? "the car" : "car " + carNumber;
            return car + " (" + (string.IsNullOrEmpty(model) ? "its own type" : model) + ", looking " + (facesDown ? "down" : "up") + " the train)";
        }

        /// <summary>"Car A" for the error lines, with a fallback for a car not reported.</summary>
        public static string NotInTrain(string car)
        {
            return (string.IsNullOrEmpty(car) ? "That car" : "Car " + car) + " is not in the train.";
        }

        public static string NotACab(string car, string model)
        {
            return (string.IsNullOrEmpty(car) ? "That car" : "Car " + car)
                + " has no operating cab: its train's own files (" + (string.IsNullOrEmpty(model) ? "its folder" : model) + ") give it none, so it cannot be driven from.";
        }

        public static string NotLeading(string car, bool facesDown)
        {
            return (string.IsNullOrEmpty(car) ? "That cab" : "Car " + car + "'s cab")
                + " looks " + (facesDown ? "down" : "up") + " the train into the cars coupled "
                + (facesDown ? "behind" : "ahead of") + " it: the train cannot be driven from a cab that is not at its end.";
        }

        public static string Moving(double speed)
        {
            // Speed comes in m/s and is shown in km/h without a sign, so -5 m/s shows as "18.0
            // km/h".
            return "The train is moving (" + (Math.Abs(speed) * 3.6).ToString("0.0", CultureInfo.InvariantCulture) + " km/h): the cab can be changed only standing.";
        }

        public static string Stale(int asked, int now)
        {
            // asked is the train change the choice was made against and now is the current one;
            // for example, 3 and 5 produce "change 3, now 5".
            return "The train's cars have changed since the cab was chosen (change "
                + asked.ToString(CultureInfo.InvariantCulture) + ", now " + now.ToString(CultureInfo.InvariantCulture) + "): choose again.";
        }

    }
}
