/*
 * Models a named branch as a list of its stations plus a list of neighbouring stations, each
 * paired with an integer distance.
 */
using System.Collections.Generic;

namespace GalriRo.Models
{
    public class Branch
    {
        public string Name { get; set; } = string.Empty;
        public List<Station> Stations { get; set; } = new List<Station>();
        /// <summary>
        /// Pairs a station with a distance; Station stays null until it is assigned.
        /// </summary>
        public class NeighboringStation
        {
            public Station Station { get; set; }
            public int Distance { get; set; }
        }
        public List<NeighboringStation> Neighbors { get; set; } = new List<NeighboringStation>();
        public override string ToString()
        {
            return Name;
        }
    }
}
