/*
 * Shows a modal dialog that lets the user pick one branch from the shared
 * GalriRo.ADivision.Branches.BranchesList. The constructor builds the controls and then fills the
 * drop-down, preselecting the first entry. OK copies the chosen item into SelectedBranch and
 * closes with DialogResult.OK. Cancel closes with DialogResult.Cancel and leaves SelectedBranch
 * unchanged.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using GalriRo.ADivision;

namespace RouteSystemManager.Forms
{
    public class BranchSelectorDialog : Form
    {
        private System.ComponentModel.IContainer components;
        private ComboBox cmbBranches;
        private Button btnOK;
        private Button btnCancel;

        /// <summary>
        /// Gets the selected branch.
        /// </summary>
        public GalriRo.Models.Branch SelectedBranch { get; private set; }

        public BranchSelectorDialog()
        {
            InitializeComponent();
            // PopulateBranches must run after InitializeComponent, because cmbBranches is only
            // created there.
            PopulateBranches();
        }

        /// <summary>
        /// Populates the combo box with the branches.
        /// </summary>
        private void PopulateBranches()
        {
            cmbBranches.Items.Clear();
            GalriRo.Models.Branch[] branches = GalriRo.ADivision.Branches.BranchesList.ToArray();
            if (branches != null)
                cmbBranches.Items.AddRange(branches);

            // With an empty list nothing is selected, so pressing OK would store null in
            // SelectedBranch.
            if (cmbBranches.Items.Count > 0)
                cmbBranches.SelectedIndex = 0;
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            SelectedBranch = (GalriRo.Models.Branch)cmbBranches.SelectedItem;
            DialogResult = DialogResult.OK;
            Close();
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            // Initializes the ComboBox control.
            cmbBranches = new ComboBox();
            cmbBranches.Location = new System.Drawing.Point(20, 20);
            cmbBranches.Size = new System.Drawing.Size(200, 24);
            cmbBranches.DropDownStyle = ComboBoxStyle.DropDownList;

            // Initializes the OK button.
            btnOK = new Button();
            btnOK.Text = "OK";
            btnOK.Location = new System.Drawing.Point(20, 60);
            btnOK.Size = new System.Drawing.Size(80, 30);

            // Initializes the Cancel button.
            btnCancel = new Button();
            btnCancel.Text = "Cancel";
            btnCancel.Location = new System.Drawing.Point(140, 60);
            btnCancel.Size = new System.Drawing.Size(80, 30);

            // Adds controls to the form.
            Controls.Add(cmbBranches);
            Controls.Add(btnOK);
            Controls.Add(btnCancel);
            this.ClientSize = new System.Drawing.Size(250, 120);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Select Branch";

            // Wire up events.
            btnOK.Click += btnOK_Click;
            btnCancel.Click += btnCancel_Click;
        }
    }
}
