using System;
using System.Collections.Generic;

namespace Multiplayer.Data
{
	/// <summary>What a report that says the train is somewhere other than where its path says it is means</summary>
	public static class RemoteRailChange
	{
		/// <summary>
		/// How far the report may sit from the path and still count as on it.
		/// </summary>
		public const double ReportSlackMetres = 1;
		/// <summary>
		/// The copy may lag the report, so its ends get this much more room.
		/// </summary>
		public const double CatchUpMetres = 10;
		/// <summary>What to do with one</summary>
		public enum Decision
		{
			/// <summary>Nothing has changed</summary>
			Same,
			/// <summary>The current path already explains the report</summary>
			Following,
			/// <summary>A new path to there was made</summary>
			NewPath,
			/// <summary>The train has left every crossing of the path behind: the path is no longer needed</summary>
			ClearPath,
			/// <summary>Nothing fits: the train is placed</summary>
			Place
		}

		/// <summary>What the report means, given the current path and where this copy has the train</summary>
		/// <param name="current">The path followed now, or none</param>
		/// <param name="reportFrontRail">The rail the front end is reported on</param>
		/// <param name="reportRearRail">The rail the rear end is reported on</param>
		/// <param name="reportFront">Where the report says the front end is</param>
		/// <param name="reportRear">Where the report says the rear end is</param>
		/// <param name="copyFrontRail">The rail the front end is on here</param>
		/// <param name="copyRearRail">The same for the rear end</param>
		/// <param name="copyFront">Where this copy has the front end</param>
		/// <param name="copyRear">The same for the rear end</param>
		/// <param name="path">The path to follow</param>
		public static Decision Decide(
			RailPath current,
			IEnumerable<TrackConnectionData> connections,
			int reportFrontRail,
			int reportRearRail,
			double reportFront,
			double reportRear,
			int copyFrontRail,
			int copyRearRail,
			double copyFront,
			double copyRear,
			out RailPath path)
		{
			path = current;
			// The copy's span, whichever way the train faces.
			double low = Math.Min(copyFront, copyRear);
			double high = Math.Max(copyFront, copyRear);
			if (reportFrontRail == copyFrontRail && reportRearRail == copyRearRail)
			{
				// The path is dropped only with both ends on one rail and clear of every crossing.
				// Otherwise unchanged rails keep it.
				if (current != null && reportFrontRail == reportRearRail && Past(current, low, high))
				{
					path = null;
					return Decision.ClearPath;
				}
				return Decision.Same;
			}
			// Following needs the report within 1 m of the path and the copy within 10 m.
			if (current != null && Explains(current, reportFrontRail, reportRearRail, reportFront, reportRear) && Fits(current, copyFrontRail, copyRearRail, copyFront, copyRear))
			{ return Decision.Following; }
			RailPath changed = RailPath.ForReport(connections, reportFrontRail, reportRearRail, Math.Min(reportFront, reportRear), Math.Max(reportFront, reportRear));
			if (changed != null && Fits(changed, copyFrontRail, copyRearRail, copyFront, copyRear))
			{
				path = changed;
				return Decision.NewPath;
			}
			// Placing drops any path.
			path = null;
			return Decision.Place;
		}

		/// <summary>That the path puts the train where the report says it is now</summary>
		public static bool Explains(RailPath path, int frontRail, int rearRail, double front, double rear)
		{
			return OnRail(path, front, frontRail, ReportSlackMetres)
				&& OnRail(path, rear, rearRail, ReportSlackMetres);
		}

		/// <summary>That the path reaches where this copy has the train</summary>
		public static bool Fits(RailPath path, int frontRail, int rearRail, double front, double rear)
		{
			return OnRail(path, front, frontRail, CatchUpMetres)
				&& OnRail(path, rear, rearRail, CatchUpMetres);
		}

		private static bool OnRail(RailPath path, double position, int rail, double within)
		{
			// Checked at only three points: the position itself and each end of the slack.
			return path.RailAt(position, rail) == rail
				|| path.RailAt(position - within, rail) == rail
				|| path.RailAt(position + within, rail) == rail;
		}

		/// <summary>Whether the train is clear of every crossing on the path</summary>
		private static bool Past(RailPath path, double low, double high)
		{
			foreach (RailPath.Crossing c in path.Crossings)
			{
				// Closed ranges: a train touching a crossing's end is not yet past it.
				if (high >= c.Low && low <= c.High) { return false; }
			}
			return true;
		}
	}
}
