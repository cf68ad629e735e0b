using System.Collections.Generic;
using Multiplayer.Data;

namespace Multiplayer.Data
{
    /// <summary>
    ///     One spawn request as the server has it.
    /// </summary>
    public class SpawnRequestRecord
    {
        /// <summary>The server's own identity for this request.</summary>
        public int Id;

        /// <summary>What the server says this request is doing; <see cref="PendingSpawnState" />.</summary>
        public PendingSpawnState State;

        /// <summary>The folder the requester named the train by.</summary>
        public string TrainFolder;

        /// <summary>The station the train is asked for at.</summary>
        public int StationIndex;

        /// <summary>The name of the station the train is asked for at.</summary>
        public string StationName;

        /// <summary>The name the new train is shown under.</summary>
        public string DisplayName;

        /// <summary>The train's run identifier.</summary>
        public string RunId;

        /// <summary>The requester's operational name, or "" when it has none.</summary>
        public string CallSign;

        /// <summary>The scheduled movement's service identifier, or "" when it has none.</summary>
        public string Timetable;

        /// <summary>Which client made this request.</summary>
        public string RequestedBy;

        /// <summary>The Unix time the request was recorded at, in milliseconds.</summary>
        public long RequestedUnixMs;

        /// <summary>Why the request is still waiting, or "" when there is none to say.</summary>
        public string WaitingReason;

        /// <summary>The Unix time of the last check on the request, in milliseconds, or 0.</summary>
        public long LastCheckedUnixMs;

        /// <summary>How many checks the server has made of it.</summary>
        public int Checks;

        /// <summary>The user name the new train was given, or "" before it was spawned.</summary>
        public string TrainUserName;

        /// <summary>Why the request ended, or "".</summary>
        public string EndReason;

        /// <summary>The Unix time the request ended, in milliseconds, or 0 while it is open.</summary>
        public long EndedUnixMs;

        /// <summary>
        ///     The id the new train was given, or <c>-1</c> while there is none.
        /// </summary>
        public int TrainId = -1;
    }

    /// <summary>
    ///     Where a train goes, as the request carried it.
    /// </summary>
    public class SpawnRequestPlace
    {
        /// <summary>
        /// Judged together with RailIndex by SpawnRules.KindRailRefusal. Off the main rail only a
        /// track position is accepted, and a player's place is never accepted off it.
        /// </summary>
        public SpawnLocationKind LocationKind;
        /// <summary>
        /// Defaults to 0, which is SpawnRules.MainRail. Negative numbers are refused by
        /// SpawnRules.RailRefusal.
        /// </summary>
        public int RailIndex;
        /// <summary>
        /// NaN until set, so an unset position is refused as "not a number of metres" instead of
        /// being read as 0 m, the start of the track.
        /// </summary>
        public double TrackPosition = double.NaN;
        /// <summary>
        /// -1 until set. SpawnRules.SignalRefusal refuses any section index below 0.
        /// </summary>
        public int SignalSection = -1;
        /// <summary>
        /// -1 until set.
        /// </summary>
        public int PlayerId = -1;
    }

    /// <summary>
    ///     What the server's book says about spawn requests, in the shape clients apply it.
    /// </summary>
    public class SpawnRequestsData
    {
        /// <summary>The state of the server's host; <see cref="SpawnHostState" />.</summary>
        public SpawnHostState HostState;

        /// <summary>The station a player joining the session is set down at, or -1 when there is none.</summary>
        public int SetDownStationIndex = -1;

        /// <summary>The name <see cref="SetDownStationIndex" /> goes by.</summary>
        public string SetDownStationName;

        /// <summary>The names of the trains that may be asked for.</summary>
        public List<string> Catalogue = new List<string>();

        /// <summary>
        ///     Each <see cref="Catalogue" /> train's length, in metres.
        /// </summary>
        public List<double> CatalogueLengths = new List<double>();

        /// <summary>The places trains may be asked for at.</summary>
        public List<SpawnRequestPlace> Places = new List<SpawnRequestPlace>();

        /// <summary>The server's requests.</summary>
        public List<SpawnRequestRecord> Requests = new List<SpawnRequestRecord>();
    }
}
