/*
 * Tracks the section index and speed limit last reported for a train, and sorts each new reading
 * into passing a signal at danger, passing it on authority, running on, or nothing. The first Look
 * after construction or Rebaseline only records its reading and returns None, so each later call
 * compares against the previous one. BackedOver and RanOn decide which way the section index
 * moved, with reverse flipping the sense. LimitTakenOver is a standalone helper.
 */
namespace Multiplayer.Data
{
    /// <summary>Watches a train's signal section and limit to tell when a signal has been passed.</summary>
    public sealed class SignalPassWatch
    {
        /// <summary>
        /// While false, the next Look takes its reading as the baseline instead of judging it.
        /// </summary>
        private bool initialized;
        /// <summary>
        /// These starting values are overwritten by the first Look before any comparison uses them.
        /// </summary>
        private int lastSectionIndex = int.MinValue;
        private double lastSectionLimit = double.PositiveInfinity;

        public int LastSectionIndex
        {
            get { return lastSectionIndex; }
        }

        /// <summary>
        /// Only the flag is cleared, so the next reading is recorded without a verdict and no
        /// comparison is made across the gap.
        /// </summary>
        public void Rebaseline()
        {
            initialized = false;
        }

        public SignalPassVerdict Look(int sectionIndex, double limit, bool reverse, bool authorised)
        {
            if (!initialized)
            {
                lastSectionIndex = sectionIndex;
                lastSectionLimit = limit;
                initialized = true;
                return SignalPassVerdict.None;
            }
            // A danger verdict needs a zero limit now, and a section change that is not backwards.
            // It also needs either a limit that has just dropped to zero or a new section. For
            // example, a limit going from 40 to 0 in the same section counts. A limit of 0 to 0 in
            // the same section does not, so standing at a red signal gives no repeat verdict.
            bool sectionChanged = sectionIndex != lastSectionIndex;
            bool atDanger = limit == 0.0
                && !BackedOver(sectionIndex, lastSectionIndex, reverse)
                && (lastSectionLimit != 0.0 || sectionChanged);
            SignalPassVerdict verdict = SignalPassVerdict.None;
            if (atDanger)
            {
                // An authorised zero limit counts as PassedOnAuthority only when the section
                // changed; an authorised drop to zero in the same section gives None.
                verdict = !authorised
                    ? SignalPassVerdict.PassedAtDanger
                    : (sectionChanged ? SignalPassVerdict.PassedOnAuthority : SignalPassVerdict.None);
            }
            else if (!authorised && RanOn(sectionIndex, lastSectionIndex, reverse))
            {
                verdict = SignalPassVerdict.RanOn;
            }
            // The baseline moves on every call, whatever the verdict, so each verdict compares
            // consecutive readings only.
            lastSectionIndex = sectionIndex;
            lastSectionLimit = limit;
            return verdict;
        }

        /// <summary>
        /// A negative index on either side never counts. Going forward, a lower index means the
        /// train moved backwards: last 5, now 4, reverse false gives true.
        /// </summary>
        public static bool BackedOver(int sectionIndex, int lastSectionIndex, bool reverse)
        {
            if (sectionIndex < 0 || lastSectionIndex < 0 || sectionIndex == lastSectionIndex) return false;
            return reverse ? sectionIndex > lastSectionIndex : sectionIndex < lastSectionIndex;
        }

        /// <summary>
        /// A zero limit is read as no limit unless the train is held. (0, false) gives +infinity,
        /// (0, true) gives 0, and (25, either) gives 25.
        /// </summary>
        public static double LimitTakenOver(double limit, bool heldForViolation)
        {
            return limit != 0.0 || heldForViolation ? limit : double.PositiveInfinity;
        }

        /// <summary>
        /// Going forward, any rise counts, even from a negative last index: last -1, now 3 gives
        /// true. Going in reverse, last must be 0 or more, and the index must fall.
        /// </summary>
        public static bool RanOn(int sectionIndex, int lastSectionIndex, bool reverse)
        {
            if (sectionIndex < 0 || sectionIndex == lastSectionIndex) return false;
            return reverse ? lastSectionIndex >= 0 && sectionIndex < lastSectionIndex : sectionIndex > lastSectionIndex;
        }
    }
}
