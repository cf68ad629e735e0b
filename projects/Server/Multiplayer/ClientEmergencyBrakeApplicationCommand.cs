/*
 * Handles an emergency brake report, and only a valid operator connection gets past the checks.
 * The payload is parsed only for the log line, so a packet whose data does not parse is still
 * relayed without a log entry. The packet is then stamped with the sender's client data and sent
 * to every other connection.
 */
using System;
using Multiplayer;
using Multiplayer.Account;
using Multiplayer.Data;

namespace Server.Multiplayer
{
	/// <summary>An operator reported that the driver applied the emergency brake; logs it and relays it
	/// to all other clients, stamped with the sender.</summary>
	class ClientEmergencyBrakeApplicationCommand : ServerCommand
	{
		public ClientEmergencyBrakeApplicationCommand(Connection connection) : base(connection) { }

		public override void Invoke(Packet packet)
		{
			PrintInfoAboutPacket(packet);

			if (!Connection.Server.IsValidConnection(Connection))
				return;

			if (Connection.Data.ClientData.Type != ClientType.Operator)
			{
				Program.Logger.Info(string.Format("Non-operator client (ID={0}) reported an emergency brake application. Ignoring.", Connection.Data.ClientData.ID));
				return;
			}

			var application = PacketParser.Init(packet).GetData<EmergencyBrakeApplicationData>();

			if (application != null)
				Program.Logger.Info(string.Format("Emergency brake application by operator (ID={0}) at position {1:0.0}m, speed {2:0.0}m/s.", Connection.Data.ClientData.ID, application.TrackPosition, application.Speed));

			// The stamped packet replaces the received one, so the relay below carries the
			// server's ClientData for this connection.
			packet = JoinPacketSanitizer.StampSender(packet, Connection.Data.ClientData);

			Connection.Server.ExecuteForEachConnection((id, connection) =>
			{
				// Skips the sender's own ID, so the reporting operator does not get its own report
				// back.
				if (id == Connection.Data.ClientData.ID)
					return;

				connection.SendData(packet);
			});
		}
	}
}
