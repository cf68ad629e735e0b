namespace Multiplayer.Data
{
	public enum TimetableBand : byte
	{
		OnTime,
		Slight,
		Off
	}

	/// <summary>Where a timetable's row stands in the run.</summary>
	public enum TimetableRowStatus : byte
	{
		Upcoming,
		NextStop,
		CurrentStop,
		Holding,
		HeldForSchedule,
		Departed,
		Passed,
		Bypassed,
		NotScheduled,
		RunCompleted
	}

	/// <summary>A train's visit to a station; Arrived to Reset are the kinds on the wire.</summary>
	public enum StationVisitKind : byte
	{
		None,
		Arrived,
		Departed,
		Passed,
		Jumped,
		Restarted,
		Reset
	}

	/// <summary>The service a timetable's train is in, carried as the byte it is given: no value is named.</summary>
	public enum TrainServiceStatus : byte
	{
	}
}
