/*
 * Defines the R188 consist system, whose single consist is the Pitkin description. Its fleets are
 * built by stepping through 7211-7590 in blocks of ten, each block split into two ConstructFleets
 * calls.
 */
using System.Collections.Generic;
using ConsistSystemManager.Models;
using GalriRo.Helpers;
using GalriRo.Models;

namespace ConsistSystemManager
{
    public class R188 : ConsistSystem
    {
		public override TrainType Name { get; set; }

        public override DivisionType Division { get; set; }

        public override List<Fleet> Fleets { get; set; }

        public override List<string> Consists { get; set; }

        public override TrainSet ActiveSet { get; set; }


        public R188(TrainType name, DivisionType division) : base()
        {
            Name = name;
            Division = division;

            Fleets = GetFleets();
            Consists = GetConsists();
        }

        public override List<Fleet> GetFleets()
        {
            // num counts ten-number blocks and starts at -1, so the first case 0 raises it to 0.
            // Only offsets 0 and 5 do anything, which gives 38 blocks and 76 calls in all.
            var fleets = new List<Fleet>();
            int num = -1;
            
            for (int i = 7211; i <= 7590; i++)
            {
                int vr = (i - 7211) % 10;

                switch (vr)
                {
                    case 0:
                        num++;
                        // For num 0 this passes 5, 7211, 7215, and for num 1 it passes 5, 7221,
                        // 7225.
                        fleets.AddRange(ConstructFleets(5, 7211 + (num * 10), 7215 + (num * 10)));

                        break;

                    case 5:
                        // This reuses the num set by the case 0 five steps earlier. For num 0 it
                        // passes 6, 7216, 7220, 7899, and the fourth argument rises by one per
                        // block, reaching 7936 at num 37.
                        fleets.AddRange(ConstructFleets(6, 7216 + (num * 10), 7220 + (num * 10), 7899 + (num)));
                        break;
                }
            }

            return fleets;
        }

        public override List<string> GetConsists()
        {
            return new List<string>()
            {
                EnumDisplayHelper.GetEnumDescription(typeof(ConsistType), ConsistType.Pitkin)
            };
		}
    }
}
