/*
 * Offers a pending crash report once, at launch, and acts on the player's answer.
 * OfferPendingCrash takes the report from CrashReportStore and shows this borderless prompt. The
 * prompt's buttons only record a Choice in Result and close the form. "Add Details…" then opens
 * formCrashReport, and only a Yes from it turns into Send. A declined report is marked handled.
 * Otherwise SendAndReport submits it, marks it handled only on success, and tells the player the
 * outcome.
 */
using OpenBve.Multiplayer;
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using OpenBveApi;
using Path = OpenBveApi.Path;

namespace OpenBve
{
	/// <summary>
	/// Offered on the next launch after the game dies without a clean exit. Deliberately
	/// simple: a crash report that asks twenty questions is one that never gets sent.
	/// If the player wants to, they can go on to the full details form.
	/// </summary>
	internal class formCrashPrompt : Form
	{
		/// <summary>
		/// Shared by every control and paint handler in the prompt. The buttons use either
		/// PanelFace or Accent as their face, and their hover colour is worked out from that face.
		/// </summary>
		private static readonly Color Background  = Color.FromArgb(11, 18, 32);
		private static readonly Color PanelFace   = Color.FromArgb(17, 25, 40);
		private static readonly Color Divider     = Color.FromArgb(30, 41, 59);
		private static readonly Color TextPrimary = Color.FromArgb(233, 239, 247);
		private static readonly Color TextMuted   = Color.FromArgb(148, 163, 184);
		private static readonly Color Danger      = Color.FromArgb(239, 68, 68);
		private static readonly Color Accent      = Color.FromArgb(37, 99, 235);
		
		internal enum Choice
		{
			DontSend = 0,
			Send = 1,
			SendWithDetails = 2
		}
		
		internal Choice Result
		{
			get;
			private set;
		}
		
		/// <summary>
		/// This constructor is private, so only OfferPendingCrash creates the prompt. Result starts
		/// as DontSend, so a close that doesn't go through one of the three buttons counts as
		/// declining. All controls sit at fixed pixel positions inside a 560x280 client area.
		/// </summary>
		private formCrashPrompt(CrashReport report)
		{
			this.Result = Choice.DontSend;
			this.Text = "OBND Multiplayer";
			this.FormBorderStyle = FormBorderStyle.None;
			this.ControlBox = false;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.ShowInTaskbar = false;
			this.StartPosition = FormStartPosition.CenterParent;
			this.BackColor = Background;
			this.ForeColor = TextPrimary;
			this.Font = new Font("Segoe UI", 9f);
			this.ClientSize = new Size(560, 280);
			try
			{
				// If the icon file is missing or unreadable, the exception is swallowed and the
				// form keeps its default icon rather than failing to show.
				this.Icon = new Icon(Path.CombineFile(Program.FileSystem.GetDataFolder(), "icon.ico"));
			}
			catch
			{
			}
			
			PictureBox glyph = new PictureBox
			{
				Location = new Point(28, 28),
				Size = new Size(44, 44),
				BackColor = Color.Transparent
			};
			// The warning glyph is drawn at paint time, scaled to the picture box's client
			// rectangle rather than loaded as an image.
			glyph.Paint += delegate (object sender, PaintEventArgs e) {
				DrawWarningTriangle(e.Graphics, glyph.ClientRectangle);
			};
			Controls.Add(glyph);
			Controls.Add(new Label
			{
				AutoSize = true,
				Location = new Point(88, 28),
				ForeColor = TextPrimary,
				Font = new Font("Segoe UI", 15f, FontStyle.Bold),
				Text = "The game crashed last time"
			});
			Controls.Add(new Label
			{
				AutoSize = false,
				Location = new Point(90, 60),
				Size = new Size(440, 40),
				ForeColor = TextMuted,
				Font = new Font("Segoe UI", 9.5f),
				Text = "Sending us the crash log helps us find and fix the problem. It contains no personal data or chat messages."
			});
			
			// A summary card holds two labels. The first shows the exception type, or "Unexpected
			// shutdown" when it is empty. The second shows the crash time in local time, plus the
			// server name when one is present. AutoEllipsis cuts off text wider than 470 pixels.
			Panel summary = new Panel
			{
				Location = new Point(28, 110),
				Size = new Size(504, 62),
				BackColor = PanelFace
			};
			summary.Paint += delegate (object sender, PaintEventArgs e) {
				e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
				// The outline rectangle is one pixel smaller than the panel, so the pen's right
				// and bottom strokes land inside the visible area instead of being clipped.
				using (GraphicsPath rounded = RoundedRect(new Rectangle(0, 0, summary.Width - 1, summary.Height - 1), 8))
				using (Pen border = new Pen(Divider))
				{
					e.Graphics.DrawPath(border, rounded);
				}
			};
			Controls.Add(summary);
			summary.Controls.Add(new Label
			{
				AutoSize = false,
				Location = new Point(16, 12),
				Size = new Size(470, 18),
				ForeColor = Danger,
				Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
				AutoEllipsis = true,
				Text = string.IsNullOrEmpty(report.ExceptionType) ? "Unexpected shutdown" : report.ExceptionType
			});
			summary.Controls.Add(new Label
			{
				AutoSize = false,
				Location = new Point(16, 34),
				Size = new Size(470, 18),
				ForeColor = TextMuted,
				Font = new Font("Segoe UI", 9f),
				AutoEllipsis = true,
				Text = report.CrashTimeUtc.ToLocalTime().ToString("MMM d, yyyy  h:mm tt") + (string.IsNullOrEmpty(report.ServerName) ? string.Empty : "  ·  " + report.ServerName)
			});
			
			Controls.Add(TextButton(new Point(28, 196), new Size(140, 48), "Don't Send", delegate {
				Answer(Choice.DontSend);
			}));
			Controls.Add(TextButton(new Point(180, 196), new Size(170, 48), "Add Details…", delegate {
				Answer(Choice.SendWithDetails);
			}));
			Controls.Add(PrimaryButton(new Point(362, 196), new Size(170, 48), "Send Report", delegate {
				Answer(Choice.Send);
			}));
		}
		
		/// <summary>
		/// Every button goes through here. OfferPendingCrash reads Result, not DialogResult, so the
		/// No/OK mapping matters only to callers of ShowDialog.
		/// </summary>
		private void Answer(Choice choice)
		{
			this.Result = choice;
			this.DialogResult = choice == Choice.DontSend ? DialogResult.No : DialogResult.OK;
			Close();
		}
		
		// ---- Entry point, and the work it then decides to do ---------------
		
		internal static bool OfferPendingCrash(IWin32Window owner)
		{
			CrashReport report;
			// Nothing is pending, so no form is shown and the caller learns that nothing was
			// offered.
			if (!CrashReportStore.TryTakePending(out report))
				return false;
			
			Choice choice;
			using (formCrashPrompt prompt = new formCrashPrompt(report))
			{
				Show(prompt, owner);
				// Result is read before the using block disposes the prompt.
				choice = prompt.Result;
			}
			
			if (choice == Choice.SendWithDetails)
			{
				using (formCrashReport details = new formCrashReport(report))
				{
					// The details form counts as consent only when it returns Yes. Any other
					// result, including closing it, becomes DontSend and so falls into the
					// declined path below.
					choice = (Show(details, owner) == DialogResult.Yes) ? Choice.Send : Choice.DontSend;
				}
			}
			
			if (choice != Choice.Send)
			{
				// Declined - remember that, so this same crash doesn't come back up at
				// every subsequent launch.
				CrashReportStore.MarkHandled(report, "declined");
				return true;
			}
			
			// This is reached only for Send, whether chosen directly or confirmed through the
			// details form. True is returned whatever the submission outcome, because a report was
			// offered either way.
			SendAndReport(report, owner);
			return true;
		}
		
		/// <summary>
		/// The wait cursor is set only when the owner is a Form. The finally block restores the
		/// previous cursor even if Submit throws, and any such exception still propagates to the
		/// caller.
		/// </summary>
		private static void SendAndReport(CrashReport report, IWin32Window owner)
		{
			Form ownerForm = owner as Form;
			Cursor previousCursor = ownerForm != null ? ownerForm.Cursor : Cursors.Default;
			CrashReportResult result;
			try
			{
				if (ownerForm != null)
					ownerForm.Cursor = Cursors.WaitCursor;
				result = CrashReportSubmitter.Submit(report);
			}
			finally
			{
				if (ownerForm != null)
					ownerForm.Cursor = previousCursor;
			}
			
			if (result.Success)
			{
				// The report is marked handled only after a successful send. On failure it stays
				// unmarked.
				CrashReportStore.MarkHandled(report, "sent " + result.CaseNumber);
				// The case-number sentence is added only when Submit returned a non-empty case
				// number.
				string confirmation = "Thank you. The crash report has been sent." + (result.CaseNumber.Length != 0 ? "\r\n\r\nYour case number is " + result.CaseNumber + "." : string.Empty);
				MessageBox.Show(owner, confirmation, "OBND Multiplayer", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
			}
			else
			{
				MessageBox.Show(owner, "The crash report could not be sent.\r\n\r\n" + result.Error + "\r\n\r\nYour crash log is still on this computer, and we will ask again next time.", "OBND Multiplayer", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
			}
		}
		
		/// <summary>
		/// With an owner, the dialog is modal to it and CenterParent centres it over the owner.
		/// Without one, there is no parent to centre on, so the dialog switches to CenterScreen.
		/// </summary>
		private static DialogResult Show(Form dialog, IWin32Window owner)
		{
			if (owner != null)
				return dialog.ShowDialog(owner);
			dialog.StartPosition = FormStartPosition.CenterScreen;
			return dialog.ShowDialog();
		}
		
		// ---- Small controls ------------------------------------------------
		
		private Control TextButton(Point location, Size size, string caption, Action onClick)
		{
			return Button(location, size, PanelFace, TextPrimary, caption, onClick);
		}
		
		private Control PrimaryButton(Point location, Size size, string caption, Action onClick)
		{
			return Button(location, size, Accent, Color.White, caption, onClick);
		}
		
		/// <summary>
		/// Builds a clickable panel with a docked label that fills it. The label covers the panel's
		/// whole surface, so hover and click handlers are attached to both.
		/// </summary>
		private Control Button(Point location, Size size, Color face, Color foreground, string caption, Action onClick)
		{
			Panel panel = new Panel
			{
				Location = location,
				Size = size,
				BackColor = face,
				Cursor = Cursors.Hand
			};
			panel.Paint += delegate (object sender, PaintEventArgs e) {
				e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
				using (GraphicsPath rounded = RoundedRect(new Rectangle(0, 0, panel.Width - 1, panel.Height - 1), 8))
				using (Pen border = new Pen(face == Accent ? Accent : Divider))
				{
					e.Graphics.DrawPath(border, rounded);
				}
			};
			Label label = new Label
			{
				AutoSize = false,
				Dock = DockStyle.Fill,
				ForeColor = foreground,
				Font = new Font("Segoe UI", 10.5f, FontStyle.Bold),
				TextAlign = ContentAlignment.MiddleCenter,
				Text = caption,
				Cursor = Cursors.Hand
			};
			panel.Controls.Add(label);
			
			// Hover highlight.
			Color hover = Lighten(face, 18);
			// For example, the PanelFace (17,25,40) lightens to (35,43,58), and the Accent
			// (37,99,235) lightens to (55,117,253).
			EventHandler lit = delegate (object sender, EventArgs e) {
				panel.BackColor = hover;
			};
			EventHandler unlit = delegate (object sender, EventArgs e) { panel.BackColor = face; };
			panel.MouseEnter += lit;
			panel.MouseLeave += unlit;
			// When the pointer moves from the panel onto its label, the panel's MouseLeave
			// unlights it and the label's MouseEnter lights it again, so the highlight holds
			// across the whole button.
			label.MouseEnter += lit;
			label.MouseLeave += unlit;
			
			EventHandler pressed = delegate (object sender, EventArgs e) { onClick(); };
			panel.Click += pressed;
			label.Click += pressed;
			return panel;
		}
		
		// ---- Drawing helpers -----------------------------------------------
		
		private static void DrawWarningTriangle(Graphics graphics, Rectangle bounds)
		{
			graphics.SmoothingMode = SmoothingMode.AntiAlias;
			float width = (float)bounds.Width;
			float height = (float)bounds.Height;
			using (GraphicsPath triangle = new GraphicsPath())
			{
				// Coordinates are fractions of the bounds. For the 44x44 glyph, the apex is at
				// (22, 2.64) and the base runs from (42.68, 39.6) to (1.32, 39.6). The stem is
				// about 4x13 pixels starting at y 14.96, and the dot sits at y 30.8.
				triangle.AddLine(width * 0.5f, height * 0.06f, width * 0.97f, height * 0.9f);
				triangle.AddLine(width * 0.97f, height * 0.9f, width * 0.03f, height * 0.9f);
				triangle.CloseFigure();
				using (SolidBrush fill = new SolidBrush(Danger))
					graphics.FillPath(fill, triangle);
			}
			// The exclamation mark.
			using (SolidBrush mark = new SolidBrush(Color.White))
			{
				graphics.FillRectangle(mark, width * 0.455f, height * 0.34f, width * 0.09f, height * 0.3f);
				graphics.FillEllipse(mark, width * 0.445f, height * 0.7f, width * 0.11f, height * 0.11f);
			}
		}
		
		private static GraphicsPath RoundedRect(Rectangle bounds, int radius)
		{
			// Adds one quarter arc per corner, going clockwise from the top-left, and CloseFigure
			// joins them with straight edges. With radius 8, each corner arc fits a 16x16 square.
			int diameter = radius * 2;
			GraphicsPath path = new GraphicsPath();
			path.AddArc(bounds.X, bounds.Y, diameter, diameter, 180f, 90f);
			path.AddArc(bounds.Right - diameter, bounds.Y, diameter, diameter, 270f, 90f);
			path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0f, 90f);
			path.AddArc(bounds.X, bounds.Bottom - diameter, diameter, diameter, 90f, 90f);
			path.CloseFigure();
			return path;
		}
		
		private static Color Lighten(Color colour, int amount)
		{
			// Each channel is clamped at 255 so near-white faces don't overflow. The result is
			// always fully opaque, because the source alpha isn't carried over.
			return Color.FromArgb(Math.Min(255, colour.R + amount), Math.Min(255, colour.G + amount), Math.Min(255, colour.B + amount));
		}
	}
}
