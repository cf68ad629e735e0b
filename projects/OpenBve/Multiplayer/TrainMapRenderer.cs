using System;
using LibRender2.Shapes;
using Multiplayer.Overlay;
using OpenBveApi.Colors;
using OpenBveApi.Graphics;
using OpenBveApi.Math;
using OpenBveApi.Textures;

namespace OpenBve.Multiplayer
{
	// Draws trains as width-aware car segments from car axle follower geometry.
	internal static class TrainMapRenderer
	{
		internal delegate void WorldToScreen(double worldX, double worldZ, out double screenX, out double screenY);

		internal static bool DrawTrainCars(global::TrainManager.Trains.TrainBase train, OpenBveApi.Colors.Color128 color, WorldToScreen toScreen, out double leadScreenX, out double leadScreenY, bool aiMarker = false, bool detachedMarker = false)
		{
			leadScreenX = 0.0;
			leadScreenY = 0.0;
			if (train?.Cars == null || train.Cars.Length == 0 || toScreen == null)
			{
				return false;
			}
			bool anyCar = false;
			// The lead marker sits at the lead car's buffer end, not its centre.
			double leadMarkerX = 0.0;
			double leadMarkerY = 0.0;
			for (int c = 0; c < train.Cars.Length; c++)
			{
				global::TrainManager.Car.CarBase car = train.Cars[c];
				if (car?.FrontAxle?.Follower == null)
				{
					continue;
				}
				if (!TryCarAxleWorldEnds(car, out double fwx, out double fwz, out double rwx, out double rwz))
				{
					continue;
				}
				toScreen(fwx, fwz, out double x0, out double y0);
				toScreen(rwx, rwz, out double x1, out double y1);
				DrawThickLine(x0, y0, x1, y1, CarPenWidthPx, color);
				// The lead screen position is the projection of the first drawn car's front tip
				// (see TryCarFrontTipWorld), falling back to its front axle end.
				if (c == 0 || !anyCar)
				{
					if (TryCarFrontTipWorld(car, out double tipX, out double tipZ))
					{
						toScreen(tipX, tipZ, out leadMarkerX, out leadMarkerY);
					}
					else
					{
						leadMarkerX = x0;
						leadMarkerY = y0;
					}
				}
				anyCar = true;
			}
			if (!anyCar)
			{
				return false;
			}
			// The lead is the point markers are keyed off, not the rear of the last car.
			leadScreenX = leadMarkerX;
			leadScreenY = leadMarkerY;
			// Thick axle line defines the carriage; a bordered square marks the lead.
			// AI and detached trains get a diamond instead.
			if (aiMarker || detachedMarker)
			{
				DrawDiamond(leadMarkerX, leadMarkerY, 9.0, detachedMarker ? DetachedRing : OpenBveApi.Colors.Color128.White);
				DrawDiamond(leadMarkerX, leadMarkerY, AiMarkerHalfPx, color);
				return true;
			}
			const double leadPadX = 4.0;
			const double leadPadY = 4.0;
			Program.Renderer.Rectangle.Draw(null, new Vector2(leadMarkerX - leadPadX, leadMarkerY - leadPadY), new Vector2(MarkerSizePx, MarkerSizePx), color);
			Program.Renderer.Rectangle.Draw(null, new Vector2(leadMarkerX - leadPadX - 1.0, leadMarkerY - leadPadY - 1.0), new Vector2(10.0, 1.0), OpenBveApi.Colors.Color128.Black);
			Program.Renderer.Rectangle.Draw(null, new Vector2(leadMarkerX - leadPadX - 1.0, leadMarkerY + leadPadY), new Vector2(10.0, 1.0), OpenBveApi.Colors.Color128.Black);
			Program.Renderer.Rectangle.Draw(null, new Vector2(leadMarkerX - leadPadX - 1.0, leadMarkerY - leadPadY), new Vector2(1.0, MarkerSizePx), OpenBveApi.Colors.Color128.Black);
			Program.Renderer.Rectangle.Draw(null, new Vector2(leadMarkerX + leadPadX, leadMarkerY - leadPadY), new Vector2(1.0, MarkerSizePx), OpenBveApi.Colors.Color128.Black);
			return true;
		}

		internal static readonly OpenBveApi.Colors.Color128 DetachedRing = new OpenBveApi.Colors.Color128(1.0f, 0.65f, 0.0f, 1.0f);

		// Front-coupling world position, built via `Car.CreateWorldCoordinates` from the car length and
		// axle positions. Do NOT use ~1 m from bpB towards bpA — that heuristic skews bend, platform,
		// and every route object stabbed off the actual buffer tip.
		internal static bool TryCarFrontTipWorld(global::TrainManager.Car.CarBase car, out double tipX, out double tipZ)
		{
			tipX = tipZ = 0.0;
			if (car?.FrontAxle?.Follower == null)
			{
				return false;
			}
			double rearPos = car.RearAxle != null ? car.RearAxle.Position : -car.FrontAxle.Position;
			double tipZLocal = 0.5 * car.Length - 0.5 * (car.FrontAxle.Position + rearPos);
			if (car.Length < 1.0)
				tipZLocal = 9.0;
			car.CreateWorldCoordinates(new OpenBveApi.Math.Vector3(0.0, 0.0, tipZLocal), out OpenBveApi.Math.Vector3 bufferWorld, out _);
			if (double.IsNaN(bufferWorld.X) || double.IsNaN(bufferWorld.Z))
			{
				tipX = car.FrontAxle.Follower.WorldPosition.X;
				tipZ = car.FrontAxle.Follower.WorldPosition.Z;
				return true;
			}
			tipX = bufferWorld.X;
			tipZ = bufferWorld.Z;
			return true;
		}

		// Front/rear axle world ends (what we draw). Uses Follower when already x/z distinct (curves
		// differ). Otherwise centre-line: centre +/- half length along the car's direction.
		internal static bool TryCarAxleWorldEnds(global::TrainManager.Car.CarBase car, out double frontX, out double frontZ, out double rearX, out double rearZ)
		{
			frontX = frontZ = rearX = rearZ = 0.0;
			if (car?.FrontAxle?.Follower == null)
			{
				return false;
			}
			frontX = car.FrontAxle.Follower.WorldPosition.X;
			frontZ = car.FrontAxle.Follower.WorldPosition.Z;
			if (car.RearAxle?.Follower != null)
			{
				rearX = car.RearAxle.Follower.WorldPosition.X;
				rearZ = car.RearAxle.Follower.WorldPosition.Z;
			}
			else
			{
				rearX = frontX;
				rearZ = frontZ;
			}
			double dWorldEarly = (frontX - rearX) * (frontX - rearX) + (frontZ - rearZ) * (frontZ - rearZ);
			if (dWorldEarly >= 1e-8)
			{
				return true;
			}
			car.CreateWorldCoordinates(OpenBveApi.Math.Vector3.Zero, out OpenBveApi.Math.Vector3 cPos, out OpenBveApi.Math.Vector3 dirVec);
			double dx = dirVec.X;
			double dz = dirVec.Z;
			double len = System.Math.Sqrt(dx * dx + dz * dz);
			if (len < 1e-6)
			{
				dx = 1.0;
				dz = 0.0;
			}
			else
			{
				dx /= len;
				dz /= len;
			}
			double half = 0.5 * car.Length;
			// Zero-length placeholders (empty carriage parts): widen for visibility.
			if (half < 0.5)
				half = 9.0;
			// Centre from CreateWorldCoordinates; the front follower position when that is NaN.
			double cx = cPos.X;
			double cz = cPos.Z;
			if (double.IsNaN(cx) || double.IsNaN(cz))
			{
				cx = frontX;
				cz = frontZ;
			}
			frontX = cx + dx * half;
			frontZ = cz + dz * half;
			rearX = cx - dx * half;
			rearZ = cz - dz * half;
			return true;
		}

		internal static void DrawDiamond(double cx, double cy, double half, OpenBveApi.Colors.Color128 color)
		{
			int n = (int)System.Math.Round(half);
			for (int k = -n; k <= n; k++)
			{
				double w = System.Math.Max(1.0, 2.0 * (half - System.Math.Abs(k)));
				Program.Renderer.Rectangle.Draw(null, new Vector2(cx - w * 0.5, cy + k - 0.5), new Vector2(w, 1.0), color);
			}
		}

		private const double MarkerSizePx = 8.0;
		private const double CarPenWidthPx = 4.0;
		private const double DefaultCarLengthMeters = 18.0;
		private const double AiMarkerHalfPx = 7.0;
		private const double AiMarkerRingPx = 2.0;

		private static void DrawThickLine(double x0, double y0, double x1, double y1, double penWidth, OpenBveApi.Colors.Color128 color)
		{
			double halfNorm = penWidth * 0.5;
			if (!VectorMapHelpers.OrientedRectCorners(x0, y0, x1, y1, halfNorm,
				out double ax, out double ay, out double bx, out double by,
				out double cx, out double cy, out double dx, out double dy))
			{
				Program.Renderer.Rectangle.Draw(null, new Vector2(x0 - halfNorm, y0 - halfNorm), new Vector2(penWidth, penWidth), color);
				return;
			}
			FillOrientedRect(ax, ay, bx, by, cx, cy, dx, dy, color);
		}

		private static void FillOrientedRect(double ax, double ay, double bx, double by,
			double cx, double cy, double dx, double dy, OpenBveApi.Colors.Color128 color)
		{
			double sab = System.Math.Sqrt((bx - ax) * (bx - ax) + (by - ay) * (by - ay));
			double sad = System.Math.Sqrt((dx - ax) * (dx - ax) + (dy - ay) * (dy - ay));
			int gu = System.Math.Max(1, (int)System.Math.Ceiling(sab / 1.25));
			int gv = System.Math.Max(1, (int)System.Math.Ceiling(sad / 1.25));
			for (int i = 0; i <= gu; i++)
			{
				double u = i / (double)gu;
				double p0x = ax + (bx - ax) * u;
				double p0y = ay + (by - ay) * u;
				double p1x = dx + (cx - dx) * u;
				double p1y = dy + (cy - dy) * u;
				for (int j = 0; j <= gv; j++)
				{
					double v = j / (double)gv;
					double px = p0x + (p1x - p0x) * v;
					double py = p0y + (p1y - p0y) * v;
					Program.Renderer.Rectangle.Draw(null, new Vector2(px - 0.75, py - 0.75), new Vector2(1.5, 1.5), color);
				}
			}
		}
	}
}
