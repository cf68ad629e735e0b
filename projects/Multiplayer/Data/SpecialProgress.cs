/*
 * Holds a signal's indication and failure effect, plus a snapshot of position, motion and timing
 * in which NaN or -1 defaults stand for unknown. Signal lookups and stop tests come in as
 * delegates that stay null until assigned, and Rear is the only derived value.
 */
using System;
using System.Collections.Generic;

namespace Multiplayer.Data
{
    public sealed class SpecialSignalState
    {
        public AiSignalIndication Indication;
        public SignalFailureEffect Effect;
    }

    public sealed class SpecialSituation
    {
        public double Front = double.NaN;
        public double Length;
        /// <summary>How far behind Front the end opposite it reaches - Front - Length running up,
        /// Front + Length running down.</summary>
        public double Rear {
            // For example, Front 1200 and Length 300 give 900 running up and 1500 running down; a
            // NaN Front yields a NaN Rear.
            get { return RunsDown ? Front + Length : Front - Length; }
        }
        public bool RunsDown;
        public double SpeedKph;
        public int Rail;
        public AiStatus Status;
        public AiIdleCause Cause;

        public int ClockSeconds = -1;
        public long NowUnixMs;
        public double LatenessSeconds = double.NaN;

        public Func<int, SpecialSignalState> SignalState;
        public Func<SpecialStation, bool> StopsAt;
        public AiOrdersData Orders;
        public List<SpecialConnection> Connections;

        public int NextSignalSection = -1;
        public double NextSignalPosition = double.NaN;

        public bool AssumeUnknown;
        /// <summary>
        /// Starts null, unlike the geometry lists, so it needs creating before use.
        /// </summary>
        public List<string> Assumed;
    }
}
