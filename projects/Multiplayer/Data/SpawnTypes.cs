using System.Collections.Generic;

namespace Multiplayer.Data
{
    /// <summary>Where a train is asked to be put onto the railway.</summary>
    public enum SpawnLocationKind : byte
    {
        Station,
        TrackPosition,
        Signal
    }

    /// <summary>Whether a game is there to check a spawn with: none, one still starting, or one ready.</summary>
    public enum SpawnHostState : byte
    {
        None,
        Starting,
        Ready
    }

    /// <summary>One signalling section, as the spawn check counts it.</summary>
    public struct SpawnSection
    {
        public int Index;
        public double TrackPosition;
        /// <summary>The train in the section, or empty.</summary>
        public string OccupiedBy;
    }

    /// <summary>One track of the route, as the spawn check measures it.</summary>
    public struct SpawnTrack
    {
        public bool RailExists;
        public double Start;
        public double End;
        /// <summary>The run of the rail around the place asked for.</summary>
        public double RunFrom;
        public double RunTo;
        public List<double> Buffers;
        /// <summary>Where the game sets the players down when they join, if on this track.</summary>
        public SpawnFootprint? SetDownZone;
        public string SetDownStationName;
    }
}
