using System;
using System.Diagnostics;
using Multiplayer;
using Multiplayer.Diagnostics;
using OpenBveApi.Colors;
using OpenBveApi.Trains;
using Data = Multiplayer.Data;

namespace OpenBve.Multiplayer
{
	/// <summary>Reports train-handling violations to the dispatcher: stopping outside the station
	/// tolerance limits, passing a station without stopping and travelling in reverse for more than
	/// two seconds. Each occurrence is sent once, so as not to flood the dispatcher.</summary>
	internal static class TrainViolationMonitor
	{
		private const double StoppedSeconds = 3.0;
		private const double ReversingSeconds = 2.0;

		/// <summary>The speed, in metres per second, below which the train counts as stopped.</summary>
		private const double StandingSpeed = 0.02777777777777778;
		/// <summary>The speed, in metres per second, above which the train counts as moving again.</summary>
		private const double MovingSpeed = 0.2777777777777778;
		/// <summary>The furthest, in metres, a train may stand beyond the backward tolerance and still
		/// be reported as stopped outside the platform.</summary>
		private const double FurthestShortStop = 50.0;

		private static bool platformReported;
		private static bool reversingReported;
		private static double passedLimitSpeed;
		private static string aiEventNoted;

		private static int lastStation = -1;
		private static TrainStopState lastState = TrainStopState.Pending;
		private static int stopMadeAt = -1;
		private static double stoppedSince = -1.0;
		private static double reversingSince = -1.0;
		private static int passedLimitAt = -1;
		private static double lastDistance = double.NaN;
		private static int distanceStation = -1;

		/// <summary>Called every frame: reports any violation committed during the last frame.</summary>
		public static void Update()
		{
			var train = global::TrainManager.TrainManagerBase.PlayerTrain;
			if (train == null || train.Cars == null || train.Cars.Length == 0 || Program.CurrentRoute == null || Program.CurrentRoute.Stations == null)
			{
				return;
			}
			double now = (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency;
			double speed = train.CurrentSpeed;
			WatchStopLimit(train, speed);
			CheckBypassed(train, speed);
			CheckPlatform(train, speed, now);
			CheckReversing(train, speed, now);
			lastStation = train.Station;
			lastState = train.StationState;
			if (train.Station >= 0 && train.Station != stopMadeAt)
			{
				stopMadeAt = -1;
			}
			if (train.Station >= 0 && (train.StationState == TrainStopState.Boarding || train.StationState == TrainStopState.Completed))
			{
				stopMadeAt = train.Station;
			}
		}

		/// <summary>Watches the train pass the forward tolerance limit of the station it is
		/// approaching, and notes the speed at which it did so.</summary>
		private static void WatchStopLimit(global::TrainManager.Trains.TrainBase train, double speed)
		{
			int station = train.Station;
			if (station >= 0 && passedLimitAt >= 0 && station != passedLimitAt)
			{
				passedLimitAt = -1;
			}
			bool standing = station >= 0 && station < Program.CurrentRoute.Stations.Length && train.StationState == TrainStopState.Pending;
			int stop = standing ? Program.CurrentRoute.Stations[station].GetStopIndex(train) : -1;
			if (!standing || stop < 0)
			{
				distanceStation = -1;
				lastDistance = double.NaN;
				return;
			}
			double distance = train.StationDistanceToStopPoint;
			double forwardTolerance = Program.CurrentRoute.Stations[station].Stops[stop].ForwardTolerance;
			if (distanceStation == station && StopLimit.Passed(lastDistance, distance, forwardTolerance))
			{
				passedLimitAt = station;
				passedLimitSpeed = Math.Abs(speed);
			}
			distanceStation = station;
			lastDistance = distance;
		}

		/// <summary>The pace at which the train passed a station's forward tolerance limit, or
		/// otherwise.</summary>
		private static double PassSpeedAt(int stationIndex, double otherwise)
		{
			return passedLimitAt >= 0 && passedLimitAt == stationIndex ? passedLimitSpeed : otherwise;
		}

		/// <summary>Reports a station the train was due to stop at but left without stopping.</summary>
		private static void CheckBypassed(global::TrainManager.Trains.TrainBase train, double speed)
		{
			if (lastStation < 0 || train.Station != -1 || speed <= 0.0)
			{
				return;
			}
			// Leaving the platform after its stop is a departure, not a passed station.
			if (lastState != TrainStopState.Pending)
			{
				return;
			}
			if (lastStation == stopMadeAt)
			{
				return;
			}
			if (lastStation >= Program.CurrentRoute.Stations.Length)
			{
				return;
			}
			var station = Program.CurrentRoute.Stations[lastStation];
			if (!station.StopsHere(train))
			{
				return;
			}
			if (AiStationEvent(lastStation, "passed"))
			{
				return;
			}
			Report(train, TrainViolationKind.BypassedStation, lastStation, 0.0, 0.0, PassSpeedAt(lastStation, Math.Abs(speed)));
			MultiplayerMessages.Show("Station " + station.Name + " passed - reported to dispatcher.", MessageColor.Orange);
		}

		private static void CheckPlatform(global::TrainManager.Trains.TrainBase train, double speed, double now)
		{
			if (Math.Abs(speed) > MovingSpeed)
			{
				stoppedSince = -1.0;
				platformReported = false;
				return;
			}
			int station = train.Station;
			bool standing = station >= 0 && station < Program.CurrentRoute.Stations.Length && train.StationState == TrainStopState.Pending;
			if (!standing || Math.Abs(speed) > StandingSpeed || platformReported)
			{
				// A station the train has stopped at is finished with; a train stopped between
				// stations is no station at all.
				if (!standing)
				{
					stoppedSince = -1.0;
				}
				return;
			}
			var trainStation = Program.CurrentRoute.Stations[station];
			int stop = trainStation.GetStopIndex(train);
			if (!trainStation.StopsHere(train) || stop < 0)
			{
				return;
			}
			if (AiStationEvent(station, "stopped outside the platform"))
			{
				stoppedSince = -1.0;
				return;
			}
			double distance = train.StationDistanceToStopPoint;
			double backwardTolerance = trainStation.Stops[stop].BackwardTolerance;
			double forwardTolerance = trainStation.Stops[stop].ForwardTolerance;
			bool outside = distance >= backwardTolerance || -distance >= forwardTolerance;
			// A train standing further back than this is not counted as stopped at the platform.
			bool withinStep = distance < backwardTolerance + FurthestShortStop;
			if (!outside || !withinStep)
			{
				stoppedSince = -1.0;
				return;
			}
			if (stoppedSince < 0.0)
			{
				stoppedSince = now;
				return;
			}
			if (now - stoppedSince < StoppedSeconds)
			{
				return;
			}
			platformReported = true;
			Report(train, TrainViolationKind.StoppedOutsidePlatform, station, distance, distance > 0.0 ? backwardTolerance : forwardTolerance, distance < 0.0 ? PassSpeedAt(station, 0.0) : 0.0);
			MultiplayerMessages.Show("Stopped outside the platform limits at " + trainStation.Name + " - reported to dispatcher.", MessageColor.Orange);
		}

		/// <summary>Whether a station fault is owned by the AI rather than the driver: such a fault is
		/// logged once as an AI event and not reported as a violation.</summary>
		private static bool AiStationEvent(int stationIndex, string fault)
		{
			if (!AiDirector.OwnsStationFault(stationIndex))
			{
				return false;
			}
			string key = stationIndex + ":" + fault;
			if (aiEventNoted != key)
			{
				aiEventNoted = key;
				Program.FileSystem.AppendToLogFile("multiplayer: station " + stationIndex + " " + fault + " while the AI drove the train after overshooting its stop: an AI/System event, not reported as a violation.", true);
			}
			return true;
		}

		private static void CheckReversing(global::TrainManager.Trains.TrainBase train, double speed, double now)
		{
			bool reversing = speed <= -MovingSpeed;
			if (!reversing)
			{
				reversingSince = -1.0;
				if (speed > MovingSpeed)
				{
					reversingReported = false;
				}
				return;
			}
			if (reversingReported)
			{
				return;
			}
			if (reversingSince < 0.0)
			{
				reversingSince = now;
				return;
			}
			if (now - reversingSince < ReversingSeconds)
			{
				return;
			}
			reversingReported = true;
			Report(train, TrainViolationKind.Reversing, -1, 0.0, 0.0);
			MultiplayerMessages.Show("Travelling in reverse - reported to dispatcher.", MessageColor.Orange);
		}

		private static void Report(global::TrainManager.Trains.TrainBase train, TrainViolationKind kind, int stationIndex, double distance, double tolerance, double passSpeed = 0.0)
		{
			MultiplayerTestMetrics.Emit("train_violation_reported", ("kind", kind.ToString()), ("station", stationIndex), ("distance", distance), ("speed", train.CurrentSpeed), ("passSpeed", passSpeed));
			if (Program.Connection == null)
			{
				return;
			}
			var stations = Program.CurrentRoute.Stations;
			Program.Connection.SendData(Data.PacketBuilder.Init().SetType(Data.PacketType.CLIENT_TRAIN_VIOLATION).AddData(new TrainViolationData
			{
				Kind = kind,
				StationIndex = stationIndex,
				StationName = stationIndex >= 0 && stationIndex < stations.Length ? stations[stationIndex].Name : null,
				Distance = distance,
				Tolerance = tolerance,
				TrackPosition = train.FrontCarTrackPosition,
				Speed = train.CurrentSpeed,
				PassSpeed = passSpeed,
			}).Build());
		}
	}
}
