/*
 * Edits one route program: its station list plus line, direction, branch intervals, cycles, day,
 * designation and comments. Both constructors bind the dropdowns first, and the editing
 * constructor then copies the stored values into the controls. The station list on currentProgram
 * and the grid rows are kept in step by position: each row's Tag holds the StationData at the same
 * index, and the add, remove, edit and drag handlers change both together. Saving copies the
 * control values back, rebuilds Stations from the row Tags in grid order, runs
 * ProgramMetadataService over LoadedPrograms, and then rewrites the files for every loaded program
 * and for the edited one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using GalriRo;
using GalriRo.Helpers;
using GalriRo.Models;
using RouteSystemManager.Models;
using RouteSystemManager.Services;

namespace RouteSystemManager.Forms
{
    public partial class ProgramEditorForm : Form
    {
        /// <summary>
        /// The program being edited. Its Stations list is the source every grid rebuild reads from,
        /// and SetProgramData can replace the whole object.
        /// </summary>
        private ProgramData currentProgram;
        /// <summary>
        /// Passed to ProgramMetadataService.Calculate on save. It is true for the
        /// parameterless-program constructor and after SetProgramData, and false when an existing
        /// program is opened.
        /// </summary>
        private bool isNewProgram;

        // Property to access loaded programs
        private List<ProgramData> LoadedPrograms { get; set; }
        /// <summary>
        /// Set only when Save completes, from currentProgram.Path as it stands after the save. It
        /// stays null if the form is cancelled.
        /// </summary>
        public string SavedFilePath { get; private set; }

        /// <summary>
        /// Row index captured on MouseDown in the handle column, with -1 meaning no drag. It is
        /// reset to -1 only after a drop that actually reorders the list.
        /// </summary>
        private int dragSourceIndex = -1;

        /// <summary>
        /// Creates a blank program. A null list becomes an empty one so the save loop over
        /// LoadedPrograms still runs. LoadProgramData is not called, so the controls keep whatever
        /// the dropdown binding selected.
        /// </summary>
        public ProgramEditorForm(List<ProgramData> loadedPrograms)
        {
            InitializeComponent();
            LoadedPrograms = loadedPrograms ?? new List<ProgramData>();
            this.currentProgram = new ProgramData();
            this.isNewProgram = true;

            InitializeUIData();
            RefreshStationGrid();
        }

        /// <summary>
        /// InitializeUIData must run before LoadProgramData, because SelectEnumValue needs the
        /// combos already bound. LoadProgramData fills the grid, and RefreshStationGrid then
        /// rebuilds it from the same list.
        /// </summary>
        public ProgramEditorForm(ProgramData data, List<ProgramData> loadedPrograms)
        {
            InitializeComponent();
            LoadedPrograms = loadedPrograms ?? new List<ProgramData>();
            this.currentProgram = data;
            this.isNewProgram = false;

            InitializeUIData();
            LoadProgramData();
            RefreshStationGrid();
        }

        /// <summary>
        /// Column order must match the Rows.Add calls elsewhere: handle, station name, branch name,
        /// index. Only the DragZone column starts a drag.
        /// </summary>
        private void InitializeUIData()
        {
            dgvStations.Columns.Add(new DataGridViewTextBoxColumn { Name = "DragZone", HeaderText = "≡", Width = 30, ReadOnly = true, Resizable = DataGridViewTriState.False, DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleCenter } });
            dgvStations.Columns.Add(new DataGridViewTextBoxColumn { Name = "StationName", HeaderText = "Station Name", Width = 180, Resizable = DataGridViewTriState.False });
            dgvStations.Columns.Add(new DataGridViewTextBoxColumn { Name = "BranchName", HeaderText = "Branch Name", Width = 150, Resizable = DataGridViewTriState.False });
            dgvStations.Columns.Add(new DataGridViewTextBoxColumn { Name = "StationIndex", HeaderText = "Station Index", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, Resizable = DataGridViewTriState.False });

            // Bind dropdowns to enum types
            EnumDisplayHelper.BindEnumToComboBox(typeof(BranchType), cmbPrimaryBranch, RouteSystemService.CurrentSystem.Division == DivisionType.A ? 0 : 25, RouteSystemService.CurrentSystem.Division == DivisionType.A ? 24 : 50);
            // Both branch combos use the same bounds: 0 and 24 for division A, 25 and 50 for any
            // other division.
            EnumDisplayHelper.BindEnumToComboBox(typeof(BranchType), cmbSecondaryBranch, RouteSystemService.CurrentSystem.Division == DivisionType.A ? 0 : 25, RouteSystemService.CurrentSystem.Division == DivisionType.A ? 24 : 50);
            EnumDisplayHelper.BindEnumToComboBox(typeof(DirectionType), cmbDirection);
            // Line bounds are 1 and 7 for division A, 8 and 25 otherwise, with an array holding 21
            // also passed to the helper.
            EnumDisplayHelper.BindEnumToComboBox(typeof(LineType), cmbLine, RouteSystemService.CurrentSystem.Division == DivisionType.A ? 1 : 8, RouteSystemService.CurrentSystem.Division == DivisionType.A ? 7 : 25, new[] { 21 });
            // Both cycle combos are bound from -1 up to the largest numeric value defined in
            // CyclesType.
            EnumDisplayHelper.BindEnumToComboBox(typeof(CyclesType), CmbCycle1, -1, Enum.GetValues(typeof(CyclesType)).Cast<int>().Max());
            EnumDisplayHelper.BindEnumToComboBox(typeof(CyclesType), cmbCycle2, -1, Enum.GetValues(typeof(CyclesType)).Cast<int>().Max());
            EnumDisplayHelper.BindEnumToComboBox(typeof(DayType), comboBoxDaySelection, 0, Enum.GetValues(typeof(CyclesType)).Cast<int>().Max());
        }

        /// <summary>
        /// Pushes the stored program into the controls and rebuilds the grid. The dropdowns must
        /// already be bound.
        /// </summary>
        private void LoadProgramData()
        {
            EnumDisplayHelper.SelectEnumValue(cmbLine, typeof(LineType), currentProgram.Line);
            EnumDisplayHelper.SelectEnumValue(cmbDirection, typeof(DirectionType), currentProgram.Direction);
            EnumDisplayHelper.SelectEnumValue(cmbPrimaryBranch, typeof(BranchType), currentProgram.PrimaryBranchInterval);
            EnumDisplayHelper.SelectEnumValue(cmbSecondaryBranch, typeof(BranchType), currentProgram.SecondaryBranchInterval);
            EnumDisplayHelper.SelectEnumValue(comboBoxDaySelection, typeof(DayType), currentProgram.Day);
            txtComments.Text = currentProgram.Comments;
            // Checks item 1 (Diamond) only when Designation is exactly "Diamond". Any other value,
            // including null, checks item 0 (Circle).
            checkedListBoxRouteDesignation.SetItemChecked(currentProgram.Designation == "Diamond" ? 1 : 0, true);
            EnumDisplayHelper.SelectEnumValue(CmbCycle1, typeof(CyclesType), currentProgram.FirstCycleInterval);
            EnumDisplayHelper.SelectEnumValue(cmbCycle2, typeof(CyclesType), currentProgram.SecondCycleInterval);

            dgvStations.Rows.Clear();
            foreach (var s in currentProgram.Stations)
            {
                // IndexOf returns the first matching position. If the same StationData object
                // appears twice, both rows show the lower index.
                int rowIndex = dgvStations.Rows.Add("≡", s.Station.Name, s.Branch.Name, currentProgram.Stations.IndexOf(s));
                dgvStations.Rows[rowIndex].Tag = s;
            }

            UpdateProgramLabels();
        }

        /// <summary>
        /// Called only from LoadProgramData, so these labels reflect the program as loaded, not
        /// later grid edits.
        /// </summary>
        private void UpdateProgramLabels()
        {
            var terminalType = currentProgram.Terminal;
            string terminalTypeName = EnumDisplayHelper.GetEnumDescription(typeof(TerminalType), terminalType);

            // Uses the branch of the first station whose TerminalType equals the program's
            // Terminal. If none matches, the name is null and the label ends in empty parentheses
            // "()".
            string terminalBranch = currentProgram.Stations
                .Where(s => s.Station.TerminalType == currentProgram.Terminal)
                .FirstOrDefault()?.Branch?.Name;

            string programCode = ProgramMetadataService.GenerateDisplayCode(currentProgram);
            txtProgramCode.Text = programCode ?? string.Empty;
            lblTerminalStation.Text = $"Terminal Station: {terminalTypeName} ({terminalBranch})";
        }

        /// <summary>
        /// Each combo must have a selection, because unboxing a null SelectedValue into an enum
        /// throws before anything is saved.
        /// </summary>
        private void btnSave_Click(object sender, EventArgs e)
        {
            currentProgram.Consist = RouteSystemService.CurrentSystem.ActiveConsist;
            currentProgram.Line = (LineType)cmbLine.SelectedValue;
            currentProgram.Direction = (DirectionType)cmbDirection.SelectedValue;
            currentProgram.Day = (DayType)comboBoxDaySelection.SelectedValue;
            currentProgram.PrimaryBranchInterval = (BranchType)cmbPrimaryBranch.SelectedValue;
            currentProgram.SecondaryBranchInterval = (BranchType)cmbSecondaryBranch.SelectedValue;
            currentProgram.FirstCycleInterval = (CyclesType)CmbCycle1.SelectedValue;
            currentProgram.SecondCycleInterval = (CyclesType)cmbCycle2.SelectedValue;
            // Uses the first checked item in list order, so Circle wins if both are checked. With
            // nothing checked, the previous Designation is kept.
            currentProgram.Designation = checkedListBoxRouteDesignation.CheckedItems.Count > 0 ? checkedListBoxRouteDesignation.CheckedItems[0].ToString() : currentProgram.Designation;
            currentProgram.ProgramCode = ProgramMetadataService.ConvertDisplayCodeToProgramCode(txtProgramCode.Text.Trim());
            currentProgram.Comments = txtComments.Text.Trim();

            // Rebuilds Stations in the current grid row order from the row Tags. A row whose Tag
            // is not a StationData is dropped.
            currentProgram.Stations.Clear();
            foreach (DataGridViewRow row in dgvStations.Rows)
            {
                if (row.IsNewRow) continue;
                var sd = row.Tag as StationData;
                if (sd != null)
                    currentProgram.Stations.Add(sd);
            }

            // Metadata is calculated for the edited program against all loaded programs before
            // their program codes are updated.
            ProgramMetadataService.Calculate(currentProgram, LoadedPrograms, isNewProgram);
            ProgramMetadataService.UpdateProgramCodes(LoadedPrograms, currentProgram);

            // Each loaded program's file at its current Path is deleted and then written again. If
            // the edited program is also in LoadedPrograms, it is written here and once more
            // below.
            foreach (var p in LoadedPrograms)
            {
                File.Delete(p.Path);
                RouteSystemService.SaveProgramToFiles(p);
            }

            RouteSystemService.SaveProgramToFiles(currentProgram);
            SavedFilePath = currentProgram.Path;

            // Setting OK lets the caller tell a save from a cancel.
            this.DialogResult = DialogResult.OK;
            this.Close();
        }

        /// <summary>
        /// Closing a modal form this way returns Cancel. Station list edits were already applied in
        /// place on currentProgram, which is the caller's object when editing, so those changes
        /// remain in memory even after cancel.
        /// </summary>
        private void btnCancel_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Pre-fills the editor with the station after the last one in the list. For branch
        /// stations [A,B,C]: last B proposes C, last C proposes C again, and a station not in the
        /// branch proposes A. With no stations, or a branch name not found in the ADivision list,
        /// the editor receives null.
        /// </summary>
        private void btnAddStation_Click(object sender, EventArgs e)
        {
            StationData newStationData = null;

            // If there are existing stations, initialize the preceeding branch and station with the last row..
            if (currentProgram.Stations.Count > 0)
            {
                var preceding = currentProgram.Stations.Last();

                Branch preceedingBranch = GalriRo.ADivision.Branches.BranchesList?.FirstOrDefault(b => b.Name == preceding.Branch?.Name);

                if (preceedingBranch != null && preceedingBranch.Stations != null && preceedingBranch.Stations.Count > 0)
                {
                    // Find the index of the preceding station in the branch
                    int currentStationIndex = preceedingBranch.Stations.IndexOf(preceding.Station);

                    // Select the next station after the preceding station
                    Station selectedNextStation = null;
                    if (currentStationIndex >= 0)  // If the station is found
                    {
                        // Try to select the next station
                        if (currentStationIndex + 1 < preceedingBranch.Stations.Count)
                        {
                            selectedNextStation = preceedingBranch.Stations[currentStationIndex + 1];
                        }
                        else
                        {
                            // At the end of the branch, keep the last station
                            selectedNextStation = preceedingBranch.Stations[currentStationIndex];
                        }
                    }
                    else
                    {
                        // If the station is not found, default to the first station in the branch
                        selectedNextStation = preceedingBranch.Stations[0];
                    }

                    if (selectedNextStation != null)
                    {
                        newStationData = new StationData
                        {
                            Branch = preceedingBranch,      // Preceeding branch stays the same
                            Station = selectedNextStation   // Selected next station from the preceding branch
                        };
                    }
                }
            }

            var dlg = new StationEditorForm(newStationData);  // Pass the initialized StationData (or null)
            if (dlg.ShowDialog() == DialogResult.OK && dlg.StationData != null)
            {
                // Appends to both the list and the grid so row indices keep matching list indices.
                currentProgram.Stations.Add(dlg.StationData);
                int rowIndex = dgvStations.Rows.Add(
                    "≡",
                    dlg.StationData.Station?.Name,
                    dlg.StationData.Branch?.Name,
                    currentProgram.Stations.IndexOf(dlg.StationData)
                );
                dgvStations.Rows[rowIndex].Tag = dlg.StationData;
            }
        }

        /// <summary>
        /// Removes rows in descending index order so earlier removals don't shift the rows still
        /// pending. For selected rows 1 and 3, removing 1 first would move the old row 3 to index
        /// 2. The grid is then rebuilt to renumber the index column.
        /// </summary>
        private void btnRemoveStation_Click(object sender, EventArgs e)
        {
            foreach (DataGridViewRow row in dgvStations.SelectedRows.Cast<DataGridViewRow>().OrderByDescending(r => r.Index))
            {
                if (!row.IsNewRow && row.Index < currentProgram.Stations.Count)
                {
                    currentProgram.Stations.RemoveAt(row.Index);
                    dgvStations.Rows.Remove(row);
                }
            }

            RefreshStationGrid();
        }

        private void dgvStations_CellDoubleClick(object sender, DataGridViewCellEventArgs e)
        {
            // A header double-click gives row -1 and is ignored.
            if (e.RowIndex < 0 || e.RowIndex >= currentProgram.Stations.Count) return;

            // Builds a separate StationData for the editor so a cancelled edit leaves the existing
            // entry untouched. Branch and Station are looked up again by name in the ADivision
            // list, so both are null if the branch name is not found. The announcement fields are
            // copied into a new AnnouncementData.
            var existing = currentProgram.Stations[e.RowIndex];

            // Create new copies so the editor can modify safely
            var editable = new StationData
            {
                Branch = GalriRo.ADivision.Branches.BranchesList.FirstOrDefault(b => b.Name == existing.Branch?.Name),
                Station = GalriRo.ADivision.Branches.BranchesList
                            .FirstOrDefault(b => b.Name == existing.Branch?.Name)?
                            .Stations.FirstOrDefault(s => s.Name == existing.Station?.Name),
                AnnouncementInfo = existing.AnnouncementInfo != null ? new AnnouncementData
                {
                    ServiceBounds = existing.AnnouncementInfo.ServiceBounds,
                    Announcer = existing.AnnouncementInfo.Announcer,
                    TransferOption = existing.AnnouncementInfo.TransferOption
                } : new AnnouncementData()
            };

            using (var dlg = new StationEditorForm(editable))
            {
                if (dlg.ShowDialog() == DialogResult.OK && dlg.StationData != null)
                {
                    // Replace in list
                    currentProgram.Stations[e.RowIndex] = dlg.StationData;

                    // Update grid row
                    dgvStations.Rows[e.RowIndex].SetValues(
                        "≡",
                        dlg.StationData.Station?.Name,
                        dlg.StationData.Branch?.Name,
                        currentProgram.Stations.IndexOf(dlg.StationData)
                    );
                    dgvStations.Rows[e.RowIndex].Tag = dlg.StationData;
                }
            }
        }

        /// <summary>
        /// Appends every station of the chosen branch in branch order. A null selection shows a
        /// warning and adds nothing.
        /// </summary>
        private void btnAddBranch_Click(object sender, EventArgs e)
        {
            using (var selectorDialog = new BranchSelectorDialog())
            {
                if (selectorDialog.ShowDialog() == DialogResult.OK)
                {
                    var selectedBranchName = selectorDialog.SelectedBranch;
                    var branch = selectedBranchName;
                    if (branch == null)
                    {
                        MessageBox.Show("Please select a valid branch.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }

                    // Retrieve stations for the selected branch.
                    var stations = branch.Stations;

                    if (branch != null)
                    {
                        // Add each station from the selected branch to the grid.
                        foreach (var station in stations)
                        {
                            var stationData = new StationData
                            {
                                Station = station,
                                Branch = branch
                            };

                            currentProgram.Stations.Add(stationData);
                            // The Branch object itself goes into the branch cell here, so the grid
                            // shows its ToString text until the next RefreshStationGrid writes
                            // Branch.Name.
                            int newRowIndex = dgvStations.Rows.Add("≡", station.Name, stationData.Branch, currentProgram.Stations.IndexOf(stationData));
                            dgvStations.Rows[newRowIndex].Tag = stationData;
                        }

                        MessageBox.Show($"Branch '{branch}' added successfully!", "Success", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    else
                    {
                        MessageBox.Show($"No stations found for branch: {selectedBranchName}.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            }
        }

        /// <summary>
        /// Replaces the program and marks it new, so Save passes true to Calculate. LoadProgramData
        /// refreshes both the controls and the grid.
        /// </summary>
        public void SetProgramData(ProgramData programData)
        {
            this.currentProgram = programData;
            this.isNewProgram = true;
            LoadProgramData();
        }

        /// <summary>
        /// DoDragDrop runs until the drop or cancel. The drop handler reads dragSourceIndex, not
        /// the row passed as drag data.
        /// </summary>
        private void dgvStations_MouseDown(object sender, MouseEventArgs e)
        {
            var hit = dgvStations.HitTest(e.X, e.Y);

            // Only allow drag if we're clicking the DragZone column
            if (hit.ColumnIndex == dgvStations.Columns["DragZone"].Index && hit.RowIndex >= 0)
            {
                dragSourceIndex = hit.RowIndex;
                dgvStations.DoDragDrop(dgvStations.Rows[dragSourceIndex], DragDropEffects.Move);
            }
        }

        /// <summary>
        /// Accepts any drag over the grid as a move. Validity is checked only at the drop.
        /// </summary>
        private void dgvStations_DragOver(object sender, DragEventArgs e)
        {
            // Set effect to indicate the drag-and-drop operation is for moving the row
            e.Effect = DragDropEffects.Move;
        }

        /// <summary>
        /// The drop position arrives in screen coordinates and must be converted before HitTest. A
        /// drop outside any row gives RowIndex -1 and changes nothing.
        /// </summary>
        private void dgvStations_DragDrop(object sender, DragEventArgs e)
        {
            // Get the position where the drag drop occurred
            var clientPoint = dgvStations.PointToClient(new System.Drawing.Point(e.X, e.Y));
            int targetIndex = dgvStations.HitTest(clientPoint.X, clientPoint.Y).RowIndex;

            // Check if the target row is valid and the drag source index is valid
            if (targetIndex >= 0 && dragSourceIndex >= 0 && dragSourceIndex != targetIndex
                && targetIndex < currentProgram.Stations.Count && dragSourceIndex < currentProgram.Stations.Count)
            {
                // Perform row reordering logic
                var item = currentProgram.Stations[dragSourceIndex];
                // Removing before inserting puts the item at the target position in the shortened
                // list. With [A,B,C,D], dragging 0 onto 2 gives [B,C,A,D].
                currentProgram.Stations.RemoveAt(dragSourceIndex);
                currentProgram.Stations.Insert(targetIndex, item);

                // Refresh the grid to reflect the new order
                RefreshStationGrid();

                // Reset drag source index
                dragSourceIndex = -1;
            }
        }

        /// <summary>
        /// Every StationData must have a non-null Station and Branch, because their Name is read
        /// directly here. This rebuild also renumbers the index column.
        /// </summary>
        private void RefreshStationGrid()
        {
            // Clear all current rows in the DataGridView
            dgvStations.Rows.Clear();

            // Add rows based on the currentProgram.Stations collection
            foreach (var stationData in currentProgram.Stations)
            {
                int rowIndex = dgvStations.Rows.Add("≡", stationData.Station.Name, stationData.Branch.Name, currentProgram.Stations.IndexOf(stationData));
                // Save rebuilds Stations from these Tags, so every row must carry its StationData.
                dgvStations.Rows[rowIndex].Tag = stationData; // Store reference, used when saving
            }

            // Refresh the DataGridView to ensure everything updates properly.
            dgvStations.Refresh();
        }
    }
}
