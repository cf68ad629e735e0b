/*
 * Abstract base for a train's route system. Subclasses supply the train type, division, stripmap
 * flag and active consist, and implement program assembly and animated-file generation. The base
 * supplies empty-string template defaults, a stripmap rule table keyed by division and train type,
 * and Initialize, which opens the program manager window.
 */
using System.Collections.Generic;
using GalriRo.Helpers;
using GalriRo.Models;
using RouteSystemManager.Forms;
using RouteSystemManager.Models;

namespace RouteSystemManager
{
    public abstract class RouteSystem
    {
        public abstract TrainType Name { get; set; }
        public abstract DivisionType Division { get; set; }
        public abstract bool HasStripmaps { get; set; }
        public abstract ConsistType ActiveConsist { get; set; }

        public abstract void AssemblePrograms(List<ProgramData> programs);
        public abstract string GenerateAnimatedFile(Program program);
        public abstract void GetAnimatedTemplates(out string assemblyTemplate, out string animatedTemplate);
        /// <summary>
        /// The two GetB3DTemplates overloads differ only by the extra ExtLEDStations output.
        /// Callers pick one by argument count, and subclasses may override either independently.
        /// </summary>
        public virtual void GetB3DTemplates(out string TODStations, out string TODStationsSP, out string LEDStations)
        {
            TODStations = "";
            TODStationsSP = "";
            LEDStations = "";
        }
        public virtual void GetB3DTemplates(out string TODStations, out string TODStationsSP, out string LEDStations, out string ExtLEDStations)
        {
            TODStations = "";
            TODStationsSP = "";
            LEDStations = "";
            ExtLEDStations = "";
        }
        public virtual void GetB3DTemplatesB(out string LEDStationsB, out string ExtLEDStationsB)
        {
            LEDStationsB = "";
            ExtLEDStationsB = "";
        }

        // Stripmap validation logic
        public virtual bool ValidateStripmapAssignments(Program program)
        {
            if (this == null)
                return false;

            if (program == null || string.IsNullOrWhiteSpace(program.Consist.ToString()))
                return false;

            // Systems without stripmaps reject every program before the rule table is consulted.
            if (!this.HasStripmaps)
                return false; // No stripmaps needed for this system

            // Only the listed division and train pairs accept anything, and each case requires
            // both the program's consist and its line to match. Example: an R68 in Division A
            // accepts Peak on Lexington_6_Express and OffPeak on Concourse, but Peak on
            // Fourth_Avenue falls through to false.
            if (this.Division == DivisionType.A)
            {
                switch (this.Name)
                {
                    case TrainType.R62A:
                        return program.Consist == ConsistType.OffPeak && program.Line == LineType.Fourth_Avenue;

                    case TrainType.R68:
                    case TrainType.R68A:

                        return (program.Consist == ConsistType.Peak && program.Line == LineType.Lexington_6_Express) ||
                               (program.Consist == ConsistType.OffPeak && (program.Line == LineType.Fourth_Avenue || program.Line == LineType.Concourse));

                    case TrainType.R142:
                        return program.Consist == ConsistType.R188 && program.Line == LineType.Seven;

                    default:
                        return false;
                }
            }
            else if (this.Division == DivisionType.B)
            {
                switch (this.Name)
                {
                    case TrainType.R40:
                        return program.Consist == ConsistType.Overnight_Peak && program.Line == LineType.West_End_Peak;

                    case TrainType.R160:
                        return program.Consist == ConsistType.B && (program.Line == LineType.Nassau || program.Line == LineType.L || program.Line == LineType.Williamsburg_Bridge);

                    default:
                        return false;
                }
            }

            // Any other division value also yields false.
            return false;
        }

        public virtual void Initialize()
        {
            // Show is non-modal, so Initialize returns at once while the form stays open, and each
            // call creates a new window.
            ProgramManagerForm programManagerForm = new ProgramManagerForm();
            programManagerForm.Show();
        }
    }
}
