using System.Collections.Generic;
using System.Globalization;
using Multiplayer.Data;

namespace OpenBve.Multiplayer {
	/// <summary>The shared registry of server-held work zones on this client.</summary>
	internal static class WorkZones {
		/// <summary>The work zones the server has held, each under its id.</summary>
		private static readonly Dictionary<int, AiWorkZoneData> Zones = new Dictionary<int, AiWorkZoneData>();

		/// <summary>Notes a work zone the server holds.</summary>
		/// <param name="zone">The work zone to note.</param>
		internal static void Note(AiWorkZoneData zone) {
			// Ids of zero or below are never stored, and a later zone with the same id replaces
			// the earlier one.
			if (zone == null || zone.Id <= 0) return;
			Zones[zone.Id] = zone;
		}

		/// <summary>Clears all work zones, as on a reconnect or a new state snapshot.</summary>
		internal static void Reset() {
			Zones.Clear();
		}

		/// <summary>Finds the work zone with the given id, or returns null if there is none.</summary>
		/// <param name="id">The work zone id.</param>
		/// <returns>The work zone, or null.</returns>
		internal static AiWorkZoneData Find(int id) {
			AiWorkZoneData zone;
			// Ids of zero or below are never stored, so they skip the lookup.
			return id > 0 && Zones.TryGetValue(id, out zone) ? zone : null;
		}

		/// <summary>Gets the work zones that are not stale.</summary>
		internal static IEnumerable<AiWorkZoneData> InForce {
			get {
				// The list is built lazily, so staleness is judged as the caller iterates, and
				// calling Note or Reset mid-iteration makes the dictionary enumerator throw.
				foreach (AiWorkZoneData zone in Zones.Values) {
					if (AiWorkZones.IsStale(zone)) continue;
					yield return zone;
				}
			}
		}

		/// <summary>Gets a readable name for a work zone, for the log and the status text.</summary>
		/// <param name="zone">The work zone, or null.</param>
		/// <returns>A name for the zone.</returns>
		internal static string NameOf(AiWorkZoneData zone) {
			if (zone == null) return "the work zone";
			if (!string.IsNullOrEmpty(zone.Name)) return zone.Name;
			// Invariant culture and the "0" format give a whole number of metres with no group
			// separators, e.g. 1234.6 becomes "1235".
			return "the work zone at " + zone.FromPosition.ToString("0", CultureInfo.InvariantCulture) + " m";
		}

		/// <summary>
		/// Determines whether a work zone has been cleared by the train: the train is no
		/// longer standing within its span, and its distance to the zone is negative.
		/// </summary>
		/// <param name="zone">The work zone.</param>
		/// <param name="frontPosition">The player train's leading end.</param>
		/// <param name="rearPosition">The player train's trailing end.</param>
		/// <param name="forward">True if the player train is running toward the zone.</param>
		/// <returns>True if the train has passed clear of the zone.</returns>
		internal static bool Cleared(AiWorkZoneData zone, double frontPosition, double rearPosition, bool forward) {
			if (zone == null) return false;
			// Being outside the span alone is not enough; the distance must also be negative.
			return !zone.Occupied(frontPosition, rearPosition)
				&& AiWorkZones.DistanceTo(zone, frontPosition, forward) < 0.0;
		}
	}
}
