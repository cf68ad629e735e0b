/*
 * Describes a ten-car system whose cars 8001–8010 form two five-car fleets, each ordered A B B B
 * A. Its only consist label is the description text of ConsistType.MidConsist.
 */
using ConsistSystemManager.Models;
using GalriRo.Helpers;
using GalriRo.Models;
using System.Collections.Generic;

namespace ConsistSystemManager
{
    public class R110A : ConsistSystem
    {
        public override TrainType Name { get; set; }
        public override DivisionType Division { get; set; }
        public override List<Fleet> Fleets { get; set; }
        public override List<string> Consists { get; set; }
        public override TrainSet ActiveSet { get; set; }

        /// <summary>
        /// Fills Fleets and Consists from the overrides during construction and leaves ActiveSet
        /// unassigned.
        /// </summary>
        public R110A(TrainType name, DivisionType division)
        {
            Name = name;
            Division = division;
            Fleets = GetFleets();
            Consists = GetConsists();
        }

        public override List<Fleet> GetFleets()
        {
            return ConstructFleets(5, 8001, 8010);
        }

        public override List<string> GetConsists()
        {
            return new List<string> { EnumDisplayHelper.GetEnumDescription(typeof(ConsistType), ConsistType.MidConsist) };
        }
    }
}
