namespace OpenBve.Multiplayer
{
	/// <summary>The state of the link to the voice relay.</summary>
	internal enum VoiceConnectionStatus
	{
		Disconnected,
		Connecting,
		Connected,
		Error
	}

	/// <summary>The state of a private call: ringing out, ringing in, or up.</summary>
	internal enum PrivateCallState
	{
		None,
		Ringing,
		Incoming,
		Active
	}

	/// <summary>Another party in the voice room.</summary>
	internal class VoicePeer
	{
		public string Id;
		public string Name;
		public string Role;
		public string Rank;
		public string TrainId;
		public string Channel;
		public bool IsSpeaking;
	}

	/// <summary>A radio channel the relay offers.</summary>
	internal class VoiceChannel
	{
		public string Id;
		public string Label;
		public bool Allowed;
	}
}
