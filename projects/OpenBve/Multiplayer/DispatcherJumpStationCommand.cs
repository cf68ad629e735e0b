using Multiplayer;
using Multiplayer.Data;

namespace OpenBve.Multiplayer
{
	/// <summary>Applies a server-approved dispatcher order to move this train to a station.</summary>
	internal class DispatcherJumpStationCommand : ClientCommand
	{
		public DispatcherJumpStationCommand(Connection connection) : base(connection)
		{
		}

		public override void Invoke(Packet packet)
		{
			JumpStationData data = PacketParser.Init(packet).GetData<JumpStationData>();
			if (data == null || Connection.Data == null) return;
			// A packet with no target client is applied as if it were for this client.
			if (data.TargetClient != null && data.TargetClient.ID != Connection.Data.ID) return;     // only act on our own approval
			StationJumpRequester.Approved(Connection, data.StationIndex, data.StationName);
		}
	}
}
