/*
 * Holds one route program in memory; Stripmap reads its Consist and Branches to choose which
 * stations make up the route.
 */
using GalriRo.Models;
using GalriRo.ADivision;
using System.Collections.Generic;

namespace RouteSystemManager.Models
{
    public class Program
    {
        internal ConsistType Consist { get; set; }
        internal int ProgramCode { get; set; }
        internal TerminalType Terminal { get; set; }
        internal BranchType PrimaryBranchInterval { get; set; }
        internal BranchType SecondaryBranchInterval { get; set; }
        internal LineType Line { get; set; }
        internal DirectionType Direction { get; set; }
        internal string Designation { get; set; }
        internal string Comments { get; set; } = "";
        /// <summary>
        /// Starts at the raw value -1 rather than the enum's default of 0.
        /// </summary>
        internal CyclesType FirstCycleInterval { get; set; } = (CyclesType)(-1);
        internal CyclesType SecondCycleInterval { get; set; } = (CyclesType)(-1);
        /// <summary>
        /// Both lists start empty rather than null, so callers can add to them or call Exists on
        /// them at once.
        /// </summary>
        internal List<Station> Stations { get; set; } = new List<Station>();
        internal List<Branch> Branches { get; set; } = new List<Branch>();
    }
}
