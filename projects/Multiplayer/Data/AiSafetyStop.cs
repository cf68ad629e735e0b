/*
 * The phase machine for a safety stop at a signal. Begin chooses the starting phase. Next moves
 * through Approach, Stopped, Waiting, Passing and Done. Helpers map an instruction to its stand
 * time and approach speed and map a phase to a speed limit. A non-positive speed means no limit.
 */
using System;

namespace Multiplayer.Data
{
    public static class AiSafetyStop
    {
        public const double AtRestBelow = 0.01;

        public static bool AtRest(double speed)
        {
            return Math.Abs(speed) < AtRestBelow;
        }

        public static AiSafetyStopPhase Begin(double metresToStop, bool standing, bool standCounts = false)
        {
            // An unknown stop distance skips straight to Passing.
            if (double.IsNaN(metresToStop))
                return AiSafetyStopPhase.Passing;
            // A train already standing at the stop, or where standCounts allows, starts in
            // Waiting.
            return standing && (AiSignalStand.AtStop(metresToStop) || standCounts)
                ? AiSafetyStopPhase.Waiting
                : AiSafetyStopPhase.Approach;
        }

        public static bool StopsFirst(AiRequestInstruction instruction)
        {
            return instruction == AiRequestInstruction.SignalProceedRestricted ||
                   instruction == AiRequestInstruction.SignalSafetyStop ||
                   instruction == AiRequestInstruction.SignalProceedNormal;
        }

        public static double StandSeconds(AiRequestInstruction instruction, double stopSeconds)
        {
            // Instructions other than SignalSafetyStop get 0 s, so Waiting passes on the first
            // Next call.
            return instruction == AiRequestInstruction.SignalSafetyStop ? stopSeconds : 0.0;
        }

        public static double ApproachKph(AiRequestInstruction instruction, double approachKph, double passKph)
        {
            switch (instruction)
            {
                case AiRequestInstruction.SignalProceedRestricted:
                    // A restricted proceed approaches at the pass speed. Any other instruction
                    // returns 0, which LimitKph treats as no limit.
                    return passKph;
                case AiRequestInstruction.SignalSafetyStop:
                    return approachKph;
                default:
                    return 0.0;
            }
        }

        public static AiSafetyStopPhase Next(
            AiSafetyStopPhase phase,
            double metresToStop,
            bool standing,
            double secondsInPhase,
            double stopSeconds,
            bool restrictionOver)
        {
            switch (phase)
            {
                case AiSafetyStopPhase.Approach:
                    if (double.IsNaN(metresToStop))
                        return AiSafetyStopPhase.Passing;
                    if (!AiSignalStand.AtStop(metresToStop))
                        return AiSafetyStopPhase.Approach;
                    // Reaching the stop while still moving goes to Stopped, which moves on only
                    // once the train is standing.
                    return standing ? AiSafetyStopPhase.Waiting : AiSafetyStopPhase.Stopped;
                case AiSafetyStopPhase.Stopped:
                    return standing ? AiSafetyStopPhase.Waiting : AiSafetyStopPhase.Stopped;
                case AiSafetyStopPhase.Waiting:
                    return secondsInPhase >= stopSeconds
                        ? AiSafetyStopPhase.Passing
                        : AiSafetyStopPhase.Waiting;
                case AiSafetyStopPhase.Passing:
                    return restrictionOver ? AiSafetyStopPhase.Done : AiSafetyStopPhase.Passing;
                case AiSafetyStopPhase.Done:
                    return AiSafetyStopPhase.Done;
                default:
                    // Any unrecognised phase, including None, gives None.
                    return AiSafetyStopPhase.None;
            }
        }

        public static bool HoldsShort(AiSafetyStopPhase phase)
        {
            return phase == AiSafetyStopPhase.Approach ||
                   phase == AiSafetyStopPhase.Stopped ||
                   phase == AiSafetyStopPhase.Waiting;
        }

        public static double LimitKph(AiSafetyStopPhase phase, double approachKph, double passingKph)
        {
            switch (phase)
            {
                case AiSafetyStopPhase.Approach:
                case AiSafetyStopPhase.Stopped:
                    // Waiting, Done and unknown phases have no limit.
                    return approachKph > 0 ? approachKph : double.PositiveInfinity;
                case AiSafetyStopPhase.Passing:
                    return passingKph > 0 ? passingKph : double.PositiveInfinity;
                default:
                    return double.PositiveInfinity;
            }
        }
    }
}
