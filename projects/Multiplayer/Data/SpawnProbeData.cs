namespace Multiplayer.Data
{
	/// <summary>A question whether a train may be placed at a given spot</summary>
	public class SpawnProbeData
	{
		/// <summary>Set by the sender, so the answer comes back to the question it is for</summary>
		public int ProbeId;

		/// <summary>The train to be placed</summary>
		public string TrainFolder;

		public bool RunsDown;
		public bool ForPlayer;
		public int StationIndex;
		public string StationName;

		public int RailIndex;
		public SpawnLocationKind LocationKind;
		/// <summary>
		/// NaN until set, so an unset position is told apart from one at 0.
		/// </summary>
		public double TrackPosition = double.NaN;

		/// <summary>
		/// -1 until set.
		/// </summary>
		public int SignalSection = -1;
		public SpawnProbeData()
		{
		}
	}
}
