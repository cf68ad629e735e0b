namespace Multiplayer.Data
{
	/// <summary>The steps of an Uncouple Train; the active ones run from AwaitingAuthorization to ValidatingSections, in order: a step goes in its place.</summary>
	public enum UncoupleStatus : byte
	{
		None,
		AwaitingAuthorization,
		Held,
		Secured,
		Cutting,
		Severing,
		Cut,
		ValidatingSections,
		Completed,
		Failed,
		Cancelled
	}

	/// <summary>The control a section takes after the cut; Keep leaves it as it is.</summary>
	public enum UncoupleControl : byte
	{
		Keep,
		Ai,
		Tfo,
		AiTfo,
		Hold,
		ReserveForPlayer
	}

	/// <summary>Which cars are separated; Auto takes the side away from the driver's car.</summary>
	public enum UncoupleSide : byte
	{
		Auto,
		Ahead,
		Behind,
		SeparatedBehind
	}

	public enum UncoupleExecute : byte
	{
		Now,
		AtLocation,
		HoldHere
	}

	public enum UncoupleLocationKind : byte
	{
		Current,
		Station,
		Signal,
		TrackPosition
	}
}
