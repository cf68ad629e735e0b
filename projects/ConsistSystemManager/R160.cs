/*
 * Defines the R160 consist system with three depot names, building its fleet list from three
 * ConstructFleets runs.
 */
using System.Collections.Generic;
using ConsistSystemManager.Models;
using GalriRo.Models;

namespace ConsistSystemManager
{
    public class R160 : ConsistSystem
    {
        public override TrainType Name { get; set; }

        public override DivisionType Division { get; set; }

        public override List<Fleet> Fleets { get; set; }

        public override List<string> Consists { get; set; }

        public override TrainSet ActiveSet { get; set; }


        public R160(TrainType name, DivisionType division) : base()
        {
            Name = name;
            Division = division;

            Fleets = GetFleets();
        }

        public override List<Fleet> GetFleets()
        {
            // The runs are appended in call order, so Fleets holds the 8313-8652 group first, then
            // 8653-9942, then 9943-9974. The first argument alternates 4, 5, 4 across the runs,
            // and reordering the calls reorders the list.
            var fleets = new List<Fleet>();

            fleets.AddRange(ConstructFleets(4, 8313, 8652));
            fleets.AddRange(ConstructFleets(5, 8653, 9942));
            fleets.AddRange(ConstructFleets(4, 9943, 9974));

            return fleets;
        }

        public override List<string> GetConsists()
        {
            // These are plain strings, not ConsistType descriptions as in R142A and R188, so
            // folder lookups depend on the text matching exactly.
            return new List<string>()
            {
                "East New York",
                "Canarsie",
                "Jamaica"
            };
        }
    }
}
