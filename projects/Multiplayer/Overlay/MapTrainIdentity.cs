using System;
using System.Collections.Generic;
using System.Globalization;
using OpenBveApi.Math;
using Multiplayer.Data;

namespace Multiplayer.Overlay
{
	/// <summary>The map's train chrome in one place: what each train IS and how it reads.</summary>
	public static class MapTrainIdentity
	{
		public const string AiBadge = "AI";
		public const string Separator = " \u00b7 ";
		public const string AiDrivingNote = " (AI driving)";
		public const string LeftNote = " (left)";
		public const string DetachedBadge = "Detached";
		public const string PlayersHeading = "Players";
		public const string NoPlayerHeading = "Trains with no player";

		/// <summary>
		/// An engaged separation hold adds a literal badge to the label.
		/// </summary>
		public static string WithSeparation(string label, SeparationHoldState state)
		{
			switch (state)
			{
				case SeparationHoldState.Braking:
					return label + Separator + "EMG ACTIVE";
				case SeparationHoldState.Stopped:
					return label + Separator + "EMG held";
				default:
					return label;
			}
		}

		/// <summary>
		/// The order of these checks decides the kind. A detached train wins unless its held state
		/// is Disposed, and a disposed detached train falls through to the later checks. A
		/// synthetic user name or a Kept held state means AI. Any held history, past or present,
		/// means LeftBehind. Only what is left is a Player.
		/// </summary>
		public static MapTrainKind KindOf(
			string userName, bool everHeld, HeldTrainState? heldState, bool detached = false)
		{
			if (detached && heldState != HeldTrainState.Disposed) return MapTrainKind.Detached;
			if (PlayerName.IsSynthetic(userName) || heldState == HeldTrainState.Kept)
				return MapTrainKind.AiTrain;
			if (everHeld || heldState.HasValue) return MapTrainKind.LeftBehind;
			return MapTrainKind.Player;
		}

		/// <summary>
		/// The train's map label: detached consists with their badge, AI trains as "AI · name",
		/// left-behind trains with "(left)", players by their operator key.
		/// </summary>
		public static string Label(
			MapTrainKind kind, string userName, string displayName,
			string runId, string callSign, bool aiDriving, int clientId,
			string parentName = null,
			DetachedConsistStatus detachedStatus = DetachedConsistStatus.None)
		{
			switch (kind)
			{
				case MapTrainKind.Detached:
				{
					string name = Trimmed(displayName);
					var label = new System.Text.StringBuilder(DetachedBadge);
					label.Append(Separator).Append(name.Length > 0
						? name : HeldTrainDisplayName.ForDetachedConsist(clientId));
					string parent = Trimmed(parentName);
					if (parent.Length > 0) label.Append(Separator).Append("from ").Append(parent);
					// Unassigned never adds a suffix. Any other status adds whatever StatusText
					// returns, and an empty result adds nothing.
					if (detachedStatus != DetachedConsistStatus.Unassigned) {
						string suffix = DetachedConsists.StatusText(detachedStatus);
						if (suffix.Length > 0) label.Append(Separator).Append(suffix);
					}
					return label.ToString();
				}
				case MapTrainKind.AiTrain:
				{
					var label = new System.Text.StringBuilder(AiBadge);
					label.Append(Separator).Append(AiName(displayName, userName, clientId));
					string run = Trimmed(runId), card = Trimmed(callSign);
					if (run.Length > 0) label.Append(Separator).Append("Run ").Append(run);
					if (card.Length > 0) label.Append(Separator).Append(card);
					return label.ToString();
				}
				case MapTrainKind.LeftBehind:
					return OperatorName.Shown(userName, displayName, clientId) + LeftNote;
				default:
					return OperatorName.Key(userName, clientId)
						+ (aiDriving ? AiDrivingNote : string.Empty);
			}
		}

		/// <summary>
		/// The display name with its "AI:" prefix stripped; the operator key when nothing is left.
		/// </summary>
		public static string AiName(string displayName, string userName, int clientId)
		{
			string name = Trimmed(displayName);
			// TrimEnd leaves "AI:", so the match does not need a space after the colon. The match
			// ignores case, so "ai:  Ghost" reads "Ghost", and a bare "AI:" falls back to the
			// operator key.
			string marker = "AI: ".TrimEnd();
			if (name.StartsWith(marker, StringComparison.OrdinalIgnoreCase))
				name = name.Substring(marker.Length).Trim();
			return name.Length > 0 ? name : OperatorName.Key(userName, clientId);
		}

		public static string Heading(string title, int count)
		{
			// Example: ("Players", 3) gives "Players (3)". The count is written in invariant
			// culture so its digits never change with the locale.
			return title + " (" + count.ToString(CultureInfo.InvariantCulture) + ")";
		}

		private static string Trimmed(string text)
		{
			// Null and whitespace both collapse to empty, so callers only need to test Length.
			return string.IsNullOrWhiteSpace(text) ? string.Empty : text.Trim();
		}
	}

	/// <summary>
	/// Map/HUD zoom and pan math only — free of <see cref="RouteMapCanvas"/> and OpenGL.
	/// </summary>
	/// <remarks>
	/// Screen space is map space scaled by <c>zoom</c> plus the pan translate. Zooming keeps the map
	/// point under the cursor fixed; panning clamps so the view never drifts off the tile.
	/// </remarks>
	public static class MapViewportHelpers
	{
		public const double MinZoom = 1.0;
		public const double MaxZoom = 12.0;
		public const double ZoomStepIn = 1.25;
		/// <summary>
		/// This is the reciprocal of ZoomStepIn, so one step out undoes one step in, up to
		/// floating-point rounding.
		/// </summary>
		public const double ZoomStepOut = 1.0 / 1.25;

		public static double ClampZoom(double zoom)
		{
			if (zoom < MinZoom) return MinZoom;
			if (zoom > MaxZoom) return MaxZoom;
			return zoom;
		}

		/// <summary>
		/// Maps a map-space coordinate to screen space under the given viewport.
		/// </summary>
		public static void MapToScreen(double mapX, double mapY, double zoom, double panX, double panY, out double screenX, out double screenY)
		{
			screenX = mapX * zoom + panX;
			screenY = mapY * zoom + panY;
		}

		/// <summary>
		/// Inverse of <see cref="MapToScreen"/>.
		/// </summary>
		public static void ScreenToMap(double screenX, double screenY, double zoom, double panX, double panY, out double mapX, out double mapY)
		{
			// A non-positive zoom has no inverse, so the map origin is returned instead of
			// dividing by zero.
			if (zoom <= 0)
			{
				mapX = 0;
				mapY = 0;
				return;
			}
			mapX = (screenX - panX) / zoom;
			mapY = (screenY - panY) / zoom;
		}

		/// <summary>
		/// Zooms by <paramref name="factor"/> while keeping the map point under
		/// (<paramref name="focusScreenX"/>, <paramref name="focusScreenY"/>) fixed on screen, then
		/// clamps pan so the view stays on the tile.
		/// </summary>
		public static void ZoomAt(
			ref double zoom, ref double panX, ref double panY,
			double focusScreenX, double focusScreenY,
			double factor,
			double mapWidth, double mapHeight,
			double viewWidth, double viewHeight)
		{
			if (factor <= 0) return;
			double mapFocusX, mapFocusY;
			ScreenToMap(focusScreenX, focusScreenY, zoom, panX, panY, out mapFocusX, out mapFocusY);
			// Zoom is clamped before the pan is rebuilt, so the pan matches the zoom actually
			// applied. At MaxZoom a further zoom-in leaves zoom unchanged and only re-clamps the
			// pan.
			zoom = ClampZoom(zoom * factor);
			// Invert MapToScreen at the new zoom so the focus point stays put.
			panX = focusScreenX - mapFocusX * zoom;
			panY = focusScreenY - mapFocusY * zoom;
			ClampPan(
				ref panX, ref panY, zoom,
				mapWidth, mapHeight,
				viewWidth, viewHeight);
		}

		/// <summary>
		/// Keeps the tile inside the view when it's larger than the view (at that axis);
		/// otherwise pins that axis's pan at zero.
		/// </summary>
		public static void ClampPan(
			ref double panX, ref double panY, double zoom,
			double mapWidth, double mapHeight,
			double viewWidth, double viewHeight)
		{
			double contentW = mapWidth * zoom;
			double contentH = mapHeight * zoom;
			// Content no larger than the view is pinned to the top-left, not centred.
			if (contentW <= viewWidth) panX = 0;
			else
			{
				// Example: map 400 at zoom 2 gives content 800. In a view of 500, pan stays within
				// [-300, 0], so no gap opens at either edge.
				double min = viewWidth - contentW;
				if (panX < min) panX = min;
				if (panX > 0) panX = 0;
			}
			if (contentH <= viewHeight) panY = 0;
			else
			{
				double min = viewHeight - contentH;
				if (panY < min) panY = min;
				if (panY > 0) panY = 0;
			}
		}
	}

	/// <summary>
	/// Remote-player rendering colours and label text. No OpenGL/plugin dependencies.
	/// </summary>
	public static class PlayerMapOverlayHelpers
	{
		public const double LabelOffsetX = 28.0;
		public const double LabelOffsetY = -18.0;
		public const double LabelBoxGapPx = 0.0;

		// Palette index for <paramref name="clientId"/>: the id mod the palette size, with the
		// modulo fixed up to stay non-negative for a negative id. What each client's default
		// colour derives via ColorForClient.
		public static int ColorIndexForClient(int clientId)
		{
			// Example with 8 colours: C# gives -3 % 8 = -3, which the next line shifts to 5.
			int n = ClientColorPalette.Length;
			if (n <= 0) return 0;
			int idx = clientId % n;
			return idx < 0 ? idx + n : idx;
		}

		// Chosen colour overrides, packed 0xRRGGBB; 0 clears the override.
		public static void SetChosenColor(int clientId, uint packed)
		{
			// Every access to ChosenColors in this class takes this lock.
			lock (ChosenColors)
			{
				// Because 0 means clear, pure black (0x000000) can never be chosen.
				if (packed == 0u)
				{
					ChosenColors.Remove(clientId);
					return;
				}
				// Only the low 24 bits are read, and alpha is always opaque. Example: 0xFF8000
				// becomes (1, about 0.502, 0, 1).
				ChosenColors[clientId] = new OpenBveApi.Colors.Color128(
					((packed >> 16) & 0xFFu) / 255f,
					((packed >> 8) & 0xFFu) / 255f,
					(packed & 0xFFu) / 255f,
					1f);
			}
		}

		public static void ClearChosenColors()
		{
			lock (ChosenColors)
			{
				ChosenColors.Clear();
			}
		}

		public static OpenBveApi.Colors.Color128 ColorForClient(int clientId)
		{
			lock (ChosenColors)
			{
				OpenBveApi.Colors.Color128 colour;
				if (ChosenColors.TryGetValue(clientId, out colour))
					return colour;
			}
			// The palette is a static readonly array and is read outside the lock.
			return ClientColorPalette[ColorIndexForClient(clientId)];
		}

		public static string FormatSpeed(double speedMetersPerSecond, bool useMph)
		{
			// Example: 10 m/s reads "22.4 mph" or "36.0 km/h".
			const double mphFactor = 2.2369362920544;   // 3600 / 1609.344 m/s → mph
			const double kmphFactor = 3.6;              // m/s → km/h

			// The sign is dropped, so running in reverse still shows a positive speed.
			double magnitude = Math.Abs(speedMetersPerSecond);
			if (useMph)
				return (magnitude * mphFactor).ToString("0.0", CultureInfo.InvariantCulture) + " mph";
			return (magnitude * kmphFactor).ToString("0.0", CultureInfo.InvariantCulture) + " km/h";
		}

		public static string FormatLabelText(string name, double speedMetersPerSecond, bool useMph)
		{
			// A null or empty name reads as "Player".
			return (string.IsNullOrEmpty(name) ? "Player" : name)
				+ ", " + FormatSpeed(speedMetersPerSecond, useMph);
		}

		/// <summary>
		/// Moves each later label box up until it clears every earlier, overlapping box.
		/// </summary>
		public static void NudgeOverlappingBoxes(
			double[] boxX, double[] boxY, double[] boxW, double[] boxH, double gap)
		{
			if (boxX == null || boxY == null || boxW == null || boxH == null) return;
			int n = boxX.Length;
			if (boxY.Length != n || boxW.Length != n || boxH.Length != n) return;
			// Box 0 never moves. Earlier boxes take priority, and each box is settled before the
			// next one is checked.
			for (int j = 1; j < n; j++)
			{
				// An unmeasured (empty/not-visible) later box has nothing that can collide.
				if (boxW[j] <= 0 || boxH[j] <= 0) continue;
				// Moving up can push a box into another earlier box, so clearance is recomputed.
				// The 48-pass cap bounds the work, and a box can still overlap once the cap is
				// reached.
				for (int pass = 0; pass < 48; pass++)
				{
					double need = UpwardClearanceNeeded(j, boxX, boxY, boxW, boxH, gap);
					if (need <= 0) break;
					boxY[j] -= need;
				}
			}
		}

		// How far box `index` must move UP so its bottom edge clears EVERY earlier, overlapping
		// box's TOP edge. 0 when it already clears them all.
		private static double UpwardClearanceNeeded(
			int index, double[] boxX, double[] boxY, double[] boxW, double[] boxH, double gap)
		{
			double need = 0;
			for (int i = 0; i < index; i++)
			{
				if (boxW[i] <= 0 || boxH[i] <= 0) continue;
				if (!BoxesOverlap(boxX[index], boxY[index], boxW[index], boxH[index],
					boxX[i], boxY[i], boxW[i], boxH[i], gap)) continue;
				double overlapTop = boxY[i];
				double bottom = boxY[index] + boxH[index];
				// Example: bottom 120, earlier top 100 and gap 2 give a move of 22. The new bottom
				// plus the gap then equals the top exactly, which BoxesOverlap no longer counts as
				// overlap.
				double cand = bottom + gap - overlapTop;
				if (cand > need) need = cand;
			}
			return need;
		}

		// AABB overlap with a clearance gap added to both boxes' sizes.
		public static bool BoxesOverlap(
			double ax, double ay, double aw, double ah,
			double bx, double by, double bw, double bh, double gap)
		{
			// The comparisons are strict, so boxes exactly one gap apart do not overlap.
			return ax < bx + bw + gap
				&& ax + aw + gap > bx
				&& ay < by + bh + gap
				&& ay + ah + gap > by;
		}

		public static readonly OpenBveApi.Colors.Color128[] ClientColorPalette = new[]
		{
			new OpenBveApi.Colors.Color128(0.20f, 0.85f, 0.35f, 1f), // green
			new OpenBveApi.Colors.Color128(0.95f, 0.35f, 0.30f, 1f), // red
			new OpenBveApi.Colors.Color128(0.25f, 0.55f, 1.00f, 1f), // blue
			new OpenBveApi.Colors.Color128(1.00f, 0.80f, 0.20f, 1f), // amber
			new OpenBveApi.Colors.Color128(0.85f, 0.35f, 0.95f, 1f), // magenta
			new OpenBveApi.Colors.Color128(0.20f, 0.90f, 0.90f, 1f), // cyan
			new OpenBveApi.Colors.Color128(1.00f, 0.55f, 0.15f, 1f), // orange
			new OpenBveApi.Colors.Color128(0.70f, 0.85f, 0.30f, 1f), // lime
		};

		private static readonly Dictionary<int, OpenBveApi.Colors.Color128> ChosenColors =
			new Dictionary<int, OpenBveApi.Colors.Color128>();

	}
}
