namespace Multiplayer.Data
{
	/// <summary>What the server knows of a detached consist when a takeover of it is asked for, for <see cref="TakeoverRules.ServerRefusals(TakeoverServerFacts)"/>.</summary>
	public sealed class TakeoverServerFacts
	{
		public TakeoverMode Mode;

		/// <summary>Its latest report, or null when nothing has been heard of it.</summary>
		public TrainData Latest;

		public bool SeparationOpen;

		/// <summary>The game hosting it, or -1 when none does.</summary>
		public int HostId = -1;

		public bool HostCanLoad;
		public bool NobodyCanLoad;

		/// <summary>True while it is still being brought to a stand.</summary>
		public bool Securing;

		/// <summary>Why the route it is to be given is refused, or null.</summary>
		public string JourneyRefusal;
	}
}
