namespace RouteSystemManager.Forms
{
    partial class ProgramManagerForm
    {
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.DataGridView dgvPrograms;
        private System.Windows.Forms.Button btnAddProgram;
        private System.Windows.Forms.Button btnEditProgram;
        private System.Windows.Forms.Button btnRemoveProgram;
        private System.Windows.Forms.Button btnInvertAndDuplicate;
        private System.Windows.Forms.Button btnDuplicateProgram;
        private System.Windows.Forms.Button btnExportAssets;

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
            this.dgvPrograms = new System.Windows.Forms.DataGridView();
            this.btnAddProgram = new System.Windows.Forms.Button();
            this.btnEditProgram = new System.Windows.Forms.Button();
            this.btnRemoveProgram = new System.Windows.Forms.Button();
            this.btnInvertAndDuplicate = new System.Windows.Forms.Button();
            this.btnDuplicateProgram = new System.Windows.Forms.Button();
            this.btnExportAssets = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.dgvPrograms)).BeginInit();
            this.SuspendLayout();
            // 
            // dgvPrograms
            // 
            this.dgvPrograms.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.dgvPrograms.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dgvPrograms.Location = new System.Drawing.Point(12, 76);
            this.dgvPrograms.Name = "dgvPrograms";
            this.dgvPrograms.Size = new System.Drawing.Size(655, 375);
            this.dgvPrograms.TabIndex = 0;
            // 
            // btnAddProgram
            // 
            this.btnAddProgram.Location = new System.Drawing.Point(12, 11);
            this.btnAddProgram.Name = "btnAddProgram";
            this.btnAddProgram.Size = new System.Drawing.Size(109, 22);
            this.btnAddProgram.TabIndex = 1;
            this.btnAddProgram.Text = "Add New Program";
            this.btnAddProgram.UseVisualStyleBackColor = true;
            this.btnAddProgram.Click += new System.EventHandler(this.AddNewProgram);
            // 
            // btnEditProgram
            // 
            this.btnEditProgram.Location = new System.Drawing.Point(127, 12);
            this.btnEditProgram.Name = "btnEditProgram";
            this.btnEditProgram.Size = new System.Drawing.Size(127, 22);
            this.btnEditProgram.TabIndex = 2;
            this.btnEditProgram.Text = "Edit Selected Program";
            this.btnEditProgram.UseVisualStyleBackColor = true;
            this.btnEditProgram.Click += new System.EventHandler(this.EditSelectedProgram);
            // 
            // btnRemoveProgram
            // 
            this.btnRemoveProgram.Location = new System.Drawing.Point(260, 12);
            this.btnRemoveProgram.Name = "btnRemoveProgram";
            this.btnRemoveProgram.Size = new System.Drawing.Size(146, 22);
            this.btnRemoveProgram.TabIndex = 3;
            this.btnRemoveProgram.Text = "Remove Selected Program";
            this.btnRemoveProgram.UseVisualStyleBackColor = true;
            this.btnRemoveProgram.Click += new System.EventHandler(this.RemoveSelectedProgramsAndRecalculate);
            // 
            // btnInvertAndDuplicate
            // 
            this.btnInvertAndDuplicate.Location = new System.Drawing.Point(186, 39);
            this.btnInvertAndDuplicate.Name = "btnInvertAndDuplicate";
            this.btnInvertAndDuplicate.Size = new System.Drawing.Size(180, 30);
            this.btnInvertAndDuplicate.TabIndex = 4;
            this.btnInvertAndDuplicate.Text = "Invert and Duplicate";
            this.btnInvertAndDuplicate.UseVisualStyleBackColor = true;
            this.btnInvertAndDuplicate.Click += new System.EventHandler(this.DuplicateAndInvertSelectedPrograms);
            
            // btnDuplicateProgram
            this.btnDuplicateProgram.Location = new System.Drawing.Point(12, 38);
            this.btnDuplicateProgram.Margin = new System.Windows.Forms.Padding(2);
            this.btnDuplicateProgram.Name = "btnDuplicateProgram";
            this.btnDuplicateProgram.Size = new System.Drawing.Size(169, 30);
            this.btnDuplicateProgram.TabIndex = 20;
            this.btnDuplicateProgram.Text = "Duplicate Program";
            this.btnDuplicateProgram.UseVisualStyleBackColor = true;
            this.btnDuplicateProgram.Click += new System.EventHandler(this.DuplicateSelectedPrograms);

            // btnExportAssets
            this.btnExportAssets.Location = new System.Drawing.Point(371, 39);
            this.btnExportAssets.Margin = new System.Windows.Forms.Padding(2);
            this.btnExportAssets.Name = "btnExportAssets";
            this.btnExportAssets.Size = new System.Drawing.Size(296, 29);
            this.btnExportAssets.TabIndex = 5;
            this.btnExportAssets.Text = "Export Assets";
            this.btnExportAssets.Click += new System.EventHandler(this.btnExportAssets_Click);

            // 
            // ProgramManagerForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(676, 461);
            this.Controls.Add(this.dgvPrograms);
            this.Controls.Add(this.btnAddProgram);
            this.Controls.Add(this.btnEditProgram);
            this.Controls.Add(this.btnRemoveProgram);
            this.Controls.Add(this.btnInvertAndDuplicate);
            this.Controls.Add(this.btnDuplicateProgram);
            this.Controls.Add(this.btnExportAssets);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Name = "ProgramManagerForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Programs Manager";
            ((System.ComponentModel.ISupportInitialize)(this.dgvPrograms)).EndInit();
            this.ResumeLayout(false);

            // 
            // Set up dgvPrograms columns
            // 
            this.dgvPrograms.Columns.Clear();
            this.dgvPrograms.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            new System.Windows.Forms.DataGridViewTextBoxColumn
            {
                Name = "ProgramCode",
                HeaderText = "Program Code",
                Width = 100
            },
            new System.Windows.Forms.DataGridViewTextBoxColumn
            {
                Name = "Consist",
                HeaderText = "Consist",
                Width = 50
            },
            new System.Windows.Forms.DataGridViewTextBoxColumn
            {
                Name = "OriginStation",
                HeaderText = "Origin Station",
                Width = 125
            },
            new System.Windows.Forms.DataGridViewTextBoxColumn
            {
                Name = "TerminalStation",
                HeaderText = "Terminal Station",
                Width = 125
            },
            new System.Windows.Forms.DataGridViewTextBoxColumn
            {
                Name = "Comments",
                HeaderText = "Comments",
                AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill
            }
        });

            // Make the grid read-only and full row selection
            this.dgvPrograms.AllowUserToAddRows = false;
            this.dgvPrograms.AllowUserToDeleteRows = false;
            this.dgvPrograms.ReadOnly = true;
            this.dgvPrograms.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
        }
    }
}
