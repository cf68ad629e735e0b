using OpenBveApi.Hosts;
using OpenBveApi.Trains;

namespace Server
{
	/// <summary>
	/// The implementation of the openBVE host interface for the multiplayer server.
	/// </summary>
	internal class Host : HostInterface
	{
		/// <summary>
		/// The server runs under the minimal host application.
		/// </summary>
		public Host() : base(HostApplication.Minimal)
		{
		}
		/// <summary>
		/// The server builds no train from track-following objects; it always returns null.
		/// </summary>
		public override AbstractTrain ParseTrackFollowingObject(string objectPath, string tfoFile)
		{
			return null;
		}
	}
}
