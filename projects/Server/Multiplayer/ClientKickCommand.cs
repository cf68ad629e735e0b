/*
 * Carries out a dispatcher's kick. The sender must be a valid dispatcher connection, and the
 * payload must name a target other than itself. The server's connections are scanned for the
 * target's ID. A dispatcher target is refused. Any other target is sent a rebuilt kick packet and
 * is disconnected once the scan ends. A target that is not found is only logged.
 */
using System;
using Multiplayer;
using Multiplayer.Data;
using Multiplayer.Account;

namespace Server.Multiplayer
{
	class ClientKickCommand : ServerCommand
	{
		public ClientKickCommand(Connection connection) : base(connection) { }

		public override void Invoke(Packet packet)
		{
			PrintInfoAboutPacket(packet);

			if (!Connection.Server.IsValidConnection(Connection))
				return;

			if (Connection.Data.ClientData.Type != ClientType.Dispatcher)
			{
				Program.Logger.Info(string.Format("Non-dispatcher client (ID={0}, Type={1}) attempted to issue a kick command. Ignoring.", Connection.Data.ClientData.ID, Connection.Data.ClientData.Type));
				return;
			}

			var kickCommand = PacketParser.Init(packet).GetData<KickCommandData>();

			// Catches both a missing payload and a payload without a target, because the
			// null-conditional stops at either.
			if (kickCommand?.TargetClient == null)
			{
				Program.Logger.Info(string.Format("Dispatcher (ID={0}) sent a kick packet with no KickCommandData. Ignoring.", Connection.Data.ClientData.ID));
				return;
			}

			if (kickCommand.TargetClient.ID == Connection.Data.ClientData.ID)
			{
				Program.Logger.Info(string.Format("Dispatcher (ID={0}) attempted to kick themselves. Ignoring.", Connection.Data.ClientData.ID));
				return;
			}

			// The target receives these DispatcherText results rather than the raw Reason sent by
			// the dispatcher; an empty reason picks the shorter log line below.
			string byDispatcher = DispatcherText.ForConnection(Connection.Data.ClientData.ID);
			string reason = DispatcherText.Reason(kickCommand.Reason);
			bool targetFound = false;
			// Stays null when the target is missing or is a dispatcher, so the Disconnect after
			// the scan then does nothing.
			Connection kicked = null;

			Connection.Server.ExecuteForEachConnection((id, targetConnection) =>
			{
				if (id == kickCommand.TargetClient.ID)
				{
					// Set before the dispatcher check, so a refused dispatcher target is not also
					// logged as non-existent.
					targetFound = true;

					if (targetConnection.Data.ClientData.Type == ClientType.Dispatcher)
					{
						Program.Logger.Info(string.Format("Dispatcher (ID={0}) attempted to kick another Dispatcher (ID={1}). Ignoring.", Connection.Data.ClientData.ID, kickCommand.TargetClient.ID));
						return;
					}

					if (!string.IsNullOrEmpty(reason))
						Program.Logger.Info(string.Format("Dispatcher (ID={0}) kicked client (ID={1}, Type={2}) with reason: {3}", Connection.Data.ClientData.ID, kickCommand.TargetClient.ID, targetConnection.Data.ClientData.Type, reason));
					else
						Program.Logger.Info(string.Format("Dispatcher (ID={0}) kicked client (ID={1}, Type={2})", Connection.Data.ClientData.ID, kickCommand.TargetClient.ID, targetConnection.Data.ClientData.Type));

					// Send KickCommand to target
					targetConnection.SendData(PacketBuilder.Init().SetType(PacketType.CLIENT_KICK).AddData(new KickCommandData
					{
						TargetClient = kickCommand.TargetClient,
						Reason = reason,
						Kind = kickCommand.Kind,
						ByDispatcher = byDispatcher,
						ExpiresAtUnixMs = kickCommand.ExpiresAtUnixMs
					}).Build());
					kicked = targetConnection;
				}
			});
			// Outside the loop: the loop holds the server's lock, and the kicked connection's own thread may hold its lock while it waits for the server's.
			kicked?.Disconnect(DisconnectKind.Kicked, reason);

			// Reached only when no connection had the target ID, so it never fires for a target
			// that was found but refused.
			if (!targetFound)
				Program.Logger.Info(string.Format("Dispatcher (ID={0}) attempted to kick non-existent client (ID={1}).", Connection.Data.ClientData.ID, kickCommand.TargetClient.ID));
		}
	}
}
