/*
 * Only a valid dispatcher connection passes, and a packet without SignalCommandData is dropped
 * without a log. The log line adds the colour only in Aspect mode, and adds extended red only for
 * an Aspect of Clear. It also flags locked signals and missing block protection before the
 * received packet goes to the games.
 */
using Multiplayer;
using Multiplayer.Data;

namespace Server.Multiplayer
{
	/// <summary>Logs a dispatcher's signal control command and relays it to the games.</summary>
	class DispatcherSetSignalCommand : ServerCommand
	{
		public DispatcherSetSignalCommand(Connection connection) : base(connection) { }

		public override void Invoke(Packet packet)
		{
			if (!Connection.Server.IsValidConnection(Connection))
				return;

			if (Connection.Data.ClientData.Type != ClientType.Dispatcher)
			{
				Program.Logger.Info(string.Format("Non-dispatcher client (ID={0}) attempted to set a signal. Ignoring.", Connection.Data.ClientData.ID));
				return;
			}

			var signalCommand = PacketParser.Init(packet).GetData<SignalCommandData>();

			if (signalCommand == null)
				return;

			signalCommand.DispatcherName = PlayerName.Attribution(signalCommand.DispatcherName);

			// For example, section 5 with Mode Aspect, Colour Clear, ExtendedRed true, Locked
			// false and BlockProtection false logs "set signal section 5: Aspect Clear, extended
			// red, no block protection."
			Program.Logger.Info(string.Format("Dispatcher '{0}' set signal section {1}: ", signalCommand.DispatcherName, signalCommand.SectionIndex) + string.Format("{0}{1}", signalCommand.Mode, signalCommand.Mode == SignalControlMode.Aspect ? (" " + signalCommand.Colour) : string.Empty) + (signalCommand.Mode == SignalControlMode.Aspect && signalCommand.Colour == SignalColour.Clear && signalCommand.ExtendedRed ? ", extended red" : string.Empty) + (signalCommand.Locked ? ", locked" : string.Empty) + (!signalCommand.BlockProtection ? ", no block protection" : string.Empty) + ".");

			Connection.Server.BroadcastToGames(packet);
		}
	}
}
