using System;
using Multiplayer;
using Multiplayer.Diagnostics;
using OpenBveApi;
using OpenBveApi.Colors;
using Data = Multiplayer.Data;

namespace OpenBve.Multiplayer
{
    /// <summary>Reports an emergency brake application by the player's train to the dispatcher,
    /// together with its cause.</summary>
    internal static class EmergencyBrakeMonitor
    {
        private static bool LastEmgState;
        private static bool Initialized;
        private static global::TrainManager.Trains.TrainBase notedTrain;
        private static EmergencyBrakeCause notedCause;

        /// <summary>Retains, at the moment the brakes apply, why they apply. Only the player's
        /// train is reported on, so other trains are left out.</summary>
        internal static void Noting(global::TrainManager.Trains.TrainBase train, EmergencyBrakeCause cause)
        {
            if (train == null || train != global::TrainManager.TrainManagerBase.PlayerTrain)
            {
                return;
            }
            // A cause left over from another train must not be charged to this application.
            if (notedTrain != null && notedTrain != train)
            {
                notedCause = EmergencyBrakeCause.Unrecorded;
            }
            notedTrain = train;
            notedCause = EmergencyBrakeCauses.Noted(notedCause, cause);
        }

        public static void Update()
        {
            var train = global::TrainManager.TrainManagerBase.PlayerTrain;
            var causeNoted = ReferenceEquals(notedTrain, train) ? notedCause : EmergencyBrakeCause.Unrecorded;
            notedTrain = null;
            notedCause = EmergencyBrakeCause.Unrecorded;
            if (train == null || train.Cars == null || train.Cars.Length == 0)
            {
                return;
            }

            bool CurrentEmgState = train.Handles.EmergencyBrake.Driver;

            if (!Initialized)
            {
                LastEmgState = CurrentEmgState;
                Initialized = true;
                return;
            }

            // The application is the brakes coming on while the train is moving; applying the
            // brakes when standing is not reported.
            if (CurrentEmgState && !LastEmgState && !SignalViolationMonitor.LockActive)
            {
                double speed = Math.Abs(train.CurrentSpeed);
                if (speed > 0.5)
                {
                    ReportApplication(train, EmergencyBrakeCauses.Reported(causeNoted, train.AI is Game.SimpleHumanDriverAI));
                }
            }

            LastEmgState = CurrentEmgState;
        }

        /// <summary>Sends the report of an application to the dispatcher, when connected, and tells
        /// the driver it has been reported.</summary>
        private static void ReportApplication(global::TrainManager.Trains.TrainBase train, EmergencyBrakeCause cause)
        {
            var data = new EmergencyBrakeApplicationData
            {
                TrackPosition = train.FrontCarTrackPosition,
                Speed = Math.Abs(train.CurrentSpeed),
                Cause = cause,
            };
            MultiplayerTestMetrics.Emit("emergency_brake_reported", ("cause", cause.ToString()), ("speed", data.Speed), ("position", data.TrackPosition));
            if (Program.Connection != null)
            {
                Program.Connection.SendData(Data.PacketBuilder.Init().SetType(Data.PacketType.CLIENT_EMERGENCY_BRAKE_APPLICATION).AddData(data).Build());
            }
            MultiplayerMessages.Show("Emergency brake applied - reported to dispatcher.", MessageColor.Red);
        }
    }
}
