using Multiplayer.Diagnostics;
using OpenBveApi.Routes;
using RouteManager2;
using TrainManager.Trains;

namespace OpenBve.Multiplayer
{
	/// <summary>
	/// The rails an operator's train stands on here, written to the test metrics and the car rail
	/// trace whenever its placement or its path changes them.
	/// </summary>
	internal static class RemoteTrainRails
	{
		internal static void Emit(int trainId, TrainBase train, string why)
		{
			if (train?.Cars == null || train.Cars.Length == 0)
			{
				return;
			}
			MultiplayerTestMetrics.Emit("remote_train_rails", ("trainId", trainId), ("why", why), ("frontRail", train.FrontRail), ("rearRail", train.RearRail), ("lateral", LateralFromRail0(train)));
			CarRailTrace.Sample("observer", trainId, train);
		}

		/// <summary>How far to the side of Track 0 the train's front axle stands, in metres; NaN where Track 0 has no such position.</summary>
		internal static double LateralFromRail0(TrainBase train)
		{
			TrackFollower front = train?.Cars == null || train.Cars.Length == 0 ? null : train.Cars[0]?.FrontAxle?.Follower;
			Track main;
			if (front == null || Program.CurrentRoute?.Tracks == null || !Program.CurrentRoute.Tracks.TryGetValue(0, out main))
			{
				return double.NaN;
			}
			double x = 0.0, z = 0.0, sideX = 0.0, sideZ = 0.0;
			if (!LiveMapGeometry.TryWorldAndSideAtTrackPosition(main, 0, main.Elements.Length - 1, front.TrackPosition, ref x, ref z, ref sideX, ref sideZ))
			{
				return double.NaN;
			}
			return (front.WorldPosition.X - x) * sideX + (front.WorldPosition.Z - z) * sideZ;
		}
	}
}
