/*
 * Defines the R179 consist system with three depot names, building its fleet list from three
 * ConstructFleets runs.
 */
using System.Collections.Generic;
using ConsistSystemManager.Models;
using GalriRo.Models;

namespace ConsistSystemManager
{
    public class R179 : ConsistSystem
    {
        public override TrainType Name { get; set; }

        public override DivisionType Division { get; set; }

        public override List<Fleet> Fleets { get; set; }

        public override List<string> Consists { get; set; }

        public override TrainSet ActiveSet { get; set; }


        public R179(TrainType name, DivisionType division) : base()
        {
            Name = name;
            Division = division;

            Fleets = GetFleets();
        }

        public override List<Fleet> GetFleets()
        {
            // The runs are appended in call order: 3010-3049 first, then 3050-3237, then
            // 3238-3327. The first argument goes 5, 4, 5, and reordering the calls reorders
            // Fleets.
            var fleets = new List<Fleet>();

            fleets.AddRange(ConstructFleets(5, 3010, 3049));
            fleets.AddRange(ConstructFleets(4, 3050, 3237));
            fleets.AddRange(ConstructFleets(5, 3238, 3327));

            return fleets;
        }

        public override List<string> GetConsists()
        {
            // These are literal strings rather than ConsistType descriptions, so each must match a
            // description exactly to line up with a PathHelper folder.
            return new List<string>()
            {
                "Pitkin",
                "207 St",
                "East New York"
            };
        }
    }
}
