/*
 * Lets a dispatcher change the AI request settings. Other client types are logged and ignored, and
 * unparseable packets are dropped.
 */
namespace Server.Multiplayer {
	using global::Multiplayer;
	using global::Multiplayer.Data;

	internal class DispatcherAiSettingsCommand : ServerCommand {

		public DispatcherAiSettingsCommand(Connection connection) : base(connection) { }

		/// <summary>A dispatcher changing the AI request settings.</summary>
		public override void Invoke(Packet packet) {
			PrintInfoAboutPacket(packet);

			if (!Connection.Server.IsValidConnection(Connection)) {
				return;
			}

			if (Connection.Data.ClientData.Type != ClientType.Dispatcher) {
				Program.Logger.Info($"Non-dispatcher client (ID={Connection.Data.ClientData.ID}) tried to set the AI request settings. Ignoring.");
				return;
			}

			DispatcherAiSettingsData settings = PacketParser.Init(packet).GetData<DispatcherAiSettingsData>();

			if (settings == null) {
				return;
			}

			// The source is named by connection ID, for example "dispatcher connection 7".
			Connection.Server.SetAiRequestSettings(settings, $"dispatcher connection {Connection.Data.ClientData.ID}");
		}
	}
}
