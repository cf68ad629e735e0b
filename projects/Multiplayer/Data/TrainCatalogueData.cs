using System.Collections.Generic;

namespace Multiplayer.Data
{
	/// <summary>The trains a sending can be had as, with the station it sets them down at</summary>
	public class TrainCatalogueData
	{
		/// <summary>The station by name</summary>
		public string SetDownStationName;

		/// <summary>The trains it has</summary>
		public List<string> Folders = new List<string>();
		/// <summary>
		/// -1 until set.
		/// </summary>
		public int SetDownStationIndex = -1;

		/// <summary>
		/// Starts empty rather than null.
		/// </summary>
		public List<double> Lengths = new List<double>();
		public TrainCatalogueData()
		{
		}
	}
}
