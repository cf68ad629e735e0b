namespace Server.Multiplayer {
	using System.Collections.Generic;
	using global::Multiplayer;
	using global::Multiplayer.Data;

	internal class DispatcherSetTimetableCommand : ServerCommand {

		public DispatcherSetTimetableCommand(Connection connection) : base(connection) { }

		/// <summary>The dispatcher attaching a schedule of stations and passing points to a train.</summary>
		public override void Invoke(Packet packet) {
			PrintInfoAboutPacket(packet);

			if (!Connection.Server.IsValidConnection(Connection)) {
				return;
			}

			if (Connection.Data.ClientData.Type != ClientType.Dispatcher) {
				Program.Logger.Info($"Non-dispatcher client (ID={Connection.Data.ClientData.ID}) tried to set a timetable. Ignoring.");
				return;
			}

			TrainTimetableData data = PacketParser.Init(packet).GetData<TrainTimetableData>();

			if (data == null) {
				return;
			}

			// An empty timetable removes the train from the table
			// instead of storing nothing under its number.
			lock (Connection.Server.Timetables) {
				if (data.IsEmpty) {
					Connection.Server.Timetables.Remove(data.TrainId);
				} else {
					Connection.Server.Timetables[data.TrainId] = data;
				}
			}

			Connection.Server.Lateness.Seed(data.TrainId, data.Visits);

			Program.Logger.Info($"[Timetable] Train ID={data.TrainId}: '{data.Name}', {data.Stops?.Count ?? 0} station(s), " +
				$"passing {data.Passes?.Count ?? 0}");

			Connection.Server.Broadcast(PacketBuilder.Init()
				.SetType(PacketType.DISPATCHER_SET_TIMETABLE).AddData(data).Build());
		}
	}
}
