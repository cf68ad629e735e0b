/*
 * Builds the ordered station list for a program by joining stations from named branches in
 * Branches.BranchesList. The branches chosen depend on program.Consist: local and express each
 * have a fixed sequence, and any other consist returns an empty list. In the local sequence, only
 * the Borough Hall stop also depends on which branches the program itself lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalriRo;
using GalriRo.ADivision;
using GalriRo.Models;

namespace RouteSystemManager.Models
{
    public static class Stripmap
    {
        public static List<Station> GetStations(Program program)
        {
            List<Branch> branches = Branches.BranchesList;
            List<Station> stations = new List<Station>();

            switch (program.Consist)
            {
                case ConsistType.local:
                    // Single throws unless exactly one branch has this name, so each name used
                    // with Single must appear exactly once in BranchesList.
                    stations.AddRange(branches.Where(b => b.Name == "Dyre Av").Single().Stations);
                    stations.AddRange(branches.Where(b => b.Name == "White Plains Rd").Single().Stations);
                    // The first Lexington Av station is added whatever its ServiceType; the next
                    // line adds only the in-revenue stations.
                    stations.Add(branches.Where(b => b.Name == "Lexington Av").Single().Stations.First());
                    stations.AddRange(branches.Where(b => b.Name == "Lexington Av").Single().Stations.Where(s => s.ServiceType == ServiceType.InRevenueService));
                    stations.AddRange(branches.Where(b => b.Name == "Lenox Av").Single().Stations.Where(s => s.Location >= 1338));
                    // Both bounds are inclusive, so a station at exactly 12461 or 25000 is kept.
                    stations.AddRange(branches.Where(b => b.Name == "7 Av").Single().Stations.Where(s => s.Location >= 12461 && s.Location <= 25000 && s.ServiceType == ServiceType.InRevenueService));
                    // Borough Hall comes from 7 Av when the program lists a 7 Av branch, and from
                    // Eastern Pkwy otherwise.
                    if (program.Branches.Exists(b => b.Name == "7 Av"))
                    {
                        // Find returns null when nothing matches, so a missing branch throws here,
                        // while a missing station adds a null entry.
                        stations.Add(branches.Find(b => b.Name == "7 Av").Stations.Find(s => s.Name == "Borough Hall"));
                    }
                    else
                    {
                        stations.Add(branches.Find(b => b.Name == "Eastern Pkwy").Stations.Find(s => s.Name == "Borough Hall"));
                    }
                    stations.Add(branches.Find(b => b.Name == "7 Av").Stations.Find(s => s.Name == "Hoyt St"));
                    stations.AddRange(branches.Where(b => b.Name == "Eastern Pkwy").Single().Stations.Where(s => s.Location >= 987 && s.Location <= 3895));
                    stations.AddRange(branches.Where(b => b.Name == "Nostrand Av").Single().Stations);
                    break;
                case ConsistType.express:
                    stations.AddRange(branches.Where(b => b.Name == "Jerome Av").Single().Stations);
                    stations.AddRange(branches.Where(b => b.Name == "Lexington Av").Single().Stations);
                    stations.AddRange(branches.Where(b => b.Name == "Eastern Pkwy").Single().Stations);
                    break;
            }

            // Stations come back in the order they were added, and no duplicates are removed.
            return stations;
        }
    }
}
