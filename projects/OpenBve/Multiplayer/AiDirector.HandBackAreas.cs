using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Multiplayer;
using Multiplayer.Data;
using Multiplayer.Diagnostics;
using OpenBveApi.Math;
using OpenBveApi.Trains;
using RouteManager2.MessageManager;
using RouteManager2.Stations;
using TrainManager;
using TrainManager.Cars;
using TrainManager.Handles;
using TrainManager.Power;
using TrainManager.Simulation.Movement;
using TrainManager.Simulation.TrainState;
using TrainManager.Trains;

namespace OpenBve.Multiplayer {
    /// <summary>Owns the simulated trains while nobody is driving them.</summary>
    internal static partial class AiDirector {
        /// <summary>For a held train, the hand-back area whose stopping point its front is at, or null.</summary>
        private static HandBackArea AreaStoodIn(TrainBase train, bool runsReverse, double front) {
            HandBackArea area = StopArea(train, train.Station, runsReverse);
            return area != null && area.Contains(front) ? area : null;
        }

        /// <summary>True when the train's two ends stand upon different tracks.</summary>
        private static bool AcrossASwitch(TrainBase train) {
            return train.Cars.Length != 0 &&
                train.Cars[0].FrontAxle.Follower.TrackIndex != train.Cars[train.Cars.Length - 1].RearAxle.Follower.TrackIndex;
        }

        /// <summary>Holds a train as much as a brake can: brakes on, power and reverser off.</summary>
        private static void Secure(TrainBase train) {
            train.Handles.Power.ApplyState(0, false, false);
            EmergencyBrakeMonitor.Noting(train, EmergencyBrakeCause.NoCreditInCab);
            if (!train.Handles.EmergencyBrake.Driver) {
                train.Handles.EmergencyBrake.Apply();
            }
            if (train.Handles.Reverser.Driver != ReverserPosition.Neutral) {
                train.Handles.Reverser.ApplyState(ReverserPosition.Neutral);
            }
        }

        /// <summary>A distance in kilometres, to two decimal places, for the route around it.</summary>
        private static string Kilometres(double position) {
            return (position / 1000.0).ToString("0.00", CultureInfo.InvariantCulture) + " km";
        }

        /// <summary>For a held train, the hand-back area whose stopping point its front has passed, and not left safely behind.</summary>
        private static HandBackArea PastHandBackArea(TrainBase train, bool runsReverse, double front) {
            HandBackArea area = StopArea(train, train.Station, runsReverse);
            return area != null && area.IsPastTheBoundary(front) ? area : null;
        }

        /// <summary>What a hand-back boundary is called in a log, and the name of the station it is at.</summary>
        private static string HandBackBoundaryName(HandBackArea area) {
            return (area.BoundaryIsSignal ? "the departure signal at " : "the end of ") + StationName(area.StationIndex);
        }

        /// <summary>
        /// Notes in the log when a train held secured for its player has moved more than a metre from where it was secured,
        /// and remembers where it now stands.
        /// </summary>
        private static void NoteHandBackSecured(int trainId, TrainBase train, Driven driven, HandBackArea area, double front) {
            bool secured = train.Handles.EmergencyBrake.Driver && train.Handles.Reverser.Driver == ReverserPosition.Neutral &&
                Math.Abs(train.CurrentSpeed) < 0.1;
            if (!secured) {
                return;
            }
            if (double.IsNaN(driven.HandBackSecuredAt)) {
                driven.HandBackSecuredAt = front;
                return;
            }
            if (Math.Abs(front - driven.HandBackSecuredAt) <= 1.0) {
                return;
            }
            Program.FileSystem.AppendToLogFile("multiplayer: AI train " + trainId + " moved after it was secured at " + StationName(area.StationIndex) +
                ", from " + Metres(driven.HandBackSecuredAt) + " to " + Metres(front) + "; it is secured again, " + Metres(area.MetresShortOfTheBoundary(front)) +
                " short of " + HandBackBoundaryName(area) + ", and its player can still take it over there.", true);
            MultiplayerTestMetrics.Emit("ai_hand_back_resecured", ("trainId", (object)trainId), ("stationIndex", (object)area.StationIndex), ("from", (object)driven.HandBackSecuredAt),
                ("trackPosition", (object)front), ("metresPastStop", (object)area.MetresPastTheStop(front)), ("metresShortOfBoundary", (object)area.MetresShortOfTheBoundary(front)));
            driven.HandBackSecuredAt = front;
        }

        /// <summary>
        /// For the test harness only: once a train has stood secured at its stop for ten seconds, moves it once, either past its
        /// hand-back boundary or within its stopping zone, and lets go when it gets there or after a minute.
        /// </summary>
        private static void NudgeForTest(int trainId, TrainBase train, Driven driven, HandBackArea area, double front, bool runsReverse, double elapsed) {
            string kind = MultiplayerTestDiagnostics.AiHandBackNudge;
            Game.DispatcherDirection direction = driven.Direction;
            double speed = Math.Abs(train.CurrentSpeed);

            if (!double.IsNaN(direction.TestNudgeTo)) {
                driven.HandBackNudgeClock += elapsed;
                bool reached = Game.DispatcherDirection.DistanceAhead(direction.TestNudgeTo, front, runsReverse) <= 0;
                if (!reached && driven.HandBackNudgeClock < TestNudgeGivesUpAfterSeconds) {
                    return;
                }
                Program.FileSystem.AppendToLogFile("multiplayer: test nudge of AI train " + trainId + (reached ? " let go at " : " given up at ") +
                    Metres(front) + ", at " + Kph(speed * 3.6) + ".", true);
                MultiplayerTestMetrics.Emit("ai_test_nudge_ended", ("trainId", (object)trainId), ("kind", (object)kind), ("reached", (object)reached),
                    ("target", (object)direction.TestNudgeTo), ("trackPosition", (object)front), ("speed", (object)speed));
                direction.TestNudgeTo = double.NaN;
                return;
            }

            bool started = area != null && train.Handles.EmergencyBrake.Driver &&
                train.Handles.Reverser.Driver == ReverserPosition.Neutral && speed < 0.1;
            if (driven.HandBackNudged || !started) {
                driven.HandBackNudgeClock = 0;
                return;
            }
            driven.HandBackNudgeClock += elapsed;
            if (driven.HandBackNudgeClock < TestNudgeAfterSeconds) {
                return;
            }
            if (kind == "past" && RedSignalAhead(train, -1) <= area.MetresShortOfTheBoundary(front) + 1.0) {
                return;
            }

            double sign = area.Reverse ? -1 : 1;
            double gap = area.Ahead(area.Boundary, area.Stop);
            double target = kind == "past" ? area.Boundary + sign * 3 : area.Stop + sign * Math.Min(area.ZonePast + 1, gap - 3);
            driven.HandBackNudged = true;
            driven.HandBackNudgeClock = 0;
            direction.TestNudgeTo = target;
            Program.FileSystem.AppendToLogFile("multiplayer: test nudge (" + kind + ") of AI train " + trainId + " from " + Metres(front) +
                " to " + Metres(target) + ", at " + StationName(area.StationIndex) + " with its stop at " + Metres(area.Stop) +
                " and " + HandBackBoundaryName(area) + " at " + Metres(area.Boundary) + ".", true);
            MultiplayerTestMetrics.Emit("ai_test_nudge_started", ("trainId", (object)trainId), ("kind", (object)kind), ("stationIndex", (object)area.StationIndex),
                ("trackPosition", (object)front), ("target", (object)target), ("stop", (object)area.Stop), ("boundary", (object)area.Boundary), ("boundaryIsSignal", (object)area.BoundaryIsSignal));
        }

        /// <summary>Stops holding a train for its player, remembers its brake as it is, and logs why.</summary>
        private static void LetGoOfHandBack(int trainId, TrainBase train, Driven driven, HandBackArea area, double front, string why) {
            driven.HandBack = null;
            driven.HandBackSecuredAt = double.NaN;
            driven.HandBackBrake = train.Handles.EmergencyBrake.Driver;
            Program.FileSystem.AppendToLogFile("multiplayer: AI train " + trainId + " is no longer secured for its player at " +
                StationName(area.StationIndex) + " (" + Metres(front) + "): " + why + ".", true);
        }

        /// <summary>The automatic reclaim place as words for a log, without a leading "at ", and the player it is for.</summary>
        private static string ReclaimPlace(AiOrdersData orders) {
            string words = AutoReclaim.LocationWords(orders);
            if (words.StartsWith("at ", StringComparison.Ordinal)) {
                words = words.Substring(3);
            }
            return "its automatic reclaim place (" + words + ") for " + PlayerName(orders);
        }

        /// <summary>The player an automatic reclaim is set for, quoted, or "its player" when no name is given.</summary>
        private static string PlayerName(AiOrdersData orders) {
            return string.IsNullOrEmpty(orders.ReturningPlayerName) ? "its player" : "“" + orders.ReturningPlayerName + "”";
        }

        /// <summary>A distance in metres on the line, for the log.</summary>
        private static string Metres(double position) {
            return position.ToString("0", CultureInfo.InvariantCulture) + " m";
        }

        /// <summary>A speed in kilometres per hour, for a log.</summary>
        private static string Kph(double kph) {
            return kph.ToString("0", CultureInfo.InvariantCulture) + " km/h";
        }

        /// <summary>Several train keys as written when asked which there are, comma-separated and without a space.</summary>
        private static string Ids(List<int> ids) {
            return ids == null || ids.Count == 0 ? string.Empty : string.Join(",", ids.Select((int id) => id.ToString(CultureInfo.InvariantCulture)));
        }
    }
}
