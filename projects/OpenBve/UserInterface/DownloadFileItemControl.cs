/*
 * Shows one file's download as a fixed 880×60 row, with an icon, a name, a size or metadata line,
 * integrity text, speed, a progress bar with a status caption, and a restart button. Public
 * properties either write straight into child labels or store a field and invalidate a panel, and
 * that panel's Paint handler then draws the icon, the bar or the restart glyph from the stored
 * state. Status and ProgressValue both feed the progress caption and the bar, and Status alone
 * picks the integrity colour. Only the three Refresh methods marshal onto the UI thread, so the
 * other setters must be called from it.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace OpenBve.UserInterface
{
	public class DownloadFileItemControl : UserControl
	{
		// Layout columns
		public const int COL_ICON_LEFT = 0;
		public const int COL_ICON_WIDTH = 60;
		public const int COL_NAME_LEFT = 68;
		public const int COL_NAME_WIDTH = 255;
		public const int COL_INTEGRITY_LEFT = 332;
		public const int COL_INTEGRITY_WIDTH = 200;
		public const int COL_SPEED_LEFT = 540;
		public const int COL_SPEED_WIDTH = 98;
		public const int COL_PROGRESS_LEFT = 648;
		public const int COL_PROGRESS_WIDTH = 168;
		public const int COL_ACTION_LEFT = 848;
		public const int COL_ACTION_WIDTH = 24;
		/// <summary>
		/// Raised by a restart click after RestartWaiting has already been set, so handlers see the
		/// glyph in its waiting state.
		/// </summary>
		public event EventHandler RestartRequested;
		/// <summary>
		/// Proxies the restart panel's visibility, so while this is false the panel cannot be
		/// clicked.
		/// </summary>
		public bool RestartAvailable
		{
			get
			{
				return pnlRestart.Visible;
			}
			set
			{
				pnlRestart.Visible = value;
			}
		}

		/// <summary>
		/// While true, the restart glyph is drawn yellow whatever the hover state. The click
		/// handler sets it, and no code here clears it.
		/// </summary>
		public bool RestartWaiting
		{
			get
			{
				return _restartWaiting;
			}
			set
			{
				_restartWaiting = value;
				pnlRestart.Invalidate();
			}
		}

		private FileIconType _iconType = FileIconType.Generic;

		private static readonly Color ClrText = Color.FromArgb(232, 234, 242);
		private static readonly Color ClrSubText = Color.FromArgb(107, 117, 153);
		private static readonly Color ClrActive = Color.FromArgb(90, 138, 250);
		private static readonly Color ClrGreen = Color.FromArgb(74, 222, 128);
		private static readonly Color ClrRed = Color.FromArgb(239, 83, 80);
		private static readonly Color ClrSpeedInactive = Color.FromArgb(107, 117, 153);
		private static readonly Color ClrTrack = Color.FromArgb(45, 52, 70);
		private static readonly Color ClrBarStart = Color.FromArgb(59, 130, 246);
		private static readonly Color ClrBarEnd = Color.FromArgb(99, 179, 252);
		private static readonly Color ClrSeparator = Color.FromArgb(40, 48, 64);

		/// <summary>
		/// Held within 0..100 by the ProgressValue setter.
		/// </summary>
		private int _progressValue;
		private FileDownloadStatus _status;
		/// <summary>
		/// Buffers the pending text so RefreshIntegrityText can take no arguments and be re-invoked
		/// on the UI thread.
		/// </summary>
		private string _integrityText = "";
		private ulong _fileSize;
		/// <summary>
		/// True between MouseEnter and MouseLeave on the restart panel, and drives the hover plate
		/// and colour.
		/// </summary>
		private bool _restartHot;
		private bool _restartWaiting;
		private static readonly Color ClrRestartWaiting = Color.FromArgb(250, 204, 21);
		private static readonly Color ClrRestartPlate = Color.FromArgb(45, 52, 70);


		private System.ComponentModel.IContainer components;
		private Panel pnlIcon;
		private Label lblFileName;
		private Label lblMeta;
		private Label lblIntegrity;
		private Label lblSpeed;
		private Panel pnlProgressBar;
		private Label lblProgressText;
		private Panel pnlSeparator;
		private System.Windows.Forms.Panel pnlRestart;
		private System.Windows.Forms.ToolTip tipRestart;

		/// <summary>
		/// Divides by 1024 with whole-number division until the value drops below 1024, discarding
		/// the remainder at each step, and appends the suffix with no space. Example: 1536 gives 1
		/// and "1KB". Example: 5,000,000 gives 4882, then 4, so "4MB".
		/// </summary>
		private string ParseSize(ulong size)
		{
			string[] suffix = new string[] { "B", "KB", "MB", "GB", "TB" };
			int magnitude = 0;
			ulong len = size;
			while (len >= 1024UL)
			{
				len /= 1024UL;
				magnitude += 1;
			}
			return len.ToString() + suffix[magnitude];
		}

		/// <summary>
		/// Setting the size overwrites lblMeta, replacing any earlier MetadataText, and a later
		/// MetadataText in turn replaces the size text.
		/// </summary>
		public ulong FileSize
		{
			get
			{
				return _fileSize;
			}
			set
			{
				_fileSize = value;
				lblMeta.Text = ParseSize(value);
			}
		}

		public string FileName
		{
			get
			{
				return lblFileName.Text;
			}
			set
			{
				lblFileName.Text = value;
			}
		}

		public string MetadataText
		{
			get
			{
				return lblMeta.Text;
			}
			set
			{
				lblMeta.Text = value;
			}
		}

		/// <summary>
		/// The getter reads the label, not _integrityText. The setter updates both the text and the
		/// status colour.
		/// </summary>
		public string IntegrityText
		{
			get
			{
				return lblIntegrity.Text;
			}
			set
			{
				_integrityText = value;
				RefreshIntegrityText();
				RefreshIntegrityColor();
			}
		}

		/// <summary>
		/// The text turns green unless it is null, empty or exactly "-- MB/s", which the
		/// constructor uses as the idle placeholder.
		/// </summary>
		public string SpeedText
		{
			get
			{
				return lblSpeed.Text;
			}
			set
			{
				lblSpeed.Text = value;
				bool active = !string.IsNullOrEmpty(value) && value != "-- MB/s";
				lblSpeed.ForeColor = active ? ClrGreen : ClrSpeedInactive;
			}
		}

		public int ProgressValue
		{
			get
			{
				return _progressValue;
			}
			set
			{
				// Clamps out-of-range input, so 150 is stored as 100 and -5 as 0.
				_progressValue = Math.Max(0, Math.Min(100, value));
				pnlProgressBar.Invalidate();
				RefreshProgressLabel();
			}
		}

		public FileDownloadStatus Status
		{
			get
			{
				return _status;
			}
			set
			{
				// The new status changes the integrity colour, the caption text and the bar
				// gradient, and RefreshProgressLabel repaints the bar.
				_status = value;
				RefreshIntegrityColor();
				RefreshProgressLabel();
			}
		}

		public FileIconType IconType
		{
			get
			{
				return _iconType;
			}
			set
			{
				_iconType = value;
				pnlIcon.Invalidate();
			}
		}

		/// <summary>
		/// InitializeComponent must run first because every property setter touches child controls.
		/// </summary>
		public DownloadFileItemControl()
		{
			this.InitializeComponent();
			this.SpeedText = "-- MB/s";
		}

		/// <summary>
		/// When called off the UI thread, Invoke re-runs this method synchronously on that thread,
		/// and the return stops the worker thread from touching the label.
		/// </summary>
		private void RefreshIntegrityText()
		{
			if (this.InvokeRequired)
			{
				this.Invoke(new Action(this.RefreshIntegrityText));
				return;
			}
			this.lblIntegrity.Text = this._integrityText;
		}

		/// <summary>
		/// Verifying and Compressing share the accent blue. A status with no case here leaves the
		/// current colour in place.
		/// </summary>
		private void RefreshIntegrityColor()
		{
			if (this.InvokeRequired)
			{
				this.Invoke(new Action(this.RefreshIntegrityColor));
				return;
			}
			switch (this._status)
			{
				case FileDownloadStatus.Queued:
					this.lblIntegrity.ForeColor = DownloadFileItemControl.ClrSubText;
					return;
				case FileDownloadStatus.Downloading:
					this.lblIntegrity.ForeColor = DownloadFileItemControl.ClrText;
					return;
				case FileDownloadStatus.Verifying:
				case FileDownloadStatus.Compressing:
					this.lblIntegrity.ForeColor = DownloadFileItemControl.ClrActive;
					return;
				case FileDownloadStatus.Complete:
					this.lblIntegrity.ForeColor = DownloadFileItemControl.ClrGreen;
					return;
				case FileDownloadStatus.Failed:
					this.lblIntegrity.ForeColor = DownloadFileItemControl.ClrRed;
					return;
				default:
					return;
			}
		}

		/// <summary>
		/// Queued shows "Waiting" whatever the progress value. The three in-progress states show
		/// the stored percentage, such as "42%". The bar is invalidated in every case because its
		/// drawing also depends on the status.
		/// </summary>
		private void RefreshProgressLabel()
		{
			if (this.InvokeRequired)
			{
				this.Invoke(new Action(this.RefreshProgressLabel));
				return;
			}
			switch (this._status)
			{
				case FileDownloadStatus.Queued:
					this.lblProgressText.Text = "Waiting";
					this.lblProgressText.ForeColor = DownloadFileItemControl.ClrSubText;
					break;
				case FileDownloadStatus.Downloading:
				case FileDownloadStatus.Verifying:
				case FileDownloadStatus.Compressing:
					this.lblProgressText.Text = string.Format("{0}%", this._progressValue);
					this.lblProgressText.ForeColor = DownloadFileItemControl.ClrText;
					break;
				case FileDownloadStatus.Complete:
					this.lblProgressText.Text = "Complete";
					this.lblProgressText.ForeColor = DownloadFileItemControl.ClrGreen;
					break;
				case FileDownloadStatus.Failed:
					this.lblProgressText.Text = "Failed";
					this.lblProgressText.ForeColor = DownloadFileItemControl.ClrRed;
					break;

			}
			this.pnlProgressBar.Invalidate();
		}

		private void pnlRestart_Click(object sender, EventArgs e)
		{
			this.RestartWaiting = true;
			this.RestartRequested?.Invoke(this, EventArgs.Empty);
		}

		private void pnlRestart_MouseEnter(object sender, EventArgs e)
		{
			this._restartHot = true;
			this.pnlRestart.Invalidate();
		}

		private void pnlRestart_MouseLeave(object sender, EventArgs e)
		{
			this._restartHot = false;
			this.pnlRestart.Invalidate();
		}

		/// <summary>
		/// Draws an optional rounded hover plate, a partial circle and a triangular arrowhead, all
		/// in a colour chosen by precedence: waiting (yellow), then hovered (blue), then idle
		/// (grey).
		/// </summary>
		private void pnlRestart_Paint(object sender, PaintEventArgs e)
		{
			Graphics G = e.Graphics;
			G.SmoothingMode = SmoothingMode.AntiAlias;
			G.PixelOffsetMode = PixelOffsetMode.HighQuality;
			Rectangle r = this.pnlRestart.ClientRectangle;

			// Subtle rounded plate on hover
			if (this._restartHot)
			{
				using (SolidBrush platebr = new SolidBrush(ClrRestartPlate))
				{
					FillRoundedRect(G, platebr, r, 5);
				}
			}

			Color strokeCol = this._restartWaiting
				? ClrRestartWaiting
				: (this._restartHot ? ClrActive : ClrSubText);

			// Circular arrow: 280-degree arc with a visible gap
			Rectangle cr = new Rectangle(r.X + 5, r.Y + 5, r.Width - 10, r.Height - 10);
			using (Pen arcPen = new Pen(strokeCol, 2.0f)
			{
				StartCap = LineCap.Round,
				EndCap = LineCap.Round,
			})
			{
				// Start at 40 degrees, sweep 280 degrees (leaving a gap on the right)
				G.DrawArc(arcPen, cr, 40, 280);
			}

			// Arrowhead at the end of the arc. The end point lies on the circle at the
			// end angle; its tangent (perpendicular to the radius) points along the
			// arc's travel direction, so the arrow aligns with the stroke.
			double endAngle = (40 + 280) * (Math.PI / 180.0);
			// Uses half the width as the radius, which matches the height only because the panel
			// is square. At 24×24 the arc box is 14×14, so the radius is 7.
			float cx = cr.Width / 2f;
			// GDI+ measures angles clockwise with y pointing down, so 320° has cos≈0.766 and
			// sin≈-0.643. That gives endX≈5+7+5.36=17.36 and endY≈5+7-4.50=7.50, upper right of
			// centre.
			float endX = cr.X + cx + (float)(Math.Cos(endAngle) * cx);
			float endY = cr.Y + cr.Height / 2f + (float)(Math.Sin(endAngle) * cx);
			// Unit tangent in the direction of travel (clockwise in screen coords)
			float tx = -(float)Math.Sin(endAngle);
			float ty = (float)Math.Cos(endAngle);

			using (SolidBrush arrowBr = new SolidBrush(strokeCol))
			{
				// The tip sits 3.5px ahead along the tangent, and the two base corners sit 3.5px
				// either side along the perpendicular, giving a 7px-wide triangle centred on the
				// arc end.
				PointF tip = new PointF(endX + tx * 3.5f, endY + ty * 3.5f);
				PointF left = new PointF(endX - ty * 3.5f, endY + tx * 3.5f);
				PointF right = new PointF(endX + ty * 3.5f, endY - tx * 3.5f);
				G.FillPolygon(arrowBr, new PointF[] { tip, left, right });
			}
		}

		private void pnlIcon_Paint(object sender, PaintEventArgs e)
		{
			Graphics G = e.Graphics;
			G.SmoothingMode = SmoothingMode.AntiAlias;
			G.PixelOffsetMode = PixelOffsetMode.HighQuality;

			// Centres a 34px glyph, so in the 60×60 panel x and y are both 13.
			int s = 34;
			int x = (pnlIcon.Width - s) / 2;
			int y = (pnlIcon.Height - s) / 2;

			switch (_iconType)
			{
				case FileIconType.Document:
					DrawDocumentIcon(G, x, y, s);
					break;
				case FileIconType.Image:
					DrawImageIcon(G, x, y, s);
					break;
				case FileIconType.Audio:
					// Audio files get the stacked-cylinder drawing.
					DrawDatabaseIcon(G, x, y, s);
					break;
				case FileIconType.Archive:
					DrawArchiveIcon(G, x, y, s);
					break;
				default:
					DrawGenericIcon(G, x, y, s);
					break;
			}
		}

		private static void DrawDocumentIcon(Graphics g, int x, int y, int s)
		{
			// With s=34 the folded corner is 8px: the page outline cuts that corner and a lighter
			// triangle fills it.
			int fold = s / 4;
			Color blue = Color.FromArgb(59, 130, 246);
			Color foldClr = Color.FromArgb(147, 197, 253);
			Color fold2 = Color.FromArgb(186, 214, 254);

			using (SolidBrush blue2 = new SolidBrush(blue))
			{
				GraphicsPath path = new GraphicsPath();
				path.AddPolygon(new Point[]
				{
					new Point(x,             y),
					new Point(x + s - fold,  y),
					new Point(x + s,         y + fold),
					new Point(x + s,         y + s),
					new Point(x,             y + s)
				});
				g.FillPath(blue2, path);
			}

			using (SolidBrush foldBrush = new SolidBrush(foldClr))
			{
				g.FillPolygon(foldBrush, new Point[]
				{
					new Point(x + s - fold,  y),
					new Point(x + s,         y + fold),
					new Point(x + s - fold,  y + fold)
				});
			}

			using (Pen linePen = new Pen(fold2, 2))
			{
				int lx = x + 5, lw = s - 10;
				// Text lines sit at 2/5, 3/5 and 4/5 of the height (13, 20 and 27px down for
				// s=34), and the last one is two-thirds width.
				g.DrawLine(linePen, lx, y + s * 2 / 5, lx + lw, y + s * 2 / 5);
				g.DrawLine(linePen, lx, y + s * 3 / 5, lx + lw, y + s * 3 / 5);
				g.DrawLine(linePen, lx, y + s * 4 / 5, lx + lw * 2 / 3, y + s * 4 / 5);
			}
		}

		private static void DrawImageIcon(Graphics g, int x, int y, int s)
		{
			Color purp = Color.FromArgb(124, 58, 237);
			Color mtn = Color.FromArgb(167, 139, 250);
			Color mtn2 = Color.FromArgb(200, 221, 214, 254);

			using (SolidBrush purpB = new SolidBrush(purp))
			{
				g.FillRectangle(purpB, x, y, s, s);
			}

			// The clip keeps the diagonal stripes inside the square. Starting at -s lets stripes
			// reach the lower-left corner, and the clip is reset before the mountain is drawn so
			// the triangle is not limited by it.
			g.SetClip(new Rectangle(x, y, s, s));
			using (Pen stripe = new Pen(mtn, 1.5f))
			{
				for (int sx = -s; sx < s * 2; sx += 7)
				{
					g.DrawLine(stripe, x + sx, y, x + sx + s, y + s);
				}
			}
			g.ResetClip();

			using (SolidBrush mtnB = new SolidBrush(mtn2))
			{
				g.FillPolygon(mtnB, new Point[]
				{
					new Point(x + 4,       y + s - 6),
					new Point(x + s/2,     y + s/3),
					new Point(x + s - 4,   y + s - 6)
				});
			}
		}

		private static void DrawDatabaseIcon(Graphics g, int x, int y, int s)
		{
			Color teal = Color.FromArgb(20, 184, 166);
			Color tealLt = Color.FromArgb(45, 212, 191);

			// Layers are painted back to front: the bottom ellipse, the body rectangle, a middle
			// band, then the lighter top ellipse. For s=34, rw=17, rh=4, bodyH=20, and the body
			// spans y+7 to y+27.
			int cx = x + s / 2;
			int rw = s / 2;
			int rh = s / 7;
			int bodyH = s * 3 / 5;
			int top = y + s / 2;

			using (SolidBrush b1 = new SolidBrush(teal))
				g.FillEllipse(b1, cx - rw, top + bodyH / 2 - rh, rw * 2, rh * 2);
			using (SolidBrush b2 = new SolidBrush(teal))
				g.FillRectangle(b2, cx - rw, top - bodyH / 2, rw * 2, bodyH);
			using (SolidBrush b3 = new SolidBrush(Color.FromArgb(30, 205, 178)))
				g.FillEllipse(b3, cx - rw, top - rh, rw * 2, rh * 2);
			using (SolidBrush b4 = new SolidBrush(tealLt))
				g.FillEllipse(b4, cx - rw, top - bodyH / 2 - rh, rw * 2, rh * 2);
		}

		private static void DrawArchiveIcon(Graphics g, int x, int y, int s)
		{
			Color orange = Color.FromArgb(245, 158, 11);
			Color orange2 = Color.FromArgb(253, 211, 77);
			Color zip = Color.FromArgb(161, 98, 7);

			using (SolidBrush orangeB = new SolidBrush(orange))
				g.FillRectangle(orangeB, x, y, s, s);

			// The lighter vertical strip is a quarter of the width and sits one quarter in from
			// the left. The darker tab is centred horizontally a fifth of the way down.
			int sw = s / 4;
			using (SolidBrush orange2B = new SolidBrush(orange2))
				g.FillRectangle(orange2B, x + sw, y, sw, s);

			int tabW = s / 3, tabH = s / 5;
			int tabX = x + (s - tabW) / 2;
			int tabY = y + s / 5;
			using (SolidBrush zipB = new SolidBrush(zip))
				g.FillRectangle(zipB, tabX, tabY, tabW, tabH);

			using (Pen zipPen = new Pen(orange2, 1))
				g.DrawRectangle(zipPen, tabX, tabY, tabW, tabH);
		}

		private static void DrawGenericIcon(Graphics g, int x, int y, int s)
		{
			using (SolidBrush slate = new SolidBrush(Color.FromArgb(75, 85, 110)))
				g.FillRectangle(slate, x, y, s, s);

			using (Pen linePen = new Pen(Color.FromArgb(107, 117, 153), 1.5f))
			{
				// Draws an inset frame 4px from each edge, split by a horizontal line at
				// mid-height.
				g.DrawRectangle(linePen, x + 4, y + 4, s - 8, s - 8);
				g.DrawLine(linePen, x + 4, y + s / 2, x + s - 4, y + s / 2);
			}
		}

		/// <summary>
		/// The track is drawn every time. The fill is skipped while the item is Queued or its
		/// progress is 0.
		/// </summary>
		private void pnlProgressBar_Paint(object sender, PaintEventArgs e)
		{
			Graphics g = e.Graphics;
			g.SmoothingMode = SmoothingMode.AntiAlias;

			Rectangle r = pnlProgressBar.ClientRectangle;
			int radius = r.Height / 2;

			using (SolidBrush track_ = new SolidBrush(ClrTrack))
				FillRoundedRect(g, track_, r, radius);

			if (_status == FileDownloadStatus.Queued || _progressValue <= 0)
				return;

			// fillW is clamped to at least the bar height so the left cap is fully
			// rounded at low values.
			int fillW = Math.Max(r.Height, (int)(r.Width * (_progressValue / 100.0)));
			Rectangle fillRect = new Rectangle(r.X, r.Y, fillW, r.Height);

			// Verifying uses a lighter blue gradient so it reads differently from a download at
			// the same percentage.
			Color startCol = _status == FileDownloadStatus.Verifying
				? Color.FromArgb(90, 138, 250)
				: ClrBarStart;
			Color endCol = _status == FileDownloadStatus.Verifying
				? Color.FromArgb(147, 197, 253)
				: ClrBarEnd;

			// The gradient spans only the filled width, so the full start-to-end colour range
			// shows at any percentage.
			using (LinearGradientBrush fillBrush = new LinearGradientBrush(
				new Point(r.X, r.Y),
				new Point(r.X + fillW, r.Y),
				startCol,
				endCol))
			{
				FillRoundedRect(g, fillBrush, fillRect, radius);
			}
		}

		// Rounded rect end so fill bar looks smoother 
		private static void FillRoundedRect(Graphics g, Brush brush, Rectangle r, int radius)
		{
			if (r.Width <= 0 || r.Height <= 0)
				return;

			radius = Math.Min(radius, Math.Min(r.Width / 2, r.Height / 2));

			using (GraphicsPath path = new GraphicsPath())
			{
				path.AddArc(r.X, r.Y, radius * 2, radius * 2, 180, 90);
				path.AddArc(r.Right - radius * 2, r.Y, radius * 2, radius * 2, 270, 90);
				path.AddArc(r.Right - radius * 2, r.Bottom - radius * 2, radius * 2, radius * 2, 0, 90);
				path.AddArc(r.X, r.Bottom - radius * 2, radius * 2, radius * 2, 90, 90);
				path.CloseFigure();
				g.FillPath(brush, path);
			}
		}

		protected override void Dispose(bool disposing)
		{
			// components owns the restart tooltip, so disposing it also frees that tooltip.
			if (disposing && this.components != null)
				this.components.Dispose();
			base.Dispose(disposing);
		}


		/// <summary>
		/// Creates and positions the child controls between SuspendLayout and ResumeLayout and
		/// wires the Paint and mouse handlers. The separator docks to the bottom edge, and the
		/// restart button is anchored top-right so it follows the right edge when the row is
		/// resized.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.pnlIcon = new Panel();
			this.lblFileName = new Label();
			this.lblMeta = new Label();
			this.lblIntegrity = new Label();
			this.lblSpeed = new Label();
			this.pnlProgressBar = new Panel();
			this.lblProgressText = new Label();
			this.pnlSeparator = new Panel();
			this.pnlRestart = new Panel();
			this.tipRestart = new ToolTip(this.components);
			this.SuspendLayout();
			this.pnlIcon.BackColor = Color.Transparent;
			this.pnlIcon.Location = new System.Drawing.Point(0, 0);
			this.pnlIcon.Name = "pnlIcon";
			this.pnlIcon.Size = new System.Drawing.Size(60, 60);
			this.pnlIcon.TabIndex = 0;
			this.pnlIcon.Paint += new PaintEventHandler(this.pnlIcon_Paint);
			this.lblFileName.AutoSize = false;
			this.lblFileName.Font = new Font("Arial", 9.5f, FontStyle.Bold);
			this.lblFileName.ForeColor = Color.FromArgb(232, 234, 242);
			this.lblFileName.Location = new Point(68, 9);
			this.lblFileName.Name = "lblFileName";
			this.lblFileName.Size = new System.Drawing.Size(255, 20);
			this.lblFileName.TabIndex = 1;
			this.lblFileName.Text = "FileName.ext";
			this.lblFileName.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			this.lblMeta.AutoSize = false;
			this.lblMeta.Font = new Font("Arial", 8f);
			this.lblMeta.ForeColor = Color.FromArgb(107, 117, 153);
			this.lblMeta.Location = new Point(68, 31);
			this.lblMeta.Name = "lblMeta";
			this.lblMeta.Size = new System.Drawing.Size(255, 16);
			this.lblMeta.TabIndex = 2;
			this.lblMeta.Text = "";
			this.lblMeta.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			this.lblIntegrity.AutoSize = false;
			this.lblIntegrity.Font = new Font("Arial", 8.5f);
			this.lblIntegrity.ForeColor = Color.FromArgb(107, 117, 153);
			this.lblIntegrity.Location = new Point(332, 0);
			this.lblIntegrity.Name = "lblIntegrity";
			this.lblIntegrity.Size = new System.Drawing.Size(200, 60);
			this.lblIntegrity.TabIndex = 3;
			this.lblIntegrity.Text = "Queued";
			this.lblIntegrity.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			this.lblSpeed.AutoSize = false;
			this.lblSpeed.Font = new Font("Arial", 9.5f, FontStyle.Bold);
			this.lblSpeed.ForeColor = Color.FromArgb(107, 117, 153);
			this.lblSpeed.Location = new Point(540, 0);
			this.lblSpeed.Name = "lblSpeed";
			this.lblSpeed.Size = new System.Drawing.Size(98, 60);
			this.lblSpeed.TabIndex = 4;
			this.lblSpeed.Text = "-- MB/s";
			this.lblSpeed.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			this.pnlProgressBar.BackColor = Color.Transparent;
			this.pnlProgressBar.Location = new Point(648, 16);
			this.pnlProgressBar.Name = "pnlProgressBar";
			this.pnlProgressBar.Size = new System.Drawing.Size(168, 16);
			this.pnlProgressBar.TabIndex = 5;
			this.pnlProgressBar.Paint += new PaintEventHandler(this.pnlProgressBar_Paint);
			this.lblProgressText.AutoSize = false;
			this.lblProgressText.Font = new Font("Arial", 8f);
			this.lblProgressText.ForeColor = Color.FromArgb(107, 117, 153);
			this.lblProgressText.Location = new Point(648, 35);
			this.lblProgressText.Name = "lblProgressText";
			this.lblProgressText.Size = new System.Drawing.Size(168, 14);
			this.lblProgressText.TabIndex = 6;
			this.lblProgressText.Text = "Waiting";
			this.lblProgressText.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			this.pnlSeparator.BackColor = Color.FromArgb(40, 48, 64);
			this.pnlSeparator.Dock = System.Windows.Forms.DockStyle.Bottom;
			this.pnlSeparator.Location = new Point(0, 59);
			this.pnlSeparator.Name = "pnlSeparator";
			this.pnlSeparator.Size = new System.Drawing.Size(880, 1);
			this.pnlSeparator.TabIndex = 7;
			this.pnlRestart.Anchor = AnchorStyles.Top | AnchorStyles.Right;
			this.pnlRestart.BackColor = Color.Transparent;
			this.pnlRestart.Cursor = Cursors.Hand;
			this.pnlRestart.Location = new Point(848, 18); // Right-aligned in panel
			this.pnlRestart.Name = "pnlRestart";
			this.pnlRestart.Size = new System.Drawing.Size(24, 24);
			this.pnlRestart.TabIndex = 8;
			this.pnlRestart.Paint += new PaintEventHandler(this.pnlRestart_Paint);
			this.pnlRestart.Click += new EventHandler(this.pnlRestart_Click);
			this.pnlRestart.MouseEnter += new EventHandler(this.pnlRestart_MouseEnter);
			this.pnlRestart.MouseLeave += new EventHandler(this.pnlRestart_MouseLeave);
			// 
			// tipRestart
			// 
			this.tipRestart.SetToolTip(this.pnlRestart, "Download this item again from the start");
			this.BackColor = Color.FromArgb(37, 45, 62);
			this.Controls.Add(this.pnlIcon);
			this.Controls.Add(this.lblFileName);
			this.Controls.Add(this.lblMeta);
			this.Controls.Add(this.lblIntegrity);
			this.Controls.Add(this.lblSpeed);
			this.Controls.Add(this.pnlProgressBar);
			this.Controls.Add(this.lblProgressText);
			this.Controls.Add(this.pnlSeparator);
			this.Controls.Add(this.pnlRestart);
			this.Name = "DownloadFileItemControl";
			this.Size = new System.Drawing.Size(880, 60);
			this.ResumeLayout(false);
		}
	}
}
