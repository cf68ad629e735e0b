using System;
using System.Collections.Generic;
using Multiplayer.Data;
using TrainManager.Trains;

namespace OpenBve
{
    internal static partial class Game
    {
        /// <summary>What the multiplayer dispatch tells the AI driving a train: where to stop, what to
        /// hold, the speed windows to keep to, and the signals it may pass. The AI reports back the
        /// junction braking it found.</summary>
        internal class DispatcherDirection
        {
            /// <summary>A stretch of track with its own speed limit.</summary>
            internal class SpeedWindow
            {
                internal int Id;
                /// <summary>The limit, in m/s.</summary>
                internal double Limit;
                internal double From;
                internal double To;
                /// <summary>Whether to brake down to the limit before the window is reached.</summary>
                internal bool BrakeAhead;
                /// <summary>Whether the window is a junction's speed zone.</summary>
                internal bool Junction;
            }

            internal double StopPosition = double.NaN;
            internal bool StopNow;
            internal bool HoldDeparture;
            internal bool ForceSecured;
            internal bool SecureOnService;
            internal bool SecureForHandover;
            internal bool StartFromStand;
            internal bool KeepDoors;
            internal bool HoldDoorsOpen;
            internal bool PlannedEmergency;
            internal bool Recovering;
            internal double TestNudgeTo = double.NaN;
            internal double SpeedLimit = double.PositiveInfinity;
            internal double SpeedFrom = double.NegativeInfinity;
            internal double SpeedTo = double.PositiveInfinity;
            internal readonly List<SpeedWindow> SpeedWindows = new List<SpeedWindow>();
            internal double RequestLimit = double.PositiveInfinity;
            internal bool RequestInForce;
            internal int AuthorisedSection = -1;
            internal int EnteredSection = -1;
            internal int FrontSection = -1;
            internal TrainBase CouplingTarget;
            internal double CouplingStandOff = double.NaN;
            /// <summary>Set by the AI: the junction window ahead, the braking it needs, and how hard that is.</summary>
            internal int JunctionWindowId;
            internal double JunctionRequired;
            internal JunctionBrakingLevel JunctionLevel;
            internal bool JunctionStopShort;

            /// <summary>Whether the train may pass the signal of the section.</summary>
            internal bool Authorises(int sectionIndex)
            {
                return sectionIndex >= 0 && (sectionIndex == AuthorisedSection || sectionIndex == EnteredSection);
            }

            internal static double DistanceAhead(double position, double front, bool reverse)
            {
                return AiSignalStand.Ahead(position, front, reverse);
            }

            internal static double StopShortOf(double signal, bool reverse)
            {
                return AiSignalStand.StopShortOf(signal, reverse);
            }

            /// <summary>Whether the train, from rear to front, stands anywhere in the stretch.</summary>
            internal static bool Occupies(double from, double to, double front, double rear)
            {
                return Math.Max(front, rear) >= Math.Min(from, to) && Math.Min(front, rear) <= Math.Max(from, to);
            }

            /// <summary>Whether the whole train has left the stretch behind, in its direction of travel.</summary>
            internal static bool Cleared(double from, double to, double front, double rear, bool backwards)
            {
                return backwards ? Math.Max(front, rear) < Math.Min(from, to) : Math.Min(front, rear) > Math.Max(from, to);
            }

            internal static bool BrakesApplied(TrainBase train)
            {
                return train.Handles.EmergencyBrake.Driver || train.Handles.Brake.Driver > 0;
            }

            /// <summary>What the doors are judged by: the speed, whether the train stands in a station's
            /// stopping zone, whether its brakes are on, and the platform sides.</summary>
            internal static void ReadDoorConditions(TrainBase train, out double speedKph, out bool inStoppingZone, out bool brakesApplied, out bool openLeft, out bool openRight)
            {
                speedKph = Math.Abs(train.CurrentSpeed) * 3.6;
                inStoppingZone = train.Station >= 0 && train.Station < Program.CurrentRoute.Stations.Length;
                brakesApplied = BrakesApplied(train);
                openLeft = inStoppingZone && Program.CurrentRoute.Stations[train.Station].OpenLeftDoors;
                openRight = inStoppingZone && Program.CurrentRoute.Stations[train.Station].OpenRightDoors;
            }
        }
    }
}
