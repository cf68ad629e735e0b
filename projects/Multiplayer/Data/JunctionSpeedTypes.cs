namespace Multiplayer.Data {
    public enum TrackConnectionKind : byte {
        Diverge,
        Merge,
        Crossing
    }

    /// <summary>The braking a train needs to meet a junction speed zone.</summary>
    public enum JunctionBrakingLevel : byte {
        Normal,
        FullService,
        Emergency,
        StopShort
    }

    public enum JunctionSpeedState : byte {
        None,
        Approaching,
        Braking,
        FullService,
        Emergency,
        StoppingShort,
        Inside,
        StoppedShort
    }

    /// <summary>The band of one confirmed connection's junction speed zone.</summary>
    public struct JunctionSpeedWindow {
        public string ConnectionId;
        public string ZoneId;
        public string Name;
        public double Kph;
        public double Low;
        public double High;
        /// <summary>The ends of the connection itself.</summary>
        public double JunctionLow;
        public double JunctionHigh;
    }
}
