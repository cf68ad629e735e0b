using System;
using System.Globalization;

namespace Multiplayer.Overlay
{
	/// <summary>
	/// Text and match math for the signal overlay. Pure and OpenGL-free so the self-test
	/// pins ids, distances and the nearest ahead/behind pick without an OpenGL context.
	/// </summary>
	public static class SignalOverlayHelpers
	{
		public const string MissingSignalNumber = "—";

		public const double SignalMarkerSideOffsetLogical = 6.0;
		public const double SignalMarkerBaseRadiusPx = 1.5;

		/// <summary>
		/// Signal markers stay small so they are not confused with the red/green track
		/// lines or mistaken for checkboxes.
		/// </summary>
		public static double SignalMarkerRadius(double zoom)
		{
			if (zoom < 0.0) zoom = 0.0;
			// The 0.75 px floor keeps the marker visible when zoomed far out. Example: zoom 4
			// gives 6 px, and zoom 0.4 gives 0.75.
			return Math.Max(0.75, SignalMarkerBaseRadiusPx * zoom);
		}

		public static void OffsetBesideTrackLogical(
			double trackMapX,
			double trackMapY,
			double sideSampleMapX,
			double sideSampleMapY,
			double offsetLogical,
			out double mapX,
			out double mapY)
		{
			double dx = sideSampleMapX - trackMapX;
			double dy = sideSampleMapY - trackMapY;
			double len = Math.Sqrt(dx * dx + dy * dy);
			// When the side sample sits on the track point there is no direction to follow, so the
			// offset goes along +x.
			if (len < 1e-9)
			{
				mapX = trackMapX + offsetLogical;
				mapY = trackMapY;
				return;
			}
			mapX = trackMapX + (dx / len) * offsetLogical;
			mapY = trackMapY + (dy / len) * offsetLogical;
		}

		public static bool CircleOverlapsBox(
			double cx,
			double cy,
			double radius,
			double boxX,
			double boxY,
			double boxW,
			double boxH,
			double gap)
		{
			if (radius < 0.0) radius = 0.0;
			if (gap < 0.0) gap = 0.0;
			if (boxW <= 0.0 || boxH <= 0.0) return false;
			double left = boxX - gap;
			double top = boxY - gap;
			double right = boxX + boxW + gap;
			double bottom = boxY + boxH + gap;
			// The centre is clamped into the gap-expanded box to find the nearest point. A centre
			// inside the box has distance 0 and overlaps for any positive radius. A radius of 0
			// never overlaps, and strict < means touching does not count.
			double nx = cx < left ? left : (cx > right ? right : cx);
			double ny = cy < top ? top : (cy > bottom ? bottom : cy);
			double dx = cx - nx;
			double dy = cy - ny;
			return dx * dx + dy * dy < radius * radius;
		}

		public static bool CircleOverlapsAnyBox(
			double cx,
			double cy,
			double radius,
			double[] boxX,
			double[] boxY,
			double[] boxW,
			double[] boxH,
			int boxCount,
			double gap)
		{
			if (boxX == null || boxY == null || boxW == null || boxH == null || boxCount <= 0)
				return false;
			// Only as many boxes as the shortest array holds are checked.
			int n = boxCount;
			if (boxX.Length < n) n = boxX.Length;
			if (boxY.Length < n) n = boxY.Length;
			if (boxW.Length < n) n = boxW.Length;
			if (boxH.Length < n) n = boxH.Length;
			for (int i = 0; i < n; i++)
			{
				if (CircleOverlapsBox(cx, cy, radius, boxX[i], boxY[i], boxW[i], boxH[i], gap))
					return true;
			}
			return false;
		}

		// The marker colour decision: invisible, no aspects or an out-of-range aspect index is
		// Black; occupied, a zero aspect number or a non-positive speed is Red; an aspect below
		// the last with a finite speed is Yellow; everything else Green.
		public static SignalMarkerKind ClassifySignalMarker(
			bool invisible,
			bool occupied,
			int currentAspectIndex,
			int aspectNumber,
			double aspectSpeed,
			int aspectCount)
		{
			// The order matters. The Black checks come before Red, and Red comes before Yellow.
			// Only a non-last aspect with a finite speed is Yellow, so a valid last aspect that
			// passes the Red checks is always Green.
			if (invisible || aspectCount <= 0 || currentAspectIndex < 0 || currentAspectIndex >= aspectCount)
				return SignalMarkerKind.Black;
			if (occupied || aspectNumber == 0 || aspectSpeed <= 0.0)
				return SignalMarkerKind.Red;
			if ((currentAspectIndex < aspectCount - 1) && !double.IsPositiveInfinity(aspectSpeed))
				return SignalMarkerKind.Yellow;
			return SignalMarkerKind.Green;
		}

		public static SignalMarkerKind ClassifyDisplayedSignal(
			bool invisible,
			bool occupied,
			bool dark,
			bool lampDisagreesWithBlock,
			int displayedAspectIndex,
			int aspectNumber,
			double aspectSpeed,
			int aspectCount)
		{
			if (invisible)
				return SignalMarkerKind.Black;
			// A commanded DARK signal is off regardless of block occupancy or the lamp state under it.
			if (dark)
				return SignalMarkerKind.Off;
			return ClassifySignalMarker(
				false,
				occupied && !lampDisagreesWithBlock,
				displayedAspectIndex,
				aspectNumber,
				aspectSpeed,
				aspectCount);
		}

		public static string FormatSignalId(int? sectionIndex)
		{
			// A missing or negative index reads as the no-section dash.
			if (sectionIndex == null || sectionIndex.Value < 0)
				return MissingSignalNumber;
			return sectionIndex.Value.ToString(CultureInfo.InvariantCulture);
		}

		public static string FormatSignalPosition(double? trackPositionMeters)
		{
			if (trackPositionMeters == null)
				return MissingSignalNumber;
			// Math.Round rounds midpoints to even: 12.5 gives "12" and 13.5 gives "14".
			return ((int)Math.Round(trackPositionMeters.Value)).ToString(CultureInfo.InvariantCulture);
		}

		public static string FormatSignalNumber(double? trackPositionMeters)
		{
			return FormatSignalPosition(trackPositionMeters);
		}

		public static void ResolveAdjacentSignalPositions(
			double[] sectionTrackPositions,
			double trackPosition,
			out double? nextTrackPosition,
			out double? previousTrackPosition)
		{
			ResolveAdjacentSignals(
				sectionTrackPositions,
				trackPosition,
				out _,
				out nextTrackPosition,
				out _,
				out previousTrackPosition);
		}

		/// <summary>
		/// Like <see cref="ResolveAdjacentSignalPositions"/> but also returns the section indices.
		/// </summary>
		public static void ResolveAdjacentSignals(
			double[] sectionTrackPositions,
			double trackPosition,
			out int? nextSectionIndex,
			out double? nextTrackPosition,
			out int? previousSectionIndex,
			out double? previousTrackPosition)
		{
			nextSectionIndex = null;
			nextTrackPosition = null;
			previousSectionIndex = null;
			previousTrackPosition = null;
			if (sectionTrackPositions == null || sectionTrackPositions.Length == 0)
				return;

			// A signal exactly at trackPosition counts as passed.
			for (int i = 0; i < sectionTrackPositions.Length; i++)
			{
				// The negated test also stops the scan on NaN.
				if (!(sectionTrackPositions[i] <= trackPosition)) break;
				previousSectionIndex = i;
				previousTrackPosition = sectionTrackPositions[i];
			}

			// A next signal needs a signal at or behind the train before it. Index 0 is never
			// next, so a train ahead of every signal, or on a single-signal list, gets no next.
			if (sectionTrackPositions.Length < 2) return;
			for (int i = 1; i < sectionTrackPositions.Length; i++)
			{
				if (sectionTrackPositions[i] > trackPosition
					&& sectionTrackPositions[i - 1] <= trackPosition)
				{
					nextSectionIndex = i;
					nextTrackPosition = sectionTrackPositions[i];
					break;
				}
			}
		}

		/// <summary>
		/// This overlay's panel lines: signal ids and positions. Pure so the
		/// self-test pins the four-line wording.
		/// </summary>
		public static string[] FormatSignalPanelLines(
			int? nextSectionIndex,
			double? nextTrackPosition,
			int? previousSectionIndex,
			double? previousTrackPosition)
		{
			return new string[]
			{
				"Next Upcoming Signal ID: " + FormatSignalId(nextSectionIndex),
				"Next Upcoming Signal Position: " + FormatSignalPosition(nextTrackPosition),
				"Previous Signal ID: " + FormatSignalId(previousSectionIndex),
				"Previous Signal Position: " + FormatSignalPosition(previousTrackPosition)
			};
		}
	}
}
