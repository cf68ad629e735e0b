using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Multiplayer.Diagnostics;
using OpenBveApi.Trains;
using TrainManager;
using TrainManager.Car;
using TrainManager.Trains;

namespace OpenBve.Multiplayer
{
	/// <summary>
	/// The rail each of a train's cars is actually standing on, written to the log and the test metrics when it changes.
	/// It is recorded only while test metrics are enabled, or when asked for through an environment variable.
	/// </summary>
	internal static class CarRailTrace
	{
		private static readonly Dictionary<string, string> Last = new Dictionary<string, string>();
		private static readonly bool Asked = Environment.GetEnvironmentVariable("OPENBVE_MP_TEST_CAR_RAILS") == "1";

		private static bool On
		{
			get { return MultiplayerTestMetrics.Enabled || Asked; }
		}

		/// <summary>Records a train's car-to-rail mapping, unless it is the same as the last one recorded, or the train is on one rail and nothing has been recorded for it yet.</summary>
		/// <param name="role">&quot;host&quot; or &quot;observer&quot;.</param>
		/// <param name="trainId">The network id the train is known by.</param>
		/// <param name="train">The train.</param>
		internal static void Sample(string role, int trainId, TrainBase train)
		{
			if (!On || train?.Cars == null || (train.MultiplayerRailPath == null && train.FrontRail == train.RearRail && !Last.ContainsKey(role + ":" + trainId)))
			{
				return;
			}

			StringBuilder sb = new StringBuilder();

			for (int idx = 0; idx < train.Cars.Length; idx++)
			{
				CarBase car = train.Cars[idx];

				if (car?.FrontAxle?.Follower == null || car.RearAxle?.Follower == null)
				{
					return;
				}

				if (idx > 0)
				{
					sb.Append(' ');
				}

				sb.Append(car.FrontAxle.Follower.TrackIndex).Append('/').Append(car.RearAxle.Follower.TrackIndex);
			}

			string key = role + ":" + trainId;
			string rails = sb.ToString();

			if (Last.TryGetValue(key, out string previous) && previous == rails)
			{
				return;
			}

			Last[key] = rails;

			if (train.MultiplayerRailPath == null && rails.IndexOf(' ') >= 0 && AllOne(rails))
			{
				Last.Remove(key);
			}

			Program.FileSystem.AppendToLogFile(
				"multiplayer: car rails " + role + " " + trainId + ": " + rails + " (front " +
				train.Cars[0].FrontAxle.Follower.TrackPosition.ToString("0.0", CultureInfo.InvariantCulture) + " m).", true);

			MultiplayerTestMetrics.Emit("car_rails",
				("role", role),
				("trainId", trainId),
				("rails", rails),
				("front", train.Cars[0].FrontAxle.Follower.TrackPosition),
				("rear", train.Cars[train.Cars.Length - 1].RearAxle.Follower.TrackPosition),
				("path", train.MultiplayerRailPath?.ToString() ?? string.Empty));
		}

		private static bool AllOne(string rails)
		{
			string[] ids = rails.Split(' ', '/');

			for (int i = 1; i < ids.Length; i++)
			{
				if (ids[i] != ids[0])
				{
					return false;
				}
			}

			return true;
		}

		/// <summary>Starts a run from nothing recorded; this only clears the record of what has been written.</summary>
		internal static void Reset()
		{
			Last.Clear();
		}
	}
}
