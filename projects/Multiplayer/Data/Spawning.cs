using System;
using System.Globalization;

namespace Multiplayer.Data
{
    /// <summary>
    /// Where a pending launch's train is asked to stand — a place on the server's own route,
    /// named the way the dispatcher asked for it.
    /// </summary>
    public static class SpawnPlaces
    {
        /// <summary>
        /// Two requests landing inside this distance of one another are the same place, for the
        /// purpose of refusing the second.
        /// </summary>
        public const double SamePlaceMetres = 1;

        /// <summary>
        /// Where such a request would put the train's leading end, or <see cref="double.NaN"/>
        /// if it cannot be measured at all.
        /// </summary>
        /// <remarks>
        /// A track position is taken as it stands; a signal is converted to the front position
        /// short of it; a station has no position to compare here.
        /// </remarks>
        public static double NominalFront(SpawnLocationKind kind, double trackPosition)
        {
            // Same and Request both test the result with IsFinite, so NaN never matches and never
            // starts a journey check.
            switch (kind)
            {
                case SpawnLocationKind.TrackPosition:
                    return trackPosition;
                case SpawnLocationKind.Signal:
                    return SpawnRules.IsFinite(trackPosition)
                        ? SpawnRules.FrontBeforeSignal(trackPosition)
                        : double.NaN;
                default:
                    return double.NaN;
            }
        }

        /// <summary>
        /// True if two requests are for the same place on the same track.
        /// </summary>
        public static bool Same(PendingSpawn a, PendingSpawn b)
        {
            if (a == null || b == null)
            {
                return false;
            }
            // Different tracks are never the same place, whatever the positions.
            if (a.RailIndex != b.RailIndex)
            {
                return false;
            }

            // Stations are the same place only if they are the same station: a station given
            // by its index alone has no position to compare with anything else.
            if (a.LocationKind == SpawnLocationKind.Station || b.LocationKind == SpawnLocationKind.Station)
            {
                // A station and a non-station request are never the same place, even if they would
                // stand at one spot.
                return a.LocationKind == b.LocationKind && a.StationIndex == b.StationIndex;
            }

            double p = NominalFront(a.LocationKind, a.TrackPosition);
            double q = NominalFront(b.LocationKind, b.TrackPosition);
            // Strictly under one metre: fronts at 100.0 and 100.6 are the same place, but 100.0
            // and 101.0 are not. NaN on either side makes them different.
            return SpawnRules.IsFinite(p) && SpawnRules.IsFinite(q) && Math.Abs(p - q) < SamePlaceMetres;
        }

        /// <summary>
        /// What a request is for, as written down for the dispatcher.
        /// </summary>
        public static string Describe(PendingSpawn request)
        {
            if (request == null)
            {
                return "nowhere";
            }
            // Track 0 is left unnamed, and any other track is named.
            return Describe(
                    request.LocationKind,
                    request.StationIndex,
                    request.StationName,
                    request.TrackPosition,
                    request.SignalSection) +
                (request.RailIndex != 0 ? " on Track " + request.RailIndex.ToString(CultureInfo.InvariantCulture) : string.Empty) +
                (request.RunsDown ? ", running down the line" : string.Empty);
        }

        /// <summary>The same description, without the track and direction.</summary>
        public static string Describe(
                SpawnLocationKind kind, int stationIndex, string stationName,
                double trackPosition, int signalSection)
        {
            switch (kind)
            {
                case SpawnLocationKind.TrackPosition:
                    return "track position " + Metres(trackPosition);
                case SpawnLocationKind.Signal:
                    return "signal section " +
                        signalSection.ToString(CultureInfo.InvariantCulture) +
                        " at " + Metres(trackPosition) + " (front " +
                        25d.ToString("0", CultureInfo.InvariantCulture) +
                        " m short of it)";
                default:
                    return "station " + stationIndex.ToString(CultureInfo.InvariantCulture) +
                        (string.IsNullOrWhiteSpace(stationName) ? string.Empty : " ('" + stationName.Trim() + "')");
            }
        }

        /// <summary>
        /// Why a request cannot be made at all, without even asking the server — or
        /// <c>null</c> if it can.
        /// </summary>
        /// <remarks>
        /// A negative station index means no station was named at all.
        /// </remarks>
        public static string Refusal(PendingSpawn request)
        {
            // The request must not be null; Request tests for null before calling here. An
            // undefined kind falls to the default refusal.
            switch (request.LocationKind)
            {
                case SpawnLocationKind.Station:
                    // Only a negative index is refused here. Whether the index exists on the route
                    // is left to the later checks.
                    return request.StationIndex < 0
                        ? "There is no station " + request.StationIndex.ToString(CultureInfo.InvariantCulture) + "."
                        : null;
                case SpawnLocationKind.TrackPosition:
                    return SpawnRules.IsFinite(request.TrackPosition)
                        ? null
                        : "No track position was given for the train to stand at.";
                case SpawnLocationKind.Signal:
                    if (request.SignalSection < 0)
                    {
                        return "No signal was chosen for the train to stand short of.";
                    }
                    // A signal needs its position too, since the front used for comparison and
                    // journey checks is derived from it.
                    if (!SpawnRules.IsFinite(request.TrackPosition))
                    {
                        return "The signal chosen was not given with its position, so it cannot " +
                            "be checked against the route.";
                    }
                    return null;
                default:
                    return "That is not a kind of place a train can be asked for at.";
            }
        }

        /// <summary>
        /// A position as the dispatcher is shown it, or a note that it is unknown.
        /// </summary>
        private static string Metres(double position)
        {
            // One decimal in the invariant culture: 1234.56 shows as "1234.6 m".
            return SpawnRules.IsFinite(position)
                ? position.ToString("0.0", CultureInfo.InvariantCulture) + " m"
                : "an unknown position";
        }
    }
}
