/*
 * Route system for the R110A whose name, division and stripmap flag come from its constructor. Its
 * program assembly leaves the list untouched, its animated-file method returns a fixed message,
 * and every template it supplies is an empty string.
 */
using System.Collections.Generic;
using GalriRo.Models;
using RouteSystemManager.Models;

namespace RouteSystemManager
{
    public class R110A : RouteSystem
    {
        public override TrainType Name { get; set; }
        public override DivisionType Division { get; set; }
        public override bool HasStripmaps { get; set; }
        public override ConsistType ActiveConsist { get; set; }

        /// <summary>
        /// ActiveConsist is not set here, so it keeps its default value until assigned. Name is
        /// whatever TrainType the caller passes, and the inherited stripmap check switches on that
        /// value.
        /// </summary>
        public R110A(TrainType name, DivisionType division, bool hasStripmaps)
        {
            Name = name;
            Division = division;
            HasStripmaps = hasStripmaps;
        }

        public override void AssemblePrograms(List<ProgramData> programs)
        {
            foreach (var program in programs)
            {
                
            }
        }

        public override string GenerateAnimatedFile(Program program)
        {
            return "Animated file generated.";
        }

        public override void GetAnimatedTemplates(out string assemblyTemplate, out string animatedTemplate)
        {
            assemblyTemplate = "";
            animatedTemplate = "";
        }

        public override void GetB3DTemplates(out string TODStations, out string TODStationsSP, out string LEDStations)
        {
            TODStations = "";
            TODStationsSP = "";
            LEDStations = "";
        }
    }
}
