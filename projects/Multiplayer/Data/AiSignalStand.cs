/*
 * Track-position geometry for standing at signals and stops. Positions are doubles along the line,
 * and reverse flips the sign so that Ahead is positive when a point lies ahead of the front in the
 * direction of travel. It finds where to stand short of a signal, whether a stop is reached,
 * overrun or cleared, and the braking target for a red signal, which is built from AiBrakingCurve.
 */
using System;

namespace Multiplayer.Data
{
    public static class AiSignalStand
    {
        public const double ShortMetres = 15.0;
        public const double ReachedWithinMetres = 10.0;
        public const double OverrunAllowanceMetres = 30.0;
        public const double RedAimMetres = 16.0;
        public const double StationGovernsMetres = 1.0;
        public const double RedStaysWithinMetres = 25.0;

        public static double Ahead(double target, double front, bool reverse)
        {
            return reverse ? front - target : target - front;
        }

        public static double StopShortOf(double signal, bool reverse)
        {
            return reverse ? signal + ShortMetres : signal - ShortMetres;
        }

        /// <summary>
        /// A station stop that governs moves the stand to 1 m short of the signal instead of 15 m.
        /// </summary>
        public static double StandShortOf(double signal, bool reverse, bool stationGoverns)
        {
            if (!stationGoverns)
                return StopShortOf(signal, reverse);
            return reverse ? signal + StationGovernsMetres : signal - StationGovernsMetres;
        }

        public static bool StationGoverns(bool pending, double metresToStop, double metresToSignal)
        {
            // The station governs only when its stop is pending, ahead, and nearer than the
            // signal.
            return pending && metresToStop > 0 && metresToStop < metresToSignal;
        }

        public static bool AtStop(double stop, double front, bool reverse)
        {
            return AtStop(Ahead(stop, front, reverse));
        }

        /// <summary>
        /// The stop is reached anywhere from 10 m ahead to just under 30 m overrun, so −29 counts
        /// but −30 does not. NaN gives false.
        /// </summary>
        public static bool AtStop(double metresToStop)
        {
            return metresToStop <= ReachedWithinMetres && metresToStop > -OverrunAllowanceMetres;
        }

        public static bool HoldsWhereItStands(bool standing, double metresToStop)
        {
            // An unknown distance, or an overrun of 30 m or more, holds regardless of standing.
            // Otherwise the train holds only when standing short of the stop.
            if (double.IsNaN(metresToStop) || metresToStop <= -OverrunAllowanceMetres)
                return true;
            return standing && metresToStop > 0;
        }

        public static double RedDeceleration(
            double speed,
            double metresToSignal,
            bool stationGoverns,
            bool standing,
            double fullBrake)
        {
            // Zero lag, current brake and grade leave pure kinematics, or the full brake in the
            // hold case. At 10 with 100 m to the signal and an aim of 16, the result is 50 / 84 ≈
            // 0.6.
            return AiBrakingCurve.Required(
                RedTarget(metresToSignal, stationGoverns, standing, fullBrake),
                speed,
                0,
                0,
                0
            );
        }

        public static AiBrakingTarget RedTarget(
            double metresToSignal,
            bool stationGoverns,
            bool standing,
            double fullBrake)
        {
            double aim = stationGoverns ? StationGovernsMetres : RedAimMetres;
            // A train standing within 25 m of a red, or already at or inside the aim distance,
            // gets a hold at full brake. A NaN distance also falls into the hold case.
            if (StaysShortOfRed(standing, stationGoverns, metresToSignal) || !(metresToSignal > aim))
                return AiBrakingTarget.Hold(AiBrakingTargetKind.RedSignal, fullBrake, metresToSignal);
            return AiBrakingTarget.Stop(AiBrakingTargetKind.RedSignal, metresToSignal, aim);
        }

        public static bool StaysShortOfRed(bool standing, bool stationGoverns, double metresToSignal)
        {
            return standing && !stationGoverns && metresToSignal <= RedStaysWithinMetres;
        }

        public static bool FrontPast(double signal, double front, bool reverse)
        {
            return !double.IsNaN(signal) && !double.IsNaN(front) && Ahead(signal, front, reverse) <= 0;
        }

        public static bool RearPast(double signal, double front, double rear, bool reverse)
        {
            if (double.IsNaN(signal) || double.IsNaN(front) || double.IsNaN(rear))
                return false;
            // The rearmost end is whichever end lies farther back against the direction of travel.
            double rearmost = reverse ? Math.Max(front, rear) : Math.Min(front, rear);
            return Ahead(signal, rearmost, reverse) <= 0;
        }

        public static bool RestrictionOver(
            double signal,
            double nextSignal,
            double front,
            double rear,
            bool reverse)
        {
            if (!RearPast(signal, front, rear, reverse))
                return false;
            // A restriction ends once the rear clears its signal and the front passes the next
            // signal, or at once if there is no next signal.
            return double.IsNaN(nextSignal) || FrontPast(nextSignal, front, reverse);
        }

        public static bool LeftTheStation(double boundary, double front, double rear, bool reverse)
        {
            return RearPast(boundary, front, rear, reverse);
        }

        public static bool AtFollowUp(
            bool standing,
            bool crossed,
            bool nextIsFollowUp,
            double metresToStop,
            bool atDanger,
            double metresToSignal,
            double waitingWithin)
        {
            if (!standing || !crossed || !nextIsFollowUp)
                return false;
            // Needs the train standing, crossed and at a follow-up. It is then at the follow-up at
            // the stop, or when a signal at danger is between 0 and waitingWithin ahead.
            return AtStop(metresToStop) ||
                   (atDanger && metresToSignal >= 0 && metresToSignal <= waitingWithin);
        }
    }
}
