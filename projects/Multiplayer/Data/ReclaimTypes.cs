namespace Multiplayer.Data
{
	/// <summary>How much of a train lies on Track 0.</summary>
	public enum TrainRail0Part : byte
	{
		None,
		Part,
		Whole
	}

	/// <summary>Where a train stands for reclaiming: on Track 0, off it, or across a crossing.</summary>
	public enum ReclaimTrack : byte
	{
		Track0,
		OffTrack0,
		Crossing
	}
}
