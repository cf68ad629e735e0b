/*
 * Hands a dispatcher's train timetable to TimetablePassThrough through an action queued to the
 * manager thread; a packet that parses to null is dropped.
 */
namespace OpenBve.Multiplayer
{
    internal class DispatcherSetTimetableCommand : ClientCommand
    {
        public DispatcherSetTimetableCommand(Connection connection) : base(connection)
        {
        }

        public override void Invoke(global::Multiplayer.Data.Packet packet)
        {
            global::Multiplayer.Data.TrainTimetableData timetable =
                global::Multiplayer.Data.PacketParser.Init(packet).GetData<global::Multiplayer.Data.TrainTimetableData>();
            if (timetable == null)
            {
                return;
            }

            // The queued action's label carries the train ID, for example "Timetable id=5" for
            // train 5.
            Connection.AddActionForPrecessing(() =>
            {
                TimetablePassThrough.Note(timetable);
            }, "Timetable id=" + timetable.TrainId);
        }
    }
}
