// Stand-in for the openBVE game's screens that the train-operation keys open: headless, the typed command prints what the
// screen would show (the operating timetable, the consist cut panel that `key F4` opens).
using System;
using System.Linq;
using Multiplayer.Data;
using OpenBve.Multiplayer;

namespace OpenBve
{
	internal static partial class StandInCommands
	{
		/// <summary>The operating timetable as the client's view of it gives it: a header, then a line a station.</summary>
		internal static void ShowTimetable()
		{
			OperatingTimetableView view = OperatingTimetableScreen.View();
			Console.WriteLine("TIMETABLE " + view.Train + " " + TimetableClock.Time(view.NowUnixMs, view.UtcOffsetMinutes) + " " + (view.Timetable?.Name ?? "(none)"));
			foreach (TimetableRow row in view.Model.Rows)
			{
				Console.WriteLine("  " + row.StationName + " " + (row.ScheduledArrivalUnixMs != 0 ? TimetableClock.Time(row.ScheduledArrivalUnixMs, view.UtcOffsetMinutes) : "--:--:--") + " " + (row.ScheduledDepartureUnixMs != 0 ? TimetableClock.Time(row.ScheduledDepartureUnixMs, view.UtcOffsetMinutes) : "--:--:--") + " " + row.Status);
			}
		}

		/// <summary>The consist cut panel's lines while it is open, as the client's view of it gives them.</summary>
		internal static void ShowPanel()
		{
			if (!ConsistCutPanel.IsOpen) return;
			ConsistCutPanel.View view = ConsistCutPanel.Build();
			Console.WriteLine("CONSIST CUT " + view.Model + " " + view.LengthText + " | Cars: " + string.Join(" ", view.Layout.Cars.Select(c => c.Label)) + " | " + view.CutText + " | " + view.FrontCars + " | " + view.RearCars + " | " + view.Authorization + (view.Previewing ? " | preview" : string.Empty) + (view.CanCut ? string.Empty : " | " + view.CutRefusal) + " | " + view.Message);
		}
	}
}
