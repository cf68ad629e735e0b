using Multiplayer;
using Multiplayer.Data;

namespace Server.Multiplayer
{
	/// <summary>Handles the signal aspects that an operator or simulation client reports, and
	/// forwards them to dispatchers only, who display them in their signal viewers.</summary>
	class ClientSignalAspectsCommand : ServerCommand
	{
		public ClientSignalAspectsCommand(Connection connection) : base(connection) { }

		public override void Invoke(Packet packet)
		{
			if (!Connection.Server.IsValidConnection(Connection))
				return;

			switch (Connection.Data.ClientData.Type)
			{
				case ClientType.Operator:
				case ClientType.AiHost:
					Connection.Server.ExecuteForEachConnection((id, connection) =>
					{
						if (id == Connection.Data.ClientData.ID)
							return;

						if (connection.Data == null || connection.Data.ClientData == null)
							return;

						if (connection.Data.ClientData.Type != ClientType.Dispatcher)
							return;

						connection.SendData(packet);
					});
					break;
			}
		}
	}
}
