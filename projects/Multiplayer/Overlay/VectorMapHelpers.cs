/*
 * Converts route world coordinates into map pixels and lays out the overlay's shapes and station
 * labels. WorldToMap scales X and Z into the map, with larger Z drawn higher up. The segment
 * helpers lengthen short segments to a minimum, and OrientedRectCorners turns a segment into a
 * four-corner band. The label helpers pick a corner for a station name, place its box beside the
 * dot, keep a horizontal gap for the leader line and clamp the box into a rectangle. No method
 * keeps state; results come back through out and ref parameters.
 */
using System;

namespace Multiplayer.Overlay
{
	public static class VectorMapHelpers
	{
		public const double StationTextPad = 6.0;

		public static void WorldToMap(double worldX, double worldZ,
			double routeMinX, double routeMaxX, double routeMinZ, double routeMaxZ,
			double mapWidth, double mapHeight, out double mapX, out double mapY)
		{
			double rxSpan = routeMaxX - routeMinX;
			double zSpan = routeMaxZ - routeMinZ;
			// An empty or inverted route span, or an empty map, would divide by zero or flip the
			// map, so every point goes to the origin instead.
			if (rxSpan <= 0.0 || zSpan <= 0.0 || mapWidth <= 0.0 || mapHeight <= 0.0)
			{
				mapX = 0.0;
				mapY = 0.0;
				return;
			}

			mapX = mapWidth * (worldX - routeMinX) / rxSpan;
			// Screen Y grows downward, so Z is flipped. Example: Z range 0..100 and map height 200
			// put worldZ 25 at mapY 200 - 50 = 150.
			mapY = mapHeight - mapHeight * (worldZ - routeMinZ) / zSpan;
		}

		public static void EnsureMinSegmentLength(ref double x0, ref double y0, ref double x1, ref double y1, double minLength)
		{
			if (minLength <= 0.0)
			{
				return;
			}

			double dx = x1 - x0;
			double dy = y1 - y0;
			double len = Math.Sqrt(dx * dx + dy * dy);
			if (len >= minLength)
			{
				return;
			}

			// The segment grows about its midpoint, so both ends move equally. Example:
			// (0,0)-(2,0) with minLength 10 becomes (-4,0)-(6,0).
			double cx = (x0 + x1) * 0.5;
			double cy = (y0 + y1) * 0.5;
			double ux, uy;
			const double unitEpsilon = 1e-6;
			// Points that coincide have no direction, so the segment is laid horizontally.
			if (len < unitEpsilon)
			{
				ux = 1.0;
				uy = 0.0;
			}
			else
			{
				ux = dx / len;
				uy = dy / len;
			}

			double half = minLength * 0.5;
			x0 = cx - ux * half;
			y0 = cy - uy * half;
			x1 = cx + ux * half;
			y1 = cy + uy * half;
		}

		public static void EnsureSegmentFromTip(ref double tipX, ref double tipY, ref double rearX, ref double rearY, double minLength)
		{
			if (minLength <= 0.0)
			{
				return;
			}

			double dx = rearX - tipX;
			double dy = rearY - tipY;
			double len = Math.Sqrt(dx * dx + dy * dy);
			if (len >= minLength)
			{
				return;
			}

			double ux, uy;
			const double unitEpsilon = 1e-6;
			if (len < unitEpsilon)
			{
				ux = 1.0;
				uy = 0.0;
			}
			else
			{
				ux = dx / len;
				uy = dy / len;
			}

			// Unlike EnsureMinSegmentLength, the tip never moves; only the rear is pushed out
			// along the tip-to-rear direction.
			rearX = tipX + ux * minLength;
			rearY = tipY + uy * minLength;
		}

		public static bool OrientedRectCorners(double x0, double y0, double x1, double y1, double halfWidth,
			out double xA, out double yA, out double xB, out double yB,
			out double xC, out double yC, out double xD, out double yD)
		{
			double dx = x1 - x0;
			double dy = y1 - y0;
			double segLen = Math.Sqrt(dx * dx + dy * dy);
			const double lenEpsilon = 1e-9;
			// A zero-length segment has no perpendicular, so every corner is zeroed and false is
			// returned.
			if (segLen < lenEpsilon || halfWidth < 0.0)
			{
				xA = yA = xB = yB = xC = yC = xD = yD = 0.0;
				return false;
			}

			// (px, py) is the segment direction turned a quarter and scaled to halfWidth, so
			// A-B-C-D walks around the band. Example: (0,0)-(10,0) with halfWidth 2 gives A(0,2),
			// B(10,2), C(10,-2), D(0,-2).
			double px = -dy / segLen * halfWidth;
			double py = dx / segLen * halfWidth;
			xA = x0 + px;
			yA = y0 + py;
			xB = x1 + px;
			yB = y1 + py;
			xC = x1 - px;
			yC = y1 - py;
			xD = x0 - px;
			yD = y0 - py;
			return true;
		}

		public enum StationLabelCorner
		{
			UpRight,
			DownLeft,
			UpLeft,
			DownRight,
		}

		public static StationLabelCorner PickStationLabelCorner(double mapX, double mapY,
			double worldSideX, double worldSideZ, double mapWidth, double mapHeight)
		{
			// Side components of equal sign choose the up-right/down-left diagonal, and the other
			// diagonal is chosen otherwise. Only both-zero counts as equal when a zero is
			// involved.
			if (Math.Sign(worldSideX) == Math.Sign(worldSideZ))
			{
				// The label goes toward the roomier side. Example: on a 100x100 map a dot at
				// (10,90) compares 10*10 with 90*90 and gets UpRight.
				return mapX * (mapHeight - mapY) <= (mapWidth - mapX) * mapY
					? StationLabelCorner.UpRight
					: StationLabelCorner.DownLeft;
			}

			// Example: a dot at (90,90) compares 10*10 with 90*90 and gets UpLeft.
			return (mapHeight - mapY) * (mapWidth - mapX) <= mapX * mapY
				? StationLabelCorner.UpLeft
				: StationLabelCorner.DownRight;
		}

		public static void StationLabelTopLeftScreen(StationLabelCorner corner, double stationScreenX, double stationScreenY,
			double textWidth, double textHeight, double pad, out double labelX, out double labelY)
		{
			// Screen Y grows downward, so an upper corner subtracts the text height and the pad.
			switch (corner)
			{
				case StationLabelCorner.UpRight:
					labelX = stationScreenX + pad;
					labelY = stationScreenY - pad - textHeight;
					break;
				case StationLabelCorner.DownLeft:
					labelX = stationScreenX - pad - textWidth;
					labelY = stationScreenY + pad;
					break;
				case StationLabelCorner.UpLeft:
					labelX = stationScreenX - pad - textWidth;
					labelY = stationScreenY - pad - textHeight;
					break;
				default:
					labelX = stationScreenX + pad;
					labelY = stationScreenY + pad;
					break;
			}
		}

		/// <summary>True when a station label sits on the left of the platform dot.</summary>
		public static bool StationLabelOnLeft(StationLabelCorner corner)
		{
			return corner == StationLabelCorner.UpLeft
				|| corner == StationLabelCorner.DownLeft;
		}

		/// <summary>
		/// Places a station label box for its callout leader, centred vertically on the dot and
		/// <paramref name="sidePad"/> away from it on the left or the right.
		/// </summary>
		public static void StationLabelBoxAtDotY(bool placeLeft, double stationScreenX, double stationScreenY,
			double textW, double textH, double padX, double padY, double sidePad,
			out double boxX, out double boxY, out double boxW, out double boxH)
		{
			boxW = textW + padX * 2.0;
			boxH = textH + padY * 2.0;
			boxY = stationScreenY - boxH * 0.5;
			boxX = placeLeft
				? stationScreenX - sidePad - boxW
				: stationScreenX + sidePad;
		}

		/// <summary>Point on a name-box border line that should meet a leader end aimed at <paramref name="fromX"/>, <paramref name="fromY"/>.</summary>
		public static void BoxEdgeFacingPoint(double boxX, double boxY, double boxW, double boxH,
			double fromX, double fromY, out double attachX, out double attachY)
		{
			double cx = boxX + boxW * 0.5;
			double cy = boxY + boxH * 0.5;
			attachY = cy;
			// The attach point is the vertical middle of the left or right side nearest fromX. A
			// point level with the centre attaches on the right.
			attachX = fromX >= cx ? boxX + boxW : boxX;
		}

		public static bool LabelBoxHasHorizontalGap(double boxX, double boxW, double stationX, double minGap)
		{
			double gap = minGap < 0.0 ? 0.0 : minGap;
			double boxRight = boxX + boxW;
			if (stationX < boxX)
			{
				return boxX - stationX >= gap;
			}

			if (stationX > boxRight)
			{
				return stationX - boxRight >= gap;
			}

			// A dot inside the box's horizontal span never has a gap.
			return false;
		}

		public static void EnsureStationLabelLeaderGap(ref double boxX, ref double boxY, double boxW, double boxH,
			double stationX, double stationY, double minGap, double border,
			double rectX, double rectY, double rectW, double rectH)
		{
			// The box is first recentred on the dot vertically. The gap is at least one unit, so
			// the leader always has some length.
			double gap = Math.Max(1.0, minGap);
			boxY = stationY - boxH * 0.5;
			if (LabelBoxHasHorizontalGap(boxX, boxW, stationX, gap))
			{
				return;
			}

			// The room left beside the rectangle is compared for each side, and ties go to the
			// left.
			double rightFit = rectX + rectW - (stationX + gap + boxW + border);
			bool leftFits = stationX - gap - boxW - (rectX + border) >= rightFit;
			boxX = leftFits ? stationX - gap - boxW : stationX + gap;
			ClampLabelBoxToRect(ref boxX, ref boxY, boxW, boxH, border, rectX, rectY, rectW, rectH);
			// Clamping can move the box vertically, so it is recentred on the dot afterward.
			boxY = stationY - boxH * 0.5;
			if (LabelBoxHasHorizontalGap(boxX, boxW, stationX, gap))
			{
				return;
			}

			// If clamping pushed the box back over the dot, the gap wins and the box is placed
			// beside the dot even if it leaves the rectangle.
			if (leftFits)
			{
				boxX = stationX - gap - boxW;
			}
			else
			{
				boxX = stationX + gap;
			}

			boxY = stationY - boxH * 0.5;
		}

		public static bool ShouldKeepPoint(double prevX, double prevY, double nextX, double nextY, double minDistanceSq)
		{
			double dx = nextX - prevX;
			double dy = nextY - prevY;
			// Squared distances avoid a square root, so the caller must pass the minimum distance
			// already squared.
			return dx * dx + dy * dy >= minDistanceSq;
		}

		public static void NameBoxPadForPhysicalMask(double physicalOverhangX, double physicalOverhangY, double borderThickness, out double padX, out double padY)
		{
			// A negative border counts as zero, and each pad is at least one unit.
			double borderTh = borderThickness < 0.0 ? 0.0 : borderThickness;
			padX = Math.Max(1.0, physicalOverhangX + borderTh);
			padY = Math.Max(1.0, physicalOverhangY + borderTh);
		}

		public static bool NameBoxBorderSurvivesPhysicalMask(double padX, double padY, double physicalOverhangX, double physicalOverhangY)
		{
			return padX >= physicalOverhangX && padY >= physicalOverhangY;
		}

		public static void NameBoxFromTextTopLeft(double textX, double textY, double textW, double textH,
			double padX, double padY, out double boxX, out double boxY, out double boxW, out double boxH)
		{
			boxX = textX - padX;
			boxY = textY - padY;
			boxW = textW + padX * 2.0;
			boxH = textH + padY * 2.0;
		}

		public static void ComputeLiveMapLabelPad(double borderThickness, out double padX, out double padY)
		{
			// Example: border 1 gives padX max(7, 8) = 8 and padY max(3, 2) = 3.
			NameBoxPadForPhysicalMask(6.0, 2.0, borderThickness, out padX, out padY);
			padX = Math.Max(padX, 8.0);
			padY = Math.Max(padY, 2.0);
		}

		public static StationLabelCorner CornerFromDotAndText(double dotX, double dotY,
			double textX, double textY, double textW, double textH)
		{
			// The corner comes from where the text centre sits relative to the dot. A centre level
			// with the dot counts as above, and one directly above or below it counts as left.
			double centerX = textX + textW * 0.5;
			double centerY = textY + textH * 0.5;
			bool labelAbove = centerY <= dotY;
			bool labelRight = centerX <= dotX;
			if (labelAbove && !labelRight) return StationLabelCorner.UpRight;
			if (!labelAbove && labelRight) return StationLabelCorner.DownLeft;
			if (labelAbove && labelRight) return StationLabelCorner.UpLeft;
			return StationLabelCorner.DownRight;
		}

		public static void ClampLabelBoxToView(ref double boxX, ref double boxY, double boxW, double boxH,
			double border, double viewWidth, double viewHeight)
		{
			ClampLabelBoxToRect(ref boxX, ref boxY, boxW, boxH, border, 0.0, 0.0, viewWidth, viewHeight);
		}

		public static void ClampLabelBoxToRect(ref double boxX, ref double boxY, double boxW, double boxH,
			double border, double rectX, double rectY, double rectW, double rectH)
		{
			double minX = rectX + border;
			double minY = rectY + border;
			double maxX = rectX + rectW - boxW - border;
			double maxY = rectY + rectH - boxH - border;
			// A box larger than the rectangle has its upper bound raised to the lower one, so it
			// is pinned at the top-left border.
			if (maxX < minX) maxX = minX;
			if (maxY < minY) maxY = minY;
			if (boxX < minX) boxX = minX;
			else if (boxX > maxX) boxX = maxX;
			if (boxY < minY) boxY = minY;
			else if (boxY > maxY) boxY = maxY;
		}
	}
}
