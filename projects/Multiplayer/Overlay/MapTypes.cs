namespace Multiplayer.Overlay
{
	/// <summary>What a train on the map is.</summary>
	public enum MapTrainKind : byte
	{
		Player,
		AiTrain,
		LeftBehind,
		Detached,
		DetachedOwn,
		NonCoupled
	}

	/// <summary>The colour a signal's marker is drawn in.</summary>
	public enum SignalMarkerKind : byte
	{
		Off,
		Black,
		Red,
		Yellow,
		Green
	}
}
