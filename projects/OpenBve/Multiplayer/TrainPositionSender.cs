using System;
using System.Collections.Generic;
using System.Linq;
using Multiplayer;
using TrainManager.Car;

namespace OpenBve.Multiplayer
{
    // Sends the player's train position/state over the multiplayer connection.
    internal static class TrainPositionSender
    {
        // The phase of the doors on one side of the train, decided from the lowest and highest
        // door state and whether any door is anticipated to open.
        private static DoorPhase DoorPhaseFor(global::TrainManager.Trains.TrainBase train, bool left)
        {
            if (train?.Cars == null) return DoorPhase.Unavailable;
            double lowest = double.PositiveInfinity, highest = double.NegativeInfinity;
            bool anticipated = false;
            bool found = false;
            foreach (var car in train.Cars)
            {
                if (car?.Doors == null) continue;
                foreach (var door in car.Doors)
                {
                    if (door == null || (door.Direction < 0) != left) continue;
                    found = true;
                    if (door.State < lowest) lowest = door.State;
                    if (door.State > highest) highest = door.State;
                    if (door.AnticipatedOpen) anticipated = true;
                }
            }
            if (!found) return DoorPhase.Unavailable;
            return DoorPhases.Decide(lowest, highest, anticipated, true);
        }

        // Both door phases packed into one comparable key.
        private static int DoorsKey(DoorPhase left, DoorPhase right)
        {
            return (int)left | ((int)right << 8);
        }

        // The door key last reported, per train. ConditionalWeakTable, so the entry dies with the
        // train; the value is boxed in a reference holder so it can be written in place.
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<global::TrainManager.Trains.TrainBase, System.Runtime.CompilerServices.StrongBox<int>> DoorsSent =
            new System.Runtime.CompilerServices.ConditionalWeakTable<global::TrainManager.Trains.TrainBase, System.Runtime.CompilerServices.StrongBox<int>>();

        // Whether the door phases differ from the ones last reported, so the change is sent at once.
        internal static bool DoorsWorthAReport(global::TrainManager.Trains.TrainBase train)
        {
            if (train?.Cars == null) return false;
            int key = DoorsKey(DoorPhaseFor(train, true), DoorPhaseFor(train, false));
            System.Runtime.CompilerServices.StrongBox<int> last;
            if (!DoorsSent.TryGetValue(train, out last)) return key != 0;
            return last.Value != key;
        }

        // Recorded ONLY on actual emission — never on the mere suppression decision, since a
        // suppressed transition must keep re-qualifying until something is sent.
        internal static void DoorsReported(global::TrainManager.Trains.TrainBase train, TrainData data)
        {
            if (train == null || data == null) return;
            DoorsSent.GetOrCreateValue(train).Value = DoorsKey(data.LeftDoorPhase, data.RightDoorPhase);
        }

        // A train as one report: position, motion, derailment, outline, the rails its axles are on,
        // handles, doors, horn, consist and cab location.
        internal static TrainData Describe(global::TrainManager.Trains.TrainBase train, double timeElapsed)
        {
            TrainData data = new TrainData();
            data.Position = train.Cars[0].FrontAxle.Follower.TrackPosition;
            data.TimeElapsed = timeElapsed;
            data.SampledUnixMs = MultiplayerClock.FrameUnixMs;
            data.Speed = ((global::OpenBveApi.Trains.AbstractTrain)train).CurrentSpeed;
            data.IsDerailed = train.Derailed;
            data.DerailedCars = (
                from global::TrainManager.Car.CarBase car in train.Cars select car != null && car.Derailed
                ).ToArray();
            // The offset of each car's front axle and its length, from which the outline is measured.
            var carCentres = new System.Collections.Generic.List<double>(train.Cars.Length);
            var carLengths = new System.Collections.Generic.List<double>(train.Cars.Length);
            foreach (global::TrainManager.Car.CarBase car in train.Cars)
            {
                if (car != null)
                {
                    carCentres.Add(car.FrontAxle?.Follower == null
                        ? double.NaN
                        : car.FrontAxle.Follower.TrackPosition - car.FrontAxle.Position);
                    carLengths.Add(car.Length);
                }
            }
            global::Multiplayer.Data.TrainOutline.Measure(data, carCentres, carLengths);
            // The track span between the front of the first car and the rear of the last one.
            var lastCar = train.Cars[train.Cars.Length - 1];
            data.OccupiedSpan = lastCar?.RearAxle?.Follower == null
                ? 0.0
                : Math.Abs(train.Cars[0].FrontAxle.Follower.TrackPosition - lastCar.RearAxle.Follower.TrackPosition);
            // The rail each axle is on, and the holds on those axles.
            var axlePositions = new System.Collections.Generic.List<double>(train.Cars.Length * 2);
            var axleRails = new System.Collections.Generic.List<int>(train.Cars.Length * 2);
            train.GetAxleRails(axlePositions, axleRails);
            var axleHoldPositions = new System.Collections.Generic.List<double>(axlePositions.Count);
            var axleHolds = new System.Collections.Generic.List<int>(axlePositions.Count);
            train.GetAxleHolds(axleHoldPositions, axleHolds);
            global::Multiplayer.Data.TrainRails.Describe(data, axlePositions, axleRails, axleHolds);
            data.PowerNotch = train.Handles.Power.Driver;
            data.BrakeNotch = train.Handles.Brake.Driver;
            data.EmergencyBrake = train.Handles.EmergencyBrake.Driver;
            data.ReverserPosition = ((int)train.Handles.Reverser.Driver);
            var leftDoorsState = train.GetDoorsState(true, false);
            var rightDoorsState = train.GetDoorsState(false, true);
            data.LeftDoorsOpen = ((int)leftDoorsState & 8) == 0;
            data.RightDoorsOpen = ((int)rightDoorsState & 8) == 0;
            data.LeftDoorPhase = DoorPhaseFor(train, true);
            data.RightDoorPhase = DoorPhaseFor(train, false);
            data.Immobilized = train.MultiplayerImmobilized;
            data.AiDriving = ((global::OpenBveApi.Trains.AbstractTrain)train).AI != null;
            // Without a plugin nothing restricts AI; with one, the plugin must support AI.
            data.AiAvailable = train.Plugin == null || train.Plugin.SupportsAI != global::OpenBveApi.Runtime.AISupport.None;
            data.Horn = HornReporter.Peek(train);
            data.CarMap = ConsistChanges.MapOf(train);
            data.ConsistSequence = train.MultiplayerConsistSequence;
            data.NumberedCars = global::Multiplayer.Data.TrainOutline.NumberedCars(
                train.Cars.Where(car => car != null)
                    .Select(car => car.Length)
                    .ToList());
            ConsistControls.Describe(train, data);
            // While a separation hold is in effect the emergency brake is reported as applied.
            data.SeparationHold = SeparationHolds.StateOf(train);
            if (data.SeparationHold != global::Multiplayer.Data.SeparationHoldState.None)
            {
                data.EmergencyBrake = true;
                data.SeparationBrakeUnrestorable = SeparationHolds.BrakesUnrestorable(train);
            }
            // Where the cab sits, given whether this is the player's train.
            data.PlayerLocation = CabSwitching.Describe(train, train == global::TrainManager.TrainManagerBase.PlayerTrain);
            return data;
        }

        // The player's train: Describe() plus what only the own train reports — the dispatcher's
        // AI gate, the signal violation stage (which applies the emergency brake in the report),
        // the time factor state, the frame rate, the input method and the colour.
        internal static TrainData DescribeOwn(double timeElapsed, global::Multiplayer.SignalViolationStage violationStage)
        {
            TrainData data = Describe(global::TrainManager.TrainManagerBase.PlayerTrain, timeElapsed);
            data.AiDisabledByDispatcher = MultiplayerAiGate.DisabledByDispatcher;
            data.SignalViolationStage = violationStage;
            data.SignalAckUnmapped = !SignalViolationMonitor.AcknowledgeMapped();
            if (violationStage != global::Multiplayer.SignalViolationStage.None) data.EmergencyBrake = true;
            data.TimeFactorActive = MainLoop.TimeFactor != 1;
            data.TimeFactorAvailable = global::TrainManager.TrainManagerBase.PlayerTrain.Plugin != null
                && !global::TrainManager.TrainManagerBase.PlayerTrain.Plugin.DisableTimeAcceleration
                && Interface.CurrentOptions.GameMode != OpenBveApi.GameMode.Expert;
            data.TimeFactorDisabledByDispatcher = MultiplayerTimeFactorGate.DisabledByDispatcher;
            // No frame rate while none is measured; otherwise rounded and capped at 10000.
            double measured = Program.Renderer.FrameRate;
            data.FrameRate = double.IsNaN(measured) || measured <= 0.0
                ? 0u
                : (uint)System.Math.Min(System.Math.Round(measured), 10000.0);
            data.ControlMethod = MultiplayerInputMethod.Current;
            data.Colour = MultiplayerLifecycle.Colour;
            return data;
        }

        /// <summary>Sends informations about the player's train, if something occurs.</summary>
        /// <param name="TimeElapsed">The elapsed time since the last time datas were sent.</param>
        public static void SendInfo(double TimeElapsed)
        {
            if (Program.MultiplayerAiHostMode)
            {
                return;
            }
            // Nothing about this train is reported while the launch placement holds reports.
            if (LaunchPlacement.HoldsReports)
            {
                return;
            }
            // Sampled every frame, independent of the report cadence, so a short horn is still latched.
            HornReporter.Sample(global::TrainManager.TrainManagerBase.PlayerTrain);
            LastTimeElapsed += TimeElapsed;
            // A horn, signal violation or door transition is sent at once instead of waiting for
            // the time threshold; a sounding horn is repeated at the horn telemetry interval.
            bool hornChanged = HornReporter.WorthAPacket(global::TrainManager.TrainManagerBase.PlayerTrain);
            bool hornDue = HornReporter.Peek(global::TrainManager.TrainManagerBase.PlayerTrain) != 0 && LastTimeElapsed >= HornTelemetryInterval;
            SignalViolationStage violationStage = SignalViolationMonitor.Stage;
            bool violationChanged = violationStage != LastSentViolationStage;
            bool doorsChanged = DoorsWorthAReport(global::TrainManager.TrainManagerBase.PlayerTrain);
            if (!NeedToUpdateForNewOperator && !hornChanged && !hornDue && !violationChanged && !doorsChanged
                && LastTimeElapsed < TimeThreshold)
            {
                return;
            }
            double CurrentPosition = global::TrainManager.TrainManagerBase.PlayerTrain.Cars[0].FrontAxle.Follower.TrackPosition;
            if ((LastPosition - MinimumPositionThreshold > CurrentPosition || LastPosition + MinimumPositionThreshold < CurrentPosition || NeedToUpdateForNewOperator)
                | hornChanged | hornDue | violationChanged | doorsChanged
                | LastTimeElapsed >= MaximumTimeThreshold)
            {
                TrainData Data = DescribeOwn(LastTimeElapsed, violationStage);
                if (Program.Connection != null)
                {
                    Program.Connection.SendData(global::Multiplayer.Data.PacketBuilder.Init().SetType(global::Multiplayer.Data.PacketType.CLIENT_UPDATE_POSITION).AddData(Data).Build());
                    MultiplayerMotionTrace.Sent(Program.Connection.Data?.ID ?? -1, Data);

                    // The packet has been handed to the connection, so only now is the horn state retired.
                    if (hornChanged)
                    {
                        global::Multiplayer.Diagnostics.MultiplayerTestMetrics.Emit("own_horn_reported", ("horn", (int)Data.Horn), ("trackPosition", global::TrainManager.TrainManagerBase.PlayerTrain.FrontCarTrackPosition));
                    }
                    HornReporter.Sent(global::TrainManager.TrainManagerBase.PlayerTrain);

                    LastSentViolationStage = violationStage;
                    DoorsReported(global::TrainManager.TrainManagerBase.PlayerTrain, Data);
                    StationJumpRequester.SendAnswerAfterPosition(Program.Connection);
                }
                
                double CurrentSpeed = (CurrentPosition - LastPosition) / LastTimeElapsed;
                TimeThreshold = 1.0 / (Math.Abs(CurrentSpeed - LastSpeed) + 1.0);
                LastSpeed = CurrentSpeed;
                LastPosition = CurrentPosition;
                LastTimeElapsed = 0.0;
                NeedToUpdateForNewOperator = false;
            }
        }
        
        /// <summary>If true, the train data will be sent in the next update, even if the update factor is not reached.</summary>
        public static bool NeedToUpdateForNewOperator = false;

        private const double HornTelemetryInterval = 0.25;
        private const double MinimumPositionThreshold = 1.0;
        private const double MaximumTimeThreshold = 1.0;

        private static double LastTimeElapsed = 0.0;
        private static double LastPosition = 0.0;
        private static double LastSpeed = 0.0;
        private static double TimeThreshold = 0.0;
        private static SignalViolationStage LastSentViolationStage = SignalViolationStage.None;
    }
}
