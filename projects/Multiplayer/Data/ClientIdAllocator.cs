using System.Threading;

namespace Multiplayer.Data
{
	/// <summary>
	/// Hands out client ids, once and for good, from any thread.
	/// </summary>
	public sealed class ClientIdAllocator
	{
		/// <summary>
		/// Starts at -1, so the first id handed out is 0.
		/// </summary>
		private int last = -1;

		/// <summary>
		/// The next unused id. Ids freed when a client leaves are never handed out again.
		/// </summary>
		public int Next()
		{
			// Interlocked makes every caller get a different id, even when threads race.
			return Interlocked.Increment(ref last);
		}

		/// <summary>The lowest id never handed out, whether any client still holds it or not.</summary>
		public int Allotted
		{
			get { return Volatile.Read(ref last) + 1; }
		}
	}
}
