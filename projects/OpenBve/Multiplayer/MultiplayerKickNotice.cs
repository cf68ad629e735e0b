using System;
using Multiplayer;

namespace OpenBve.Multiplayer
{
	/// <summary>Single-slot handoff of a removal notice from connection teardown to whoever shows it next.</summary>
	internal static class MultiplayerKickNotice
	{
		private static readonly object Sync = new object();
		private static MultiplayerRemovalNotice pendingNotice;

		internal static void Set(MultiplayerRemovalNotice notice)
		{
			if (notice == null)
			{
				return;
			}

			lock (Sync)
			{
				// A newer notice replaces one not yet consumed; only the latest is kept.
				pendingNotice = notice;
			}
		}

		internal static bool TryConsume(out MultiplayerRemovalNotice notice)
		{
			lock (Sync)
			{
				// Read and clear under one lock, so each notice is handed out at most once.
				notice = pendingNotice;
				pendingNotice = null;
				return notice != null;
			}
		}
	}
}
