using System;
using System.Collections.Generic;
using System.Drawing;
using Multiplayer.Overlay;
using OpenBveApi.Math;
using OpenBveApi.Routes;
using OpenBveApi.Runtime;
using RouteManager2.Stations;

namespace RouteManager2
{
	/// <summary>The live map's picture of a route: its tracks and stations seen from above, fitted into a
	/// logical page, with the transform from world to page.</summary>
	public class LiveMapGeometry
	{
		public static readonly Color BackgroundArgb = Color.FromArgb(255, 16, 20, 28);
		public static readonly Color SkyBlue = Color.SkyBlue;
		public static readonly Color Gray = Color.Gray;

		/// <summary>One track drawn as a line through its elements.</summary>
		public class TrackSegment
		{
			public Vector2[] Points;
			public bool IsAtc;
		}

		/// <summary>A station: its stop dot and where its name goes.</summary>
		public class StationLabel
		{
			public string Name;
			public bool PlayerStops;
			public double StopDotX, StopDotY;
			public double DotX, DotY;
			public double TextX, TextY, TextW, TextH;
		}

		public double Width;
		public double Height;
		public double ImageScaleX;
		public double ImageScaleY;
		public readonly List<TrackSegment> Tracks = new List<TrackSegment>();
		public readonly List<StationLabel> Stations = new List<StationLabel>();
		private double minX, maxZ;

		/// <summary>Fits the route's tracks into a page of at most width by height.</summary>
		public static LiveMapGeometry Build(CurrentRoute route, double width, double height)
		{
			LiveMapGeometry g = new LiveMapGeometry();
			double lowX = double.MaxValue, highX = double.MinValue, lowZ = double.MaxValue, highZ = double.MinValue;
			foreach (Track track in route.Tracks.Values)
			{
				foreach (TrackElement e in track.Elements)
				{
					lowX = Math.Min(lowX, e.WorldPosition.X); highX = Math.Max(highX, e.WorldPosition.X);
					lowZ = Math.Min(lowZ, e.WorldPosition.Z); highZ = Math.Max(highZ, e.WorldPosition.Z);
				}
			}
			if (lowX > highX)
			{
				return g;
			}
			double scale = Math.Min(width / Math.Max(1.0, highX - lowX), height / Math.Max(1.0, highZ - lowZ));
			g.minX = lowX;
			g.maxZ = highZ;
			g.ImageScaleX = g.ImageScaleY = scale;
			g.Width = Math.Max(1.0, highX - lowX) * scale;
			g.Height = Math.Max(1.0, highZ - lowZ) * scale;
			foreach (Track track in route.Tracks.Values)
			{
				Vector2[] points = new Vector2[track.Elements.Length];
				for (int i = 0; i < points.Length; i++)
				{
					g.WorldToLogical(track.Elements[i].WorldPosition.X, track.Elements[i].WorldPosition.Z, out points[i].X, out points[i].Y);
				}
				g.Tracks.Add(new TrackSegment { Points = points });
			}
			if (!route.Tracks.TryGetValue(0, out Track main) || main.Elements.Length == 0)
			{
				return g;
			}
			foreach (RouteStation station in route.Stations)
			{
				double at = station.Stops.Length == 0 ? station.DefaultTrackPosition : station.Stops[0].TrackPosition;
				double wx = 0.0, wz = 0.0, sx = 0.0, sz = 0.0;
				if (!TryWorldAndSideAtTrackPosition(main, 0, main.Elements.Length - 1, at, ref wx, ref wz, ref sx, ref sz))
				{
					continue;
				}
				StationLabel label = new StationLabel
				{
					Name = station.Name,
					PlayerStops = station.StopMode != StationStopMode.AllPass && station.StopMode != StationStopMode.PlayerPass,
					TextW = 7.0 * station.Name.Length,
					TextH = 14.0
				};
				g.WorldToLogical(wx, wz, out label.StopDotX, out label.StopDotY);
				label.DotX = label.StopDotX;
				label.DotY = label.StopDotY;
				VectorMapHelpers.StationLabelCorner corner = VectorMapHelpers.PickStationLabelCorner(label.DotX, label.DotY, sx, sz, g.Width, g.Height);
				VectorMapHelpers.StationLabelTopLeftScreen(corner, label.DotX, label.DotY, label.TextW, label.TextH, VectorMapHelpers.StationTextPad, out label.TextX, out label.TextY);
				g.Stations.Add(label);
			}
			return g;
		}

		/// <summary>World X and Z to the page, Z running up the page.</summary>
		public void WorldToLogical(double worldX, double worldZ, out double logicalX, out double logicalY)
		{
			logicalX = (worldX - minX) * ImageScaleX;
			logicalY = (maxZ - worldZ) * ImageScaleY;
		}

		/// <summary>The world X and Z of a track position between two elements of a track, and the track's
		/// sideways direction there; false outside them.</summary>
		public static bool TryWorldAndSideAtTrackPosition(Track track, int firstElement, int lastElement, double trackPosition, ref double worldX, ref double worldY, ref double sideX, ref double sideY)
		{
			if (track?.Elements == null || lastElement >= track.Elements.Length || firstElement < 0 || lastElement < firstElement || trackPosition < track.Elements[firstElement].StartingTrackPosition)
			{
				return false;
			}
			int i = firstElement;
			while (i < lastElement && track.Elements[i + 1].StartingTrackPosition <= trackPosition)
			{
				i++;
			}
			TrackElement e = track.Elements[i];
			double along = trackPosition - e.StartingTrackPosition;
			worldX = e.WorldPosition.X + e.WorldDirection.X * along;
			worldY = e.WorldPosition.Z + e.WorldDirection.Z * along;
			sideX = e.WorldSide.X;
			sideY = e.WorldSide.Z;
			return true;
		}
	}
}
