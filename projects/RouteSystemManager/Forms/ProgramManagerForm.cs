/*
 * Loads the program files (.pdat) of the current route system's active consist into a list, shows
 * them in a read-only grid, and lets the user add, edit, duplicate, duplicate with the direction
 * and station order reversed, remove and export them. ImportedPrograms is the shared state.
 * ImportAllPrograms rebuilds it from disk, RefreshProgramGrid draws one row per entry, and SetTag
 * links each row back to its ProgramData by display code. Each action handler first writes or
 * deletes files, then calls ImportAllPrograms and then RefreshProgramGrid, so the grid reflects
 * what is on disk. During import, empty announcer and service-bound fields are filled from the
 * program's line, direction, branch, terminal, day and express stops.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using GalriRo;
using GalriRo.ADivision;
using GalriRo.Helpers;
using GalriRo.Models;
using RouteSystemManager.Models;
using RouteSystemManager.Services;
using RouteSystemManager.Tools;

namespace RouteSystemManager.Forms
{
    public partial class ProgramManagerForm : Form
    {
        private ProgramFileWatcher fileWatcher;
        /// <summary>
        /// In-memory programs for the active consist, rebuilt by each ImportAllPrograms call. Grid
        /// row Tags hold references to these same objects, so a handler that reads a Tag works on
        /// the instance that was loaded, until the next import replaces the list's contents.
        /// </summary>
        private List<ProgramData> ImportedPrograms = new List<ProgramData>();
        public ProgramManagerForm()
        {
            // Must run first: RefreshProgramGrid and SetTag read dgvPrograms and its named
            // columns, which only exist after the designer setup has run.
            InitializeComponent();
            // Runs before the first import, so any file changes it makes are already on disk when
            // ImportAllPrograms reads the folder.
            ProgramFileMigrator.RunOnceAtStartup();
            ImportAllPrograms();
            RefreshProgramGrid();

        }
        /// <summary>
        /// For each grid row, finds the first imported program whose display code equals the row's
        /// ProgramCode cell. If two programs produce the same display code, both rows get the first
        /// one. A row with no match keeps a null Tag, because rows are freshly created by
        /// RefreshProgramGrid.
        /// </summary>
        private void SetTag()
        {
            // Link grid rows to the corresponding ProgramData by program code
            foreach (DataGridViewRow row in dgvPrograms.Rows)
            {
                // An empty cell gives null here, which matches a program only if
                // GenerateDisplayCode also returns null.
                var programCode = row.Cells["ProgramCode"].Value?.ToString();
                var program = ImportedPrograms.FirstOrDefault(p =>
                     ProgramMetadataService.GenerateDisplayCode(p) == programCode);

                // Leaving Tag null makes the edit, duplicate and remove handlers report "Failed to
                // retrieve" for this row or skip it.
                if (program != null)
                {
                    row.Tag = program;  // Attach ProgramData to the row
                }
            }
        }



        /// <summary>
        /// Rebuilds ImportedPrograms from disk in several steps: find the consist folder, load
        /// every .pdat beneath it, drop files that fail validation, prefill announcement text, keep
        /// only programs whose Class equals the current system's Name, re-link stale station
        /// references, write each kept program back through SaveProgramToFiles, and finally pass
        /// the whole list to AssemblePrograms. Every action handler calls this after changing
        /// files, so it defines what the grid can show.
        /// </summary>
        public void ImportAllPrograms()
        {
            // Precondition: RouteSystemService.CurrentSystem must be set before this runs, because
            // it is dereferenced here without a null check, including on the constructor path.
            string programDirectory = PathHelper.GetFolderForConsist(RouteSystemService.CurrentSystem.ActiveConsist);

            //reset the list.
            ImportedPrograms.Clear();

            // When the folder is missing, the list stays empty, AssemblePrograms is not called,
            // and the grid ends up with no rows.
            if (!Directory.Exists(programDirectory))
                return;
            // AllDirectories also picks up .pdat files in subfolders of the consist folder, so
            // nested files are imported as well.
            foreach (string filePath in Directory.GetFiles(programDirectory, "*.pdat", SearchOption.AllDirectories))
            {
                // Only the validation call sits inside the try below. The only error that makes
                // this loop skip a file is the InvalidOperationException that ValidateProgramData
                // throws.
                ProgramData data = XmlProgramService.LoadFromFile(filePath);
                try
                {
                    ValidateProgramData(data);
                }
                catch (InvalidOperationException)
                {
                    // A file that fails validation is skipped with no message: it is not listed,
                    // not prefilled and not written back.
                    continue;
                }
                // Prefill runs before the class check, so programs belonging to another system are
                // also filled in memory, but only matching ones are kept and saved.
                PrefillAnnouncements(data);
                // Programs of other route systems in the same folder are ignored, because the
                // program's Class must equal the current system's Name.
                if (data.Class == RouteSystemService.CurrentSystem.Name)
                {
                    // Re-links stations whose stored reference no longer appears in their own
                    // branch's station list.
                    foreach (var station in data.Stations)
                    {
                        // A station counts as current only when its branch lists a station with
                        // the same name and the same location. A changed location alone is enough
                        // to trigger the replacement below.
                        if (!station.Branch.Stations.Exists(s => s.Name == station.Station.Name && s.Location == station.Station.Location))
                        {
                            // The replacement is looked up in the global Branches list, by branch
                            // name and then by station name only, so the first station with that
                            // name on the branch is taken whatever its location.
                            station.Station = Branches.BranchesList.Find(b => b.Name == station.Branch.Name).Stations.Find(s => s.Name == station.Station.Name);
                        }
                    }
                    // Added before the save, so the list order follows the order
                    // Directory.GetFiles returned the files in, and that order is also the row
                    // order in the grid.
                    ImportedPrograms.Add(data);
                    // Writes the program back on every import, so prefilled announcement text and
                    // re-linked stations are passed to SaveProgramToFiles each time the list is
                    // rebuilt.
                    RouteSystemService.SaveProgramToFiles(data);
                }
            }
                // Called once, after every file has been processed, with the complete list of kept
                // programs.
                TemplateRenderer.AssemblePrograms(ImportedPrograms);
        }

        /// <summary>
        /// Fills two AnnouncementInfo fields per station, and only when they are null or empty, so
        /// text already present is never overwritten. Because it runs on every import, a field this
        /// code leaves empty is tried again next time. The announcer depends only on the line.
        /// Service bounds depend on the direction, the station's own branch name, whether the
        /// program has an Express stop on a branch, the terminal, the day and sometimes the line.
        /// </summary>
        private void PrefillAnnouncements(ProgramData data)
        {
            foreach (var station in data.Stations)
            {
                // prefill announcer
                if (string.IsNullOrEmpty(station.AnnouncementInfo.Announcer))
                {
                    // Lines One to Three share one announcer name, lines Four to Six share
                    // another, and Seven and S each get their own. Any other line leaves the
                    // announcer empty.
                    switch (data.Line)
                    {
                        case LineType.One:
                        case LineType.Two:
                        case LineType.Three:
                            station.AnnouncementInfo.Announcer = "Dianne";
                            break;
                        case LineType.Four:
                        case LineType.Five:
                        case LineType.Six:
                            station.AnnouncementInfo.Announcer = "Jessica";
                            break;
                        case LineType.Seven:
                            station.AnnouncementInfo.Announcer = "Kathleen";
                            break;
                        case LineType.S:
                            station.AnnouncementInfo.Announcer = "Annie";
                            break;
                        default:
                            break;
                    }
                }
                // prefill service bound
                if (string.IsNullOrEmpty(station.AnnouncementInfo.ServiceBounds))
                {
                    // Only NB and SB set service bounds. A program with any other direction keeps
                    // empty bounds.
                    if (data.Direction == DirectionType.NB)
                    {
                        // Switches on the station's own branch name, so every station of one
                        // program on the same branch gets the same text. Branch names not listed
                        // here leave the field empty.
                        switch (station.Branch.Name)
                        {
                            case "Dyre Av":
                                station.AnnouncementInfo.ServiceBounds = @"Manhattan";
                                break;
                            case "White Plains Rd":
                                // When any of the program's White Plains Rd stations has
                                // ServiceType.Express, the Manhattan or Manhattan Local text is
                                // chosen. When none has, the text is Manhattan Express. The query
                                // is rerun for every station on the branch.
                                if (data.Stations.Where(b => b.Branch.Name == "White Plains Rd").ToList().Exists(s => s.Station.ServiceType == ServiceType.Express))
                                {
                                    // Example: a weekend program with an Express station on this
                                    // branch gets "Manhattan Local", and the same program on a
                                    // weekday gets "Manhattan".
                                    if (data.Day == DayType.Weekend)
                                        station.AnnouncementInfo.ServiceBounds = @"Manhattan Local";
                                    else
                                        station.AnnouncementInfo.ServiceBounds = @"Manhattan";
                                }
                                else
                                    station.AnnouncementInfo.ServiceBounds = @"Manhattan Express";
                                break;
                            case "Pelham":
                                if (data.Stations.Where(b => b.Branch.Name == "Pelham").ToList().Exists(s => s.Station.ServiceType == ServiceType.Express))
                                {
                                    // Terminal checks come before the day check, so a 3 Av-138 St
                                    // or Hunts Point terminal decides the text even on weekends.
                                    if (data.Terminal == TerminalType._3_Av_138_St)
                                        station.AnnouncementInfo.ServiceBounds = @"3 Av-138 St";
                                    else if (data.Terminal == TerminalType.Hunts_Point_Av)
                                        station.AnnouncementInfo.ServiceBounds = @"Hunts Pt Av Local";
                                    else if (data.Day == DayType.Weekend)
                                        station.AnnouncementInfo.ServiceBounds = @"Manhattan Local";
                                    else
                                        station.AnnouncementInfo.ServiceBounds = @"Manhattan";
                                }
                                else
                                {
                                    station.AnnouncementInfo.ServiceBounds = @"Manhattan Express";
                                }
                                break;
                            case "Jerome Av":
                                if (data.Stations.Where(b => b.Branch.Name == "Jerome Av").ToList().Exists(s => s.Station.ServiceType == ServiceType.Express))
                                {
                                    // With Express stations on Jerome Av, only the 149 St
                                    // Concourse terminal changes the text. Every other terminal
                                    // gives "Manhattan".
                                    if (data.Terminal == TerminalType._149_St_Concourse)
                                        station.AnnouncementInfo.ServiceBounds = "149 St";
                                    else
                                        station.AnnouncementInfo.ServiceBounds = @"Manhattan";
                                }
                                else
                                    station.AnnouncementInfo.ServiceBounds = @"Manhattan Express";
                                break;
                            case "Flushing":
                                if (data.Stations.Where(b => b.Branch.Name == "Flushing").ToList().Exists(s => s.Station.ServiceType == ServiceType.Express))
                                {
                                    if (data.Day == DayType.Weekend)
                                        station.AnnouncementInfo.ServiceBounds = @"Manhattan Local";
                                    else
                                        station.AnnouncementInfo.ServiceBounds = @"Manhattan";
                                }
                                else
                                    station.AnnouncementInfo.ServiceBounds = @"Manhattan Express";
                                break;
                            // The terminal picks the destination part of the text, and the Express
                            // check picks the Local or Express suffix. Terminals not named fall
                            // back to Brooklyn.
                            case "Lexington Av":
                                if (data.Stations.Where(b => b.Branch.Name == "Lexington Av").ToList().Exists(s => s.Station.ServiceType == ServiceType.Express))
                                {
                                    // Example: terminal Grand_Central_42_St with an Express
                                    // station on Lexington Av gives "Grand Central Local". Without
                                    // one, it gives "Grand Central Express".
                                    if (data.Terminal == TerminalType.Bowling_Green)
                                        station.AnnouncementInfo.ServiceBounds = @"Bowling Green Local";
                                    else if (data.Terminal == TerminalType.Grand_Central_42_St)
                                        station.AnnouncementInfo.ServiceBounds = @"Grand Central Local";
                                    else if (data.Terminal == TerminalType.Brooklyn_Bridge)
                                        station.AnnouncementInfo.ServiceBounds = @"Brooklyn Bridge Local";
                                    else
                                        station.AnnouncementInfo.ServiceBounds = @"Brooklyn Local";
                                }
                                else
                                {
                                    if (data.Terminal == TerminalType.Bowling_Green)
                                        station.AnnouncementInfo.ServiceBounds = @"Bowling Green Express";
                                    else if (data.Terminal == TerminalType.Grand_Central_42_St)
                                        station.AnnouncementInfo.ServiceBounds = @"Grand Central Express";
                                    else if (data.Terminal == TerminalType.Brooklyn_Bridge)
                                        station.AnnouncementInfo.ServiceBounds = @"Brooklyn Bridge Express";
                                    else
                                        station.AnnouncementInfo.ServiceBounds = @"Brooklyn Express";
                                }
                                break;
                            case "Lenox Av":
                                // This check looks at the program's 7 Av stations, not its Lenox
                                // Av ones, so Lenox Av stations take their Local or plain Brooklyn
                                // text from the 7 Av part of the route.
                                if (data.Stations.Where(b => b.Branch.Name == "7 Av").ToList().Exists(s => s.Station.ServiceType == ServiceType.Express))
                                    station.AnnouncementInfo.ServiceBounds = @"Brooklyn Local";
                                else
                                    station.AnnouncementInfo.ServiceBounds = @"Brooklyn";
                                break;
                            case "7 Av":
                                // For line One, every northbound 7 Av station gets "South Ferry"
                                // before any terminal or Express check is made.
                                if (data.Line == LineType.One)
                                {
                                    station.AnnouncementInfo.ServiceBounds = "South Ferry";
                                    // Continue moves straight to the next station. Nothing follows
                                    // this switch in the loop body, so the effect here is the same
                                    // as break.
                                    continue;
                                }
                                if (data.Stations.Where(b => b.Branch.Name == "7 Av").ToList().Exists(s => s.Station.ServiceType == ServiceType.Express))
                                {
                                    // Example: line Two, terminal Times_Sq_42_St, with an Express
                                    // station on 7 Av gives "Times Sq Local". Terminals not listed
                                    // give "Brooklyn Local", or "Brooklyn Express" in the branch
                                    // below.
                                    if (data.Terminal == TerminalType.South_Ferry)
                                        station.AnnouncementInfo.ServiceBounds = "South Ferry Local";
                                    else if (data.Terminal == TerminalType.Rector_St)
                                        station.AnnouncementInfo.ServiceBounds = "Rector St Local";
                                    else if (data.Terminal == TerminalType.South_Ferry_Wall_St)
                                        station.AnnouncementInfo.ServiceBounds = "Chambers St Local";
                                    else if (data.Terminal == TerminalType.Times_Sq_42_St)
                                        station.AnnouncementInfo.ServiceBounds = @"Times Sq Local";
                                    else
                                        station.AnnouncementInfo.ServiceBounds = @"Brooklyn Local";
                                }
                                else
                                {
                                    if (data.Terminal == TerminalType.South_Ferry)
                                        station.AnnouncementInfo.ServiceBounds = "South Ferry Express";
                                    else if (data.Terminal == TerminalType.Rector_St)
                                        station.AnnouncementInfo.ServiceBounds = "Rector St Express";
                                    else if (data.Terminal == TerminalType.South_Ferry_Wall_St)
                                        station.AnnouncementInfo.ServiceBounds = "Chambers St Express";
                                    else if (data.Terminal == TerminalType.Times_Sq_42_St)
                                        station.AnnouncementInfo.ServiceBounds = @"Times Sq Express";
                                    else
                                        station.AnnouncementInfo.ServiceBounds = @"Brooklyn Express";
                                }
                                break;
                            case "Eastern Pkwy":
                                if (data.Stations.Where(b => b.Branch.Name == "Eastern Pkwy").ToList().Exists(s => s.Station.ServiceType == ServiceType.Express))
                                {
                                    // Only the Utica Av, New Lots Av and Flatbush Av terminals set
                                    // text on northbound Eastern Pkwy. Any other terminal leaves
                                    // the field empty, so a later import tries again.
                                    if (data.Terminal == TerminalType.Crown_Hts_Utica_Av)
                                        station.AnnouncementInfo.ServiceBounds = @"Utica Av";
                                    else if (data.Terminal == TerminalType.New_Lots_Av)
                                        station.AnnouncementInfo.ServiceBounds = @"New Lots Av Local";
                                    else if (data.Terminal == TerminalType.Flatbush_Av)
                                        station.AnnouncementInfo.ServiceBounds = @"Flatbush Av Local";
                                }
                                else
                                {
                                    if (data.Terminal == TerminalType.Crown_Hts_Utica_Av)
                                        station.AnnouncementInfo.ServiceBounds = @"Utica Av Express";
                                    else if (data.Terminal == TerminalType.New_Lots_Av)
                                        station.AnnouncementInfo.ServiceBounds = @"New Lots Av Express";
                                    else if (data.Terminal == TerminalType.Flatbush_Av)
                                        station.AnnouncementInfo.ServiceBounds = @"Flatbush Av Express";
                                }
                                break;
                            case "Nostrand Av":
                                // The Local suffix needs both conditions: line Five and at least
                                // one Express station on Eastern Pkwy. For example, line Two with
                                // Express stations there still gets plain "Flatbush Av".
                                if (data.Stations.Where(b => b.Branch.Name == "Eastern Pkwy").ToList().Exists(s => s.Station.ServiceType == ServiceType.Express) && data.Line == LineType.Five)
                                    station.AnnouncementInfo.ServiceBounds = @"Flatbush Av Local";
                                else
                                    station.AnnouncementInfo.ServiceBounds = @"Flatbush Av";
                                break;
                            default:
                                break;
                        }
                    }
                    else if (data.Direction == DirectionType.SB)
                    {
                        switch (station.Branch.Name)
                        {
                            case "Dyre Av":
                                // Southbound Dyre Av looks only at the day, not at Express
                                // stations or the terminal.
                                if (data.Day == DayType.Weekend)
                                    station.AnnouncementInfo.ServiceBounds = @"Eastchester Local";
                                else
                                    station.AnnouncementInfo.ServiceBounds = @"Eastchester";
                                break;
                            case "White Plains Rd":
                                if (data.Stations.Where(b => b.Branch.Name == "White Plains Rd").ToList().Exists(s => s.Station.ServiceType == ServiceType.Express))
                                {
                                    // Inside the Express case, the day picks the Local or plain
                                    // suffix and the terminal picks the destination. Terminals
                                    // outside these four leave the field empty in all three
                                    // branches below.
                                    if (data.Day == DayType.Weekend)
                                    {
                                        if (data.Terminal == TerminalType.Wakefield_241_St)
                                            station.AnnouncementInfo.ServiceBounds = @"Wakefield Local";
                                        else if (data.Terminal == TerminalType.Nereid_Av)
                                            station.AnnouncementInfo.ServiceBounds = @"Nereid Av Local";
                                        else if (data.Terminal == TerminalType.Eastchester_Dyre)
                                            station.AnnouncementInfo.ServiceBounds = @"Eastchester Local";
                                        else if (data.Terminal == TerminalType.E_180_St)
                                            station.AnnouncementInfo.ServiceBounds = @"E 180 St Local";
                                    }
                                    else
                                    {
                                        if (data.Terminal == TerminalType.Wakefield_241_St)
                                            station.AnnouncementInfo.ServiceBounds = @"Wakefield";
                                        else if (data.Terminal == TerminalType.Nereid_Av)
                                            station.AnnouncementInfo.ServiceBounds = @"Nereid Av";
                                        else if (data.Terminal == TerminalType.Eastchester_Dyre)
                                            station.AnnouncementInfo.ServiceBounds = @"Eastchester";
                                        else if (data.Terminal == TerminalType.E_180_St)
                                            station.AnnouncementInfo.ServiceBounds = @"E 180 St";
                                    }
                                }
                                else
                                {
                                    if (data.Terminal == TerminalType.Wakefield_241_St)
                                        station.AnnouncementInfo.ServiceBounds = @"Wakefield Express";
                                    else if (data.Terminal == TerminalType.Nereid_Av)
                                        station.AnnouncementInfo.ServiceBounds = @"Nereid Av Express";
                                    else if (data.Terminal == TerminalType.Eastchester_Dyre)
                                        station.AnnouncementInfo.ServiceBounds = @"Eastchester Express";
                                    else if (data.Terminal == TerminalType.E_180_St)
                                        station.AnnouncementInfo.ServiceBounds = @"E 180 St Express";
                                }
                                break;
                            case "Pelham":
                                if (data.Stations.Where(b => b.Branch.Name == "Pelham").ToList().Exists(s => s.Station.ServiceType == ServiceType.Express))
                                {
                                    // Hunts_Point_Av gives "Hunts Pt Av Local" in both the Express
                                    // and the non-Express branch. Other terminals not listed leave
                                    // the field empty.
                                    if (data.Terminal == TerminalType.Pelham_Bay_Park)
                                        station.AnnouncementInfo.ServiceBounds = @"Pelham Local";
                                    else if (data.Terminal == TerminalType.Hunts_Point_Av)
                                        station.AnnouncementInfo.ServiceBounds = @"Hunts Pt Av Local";
                                    else if (data.Terminal == TerminalType.Parkchester)
                                        station.AnnouncementInfo.ServiceBounds = @"Parkchester Local";
                                }
                                else
                                {
                                    if (data.Terminal == TerminalType.Pelham_Bay_Park)
                                        station.AnnouncementInfo.ServiceBounds = @"Pelham Express";
                                    else if (data.Terminal == TerminalType.Hunts_Point_Av)
                                        station.AnnouncementInfo.ServiceBounds = @"Hunts Pt Av Local";
                                    else if (data.Terminal == TerminalType.Parkchester)
                                        station.AnnouncementInfo.ServiceBounds = @"Parkchester Express";
                                }
                                break;
                            case "Jerome Av":
                                if (data.Stations.Where(b => b.Branch.Name == "Jerome Av").ToList().Exists(s => s.Station.ServiceType == ServiceType.Express))
                                {
                                    // The 149 St Concourse terminal gives "149 St" in both
                                    // branches. "Bedford Pk Blvd" can only be set when the program
                                    // has Express stations on Jerome Av.
                                    if (data.Terminal == TerminalType._149_St_Concourse)
                                        station.AnnouncementInfo.ServiceBounds = "149 St";
                                    else if (data.Terminal == TerminalType.Bedford_Park_Blvd_Grand_Concourse)
                                        station.AnnouncementInfo.ServiceBounds = "Bedford Pk Blvd";
                                    else if (data.Terminal == TerminalType._205_St)
                                        station.AnnouncementInfo.ServiceBounds = @"Burnside Av Local";
                                    else
                                        station.AnnouncementInfo.ServiceBounds = @"Woodlawn";
                                }
                                else
                                {
                                    if (data.Terminal == TerminalType._149_St_Concourse)
                                        station.AnnouncementInfo.ServiceBounds = "149 St";
                                    else if (data.Terminal == TerminalType._205_St)
                                        station.AnnouncementInfo.ServiceBounds = @"Burnside Av Express";
                                    else
                                        station.AnnouncementInfo.ServiceBounds = @"Woodlawn Express";
                                }
                                break;
                            case "Flushing":
                                // Same day-based pattern as northbound Flushing, with Flushing as
                                // the destination instead of Manhattan.
                                if (data.Stations.Where(b => b.Branch.Name == "Flushing").ToList().Exists(s => s.Station.ServiceType == ServiceType.Express))
                                {
                                    if (data.Day == DayType.Weekend)
                                        station.AnnouncementInfo.ServiceBounds = @"Flushing Local";
                                    else
                                        station.AnnouncementInfo.ServiceBounds = @"Flushing";
                                }
                                else
                                    station.AnnouncementInfo.ServiceBounds = @"Flushing Express";
                                break;
                            case "Lexington Av":
                                if (data.Stations.Where(b => b.Branch.Name == "Lexington Av").ToList().Exists(s => s.Station.ServiceType == ServiceType.Express))
                                {
                                    if (data.Terminal == TerminalType._125_St)
                                        station.AnnouncementInfo.ServiceBounds = @"125 St Local";
                                    else station.AnnouncementInfo.ServiceBounds = @"Bronx Local";
                                }
                                else
                                {
                                    if (data.Terminal == TerminalType._125_St)
                                        station.AnnouncementInfo.ServiceBounds = @"125 St Express";
                                    else station.AnnouncementInfo.ServiceBounds = @"Bronx Express";
                                }
                                break;
                            case "Lenox Av":
                                // As on the northbound side, the Express check reads the 7 Av
                                // stations. The _145_St_ex_Lenox terminal gives the same "135 St
                                // Express" text in both branches.
                                if (data.Stations.Where(b => b.Branch.Name == "7 Av").ToList().Exists(s => s.Station.ServiceType == ServiceType.Express))
                                {
                                    if (data.Terminal == TerminalType.Amsterdam_Av_ex_Lenox)
                                        station.AnnouncementInfo.ServiceBounds = @"Harlem-148 St Local";
                                    else if (data.Terminal == TerminalType._145_St_ex_Lenox)
                                        station.AnnouncementInfo.ServiceBounds = @"135 St Express";
                                    else station.AnnouncementInfo.ServiceBounds = @"Bronx Local";
                                }
                                else
                                {
                                    if (data.Terminal == TerminalType.Amsterdam_Av_ex_Lenox)
                                        station.AnnouncementInfo.ServiceBounds = @"Harlem-148 St";
                                    else if (data.Terminal == TerminalType._145_St_ex_Lenox)
                                        station.AnnouncementInfo.ServiceBounds = @"135 St Express";
                                    else station.AnnouncementInfo.ServiceBounds = @"Bronx";
                                }
                                break;
                            case "7 Av":
                                if (data.Stations.Where(b => b.Branch.Name == "7 Av").ToList().Exists(s => s.Station.ServiceType == ServiceType.Express))
                                {
                                    // Checks run in order: the terminals, then ex_Broadway split
                                    // by line, then the 96 St terminal, then line One. Example:
                                    // ex_Broadway on line Three matches none of the earlier checks
                                    // and falls through to "Bronx Local", or "Bronx Express" in
                                    // the branch below.
                                    if (data.Terminal == TerminalType.Amsterdam_Av_ex_Lenox)
                                        station.AnnouncementInfo.ServiceBounds = @"Harlem-148 St Local";
                                    else if (data.Terminal == TerminalType._145_St_ex_Lenox)
                                        station.AnnouncementInfo.ServiceBounds = @"135 St Express";
                                    else if (data.Terminal == TerminalType.ex_Broadway && data.Line == LineType.One)
                                        station.AnnouncementInfo.ServiceBounds = @"137 St";
                                    else if (data.Terminal == TerminalType.ex_Broadway && data.Line == LineType.Two)
                                        station.AnnouncementInfo.ServiceBounds = @"137 St Local via 1";
                                    else if (data.Terminal == TerminalType._96_St_7Av)
                                        station.AnnouncementInfo.ServiceBounds = @"96 St Local";
                                    else if (data.Line == LineType.One)
                                        station.AnnouncementInfo.ServiceBounds = @"Bronx";
                                    else station.AnnouncementInfo.ServiceBounds = @"Bronx Local";
                                }
                                else
                                {
                                    if (data.Terminal == TerminalType.Amsterdam_Av_ex_Lenox)
                                        station.AnnouncementInfo.ServiceBounds = @"Harlem-148 St Express";
                                    else if (data.Terminal == TerminalType._145_St_ex_Lenox)
                                        station.AnnouncementInfo.ServiceBounds = @"135 St Express";
                                    else if (data.Terminal == TerminalType.ex_Broadway && data.Line == LineType.One)
                                        station.AnnouncementInfo.ServiceBounds = @"137 St";
                                    else if (data.Terminal == TerminalType.ex_Broadway && data.Line == LineType.Two)
                                        station.AnnouncementInfo.ServiceBounds = @"137 St Express via 1";
                                    else if (data.Terminal == TerminalType._96_St_7Av)
                                        station.AnnouncementInfo.ServiceBounds = @"96 St Express";
                                    else if (data.Line == LineType.One)
                                        station.AnnouncementInfo.ServiceBounds = @"Bronx";
                                    else station.AnnouncementInfo.ServiceBounds = @"Bronx Express";
                                }
                                break;
                            case "Eastern Pkwy":
                                if (data.Stations.Where(b => b.Branch.Name == "Eastern Pkwy").ToList().Exists(s => s.Station.ServiceType == ServiceType.Express))
                                {
                                    // The _25_St_Bway terminal gives "Borough Hall Local" whether
                                    // or not Eastern Pkwy has Express stations. Crown_Hts_New_Lots
                                    // gives "Atlantic Av" or "Atlantic Av Express".
                                    if (data.Terminal == TerminalType.Crown_Hts_New_Lots)
                                        station.AnnouncementInfo.ServiceBounds = @"Atlantic Av";
                                    else if (data.Terminal == TerminalType._25_St_Bway)
                                        station.AnnouncementInfo.ServiceBounds = @"Borough Hall Local";
                                    else station.AnnouncementInfo.ServiceBounds = @"Manhattan Local";
                                }
                                else
                                {
                                    if (data.Terminal == TerminalType.Crown_Hts_New_Lots)
                                        station.AnnouncementInfo.ServiceBounds = @"Atlantic Av Express";
                                    else if (data.Terminal == TerminalType._25_St_Bway)
                                        station.AnnouncementInfo.ServiceBounds = @"Borough Hall Local";
                                    else station.AnnouncementInfo.ServiceBounds = @"Manhattan Express";
                                }
                                break;
                            case "Nostrand Av":
                                // Mirrors the northbound Nostrand Av rule: "Manhattan Local" only
                                // for line Five with Express stations on Eastern Pkwy, and
                                // "Manhattan" otherwise.
                                if (data.Stations.Where(b => b.Branch.Name == "Eastern Pkwy").ToList().Exists(s => s.Station.ServiceType == ServiceType.Express) && data.Line == LineType.Five)
                                    station.AnnouncementInfo.ServiceBounds = @"Manhattan Local";
                                else station.AnnouncementInfo.ServiceBounds = @"Manhattan";
                                break;
                            default:
                                break;
                        }


                    }
                }
            }
        }

        /// <summary>
        /// Redraws the grid from ImportedPrograms and keeps the user's place. It remembers the
        /// display code of the first selected row, clears all rows, adds one row per program in
        /// list order, restores the Tag links, and then reselects the row whose code matches.
        /// </summary>
        private void RefreshProgramGrid()
        {
            string selectedProgramCode = null;

            // Step 1: Save the selected program code (if any row is selected)
            if (dgvPrograms.SelectedRows.Count > 0)
            {
                // Only the first selected row is remembered, so a multi-row selection comes back
                // as a single selected row.
                selectedProgramCode = dgvPrograms.SelectedRows[0].Cells["ProgramCode"].Value?.ToString();
            }


            // Step 2: Clear and reload the grid
            dgvPrograms.Rows.Clear();
            foreach (var program in ImportedPrograms)
            {
                // Every imported program has passed validation, which rejects an empty station
                // list, so FirstOrDefault finds an element here. The ?? only replaces a null
                // station name with "Unknown".
                var firstStation = (program.Stations.FirstOrDefault().Station.Name) ?? "Unknown" ;
                var lastStation = (program.Stations.LastOrDefault().Station.Name) ?? "Unknown";
                // The same display code is used as the cell text, as the key SetTag matches on,
                // and for reselection, so all three must use GenerateDisplayCode.
                var programCode = ProgramMetadataService.GenerateDisplayCode(program);

                // The values must follow the designer's column order: ProgramCode, Consist,
                // OriginStation, TerminalStation, Comments. The consist column shows the enum's
                // description text rather than its raw name.
                dgvPrograms.Rows.Add(
                    programCode,
                    EnumDisplayHelper.GetEnumDescription(typeof(ConsistType), program.Consist), // human-readable enum string
                    firstStation,
                    lastStation,
                    program.Comments ?? ""
                );
            }
            // Must run after the rows are added. Until then every row's Tag is null and the action
            // handlers cannot find their programs.
            SetTag(); // Update the Tag property of each row to link to the ImportedPrograms

            // Step 3: Reselect the previously selected program
            if (!string.IsNullOrEmpty(selectedProgramCode))
            {
                foreach (DataGridViewRow row in dgvPrograms.Rows)
                {
                    // Compares against the saved code. If the reloaded list no longer holds that
                    // code, for example after a removal, nothing is reselected.
                    if (row.Cells["ProgramCode"].Value?.ToString() == selectedProgramCode)
                    {
                        row.Selected = true;
                        // Setting CurrentCell moves the focus to the restored row. With full-row
                        // selection, this also keeps that row selected.
                        dgvPrograms.CurrentCell = row.Cells[0]; // Ensure focus is on the row
                        break;
                    }
                }
            }
        }
        /// <summary>
        /// Creates a program through the editor, then checks it. The new file is re-imported and
        /// reloaded from SavedFilePath and validated, with a chance to re-edit. If the user
        /// declines, the .pdat and .animated files are deleted. A valid program is checked for a
        /// duplicate ProgramCode and then saved. Closing the first editor with anything but OK
        /// changes nothing.
        /// </summary>
        public void AddNewProgram(object sender, EventArgs e)
        {
            // Open the ProgramEditorForm for a new program
            var editorForm = new ProgramEditorForm(ImportedPrograms); // No program data passed, adding a new program
            // The editor receives the current list, so it can check the new program against the
            // loaded programs.
            if (editorForm.ShowDialog() == DialogResult.OK)
            {
                //reset the stationslist.
                ImportedPrograms.Clear();
                // Re-import so that ImportedPrograms includes the newly written file, provided it
                // passes validation and belongs to the current system. The duplicate check below
                // relies on this.
                ImportAllPrograms();
                // Get the new program data from the Path
                ProgramData newProgram = XmlProgramService.LoadFromFile(editorForm.SavedFilePath);
                // A failed reload stops here, after the import above, so a file that was written
                // stays on disk and can still appear in the grid.
                if (newProgram == null)
                {
                    MessageBox.Show("Failed to retrieve the new program data.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                // Define the .animated file path
                string animatedFilePath = Path.Combine(Path.GetDirectoryName(editorForm.SavedFilePath), Path.GetFileNameWithoutExtension(editorForm.SavedFilePath) + ".animated");

                // Begin the validation and potential re-editing loop
                while (true)
                {
                    // Each pass validates newProgram. On failure the user may re-edit. Yes
                    // followed by OK reloads the file and runs the loop again, while No or a
                    // cancelled editor deletes the files and leaves. A clean validation breaks
                    // out. The sibling path comes from the first save: for example,
                    // folder/A12.pdat gives folder/A12.animated.
                    try
                    {
                        // Validate the new program data (e.g., ensure there are no conflicts)
                        ValidateProgramData(newProgram);
                    }
                    catch (Exception ex)
                    {
                        // Any exception counts as a validation failure here, and its message is
                        // shown to the user.
                        var retryResult = MessageBox.Show(
                            $"The new program is invalid:\n{ex.Message}\n\nWould you like to re-edit the program?",
                            "Validation Error",
                            MessageBoxButtons.YesNo,
                            MessageBoxIcon.Warning
                        );

                        if (retryResult == DialogResult.Yes)
                        {
                            // Open the editor form again to resolve the issue
                            editorForm = new ProgramEditorForm(newProgram, ImportedPrograms);
                            // On re-edit, editorForm is replaced, so the deletion below uses the
                            // path the latest editor reports, while animatedFilePath keeps the
                            // path derived from the first save.
                            if (editorForm.ShowDialog() == DialogResult.OK)
                            {
                                // Reload the updated program data
                                newProgram = XmlProgramService.LoadFromFile(editorForm.SavedFilePath);
                                // Goes back to the top of the loop to validate the reloaded
                                // program.
                                continue; // Re-validate the reloaded program
                            }
                        }

                        // Delete the program and animated files if the user doesn't retry or cancels the editing
                        if (File.Exists(editorForm.SavedFilePath)) File.Delete(editorForm.SavedFilePath);
                        // Reached after No, or after the re-edit editor is closed without OK. The
                        // files are removed, and the re-import below drops the program from the
                        // list.
                        if (File.Exists(animatedFilePath)) File.Delete(animatedFilePath);

                        ImportAllPrograms();
                        RefreshProgramGrid();
                        return;
                    }

                    // Exit loop if no exceptions occur
                    break;
                }

                // Check for duplicates after successful validation
                if (ImportedPrograms.Count(p => p.ProgramCode == newProgram.ProgramCode) > 1)
                {
                    // A count above one is needed because the import above already loaded the new
                    // file, so one match is the program itself. The comparison uses the raw
                    // ProgramCode, not the display code.
                    MessageBox.Show("A program with the same ProgramCode already exists.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                // Saves, re-imports and refreshes in that order, so the grid shows the saved
                // state. Any exception from these steps is shown as a save error.
                try
                {
                    // Save the program to the file system
                    RouteSystemService.SaveProgramToFiles(newProgram);
                    // Reload all programs and refresh the grid
                    ImportAllPrograms();
                    RefreshProgramGrid();
                    MessageBox.Show("Program saved successfully.", "Success", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Failed to save the program:\n{ex.Message}", "Save Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }




        private void EditSelectedProgram(object sender, EventArgs e)
        {
            // Editing works on one program, the first selected row.
            if (dgvPrograms.SelectedRows.Count == 0)
            {
                MessageBox.Show("Please select a program to edit.", "No Selection", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Get the selected program from the Tag
            var selectedRow = dgvPrograms.SelectedRows[0];
            // The Tag is the ProgramData instance from ImportedPrograms that SetTag attached.
            var selectedProgram = selectedRow.Tag as ProgramData;

            if (selectedProgram == null)
            {
                MessageBox.Show("Failed to retrieve the selected program data.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // Open ProgramEditorForm for editing
            var editorForm = new ProgramEditorForm(selectedProgram, ImportedPrograms);
            // The same instance handed to the editor is the one saved afterwards, so the save
            // writes whatever state that object has when the editor closes.
            if (editorForm.ShowDialog() == DialogResult.OK)
            {
                // Saving and reloading share one try, so a failure in either is reported as a
                // failed update.
                try
                {
                    // Save the updated program to its original file path
                    RouteSystemService.SaveProgramToFiles(selectedProgram);

                    // Reload all programs and refresh the grid
                    ImportAllPrograms();
                    RefreshProgramGrid();

                    MessageBox.Show("Program updated successfully.", "Success", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Failed to save the updated program:\n{ex.Message}", "Save Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            else
            if (editorForm.DialogResult == DialogResult.Abort)
            {
                // An Abort result skips the save but still reloads from disk and redraws, so the
                // grid follows whatever the editor wrote or removed.
                ImportAllPrograms();
                RefreshProgramGrid();
            }
        }

        /// <summary>
        /// Enforces the rules a program must meet to be listed. It stops at the first broken rule
        /// with an InvalidOperationException, whose message names the rule. ImportAllPrograms
        /// catches exactly that type to skip a file, and AddNewProgram shows the message. The rules
        /// are: ProgramCode above zero, a terminal other than -1, a primary interval that is a
        /// defined BranchType and not negative, a secondary interval that is -1 or defined, a
        /// defined Line and Direction, and at least one station.
        /// </summary>
        private void ValidateProgramData(ProgramData programData)
        {
            var type = typeof(BranchType);
            // Example: a program whose code is still 0 is rejected here and is never shown in the
            // grid.
            if (programData.ProgramCode <= 0)
            {
                throw new InvalidOperationException("ProgramCode must be greater than 0.");
            }
            // -1 is the terminal value this rule rejects, as the message says, so the last station
            // must map to a real terminal.
            if ((int)programData.Terminal == -1)
            {
                throw new InvalidOperationException("The last station must be a valid terminal");
            }
            // The sign test and the IsDefined test are separate, so a negative primary interval is
            // rejected even if BranchType defined that value.
            if ((int)programData.PrimaryBranchInterval < 0 || !Enum.IsDefined(type, programData.PrimaryBranchInterval))
            {
                throw new InvalidOperationException("PrimaryBranchInterval must be a valid value from the BranchType enum and cannot be negative.");
            }
            // -1 passes as "no secondary interval". Any other value must be defined in BranchType.
            if ((int)programData.SecondaryBranchInterval != -1 && !Enum.IsDefined(typeof(BranchType), programData.SecondaryBranchInterval))
            {
                throw new InvalidOperationException("SecondaryBranchInterval must be a valid value from the BranchType enum or -1.");
            }
            if (!Enum.IsDefined(typeof(LineType), programData.Line))
            {
                throw new InvalidOperationException("Line must be valid.");
            }
            if (!Enum.IsDefined(typeof(DirectionType), programData.Direction))
            {
                throw new InvalidOperationException("Direction must be valid.");
            }
            // Rejecting an empty station list is what lets RefreshProgramGrid read the first and
            // last station without an empty case.
            if (programData.Stations.Select(s => s.Station) == null || programData.Stations.Count == 0)
            {
                throw new InvalidOperationException("Program must have at least one station.");
            }

            foreach (var stationData in programData.Stations)
            {
                if (programData.Stations.Select(s => s.Branch) == null)
                {
                    throw new InvalidOperationException("Stations must be defined inside a valid branch.");
                }

                if (programData.Stations.Select(s => s.Station) == null)
                {
                    throw new InvalidOperationException("Stations must reference valid stations.");
                }
            }
        }

        /// <summary>
        /// Copies each selected program into a new ProgramData with the same line, direction,
        /// consist, comments, intervals, path and station order. ProgramMetadataService.Calculate
        /// then runs on each copy, which is saved on its own. The list is imported once after the
        /// loop, and the grid is refreshed.
        /// </summary>
        private void DuplicateSelectedPrograms(object sender, EventArgs e)
        {
            if (dgvPrograms.SelectedRows.Count == 0)
            {
                MessageBox.Show("Please select at least one program to duplicate.", "No Selection", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Every selected row is processed. A row without a Tag gets its own message and is
            // skipped, and the other rows are still duplicated.
            foreach (DataGridViewRow row in dgvPrograms.SelectedRows)
            {
                var selectedProgram = row.Tag as ProgramData;
                if (selectedProgram == null)
                {
                    MessageBox.Show("Failed to retrieve the selected program data.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    continue;
                }

                // Create a new program as a duplicate
                var duplicatedProgram = new ProgramData
                {
                    Line = selectedProgram.Line,
                    Direction = selectedProgram.Direction,
                    Consist = selectedProgram.Consist,
                    Comments = selectedProgram.Comments,
                    PrimaryBranchInterval = selectedProgram.PrimaryBranchInterval,
                    SecondaryBranchInterval = selectedProgram.SecondaryBranchInterval
                };

                // Each copy gets new StationData entries carrying only Station and Branch. Other
                // station fields, such as the announcement text, are not copied, so
                // PrefillAnnouncements can fill them on the next import.
                duplicatedProgram.Stations = selectedProgram.Stations.Select(s => new StationData
                {
                    Station = s.Station,
                    Branch = s.Branch
                }).ToList();
                // Calculate sees ImportedPrograms as it was before this loop, because the import
                // only runs after the loop, so copies made earlier in the same click are not in
                // the list it receives.
                duplicatedProgram.Path = selectedProgram.Path;
                // Calculate display code for duplicated program
                ProgramMetadataService.Calculate(duplicatedProgram, ImportedPrograms, true);

                // Save the duplicated program
                RouteSystemService.SaveProgramToFiles(duplicatedProgram);
            }
            // A single reload after all saves picks up every new file at once.
            ImportAllPrograms();
            // Refresh the grid
            RefreshProgramGrid();

            MessageBox.Show("Selected programs have been duplicated and saved successfully.", "Success", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }


        /// <summary>
        /// Like DuplicateSelectedPrograms, but each copy gets the opposite direction (NB to SB, SB
        /// to NB) and the station list in reverse order. It also re-imports after every copy, so
        /// each Calculate call sees the copies made before it.
        /// </summary>
        private void DuplicateAndInvertSelectedPrograms(object sender, EventArgs e)
        {
            if (dgvPrograms.SelectedRows.Count == 0)
            {
                MessageBox.Show("Please select at least one program to duplicate and invert.", "No Selection", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Checked before the loop because the ImportAllPrograms call inside the loop
            // dereferences CurrentSystem.
            if (RouteSystemService.CurrentSystem == null)
            {
                MessageBox.Show("No active route system is available.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            foreach (DataGridViewRow row in dgvPrograms.SelectedRows)
            {
                var selectedProgram = row.Tag as ProgramData;
                if (selectedProgram == null)
                {
                    MessageBox.Show("Failed to retrieve the selected program data.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    continue;
                }
                var type = typeof(DirectionType);
                DirectionType invertedDirection;
                // A direction not defined in DirectionType, or a defined one other than NB and SB,
                // shows a message and skips only that row.
                if (Enum.IsDefined(type, selectedProgram.Direction))
                {
                    if (selectedProgram.Direction == DirectionType.NB)
                        invertedDirection = DirectionType.SB;
                    else if (selectedProgram.Direction == DirectionType.SB)
                        invertedDirection = DirectionType.NB;
                    else
                    {
                        MessageBox.Show("Unsupported direction value.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        continue;
                    }
                }
                else
                {
                    MessageBox.Show("Invalid direction value.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    continue;
                }
                // Create a new program as an inverted duplicate
                var duplicatedProgram = new ProgramData
                {
                    Line = selectedProgram.Line,
                    Direction = invertedDirection,
                    Consist = selectedProgram.Consist,
                    Comments = selectedProgram.Comments,
                    PrimaryBranchInterval = selectedProgram.PrimaryBranchInterval,
                    SecondaryBranchInterval = selectedProgram.SecondaryBranchInterval
                };

                // Stations are mapped first and then reversed. Example: a source order of A, B, C
                // becomes C, B, A, so the old terminal becomes the first station.
                duplicatedProgram.Stations = selectedProgram.Stations.Select(s => new StationData
                {
                    Branch = s.Branch,
                    Station = s.Station
                }).Reverse().ToList();
                // The source Path is carried over, as in the plain duplicate.
                duplicatedProgram.Path = selectedProgram.Path;
                // Calculate program code for duplicated program
                ProgramMetadataService.Calculate(duplicatedProgram, ImportedPrograms, true);

                // Save the duplicated program
                RouteSystemService.SaveProgramToFiles(duplicatedProgram);
                // Re-imports inside the loop so the next row's Calculate call includes this copy.
                // The selected rows' Tags still point to the objects loaded before, which are only
                // read here.
                ImportAllPrograms();
            }
            // Refresh the grid
            RefreshProgramGrid();

            MessageBox.Show("Selected programs have been duplicated, inverted, and saved successfully.", "Success", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Collects the ProgramData behind the selected rows, deleting each program's .pdat file
        /// and its sibling .animated file and removing it from the list. It then re-imports from
        /// disk and refreshes. Rows with a null Tag are left out without a message.
        /// </summary>
        private void RemoveSelectedProgramsAndRecalculate(object sender, EventArgs e)
        {
            if (dgvPrograms.SelectedRows.Count == 0)
            {
                MessageBox.Show("Please select at least one program to remove.", "No Selection", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Get the selected programs from the Tag property
            var selectedPrograms = dgvPrograms.SelectedRows
                .Cast<DataGridViewRow>()
                .Select(row => row.Tag as ProgramData)
                .Where(program => program != null)
                .ToList();

            // Remove only the programs from ImportedPrograms that were selected in the DataGridView
            foreach (var program in selectedPrograms)
            {
                // The index is found by matching the Tag object in the list, before any file is
                // touched.
                var programIndex = ImportedPrograms.IndexOf(program);  // Find the exact match to remove
                // The sibling path has the same folder and base name: folder/A12.pdat maps to
                // folder/A12.animated.
                string animatedFilePath = Path.Combine(Path.GetDirectoryName(program.Path), Path.GetFileNameWithoutExtension(program.Path) + ".animated");

                // A failed delete is reported, but the loop still removes the program from the
                // list and moves on to the next one.
                try
                {
                    // Delete the program file
                    if (File.Exists(program.Path)) File.Delete(program.Path);

                    // Delete the animated file (if it exists)
                    if (File.Exists(animatedFilePath)) File.Delete(animatedFilePath);
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Failed to delete program or animated file:\n{ex.Message}", "File Deletion Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }

                // The removal only matters until the re-import below, which rebuilds the list from
                // disk. A program whose file could not be deleted therefore shows up again.
                ImportedPrograms.RemoveAt(programIndex);  // Remove from the master list
            }

            // Reload all programs after deletion
            ImportAllPrograms();

            // Refresh the grid
            RefreshProgramGrid();

            // This message is shown after the loop whatever the individual delete calls did.
            MessageBox.Show("Selected programs and their animated files have been removed, and remaining programs recalculated successfully.", "Success", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        /// <summary>
        /// Exports assets for every imported program, not only the selected rows. Each ProgramData
        /// is converted with ProgramConverter, then rendered with
        /// TemplateRenderer.RenderStationFiles.
        /// </summary>
        private void btnExportAssets_Click(object sender, EventArgs e)
        {
            try
            {
                // The loop and the success message share one try, so the first failure stops the
                // export. Output already rendered for earlier programs stays, and the user sees
                // only the error.
                foreach (var program in ImportedPrograms) TemplateRenderer.RenderStationFiles(ProgramConverter.ConvertProgramDataToProgram(program));
                MessageBox.Show("Assets exported successfully.", "Success", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Failed to export assets:\n{ex.Message}", "Export Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
