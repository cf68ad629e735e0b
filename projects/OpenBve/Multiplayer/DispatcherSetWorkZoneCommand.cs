/*
 * Records a dispatcher's work zone on the manager thread, then emits a test metric with the zone's
 * ID, name, positions, speed limit and its active and removed flags.
 */
namespace OpenBve.Multiplayer
{
    internal class DispatcherSetWorkZoneCommand : ClientCommand
    {
        public DispatcherSetWorkZoneCommand(Connection connection) : base(connection)
        {
        }

        public override void Invoke(global::Multiplayer.Data.Packet packet)
        {
            global::Multiplayer.Data.AiWorkZoneData zone =
                global::Multiplayer.Data.PacketParser.Init(packet).GetData<global::Multiplayer.Data.AiWorkZoneData>();
            if (zone == null)
            {
                return;
            }

            Connection.AddActionForPrecessing(() =>
            {
                // The metric follows Note inside the same queued action, so it is emitted only
                // after the zone has been noted.
                WorkZones.Note(zone);
                global::Multiplayer.Diagnostics.MultiplayerTestMetrics.Emit("work_zone_noted",
                    ("zoneId", zone.Id),
                    ("name", zone.Name),
                    ("from", zone.FromPosition),
                    ("to", zone.ToPosition),
                    ("speedKph", zone.SpeedKph),
                    ("active", zone.Active),
                    ("removed", zone.Removed));
            }, "WorkZone id=" + zone.Id);
        }
    }
}
