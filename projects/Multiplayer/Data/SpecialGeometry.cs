/*
 * Plain data holders for stations, zones, signals and connections, which SpecialGeometry gathers
 * into four lists; none of these types has behaviour beyond field defaults.
 */
using System;
using System.Collections.Generic;

namespace Multiplayer.Data
{
    public sealed class SpecialStation
    {
        public int Index;
        public double Lower;
        public double Upper;
        public string Name = string.Empty;
        /// <summary>
        /// NaN by default, and NaN compares false with every number, so readers must use
        /// double.IsNaN to see it unset.
        /// </summary>
        public double Stop = double.NaN;
    }

    public sealed class SpecialZone
    {
        public int Id;
        public double From;
        public double To;
        public string Name = string.Empty;
    }

    public sealed class SpecialSignal
    {
        public int Section;
        public double Position;
    }

    public sealed class SpecialConnection
    {
        public double Join;
        public string Id = string.Empty;
        public string Name = string.Empty;
    }

    public sealed class SpecialGeometry
    {
        /// <summary>
        /// Each list starts empty rather than null, so callers can iterate or add without a null
        /// check.
        /// </summary>
        public List<SpecialStation> Stations = new List<SpecialStation>();
        public List<SpecialZone> Zones = new List<SpecialZone>();
        public List<SpecialSignal> Signals = new List<SpecialSignal>();
        public List<SpecialConnection> Connections = new List<SpecialConnection>();
    }
}
