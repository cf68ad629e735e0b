/*
 * Builds, for one station stop and train, the stretch in which the train's front counts as at the
 * stop, and measures front positions against it. Find takes the short and past tolerances in the
 * direction of travel and the nearest visible section at or beyond the stop. Ahead flips its sign
 * for reverse running, so every predicate reads as distance still to go.
 */
using RouteManager2.SignalManager;

namespace RouteManager2.Stations
{
    /// <summary>The hand-back area around one station stop.</summary>
    public sealed class HandBackArea
    {
        public readonly int StationIndex;
        public readonly double Stop;
        public readonly double ZoneShort;
        public readonly double ZonePast;
        public readonly double Boundary;
        public readonly bool BoundaryIsSignal;
        public readonly bool Reverse;

        private HandBackArea(int stationIndex, double stop, double zoneShort,
            double zonePast, double boundary, bool boundaryIsSignal, bool reverse)
        {
            StationIndex = stationIndex;
            Stop = stop;
            ZoneShort = zoneShort;
            ZonePast = zonePast;
            Boundary = boundary;
            BoundaryIsSignal = boundaryIsSignal;
            Reverse = reverse;
        }

        public static HandBackArea Find(CurrentRoute route, int stationIndex,
            OpenBveApi.Trains.AbstractTrain train, bool reverse)
        {
            // Returns null when the route, stations, train, station index or the train's stop
            // index is missing or out of range.
            if (route?.Stations == null || train == null ||
                stationIndex < 0 || stationIndex >= route.Stations.Length) return null;
            RouteStation station = route.Stations[stationIndex];
            if (station?.Stops == null) return null;
            int stopIndex = station.GetStopIndex(train);
            if (stopIndex < 0 || stopIndex >= station.Stops.Length) return null;
            StationStop stop = station.Stops[stopIndex];
            // Running in reverse swaps which tolerance lies short of the stop and which lies past
            // it.
            double zone = reverse ? stop.ForwardTolerance : stop.BackwardTolerance;
            double zonePast = reverse ? stop.BackwardTolerance : stop.ForwardTolerance;

            double ahead = double.PositiveInfinity;
            if (route.Sections != null)
                for (int i = 1; i < route.Sections.Length; i++)
                {
                    Section section = route.Sections[i];
                    if (section == null || section.Invisible) continue;
                    double d = reverse ? stop.TrackPosition - section.TrackPosition : section.TrackPosition - stop.TrackPosition;
                    if (d >= 0.0 && d < ahead) ahead = d;
                }
            // The boundary is that section when it lies at least the past tolerance ahead.
            // Otherwise it sits at the past tolerance, plus one block length when no section lies
            // ahead. Example: stop 1000 with past tolerance 5: a section at 1200 gives a signal
            // boundary at 1200, while one at 1003 gives 1005.
            bool signal = !double.IsPositiveInfinity(ahead) && ahead >= zonePast;
            double span = signal ? ahead : (double.IsPositiveInfinity(ahead) ? zonePast + route.BlockLength : zonePast);
            double boundary = reverse ? stop.TrackPosition - span : stop.TrackPosition + span;
            return new HandBackArea(stationIndex, stop.TrackPosition, zone, zonePast, boundary, signal, reverse);
        }

        /// <summary>
        /// Positive while the target is still ahead of the front in the direction of travel.
        /// </summary>
        public double Ahead(double target, double front) { return Reverse ? front - target : target - front; }
        public bool IsShortOfTheStop(double front) { return Ahead(Stop, front) >= ZoneShort; }
        public bool IsPastTheStop(double front) { return -Ahead(Stop, front) >= ZonePast; }
        public bool IsPastTheBoundary(double front) { return Ahead(Boundary, front) <= 0.0; }
        /// <summary>
        /// True from within ZoneShort of the stop up to, but not at, the boundary. Example, running
        /// forward with stop 1000, ZoneShort 5 and boundary 1200: front 990 is short, 996 is
        /// inside, and 1200 is past the boundary.
        /// </summary>
        public bool Contains(double front) { return !IsShortOfTheStop(front) && !IsPastTheBoundary(front); }
        public double MetresPastTheStop(double front) { return -Ahead(Stop, front); }
        public double MetresShortOfTheBoundary(double front) { return Ahead(Boundary, front); }
    }
}
