using System;
using Multiplayer;
using Multiplayer.Account;
using Multiplayer.Data;

namespace Server.Multiplayer
{
	/// <summary>Handles a signal violation report from a client, logs it and relays it to all other
	/// clients, stamped with the train that committed it: the sender's own, or a held AI train that
	/// the sender drives.</summary>
	class ClientSignalViolationCommand : ServerCommand
	{
		public ClientSignalViolationCommand(Connection connection) : base(connection) { }

		public override void Invoke(Packet packet)
		{
			PrintInfoAboutPacket(packet);

			if (!Connection.Server.IsValidConnection(Connection))
				return;

			switch (Connection.Data.ClientData.Type)
			{
				case ClientType.Operator:
				case ClientType.AiHost:
					var violation = PacketParser.Init(packet).GetData<SignalViolationData>();
					var sender = PacketParser.Init(packet).GetData<ClientData>();

					//A client may report the violation of a held AI train that it drives
					if (sender != null && sender.ID != Connection.Data.ClientData.ID && Connection.Server.HeldTrains.IsHeld(sender.ID))
					{
						var held = Connection.Server.HeldTrains.AcceptsPosition(Connection.Data.ClientData.ID, sender.ID) ? Connection.Server.HeldTrains.Get(sender.ID) : null;

						if (held?.ClientData == null)
						{
							Program.Logger.Info(string.Format("Client (ID={0}) reported a signal violation for train ID={1}, which it does not drive. Ignoring.", Connection.Data.ClientData.ID, sender.ID));
							return;
						}

						Server.LogCritical(string.Format("[Violation] AI train ID={0} ('{1}', driven by client ", sender.ID, held.DisplayName ?? held.OperatorData?.UserName) + string.Format("{0}) PASSED signal section {1} AT DANGER at position ", Connection.Data.ClientData.ID, violation?.SectionIndex) + string.Format("{0:0.0}m, speed {1:0.0}m/s, handle '{2}': ", violation?.SignalPosition, violation?.SpeedBefore, violation?.HandleSummary) + "tripped and held until a dispatcher permits the reset.");

						packet = JoinPacketSanitizer.StampSender(packet, held.ClientData);
					}
					else
					{
						if (Connection.Data.ClientData.Type != ClientType.Operator)
						{
							Program.Logger.Info(string.Format("Client (ID={0}, Type={1}) reported a signal violation for a train of its own, which it has none of. Ignoring.", Connection.Data.ClientData.ID, Connection.Data.ClientData.Type));
							return;
						}

						if (violation != null)
						{
							bool aiDriving = Connection.Data?.TrainData?.AiDriving == true;
							string log = string.Format("Signal violation by operator (ID={0}){1} ", Connection.Data.ClientData.ID, aiDriving ? ", the AI driving their train," : string.Empty) + string.Format("at position {0:0.0}m, speed {1:0.0}m/s, handle '{2}'.", violation.SignalPosition, violation.SpeedBefore, violation.HandleSummary);

							//A violation by the AI driving the train goes to the violation log
							if (aiDriving)
								Server.LogCritical("[Violation] " + log);
							else
								Program.Logger.Info(log);
						}

						//Stamp who committed the violation before relaying it
						packet = JoinPacketSanitizer.StampSender(packet, Connection.Data.ClientData);
					}

					Connection.Server.ExecuteForEachConnection((id, connection) =>
					{
						if (id == Connection.Data.ClientData.ID)
							return;

						connection.SendData(packet);
					});
					break;
				default:
					Program.Logger.Info(string.Format("Non-operator client (ID={0}, Type={1}) reported a signal violation. Ignoring.", Connection.Data.ClientData.ID, Connection.Data.ClientData.Type));
					break;
			}
		}
	}
}
