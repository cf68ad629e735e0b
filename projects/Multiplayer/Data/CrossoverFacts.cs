using System.Collections.Generic;

namespace Multiplayer.Data {
    /// <summary>The facts a crossover entry judgment is given: the trains and signal records
    /// placed on the line.</summary>
    public sealed class CrossoverFacts {
        /// <summary>The part of the line this evidence speaks for, or null when it speaks for all
        /// of it.</summary>
        public SpawnFootprint Area;

        /// <summary>False when the evidence behind these facts might be out of date.</summary>
        public bool Confirmed = true;
        /// <summary>The trains placed on the line.</summary>
        public List<SpawnOccupant> Occupants = new List<SpawnOccupant>();
        /// <summary>
        /// The sections placed on the line. Like the other lists, it starts empty rather than null,
        /// so readers can iterate it without a check.
        /// </summary>
        public List<SpawnSection> Sections = new List<SpawnSection>();
        /// <summary>The signals whose facts are known.</summary>
        public List<CrossoverSignal> Signals = new List<CrossoverSignal>();
        /// <summary>Named signals the server has not heard of.</summary>
        public List<CrossoverUnheard> Unheard = new List<CrossoverUnheard>();
        /// <summary>Where the line is protected from, or NaN when that is not known.</summary>
        public double ProtectedFrom = double.NaN;
    }

    /// <summary>The answer an entry judgment gives.</summary>
    public struct CrossoverVerdict {
        public CrossoverHoldCause Cause;
        public string Reason;
        public string Measured;
        public bool BeforeTrigger;
        /// <summary>
        /// Clear depends on Cause alone, so a verdict carrying a Reason or Measured text still
        /// reads as clear when Cause is None.
        /// </summary>
        public bool Clear { get { return Cause == CrossoverHoldCause.None; } }
    }
}
