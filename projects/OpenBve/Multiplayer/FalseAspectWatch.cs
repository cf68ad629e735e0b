using System;
using Multiplayer;
using LibRender2.Screens;
using Multiplayer.Data;
using Multiplayer.Diagnostics;
using TrainManager.Trains;

namespace OpenBve.Multiplayer
{
	/// <summary>Drives FalseAspectWatcher once per frame and sends its reports: wires the watch to the session and reads the players' cab each frame.</summary>
	internal static class FalseAspectWatch
	{
		private static readonly FalseAspectWatcher Watcher = Create();

		private static FalseAspectWatcher Create()
		{
			FalseAspectWatcher watcher = new FalseAspectWatcher();
			watcher.Report += Send;
			watcher.Trace += Note;
			return watcher;
		}

		/// <summary>Reads the players' cab and lets the watch settle a green reached against a red it saw.</summary>
		/// <param name="realTimeElapsed">Seconds since the last frame - this frame only, so a pause on a screen does not count as a pass.</param>
		internal static void Update(double realTimeElapsed)
		{
			var route = Program.CurrentRoute?.Sections;
			if (route == null)
			{
				return;
			}

			Connection connection = Program.Connection;
			if (connection == null || Program.MultiplayerAiHostMode)
			{
				// A run that is not being judged must not speak when it next is.
				Watcher.Reset(route);
				return;
			}

			TrainBase player = global::TrainManager.TrainManagerBase.PlayerTrain;
			bool haveTrain = player != null && player.Cars != null && player.Cars.Length > 0 && player.Cars[0] != null;

			double realDt = realTimeElapsed > 0 && !double.IsNaN(realTimeElapsed) && !double.IsInfinity(realTimeElapsed) ? realTimeElapsed : 0;
			// Real time counts only while the simulation is on screen, so a pause is excused.
			bool simulationRunning = Program.Renderer.CurrentInterface == InterfaceType.Normal;
			double timeFactor = MainLoop.TimeFactor > 0 ? MainLoop.TimeFactor : 1;

			Watcher.Frame(route, new FalseAspectFrame
			{
				Train = haveTrain ? player : null,
				Front = haveTrain ? player.FrontCarTrackPosition : 0,
				Speed = haveTrain ? player.CurrentSpeed : 0,
				// No AI is driving the train.
				PersonDriving = haveTrain && player.AI == null,
				Connected = connection.Data != null && connection.IsConnected && !connection.IsDisconnectRequested,
				Jumping = haveTrain && player.StationState == OpenBveApi.Trains.TrainStopState.Jumping,
				ClientId = connection.Data?.ID ?? -1,
				DtReal = simulationRunning ? realDt : 0,
				// The world's time is what may run past a red.
				DtSimulated = realDt * timeFactor,
				TimeFactor = timeFactor,
				RouteTime = Program.CurrentRoute.SecondsSinceMidnight,
				SharedClock = RouteManager2.SignalManager.SignalLampClock.Shared,
				FlashClock = RouteManager2.SignalManager.SignalLampClock.Local
			});
		}

		/// <summary>Forgets a run's observations, for a route whose marks are no longer the ones it saw.</summary>
		internal static void Reset()
		{
			Watcher.Reset(Program.CurrentRoute?.Sections);
		}

		private static void Send(FalseAspectSeenData report)
		{
			Connection connection = Program.Connection;
			if (connection?.Data == null)
			{
				return;
			}

			connection.SendData(PacketBuilder.Init().SetType(PacketType.CLIENT_FALSE_ASPECT_SEEN).AddData(report).Build());
		}

		private static void Note(string kind, (string, object)[] fields)
		{
			if (!Program.MultiplayerTestMode)
			{
				return;
			}

			var all = new (string, object)[fields.Length + 1];
			all[0] = ("kind", kind);
			Array.Copy(fields, 0, all, 1, fields.Length);
			MultiplayerTestMetrics.Emit("false_aspect", all);
		}
	}
}
