/*
 * Builds a modal dialog where the player confirms or changes the route and train folders for
 * multiplayer content, starting from the paths passed in. The path boxes are read-only, so a path
 * changes only through the Browse buttons, which open a folder picker. Cancel closes the dialog
 * directly. OK runs Ok_Click, which creates both folders and returns DialogResult.OK only when
 * both succeed. Otherwise it shows a message and leaves the dialog open. The caller reads
 * RouteDirectory and TrainDirectory after a successful ShowDialog.
 */
using System;
using System.IO;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.WindowsAPICodePack.Dialogs;

namespace OpenBve.UserInterface {

    internal sealed class formContentLocation : Form {
        private readonly TextBox _routeBox;
        private readonly TextBox _trainBox;

        /// <summary>The folder the player chose for routes.</summary>
        internal string RouteDirectory {
            // Trimmed on every read; empty when the constructor got null and nothing was browsed.
            get { return _routeBox.Text.Trim(); }
        }

        /// <summary>The folder the player chose for trains.</summary>
        internal string TrainDirectory {
            get { return _trainBox.Text.Trim(); }
        }

        /// <summary>
        /// Null arguments become empty boxes, which Ok_Click rejects until the player picks a
        /// folder.
        /// </summary>
        internal formContentLocation(string routeDirectory, string trainDirectory) {
            Text = "Multiplayer Content Location";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(620, 310);
            BackColor = Color.FromArgb(24, 28, 40);
            ForeColor = Color.FromArgb(226, 232, 240);
            Font = new Font("Segoe UI", 9.0f);

            PictureBox icon = new PictureBox {
                Image = SystemIcons.Information.ToBitmap(),
                SizeMode = PictureBoxSizeMode.StretchImage,
                Location = new Point(20, 20),
                Size = new Size(32, 32)
            };

            Label title = new Label {
                Text = "Where should multiplayer content go?",
                Location = new Point(64, 20),
                Size = new Size(530, 28),
                Font = new Font("Segoe UI", 13.0f, FontStyle.Bold),
                ForeColor = Color.FromArgb(226, 232, 240)
            };

            Label body = new Label {
                Text = "Routes and trains downloaded from servers are extracted into the folders below, " +
                       "and files already there may be replaced.\r\n\r\n" +
                       "These are the default locations. Keep them, or pick your own now — " +
                       "you will not be asked again.",
                Location = new Point(64, 52),
                Size = new Size(530, 60),
                ForeColor = Color.FromArgb(203, 213, 225)
            };

            Label routeLabel = new Label {
                Text = "Railway folder",
                Location = new Point(64, 124),
                Size = new Size(120, 20),
                ForeColor = Color.FromArgb(148, 163, 184)
            };

            // Read-only so a typed path cannot bypass the folder picker; Browse writes the box
            // directly.
            _routeBox = new TextBox {
                Text = routeDirectory ?? string.Empty,
                Location = new Point(64, 145),
                Size = new Size(430, 23),
                ReadOnly = true,
                BackColor = Color.FromArgb(15, 18, 27),
                ForeColor = Color.FromArgb(226, 232, 240),
                BorderStyle = BorderStyle.FixedSingle
            };

            Button routeBrowse = new Button {
                Text = "Browse…",
                Location = new Point(502, 144),
                Size = new Size(92, 25),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(51, 65, 85),
                ForeColor = Color.FromArgb(226, 232, 240)
            };
            // Both Browse buttons share one helper and differ only in the target box and the
            // picker title.
            routeBrowse.Click += (s, e) => Browse(_routeBox, "Select the multiplayer railway folder");

            Label trainLabel = new Label {
                Text = "Train folder",
                Location = new Point(64, 180),
                Size = new Size(120, 20),
                ForeColor = Color.FromArgb(148, 163, 184)
            };

            _trainBox = new TextBox {
                Text = trainDirectory ?? string.Empty,
                Location = new Point(64, 201),
                Size = new Size(430, 23),
                ReadOnly = true,
                BackColor = Color.FromArgb(15, 18, 27),
                ForeColor = Color.FromArgb(226, 232, 240),
                BorderStyle = BorderStyle.FixedSingle
            };

            Button trainBrowse = new Button {
                Text = "Browse…",
                Location = new Point(502, 200),
                Size = new Size(92, 25),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(51, 65, 85),
                ForeColor = Color.FromArgb(226, 232, 240)
            };
            trainBrowse.Click += (s, e) => Browse(_trainBox, "Select the multiplayer train folder");

            // Unlike Cancel, this button has no DialogResult, so clicking it does not close the
            // form; Ok_Click decides.
            Button ok = new Button {
                Text = "Use these folders",
                Location = new Point(390, 258),
                Size = new Size(122, 30),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(37, 99, 235),
                ForeColor = Color.White
            };
            ok.Click += Ok_Click;

            Button cancel = new Button {
                Text = "Cancel",
                DialogResult = DialogResult.Cancel,
                Location = new Point(520, 258),
                Size = new Size(74, 30),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(51, 65, 85),
                ForeColor = Color.FromArgb(226, 232, 240)
            };

            Controls.Add(icon);
            Controls.Add(title);
            Controls.Add(body);
            Controls.Add(routeLabel);
            Controls.Add(_routeBox);
            Controls.Add(routeBrowse);
            Controls.Add(trainLabel);
            Controls.Add(_trainBox);
            Controls.Add(trainBrowse);
            Controls.Add(ok);
            Controls.Add(cancel);

            // Enter also runs Ok_Click, so the folders are checked however the player confirms.
            AcceptButton = ok;
            CancelButton = cancel;
        }

        /// <summary>
        /// Opens the picker at the box's current folder when that folder exists; if the picker is
        /// dismissed, the box keeps its old text.
        /// </summary>
        private static void Browse(TextBox target, string title) {
            using (CommonOpenFileDialog dialog = new CommonOpenFileDialog()) {
                dialog.IsFolderPicker = true;
                dialog.Title = title;

                // An empty or missing path fails this test, so the picker opens at its default
                // location.
                if (Directory.Exists(target.Text)) {
                    dialog.InitialDirectory = target.Text;
                }

                if (dialog.ShowDialog() == CommonFileDialogResult.Ok) {
                    // In folder-picker mode FileName holds the chosen folder path.
                    target.Text = dialog.FileName;
                }
            }
        }

        private void Ok_Click(object sender, EventArgs e) {
            // The railway folder is checked first, and the short-circuit means a railway failure
            // shows one message and skips the train folder.
            if (!TryPrepareDirectory(RouteDirectory, "railway") ||
                !TryPrepareDirectory(TrainDirectory, "train")) {
                return;
            }

            // Reached only after both folders exist on disk, so the caller can use both paths.
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// A blank path is refused with a message naming the folder kind, such as "Choose a railway
        /// folder before continuing." Otherwise CreateDirectory creates the folder and any missing
        /// parents, and succeeds when the folder already exists.
        /// </summary>
        private bool TryPrepareDirectory(string path, string label) {
            if (string.IsNullOrWhiteSpace(path)) {
                MessageBox.Show(this, "Choose a " + label + " folder before continuing.", Text,
                    MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return false;
            }

            try {
                Directory.CreateDirectory(path);
                return true;
            } catch (Exception ex) {
                MessageBox.Show(this, "The " + label + " folder cannot be used:\r\n\r\n" + ex.Message +
                    "\r\n\r\nPick a different folder.", Text,
                    MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return false;
            }
        }
    }
}
