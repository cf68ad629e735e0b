/*
 * Applies a dispatcher's new, changed or removed work zone. It first collects the trains standing
 * inside the zone's current extent, then hands the request to WorkZones.Set. A refusal is logged
 * with its reason and goes no further. Otherwise the removal, creation or change is logged, and
 * the applied zone is announced. A removal or change made while trains were inside is written to
 * the critical log.
 */
namespace Server.Multiplayer {
	using System.Collections.Generic;
	using global::Multiplayer;
	using global::Multiplayer.Data;

	internal class DispatcherSetWorkZoneCommand : ServerCommand {

		public DispatcherSetWorkZoneCommand(Connection connection) : base(connection) { }

		/// <summary>The dispatcher setting up, changing or removing a work zone.</summary>
		public override void Invoke(Packet packet) {
			PrintInfoAboutPacket(packet);

			if (!Connection.Server.IsValidConnection(Connection)) {
				return;
			}

			if (Connection.Data.ClientData.Type != ClientType.Dispatcher) {
				Program.Logger.Info($"Non-dispatcher client (ID={Connection.Data.ClientData.ID}) tried to set a work zone. Ignoring.");
				return;
			}

			AiWorkZoneData requested = PacketParser.Init(packet).GetData<AiWorkZoneData>();

			if (requested == null) {
				return;
			}

			// Which trains are standing inside the zone as it already is, read before the
			// zone is changed.
			AiWorkZoneData previous = Connection.Server.WorkZones.Get(requested.Id);
			// A zone not yet known gives an empty list, so creating a zone never raises a critical
			// log.
			List<int> inside = previous == null ? new List<int>() : Connection.Server.TrainsInside(previous);

			AiWorkZoneData applied = Connection.Server.WorkZones.Set(requested,
				out string problem, out AiWorkZoneData replaced);
			// A request without a SetBy name is logged as coming from a dispatcher.
			string who = string.IsNullOrEmpty(requested.SetBy) ? "a dispatcher" : requested.SetBy;

			// A refused change is logged with its reason and goes no further.
			if (problem != null) {
				Program.Logger.Info($"[WorkZone] Refused work zone {requested.Id} from {who}: {problem}");
				return;
			}

			// A removal logs the extent and speed of the zone as applied.
			if (requested.Removed) {
				string done = $"[WorkZone] {who} took work zone {applied.Id} ('{applied.Name}') off the railway: " +
					$"{applied.FromPosition:0.#} m to {applied.ToPosition:0.#} m at {applied.SpeedKph:0.#} km/h";
				if (inside.Count > 0) {
					Server.LogCritical(done + ", while train(s) " + string.Join(", ", inside) + " were inside it");
				} else {
					Program.Logger.Info(done);
				}

				Connection.Server.AnnounceWorkZone(applied);
				return;
			}

			// No replaced zone means this is a new zone; an inactive one is marked as stood down.
			if (replaced == null) {
				Program.Logger.Info($"[WorkZone] {who} set up work zone {applied.Id} ('{applied.Name}'): " +
					$"{applied.FromPosition:0.#} m to {applied.ToPosition:0.#} m at {applied.SpeedKph:0.#} km/h" +
					(applied.Active ? string.Empty : ", stood down"));
			} else {
				// Both the old and the new extent are logged, each marked if stood down.
				string changed = $"[WorkZone] {who} changed work zone {applied.Id} ('{applied.Name}') from " +
					$"{replaced.FromPosition:0.#} m to {replaced.ToPosition:0.#} m at {replaced.SpeedKph:0.#} km/h" +
					(replaced.Active ? string.Empty : " (stood down)") +
					$", to {applied.FromPosition:0.#} m to {applied.ToPosition:0.#} m at {applied.SpeedKph:0.#} km/h" +
					(applied.Active ? string.Empty : " (stood down)");
				if (inside.Count > 0) {
					Server.LogCritical(changed + ", while train(s) " + string.Join(", ", inside) + " were inside it");
				} else {
					Program.Logger.Info(changed);
				}
			}

			Connection.Server.AnnounceWorkZone(applied);
		}
	}
}
