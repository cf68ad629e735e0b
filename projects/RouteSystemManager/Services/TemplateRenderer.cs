/*
 * Hands program assembly and animated-file generation to the current route system, and writes
 * per-station B3D files for each branch of a program. RenderStationFiles gets its templates from
 * RouteSystemService.CurrentSystem. For each program branch it walks that branch's full station
 * list from the global GalriRo.ADivision list, filling the branch name and a vertical band from
 * the station's position into each template. Files go under a B3D Assets folder beside the
 * application, with one subfolder per template kind, one per branch and one file per station. The
 * two exterior LED kinds are written only when their templates are non-empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RouteSystemManager.Models;
using GalriRo;
using GalriRo.Models;

namespace RouteSystemManager.Services
{
    /// <summary>
    /// Responsible for generating program files and replacing placeholders in the station template files.
    /// </summary>

    public static class TemplateRenderer
    {
        /// <summary>
        /// Assembles the programs using the current route system.
        /// </summary>
        /// <param name="programs"> The programs to assemble.</param>
        public static void AssemblePrograms(List<ProgramData> programs)
        {
            RouteSystemService.CurrentSystem.AssemblePrograms(programs);
        }
        public static string GenerateAnimatedFile(Program program)
        {
            return RouteSystemService.CurrentSystem.GenerateAnimatedFile(program);
        }

        /// <summary>
        /// Existing files of the same name are overwritten.
        /// </summary>
        public static void SaveAnimatedFile(Program program, string outputFolder, string fileName)
        {
            string animatedFile = GenerateAnimatedFile(program);

            // The folder is created first because File.WriteAllText does not create missing
            // directories.
            if (!Directory.Exists(outputFolder))
            {
                Directory.CreateDirectory(outputFolder);
            }

            File.WriteAllText(Path.Combine(outputFolder, fileName), animatedFile);
        }

        public static void RenderStationFiles(Program program)
        {
            string templateB3D;
            string templateSP;
            string templateLED;
            string templateExtLED;
            {
                // The base, SP and LED templates are used below without emptiness checks. Only the
                // two exterior LED templates are checked before each use.
                RouteSystemService.CurrentSystem.GetB3DTemplates(out templateB3D, out templateSP, out templateLED, out templateExtLED);
            }
            string templateExtLEDb;
            string templateLEDb;
            RouteSystemService.CurrentSystem.GetB3DTemplatesB(out templateLEDb, out templateExtLEDb);

            // The station list must be non-empty, even though the files below are driven by the
            // global branch list rather than by program.Stations.
            if (program == null || program.Stations == null || !program.Stations.Any())
            {
                throw new ArgumentException("The program or its stations list is null or empty.");
            }
            var assemblyDir = AppDomain.CurrentDomain.BaseDirectory;
            var assemblyB3DFolder = Path.Combine(assemblyDir, "B3D Assets");
            var stationsBaseFolder = Path.Combine(assemblyB3DFolder, "Stations");
            var spBaseFolder = Path.Combine(assemblyB3DFolder, "Stations-SP");
            var ledBaseFolder = Path.Combine(assemblyB3DFolder, "Stations-LED");
            var extLEDBaseFolder = Path.Combine(assemblyB3DFolder, "Stations-ExtLED");
            var extLEDbBaseFolder = Path.Combine(assemblyB3DFolder, "Stations-ExtLED-B");

            // CreateDirectory does nothing when the folder already exists, so repeated renders
            // reuse and overwrite the same tree.
            Directory.CreateDirectory(stationsBaseFolder);
            Directory.CreateDirectory(spBaseFolder);
            Directory.CreateDirectory(ledBaseFolder);
            if (!String.IsNullOrEmpty(templateExtLED)) Directory.CreateDirectory(extLEDBaseFolder);
            if (!String.IsNullOrEmpty(templateExtLEDb)) Directory.CreateDirectory(extLEDbBaseFolder);

            // Each program branch name must exist exactly in the global list. Otherwise rendering
            // stops with an exception, and files already written for earlier branches stay in
            // place.
            foreach (var branch in program.Branches)
            {
                // 2) Validate the branch and stations
                if (!GalriRo.ADivision.Branches.BranchesList.Exists(b => b.Name == branch.Name))
                {
                    throw new InvalidOperationException($"Branch '{branch}' is not a valid branch.");
                }
                // The full station list of the global branch drives the files, not the program's
                // subset. Each station's index is its position in that full list.
                var foundBranch = GalriRo.ADivision.Branches.BranchesList
                    .First(b => b.Name == branch.Name);

                // 3) Create the folder structure for this branch
                var branchFolder = Path.Combine(stationsBaseFolder, branch.Name);
                var spFolder = Path.Combine(spBaseFolder, branch.Name);
                var ledFolder = Path.Combine(ledBaseFolder, branch.Name);
                var extLEDFolder = Path.Combine(extLEDBaseFolder, branch.Name);
                var extLEDbFolder = Path.Combine(extLEDbBaseFolder, branch.Name);

                Directory.CreateDirectory(branchFolder);
                Directory.CreateDirectory(spFolder);
                Directory.CreateDirectory(ledFolder);
                if (!String.IsNullOrEmpty(templateExtLED)) Directory.CreateDirectory(extLEDFolder);
                if (!String.IsNullOrEmpty(templateExtLEDb)) Directory.CreateDirectory(extLEDbFolder);

                // 4) Create each station’s file, using template placeholders
                foreach (var station in foundBranch.Stations)
                {
                    if (!GalriRo.ADivision.Branches.BranchesList
                         .Where(b => b.Stations.Exists(s => s.Name == station.Name))
                         .Any())
                    {
                        throw new InvalidOperationException(
                            $"Station '{station}' is not a valid station.");
                    }

                    // Calculate coordinates
                    CalculateCoordinates(
                                        foundBranch.Stations.IndexOf(station),
                                        foundBranch.Stations.Count,
                                        out string UpperBounds,
                                        out string LowerBounds);

                    // Replace placeholders
                    var fileContent = templateB3D
                        .Replace("{Branch Name}", branch.Name)
                        .Replace("{Upper Bounds}", UpperBounds)
                        .Replace("{Lower Bounds}", LowerBounds);

                    // Build the file path
                    var stationFilePath = Path.Combine(branchFolder, $"{station}.b3d");
                    // The file name comes from the station's string form.
                    File.WriteAllText(stationFilePath, fileContent);

                    // Create SP File
                    {
                        string SPUpperBounds, SPLowerBounds;
                        // SP bounds are pixel-based: 26 px per station with 1 px gaps. Only the
                        // four listed train types are handled. Any other system throws here, after
                        // this station's base file has already been written.
                        switch (RouteSystemService.CurrentSystem.Name)
                        {
                            case TrainType.R142:
                            case TrainType.R46:
                            case TrainType.R160:
                            case TrainType.R188:
                                int sampleheight = 26;
                                int spacing = 1;
                                // The total height covers Count bands plus Count−1 gaps. With 3
                                // stations that is 26·3 + 2·1 = 80 px.
                                int totalheight = sampleheight * foundBranch.Stations.Count + ((foundBranch.Stations.Count - 1) * spacing);
                                // With 3 stations, index 1 gives 27/80 = 0.3375 for the upper
                                // bound and 53/80 = 0.6625 for the lower bound.
                                CalculateCoordinates(
                                    foundBranch.Stations.IndexOf(station),
                                    totalheight, sampleheight, spacing,
                                    out SPUpperBounds,
                                    out SPLowerBounds);
                                break;
                            default:
                                throw new NotSupportedException("The current system is not supported for SP rendering.");
                        }

                        // Replace placeholders
                        var spFileContent = templateSP
                            .Replace("{Branch Name}", branch.Name)
                            .Replace("{Upper Bounds}", SPUpperBounds)
                            .Replace("{Lower Bounds}", SPLowerBounds);

                        // Build the file path
                        var spFilePath = Path.Combine(spFolder, $"{station}.b3d");
                        File.WriteAllText(spFilePath, spFileContent);
                    }

                    // Create LED File
                    {
                        string LEDUpperBounds, LEDLowerBounds;
                        switch (RouteSystemService.CurrentSystem.Name)
                        {
                            case TrainType.R142:
                            case TrainType.R46:
                            case TrainType.R160:
                            case TrainType.R188:
                                // LED bands are 155 px with 16 px gaps. With 2 stations the total
                                // is 326 px, and index 1 spans 171/326 = 0.5245 to 326/326 =
                                // 1.0000. The last station always ends at 1.
                                int sampleheight = 155;
                                int spacing = 16;
                                int totalheight = sampleheight * foundBranch.Stations.Count + ((foundBranch.Stations.Count - 1) * spacing);
                                CalculateCoordinates(
                                    foundBranch.Stations.IndexOf(station),
                                    totalheight, sampleheight, spacing,
                                    out LEDUpperBounds,
                                    out LEDLowerBounds);
                                break;
                            default:
                                throw new NotSupportedException("The current system is not supported for LED rendering.");
                        }

                        // Replace placeholders
                        var ledFileContent = templateLED
                            .Replace("{Branch Name}", branch.Name)
                            .Replace("{Upper Bounds}", LEDUpperBounds)
                            .Replace("{Lower Bounds}", LEDLowerBounds);

                        // Build the file path
                        var ledFilePath = Path.Combine(ledFolder, $"{station}.b3d");
                        File.WriteAllText(ledFilePath, ledFileContent);
                    }
                    // Create Ext LED Files
                    {
                        string ExtLEDUpperBounds, ExtLEDLowerBounds;
                        switch (RouteSystemService.CurrentSystem.Name)
                        {
                            case TrainType.R142:
                            case TrainType.R46:
                            case TrainType.R160:
                            case TrainType.R188:
                                // With no gap, 128 px bands split the height evenly, the same as
                                // the first overload. With 4 stations, index 2 spans 256/512 =
                                // 0.5000 to 384/512 = 0.7500.
                                int sampleheight = 128;
                                int spacing = 00;
                                int totalheight = sampleheight * foundBranch.Stations.Count + ((foundBranch.Stations.Count- 1) * spacing);
                                CalculateCoordinates(
                                    foundBranch.Stations.IndexOf(station),
                                    totalheight, sampleheight, spacing,
                                    out ExtLEDUpperBounds,
                                    out ExtLEDLowerBounds);
                                break;
                            default:
                                throw new NotSupportedException("The current system is not supported for Exterior LED rendering.");
                        }

                        // Replace placeholders
                        var extLEDFileContent = templateExtLED?
                            .Replace("{Branch Name}", branch.Name)
                            .Replace("{Upper Bounds}", ExtLEDUpperBounds)
                            .Replace("{Lower Bounds}", ExtLEDLowerBounds);
                        // Both exterior variants share the same bounds. With ?. the content stays
                        // null when a template is null, and the matching write below is then
                        // skipped.
                        var extLEDbFileContent = templateExtLEDb?
                            .Replace("{Branch Name}", branch.Name)
                            .Replace("{Upper Bounds}", ExtLEDUpperBounds)
                            .Replace("{Lower Bounds}", ExtLEDLowerBounds);

                        // Build the file path
                        var extLEDFilePath = Path.Combine(extLEDFolder, $"{station}.b3d");
                        // These paths are built even when their folders were not created. They are
                        // used only when the matching template is non-empty.
                        var extLEDbFilePath = Path.Combine(extLEDbFolder, $"{station}.b3d");
                        
                        if (!String.IsNullOrEmpty(templateExtLED)) File.WriteAllText(extLEDFilePath, extLEDFileContent);
                        if (!String.IsNullOrEmpty(templateExtLEDb)) File.WriteAllText(extLEDbFilePath, extLEDbFileContent);
                    }
                }
            }
        }
        // Method to calculate upper and lower bounds
        private static void CalculateCoordinates(
            int element,
            int samplesize,
            out string UpperBounds,
            out string LowerBounds)
        {
            // Splits the unit range into samplesize equal parts; element 1 of 4 gives 0.2500 and
            // 0.5000. The result is formatted to four decimals in the current culture, so the
            // decimal separator follows that culture.
            UpperBounds = ((double)element / samplesize).ToString("0.0000");
            LowerBounds = ((double)(element + 1) / samplesize).ToString("0.0000");
        }

        private static void CalculateCoordinates(
            int element,
            int samplepxheight,
            int interval,
            int separator,
            out string UpperBounds,
            out string LowerBounds)
        {
            // The band starts after element bands and element gaps. Dividing by the total pixel
            // height gives a fraction between 0 and 1.
            UpperBounds = ((element * (interval + separator)) / (double)samplepxheight).ToString("0.0000");
            // The band ends after element+1 bands but only element gaps, since a band's own
            // trailing gap belongs to the space before the next station.
            LowerBounds = (((element + 1) * interval + element * separator) / (double)samplepxheight).ToString("0.0000");
        }
    }
}
