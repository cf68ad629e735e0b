/*
 * Converts saved program data into the runtime Program, and upgrades legacy program data.
 * ConvertProgramDataToProgram rebuilds each branch from the global GalriRo.ADivision branch list,
 * so that its neighbors are limited to stations the program uses. UpgradeProgram converts text and
 * integer fields to enums, derives a save path, and resolves each legacy station by name against
 * that same global list. Both methods read the global branch list, so it must be loaded before
 * either is called.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GalriRo.Models;
using RouteSystemManager.Models;
using Program = RouteSystemManager.Models.Program;
using GalriRo;

namespace RouteSystemManager.Services
{
    public static class ProgramConverter
    {
        /// <summary>
        /// The program's Stations are the imported Station objects in input order. Its Branches
        /// come from grouping the imported entries by their Branch value, so stations of one branch
        /// end up together.
        /// </summary>
        public static Program ConvertProgramDataToProgram(ProgramData data)
        {
            // 1) Get the actual Station objects from the imported data
            var programStations = data.Stations.Select(s => s.Station).ToList();

            // 2) Build the program's branches from the branches of the imported stations
            var filteredBranches = data.Stations
                // Group by the IMPORTED branch object (from data)
                .GroupBy(s => s.Branch)
                .Where(g => g.Key != null)
                // Map each group to a fresh Branch from your global list
                .Select(g =>
                {
                    // Only the imported branch's name is used. The match against the global list
                    // is exact, and the local branch supplies the neighbor list.
                    var localBranch = GalriRo.ADivision.Branches.BranchesList
                        .FirstOrDefault(b => b.Name == g.Key.Name);

                    if (localBranch == null)
                    {
                        // Null results are removed after Select. The stations of an unknown branch
                        // still appear in Stations but in no Branch.
                        return null; // Branch not found in the local list.
                    }

                    // Get the actual station objects from the imported data
                    var importedStations = g.Select(s => s.Station).ToList();

                    // Filter the local branch's neighbors so that only those whose station is in the program's stations remain
                    List<Branch.NeighboringStation> filteredNeighbors = localBranch.Neighbors?
                                .Where(n => n.Station != null && programStations.Any(ps => ps.Name == n.Station.Name))
                                .ToList();

                    // The new branch holds only this group's imported stations, not the local
                    // branch's full list. A neighbor is kept only when its station name matches a
                    // program station. For example, local neighbors A, B, C with program stations
                    // A and C keep A and C. If the local branch has no neighbor list, Neighbors
                    // stays null.
                    return new Branch
                    {
                        Name = localBranch.Name,
                        Stations = importedStations,
                        Neighbors = filteredNeighbors
                    };
                })
                // Remove any null branches that were not found locally
                .Where(b => b != null)
                .ToList();

            // 3) Build your final Program, using filtered stations & branches
            return new Program
            {
                Consist = data.Consist,
                ProgramCode = data.ProgramCode,
                Terminal = data.Terminal,
                PrimaryBranchInterval = data.PrimaryBranchInterval,
                SecondaryBranchInterval = data.SecondaryBranchInterval,
                Line = data.Line,
                Direction = data.Direction,
                Comments = data.Comments,

                Stations = programStations,
                Branches = filteredBranches,

                FirstCycleInterval = data.FirstCycleInterval,
                SecondCycleInterval = data.SecondCycleInterval
            };
        }
        /// <summary>
        /// Integer fields are cast with Enum.ToObject, which accepts values outside the defined
        /// members without throwing. Enum.Parse throws on an unknown or null name.
        /// </summary>
        internal static ProgramData UpgradeProgram(OldProgramData old)
        {
            ProgramData program = new ProgramData
            {
                Class = (TrainType)Enum.Parse(typeof(TrainType), old.Class),
                Consist = (ConsistType)Enum.Parse(typeof(ConsistType), old.Consist),
                ProgramCode = old.ProgramCode,
                PrimaryBranchInterval = (BranchType)Enum.ToObject(typeof(BranchType), old.PrimaryBranchInterval),
                SecondaryBranchInterval = (BranchType)Enum.ToObject(typeof(BranchType), old.SecondaryBranchInterval),
                Terminal = (TerminalType)Enum.ToObject(typeof(TerminalType), old.TerminalInterval),
                Line = (LineType)Enum.ToObject(typeof(LineType), old.Line),
                Direction = (DirectionType)Enum.ToObject(typeof(DirectionType), old.Direction),
                Comments = old.Comments
            };
            // The path is set after the enum fields because the folder depends on Consist and the
            // file name on GenerateDisplayCode of the filled object. The extension is .pdat.
            program.Path = Path.Combine(GalriRo.Helpers.PathHelper.GetFolderForConsist(program.Consist),
                ProgramMetadataService.GenerateDisplayCode(program) + ".pdat");

            // Each legacy station resolves to the first branch whose name contains BranchName,
            // then to that branch's first station whose name contains StationName. The same branch
            // lookup runs twice, once for Station and once for Branch.
            foreach (var s in old.Stations)
            {
                // If no branch matches, Find returns null and reading .Stations throws, which
                // lands in the catch. A null BranchName also throws in Contains. If the branch
                // matches but the station does not, Station is simply null and no exception
                // occurs.
                try
                {
                    program.Stations.Add(new StationData
                    {
                        Station = GalriRo.ADivision.Branches.BranchesList
                            .Find(b => b.Name.Contains(s.BranchName))
                            .Stations
                            .Find(sd => sd.Name.Contains(s.StationName)),
                        Branch = GalriRo.ADivision.Branches.BranchesList
                            .Find(b => b.Name.Contains(s.BranchName))
                    });
                } catch
                {
                    // The fallback uses the last branch in the global list and its first station.
                    // Every legacy station therefore still adds exactly one entry, keeping the
                    // order and count.
                    program.Stations.Add(new StationData
                    {
                        Station = GalriRo.ADivision.Branches.BranchesList.LastOrDefault().Stations.FirstOrDefault(),
                        Branch = GalriRo.ADivision.Branches.BranchesList.LastOrDefault()
                    });
                }
            }

            return program;
        }

    }
}
