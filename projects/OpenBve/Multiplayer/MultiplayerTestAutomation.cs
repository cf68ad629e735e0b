/*
 * Runs a scripted multiplayer test scenario inside the simulator. Initialize reads a
 * semicolon-separated script, from an environment variable or a file, into a list of steps.
 * OnSimulationReady starts the script, first waiting for a peer barrier when one is enabled. Tick
 * is then called each frame with the real elapsed seconds and drives the current step.
 * BeginCurrentStep runs steps that finish at once back to back and stops at the first one that
 * must be ticked until it advances, times out or fails. Static fields share the step index, the
 * seconds spent in the step and per-step flags, and completing or failing writes a JSON result and
 * schedules the program to quit.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using static OpenBve.Game;
using Multiplayer;
using Multiplayer.Data;
using Multiplayer.Diagnostics;
using OpenBveApi.Colors;
using OpenBveApi.Routes;
using OpenBveApi.Runtime;
using OpenBveApi.Trains;
using RouteManager2;
using RouteManager2.SignalManager;
using LibRender2;
using LibRender2.Cameras;
using LibRender2.Overlays;
using LibRender2.Trains;
using LibRender2.Viewports;
using OpenBveApi.Math;
using TrainManager;
using TrainManager.Car;
using TrainManager.Handles;
using TrainManager.Trains;
using MathCameraAlignment = LibRender2.Cameras.CameraAlignment;

namespace OpenBve.Multiplayer
{
    /// <summary>
    /// All state is static, so one process runs at most one scenario. The step methods change train
    /// handles and renderer state directly, with no locking. The only other thread started here is
    /// the exit thread created by ScheduleScenarioExit.
    /// </summary>
    internal static class MultiplayerTestAutomation
    {
        /// <summary>
        /// True only in multiplayer test mode and only once parsing has kept at least one step.
        /// Tick and OnSimulationReady return at once otherwise, so a blank or missing script leaves
        /// the simulator untouched.
        /// </summary>
        internal static bool HasScenario => Program.MultiplayerTestMode && Steps.Count > 0;

        /// <summary>
        /// State reaches Completed or Failed only through CompleteScenario and FailScenario, and
        /// both values are final for the scenario.
        /// </summary>
        internal static bool IsCompleted => State == StepState.Completed;
        internal static bool IsFailed => State == StepState.Failed;

        internal static void Initialize()
        {
            // Interlocked.Exchange stores 1 and returns the old value, so only the first call in
            // test mode goes on, even if Initialize is reached twice. Outside test mode the flag
            // is left at 0.
            if (!Program.MultiplayerTestMode || Interlocked.Exchange(ref Started, 1) != 0)
            {
                return;
            }

            // The inline script wins. The file named by the second variable is read only when the
            // inline script is empty or whitespace, and a path that does not exist is passed over
            // without error.
            string script = Environment.GetEnvironmentVariable("OPENBVE_MP_TEST_SCRIPT");
            if (string.IsNullOrWhiteSpace(script))
            {
                string scriptFile = Environment.GetEnvironmentVariable("OPENBVE_MP_TEST_SCRIPT_FILE");
                if (!string.IsNullOrWhiteSpace(scriptFile) && File.Exists(scriptFile))
                {
                    script = File.ReadAllText(scriptFile);
                }
            }

            // With no script the step list stays empty. HasScenario then stays false, and the
            // metrics, barrier and artifact directory are never set up.
            if (string.IsNullOrWhiteSpace(script))
            {
                return;
            }

            // The artifact directory is set before the metrics sink, which receives it.
            // WriteScenarioResult later reuses it as the folder for the result file.
            MultiplayerTestRenderCapture.ArtifactDir = Environment.GetEnvironmentVariable("OPENBVE_MP_TEST_ARTIFACT_DIR");
            MultiplayerTestMetrics.Initialize(message => Program.FileSystem.AppendToLogFile(message, true), MultiplayerTestRenderCapture.ArtifactDir);
            MultiplayerTestBarrier.Initialize();
            // Parsing waits until metrics and the barrier are ready. The step count logged next is
            // what ParseScript kept after dropping empty commands.
            ParseScript(script);
            MultiplayerHitchLog.WriteAlways($"OPENBVE_MP_TEST: scenario loaded ({Steps.Count} steps)");
            MultiplayerTestMetrics.Emit("scenario_loaded", ("steps", Steps.Count));
        }

        internal static void OnSimulationReady()
        {
            if (!HasScenario)
            {
                return;
            }

            // This instant is where the elapsed seconds reported by CompleteScenario start, so any
            // time spent waiting on the barrier counts toward them.
            SimulationReadyUtc = DateTime.UtcNow;
            MultiplayerTestBarrier.MarkSimulationReady();

            // With the barrier enabled but not yet armed, the scenario is parked in WaitingBarrier
            // and Tick polls the barrier on every frame. With the barrier disabled, the scenario
            // starts on this call.
            if (MultiplayerTestBarrier.IsEnabled && !MultiplayerTestBarrier.IsScenarioArmed())
            {
                State = StepState.WaitingBarrier;
                MultiplayerHitchLog.WriteAlways("OPENBVE_MP_TEST: simulation ready, waiting for peer barrier");
                MultiplayerTestMetrics.Emit("barrier_waiting");
                return;
            }

            if (MultiplayerTestBarrier.IsEnabled)
            {
                MultiplayerHitchLog.WriteAlways("OPENBVE_MP_TEST: barrier already armed, starting scenario");
                MultiplayerTestMetrics.Emit("barrier_armed");
            }

            BeginScenarioAfterBarrier();
        }

        /// <summary>
        /// Both start paths end here: straight from OnSimulationReady, or from Tick once the
        /// barrier arms. Resetting StepIndex and StepElapsed first matters, because several tick
        /// handlers treat a StepElapsed of zero as their first frame. The watchdog gets a heartbeat
        /// before the first step runs, and any leading immediate steps run on this same call.
        /// </summary>
        private static void BeginScenarioAfterBarrier()
        {
            State = StepState.Running;
            StepIndex = 0;
            StepElapsed = 0;
            MultiplayerHitchLog.BeginRuntimeWindow();
            MultiplayerTestWatchdog.Start();
            MultiplayerTestWatchdog.TouchHeartbeat();
            MultiplayerHitchLog.WriteAlways("OPENBVE_MP_TEST: scenario started");
            Program.FlushMultiplayerTestHitchSummary();
            MultiplayerTestMetrics.Emit("scenario_started");
            BeginCurrentStep();
        }

        /// <summary>
        /// Called once per frame with real elapsed seconds. While the barrier is pending it only
        /// keeps the heartbeat and polls. While running, it samples lamps, the own train and the
        /// mixed-consist tester, re-applies held brakes, and then passes the frame to the current
        /// step by comparing its command string. Every command that ExecuteImmediateStep leaves
        /// pending has a branch below.
        /// </summary>
        internal static void Tick(double realElapsed)
        {
            if (!HasScenario)
            {
                return;
            }

            if (State == StepState.WaitingBarrier)
            {
                MultiplayerTestWatchdog.TouchHeartbeat();
                if (MultiplayerTestBarrier.IsScenarioArmed())
                {
                    MultiplayerHitchLog.WriteAlways("OPENBVE_MP_TEST: barrier armed, starting scenario");
                    MultiplayerTestMetrics.Emit("barrier_armed");
                    BeginScenarioAfterBarrier();
                }
                return;
            }

            if (State != StepState.Running)
            {
                return;
            }

            // These traces run on every running frame whatever the step, so lamp changes and
            // own-train rows are recorded during waits as well as during active steps.
            TraceFailedLamps();
            TraceOwnTrain(realElapsed);
            MixedConsistTesting.Tick(realElapsed);
            // HoldingBrakes is set by the 'brakes' step. While it is set, the brakes are applied
            // before the step runs, so a step that sets handles itself, such as a drive, sets them
            // after the hold on that frame.
            if (HoldingBrakes)
            {
                HoldBrakes();
            }

            // This is a backstop. AdvanceStep already completes the scenario when it runs past the
            // last step, and CompleteScenario returns at once when the state is Completed or
            // Failed.
            if (StepIndex >= Steps.Count)
            {
                CompleteScenario();
                return;
            }

            Step step = Steps[StepIndex];
            // WaitSeconds stays 0 when the argument did not parse, so such a wait ends on its
            // first frame. A 'wait 5' at 60 frames a second advances after about 300 frames.
            if (step.Command == "wait")
            {
                StepElapsed += realElapsed;
                if (StepElapsed >= step.WaitSeconds)
                {
                    AdvanceStep();
                }
                return;
            }

            // Like wait, but BrakeToStop runs every frame. It sets the driver handles once per
            // latch and forces the actual notches on each call.
            if (step.Command == "hold")
            {
                BrakeToStop();
                StepElapsed += realElapsed;
                if (StepElapsed >= step.WaitSeconds)
                {
                    AdvanceStep();
                }
                return;
            }

            // Both forms report the named sync point on every frame and move on once the barrier
            // says it is passed; sync-hold also keeps the train braked. StepElapsed only grows
            // while the point is not reached, and more than 180 seconds of waiting fails the
            // scenario.
            if (step.Command == "sync" || step.Command == "sync-hold")
            {
                if (step.Command == "sync-hold")
                {
                    BrakeToStop();
                }

                if (MultiplayerTestBarrier.ReachSyncPoint(step.Arg))
                {
                    AdvanceStep();
                    return;
                }

                StepElapsed += realElapsed;
                if (StepElapsed > 180.0)
                {
                    FailScenario("peer sync '" + step.Arg + "' timed out after 180s");
                }

                return;
            }

            // There is no time limit on this step: it waits for as long as the roster is not
            // ready.
            if (step.Command == "wait-roster")
            {
                if (IsRosterReady(step.Arg))
                {
                    AdvanceStep();
                }
                return;
            }

            // All three commands share one phased handler, which tells them apart by the command
            // string.
            if (step.Command == "station-jump" ||
                step.Command == "station-jump-spread" ||
                step.Command == "station-jump-refused")
            {
                TickStationJump(step, realElapsed);
                return;
            }

            // Any hand-back counted by AiDirector so far satisfies this step, including one taken
            // before the step began. The count is compared with zero, not with a value taken at
            // the step's start.
            if (step.Command == "wait-hand-back")
            {
                if (AiDirector.HandBacksTaken > 0)
                {
                    AdvanceStep();
                    return;
                }

                StepElapsed += realElapsed;
                if (StepElapsed > 300.0)
                {
                    FailScenario("no train was handed back to this player within 300s");
                }
                return;
            }

            if (step.Command == "accelerate-to")
            {
                TickAccelerate(step, realElapsed);
                return;
            }

            if (step.Command == "horn")
            {
                TickHorn(step, realElapsed);
                return;
            }

            if (step.Command == "drive-ahead" || step.Command == "drive-past-signal" ||
                step.Command == "drive-to")
            {
                TickDrive(step, realElapsed);
                return;
            }

            // A speed within 0.05 either way counts as standing. The limit comes from the argument
            // and defaults to 120 seconds when it is missing or not a number. For example,
            // 'wait-stopped 30' fails once 30 seconds pass without a stop.
            if (step.Command == "wait-stopped")
            {
                TrainBase train = TrainManagerBase.PlayerTrain;
                StepElapsed += realElapsed;
                if (train != null && Math.Abs(train.CurrentSpeed) <= 0.05)
                {
                    MultiplayerTestMetrics.Emit("stopped", ("seconds", StepElapsed), ("trackPosition", train.FrontCarTrackPosition), ("separationHold", train.MultiplayerSeparationHold));
                    AdvanceStep();
                    return;
                }
                double limit;
                limit = double.TryParse(step.Arg, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed) ? parsed : 120.0;
                if (StepElapsed > limit)
                {
                    FailScenario("the train did not come to a stand within " + limit.ToString("0", CultureInfo.InvariantCulture) + "s");
                }
                return;
            }

            if (step.Command == "profile")
            {
                TickProfile(step, realElapsed);
                return;
            }

            if (step.Command == "valve" || step.Command == "facing-valve")
            {
                TickValve(step, realElapsed);
                return;
            }

            if (step.Command == "wait-contact")
            {
                TickWaitContact(step, realElapsed);
                return;
            }

            if (step.Command == "adapter")
            {
                TickAdapter(step, realElapsed);
                return;
            }

            if (step.Command == "wait-adapter")
            {
                TickWaitAdapter(step, realElapsed);
                return;
            }

            // StepElapsed grows by at least a microsecond per frame, so the seconds emitted are
            // never zero even on a frame with no elapsed time. The default limit is 60 seconds.
            if (step.Command == "wait-cab")
            {
                StepElapsed += Math.Max(realElapsed, 1.0e-6);
                if (!CabSwitching.InHand)
                {
                    MultiplayerTestMetrics.Emit("cab_waited", ("seconds", StepElapsed));
                    MixedConsistTesting.CabState("waited");
                    AdvanceStep();
                    return;
                }
                double limit;
                limit = double.TryParse(step.Arg, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed) ? parsed : 60.0;
                if (StepElapsed > limit)
                {
                    FailScenario("the cab transfer was not over within " + limit.ToString("0", CultureInfo.InvariantCulture) + "s");
                }
                return;
            }

            // The step ends as soon as no tug test is running and reports the last tug's text and
            // result. If no tug is running when the step starts, it ends on its first frame. The
            // default limit is 30 seconds.
            if (step.Command == "wait-tug")
            {
                StepElapsed += Math.Max(realElapsed, 1.0e-6);
                if (!CouplerFailures.TugRunning)
                {
                    MultiplayerTestMetrics.Emit("tug_waited", ("seconds", StepElapsed), ("text", CouplerFailures.LastTugText), ("passed", CouplerFailures.LastTugPassed));
                    AdvanceStep();
                    return;
                }
                double limit;
                limit = double.TryParse(step.Arg, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed) ? parsed : 30.0;
                if (StepElapsed > limit)
                {
                    FailScenario("the tug test was not over within " + limit.ToString("0", CultureInfo.InvariantCulture) + "s");
                }
                return;
            }

            if (step.Command == "turn")
            {
                TickTurn(step, realElapsed);
                return;
            }

            // A copy sample is emitted every LampLevelSampleSeconds (0.25 s), and the step
            // advances after the given duration, 30 seconds by default. SinceCopySample is not
            // reset when the step starts, so the first sample can come sooner than a quarter
            // second into the step.
            if (step.Command == "trace-copies")
            {
                StepElapsed += realElapsed;
                SinceCopySample += realElapsed;
                if (SinceCopySample >= LampLevelSampleSeconds)
                {
                    SinceCopySample = 0;
                    EmitCopySamples();
                }

                double duration;
                duration = double.TryParse(step.Arg, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed) ? parsed : 30.0;
                if (StepElapsed >= duration)
                {
                    AdvanceStep();
                }
                return;
            }

        }

        /// <summary>Presses one of the horns of the train's driver car - primary, secondary or music - and
        /// stops it again once the given seconds are up.</summary>
        private static void TickHorn(Step step, double realElapsed)
        {
            // The argument is split on spaces into a slot name and seconds. 'horn music 2.5' gives
            // index 2 held for 2.5 s, and no argument gives the primary horn for 1 s. Any slot
            // word other than secondary or music falls back to primary.
            TrainBase train = TrainManagerBase.PlayerTrain;
            string[] args = (step.Arg ?? string.Empty).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            string slot = args.Length == 0 ? "primary" : args[0].ToLowerInvariant();
            int index = slot == "secondary" ? 1 : slot == "music" ? 2 : 0;
            double seconds;
            seconds = args.Length > 1 && double.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double parsedSeconds) ? parsedSeconds : 1.0;
            // A horn counts as present only if the driver car index lies within the car array and
            // that car has more horns than the chosen index. Without one the step still times out
            // normally and reports hasHorn false.
            int end = train != null ? train.DriverCar : -1;
            bool hasHorn = train?.Cars != null && end >= 0 && end < train.Cars.Length
                && train.Cars[end].Horns != null && train.Cars[end].Horns.Length > index;

            // StepElapsed is zero only on the step's first frame. That is when the horn is played
            // and the plugin is told; later frames only count time.
            if (StepElapsed <= 0)
            {
                if (hasHorn)
                {
                    train.Cars[end].Horns[index].Play();
                    train.Plugin?.HornBlow(index == 1 ? HornTypes.Secondary : index == 0 ? HornTypes.Primary : HornTypes.Music);
                }

                MultiplayerTestMetrics.Emit("own_horn_pressed", ("slot", index), ("hasHorn", hasHorn), ("seconds", seconds), ("trackPosition", train != null ? train.FrontCarTrackPosition : double.NaN), ("driverCar", end), ("driverCarPosition", hasHorn ? train.Cars[end].FrontAxle.Follower.TrackPosition : double.NaN));
            }

            StepElapsed += realElapsed;
            if (StepElapsed < seconds)
            {
                return;
            }

            // The horn is stopped on the frame where the held time reaches the requested seconds,
            // so the heldSeconds reported can exceed the request by up to one frame.
            if (hasHorn)
            {
                train.Cars[end].Horns[index].Stop();
            }

            MultiplayerTestMetrics.Emit("own_horn_released", ("slot", index), ("heldSeconds", StepElapsed));
            AdvanceStep();
        }

        /// <summary>Drives the local player's train up to a speed on full power, then shuts the power off
        /// and lets it coast; nothing brakes it.</summary>
        private static void TickAccelerate(Step step, double realElapsed)
        {
            // The target is in km/h and the speed is compared as |CurrentSpeed| × 3.6. So
            // 'accelerate-to 40' cuts the power once the train passes about 11.1 in either
            // direction, and an argument of zero or less fails the scenario.
            TrainBase train = TrainManagerBase.PlayerTrain;
            if (train == null)
            {
                return;
            }

            if (!double.TryParse(step.Arg, NumberStyles.Float, CultureInfo.InvariantCulture, out double targetKph) || targetKph <= 0.0)
            {
                FailScenario("accelerate-to takes a speed in km/h, not '" + (step.Arg ?? string.Empty) + "'");
                return;
            }

            // On the first frame the AI is removed and BrakingApplied is cleared, so a later brake
            // step sets the handles again. The emergency and service brakes are then released and
            // the power handle goes to its top notch.
            if (StepElapsed == 0.0)
            {
                train.AI = null;
                BrakingApplied = false;
                train.Handles.EmergencyBrake.Release();
                train.Handles.Brake.ApplyState(0, false, false);
                train.Handles.Power.ApplyState(train.Handles.Power.MaximumNotch, false, false);
                MultiplayerTestMetrics.Emit("accelerating", ("toKph", targetKph), ("trackPosition", train.FrontCarTrackPosition));
            }

            StepElapsed += realElapsed;
            if (Math.Abs(train.CurrentSpeed) * 3.6 >= targetKph)
            {
                // Only the power is shut off. The brakes stay released, so the train coasts into
                // whatever step follows.
                train.Handles.Power.ApplyState(0, false, false);
                MultiplayerTestMetrics.Emit("accelerated", ("speed", train.CurrentSpeed), ("seconds", StepElapsed), ("trackPosition", train.FrontCarTrackPosition));
                AdvanceStep();
                return;
            }

            // The 120 seconds run from the step's start. The failure message gives the speed
            // reached in km/h.
            if (StepElapsed > 120.0)
            {
                FailScenario("the train did not reach " + targetKph.ToString("0", CultureInfo.InvariantCulture) + " km/h within 120s (it runs at " + (Math.Abs(train.CurrentSpeed) * 3.6).ToString("0.0", CultureInfo.InvariantCulture) + ")");
            }
        }

        /// <summary>Drives the local player's train to a track position and leaves it stopped there, for
        /// stopping against a signal as well as for anywhere along the way.</summary>
        private static void TickDrive(Step step, double realElapsed)
        {
            // The argument is metres, then an optional speed in km/h that defaults to 20 when it
            // is missing, unreadable or not above zero. sign is -1 when the train runs in reverse,
            // so 'ahead' then means toward lower track positions.
            TrainBase train = TrainManagerBase.PlayerTrain;
            if (train == null)
            {
                return;
            }

            string[] args = (step.Arg ?? string.Empty).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (args.Length < 1 || !double.TryParse(args[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double metres))
            {
                FailScenario(step.Command + " takes metres and optionally a speed in km/h, not '" + (step.Arg ?? string.Empty) + "'");
                return;
            }

            double kph;
            kph = args.Length > 1 && double.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double parsedKph) && parsedKph > 0.0 ? parsedKph : 20.0;
            double sign = train.CurrentDirection == TrackDirection.Reverse ? -1.0 : 1.0;

            // The target is fixed on the first frame and kept in DriveTo. drive-ahead adds the
            // metres to the front car's position in the running direction. drive-to takes them as
            // an absolute track position. drive-past-signal starts from the next signal's
            // position. Example: 'drive-ahead 100' at 500 m running in reverse gives 400 m.
            if (StepElapsed == 0.0)
            {
                if (step.Command == "drive-ahead")
                {
                    DriveTo = train.FrontCarTrackPosition + sign * metres;
                }
                else if (step.Command == "drive-to")
                {
                    DriveTo = metres;
                }
                else
                {
                    // Past the first signal ahead by the metres given plus the train's own length
                    int signal = AiSignalReading.NearestAhead(Program.CurrentRoute?.Sections, train.FrontCarTrackPosition, train.CurrentDirection == TrackDirection.Reverse);
                    double at = AiSignalReading.PositionOf(Program.CurrentRoute?.Sections, signal);
                    // A NaN position means no signal lies ahead, and the step fails before any
                    // handle is touched.
                    if (double.IsNaN(at))
                    {
                        FailScenario("drive-past-signal found no signal ahead of " + train.FrontCarTrackPosition.ToString("0", CultureInfo.InvariantCulture) + " m");
                        return;
                    }
                    // Example: a signal at 1000 m, 'drive-past-signal 10' and a train 60 m long
                    // running forwards give a target of 1070 m for the front, which leaves the
                    // rear 10 m past the signal.
                    DriveTo = at + sign * (metres + Math.Abs(train.FrontCarTrackPosition - train.RearCarTrackPosition));
                }
                // DriveBraking starts false so the first frames hold speed. Once set, it stays set
                // until the step ends.
                DriveBraking = false;
                train.AI = null;
                BrakingApplied = false;
                train.Handles.EmergencyBrake.Release();
                train.Handles.Brake.ApplyState(0, false, false);
                // Forwards is set here rather than assumed
                train.Handles.Reverser.ApplyState(ReverserPosition.Forwards);
                MultiplayerTestMetrics.Emit("drive_begun", ("kind", step.Command), ("from", train.FrontCarTrackPosition), ("to", DriveTo), ("kph", kph));
            }

            StepElapsed += realElapsed;
            // Full braking once what is left to the target is within the stopping distance at the present
            // speed, plus two metres; until then a low power notch holds the requested speed.
            double speed = Math.Abs(train.CurrentSpeed);
            // remaining is positive while the target lies ahead in the running direction. v²/1.2
            // is the stopping distance at 0.6 m/s² (v²/(2×0.6)). At 20 km/h, which is 5.56 m/s,
            // braking begins 27.7 m short of the target. A train already past the target has a
            // negative remaining and brakes at once.
            double remaining = sign * (DriveTo - train.FrontCarTrackPosition);
            if (!DriveBraking && remaining <= speed * speed / 1.2 + 2.0)
            {
                DriveBraking = true;
                train.Handles.Power.ApplyState(0, false, false);
                train.Handles.Brake.ApplyState(train.Handles.Brake.MaximumNotch, false, false);
            }

            // Once braking, the step ends when the speed falls to 0.05, wherever the train stands.
            // It does not drive on if it stopped short of the target.
            if (DriveBraking)
            {
                if (speed <= 0.05)
                {
                    MultiplayerTestMetrics.Emit("drive_done", ("kind", step.Command), ("trackPosition", train.FrontCarTrackPosition), ("target", DriveTo), ("seconds", StepElapsed));
                    AdvanceStep();
                }
            }
            else
            {
                // To hold speed, the handler uses notch 2, or the top notch if that is lower,
                // while the train is more than 2 km/h under the requested speed, and no power
                // otherwise. With the default 20 km/h, power is on below 18 km/h and off from
                // there up.
                train.Handles.Brake.ApplyState(0, false, false);
                train.Handles.Power.ApplyState(speed * 3.6 < kph - 2.0 ? Math.Min(2, train.Handles.Power.MaximumNotch) : 0, false, false);
            }

            // The 300 seconds cover both the run and the stop.
            if (StepElapsed > 300.0)
            {
                FailScenario(step.Command + " did not bring the train to " + DriveTo.ToString("0", CultureInfo.InvariantCulture) + " m within 300 s (at " + train.FrontCarTrackPosition.ToString("0", CultureInfo.InvariantCulture) + " m)");
            }
        }

        /// <summary>Opens or closes a valve at the front or rear end of the local player's consist, or the
        /// facing valve there, by asking the server, and waits up to 15 s for its answer.</summary>
        private static void TickValve(Step step, double realElapsed)
        {
            // The arguments are checked only on the first frame; later frames reuse them only for
            // the emitted fields. A ValveRequest of 0 from either request call means nothing was
            // sent. The step then ends at once with done false and the refusal text, or 'not
            // asked' when no refusal came back.
            string[] args = (step.Arg ?? string.Empty).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            bool facing = step.Command == "facing-valve";
            if (StepElapsed == 0.0)
            {
                if (args.Length != 2 || (args[0] != "front" && args[0] != "rear") || (args[1] != "open" && args[1] != "close"))
                {
                    FailScenario(step.Command + " takes front or rear and open or close, not '" + (step.Arg ?? string.Empty) + "'");
                    return;
                }
                ConsistEnd end = args[0] == "rear" ? ConsistEnd.Rear : ConsistEnd.Front;
                string refusal = null;
                ValveRequest = facing ? ConsistControls.RequestFacingValve(end, args[1] == "open", out refusal) : ConsistControls.RequestOwnValve(end, args[1] == "open");
                if (ValveRequest == 0)
                {
                    MultiplayerTestMetrics.Emit("valve_step", ("facing", facing), ("end", args[0]), ("open", args[1] == "open"), ("done", false), ("reason", refusal ?? "not asked"));
                    AdvanceStep();
                    return;
                }
            }

            // At least a microsecond is added so StepElapsed is no longer zero on the next frame,
            // even when this frame had no elapsed time. Otherwise the first-frame block would send
            // the request again.
            StepElapsed += Math.Max(realElapsed, 1.0e-6);
            ConsistControlCommandData answer = ConsistControls.AnswerTo(ValveRequest);
            // The handler waits up to 15 seconds for the server's answer. Either way the outcome
            // is emitted and the step moves on, so a missing answer does not fail the scenario.
            if (answer == null && StepElapsed < 15.0)
            {
                return;
            }

            MultiplayerTestMetrics.Emit("valve_step", ("facing", facing), ("end", args.Length != 0 ? args[0] : string.Empty), ("open", args.Length > 1 && args[1] == "open"), ("done", answer != null && answer.Done), ("reason", answer == null ? "no answer from the server in 15 s" : answer.Refusal), ("trainId", answer != null ? answer.TrainId : -1), ("request", ValveRequest));
            AdvanceStep();
        }

        /// <summary>Asks the server to install, remove, lock, unlock or cancel the local player's coupler
        /// adapter at one end of its consist, or presses the adapter or lock key there, and waits up to
        /// 15 s for its answer.</summary>
        private static void TickAdapter(Step step, double realElapsed)
        {
            // The request id is found by comparing CouplerAdapters.LastRequest before and after
            // the call, and only a larger value means something was sent. Example: 7 before and 8
            // after gives AdapterRequest 8. 7 both times gives 0, and the step ends with done
            // false and the refusal or last text.
            string[] args = (step.Arg ?? string.Empty).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            bool again;
            if (StepElapsed == 0.0)
            {
                string[] commands = { "install", "remove", "lock", "unlock", "cancel", "key", "lock-key" };
                if (args.Length < 2 || (args[0] != "front" && args[0] != "rear") || Array.IndexOf(commands, args[1]) < 0)
                {
                    FailScenario("adapter takes front or rear and install, remove, lock, unlock, cancel, key or lock-key, not '" + (step.Arg ?? string.Empty) + "'");
                    return;
                }
                ConsistEnd end = args[0] == "rear" ? ConsistEnd.Rear : ConsistEnd.Front;
                string refusal = null;
                int before = CouplerAdapters.LastRequest;
                // 'key' and 'lock-key' go through AdapterPressed and LockPressed, so whether a
                // request follows depends on those calls. The other five words map to a command
                // kind and pass an optional third argument on to Request.
                if (args[1] == "key")
                {
                    CouplerAdapters.AdapterPressed(end);
                }
                else if (args[1] == "lock-key")
                {
                    CouplerAdapters.LockPressed(end);
                }
                else
                {
                    CouplerAdapterCommandKind kind = args[1] == "install" ? CouplerAdapterCommandKind.Install : args[1] == "remove" ? CouplerAdapterCommandKind.Remove
                        : args[1] == "lock" ? CouplerAdapterCommandKind.Lock : args[1] == "unlock" ? CouplerAdapterCommandKind.Unlock : CouplerAdapterCommandKind.Cancel;
                    CouplerAdapters.Request(kind, end, args.Length > 2 ? args[2] : null, out refusal);
                }
                AdapterRequest = CouplerAdapters.LastRequest > before ? CouplerAdapters.LastRequest : 0;
                if (AdapterRequest == 0)
                {
                    MultiplayerTestMetrics.Emit("adapter_step", ("end", args[0]), ("action", args[1]), ("done", false), ("reason", refusal ?? CouplerAdapters.LastText));
                    AdvanceStep();
                    return;
                }
            }

            StepElapsed += Math.Max(realElapsed, 1.0e-6);
            // Answers are matched by id: any answer numbered at or above this request counts as
            // the reply. Done is then read from CouplerAdapters.LastDone, which belongs to the
            // most recent answer.
            again = CouplerAdapters.LastAnswered >= AdapterRequest;
            if (!again && StepElapsed < 15.0)
            {
                return;
            }

            MultiplayerTestMetrics.Emit("adapter_step", ("end", args.Length != 0 ? args[0] : string.Empty), ("action", args.Length > 1 ? args[1] : string.Empty), ("done", again && CouplerAdapters.LastDone), ("reason", again ? CouplerAdapters.LastText : "no answer from the server in 15 s"), ("request", AdapterRequest));
            AdvanceStep();
        }

        /// <summary>Waits for the local player's own adapter at one end to read as installed, removed,
        /// locked, unlocked, ready or blocked, failing after the seconds given (300 by default).</summary>
        private static void TickWaitAdapter(Step step, double realElapsed)
        {
            // The arguments are checked on every frame, so a malformed step fails on its first
            // one. atRest means no adapter action is pending. installed, removed, locked and
            // unlocked all require it, while ready and blocked look only at the end's connection
            // status. 'removed' holds for any settled display other than Installed.
            string[] args = (step.Arg ?? string.Empty).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            string[] states = { "installed", "removed", "locked", "unlocked", "ready", "blocked" };
            if (args.Length < 2 || (args[0] != "front" && args[0] != "rear") || Array.IndexOf(states, args[1]) < 0)
            {
                FailScenario("wait-adapter takes front or rear and installed, removed, locked, unlocked, ready or blocked, not '" + (step.Arg ?? string.Empty) + "'");
                return;
            }

            StepElapsed += Math.Max(realElapsed, 1.0e-6);
            ConsistEnd end = args[0] == "rear" ? ConsistEnd.Rear : ConsistEnd.Front;
            CouplerEndStatusData own = CouplerAdapters.OwnEnd(end);
            bool atRest = own != null && own.Pending == CouplerAdapterAction.None;
            bool installed = atRest && own.Adapter == CouplerAdapterDisplay.Installed;
            bool reached = args[1] == "installed" ? installed
                : args[1] == "removed" ? atRest && own.Adapter != CouplerAdapterDisplay.Installed
                : args[1] == "locked" ? installed && own.Lock == CouplerAdapterLockDisplay.Locked
                : args[1] == "unlocked" ? installed && own.Lock == CouplerAdapterLockDisplay.Unlocked
                : args[1] == "ready" ? own != null && own.Connection == EndConnectionStatus.Ready
                : own != null && own.Connection == EndConnectionStatus.Blocked;
            if (reached)
            {
                MultiplayerTestMetrics.Emit("adapter_waited", ("end", args[0]), ("state", args[1]), ("seconds", StepElapsed), ("line", CouplerAdapters.EndLine(own, MultiplayerClock.NowUnixMs)), ("blocked", own?.Blocked ?? string.Empty));
                AdvanceStep();
                return;
            }

            // An optional third argument sets the limit in seconds, 300 by default. The failure
            // message carries the end's status line as CouplerAdapters renders it now.
            double limit = args.Length > 2 && double.TryParse(args[2], NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed) ? parsed : 300.0;
            if (StepElapsed > limit)
            {
                FailScenario("the " + args[0] + " adapter was not " + args[1] + " within " + limit.ToString("0", CultureInfo.InvariantCulture) + "s: " + CouplerAdapters.EndLine(own, MultiplayerClock.NowUnixMs));
            }
        }

        /// <summary>
        /// Waits for the own train to stand against another vehicle. The train that
        /// ConsistControls.FindFacing returns must be within 1 m, and both trains must be slower
        /// than level, compared by magnitude so a slight backward creep also counts. The default
        /// limit is 120 seconds, and the failure message names the nearest facing train and its gap
        /// when there is one.
        /// </summary>
        private static void TickWaitContact(Step step, double realElapsed) 
        {
            TrainBase own = TrainManagerBase.PlayerTrain;
            StepElapsed += Math.Max(realElapsed, 1.0e-6);
            ConsistControls.Facing facing = own == null ? null : ConsistControls.FindFacing(own, -1);
            double level = 0.1388888888888889;
            if (facing != null && facing.Gap <= 1.0 && Math.Abs(own.CurrentSpeed) < level && Math.Abs(facing.Train.CurrentSpeed) < level)
            {
                MultiplayerTestMetrics.Emit("contact", ("otherId", facing.Id), ("gap", facing.Gap), ("end", facing.OwnEnd.ToString()), ("seconds", StepElapsed), ("speed", own.CurrentSpeed), ("trackPosition", own.FrontCarTrackPosition));
                AdvanceStep();
                return;
            }
            double limit;
            limit = double.TryParse(step.Arg, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed) ? parsed : 120.0;
            if (StepElapsed > limit)
            {
                FailScenario("the train did not come into contact with any cars within " + limit.ToString("0", CultureInfo.InvariantCulture) + "s" + (facing == null ? "" : " (the nearest, " + facing.Name + ", is " + facing.Gap.ToString("0.0", CultureInfo.InvariantCulture) + " m off)"));
            }
        }

        /// <summary>Takes the local player's train off its AI, releases its brakes (emergency included) and
        /// applies full power forwards, recording what the handles and holds read afterwards.</summary>
        private static void TryRelease()
        {
            // The emergency driver state is read before and after the release. The separation and
            // signal holds and the emergency sounds are emitted alongside it, so the row shows
            // what was asked next to what the handles and holds read afterwards.
            TrainBase train = TrainManagerBase.PlayerTrain;
            if (train == null)
            {
                return;
            }

            train.AI = null;
            BrakingApplied = false;
            bool stillApplied = train.Handles.EmergencyBrake.Driver;
            train.Handles.EmergencyBrake.Release();
            train.Handles.Brake.ApplyState(0, false, false);
            train.Handles.Power.ApplyState(train.Handles.Power.MaximumNotch, false, false);
            train.Handles.Reverser.ApplyState(ReverserPosition.Forwards);
            MultiplayerTestMetrics.Emit("try_release", ("emergencyBefore", stillApplied), ("emergencyDriver", train.Handles.EmergencyBrake.Driver), ("powerDriver", train.Handles.Power.Driver), ("brakeDriver", train.Handles.Brake.Driver), ("reverserDriver", train.Handles.Reverser.Driver.ToString()), ("separationHold", train.MultiplayerSeparationHold), ("signalHold", train.MultiplayerSignalHold), ("emergencySounds", train.Handles.EmergencyBrake.SoundsPlayed), ("emergencySoundsHeldBack", train.Handles.EmergencyBrake.SoundsHeldBack), ("speed", train.CurrentSpeed));
        }

        /// <summary>One sample per live copy of another player's train: where it stands, how fast it runs
        /// and what its player last reported.</summary>
        private static void EmitCopySamples()
        {
            // Remote trains are visited in ascending id order so sample rows line up between runs.
            // A copy with no cars, no front follower or not live in the simulation is skipped. The
            // reported fields come from that client's last data, giving NaN, 0 or false when none
            // exists for the id.
            Connection connection = Program.Connection;
            if (connection == null)
            {
                return;
            }

            foreach (KeyValuePair<int, TrainBase> entry in connection.OperatorsTrain.OrderBy(e => e.Key))
            {
                TrainBase train = entry.Value;
                if (train?.Cars == null || train.Cars.Length == 0 || train.Cars[0]?.FrontAxle?.Follower == null || !connection.IsOperatorTrainLiveInSimulation(train))
                {
                    continue;
                }

                connection.Clients.TryGetValue(entry.Key, out AllData reported);
                MultiplayerTestMetrics.Emit("copy_sample", ("id", entry.Key), ("cars", train.Cars.Length), ("trackPosition", train.Cars[0].FrontAxle.Follower.TrackPosition), ("speed", train.CurrentSpeed), ("reportedSpeed", reported?.TrainData?.Speed ?? double.NaN), ("reportedHold", (int?)reported?.TrainData?.SeparationHold ?? 0), ("reportedEmergency", reported?.TrainData?.EmergencyBrake ?? false), ("driver", train.AI?.GetType().Name ?? "none"));
            }
        }

        /// <summary>
        /// Commands are separated by ';' and split at the first space into a lowercased command and
        /// an argument kept as written. Example: ' Wait 2.5 ; horn Music 1 ' gives wait with 2.5
        /// seconds and horn with 'Music 1'. Only wait and hold get WaitSeconds, and an unreadable
        /// number leaves it 0.
        /// </summary>
        private static void ParseScript(string script)
        {
            Steps.Clear();
            foreach (string rawCommand in script.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string command = rawCommand.Trim();
                if (command.Length == 0) continue;
                var step = new Step();
                int argIndex = command.IndexOf(' ');
                // The command has been trimmed, so a space cannot come first. A command with no
                // space is taken whole and its argument stays null.
                if (argIndex > 0)
                {
                    step.Command = command.Substring(0, argIndex).Trim().ToLowerInvariant();
                    step.Arg = command.Substring(argIndex + 1).Trim();
                }
                else
                {
                    step.Command = command.ToLowerInvariant();
                }
                if ((step.Command == "wait" || step.Command == "hold") && double.TryParse(step.Arg, NumberStyles.Float, CultureInfo.InvariantCulture, out double secs))
                {
                    step.WaitSeconds = secs;
                }
                Steps.Add(step);
            }
        }

        /// <summary>
        /// Runs steps from StepIndex onward. Each step resets StepElapsed and is logged; immediate
        /// ones are executed and passed over, and the loop stops at the first step that needs
        /// ticking. Running past the end completes the scenario, so a script of only immediate
        /// steps finishes within the call that started it.
        /// </summary>
        private static void BeginCurrentStep()
        {
            while (StepIndex < Steps.Count)
            {
                Step step = Steps[StepIndex];
                // Resetting StepElapsed here for every step gives the tick handlers their
                // first-frame signal of zero.
                StepElapsed = 0;
                MultiplayerHitchLog.WriteAlways("OPENBVE_MP_TEST: step " + (StepIndex + 1) + "/" + Steps.Count + " -> " + step.Command + (string.IsNullOrEmpty(step.Arg) ? string.Empty : " " + step.Arg));
                MultiplayerTestMetrics.Emit("scenario_step", ("index", StepIndex + 1), ("command", step.Command), ("arg", step.Arg ?? string.Empty));
                if (ExecuteImmediateStep(step))
                {
                    StepIndex++;
                }
                else
                {
                    return;
                }
            }

            CompleteScenario();
        }

        /// <summary>
        /// Returns false for the commands Tick handles, which leaves them as the current step, and
        /// true for commands that act once and are done. A command added to Tick must also be
        /// listed among the false cases, or it reaches the default case and fails as unknown. A
        /// step that fails the scenario still returns true.
        /// </summary>
        private static bool ExecuteImmediateStep(Step step)
        {
            switch (step.Command)
            {
                case "wait":
                case "hold":
                case "horn":
                case "sync":
                case "turn":
                case "sync-hold":
                case "wait-roster":
                case "drive-ahead":
                case "station-jump":
                case "wait-stopped":
                case "trace-copies":
                case "facing-valve":
                case "wait-contact":
                case "wait-adapter":
                case "station-jump-spread":
                case "station-jump-refused":
                case "wait-hand-back":
                case "accelerate-to":
                case "drive-past-signal":
                case "drive-to":
                case "wait-tug":
                case "wait-cab":
                case "profile":
                case "adapter":
                case "valve":
                    return false;
                case "cab":
                    MixedConsistTesting.CabStep(step.Arg);
                    return true;
                case "tug-test":
                    CouplerFailures.TugPressed();
                    return true;
                case "pull":
                    PullAgainstBrakes(step.Arg);
                    return true;
                case "service":
                    // So that the next brake step applies the brakes afresh
                    BrakingApplied = false;
                    MixedConsistTesting.Service(step.Arg);
                    return true;
                case "motion-sample":
                    MixedConsistTesting.MotionSample(step.Arg);
                    return true;
                case "test-hold":
                    MixedConsistTesting.TestHold(step.Arg);
                    return true;
                case "connect":
                    ConsistControls.ConnectPressed();
                    return true;
                case "consist-panel":
                    ConsistPanelStep(step.Arg);
                    return true;
                case "camera-car":
                    SetCameraCar(step.Arg);
                    return true;
                case "culling":
                    SetCulling(step.Arg);
                    return true;
                case "brakes":
                    // Any argument other than 'free' (case ignored), including none, turns the
                    // per-frame brake hold on.
                    HoldingBrakes = !string.Equals(step.Arg, "free", StringComparison.OrdinalIgnoreCase);
                    MultiplayerTestMetrics.Emit("brakes", ("held", HoldingBrakes));
                    return true;
                case "statecache":
                    // Both renderer flags are on for every argument except one word each: 'off'
                    // turns off the state cache, and 'fresh' turns off kept face lists.
                    Program.Renderer.SkipRedundantState = !string.Equals(step.Arg, "off", StringComparison.OrdinalIgnoreCase);
                    MultiplayerTestMetrics.Emit("statecache", ("on", Program.Renderer.SkipRedundantState));
                    return true;
                case "lists":
                    Program.Renderer.KeptFaceLists = !string.Equals(step.Arg, "fresh", StringComparison.OrdinalIgnoreCase);
                    MultiplayerTestMetrics.Emit("lists", ("kept", Program.Renderer.KeptFaceLists));
                    return true;
                case "renderer":
                    // 'renderer old' turns culling, the state cache and kept face lists off
                    // together. Any other argument turns all three on, and forces culling on
                    // rather than clearing the override.
                    bool @new = !string.Equals(step.Arg, "old", StringComparison.OrdinalIgnoreCase);
                    SetCulling(@new ? "on" : "off");
                    Program.Renderer.SkipRedundantState = @new;
                    Program.Renderer.KeptFaceLists = @new;
                    MultiplayerTestMetrics.Emit("renderer", ("new", @new));
                    return true;
                case "profile-start":
                    // The label must be a single word. An empty label, or one with an inner space,
                    // fails the scenario.
                    if (string.IsNullOrWhiteSpace(step.Arg) || step.Arg.Trim().IndexOf(' ') >= 0)
                    {
                        FailScenario("profile-start takes a label, not '" + (step.Arg ?? string.Empty) + "'");
                        return true;
                    }
                    RenderProfiler.BeginWindow(step.Arg.Trim());
                    MultiplayerTestMetrics.Emit("profile_begin", ("label", step.Arg.Trim()), ("trackPosition", TrainManagerBase.PlayerTrain?.FrontCarTrackPosition ?? double.NaN), ("speedKph", Math.Abs(TrainManagerBase.PlayerTrain?.CurrentSpeed ?? 0) * 3.6));
                    return true;
                case "profile-stop":
                    // Ends the window opened by profile-start and writes its results. The ticked
                    // 'profile' step does the same over a fixed number of seconds.
                    MultiplayerRenderPerf.Write(RenderProfiler.EndWindow());
                    return true;
                case "visibility-check":
                    RenderProfiler.CheckVisibleSet = !string.Equals(step.Arg, "off", StringComparison.OrdinalIgnoreCase);
                    MultiplayerTestMetrics.Emit("visibility_check", ("on", RenderProfiler.CheckVisibleSet));
                    return true;
                case "look":
                    Look(step.Arg);
                    return true;
                case "capture-cull":
                    if (!MultiplayerRenderPerf.RequestCompare(step.Arg))
                    {
                        FailScenario("capture-cull takes a count and a label, not '" + (step.Arg ?? string.Empty) + "'");
                    }
                    return true;
                case "try-release":
                    TryRelease();
                    return true;
                case "protection-hold":
                {
                    // The first argument is the signal's track position. The second makes the hold
                    // red unless it reads 'caution', so 'protection-hold 1200' asks for a red hold
                    // at 1200 m. The row is emitted before a false result fails the scenario.
                    string[] h = (step.Arg ?? string.Empty).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (h.Length == 0 || !double.TryParse(h[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double at))
                    {
                        FailScenario("protection-hold takes a signal's track position, not '" + (step.Arg ?? string.Empty) + "'");
                        return true;
                    }
                    bool red = h.Length < 2 || !string.Equals(h[1], "caution", StringComparison.OrdinalIgnoreCase);
                    bool set = ProtectionHoldsBook.TestHold(at, red);
                    MultiplayerTestMetrics.Emit("protection_hold_set", ("position", at), ("red", red), ("held", set));
                    if (!set)
                    {
                        FailScenario("protection-hold: no signal stands at " + at.ToString("0.#", CultureInfo.InvariantCulture) + " m");
                    }
                    return true;
                }
                case "signal-state":
                {
                    double at;
                    // The parse result is not checked, so an unreadable argument leaves the
                    // position at 0. The section is looked up through a signal record whose
                    // section is -1, so ProtectionHoldsBook finds it by position alone.
                    double.TryParse((step.Arg ?? string.Empty).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out at);
                    Section[] rs = Program.CurrentRoute?.Sections;
                    int section = ProtectionHoldsBook.SectionOf(rs, new ProtectionSignalData { Section = -1, Position = at });
                    Section onSection = section >= 0 ? rs[section] : null;
                    // The aspect enforced, the speed it permits and the aspect the lamp shows steadily
                    int lamp = onSection == null ? -1 : onSection.SteadyDisplayAspectIndex(Program.CurrentRoute.SecondsSinceMidnight);
                    // Aspect numbers are emitted only when the index lies within the section's
                    // aspect array, and -1 otherwise. A missing section also gives NaN for the
                    // permitted speed.
                    MultiplayerTestMetrics.Emit("signal_state", ("position", at), ("section", section), ("enforcedAspect", onSection == null || onSection.CurrentAspect < 0 || onSection.CurrentAspect >= onSection.Aspects.Length ? -1 : onSection.Aspects[onSection.CurrentAspect].Number), ("permitted", onSection?.PermittedSpeed() ?? double.NaN), ("lampAspect", onSection == null || lamp < 0 || lamp >= onSection.Aspects.Length ? -1 : onSection.Aspects[lamp].Number), ("blockProtection", onSection != null && onSection.DispatcherBlockProtection), ("protectionHeld", onSection?.HasProtectionHold ?? false));
                    return true;
                }
                case "notices":
                    MultiplayerTestMetrics.Emit("notices_on_screen", ("texts", string.Join(" | ", MultiplayerMessages.OnScreen())), ("speed", TrainManagerBase.PlayerTrain?.CurrentSpeed ?? double.NaN));
                    return true;
                case "uncouple-front":
                case "uncouple":
                    // Both uncouple commands share Uncouple; the flag chooses which car of the
                    // joint the uncoupling is asked of.
                    Uncouple(step.Command == "uncouple-front", step.Arg);
                    return true;
                case "reverser":
                    SetReverser(step.Arg);
                    return true;
                case "ai-on":
                    SetAi(true);
                    return true;
                case "ai-off":
                    SetAi(false);
                    return true;
                case "brake":
                    BrakeToStop();
                    return true;
                case "power":
                    ApplyPower(step.Arg);
                    return true;
                case "ack-violation":
                    AcknowledgeViolation();
                    return true;
                case "close-doors":
                    CloseDoors();
                    return true;
                case "open-doors":
                    OpenDoors();
                    return true;
                case "force-violation":
                    SignalViolationMonitor.ForceViolation();
                    MultiplayerTestMetrics.Emit("force_violation");
                    return true;
                case "takeover-fault":
                    MultiplayerTestMetrics.Emit("takeover_fault_armed", ("armed", MultiplayerTestDiagnostics.ArmTakeoverFault()));
                    return true;
                case "camera":
                    SetCamera(step.Arg);
                    return true;
                case "timetable":
                    ShowTimetable(step.Arg);
                    return true;
                case "map":
                    MultiplayerTestMetrics.Emit("map_shown", ("page", step.Arg ?? string.Empty), ("showing", RouteInfoOverlay.ShowForTest(step.Arg)));
                    return true;
                case "checkpoint":
                    RunCheckpoint(step.Arg);
                    return true;
                case "capture-frames":
                    // TryParseFrames reads a count and an optional crop or full word. A step that
                    // does not parse fails the scenario instead of capturing.
                    if (MultiplayerTestCaptureArea.TryParseFrames(step.Arg, out int frames, out bool crop))
                    {
                        MultiplayerTestRenderCapture.RequestFrames(frames, crop);
                    }
                    else
                    {
                        FailScenario("capture-frames takes a count and optionally crop or full, not '" + (step.Arg ?? string.Empty) + "'");
                    }
                    return true;
                case "scenario-done":
                    // Completes the scenario where it stands, with steps possibly left over. Tick
                    // drives nothing further once the state is no longer Running.
                    CompleteScenario();
                    return true;
                default:
                    // Unknown commands fail the scenario. ParseScript has lowercased the command,
                    // so the message shows that form.
                    FailScenario("unknown scenario command '" + step.Command + "'");
                    return true;
            }
        }

        /// <summary>
        /// Tick handlers call this when their step is done. Moving on runs any immediate steps that
        /// follow within the same frame.
        /// </summary>
        private static void AdvanceStep()
        {
            StepIndex++;
            BeginCurrentStep();
        }

        /// <summary>
        /// With no player train nothing changes, not even AiEnabled. Enabling installs a new
        /// SimpleHumanDriverAI, and clearing BrakingApplied lets a later brake step set the handles
        /// afresh.
        /// </summary>
        private static void SetAi(bool enabled)
        {
            if (TrainManagerBase.PlayerTrain == null)
            {
                return;
            }

            AiEnabled = enabled;
            BrakingApplied = false;
            if (enabled)
            {
                TrainManagerBase.PlayerTrain.AI = new SimpleHumanDriverAI(TrainManagerBase.PlayerTrain, double.PositiveInfinity);
            }
            else
            {
                TrainManagerBase.PlayerTrain.AI = null;
            }

            MultiplayerTestMetrics.Emit(enabled ? "ai_on" : "ai_off");
        }

        /// <summary>
        /// Checks whether the driver handles have left full braking since the last application:
        /// power off, service brake at its top notch and the emergency brake on. If any differs,
        /// the latch is cleared, so BrakeToStop sets them again and emits a fresh 'brake' row
        /// instead of only forcing the actual notches.
        /// </summary>
        private static void HoldBrakes()
        {
            TrainBase train = TrainManagerBase.PlayerTrain;
            if (train == null)
            {
                return;
            }

            if (train.Handles.Power.Driver != 0 || train.Handles.Brake.Driver != train.Handles.Brake.MaximumNotch || !train.Handles.EmergencyBrake.Driver)
            {
                BrakingApplied = false;
            }

            BrakeToStop();
        }

        /// <summary>
        /// Removes the AI on every call. The driver handles and the emergency brake are set, and
        /// one 'brake' row is emitted, only while BrakingApplied is false. After that each call
        /// only forces the actual brake to its top notch and the actual power to zero. The power,
        /// pull, release, AI, drive and accelerate steps clear BrakingApplied, so the next brake
        /// applies afresh.
        /// </summary>
        private static void BrakeToStop()
        {
            if (TrainManagerBase.PlayerTrain == null)
            {
                return;
            }

            TrainManagerBase.PlayerTrain.AI = null;
            if (!BrakingApplied)
            {
                TrainManagerBase.PlayerTrain.Handles.Power.ApplyState(0, false, false);
                TrainManagerBase.PlayerTrain.Handles.Brake.ApplyState(TrainManagerBase.PlayerTrain.Handles.Brake.MaximumNotch, false, false);
                TrainManagerBase.PlayerTrain.Handles.EmergencyBrake.Apply();
                MultiplayerTestMetrics.Emit("brake", ("signalHold", TrainManagerBase.PlayerTrain.MultiplayerSignalHold), ("emergencySounds", TrainManagerBase.PlayerTrain.Handles.EmergencyBrake.SoundsPlayed), ("emergencySoundsHeldBack", TrainManagerBase.PlayerTrain.Handles.EmergencyBrake.SoundsHeldBack));
                BrakingApplied = true;
            }
            TrainManagerBase.PlayerTrain.Handles.Brake.Actual = TrainManagerBase.PlayerTrain.Handles.Brake.MaximumNotch;
            TrainManagerBase.PlayerTrain.Handles.Power.Actual = 0;
        }

        private static void CloseDoors()
        {
            if (TrainManagerBase.PlayerTrain == null)
            {
                return;
            }

            TrainManagerBase.PlayerTrain.CloseDoors(true, true);
            MultiplayerTestMetrics.Emit("close_doors");
        }

        private static void OpenDoors()
        {
            TrainBase train = TrainManagerBase.PlayerTrain;
            if (train == null)
            {
                return;
            }

            // The door sides come from the station the train is at. Outside a station, or with an
            // index past the route's station list, both sides are false and OpenDoors is called
            // with neither.
            int stationIndex = train.Station;
            bool left = stationIndex >= 0 && stationIndex < Program.CurrentRoute.Stations.Length && Program.CurrentRoute.Stations[stationIndex].OpenLeftDoors;
            bool right = stationIndex >= 0 && stationIndex < Program.CurrentRoute.Stations.Length && Program.CurrentRoute.Stations[stationIndex].OpenRightDoors;
            train.OpenDoors(left, right);
            MultiplayerTestMetrics.Emit("open_doors", ("stationIndex", stationIndex), ("left", left), ("right", right), ("stationState", train.StationState.ToString()));
        }
        /// <summary>
        /// Sets power against an applied brake. The notch defaults to 1. An argument that does not
        /// parse makes int.TryParse leave 0, so 'pull x' applies no power. The result is clamped to
        /// 0 through MaximumNotch, so 'pull 9' on a 5-notch train gives 5.
        /// </summary>
        private static void PullAgainstBrakes(string arg)
        {
            TrainBase train = TrainManagerBase.PlayerTrain;
            if (train == null)
            {
                return;
            }

            train.AI = null;
            BrakingApplied = false;
            int notch = 1;
            if (!string.IsNullOrWhiteSpace(arg))
            {
                int.TryParse(arg, NumberStyles.Integer, CultureInfo.InvariantCulture, out notch);
            }

            notch = Math.Max(0, Math.Min(notch, train.Handles.Power.MaximumNotch));
            train.Handles.EmergencyBrake.Release();
            // An air brake handle is held at its first notch while the power is applied; any other brake
            // handle takes a full application
            int brake = train.Handles.Brake is AirBrakeHandle ? 1 : train.Handles.Brake.MaximumNotch;
            train.Handles.Brake.ApplyState(brake, false, false);
            train.Handles.Power.ApplyState(notch, false, false);
            MultiplayerTestMetrics.Emit("pull", ("notch", notch), ("brake", brake), ("reverser", train.Handles.Reverser.Driver.ToString()));
        }

        /// <summary>
        /// Parses and clamps the notch the same way as PullAgainstBrakes. Here all brakes are
        /// released, and the actual brake and power notches are written directly as well as the
        /// driver handles.
        /// </summary>
        private static void ApplyPower(string arg)
        {
            if (TrainManagerBase.PlayerTrain == null)
            {
                return;
            }

            TrainManagerBase.PlayerTrain.AI = null;
            BrakingApplied = false;
            TrainManagerBase.PlayerTrain.Handles.EmergencyBrake.Release();
            TrainManagerBase.PlayerTrain.Handles.Brake.ApplyState(0, false, false);
            TrainManagerBase.PlayerTrain.Handles.Brake.Actual = 0;

            int notch = 1;
            if (!string.IsNullOrWhiteSpace(arg))
            {
                int.TryParse(arg, NumberStyles.Integer, CultureInfo.InvariantCulture, out notch);
            }

            notch = Math.Max(0, Math.Min(notch, TrainManagerBase.PlayerTrain.Handles.Power.MaximumNotch));
            TrainManagerBase.PlayerTrain.Handles.Power.ApplyState(notch, false, false);
            TrainManagerBase.PlayerTrain.Handles.Power.Actual = notch;
            MultiplayerTestMetrics.Emit("power", ("notch", notch));
        }

        private static void AcknowledgeViolation()
        {
            // The row carries the outcome of the acknowledgement together with the monitor's stage
            // as read just after it.
            var outcome = SignalViolationMonitor.OperatorAcknowledge();
            MultiplayerTestMetrics.Emit("ack_violation", ("outcome", outcome.ToString()), ("stage", SignalViolationMonitor.Stage.ToString()));
        }

        /// <summary>
        /// Pieces count from 1, as the car labels do, so 'camera-car 1' is Cars[0]. An argument
        /// outside 1 through the car count, or no player train, fails the scenario.
        /// </summary>
        private static void SetCameraCar(string arg)
        {
            TrainBase train = TrainManagerBase.PlayerTrain;
            if (train?.Cars == null || !int.TryParse(arg, NumberStyles.Integer, CultureInfo.InvariantCulture, out int piece) || piece < 1 || piece > train.Cars.Length)
            {
                FailScenario("camera-car takes a piece of the train from 1 to " + (train?.Cars?.Length ?? 0) + ", not '" + (arg ?? string.Empty) + "'");
                return;
            }

            // The switch is snapped rather than flown, so it lands in the current frame
            train.CameraCar = piece - 1;
            Program.Renderer.Camera.PreviousCameraCar = piece - 1;
            // With no target car and no transition running, nothing carries the camera on toward
            // another car after this frame.
            Program.Renderer.Camera.TargetCameraCar = -1;
            Program.Renderer.Camera.IsTransitioning = false;
            World.UpdateAbsoluteCamera(0);
            MultiplayerTestMetrics.Emit("camera_car", ("piece", piece), ("label", ConsistControls.CarLabel(train, piece - 1)));
        }

        /// <summary>
        /// Each recognised word performs one panel action and then emits the panel's state under
        /// that word; 'describe' only emits. 'open' does nothing when the panel is already open.
        /// 'front' and 'rear' both toggle an own valve, told apart by the flag passed.
        /// </summary>
        private static void ConsistPanelStep(string arg)
        {
            string command = (arg ?? string.Empty).Trim().ToLowerInvariant();
            switch (command)
            {
                case "open":
                    if (!ConsistCutPanel.IsOpen)
                    {
                        ConsistCutPanel.Open();
                    }
                    ConsistCutPanel.Emit(command);
                    break;
                case "close":
                    ConsistCutPanel.Close(true);
                    ConsistCutPanel.Emit(command);
                    break;
                case "left":
                    ConsistCutPanel.MoveCut(-1);
                    ConsistCutPanel.Emit(command);
                    break;
                case "right":
                    ConsistCutPanel.MoveCut(1);
                    ConsistCutPanel.Emit(command);
                    break;
                case "cut":
                    ConsistCutPanel.Cut();
                    ConsistCutPanel.Emit(command);
                    break;
                case "preview":
                    ConsistCutPanel.SetPreview(true);
                    ConsistCutPanel.Emit(command);
                    break;
                case "back":
                    ConsistCutPanel.SetPreview(false);
                    ConsistCutPanel.Emit(command);
                    break;
                case "facing":
                    ConsistCutPanel.ToggleFacingValve();
                    ConsistCutPanel.Emit(command);
                    break;
                case "rear":
                case "front":
                    ConsistCutPanel.ToggleOwnValve(command == "front");
                    ConsistCutPanel.Emit(command);
                    break;
                case "tug":
                    ConsistCutPanel.Tug();
                    ConsistCutPanel.Emit(command);
                    break;
                case "describe":
                    ConsistCutPanel.Emit(command);
                    break;
                default:
                    FailScenario("consist-panel takes open, close, left, right, preview, back, cut, facing, front, rear, tug or describe, not '" + (arg ?? string.Empty) + "'");
                    break;
            }
        }

        private static void Uncouple(bool front, string arg)
        {
            // Two refusals end the step without failing it: the gate refusing any uncoupling, and
            // ConsistControls refusing this particular cut. Both emit a consist snapshot tagged
            // 'uncouple-refused'. A bad count, or a coupler that cannot uncouple, fails the
            // scenario instead.
            if (MultiplayerUncouplingGate.Refuses())
            {
                EmitConsistSnapshot("uncouple-refused");
                return;
            }
            TrainBase train = TrainManagerBase.PlayerTrain;
            // at counts the cars kept ahead of the cut, so a train of 4 cars accepts 1 to 3.
            if (train?.Cars == null || !int.TryParse(arg, NumberStyles.Integer, CultureInfo.InvariantCulture, out int at) || at <= 0 || at >= train.Cars.Length)
            {
                FailScenario((front ? "uncouple-front" : "uncouple") + " takes a number of cars from 1 to one less than the train has, not '" + (arg ?? string.Empty) + "'");
                return;
            }

            // The coupler between the pieces numbered 'at' and 'at + 1' that the cut panel counts
            if (!train.Cars[at - 1].Coupler.CanUncouple)
            {
                FailScenario("the coupler between cars " + at + " and " + (at + 1) + " cannot be uncoupled");
                return;
            }

            // Asked rather than forced, so the scripted cut is refused wherever the panel's would be
            if (ConsistControls.RefusesCut(train, at - 1))
            {
                EmitConsistSnapshot("uncouple-refused");
                return;
            }

            int before = train.Cars.Length;
            // The joint between Cars[at - 1] and Cars[at] is addressed from one side or the other.
            // Example: 'uncouple 2' on 4 cars calls Cars[1].Uncouple(false, true), while
            // 'uncouple-front 2' calls Cars[2].Uncouple(true, false).
            if (front)
            {
                train.Cars[at].Uncouple(true, false);
            }
            else
            {
                train.Cars[at - 1].Uncouple(false, true);
            }

            // carsAfter is read from the same train object, so it shows how many cars stayed with
            // that object after the cut.
            MultiplayerTestMetrics.Emit("uncouple", ("front", front), ("at", at), ("carsBefore", before), ("carsAfter", train.Cars.Length));
            EmitConsistSnapshot("uncouple");
        }

        /// <summary>One row per live train with how its bogies are accounted for: truck pieces left without
        /// the rest of their car, cars split between trains, bogies owned by another car or train, and
        /// bogies hidden on a car showing its exterior.</summary>
        internal static void EmitTruckSnapshot(string why)
        {
            // Trains are copied out under TrainsLock and walked afterwards, so the lock is held
            // only for the copy. Only available trains that have cars are reported.
            var trains = default(List<TrainBase>);
            lock (Program.TrainManager.TrainsLock)
            {
                trains = Program.TrainManager.Trains.Where(t => t?.Cars != null && t.Cars.Length != 0 && t.State == TrainState.Available).ToList();
            }

            foreach (TrainBase train in trains)
            {
                ConsistControls.FolderLayout layout = ConsistControls.LayoutOf(train);
                // present holds the CarKey of each car. Keys combine a scope with a piece index,
                // and ConsistCars.Key(scope, 0) is the first key of a scope.
                var present = new HashSet<int>(train.Cars.Where(c => c != null).Select(c => c.CarKey));
                var orphaned = new List<int>();
                var doubleBodies = new List<int>();
                // Each scope of the present pieces resolves its layout through its own train folder, and
                // falls back on the train's layout where it has none
                var folders = ConsistChanges.ScopeFoldersOf(train);
                foreach (int scope in present.Select(ConsistCars.ScopeOfKey).Distinct().OrderBy(s => s))
                {
                    string folder = folders?.FirstOrDefault(f => f.Scope == scope)?.TrainFolder;
                    ConsistControls.FolderLayout scopeLayout = string.IsNullOrEmpty(folder) ? layout : ConsistControls.LayoutOfFolder(folder);
                    if (scopeLayout?.AutoHeads == null)
                    {
                        continue;
                    }
                    int at = ConsistCars.Key(scope, 0);
                    // The whole pattern of a scope, grouped by the car each piece belongs to
                    foreach (var run in Enumerable.Range(0, scopeLayout.AutoHeads.Length).GroupBy(i => scopeLayout.AutoHeads[i]))
                    {
                        // Each group is the run of pattern pieces that AutoHeads assigns to one
                        // car, and gone counts how many of them are present. A run that is partly
                        // present is recorded as a split car at its head key, and its present
                        // truck pieces are listed as orphaned. Example: a run of three pieces with
                        // two present adds one split car.
                        int gone = run.Count(i => present.Contains(at + i));
                        if (gone != 0 && gone != run.Count())
                        {
                            doubleBodies.Add(at + run.Key);
                            orphaned.AddRange(run.Where(i => present.Contains(at + i) && scopeLayout.Trucks[i]).Select(i => at + i));
                        }
                    }
                }
                int bogies = 0, misowned = 0, hidden = 0;
                double worldOffset = 0.0, trackOffset = 0.0;
                foreach (CarBase car in train.Cars)
                {
                    if (car == null)
                    {
                        continue;
                    }
                    // Each car's front and rear bogies are paired with the car's axle at the same
                    // end. A bogie counts as foreign when its car is not this car, or when either
                    // of its axle followers belongs to another train.
                    foreach ((Bogie bogie, OpenBveApi.Trains.AbstractAxle far) in new[] { (car.FrontBogie, car.FrontAxle), (car.RearBogie, car.RearAxle) })
                    {
                        if (bogie == null || !bogie.HasObjects)
                        {
                            continue;
                        }
                        bogies++;
                        if (!ReferenceEquals(bogie.Car, car) || !ReferenceEquals(bogie.FrontAxle.Follower.Train, train) || !ReferenceEquals(bogie.RearAxle.Follower.Train, train))
                        {
                            misowned++;
                        }
                        // The offsets are the largest distances over all bogies, in world space
                        // and along the track, between the midpoint of a bogie's two axles and the
                        // car's own axle at that end. They are rounded to three decimals when
                        // emitted.
                        var centre = 0.5 * (bogie.FrontAxle.Follower.WorldPosition + bogie.RearAxle.Follower.WorldPosition);
                        worldOffset = Math.Max(worldOffset, (centre - far.Follower.WorldPosition).Norm());
                        trackOffset = Math.Max(trackOffset, Math.Abs(0.5 * (bogie.FrontAxle.Follower.TrackPosition + bogie.RearAxle.Follower.TrackPosition) - far.Follower.TrackPosition));
                        // Only cars showing their exterior are checked, so bogies of interior or
                        // invisible cars never count as hidden.
                        if (car.CurrentCarSection == CarSectionType.Exterior && !bogie.Shown)
                        {
                            hidden++;
                        }
                    }
                }
                int id = ConsistControls.IdOf(train);
                // kind is 'own' for the player's train, 'copy' for a remote player's train and
                // 'local' for any other train.
                string kind = ReferenceEquals(train, TrainManagerBase.PlayerTrain) ? "own" : train.Type == TrainType.RemotePlayerTrain ? "copy" : "local";
                MultiplayerTestMetrics.Emit("truck_train", ("why", why), ("id", id), ("kind", kind), ("model", CarGrouping.ModelOf(train.TrainFolder)), ("map", ConsistCars.Describe(ConsistChanges.MapOf(train))), ("pieces", train.Cars.Length), ("autoPiecesPerCar", layout != null ? layout.AutoPiecesPerCar : 0), ("orphanTrucks", string.Join(",", orphaned)), ("splitCars", string.Join(",", doubleBodies)), ("bogies", bogies), ("bogieWorldOffset", Math.Round(worldOffset, 3)), ("bogieTrackOffset", Math.Round(trackOffset, 3)), ("hiddenBogies", hidden), ("foreignBogies", misowned), ("front", train.Cars[0].FrontAxle.Follower.TrackPosition), ("rear", train.Cars[train.Cars.Length - 1].RearAxle.Follower.TrackPosition), ("speed", train.CurrentSpeed));
            }
        }

        /// <summary>The aspect and occupation of every section, then one row per live train - the player's
        /// and the reserve trains - with the sections it holds and where its ends stand, and one row per live
        /// copy of another player's train.</summary>
        internal static void EmitConsistSnapshot(string why)
        {
            // Needs both a route and a train manager, and emits nothing without them. The first
            // row lists each section's aspect number in index order and the indices of the
            // sections that are not free.
            Section[] sections = Program.CurrentRoute?.Sections;
            if (sections == null || Program.TrainManager == null)
            {
                return;
            }

            var shown = new System.Text.StringBuilder(sections.Length * 2);
            var occupied = new System.Text.StringBuilder();
            for (int i = 0; i < sections.Length; i++)
            {
                if (i > 0)
                {
                    shown.Append(',');
                }
                Section section = sections[i];
                // An out-of-range aspect index is written as -1, so the list keeps one entry per
                // section.
                shown.Append(section.CurrentAspect >= 0 && section.CurrentAspect < section.Aspects.Length ? section.Aspects[section.CurrentAspect].Number.ToString(CultureInfo.InvariantCulture) : "-1");
                if (!section.IsFree())
                {
                    if (occupied.Length > 0)
                    {
                        occupied.Append(',');
                    }

                    occupied.Append(i.ToString(CultureInfo.InvariantCulture));
                }
            }

            List<TrainBase> all;
            lock (Program.TrainManager.TrainsLock)
            {
                // Only the player's train and reserve trains are listed here. Remote copies follow
                // later, from the connection's own list.
                all = Program.TrainManager.Trains.Where(t => t != null && t.State == TrainState.Available && t.Cars != null && t.Cars.Length != 0 && (ReferenceEquals(t, TrainManagerBase.PlayerTrain) || t.Type == TrainType.Reserve)).ToList();
            }

            MultiplayerTestMetrics.Emit("consist_snapshot", ("why", why), ("shown", shown.ToString()), ("occupied", occupied.ToString()), ("trains", all.Count), ("ghosts", RemoteGhosts.DescribeForTest()));

            // One line per train, so a consist stretched across an occupied section stands out without
            // having to count the sections that name both trains.
            foreach (TrainBase train in all)
            {
                // held lists every section that names this train, so a train spanning a section
                // boundary shows two or more indices.
                var here = new System.Text.StringBuilder();
                for (int i = 0; i < sections.Length; i++)
                {
                    if (sections[i].Exists(train))
                    {
                        if (here.Length > 0)
                        {
                            here.Append(',');
                        }

                        here.Append(i.ToString(CultureInfo.InvariantCulture));
                    }
                }
                // frontEnd and rearEnd move from the end axles to the body ends: the axle's track
                // position minus its offset within the car, plus or minus half the car length.
                // Example: a follower at 500 m, an axle offset of 8 m and a 20 m car give a front
                // end at 502 m. unbound counts cars whose train, axle followers or beacon receiver
                // point at another train.
                CarBase first = train.Cars[0], last = train.Cars[train.Cars.Length - 1];
                int unbound = train.Cars.Count(c => c.baseTrain != train || ((OpenBveApi.Trains.AbstractCar)c).FrontAxle.Follower.Train != train || ((OpenBveApi.Trains.AbstractCar)c).RearAxle.Follower.Train != train || c.BeaconReceiver.Train != train);
                // A section limit above a million is written as 'none'; any other limit is written
                // with up to three decimals.
                MultiplayerTestMetrics.Emit("consist_train", ("why", why), ("player", ReferenceEquals(train, TrainManagerBase.PlayerTrain)), ("index", Program.TrainManager.Trains.IndexOf(train)), ("cars", train.Cars.Length), ("identity", string.Join(",", train.Cars.Select(c => c.CarKey.ToString(CultureInfo.InvariantCulture) + (c.Reversed ? "r" : "")))), ("held", here.ToString()), ("section", ((OpenBveApi.Trains.AbstractTrain)train).CurrentSectionIndex), ("limit", ((OpenBveApi.Trains.AbstractTrain)train).CurrentSectionLimit > 1e6 ? "none" : ((OpenBveApi.Trains.AbstractTrain)train).CurrentSectionLimit.ToString("0.###", CultureInfo.InvariantCulture)), ("front", ((OpenBveApi.Trains.AbstractCar)first).FrontAxle.Follower.TrackPosition), ("rear", ((OpenBveApi.Trains.AbstractCar)last).RearAxle.Follower.TrackPosition), ("frontEnd", ((OpenBveApi.Trains.AbstractCar)first).FrontAxle.Follower.TrackPosition - ((OpenBveApi.Trains.AbstractCar)first).FrontAxle.Position + 0.5 * ((OpenBveApi.Trains.AbstractCar)first).Length), ("rearEnd", ((OpenBveApi.Trains.AbstractCar)last).RearAxle.Follower.TrackPosition - ((OpenBveApi.Trains.AbstractCar)last).RearAxle.Position - 0.5 * ((OpenBveApi.Trains.AbstractCar)last).Length), ("entering", string.Join(",", Enumerable.Range(0, train.Cars.Length).Where(i => ((OpenBveApi.Trains.AbstractCar)train.Cars[i]).FrontAxle.Follower.TriggerType == EventTriggerType.FrontCarFrontAxle))), ("leaving", string.Join(",", Enumerable.Range(0, train.Cars.Length).Where(i => ((OpenBveApi.Trains.AbstractCar)train.Cars[i]).RearAxle.Follower.TriggerType == EventTriggerType.RearCarRearAxle))), ("unbound", unbound), ("driverCar", ((OpenBveApi.Trains.AbstractTrain)train).DriverCar), ("station", ((OpenBveApi.Trains.AbstractTrain)train).Station), ("emergency", train.Handles.EmergencyBrake?.Driver ?? false), ("speed", ((OpenBveApi.Trains.AbstractTrain)train).CurrentSpeed), ("rails", RailsOf(train)), ("id", Program.Connection?.GetTrainID(train) ?? -1));
            }

            Connection connection = Program.Connection;
            if (connection == null)
            {
                return;
            }

            // Copies must be remote player trains that are live in the simulation. hostedHere
            // compares the announced host with this client's ID, and falls back to -2 with no ID
            // so it never matches the -1 given when nothing is announced.
            foreach (KeyValuePair<int, TrainBase> entry in connection.OperatorsTrain.OrderBy(e => e.Key))
            {
                TrainBase train = entry.Value;
                if (train?.Cars == null || train.Cars.Length == 0 || train.Type != TrainType.RemotePlayerTrain || !connection.IsOperatorTrainLiveInSimulation(train))
                {
                    continue;
                }

                var here = new System.Text.StringBuilder();
                for (int i = 0; i < sections.Length; i++)
                {
                    if (sections[i].Exists(train))
                    {
                        if (here.Length > 0)
                        {
                            here.Append(',');
                        }

                        here.Append(i.ToString(CultureInfo.InvariantCulture));
                    }
                }
                CarBase first = train.Cars[0], last = train.Cars[train.Cars.Length - 1];
                HeldTrainData announced = HeldTrains.Announced(entry.Key);
                MultiplayerTestMetrics.Emit("consist_copy", ("why", why), ("id", entry.Key), ("cars", train.Cars.Length), ("identity", string.Join(",", train.Cars.Select(c => c.CarKey.ToString(CultureInfo.InvariantCulture) + (c.Reversed ? "r" : "")))), ("map", ConsistCars.Describe(ConsistChanges.MapOf(train))), ("folderCars", train.MultiplayerFolderCars?.Length ?? train.Cars.Length), ("held", here.ToString()), ("front", ((OpenBveApi.Trains.AbstractCar)first).FrontAxle.Follower.TrackPosition), ("rear", ((OpenBveApi.Trains.AbstractCar)last).RearAxle.Follower.TrackPosition), ("frontEnd", ((OpenBveApi.Trains.AbstractCar)first).FrontAxle.Follower.TrackPosition - ((OpenBveApi.Trains.AbstractCar)first).FrontAxle.Position + 0.5 * ((OpenBveApi.Trains.AbstractCar)first).Length), ("rearEnd", ((OpenBveApi.Trains.AbstractCar)last).RearAxle.Follower.TrackPosition - ((OpenBveApi.Trains.AbstractCar)last).RearAxle.Position - 0.5 * ((OpenBveApi.Trains.AbstractCar)last).Length), ("visible", train.Cars.Count(c => c.CurrentCarSection != CarSectionType.NotVisible)), ("detached", announced?.Detached ?? false), ("hostId", announced?.HostId ?? -1), ("hostedHere", announced != null && announced.HostId == (connection.Data?.ID ?? -2)), ("driver", train.AI?.GetType().Name ?? "none"), ("sequence", train.MultiplayerConsistSequence), ("rails", RailsOf(train)));
            }
        }

        /// <summary>The rail each car's front and rear axle runs on, or '?' where either has no follower.</summary>
        private static string RailsOf(TrainBase train)
        {
            // Example: two cars on rail 0, the second with its rear axle on rail 1, give
            // '0/0,0/1'.
            return string.Join(",", train.Cars.Select(c => c?.FrontAxle?.Follower != null && c.RearAxle?.Follower != null ? c.FrontAxle.Follower.TrackIndex + "/" + c.RearAxle.Follower.TrackIndex : "?"));
        }

        private static void SetReverser(string position)
        {
            if (TrainManagerBase.PlayerTrain == null)
            {
                return;
            }

            ReverserPosition value;
            // Any word other than forward or reverse, including none, puts the reverser in
            // neutral.
            switch ((position ?? string.Empty).ToLowerInvariant())
            {
                case "forward":
                    value = ReverserPosition.Forwards;
                    break;
                case "reverse":
                    value = ReverserPosition.Reverse;
                    break;
                default:
                    value = ReverserPosition.Neutral;
                    break;
            }

            TrainManagerBase.PlayerTrain.Handles.Reverser.ApplyState(value);
            MultiplayerTestMetrics.Emit("reverser", ("position", value.ToString()));
        }

        /// <summary>Switches the player camera without touching the keyboard: interior, exterior, track or
        /// flyby, or interior and exterior the way their keys do with a trailing 'keys'.</summary>
        private static void SetCamera(string mode)
        {
            // The 'keys' form goes through SwitchViewAsItsKey, which also changes what each car
            // shows, while the plain forms only set the camera mode. An unknown first word changes
            // nothing but is still emitted.
            if (string.IsNullOrEmpty(mode))
            {
                return;
            }

            string[] argument = mode.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // The mode is read before it changes, so switching from flyby to the interior can
            // restore the settings saved on entering flyby.
            bool inFlyby = Program.Renderer.Camera.CurrentMode == CameraViewMode.FlyBy;
            if (argument.Length == 2 && string.Equals(argument[1], "keys", StringComparison.OrdinalIgnoreCase) &&
                (string.Equals(argument[0], "interior", StringComparison.OrdinalIgnoreCase) || string.Equals(argument[0], "exterior", StringComparison.OrdinalIgnoreCase)))
            {
                SwitchViewAsItsKey(string.Equals(argument[0], "exterior", StringComparison.OrdinalIgnoreCase) ? CameraViewMode.Exterior : CameraViewMode.Interior);
                MultiplayerTestMetrics.Emit("camera", ("mode", mode));
                return;
            }

            switch (argument[0].ToLowerInvariant())
            {
                case "interior":
                    Program.Renderer.Camera.CurrentMode = CameraViewMode.Interior;
                    // Leaving the flyby view puts back the camera settings saved on entering it
                    if (inFlyby)
                    {
                        MainLoop.RestoreCameraSettings();
                    }
                    break;
                case "exterior":
                    Program.Renderer.Camera.CurrentMode = CameraViewMode.Exterior;
                    break;
                case "track":
                    Program.Renderer.Camera.CurrentMode = CameraViewMode.Track;
                    break;
                case "flyby":
                {
                    // 'camera flyby 1234' or 'camera flyby 1234 4 2': a track position, then a distance and
                    // a height. 'camera flyby joint:<address>,<offset>' puts it at the coupling found for
                    // the address, moved along the track by the offset.
                    double at;
                    // Joint form, for example 'camera flyby joint:abc,5':
                    // MixedConsistTesting.JointPosition is asked about 'abc' and 5 m is added.
                    // Without a colon, null is passed, and an unreadable offset stays 0. A NaN
                    // result emits found false and leaves the camera as it was.
                    if (argument.Length >= 2 && argument[1].StartsWith("joint", StringComparison.OrdinalIgnoreCase))
                    {
                        string address = argument[1];
                        double sideways = 0.0;
                        int comma = address.IndexOf(',');
                        if (comma >= 0)
                        {
                            double.TryParse(address.Substring(comma + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out sideways);
                            address = address.Substring(0, comma);
                        }
                        int at2 = address.IndexOf(':');
                        at = MixedConsistTesting.JointPosition(at2 < 0 ? null : address.Substring(at2 + 1)) + sideways;
                        if (double.IsNaN(at))
                        {
                            MultiplayerTestMetrics.Emit("camera", ("mode", mode), ("found", false));
                            return;
                        }
                    }
                    else if (argument.Length < 2 || !double.TryParse(argument[1], NumberStyles.Float, CultureInfo.InvariantCulture, out at))
                    {
                        FailScenario("camera flyby takes a track position, not '" + mode + "'");
                        return;
                    }
                    // Distance and height default to 4 and 2 and become the x and y of the
                    // camera's position relative to the track point.
                    double distance = argument.Length > 2 && double.TryParse(argument[2], NumberStyles.Float, CultureInfo.InvariantCulture, out double ahead) ? ahead : 4.0;
                    double height = argument.Length > 3 && double.TryParse(argument[3], NumberStyles.Float, CultureInfo.InvariantCulture, out double up) ? up : 2.0;
                    // The settings are saved before entering flyby, so a later 'camera interior'
                    // can restore them.
                    MainLoop.SaveCameraSettings();
                    Program.Renderer.Camera.CurrentMode = CameraViewMode.FlyBy;
                    Program.Renderer.Camera.Alignment.TrackPosition = at;
                    Program.Renderer.Camera.Alignment.Position = new Vector3(distance, height, 0.0);
                    Program.Renderer.CameraTrackFollower.UpdateAbsolute(at, true, false);
                    // Viewing distances are renewed at once, so this frame is drawn with them
                    Program.Renderer.UpdateViewingDistances(Program.CurrentRoute.CurrentBackground.BackgroundImageDistance);
                    break;
                }
            }

            MultiplayerTestMetrics.Emit("camera", ("mode", mode));
        }

        /// <summary>Switches to the interior or exterior view the way its key would: every car shows its
        /// exterior, or the camera car its interior and the rest nothing, and the camera alignment, viewport
        /// and viewing distances are renewed.</summary>
        private static void SwitchViewAsItsKey(CameraViewMode view)
        {
            TrainBase train = TrainManagerBase.PlayerTrain;
            // Nothing changes unless there is a player train with cars.
            if (train?.Cars == null || train.Cars.Length == 0)
            {
                return;
            }
            MainLoop.SaveCameraSettings();
            Program.Renderer.Camera.CurrentMode = view;
            MainLoop.RestoreCameraSettings();
            // The interior belongs to the camera car where it has one
            bool heldCameraCar = false;
            // In the interior view only the camera car shows, and it shows its interior; every
            // other car is hidden. A camera car without an interior view is hidden as well, and
            // heldCameraCar records that.
            for (int i = 0; i < train.Cars.Length; i++)
            {
                if (view == CameraViewMode.Exterior)
                {
                    train.Cars[i].ChangeCarSection(CarSectionType.Exterior, false, false);
                    continue;
                }
                if (i == train.CameraCar && train.Cars[i].HasInteriorView)
                {
                    train.Cars[i].ChangeCarSection(CarSectionType.Interior, false, false);
                }
                else
                {
                    train.Cars[i].ChangeCarSection(CarSectionType.NotVisible, true, false);
                    heldCameraCar |= i == train.CameraCar;
                }
            }
            if (heldCameraCar)
            {
                // A camera car without an interior view hands the camera back to the driver car
                train.CameraCar = train.DriverCar;
                train.Cars[train.DriverCar].ChangeCarSection(CarSectionType.Interior, false, false);
            }
            // Zeroing the alignment direction and speed stops any camera motion carried over. The
            // viewport, the absolute camera and the viewing distances are then recomputed for the
            // new view.
            Program.Renderer.Camera.AlignmentDirection = new MathCameraAlignment();
            Program.Renderer.Camera.AlignmentSpeed = new MathCameraAlignment();
            Program.Renderer.UpdateViewport(ViewportChangeMode.NoChange);
            World.UpdateAbsoluteCamera(0);
            Program.Renderer.UpdateViewingDistances(Program.CurrentRoute.CurrentBackground.BackgroundImageDistance);
        }

        /// <summary>
        /// 'profile busy 10' opens a render profiling window labelled busy on the first frame and
        /// writes it out after 10 seconds. The arguments are checked on every frame, so a bad one
        /// fails on the first frame before any window opens.
        /// </summary>
        private static void TickProfile(Step step, double realElapsed)
        {
            string[] args = (step.Arg ?? string.Empty).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (args.Length != 2 || !double.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double seconds) || seconds <= 0.0)
            {
                FailScenario("profile takes a label and a number of seconds, not '" + (step.Arg ?? string.Empty) + "'");
                return;
            }

            if (StepElapsed == 0.0)
            {
                RenderProfiler.BeginWindow(args[0]);
            }

            StepElapsed += realElapsed;
            if (StepElapsed >= seconds)
            {
                MultiplayerRenderPerf.Write(RenderProfiler.EndWindow());
                AdvanceStep();
            }
        }

        /// <summary>
        /// 'on' and 'off' force culling, and any other word clears the override. The row carries
        /// both the word given and whether culling is active after the change.
        /// </summary>
        private static void SetCulling(string arg)
        {
            switch ((arg ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "on":
                    Program.Renderer.FrustumCullingOverride = true;
                    break;
                case "off":
                    Program.Renderer.FrustumCullingOverride = false;
                    break;
                default:
                    Program.Renderer.FrustumCullingOverride = null;
                    break;
            }

            MultiplayerTestMetrics.Emit("culling", ("override", arg ?? string.Empty), ("active", Program.Renderer.FrustumCullingActive));
        }

        /// <summary>
        /// Yaw is required and pitch defaults to 0, both given in degrees. For example, 'look 90
        /// -10' sets the yaw to π/2 and the pitch to about -0.175 rad. Zeroing AlignmentSpeed keeps
        /// the camera from drifting away from the angles just set.
        /// </summary>
        private static void Look(string arg)
        {
            string[] args = (arg ?? string.Empty).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (args.Length == 0 || !double.TryParse(args[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double yaw))
            {
                FailScenario("look takes a yaw in degrees, not '" + (arg ?? string.Empty) + "'");
                return;
            }
            double pitch;
            pitch = args.Length > 1 && double.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double parsedPitch) ? parsedPitch : 0.0;

            // Both angles are set together
            Program.Renderer.Camera.Alignment.Yaw = yaw * Math.PI / 180.0;
            Program.Renderer.Camera.Alignment.Pitch = pitch * Math.PI / 180.0;
            Program.Renderer.Camera.AlignmentSpeed = new MathCameraAlignment();
            World.UpdateAbsoluteCamera(0);
            Program.Renderer.UpdateViewingDistances(Program.CurrentRoute.CurrentBackground.BackgroundImageDistance);
            MultiplayerTestMetrics.Emit("look", ("yawDeg", yaw), ("pitchDeg", pitch));
        }

        /// <summary>
        /// Example: 'turn 30 2' at 60 frames a second adds 0.5° per frame, about 60° over the step.
        /// Because the turn is rate times elapsed time, the total does not depend on the frame
        /// rate. The emitted yaw is the absolute yaw in degrees, not the amount turned.
        /// </summary>
        private static void TickTurn(Step step, double realElapsed)
        {
            string[] args = (step.Arg ?? string.Empty).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (args.Length != 2 || !double.TryParse(args[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double degrees) || !double.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double seconds) || seconds <= 0.0)
            {
                FailScenario("turn takes a rate in degrees a second and a number of seconds, not '" + (step.Arg ?? string.Empty) + "'");
                return;
            }

            // The yaw advances by the rate over the frame's elapsed time
            Program.Renderer.Camera.Alignment.Yaw += degrees * Math.PI / 180.0 * realElapsed;
            Program.Renderer.UpdateViewingDistances(Program.CurrentRoute.CurrentBackground.BackgroundImageDistance);
            StepElapsed += realElapsed;
            if (StepElapsed >= seconds)
            {
                MultiplayerTestMetrics.Emit("turned", ("yawDeg", Program.Renderer.Camera.Alignment.Yaw * 180.0 / Math.PI), ("seconds", StepElapsed));
                AdvanceStep();
            }
        }

        /// <summary>
        /// Only 'on' shows the custom timetable, and any other word hides it. The operating flag is
        /// read from the operating timetable screen, apart from the renderer setting.
        /// </summary>
        private static void ShowTimetable(string arg)
        {
            bool show = string.Equals(arg, "on", StringComparison.OrdinalIgnoreCase);
            Program.Renderer.CurrentTimetable = show ? DisplayedTimetable.Custom : DisplayedTimetable.None;
            MultiplayerTestMetrics.Emit("timetable_shown", ("on", show), ("operating", OperatingTimetableScreen.Showing));
        }

        /// <summary>
        /// Yields one entry per available reserve train: its id, its car count, its first car's
        /// brake pipe pressure divided by 1000, its emergency state, and ':held' when a separation
        /// hold is on. Example: '12:3:490:noemg'. Being an iterator, it copies the train list under
        /// TrainsLock only when enumeration starts.
        /// </summary>
        private static IEnumerable<string> CouplerStandingCars()
        {
            List<TrainBase> all;
            lock (Program.TrainManager.TrainsLock)
            {
                all = Program.TrainManager.Trains.ToList();
            }
            foreach (TrainBase train in all)
            {
                if (train?.Cars != null && train.Cars.Length != 0 && train.Type == TrainType.Reserve && train.State == TrainState.Available)
                {
                    yield return ConsistChanges.AdoptedIdOf(train) + ":" + train.Cars.Length + ":" + (train.Cars[0].CarBrake?.BrakePipe?.CurrentPressure / 1000.0 ?? double.NaN).ToString("0", CultureInfo.InvariantCulture) + ":" + (train.Handles.EmergencyBrake.Actual ? "emg" : "noemg") + (train.MultiplayerSeparationHold ? ":held" : string.Empty);
                }
            }
        }

        private static void RunCheckpoint(string kind)
        {
            // Each kind logs or emits one snapshot. An unknown or missing kind runs the roster,
            // render, position and signal snapshots together. Snapshots that go through the
            // connection are passed over when there is none.
            if (string.Equals(kind, "roster", StringComparison.OrdinalIgnoreCase))
            {
                MultiplayerHitchLog.WriteAlways("OPENBVE_MP_TEST: checkpoint roster");
                Program.Connection?.LogTestRosterSnapshot();
            }
            else if (string.Equals(kind, "render", StringComparison.OrdinalIgnoreCase))
            {
                MultiplayerHitchLog.WriteAlways("OPENBVE_MP_TEST: checkpoint render");
                Program.Connection?.LogTestSemanticSnapshot();
            }
            else if (string.Equals(kind, "position", StringComparison.OrdinalIgnoreCase))
            {
                MultiplayerHitchLog.WriteAlways("OPENBVE_MP_TEST: checkpoint position");
                Program.Connection?.LogTestPositionSnapshot();
            }
            else if (string.Equals(kind, "signal", StringComparison.OrdinalIgnoreCase))
            {
                MultiplayerHitchLog.WriteAlways("OPENBVE_MP_TEST: checkpoint signal");
                LogTestSignalSnapshot();
            }
            else if (string.Equals(kind, "mixed", StringComparison.OrdinalIgnoreCase))
            {
                MultiplayerHitchLog.WriteAlways("OPENBVE_MP_TEST: checkpoint mixed");
                MixedConsistTesting.Checkpoint();
            }
            else if (string.Equals(kind, "couplers", StringComparison.OrdinalIgnoreCase))
            {
                TrainBase own = TrainManagerBase.PlayerTrain;
                // This client's joints are written as serial:front|rear:state@index within the own
                // train, all joints as serial:train:state, and separations with ':emg' on pressure
                // loss and ':resolved' once resolved. Pipe pressures are per car, divided by 1000.
                MultiplayerTestMetrics.Emit("couplers",
                    ("own", Program.Connection?.Data?.ID ?? -1),
                    ("joints", string.Join(";", CouplerFailures.JointsOf(Program.Connection?.Data?.ID ?? -1).Select(j => j.Serial + ":" + j.FrontCar + "|" + j.RearCar + ":" + CouplerRules.StateText(j.State) + "@" + CouplerFailures.IndexOf(own, j)))),
                    ("all", string.Join(";", CouplerFailures.Book.Joints.Select(j => j.Serial + ":" + j.TrainId + ":" + CouplerRules.StateText(j.State)))),
                    ("separations", string.Join(";", CouplerFailures.Book.Separations.Select(x => x.Serial + ":" + x.TrainId + "/" + x.SeparatedId + (x.PressureLoss ? ":emg" : string.Empty) + (x.ResolvedUnixMs > 0 ? ":resolved" : string.Empty)))),
                    ("pipeKpa", own?.Cars == null ? string.Empty : string.Join(",", own.Cars.Select(c => (c.CarBrake?.BrakePipe?.CurrentPressure ?? double.NaN) / 1000.0).Select(p => p.ToString("0", CultureInfo.InvariantCulture)))),
                    ("cars", own?.Cars?.Length ?? 0),
                    ("emergency", own != null && own.Handles.EmergencyBrake.Actual),
                    ("hold", own?.MultiplayerSeparationHold ?? false),
                    ("standing", string.Join(";", CouplerStandingCars())));
            }
            else if (string.Equals(kind, "consist", StringComparison.OrdinalIgnoreCase))
            {
                MultiplayerHitchLog.WriteAlways("OPENBVE_MP_TEST: checkpoint consist");
                EmitConsistSnapshot("checkpoint");
            }
            else if (string.Equals(kind, "adapters", StringComparison.OrdinalIgnoreCase))
            {
                MultiplayerHitchLog.WriteAlways("OPENBVE_MP_TEST: checkpoint adapters");
                // Both own ends are read once and used for the status lines, the blocked texts and
                // the verdicts, so the row describes a single moment.
                CouplerEndStatusData front = CouplerAdapters.OwnEnd(ConsistEnd.Front), rear = CouplerAdapters.OwnEnd(ConsistEnd.Rear);
                MultiplayerTestMetrics.Emit("adapters_checkpoint",
                    ("front", CouplerAdapters.EndLine(front, MultiplayerClock.NowUnixMs)), ("rear", CouplerAdapters.EndLine(rear, MultiplayerClock.NowUnixMs)),
                    ("frontBlocked", front?.Blocked ?? string.Empty), ("rearBlocked", rear?.Blocked ?? string.Empty),
                    ("frontVerdict", CouplerAdapterRules.Describe(front?.Verdict)), ("rearVerdict", CouplerAdapterRules.Describe(rear?.Verdict)),
                    ("adapters", CouplerAdapters.Book.Adapters.Count));
            }
            else if (string.Equals(kind, "trucks", StringComparison.OrdinalIgnoreCase))
            {
                MultiplayerHitchLog.WriteAlways("OPENBVE_MP_TEST: checkpoint trucks");
                EmitTruckSnapshot("checkpoint");
            }
            else if (string.Equals(kind, "ghosts", StringComparison.OrdinalIgnoreCase))
            {
                MultiplayerHitchLog.WriteAlways("OPENBVE_MP_TEST: checkpoint ghosts");
                LogTestSignalSnapshot("ghost");
            }
            else
            {
                MultiplayerHitchLog.WriteAlways("OPENBVE_MP_TEST: checkpoint all");
                Program.Connection?.LogTestRosterSnapshot();
                Program.Connection?.LogTestSemanticSnapshot();
                Program.Connection?.LogTestPositionSnapshot();
                LogTestSignalSnapshot();
            }
        }

        /// <summary>Logs and emits the aspect, live-map marker and occupation of every section, with the
        /// sections the player's train holds and the span each other player's train holds.</summary>
        private static void LogTestSignalSnapshot(string kind = "signal")
        {
            // Sections are resynced first, so occupation reflects each train's current cars. The
            // aspects here are raw aspect indices, unlike EmitConsistSnapshot, which writes aspect
            // numbers.
            ResyncAllTrainSignallingSections();
            Section[] sections = Program.CurrentRoute?.Sections;
            if (sections == null || sections.Length == 0)
            {
                MultiplayerHitchLog.WriteAlways("OPENBVE_MP_TEST: " + kind + " snapshot count=0 aspects=[] occupied=[] map=[]");
                MultiplayerTestMetrics.Emit(kind + "_snapshot", ("count", 0), ("aspects", string.Empty), ("occupied", string.Empty), ("map", string.Empty));
                return;
            }

            var shown = new System.Text.StringBuilder(sections.Length * 3);
            var occupied = new System.Text.StringBuilder();
            var map = new System.Text.StringBuilder(sections.Length * 2);
            double routeTime = Program.CurrentRoute.SecondsSinceMidnight;
            for (int i = 0; i < sections.Length; i++)
            {
                if (i > 0)
                {
                    shown.Append(',');
                }
                shown.Append(sections[i].CurrentAspect.ToString(CultureInfo.InvariantCulture));
                if (i > 0)
                {
                    map.Append(',');
                }
                // Each section's live-map marker kind is written as its integer value, one entry
                // per section.
                map.Append(((int)LiveMapView.MarkerKindOf(sections[i], routeTime)).ToString(CultureInfo.InvariantCulture));
                if (!sections[i].IsFree())
                {
                    if (occupied.Length > 0)
                    {
                        occupied.Append(',');
                    }

                    occupied.Append(i.ToString(CultureInfo.InvariantCulture));
                }
            }

            var own = new System.Text.StringBuilder();
            for (int i = 0; i < sections.Length; i++)
            {
                if (TrainManagerBase.PlayerTrain != null && sections[i].Exists(TrainManagerBase.PlayerTrain))
                {
                    if (own.Length > 0)
                    {
                        own.Append(',');
                    }

                    own.Append(i.ToString(CultureInfo.InvariantCulture));
                }
            }

            var remotes = new System.Text.StringBuilder();
            if (Program.Connection != null)
            {
                foreach (KeyValuePair<int, TrainBase> entry in Program.Connection.OperatorsTrain.OrderBy(e => e.Key))
                {
                    if (entry.Value == null || entry.Value.State != TrainState.Available)
                    {
                        continue;
                    }
                    // Each remote train is written as id:first-last over the sections that name
                    // it. A train that no section names gives, for example, '4:-1--1'.
                    int first = -1, last = -1;
                    for (int i = 0; i < sections.Length; i++)
                    {
                        if (sections[i].Exists(entry.Value))
                        {
                            if (first < 0)
                            {
                                first = i;
                            }

                            last = i;
                        }
                    }
                    if (remotes.Length > 0)
                    {
                        remotes.Append(',');
                    }

                    remotes.Append(entry.Key.ToString(CultureInfo.InvariantCulture)).Append(':').Append(first.ToString(CultureInfo.InvariantCulture)).Append('-').Append(last.ToString(CultureInfo.InvariantCulture));
                }
            }

            string shownText = shown.ToString();
            string occupiedText = occupied.ToString();
            MultiplayerHitchLog.WriteAlways("OPENBVE_MP_TEST: " + kind + " snapshot count=" + sections.Length.ToString(CultureInfo.InvariantCulture) + " aspects=[" + shownText + "] occupied=[" + occupiedText + "] map=[" + map + "]");
            MultiplayerTestMetrics.Emit(kind + "_snapshot", ("count", sections.Length), ("aspects", shownText), ("occupied", occupiedText), ("map", map.ToString()), ("self", own.ToString()), ("remotes", remotes.ToString()), ("ghosts", RemoteGhosts.DescribeForTest()));
        }

        /// <summary>
        /// Forces every available train to recompute the signalling sections it occupies from its current
        /// cars immediately, rather than waiting for the next per-car section trigger to fire.
        /// </summary>
        private static void ResyncAllTrainSignallingSections()
        {
            if (Program.TrainManager?.Trains == null)
            {
                return;
            }
            // Trains that are not available are left alone.
            foreach (TrainBase t in Program.TrainManager.Trains)
            {
                if (t != null && t.State == TrainState.Available)
                {
                    t.ResyncSignallingSections();
                }
            }
        }

        /// <summary>
        /// Traces every signal lamp that SignalLampReading watches: once each time its reading changes and
        /// once when it stops being watched, with the clocks it was resolved from. Then samples the levels
        /// of the lamps that flicker or reset.
        /// </summary>
        private static void TraceFailedLamps()
        {
            // Readings are compared by their string key, so each change in a watched lamp's
            // reading produces one row and unchanged frames produce none. Example: key A and then
            // B gives two rows. When the lamp stops being watched, one more row with cleared true
            // is written and its entry is dropped from TracedLamps.
            Section[] sections = Program.CurrentRoute?.Sections;
            if (sections == null || sections.Length == 0)
            {
                return;
            }
            // The three clocks are read once per call, so every lamp in this pass is resolved at
            // the same times.
            double routeSeconds = Program.CurrentRoute.SecondsSinceMidnight;
            double sharedSeconds = SignalLampClock.Shared;
            double flashSeconds = SignalLampClock.Local;
            for (int s = 0; s < sections.Length; s++)
            {
                Section section = sections[s];
                if (section == null || section.Aspects == null || section.Aspects.Length == 0)
                {
                    continue;
                }
                // A lamp no longer watched is traced once more when that ends
                bool watched = SignalLampReading.Watched(section);
                bool wasWatched = TracedLamps.TryGetValue(s, out string lastKey);
                if (!watched && !wasWatched)
                {
                    continue;
                }
                var lamp = SignalLampReading.Read(section, routeSeconds, sharedSeconds, flashSeconds);
                string key = lamp.Key;
                if (watched && wasWatched && key == lastKey)
                {
                    continue;
                }
                if (watched)
                {
                    TracedLamps[s] = key;
                }
                else
                {
                    TracedLamps.Remove(s);
                }
                MultiplayerTestMetrics.Emit("signal_lamp",
                    ("section", s), ("position", section.TrackPosition), ("lamp", lamp.Lamp), ("protection", lamp.Protection), ("effect", lamp.Effect), ("lampOnly", lamp.LampOnly),
                    ("dark", lamp.Dark), ("resetting", lamp.Resetting), ("resetT", lamp.ResetInProgress ? (object)lamp.ResetT : null), ("resetPhase", lamp.ResetPhase.ToString()),
                    ("resetLevel", lamp.ResetLevel), ("severity", section.FailureFlickerSeverity), ("cleared", !watched),
                    ("routeTime", routeSeconds), ("sharedClock", sharedSeconds), ("flashClock", flashSeconds),
                    ("drawn", lamp.Drawn), ("steady", lamp.Steady), ("armed", lamp.Armed));
            }
            SampleFlickeringLamps(sections, flashSeconds);
        }

        /// <summary>
        /// Every quarter second on the flash clock, emits the level of each lit signal lamp that is resetting
        /// or in failure effect 3 or 8, with the shared clock it was read at and the server clock offsets;
        /// a resetting lamp also carries its reset's start, duration, phase and colour.
        /// </summary>
        private static void SampleFlickeringLamps(Section[] sections, double flashClock)
        {
            // lampLevelSampledAt starts at negative infinity, so the first call samples. After
            // that, samples come at most every quarter second of flash-clock time.
            if (flashClock - lampLevelSampledAt < LampLevelSampleSeconds)
            {
                return;
            }
            lampLevelSampledAt = flashClock;
            // OffsetMs returns the server offset and gives the lamp offset through its out
            // parameter. Both are emitted with each row next to whether the server clock is known.
            long serverOffset = MultiplayerClock.OffsetMs(out long lampOffset);
            bool serverKnown = MultiplayerClock.Known;
            // BeginFrame and EndFrame bracket the reads, and the finally makes EndFrame run even
            // when a read throws.
            SignalLampClock.BeginFrame();
            try
            {
                // Every lamp in this sample is read at the same frame instant
                double sharedSeconds = SignalLampClock.FrameShared;
                double flickerSeconds = SignalLampClock.FrameLocal;
                // The shared clock is also given in ticks, 10,000,000 per second, so 12.5 s is
                // 125000000 ticks.
                long sampledAtTicks = (long)Math.Round(sharedSeconds * TimeSpan.TicksPerSecond);
                for (int s = 0; s < sections.Length; s++)
                {
                    Section section = sections[s];
                    if (section == null || section.DispatcherDark || section.Aspects == null || section.Aspects.Length == 0)
                    {
                        continue;
                    }
                    bool resetting = section.ResetRunning(sharedSeconds);
                    // Only lamps that are resetting, or in failure effect 3 or 8, are sampled.
                    // Sections that are dispatcher-dark or have no aspects are passed over.
                    if (!resetting && section.FailureEffect != 3 && section.FailureEffect != 8)
                    {
                        continue;
                    }
                    // A dark lamp reads level 0 without its intensity being asked.
                    bool dark = Program.CurrentHost.SignalLampIsDark(s);
                    double level = dark ? 0.0 : Program.CurrentHost.SignalLampIntensity(s);
                    if (!resetting)
                    {
                        MultiplayerTestMetrics.Emit("signal_lamp_level",
                            ("section", s), ("position", section.TrackPosition), ("effect", section.FailureEffect), ("lampOnly", section.FailureLampOnly),
                            ("severity", section.FailureFlickerSeverity), ("level", level), ("sharedClock", Math.Round(sharedSeconds * 1e6) / 1e6), ("sharedTicks", sampledAtTicks), ("serverClock", serverKnown), ("serverOffsetMs", serverOffset), ("lampOffsetMs", lampOffset));
                        continue;
                    }
                    // A resetting lamp also gets resetT, and the phase and colour derived from
                    // resetT, the reset's duration and its lamps.
                    double resetT = section.ResetT(sharedSeconds);
                    MultiplayerTestMetrics.Emit("signal_lamp_level",
                        ("section", s), ("position", section.TrackPosition), ("effect", section.FailureEffect), ("lampOnly", section.FailureLampOnly),
                        ("severity", section.FailureFlickerSeverity), ("level", level), ("sharedClock", Math.Round(sharedSeconds * 1e6) / 1e6), ("sharedTicks", sampledAtTicks), ("serverClock", serverKnown), ("serverOffsetMs", serverOffset), ("lampOffsetMs", lampOffset),
                        ("resetStart", section.ResetStartShared), ("resetDuration", section.ResetDurationSeconds),
                        ("lamps", section.ResetLamps), ("resetT", resetT),
                        ("phase", SignalResetSequence.PhaseAt(resetT, section.ResetDurationSeconds).ToString()), ("colour", SignalResetSequence.ColourAt(resetT, section.ResetDurationSeconds, section.ResetLamps)));
                }
            }
            finally
            {
                SignalLampClock.EndFrame();
            }
        }

        /// <summary>
        /// Needs a connection whose remote roster trains are ready. With 'all' it also needs at
        /// least ExpectedClientCount - 1 known clients, so 3 when 4 are expected. Any other
        /// argument needs only the readiness.
        /// </summary>
        private static bool IsRosterReady(string arg)
        {
            if (Program.Connection == null || !Program.Connection.AreRemoteRosterTrainsReady())
            {
                return false;
            }

            return !string.Equals(arg, "all", StringComparison.OrdinalIgnoreCase) || Program.Connection.Clients.Count >= MultiplayerTestBarrier.ExpectedClientCount - 1;
        }

        private static int GetTestClientIndex()
        {
            // A missing, unreadable or negative index becomes 0.
            string env = Environment.GetEnvironmentVariable("OPENBVE_MP_TEST_CLIENT_INDEX");
            if (int.TryParse(env, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) && value >= 0)
            {
                return value;
            }
            return 0;
        }

        /// <summary>
        /// Example for station-jump-spread '3,7,9': client 0 jumps to 3, client 1 to 7 and client 2
        /// to 9, while client 3 gets an error because the list is too short. station-jump and
        /// station-jump-refused take the whole argument as a single index.
        /// </summary>
        private static bool TryResolveStationJumpTarget(Step step, out int stationIndex, out string error)
        {
            stationIndex = -1;
            error = null;
            if (step == null || string.IsNullOrWhiteSpace(step.Arg))
            {
                error = step?.Command + " requires station argument";
                return false;
            }

            if (string.Equals(step.Command, "station-jump-spread", StringComparison.OrdinalIgnoreCase))
            {
                string[] parts = step.Arg.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0)
                {
                    error = "station-jump-spread requires a comma-separated station list";
                    return false;
                }
                int client = GetTestClientIndex();
                if (client >= parts.Length)
                {
                    error = "station-jump-spread list has " + parts.Length + " entries but client index is " + client;
                    return false;
                }
                if (!int.TryParse(parts[client].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out stationIndex))
                {
                    error = "station-jump-spread entry '" + parts[client] + "' is not a station index";
                    return false;
                }
                return true;
            }

            if (!int.TryParse(step.Arg, NumberStyles.Integer, CultureInfo.InvariantCulture, out stationIndex))
            {
                error = "station-jump requires numeric station index";
                return false;
            }
            return true;
        }

        private static void TraceOwnTrain(double realElapsed)
        {
            // Accumulates real time and emits one own_train row every two seconds. The counter is
            // reset before the train is checked, so a missing train is also checked only every two
            // seconds.
            sinceOwnTrainTrace += realElapsed;
            if (sinceOwnTrainTrace < OwnTrainTraceSeconds)
            {
                return;
            }
            sinceOwnTrainTrace = 0;

            TrainBase train = TrainManagerBase.PlayerTrain;
            if (train?.Cars == null || train.Cars.Length == 0)
            {
                return;
            }

            // Doors count as open when any are opened or the state is mixed.
            TrainDoorState doors = train.GetDoorsState(true, true);
            MultiplayerTestMetrics.Emit(
                "own_train",
                ("trackPosition", train.Cars[0].FrontAxle.Follower.TrackPosition),
                ("speed", train.CurrentSpeed),
                ("powerDriver", train.Handles.Power.Driver),
                ("powerActual", train.Handles.Power.Actual),
                ("brakeDriver", train.Handles.Brake.Driver),
                ("brakeActual", train.Handles.Brake.Actual),
                ("emergencyDriver", train.Handles.EmergencyBrake.Driver),
                ("emergencyActual", train.Handles.EmergencyBrake.Actual),
                ("reverser", train.Handles.Reverser.Driver.ToString()),
                ("reverserActual", train.Handles.Reverser.Actual.ToString()),
                ("derailedCars", train.Cars.Count(c => c.Derailed)),
                ("doorsOpen", (doors & (TrainDoorState.Opened | TrainDoorState.Mixed)) != 0),
                ("stationState", train.StationState.ToString()),
                ("station", train.Station),
                ("sectionIndex", train.CurrentSectionIndex),
                ("sectionLimit", train.CurrentSectionLimit),
                ("routeTime", Program.CurrentRoute.SecondsSinceMidnight),
                ("aiDriver", train.AI == null ? "none" : train.AI.GetType().Name));
        }

        /// <summary>
        /// Stops the local player's train, asks for it to be jumped to a station (by index) and waits for
        /// the jump to be carried out or refused, whichever the step expects.
        /// </summary>
        private static void TickStationJump(Step step, double realElapsed)
        {
            // StationJumpPhase moves through three stages. Phase 0 brakes and records the target.
            // Phase 1 keeps braking until the train stands, then captures sequence marks and sends
            // the request. The last stage keeps braking while waiting for a completion or refusal
            // newer than those marks. Each stage resets StepElapsed, so the 90 s stop limit and
            // the 45 s answer limit are measured separately, and each ending inside the stages
            // resets the phase to 0.
            if (TrainManagerBase.PlayerTrain == null || Program.Connection == null)
            {
                FailScenario("station-jump without player train or connection");
                return;
            }

            // The target is resolved again on every frame, but phase 0 fixes the one that is sent.
            if (!TryResolveStationJumpTarget(step, out int target, out string resolveError))
            {
                FailScenario(resolveError);
                return;
            }

            switch (StationJumpPhase)
            {
                case 0:
                    BrakeToStop();
                    StationJumpTarget = target;
                    StationJumpPhase = 1;
                    StepElapsed = 0;
                    MultiplayerHitchLog.WriteAlways("OPENBVE_MP_TEST: station-jump target=" + target + " clientIndex=" + GetTestClientIndex());
                    return;
                case 1:
                    BrakeToStop();
                    StepElapsed += realElapsed;
                    if (Math.Abs(TrainManagerBase.PlayerTrain.CurrentSpeed) > 0.05)
                    {
                        if (StepElapsed > 90.0)
                        {
                            StationJumpPhase = 0;
                            FailScenario("train did not stop within 90s before station jump");
                        }
                        return;
                    }
                    // Only a completion or refusal announced after this request counts, not one already kept
                    StationJumpCompletionSequence = StationJumpRequester.CaptureCompletionSequence();
                    StationJumpRefusalSequence = StationJumpRequester.CaptureRefusalSequence();
                    StationJumpRequester.RequestJump(StationJumpTarget);
                    StationJumpPhase = 2;
                    StepElapsed = 0;
                    return;
                default:
                    BrakeToStop();
                    StepElapsed += realElapsed;
                    // For station-jump-refused a completion fails the step and a refusal passes
                    // it; for the other two commands a refusal fails it. Completion is checked
                    // before refusal.
                    bool expectRefusal = string.Equals(step.Command, "station-jump-refused", StringComparison.OrdinalIgnoreCase);
                    if (StationJumpRequester.HasCompletedSince(StationJumpTarget, StationJumpCompletionSequence))
                    {
                        MultiplayerTestMetrics.Emit("station_jump", ("station", StationJumpTarget));
                        StationJumpPhase = 0;
                        if (expectRefusal)
                        {
                            FailScenario("station jump to " + StationJumpTarget + " was carried out, where it was to be refused");
                            return;
                        }
                        AdvanceStep();
                        return;
                    }
                    if (expectRefusal && StationJumpRequester.HasBeenRefusedSince(StationJumpTarget, StationJumpRefusalSequence, out string refusedReason))
                    {
                        MultiplayerTestMetrics.Emit("station_jump_refused_as_expected", ("station", StationJumpTarget), ("reason", refusedReason));
                        StationJumpPhase = 0;
                        AdvanceStep();
                        return;
                    }
                    if (StationJumpRequester.HasBeenRefusedSince(StationJumpTarget, StationJumpRefusalSequence, out string refused))
                    {
                        StationJumpPhase = 0;
                        FailScenario("station jump to " + StationJumpTarget + " was refused: " + refused);
                        return;
                    }
                    if (StepElapsed > 45.0)
                    {
                        StationJumpPhase = 0;
                        FailScenario("station jump to " + StationJumpTarget + " was not approved/completed within 45s");
                    }
                    return;
            }
        }

        /// <summary>
        /// Does nothing once the scenario has completed or failed, so a later completion cannot
        /// overwrite a failure. The elapsed seconds run from OnSimulationReady, barrier wait
        /// included.
        /// </summary>
        private static void CompleteScenario()
        {
            if (State == StepState.Completed || State == StepState.Failed)
            {
                return;
            }

            State = StepState.Completed;
            double elapsed = (DateTime.UtcNow - SimulationReadyUtc).TotalSeconds;
            MultiplayerHitchLog.WriteAlways("OPENBVE_MP_TEST: scenario completed in " + elapsed.ToString("F1") + "s");
            MultiplayerTestMetrics.Emit("scenario_completed", ("seconds", elapsed));
            WriteScenarioResult(true, null);
            Program.FlushMultiplayerTestHitchSummary();
            ScheduleScenarioExit();
        }

        /// <summary>
        /// Records the reason, writes a failed result, flushes the hitch summary and schedules the
        /// exit. Tick stops driving steps once the state is Failed.
        /// </summary>
        private static void FailScenario(string reason)
        {
            State = StepState.Failed;
            FailureReason = reason;
            MultiplayerHitchLog.WriteAlways("OPENBVE_MP_TEST: scenario failed: " + reason);
            MultiplayerTestMetrics.Emit("scenario_failed", ("reason", reason));
            WriteScenarioResult(false, reason);
            Program.FlushMultiplayerTestHitchSummary();
            ScheduleScenarioExit();
        }

        /// <summary>
        /// Marks this client done at the barrier, then leaves the waiting to a background thread so
        /// the main loop keeps running. That thread waits for peers (120 s by default), holds for a
        /// delay (5 s by default) and sets MainLoop.Quit. Negative or unreadable environment values
        /// keep the defaults.
        /// </summary>
        private static void ScheduleScenarioExit()
        {
            MultiplayerTestBarrier.MarkScenarioDone();

            double peerWaitSeconds = 120.0;
            string peerWaitEnv = Environment.GetEnvironmentVariable("OPENBVE_MP_TEST_BARRIER_PEER_WAIT_SECONDS");
            if (!string.IsNullOrEmpty(peerWaitEnv) && double.TryParse(peerWaitEnv, NumberStyles.Float, CultureInfo.InvariantCulture, out double peerWaitParsed) && peerWaitParsed >= 0)
            {
                peerWaitSeconds = peerWaitParsed;
            }

            double delaySeconds = 5.0;
            string delayEnv = Environment.GetEnvironmentVariable("OPENBVE_MP_TEST_SCENARIO_EXIT_DELAY_SECONDS");
            if (!string.IsNullOrEmpty(delayEnv) && double.TryParse(delayEnv, NumberStyles.Float, CultureInfo.InvariantCulture, out double delayParsed) && delayParsed >= 0)
            {
                delaySeconds = delayParsed;
            }

            var exitThread = new Thread(() =>
            {
                if (MultiplayerTestBarrier.IsEnabled)
                {
                    MultiplayerHitchLog.WriteAlways("OPENBVE_MP_TEST: waiting for all peers to finish scenario (max " + peerWaitSeconds.ToString("F0") + "s)");
                    MultiplayerTestBarrier.WaitForAllPeersDone(peerWaitSeconds);
                }

                if (delaySeconds > 0)
                {
                    MultiplayerHitchLog.WriteAlways("OPENBVE_MP_TEST: holding " + delaySeconds.ToString("F0") + "s before exit");
                    // The sleep is capped at int.MaxValue milliseconds before the cast: a delay of
                    // 3,000,000 s would be 3e9 ms, beyond int range.
                    Thread.Sleep((int)Math.Min(delaySeconds * 1000.0, int.MaxValue));
                }

                MainLoop.Quit = QuitMode.QuitProgram;
            })
            {
                // As a background thread it does not keep the process alive if the program ends by
                // another path first.
                IsBackground = true,
                Name = "MpTestScenarioExit"
            };

            exitThread.Start();
        }

        /// <summary>
        /// Writes scenario-result-&lt;user&gt;.json into the artifact directory, or into
        /// MpTestArtifacts under the logs folder when none is set. The user is 'client' when no
        /// name is given. Any exception, from creating the folder to writing the file, is caught
        /// and dropped, so the scenario ends the same way whether or not the file is written.
        /// </summary>
        private static void WriteScenarioResult(bool passed, string reason)
        {
            string dir = MultiplayerTestRenderCapture.ArtifactDir;
            if (string.IsNullOrEmpty(dir))
            {
                dir = Path.Combine(Program.FileSystem.LogsFolder, "MpTestArtifacts");
            }

            try
            {
                Directory.CreateDirectory(dir);
                string user = Environment.GetEnvironmentVariable("OPENBVE_MP_TEST_USER_NAME") ?? "client";
                string path = Path.Combine(dir, "scenario-result-" + user + ".json");
                string json =
                    "{\n" +
                    "  \"passed\": " + (passed ? "true" : "false") + ",\n" +
                    "  \"reason\": " + (reason == null ? "null" : "\"" + reason.Replace("\"", "\\\"") + "\"") + ",\n" +
                    "  \"user\": \"" + user + "\",\n" +
                    "  \"completedUtc\": \"" + DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture) + "\"\n" +
                    "}\n";
                File.WriteAllText(path, json);
            }
            catch
            {
            }
        }

        /// <summary>
        /// One parsed script command: the lowercased word, its argument as written (null when there
        /// is none), and the parsed seconds for wait and hold.
        /// </summary>
        private sealed class Step
        {
            internal string Command;
            internal string Arg;
            internal double WaitSeconds;
        }

        /// <summary>
        /// WaitingSimulation holds until OnSimulationReady runs; Completed and Failed are final.
        /// </summary>
        private enum StepState
        {
            WaitingSimulation,
            WaitingBarrier,
            Running,
            Completed,
            Failed
        }

        /// <summary>
        /// Index into Steps of the current step. It equals Steps.Count once every step has run.
        /// </summary>
        private static int StepIndex;
        /// <summary>
        /// Seconds spent in the current step. BeginCurrentStep resets it, as do the station-jump
        /// stages, and several handlers read zero as their first frame.
        /// </summary>
        private static double StepElapsed;
        private static bool AiEnabled;
        /// <summary>
        /// The latch for BrakeToStop: true once the brake handles have been set, until a step that
        /// hands back control clears it.
        /// </summary>
        private static bool BrakingApplied;
        private static string FailureReason;
        private static DateTime SimulationReadyUtc;
        /// <summary>
        /// 0 until Initialize first passes its guard. It is an int so Interlocked.Exchange can set
        /// it.
        /// </summary>
        private static int Started;
        /// <summary>
        /// Real seconds since the last copy sample during trace-copies.
        /// </summary>
        private static double SinceCopySample;
        /// <summary>
        /// Set once a drive step starts full braking; a new drive clears it on its first frame.
        /// </summary>
        private static bool DriveBraking;
        /// <summary>
        /// Request id from the current valve step; 0 means nothing was sent.
        /// </summary>
        private static int ValveRequest;
        /// <summary>
        /// Request id from the current adapter step; 0 means nothing was sent.
        /// </summary>
        private static int AdapterRequest;
        /// <summary>
        /// While true, Tick re-applies full braking before each step runs.
        /// </summary>
        private static bool HoldingBrakes;
        /// <summary>
        /// 0 before a jump, 1 while stopping, any higher value while waiting for the answer. It
        /// carries over between frames of one step and goes back to 0 when the jump step ends.
        /// </summary>
        private static int StationJumpPhase;
        private static int StationJumpTarget;
        /// <summary>
        /// Completion and refusal sequence marks taken just before the request, so only answers
        /// newer than them count.
        /// </summary>
        private static int StationJumpCompletionSequence;
        private static int StationJumpRefusalSequence;
        private const double OwnTrainTraceSeconds = 2.0;
        /// <summary>
        /// Real seconds since the last own_train row, compared with OwnTrainTraceSeconds.
        /// </summary>
        private static double sinceOwnTrainTrace;
        private static readonly List<Step> Steps = new List<Step>();
        private static StepState State = StepState.WaitingSimulation;
        /// <summary>Where 'drive-ahead', 'drive-to' or 'drive-past-signal' is to leave the train.</summary>
        private static double DriveTo = double.NaN;
        /// <summary>The signals whose lamps are being traced, by section index, with the last reading written
        /// for each so the trace is written when something differs rather than on every tick.</summary>
        private static readonly Dictionary<int, string> TracedLamps = new Dictionary<int, string>();
        /// <summary>When the lamp levels were last sampled, on the flash clock.</summary>
        private static double lampLevelSampledAt = double.NegativeInfinity;
        /// <summary>How often the lamp levels, and the copies' samples, are taken.</summary>
        private const double LampLevelSampleSeconds = 0.25;
    }
}
