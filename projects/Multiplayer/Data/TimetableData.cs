/*
 * Turns a train's telemetry into a record of when it arrived at, departed from, passed or jumped
 * over each station of its run, then builds from that record a displayed timetable with scheduled
 * times, statuses, variances and a performance figure. TimetableRunWatch.Frame keeps the tracker
 * on the timetable's run through Note, finds the run with OperatingTimetable.RunBounds and feeds
 * each sample to TimetableRunTracker.Update. OperatingTimetable.Build later reads the tracker's
 * visits and calling station to lay out the rows. Visits recorded elsewhere are merged in through
 * Seed, keeping the earliest time of each fact. Scheduled times exist only once Anchor finds a
 * recorded departure or pass at a scheduled station, because offsets count from that start.
 * TrainTakeOver separately decides whether a player may take a train held by the AI, returning a
 * reason or null.
 */
using System;
using System.Collections.Generic;

namespace Multiplayer.Data
{
	/// <summary>
	/// Records when a train arrives at, departs from and passes the stations of its current run.
	/// </summary>
	public sealed class TimetableRunTracker
	{
		/// <summary>
		/// Margin handed to PassedAt when deciding that a station has been passed; Describe uses
		/// the same margin, so the tracker and the displayed status agree on where a station lies
		/// behind the train.
		/// </summary>
		public const double PassMargin = 5d;
		/// <summary>
		/// Absolute speed above which a train standing at a real or resumed call counts as
		/// departed; standing at the start without a recorded arrival departs by position instead.
		/// </summary>
		public const double DepartureSpeed = 1d;
		/// <summary>
		/// A change of front position larger than this between two samples is a jump, not movement.
		/// Example: from 1000 to 600 is 400, so it is a jump back, which discards the visits ahead.
		/// </summary>
		public const double JumpDistance = 300d;

		/// <summary>
		/// Raised with the station index, one of the strings KindOf reads and the sample time, each
		/// time a fact is recorded.
		/// </summary>
		public Action<int, string, long> Recorded;

		/// <summary>
		/// Keyed by station index; a missing key and a visit whose times are all zero both mean
		/// nothing recorded, since zero stands for no time throughout.
		/// </summary>
		private readonly Dictionary<int, StationVisit> visits = new Dictionary<int, StationVisit>();
		/// <summary>
		/// NaN until a sample brings a position; while it is NaN no pass or jump is detected.
		/// </summary>
		private double lastFront = double.NaN;
		/// <summary>
		/// Station the train is calling at, or -1; Update departs it as soon as the train stands
		/// anywhere else or nowhere.
		/// </summary>
		private int calling = -1;
		/// <summary>
		/// Station the run was resumed at; standing there counts as a call without recording a
		/// fresh arrival, until it is departed or a jump clears it.
		/// </summary>
		private int resumedAt = -1;

		/// <summary>
		/// Any other string, including null, maps to None.
		/// </summary>
		public static StationVisitKind KindOf(string recorded)
		{
			switch (recorded)
			{
				case "arrived": return StationVisitKind.Arrived;
				case "departed": return StationVisitKind.Departed;
				case "passed": return StationVisitKind.Passed;
				case "jumped": return StationVisitKind.Jumped;
				case "restarted": return StationVisitKind.Restarted;
				default: return StationVisitKind.None;
			}
		}

		/// <summary>
		/// Returns null rather than creating a visit, unlike Get.
		/// </summary>
		public StationVisit Visit(int stationIndex)
		{
			return visits.TryGetValue(stationIndex, out StationVisit visit) ? visit : null;
		}

		public int Calling { get { return calling; } }

		/// <summary>
		/// Clearing the position means the next Update cannot judge passes or jumps against an old
		/// one.
		/// </summary>
		public void Reset()
		{
			visits.Clear();
			lastFront = double.NaN;
			calling = -1;
			resumedAt = -1;
		}

		/// <summary>
		/// Only the visits go; the last position, calling station and resume point stay, so pass
		/// detection carries on across a change of run.
		/// </summary>
		public void Forget()
		{
			visits.Clear();
		}

		public void Resume(int stationIndex)
		{
			// Reset clears resumedAt, so the resume point must be set after it.
			Reset();
			resumedAt = stationIndex;
		}

		/// <summary>Merges visits recorded elsewhere, keeping the earliest recording of each fact.</summary>
		public void Seed(IEnumerable<TimetableVisitData> run)
		{
			if (run == null) return;
			foreach (TimetableVisitData seen in run)
			{
				if (seen == null || seen.StationIndex < 0) continue;
				// Entries with no positive time add nothing and do not create an empty visit.
				if (seen.ArrivedUnixMs <= 0L && seen.DepartedUnixMs <= 0L && seen.PassedUnixMs <= 0L) continue;
				StationVisit visit = Get(seen.StationIndex);
				visit.ArrivedUnixMs = Earlier(visit.ArrivedUnixMs, seen.ArrivedUnixMs);
				visit.DepartedUnixMs = Earlier(visit.DepartedUnixMs, seen.DepartedUnixMs);
				// An arrival or departure outranks a pass, so once either exists the pass and jump
				// flag are dropped, even if the incoming entry carries a pass.
				if (visit.ArrivedUnixMs != 0 || visit.DepartedUnixMs != 0)
				{
					visit.PassedUnixMs = 0;
					visit.Jumped = false;
				}
				else if (seen.PassedUnixMs > 0L)
				{
					// A pass is taken where none is held, where a real pass replaces a jumped one,
					// or where it is earlier with the same jumped flag; a jumped pass never
					// replaces a real one.
					if (visit.PassedUnixMs == 0 || (visit.Jumped && !seen.Jumped) || (visit.Jumped == seen.Jumped && seen.PassedUnixMs < visit.PassedUnixMs))
					{
						visit.PassedUnixMs = seen.PassedUnixMs;
						visit.Jumped = seen.Jumped;
					}
				}
			}
		}

		/// <summary>
		/// Keeps the earlier time, treating a non-positive incoming time and a zero held time as
		/// absent. Example: held 4000, incoming 5000 gives 4000; held 0, incoming 5000 gives 5000.
		/// </summary>
		private static long Earlier(long mine, long theirs)
		{
			if (theirs <= 0L) return mine;
			if (mine != 0L && theirs >= mine) return mine;
			return theirs;
		}

		/// <summary>Updates the tracker from one telemetry sample and the game's standing-stop state.</summary>
		public void Update(long nowUnixMs, double front, double speed, int arrivedAt, int standingAt, IList<TimetableStation> stations, int firstStation)
		{
			// Null stations act as an empty list, so the loops do nothing and no station can be
			// stood at.
			int count = stations != null ? stations.Count : 0;
			// Motion is judged only when both this and the previous sample have a position.
			bool known = !double.IsNaN(lastFront) && !double.IsNaN(front);
			if (known && lastFront - front > JumpDistance)
			{
				// A jump back discards the visits at or ahead of the new train position. Passes already recorded
				// before its front remain facts in the run.
				int firstAhead = -1;
				bool discarded = false;
				for (int index = 0; index < count; index++)
				{
					// Stations whose pass point is at or behind the new front keep their visits;
					// firstAhead becomes the first one beyond it.
					if (stations[index].PassedAt(PassMargin) <= front) continue;
					if (firstAhead < 0) firstAhead = index;
					if (visits.TryGetValue(index, out StationVisit removed))
					{
						visits.Remove(index);
						discarded |= removed.ArrivedUnixMs != 0 || removed.DepartedUnixMs != 0 || removed.PassedUnixMs != 0;
					}
				}
				// The train has left those stations; the standing checks below may set calling
				// again in this same sample.
				calling = -1;
				resumedAt = -1;
				// Restarted is reported at the first station ahead, and only when a discarded
				// visit held some time.
				if (discarded) Recorded?.Invoke(firstAhead, "restarted", nowUnixMs);
			}
			else if (known && front - lastFront > JumpDistance)
			{
				// Stations before firstStation are never marked, here or in the pass loop below.
				for (int index = Math.Max(0, firstStation); index < count; index++)
				{
					double station = stations[index].PassedAt(PassMargin);
					if (lastFront < station && front >= station)
					{
						StationVisit visit = Get(index);
						// Stations skipped by a jump forward are noted as jumped rather than passed.
						if (visit.ArrivedUnixMs == 0 && visit.DepartedUnixMs == 0 && visit.PassedUnixMs == 0)
						{
							visit.PassedUnixMs = nowUnixMs;
							visit.Jumped = true;
							Recorded?.Invoke(index, "jumped", nowUnixMs);
						}
					}
				}
				resumedAt = -1;
			}
			// An arrival outranks plain standing, and an index outside the stations counts as
			// neither.
			int memberStart = arrivedAt >= 0 && arrivedAt < count ? arrivedAt :
				standingAt >= 0 && standingAt < count ? standingAt : -1;
			// Leaving a call, for another station or for none, records the departure from the old
			// one first.
			if (calling >= 0 && calling != memberStart) Depart(calling, nowUnixMs);

			if (memberStart >= 0)
			{
				StationVisit visit = Get(memberStart);
				bool resumed = memberStart == resumedAt;
				// Plain standing never records an arrival, and a station already arrived at or
				// departed from, or the resume point, is not arrived at again. Arriving clears any
				// pass recorded there.
				if (memberStart == arrivedAt && visit.ArrivedUnixMs == 0 && visit.DepartedUnixMs == 0 && !resumed)
				{
					visit.ArrivedUnixMs = nowUnixMs;
					visit.PassedUnixMs = 0;
					visit.Jumped = false;
					Recorded?.Invoke(memberStart, "arrived", nowUnixMs);
				}
				// A station already departed from is not called at again, even while the train
				// still stands there.
				if (visit.DepartedUnixMs != 0)
				{
					calling = -1;
				}
				else
				{
					calling = memberStart;
					// From a real or resumed call, departure is by speed. Otherwise, as when
					// standing at the first station without an arrival, departure comes once the
					// front is beyond PassedAt(0).
					bool fromCall = visit.ArrivedUnixMs != 0 || resumed;
					bool drivenFromCall = fromCall && Math.Abs(speed) > DepartureSpeed;
					bool leftAreaOfPlatform = !fromCall &&
						!double.IsNaN(front) && front > stations[memberStart].PassedAt(0.0);
					if (drivenFromCall || leftAreaOfPlatform)
					{
						Depart(memberStart, nowUnixMs);
						calling = -1;
					}
				}
			}
			else calling = -1;

			// Ordinary movement: stations whose pass point the front crossed since the last sample
			// are passed, unless something is recorded there or the train calls there. Example:
			// last 480, front 520, pass point 500 gives a pass.
			if (known && Math.Abs(front - lastFront) <= JumpDistance)
			{
				for (int index = Math.Max(0, firstStation); index < count; index++)
				{
					double station = stations[index].PassedAt(PassMargin);
					if (lastFront < station && front >= station)
					{
						StationVisit visit = Get(index);
						if (visit.ArrivedUnixMs == 0 && visit.DepartedUnixMs == 0 && visit.PassedUnixMs == 0 && index != calling)
						{
							visit.PassedUnixMs = nowUnixMs;
							Recorded?.Invoke(index, "passed", nowUnixMs);
						}
					}
				}
			}
			// A sample without a position keeps the older one, so the next motion is judged from
			// the last known position.
			if (!double.IsNaN(front)) lastFront = front;
		}

		private void Depart(int stationIndex, long nowUnixMs)
		{
			// The resume point clears even when the departure was already recorded.
			if (stationIndex == resumedAt) resumedAt = -1;
			StationVisit visit = Get(stationIndex);
			// The first departure time is kept; later calls for the same station record nothing.
			if (visit.DepartedUnixMs != 0) return;
			visit.DepartedUnixMs = nowUnixMs;
			Recorded?.Invoke(stationIndex, "departed", nowUnixMs);
		}

		/// <summary>
		/// Creates and stores an empty visit on first use, so callers write straight into the
		/// stored object.
		/// </summary>
		private StationVisit Get(int stationIndex)
		{
			if (!visits.TryGetValue(stationIndex, out StationVisit visit))
			{
				visit = new StationVisit();
				visits[stationIndex] = visit;
			}
			return visit;
		}
	}

	/// <summary>One displayed line of the operating timetable.</summary>
	public sealed class TimetableRow
	{
		public int StationIndex;
		public string StationName;
		public bool Scheduled;
		public bool Pass;
		public long ScheduledArrivalUnixMs;
		public long ScheduledDepartureUnixMs;
		/// <summary>
		/// -1 means no offset; scheduled and actual times use 0 for none.
		/// </summary>
		public int ArriveOffsetSeconds = -1;
		public int DepartOffsetSeconds = -1;
		public TimetableRowStatus Status;
		public long ActualArrivalUnixMs;
		public long ActualDepartureUnixMs;
		public long ActualPassUnixMs;
		/// <summary>
		/// Time Performance orders rows by: the pass, arrival or, failing both, departure time set
		/// in Describe.
		/// </summary>
		public long ActualUnixMs;
		/// <summary>
		/// Seconds late, or early when negative, against the schedule; null when either side is
		/// missing.
		/// </summary>
		public double? VarianceSeconds;
		public TimetableBand Band;
		public double? DepartureVarianceSeconds;
		public TimetableBand DepartureBand;
		public bool Calling;
		/// <summary>
		/// Set once the train has passed or left this row.
		/// </summary>
		public bool Behind;
		public bool FirstOfRun;
		public bool LastOfRun;
	}

	public sealed class OperatingTimetableModel
	{
		public bool HasTimetable;
		public long StartedUnixMs;
		public readonly List<TimetableRow> Rows = new List<TimetableRow>();
		public TimetableRow Previous;
		public TimetableRow Current;
		public TimetableRow Next;
		public string StartingStation = string.Empty;
		public string EndingStation = string.Empty;
		public bool RunCompleted;
		/// <summary>
		/// Stays NaN unless there is a next stop and a known front.
		/// </summary>
		public double NextStopDistance = double.NaN;
		public int OnTimeSeconds = TimetableVariance.DefaultOnTimeSeconds;
		public int OffTimeSeconds = TimetableVariance.DefaultOffTimeSeconds;
		public double? PerformanceSeconds;
		public TimetableBand PerformanceBand;

		/// <summary>
		/// Focus falls back from Current to Next to Previous, then to the first row; a row not
		/// found in Rows also gives 0.
		/// </summary>
		public int FocusIndex
		{
			get
			{
				TimetableRow row = Current ?? Next ?? Previous;
				return row != null ? Math.Max(0, Rows.IndexOf(row)) : 0;
			}
		}
	}

	public static class OperatingTimetable
	{
		/// <summary>
		/// A stop resolves by its own index when that is in range and its name is blank or matches,
		/// else by name only when exactly one station has that name. Where two stops resolve to one
		/// station, the earlier wins. Example: a stop named Ash, with two stations called Ash, is
		/// left out.
		/// </summary>
		public static Dictionary<int, TimetableStopData> Match(IList<TimetableStopData> stops, IList<string> stationNames)
		{
			Dictionary<int, TimetableStopData> result = new Dictionary<int, TimetableStopData>();
			if (stops == null || stationNames == null) return result;
			foreach (TimetableStopData stop in stops)
			{
				if (stop == null) continue;
				int found = -1;
				if (stop.StationIndex >= 0 && stop.StationIndex < stationNames.Count &&
					(string.IsNullOrEmpty(stop.StationName) || SameName(stop.StationName, stationNames[stop.StationIndex])))
				{
					found = stop.StationIndex;
				}
				else if (!string.IsNullOrEmpty(stop.StationName))
				{
					for (int index = 0; index < stationNames.Count; index++)
					{
						if (!SameName(stop.StationName, stationNames[index])) continue;
						if (found >= 0) { found = -1; break; }
						found = index;
					}
				}
				if (found >= 0 && !result.ContainsKey(found)) result[found] = stop;
			}
			return result;
		}

		/// <summary>
		/// The run being timed. With a timetable it spans the stations the timetable names; without one it runs
		/// from the route's first station to the last station at which the route calls. False where the route
		/// has no stations.
		/// </summary>
		public static bool RunBounds(TrainTimetableData timetable, IList<TimetableStation> stations, int routeFirstStation, out int first, out int last)
		{
			first = -1;
			last = -1;
			if (stations == null || stations.Count == 0) return false;
			Dictionary<int, TimetableStopData> matched = Match(timetable != null ? timetable.Stops : null, Names(stations));
			if (matched.Count > 0)
			{
				// Every matched key is below int.MaxValue, so first ends at the smallest matched
				// index.
				first = int.MaxValue;
				foreach (int stationIndex in matched.Keys)
				{
					if (stationIndex < first) first = stationIndex;
					if (stationIndex > last) last = stationIndex;
				}
				return true;
			}
			// Without a matched stop the run starts at the route's first station clamped into
			// range; last stays at first when no later station calls and is not a dummy.
			first = Math.Max(0, Math.Min(routeFirstStation, stations.Count - 1));
			last = first;
			for (int index = first; index < stations.Count; index++)
			{
				if (stations[index].Calls && !stations[index].Dummy) last = index;
			}
			return true;
		}

		public static OperatingTimetableModel Build(TrainTimetableData timetable, IList<TimetableStation> stations, TimetableRunTracker tracker, long nowUnixMs, double front, bool holding, int routeFirstStation)
		{
			OperatingTimetableModel model = new OperatingTimetableModel();
			int onTime = timetable != null ? timetable.OnTimeSeconds : TimetableVariance.DefaultOnTimeSeconds;
			int offTime = timetable != null ? timetable.OffTimeSeconds : TimetableVariance.DefaultOffTimeSeconds;
			// The thresholds are filled even when the model ends up with no rows.
			TimetableVariance.Normalise(ref onTime, ref offTime);
			model.OnTimeSeconds = onTime;
			model.OffTimeSeconds = offTime;
			// Without a tracker or stations the model carries only the thresholds.
			if (tracker == null || !RunBounds(timetable, stations, routeFirstStation, out int first, out int last)) return model;
			Dictionary<int, TimetableStopData> matched = Match(timetable != null ? timetable.Stops : null, Names(stations));
			model.HasTimetable = matched.Count > 0;
			for (int index = first; index <= last; index++)
			{
				matched.TryGetValue(index, out TimetableStopData data);
				// Dummy stations appear only when the timetable names them.
				if (data == null && stations[index].Dummy) continue;
				model.Rows.Add(new TimetableRow
				{
					StationIndex = index,
					StationName = stations[index].Name ?? string.Empty,
					Scheduled = data != null,
					Pass = data != null ? data.Pass : !stations[index].Calls,
					ArriveOffsetSeconds = data != null && data.ArriveOffsetSeconds >= 0 ? data.ArriveOffsetSeconds : -1,
					DepartOffsetSeconds = data != null && data.DepartOffsetSeconds >= 0 ? data.DepartOffsetSeconds : -1,
				});
			}
			if (model.Rows.Count == 0) return model;
			model.Rows[0].FirstOfRun = true;
			model.Rows[model.Rows.Count - 1].LastOfRun = true;
			model.StartingStation = model.Rows[0].StationName;
			model.EndingStation = model.Rows[model.Rows.Count - 1].StationName;

			// Without a timetable runStart stays 0, and the loop below gives no row a scheduled
			// time.
			long runStart = model.HasTimetable ? Anchor(model.Rows, tracker) : 0L;
			model.StartedUnixMs = runStart;
			foreach (TimetableRow row in model.Rows)
			{
				if (runStart == 0L) break;
				// Example: runStart 1,000,000 with an arrival offset of 120 s gives 1,120,000.
				if (row.ArriveOffsetSeconds >= 0) row.ScheduledArrivalUnixMs = runStart + row.ArriveOffsetSeconds * 1000L;
				if (row.DepartOffsetSeconds >= 0) row.ScheduledDepartureUnixMs = runStart + row.DepartOffsetSeconds * 1000L;
			}
			foreach (TimetableRow row in model.Rows)
			{
				// Describe needs the scheduled times and the first and last flags, so it runs only
				// after the loops above.
				Describe(row, tracker, stations[row.StationIndex], nowUnixMs, front, holding, model.HasTimetable);
				if (row.VarianceSeconds.HasValue) row.Band = TimetableVariance.Band(row.VarianceSeconds.Value, onTime, offTime);
				if (row.DepartureVarianceSeconds.HasValue) row.DepartureBand = TimetableVariance.Band(row.DepartureVarianceSeconds.Value, onTime, offTime);
				if (row.Status == TimetableRowStatus.RunCompleted) model.RunCompleted = true;
			}

			// recentBehind ends at the first calling row or, with none, at the last row behind the
			// train.
			int recentBehind = -1;
			for (int index = 0; index < model.Rows.Count; index++)
			{
				TimetableRow row = model.Rows[index];
				if (row.Calling)
				{
					model.Current = row;
					recentBehind = index;
					break;
				}
				if (row.Behind) recentBehind = index;
			}
			// Previous is the latest row behind at or before that point, other than Current; a
			// recentBehind of -1 skips the loop.
			for (int index = Math.Min(recentBehind, model.Rows.Count - 1); index >= 0; index--)
			{
				if (!model.Rows[index].Behind || model.Rows[index] == model.Current) continue;
				model.Previous = model.Rows[index];
				break;
			}
			// Next is the first later stop still ahead: not a pass, not behind, not calling, and
			// its stop position plus forward tolerance not behind the front. Only an Upcoming or
			// NotScheduled status turns into NextStop.
			for (int index = recentBehind + 1; index < model.Rows.Count; index++)
			{
				TimetableRow row = model.Rows[index];
				if (row.Pass || row.Behind || row.Calling) continue;
				TimetableStation station = stations[row.StationIndex];
				if (!double.IsNaN(front) && station.StopPosition + Math.Max(0.0, station.ForwardTolerance) < front) continue;
				model.Next = row;
				if (row.Status == TimetableRowStatus.Upcoming || row.Status == TimetableRowStatus.NotScheduled) row.Status = TimetableRowStatus.NextStop;
				if (!double.IsNaN(front)) model.NextStopDistance = Math.Max(0.0, station.StopPosition - front);
				break;
			}

			model.PerformanceSeconds = Performance(model, nowUnixMs);
			if (model.PerformanceSeconds.HasValue) model.PerformanceBand = TimetableVariance.Band(model.PerformanceSeconds.Value, onTime, offTime);
			return model;
		}

		/// <summary>The start of the run, taken from the first scheduled station at which a usable time was recorded.</summary>
		private static long Anchor(List<TimetableRow> rows, TimetableRunTracker tracker)
		{
			foreach (TimetableRow row in rows)
			{
				if (!row.Scheduled) continue;
				StationVisit visit = tracker.Visit(row.StationIndex);
				if (visit == null) continue;
				// Only a departure or a real pass anchors; a lone arrival or a jumped pass is
				// skipped. Offsets fall back from departure to arrival, or the reverse for a pass,
				// then to 0 at the first row. Example: departed at 1,000,600,000 with offset 300 s
				// gives 1,000,300,000.
				int fallback = row.FirstOfRun ? 0 : -1;
				if (visit.DepartedUnixMs != 0)
				{
					int offset = row.DepartOffsetSeconds >= 0 ? row.DepartOffsetSeconds :
						row.ArriveOffsetSeconds >= 0 ? row.ArriveOffsetSeconds : fallback;
					if (offset >= 0) return visit.DepartedUnixMs - offset * 1000L;
				}
				else if (visit.PassedUnixMs != 0 && !visit.Jumped)
				{
					int offset = row.ArriveOffsetSeconds >= 0 ? row.ArriveOffsetSeconds :
						row.DepartOffsetSeconds >= 0 ? row.DepartOffsetSeconds : fallback;
					if (offset >= 0) return visit.PassedUnixMs - offset * 1000L;
				}
			}
			return 0L;
		}

		private static void Describe(TimetableRow row, TimetableRunTracker tracker, TimetableStation station, long nowUnixMs, double front, bool holding, bool hasTimetable)
		{
			StationVisit visit = tracker.Visit(row.StationIndex);
			if (visit != null)
			{
				row.ActualArrivalUnixMs = visit.ArrivedUnixMs;
				row.ActualDepartureUnixMs = visit.DepartedUnixMs;
				// A station skipped by a jump has no actual passing time.
				if (!visit.Jumped) row.ActualPassUnixMs = visit.PassedUnixMs;
			}
			// An arrival at the first row does not count, so the origin is judged by its
			// departure.
			bool recordedArrival = row.ActualArrivalUnixMs != 0 && !row.FirstOfRun;
			// A recorded pass, jumped ones included, settles the row; a jumped pass leaves no
			// actual time and so no variance.
			if (visit != null && visit.PassedUnixMs != 0)
			{
				// A scheduled stop passed without calling is Bypassed.
				row.Status = row.Scheduled && !row.Pass ? TimetableRowStatus.Bypassed : TimetableRowStatus.Passed;
				row.Behind = true;
				row.ActualUnixMs = row.ActualPassUnixMs;
				long planned = row.ScheduledArrivalUnixMs != 0 ? row.ScheduledArrivalUnixMs : row.ScheduledDepartureUnixMs;
				if (planned != 0 && row.ActualPassUnixMs != 0)
					row.VarianceSeconds = (row.ActualPassUnixMs - planned) / 1000.0;
				return;
			}

			if (row.ScheduledDepartureUnixMs != 0 && row.ActualDepartureUnixMs != 0)
				row.DepartureVarianceSeconds = (row.ActualDepartureUnixMs - row.ScheduledDepartureUnixMs) / 1000.0;

			// Arrival variance comes first, falling back to departure variance where no arrival is
			// scheduled.
			if (recordedArrival)
			{
				row.ActualUnixMs = row.ActualArrivalUnixMs;
				if (row.ScheduledArrivalUnixMs != 0)
					row.VarianceSeconds = (row.ActualArrivalUnixMs - row.ScheduledArrivalUnixMs) / 1000.0;
				else if (row.DepartureVarianceSeconds.HasValue)
					row.VarianceSeconds = row.DepartureVarianceSeconds;
			}
			else if (row.ActualDepartureUnixMs != 0)
			{
				row.ActualUnixMs = row.ActualDepartureUnixMs;
				row.VarianceSeconds = row.DepartureVarianceSeconds;
			}

			// Arriving at the last row completes the run, whether or not the train has left it
			// since.
			if (row.LastOfRun && recordedArrival)
			{
				row.Status = TimetableRowStatus.RunCompleted;
				row.Calling = tracker.Calling == row.StationIndex;
				row.Behind = row.ActualDepartureUnixMs != 0;
				return;
			}
			if (row.ActualDepartureUnixMs != 0)
			{
				row.Status = TimetableRowStatus.Departed;
				row.Behind = true;
				return;
			}
			if (tracker.Calling == row.StationIndex)
			{
				row.Calling = true;
				// HeldForSchedule applies while the scheduled departure still lies ahead of now.
				if (holding) row.Status = TimetableRowStatus.Holding;
				else if (row.ScheduledDepartureUnixMs != 0 && nowUnixMs < row.ScheduledDepartureUnixMs) row.Status = TimetableRowStatus.HeldForSchedule;
				else row.Status = TimetableRowStatus.CurrentStop;
				return;
			}
			// Nothing recorded, but the front is beyond the pass point: treated as a pass with no
			// time.
			if (!double.IsNaN(front) && station.PassedAt(TimetableRunTracker.PassMargin) < front)
			{
				row.Status = row.Scheduled && !row.Pass ? TimetableRowStatus.Bypassed : TimetableRowStatus.Passed;
				row.Behind = true;
				return;
			}
			row.Status = hasTimetable && !row.Scheduled ? TimetableRowStatus.NotScheduled : TimetableRowStatus.Upcoming;
		}

		private static double? Performance(OperatingTimetableModel model, long nowUnixMs)
		{
			// Without an anchor there is no schedule to measure against.
			if (model.StartedUnixMs == 0) return null;
			double? latest = null;
			long latestUnix = 0L;
			// Takes the variance with the latest actual time; on equal times later rows win, and a
			// row's departure wins over its arrival.
			foreach (TimetableRow row in model.Rows)
			{
				if (row.VarianceSeconds.HasValue && row.ActualUnixMs >= latestUnix)
				{
					latest = row.VarianceSeconds;
					latestUnix = row.ActualUnixMs;
				}
				if (row.DepartureVarianceSeconds.HasValue && row.ActualDepartureUnixMs >= latestUnix)
				{
					latest = row.DepartureVarianceSeconds;
					latestUnix = row.ActualDepartureUnixMs;
				}
			}
			double result = latest ?? 0.0;
			if (model.RunCompleted) return result;
			// While calling, lateness grows with time past the scheduled departure. Example:
			// latest variance 30 s and now 90 s past scheduled departure gives 90.
			if (model.Current != null)
			{
				if (model.Current.ScheduledDepartureUnixMs != 0)
					result = Math.Max(result, (nowUnixMs - model.Current.ScheduledDepartureUnixMs) / 1000.0);
				return result;
			}
			// Otherwise the first row ahead of Previous with a due time raises the figure once now
			// is past it; a due time still ahead lowers nothing, because Max keeps the larger.
			int start = model.Previous != null ? model.Rows.IndexOf(model.Previous) + 1 : 0;
			for (int index = start; index < model.Rows.Count; index++)
			{
				TimetableRow row = model.Rows[index];
				if (row.Behind) continue;
				long due = row.ScheduledArrivalUnixMs != 0 ? row.ScheduledArrivalUnixMs : row.ScheduledDepartureUnixMs;
				if (due == 0) continue;
				result = Math.Max(result, (nowUnixMs - due) / 1000.0);
				break;
			}
			return result;
		}

		public static string DriverMessage(TrainTimetableData previous, TrainTimetableData timetable, string key)
		{
			// Null when there was and is no timetable, or when nothing compared by Signature
			// changed.
			if (timetable == null || timetable.IsEmpty)
				return previous != null ? "Your timetable has been cleared." : null;
			if (previous != null && Signature(previous) == Signature(timetable)) return null;
			// The same name counts as an update and any other name as a new timetable; key is the
			// text of the key to press.
			bool updated = previous != null && previous.Name == timetable.Name;
			return (updated ? "Your timetable “" + timetable.Name + "” has been updated." : "A dispatcher has given you the timetable “" + timetable.Name + "”.") + " Press " + key + " to see it.";
		}

		public static string Signature(TrainTimetableData timetable)
		{
			if (timetable == null) return string.Empty;
			// Fields are joined with ASCII control characters as separators, with passes and stops
			// each marked by their own. Visits, RunKey and the thresholds are not included, so
			// changes to them alone give no driver message. Null lists are treated as empty and
			// null entries skipped.
			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			sb.Append(timetable.Name).Append('\x1f').Append(timetable.RunId).Append('\x1f').Append(timetable.CallSign)
				.Append('\x1f').Append(timetable.JobAssignment).Append('\x1f').Append((int)timetable.ServiceStatus);
			foreach (TimetablePass pass in timetable.Passes ?? new List<TimetablePass>())
			{
				if (pass == null) continue;
				sb.Append('\x1e').Append(pass.StationIndex).Append('\x1f').Append(pass.StationName);
			}
			foreach (TimetableStopData stop in timetable.Stops ?? new List<TimetableStopData>())
			{
				if (stop == null) continue;
				sb.Append('\x1d').Append(stop.StationIndex).Append('\x1f').Append(stop.StationName)
					.Append('\x1f').Append(stop.Pass).Append('\x1f').Append(stop.ArriveOffsetSeconds)
					.Append('\x1f').Append(stop.DepartOffsetSeconds);
			}
			return sb.ToString();
		}

		private static List<string> Names(IList<TimetableStation> stations)
		{
			// Null names become empty strings, keeping indices aligned with stations.
			List<string> names = new List<string>(stations != null ? stations.Count : 0);
			if (stations == null) return names;
			foreach (TimetableStation station in stations) names.Add(station.Name ?? string.Empty);
			return names;
		}

		private static bool SameName(string a, string b)
		{
			return string.Equals((a ?? string.Empty).Trim(), (b ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase);
		}
	}

	/// <summary>The server's wall clock.</summary>
	public class ServerClockData
	{
		public long UnixMs;
		public int UtcOffsetMinutes;
	}

	/// <summary>
	/// Client-side tracker for an attached train. It follows the run named by the train's timetable and clears the
	/// recorded visits when that run changes.
	/// </summary>
	public sealed class TimetableRunWatch
	{
		public readonly TimetableRunTracker Tracker = new TimetableRunTracker();
		private string runKey = string.Empty;
		/// <summary>
		/// Last timetable object handled; Note compares by reference, so only a new object is
		/// reseeded.
		/// </summary>
		private TrainTimetableData taken;

		public string RunKey { get { return runKey; } }

		public void Reset()
		{
			Tracker.Reset();
			taken = null;
			runKey = string.Empty;
		}

		/// <summary>
		/// Resumes a run this train is already timing, on rejoining the game mid-way through it.
		/// </summary>
		/// <param name="stationIndex">The station the train stands at</param>
		/// <param name="run">The run being timed, with the visits already recorded for it</param>
		/// <param name="current">The timetable this train was loaded with, or <see langword="null" /></param>
		public void Resume(int stationIndex, TrainTimetableData run, TrainTimetableData current)
		{
			Tracker.Resume(stationIndex);
			// Seeding must follow Tracker.Resume, because Resume clears the visits.
			runKey = run != null && run.RunKey != null ? run.RunKey : string.Empty;
			Tracker.Seed(run != null ? run.Visits : null);
			// Holding current as taken stops the next Note from handling that same object again.
			taken = current;
		}

		public void Note(TrainTimetableData timetable)
		{
			if (ReferenceEquals(timetable, taken)) return;
			taken = timetable;
			string key = timetable != null && timetable.RunKey != null ? timetable.RunKey : string.Empty;
			// A timetable without a run key is remembered as taken but neither clears nor seeds
			// visits.
			if (key.Length == 0) return;
			// A different run key clears the visits but keeps position and calling state; the
			// first key taken clears nothing.
			if (runKey.Length > 0 && !string.Equals(key, runKey, StringComparison.Ordinal)) Tracker.Forget();
			runKey = key;
			Tracker.Seed(timetable.Visits);
		}

		public void Frame(TrainTimetableData timetable, IList<TimetableStation> stations, int routeFirstStation, long nowUnixMs, double front, double speed, int station, bool arrived)
		{
			Note(timetable);
			if (!OperatingTimetable.RunBounds(timetable, stations, routeFirstStation, out int first, out int last)) return;
			int arrivedAt = arrived && station >= 0 ? station : -1;
			// Standing counts only at the run's first station, when no arrival is reported, so a
			// departure from the origin can be recorded by position.
			int standingAt = arrivedAt < 0 && station == first ? first : -1;
			Tracker.Update(nowUnixMs, front, speed, arrivedAt, standingAt, stations, first);
		}
	}

	/// <summary>
	/// Decisions on whether a player may take a held train off the AI.
	/// </summary>
	public static class TrainTakeOver
	{
		/// <summary>Whether the player has already finished loading into the game.</summary>
		public static bool InGame(OperatorLifecycleState state)
		{
			return state == OperatorLifecycleState.Initialized;
		}

		/// <summary>
		/// Why a player cannot have a train that a player on the Queue has named, or null to allow it.
		/// </summary>
		public static string Refuse(HeldTrain train, OperatorData player, OperatorLifecycleState state, AiOrdersData alreadyWaitingFor)
		{
			// Checks run in this order, so the first failing one supplies the message.
			if (train == null || train.State != HeldTrainState.Kept) return "That train is not being driven by the AI.";
			if (player == null) return "That player is not connected.";
			string who = Name(player.UserName);
			if (InGame(state)) return who + " is already in the game. A player can only take over a train as they load from the Queue.";
			// A player already waiting for this same train is not refused.
			if (alreadyWaitingFor != null && alreadyWaitingFor.TrainId != train.ClientData?.ID) return who + " is already waiting to take over another train.";
			// Folders compare after trimming, turning slashes into backslashes and dropping
			// trailing ones, ignoring case.
			if (!SameTrain(train.OperatorData != null ? train.OperatorData.TrainFolder : null, player.TrainFolder)) return who + " has chosen a different train (" + Folder(player.TrainFolder) + ") from this one (" + Folder(train.OperatorData != null ? train.OperatorData.TrainFolder : null) + ").";
			return null;
		}

		/// <summary>
		/// As <see cref="Refuse" />, except that a player the orders already name as the train's returning player
		/// or claim candidate is not held to having chosen the same train folder.
		/// </summary>
		public static string RefuseChoice(HeldTrain train, OperatorData player, OperatorLifecycleState state, AiOrdersData alreadyWaitingFor, AiOrdersData orders, int playerId)
		{
			// A negative playerId never counts as named.
			bool named = orders != null && playerId >= 0 && (orders.ReturningPlayerId == playerId || orders.ClaimCandidateId == playerId);
			if (!named) return Refuse(train, player, state, alreadyWaitingFor);
			// The same checks as Refuse apart from the folder test.
			if (train == null || train.State != HeldTrainState.Kept) return "That train is not being driven by the AI.";
			if (player == null) return "That player is not connected.";
			string who = Name(player.UserName);
			if (InGame(state)) return who + " is already in the game. A player can only take over a train as they load from the Queue.";
			if (alreadyWaitingFor != null && alreadyWaitingFor.TrainId != train.ClientData?.ID) return who + " is already waiting to take over another train.";
			return null;
		}

		/// <summary>
		/// Why an offer may not be taken at this moment, or null to allow it.
		/// </summary>
		public static string OfferWithdrawn(AiOrdersData orders, HandBackData offer, int playerId, bool waitNamed)
		{
			// Missing orders or offer allow the take.
			if (orders == null || offer == null) return null;
			if (orders.ReturningPlayerId != playerId) return "the train has been given to another player";
			if (!orders.ReturnToPlayer && !orders.ForceControl)
			{
				// A lapse is reported only when its time is set and not older than the orders'
				// last update.
				return orders.HandBackLapsedUnixMs > 0 && orders.HandBackLapsedUnixMs >= orders.UpdatedUnixMs
					? "it waited for you as long as it could, and the AI has carried on with it"
					: "a dispatcher has called the hand-over off";
			}
			// While waiting, the wait must match the offer; once not waiting, the offer is
			// withdrawn only if the caller reports that it had been waiting where named.
			if (orders.AwaitingHandBack ? !SameWait(orders, offer) : waitNamed)
				return "the train is no longer waiting where it was offered to you, and will be offered again where it next stands secured";
			return null;
		}

		/// <summary>
		/// Whether the train is already waiting where the offer names it.
		/// </summary>
		public static bool WaitNamed(AiOrdersData orders, HandBackData offer)
		{
			return orders != null && offer != null && orders.AwaitingHandBack && SameWait(orders, offer);
		}

		private static bool SameWait(AiOrdersData orders, HandBackData offer)
		{
			// An offer with no station index and a finite position matches a position wait within
			// 2.0; otherwise it matches a station wait with the same index.
			return offer.StationIndex < 0 && !double.IsNaN(offer.TrackPosition) && !double.IsInfinity(offer.TrackPosition)
				? orders.HandBackAtPosition && Math.Abs(orders.HandBackPosition - offer.TrackPosition) <= 2.0
				: !orders.HandBackAtPosition && orders.HandBackStationIndex == offer.StationIndex;
		}

		/// <summary>
		/// Whether this player is the one who drove the train before the AI took it.
		/// </summary>
		public static bool IsOriginalPlayer(HeldTrain train, OperatorData player)
		{
			// A blank user name never matches.
			return train != null && train.OperatorData != null && player != null
				&& !string.IsNullOrWhiteSpace(player.UserName)
				&& string.Equals(train.OperatorData.UserName, player.UserName, StringComparison.OrdinalIgnoreCase);
		}

		public static bool SameTrain(string a, string b)
		{
			return string.Equals(Normalise(a), Normalise(b), StringComparison.OrdinalIgnoreCase);
		}

		private static string Normalise(string folder)
		{
			// Example: " Trains/Class 1/ " becomes "Trains\Class 1".
			return (folder ?? string.Empty).Trim().Replace('/', '\\').TrimEnd('\\');
		}

		private static string Folder(string folder)
		{
			string normal = Normalise(folder);
			int slash = normal.LastIndexOf('\\');
			// The last segment of the folder, or "none" when that is empty.
			string name = slash < 0 ? normal : normal.Substring(slash + 1);
			return name.Length > 0 ? name : "none";
		}

		private static string Name(string userName)
		{
			// A blank name is replaced by a generic phrase; any other is quoted.
			return string.IsNullOrWhiteSpace(userName) ? "That player" : "“" + userName + "”";
		}
	}
}
