/*
 * Holds the account protocol version number and enums for chat message kinds, claim event kinds
 * and collision levels, the last two stored in a single byte.
 */
namespace Multiplayer.Data
{
	public static class AccountProtocol
	{
		public const int Version = 1;
	}

	public enum ChatMessageKind
	{
		Direct = 0,
		Broadcast = 1,
		Order = 2
	}

	public enum ClaimEventKind : byte
	{
		Claimed = 0,
		CandidateRaised = 1,
		NotRecorded = 2,
		Changed = 3,
		GivenUp = 4,
		Inherited = 5,
		SetAside = 6,
		CandidateGone = 7
	}

	public enum CollisionLevel : byte
	{
		None = 0,
		Hold = 1,
		MaximumService = 2,
		Emergency = 3
	}
}
