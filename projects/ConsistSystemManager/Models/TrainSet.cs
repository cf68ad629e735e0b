/*
 * Pairs a front and a back fleet with a consist, an active flag, comments and the path the set was
 * saved to, in the XML shape XMLTrainSetService reads and writes. Its ToString text also becomes
 * the saved file name.
 */
using System.Linq;
using System.Xml.Serialization;
using GalriRo.Models;

namespace ConsistSystemManager.Models
{
	public class TrainSet
	{
		[XmlElement("IsActive")]
		public bool IsActive { get; set; }

		/// <summary>
		/// The element names, not the property names, form the file format, so changing "Front" or
		/// "Back" leaves older files' values for these fields unread.
		/// </summary>
		[XmlElement("Front")]
		public Fleet FrontSet { get; set; }

        [XmlElement("Back")]
        public Fleet BackSet { get; set; }

        [XmlElement("Consist")]
		public ConsistType Consist { get; set; }

		[XmlElement("Comments")]
		public string Comments { get; set; }

        [XmlElement("Path")]
        public string Path { get; set; }


        public override string ToString()
		{
			// If either list is null or empty (the product of the counts is zero), the fallback
			// text is returned. Otherwise cars 7211-7215 and 7216-7220 give "TrainSet 7211-7215,
			// 7216-7220".
			if (FrontSet.Cars is null || BackSet.Cars is null || FrontSet.Cars.Count * BackSet.Cars.Count == 0) { return $"Fleet {FrontSet} (No cars)"; }

            string frontFirst = FrontSet.Cars.First().Number;
            string frontLast = FrontSet.Cars.Last().Number;

            string backFirst = BackSet.Cars.First().Number;
            string backLast = BackSet.Cars.Last().Number;

            return "TrainSet " + frontFirst + "-" + frontLast + ", " + backFirst + "-" + backLast;
        }
	}
}
