using System;
using System.Windows.Forms;
using GalriRo.ADivision;
using GalriRo.Models;
using RouteSystemManager.Models;

namespace RouteSystemManager.Forms
{
    public class StationEditorForm : Form
    {
        private ComboBox cmbBranch;
        private ComboBox cmbStation;
        private ComboBox cmbAnnouncer;
        private ComboBox cmbBounds;
        private int transferOption = -1;

        /// <summary>
        /// Gets the station chosen in the dialog (null until OK is pressed).
        /// </summary>
        public StationData StationData { get; private set; }

        public StationEditorForm(StationData stationData)
        {
            InitializeComponent();
            cmbBranch.Items.AddRange(Branches.BranchesList.ToArray());
            cmbAnnouncer.Items.AddRange(AnnouncementProperties.Announcers.ToArray());
            cmbBounds.Items.AddRange(AnnouncementProperties.Bounds.ToArray());

            // Preselect the given branch and station, else the first branch
            int branchIndex = stationData == null ? -1 : Branches.BranchesList.FindIndex(b => b.Name == stationData.Branch?.Name);
            cmbBranch.SelectedIndex = Math.Max(branchIndex, 0);
            if (stationData != null)
            {
                int stationIndex = ((Branch)cmbBranch.SelectedItem).Stations.FindIndex(s => s.Name == stationData.Station?.Name);
                if (stationIndex >= 0) cmbStation.SelectedIndex = stationIndex;
                cmbAnnouncer.Text = stationData.AnnouncementInfo?.Announcer;
                cmbBounds.Text = stationData.AnnouncementInfo?.ServiceBounds;
                transferOption = stationData.AnnouncementInfo?.TransferOption ?? -1;
            }
        }

        private void cmbBranch_SelectedIndexChanged(object sender, EventArgs e)
        {
            cmbStation.Items.Clear();
            cmbStation.Items.AddRange(((Branch)cmbBranch.SelectedItem).Stations.ToArray());
            cmbStation.SelectedIndex = 0;
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            StationData = new StationData
            {
                Branch = (Branch)cmbBranch.SelectedItem,
                Station = (Station)cmbStation.SelectedItem,
                AnnouncementInfo = new AnnouncementData { Announcer = cmbAnnouncer.Text, ServiceBounds = cmbBounds.Text, TransferOption = transferOption }
            };
            DialogResult = DialogResult.OK;
            Close();
        }

        private ComboBox AddRow(string label, int y, ComboBoxStyle style)
        {
            Controls.Add(new Label { Text = label, Location = new System.Drawing.Point(20, y + 3), Size = new System.Drawing.Size(100, 20) });
            var comboBox = new ComboBox { Location = new System.Drawing.Point(120, y), Size = new System.Drawing.Size(220, 24), DropDownStyle = style };
            Controls.Add(comboBox);
            return comboBox;
        }

        private void InitializeComponent()
        {
            cmbBranch = AddRow("Branch:", 20, ComboBoxStyle.DropDownList);
            cmbStation = AddRow("Station:", 55, ComboBoxStyle.DropDownList);
            cmbAnnouncer = AddRow("Announcer:", 90, ComboBoxStyle.DropDown);
            cmbBounds = AddRow("Service Bounds:", 125, ComboBoxStyle.DropDown);
            cmbBranch.SelectedIndexChanged += cmbBranch_SelectedIndexChanged;

            var btnOK = new Button { Text = "OK", Location = new System.Drawing.Point(120, 165), Size = new System.Drawing.Size(80, 30) };
            var btnCancel = new Button { Text = "Cancel", Location = new System.Drawing.Point(260, 165), Size = new System.Drawing.Size(80, 30), DialogResult = DialogResult.Cancel };
            btnOK.Click += btnOK_Click;
            Controls.Add(btnOK);
            Controls.Add(btnCancel);
            AcceptButton = btnOK;
            CancelButton = btnCancel;
            ClientSize = new System.Drawing.Size(360, 210);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            Text = "Station Editor";
        }
    }
}
