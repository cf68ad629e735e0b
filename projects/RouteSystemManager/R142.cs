/*
 * Builds the text of animated object (.animated) files for one train type's route signs: one
 * program file per route program, and one assembly file per consist that pulls the program files
 * in. GetAnimatedTemplates supplies two literal templates with brace placeholders.
 * GenerateAnimatedFile fills the program template from a Program: it cuts out blocks whose
 * interval is -1, expands station path placeholders into comma-separated state lists, and appends
 * one stripmap stop object per matching station. AssemblePrograms groups ProgramData by consist,
 * writes each program's file name under the assembly template's [Include] line, and saves
 * Assembly.animated into that consist's folder. GetB3DTemplates and GetB3DTemplatesB return mesh
 * templates whose texture bounds placeholders are filled by callers.
 */
using Microsoft.Win32;
using GalriRo.Helpers;
using GalriRo.Models;
using RouteSystemManager.Models;
using RouteSystemManager.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace RouteSystemManager
{
    /// <summary>
    /// Route system for one train type. It overrides the base class's abstract properties with
    /// plain auto-properties and supplies its own templates and assembly logic.
    /// </summary>
    public class R142 : RouteSystem
    {
        #region Propery Implementations
        public override TrainType Name { get; set; }
        public override DivisionType Division { get; set; }
        public override bool HasStripmaps { get; set; }
        public override ConsistType ActiveConsist { get; set; }
        #endregion

        /// <summary>
        /// Stores the three values the system is created with. ActiveConsist is not set here and
        /// keeps its default until something assigns it.
        /// </summary>
        public R142(TrainType name, DivisionType division, bool hasStripmaps)
        {
            Name = name;
            Division = division;
            HasStripmaps = hasStripmaps;
        }

        /// <summary>
        /// Writes one Assembly.animated per distinct consist among the programs. Each file is the
        /// assembly template with the consist's program file names listed after [Include] and
        /// {Consist Name} filled in. An empty list writes nothing. A consist that already has an
        /// assembly file gets it overwritten, because File.WriteAllText replaces the whole file.
        /// </summary>
        public override void AssemblePrograms(List<ProgramData> programs)
        {
            // Only the assembly template is needed here, so the program template is discarded.
            GetAnimatedTemplates(out var assemblyTemplate, out _);

            // GroupBy keeps the first-seen order of consists and of programs within each consist.
            // That order is the order in which file names appear under [Include].
            foreach (var consistGroup in programs.GroupBy(p => p.Consist))
            {
                // The consist's enum description is the text substituted for {Consist Name}. In
                // the template it forms the stripmap folder name, for example "<description>
                // Stripmap/Stripmap.b3d".
                string consistName = EnumDisplayHelper.GetEnumDescription(typeof(ConsistType), consistGroup.Key);
                var programsForConsist = consistGroup.ToList();


                // A fresh builder is made per consist because the template is reused unchanged for
                // every group.
                StringBuilder fileContents = new StringBuilder(assemblyTemplate);
                // The list of program files is inserted right after the marker, so its position
                // must be known before anything is inserted.
                int includeIndex = fileContents.ToString().IndexOf("[Include]");

                // A template without the marker has no place to list programs. The method throws
                // instead of writing an assembly that includes nothing.
                if (includeIndex == -1)
                {
                    throw new InvalidOperationException("The [Include] section was not found in the Assembly template.");
                }

                StringBuilder programList = new StringBuilder();
                foreach (var program in programsForConsist)
                {
                    // Each entry is the display code that ProgramMetadataService produces for the
                    // program, plus ".animated". These names are expected to match the files
                    // produced from GenerateAnimatedFile output.
                    string programFilename = $"{ProgramMetadataService.GenerateDisplayCode(program)}.animated";
                    programList.AppendLine(programFilename);
                }

                // The insertion point is just past "[Include]", and a newline comes first so the
                // first file name starts on its own line. The template ends with "[Include]", so
                // the list becomes the file's tail. AppendLine has already put a newline after
                // each name.
                fileContents.Insert(includeIndex + "[Include]".Length, Environment.NewLine + programList);

                // Placeholders are replaced after insertion. Any "{Consist Name}" inside a program
                // file name would therefore be replaced as well.
                string final = fileContents.ToString().Replace("{Consist Name}", consistName);

                // The target folder is whatever PathHelper gives for the consist key. The file
                // name is fixed, so each consist has exactly one assembly file.
                File.WriteAllText(Path.Combine(PathHelper.GetFolderForConsist(consistGroup.Key), $"Assembly.animated"), final);
            }
        }

        /// <summary>
        /// Returns the program template filled for one program. The steps run in this order: scalar
        /// placeholders, removal of the second-branch and second-cycle blocks when their interval
        /// is -1, expansion of station path lines into full state lists, and, when stripmap data
        /// passes validation, one appended object per stripmap stop. Nothing is written to disk
        /// here.
        /// </summary>
        public override string GenerateAnimatedFile(Program program)
        {
            // Only the per-program template is used; the assembly template is discarded.
            GetAnimatedTemplates(out _, out var animatedTemplate);

            animatedTemplate = animatedTemplate.Replace("{Consist Name}", EnumDisplayHelper.GetEnumDescription(typeof(ConsistType), program.Consist));

            // In the template, the route code is compared with pluginstate[20] + 1000 *
            // pluginstate[22]. With pluginstate[22] = 2 and pluginstate[20] = 5, that sum is 2005,
            // so a ProgramCode of 2005 makes this program's objects visible.
            animatedTemplate = animatedTemplate.Replace("{Route Code}", program.ProgramCode.ToString());
            // The result is the index returned by IndexOf for the last station. With eight
            // distinct stations that is 7. It bounds the stopping-pattern rows, which show their
            // Active-Skip overlay only while the computed index is between 0 and this value. An
            // empty station list gives IndexOf(default), which is -1 for a List of a reference
            // type.
            animatedTemplate = animatedTemplate.Replace("{Index of Terminal}", program.Stations.IndexOf(program.Stations.LastOrDefault()).ToString());
            // The interval enums are written as their integer values. The template multiplies them
            // by Reciprocal[25] (branch) or Reciprocal[42] (terminal) to pick a row of the preview
            // texture. For example, 3 shifts the texture by 3/25 of its height.
            animatedTemplate = animatedTemplate.Replace("{Primary Branch Interval}", ((int)program.PrimaryBranchInterval).ToString());
            animatedTemplate = animatedTemplate.Replace("{Terminal Interval}", ((int)program.Terminal).ToString());
            // The cycle interval is split into a row and a column in the template: mod[value,64]
            // selects one of 64 rows, and floor[value/64] == 1 adds a 0.5 X shift. For example, 70
            // gives row 6 in the right half.
            animatedTemplate = animatedTemplate.Replace("{First Cycle Interval}", ((int)program.FirstCycleInterval).ToString());

            // An integer value of -1 means there is no secondary branch. In that case the whole
            // second branch preview object is cut out instead of being filled.
            if ((int)program.SecondaryBranchInterval == -1)
            {
                // The cut starts at the "-> BRANCH 2" comment line, so the first branch object
                // just before it is kept.
                int group2Index = animatedTemplate.IndexOf(";-> BRANCH 2");
                if (group2Index != -1)
                {
                    // In this regular string, the search text is a semicolon followed by one
                    // backslash. The first match after the branch marker is the start of the LEDs
                    // banner line. The search begins at group2Index, so earlier banners are not
                    // matched.
                    int endIndex = animatedTemplate.IndexOf(";\\", group2Index);
                    if (endIndex != -1)
                    {
                        // Removing up to endIndex deletes the marker comment and the second branch
                        // object but keeps the banner line itself.
                        animatedTemplate = animatedTemplate.Remove(group2Index, endIndex - group2Index);
                    }
                    else
                    {
                        // Without an end marker, everything from the branch marker to the end of
                        // the template is dropped.
                        animatedTemplate = animatedTemplate.Remove(group2Index);
                    }
                }
            }
            else
            {
                // The placeholder occurs only inside the second branch object, so this replacement
                // matters only when that block is kept.
                animatedTemplate = animatedTemplate.Replace("{Secondary Branch Interval}", ((int)program.SecondaryBranchInterval).ToString());
            }

            // An integer value of -1 means there is no second cycle. The exterior "Phase 3 -
            // Second Cycle" block, with both of its Cycles objects, is then cut out.
            if ((int)program.SecondCycleInterval == -1)
            {
                // The search uses the full five-line header. The interior "Phase 3 - Stations"
                // header differs in its third line, so only the exterior second cycle block
                // matches. The verbatim literal and the template come from the same source file,
                // so their line breaks match.
                int phase3Index = animatedTemplate.IndexOf(@";=====================
;+++++++++++++++++++++
;Phase 3 - Second Cycle
;+++++++++++++++++++++
;=====================");
                if (phase3Index != -1)
                {
                    // In this regular string, the search text is the section-closing line, a
                    // semicolon, apostrophe, two backslashes and dashes. It is searched from the
                    // header onward, so it finds the close of this section only.
                    int endIndex = animatedTemplate.IndexOf(";'\\\\---------------------------;", phase3Index);
                    if (endIndex != -1)
                    {
                        // The cut stops at the start of the closing line, so that line stays and
                        // the template's section separators remain balanced.
                        animatedTemplate = animatedTemplate.Remove(phase3Index, endIndex - phase3Index);
                    }
                    else
                    {
                        // If the closing line is missing, everything from the header to the end of
                        // the template is removed, including the stripmap banner.
                        animatedTemplate = animatedTemplate.Remove(phase3Index);
                    }
                }
            }
            else
            {
                // The placeholder appears only in the second cycle objects, as a row (mod 64) and
                // a column (floor of value / 64) in the same way as the first cycle.
                animatedTemplate = animatedTemplate.Replace("{Second Cycle Interval}", ((int)program.SecondCycleInterval).ToString());
            }

            // Five lists are built, one per kind of station object: TOD station, TOD stopping
            // pattern, interior LED, exterior destination, and exterior destination B. Each list
            // holds one path per station in program order. A station's position in the list is the
            // state number that the template's StateFunction expressions (pluginstate[65], [66],
            // [67] and pluginstate[1] offsets) select.
            StringBuilder stationFolderPath = new StringBuilder();
            StringBuilder stationFolderPathSP = new StringBuilder();
            StringBuilder stationFolderPathB3D = new StringBuilder();
            StringBuilder destFolderPathB3D = new StringBuilder();
            StringBuilder destFolderPathB3DB = new StringBuilder();

            foreach (Station station in program.Stations)
            {
                // Single throws InvalidOperationException when no branch, or more than one branch,
                // contains the station, so every station must belong to exactly one branch. For
                // stations A on branch X and B on branch Y, the list becomes "../../3D
                // cab/TOD/Stations/X/A.b3d,../../3D  cab/TOD/Stations/Y/B.b3d,". The branch and
                // station appear as their string forms.
                stationFolderPath.Append($"../../3D  cab/TOD/Stations/{program.Branches.Where(b => b.Stations.Contains(station)).Single()}/{station}.b3d,");
                stationFolderPathSP.Append($"../../3D  cab/TOD/Stations-SP/{program.Branches.Where(b => b.Stations.Contains(station)).Single()}/{station}.b3d,");
                stationFolderPathB3D.Append($"../../Body/Signage/Interior/Object Files/Stations/{program.Branches.Where(b => b.Stations.Contains(station)).Single()}/{station}.b3d,");
                destFolderPathB3D.Append($"../../Body/Signage/Side/Object Files/Destinations/{program.Branches.Where(b => b.Stations.Contains(station)).Single()}/{station}.b3d,");
                destFolderPathB3DB.Append($"../../Body/Signage/Side/Object Files/DestinationsB/{program.Branches.Where(b => b.Stations.Contains(station)).Single()}/{station}.b3d,");
            }

            // Each append ends with a comma, so shortening each builder by one character drops the
            // trailing comma. With no stations the builders stay empty, and the placeholder paths
            // are replaced with nothing.
            if (stationFolderPath.Length > 0) stationFolderPath.Length--;
            if (stationFolderPathSP.Length > 0) stationFolderPathSP.Length--;
            if (stationFolderPathB3D.Length > 0) stationFolderPathB3D.Length--;
            if (destFolderPathB3D.Length > 0) destFolderPathB3D.Length--;
            if (destFolderPathB3DB.Length > 0) destFolderPathB3DB.Length--;

            // Replace changes every occurrence. Both TOD Stations lines (PREVIOUS and NEXT), all
            // ten stopping-pattern lines, and both interior Stations lines receive the same full
            // list. The patterns differ by "Stations/" versus "Stations-SP/" and by
            // "Destinations/" versus "DestinationsB/", so no line matches two patterns.
            animatedTemplate = animatedTemplate
                .Replace(@"../../3D  cab/TOD/Stations/{Branch Folder Name}/{Station File Name}.b3d", stationFolderPath.ToString())
                .Replace(@"../../3D  cab/TOD/Stations-SP/{Branch Folder Name}/{Station File Name}.b3d", stationFolderPathSP.ToString())
                .Replace(@"../../Body/Signage/Interior/Object Files/Stations/{Branch Folder Name}/{Station File Name}.b3d", stationFolderPathB3D.ToString())
                .Replace(@"../../Body/Signage/Side/Object Files/Destinations/{Branch Folder Name}/{Station File Name}.b3d", destFolderPathB3D.ToString())
                .Replace(@"../../Body/Signage/Side/Object Files/DestinationsB/{Branch Folder Name}/{Station File Name}.b3d", destFolderPathB3DB.ToString());


            // The stripmap part is skipped, and the file ends at the template's closing banner,
            // when no stripmap stations exist for the program or ValidateStripmapAssignments
            // returns false.
            if (!Stripmap.GetStations(program).Any() || !ValidateStripmapAssignments(program))
            {
                return animatedTemplate;
            }

            // One object per stripmap stop is collected here and appended after the template text,
            // under its STRIPMAP banner.
            StringBuilder stationButtons = new StringBuilder();

            // Stripmap stations are fetched again here and searched by name and location for each
            // program station.
            var stripMapStations = Stripmap.GetStations(program);

            foreach (Station station in program.Stations)
            {
                // The per-stop object is a fresh copy of this literal on each iteration, so each
                // pass's replacements start from clean placeholders. Its StateFunction hides the
                // stop unless the route code matches and the camera mode is active. The stop's
                // pluginstate flag (100 + station index), pluginstate[25], pluginstate[23] and
                // pluginstate[65] then decide between state 0 and hidden.
                string stationButtonTemplate = @"
                [Object]
                States = ../../Body/Signage/Stripmap/Object Files/{Consist Name} Stripmap/{Stripmap Stop Index}.b3d
                RotateXFunction = -acceleration/1000
                RotateXDamping = 10, 0.25
                StateFunction = if[(pluginstate[20] + (1000*pluginstate[22])) == {Route Code} & cameramode , if[(!pluginstate[100 + {Station Index}]) * (pluginstate[25] == {Station Index}) * ((pluginstate[23] == 1 | pluginstate[23] == 2) | pluginstate[23] == 4) , value == 0 , (!pluginstate[100 + {Station Index}]) * (pluginstate[65] <= ({Station Index})) - 1 ], -1]
                RefreshRate = 0.70
                ";

                stationButtonTemplate = stationButtonTemplate.Replace("{Consist Name}", EnumDisplayHelper.GetEnumDescription(typeof(ConsistType), program.Consist));
                stationButtonTemplate = stationButtonTemplate.Replace("{Route Code}", program.ProgramCode.ToString());
                // The stop's position in the stripmap list becomes the object file name, for
                // example 4.b3d for the fifth stripmap station. The match needs both Name and
                // Location to be equal.
                stationButtonTemplate = stationButtonTemplate.Replace("{Stripmap Stop Index}", stripMapStations.FindIndex(s => s.Name == station.Name && s.Location == station.Location).ToString());
                // The station's position in the program order feeds pluginstate[100 + index] and
                // the comparisons with pluginstate[25] and pluginstate[65]. It can differ from the
                // stripmap index above.
                stationButtonTemplate = stationButtonTemplate.Replace("{Station Index}", program.Stations.IndexOf(station).ToString());
                stationButtonTemplate = stationButtonTemplate.Replace("{Index of Terminal}", program.Stations.IndexOf(program.Stations.LastOrDefault()).ToString());

                // Program stations with no stripmap entry get no object. Without this check they
                // would produce a reference to "-1.b3d".
                if (stripMapStations.FindIndex(s => s.Name == station.Name && s.Location == station.Location) != -1)
                {
                    stationButtons.AppendLine(stationButtonTemplate);
                    stationButtons.AppendLine();
                }
            }

            // The stop objects follow the template's final STRIPMAP banner, so they always come
            // last in the file.
            animatedTemplate += stationButtons.ToString();

            return animatedTemplate;
        }

        /// <summary>
        /// Returns both templates on every call as fresh literals. Callers discard whichever one
        /// they do not need. The assembly template's text must end with "[Include]" for
        /// AssemblePrograms. The program template carries the placeholders and the section markers
        /// that GenerateAnimatedFile searches for.
        /// </summary>
        public override void GetAnimatedTemplates(out string assemblyTemplate, out string animatedTemplate)
        {
            // The assembly template holds the objects shared by every program of a consist: the
            // TOD bullet, the stripmap base with direction and route change, line and indication
            // LEDs, the clock digits, the exterior lines and cycles, and the front signs. Its only
            // placeholder is {Consist Name}, used in stripmap folder paths.
            assemblyTemplate = @"
;=======================================
;+++++++++++++++++++++++++++++++++++++++

;IRT NTT ROUTE SYSTEM By SampleAuthor

;+++++++++++++++++++++++++++++++++++++++
;=======================================


;==========
;TOD SECTION
;==========

;+++++++++++++++++++++++++++++

;-> Destination bullet

[Object]
States = ../../3D  cab/TOD/Bullets.b3d
StateFunction = ( pluginstate[22] != 0 & (!pluginstate[10]) ) - 1
TextureShiftXFunction = 0.1 * (pluginstate[22] - (11 * (pluginstate[22] == 21)) - 1)
RefreshRate = 1

;+++++++++++++++++++++++++++++

;================
;STRIPMAP SECTION
;================

;+++++++++++++++++++++++++++++

;-> Stripmap

[Object]
States = ../../Body/Signage/Stripmap/Object Files/{Consist Name} Stripmap/Stripmap.b3d
RotateXFunction = -acceleration/1000
RotateXDamping = 10, 0.25
StateFunction = cameramode - 1


;-> Route Direction
[Object]
States = ../../Body/Signage/Stripmap/Object Files/{Consist Name} Stripmap/Left Direction.b3d,../../Body/Signage/Stripmap/Object Files/{Consist Name} Stripmap/Right Direction.b3d
RotateXFunction = -acceleration/1000
RotateXDamping = 10, 0.25
StateFunction = Sign[mod[(pluginstate[20] + (1000*pluginstate[22])) , 1000]] - 1 + mod[(pluginstate[20] + (1000*pluginstate[22])),2]

;-> Route Change
[Object]
States = ../../Body/Signage/Stripmap/Object Files/{Consist Name} Stripmap/RC.b3d
RotateXFunction = -acceleration/1000
RotateXDamping = 10, 0.25
StateFunction = if[cameramode == 1 & pluginstate[20] > 0, pluginstate[28] - 1 , -1]

;+++++++++++++++++++++++++++++

;========================
;INTERIOR LED SECTION
;========================

;+++++++++++++++++++++++++++++

;=====================
;+++++++++++++++++++++
;Lines
;+++++++++++++++++++++
;=====================

;---------------------------//

[Object]
States = ../../Body/Signage/Interior/Object Files/Lines.b3d
RotateXFunction = -acceleration/1000
RotateXDamping = 10, 0.25
StateFunction = (pluginstate[63] != -1 & pluginstate[22] != 0) * cameramode - 1
TextureShiftYFunction = (155 * (pluginstate[22] - (11 * (pluginstate[22] == 21)) - 1) + ((pluginstate[22] - (11 * (pluginstate[22] == 21)) - 1) * 16)) / 1352

;'\\---------------------------;

;=====================
;+++++++++++++++++++++
;Phases 2 & 5 - Indication
;+++++++++++++++++++++
;=====================

;---------------------------//

[Object]
States = ../../Body/Signage/Interior/Object Files/Indications.b3d
RotateXFunction = -acceleration/1000
RotateXDamping = 10, 0.25
StateFunction = (pluginstate[63] == (2 - (pluginstate[23] == 1 | pluginstate[23] == 4 | pluginstate[23] == 5))) * cameramode - 1
TextureShiftYFunction = (155 * ((pluginstate[23] == 1 | pluginstate[23] == 4) + 3 * (pluginstate[23] == 5)) + (((pluginstate[23] == 1 | pluginstate[23] == 4) + 3 * (pluginstate[23] == 5)) * 16)) / 668


[Object]
States = ../../Body/Signage/Interior/Object Files/Indications.b3d
RotateXFunction = -acceleration/1000
RotateXDamping = 10, 0.25
StateFunction = (pluginstate[63] == 3) * (pluginstate[23] == 4) * cameramode - 1
TextureShiftYFunction = (155 * 2 * (pluginstate[23] == 4) + ((2 * (pluginstate[23] == 4)) * 16)) / 668

;'\\---------------------------;

;=====================
;+++++++++++++++++++++
;Phase 4 - Time
;+++++++++++++++++++++
;=====================

;---------------------------//

[Object]
States = ../../Body/Signage/Interior/Object Files/DigitH01.b3d
RotateXFunction = -acceleration/1000
RotateXDamping = 10, 0.25
StateFunction = (pluginstate[63] == 4) * ((pluginstate[23] != 1) & (pluginstate[23] != 4)) * (floor[(mod[pluginstate[29] + 60*60*11,(60*60*12)] + 60*60) / (60*60*10)] >= 1) * cameramode - 1
TextureShiftYFunction = (155 * (floor[(mod[pluginstate[29] + 60*60*11,(60*60*12)] + 60*60) / (60*60*10)]) + (floor[(mod[pluginstate[29] + 60*60*11,(60*60*12)] + 60*60) / (60*60*10)]) * 16) / 1694
[Object]
States = ../../Body/Signage/Interior/Object Files/DigitH00.b3d
RotateXFunction = -acceleration/1000
RotateXDamping = 10, 0.25
StateFunction = (pluginstate[63] == 4) * ((pluginstate[23] != 1) & (pluginstate[23] != 4)) * cameramode - 1
TextureShiftYFunction = (155 * (floor[mod[mod[pluginstate[29] + 60*60*11,(60*60*12)] + 60*60,(60*60*10)] / (60*60)]) + (floor[mod[mod[pluginstate[29] + 60*60*11,(60*60*12)] + 60*60,(60*60*10)] / (60*60)]) * 16) / 1694
[Object]
States = ../../Body/Signage/Interior/Object Files/Time Separator.b3d
RotateXFunction = -acceleration/1000
RotateXDamping = 10, 0.25
StateFunction = (pluginstate[63] == 4) * ((pluginstate[23] != 1) & (pluginstate[23] != 4)) * cameramode - 1
RotateXFunction = -acceleration/1000
RotateXDamping = 10, 0.25
[Object]
States = ../../Body/Signage/Interior/Object Files/DigitM01.b3d
RotateXFunction = -acceleration/1000
RotateXDamping = 10, 0.25
StateFunction = (pluginstate[63] == 4) * ((pluginstate[23] != 1) & (pluginstate[23] != 4)) * cameramode - 1
TextureShiftYFunction = (155 * (floor[mod[pluginstate[29],(60*60)] / (60*10)]) + ((floor[mod[pluginstate[29],(60*60)] / (60*10)])) * 16) / 1694
[Object]
States = ../../Body/Signage/Interior/Object Files/DigitM00.b3d
RotateXFunction = -acceleration/1000
RotateXDamping = 10, 0.25
StateFunction = (pluginstate[63] == 4) * ((pluginstate[23] != 1) & (pluginstate[23] != 4)) * cameramode - 1
TextureShiftYFunction = (155 * (floor[mod[pluginstate[29],(60*10)] / (60)]) + ((floor[mod[pluginstate[29],(60*10)] / (60)])) * 16) / 1694
[Object]
States = ../../Body/Signage/Interior/Object Files/Time Denotation.b3d
RotateXFunction = -acceleration/1000
RotateXDamping = 10, 0.25
StateFunction = (pluginstate[63] == 4) * ((pluginstate[23] != 1) & (pluginstate[23] != 4)) * cameramode - 1
TextureShiftYFunction = (155 * (pluginstate[29] < 43200) + ((pluginstate[29] < 43200) * 16)) / 497

;'\\---------------------------;

;+++++++++++++++++++++++++++++

;========================
;EXTERIOR LED SECTION
;========================

;+++++++++++++++++++++++++++++

;=====================
;+++++++++++++++++++++
;Lines
;+++++++++++++++++++++
;=====================

;---------------------------//

[Object]
States = ../../Body/Signage/Side/Object Files/Lines.b3d
RotateXFunction = -acceleration/1000
RotateXDamping = 10, 0.25
StateFunction = (pluginstate[64] != -1 & pluginstate[22] != 0) * (carNumber == 0 | carNumber == 4 | carNumber == 5 | carNumber == 9) * cameramode - 1
TextureShiftYFunction = (294 * (pluginstate[22] - (11 * (pluginstate[22] == 21)) - 1)) / 2352

[Object]
States = ../../Body/Signage/Side/Object Files/LinesB.b3d
RotateXFunction = -acceleration/1000
RotateXDamping = 10, 0.25
StateFunction = (pluginstate[64] != -1 & pluginstate[22] != 0) * (carNumber != 0 & carNumber != 4 & carNumber != 5 & carNumber != 9) * cameramode - 1
TextureShiftYFunction = (294 * (pluginstate[22] - (11 * (pluginstate[22] == 21)) - 1)) / 2352

;'\\---------------------------;

;=====================
;+++++++++++++++++++++
;Not In Service Cycle
;+++++++++++++++++++++
;=====================

;---------------------------//

[Object]
States = ../../Body/Signage/Side/Object Files/Cycles.b3d
RotateXFunction = -acceleration/1000
RotateXDamping = 10, 0.25
StateFunction = (pluginstate[64] == 1) * (pluginstate[23] == 5) * (carNumber == 0 | carNumber == 4 | carNumber == 5 | carNumber == 9) * cameramode - 1
TextureShiftYFunction = (pluginstate[23] == 5) * Reciprocal[64] * 4
TextureShiftXFunction = (pluginstate[23] == 5) * (floor[68/64] == 1) * 0.5

[Object]
States = ../../Body/Signage/Side/Object Files/CyclesB.b3d
RotateXFunction = -acceleration/1000
RotateXDamping = 10, 0.25
StateFunction = (pluginstate[64] == 1) * (pluginstate[23] == 5) * (carNumber != 0 & carNumber != 4 & carNumber != 5 & carNumber != 9) * cameramode - 1
TextureShiftYFunction = (pluginstate[23] == 5) * Reciprocal[64] * 4
TextureShiftXFunction = (pluginstate[23] == 5) * (floor[68/64] == 1) * 0.5

;'\\---------------------------;

;+++++++++++++++++++++++++++++

;========================
;FRONT LED SECTION
;========================

;+++++++++++++++++++++++++++++

[Object]
States = ../../Body/Signage/Front/Object Files/1.b3d,../../Body/Signage/Front/Object Files/2.b3d,../../Body/Signage/Front/Object Files/3.b3d,../../Body/Signage/Front/Object Files/4.b3d,../../Body/Signage/Front/Object Files/5.b3d,../../Body/Signage/Front/Object Files/6.b3d,../../Body/Signage/Front/Object Files/7.b3d,../../Body/Signage/Front/Object Files/8.b3d,../../Body/Signage/Front/Object Files/9.b3d,../../Body/Signage/Front/Object Files/S.b3d
RotateXFunction = -acceleration/1000
RotateXDamping = 10, 0.25
StateFunction = (carNumber == 0 | carNumber == 4 | carNumber == 5 | carNumber == 9) * cameramode * (pluginstate[22] - (11 * (pluginstate[22] == 21))) - 1

[Object]
States = ../../Body/Signage/Front/Object Files/Circle.b3d,../../Body/Signage/Front/Object Files/Diamond.b3d
RotateXFunction = -acceleration/1000
RotateXDamping = 10, 0.25
StateFunction = (carNumber == 0 | carNumber == 4 | carNumber == 5 | carNumber == 9) * cameramode * (pluginstate[22] > 0) * (pluginstate[19]) - 1

;-> List of programs

[Include]";

            // The program template's objects show only when pluginstate[20] + 1000 *
            // pluginstate[22] equals {Route Code}. The ten stopping-pattern rows show states
            // pluginstate[1] - 4 through pluginstate[1] + 5. Each row is offset by a further
            // 0.0059 down in Y and 0.0032 in Z. The ";-> BRANCH 2", "Phase 3 - Second Cycle" and
            // closing-line texts are the markers GenerateAnimatedFile searches for, so they must
            // not be reworded.
            animatedTemplate = @"
;{}{}{}{}{}{}{}{}{}{}{}{}{}{}{}{}{}
;AUTOMATIC ANNOUNCEMENTS SYSTEM (AAS)
;Developed by SampleAuthor
;{}{}{}{}{}{}{}{}{}{}{}{}{}{}{}{}{}

;====================================
;++++++++++++++++++++++++++++

;Animated sounds not currently supported in-train

;================================
;++++++++++++++++++++++++++++++++

;TOD OPERATION By SampleAuthor

;++++++++++++++++++++++++++++++++
;================================

;~~~~~~~~~~~~~~~~
;STATIONS
;~~~~~~~~~~~~~~~~

;-> PREVIOUS

[Object]
States = ../../3D  cab/TOD/Stations/{Branch Folder Name}/{Station File Name}.b3d
StateFunction = if[((pluginstate[20]+(1000*pluginstate[22]))=={Route Code} & (!pluginstate[10])) * (sign[pluginstate[66]] > 0),pluginstate[66], -1]
RefreshRate = 2.5

;-> NEXT

[Object]
States = ../../3D  cab/TOD/Stations/{Branch Folder Name}/{Station File Name}.b3d
StateFunction = if[(pluginstate[20]+(1000*pluginstate[22]))=={Route Code} & (!pluginstate[10]),pluginstate[65], -1]
TextureShiftXFunction = 0.5 * (pluginstate[47] == -1)
Position = 0.0648,0,0
RefreshRate = 2

;-> STOPPING PATTERN

;1
[Object]
States = ../../3D  cab/TOD/Stations-SP/{Branch Folder Name}/{Station File Name}.b3d
StateFunction = if[(pluginstate[20]+(1000*pluginstate[22]))=={Route Code} & (pluginstate[10] == -1), pluginstate[1] - 4, -1]
RefreshRate = 0.5
[Object]
States = ../../3D  cab/TOD/Active-Skip.b3d
StateFunction = ((pluginstate[20]+(1000*pluginstate[22]))=={Route Code} & ((pluginstate[10] == -1) & sign[pluginstate[1] - 4] >= 0) & ((pluginstate[1] - 4) <= {Index of Terminal})) - 1
TextureShiftYFunction = if[!pluginstate[100 + pluginstate[1] - 4],0.5, 0]
RefreshRate = 0.5

;2
[Object]
States = ../../3D  cab/TOD/Stations-SP/{Branch Folder Name}/{Station File Name}.b3d
StateFunction = if[(pluginstate[20]+(1000*pluginstate[22]))=={Route Code} & (pluginstate[10] == -1), pluginstate[1] + 1 - 4, -1]
RefreshRate = 0.5
Position = 0,-0.0059,-0.0032
[Object]
States = ../../3D  cab/TOD/Active-Skip.b3d
StateFunction = ((pluginstate[20]+(1000*pluginstate[22]))=={Route Code} & ((pluginstate[10] == -1) & sign[pluginstate[1] + 1 - 4] >= 0) & ((pluginstate[1] + 1 - 4) <= {Index of Terminal})) - 1
TextureShiftYFunction = if[!pluginstate[100 + pluginstate[1] + 1 - 4],0.5, 0]
RefreshRate = 0.5
Position = 0,-0.0059,-0.0032

;3
[Object]
States = ../../3D  cab/TOD/Stations-SP/{Branch Folder Name}/{Station File Name}.b3d
StateFunction = if[(pluginstate[20]+(1000*pluginstate[22]))=={Route Code} & (pluginstate[10] == -1), pluginstate[1] + 2 - 4, -1]
RefreshRate = 0.5
Position = 0,-0.0118,-0.0064
[Object]
States = ../../3D  cab/TOD/Active-Skip.b3d
StateFunction = ((pluginstate[20]+(1000*pluginstate[22]))=={Route Code} & ((pluginstate[10] == -1) & sign[pluginstate[1] + 2 - 4] >= 0) & ((pluginstate[1] + 2 - 4) <= {Index of Terminal})) - 1
TextureShiftYFunction = if[!pluginstate[100 + pluginstate[1] + 2 - 4],0.5, 0]
RefreshRate = 0.5
Position = 0,-0.0118,-0.0064

;4
[Object]
States = ../../3D  cab/TOD/Stations-SP/{Branch Folder Name}/{Station File Name}.b3d
StateFunction = if[(pluginstate[20]+(1000*pluginstate[22]))=={Route Code} & (pluginstate[10] == -1), pluginstate[1] + 3 - 4, -1]
RefreshRate = 0.5
Position = 0,-0.0177,-0.0096
[Object]
States = ../../3D  cab/TOD/Active-Skip.b3d
StateFunction = ((pluginstate[20]+(1000*pluginstate[22]))=={Route Code} & ((pluginstate[10] == -1) & sign[pluginstate[1] + 3 - 4] >= 0) & ((pluginstate[1] + 3 - 4) <= {Index of Terminal})) - 1
TextureShiftYFunction = if[!pluginstate[100 + pluginstate[1] + 3 - 4],0.5, 0]
RefreshRate = 0.5
Position = 0,-0.0177,-0.0096

;5
[Object]
States = ../../3D  cab/TOD/Stations-SP/{Branch Folder Name}/{Station File Name}.b3d
StateFunction = if[(pluginstate[20]+(1000*pluginstate[22]))=={Route Code} & (pluginstate[10] == -1), pluginstate[1] + 4 - 4, -1]
RefreshRate = 0.5
Position = 0,-0.0236,-0.0128
[Object]
States = ../../3D  cab/TOD/Active-Skip.b3d
StateFunction = ((pluginstate[20]+(1000*pluginstate[22]))=={Route Code} & ((pluginstate[10] == -1) & sign[pluginstate[1] + 4 - 4] >= 0) & ((pluginstate[1] + 4 - 4) <= {Index of Terminal})) - 1
TextureShiftYFunction = if[!pluginstate[100 + pluginstate[1] + 4 - 4],0.5, 0]
RefreshRate = 0.5
Position = 0,-0.0236,-0.0128

;6
[Object]
States = ../../3D  cab/TOD/Stations-SP/{Branch Folder Name}/{Station File Name}.b3d
StateFunction = if[(pluginstate[20]+(1000*pluginstate[22]))=={Route Code} & (pluginstate[10] == -1), pluginstate[1] + 5 - 4, -1]
RefreshRate = 0.5
Position = 0,-0.0295,-0.0160
[Object]
States = ../../3D  cab/TOD/Active-Skip.b3d
StateFunction = ((pluginstate[20]+(1000*pluginstate[22]))=={Route Code} & ((pluginstate[10] == -1) & sign[pluginstate[1] + 5 - 4] >= 0) & ((pluginstate[1] + 5 - 4) <= {Index of Terminal})) - 1
TextureShiftYFunction = if[!pluginstate[100 + pluginstate[1] + 5 - 4],0.5, 0]
RefreshRate = 0.5
Position = 0,-0.0295,-0.0160

;7
[Object]
States = ../../3D  cab/TOD/Stations-SP/{Branch Folder Name}/{Station File Name}.b3d
StateFunction = if[(pluginstate[20]+(1000*pluginstate[22]))=={Route Code} & (pluginstate[10] == -1), pluginstate[1] + 6 - 4, -1]
RefreshRate = 0.5
Position = 0,-0.0354,-0.0192
[Object]
States = ../../3D  cab/TOD/Active-Skip.b3d
StateFunction = ((pluginstate[20]+(1000*pluginstate[22]))=={Route Code} & ((pluginstate[10] == -1) & sign[pluginstate[1] + 6 - 4] >= 0) & ((pluginstate[1] + 6 - 4) <= {Index of Terminal})) - 1
TextureShiftYFunction = if[!pluginstate[100 + pluginstate[1] + 6 - 4],0.5, 0]
RefreshRate = 0.5
Position = 0,-0.0354,-0.0192

;8
[Object]
States = ../../3D  cab/TOD/Stations-SP/{Branch Folder Name}/{Station File Name}.b3d
StateFunction = if[(pluginstate[20]+(1000*pluginstate[22]))=={Route Code} & (pluginstate[10] == -1), pluginstate[1] + 7 - 4, -1]
RefreshRate = 0.5
Position = 0,-0.0413,-0.0224
[Object]
States = ../../3D  cab/TOD/Active-Skip.b3d
StateFunction = ((pluginstate[20]+(1000*pluginstate[22]))=={Route Code} & ((pluginstate[10] == -1) & sign[pluginstate[1] + 7 - 4] >= 0) & ((pluginstate[1] + 7 - 4) <= {Index of Terminal})) - 1
TextureShiftYFunction = if[!pluginstate[100 + pluginstate[1] + 7 - 4],0.5, 0]
RefreshRate = 0.5
Position = 0,-0.0413,-0.0224

;9
[Object]
States = ../../3D  cab/TOD/Stations-SP/{Branch Folder Name}/{Station File Name}.b3d
StateFunction = if[(pluginstate[20]+(1000*pluginstate[22]))=={Route Code} & (pluginstate[10] == -1), pluginstate[1] + 8 - 4, -1]
RefreshRate = 0.5
Position = 0,-0.0472,-0.0256
[Object]
States = ../../3D  cab/TOD/Active-Skip.b3d
StateFunction = ((pluginstate[20]+(1000*pluginstate[22]))=={Route Code} & ((pluginstate[10] == -1) & sign[pluginstate[1] + 8 - 4] >= 0) & ((pluginstate[1] + 8 - 4) <= {Index of Terminal})) - 1
TextureShiftYFunction = if[!pluginstate[100 + pluginstate[1] + 8 - 4],0.5, 0]
RefreshRate = 0.5
Position = 0,-0.0472,-0.0256

;10
[Object]
States = ../../3D  cab/TOD/Stations-SP/{Branch Folder Name}/{Station File Name}.b3d
StateFunction = if[(pluginstate[20]+(1000*pluginstate[22]))=={Route Code} & (pluginstate[10] == -1), pluginstate[1] + 9 - 4, -1]
RefreshRate = 0.5
Position = 0,-0.0531,-0.0288
[Object]
States = ../../3D  cab/TOD/Active-Skip.b3d
StateFunction = ((pluginstate[20]+(1000*pluginstate[22]))=={Route Code} & (((pluginstate[10] == -1)) & sign[pluginstate[1] + 9 - 4] >= 0) & ((pluginstate[1] + 9 - 4) <= {Index of Terminal})) - 1
TextureShiftYFunction = if[!pluginstate[100 + pluginstate[1] + 9 - 4],0.5, 0]
RefreshRate = 0.5
Position = 0,-0.0531,-0.0288

;~~~~~~~~~~~~~~~~~~~
;DESTINATION PREVIEW
;~~~~~~~~~~~~~~~~~~~

[Object]
States = ../../3D  cab/TOD/Terminal Previews.b3d
StateFunction = ( (pluginstate[20]+(1000*pluginstate[22]))=={Route Code} & (!pluginstate[10]) * (pluginstate[23] != 4) ) - 1
TextureShiftYFunction = Reciprocal[42] * {Terminal Interval}
TextureShiftXFunction = 0.5 * (pluginstate[47] == 1)
RefreshRate = 1.5

;-> BRANCH 1

[Object]
States = ../../3D  cab/TOD/Branch Previews.b3d
StateFunction = ( (pluginstate[20]+(1000*pluginstate[22]))=={Route Code} & (!pluginstate[10]) ) - 1
TextureShiftYFunction = if[pluginstate[23] == 4, Reciprocal[25] * 22 ,Reciprocal[25] * {Primary Branch Interval}]
TextureShiftXFunction = 0.5 * (pluginstate[47] == 1)
Position = 0,-0.005,-0.0027
RefreshRate = 1.5

;-> BRANCH 2

[Object]
States = ../../3D  cab/TOD/Branch Previews.b3d
StateFunction = ( (pluginstate[20]+(1000*pluginstate[22]))=={Route Code} & (!pluginstate[10]) * (pluginstate[23] != 4) ) - 1
TextureShiftYFunction = Reciprocal[25] * {Secondary Branch Interval}
TextureShiftXFunction = 0.5 * (pluginstate[47] == 1)
Position = 0,-0.01,-0.0054
RefreshRate = 1.5

;\\\\\\\\\\\\\\\\\\\\\\\\\\\\\\
;//////////////////////////////
;[============================]
;||;;;;;--;== LEDs ==;--;;;;;||
;[============================]
;\\\\\\\\\\\\\\\\\\\\\\\\\\\\\\
;//////////////////////////////

;[============================]
; ------ Interior LEDs -------
;[============================]

;=====================
;+++++++++++++++++++++
;Phase 1 - Destination
;+++++++++++++++++++++
;=====================

;---------------------------//

[Object]
States = ../../Body/Signage/Interior/Object Files/Stations/{Branch Folder Name}/{Station File Name}.b3d
RotateXFunction = -acceleration/1000
RotateXDamping = 10, 0.25
StateFunction = if[(pluginstate[63] == 1) * ((pluginstate[23] != 1) & (pluginstate[23] != 4)) * ((pluginstate[20]+(1000*pluginstate[22]))=={Route Code}) * cameramode, pluginstate[67] , -1]

;'\\---------------------------;

;=====================
;+++++++++++++++++++++
;Phase 3 - Stations
;+++++++++++++++++++++
;=====================

;---------------------------//

[Object]
States = ../../Body/Signage/Interior/Object Files/Stations/{Branch Folder Name}/{Station File Name}.b3d
RotateXFunction = -acceleration/1000
RotateXDamping = 10, 0.25
StateFunction = if[(pluginstate[63] == (3 - (pluginstate[23] == 1 | pluginstate[23] == 4))) * ((pluginstate[20]+(1000*pluginstate[22]))=={Route Code}) * cameramode, pluginstate[65] , -1]

;'\\---------------------------;

;[============================]
; ------ Exterior LEDs -------
;[============================]

;=====================
;+++++++++++++++++++++
;Phase 1 - Destination
;+++++++++++++++++++++
;=====================

;---------------------------//

[Object]
States = ../../Body/Signage/Side/Object Files/Destinations/{Branch Folder Name}/{Station File Name}.b3d
RotateXFunction = -acceleration/1000
RotateXDamping = 10, 0.25
StateFunction = if[ (pluginstate[64] == 1) * (pluginstate[23] != 4) * ((pluginstate[20]+(1000*pluginstate[22]))=={Route Code}) * cameramode * (carNumber == 0 | carNumber == 4 | carNumber == 5 | carNumber == 9) , pluginstate[67] , -1 ]

[Object]
States = ../../Body/Signage/Side/Object Files/DestinationsB/{Branch Folder Name}/{Station File Name}.b3d
RotateXFunction = -acceleration/1000
RotateXDamping = 10, 0.25
StateFunction = if[ (pluginstate[64] == 1) * (pluginstate[23] != 4) * ((pluginstate[20]+(1000*pluginstate[22]))=={Route Code}) * cameramode * (carNumber != 0 & carNumber != 4 & carNumber != 5 & carNumber != 9) , pluginstate[67] , -1 ]

;'\\---------------------------;

;=====================
;+++++++++++++++++++++
;Phase 2 - First Cycle
;+++++++++++++++++++++
;=====================

;---------------------------//

[Object]
States = ../../Body/Signage/Side/Object Files/Cycles.b3d
RotateXFunction = -acceleration/1000
RotateXDamping = 10, 0.25
StateFunction = (pluginstate[64] == 2 - (pluginstate[23] == 4)) * ((pluginstate[20]+(1000*pluginstate[22]))=={Route Code}) * (carNumber == 0 | carNumber == 4 | carNumber == 5 | carNumber == 9) * cameramode - 1
TextureShiftYFunction = (pluginstate[23] != 4) * Reciprocal[64] * mod[{First Cycle Interval},64] + (pluginstate[23] == 4) * Reciprocal[64] * 3
TextureShiftXFunction = (pluginstate[23] != 4) * (floor[{First Cycle Interval}/64] == 1) * 0.5 + (pluginstate[23] == 4) * (floor[67/64] == 1) * 0.5

[Object]
States = ../../Body/Signage/Side/Object Files/CyclesB.b3d
RotateXFunction = -acceleration/1000
RotateXDamping = 10, 0.25
StateFunction = (pluginstate[64] == 2 - (pluginstate[23] == 4)) * ((pluginstate[20]+(1000*pluginstate[22]))=={Route Code}) * (carNumber != 0 & carNumber != 4 & carNumber != 5 & carNumber != 9) * cameramode - 1
TextureShiftYFunction = (pluginstate[23] != 4) * Reciprocal[64] * mod[{First Cycle Interval},64] + (pluginstate[23] == 4) * Reciprocal[64] * 3 + (pluginstate[23] == 5) * Reciprocal[64] * 4
TextureShiftXFunction = (pluginstate[23] != 4) * (floor[{First Cycle Interval}/64] == 1) * 0.5 + (pluginstate[23] == 4) * (floor[67/64] == 1) * 0.5

;'\\---------------------------;

;=====================
;+++++++++++++++++++++
;Phase 3 - Second Cycle
;+++++++++++++++++++++
;=====================

;---------------------------//

[Object]
States = ../../Body/Signage/Side/Object Files/Cycles.b3d
RotateXFunction = -acceleration/1000
RotateXDamping = 10, 0.25
StateFunction = (pluginstate[64] == 3) * (pluginstate[23] != 4) * ((pluginstate[20]+(1000*pluginstate[22]))=={Route Code}) * (carNumber == 0 | carNumber == 4 | carNumber == 5 | carNumber == 9) * cameramode - 1
TextureShiftYFunction = (pluginstate[23] != 4) * Reciprocal[64] * mod[{Second Cycle Interval},64]
TextureShiftXFunction = (pluginstate[23] != 4) * (floor[{Second Cycle Interval}/64] == 1) * 0.5

[Object]
States = ../../Body/Signage/Side/Object Files/CyclesB.b3d
RotateXFunction = -acceleration/1000
RotateXDamping = 10, 0.25
StateFunction = (pluginstate[64] == 3) * (pluginstate[23] != 4) * ((pluginstate[20]+(1000*pluginstate[22]))=={Route Code}) * (carNumber != 0 & carNumber != 4 & carNumber != 5 & carNumber != 9) * cameramode - 1
TextureShiftYFunction = (pluginstate[23] != 4) * Reciprocal[64] * mod[{Second Cycle Interval},64]
TextureShiftXFunction = (pluginstate[23] != 4) * (floor[{Second Cycle Interval}/64] == 1) * 0.5

;'\\---------------------------;

;\\---------------------------//;
;////--;-----;======;-----;--\\\;
;    ||  ; STRIPMAP ;    ||     ;
;\\\\--:-----;======;-----;--///;
;//---------------------------\\'
";

        }

        /// <summary>
        /// Returns four mesh templates for station sign objects: the TOD station, the TOD stopping
        /// pattern, the interior LED and the exterior LED. Each loads a "{Branch Name}" texture and
        /// uses {Lower Bounds} and {Upper Bounds} as the V coordinates that crop one station's band
        /// from that texture.
        /// </summary>
        public override void GetB3DTemplates(out string TODStations, out string TODStationsSP, out string LEDStations, out string ExtLEDStations)
        {

            // The TOD station quad maps U from 0 to 0.5, so it shows only the left half of the
            // texture. The NEXT object's 0.5 X texture shift in the program template moves it to
            // the right half.
            TODStations = @"
;---------------
;TOD By SampleAuthor
;---------------

[MeshBuilder]
Vertex 0.9399,2.1276,7.1155
Vertex 0.8806,2.1276,7.1155
Vertex 0.8806,2.1316,7.1177
Vertex 0.9399,2.1316,7.1177
Face 0,1,2,3
[Texture]
Load ../../{Branch Name} Stations.png
Coordinates 0,0.5,{Lower Bounds}
Coordinates 1,0,{Lower Bounds}
Coordinates 2,0,{Upper Bounds}
Coordinates 3,0.5,{Upper Bounds}

EmissiveColor 255,255,255

Translate 0,0,-0.0002";

            // The stopping-pattern quad maps the full U range from 0 to 1, and white is set
            // transparent so only the text shows over the TOD.
            TODStationsSP = @"
;---------------
;TOD By SampleAuthor
;---------------

[MeshBuilder]
Vertex 1.0014,2.1204,7.1117
Vertex 0.8785,2.1204,7.1117
Vertex 0.8785,2.1261,7.1147
Vertex 1.0014,2.1261,7.1147
Face 0,1,2,3
[Texture]
Load ../../{Branch Name} Stations-SP.png
Coordinates 0,1,{Lower Bounds}
Coordinates 1,0,{Lower Bounds}
Coordinates 2,0,{Upper Bounds}
Coordinates 3,1,{Upper Bounds}

EmissiveColor 255,255,255
Transparent 255,255,255
Translate 0,0,-0.0005";

            // Two quads share one set of bounds, so both show the same station band. The texture
            // path climbs three folders, where the TOD meshes climb two.
            LEDStations = @"
;---------------
;LEDs By SampleAuthor
;---------------
[MeshBuilder]
Vertex 0.5030, 3.1841, 3.0776
Vertex -0.4900, 3.1841, 3.0776
Vertex -0.4900, 3.2563, 3.0776
Vertex 0.5030, 3.2563, 3.0776

Vertex -0.4900, 3.1841, -3.6566
Vertex 0.5030, 3.1841, -3.6566
Vertex 0.5030, 3.2563, -3.6566
Vertex -0.4900, 3.2563, -3.6566
Face 0, 1, 2, 3
Face 4, 5, 6, 7
[Texture]
Load ../../../Textures/{Branch Name} Stations.png
Coordinates 0, 1, {Lower Bounds}
Coordinates 1, 0, {Lower Bounds}
Coordinates 2, 0, {Upper Bounds}
Coordinates 3, 1, {Upper Bounds}

Coordinates 4, 1, {Lower Bounds}
Coordinates 5, 0, {Lower Bounds}
Coordinates 6, 0, {Upper Bounds}
Coordinates 7, 1, {Upper Bounds}
BlendMode Additive, 0, DivideExponent2,
Emissivecolor 255,255,255";

            // Same structure as the interior LED template: two quads using the same station band,
            // but placed at different X and Z positions.
            ExtLEDStations = @"
;---------------
;LEDs By SampleAuthor
;---------------
[MeshBuilder]
Vertex 1.326519, 2.7406, 2.7444 
Vertex 1.326519, 2.7406, 1.7667
Vertex 1.326519, 2.8105, 1.7667
Vertex 1.326519, 2.8105, 2.7444

Vertex -1.311787, 2.7406, -3.3862
Vertex -1.311787, 2.7406, -2.4085
Vertex -1.311787, 2.8105, -2.4085
Vertex -1.311787, 2.8105, -3.3862
Face 0, 1, 2, 3
Face 4, 5, 6, 7
[Texture]
Load ../../../Textures/{Branch Name} Stations.png
Coordinates 0, 1, {Lower Bounds}
Coordinates 1, 0, {Lower Bounds}
Coordinates 2, 0, {Upper Bounds}
Coordinates 3, 1, {Upper Bounds}

Coordinates 4, 1, {Lower Bounds}
Coordinates 5, 0, {Lower Bounds}
Coordinates 6, 0, {Upper Bounds}
Coordinates 7, 1, {Upper Bounds}
Emissivecolor 255,255,255
BlendMode Additive";
        }

        /// <summary>
        /// Returns alternate templates for the B variant of the signs.
        /// </summary>
        public override void GetB3DTemplatesB(out string LEDStationsB, out string ExtLEDStationsB)
        {
            LEDStationsB = "";

            // Same as ExtLEDStations except for the Z positions of both quads; texture, bounds
            // placeholders and blending are identical.
            ExtLEDStationsB = @"
;---------------
;LEDs By SampleAuthor
;---------------
[MeshBuilder]
Vertex 1.326519, 2.7406, 2.7702 
Vertex 1.326519, 2.7406, 1.7922
Vertex 1.326519, 2.8105, 1.7922
Vertex 1.326519, 2.8105, 2.7702

Vertex -1.311787, 2.7406, -2.5777
Vertex -1.311787, 2.7406, -1.5988
Vertex -1.311787, 2.8105, -1.5988
Vertex -1.311787, 2.8105, -2.5777
Face 0, 1, 2, 3
Face 4, 5, 6, 7
[Texture]
Load ../../../Textures/{Branch Name} Stations.png
Coordinates 0, 1, {Lower Bounds}
Coordinates 1, 0, {Lower Bounds}
Coordinates 2, 0, {Upper Bounds}
Coordinates 3, 1, {Upper Bounds}

Coordinates 4, 1, {Lower Bounds}
Coordinates 5, 0, {Lower Bounds}
Coordinates 6, 0, {Upper Bounds}
Coordinates 7, 1, {Upper Bounds}
Emissivecolor 255,255,255
BlendMode Additive";
        }
    }
}
