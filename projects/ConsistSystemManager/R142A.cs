/*
 * Defines the R142A consist system: the constructor records the train name and division, then
 * fills Fleets and Consists from its own overrides. Its single consist text comes from the same
 * EnumDisplayHelper description lookup that PathHelper uses for folder names.
 */
using System.Collections.Generic;
using ConsistSystemManager.Models;
using GalriRo.Helpers;
using GalriRo.Models;

namespace ConsistSystemManager
{
    public class R142A : ConsistSystem
    {
		public override TrainType Name { get; set; }
        
        public override DivisionType Division { get; set; }
        
        public override List<Fleet> Fleets { get; set; }

		public override List<string> Consists { get; set; }

		/// <summary>
		/// Starts null until ConsistSystemService.SetActiveSet assigns it from the saved train
		/// sets.
		/// </summary>
		public override TrainSet ActiveSet { get; set; }


		public R142A(TrainType name, DivisionType division) : base()
        {
            Name = name;
            Division = division;
            
            Fleets = GetFleets();
            Consists = GetConsists();
        }

        public override List<Fleet> GetFleets()
        {
            return ConstructFleets(5, 7211, 7810);
        }

        public override List<string> GetConsists()
        {
			return new List<string>()
			{
                EnumDisplayHelper.GetEnumDescription(typeof(ConsistType), ConsistType.Canarsie)
			};
		}
    }
}
