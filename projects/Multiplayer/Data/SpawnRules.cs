using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using Multiplayer.Data;
using OpenBveApi.Runtime;

namespace Multiplayer.Data
{
    /// <summary>
    ///     Which parts of putting a player's train onto the railway are decided from what can be measured and what can only be asked.
    /// </summary>
    /// <remarks>
    ///     Each refusal names the measured lengths and positions, so that whoever reads it can tell what stood in the way.
    /// </remarks>
    public static class SpawnRules
    {
        /// <summary>The seconds of reaction and coasting assumed before a train's brakes take effect.</summary>
        public const double AssumedReactionSeconds = 5;

        /// <summary>The retardation, in metres a second a second, assumed for a train's brakes.</summary>
        public const double AssumedStoppingDeceleration = 0.5;

        /// <summary>
        ///     The acceleration, in metres a second a second, assumed for a train while its driver reacts; one standing still accelerates
        ///     from zero.
        /// </summary>
        public const double AssumedAcceleration = 1;

        /// <summary>The speed, in metres a second -- about 0.36 km/h -- below which a train is taken to be standing still.</summary>
        public const double StandingSpeed = 0.1;

        /// <summary>The main rail's number: stations and signals are on it.</summary>
        public const int MainRail = 0;

        /// <summary>How far short of a signal a train is put, in metres.</summary>
        public const double SignalSetBack = 25;

        /// <summary>How far, in metres, is kept clear beyond each end of a train put at a track position.</summary>
        public const double PlaceMargin = 5;

        /// <summary>
        ///     How far a signal may be from where the request said it stands before it is refused, in metres.
        /// </summary>
        public const double SignalPositionTolerance = 1;

        /// <summary>0 m: where rail 0 begins.</summary>
        public const double TrackStart = 0;

        /// <summary>Why a request naming rail <paramref name="railIndex" /> cannot be put down, or <c>null</c> when the number itself is one there could be a rail for.</summary>
        public static string RailRefusal(int railIndex)
        {
            // Only negative numbers are refused here. Whether the rail exists on this route is
            // checked by RailRunRefusal through track.RailExists.
            if (railIndex >= 0) return null;

            return "there is no rail " + Number(railIndex) + ": rails are numbered from " + Number(MainRail) + ".";
        }

        /// <summary>Why a train of <paramref name="kind" /> cannot be put on rail <paramref name="railIndex" />, or <c>null</c> if it can be judged there.</summary>
        public static string KindRailRefusal(SpawnLocationKind kind, int railIndex, bool forPlayer)
        {
            // The main rail is accepted for every kind, player or not.
            if (railIndex == MainRail) return null;

            // A player off the main rail is refused whatever kind of place was asked.
            if (forPlayer)
            {
                return "a player can only be launched onto Track " + Number(MainRail) + ", and this asked for Track " + Number(railIndex) + ".";
            }

            switch (kind)
            {
                // A track position off the main rail passes here and is judged by RailRunRefusal.
                case SpawnLocationKind.TrackPosition: return null;

                case SpawnLocationKind.Signal:
                    return "signals are on Track " + Number(MainRail) + " only, so a train asked for at a signal is put down there, not on Track " + Number(railIndex) + ".";

                default:
                    return "stations are on Track " + Number(MainRail) + " only, so a train asked for at a station is put down there, not on Track " + Number(railIndex) + ".";
            }
        }

        /// <summary>
        ///     Why a train spanning <paramref name="want" /> cannot lie on rail <paramref name="railIndex" /> other than the main rail, or
        ///     <c>null</c> if the rail runs there and the train fits on it.
        /// </summary>
        public static string RailRunRefusal(SpawnFootprint want, int railIndex, SpawnTrack track, bool runsDown = false)
        {
            // The main rail's extent is judged by ExtentRefusal, not here.
            if (railIndex == MainRail) return null;

            if (!want.IsMeasured) return "the place asked for is not a number of metres along the track.";

            if (!track.RailExists) return "this route has no Track " + Number(railIndex) + ".";

            // Running down the line the leading end is the low end, which FootprintFrom stores as
            // Rear.
            double leadingEnd = runsDown ? want.Rear : want.Front;

            // An empty or reversed run (RunTo not above RunFrom) counts as no rail at all.
            if (!IsFinite(track.RunFrom) || !IsFinite(track.RunTo) || !(track.RunTo > track.RunFrom) || leadingEnd < track.RunFrom || leadingEnd > track.RunTo)
            {
                return "Track " + Number(railIndex) + " does not run at " + Metres(leadingEnd) + ", so there is no rail there to put a train on.";
            }

            // Front 100 m, 60 m long, run starting at 50 m: the rear would sit at 40 m, 10.0 m off
            // the rail.
            if (!runsDown && want.Rear < track.RunFrom)
            {
                return "this train is " + Metres(want.Length) + " long and does not fit on Track " + Number(railIndex) + " behind " + Metres(want.Front) + ": the track there begins at " + Metres(track.RunFrom) + ", and its rear would be " + Metres(track.RunFrom - want.Rear) + " off it.";
            }

            if (runsDown && want.Front > track.RunTo)
            {
                return "this train is " + Metres(want.Length) + " long and does not fit on Track " + Number(railIndex) + " behind " + Metres(want.Rear) + ", running down the line: the track there ends at " + Metres(track.RunTo) + ", and its rear would be " + Metres(want.Front - track.RunTo) + " off it.";
            }

            return null;
        }

        /// <summary>Why a train cannot be put on rail <paramref name="railIndex" /> running down the line, or <c>null</c> if it can.</summary>
        /// <remarks>The main rail's signals protect only trains running up the line.</remarks>
        public static string RunsDownRefusal(int railIndex, bool runsDown)
        {
            // Only the main rail refuses this. Other rails may take a train running down the line.
            if (!runsDown || railIndex != MainRail) return null;

            return "Track " + Number(MainRail) + "'s signals protect only trains running up the line, so a train there cannot be put down to run the other way.";
        }

        /// <summary>
        ///     The extent a train would span with its leading end at <paramref name="leadingEnd" />, running up the line or down it as asked.
        /// </summary>
        /// <remarks>
        ///     Running down the line the train's leading end is at its low end and the rest of it extends toward higher positions. Without the
        ///     flag this is <see cref="SpawnFootprint.OfLengthEndingAt" /> and nothing else changes.
        /// </remarks>
        public static SpawnFootprint FootprintFrom(double leadingEnd, double consistLength, bool runsDown)
        {
            // Running down the line, leading end 100 m and length 60 m give front 160 m and rear
            // 100 m.
            return runsDown
                ? new SpawnFootprint(leadingEnd + consistLength, leadingEnd)
                : SpawnFootprint.OfLengthEndingAt(leadingEnd, consistLength);
        }

        /// <summary>
        ///     The one run of drivable blocks containing <paramref name="at" />, on a walk described by
        ///     <paramref name="starts" />/<paramref name="drivable" />, as <c>from</c> inclusive and <c>to</c> where the run ends.
        /// </summary>
        public static bool TryGetRun(IList<double> starts, IList<bool> drivable, double blockLength, double at, out double from, out double to)
        {
            // Both outputs are 0 on every false return.
            from = to = 0;

            // starts must be in ascending order. The scan stops at the first block starting beyond
            // `at`.
            if (starts == null || drivable == null || starts.Count == 0 || starts.Count != drivable.Count || !IsFinite(at)) return false;

            int blocks = starts.Count;

            // The block at or containing `at`: the last one starting at or before it.
            int block = -1;
            for (int i = 0; i < blocks; i++)
            {
                if (starts[i] > at) break;
                block = i;
            }

            // `at` lies before the first block.
            if (block < 0) return false;

            // Every block ends where the next one starts, except the last, which ends blockLength
            // after its own start.
            double blockTo = block + 1 < blocks ? starts[block + 1] : starts[block] + blockLength;

            // A point exactly at a block's end still counts as in that block. Only the last block
            // can be overshot.
            if (at > blockTo || !drivable[block]) return false;

            // The run widens outward over neighbouring drivable blocks in both directions.
            int first = block;
            int last = block;
            while (first > 0 && drivable[first - 1]) first--;
            while (last + 1 < blocks && drivable[last + 1]) last++;

            from = starts[first];
            // With starts 0, 25, 50, 75, drivable F, T, T, F, blockLength 25 and at 30, the run is
            // 25 to 75.
            to = last + 1 < blocks ? starts[last + 1] : starts[last] + blockLength;

            // A run ending at or before its start (possible with blockLength ≤ 0 on the last
            // block) is reported as none.
            return to > from;
        }

        /// <summary>
        ///     Why a train asked for at station <paramref name="stationIndex" /> cannot be put down there, or <c>null</c> if it can.
        /// </summary>
        /// <remarks>
        ///     <paramref name="stationCount" /> zero means the game answering this has no route loaded. A name asked for
        ///     (<paramref name="askedName" />, which may be empty) is compared with the station's own case-insensitively.
        /// </remarks>
        public static string StationRefusal(int stationIndex, int stationCount, string askedName, string actualName)
        {
            // StationRefusalIsPermanent treats this case as temporary.
            if (stationCount <= 0) return "the game answering this has no route loaded, so it has no station to put a train at.";

            if (stationIndex < 0 || stationIndex >= stationCount) return "there is no station " + Number(stationIndex) + " on this route, which has " + Number(stationCount) + ".";

            // With no name asked, the index alone decides.
            if (string.IsNullOrWhiteSpace(askedName)) return null;

            string asked = PlayerName.Normalised(askedName);
            string actual = PlayerName.Normalised(actualName);

            // Both names are normalised before the case-insensitive comparison.
            if (string.Equals(asked, actual, StringComparison.OrdinalIgnoreCase)) return null;

            return "station " + Number(stationIndex) + " here is '" + actual + "', not '" + asked + "' -- the route this game has loaded is not the one the request was made against.";
        }

        /// <summary>
        ///     Why no train may be put into service at station <paramref name="stationIndex" /> while
        ///     <paramref name="setDownStationIndex" /> is it, or <c>null</c> when no player has to be set down there.
        /// </summary>
        /// <remarks>
        ///     Every player who joins is set down at that station whatever stands there, so a train put into service there would be in the way.
        /// </remarks>
        public static string SetDownRefusal(int stationIndex, int setDownStationIndex, string stationName)
        {
            if (stationIndex != setDownStationIndex) return null;

            return "every player who joins the session is set down at " + (string.IsNullOrWhiteSpace(stationName) ? "station " + Number(stationIndex) : stationName) + " whatever is standing there, so no train is put into service at that station: the next player to join would be put on top of it.";
        }

        /// <summary>Why a train cannot be put into service at a station its kind does not call at, or <c>null</c> if it calls there.</summary>
        public static string CallRefusal(bool callsThere, string stationName)
        {
            if (callsThere) return null;

            return "AI trains do not call at " + (string.IsNullOrWhiteSpace(stationName) ? "that station" : stationName) + " -- the route has them pass it -- so a train put into service there would leave without ever stopping.";
        }

        /// <summary>Whether an AI train stops at a station with <paramref name="stopMode" />.</summary>
        public static bool AiTrainCallsAt(StationStopMode stopMode)
        {
            switch (stopMode)
            {
                case StationStopMode.AllStop:
                // PlayerPass lets only the player pass, so AI trains still stop there.
                case StationStopMode.PlayerPass:
                    return true;
            }

            // Every other stop mode counts as AI trains passing.
            return stopMode == StationStopMode.AllRequestStop;
        }

        /// <summary>Why a train of <paramref name="numberOfCars" /> cars has nowhere to stop at a station, or <c>null</c> if it has a stop there.</summary>
        public static string StopRefusal(int stopIndex, string stationName, int numberOfCars)
        {
            // A negative stop index means the station has no stop for this number of cars.
            if (stopIndex >= 0) return null;

            return "a " + Number(numberOfCars) + "-car train has no stop at " + (string.IsNullOrWhiteSpace(stationName) ? "that station" : stationName) + ", so there is nowhere there to put it.";
        }

        /// <summary>
        ///     Why a train spanning <paramref name="want" />, with <paramref name="margin" /> kept clear beyond each end, would stand on another
        ///     train on rail <paramref name="railIndex" />, or <c>null</c> if nothing is there.
        /// </summary>
        public static string ClearanceRefusal(SpawnFootprint want, int railIndex, IEnumerable<SpawnOccupant> onTheRailway, double margin = 0)
        {
            if (onTheRailway == null) return null;

            // Only the new train is widened by the margin. The message reports its unwidened span.
            SpawnFootprint kept = Widened(want, margin);

            foreach (SpawnOccupant occupant in onTheRailway)
            {
                if (!occupant.IsOn(railIndex)) continue;

                // An occupant with no usable position or speed refuses the request on this rail,
                // wherever the new train would go.
                string unmeasured = UnmeasuredRefusal(occupant);
                if (unmeasured != null) return unmeasured;

                if (kept.Overlaps(occupant.Footprint))
                {
                    return (string.IsNullOrWhiteSpace(occupant.Name) ? "a train" : occupant.Name) + " is standing there: it covers " + Metres(occupant.Footprint.Rear) + " to " + Metres(occupant.Footprint.Front) + " and this train would cover " + Metres(want.Rear) + " to " + Metres(want.Front) + (margin > 0 ? ", with " + Metres(margin) + " kept clear beyond each end." : ".");
                }
            }

            return null;
        }

        /// <summary><paramref name="want" /> extended by <paramref name="margin" /> at each end; unchanged when the margin is not positive.</summary>
        public static SpawnFootprint Widened(SpawnFootprint want, double margin)
        {
            // The `!(> 0)` form also treats a NaN margin as no margin.
            if (!(margin > 0)) return want;

            return new SpawnFootprint(want.Front + margin, want.Rear - margin);
        }

        private static string UnmeasuredRefusal(SpawnOccupant occupant)
        {
            if (occupant.Footprint.IsMeasured && IsFinite(occupant.Speed) && IsFinite(occupant.SilentSeconds)) return null;

            return (string.IsNullOrWhiteSpace(occupant.Name) ? "a train" : occupant.Name) + " is on this rail with a position or speed that is not a number, so there is no telling where it is or where it could reach; nothing is put on its rail until it has one.";
        }

        /// <summary>Whether <paramref name="value" /> is neither NaN nor infinite.</summary>
        public static bool IsFinite(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }

        /// <summary>The metres a train running at <paramref name="speed" /> could cover before it stands.</summary>
        public static double StoppingReach(double speed)
        {
            return StoppingReach(speed, 0);
        }

        /// <summary>
        ///     The metres a train last reported at <paramref name="speed" />, <paramref name="silentSeconds" /> ago, could cover before it
        ///     stands: it is assumed to accelerate through the reaction time and the silence, then brake.
        /// </summary>
        public static double StoppingReach(double speed, double silentSeconds)
        {
            // An unknown speed or silence gives infinite reach, which ReachOf turns into
            // Everywhere.
            if (!IsFinite(speed) || !IsFinite(silentSeconds)) return double.PositiveInfinity;

            double initial = Math.Abs(speed);
            double reaction = AssumedReactionSeconds + Math.Max(0, silentSeconds);
            double reached = initial + AssumedAcceleration * reaction;

            // Standing, no silence: reaction 5 s, reached 5 m/s, 12.5 + 25 = 37.5 m. At 10 m/s: 50
            // + 12.5 + 225 = 287.5 m.
            return initial * reaction + 0.5 * AssumedAcceleration * reaction * reaction + reached * reached / (2 * AssumedStoppingDeceleration);
        }

        /// <summary><paramref name="asMeasured" /> with its last reported speed and the seconds since that report.</summary>
        public static SpawnOccupant AsLastReported(SpawnOccupant asMeasured, double reportedSpeed, double secondsSinceReport)
        {
            SpawnOccupant reported = asMeasured;
            reported.Speed = reportedSpeed;
            reported.SilentSeconds = secondsSinceReport;
            return reported;
        }

        /// <summary>
        ///     Everything <paramref name="occupant" /> could reach before it stands: both ways for a standing train, ahead of it for a moving
        ///     one, and everywhere for one whose position or speed is not known.
        /// </summary>
        public static SpawnFootprint ReachOf(SpawnOccupant occupant)
        {
            if (!occupant.Footprint.IsMeasured || !IsFinite(occupant.Speed) || !IsFinite(occupant.SilentSeconds)) return SpawnFootprint.Everywhere;

            double speed = occupant.Speed;
            SpawnFootprint at = occupant.Footprint;

            // A standing train could start either way, so both ends are extended. With no silence
            // that is 37.5 m each side.
            if (Math.Abs(speed) < StandingSpeed)
            {
                double reach = StoppingReach(0, occupant.SilentSeconds);
                return new SpawnFootprint(at.Front + reach, at.Rear - reach);
            }

            double ahead = StoppingReach(speed, occupant.SilentSeconds);

            // Positive speed runs toward higher positions, so only the front is extended. Negative
            // speed extends only the rear.
            return speed > 0
                ? new SpawnFootprint(at.Front + ahead, at.Rear)
                : new SpawnFootprint(at.Front, at.Rear - ahead);
        }

        /// <summary>
        ///     Why a train spanning <paramref name="want" />, with <paramref name="margin" /> kept clear beyond each end, lies within what
        ///     another train on rail <paramref name="railIndex" /> could reach before stopping, or <c>null</c> if none could.
        /// </summary>
        public static string ReachRefusal(SpawnFootprint want, int railIndex, IEnumerable<SpawnOccupant> onTheRailway, double margin = 0)
        {
            if (onTheRailway == null) return null;

            // From here `want` includes the margin, so the distances in the messages are measured
            // from the widened span.
            want = Widened(want, margin);

            foreach (SpawnOccupant occupant in onTheRailway)
            {
                if (!occupant.IsOn(railIndex)) continue;

                string unmeasured = UnmeasuredRefusal(occupant);
                if (unmeasured != null) return unmeasured;

                if (!want.Overlaps(ReachOf(occupant))) continue;

                string name = string.IsNullOrWhiteSpace(occupant.Name) ? "a train" : occupant.Name;
                double speed = occupant.Speed;
                SpawnFootprint at = occupant.Footprint;
                // The silence is mentioned only once it reaches 1 s.
                string silence = occupant.SilentSeconds >= 1
                    ? " It was last heard from " + occupant.SilentSeconds.ToString("0.0", CultureInfo.InvariantCulture) + " s ago."
                    : string.Empty;

                if (Math.Abs(speed) < StandingSpeed)
                {
                    // This is 0 when the span already overlaps the standing train.
                    double apart = Math.Max(0, Math.Max(want.Rear - at.Front, at.Rear - want.Front));
                    return name + " is standing " + Metres(apart) + " from this place and could move onto it before its driver knew; nothing is put within " + Metres(StoppingReach(0, occupant.SilentSeconds)) + " of it." + silence;
                }

                double gap = Math.Max(0, speed > 0 ? want.Rear - at.Front : at.Rear - want.Front);
                // Metres a second times 3.6 gives km/h.
                return name + " is running towards this place at " + (Math.Abs(speed) * 3.6).ToString("0", CultureInfo.InvariantCulture) + " km/h, " + Metres(gap) + " short of it, and could need " + Metres(StoppingReach(speed, occupant.SilentSeconds)) + " to stop." + silence;
            }

            return null;
        }

        /// <summary>Why a train spanning <paramref name="want" /> would lie in an occupied signalling section, or <c>null</c> if none is.</summary>
        public static string SectionRefusal(SpawnFootprint want, IList<SpawnSection> sections)
        {
            if (sections == null || sections.Count == 0) return null;

            // A front before the first section means no section is checked.
            int frontSection = IndexAt(sections, want.Front);
            if (frontSection < 0) return null;

            int rearSection = IndexAt(sections, want.Rear);
            // A rear before the first section is treated as lying in section 0.
            if (rearSection < 0) rearSection = 0;

            // Sections must be in ascending TrackPosition order, as IndexAt assumes.
            for (int section = rearSection; section <= frontSection; section++)
            {
                if (!string.IsNullOrWhiteSpace(sections[section].OccupiedBy))
                {
                    return sections[section].OccupiedBy + " is in signalling section " + Number(sections[section].Index) + ", which this train would lie in.";
                }
            }

            return null;
        }

        /// <summary>
        ///     Whether a train may be set down with its leading end at <paramref name="stopPosition" /> on rail
        ///     <paramref name="railIndex" />, and if not why.
        /// </summary>
        /// <remarks>
        ///     <paramref name="bufferStops" /> are checked against the whole length of the train, and the sections are where the train would
        ///     stand, read off the game's own signalling.
        /// </remarks>
        public static SpawnProbeResultData Place(
            int railIndex,
            double stopPosition,
            SpawnConsist consist,
            IList<SpawnSection> sections,
            IEnumerable<SpawnOccupant> onTheRailway,
            IEnumerable<double> bufferStops,
            SpawnFootprint? setDownZone = null,
            string setDownStationName = null)
        {
            // `!(Length > 0)` also refuses a NaN length.
            if (consist.NumberOfCars <= 0 || !(consist.Length > 0) || !IsFinite(consist.Length) || !IsFinite(stopPosition))
            {
                return Impossible("the train to be put into service has no cars to measure, so there is no telling what it would stand on.");
            }

            // The station's stop position is where the train's front stands.
            SpawnFootprint footprint = SpawnFootprint.OfLengthEndingAt(stopPosition, consist.Length);

            // Faults of the route itself come back as Impossible. The section and train checks
            // below return plain refusals, since occupancy changes.
            string refusal = RailRefusal(railIndex)
                             ?? KindRailRefusal(SpawnLocationKind.Station, railIndex, false)
                             ?? BufferRefusal(footprint, bufferStops)
                             ?? SetDownZoneRefusal(footprint, setDownZone, setDownStationName);

            if (refusal != null) return Impossible(refusal);

            // Unlike PlaceAt, no margin is kept beyond the train's ends here.
            refusal = SectionRefusal(footprint, sections)
                      ?? ClearanceRefusal(footprint, railIndex, onTheRailway)
                      ?? ReachRefusal(footprint, railIndex, onTheRailway);

            return refusal == null ? ClearAt(footprint, consist) : Refused(refusal);
        }

        /// <summary>
        ///     The accepted result for a train spanning <paramref name="want" />.
        /// </summary>
        private static SpawnProbeResultData ClearAt(SpawnFootprint want, SpawnConsist consist)
        {
            return new SpawnProbeResultData
            {
                Clear = true,
                Reason = string.Empty,
                Position = SpawnFootprint.NetworkPositionOfFrontAt(want.Front, consist.LeadingCarLength, consist.LeadingFrontAxleOffset),
                ConsistLength = consist.Length,
                OccupiedSpan = consist.OccupiedSpan,
                Front = want.Front
            };
        }

        /// <summary>Where a train's front is put when it is put into service short of the signal at <paramref name="signalPosition" />.</summary>
        public static double FrontBeforeSignal(double signalPosition)
        {
            // A signal at 1000 m puts the front at 975 m.
            return signalPosition - SignalSetBack;
        }

        /// <summary>
        ///     Why putting a train short of the signal at section <paramref name="sectionIndex" /> fails, or <c>null</c> if it will do.
        /// </summary>
        /// <remarks>
        ///     <paramref name="askedPosition" /> is where the request says the signal stands and <paramref name="actualPosition" /> is where
        ///     this game has it; more than <see cref="SignalPositionTolerance" /> apart means the game has a different route loaded.
        /// </remarks>
        public static string SignalRefusal(int sectionIndex, int sectionCount, bool hasSignal, double actualPosition, double askedPosition)
        {
            if (sectionCount <= 0)
            {
                return "the game answering this has no route loaded, so it has no signal to put a train at.";
            }

            if (sectionIndex < 0 || sectionIndex >= sectionCount)
            {
                return "there is no signal section " + Number(sectionIndex) + " on this route, which has " + Number(sectionCount) + ".";
            }

            if (!hasSignal)
            {
                return "no signal stands at section " + Number(sectionIndex) + " on this route, so there is no signal to put a train short of.";
            }

            // A NaN on either side is refused. An asked 1000.0 m against an actual 1001.5 m is
            // refused; 1000.8 m would pass.
            if (!IsFinite(askedPosition) || !IsFinite(actualPosition) || Math.Abs(actualPosition - askedPosition) > SignalPositionTolerance)
            {
                return "the signal at section " + Number(sectionIndex) + " here stands at " + Metres(actualPosition) + ", not " + (IsFinite(askedPosition) ? Metres(askedPosition) : "where the request said") + " -- the route this game has loaded is not the one the request was made against.";
            }

            return null;
        }

        /// <summary>Whether <see cref="SignalRefusal" />'s refusal is permanent: only when the game has a route loaded.</summary>
        public static bool SignalRefusalIsPermanent(int sectionCount)
        {
            // With no route loaded the same request may succeed once one is loaded.
            return sectionCount > 0;
        }

        /// <summary>
        ///     Why a train spanning <paramref name="want" /> does not lie between <paramref name="trackStart" /> and
        ///     <paramref name="trackEnd" />, or <c>null</c> if it does.
        /// </summary>
        public static string ExtentRefusal(SpawnFootprint want, double trackStart, double trackEnd)
        {
            if (!want.IsMeasured) return "the place asked for is not a number of metres along the track.";

            if (want.Front < trackStart) return Metres(want.Front) + " is before the start of the track, which begins at " + Metres(trackStart) + ".";

            // A non-finite track end means the front is not checked against any end.
            if (IsFinite(trackEnd) && want.Front > trackEnd) return Metres(want.Front) + " is beyond the end of the track, which ends at " + Metres(trackEnd) + ".";

            // Only the rear is checked against the start, since the front was already checked
            // above.
            if (want.Rear < trackStart)
            {
                return "this train is " + Metres(want.Length) + " long and does not fit behind " + Metres(want.Front) + ": its rear would be " + Metres(trackStart - want.Rear) + " off the start of the track.";
            }

            return null;
        }

        /// <summary>
        ///     The stretch kept clear for players set down at a station with the given stop positions, or <c>false</c> when none of them is a
        ///     number.
        /// </summary>
        public static bool TrySetDownZone(IEnumerable<double> stopPositions, IEnumerable<double> bufferStops, out SpawnFootprint zone)
        {
            zone = new SpawnFootprint(0, 0);

            double firstStop = double.PositiveInfinity;
            double lastStop = double.NegativeInfinity;

            if (stopPositions != null)
            {
                foreach (double stop in stopPositions)
                {
                    if (!IsFinite(stop)) continue;

                    if (stop < firstStop) firstStop = stop;
                    if (stop > lastStop) lastStop = stop;
                }
            }

            // With no finite stop, lastStop stays at negative infinity and zone stays (0, 0).
            if (lastStop < firstStop) return false;

            // This is 37.5 m with the assumed constants.
            double reach = StoppingReach(0);
            double front = lastStop + reach;

            if (bufferStops != null)
            {
                foreach (double buffer in bufferStops)
                {
                    // Only buffers from 500 m short of the last stop up to it count. With last
                    // stop 1000 m and a buffer at 800 m, the front becomes max(1037.5, 1338.5) =
                    // 1338.5 m.
                    if (IsFinite(buffer) && !(buffer > lastStop) && !(buffer < lastStop - 500))
                    {
                        front = Math.Max(front, buffer + 500 + 1 + reach);
                    }
                }
            }

            // A first stop at 900 m gives a rear of 900 − 500 − 37.5 = 362.5 m.
            zone = new SpawnFootprint(front, firstStop - 500 - reach);
            return true;
        }

        /// <summary>Why a train keeping <paramref name="kept" /> clear would overlap the stretch kept for players being set down, or <c>null</c>.</summary>
        public static string SetDownZoneRefusal(SpawnFootprint kept, SpawnFootprint? zone, string stationName)
        {
            // Without a zone nothing is refused here.
            if (!zone.HasValue || !kept.Overlaps(zone.Value)) return null;

            return "every player who joins the session is set down at " + (string.IsNullOrWhiteSpace(stationName) ? "the first station" : stationName) + " whatever is standing there, and " + Metres(zone.Value.Rear) + " to " + Metres(zone.Value.Front) + " is kept clear for them: the next player to join could be put on top of this train.";
        }

        /// <summary>
        ///     Whether a train may be put with its leading end at <paramref name="front" /> along rail <paramref name="railIndex" />, and if not why.
        /// </summary>
        public static SpawnProbeResultData PlaceAt(
            int railIndex,
            double front,
            SpawnConsist consist,
            SpawnTrack track,
            IList<SpawnSection> sections,
            IEnumerable<SpawnOccupant> onTheRailway,
            bool runsDown = false)
        {
            if (consist.NumberOfCars <= 0 || !(consist.Length > 0) || !IsFinite(consist.Length))
            {
                return Impossible("the train to be put into service has no cars to measure, so there is no telling what it would stand on.");
            }

            if (!IsFinite(front))
            {
                return Impossible("the place asked for is not a number of metres along the track.");
            }

            // Direction is judged before any footprint is built from it.
            string orientation = RunsDownRefusal(railIndex, runsDown);
            if (orientation != null) return Impossible(orientation);

            SpawnFootprint want = FootprintFrom(front, consist.Length, runsDown);

            // The footprint the train's own body takes up, padded by PlaceMargin at each end.
            SpawnFootprint minimumClearance = Widened(want, PlaceMargin);

            string refusal = RailRefusal(railIndex);

            if (refusal == null)
            {
                // The main rail is judged against the track's extent, other rails against where
                // they run.
                refusal = railIndex == MainRail
                              ? ExtentRefusal(want, track.Start, track.End)
                              : RailRunRefusal(want, railIndex, track, runsDown);

                refusal = refusal
                          ?? BufferRefusal(want, track.Buffers, runsDown ? "with its leading end at " + Metres(want.Rear) + ", running down the line, its rear would be " : "with its front at " + Metres(want.Front) + " its rear would be ")
                          ?? SetDownZoneRefusal(minimumClearance, track.SetDownZone, track.SetDownStationName);
            }

            if (refusal != null) return Impossible(refusal);

            // Sections apply only on the main rail and use the padded span. Clearance and reach
            // add PlaceMargin themselves, so they get the bare span.
            refusal = (railIndex == MainRail ? SectionRefusal(minimumClearance, sections) : null)
                      ?? ClearanceRefusal(want, railIndex, onTheRailway, PlaceMargin)
                      ?? ReachRefusal(want, railIndex, onTheRailway, PlaceMargin);

            return refusal == null ? ClearAt(want, consist) : Refused(refusal);
        }

        /// <summary>Why a train spanning <paramref name="want" /> would lie past buffer stops or off the start of the track, or <c>null</c>.</summary>
        /// <remarks>
        ///     <paramref name="standing" /> replaces the default description of where the train stands in the message.
        /// </remarks>
        public static string BufferRefusal(SpawnFootprint want, IEnumerable<double> bufferStops, string standing = null)
        {
            // The furthest buffer stop the train would lie past.
            double? end = null;
            if (bufferStops != null)
            {
                foreach (double buffer in bufferStops)
                {
                    // Only buffers strictly between rear and front count. One exactly at either
                    // end is not passed.
                    if (IsFinite(buffer) && want.Rear < buffer && buffer < want.Front)
                    {
                        // The highest such buffer is kept, and the overrun is measured from the
                        // rear to it.
                        end = end == null || buffer > end.Value ? buffer : end.Value;
                    }
                }
            }

            string prefix = standing == null
                ? "this train is " + Metres(want.Length) + " long, too long for that platform: standing at its stop point its rear would be "
                : "this train is " + Metres(want.Length) + " long: " + standing;

            if (end != null) return prefix + Metres(end.Value - want.Rear) + " beyond the buffer stops at " + Metres(end.Value) + ".";

            // A rear at −12 m reads as "12.0 m off the start of the track".
            return want.Rear < TrackStart ? prefix + Metres(TrackStart - want.Rear) + " off the start of the track." : null;
        }

        /// <summary>A refused result, carrying its reason.</summary>
        public static SpawnProbeResultData Refused(string reason)
        {
            // Refusals always carry Position and ConsistLength 0.
            return new SpawnProbeResultData { Clear = false, Reason = reason ?? string.Empty, Position = 0, ConsistLength = 0 };
        }

        /// <summary>A refusal that says nothing about whether this train belongs where it asked to be placed, only that where it asked could not be judged.</summary>
        public static SpawnProbeResultData Impossible(string reason)
        {
            SpawnProbeResultData result = Refused(reason);
            result.Impossible = true;
            return result;
        }

        /// <summary>Whether a station refusal is permanent: only when the game has a route loaded.</summary>
        public static bool StationRefusalIsPermanent(int stationCount)
        {
            return stationCount > 0;
        }

        private static int IndexAt(IList<SpawnSection> sections, double trackPosition)
        {
            int index = -1;

            for (int section = 0; section < sections.Count; section++)
            {
                // A position equal to a section's start counts as inside that section.
                if (sections[section].TrackPosition > trackPosition) break;

                index = section;
            }

            return index;
        }

        private static string Number(int value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        private static string Metres(double position)
        {
            // One decimal in invariant culture: 12.34 reads as "12.3 m" under every locale.
            return position.ToString("0.0", CultureInfo.InvariantCulture) + " m";
        }
    }
}
