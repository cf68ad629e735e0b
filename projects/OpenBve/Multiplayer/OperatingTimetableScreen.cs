using System;
using System.Collections.Generic;
using System.Diagnostics;
using LibRender2.Overlays;
using Multiplayer;
using Multiplayer.Data;
using Multiplayer.Diagnostics;
using OpenBve.Input;
using OpenBveApi.Input;
using OpenBveApi.Interface;
using static OpenBveApi.Interface.Translations;
using OpenBveApi.Runtime;
using RouteManager2.SignalManager;
using RouteManager2.Stations;
using TrainManager.Trains;

namespace OpenBve.Multiplayer
{
	/// <summary>Runs the operating timetable for the player's train in a multiplayer session - tracking station visits, reporting them, and serving the overlay's view, lateness and scroll position.</summary>
	internal static class OperatingTimetableScreen
	{
		private static readonly object Gate = new object();
		private static readonly TimetableRunWatch Watch = NewWatch();
		private static readonly List<KeyValuePair<int, string>> Recorded = new List<KeyValuePair<int, string>>();
		private static List<TimetableStation> stations;
		private static RouteStation[] stationsFor;
		private static int stationsCars = -1;

		private static TimetableRunTracker Tracker
		{
			get { return Watch.Tracker; }
		}

		/// <summary>True when the overlay can be drawn: a session that has joined, a route with stations, and a cab.</summary>
		internal static bool Available
		{
			get
			{
				if (Program.Connection?.Data == null || !Loading.Complete)
				{
					return false;
				}

				if (global::TrainManager.TrainManagerBase.PlayerTrain == null)
				{
					// No cab yet.
					return false;
				}

				if (Program.CurrentRoute?.Stations == null)
				{
					return false;
				}

				return Program.CurrentRoute.Stations.Length > 0;
			}
		}

		/// <summary>True while the overlay is on screen.</summary>
		internal static bool Showing
		{
			get { return Available && Program.Renderer.CurrentTimetable == DisplayedTimetable.Multiplayer; }
		}
		private static readonly System.Diagnostics.Stopwatch Clock = System.Diagnostics.Stopwatch.StartNew();

		private static double manualTop = double.NaN;
		private const double ScrollRowsPerSecond = 8.0;
		private const long ManualScrollMs = 10000L;
		private static long manualUntilMs;
		private static double lastTop;
		internal static void Reset()
		{
			lock (Gate)
			{
				Watch.Reset();
				Recorded.Clear();
				stations = null;
				stationsFor = null;
				stationsCars = -1;
				manualTop = double.NaN;
				manualUntilMs = 0;
				lastTop = 0;
			}
		}

		/// <summary>Runs the timetable for the player's train - called once per rendered frame while in the cab.</summary>
		internal static void Update()
		{
			if (!Available || MultiplayerLifecycle.State != OperatorLifecycleState.Initialized)
			{
				return;
			}

			// An AI host keeps no timetable of its own.
			if (Program.MultiplayerAiHostMode)
			{
				return;
			}

			global::TrainManager.Trains.TrainBase train = global::TrainManager.TrainManagerBase.PlayerTrain;
			if (train.Cars == null || train.Cars.Length == 0)
			{
				return;
			}

			lock (Gate)
			{
				List<TimetableStation> route = Stations(train);
				TrainTimetableData timetable = TimetableForPlayer();
				long now = MultiplayerClock.NowUnixMs;

				Watch.Frame(
					timetable,
					route,
					Program.CurrentRoute.PlayerFirstStationIndex,
					now,
					train.FrontCarTrackPosition,
					train.CurrentSpeed,
					train.Station,
					Arrived(train));

				if (Recorded.Count > 0)
				{
					Report(timetable, route, now, train);
				}
			}
		}

		/// <summary>True when the train is at a station, boarding or done boarding.</summary>
		internal static bool Arrived(TrainBase train)
		{
			return train.Station >= 0
				&& (train.StationState == OpenBveApi.Trains.TrainStopState.Completed || train.StationState == OpenBveApi.Trains.TrainStopState.Boarding);
		}
		/// <summary>A train has just been put back on the timetable - resuming the watch from the train it was taken over from.</summary>
		/// <param name="stationIndex">The nearest timetabled stop, at or behind where the train is, that it has not already made.</param>
		/// <param name="takenOverTrainId">The train changed hands from.</param>
		internal static void Resume(int stationIndex, int takenOverTrainId)
		{
			lock (Gate)
			{
				Watch.Resume(stationIndex, TimetablePassThrough.TimetableFor(takenOverTrainId), TimetableForPlayer());
			}
		}
		private static void Note(int stationIndex, string kind, long unixMs)
		{
			Recorded.Add(new KeyValuePair<int, string>(stationIndex, kind));
		}

		private static TimetableRunWatch NewWatch()
		{
			TimetableRunWatch watch = new TimetableRunWatch();
			watch.Tracker.Recorded = Note;
			return watch;
		}
		/// <summary>Sends the visits the timetable just settled and records the official line for each.</summary>
		private static void Report(TrainTimetableData timetable, List<TimetableStation> route, long now, TrainBase train)
		{
			OperatingTimetableModel model = OperatingTimetable.Build(
				timetable, route, Tracker, now, train.FrontCarTrackPosition,
				train.MultiplayerImmobilized, Program.CurrentRoute.PlayerFirstStationIndex);

			Connection connection = Program.Connection;

			for (int i = 0; i < Recorded.Count; i++)
			{
				KeyValuePair<int, string> record = Recorded[i];

				if (connection?.Data != null)
				{
					StationVisitSender.Send(connection, connection.Data.ID, record.Key, record.Value, now);
				}

				TimetableRow row = model.Rows.Find(r => r.StationIndex == record.Key);
				string name = record.Key >= 0 && record.Key < route.Count ? route[record.Key].Name : string.Empty;
				double variance = row?.VarianceSeconds ?? double.NaN;

				MultiplayerTestMetrics.Emit("timetable_actual",
					("stationIndex", record.Key),
					("stationName", name),
					("kind", record.Value),
					("unixMs", now),
					("status", row?.Status.ToString() ?? "NotInRun"),
					("varianceSeconds", double.IsNaN(variance) ? "none" : (object)variance),
					("startedUnixMs", model.StartedUnixMs),
					("performanceSeconds", model.PerformanceSeconds.HasValue ? (object)model.PerformanceSeconds.Value : "none"));

				Program.FileSystem.AppendToLogFile("multiplayer: timetable: " + record.Value + " " + name + " (station " + record.Key + ")" + (double.IsNaN(variance) ? string.Empty : ", " + TimetableVariance.Format(variance) + " against the timetable"), true);
			}

			Recorded.Clear();
		}

		/// <summary>Everything the overlay and the cab board need, computed once under the lock.</summary>
		internal static OperatingTimetableView View()
		{
			TrainBase train = global::TrainManager.TrainManagerBase.PlayerTrain;
			TrainTimetableData timetable = TimetableForPlayer();
			long now = MultiplayerClock.NowUnixMs;

			OperatingTimetableModel model;
			lock (Gate)
			{
				model = OperatingTimetable.Build(timetable, Stations(train), Tracker, now, train.FrontCarTrackPosition, train.MultiplayerImmobilized, Program.CurrentRoute.PlayerFirstStationIndex);
			}

			string unit = Interface.CurrentOptions.UnitOfSpeed ?? string.Empty;
			return new OperatingTimetableView
			{
				Model = model,
				Timetable = timetable,
				NowUnixMs = now,
				UtcOffsetMinutes = MultiplayerClock.UtcOffsetMinutes,
				// The train and route as they appear in the log's own header.
				Train = Game.LogTrainName ?? string.Empty,
				RouteFile = Game.LogRouteName ?? string.Empty,
				Miles = unit.IndexOf("mph", StringComparison.OrdinalIgnoreCase) >= 0,
				Speed = train.CurrentSpeed
			};
		}
		/// <summary>Lateness in seconds of the player's train at a given station - the AI dwell's question. Null when this client does not own the train, or the timetable is unavailable.</summary>
		/// <param name="train">The train.</param>
		/// <param name="stationIndex">The route station index.</param>
		internal static double? ArrivalLateness(OpenBveApi.Trains.AbstractTrain train, int stationIndex)
		{
			if (!Available || !ReferenceEquals(train, global::TrainManager.TrainManagerBase.PlayerTrain))
			{
				return null;
			}

			TrainBase player = global::TrainManager.TrainManagerBase.PlayerTrain;
			TrainTimetableData timetable = TimetableForPlayer();
			long now = MultiplayerClock.NowUnixMs;

			OperatingTimetableModel model;
			lock (Gate)
			{
				model = OperatingTimetable.Build(timetable, Stations(player), Tracker, now, player.FrontCarTrackPosition, player.MultiplayerImmobilized, Program.CurrentRoute.PlayerFirstStationIndex);
			}

			double result = double.NaN;
			foreach (TimetableRow row in model.Rows)
			{
				if (row.StationIndex == stationIndex && row.ScheduledArrivalUnixMs != 0)
				{
					result = (now - row.ScheduledArrivalUnixMs) / 1000.0;
				}
			}

			MultiplayerTestMetrics.Emit("timetable_arrival_message",
				("stationIndex", stationIndex),
				("latenessSeconds", double.IsNaN(result) ? "none" : (object)result));

			return result;
		}

		/// <summary>The scheduled departure from a stop, as the AI dwell reads it. 0 when there is no timetable.</summary>
		/// <param name="stationIndex">The route station index.</param>
		internal static long ScheduledDeparture(int stationIndex)
		{
			if (!Available)
			{
				return 0;
			}

			TrainBase train = global::TrainManager.TrainManagerBase.PlayerTrain;
			TrainTimetableData timetable = TimetableForPlayer();

			if (timetable == null)
			{
				return 0;
			}

			OperatingTimetableModel model;
			lock (Gate)
			{
				model = OperatingTimetable.Build(timetable, Stations(train), Tracker, MultiplayerClock.NowUnixMs,
					train.FrontCarTrackPosition, train.MultiplayerImmobilized, Program.CurrentRoute.PlayerFirstStationIndex);
			}

			return global::Multiplayer.Data.AiDwell.ScheduledDeparture(model, stationIndex);
		}

		/// <summary>Lateness of the player's train against the performance line, in seconds - the number being watched. NaN when there is nothing to measure by.</summary>
		internal static double LatenessSeconds()
		{
			if (!Available)
			{
				return double.NaN;
			}

			TrainBase train = global::TrainManager.TrainManagerBase.PlayerTrain;
			TrainTimetableData timetable = TimetableForPlayer();

			if (timetable == null || train?.Cars == null || train.Cars.Length == 0)
			{
				return double.NaN;
			}

			OperatingTimetableModel model;
			lock (Gate)
			{
				model = OperatingTimetable.Build(timetable, Stations(train), Tracker, MultiplayerClock.NowUnixMs,
					train.FrontCarTrackPosition, train.MultiplayerImmobilized, Program.CurrentRoute.PlayerFirstStationIndex);
			}

			return model.PerformanceSeconds ?? double.NaN;
		}

		/// <summary>Scrolls the timetable a row in a direction.</summary>
		/// <param name="direction">Up or down.</param>
		/// <param name="timeElapsed">The time elapsed this frame.</param>
		internal static void Scroll(double direction, double timeElapsed)
		{
			lock (Gate)
			{
				if (double.IsNaN(manualTop))
				{
					manualTop = lastTop;
				}

				manualTop += direction * ScrollRowsPerSecond * timeElapsed;
				manualUntilMs = Clock.ElapsedMilliseconds + ManualScrollMs;
			}
		}

		/// <summary>The index of the topmost row to draw - centered on the present station, unless the player has scrolled away from it.</summary>
		/// <param name="visibleRows">The number of rows which fit on screen.</param>
		/// <param name="rowCount">The number of rows there are.</param>
		/// <param name="focusIndex">The present station's index.</param>
		internal static int TopRow(int visibleRows, int rowCount, int focusIndex)
		{
			lock (Gate)
			{
				double maxTop = Math.Max(0, rowCount - visibleRows);
				double top;

				if (!double.IsNaN(manualTop) && Clock.ElapsedMilliseconds < manualUntilMs)
				{
					manualTop = Math.Max(0.0, Math.Min(maxTop, manualTop));
					top = manualTop;
				}
				else
				{
					manualTop = double.NaN;
					top = Math.Max(0.0, Math.Min(maxTop, focusIndex - visibleRows / 3));
				}

				lastTop = top;
				return (int)Math.Round(top);
			}
		}
		/// <summary>The key bound to a command, written out for the overlay's instructions. The fallback when it has none.</summary>
		/// <param name="command">The command.</param>
		/// <param name="fallback">The text to use.</param>
		internal static string KeyName(OpenBveApi.Interface.Translations.Command command, string fallback)
		{
			if (Interface.CurrentControls == null)
			{
				return fallback;
			}

			foreach (OpenBveApi.Interface.Control control in Interface.CurrentControls)
			{
				if (control.Command != command || control.Method != OpenBveApi.Interface.ControlMethod.Keyboard)
				{
					continue;
				}

				string text = string.Empty;
				if ((control.Modifier & KeyboardModifier.Ctrl) != 0)
				{
					text += "Ctrl+";
				}

				if ((control.Modifier & KeyboardModifier.Shift) != 0)
				{
					text += "Shift+";
				}

				if ((control.Modifier & KeyboardModifier.Alt) != 0)
				{
					text += "Alt+";
				}

				return text + control.Key;
			}

			return fallback;
		}

		private static TrainTimetableData TimetableForPlayer()
		{
			return Program.Connection?.Data == null
				? null
				: TimetablePassThrough.TimetableFor(Program.Connection.Data.ID);
		}

		private static List<TimetableStation> Stations(TrainBase train)
		{
			RouteStation[] route = Program.CurrentRoute.Stations;

			if (stations != null && ReferenceEquals(stationsFor, route) && stationsCars == train.NumberOfCars)
			{
				return stations;
			}

			stations = StationsFor(train, route);
			stationsFor = route;
			stationsCars = train.NumberOfCars;
			return stations;
		}

		/// <summary>The route's stations in the terms the simulation uses - each calling at this composition's stop, position included.</summary>
		/// <param name="train">The train.</param>
		/// <param name="route">The route's stations.</param>
		internal static List<TimetableStation> StationsFor(TrainBase train, RouteStation[] route)
		{
			var result = new List<TimetableStation>(route.Length);

			for (int i = 0; i < route.Length; i++)
			{
				int stopIndex = route[i].Stops != null && route[i].Stops.Length > 0
					? route[i].GetStopIndex(train) : -1;

				result.Add(new TimetableStation
				{
					Name = route[i].Name ?? string.Empty,
					// Whether the train calls here.
					Calls = route[i].StopsHere(train),
					Dummy = route[i].Dummy,
					StopPosition = stopIndex >= 0 ? route[i].Stops[stopIndex].TrackPosition : route[i].DefaultTrackPosition,
					ForwardTolerance = stopIndex >= 0 ? route[i].Stops[stopIndex].ForwardTolerance : 5.0
				});
			}

			return result;
		}
	}

	/// <summary>The working view of the timetable, gathered under the lock.</summary>
	internal sealed class OperatingTimetableView
	{
		internal OperatingTimetableModel Model;
		internal TrainTimetableData Timetable;
		internal long NowUnixMs;
		internal int UtcOffsetMinutes;
		internal string Train;
		internal string RouteFile;
		internal bool Miles;
		internal double Speed;
	}
}
