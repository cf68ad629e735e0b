using OpenBveApi.Routes;

namespace OpenBve.Multiplayer
{
	/// <summary>The rails of this game's route, as the spawning rules need them.</summary>
	internal static class RouteRails
	{
		/// <summary>The run of a rail around a track position: the unbroken stretch of drivable
		/// elements that holds it. False when the rail or the position has none.</summary>
		internal static bool TryGetRun(RouteManager2.CurrentRoute route, int railIndex, double at, out double runFrom, out double runTo)
		{
			runFrom = runTo = double.NaN;
			Track rail;
			if (double.IsNaN(at) || route?.Tracks == null || !route.Tracks.TryGetValue(railIndex, out rail) || rail?.Elements == null || rail.Elements.Length == 0)
			{
				return false;
			}
			TrackElement[] elements = rail.Elements;
			int i = 0;
			while (i + 1 < elements.Length && elements[i + 1].StartingTrackPosition <= at)
			{
				i++;
			}
			if (at < elements[0].StartingTrackPosition || !elements[i].IsDriveable)
			{
				return false;
			}
			int first = i, last = i;
			while (first > 0 && elements[first - 1].IsDriveable)
			{
				first--;
			}
			while (last + 1 < elements.Length && elements[last + 1].IsDriveable)
			{
				last++;
			}
			runFrom = elements[first].StartingTrackPosition;
			runTo = elements[last].StartingTrackPosition + route.BlockLength;
			return true;
		}
	}
}
