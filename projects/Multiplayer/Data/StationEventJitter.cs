using System;

namespace Multiplayer.Data
{
	public static class StationEventJitter
	{
		/// <summary>The speed above which the train is really moving</summary>
		public const double MovingSpeed = 0.1;

		/// <summary>Whether a train standing at a station is just correcting its position rather than starting to move off</summary>
		/// <param name="direction">The way it is set to move</param>
		/// <param name="couplerCorrecting">Whether it is being nudged to line a coupled train up</param>
		/// <param name="trainSpeed">The speed it was doing</param>
		public static bool IsCouplerJitter(int direction, bool couplerCorrecting, double trainSpeed)
		{
			// Direction +1 at speed -0.3 is jitter. At -0.05 it is not, being within MovingSpeed.
			// Direction 0 never is.
			return couplerCorrecting
				&& direction != 0
				&& Math.Abs(trainSpeed) > MovingSpeed
				&& Math.Sign(direction) != Math.Sign(trainSpeed);
		}
	}
}
