/*
 * Two client commands unpack a packet's payload and hand it to CouplerFailures: a coupler book is
 * noted only while the connection has session data, and a coupler command is passed on together
 * with the connection. A payload that parses to null is dropped without a reply.
 */
using Multiplayer.Data;
using OpenBveApi.FileSystem;
using OpenBveApi.Math;
using OpenBveApi.Trains;
using TrainManager.Car;
using TrainManager.Handles;
using TrainManager.Trains;

namespace OpenBve.Multiplayer
{
    /// <summary>Hands the host's coupler book, once a session is joined, to the local coupler failure state.</summary>
    internal class CouplerJointsCommand : ClientCommand
	{
		public CouplerJointsCommand(Connection connection) : base(connection)
		{
		}

		public override void Invoke(Packet packet) {
			var jointsData = PacketParser.Init(packet).GetData<CouplerBookData>();
			// A book that arrives before the connection holds session data is discarded, not
			// queued.
			if (jointsData == null || Connection.Data == null)
			{
				return;
			}
			CouplerFailures.Note(jointsData);
		}
	}

	internal class CouplerCommandCommand : ClientCommand
	{
		public CouplerCommandCommand(Connection connection) : base(connection)
		{
		}

		public override void Invoke(Packet packet) {
			var command = PacketParser.Init(packet).GetData<CouplerCommandData>();
			if (command == null)
			{
				return;
			}
			CouplerFailures.Command(Connection, command);
		}
	}
}
