/*
 * Draws a pannable, zoomable map of the current route: a backdrop, track polylines, station dots
 * with name boxes, trains with optional name and speed labels, and signal markers placed beside
 * the track, plus a next/previous signal panel in the top-right corner. The mouse handlers update
 * the shared zoom and pan state, and every drawing step converts map coordinates to screen
 * coordinates through that state. Draw needs its steps in a fixed order: DrawStations publishes
 * its label boxes into fields, and CollectSignalMarkers reads them in the same frame to keep
 * markers clear of station names. Shapes go through the renderer's rectangle drawer when the
 * forwards-compatible context option is set, and through immediate-mode OpenGL inside WithOrtho
 * otherwise.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using LibRender2.Text;
using OpenBveApi.Colors;
using OpenBveApi.Graphics;
using OpenBveApi.Math;
using OpenBveApi.Textures;
using OpenTK.Graphics.OpenGL;
using RouteManager2;
using RouteManager2.Climbing;
using RouteManager2.SignalManager;
using RouteManager2.Stations;
using OpenBve.Multiplayer;
using Multiplayer.Overlay;
using OpenBveApi.Routes;
using Multiplayer.Diagnostics;

namespace OpenBve.Multiplayer
{
    /// <summary>
    /// Holds one map's geometry and viewport; all mouse and draw calls are instance calls, and only
    /// the test-mode label record is static.
    /// </summary>
    internal sealed class LiveMapView
    {
        /// <summary>
        /// Colours taken from LiveMapGeometry's System.Drawing values go through FromArgb; the rest
        /// are built directly in the 0 to 1 range.
        /// </summary>
        private static readonly Color128 PageBackdrop = FromArgb(LiveMapGeometry.BackgroundArgb);
        private static readonly Color128 TrackNormal = Color128.White;
        private static readonly Color128 TrackAtc = Color128.Red;
        private static readonly Color128 StationFillActive = FromArgb(LiveMapGeometry.SkyBlue);
        private static readonly Color128 StationFillInactive = FromArgb(LiveMapGeometry.Gray);
        private static readonly Color128 StationBorder = Color128.White;
        private static readonly Color128 StationText = Color128.White;
        private static readonly Color128 AiDot = Color128.Red;
        private static readonly Color128 AiLabelBorder = Color128.White;
        /// <summary>
        /// FailureEffect codes that MarkerKindOf treats as an abnormal signal state; they are only
        /// compared for equality.
        /// </summary>
        private const int StuckOnPreviousAspect = 2;
        private const int DelayedAspect = 4;
        private const int FalseOccupancy = 6;
        /// <summary>
        /// Fully opaque black; DrawOpaqueRect fills every label box with it.
        /// </summary>
        private static readonly Color128 LabelFill = new Color128(0f, 0f, 0f, 1f);
        /// <summary>
        /// Translucent backdrop for the signal panel only, so the map stays faintly visible behind
        /// it.
        /// </summary>
        private static readonly Color128 SignalBackdrop = new Color128(0f, 0f, 0f, 0.55f);
        private static readonly Color128 SignalMarkerGreen = new Color128(0.15f, 0.85f, 0.25f, 1f);
        private static readonly Color128 SignalMarkerYellow = new Color128(0.95f, 0.85f, 0.15f, 1f);
        private static readonly Color128 SignalMarkerRed = new Color128(0.90f, 0.15f, 0.12f, 1f);
        private static readonly Color128 SignalMarkerBlack = new Color128(0.12f, 0.12f, 0.12f, 1f);
        private static readonly Color128 SignalMarkerOff = new Color128(0.61f, 0.64f, 0.69f, 1f);
        private static readonly Color128 SignalMarkerBorder = Color128.White;

        /// <summary>
        /// Scales each 0 to 255 channel into the 0 to 1 range Color128 uses, for example 255
        /// becomes 1.0 and 128 becomes about 0.502.
        /// </summary>
        private static Color128 FromArgb(System.Drawing.Color c) => new Color128(c.R / 255f, c.G / 255f, c.B / 255f, c.A / 255f);

        /// <summary>
        /// Built by EnsureReady; it supplies tracks, stations, image scales and the
        /// world-to-logical mapping.
        /// </summary>
        private LiveMapGeometry geometry;
        /// <summary>
        /// Width and height of the geometry in logical map units; the backdrop, pan clamping and
        /// zoom anchoring all use it as the map's size.
        /// </summary>
        private Vector2 logicalSize;
        /// <summary>
        /// True only after a build whose width and height both exceed 1; the mouse handlers and
        /// Draw do nothing until it is set.
        /// </summary>
        private bool ready;

        /// <summary>
        /// A zoom of 1 with zero pan is the fitted view that ResetViewport restores; MapToScreen
        /// applies these three values to every map point.
        /// </summary>
        private double zoom = 1.0;
        private double panX;
        private double panY;
        /// <summary>
        /// Set by TryMouseDown and cleared by TryMouseUp; between those, TryMouseMove turns the
        /// mouse delta into pan.
        /// </summary>
        private bool panning;
        /// <summary>
        /// Mouse position at the last drag event; each move pans by the difference from it.
        /// </summary>
        private int panLastX;
        private int panLastY;

        // station label boxes from the last draw pass; signal markers avoid them
        private double[] stationBoxX = Array.Empty<double>();
        private double[] stationBoxY = Array.Empty<double>();
        private double[] stationBoxW = Array.Empty<double>();
        private double[] stationBoxH = Array.Empty<double>();
        /// <summary>
        /// Number of valid entries in the station box arrays; TryPlaceSignalMarker passes it with
        /// them.
        /// </summary>
        private int stationBoxCount;

        // last set of player labels reported in test mode
        private static string drawnLabels;

        /// <summary>Resets zoom and pan to the fitted view.</summary>
        internal void ResetViewport()
        {
            zoom = 1.0;
            panX = 0.0;
            panY = 0.0;
            panning = false;
        }

        /// <summary>
        /// Rebuilds the geometry from Program.CurrentRoute on every call. If the route or its
        /// information is missing, it clears ready and leaves the old geometry in place.
        /// </summary>
        internal void EnsureReady()
        {
            CurrentRoute route = Program.CurrentRoute;
            RouteInformation info = route?.Information;
            if (route == null || info == null)
            {
                ready = false;
                return;
            }

            // A new build replaces the previous geometry, so tracks, stations and the world
            // mapping all follow the current route.
            geometry = LiveMapGeometry.Build(route, 500, 500);
            logicalSize = new Vector2(geometry.Width, geometry.Height);
            // A degenerate map of 1 unit or less in either direction stays not ready, which blocks
            // input handling and drawing.
            ready = geometry.Width > 1 && geometry.Height > 1;
        }

        /// <summary>
        /// Returns false when the map is not ready or the wheel did not move, so the caller can
        /// pass the event on.
        /// </summary>
        internal bool TryMouseWheel(int mouseX, int mouseY, int delta)
        {
            if (!ready || delta == 0)
            {
                return false;
            }
            // Only the sign of delta counts: a delta of 120 and a delta of 1 give the same single
            // zoom step. ZoomAt also adjusts the pan around the mouse position.
            double factor = delta > 0 ? MapViewportHelpers.ZoomStepIn : MapViewportHelpers.ZoomStepOut;
            MapViewportHelpers.ZoomAt(
                ref zoom,
                ref panX,
                ref panY,
                mouseX,
                mouseY,
                factor,
                logicalSize.X,
                logicalSize.Y,
                Program.Renderer.Screen.Width,
                Program.Renderer.Screen.Height);
            return true;
        }

        /// <summary>
        /// Any press on a ready map starts a drag and records where it began; it does not check
        /// whether the press is over the map area.
        /// </summary>
        internal bool TryMouseDown(int mouseX, int mouseY)
        {
            if (!ready)
            {
                return false;
            }
            panning = true;
            panLastX = mouseX;
            panLastY = mouseY;
            return true;
        }

        /// <summary>
        /// While dragging, the pan moves by exactly the mouse movement since the last event, and is
        /// then clamped against the zoomed map and screen size.
        /// </summary>
        internal bool TryMouseMove(int mouseX, int mouseY)
        {
            if (!panning)
            {
                return true;
            }

            // For example, a last position of (100,100) and a new one of (110,95) add 10 to panX
            // and subtract 5 from panY before clamping.
            panX += mouseX - panLastX;
            panY += mouseY - panLastY;
            panLastX = mouseX;
            panLastY = mouseY;
            MapViewportHelpers.ClampPan(
                ref panX,
                ref panY,
                zoom,
                logicalSize.X,
                logicalSize.Y,
                Program.Renderer.Screen.Width,
                Program.Renderer.Screen.Height);
            return true;
        }

        /// <summary>
        /// Returns false when no drag was in progress, so the caller can treat the release as not
        /// handled.
        /// </summary>
        internal bool TryMouseUp()
        {
            if (!panning)
            {
                return false;
            }
            panning = false;
            return true;
        }

        /// <summary>
        /// Each frame draws back to front in a fixed order. Stations must come before
        /// CollectSignalMarkers, because the markers avoid the label boxes stored by DrawStations.
        /// </summary>
        internal void Draw()
        {
            // retry the build so the map is not left blank when the route arrives later
            if (!ready)
            {
                EnsureReady();
                if (!ready)
                {
                    return;
                }
            }

            // Standard alpha blending is set here and again before the players and the panel,
            // because helpers in between change the blend state.
            Program.Renderer.SetBlendFunc(BlendingFactor.SrcAlpha, BlendingFactor.OneMinusSrcAlpha);
            DrawPageBackdrop();
            for (int i = 0; i < geometry.Tracks.Count; i++)
            {
                DrawTrack(geometry.Tracks[i]);
            }
            DrawStations();
            // The markers are collected once and used twice. Their leaders are drawn before the
            // trains and their circles after them, so trains cover the leaders while the circles
            // stay on top of the trains.
            List<SignalMarker> markers = CollectSignalMarkers();
            DrawSignalLeaders(markers);
            Program.Renderer.SetBlendFunc(BlendingFactor.SrcAlpha, BlendingFactor.OneMinusSrcAlpha);
            DrawPlayers();
            DrawSignalCircles(markers);
            Program.Renderer.SetBlendFunc(BlendingFactor.SrcAlpha, BlendingFactor.OneMinusSrcAlpha);
            DrawSignals();
        }

        /// <summary>Fills the whole map area with the backdrop colour.</summary>
        private void DrawPageBackdrop()
        {
            // Maps both map corners to the screen. Min and Abs give a valid rectangle whichever
            // way the mapping orders the corners.
            MapViewportHelpers.MapToScreen(0, 0, zoom, panX, panY, out double x0, out double y0);
            MapViewportHelpers.MapToScreen(logicalSize.X, logicalSize.Y, zoom, panX, panY, out double x1, out double y1);
            double sx = Math.Min(x0, x1);
            double sy = Math.Min(y0, y1);
            double sw = Math.Abs(x1 - x0);
            double sh = Math.Abs(y1 - y0);
            // Skips the fill when the zoomed map is under one pixel wide or tall.
            if (sw < 1.0 || sh < 1.0)
            {
                return;
            }
            Program.Renderer.Rectangle.Draw(null, new Vector2(sx, sy), new Vector2(sw, sh), PageBackdrop);
        }

        /// <summary>
        /// A segment with no points or a single point draws nothing, since a line strip needs at
        /// least two vertices.
        /// </summary>
        private void DrawTrack(LiveMapGeometry.TrackSegment seg)
        {
            if (seg.Points == null || seg.Points.Length < 2)
            {
                return;
            }
            Color128 colour = seg.IsAtc ? TrackAtc : TrackNormal;
            List<double> sx = new List<double>(seg.Points.Length);
            List<double> sy = new List<double>(seg.Points.Length);
            // The first point is always kept. Later points are kept only when ShouldKeepPoint
            // accepts them against the last kept point, with a threshold of 1.0 in screen units.
            MapViewportHelpers.MapToScreen(seg.Points[0].X, seg.Points[0].Y, zoom, panX, panY, out double lastX, out double lastY);
            sx.Add(lastX);
            sy.Add(lastY);
            for (int i = 1; i < seg.Points.Length; i++)
            {
                MapViewportHelpers.MapToScreen(seg.Points[i].X, seg.Points[i].Y, zoom, panX, panY, out double curX, out double curY);
                // The final point is kept whatever the test says, so the strip always reaches the
                // segment's true end.
                if (VectorMapHelpers.ShouldKeepPoint(lastX, lastY, curX, curY, 1.0) || i >= seg.Points.Length - 1)
                {
                    sx.Add(curX);
                    sy.Add(curY);
                    lastX = curX;
                    lastY = curY;
                }
            }
            // Line width follows zoom with a floor of 1, so a zoom of 0.5 draws 1 pixel wide lines
            // and a zoom of 3 draws 3 pixel wide lines.
            float w = (float)Math.Max(1.0, zoom);
            DrawLineStrip(sx, sy, colour, w);
        }

        /// <summary>
        /// Works in two passes. The first draws every stop dot, and the second places and draws
        /// each name box with a leader, so no later dot is painted over an earlier label.
        /// </summary>
        private void DrawStations()
        {
            LibRender2.Text.OpenGlFont font = Program.Renderer.Fonts.SmallFont;
            // The height of "Ag" covers ascenders and descenders, and is used as the minimum line
            // height for every label.
            double lineH = font.MeasureString("Ag").Y;

            int count = geometry.Stations.Count;
            double[] stopX = new double[count];
            double[] stopY = new double[count];
            double[] boxX = new double[count];
            double[] boxY = new double[count];
            double[] boxW = new double[count];
            double[] boxH = new double[count];
            double[] labelPadX = new double[count];
            double[] labelPadY = new double[count];
            Color128[] borders = new Color128[count];
            Color128[] texts = new Color128[count];
            string[] names = new string[count];

            for (int i = 0; i < count; i++)
            {
                LiveMapGeometry.StationLabel st = geometry.Stations[i];
                MapViewportHelpers.MapToScreen(st.StopDotX, st.StopDotY, zoom, panX, panY, out stopX[i], out stopY[i]);
                bool active = st.PlayerStops;
                Color128 fillColour = active ? StationFillActive : StationFillInactive;
                borders[i] = StationBorder;
                texts[i] = StationText;
                names[i] = st.Name;
                // The dot radius grows with zoom but never drops below 1.5: zoom 0.25 gives 1.5
                // and zoom 2 gives 8. The outline width is clamped to the range 0.75 to 2.
                double radius = Math.Max(1.5, 4.0 * zoom);
                float dotLineWidth = (float)Math.Max(0.75, Math.Min(2.0, zoom));
                DrawCircle(stopX[i], stopY[i], radius, fillColour, borders[i], dotLineWidth);
            }

            // The clamp rectangle is the whole zoomed map, starting at the pan offset, so boxes
            // stay within the map rather than within the screen.
            double viewX = panX;
            double viewY = panY;
            double viewW = logicalSize.X * zoom;
            double viewH = logicalSize.Y * zoom;
            // The gap between a stop dot and its label scales with zoom, for example 6 at zoom 1
            // and 12 at zoom 2.
            double clearGap = 6.0 * zoom;
            double anchorX = 0.0, anchorY = 0.0;
            for (int i = 0; i < count; i++)
            {
                LiveMapGeometry.StationLabel st = geometry.Stations[i];
                Vector2 nameSize = font.MeasureString(names[i]);
                // Box size is the measured name size, never narrower than 1 or shorter than one
                // line.
                double bw = Math.Max(1.0, nameSize.X);
                double bh = Math.Max(lineH, nameSize.Y);
                VectorMapHelpers.ComputeLiveMapLabelPad(1.0, out labelPadX[i], out labelPadY[i]);
                // The side is taken from where the geometry placed the station text relative to
                // its dot. The box is then set level with the on-screen stop dot on that side.
                VectorMapHelpers.StationLabelCorner corner = VectorMapHelpers.CornerFromDotAndText(
                    st.DotX,
                    st.DotY,
                    st.TextX,
                    st.TextY,
                    st.TextW,
                    st.TextH);
                VectorMapHelpers.StationLabelBoxAtDotY(
                    VectorMapHelpers.StationLabelOnLeft(corner),
                    stopX[i],
                    stopY[i],
                    bw,
                    bh,
                    labelPadX[i],
                    labelPadY[i],
                    clearGap,
                    out boxX[i],
                    out boxY[i],
                    out boxW[i],
                    out boxH[i]);
                // The box is first pushed inside the map rectangle, then moved again by
                // EnsureStationLabelLeaderGap to keep the clear gap from the dot within the same
                // rectangle.
                VectorMapHelpers.ClampLabelBoxToRect(
                    ref boxX[i],
                    ref boxY[i],
                    boxW[i],
                    boxH[i],
                    1.0,
                    viewX,
                    viewY,
                    viewW,
                    viewH);
                VectorMapHelpers.EnsureStationLabelLeaderGap(
                    ref boxX[i],
                    ref boxY[i],
                    boxW[i],
                    boxH[i],
                    stopX[i],
                    stopY[i],
                    clearGap,
                    1.0,
                    viewX,
                    viewY,
                    viewW,
                    viewH);
                // The leader starts from the point on the box edge that faces the stop dot, so it
                // never crosses the box.
                VectorMapHelpers.BoxEdgeFacingPoint(
                    boxX[i],
                    boxY[i],
                    boxW[i],
                    boxH[i],
                    stopX[i],
                    stopY[i],
                    out anchorX,
                    out anchorY);
                DrawLabelBox(
                    font,
                    new[] { names[i] },
                    boxX[i],
                    boxY[i],
                    boxW[i],
                    boxH[i],
                    labelPadX[i],
                    labelPadY[i],
                    lineH,
                    texts[i],
                    borders[i],
                    1.0);
                // leader from the near edge of the box to the station stop dot
                DrawLeaderLine(stopX[i], stopY[i], anchorX, anchorY, borders[i]);
            }
            // publish this pass's label boxes so signal markers avoid them
            stationBoxX = boxX;
            stationBoxY = boxY;
            stationBoxW = boxW;
            stationBoxH = boxH;
            stationBoxCount = count;
        }

        /// <summary>
        /// Returns without drawing for an empty box or when there are no lines. Text is drawn on
        /// top of an opaque fill, followed by a frame of the given thickness outside the box.
        /// </summary>
        private static void DrawLabelBox(
            LibRender2.Text.OpenGlFont font,
            string[] lines,
            double boxX,
            double boxY,
            double boxW,
            double boxH,
            double textPadX,
            double textPadY,
            double lineH,
            Color128 textColor,
            Color128 borderColor,
            double border)
        {
            if (boxW <= 0 || boxH <= 0 || lines == null || lines.Length == 0)
            {
                return;
            }

            // The fill goes down first so the text and the frame are drawn over it.
            DrawOpaqueRect(boxX, boxY, boxW, boxH);

            // Lines are stacked from the top-left padding at a fixed step of lineH, whatever each
            // line's own measured height.
            for (int i = 0; i < lines.Length; i++)
            {
                Program.Renderer.OpenGlString.Draw(
                    font,
                    lines[i],
                    new Vector2(boxX + textPadX, boxY + textPadY + i * lineH),
                    TextAlignment.TopLeft,
                    textColor,
                    false);
            }

            // The top and bottom strips reach across the corners (width boxW plus twice the
            // border); the sides cover only boxH. For a 50 by 16 box at (10,20) with border 1,
            // this gives (9,19) 52x1, (9,36) 52x1, (9,20) 1x16 and (60,20) 1x16.
            Program.Renderer.Rectangle.Draw(null, new Vector2(boxX - border, boxY - border), new Vector2(boxW + border * 2.0, border), borderColor);
            Program.Renderer.Rectangle.Draw(null, new Vector2(boxX - border, boxY + boxH), new Vector2(boxW + border * 2.0, border), borderColor);
            Program.Renderer.Rectangle.Draw(null, new Vector2(boxX - border, boxY), new Vector2(border, boxH), borderColor);
            Program.Renderer.Rectangle.Draw(null, new Vector2(boxX + boxW, boxY), new Vector2(border, boxH), borderColor);
        }

        /// <summary>
        /// Fills with LabelFill with blending turned off, so whatever was drawn beneath is fully
        /// replaced.
        /// </summary>
        private static void DrawOpaqueRect(double x, double y, double w, double h)
        {
            if (w <= 0 || h <= 0)
            {
                return;
            }

            // In the forwards-compatible path, blending is unset around the renderer's rectangle
            // draw and then restored to standard alpha.
            if (Interface.CurrentOptions.ForceForwardsCompatibleContext)
            {
                Program.Renderer.UnsetBlendFunc();
                Program.Renderer.Rectangle.Draw(null, new Vector2(x, y), new Vector2(w, h), LabelFill);
                Program.Renderer.SetBlendFunc(BlendingFactor.SrcAlpha, BlendingFactor.OneMinusSrcAlpha);
                return;
            }

            // In the other path, an immediate-mode quad is drawn inside WithOrtho with GL blending
            // disabled, and blending is re-enabled before returning.
            WithOrtho(() =>
            {
                GL.Disable(EnableCap.Blend);
                GL.Color4(LabelFill.R, LabelFill.G, LabelFill.B, LabelFill.A);
                GL.Begin(PrimitiveType.Quads);
                GL.Vertex2(x, y);
                GL.Vertex2(x + w, y);
                GL.Vertex2(x + w, y + h);
                GL.Vertex2(x, y + h);
                GL.End();
                GL.Enable(EnableCap.Blend);
            });
            // Restores the blend function that later rectangle and text draws expect.
            Program.Renderer.SetBlendFunc(BlendingFactor.SrcAlpha, BlendingFactor.OneMinusSrcAlpha);
        }

        /// <summary>
        /// Requires positive image scales in the geometry. It draws each shown train's cars,
        /// collects a dot at each drawn train's centre, then lays out, separates and draws the
        /// labels.
        /// </summary>
        private void DrawPlayers()
        {
            if (geometry == null || geometry.ImageScaleX <= 0 || geometry.ImageScaleY <= 0)
            {
                return;
            }

            // The speed unit is read once per frame and used to format every player label.
            bool useMph = MultiplayerMapLabels.UseMphSpeedUnit();
            LibRender2.Text.OpenGlFont font = Program.Renderer.Fonts.SmallFont;
            double lineH = font.MeasureString("Ag").Y;
            List<global::TrainManager.Trains.TrainBase> trains = Program.TrainManager.Trains;
            List<PlayerDot> dots = new List<PlayerDot>(trains.Count);
            // The train renderer receives this method group and projects car positions through the
            // current geometry, zoom and pan.
            TrainMapRenderer.WorldToScreen mapAt = WorldToScreenPoint;
            for (int t = 0; t < trains.Count; t++)
            {
                global::TrainManager.Trains.TrainBase train = trains[t];
                // A train is skipped when the minimap would not show its dot or when no label info
                // resolves for it.
                if (!MultiplayerMinimap.WouldShowTrainDot(train)
                    || !MultiplayerMapLabels.TryResolve(train, out MultiplayerMapLabels.LabelInfo info))
                {
                    continue;
                }
                // Trains without a visible label are drawn in AiDot red, whatever colour their
                // label info holds.
                Color128 color = info.ShowLabel ? info.Color : AiDot;
                bool isAi = info.Kind == MapTrainKind.AiTrain;
                bool isDetached = info.Kind == MapTrainKind.Detached;
                // Only trains whose cars DrawTrainCars reports as drawn get a dot; cx and cy are
                // the centre it returns.
                if (!TrainMapRenderer.DrawTrainCars(train, color, mapAt, out double cx, out double cy, isAi, isDetached))
                {
                    continue;
                }
                dots.Add(new PlayerDot
                {
                    X = cx,
                    Y = cy,
                    Color = color,
                    ShowLabel = info.ShowLabel,
                    Name = info.Name,
                    Speed = info.SpeedMetersPerSecond,
                    Ai = isAi,
                    Detached = isDetached,
                    ClientId = info.ClientId,
                });
            }

            // Runs before the empty check, so a change to an empty label set is still reported in
            // test mode.
            NoteDrawn(dots);

            if (dots.Count == 0)
            {
                return;
            }

            double[] boxX = new double[dots.Count];
            double[] boxY = new double[dots.Count];
            double[] boxW = new double[dots.Count];
            double[] boxH = new double[dots.Count];
            double[] padX = new double[dots.Count];
            double[] padY = new double[dots.Count];

            string[][] labelLines = new string[dots.Count][];
            double labelAnchorX = 0.0, labelAnchorY = 0.0;
            for (int i = 0; i < dots.Count; i++)
            {
                // Hidden labels keep a zero width, which the drawing loop below uses to skip them.
                if (!dots[i].ShowLabel)
                {
                    boxW[i] = 0;
                    labelLines[i] = Array.Empty<string>();
                    continue;
                }
                string labelText = PlayerMapOverlayHelpers.FormatLabelText(dots[i].Name, dots[i].Speed, useMph);
                // Splitting on CR and LF with empty entries removed means a CRLF pair gives no
                // blank line.
                labelLines[i] = labelText.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                double lw = 0.0;
                for (int ln = 0; ln < labelLines[i].Length; ln++)
                {
                    lw = Math.Max(lw, font.MeasureString(labelLines[i][ln]).X);
                }
                VectorMapHelpers.ComputeLiveMapLabelPad(1.0, out padX[i], out padY[i]);
                // The box fits the widest line plus padding on both sides. For example, two lines
                // with a widest of 80, a lineH of 14, padX 3 and padY 2 give an 86 by 32 box.
                boxW[i] = lw + padX[i] * 2.0;
                boxH[i] = lineH * labelLines[i].Length + padY[i] * 2.0;
                // The box sits at a fixed offset from the dot. Subtracting the padding puts the
                // text origin at that offset.
                boxX[i] = dots[i].X + PlayerMapOverlayHelpers.LabelOffsetX - padX[i];
                boxY[i] = dots[i].Y + PlayerMapOverlayHelpers.LabelOffsetY - padY[i];
            }

            // All boxes go to NudgeOverlappingBoxes, including zero-width ones for hidden labels,
            // and only the second loop filters those out.
            PlayerMapOverlayHelpers.NudgeOverlappingBoxes(boxX, boxY, boxW, boxH, PlayerMapOverlayHelpers.LabelBoxGapPx);

            for (int i = 0; i < dots.Count; i++)
            {
                if (!dots[i].ShowLabel || boxW[i] <= 0)
                {
                    continue;
                }
                VectorMapHelpers.BoxEdgeFacingPoint(
                    boxX[i],
                    boxY[i],
                    boxW[i],
                    boxH[i],
                    dots[i].X,
                    dots[i].Y,
                    out labelAnchorX,
                    out labelAnchorY);
                // The text takes the dot colour. The frame is the detached ring colour for
                // detached trains, white for AI trains, and the dot colour otherwise.
                DrawLabelBox(
                    font,
                    labelLines[i],
                    boxX[i],
                    boxY[i],
                    boxW[i],
                    boxH[i],
                    padX[i],
                    padY[i],
                    lineH,
                    dots[i].Color,
                    dots[i].Detached ? TrainMapRenderer.DetachedRing
                        : (dots[i].Ai ? AiLabelBorder : dots[i].Color),
                    1.0);
                DrawLeaderLine(dots[i].X, dots[i].Y, labelAnchorX, labelAnchorY, dots[i].Color);
            }
        }

        // in test mode, reports the drawn player labels whenever they change
        private static void NoteDrawn(List<PlayerDot> dots)
        {
            // Outside test mode this returns at once and the cached label string is never updated.
            if (!Program.MultiplayerTestMode)
            {
                return;
            }
            List<string> labelled = new List<string>(dots.Count);
            for (int i = 0; i < dots.Count; i++)
            {
                if (dots[i].ShowLabel)
                {
                    // Each entry reads "id=kind=name", for example "2=player=Alpha" or
                    // "7=ai=Beta".
                    labelled.Add(dots[i].ClientId.ToString(CultureInfo.InvariantCulture) + "=" + (dots[i].Detached ? "detached" : (dots[i].Ai ? "ai" : "player")) + "=" + dots[i].Name);
                }
            }
            // Ordinal sorting makes the key independent of train order; as an example, "12=..."
            // sorts before "2=..." because '1' comes before '2'.
            labelled.Sort(StringComparer.Ordinal);
            string hash = string.Join("|", labelled);
            // A metric is emitted only when the joined key differs from the last one. Unchanged
            // frames emit nothing.
            if (hash == drawnLabels)
            {
                return;
            }
            drawnLabels = hash;
            // The self field is -1 when there is no connection or no connection data.
            MultiplayerTestMetrics.Emit("f9_map_labels", ("count", labelled.Count), ("labels", hash), ("self", Program.Connection?.Data?.ID ?? -1));
        }

        /// <summary>
        /// Returns an empty list when there is no geometry, no sections, no track 0, or track 0 has
        /// no elements. Otherwise it adds one marker per section whose position resolves and whose
        /// marker can be placed.
        /// </summary>
        private List<SignalMarker> CollectSignalMarkers()
        {
            List<SignalMarker> result = new List<SignalMarker>();

            Section[] sections = Program.CurrentRoute?.Sections;
            if (geometry == null || sections == null || sections.Length == 0)
            {
                return result;
            }

            // Every section is positioned on track 0 alone, whatever track its signal is on.
            if (Program.CurrentRoute.Tracks == null || !Program.CurrentRoute.Tracks.ContainsKey(0))
            {
                return result;
            }

            OpenBveApi.Routes.Track track = Program.CurrentRoute.Tracks[0];
            if (track?.Elements == null || track.Elements.Length == 0)
            {
                return result;
            }

            int lastElem = track.Elements.Length - 1;
            // The same zoom-based radius is used here for placement and in DrawSignalCircles for
            // drawing.
            double radius = SignalOverlayHelpers.SignalMarkerRadius(zoom);
            double screenW = Program.Renderer.Screen.Width;
            double screenH = Program.Renderer.Screen.Height;
            // The 12 pixels plus the radius let markers just off screen still count, so their
            // circles and leaders do not pop in at the edge.
            double controlCullPad = 12.0 + radius;
            // The clearance from station boxes scales with zoom with a floor of 2: zoom 0.5 gives
            // 2 and zoom 3 gives 6.
            double labelGap = Math.Max(2.0, 2.0 * zoom);

            // candidate offsets beside the track, alternating sides
            double sideOffset = 6.0;
            // The tried offsets are 6, -6, 10.5, -10.5, 15 and -15, nearest first, switching side
            // each time.
            double[] sideOffsets = { sideOffset, -sideOffset, sideOffset * 1.75, -sideOffset * 1.75, sideOffset * 2.5, -sideOffset * 2.5 };

            double simSeconds = Program.CurrentRoute.SecondsSinceMidnight;

            // Capacity is reserved up to 256 entries, so a route with thousands of sections does
            // not reserve for all of them up front.
            result.Capacity = Math.Min(sections.Length, 256);

            // Every MarkerKindOf call this frame reads the clock's frame state. The finally block
            // makes sure EndFrame runs even if an exception stops the loop.
            SignalLampClock.BeginFrame();
            // These values are passed by ref on each call, so one set of locals is reused for
            // every section.
            double worldX = 0.0, worldY = 0.0, sideX = 0.0, sideY = 0.0;
            try
            {
                for (int i = 0; i < sections.Length; i++)
                {
                    Section section = sections[i];
                    if (section == null)
                    {
                        continue;
                    }

                    // Sections whose track position cannot be resolved to a world point and side
                    // vector are skipped.
                    if (!LiveMapGeometry.TryWorldAndSideAtTrackPosition(
                            track,
                            0,
                            lastElem,
                            section.TrackPosition,
                            ref worldX,
                            ref worldY,
                            ref sideX,
                            ref sideY))
                    {
                        continue;
                    }

                    // The side point is the world position plus the side vector. Once both are
                    // mapped to logical space, they give the direction for the beside-track
                    // offsets.
                    geometry.WorldToLogical(worldX, worldY, out double logicalX, out double logicalY);
                    geometry.WorldToLogical(worldX + sideX, worldY + sideY, out double sideLogicalX, out double sideLogicalY);

                    // The unshifted track point on screen is kept as the leader's start.
                    MapViewportHelpers.MapToScreen(logicalX, logicalY, zoom, panX, panY, out double trackScreenX, out double trackScreenY);
                    if (!TryPlaceSignalMarker(
                            logicalX,
                            logicalY,
                            sideLogicalX,
                            sideLogicalY,
                            sideOffsets,
                            radius,
                            labelGap,
                            controlCullPad,
                            screenW,
                            screenH,
                            out double markerX,
                            out double markerY))
                    {
                        continue;
                    }

                    SignalMarkerKind kind = MarkerKindOf(section, simSeconds);
                    result.Add(new SignalMarker
                    {
                        TrackX = trackScreenX,
                        TrackY = trackScreenY,
                        X = markerX,
                        Y = markerY,
                        Color = ColorForSignalMarker(kind),
                    });
                }
            }
            finally
            {
                SignalLampClock.EndFrame();
            }

            return result;
        }

        /// <summary>
        /// Reads the aspect index the section shows at the given time, gathers occupancy, validity
        /// and failure flags, and passes them all to ClassifyDisplayedSignal.
        /// </summary>
        internal static SignalMarkerKind MarkerKindOf(Section section, double now)
        {
            int displayed = section.DisplayAspectIndex(
                now,
                SignalLampClock.FrameShared,
                SignalLampClock.FrameLocal);
            // An index of int.MinValue is passed on as invalid rather than used to look up an
            // aspect.
            bool invalid = displayed == int.MinValue;
            int number = 0;
            double speed = 0.0;
            // Number and speed stay 0 unless the index falls inside the aspect array. This covers
            // negative indices, null aspects and out-of-range values.
            int aspectCount = section.Aspects != null ? section.Aspects.Length : 0;
            if (displayed >= 0 && displayed < aspectCount)
            {
                number = section.Aspects[displayed].Number;
                speed = section.Aspects[displayed].Speed;
            }

            // Abnormal covers a reset in progress and the three listed FailureEffect codes; any
            // other code counts as normal here.
            bool abnormal = section.ResetInProgress
                || section.FailureEffect == StuckOnPreviousAspect
                || section.FailureEffect == DelayedAspect
                || section.FailureEffect == FalseOccupancy;
            return SignalOverlayHelpers.ClassifyDisplayedSignal(
                section.Invisible,
                !section.IsFree(),
                invalid,
                abnormal,
                displayed,
                number,
                speed,
                aspectCount);
        }

        /// <summary>
        /// Each leader runs from the signal's track point to its marker centre in the station
        /// border colour.
        /// </summary>
        private static void DrawSignalLeaders(List<SignalMarker> markers)
        {
            if (markers == null)
            {
                return;
            }
            for (int i = 0; i < markers.Count; i++)
            {
                SignalMarker el = markers[i];
                DrawLeaderLine(el.TrackX, el.TrackY, el.X, el.Y, StationBorder);
            }
        }

        /// <summary>
        /// Does nothing for a null or empty list.
        /// </summary>
        private void DrawSignalCircles(List<SignalMarker> markers)
        {
            if (markers == null || markers.Count == 0)
            {
                return;
            }
            double radius = SignalOverlayHelpers.SignalMarkerRadius(zoom);
            // Half the zoom, clamped to the range 0.5 to 1.5: zoom 2 gives 1.0 and zoom 4 gives
            // 1.5.
            float borderWidth = (float)Math.Max(0.5, Math.Min(1.5, 0.5 * zoom));
            for (int i = 0; i < markers.Count; i++)
            {
                SignalMarker m = markers[i];
                DrawCircle(m.X, m.Y, radius, m.Color, SignalMarkerBorder, borderWidth);
            }
        }

        // places the marker beside the track, trying each offset until one is on screen and clear of station labels
        private bool TryPlaceSignalMarker(
            double trackMapX,
            double trackMapY,
            double sideMapX,
            double sideMapY,
            double[] sideOffsets,
            double radius,
            double labelGap,
            double cullPad,
            double screenW,
            double screenH,
            out double sx,
            out double sy)
        {
            // When every offset fails, sx and sy keep the last candidate tried and the result is
            // false.
            sx = sy = 0.0;
            if (sideOffsets == null || sideOffsets.Length == 0)
            {
                return false;
            }

            double cX = 0.0, cY = 0.0;
            for (int n = 0; n < sideOffsets.Length; n++)
            {
                SignalOverlayHelpers.OffsetBesideTrackLogical(
                    trackMapX,
                    trackMapY,
                    sideMapX,
                    sideMapY,
                    sideOffsets[n],
                    out cX,
                    out cY);

                // Each candidate is tested in screen space. It must be within the padded screen
                // bounds and must not overlap any of the current frame's station boxes once
                // labelGap is added.
                MapViewportHelpers.MapToScreen(cX, cY, zoom, panX, panY, out sx, out sy);
                if (sx < -cullPad || sy < -cullPad || sx > screenW + cullPad || sy > screenH + cullPad)
                {
                    continue;
                }
                if (SignalOverlayHelpers.CircleOverlapsAnyBox(
                    sx,
                    sy,
                    radius,
                    stationBoxX,
                    stationBoxY,
                    stationBoxW,
                    stationBoxH,
                    stationBoxCount,
                    labelGap))
                {
                    continue;
                }
                return true;
            }
            // False means the signal gets no marker this frame.
            return false;
        }

        /// <summary>
        /// Per-frame record built for each drawn train. It carries what the label layout, label
        /// drawing and test-mode report need.
        /// </summary>
        private struct PlayerDot
        {
            internal double X;
            internal double Y;
            internal double Speed;
            internal Color128 Color;
            internal bool ShowLabel;
            internal string Name;
            internal bool Ai;
            internal bool Detached;
            internal int ClientId;
        }

        /// <summary>
        /// TrackX and TrackY are the signal's on-track screen point, and X and Y the placed marker
        /// centre; the leader joins the two.
        /// </summary>
        private struct SignalMarker
        {
            internal double TrackX;
            internal double TrackY;
            internal double X;
            internal double Y;
            internal Color128 Color;
        }

        /// <summary>
        /// Every kind not listed, including any added later, is drawn in the near-black marker
        /// colour.
        /// </summary>
        private static Color128 ColorForSignalMarker(SignalMarkerKind kind)
        {
            switch (kind)
            {
                case SignalMarkerKind.Green:
                    return SignalMarkerGreen;
                case SignalMarkerKind.Yellow:
                    return SignalMarkerYellow;
                case SignalMarkerKind.Red:
                    return SignalMarkerRed;
                case SignalMarkerKind.Off:
                    return SignalMarkerOff;
                default:
                    return SignalMarkerBlack;
            }
        }
        /// <summary>
        /// Needs both route sections and a player train. It looks up the nearest sections ahead of
        /// and behind the player's front car and shows their indices and positions.
        /// </summary>
        private static void DrawSignals()
        {
            if (Program.CurrentRoute?.Sections == null || global::TrainManager.TrainManagerBase.PlayerTrain == null)
            {
                return;
            }

            double frontPos = global::TrainManager.TrainManagerBase.PlayerTrain.FrontCarTrackPosition;
            Section next = Program.CurrentRoute.NextSection(frontPos);
            Section prev = Program.CurrentRoute.PreviousSection(frontPos);
            // Sections that do not exist, or are not found in the route's array, are passed as
            // null.
            string[] lines = SignalOverlayHelpers.FormatSignalPanelLines(
                IndexOfSection(next),
                next?.TrackPosition,
                IndexOfSection(prev),
                prev?.TrackPosition);

            LibRender2.Text.OpenGlFont font = Program.Renderer.Fonts.SmallFont;
            double lineH = font.MeasureString("Ag").Y;
            double maxW = 0;
            for (int i = 0; i < lines.Length; i++)
            {
                maxW = Math.Max(maxW, font.MeasureString(lines[i]).X);
            }

            // The panel fits the widest line with 6 pixels of padding on each side and sits 12
            // pixels from the top and right edges. For example, a widest line of 120 and 3 lines
            // of 14 give a 132 by 54 box at x = width - 144.
            double boxW = maxW + 12.0;
            double boxH = lineH * lines.Length + 12.0;
            double x = Program.Renderer.Screen.Width - boxW - 12.0;
            double y = 12.0;

            Program.Renderer.Rectangle.Draw(null, new Vector2(x, y), new Vector2(boxW, boxH), SignalBackdrop);
            for (int i = 0; i < lines.Length; i++)
            {
                Program.Renderer.OpenGlString.Draw(font, lines[i], new Vector2(x + 6, y + 6 + i * lineH), TextAlignment.TopLeft, Color128.White, true);
            }
        }

        /// <summary>
        /// Searches by reference, so only the exact instance from the route's array matches.
        /// Anything else returns null.
        /// </summary>
        private static int? IndexOfSection(Section section)
        {
            if (section == null || Program.CurrentRoute?.Sections == null)
            {
                return null;
            }
            Section[] sections = Program.CurrentRoute.Sections;
            for (int i = 0; i < sections.Length; i++)
            {
                if (ReferenceEquals(sections[i], section))
                {
                    return i;
                }
            }
            return null;
        }

        /// <summary>
        /// The radius is floored at 0.5. The forwards-compatible path draws two nested squares, and
        /// the immediate path draws a filled fan with a line-loop outline.
        /// </summary>
        private static void DrawCircle(
            double cx,
            double cy,
            double radius,
            Color128 fill,
            Color128 border,
            float borderWidth = 1.0f)
        {
            // keep a minimum size so the dot stays visible when zoomed out
            if (radius < 0.5)
            {
                radius = 0.5;
            }

            if (Interface.CurrentOptions.ForceForwardsCompatibleContext)
            {
                // without immediate mode, draw an outer square in the border colour and an inner square in the fill colour
                double ringOut = Math.Max(1.0, (double)borderWidth);
                // The outer square extends the radius by the border width, with at least 1 pixel,
                // so the border shows on every side.
                double outerR = radius + ringOut;
                Program.Renderer.Rectangle.Draw(
                    null,
                    new Vector2(cx - outerR, cy - outerR),
                    new Vector2(outerR * 2.0, outerR * 2.0),
                    border);
                Program.Renderer.Rectangle.Draw(
                    null,
                    new Vector2(cx - radius, cy - radius),
                    new Vector2(radius * 2.0, radius * 2.0),
                    fill);
                return;
            }

            // The segment count grows with radius but is at least 20: radius 4 gives 20 and radius
            // 10 gives 40.
            int segments = Math.Max(20, (int)(radius * 4.0));
            WithOrtho(() =>
            {
                GL.Disable(EnableCap.Texture2D);
                GL.Color4(fill.R, fill.G, fill.B, fill.A);
                GL.Begin(PrimitiveType.TriangleFan);
                GL.Vertex2(cx, cy);
                // The loop runs to segments inclusive, so the fan repeats its first rim vertex and
                // closes the disc.
                for (int i = 0; i <= segments; i++)
                {
                    double angle = i * (2.0 * Math.PI / segments);
                    GL.Vertex2(cx + Math.Cos(angle) * radius, cy + Math.Sin(angle) * radius);
                }
                GL.End();
                GL.LineWidth(Math.Max(1.0f, borderWidth));
                GL.Color4(border.R, border.G, border.B, border.A);
                GL.Begin(PrimitiveType.LineLoop);
                // The line loop stops one short because LineLoop joins the last vertex back to the
                // first by itself.
                for (int i = 0; i < segments; i++)
                {
                    double angle = i * (2.0 * Math.PI / segments);
                    GL.Vertex2(cx + Math.Cos(angle) * radius, cy + Math.Sin(angle) * radius);
                }
                GL.End();
                // Line width is reset to 1 so later GL lines are not drawn thick.
                GL.LineWidth(1.0f);
            });
        }

        /// <summary>
        /// Draws nothing with fewer than two points or when the forwards-compatible context option
        /// is set, because it relies on immediate-mode GL.
        /// </summary>
        private static void DrawLineStrip(List<double> xs, List<double> ys, Color128 colour, float width)
        {
            if (xs.Count < 2 || Interface.CurrentOptions.ForceForwardsCompatibleContext)
            {
                return;
            }

            WithOrtho(() =>
            {
                GL.LineWidth(width);
                GL.Color4(colour.R, colour.G, colour.B, colour.A);
                GL.Begin(PrimitiveType.LineStrip);
                for (int i = 0; i < xs.Count; i++)
                {
                    GL.Vertex2(xs[i], ys[i]);
                }
                GL.End();
                GL.LineWidth(1.0f);
            });
        }

        /// <summary>
        /// Loads the renderer's current projection and view matrices into the fixed-function
        /// stacks, runs the draw callback with shaders and 2D texturing off, then pops both stacks.
        /// </summary>
        private static unsafe void WithOrtho(Action draw)
        {
            LibRender2.BaseRenderer r = Program.Renderer;
            GL.MatrixMode(MatrixMode.Projection);
            GL.PushMatrix();
            // Fixed pins the matrix's first element so LoadMatrix can read all 16 doubles from
            // that address.
            fixed (double* proj = &r.CurrentProjectionMatrix.Row0.X)
            {
                GL.LoadMatrix(proj);
            }

            GL.MatrixMode(MatrixMode.Modelview);
            GL.PushMatrix();
            fixed (double* view = &r.CurrentViewMatrix.Row0.X)
            {
                GL.LoadMatrix(view);
            }

            // Program 0 selects the fixed-function pipeline, which the immediate-mode calls in the
            // callbacks need.
            GL.UseProgram(0);
            GL.Disable(EnableCap.Texture2D);
            draw();
            // The stacks are popped in the reverse order of pushing. Matrix mode is left on
            // Projection afterwards.
            GL.PopMatrix();
            GL.MatrixMode(MatrixMode.Projection);
            GL.PopMatrix();
        }

        /// <summary>
        /// Draws an antialiased one pixel line (Xiaolin Wu) from the dot to the label anchor.
        /// </summary>
        private static void DrawLeaderLine(double x0, double y0, double x1, double y1, Color128 color)
        {
            double shiftX = x1 - x0;
            double shiftY = y1 - y0;
            // Lines shorter than one pixel draw nothing.
            if (shiftX * shiftX + shiftY * shiftY < 1.0)
            {
                return;
            }

            // Steep lines have their coordinates swapped so the loop always steps along x. The
            // plot routine swaps them back.
            bool steep = Math.Abs(shiftY) > Math.Abs(shiftX);
            if (steep)
            {
                double t = x0;
                x0 = y0;
                y0 = t;
                t = x1;
                x1 = y1;
                y1 = t;
            }

            // The endpoints are ordered so x rises from the first to the second.
            if (x0 > x1)
            {
                double t = x0;
                x0 = x1;
                x1 = t;
                t = y0;
                y0 = y1;
                y1 = t;
            }

            shiftX = x1 - x0;
            shiftY = y1 - y0;
            // The slope is 1.0 when the reordered x span is exactly zero, so the division is never
            // by zero.
            double slope = shiftX == 0.0 ? 1.0 : shiftY / shiftX;

            // Each pixel is a 1x1 rectangle with its alpha scaled by the coverage. Coverage of
            // 0.02 or less is skipped.
            Action<double, double, float> plot = (px, py, brightness) =>
            {
                if (brightness <= 0.02f)
                {
                    return;
                }
                Color128 shade = new Color128(color.R, color.G, color.B, color.A * brightness);
                if (steep)
                {
                    Program.Renderer.Rectangle.Draw(null, new Vector2(py, px), Vector2.One, shade);
                }
                else
                {
                    Program.Renderer.Rectangle.Draw(null, new Vector2(px, py), Vector2.One, shade);
                }
            };

            // For a line from (1.2,5) to (4.8,5), the slope is 0. The first end rounds to x 1 with
            // endGap0 = 1 - 0.7 = 0.3, so pixel (1,5) gets 0.3 and pixel (1,6) gets 0, which is
            // skipped.
            double endX0 = Math.Round(x0);
            double endY0 = y0 + slope * (endX0 - x0);
            double endGap0 = 1.0 - (x0 + 0.5 - Math.Floor(x0 + 0.5));
            int xPixel0 = (int)endX0;
            int yPixel0 = (int)Math.Floor(endY0);
            double frac0 = endY0 - Math.Floor(endY0);
            plot(xPixel0, yPixel0, (float)((1.0 - frac0) * endGap0));
            plot(xPixel0, yPixel0 + 1, (float)(frac0 * endGap0));
            double intery = endY0 + slope;

            // In the same example, the second end rounds to x 5 with endGap1 = 5.3 - 5 = 0.3, so
            // pixel (5,5) gets 0.3.
            double endX1 = Math.Round(x1);
            double endY1 = y1 + slope * (endX1 - x1);
            double endGap1 = x1 + 0.5 - Math.Floor(x1 + 0.5);
            int xPixel1 = (int)endX1;
            double frac1 = endY1 - Math.Floor(endY1);
            plot(xPixel1, (int)Math.Floor(endY1), (float)((1.0 - frac1) * endGap1));
            plot(xPixel1, (int)Math.Floor(endY1) + 1, (float)(frac1 * endGap1));

            // The loop covers only the pixels strictly between the two ends; in the example, x 2
            // to 4 at y 5 get full brightness. Each step splits the coverage between the two rows
            // around intery.
            for (int x = xPixel0 + 1; x < xPixel1; x++)
            {
                frac0 = intery - Math.Floor(intery);
                plot(x, Math.Floor(intery), (float)(1.0 - frac0));
                plot(x, Math.Floor(intery) + 1.0, (float)frac0);
                intery += slope;
            }
        }

        /// <summary>
        /// Callback given to the train renderer. It maps a world pair to logical map space through
        /// the geometry, then to the screen through the current zoom and pan.
        /// </summary>
        private void WorldToScreenPoint(double wx, double wz, out double sx, out double sy)
        {
            geometry.WorldToLogical(wx, wz, out double logicalX, out double logicalY);
            MapViewportHelpers.MapToScreen(logicalX, logicalY, zoom, panX, panY, out sx, out sy);
        }
    }
}
