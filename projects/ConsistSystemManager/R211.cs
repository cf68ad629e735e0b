/*
 * Defines the R211 consist system with three depot names, building its fleets from two
 * ConstructFleets runs.
 */
using System.Collections.Generic;
using ConsistSystemManager.Models;
using GalriRo.Models;

namespace ConsistSystemManager
{
    public class R211 : ConsistSystem
    {
        public override TrainType Name { get; set; }

        public override DivisionType Division { get; set; }

        public override List<Fleet> Fleets { get; set; }

        public override List<string> Consists { get; set; }

        public override TrainSet ActiveSet { get; set; }


        public R211(TrainType name, DivisionType division) : base()
        {
            Name = name;
            Division = division;

            Fleets = GetFleets();
        }

        public override List<Fleet> GetFleets()
        {
            // The runs are appended in call order: the 5001-5010 run with first argument 5, then
            // the 5011-5030 run with 4. Swapping the calls reverses which group comes first in
            // Fleets.
            var fleets = new List<Fleet>();

            fleets.AddRange(ConstructFleets(5, 5001, 5010));
            fleets.AddRange(ConstructFleets(4, 5011, 5030));

            return fleets;
        }

        public override List<string> GetConsists()
        {
            // These are literal strings, not ConsistType descriptions, so they must match
            // description text exactly to map to a consist folder.
            return new List<string>()
            {
                "Pitkin",
                "207 St",
                "Coney Island"
            };
        }
    }
}
