/*
 * Checks only that the sender is a valid dispatcher connection and then passes the packet to
 * BroadcastToGames.
 */
namespace Server.Multiplayer
{
	/// <summary>Relays a dispatcher's signal failure to the games.</summary>
	class DispatcherSetSignalFailureCommand : ServerCommand
	{
		public DispatcherSetSignalFailureCommand(Connection connection) : base(connection) { }

		public override void Invoke(global::Multiplayer.Data.Packet packet)
		{
			if (!Connection.Server.IsValidConnection(Connection))
				return;

			if (Connection.Data.ClientData.Type != global::Multiplayer.ClientType.Dispatcher)
			{
				Program.Logger.Info(string.Format("Non-dispatcher client (ID={0}) attempted to set a signal failure. Ignoring.", Connection.Data.ClientData.ID));
				return;
			}

			// No payload is parsed here, so the packet reaches the games exactly as it was
			// received.
			Connection.Server.BroadcastToGames(packet);
		}
	}
}
