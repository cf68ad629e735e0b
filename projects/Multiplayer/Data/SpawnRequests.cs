/*
 * Assembles a spawn-request report. The host state depends on whether a catalogue was given, which
 * also brings optional lengths and a set-down station. Then comes one record and one place for
 * each pending request, followed by each ended one, up to 48 in total. Records and places are
 * always appended in pairs, so index i in Requests and Places describes the same request.
 */
using System.Collections.Generic;

namespace Multiplayer.Data
{
    /// <summary>Builds the report of spawn requests and their places.</summary>
    public static class SpawnRequests
    {
        public const int MaximumRecordsOnTheWire = 48;

        public static SpawnRequestsData Report(
            IEnumerable<PendingSpawn> inBook,
            IEnumerable<PendingSpawn> ended,
            IEnumerable<string> catalogue,
            bool anyHost,
            int setDownStationIndex = -1,
            string setDownStationName = null,
            IList<double> catalogueLengths = null)
        {
            // A catalogue means Ready whatever anyHost says. Without one, the state is Starting if
            // anyHost, else None.
            var data = new SpawnRequestsData
            {
                HostState = catalogue != null ? SpawnHostState.Ready : (anyHost ? SpawnHostState.Starting : SpawnHostState.None)
            };
            if (catalogue != null) data.Catalogue.AddRange(catalogue);
            // Lengths are copied only when their count matches the catalogue, so CatalogueLengths
            // stays empty or aligned. A NaN, infinite or non-positive length becomes 0.0, for
            // example -3 becomes 0.
            if (catalogue != null && catalogueLengths != null && catalogueLengths.Count == data.Catalogue.Count)
            {
                foreach (double length in catalogueLengths)
                    data.CatalogueLengths.Add(SpawnRules.IsFinite(length) && length > 0.0 ? length : 0.0);
            }
            // A set-down station is reported only with a catalogue and an index of 0 or more, and
            // a null name becomes empty.
            if (catalogue != null && setDownStationIndex >= 0)
            {
                data.SetDownStationIndex = setDownStationIndex;
                data.SetDownStationName = setDownStationName ?? string.Empty;
            }

            // Requests in the book go first, so ended requests only fill whatever room is left
            // under the cap. A null sequence is treated as empty, and null entries take no slot.
            foreach (PendingSpawn request in inBook ?? new List<PendingSpawn>())
            {
                if (request == null || data.Requests.Count >= MaximumRecordsOnTheWire) continue;
                Add(data, request);
            }
            foreach (PendingSpawn request in ended ?? new List<PendingSpawn>())
            {
                if (request == null || data.Requests.Count >= MaximumRecordsOnTheWire) continue;
                Add(data, request);
            }
            return data;
        }

        /// <summary>
        /// Adding the record and the place together keeps the two lists the same length.
        /// </summary>
        private static void Add(SpawnRequestsData report, PendingSpawn request)
        {
            report.Requests.Add(Record(request));
            report.Places.Add(Place(request));
        }

        /// <summary>
        /// A station location has a NaN track position, and only a signal location keeps its
        /// section, otherwise -1. Any negative player id is stored as -1.
        /// </summary>
        public static SpawnRequestPlace Place(PendingSpawn request)
        {
            return new SpawnRequestPlace
            {
                LocationKind = request.LocationKind,
                TrackPosition = request.LocationKind == SpawnLocationKind.Station ? double.NaN : request.TrackPosition,
                SignalSection = request.LocationKind == SpawnLocationKind.Signal ? request.SignalSection : -1,
                PlayerId = request.PlayerId >= 0 ? request.PlayerId : -1,
                RailIndex = request.RailIndex
            };
        }

        /// <summary>
        /// Null strings become empty, and ids, states, counts and times are copied as they are.
        /// </summary>
        public static SpawnRequestRecord Record(PendingSpawn request)
        {
            return new SpawnRequestRecord
            {
                Id = request.Id,
                State = request.State,
                TrainFolder = request.TrainFolder ?? string.Empty,
                StationIndex = request.StationIndex,
                StationName = request.StationName ?? string.Empty,
                DisplayName = request.DisplayName ?? string.Empty,
                RunId = request.RunId ?? string.Empty,
                CallSign = request.CallSign ?? string.Empty,
                Timetable = request.Timetable ?? string.Empty,
                RequestedBy = request.RequestedBy ?? string.Empty,
                RequestedUnixMs = request.RequestedUnixMs,
                WaitingReason = request.WaitingReason ?? string.Empty,
                LastCheckedUnixMs = request.LastCheckedUnixMs,
                Checks = request.Checks,
                TrainId = request.TrainId,
                TrainUserName = request.TrainUserName ?? string.Empty,
                EndReason = request.EndReason ?? string.Empty,
                EndedUnixMs = request.EndedUnixMs
            };
        }
    }
}
