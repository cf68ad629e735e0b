namespace Multiplayer.Data
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;

    /// <summary>
    /// Server-owned rules for one AI train returning control to a player who rejoined on the train it
    /// left, and the wording of the alerts it raises while doing so.
    /// </summary>
    public static class ReturnHandOver
    {
        /// <summary>How long a train with a station ahead must have stood still before it is secured
        /// where it stands rather than run on to the station.</summary>
        public const double SettleSeconds = 5;

        /// <summary>Speed below which the train counts as standing still; in the app's metres per
        /// second, so about 0.36 km/h either way.</summary>
        public const double StandingBelow = 0.1;

        /// <summary>How close, in metres, to the point where it was refused the train must stand to
        /// count as refused there.</summary>
        public const double RefusedWithin = 10;

        /// <summary>How far ahead of the train's front a stop must lie to count as a stop ahead, so a
        /// stop the train stands at does not.</summary>
        public const double StopAheadBeyond = 1;

        /// <summary>Prefix of the alerts raised for a train with no station left.</summary>
        public const string NoStationLeftPrefix = "No station left:";

        /// <summary>Prefix of the alerts raised for a train halted away from a station.</summary>
        public const string HaltedPrefix = "Halted away from a station:";

        /// <summary>
        /// Decides the next step for a returning AI train, and the reason for the alert it raises.
        /// </summary>
        public static ReturnHandOverStep Decide(
            bool stationAhead,
            double speed,
            double standingSeconds,
            bool acrossSwitch,
            bool refusedHere,
            out ReturnHandOverReason reason)
        {
            var standing = Standing(speed);

            // With no station left, the reason is always NoStationLeft. Refusal is checked before
            // the switch, so a train refused where it stands is not moved again. A moving train is
            // stopped before it is secured.
            if (!stationAhead)
            {
                reason = ReturnHandOverReason.NoStationLeft;
                if (refusedHere)
                    return ReturnHandOverStep.StandHere;
                if (acrossSwitch)
                    return ReturnHandOverStep.DrawForward;
                return standing ? ReturnHandOverStep.SecureHere : ReturnHandOverStep.StopHere;
            }
            reason = ReturnHandOverReason.None;
            // With a station ahead, the train runs on unless it has stood for at least
            // SettleSeconds, clear of a switch, at a place not already refused. Standing for 4.9 s
            // runs on; 5 s is secured with Halted.
            if (!standing || standingSeconds < SettleSeconds || acrossSwitch || refusedHere)
                return ReturnHandOverStep.RunToStation;

            reason = ReturnHandOverReason.Halted;
            return ReturnHandOverStep.SecureHere;
        }

        public static bool Standing(double speed)
        {
            // The absolute value means a train rolling backwards also counts as moving.
            return Math.Abs(speed) < StandingBelow;
        }

        /// <summary>True when any stop lies more than <see cref="StopAheadBeyond"/> ahead of the front in
        /// the train's direction of travel.
        ///
        /// <para>A stop at <paramref name="skipping"/> is ignored; NaN skips nothing.</para>
        ///
        /// <para>A <paramref name="lastStation"/> of zero or more ignores the stops after that index.
        /// Negative means no cut-off.</para>
        /// </summary>
        public static bool AnyStopAhead(IList<double> stops, double front, bool reverse, double skipping, int lastStation)
        {
            if (stops == null || double.IsNaN(front))
                return false;
            for (var index = 0; index < stops.Count; index++)
            {
                // The cut-off index itself is still checked: lastStation 2 looks at stops 0, 1 and
                // 2.
                if (lastStation >= 0 && index > lastStation)
                    break;
                var position = stops[index];
                if (double.IsNaN(position) || double.IsInfinity(position))
                    continue;
                // A stop within 0.01 m counts as the skipped stop.
                if (!double.IsNaN(skipping) && Math.Abs(position - skipping) < 0.01)
                    continue;
                // In reverse, ahead means toward lower positions. Going forward from a front at
                // 100, a stop at 101.5 is ahead and one at 100.5 is not.
                var ahead = reverse ? front - position : position - front;
                if (ahead > StopAheadBeyond)
                    return true;
            }
            return false;
        }

        /// <summary>Whether the train stands where the player's game refused it: within RefusedWithin of
        /// the point. NaN either way is no.</summary>
        public static bool RefusedHere(double refusedAt, double position)
        {
            // Inclusive: exactly 10 m away still counts.
            return !double.IsNaN(refusedAt) && !double.IsNaN(position) && Math.Abs(position - refusedAt) <= RefusedWithin;
        }

        /// <summary>Whether an open alert raised since the train was secured is the refusal the player's
        /// game reports.</summary>
        public static bool IsRefusal(bool alertOpen, int alertSerial, string alertReason, int serialWhenSecured)
        {
            return alertOpen
                && alertSerial > serialWhenSecured
                && alertReason != null
                && alertReason.StartsWith("The train could not be handed over: ", StringComparison.Ordinal);
        }

        /// <summary>The bare reason a refusal alert carries, without its leading wording and its trailing
        /// full stop; blank falls back.</summary>
        public static string RefusalReason(string alertReason)
        {
            if (string.IsNullOrEmpty(alertReason))
                return "the player's game turned it down";
            // The leading wording is stripped only when present; other text is kept whole.
            var cut = alertReason.StartsWith("The train could not be handed over: ", StringComparison.Ordinal)
                ? alertReason.Substring("The train could not be handed over: ".Length)
                : alertReason;
            // Surrounding whitespace and trailing full stops go: "signal at danger. " becomes
            // "signal at danger". A reason made of nothing but dots falls back.
            cut = cut.Trim().TrimEnd('.');
            return cut.Length > 0 ? cut : "the player's game turned it down";
        }

        /// <summary>Whether a station-less secure stays in place after its hand-over lapsed.</summary>
        public static bool StaysAfterLapse(ReturnHandOverReason reason, long lapsedUnixMs, long securedSinceUnixMs)
        {
            // A lapse at the very moment of securing counts; 0 means there was no lapse.
            return reason == ReturnHandOverReason.NoStationLeft
                && lapsedUnixMs > 0
                && lapsedUnixMs >= securedSinceUnixMs;
        }

        /// <summary>The alert prefix for a reason; null when there is none.</summary>
        public static string PrefixOf(ReturnHandOverReason reason)
        {
            switch (reason)
            {
                case ReturnHandOverReason.NoStationLeft: return NoStationLeftPrefix;
                case ReturnHandOverReason.Halted: return HaltedPrefix;
                default: return null;
            }
        }

        public static string SecuredDetail(ReturnHandOverReason reason, double position, string player)
        {
            // For a reason without a prefix, the null concatenates as empty, so the text opens
            // with a space.
            return PrefixOf(reason) + " secured where it stands, at " + Metres(position) + ", for " + player + " to take the train over.";
        }

        public static string SecuringDetail(ReturnHandOverReason reason, string player)
        {
            return PrefixOf(reason) + " securing the train where it stands for " + player + " to take it over.";
        }

        public static string MovedDetail(ReturnHandOverReason reason, string player)
        {
            return PrefixOf(reason) + " moved after it was secured; stopping and securing it again for " + player + ".";
        }

        public static string StoppingDetail(string player)
        {
            return NoStationLeftPrefix + " stopping where it is to hand the train over to " + player + ".";
        }

        public static string DrawForwardDetail(string player)
        {
            return NoStationLeftPrefix + " it stands across a switch, where it cannot be handed over; drawing forward clear of it to hand the train over to " + player + ".";
        }

        public static string StandDetail(string why)
        {
            return NoStationLeftPrefix + " it could not be handed over where it stands (" + why + "), and has nowhere else to go; secured here. Jump Station, or Dispose.";
        }

        public static string LapsedDetail(double position)
        {
            return NoStationLeftPrefix + " its player did not come in time, and the hand-over lapsed; it stays secured where it stands, at " + Metres(position) + ". Return Control to Player offers it here again, or Jump Station.";
        }

        public static string AcrossSwitchFallback(string player)
        {
            return "Halted across a switch, where it cannot be handed over; it will be handed over to " + player + " at the next station.";
        }

        public static string RefusedFallback(string why, string player)
        {
            return "Could not be handed over where it stood (" + why + "); it will be handed over to " + player + " at the next station.";
        }

        public static string Metres(double position)
        {
            // Whole metres, rounded and culture-invariant: 1234.6 gives "1235 m".
            return position.ToString("0", CultureInfo.InvariantCulture) + " m";
        }
    }
}
