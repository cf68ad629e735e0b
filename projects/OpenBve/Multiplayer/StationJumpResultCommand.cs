using Multiplayer;
using Multiplayer.Data;
using OpenBveApi.Colors;

namespace OpenBve.Multiplayer
{
	/// <summary>
	/// The server's answer about a jump this player asked for; a refusal is shown to the player with its reason.
	/// </summary>
	internal class StationJumpResultCommand : ClientCommand
	{
		public StationJumpResultCommand(Connection connection) : base(connection)
		{
		}

		public override void Invoke(Packet packet)
		{
			StationJumpResultData data = PacketParser.Init(packet).GetData<StationJumpResultData>();
			if (data == null || Connection.Data == null || data.TrainId != Connection.Data.ID)
			{
				return;
			}
			// A successful jump needs no notice here.
			if (data.Jumped)
			{
				return;
			}
			// The display name comes from both the index and the name sent with the result.
			string stationName = StationJumpRequester.StationName(data.StationIndex, data.StationName);
			MultiplayerMessages.Show(StationJumpText.InGame(stationName, data.Reason), OpenBveApi.Colors.MessageColor.Orange);
			// The refusal is also reported to the requester, with "server" as its source.
			StationJumpRequester.NotifyRefused(data.StationIndex, data.Reason, "server");
		}
	}
}
