using System;
using OpenBveApi.Trains;
using TrainManager.Trains;

namespace OpenBve.Multiplayer
{
	/// <summary>
	/// Both methods test the same conditions, and DescribeTrainDotBlock returns "ok" exactly when
	/// WouldShowTrainDot is true; a check added to one belongs in the other.
	/// </summary>
	internal static class MultiplayerMinimap
	{
		// The same gate route's MinimapOverlay uses to present a train dot, so a null result there can be broken down.
		internal static bool WouldShowTrainDot(TrainBase train)
		{
			if (train == null || train.Cars == null || train.Cars.Length == 0)
			{
				return false;
			}
			if (train.Type == TrainType.Pretrain || train.State == TrainState.Disposed)
			{
				return false;
			}
			// A train that is not disposed but is absent from TrainManager still gets no dot.
			if (Program.TrainManager == null || !Program.TrainManager.ContainsTrain(train))
			{
				return false;
			}
			// Indexing Cars[0] relies on the earlier return for a null or empty Cars array.
			if (train.Cars[0] == null || train.Cars[0].FrontAxle == null || train.Cars[0].FrontAxle.Follower == null)
			{
				return false;
			}
			return true;
		}

		// Diagnostic fallback: names the first condition DrawTrainDot would skip (check order matches UpdateTrainDot).
		internal static string DescribeTrainDotBlock(TrainBase train)
		{
			if (train == null) { return "null train"; }
			if (train.Cars == null || train.Cars.Length == 0) { return "no cars"; }
			if (train.Type == TrainType.Pretrain) { return "pretrain"; }
			if (train.State == TrainState.Disposed) { return "bogus"; }
			if (Program.TrainManager == null || !Program.TrainManager.ContainsTrain(train)) { return "not in TrainManager.Trains"; }
			if (train.Cars[0] == null) { return "car0 null"; }
			if (train.Cars[0].FrontAxle == null) { return "front axle null"; }
			if (train.Cars[0].FrontAxle.Follower == null) { return "follower null"; }
			return "ok";
		}
	}
}
