using System.Collections.Generic;

namespace Multiplayer.Data
{
	/// <summary>The server's question to the game hosting a detached consist -- may it be taken
	/// over in <see cref="Mode"/>? -- and, with <see cref="Answered"/> set, that game's answer.</summary>
	public sealed class TakeoverProbeData
	{
		/// <summary>The serial of the takeover request this probe belongs to.</summary>
		public int ProbeId;
		public int TrainId;
		public TakeoverMode Mode;
		public int RailIndex;
		public bool RunsDown;
		public bool Answered;
		public bool Ok;
		/// <summary>Why the game refused, each in words.</summary>
		public List<string> Reasons = new List<string>();
		/// <summary>What the game measured, in words.</summary>
		public string Facts = string.Empty;
		public double TrackPosition;
		public double Speed;
		/// <summary>The answer of a holder whose takeover is already initializing.</summary>
		public bool Initializing;
	}
}
