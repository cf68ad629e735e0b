// Stand-in for the openBVE game's window (an OpenTK GameWindow, as openBVE runs in): each update runs the game's frame, each
// render draws the client's multiplayer screens through the LibRender2 stand-in, and keys and the mouse go to the client's
// input methods, one plain key for each. It opens the client's WinForms windows where the game would.
using System;
using System.Linq;
using System.Windows.Forms;
using Multiplayer.Data;
using OpenBve.Multiplayer;
using OpenBve.UserInterface;
using OpenBveApi.Colors;
using OpenBveApi.Graphics;
using OpenBveApi.Math;
using OpenTK.Graphics.OpenGL;
using OpenTK.Input;
using LibRender2.Overlays;

namespace OpenBve
{
	internal class StandInWindow : OpenTK.GameWindow
	{
		/// <summary>The keys, as the window's title and the README say them.</summary>
		internal const string KeyHelp = "F1 map  F2 players  F3 timetable (PgUp/PgDn)  Enter chat  F4 consist cut panel";

		private static readonly Color128 Yellow = new Color128(1f, 0.85f, 0.2f, 1f);
		internal static readonly LiveMapView Map = new LiveMapView();
		internal enum Page { Cab, Map, Players }
		internal static Page Showing = Page.Map;
		private readonly Action<double> frame;

		internal StandInWindow(Action<double> frame) : base(1024, 768, OpenTK.Graphics.GraphicsMode.Default, "openBVE - " + KeyHelp)
		{
			this.frame = frame;
			Program.Renderer.GameWindow = this;
			KeyDown += (s, e) => Press(e.Key, e.Control || e.Alt);
			KeyPress += (s, e) => Type(e.KeyChar);
			MouseDown += (s, e) => { if (!ChatOverlay.TryHandleClick(e.X, e.Y) && !ConsistCutPanel.TryHandleClick(e.X, e.Y) && Showing == Page.Map) Map.TryMouseDown(e.X, e.Y); };
			MouseMove += (s, e) => { if (Showing == Page.Map) Map.TryMouseMove(e.X, e.Y); };
			MouseUp += (s, e) => Map.TryMouseUp();
			MouseWheel += (s, e) => { if (Showing == Page.Map) Map.TryMouseWheel(e.X, e.Y, e.Delta); };
		}

		/// <summary>Runs the game in a window, calling the frame each update, until the connection ends or the game quits.</summary>
		internal static void Run(Action<double> frame)
		{
			new System.Threading.Thread(() =>
			{
				for (string line; (line = Console.In.ReadLine()) != null;) GameStart.Typed.Enqueue(line);
			}) { IsBackground = true }.Start();
			using (StandInWindow window = new StandInWindow(frame))
			{
				window.Run(30.0, 30.0);
			}
			GameStart.End();
		}

		protected override void OnResize(EventArgs e)
		{
			Program.Renderer.UpdateViewport(LibRender2.Viewports.ViewportChangeMode.NoChange);
		}

		protected override void OnUpdateFrame(OpenTK.FrameEventArgs e)
		{
			frame(e.Time);
			formRemovedFromSession.ShowIfPending(null);
			if (MainLoop.Quit != QuitMode.NoQuit || !Program.Connection.IsConnected) Exit();
		}

		/// <summary>A typed character: the chat line takes it while chat is open.</summary>
		internal static void Type(char c)
		{
			if (ChatOverlay.IsActive && !char.IsControl(c)) ChatOverlay.AppendChar(c);
		}

		/// <summary>A key: the open panel or the chat line takes it first, then the window's own keys.</summary>
		internal static void Press(Key key, bool modified)
		{
			if (ConsistCutPanel.HandleKey(key, modified)) return;
			if (ChatOverlay.IsActive)
			{
				if (key == OpenTK.Input.Key.Enter || key == OpenTK.Input.Key.KeypadEnter) ChatOverlay.Submit();
				else if (key == OpenTK.Input.Key.BackSpace) ChatOverlay.Backspace();
				else if (key == OpenTK.Input.Key.Escape) ChatOverlay.Deactivate();
				return;
			}
			switch (key)
			{
				case OpenTK.Input.Key.F1: Showing = Showing == Page.Map ? Page.Cab : Page.Map; break;
				case OpenTK.Input.Key.F2: Showing = Showing == Page.Players ? Page.Cab : Page.Players; break;
				case OpenTK.Input.Key.F3: Program.Renderer.CurrentTimetable = Program.Renderer.CurrentTimetable == DisplayedTimetable.Multiplayer ? DisplayedTimetable.None : DisplayedTimetable.Multiplayer; break;
				case OpenTK.Input.Key.F4: ConsistCutPanel.Toggle(); break;
				case OpenTK.Input.Key.PageUp: OperatingTimetableScreen.Scroll(-1.0, 0.125); break;
				case OpenTK.Input.Key.PageDown: OperatingTimetableScreen.Scroll(1.0, 0.125); break;
				case OpenTK.Input.Key.Enter: ChatOverlay.Activate(); break;
			}
		}

		protected override void OnRenderFrame(OpenTK.FrameEventArgs e)
		{
			GameExtras.Drawing();
			Program.Renderer.UpdateViewport(LibRender2.Viewports.ViewportChangeMode.NoChange);
			int w = Program.Renderer.Screen.Width, h = Program.Renderer.Screen.Height;
			GL.ClearColor(0.1f, 0.1f, 0.12f, 1f);
			GL.Clear(ClearBufferMask.ColorBufferBit);
			// the screens draw in pixels from the top left
			Program.Renderer.CurrentProjectionMatrix = new Matrix4D { Row0 = { X = 2.0 / w }, Row1 = { Y = -2.0 / h }, Row2 = { Z = -1.0 }, Row3 = { X = -1.0, Y = 1.0, W = 1.0 } };
			Program.Renderer.CurrentViewMatrix = new Matrix4D { Row0 = { X = 1.0 }, Row1 = { Y = 1.0 }, Row2 = { Z = 1.0 }, Row3 = { W = 1.0 } };
			GL.MatrixMode(MatrixMode.Projection);
			GL.LoadIdentity();
			GL.Ortho(0, w, h, 0, -1, 1);
			GL.MatrixMode(MatrixMode.Modelview);
			GL.LoadIdentity();
			if (Showing == Page.Map) Map.Draw();
			else if (Showing == Page.Players) PlayersPageView.Draw();
			if (OperatingTimetableScreen.Showing) DrawTimetable();
			if (ConsistCutPanel.IsOpen) DrawConsistCutPanel();
			DrawChat();
			Text("openBVE  " + KeyHelp, 8, h - 20, Color128.White);
			GameExtras.BeforeSwap(w, h);
			SwapBuffers();
			GameExtras.AfterSwap();
		}

		private static void Text(string text, double x, double y, Color128 color)
		{
			Program.Renderer.OpenGlString.Draw(Program.Renderer.Fonts.SmallFont, text, new Vector2(x, y), TextAlignment.TopLeft, color, true);
		}

		private static void Box(double x, double y, double w, double h, Color128 color)
		{
			Program.Renderer.Rectangle.Draw(null, new Vector2(x, y), new Vector2(w, h), color);
		}

		/// <summary>The operating timetable, a line a station, as the client's view of it gives them.</summary>
		private static void DrawTimetable()
		{
			OperatingTimetableView view = OperatingTimetableScreen.View();
			int visible = 20;
			int top = OperatingTimetableScreen.TopRow(visible, view.Model.Rows.Count, view.Model.FocusIndex);
			double x = Program.Renderer.Screen.Width - 452, y = 110;
			Box(x, y, 440, 40 + 18 * Math.Min(visible, view.Model.Rows.Count), new Color128(0f, 0f, 0f, 0.8f));
			Text("TIMETABLE  " + view.Train + "  " + TimetableClock.Time(view.NowUnixMs, view.UtcOffsetMinutes) + (view.Model.PerformanceSeconds.HasValue ? "  " + TimetableVariance.Format(view.Model.PerformanceSeconds.Value) : string.Empty), x + 6, y + 4, Color128.White);
			foreach (TimetableRow row in view.Model.Rows.Skip(top).Take(visible))
			{
				y += 18;
				string arrive = row.ScheduledArrivalUnixMs != 0 ? TimetableClock.Time(row.ScheduledArrivalUnixMs, view.UtcOffsetMinutes) : "--:--:--";
				string departure = row.ScheduledDepartureUnixMs != 0 ? TimetableClock.Time(row.ScheduledDepartureUnixMs, view.UtcOffsetMinutes) : "--:--:--";
				Text(row.StationName + "  " + arrive + "  " + departure + "  " + row.Status + (row.VarianceSeconds.HasValue ? "  " + TimetableVariance.Format(row.VarianceSeconds.Value) : string.Empty), x + 6, y + 4, row == view.Model.Current || row == view.Model.Next ? Yellow : Color128.White);
			}
		}

		/// <summary>The chat lines of the conversation shown, and the input line with its send button while chat is open.</summary>
		private static void DrawChat()
		{
			ChatOverlay.ChatMessage[] messages = ChatOverlay.GetConversationMessages();
			double y = Program.Renderer.Screen.Height - 60 - 18 * Math.Min(8, messages.Length);
			foreach (ChatOverlay.ChatMessage message in messages.Skip(Math.Max(0, messages.Length - 8)))
			{
				Text(message.SenderName + ": " + message.Text, 12, y, message.IsFromSelf ? Yellow : Color128.White);
				y += 18;
			}
			ChatOverlay.SendButtonW = 0;
			if (!ChatOverlay.IsActive) return;
			Box(8, y, 500, 22, new Color128(0f, 0f, 0f, 0.8f));
			Text((ChatOverlay.IsInDirectConversation ? "to " + ChatOverlay.TargetLabel + " " : string.Empty) + "> " + ChatOverlay.InputText + "_", 12, y + 3, Color128.White);
			ChatOverlay.SendButtonX = 512; ChatOverlay.SendButtonY = (int)y; ChatOverlay.SendButtonW = 50; ChatOverlay.SendButtonH = 22;
			Box(512, y, 50, 22, new Color128(0.15f, 0.4f, 0.9f, 1f));
			Text("Send", 520, y + 3, Color128.White);
		}

		/// <summary>The consist cut panel: the lines the client's view of it gives, with its close and cut buttons.</summary>
		private static void DrawConsistCutPanel()
		{
			ConsistCutPanel.View view = ConsistCutPanel.Build();
			string[] lines =
			{
				"CONSIST CUT  " + view.Model + "  " + view.LengthText,
				"Cars: " + string.Join(" ", view.Layout.Cars.Select(c => c.Label)),
				view.CutText, view.FrontCars + "  |  " + view.RearCars, view.Authorization,
				view.Previewing ? view.FrontPreview + "  /  " + view.RearPreview : string.Empty,
				view.CanCut ? "Left/Right choose the cut, Enter preview/cut, Esc close" : view.CutRefusal,
				view.CouplingText, view.CabText, view.Message
			};
			int x = 12, y = 300, w = 550, h = 30 + 18 * lines.Length + 30;
			ConsistCutPanel.PanelRect = new RadioOverlay.HitRect { X = x, Y = y, Width = w, Height = h };
			Box(x, y, w, h, new Color128(0.05f, 0.07f, 0.12f, 0.92f));
			for (int i = 0; i < lines.Length; i++) Text(lines[i], x + 8, y + 8 + 18 * i, i == 0 ? Yellow : Color128.White);
			ConsistCutPanel.CloseRect = Button(x + w - 60, y + 6, "Close");
			ConsistCutPanel.PreviewRect = ConsistCutPanel.CutRect = default(RadioOverlay.HitRect);
			if (view.Previewing) ConsistCutPanel.CutRect = Button(x + 8, y + h - 28, "Cut");
			else ConsistCutPanel.PreviewRect = Button(x + 8, y + h - 28, "Preview");
		}

		private static RadioOverlay.HitRect Button(int x, int y, string caption)
		{
			Box(x, y, 54, 22, new Color128(0.15f, 0.4f, 0.9f, 1f));
			Text(caption, x + 6, y + 3, Color128.White);
			return new RadioOverlay.HitRect { X = x, Y = y, Width = 54, Height = 22 };
		}

		/// <summary>Opens one of the client's forms as the game does, filled from the session; the typed command `form NAME`.</summary>
		internal static void OpenForm(string name)
		{
			Connection connection = Program.Connection;
			switch (name)
			{
				case "lobby":
					using (formMultiplayerLobby lobby = new formMultiplayerLobby()) lobby.ShowDialog();
					break;
				case "consent":
					using (formContentConsent consent = new formContentConsent(string.IsNullOrEmpty(connection?.ServerName) ? connection?.ServerAddress : connection.ServerName)) consent.ShowDialog();
					break;
				case "location":
					using (formContentLocation location = new formContentLocation(Program.FileSystem.RouteMultiplayerDirectory, Program.FileSystem.TrainMultiplayerDirectory)) location.ShowDialog();
					break;
				case "downloads":
					// the files of the session: its route and its player's train, each a row of the download list; the route is verified against the
					// fingerprint of the server's route that came with the track connections, the train's file against nothing
					ContentSyncControl sync = new ContentSyncControl();
					using (Form downloads = new Form { Text = "Multiplayer Content Download", ClientSize = new System.Drawing.Size(880, 190) })
					{
						downloads.CancelButton = new Button { Text = "Close", DialogResult = DialogResult.Cancel, Location = new System.Drawing.Point(790, 155) };
						downloads.Controls.Add((Button)downloads.CancelButton);
						string[] files = { Program.CurrentRoute.Information.RouteFile, System.IO.Path.Combine(Loading.CurrentTrainFolder ?? string.Empty, "train.dat") };
						for (int i = 0; i < files.Length; i++)
						{
							bool exists = System.IO.File.Exists(files[i] ?? string.Empty);
							string served = i == 0 ? TrackConnectionsBook.Current?.Fingerprint : null, found = exists && !string.IsNullOrEmpty(served) ? PendingSpawns.RouteFingerprint(System.IO.File.ReadAllText(files[i])) : served;
							DownloadFileItemControl item = new DownloadFileItemControl { Top = 8 + 70 * i, FileName = System.IO.Path.GetFileName(files[i] ?? string.Empty), Status = exists && found == served ? FileDownloadStatus.Complete : FileDownloadStatus.Failed, ProgressValue = exists ? 100 : 0, IntegrityText = !exists ? "Missing" : string.IsNullOrEmpty(served) ? "Not verified" : found == served ? "Verified" : "Not the server's route", IconType = FileIconType.Document, FileSize = exists ? (ulong)new System.IO.FileInfo(files[i]).Length : 0UL };
							int id = i;
							item.RestartRequested += (s, e) => sync.RequestRestart(id);
							downloads.Controls.Add(item);
						}
						downloads.ShowDialog();
					}
					break;
				case "removed":
					formRemovedFromSession.ShowIfPending(null);
					break;
				case "crash":
					formCrashPrompt.OfferPendingCrash(null);
					break;
				default:
					Console.WriteLine("forms: lobby, consent, location, downloads, removed, crash");
					break;
			}
		}
	}
}
