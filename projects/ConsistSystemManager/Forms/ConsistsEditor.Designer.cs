using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ConsistSystemManager.Models;
using ConsistSystemManager.Services;
using GalriRo.Helpers;
using GalriRo.Models;

namespace ConsistSystemManager.Forms
{
    public class ConsistsEditor : Form
    {
        private IContainer components = null;

        private Label labelFrontSet;
        private ComboBox comboFrontSet;
        private Label labelBackSet;
        private ComboBox comboBackSet;
        private Label labelConsist;
        private ComboBox comboConsist;
        private Label labelComments;
        private TextBox textComments;
        private Button buttonOK;
        private Button buttonCancel;
        private Button accessCarEditorbtn;
        private CheckBox checkBoxFrontSet;
        private CheckBox checkBoxBackSet;
        /// <summary>
        /// Gets the ConsistsSet that was edited (or created) by this form.
        /// </summary>
        public TrainSet CurrentSet { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="ConsistsEditor"/> class for creating a new ConsistsSet.
        /// </summary>
        public ConsistsEditor()
        {
            CurrentSet = new TrainSet();
            InitializeComponent();
            PopulateComboBoxes();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ConsistsEditor"/> class for editing an existing ConsistsSet.
        /// </summary>
        /// <param name="set">The ConsistsSet to edit.</param>
        public ConsistsEditor(TrainSet set)
        {
            CurrentSet = set;
            InitializeComponent();
            PopulateComboBoxes();
        }

        private void PopulateComboBoxes()
        {
            var system = ConsistSystemService.CurrentSystem;
            if (system == null) return;

            // Populate Front Set and Back Set based on ConsistSystem's Fleets
            var fleets = system.Fleets.ToList();

            comboFrontSet.DataSource = system.Fleets.ToList();
            comboBackSet.DataSource = system.Fleets.ToList();

            // Populate Consist ComboBox with user-friendly descriptions
            EnumDisplayHelper.BindEnumToComboBox(
                enumType: typeof(ConsistType),
                comboBox: comboConsist,
                startValue: system.Division == DivisionType.A ? 0 : 6,
                endValue: system.Division == DivisionType.A ? 5 : 9
            );

            // If editing an existing ConsistsSet, select the corresponding values
            if (CurrentSet?.FrontSet != null)
            {
                comboFrontSet.SelectedItem = ((List<Fleet>)comboFrontSet.DataSource).FirstOrDefault(f => f.Cars.Exists(c => c.Number == CurrentSet.FrontSet.Cars[0].Number));
                comboBackSet.SelectedItem = ((List<Fleet>)comboBackSet.DataSource).FirstOrDefault(f => f.Cars.Exists(c => c.Number == CurrentSet.BackSet.Cars[0].Number));
                EnumDisplayHelper.SelectEnumValue(comboConsist, typeof(ConsistType), CurrentSet.Consist);
                checkBoxFrontSet.Checked = CurrentSet.FrontSet.Cars.Count > 1 && CurrentSet.FrontSet.Cars.SequenceEqual(CurrentSet.FrontSet.Cars.OrderByDescending(c => c.Number));
                checkBoxBackSet.Checked = CurrentSet.BackSet.Cars.Count > 1 && CurrentSet.BackSet.Cars.SequenceEqual(CurrentSet.BackSet.Cars.OrderByDescending(c => c.Number));
                textComments.Text = CurrentSet.Comments ?? string.Empty;
            }
        }

        private void buttonOK_Click(object sender, EventArgs e)
        {
            // Set values from dropdown menu
            CurrentSet.FrontSet = (Fleet)comboFrontSet.SelectedValue;
            CurrentSet.BackSet = (Fleet)comboBackSet.SelectedValue;
            CurrentSet.Consist = (ConsistType)comboConsist.SelectedValue;
            CurrentSet.Comments = textComments.Text;

            // Adjust Car order based on checkbox
            if (checkBoxFrontSet.Checked)
            {
                CurrentSet.FrontSet.Cars = CurrentSet.FrontSet.Cars.OrderByDescending(c => c.Number).ToList();
            }
            else
            {
                CurrentSet.FrontSet.Cars = CurrentSet.FrontSet.Cars.OrderBy(c => c.Number).ToList();
            }

            if (checkBoxBackSet.Checked)
            {
                CurrentSet.BackSet.Cars = CurrentSet.BackSet.Cars.OrderByDescending(c => c.Number).ToList();
            }
            else
            {
                CurrentSet.BackSet.Cars = CurrentSet.BackSet.Cars.OrderBy(c => c.Number).ToList();
            }

            // Close the form with OK
            DialogResult = DialogResult.OK;
            Close();
        }

        private void buttonCancel_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
        }
        private void accessCarEditorbtn_Click(object sender, EventArgs e)
        {

        }
        /// <summary>
        /// Releases unmanaged and - optionally - managed resources.
        /// </summary>
        /// <param name="disposing"><c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            labelFrontSet = new Label();
            comboFrontSet = new ComboBox();
            labelBackSet = new Label();
            comboBackSet = new ComboBox();
            labelConsist = new Label();
            comboConsist = new ComboBox();
            labelComments = new Label();
            textComments = new TextBox();
            buttonOK = new Button();
            buttonCancel = new Button();
            accessCarEditorbtn = new Button();
            checkBoxFrontSet = new CheckBox();
            checkBoxBackSet = new CheckBox();
            SuspendLayout();
            // 
            // labelFrontSet
            // 
            labelFrontSet.AutoSize = true;
            labelFrontSet.Location = new System.Drawing.Point(22, 24);
            labelFrontSet.Margin = new Padding(2, 0, 2, 0);
            labelFrontSet.Name = "labelFrontSet";
            labelFrontSet.Size = new System.Drawing.Size(53, 13);
            labelFrontSet.TabIndex = 0;
            labelFrontSet.Text = "Front Set:";
            // 
            // comboFrontSet
            // 
            comboFrontSet.DropDownStyle = ComboBoxStyle.DropDownList;
            comboFrontSet.FormattingEnabled = true;
            comboFrontSet.Location = new System.Drawing.Point(90, 22);
            comboFrontSet.Margin = new Padding(2);
            comboFrontSet.Name = "comboFrontSet";
            comboFrontSet.Size = new System.Drawing.Size(151, 21);
            comboFrontSet.TabIndex = 1;
            // 
            // labelBackSet
            // 
            labelBackSet.AutoSize = true;
            labelBackSet.Location = new System.Drawing.Point(22, 57);
            labelBackSet.Margin = new Padding(2, 0, 2, 0);
            labelBackSet.Name = "labelBackSet";
            labelBackSet.Size = new System.Drawing.Size(54, 13);
            labelBackSet.TabIndex = 2;
            labelBackSet.Text = "Back Set:";
            // 
            // comboBackSet
            // 
            comboBackSet.DropDownStyle = ComboBoxStyle.DropDownList;
            comboBackSet.FormattingEnabled = true;
            comboBackSet.Location = new System.Drawing.Point(90, 54);
            comboBackSet.Margin = new Padding(2);
            comboBackSet.Name = "comboBackSet";
            comboBackSet.Size = new System.Drawing.Size(151, 21);
            comboBackSet.TabIndex = 3;
            // 
            // labelConsist
            // 
            labelConsist.AutoSize = true;
            labelConsist.Location = new System.Drawing.Point(22, 89);
            labelConsist.Margin = new Padding(2, 0, 2, 0);
            labelConsist.Name = "labelConsist";
            labelConsist.Size = new System.Drawing.Size(44, 13);
            labelConsist.TabIndex = 4;
            labelConsist.Text = "Consist:";
            // 
            // comboConsist
            // 
            comboConsist.DropDownStyle = ComboBoxStyle.DropDownList;
            comboConsist.FormattingEnabled = true;
            comboConsist.Location = new System.Drawing.Point(90, 87);
            comboConsist.Margin = new Padding(2);
            comboConsist.Name = "comboConsist";
            comboConsist.Size = new System.Drawing.Size(151, 21);
            comboConsist.TabIndex = 5;
            // 
            // labelComments
            // 
            labelComments.AutoSize = true;
            labelComments.Location = new System.Drawing.Point(22, 122);
            labelComments.Margin = new Padding(2, 0, 2, 0);
            labelComments.Name = "labelComments";
            labelComments.Size = new System.Drawing.Size(59, 13);
            labelComments.TabIndex = 6;
            labelComments.Text = "Comments:";
            // 
            // textComments
            // 
            textComments.Location = new System.Drawing.Point(90, 119);
            textComments.Margin = new Padding(2);
            textComments.Multiline = true;
            textComments.Name = "textComments";
            textComments.Size = new System.Drawing.Size(151, 50);
            textComments.TabIndex = 7;
            // 
            // buttonOK
            // 
            buttonOK.Location = new System.Drawing.Point(25, 187);
            buttonOK.Margin = new Padding(2);
            buttonOK.Name = "buttonOK";
            buttonOK.Size = new System.Drawing.Size(56, 19);
            buttonOK.TabIndex = 8;
            buttonOK.Text = "OK";
            buttonOK.UseVisualStyleBackColor = true;
            buttonOK.Click += buttonOK_Click;
            // 
            // buttonCancel
            // 
            buttonCancel.Location = new System.Drawing.Point(184, 187);
            buttonCancel.Margin = new Padding(2);
            buttonCancel.Name = "buttonCancel";
            buttonCancel.Size = new System.Drawing.Size(56, 19);
            buttonCancel.TabIndex = 9;
            buttonCancel.Text = "Cancel";
            buttonCancel.UseVisualStyleBackColor = true;
            buttonCancel.Click += buttonCancel_Click;
            // 
            // accessCarEditorbtn
            // 
            accessCarEditorbtn.Location = new System.Drawing.Point(86, 187);
            accessCarEditorbtn.Margin = new Padding(2);
            accessCarEditorbtn.Name = "accessCarEditorbtn";
            accessCarEditorbtn.Size = new System.Drawing.Size(94, 19);
            accessCarEditorbtn.TabIndex = 10;
            accessCarEditorbtn.Text = "Edit Cars";
            accessCarEditorbtn.UseVisualStyleBackColor = true;
            accessCarEditorbtn.Click += accessCarEditorbtn_Click;
            // 
            // checkBoxFrontSet
            // 
            checkBoxFrontSet.AutoSize = true;
            checkBoxFrontSet.Location = new System.Drawing.Point(247, 24);
            checkBoxFrontSet.Name = "checkBoxFrontSet";
            checkBoxFrontSet.Size = new System.Drawing.Size(53, 17);
            checkBoxFrontSet.TabIndex = 11;
            checkBoxFrontSet.Text = "Invert";
            checkBoxFrontSet.UseVisualStyleBackColor = true;
            // 
            // checkBoxBackSet
            // 
            checkBoxBackSet.AutoSize = true;
            checkBoxBackSet.Location = new System.Drawing.Point(247, 57);
            checkBoxBackSet.Name = "checkBoxBackSet";
            checkBoxBackSet.Size = new System.Drawing.Size(53, 17);
            checkBoxBackSet.TabIndex = 12;
            checkBoxBackSet.Text = "Invert";
            checkBoxBackSet.UseVisualStyleBackColor = true;
            // 
            // ConsistsEditor
            // 
            AutoScaleDimensions = new SizeF(6f, 13f);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(345, 228);
            Controls.Add(checkBoxBackSet);
            Controls.Add(checkBoxFrontSet);
            Controls.Add(accessCarEditorbtn);
            Controls.Add(labelFrontSet);
            Controls.Add(comboFrontSet);
            Controls.Add(labelBackSet);
            Controls.Add(comboBackSet);
            Controls.Add(labelConsist);
            Controls.Add(comboConsist);
            Controls.Add(labelComments);
            Controls.Add(textComments);
            Controls.Add(buttonOK);
            Controls.Add(buttonCancel);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            Margin = new Padding(2);
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "ConsistsEditor";
            StartPosition = FormStartPosition.CenterParent;
            Text = "Consist Editor";
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
