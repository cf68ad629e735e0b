using Multiplayer;
using OpenBve.Multiplayer;
using System;
using System.Drawing;
using System.Windows.Forms;

namespace OpenBve
{
	/// <summary>
	/// Modal shown after the player was removed from a session.
	/// Identical panel for a Banned / Kicked — what differs is the
	/// accent colour, the icon and the literal verb baked into the copy.
	/// </summary>
	internal class formRemovedFromSession : Form
	{
		// ---- Brand palette -------------------------------------------
		private static readonly Color Background  = Color.FromArgb(9, 14, 24);
		private static readonly Color PanelFace   = Color.FromArgb(14, 21, 34);
		private static readonly Color Divider     = Color.FromArgb(31, 41, 58);
		private static readonly Color TextPrimary = Color.FromArgb(238, 242, 248);
		private static readonly Color TextMuted   = Color.FromArgb(148, 163, 184);
		private static readonly Color DispatcherColour = Color.FromArgb(167, 139, 250); // violet-300 — muted accent for the "by" name
		private static readonly Color ReasonColour     = Color.FromArgb(239, 68,  68);  // red — always-one value for the reason line

		// ---- Per-render accent for the headers + warning icon ----
		private struct Palette
		{
			internal Color Accent;     // header text + icon fill
			internal Color AccentDim;  // divider above the action row
			internal Color ButtonFace; // the single "OK" button
		}

		/// <summary>
		/// Kicked uses the standard warning yellow with a muted blue OK
		/// button. Banned is a deeper red with a red OK button, matching
		/// the severity.
		/// </summary>
		private static readonly Palette KickPalette = new Palette
		{
			Accent     = Color.FromArgb(250, 191, 36), // amber-400 (yellow warning)
			AccentDim  = Color.FromArgb(120,  90, 20),
			ButtonFace = Color.FromArgb( 30,  64, 120) // calming muted blue
		};

		private static readonly Palette BanPalette = new Palette
		{
			Accent     = Color.FromArgb(239, 68,  68),  // red-500
			AccentDim  = Color.FromArgb(120, 30,  30),
			ButtonFace = Color.FromArgb(190, 30,  45)
		};

		private readonly MultiplayerRemovalNotice notice;
		private readonly Palette         palette;
		private readonly bool            isBan;

		internal formRemovedFromSession(MultiplayerRemovalNotice removal)
		{
			this.notice  = removal ?? new MultiplayerRemovalNotice();
			this.isBan   = this.notice.Kind == RemovalKind.Ban;
			this.palette = this.isBan ? BanPalette : KickPalette;

			this.Text                = this.isBan ? "Banned" : "Warning!";
			this.FormBorderStyle     = FormBorderStyle.FixedDialog;
			this.MaximizeBox         = false;
			this.MinimizeBox         = false;
			this.ShowInTaskbar       = false;
			this.StartPosition       = FormStartPosition.CenterParent;
			this.BackColor           = Background;
			this.ClientSize          = isBan
				? new Size(620, 420)
				: new Size(620, 360);
			this.Font                = new Font("Segoe UI", 9f);

			this.BuildLayout();
		}

		private void BuildLayout()
		{
			// --- Header band (icon + big "Banned"/"Warning!" + subtitle for bans) ---
			Panel header = new Panel
			{
				Dock      = DockStyle.Top,
				Height    = isBan ? 78 : 66,
				BackColor = PanelFace
			};
			header.Paint += delegate (object sender, PaintEventArgs e) {
				using (Pen border = new Pen(this.isBan ? this.palette.Accent : Divider))
				{
					e.Graphics.DrawLine(border, 0, header.Height - 1, header.Width, header.Height - 1);
				}
			};
			Controls.Add(header);

			PictureBox headerIcon = new PictureBox
			{
				Location  = new Point(20, isBan ? 16 : 14),
				Size      = new Size(40, 40),
				BackColor = Color.Transparent
			};
			headerIcon.Paint += delegate (object sender, PaintEventArgs e) {
				this.DrawHeaderGlyph(e.Graphics, headerIcon.ClientRectangle);
			};
			header.Controls.Add(headerIcon);

			Label title = new Label
			{
				AutoSize  = true,
				Location  = new Point(70, isBan ? 12 : 16),
				ForeColor = this.palette.Accent,
				Font      = new Font("Segoe UI", 20f, FontStyle.Bold),
				Text      = isBan ? "Banned" : "Warning!"
			};
			header.Controls.Add(title);
			if (isBan)
			{
				header.Controls.Add(new Label
				{
					AutoSize  = true,
					Location  = new Point(72, 48),
					ForeColor = TextMuted,
					Text      = "You are prohibited from this session."
				});
			}

			// --- Body icon and main headline ---
			PictureBox bodyIcon = new PictureBox
			{
				Location  = new Point(40, header.Height + 30),
				Size      = new Size(120, 110),
				BackColor = Color.Transparent
			};
			bodyIcon.Paint += delegate (object sender, PaintEventArgs e) {
				this.DrawWarningTriangle(e.Graphics, bodyIcon.ClientRectangle);
			};
			Controls.Add(bodyIcon);

			int detailLeft = 190;
			int detailTop  = header.Height + 26;
			Controls.Add(new Label
			{
				AutoSize  = true,
				Location  = new Point(detailLeft, detailTop),
				ForeColor = TextPrimary,
				Font      = new Font("Segoe UI", 14f, FontStyle.Bold),
				Text      = isBan ? "You were banned from the session" : "You were kicked from the session"
			});
			detailTop += 42;

			string byText = string.IsNullOrWhiteSpace(this.notice.ByDispatcher)
				? null
				: this.notice.ByDispatcher.Trim();
			if (byText != null)
			{
				this.AddDetail(detailLeft, detailTop, "By Dispatcher:", byText, DispatcherColour);
				detailTop += 32;
			}
			string reason = string.IsNullOrWhiteSpace(this.notice.Reason) ? "No reason given" : this.notice.Reason.Trim();
			this.AddDetail(detailLeft, detailTop, "Reason:", reason, ReasonColour);
			detailTop += 32;
			if (isBan)
			{
				this.AddDetail(detailLeft, detailTop, "Time:", FormatRemaining(this.notice.ExpiresAtUnixMs), this.palette.Accent);
				detailTop += 32;
			}

			// --- Divider above the action row ---
			Panel divider = new Panel
			{
				Location  = new Point(40, Math.Max(detailTop + 12, header.Height + 160)),
				Size      = new Size(ClientSize.Width - 80, 1),
				BackColor = isBan ? this.palette.AccentDim : Divider
			};
			Controls.Add(divider);

			// --- Hint line ---
			Label hint = new Label
			{
				Location  = new Point(40, divider.Bottom + 16),
				Size      = new Size(ClientSize.Width - 80, isBan ? 44 : 24),
				ForeColor = TextMuted,
				TextAlign = ContentAlignment.TopCenter,
				Text      = isBan
					? "Please review the server rules and guidelines." + Environment.NewLine + "Further violations may result in a permanent ban."
					: "Please review the server rules and guidelines."
			};
			Controls.Add(hint);

			// --- Single OK button centred below the hint; it both accepts
			//     and cancels the dialog. -------------------------------
			Button ok = new Button
			{
				Text      = "OK",
				Size      = new Size(260, 44),
				Location  = new Point((ClientSize.Width - 260) / 2, hint.Bottom + 14),
				FlatStyle = FlatStyle.Flat,
				BackColor = this.palette.ButtonFace,
				ForeColor = Color.White,
				Font      = new Font("Segoe UI", 11f, FontStyle.Bold),
				DialogResult = DialogResult.OK
			};
			ok.FlatAppearance.BorderColor = this.palette.Accent;
			ok.FlatAppearance.BorderSize  = 1;
			Controls.Add(ok);

			this.AcceptButton = ok;
			this.CancelButton = ok;

			int requiredHeight = ok.Bottom + 24;
			if (requiredHeight > this.ClientSize.Height)
			{
				this.ClientSize = new Size(this.ClientSize.Width, requiredHeight);
			}
		}

		// ---- Layout helpers -------------------------------------
		private void AddDetail(int left, int top, string caption, string value, Color valueColour)
		{
			Label captionLabel = new Label
			{
				AutoSize  = true,
				Location  = new Point(left, top),
				ForeColor = TextMuted,
				Font      = new Font("Segoe UI", 11f),
				Text      = caption
			};
			Controls.Add(captionLabel);

			Controls.Add(new Label
			{
				AutoSize     = true,
				MaximumSize  = new Size(ClientSize.Width - left - captionLabel.Width- 40, 0),
				Location     = new Point(left + captionLabel.PreferredWidth + 8, top),
				ForeColor    = valueColour,
				Font         = new Font("Segoe UI", 11f, FontStyle.Bold),
				Text         = value
			});
		}

		private void DrawHeaderGlyph(Graphics g, Rectangle bounds)
		{
			g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
			if (!isBan)
			{
				DrawWarningTriangle(g, bounds);
				return;
			}
			// A ring containing a padlock, both in the accent colour.
			using (Pen ring = new Pen(this.palette.Accent, 2f))
			{
				g.DrawEllipse(ring, 2, 2, bounds.Width - 5, bounds.Height - 5);
				Rectangle padlock = new Rectangle(bounds.Width / 2 - 7, bounds.Height / 2 - 1, 14, 12);
				using (SolidBrush fill = new SolidBrush(this.palette.Accent))
				{
					g.FillRectangle(fill, padlock);
				}
				g.DrawArc(ring, bounds.Width / 2 - 5, bounds.Height / 2 - 10, 10, 14, 180, 180);
			}
		}

		private void DrawWarningTriangle(Graphics g, Rectangle bounds)
		{
			g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
			int pad = 4;
			Point top = new Point(bounds.Width / 2, pad);
			Point left = new Point(pad, bounds.Height - pad);
			Point right = new Point(bounds.Width - pad, bounds.Height - pad);
			Point[] triangle = new Point[] { top, right, left };

			// Bans get an outlined triangle, kicks a filled one.
			if (isBan)
			{
				using (Pen p = new Pen(palette.Accent, 4f) { LineJoin = System.Drawing.Drawing2D.LineJoin.Round })
					g.DrawPolygon(p, triangle);
			}
			else
			{
			using (SolidBrush fill = new SolidBrush(this.palette.Accent))
				g.FillPolygon(fill, triangle);
			}

			// The "!" inside the triangle — accent-coloured for bans,
			// near-black on the filled triangle for kicks.
			Color exclam = isBan ? this.palette.Accent :  Color.FromArgb(20, 16, 4);
			int cx = bounds.Width / 2;
			int stemTop = bounds.Height / 2 - bounds.Height / 8;
			int stemH = bounds.Height / 3;
			int stemW = Math.Max(4, bounds.Width / 14);
			using (SolidBrush strokeWhiteOnRed = new SolidBrush(exclam))
			{
				g.FillRectangle(strokeWhiteOnRed, cx - stemW / 2, stemTop, stemW, stemH);
				g.FillEllipse(strokeWhiteOnRed, cx - stemW / 2, stemTop + stemH + stemW / 2, stemW, stemW);
			}
		}

		// ---- Static entry points ---------------------------------



		/// <summary>Time left on a ban: "Permanent" when there is no
		/// expiry, otherwise days, hours and minutes until it runs out.</summary>
		internal static string FormatRemaining(long expiresAtUnixMs)
		{
			if (expiresAtUnixMs <= 0L)
				return "Permanent";
			DateTime kickTimeUtc = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(expiresAtUnixMs);
			TimeSpan remaining = kickTimeUtc - DateTime.UtcNow;
			if (remaining <= TimeSpan.Zero)
				return "Expired — you may rejoin";
			int days  = (int)remaining.TotalDays;
			int hours = remaining.Hours;
			int mins  = remaining.Minutes;
			if (days > 0)
				return string.Format("{0} {1} : {2}HR : {3} Mins", days, days == 1 ? "Day" : "Days" , hours , mins);
			if (hours > 0)
				return string.Format("{0}HR : {1} Mins", hours, mins);
			return string.Format("{0} Mins", Math.Max(1, mins));
		}

		/// <summary>
		/// Pops the modal if a removal notice is pending. Returns
		/// <c>true</c> if a notice was found and shown.
		/// </summary>
		internal static bool ShowIfPending(IWin32Window owner)
		{
			MultiplayerRemovalNotice notice;
			if (!MultiplayerKickNotice.TryConsume(out notice))
				return false;
			using (formRemovedFromSession dialog = new formRemovedFromSession(notice))
			{
				if (owner != null)
					dialog.ShowDialog(owner);
				else
				{
					dialog.StartPosition = FormStartPosition.CenterScreen;
					dialog.ShowDialog();
				}
			}
			return true;
		}
	}
}
