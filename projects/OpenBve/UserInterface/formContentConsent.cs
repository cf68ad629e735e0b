/*
 * Builds a modal warning dialog asking the player to let a server overwrite local game files. The
 * OK and Cancel buttons carry their DialogResult values, so the caller reads the choice from
 * ShowDialog. After the dialog closes, the caller reads RememberChoice to learn whether the player
 * asked not to be warned again for this server. The layout is fixed, with absolute positions and
 * sizes on a 520 by 300 client area.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace OpenBve.UserInterface {

    internal sealed class formContentConsent : Form {
        private const string WarningTitle = "Warning!";
        private const string WarningBody = "You are about to download the files required to join this server's multiplayer session.\r\n\r\n" +
                       "By clicking OK, you give permission for the server to overwrite local game files with the versions required by the server. " +
                       "Any customized or modified files may be overwritten, changed, or deleted.\r\n\r\n" +
                       "If you do not want this to happen, click Cancel, back up your current files, and then rejoin the server when you are ready.";

        private readonly CheckBox _checkBoxRemember;

        /// <summary>
        /// Read after the dialog closes; a new CheckBox starts unchecked, so this is false unless
        /// the player ticked it.
        /// </summary>
        internal bool RememberChoice {
            get { return _checkBoxRemember.Checked; }
        }

        internal formContentConsent(string serverName) {
            // A null or blank name becomes "this server"; otherwise the name is trimmed, so "
            // Main  " gives "Main". The result fills both the window title and the checkbox text.
            string displayName = string.IsNullOrWhiteSpace(serverName) ? "this server" : serverName.Trim();
            Text = "Content Download — " + displayName;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            // Every control below is placed by hand for this size, and the border is fixed, so any
            // new control needs its own coordinates.
            ClientSize = new Size(520, 300);
            BackColor = Color.FromArgb(24, 28, 40);
            ForeColor = Color.FromArgb(226, 232, 240);
            Font = new Font("Segoe UI", 9.0f);

            PictureBox icon = new PictureBox {
                Image = SystemIcons.Warning.ToBitmap(),
                SizeMode = PictureBoxSizeMode.StretchImage,
                Location = new Point(20, 20),
                Size = new Size(32, 32)
            };

            Label title = new Label {
                Text = WarningTitle,
                Location = new Point(64, 20),
                Size = new Size(430, 30),
                Font = new Font("Segoe UI", 14.0f, FontStyle.Bold),
                ForeColor = Color.FromArgb(250, 204, 21)
            };

            Label body = new Label {
                Text = WarningBody,
                Location = new Point(64, 58),
                Size = new Size(430, 150),
                ForeColor = Color.FromArgb(203, 213, 225)
            };

            _checkBoxRemember = new CheckBox {
                Text = "Don't show this message again for " + displayName,
                Location = new Point(64, 214),
                Size = new Size(430, 24),
                ForeColor = Color.FromArgb(148, 163, 184)
            };

            // Because the button has a DialogResult, clicking it closes the modal dialog with OK
            // without any handler.
            Button ok = new Button {
                Text = "OK",
                DialogResult = DialogResult.OK,
                Location = new Point(324, 250),
                Size = new Size(84, 30),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(37, 99, 235),
                ForeColor = Color.White
            };

            Button cancel = new Button {
                Text = "Cancel",
                DialogResult = DialogResult.Cancel,
                Location = new Point(416, 250),
                Size = new Size(84, 30),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(51, 65, 85),
                ForeColor = Color.FromArgb(226, 232, 240)
            };

            Controls.Add(icon);
            Controls.Add(title);
            Controls.Add(body);
            Controls.Add(_checkBoxRemember);
            Controls.Add(ok);
            Controls.Add(cancel);

            // Enter triggers OK and Escape triggers Cancel.
            AcceptButton = ok;
            CancelButton = cancel;
        }
    }
}
