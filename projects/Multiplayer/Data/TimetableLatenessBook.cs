/*
 * Records the first arrival, departure and pass time reported for each train and station index,
 * and works out how many seconds the train runs behind its timetable. Note files single events,
 * Seed replays saved visits through Note, and a restart drops the visits from a station onward.
 * Seconds measures the stops reached against the departure from the first stop that is not a pass.
 */
using System.Collections.Generic;

namespace Multiplayer.Data
{
	/// <summary>
	/// The station visits of each train, and how late that makes it against its timetable.
	/// </summary>
	public sealed class TimetableLatenessBook
	{
		private readonly object gate = new object();
		/// <summary>
		/// Train id, then station index, then the visit times seen there.
		/// </summary>
		private readonly Dictionary<int, Dictionary<int, Visit>> runs = new Dictionary<int, Dictionary<int, Visit>>();

		public void Note(StationVisitData visit)
		{
			if (visit == null || visit.StationIndex < 0)
				return;
			lock (this.gate)
			{
				Dictionary<int, Visit> run;
				if (!this.runs.TryGetValue(visit.TrainId, out run))
				{
					run = new Dictionary<int, Visit>();
					this.runs[visit.TrainId] = run;
				}
				// A restart forgets the given station and every later one, e.g. restarting at 3
				// with visits at 1 to 5 keeps 1 and 2.
				if (visit.Kind == StationVisitKind.Restarted)
				{
					foreach (int station in new List<int>(run.Keys))
					{
						if (station >= visit.StationIndex)
							run.Remove(station);
					}
					return;
				}
				Visit seen;
				if (!run.TryGetValue(visit.StationIndex, out seen))
				{
					seen = new Visit();
					run[visit.StationIndex] = seen;
				}
				switch (visit.Kind)
				{
					// Each time is kept from its first report only, so repeated reports don't move
					// it.
					case StationVisitKind.Arrived:
						if (seen.Arrived == 0L)
							seen.Arrived = visit.UnixMs;
						break;
					case StationVisitKind.Departed:
						if (seen.Departed == 0L)
							seen.Departed = visit.UnixMs;
						break;
					case StationVisitKind.Passed:
						if (seen.Passed == 0L)
							seen.Passed = visit.UnixMs;
						break;
					// A jump is stored as a pass but flagged, so Lateness doesn't take its time as
					// reaching the station.
					case StationVisitKind.Jumped:
						if (seen.Passed == 0L)
							seen.Passed = visit.UnixMs;
						seen.Jumped = true;
						break;
				}
			}
		}

		public void Seed(int trainId, IEnumerable<TimetableVisitData> visits)
		{
			if (visits == null)
				return;
			foreach (TimetableVisitData visit in visits)
			{
				if (visit == null)
					continue;
				// Zero times are skipped, as Note treats zero as not yet seen.
				if (visit.ArrivedUnixMs > 0L)
					this.Note(new StationVisitData { TrainId = trainId, StationIndex = visit.StationIndex, Kind = StationVisitKind.Arrived, UnixMs = visit.ArrivedUnixMs });
				if (visit.DepartedUnixMs > 0L)
					this.Note(new StationVisitData { TrainId = trainId, StationIndex = visit.StationIndex, Kind = StationVisitKind.Departed, UnixMs = visit.DepartedUnixMs });
				if (visit.PassedUnixMs > 0L)
					this.Note(new StationVisitData { TrainId = trainId, StationIndex = visit.StationIndex, Kind = visit.Jumped ? StationVisitKind.Jumped : StationVisitKind.Passed, UnixMs = visit.PassedUnixMs });
			}
		}

		public void Forget(int trainId)
		{
			lock (this.gate)
			{
				this.runs.Remove(trainId);
			}
		}

		/// <summary>Seconds late against the timetable, or NaN while it cannot be told.</summary>
		public double Seconds(int trainId, TrainTimetableData timetable, long nowMs)
		{
			if (timetable?.Stops == null || timetable.Stops.Count == 0)
				return double.NaN;
			lock (this.gate)
			{
				Dictionary<int, Visit> run;
				this.runs.TryGetValue(trainId, out run);
				return Lateness(timetable.Stops, run, nowMs);
			}
		}

		/// <summary>
		/// Measured from the departure at the first stop: the lateness at the last station reached, or,
		/// when a timed station after it is still to come, how far past its time the train already is.
		/// </summary>
		private static double Lateness(List<TimetableStopData> stops, Dictionary<int, Visit> run, long nowMs)
		{
			if (run == null)
				return double.NaN;
			// The clock starts at the first stop that is not a pass; without a departure there,
			// nothing can be told.
			int first = stops.FindIndex(s => s != null && !s.Pass);
			if (first < 0)
				return double.NaN;
			Visit start;
			if (!run.TryGetValue(stops[first].StationIndex, out start) || start.Departed <= 0L)
				return double.NaN;
			long departed = start.Departed;
			double late = 0.0;
			int pending = -1;
			for (int i = first + 1; i < stops.Count; i++)
			{
				TimetableStopData stop = stops[i];
				if (stop == null)
					continue;
				Visit visit;
				run.TryGetValue(stop.StationIndex, out visit);
				// Arrival is preferred, then a pass that was not a jump, then departure.
				long reached = visit == null ? 0L
					: visit.Arrived > 0L ? visit.Arrived
					: visit.Passed > 0L && !visit.Jumped ? visit.Passed
					: visit.Departed > 0L ? visit.Departed
					: 0L;
				int offset = stop.ArriveOffsetSeconds >= 0 ? stop.ArriveOffsetSeconds : stop.DepartOffsetSeconds;
				// E.g. departing at 1,000,000 ms and arriving at 1,700,000 with an offset of 600
				// gives 700 − 600 = 100 s late, and a negative result means early. A stop without
				// an offset leaves late as it was, and any reached stop clears a pending one
				// before it.
				if (reached > 0L)
				{
					if (offset >= 0)
						late = (reached - departed) / 1000.0 - offset;
					pending = -1;
				}
				else if (visit == null || !visit.Jumped)
				{
					if (pending < 0 && offset >= 0)
						pending = i;
				}
			}
			// The earliest timed stop not reached after the last reached one; if now is past its
			// time, the train is at least that late, e.g. 900 s since departure against an offset
			// of 800 gives 100.
			if (pending >= 0)
			{
				TimetableStopData next = stops[pending];
				int offset = next.ArriveOffsetSeconds >= 0 ? next.ArriveOffsetSeconds : next.DepartOffsetSeconds;
				double overdue = (nowMs - departed) / 1000.0 - offset;
				if (overdue > late)
					late = overdue;
			}
			return late;
		}

		private sealed class Visit
		{
			internal long Arrived;
			internal long Departed;
			internal long Passed;
			internal bool Jumped;
		}
	}
}
