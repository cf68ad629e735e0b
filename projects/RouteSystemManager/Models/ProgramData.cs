/*
 * Defines the XML form of a program, which XmlSerializer reads and writes with ProgramData as the
 * root element. Each setting maps to a child element of the given name. The Stations list becomes
 * a Stations element holding one Station element per StationData, and each StationData pairs a
 * branch and a station with their announcement settings.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using GalriRo.Models;

namespace RouteSystemManager.Models
{
    [XmlRoot("ProgramData")]
    public class ProgramData
    {
        [XmlElement("Class")]
        public TrainType Class { get; set; }
        [XmlElement("Consist")]
        public ConsistType Consist { get; set; }
        [XmlElement("ProgramCode")]
        public int ProgramCode { get; set; }
        [XmlElement("PrimaryBranchInterval")]
        public BranchType PrimaryBranchInterval { get; set; }
        [XmlElement("SecondaryBranchInterval")]
        public BranchType SecondaryBranchInterval { get; set; }
        [XmlElement("Terminal")]
        public TerminalType Terminal { get; set; }
        [XmlElement("Line")]
        public LineType Line { get; set; }
        [XmlElement("Direction")]
        public DirectionType Direction { get; set; }
        [XmlElement("Day")]
        public DayType Day { get; set; }
        [XmlElement("FirstCycleInterval")]
        public CyclesType FirstCycleInterval { get; set; } = (CyclesType)(-1);
        [XmlElement("SecondCycleInterval")]
        public CyclesType SecondCycleInterval { get; set; } = (CyclesType)(-1);
        /// <summary>
        /// Unlike Program, Designation defaults to "Circle" here rather than null.
        /// </summary>
        [XmlElement("Designation")]
        public string Designation { get; set; } = "Circle";
        [XmlElement("Comments")]
        public string Comments { get; set; } = "";
        [XmlElement("Path")]
        public string Path { get; set; } = "";

        /// <summary>
        /// Without these attributes the list items would be written under the type name StationData
        /// instead of Station.
        /// </summary>
        [XmlArray("Stations")]
        [XmlArrayItem("Station")]
        public List<StationData> Stations { get; set; } = new List<StationData>();
    }

    public class StationData
    {
        [XmlElement("Branch")]
        public Branch Branch { get; set; }
        [XmlElement("Station")]
        public Station Station { get; set; }
        /// <summary>
        /// This is a public field, which XmlSerializer also serializes; it starts non-null so its
        /// values can be set without creating it first.
        /// </summary>
        [XmlElement("AnnouncementData")]
        public AnnouncementData AnnouncementInfo = new AnnouncementData();
    }

    public class AnnouncementData
    {
        [XmlElement("ServiceBounds")]
        public string ServiceBounds { get; set; } = string.Empty;
        [XmlElement("Announcer")]
        public string Announcer { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to -1 when no transfer option is stored.
        /// </summary>
        [XmlElement("TransferOption")]
        public int TransferOption { get; set; } = -1;
    }
}
