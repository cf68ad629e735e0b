/*
 * Describes a nine-car system whose cars 3001–3009 form three three-car fleets, each ordered A B
 * A. Its only consist is the fixed label "207 St".
 */
using ConsistSystemManager.Models;
using GalriRo.Models;
using System.Collections.Generic;

namespace ConsistSystemManager
{
    public class R110B : ConsistSystem
    {
        public override TrainType Name { get; set; }
        public override DivisionType Division { get; set; }
        public override List<Fleet> Fleets { get; set; }
        public override List<string> Consists { get; set; }
        public override TrainSet ActiveSet { get; set; }

        public R110B(TrainType name, DivisionType division)
        {
            Name = name;
            Division = division;
            Fleets = GetFleets();
            Consists = GetConsists();
        }

        public override List<Fleet> GetFleets()
        {
            // 3001 % 3 is 1, so 3001, 3004 and 3007 open fleets 0, 1 and 2, and 3003, 3006 and
            // 3009 close them.
            return ConstructFleets(3, 3001, 3009);
        }

        public override List<string> GetConsists()
        {
            return new List<string> { "207 St" };
        }
    }
}
