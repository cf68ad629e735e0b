namespace Multiplayer.Data
{
	/// <summary>One train on the rails, as the spawn check counts it</summary>
	public struct SpawnOccupant
	{
		public string Name;
		public int RailIndex;

		/// <summary>The rail the rear end is on, where known</summary>
		public int? RearRailIndex;

		/// <summary>The span of track the train covers</summary>
		public SpawnFootprint Footprint;

		public double Speed;

		public double SilentSeconds;
		/// <summary>Whether the front or rear end is on the given rail</summary>
		public bool IsOn(int railIndex)
		{
			// Either end counts. With no rear rail, only the front rail does.
			return RailIndex == railIndex || (RearRailIndex.HasValue && RearRailIndex.Value == railIndex);
		}
	}
}
