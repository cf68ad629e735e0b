namespace Multiplayer.Data
{
	/// <summary>What to do to a remote train's doors on one side.</summary>
	public enum RemoteDoorAction : byte
	{
		None,
		Open,
		Close,
		ShowOpen,
		ShowClosed,
		Correct,
		Reopen
	}

	public enum RemoteHornAction : byte
	{
		None,
		Press,
		Switch,
		Release
	}
}
