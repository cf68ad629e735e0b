using System;
using System.Collections.Generic;
using System.Globalization;
using LibRender2.Text;
using LibRender2.Viewports;
using Multiplayer.Overlay;
using OpenBveApi.Colors;
using OpenBveApi.Graphics;
using OpenBveApi.Math;
using OpenBveApi.Textures;

namespace OpenBve.Multiplayer
{
	/// <summary>The page listing every train that has a player and every train without one, in two
	/// named sections, drawn on one background, each row coloured as that train is on the map.</summary>
	internal static class PlayersPageView
	{
		private const double PanelMax = 420.0;
		private const double EdgeMargin = 12.0;
		private const double PanelVPad = 6.0;
		private const double RowGap = 4.0;
		private const double GroupGap = 8.0;
		private const double DotSize = 10.0;
		private const double DotGap = 8.0;

		internal static void Draw()
		{
			List<MultiplayerMapLabels.LabelInfo> all = MultiplayerMapLabels.CollectRosterEntries();
			var players = new List<MultiplayerMapLabels.LabelInfo>(all.Count);
			var noPlayer = new List<MultiplayerMapLabels.LabelInfo>();
			for (int i = 0; i < all.Count; i++)
			{
				(all[i].Kind == MapTrainKind.Player ? players : noPlayer).Add(all[i]);
			}

			// Counts alone can't see WHICH row regressed, so the probe also
			// reports the rows themselves.
			NoteDrawn(players, noPlayer);

			bool useMph = MultiplayerMapLabels.UseMphSpeedUnit();
			var font = Program.Renderer.Fonts.SmallFont;
			double rowH = font.MeasureString("Ag").Y;
			double panelW = Math.Min(PanelMax, Program.Renderer.Screen.Width - 2 * EdgeMargin);
			double headingH = rowH;
			double panelH = 2 * PanelVPad + headingH + RowGap + players.Count * (rowH + RowGap);
			if (noPlayer.Count > 0)
			{
				panelH += GroupGap + headingH + RowGap + noPlayer.Count * (rowH + RowGap);
			}
			// Only rows that fit are drawn; cap to the window so the backdrop never runs off screen.
			double availableH = Program.Renderer.Screen.Height - 2 * EdgeMargin;
			if (panelH > availableH)
			{
				panelH = availableH;
			}
			double panelX = EdgeMargin;
			double panelY = EdgeMargin;

			Program.Renderer.SetBlendFunc(OpenTK.Graphics.OpenGL.BlendingFactor.SrcAlpha, OpenTK.Graphics.OpenGL.BlendingFactor.OneMinusSrcAlpha);
			Program.Renderer.Rectangle.Draw(null, new Vector2(panelX, panelY), new Vector2(panelW, panelH), PageBackdrop);

			double innerBottom = panelY + panelH - PanelVPad;
			double y = panelY + PanelVPad;
			DrawSection(font, MapTrainIdentity.Heading("Players", players.Count), players, panelX, panelW,
				PanelVPad, rowH, RowGap, innerBottom, useMph, ref y);
			if (noPlayer.Count > 0)
			{
				y += GroupGap;
				DrawSection(font, MapTrainIdentity.Heading("Trains with no player", noPlayer.Count), noPlayer,
					panelX, panelW, PanelVPad, rowH, RowGap, innerBottom, useMph, ref y);
			}
		}

		// The section's own chrome (a shape for the dot/diamond marker, a filled square for the
		// colour blocks), so it is drawn outside the shared formation renderer.
		private static void DrawSection(OpenGlFont font, string heading, List<MultiplayerMapLabels.LabelInfo> entries,
			double panelX, double panelW, double pad, double rowH, double rowGap, double bottom, bool useMph, ref double y)
		{
			if (y + rowH > bottom)
			{
				return;
			}
			Program.Renderer.OpenGlString.Draw(font, heading, new Vector2(panelX + pad, y + rowH / 2.0), TextAlignment.CenterLeft, OpenBveApi.Colors.Color128.White, true);
			y += rowH + rowGap;

			for (int i = 0; i < entries.Count; i++)
			{
				if (y + rowH > bottom)
				{
					break; // Keep entries that fit; drop the rest rather than run off the backdrop.
				}
				MultiplayerMapLabels.LabelInfo entry = entries[i];
				if (entry.Kind == MapTrainKind.NonCoupled || entry.Kind == MapTrainKind.DetachedOwn)
				{
					// These rows are marked with a diamond instead of a colour block.
					double cx = panelX + pad + DotSize / 2.0;
					double cy = y + rowH / 2.0;
					TrainMapRenderer.DrawDiamond(cx, cy, DotSize / 2.0 + 1.5, entry.Kind == MapTrainKind.DetachedOwn ? TrainMapRenderer.DetachedRing : OpenBveApi.Colors.Color128.White);
					TrainMapRenderer.DrawDiamond(cx, cy, DotSize / 2.0, entry.Color);
				}
				else
				{
					Program.Renderer.Rectangle.Draw(null, new Vector2(panelX + pad, y + (rowH - DotSize) / 2.0), new Vector2(DotSize, DotSize), entry.Color);
				}
				string nameText = entry.IsLocalPlayer ? entry.Name + " (You)" : entry.Name;
				string speedText = PlayerMapOverlayHelpers.FormatSpeed(entry.SpeedMetersPerSecond, useMph);
				Program.Renderer.OpenGlString.Draw(font, nameText, new Vector2(panelX + pad + DotSize + DotGap, y + rowH / 2.0), TextAlignment.CenterLeft, entry.Color, true);
				Vector2 speedSize = font.MeasureString(speedText);
				Program.Renderer.OpenGlString.Draw(font, speedText, new Vector2(panelX + panelW - pad - speedSize.X, y + rowH / 2.0), TextAlignment.CenterLeft, OpenBveApi.Colors.Color128.White, true);
				y += rowH + rowGap;
			}
		}

		private static readonly OpenBveApi.Colors.Color128 PageBackdrop = FromArgb(RouteManager2.LiveMapGeometry.BackgroundArgb);

		// The page reports what it laid out, once per distinct roster, so the harness can prove each
		// name sits next to its own train's colour block rather than next to some other roster slot's.
		private static string drawnRoster;

		private static void NoteDrawn(List<MultiplayerMapLabels.LabelInfo> players, List<MultiplayerMapLabels.LabelInfo> noPlayer)
		{
			if (!Program.MultiplayerTestMode)
			{
				return;
			}
			string rows = Rows(players) + "||" + Rows(noPlayer);
			if (rows == drawnRoster)
			{
				return;
			}
			drawnRoster = rows;
			global::Multiplayer.Diagnostics.MultiplayerTestMetrics.Emit("f9_roster",
				("players", Rows(players)), ("playerCount", players.Count),
				("noPlayer", Rows(noPlayer)), ("noPlayerCount", noPlayer.Count),
				("self", Program.Connection?.Data?.ID ?? -1));
		}

		private static string Rows(List<MultiplayerMapLabels.LabelInfo> entries)
		{
			var rows = new List<string>(entries.Count);
			for (int i = 0; i < entries.Count; i++)
			{
				rows.Add(entries[i].ClientId.ToString(CultureInfo.InvariantCulture) + "=" + entries[i].Name);
			}
			return string.Join("|", rows);
		}

		private static OpenBveApi.Colors.Color128 FromArgb(System.Drawing.Color c)
		{
			return new OpenBveApi.Colors.Color128(c.R / 255f, c.G / 255f, c.B / 255f, c.A / 255f);
		}
	}
}
