/*
 * Defines the R143 consist system, whose fleets come from a single base-class ConstructFleets
 * call. Its consist list is a literal string rather than a ConsistType description, so it matches
 * PathHelper's folder names only if that text equals the description.
 */
using System.Collections.Generic;
using ConsistSystemManager.Models;
using GalriRo.Models;

namespace ConsistSystemManager
{
    public class R143 : ConsistSystem
    {
        public override TrainType Name { get; set; }

        public override DivisionType Division { get; set; }

        public override List<Fleet> Fleets { get; set; }

        public override List<string> Consists { get; set; }

        public override TrainSet ActiveSet { get; set; }


        public R143(TrainType name, DivisionType division) : base()
        {
            Name = name;
            Division = division;

            Fleets = GetFleets();
        }

        public override List<Fleet> GetFleets()
        {
            return ConstructFleets(4, 8101, 8312);
        }

        public override List<string> GetConsists()
        {
            return new List<string>()
            {
                "East New York"
            };
        }
    }
}
