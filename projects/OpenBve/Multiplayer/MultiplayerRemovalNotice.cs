using Multiplayer;

namespace OpenBve.Multiplayer
{
	/// <summary>Notice of this operator's removal from the session, waiting to be shown after reconnecting.</summary>
	internal class MultiplayerRemovalNotice
	{
		/// <summary>
		/// Reason and ByDispatcher stay null unless assigned.
		/// </summary>
		internal RemovalKind Kind;
		internal string Reason;
		internal string ByDispatcher;
		internal long ExpiresAtUnixMs;
	}
}
