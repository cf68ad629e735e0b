namespace RouteSystemManager.Forms
{
    partial class ProgramEditorForm
    {
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.ComboBox cmbPrimaryBranch;
        private System.Windows.Forms.ComboBox cmbSecondaryBranch;
        private System.Windows.Forms.ComboBox cmbDirection;
        private System.Windows.Forms.ComboBox cmbLine;
        private System.Windows.Forms.Label lblPrimaryBranch;
        private System.Windows.Forms.Label lblSecondaryBranch;
        private System.Windows.Forms.Label lblDirection;
        private System.Windows.Forms.Label lblLine;
        private System.Windows.Forms.TextBox txtProgramCode;
        private System.Windows.Forms.Label lblProgramCode;
        private System.Windows.Forms.Label lblTerminalStation;
        private System.Windows.Forms.TextBox txtComments;
        private System.Windows.Forms.Label lblComments;
        private System.Windows.Forms.DataGridView dgvStations;
        private System.Windows.Forms.Button btnSave;
        private System.Windows.Forms.Button btnCancel;
        private System.Windows.Forms.Button btnAddStation;
        private System.Windows.Forms.Button btnRemoveStation;
        private System.Windows.Forms.Button btnAddBranch;
        private System.Windows.Forms.Label lblDestinationCycles;
        private System.Windows.Forms.ComboBox CmbCycle1;
        private System.Windows.Forms.Label lblCycle1;
        private System.Windows.Forms.Label lblCycle2;
        private System.Windows.Forms.ComboBox cmbCycle2;
        private System.Windows.Forms.Label lblDaySelection;
        private System.Windows.Forms.ComboBox comboBoxDaySelection;
        private System.Windows.Forms.CheckedListBox checkedListBoxRouteDesignation;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.cmbPrimaryBranch = new System.Windows.Forms.ComboBox();
            this.cmbSecondaryBranch = new System.Windows.Forms.ComboBox();
            this.cmbDirection = new System.Windows.Forms.ComboBox();
            this.cmbLine = new System.Windows.Forms.ComboBox();
            this.lblPrimaryBranch = new System.Windows.Forms.Label();
            this.lblSecondaryBranch = new System.Windows.Forms.Label();
            this.lblDirection = new System.Windows.Forms.Label();
            this.lblLine = new System.Windows.Forms.Label();
            this.lblProgramCode = new System.Windows.Forms.Label();
            this.txtProgramCode = new System.Windows.Forms.TextBox();
            this.lblTerminalStation = new System.Windows.Forms.Label();
            this.txtComments = new System.Windows.Forms.TextBox();
            this.lblComments = new System.Windows.Forms.Label();
            this.dgvStations = new System.Windows.Forms.DataGridView();
            this.btnAddStation = new System.Windows.Forms.Button();
            this.btnRemoveStation = new System.Windows.Forms.Button();
            this.btnSave = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.btnAddBranch = new System.Windows.Forms.Button();
            this.lblDestinationCycles = new System.Windows.Forms.Label();
            this.CmbCycle1 = new System.Windows.Forms.ComboBox();
            this.lblCycle1 = new System.Windows.Forms.Label();
            this.lblCycle2 = new System.Windows.Forms.Label();
            this.cmbCycle2 = new System.Windows.Forms.ComboBox();
            this.lblDaySelection = new System.Windows.Forms.Label();
            this.comboBoxDaySelection = new System.Windows.Forms.ComboBox();
            this.checkedListBoxRouteDesignation = new System.Windows.Forms.CheckedListBox();
            System.Windows.Forms.Label labelRouteDesignation = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.dgvStations)).BeginInit();
            this.SuspendLayout();
            // 
            // cmbPrimaryBranch
            // 
            this.cmbPrimaryBranch.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbPrimaryBranch.Location = new System.Drawing.Point(231, 20);
            this.cmbPrimaryBranch.Name = "cmbPrimaryBranch";
            this.cmbPrimaryBranch.Size = new System.Drawing.Size(161, 21);
            this.cmbPrimaryBranch.TabIndex = 8;
            // 
            // cmbSecondaryBranch
            // 
            this.cmbSecondaryBranch.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbSecondaryBranch.Location = new System.Drawing.Point(442, 20);
            this.cmbSecondaryBranch.Name = "cmbSecondaryBranch";
            this.cmbSecondaryBranch.Size = new System.Drawing.Size(184, 21);
            this.cmbSecondaryBranch.TabIndex = 9;
            // 
            // cmbDirection
            // 
            this.cmbDirection.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbDirection.Location = new System.Drawing.Point(108, 20);
            this.cmbDirection.Name = "cmbDirection";
            this.cmbDirection.Size = new System.Drawing.Size(80, 21);
            this.cmbDirection.TabIndex = 7;
            // 
            // cmbLine
            // 
            this.cmbLine.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbLine.Location = new System.Drawing.Point(20, 20);
            this.cmbLine.Name = "cmbLine";
            this.cmbLine.Size = new System.Drawing.Size(60, 21);
            this.cmbLine.TabIndex = 6;
            // 
            // lblPrimaryBranch
            // 
            this.lblPrimaryBranch.Location = new System.Drawing.Point(228, 0);
            this.lblPrimaryBranch.Name = "lblPrimaryBranch";
            this.lblPrimaryBranch.Size = new System.Drawing.Size(120, 20);
            this.lblPrimaryBranch.TabIndex = 3;
            this.lblPrimaryBranch.Text = "Primary Branch:";
            // 
            // lblSecondaryBranch
            // 
            this.lblSecondaryBranch.Location = new System.Drawing.Point(439, 0);
            this.lblSecondaryBranch.Name = "lblSecondaryBranch";
            this.lblSecondaryBranch.Size = new System.Drawing.Size(123, 20);
            this.lblSecondaryBranch.TabIndex = 4;
            this.lblSecondaryBranch.Text = "Secondary Branch:";
            // 
            // lblDirection
            // 
            this.lblDirection.Location = new System.Drawing.Point(105, 0);
            this.lblDirection.Name = "lblDirection";
            this.lblDirection.Size = new System.Drawing.Size(80, 20);
            this.lblDirection.TabIndex = 2;
            this.lblDirection.Text = "Direction:";
            // 
            // lblLine
            // 
            this.lblLine.Location = new System.Drawing.Point(20, 0);
            this.lblLine.Name = "lblLine";
            this.lblLine.Size = new System.Drawing.Size(60, 20);
            this.lblLine.TabIndex = 1;
            this.lblLine.Text = "Line:";
            // 
            // lblProgramCode
            // 
            this.lblProgramCode.Location = new System.Drawing.Point(20, 157);
            this.lblProgramCode.Name = "lblProgramCode";
            this.lblProgramCode.Size = new System.Drawing.Size(79, 20);
            this.lblProgramCode.TabIndex = 12;
            this.lblProgramCode.Text = "Program Code: ";
            // 
            // txtProgramCode
            // 
            this.txtProgramCode.Location = new System.Drawing.Point(105, 154);
            this.txtProgramCode.Name = "txtProgramCode";
            this.txtProgramCode.Size = new System.Drawing.Size(80, 20);
            this.txtProgramCode.TabIndex = 20;
            // 
            // lblTerminalStation
            // 
            this.lblTerminalStation.Location = new System.Drawing.Point(340, 157);
            this.lblTerminalStation.Name = "lblTerminalStation";
            this.lblTerminalStation.Size = new System.Drawing.Size(300, 20);
            this.lblTerminalStation.TabIndex = 13;
            this.lblTerminalStation.Text = "Terminal Station: ";
            // 
            // txtComments
            // 
            this.txtComments.Location = new System.Drawing.Point(20, 70);
            this.txtComments.Multiline = true;
            this.txtComments.Name = "txtComments";
            this.txtComments.Size = new System.Drawing.Size(372, 20);
            this.txtComments.TabIndex = 11;
            // 
            // lblComments
            // 
            this.lblComments.Location = new System.Drawing.Point(20, 47);
            this.lblComments.Name = "lblComments";
            this.lblComments.Size = new System.Drawing.Size(82, 20);
            this.lblComments.TabIndex = 10;
            this.lblComments.Text = "Comments:";
            // 
            // dgvStations
            // 
            this.dgvStations.AllowDrop = true;
            this.dgvStations.AllowUserToAddRows = false;
            this.dgvStations.AllowUserToDeleteRows = false;
            this.dgvStations.ColumnHeadersHeight = 29;
            this.dgvStations.Location = new System.Drawing.Point(20, 180);
            this.dgvStations.Name = "dgvStations";
            this.dgvStations.ReadOnly = true;
            this.dgvStations.RowHeadersWidth = 51;
            this.dgvStations.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            this.dgvStations.Size = new System.Drawing.Size(428, 240);
            this.dgvStations.TabIndex = 14;
            this.dgvStations.CellDoubleClick += new System.Windows.Forms.DataGridViewCellEventHandler(this.dgvStations_CellDoubleClick);
            this.dgvStations.DragDrop += new System.Windows.Forms.DragEventHandler(this.dgvStations_DragDrop);
            this.dgvStations.DragOver += new System.Windows.Forms.DragEventHandler(this.dgvStations_DragOver);
            this.dgvStations.MouseDown += new System.Windows.Forms.MouseEventHandler(this.dgvStations_MouseDown);
            // 
            // btnAddStation
            // 
            this.btnAddStation.Location = new System.Drawing.Point(20, 110);
            this.btnAddStation.Name = "btnAddStation";
            this.btnAddStation.Size = new System.Drawing.Size(120, 30);
            this.btnAddStation.TabIndex = 15;
            this.btnAddStation.Text = "Add Station";
            this.btnAddStation.Click += new System.EventHandler(this.btnAddStation_Click);
            // 
            // btnRemoveStation
            // 
            this.btnRemoveStation.Location = new System.Drawing.Point(272, 110);
            this.btnRemoveStation.Name = "btnRemoveStation";
            this.btnRemoveStation.Size = new System.Drawing.Size(120, 30);
            this.btnRemoveStation.TabIndex = 16;
            this.btnRemoveStation.Text = "Remove Station";
            this.btnRemoveStation.Click += new System.EventHandler(this.btnRemoveStation_Click);
            // 
            // btnSave
            // 
            this.btnSave.Location = new System.Drawing.Point(20, 430);
            this.btnSave.Name = "btnSave";
            this.btnSave.Size = new System.Drawing.Size(120, 30);
            this.btnSave.TabIndex = 18;
            this.btnSave.Text = "Save";
            this.btnSave.Click += new System.EventHandler(this.btnSave_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.Location = new System.Drawing.Point(523, 430);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(120, 30);
            this.btnCancel.TabIndex = 17;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // btnAddBranch
            // 
            this.btnAddBranch.Location = new System.Drawing.Point(146, 110);
            this.btnAddBranch.Name = "btnAddBranch";
            this.btnAddBranch.Size = new System.Drawing.Size(120, 30);
            this.btnAddBranch.TabIndex = 19;
            this.btnAddBranch.Text = "Add Full Branch";
            this.btnAddBranch.Click += new System.EventHandler(this.btnAddBranch_Click);
            // 
            // lblDestinationCycles
            // 
            this.lblDestinationCycles.AutoSize = true;
            this.lblDestinationCycles.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblDestinationCycles.Location = new System.Drawing.Point(477, 180);
            this.lblDestinationCycles.Name = "lblDestinationCycles";
            this.lblDestinationCycles.Size = new System.Drawing.Size(163, 20);
            this.lblDestinationCycles.TabIndex = 21;
            this.lblDestinationCycles.Text = "Destination Cycles:";
            // 
            // CmbCycle1
            // 
            this.CmbCycle1.FormattingEnabled = true;
            this.CmbCycle1.Location = new System.Drawing.Point(481, 232);
            this.CmbCycle1.Name = "CmbCycle1";
            this.CmbCycle1.Size = new System.Drawing.Size(159, 21);
            this.CmbCycle1.TabIndex = 22;
            // 
            // lblCycle1
            // 
            this.lblCycle1.AutoSize = true;
            this.lblCycle1.Location = new System.Drawing.Point(481, 213);
            this.lblCycle1.Name = "lblCycle1";
            this.lblCycle1.Size = new System.Drawing.Size(45, 13);
            this.lblCycle1.TabIndex = 23;
            this.lblCycle1.Text = "Cycle 1:";
            // 
            // lblCycle2
            // 
            this.lblCycle2.AutoSize = true;
            this.lblCycle2.Location = new System.Drawing.Point(481, 260);
            this.lblCycle2.Name = "lblCycle2";
            this.lblCycle2.Size = new System.Drawing.Size(45, 13);
            this.lblCycle2.TabIndex = 24;
            this.lblCycle2.Text = "Cycle 2:";
            // 
            // cmbCycle2
            // 
            this.cmbCycle2.FormattingEnabled = true;
            this.cmbCycle2.Location = new System.Drawing.Point(481, 277);
            this.cmbCycle2.Name = "cmbCycle2";
            this.cmbCycle2.Size = new System.Drawing.Size(159, 21);
            this.cmbCycle2.TabIndex = 25;
            // 
            // lblDaySelection
            // 
            this.lblDaySelection.AutoSize = true;
            this.lblDaySelection.Location = new System.Drawing.Point(420, 110);
            this.lblDaySelection.Name = "lblDaySelection";
            this.lblDaySelection.Size = new System.Drawing.Size(67, 13);
            this.lblDaySelection.TabIndex = 26;
            this.lblDaySelection.Text = "Time of Day:";
            // 
            // comboBoxDaySelection
            // 
            this.comboBoxDaySelection.FormattingEnabled = true;
            this.comboBoxDaySelection.Location = new System.Drawing.Point(494, 110);
            this.comboBoxDaySelection.Name = "comboBoxDaySelection";
            this.comboBoxDaySelection.Size = new System.Drawing.Size(132, 21);
            this.comboBoxDaySelection.TabIndex = 27;
            // 
            // checkedListBoxRouteDesignation
            // 
            this.checkedListBoxRouteDesignation.CheckOnClick = true;
            this.checkedListBoxRouteDesignation.FormattingEnabled = true;
            this.checkedListBoxRouteDesignation.Items.AddRange(new object[] {
            "Circle",
            "Diamond"});
            this.checkedListBoxRouteDesignation.Location = new System.Drawing.Point(494, 56);
            this.checkedListBoxRouteDesignation.Name = "checkedListBoxRouteDesignation";
            this.checkedListBoxRouteDesignation.Size = new System.Drawing.Size(132, 34);
            this.checkedListBoxRouteDesignation.TabIndex = 28;
            this.checkedListBoxRouteDesignation.SelectionMode = System.Windows.Forms.SelectionMode.One;
            // 
            // labelRouteDesignation
            // 
            labelRouteDesignation.AutoSize = true;
            labelRouteDesignation.Location = new System.Drawing.Point(420, 56);
            labelRouteDesignation.Name = "labelRouteDesignation";
            labelRouteDesignation.Size = new System.Drawing.Size(66, 13);
            labelRouteDesignation.TabIndex = 29;
            labelRouteDesignation.Text = "Designation:";
            // 
            // ProgramEditorForm
            // 
            this.ClientSize = new System.Drawing.Size(659, 480);
            this.Controls.Add(labelRouteDesignation);
            this.Controls.Add(this.checkedListBoxRouteDesignation);
            this.Controls.Add(this.comboBoxDaySelection);
            this.Controls.Add(this.lblDaySelection);
            this.Controls.Add(this.cmbCycle2);
            this.Controls.Add(this.lblCycle2);
            this.Controls.Add(this.lblCycle1);
            this.Controls.Add(this.CmbCycle1);
            this.Controls.Add(this.lblDestinationCycles);
            this.Controls.Add(this.lblLine);
            this.Controls.Add(this.lblDirection);
            this.Controls.Add(this.lblPrimaryBranch);
            this.Controls.Add(this.lblSecondaryBranch);
            this.Controls.Add(this.cmbLine);
            this.Controls.Add(this.cmbDirection);
            this.Controls.Add(this.cmbPrimaryBranch);
            this.Controls.Add(this.cmbSecondaryBranch);
            this.Controls.Add(this.lblComments);
            this.Controls.Add(this.txtComments);
            this.Controls.Add(this.lblProgramCode);
            this.Controls.Add(this.lblTerminalStation);
            this.Controls.Add(this.dgvStations);
            this.Controls.Add(this.btnAddStation);
            this.Controls.Add(this.btnRemoveStation);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnSave);
            this.Controls.Add(this.btnAddBranch);
            this.Controls.Add(this.txtProgramCode);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.Name = "ProgramEditorForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Program Editor";
            ((System.ComponentModel.ISupportInitialize)(this.dgvStations)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
