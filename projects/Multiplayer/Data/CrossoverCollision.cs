/*
 * Grades how hard a train near a crossover must brake as one of three collision levels, and
 * decides when it may move on again. Level runs the stop-distance checks from gentlest to harshest
 * and returns the first level that fits.
 */
using System;

namespace Multiplayer.Data
{
	/// <summary>
	/// How hard a train must brake to stay clear of a crossover's fouling point.
	/// </summary>
	public static class CrossoverCollision
	{
		public const double ServiceDeceleration = 1.0;
		public const double FoulingMargin = 1.0;

		public static CollisionLevel Level(double toHold, double toFouling, double speed, bool holdingAlready, double planning, double lagSeconds, bool intruder)
		{
			// A train already holding is judged at service deceleration with no lag; otherwise the
			// planning rate and lag apply.
			double deceleration = holdingAlready ? ServiceDeceleration : planning;
			double lag = holdingAlready ? 0.0 : lagSeconds;
			if (CrossoverInterlock.CanStopWithin(toHold + 3.0, speed, deceleration, lag))
				return CollisionLevel.Hold;
			if (!CrossoverInterlock.CanStopWithin(toFouling - FoulingMargin, speed, ServiceDeceleration, 0.0))
				return CollisionLevel.Emergency;
			// A moving intruder is also tested at 0.5; if it cannot stop within the margin at that
			// rate, emergency.
			if (intruder && Math.Abs(speed) >= 0.1 && !CrossoverInterlock.CanStopWithin(toFouling - FoulingMargin, speed, 0.5, 0.0))
				return CollisionLevel.Emergency;
			return CollisionLevel.MaximumService;
		}

		public static bool MayResume(CollisionLevel level, bool clear, bool alertOpen, bool freshlyConfirmed)
		{
			if (!clear)
				return false;
			// && binds tighter than ||, so the two harshest levels also need the alert closed and
			// a fresh confirmation.
			return level != CollisionLevel.MaximumService && level != CollisionLevel.Emergency || !alertOpen && freshlyConfirmed;
		}

		public static string InWords(CollisionLevel level)
		{
			switch (level)
			{
				case CollisionLevel.Hold:
					return "level 1, controlled hold";
				case CollisionLevel.MaximumService:
					return "level 2, maximum service brake";
				case CollisionLevel.Emergency:
					return "level 3, emergency brake";
				default:
					return "none";
			}
		}
	}
}
