using Multiplayer;
using Multiplayer.Data;

namespace OpenBve.Multiplayer
{
	/// <summary>What <see cref="AiSignalReading.Read"/> found at one signal: the facts the authority
	/// ladder judges, the indication shown, and the failure effect in force.</summary>
	internal sealed class AiSignalFacts {
		internal UnknownSignalFacts Rule;
		internal AiSignalIndication Indication;
		internal SignalFailureEffect Effect;
	}
}
