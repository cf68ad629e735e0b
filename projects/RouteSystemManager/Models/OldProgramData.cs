/*
 * Describes the legacy XML layout of a saved program. The root element is ProgramData, with fields
 * kept as plain strings and integers and a Stations array of Station items that name their branch
 * and station as text. XmlProgramService deserializes a file into this shape when its text
 * contains TerminalIndex. ProgramConverter.UpgradeProgram then maps it onto ProgramData.
 */
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;

namespace RouteSystemManager.Models
{
    /// <summary>
    /// Represents the ProgramData structure for XML serialization, including a list of stations.
    /// </summary>
    [XmlRoot("ProgramData")]
    public class OldProgramData
    {
        /// <summary>
        /// During upgrade, Class and Consist are parsed by member name with Enum.Parse. Their text
        /// must match a TrainType or ConsistType member exactly, or the upgrade throws.
        /// </summary>
        [XmlElement("Class")]
        public string Class { get; set; }

        [XmlElement("Consist")]
        public string Consist { get; set; }

        [XmlElement("ProgramCode")]
        public int ProgramCode { get; set; }

        /// <summary>
        /// When this element name appears in the file text, LoadFromFile reads the file with this
        /// class. The upgrade itself ignores the value.
        /// </summary>
        [XmlElement("TerminalIndex")]
        public int TerminalIndex { get; set; }

        [XmlElement("PrimaryBranchInterval")]
        public int PrimaryBranchInterval { get; set; }

        [XmlElement("SecondaryBranchInterval")]
        public int SecondaryBranchInterval { get; set; }

        /// <summary>
        /// UpgradeProgram converts this value, not TerminalIndex, into the Terminal enum.
        /// </summary>
        [XmlElement("TerminalInterval")]
        public int TerminalInterval { get; set; }

        [XmlElement("Line")]
        public int Line { get; set; }

        [XmlElement("Direction")]
        public int Direction { get; set; }

        [XmlArray("Stations")]
        [XmlArrayItem("Station")]
        public List<OldStationData> Stations { get; set; } = new List<OldStationData>();

        [XmlElement("Comments")]
        public string Comments { get; set; } = "";
    }

    public class OldStationData
    {
        /// <summary>
        /// During upgrade, BranchName and StationName are matched by substring (Contains) against
        /// the loaded branch list, not by equality.
        /// </summary>
        [XmlElement("BranchName")]
        public string BranchName { get; set; }

        [XmlElement("StationName")]
        public string StationName { get; set; }

        [XmlElement("StripmapStop")]
        public int StripmapStop { get; set; }

        [XmlElement("StationIndex")]
        public int StationIndex { get; set; }
    }
}
