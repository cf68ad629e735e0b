/*
 * A modal lobby dialog that runs between connecting to the dispatcher and booting the simulation.
 * The operator picks a colour from a fixed palette and waits for MultiplayerLifecycle to raise
 * LaunchApproved. The constructor builds the controls and subscribes to the lifecycle events.
 * OnShown publishes the initial colour, reports Accepted and starts a 100 ms timer that pumps the
 * connection and watches for a drop. A launch starts a one-second countdown that closes the dialog
 * with OK; Leave queue or a lost connection closes it with Cancel, and OnFormClosed unsubscribes
 * and disposes the timers.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using OpenBve.Multiplayer;

namespace OpenBve.UserInterface
{
    /// <summary>
    /// Operator pre-boot hand-off. Shown once the dispatcher connection is established,
    /// before the sim boots: colour pick and waiting for the dispatcher to fire a launch.
    /// </summary>
    internal sealed class formMultiplayerLobby : Form
    {
        private readonly Label statusLabel;
        private readonly Label countdownLabel;
        private readonly ProgressBar countdownBar;
        private readonly Panel swatchRow;
        private readonly Timer countdownTimer;
        private readonly Timer connectionPump;

        private int countdownRemaining;
        private int countdownTotal;
        /// <summary>
        /// The default pick equals the first Palette entry. OnShown publishes it to
        /// MultiplayerLifecycle.Colour even if the operator never clicks a swatch.
        /// </summary>
        private uint selected = 0x2ECC71;
        /// <summary>
        /// Only OnConnectionPump sets this. Both a drop and Leave queue end with
        /// DialogResult.Cancel, so callers read LostConnection after the dialog closes to tell the
        /// two apart.
        /// </summary>
        private bool lostConnection;

        /// <summary>Set when the dispatcher connection dropped before launch — the session is unusable.</summary>
        internal bool LostConnection
        {
            get { return this.lostConnection; }
        }

        internal formMultiplayerLobby()
        {
            this.Text = "OpenBVE Multiplayer - Lobby";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ClientSize = new Size(560, 420);
            this.BackColor = Background;
            this.ForeColor = Color.White;
            this.Font = new Font("Segoe UI", 9.0f);

            Label header = new Label
            {
                Text = "LOBBY",
                ForeColor = Color.FromArgb(90, 160, 255),
                Font = new Font("Segoe UI", 14.0f, FontStyle.Bold),
                Location = new Point(20, 16),
                AutoSize = true
            };

            Label subtitle = new Label
            {
                Text = "Awaiting dispatcher launch",
                ForeColor = Muted,
                Location = new Point(22, 46),
                AutoSize = true
            };

            this.statusLabel = new Label
            {
                Text = "You are awaiting launch from the dispatcher." + Environment.NewLine + "Please wait while the dispatcher prepares the session.",
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 10.0f),
                Location = new Point(20, 84),
                Size = new Size(520, 44)
            };

            Label colourLabel = new Label
            {
                Text = "SELECT YOUR COLOUR",
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 9.0f, FontStyle.Bold),
                Location = new Point(20, 140),
                AutoSize = true
            };

            Label colourHint = new Label
            {
                Text = "This represents you in game and on the dispatcher board.",
                ForeColor = Muted,
                Location = new Point(20, 160),
                AutoSize = true
            };

            this.swatchRow = new Panel
            {
                Location = new Point(20, 184),
                Size = new Size(520, 92),
                BackColor = Background
            };
            // Safe to call here because static fields such as Palette and Background are
            // initialised before any instance constructor runs, even though they are declared
            // further down.
            this.BuildSwatches();

            this.countdownLabel = new Label
            {
                Text = string.Empty,
                ForeColor = Accent,
                Font = new Font("Segoe UI", 20.0f, FontStyle.Bold),
                Location = new Point(20, 288),
                Size = new Size(520, 36),
                TextAlign = ContentAlignment.MiddleCenter,
                Visible = false
            };

            this.countdownBar = new ProgressBar
            {
                Location = new Point(20, 326),
                Size = new Size(520, 10),
                Style = ProgressBarStyle.Continuous,
                Visible = false
            };

            Button cancel = new Button
            {
                Text = "Leave queue",
                Location = new Point(410, 356),
                Size = new Size(130, 32),
                FlatStyle = FlatStyle.Flat,
                ForeColor = Color.FromArgb(240, 120, 120),
                BackColor = Panel
            };
            cancel.FlatAppearance.BorderColor = Color.FromArgb(120, 50, 50);
            // Leaves lostConnection false, so the caller sees a voluntary exit rather than a
            // dropped session.
            cancel.Click += delegate
            {
                this.DialogResult = DialogResult.Cancel;
                this.Close();
            };

            // Ticks once per second, so countdownRemaining counts whole seconds.
            this.countdownTimer = new Timer { Interval = 1000 };
            this.countdownTimer.Tick += this.OnCountdownTick;

            // The lobby pumps the dispatcher connection itself to notice a dropped connection.
            this.connectionPump = new Timer { Interval = 100 };
            this.connectionPump.Tick += this.OnConnectionPump;

            this.Controls.Add(header);
            this.Controls.Add(subtitle);
            this.Controls.Add(this.statusLabel);
            this.Controls.Add(colourLabel);
            this.Controls.Add(colourHint);
            this.Controls.Add(this.swatchRow);
            this.Controls.Add(this.countdownLabel);
            this.Controls.Add(this.countdownBar);
            this.Controls.Add(cancel);

            // These are static events, so the form stays referenced until OnFormClosed removes the
            // handlers. Both handlers may be raised off the UI thread and marshal themselves back.
            MultiplayerLifecycle.LaunchApproved += this.OnLaunchApproved;
            MultiplayerLifecycle.ReclaimNotice += this.OnReclaimNotice;
        }

        private void OnReclaimNotice(string text)
        {
            // Notices that arrive before the window handle exists are dropped because BeginInvoke
            // needs a handle. The catch covers the form being disposed between this check and the
            // BeginInvoke call.
            if (this.IsDisposed || !this.IsHandleCreated) return;
            if (this.InvokeRequired)
            {
                try { this.BeginInvoke(new Action<string>(this.OnReclaimNotice), text); }
                catch (ObjectDisposedException) { }
                return;
            }
            this.statusLabel.Text = text;
        }

        private void BuildSwatches()
        {
            // The row is rebuilt on every pick, so only the current selection gets the Fixed3D
            // border and the rest get FixedSingle.
            this.swatchRow.Controls.Clear();
            for (int i = 0; i < Palette.Length; i++)
            {
                uint rgb = Palette[i];
                var panel = new Panel
                {
                    Size = new Size(48, 40),
                    Location = new Point((i % 9) * 56, 0),
                    BackColor = Color.FromArgb((int)((rgb >> 16) & 0xFF), (int)((rgb >> 8) & 0xFF), (int)(rgb & 0xFF)),
                    Cursor = Cursors.Hand,
                    BorderStyle = rgb == this.selected ? BorderStyle.Fixed3D : BorderStyle.FixedSingle,
                    Tag = rgb
                };
                panel.Click += this.OnSwatchClicked;
                this.swatchRow.Controls.Add(panel);
            }
        }

        private void OnSwatchClicked(object sender, EventArgs e)
        {
            var panel = sender as Panel;
            // The colour locks once the countdown timer is running. Clicks made during the
            // countdown are ignored.
            if (panel == null || this.countdownTimer.Enabled) return;
            this.selected = (uint)panel.Tag;
            // Publishes the pick at once, so the lifecycle always holds the operator's latest
            // choice.
            MultiplayerLifecycle.Colour = this.selected;
            this.BuildSwatches();
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            MultiplayerLifecycle.Colour = this.selected;
            MultiplayerLifecycle.Report(global::Multiplayer.OperatorLifecycleState.Accepted, 0, null);
            // The pump starts only once the dialog is visible, so drop detection and packet
            // processing begin here rather than in the constructor.
            this.connectionPump.Start();
        }

        private void OnLaunchApproved(int seconds)
        {
            if (this.IsDisposed || !this.IsHandleCreated) return;
            if (this.InvokeRequired)
            {
                try { this.BeginInvoke(new Action<int>(this.OnLaunchApproved), seconds); }
                catch (ObjectDisposedException) { }
                return;
            }

            // A zero or negative delay becomes 1 second. For example, seconds = 0 gives
            // countdownTotal 1, and the dialog closes on the first tick, about a second later.
            this.countdownTotal = Math.Max(1, seconds);
            this.countdownRemaining = this.countdownTotal;
            this.statusLabel.Text = "The dispatcher has launched you." + Environment.NewLine + "Preparing your train and route. Please wait...";
            // Maximum is set before Value because ProgressBar rejects a Value above Maximum. With
            // the default Maximum of 100, a 150-second countdown would otherwise throw.
            this.countdownBar.Maximum = this.countdownTotal;
            this.countdownBar.Value = this.countdownTotal;
            this.countdownLabel.Visible = true;
            this.countdownBar.Visible = true;
            this.UpdateCountdownText();

            if (this.countdownRemaining == 0)
            {
                this.CompleteLaunch();
                return;
            }

            this.countdownTimer.Start();
        }

        private void OnConnectionPump(object sender, EventArgs e)
        {
            // This runs every 100 ms, including during the countdown, so a drop at any time
            // cancels the lobby.
            if (Program.Connection == null || !Program.Connection.IsConnected)
            {
                // A server-side drop must end the lobby rather than leave it
                // counting down to a doomed launch.
                this.lostConnection = true;
                this.connectionPump.Stop();
                this.countdownTimer.Stop();
                // On a modal dialog, setting DialogResult already requests the close; the explicit
                // Close also covers a modeless Show.
                this.DialogResult = DialogResult.Cancel;
                this.Close();
                return;
            }

            try
            {
                // A failure here is logged and does not close the form. The next tick tries again.
                Program.Connection?.ProcessActions(0, 20);
            }
            catch (Exception ex)
            {
                Program.FileSystem.AppendToLogFile("multiplayer: lobby packet pump failed (" + ex.Message + ")", true);
            }
        }

        private void OnCountdownTick(object sender, EventArgs e)
        {
            // With countdownTotal 3, the ticks show 00:02 and then 00:01, and the third tick
            // reaches 0 and launches. The launch therefore comes countdownTotal seconds after
            // approval.
            this.countdownRemaining--;
            if (this.countdownRemaining <= 0)
            {
                this.CompleteLaunch();
                return;
            }
            // Clamped so Value always stays within 0..Maximum.
            this.countdownBar.Value = Math.Max(0, Math.Min(this.countdownBar.Maximum, this.countdownRemaining));
            this.UpdateCountdownText();
        }

        private void UpdateCountdownText()
        {
            TimeSpan span = TimeSpan.FromSeconds(Math.Max(0, this.countdownRemaining));
            // Only the minutes and seconds parts are shown. For example, 125 seconds displays as
            // "02:05".
            this.countdownLabel.Text = string.Format("Launching in: {0:00}:{1:00}", span.Minutes, span.Seconds);
        }

        private void CompleteLaunch()
        {
            // Stopped before Close so no further tick can call CompleteLaunch a second time.
            this.countdownTimer.Stop();
            this.countdownLabel.Text = "Loading...";
            // OK is the only result that signals a launch; every other path ends with Cancel.
            this.DialogResult = DialogResult.OK;
            this.Close();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Every way out passes through here: launch, Leave queue, a connection drop or the
            // window's close box. Removing the static event handlers first stops later lifecycle
            // events from reaching the closed form.
            MultiplayerLifecycle.LaunchApproved -= this.OnLaunchApproved;
            MultiplayerLifecycle.ReclaimNotice -= this.OnReclaimNotice;
            this.countdownTimer.Stop();
            this.countdownTimer.Dispose();
            this.connectionPump.Stop();
            this.connectionPump.Dispose();
            base.OnFormClosed(e);
        }

        /// <summary>
        /// Nine RGB colours, matching the nine swatch slots in one row. The first entry equals the
        /// default value of selected.
        /// </summary>
        private static readonly uint[] Palette =
        {
            0x2ECC71, 0x1D6FE0, 0xE67E22, 0xD9A400, 0xD93A34, 0x7C3AED,
            0xE0439B, 0x12A3B4, 0xE8E8E8,
        };

        /// <summary>
        /// Dark theme colours shared by the form, its labels and the Leave queue button.
        /// </summary>
        private static readonly Color Background = Color.FromArgb(16, 20, 28);
        private static readonly Color Panel = Color.FromArgb(24, 30, 42);
        private static readonly Color Accent = Color.FromArgb(230, 126, 34);
        private static readonly Color Muted = Color.FromArgb(150, 158, 176);
    }
}
