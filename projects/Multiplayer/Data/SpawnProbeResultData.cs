using System.Collections.Generic;

namespace Multiplayer.Data
{
	/// <summary>The answer to a spawn probe</summary>
	public class SpawnProbeResultData
	{
		/// <summary>
		/// The ProbeId of the question this answers.
		/// </summary>
		public int ProbeId;

		public bool Clear;

		/// <summary>Why not, where not clear</summary>
		public string Reason;

		public double Position;

		public double ConsistLength;

		public bool Impossible;

		public double OccupiedSpan;

		/// <summary>
		/// Both lists start empty rather than null.
		/// </summary>
		public List<int> Seen = new List<int>();

		public List<SpawnUnloadableTrain> Unloadable = new List<SpawnUnloadableTrain>();

		/// <summary>
		/// NaN until set.
		/// </summary>
		public double Front = double.NaN;

		public SpawnProbeResultData()
		{
		}
	}
}
