using System;
using System.Globalization;
using Multiplayer;
using Multiplayer.Data;
using Multiplayer.Diagnostics;
using TrainManager;
using TrainManager.Trains;

namespace OpenBve.Multiplayer
{
	/// <summary>Putting down a player who was launched to a place other than a station (a signal).</summary>
	/// <remarks>A station is a place the world already has: openBVE stops trains at it and the dispatcher places remote
	/// players at it. A signal is not one — openBVE does not register signals as route blocks, so a train cannot be put
	/// down "at" one directly. Instead the player is launched to the place, which falls out of the operator's approach
	/// by the normal means, and once the world has loaded and the place fits safely around the train the train is put
	/// down there.</remarks>
	internal static class LaunchPlacement
	{
		/// <summary>How long after the stand's solid state is up before the place is judged safe to put the train down at.
		/// World geometry over a remote stand resolves only after the driver has looked at it, and clearance needs that geometry.</summary>
		internal const double SettleSeconds = 3f;

		/// <summary>How long between checks that the place is clear.</summary>
		internal const double RecheckSeconds = 2f;

		private static LaunchCommandData pending;
		private static bool worldReady;
		private static double sinceReady;
		private static double sinceChecked;
		private static string lastReason;
		private static DateTime launchedUtc;

		/// <summary>Whether this player is waiting to be put down at a place the game named at launch.</summary>
		internal static bool Waiting => pending != null;

		/// <summary>Whether reports should be withheld until the player is at the place: until then the train in the
		/// world is not where it will be, and the sim would be told the wrong thing.</summary>
		internal static bool HoldsReports => pending != null;

		/// <summary>Records the place this player was launched to, if the launch was to one.</summary>
		internal static void Note(LaunchCommandData launch)
		{
			// Clearing state first means a launch that is not to a place still drops any earlier
			// pending one.
			Reset();
			if (launch == null || !launch.AtPlace || !SpawnRules.IsFinite(launch.Front)) return;
			pending = launch;
			launchedUtc = DateTime.UtcNow;
			Program.FileSystem.AppendToLogFile("multiplayer: launched to start at " + Place(launch) + ", front at " + Metres(launch.Front)
				+ " (spawn request " + launch.RequestId + "); the train is put down there once the world has loaded.", true);
		}

		/// <summary>The stand's solid state is up: world geometry is loaded (however approximately) and scenery is
		/// active, so placement and clearance can be had. Returns whether there was a place to put the train down at.</summary>
		internal static bool WorldReady()
		{
			// Without a pending place, worldReady stays false and Update does nothing.
			if (pending == null) return false;
			worldReady = true;
			sinceReady = 0;
			// Starting this at the recheck interval makes the first check fall due as soon as the
			// settle time is over, rather than a further RecheckSeconds later. With 3 s and 2 s,
			// checks fall at 3 s, 5 s, 7 s after ready.
			sinceChecked = RecheckSeconds;
			MultiplayerLifecycle.Report(OperatorLifecycleState.TakingControl, 100, "Being put down at " + Place(pending) + ".");
			return true;
		}

		/// <summary>Per tick: once the world has had time to resolve, checks the place is clear and puts the train there.</summary>
		internal static void Update(double realTimeElapsed)
		{
			if (pending == null || !worldReady) return;
			var own = TrainManagerBase.PlayerTrain;
			// With no train or no cars, the timers do not advance.
			if (own?.Cars == null || own.Cars.Length == 0) return;

			// Power is cut and the emergency brake applied on every tick, before the timing gate,
			// so the train cannot move at any point while it waits.
			own.Handles.Power.ApplyState(0, false, false);
			EmergencyBrakeMonitor.Noting(own, EmergencyBrakeCause.Spawning);
			own.Handles.EmergencyBrake.Apply();

			sinceReady += realTimeElapsed;
			sinceChecked += realTimeElapsed;
			// Both gates must pass: the world has settled, and a recheck is due.
			if (sinceReady < SettleSeconds || sinceChecked < RecheckSeconds) return;
			sinceChecked = 0;

			SpawnProbeResultData answer = SpawnPlacement.CheckLaunch(pending, own);

			// A test can ask for the place to be taken for a while, however clean it is, so the wait for it to clear is
			// seen and its ending logged. Nothing when no test asked.
			double holdFor = MultiplayerTestDiagnostics.LaunchPlaceTakenSeconds;
			// The hold counts from ready, not from the first check. With a 4 s hold, clear answers
			// are refused until 7 s after ready.
			if (answer.Clear && holdFor > 0 && sinceReady < SettleSeconds + holdFor)
				answer = SpawnRules.Refused("a test is holding the place taken for " + holdFor.ToString("0", CultureInfo.InvariantCulture) + " s.");

			// A clear answer without a finite front is not used and falls through to the waiting
			// path.
			if (answer.Clear && SpawnRules.IsFinite(answer.Front))
			{
				PutDown(own, answer);
				return;
			}

			string reason = DispatcherText.Reason(answer.Reason);
			// Any refusal that is not impossible keeps the player waiting, with no limit on how
			// long.
			if (answer.Impossible)
			{
				// The place cannot be had in this game: the player starts at the station after all, rather than waiting
				// for something that will never come.
				GiveUp(reason);
				return;
			}

			// The message, report, log and metric go out only when the reason changes, so repeated
			// checks with the same refusal stay quiet.
			if (string.Equals(reason, lastReason, StringComparison.Ordinal)) return;
			lastReason = reason;
			MultiplayerMessages.Show("Waiting to be put down at " + Place(pending) + ": " + reason, OpenBveApi.Colors.MessageColor.Orange);
			MultiplayerLifecycle.Report(OperatorLifecycleState.TakingControl, 100,
				"Waiting for " + Place(pending) + " to clear: " + reason);
			Program.FileSystem.AppendToLogFile("multiplayer: the place this player was launched to is not clear yet: " + reason, true);
			MultiplayerTestMetrics.Emit("launch_place_waiting", new System.ValueTuple<string, object>[]
			{
				("requestId", pending.RequestId),
				("kind", pending.PlaceKind.ToString()),
				("front", pending.Front),
				("reason", reason)
			});
		}

		private static void PutDown(TrainBase own, SpawnProbeResultData answer)
		{
			// The launch is captured before pending is cleared, because the log, message and
			// metric below still need it.
			LaunchCommandData launch = pending;
			double front = answer.Front;
			// A difference of more than 0.5 m is logged, but this game's front is always the one
			// used.
			if (Math.Abs(front - launch.Front) > 0.5)
				Program.FileSystem.AppendToLogFile("multiplayer: the server's game put this train's front at " + Metres(launch.Front) + " and this game at "
					+ Metres(front) + "; it is put down at this game's.", true);

			// The doors are shut before the jump.
			AiDirector.ShutTheDoors(own);
			own.ResumeAtPosition(front, launch.RailIndex);
			// This comes after the jump, so the monitor's baseline is the new position.
			SignalViolationMonitor.Rebaseline();
			Program.TrainManager.JumpTFO();
			// The brake is applied again after the move, so the train stands braked until the
			// driver releases it, as the message asks.
			own.Handles.Power.ApplyState(0, false, false);
			EmergencyBrakeMonitor.Noting(own, EmergencyBrakeCause.Spawning);
			own.Handles.EmergencyBrake.Apply();

			// Clearing pending ends Waiting and HoldsReports, so reports can flow again.
			pending = null;
			worldReady = false;
			lastReason = null;
			TrainPositionSender.NeedToUpdateForNewOperator = true;

			own.GetCarEndSpan(out double rear, out double frontNow);
			Program.FileSystem.AppendToLogFile("multiplayer: put down at " + Place(launch) + ": front at " + Metres(frontNow) + ", rear at "
				+ Metres(rear) + " on rail " + launch.RailIndex + ".", true);
			MultiplayerMessages.Show("You start at " + Place(launch) + ". Release the emergency brake when you are ready.", OpenBveApi.Colors.MessageColor.Green);
			MultiplayerLifecycle.Report(OperatorLifecycleState.TookControl, 100, null);

			MultiplayerTestMetrics.Emit("launch_place_placed", new System.ValueTuple<string, object>[]
			{
				("requestId", launch.RequestId),
				("kind", launch.PlaceKind.ToString()),
				("stationIndex", launch.StationIndex),
				("signalSection", launch.SignalSection),
				("signalPosition", launch.PlaceKind == SpawnLocationKind.Signal ? launch.TrackPosition : double.NaN),
				("launchFront", launch.Front),
				("front", frontNow),
				("rear", rear),
				("railIndex", launch.RailIndex),
				("waitedSeconds", (DateTime.UtcNow - launchedUtc).TotalSeconds)
			});
		}

		private static void GiveUp(string reason)
		{
			LaunchCommandData launch = pending;
			pending = null;
			worldReady = false;
			lastReason = null;
			TrainPositionSender.NeedToUpdateForNewOperator = true;
			Program.FileSystem.AppendToLogFile("multiplayer: the place this player was launched to cannot be had in this game (" + reason
				+ "); the player starts at the joining station instead.", true);
			MultiplayerMessages.Show("You could not be put down at " + Place(launch) + " (" + reason + "), so you start at the first station instead.",
				OpenBveApi.Colors.MessageColor.Orange);
			MultiplayerLifecycle.Report(OperatorLifecycleState.TookControl, 100, null);
			MultiplayerTestMetrics.Emit("launch_place_given_up", new System.ValueTuple<string, object>[]
			{
				("requestId", launch.RequestId),
				("kind", launch.PlaceKind.ToString()),
				("reason", reason)
			});
		}

		/// <summary>For a new round.</summary>
		internal static void Reset()
		{
			pending = null;
			worldReady = false;
			sinceReady = 0;
			sinceChecked = 0;
			lastReason = null;
		}

		private static string Place(LaunchCommandData launch)
		{
			switch (launch.PlaceKind)
			{
				case SpawnLocationKind.Station:
					return StationJumpRequester.StationName(launch.StationIndex, launch.StationName);
				case SpawnLocationKind.Signal:
					return "the signal at " + Kilometres(launch.TrackPosition);
				default:
					// An unknown kind is named by the front position.
					return Kilometres(launch.Front);
			}
		}

		private static string Kilometres(double position)
		{
			// For example, 12340 m gives "12.34 km".
			return (position / 1000).ToString("0.00", CultureInfo.InvariantCulture) + " km";
		}

		private static string Metres(double position)
		{
			return position.ToString("0.0", CultureInfo.InvariantCulture) + " m";
		}
	}
}
