using System.Drawing;
using System.Windows.Forms;

namespace ConsistSystemManager.Forms
{
    public class CarEditor : Form
    {
        private System.ComponentModel.IContainer components = null;

        private System.Windows.Forms.ComboBox comboBoxCarNum;
        private System.Windows.Forms.Label lblCarNumber;
        private System.Windows.Forms.ComboBox comboBoxCleanliness;
        private System.Windows.Forms.Label lblCleanlinessLevel;
        private System.Windows.Forms.ComboBox comboBoxPerformance;
        private System.Windows.Forms.Label lblPerformance;
        private System.Windows.Forms.Label lblCarProperties;
        private System.Windows.Forms.Label lblLighting;
        private System.Windows.Forms.ComboBox comboBoxLighting;
        private System.Windows.Forms.Label lblWrap;
        private System.Windows.Forms.ComboBox comboBoxWraps;
        private System.Windows.Forms.Label lblDoors;
        private System.Windows.Forms.ComboBox comboBoxDoors;
        private System.Windows.Forms.Label lblTrucks;
        private System.Windows.Forms.ComboBox comboBoxTrucks;
        private System.Windows.Forms.Label lblCab;
        private System.Windows.Forms.ComboBox comboBoxCab;
        private System.Windows.Forms.Label lblDoorMotors;
        private System.Windows.Forms.ComboBox comboBoxDoorMotors;
        private System.Windows.Forms.Label lblStripmaps;
        private System.Windows.Forms.ComboBox comboBoxStripmaps;
        private System.Windows.Forms.ComboBox comboBoxAds;
        private System.Windows.Forms.Label lblAds;

        /// <summary>
        /// Required for designer
        /// </summary>
        public CarEditor()
        {
            InitializeComponent();
        }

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
            comboBoxCarNum = new ComboBox();
            lblCarNumber = new Label();
            comboBoxCleanliness = new ComboBox();
            lblCleanlinessLevel = new Label();
            comboBoxPerformance = new ComboBox();
            lblPerformance = new Label();
            lblCarProperties = new Label();
            lblLighting = new Label();
            comboBoxLighting = new ComboBox();
            lblWrap = new Label();
            comboBoxWraps = new ComboBox();
            lblDoors = new Label();
            comboBoxDoors = new ComboBox();
            lblTrucks = new Label();
            comboBoxTrucks = new ComboBox();
            lblCab = new Label();
            comboBoxCab = new ComboBox();
            lblDoorMotors = new Label();
            comboBoxDoorMotors = new ComboBox();
            lblStripmaps = new Label();
            comboBoxStripmaps = new ComboBox();
            comboBoxAds = new ComboBox();
            lblAds = new Label();
            SuspendLayout();
            // 
            // comboBoxCarNum
            // 
            comboBoxCarNum.FormattingEnabled = true;
            comboBoxCarNum.Location = new Point(12, 31);
            comboBoxCarNum.Name = "comboBoxCarNum";
            comboBoxCarNum.Size = new Size(85, 24);
            comboBoxCarNum.TabIndex = 0;
            // 
            // lblCarNumber
            // 
            lblCarNumber.AutoSize = true;
            lblCarNumber.Location = new Point(12, 13);
            lblCarNumber.Name = "lblCarNumber";
            lblCarNumber.Size = new Size(70, 16);
            lblCarNumber.TabIndex = 1;
            lblCarNumber.Text = "Car to edit:";
            // 
            // comboBoxCleanliness
            // 
            comboBoxCleanliness.FormattingEnabled = true;
            comboBoxCleanliness.Location = new Point(145, 31);
            comboBoxCleanliness.Name = "comboBoxCleanliness";
            comboBoxCleanliness.Size = new Size(121, 24);
            comboBoxCleanliness.TabIndex = 2;
            // 
            // lblCleanlinessLevel
            // 
            lblCleanlinessLevel.AutoSize = true;
            lblCleanlinessLevel.Location = new Point(145, 13);
            lblCleanlinessLevel.Name = "lblCleanlinessLevel";
            lblCleanlinessLevel.Size = new Size(112, 16);
            lblCleanlinessLevel.TabIndex = 3;
            lblCleanlinessLevel.Text = "Cleanliness level:";
            // 
            // comboBoxPerformance
            // 
            comboBoxPerformance.FormattingEnabled = true;
            comboBoxPerformance.Location = new Point(320, 30);
            comboBoxPerformance.Name = "comboBoxPerformance";
            comboBoxPerformance.Size = new Size(121, 24);
            comboBoxPerformance.TabIndex = 4;
            // 
            // lblPerformance
            // 
            lblPerformance.AutoSize = true;
            lblPerformance.Location = new Point(320, 13);
            lblPerformance.Name = "lblPerformance";
            lblPerformance.Size = new Size(119, 16);
            lblPerformance.TabIndex = 5;
            lblPerformance.Text = "Performance level:";
            // 
            // lblCarProperties
            // 
            lblCarProperties.AutoSize = true;
            lblCarProperties.Font = new Font("Microsoft Sans Serif", 12f, FontStyle.Bold, GraphicsUnit.Point, 0);
            lblCarProperties.Location = new Point(12, 88);
            lblCarProperties.Name = "lblCarProperties";
            lblCarProperties.Size = new Size(151, 25);
            lblCarProperties.TabIndex = 6;
            lblCarProperties.Text = "Car Properties";
            // 
            // lblLighting
            // 
            lblLighting.AutoSize = true;
            lblLighting.Location = new Point(14, 134);
            lblLighting.Name = "lblLighting";
            lblLighting.Size = new Size(56, 16);
            lblLighting.TabIndex = 9;
            lblLighting.Text = "Lighting:";
            // 
            // comboBoxLighting
            // 
            comboBoxLighting.FormattingEnabled = true;
            comboBoxLighting.Location = new Point(76, 131);
            comboBoxLighting.Name = "comboBoxLighting";
            comboBoxLighting.Size = new Size(121, 24);
            comboBoxLighting.TabIndex = 10;
            // 
            // lblWrap
            // 
            lblWrap.AutoSize = true;
            lblWrap.Location = new Point(14, 173);
            lblWrap.Name = "lblWrap";
            lblWrap.Size = new Size(43, 16);
            lblWrap.TabIndex = 11;
            lblWrap.Text = "Wrap:";
            // 
            // comboBoxWraps
            // 
            comboBoxWraps.FormattingEnabled = true;
            comboBoxWraps.Location = new Point(76, 170);
            comboBoxWraps.Name = "comboBoxWraps";
            comboBoxWraps.Size = new Size(121, 24);
            comboBoxWraps.TabIndex = 12;
            // 
            // lblDoors
            // 
            lblDoors.AutoSize = true;
            lblDoors.Location = new Point(14, 209);
            lblDoors.Name = "lblDoors";
            lblDoors.Size = new Size(47, 16);
            lblDoors.TabIndex = 13;
            lblDoors.Text = "Doors:";
            // 
            // comboBoxDoors
            // 
            comboBoxDoors.FormattingEnabled = true;
            comboBoxDoors.Location = new Point(76, 206);
            comboBoxDoors.Name = "comboBoxDoors";
            comboBoxDoors.Size = new Size(121, 24);
            comboBoxDoors.TabIndex = 14;
            // 
            // lblTrucks
            // 
            lblTrucks.AutoSize = true;
            lblTrucks.Location = new Point(14, 248);
            lblTrucks.Name = "lblTrucks";
            lblTrucks.Size = new Size(51, 16);
            lblTrucks.TabIndex = 17;
            lblTrucks.Text = "Trucks:";
            // 
            // comboBoxTrucks
            // 
            comboBoxTrucks.FormattingEnabled = true;
            comboBoxTrucks.Location = new Point(76, 245);
            comboBoxTrucks.Name = "comboBoxTrucks";
            comboBoxTrucks.Size = new Size(121, 24);
            comboBoxTrucks.TabIndex = 18;
            // 
            // lblCab
            // 
            lblCab.AutoSize = true;
            lblCab.Location = new Point(14, 287);
            lblCab.Name = "lblCab";
            lblCab.Size = new Size(35, 16);
            lblCab.TabIndex = 19;
            lblCab.Text = "Cab:";
            // 
            // comboBoxCab
            // 
            comboBoxCab.FormattingEnabled = true;
            comboBoxCab.Location = new Point(76, 284);
            comboBoxCab.Name = "comboBoxCab";
            comboBoxCab.Size = new Size(121, 24);
            comboBoxCab.TabIndex = 20;
            // 
            // lblDoorMotors
            // 
            lblDoorMotors.AutoSize = true;
            lblDoorMotors.Location = new Point(222, 134);
            lblDoorMotors.Name = "lblDoorMotors";
            lblDoorMotors.Size = new Size(84, 16);
            lblDoorMotors.TabIndex = 21;
            lblDoorMotors.Text = "Door Motors:";
            // 
            // comboBoxDoorMotors
            // 
            comboBoxDoorMotors.FormattingEnabled = true;
            comboBoxDoorMotors.Location = new Point(320, 131);
            comboBoxDoorMotors.Name = "comboBoxDoorMotors";
            comboBoxDoorMotors.Size = new Size(121, 24);
            comboBoxDoorMotors.TabIndex = 22;
            // 
            // lblStripmaps
            // 
            lblStripmaps.AutoSize = true;
            lblStripmaps.Location = new Point(222, 173);
            lblStripmaps.Name = "lblStripmaps";
            lblStripmaps.Size = new Size(71, 16);
            lblStripmaps.TabIndex = 23;
            lblStripmaps.Text = "Stripmaps:";
            // 
            // comboBoxStripmaps
            // 
            comboBoxStripmaps.FormattingEnabled = true;
            comboBoxStripmaps.Location = new Point(320, 170);
            comboBoxStripmaps.Name = "comboBoxStripmaps";
            comboBoxStripmaps.Size = new Size(121, 24);
            comboBoxStripmaps.TabIndex = 24;
            // 
            // comboBoxAds
            // 
            comboBoxAds.FormattingEnabled = true;
            comboBoxAds.Location = new Point(320, 206);
            comboBoxAds.Name = "comboBoxAds";
            comboBoxAds.Size = new Size(121, 24);
            comboBoxAds.TabIndex = 25;
            // 
            // lblAds
            // 
            lblAds.AutoSize = true;
            lblAds.Location = new Point(222, 209);
            lblAds.Name = "lblAds";
            lblAds.Size = new Size(34, 16);
            lblAds.TabIndex = 26;
            lblAds.Text = "Ads:";
            // 
            // CarEditor
            // 
            AutoScaleDimensions = new SizeF(8f, 16f);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(450, 350);
            Controls.Add(lblAds);
            Controls.Add(comboBoxAds);
            Controls.Add(comboBoxStripmaps);
            Controls.Add(lblStripmaps);
            Controls.Add(comboBoxDoorMotors);
            Controls.Add(lblDoorMotors);
            Controls.Add(comboBoxCab);
            Controls.Add(lblCab);
            Controls.Add(comboBoxTrucks);
            Controls.Add(lblTrucks);
            Controls.Add(comboBoxDoors);
            Controls.Add(lblDoors);
            Controls.Add(comboBoxWraps);
            Controls.Add(lblWrap);
            Controls.Add(comboBoxLighting);
            Controls.Add(lblLighting);
            Controls.Add(lblCarProperties);
            Controls.Add(lblPerformance);
            Controls.Add(comboBoxPerformance);
            Controls.Add(lblCleanlinessLevel);
            Controls.Add(comboBoxCleanliness);
            Controls.Add(lblCarNumber);
            Controls.Add(comboBoxCarNum);
            Name = "CarEditor";
            Text = "CarEditor";
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
