using System;
using System.Collections.Generic;
using System.Globalization;

namespace Multiplayer.Data
{
	/// <summary>
	/// The pure rules of a server-driven AI's recovery: how the verdict on a reset is judged and explained,
	/// and what both look like in words.
	/// </summary>
	public static class AiRecovery
	{
		/// <summary>How long the logic gets to do something observable before the attempt is judged a failure, if it never spoke.</summary>
		public const double GivesUpSeconds = 10.0;
		/// <summary>
		/// The patience once the train has been bodily put back: a restart destroys the logic and builds it
		/// again, and the routine filling that new logic with the train's state may still be arriving a beat
		/// or two after it. Judging before it has landed calls a train that just needs a moment a failure.
		/// </summary>
		public const double StartingGivesUpSeconds = 30.0;
		/// <summary>How long, in route seconds, the logic is given to settle before the train is judged.</summary>
		public const double SettleSeconds = 3.0;
		public const long AnswerWithinMs = 15000;
		/// <summary>The longest detail kept before it is clipped.</summary>
		public const int MaximumDetailLength = 240;

		/// <summary>
		/// The words for the mode as asked, the reason a stopped AI gave, and the outcome as it stands.
		/// </summary>
		public static string InWords(AiRecoveryMode mode)
		{
			switch (mode)
			{
				case AiRecoveryMode.RestartLogic: return "Restart AI Logic";
				case AiRecoveryMode.ResumeNormal: return "Resume Normal Operation";
				case AiRecoveryMode.ForceRecovery: return "Force Recovery";
				default: return "AI recovery (" + ((byte)mode).ToString(CultureInfo.InvariantCulture) + ")";
			}
		}

		public static string InWords(AiRecoveryBlock block)
		{
			switch (block)
			{
				case AiRecoveryBlock.None: return string.Empty;
				case AiRecoveryBlock.RedSignal: return "Red Signal";
				case AiRecoveryBlock.RouteBlocked: return "Route Blocked";
				case AiRecoveryBlock.DoorsNotSecured: return "Doors Not Secured";
				case AiRecoveryBlock.HoldInstruction: return "Hold Instruction";
				case AiRecoveryBlock.NoValidPath: return "No Valid Path";
				case AiRecoveryBlock.AiError: return "AI Error";
				default: return "reason " + ((byte)block).ToString(CultureInfo.InvariantCulture);
			}
		}

		public static string InWords(AiRecoveryOutcome outcome)
		{
			switch (outcome)
			{
				case AiRecoveryOutcome.Recovering: return "Recovering";
				case AiRecoveryOutcome.Resumed: return "Resumed";
				case AiRecoveryOutcome.Unable: return "Unable to proceed";
				case AiRecoveryOutcome.Failed: return "Failed";
				default: return "None";
			}
		}

		/// <summary>
		/// Whether a requested mode is one that can be carried out: null if it is, otherwise the refusal.
		/// </summary>
		public static string RefuseMode(AiRecoveryMode mode)
		{
			return mode == AiRecoveryMode.RestartLogic || mode == AiRecoveryMode.ResumeNormal || mode == AiRecoveryMode.ForceRecovery ? null : "Choose how to recover the AI: Restart AI Logic, Resume Normal Operation or Force Recovery.";
		}

		/// <summary>
		/// Whether the mode finishes a station stop as well as getting the AI going again.
		/// </summary>
		public static bool CompletesTheStop(AiRecoveryMode mode)
		{
			return mode == AiRecoveryMode.ResumeNormal || mode == AiRecoveryMode.ForceRecovery;
		}

		public static bool Watched(AiRecoveryOutcome outcome)
		{
			return outcome == AiRecoveryOutcome.Recovering || outcome == AiRecoveryOutcome.Unable || outcome == AiRecoveryOutcome.Failed;
		}

		/// <summary>
		/// Judges what the AI is doing, from facts gathered about the train at the moment the check comes
		/// due. Pure: it neither reads the server's state nor remembers anything between checks.
		/// </summary>
		public static AiRecoveryVerdict Judge(AiRecoveryFacts facts)
		{
			if (facts.Derailed)
			{
				return AiRecoveryVerdict.Of(AiRecoveryOutcome.Failed, AiRecoveryBlock.AiError, "The train has derailed: an AI reset cannot move it.");
			}

			if (facts.AiFault != null)
			{
				return AiRecoveryVerdict.Of(AiRecoveryOutcome.Failed, AiRecoveryBlock.AiError, facts.AiFault);
			}

			if (facts.HoldReason != null)
			{
				return AiRecoveryVerdict.Of(AiRecoveryOutcome.Unable, AiRecoveryBlock.HoldInstruction, facts.HoldReason);
			}

			if (facts.DoorsInterlocked)
			{
				return AiRecoveryVerdict.Of(AiRecoveryOutcome.Unable, AiRecoveryBlock.DoorsNotSecured, "The train's door interlock will not let its doors be secured.");
			}

			if (facts.AtRedSignal)
			{
				if (!facts.BlockOccupied)
				{
					return AiRecoveryVerdict.Of(AiRecoveryOutcome.Unable, AiRecoveryBlock.RedSignal, "Standing at a signal showing stop: the AI is running again and stays there until the signal clears.");
				}

				return AiRecoveryVerdict.Of(AiRecoveryOutcome.Unable, AiRecoveryBlock.RouteBlocked, "Standing at a signal showing stop, with a train in the block beyond: it goes once the block clears and the signal with it.");
			}

			if (facts.NoPathReason != null)
			{
				return AiRecoveryVerdict.Of(AiRecoveryOutcome.Unable, AiRecoveryBlock.NoValidPath, facts.NoPathReason);
			}

			if (facts.Moving)
			{
				return AiRecoveryVerdict.Of(AiRecoveryOutcome.Resumed, AiRecoveryBlock.None, "Running again.");
			}

			if (!(facts.Seconds >= SettleSeconds))
			{
				return Undecided;
			}

			// A train standing out a planned station stop is not failed for standing still: it leaves at its
			// departure time.
			if (facts.DwellAhead)
			{
				return AiRecoveryVerdict.Of(AiRecoveryOutcome.Resumed, AiRecoveryBlock.None, "Standing out its station stop; it leaves at its departure time.");
			}

			if (facts.Seconds < GivesUpSeconds)
			{
				return Undecided;
			}

			// A train whose logic is still starting up is given longer before it is judged.
			if (facts.Starting && facts.Seconds < StartingGivesUpSeconds)
			{
				return Undecided;
			}

			string how = " " + Math.Round(facts.Seconds).ToString("0", CultureInfo.InvariantCulture) + " s after the reset";

			if (facts.DoorsOpen)
			{
				return AiRecoveryVerdict.Of(AiRecoveryOutcome.Unable, AiRecoveryBlock.DoorsNotSecured, "Its doors are still open" + how + ", and nothing is shutting them." + (facts.Mode == AiRecoveryMode.RestartLogic ? " Resume Normal Operation finishes the station stop, or Close Doors Now shuts them." : " Close Doors Now shuts them."));
			}

			return AiRecoveryVerdict.Of(AiRecoveryOutcome.Failed, AiRecoveryBlock.AiError, "Still standing" + how + " with nothing to explain it." + (facts.Mode == AiRecoveryMode.ForceRecovery ? " An AI reset cannot get it going: check the train." : " Try Force Recovery."));
		}

		/// <summary>
		/// The verdict 'not yet': the logic has not had its short moment. Recovering and a blank reason are
		/// what would have been reported anyway, so an entry read before the judgement arrives is not misleading.
		/// </summary>
		public static AiRecoveryVerdict Undecided
		{
			get { return AiRecoveryVerdict.Of(AiRecoveryOutcome.Recovering, AiRecoveryBlock.None, string.Empty); }
		}

		/// <summary>
		/// The words put in front of a train's status while a reset is under way or has come to an outcome.
		/// </summary>
		public static string StatusPrefix(AiRecoveryOutcome outcome, AiRecoveryBlock block, AiRecoveryMode mode, string by)
		{
			switch (outcome)
			{
				case AiRecoveryOutcome.Recovering:
					return "Resetting AI (" + InWords(mode) + (string.IsNullOrEmpty(by) ? string.Empty : ", by " + by) + "). ";
				case AiRecoveryOutcome.Unable:
					return "AI reset complete, unable to proceed: " + InWords(block) + ". ";
				case AiRecoveryOutcome.Failed:
					return "AI reset failed: " + InWords(block) + ". ";
				default:
					return string.Empty;
			}
		}

		public static string Clip(string detail)
		{
			if (string.IsNullOrEmpty(detail))
			{
				return string.Empty;
			}
			return detail.Length > MaximumDetailLength ? detail.Substring(0, MaximumDetailLength - 1) + "…" : detail;
		}
	}

	/// <summary>
	/// The rules of how long an AI-driven train waits at a timetabled station before it leaves.
	/// </summary>
	public static class AiDwell
	{
		/// <summary>The boarding time when the settings have not been read.</summary>
		public const int DefaultSeconds = 20;
		/// <summary>Anything shorter is not a station stop at all.</summary>
		public const int MinimumSeconds = 5;
		/// <summary>Ten minutes covers a connection.</summary>
		public const int MaximumSeconds = 600;
		/// <summary>0 is how an order says 'the default', so no real time can mean that as well.</summary>
		public const double UseDefault = 0.0;

		/// <summary>
		/// Refuses a boarding time given in an order. Zero is allowed and means the server's default; anything
		/// else must lie in the range.
		/// </summary>
		public static string RefuseOverride(double seconds)
		{
			if (seconds == UseDefault)
			{
				return null;
			}
			if (double.IsNaN(seconds) || seconds < MinimumSeconds || seconds > MaximumSeconds)
			{
				return "A boarding time is between " + MinimumSeconds.ToString(CultureInfo.InvariantCulture) + " and " + MaximumSeconds.ToString(CultureInfo.InvariantCulture) + " seconds, or 0 for the default.";
			}
			return null;
		}

		/// <summary>Refuses the default, which has to be a dispatcher's choice and so cannot be zero.</summary>
		public static string RefuseDefault(int seconds)
		{
			return seconds < MinimumSeconds || seconds > MaximumSeconds ? "The default boarding time must be between " + MinimumSeconds.ToString(CultureInfo.InvariantCulture) + " seconds and " + (MaximumSeconds / 60).ToString(CultureInfo.InvariantCulture) + " minutes." : null;
		}

		/// <summary>How long a train is held at its station, and which of the two said so — because the dispatcher's record has to say which.</summary>
		public static double BoardingSeconds(double overrideSeconds, int defaultSeconds, out AiDwellSource source)
		{
			if (overrideSeconds != UseDefault && RefuseOverride(overrideSeconds) == null)
			{
				source = AiDwellSource.Override;
				return overrideSeconds;
			}

			source = AiDwellSource.Default;
			return RefuseDefault(defaultSeconds) == null ? defaultSeconds : DefaultSeconds;
		}

		/// <summary>
		/// The plan for a train that has drawn in to its platform: when it arrived, when it is due away, and
		/// which rule set the time.
		/// </summary>
		public static AiDwellPlan Plan(double arrivalRouteTime, double routeNow, long nowUnixMs, double overrideSeconds, int defaultSeconds, long scheduledDepartureUnixMs)
		{
			AiDwellSource source;
			double boardingSeconds = BoardingSeconds(overrideSeconds, defaultSeconds, out source);

			// An arrival that is unknown or later than now is counted from now.
			if (double.IsNaN(arrivalRouteTime) || arrivalRouteTime > routeNow)
			{
				arrivalRouteTime = routeNow;
			}

			double departure = arrivalRouteTime + boardingSeconds;

			// Never earlier than the timetable says.
			long scheduled = scheduledDepartureUnixMs > 0 ? scheduledDepartureUnixMs : 0;

			if (scheduled > 0)
			{
				source = AiDwellSource.Timetable;
				departure = Math.Max(departure, routeNow + (scheduled - nowUnixMs) / 1000.0);
			}

			return new AiDwellPlan
			{
				BoardingSeconds = boardingSeconds,
				Source = source,
				DepartureRouteTime = departure,
				ArrivedUnixMs = nowUnixMs - (long)Math.Round((routeNow - arrivalRouteTime) * 1000.0),
				DepartureDueUnixMs = nowUnixMs + (long)Math.Round((departure - routeNow) * 1000.0),
				ScheduledDepartureUnixMs = scheduled
			};
		}

		/// <summary>When the timetable has this train leaving this station, in server milliseconds; 0 for a pass or no timetable.</summary>
		public static long ScheduledDeparture(OperatingTimetableModel model, int stationIndex)
		{
			if (model == null || !model.HasTimetable || stationIndex < 0)
			{
				return 0;
			}

			foreach (TimetableRow row in model.Rows)
			{
				if (row.StationIndex == stationIndex)
				{
					return row.Scheduled && !row.Pass && row.ScheduledDepartureUnixMs > 0 ? row.ScheduledDepartureUnixMs : 0;
				}
			}

			return 0;
		}

		public static string InWords(double seconds)
		{
			return Math.Round(seconds).ToString("0", CultureInfo.InvariantCulture) + " s";
		}

		public static string OverrideInWords(double seconds)
		{
			return seconds == UseDefault ? "the default boarding time" : InWords(seconds);
		}

		/// <summary>Words for the dispatcher's decision record.</summary>
		public static string InWords(AiDwellSource source)
		{
			switch (source)
			{
				case AiDwellSource.Default: return "default boarding time";
				case AiDwellSource.Override: return "dispatcher override";
				case AiDwellSource.Timetable: return "timetable";
				default: return "none";
			}
		}
	}

	/// <summary>The server-wide dwell settings, as carried to clients and recorded with the train's state.</summary>
	public sealed class AiDwellSettings
	{
		public AiDwellSettings(int defaultSeconds = AiDwell.DefaultSeconds, string setBy = "", long setUnixMs = 0)
		{
			DefaultSeconds = AiDwell.RefuseDefault(defaultSeconds) == null ? defaultSeconds : AiDwell.DefaultSeconds;
			SetBy = setBy ?? string.Empty;
			SetUnixMs = setUnixMs;
		}
		public int DefaultSeconds { get; private set; }
		public string SetBy { get; private set; }
		public long SetUnixMs { get; private set; }
	}

	/// <summary>
	/// What the server decides about a signal showing a condition its schedule cannot explain.
	/// </summary>
	public static class UnknownSignalRule
	{
		/// <summary>The verdict and the record are the same decision; the record only words it differently.</summary>
		public static UnknownSignalVerdict Verdict(UnknownSignalFacts facts)
		{
			AiSignalCondition condition;
			return Verdict(facts, out condition);
		}

		/// <summary>
		/// The verdict, and which condition it was given to; None where nothing is reported.
		/// </summary>
		public static UnknownSignalVerdict Verdict(UnknownSignalFacts facts, out AiSignalCondition condition)
		{
			condition = AiSignalCondition.None;

			// A lamp with no lit aspect is the OFF rule: the train stops short and it is reported.
			if (facts.LampDark)
			{
				condition = AiSignalCondition.Off;
				return UnknownSignalVerdict.StopShortAndReport;
			}

			// A lit aspect that is not red is not this rule's business.
			if (!(facts.LampRed || facts.EnforcedDanger))
			{
				return UnknownSignalVerdict.Proceed;
			}

			// A failure the track itself reported stops the whole reasoning above it.
			if (facts.FailureHoldsBlock)
			{
				condition = AiSignalCondition.UnexplainedRed;
				return UnknownSignalVerdict.StopShortAndReport;
			}

			// Without protection active, only the dispatcher's own red explains the stop.
			if (!facts.ProtectionActive)
			{
				if (facts.DispatcherRed)
				{
					return UnknownSignalVerdict.Proceed;
				}
				condition = AiSignalCondition.UnexplainedRed;
				return UnknownSignalVerdict.StopShortAndReport;
			}

			// An explained red is waited for without a report.
			if (facts.Occupied || facts.DispatcherRed || facts.DispatcherLocked || facts.ExtendedRed || facts.DepartureHold)
			{
				return UnknownSignalVerdict.Proceed;
			}

			condition = AiSignalCondition.UnexplainedRed;
			return UnknownSignalVerdict.ReportIfLong;
		}

		/// <summary>Whether this verdict put anything in the dispatcher's record.</summary>
		public static bool Reports(UnknownSignalVerdict verdict)
		{
			return verdict == UnknownSignalVerdict.StopShortAndReport || verdict == UnknownSignalVerdict.ReportIfLong;
		}

		/// <summary>Whether this verdict holds the train short of the signal.</summary>
		public static bool StopsShort(UnknownSignalVerdict verdict)
		{
			return verdict == UnknownSignalVerdict.StopShort || verdict == UnknownSignalVerdict.StopShortAndReport;
		}

		/// <summary>
		/// Which signal governs the train, from the verdicts of the signals ahead, nearest first: the nearest,
		/// unless it proceeds and is not at danger, in which case a farther one that stops short wins as long
		/// as every signal before it proceeds and is not at danger. -1 when there are none.
		/// </summary>
		public static int Choose(IReadOnlyList<UnknownSignalVerdict> verdicts, IReadOnlyList<bool> atDanger)
		{
			bool Danger(int i) { return atDanger != null && i < atDanger.Count && atDanger[i]; }

			if (verdicts == null || verdicts.Count == 0)
			{
				return -1;
			}

			if (verdicts[0] != UnknownSignalVerdict.Proceed || Danger(0))
			{
				return 0;
			}

			for (int i = 1; i < verdicts.Count; i++)
			{
				if (StopsShort(verdicts[i]))
				{
					return i;
				}
				if (verdicts[i] != UnknownSignalVerdict.Proceed || Danger(i))
				{
					break;
				}
			}
			return 0;
		}
	}

	/// <summary>
	/// A managed work zone as the server holds it and the dispatcher sees it: a stretch of track, the tightest
	/// speed any train may make across it, and whether it is standing at all.
	/// </summary>
	public class AiWorkZoneData
	{
		public int Id;
		public string Name = string.Empty;
		public double FromPosition;
		public double ToPosition;
		public double SpeedKph;
		public bool Active = true;
		public bool Removed;
		public string SetBy = string.Empty;
		public long SetUnixMs;

		public double LengthMetres
		{
			get { return ToPosition - FromPosition; }
		}

		public bool Contains(double position)
		{
			return position >= FromPosition && position < ToPosition;
		}

		/// <summary>Whether a train whose ends stand at these positions is anywhere in the zone.</summary>
		public bool Occupied(double frontPosition, double rearPosition)
		{
			double low = Math.Min(frontPosition, rearPosition);
			double high = Math.Max(frontPosition, rearPosition);
			if (double.IsNaN(low) || double.IsNaN(high))
			{
				return false;
			}
			return low < ToPosition && high >= FromPosition;
		}

		public bool Overlaps(AiWorkZoneData other)
		{
			if (other == null)
			{
				return false;
			}
			return FromPosition < other.ToPosition && other.FromPosition < ToPosition;
		}

		public AiWorkZoneData Copy()
		{
			return (AiWorkZoneData)MemberwiseClone();
		}

		public override bool Equals(object obj)
		{
			AiWorkZoneData other = obj as AiWorkZoneData;
			return other != null && other.Id == Id && other.Name == Name && other.FromPosition.Equals(FromPosition) && other.ToPosition.Equals(ToPosition) && other.SpeedKph.Equals(SpeedKph) && other.Active == Active && other.Removed == Removed && other.SetBy == SetBy && other.SetUnixMs == SetUnixMs;
		}

		public override int GetHashCode()
		{
			return Id;
		}

		public override string ToString()
		{
			return "#" + Id.ToString() + " " + (string.IsNullOrEmpty(Name) ? "work zone" : Name) + " " + FromPosition.ToString("0") + " m -> " + ToPosition.ToString("0") + " m at " + SpeedKph.ToString("0.#") + " km/h" + (Active ? string.Empty : ", stood down");
		}
	}

	/// <summary>
	/// The book of work zones the server holds, keyed by id, shared by everything that acts on one.
	/// </summary>
	public sealed class AiWorkZoneBook
	{
		/// <summary>The most work zones the railway may have at once.</summary>
		public const int MaximumWorkZones = 32;
		/// <summary>Nothing shorter is a zone.</summary>
		public const double MinimumLengthMetres = 5.0;

		private readonly object lockObject = new object();
		private readonly Dictionary<int, AiWorkZoneData> zones = new Dictionary<int, AiWorkZoneData>();

		public AiWorkZoneData Get(int id)
		{
			lock (lockObject)
			{
				AiWorkZoneData zone;
				return zones.TryGetValue(id, out zone) ? zone.Copy() : null;
			}
		}

		public List<AiWorkZoneData> All()
		{
			lock (lockObject)
			{
				List<AiWorkZoneData> all = new List<AiWorkZoneData>(zones.Count);
				foreach (KeyValuePair<int, AiWorkZoneData> zone in zones)
				{
					all.Add(zone.Value.Copy());
				}
				all.Sort(delegate(AiWorkZoneData a, AiWorkZoneData b) { return a.Id.CompareTo(b.Id); });
				return all;
			}
		}

		public int Count
		{
			get
			{
				lock (lockObject)
				{
					return zones.Count;
				}
			}
		}

		/// <summary>
		/// Stores the zone, or removes the one it names. Removal succeeds only if the zone is there, so that
		/// a double removal says so instead of reporting success; 'before' has the zone as it stood.
		/// </summary>
		public AiWorkZoneData Set(AiWorkZoneData zone, out string refusal, out AiWorkZoneData before)
		{
			before = null;

			if (zone == null)
			{
				refusal = "No work zone was given.";
				return null;
			}

			lock (lockObject)
			{
				AiWorkZoneData existing;
				zones.TryGetValue(zone.Id, out existing);
				before = existing == null ? null : existing.Copy();

				if (zone.Removed)
				{
					if (existing == null)
					{
						refusal = "Work zone " + zone.Id.ToString() + " is not on the railway.";
						return null;
					}

					zones.Remove(zone.Id);
					refusal = null;
					return existing;
				}

				List<AiWorkZoneData> others = new List<AiWorkZoneData>(zones.Count);
				foreach (KeyValuePair<int, AiWorkZoneData> held in zones)
				{
					if (held.Value.Id != zone.Id)
					{
						others.Add(held.Value);
					}
				}

				refusal = AiWorkZones.Refuse(zone, others);
				if (refusal != null)
				{
					return null;
				}

				if (existing == null && zones.Count >= MaximumWorkZones)
				{
					refusal = "The railway already has " + MaximumWorkZones.ToString() + " work zones, which is as many as it may have at once. Remove one before adding another.";
					return null;
				}

				AiWorkZoneData accepted = zone.Copy();
				zones[accepted.Id] = accepted;
				return accepted.Copy();
			}
		}

		public void Clear()
		{
			lock (lockObject)
			{
				zones.Clear();
			}
		}
	}

	/// <summary>
	/// What an order tells a train about a work zone it names.
	/// </summary>
	public sealed class AiWorkZoneInstructionData
	{
		public int ZoneId;
		/// <summary>What the train is told to do at the zone.</summary>
		public AiWorkZoneInstruction Instruction;
		public double TargetSpeedKph;
		public bool BrakeEarly;
		public bool SoundHorn;
		public double HornMetres;
		public bool ResumeAfter;
		public long SetUnixMs;
		public string SetBy = string.Empty;
	}

	/// <summary>The rules of a managed work zone: what a zone is, and what the rest of the railway sees of it.</summary>
	public static class AiWorkZones
	{
		/// <summary>The shortest horn distance a dispatcher may ask for.</summary>
		public const double MinimumHornMetres = 10.0;
		/// <summary>The longest horn distance a dispatcher may ask for.</summary>
		public const double MaximumHornMetres = 2000.0;
		public const double DefaultHornMetres = 100.0;
		/// <summary>How far ahead of a zone a train counts as approaching it.</summary>
		public const double ApproachMetres = 5000.0;
		/// <summary>At or below this a train is standing.</summary>
		public const double AtAStandKph = 0.1;

		/// <summary>
		/// Why a zone cannot be entered as written, or null. A reversed range, an unnamed zone, two zones over
		/// one stretch of line are each refused.
		/// </summary>
		public static string Refuse(AiWorkZoneData zone, ICollection<AiWorkZoneData> others)
		{
			if (zone == null)
			{
				return "No work zone was given.";
			}

			if (zone.Id <= 0)
			{
				return "A work zone needs an id.";
			}

			if (string.IsNullOrEmpty(zone.Name) || string.IsNullOrEmpty(zone.Name.Trim()))
			{
				return "Give the work zone a name.";
			}

			if (double.IsNaN(zone.FromPosition) || double.IsNaN(zone.ToPosition) || zone.FromPosition < 0.0 || zone.ToPosition < 0.0)
			{
				return "Track positions cannot be negative.";
			}

			if (zone.ToPosition <= zone.FromPosition)
			{
				return "The work zone must end after it starts.";
			}

			if (zone.ToPosition - zone.FromPosition < AiWorkZoneBook.MinimumLengthMetres)
			{
				return "A work zone must be at least " + AiWorkZoneBook.MinimumLengthMetres.ToString("0.#") + " m long.";
			}

			if (double.IsNaN(zone.SpeedKph) || zone.SpeedKph < 0.0 || zone.SpeedKph > 300.0)
			{
				return "Give a speed between 0 and " + (300.0).ToString("0") + " km/h.";
			}

			if (others != null && zone.Active)
			{
				foreach (AiWorkZoneData held in others)
				{
					if (!held.Active)
					{
						continue;
					}

					if (zone.Overlaps(held))
					{
						return "That overlaps work zone " + held.Id.ToString() + (string.IsNullOrEmpty(held.Name) ? string.Empty : " (" + held.Name + ")") + ", which covers " + held.FromPosition.ToString("0") + " m to " + held.ToPosition.ToString("0") + " m. Stand that one down first, or move this one clear of it.";
					}
				}
			}

			return null;
		}

		/// <summary>A zone no longer runs once it stands down, and an instruction naming it goes with it.</summary>
		public static bool IsStale(AiWorkZoneData zone)
		{
			return zone == null || zone.Removed || !zone.Active;
		}

		/// <summary>
		/// The speed a train at this zone may carry, in km/h, or NaN if the zone draws no attention from that
		/// train. A proceed order may ask for less than the zone's speed, never more.
		/// </summary>
		public static double EffectiveSpeedKph(AiWorkZoneData zone, AiWorkZoneInstruction instruction, double targetSpeedKph)
		{
			if (IsStale(zone))
			{
				return double.NaN;
			}

			switch (instruction)
			{
				case AiWorkZoneInstruction.Bypass:
					return double.NaN;
				case AiWorkZoneInstruction.Hold:
				case AiWorkZoneInstruction.RequestRelease:
					return zone.SpeedKph;
				case AiWorkZoneInstruction.Proceed:
					return targetSpeedKph > 0.0 && targetSpeedKph < zone.SpeedKph ? targetSpeedKph : zone.SpeedKph;
				default:
					return zone.SpeedKph;
			}
		}

		/// <summary>
		/// Whether the train must draw up before the zone at all. A hold always does; a request for release
		/// does until it is released.
		/// </summary>
		public static bool ShouldStopBefore(AiWorkZoneData zone, AiWorkZoneInstruction instruction, bool released)
		{
			if (IsStale(zone))
			{
				return false;
			}

			switch (instruction)
			{
				case AiWorkZoneInstruction.Hold:
					return true;
				case AiWorkZoneInstruction.RequestRelease:
					return !released;
				default:
					return false;
			}
		}

		/// <summary>How far ahead the nearer end of the zone is, in the direction of travel; negative once the train is past it.</summary>
		public static double DistanceTo(AiWorkZoneData zone, double position, bool forward)
		{
			if (zone == null || double.IsNaN(position))
			{
				return double.NaN;
			}
			return forward ? zone.FromPosition - position : position - zone.ToPosition;
		}

		/// <summary>Where the train stands in relation to the zone.</summary>
		public static AiWorkZoneStatus StatusOf(AiWorkZoneData zone, AiWorkZoneInstruction instruction, bool released, double frontPosition, double rearPosition, double speedKph, bool forward)
		{
			if (IsStale(zone))
			{
				return AiWorkZoneStatus.None;
			}

			if (double.IsNaN(frontPosition) || double.IsNaN(rearPosition))
			{
				return AiWorkZoneStatus.None;
			}

			if (zone.Occupied(frontPosition, rearPosition))
			{
				return AiWorkZoneStatus.Proceeding;
			}

			double ahead = DistanceTo(zone, frontPosition, forward);
			if (ahead < 0.0)
			{
				return AiWorkZoneStatus.Cleared;
			}

			if (!(Math.Abs(speedKph) > AtAStandKph) && ShouldStopBefore(zone, instruction, released))
			{
				return instruction == AiWorkZoneInstruction.RequestRelease ? AiWorkZoneStatus.AwaitingRelease : AiWorkZoneStatus.Holding;
			}

			return ahead <= ApproachMetres ? AiWorkZoneStatus.Approaching : AiWorkZoneStatus.None;
		}

		/// <summary>A name a guard reads and a log records; never the code it travels as.</summary>
		public static string InWords(AiWorkZoneStatus status)
		{
			switch (status)
			{
				case AiWorkZoneStatus.Approaching: return "Approaching Work Zone";
				case AiWorkZoneStatus.Holding: return "Holding Before Work Zone";
				case AiWorkZoneStatus.AwaitingRelease: return "Awaiting Dispatcher Release";
				case AiWorkZoneStatus.Proceeding: return "Proceeding Through Work Zone";
				case AiWorkZoneStatus.Cleared: return "Work Zone Cleared";
				default: return string.Empty;
			}
		}

		public static string InWords(AiWorkZoneInstruction instruction)
		{
			switch (instruction)
			{
				case AiWorkZoneInstruction.Hold: return "Hold Before Zone";
				case AiWorkZoneInstruction.Proceed: return "Proceed at the target speed";
				case AiWorkZoneInstruction.RequestRelease: return "Request Dispatcher Release";
				case AiWorkZoneInstruction.Bypass: return "Bypass Work Zone";
				default: return "no instruction";
			}
		}
	}

	/// <summary>
	/// One train of the server's own accounting of a line, as the census question is asked: what
	/// the server was last told of it, and whether that counts.
	/// </summary>
	public struct SpawnCensusTrain
	{
		public int Id;
		public string Name;
		public bool HasPosition;
		public double Position;
		public double Speed;
		public int FrontRail;
		public int RearRail;
		/// <summary>
		/// When the server last saw this train jump, in server milliseconds; 0 if it never has.
		/// </summary>
		public long LastJumpUnixMs;
		public bool IsOn(int railIndex)
		{
			return FrontRail == railIndex || RearRail == railIndex;
		}
	}

	public static class SpawnCensus
	{
		/// <summary>
		/// How far from the place a train that cannot be measured is kept, before its stopping reach is added.
		/// </summary>
		public const double UnmeasuredKeepOutMetres = 500.0;
		/// <summary>
		/// How long before the place was checked a jump still counts as coming after the check, so a jump
		/// reported a little late is not missed.
		/// </summary>
		public const long JumpRelaySlackMs = 2000;

		/// <summary>
		/// What is still in the way of putting a train into service, given what the server's own game has
		/// been told of every train it is currently responsible for, or null once nothing is.
		/// </summary>
		public static string HoldReason(IEnumerable<SpawnCensusTrain> session, SpawnProbeResultData answer)
		{
			return HoldReason(session, answer, 0);
		}

		public static string HoldReason(IEnumerable<SpawnCensusTrain> session, SpawnProbeResultData answer, long askedUnixMs)
		{
			return HoldReason(session, answer, askedUnixMs, 0);
		}

		/// <summary>
		/// As the question is asked at a given time and on a given rail: a train which jumped after the
		/// asking holds the place, because the answer no longer describes where it is.
		/// </summary>
		public static string HoldReason(IEnumerable<SpawnCensusTrain> session, SpawnProbeResultData answer, long askedUnixMs, int railIndex)
		{
			if (answer == null)
			{
				return "the place was not confirmed clear.";
			}

			if (!SpawnRules.IsFinite(answer.Position) || !SpawnRules.IsFinite(answer.ConsistLength))
			{
				return "the server's own game answered clear without saying where the train would stand in real numbers.";
			}

			HashSet<int> seen = new HashSet<int>(answer.Seen ?? new List<int>());
			Dictionary<int, string> unloadable = new Dictionary<int, string>();
			foreach (SpawnUnloadableTrain entry in answer.Unloadable ?? new List<SpawnUnloadableTrain>())
			{
				if (entry != null)
				{
					unloadable[entry.TrainId] = entry.Reason ?? string.Empty;
				}
			}

			if (session == null)
			{
				return null;
			}

			foreach (SpawnCensusTrain train in session)
			{
				string name = string.IsNullOrWhiteSpace(train.Name) ? "train " + Number(train.Id) : train.Name.Trim();

				// A jump seen after the place was checked means the answer no longer describes where the train is.
				if (railIndex == 0 && askedUnixMs > 0 && train.LastJumpUnixMs != 0 && train.LastJumpUnixMs >= askedUnixMs - JumpRelaySlackMs)
				{
					return name + "'s train moved further than it could have travelled -- a jump to a station, most likely -- after the place was checked, so it is checked again with the train where it is now.";
				}

				if (train.HasPosition)
				{
					if (!SpawnRules.IsFinite(train.Position) || !SpawnRules.IsFinite(train.Speed))
					{
						return "the server was last told a position or speed for " + name + "'s train that is not a number, so there is no telling where it is.";
					}
				}

				// A train the server's own game has seen is accounted for, provided somebody has said where it is.
				if (seen.Contains(train.Id))
				{
					if (train.HasPosition)
					{
						continue;
					}
					return "nobody has yet said where " + name + "'s train is, so the server's own game has it standing at a placeholder and could not see whether it is in the way.";
				}

				string reason;
				if (!unloadable.TryGetValue(train.Id, out reason))
				{
					if (!train.HasPosition)
					{
						return "nobody has yet said where " + name + "'s train is, so the server's own game could not see whether it is in the way.";
					}
					return "the server's own game has not finished loading " + name + "'s train, so it could not see whether it is in the way.";
				}

				reason = DispatcherText.Reason(reason);
				string because = string.IsNullOrWhiteSpace(reason)
					? string.Empty
					: " (" + reason.Trim().TrimEnd('.') + ")";

				if (!train.HasPosition)
				{
					return "the server's own game cannot load " + name + "'s train" + because + ", and nobody has said where it is.";
				}

				// A train that cannot be loaded holds the place only where it was last reported on the same
				// rail and near enough to be in the way.
				if (train.IsOn(railIndex) && WithinKeepOut(train.Position, train.Speed, answer))
				{
					return "the server's own game cannot load " + name + "'s train" + because + ", so it cannot measure it, and it was last reported at " + Metres(train.Position) + " -- nothing is put into service within " + Metres(UnmeasuredKeepOutMetres + SpawnRules.StoppingReach(train.Speed)) + " of a train nobody can measure.";
				}
			}

			return null;
		}

		/// <summary>
		/// Whether a train that cannot be measured, last reported at this position and speed, is near enough
		/// to the place the answer describes to be in the way. Anything not a real number counts as in the way.
		/// </summary>
		public static bool WithinKeepOut(double position, double speed, SpawnProbeResultData answer)
		{
			if (answer == null || !SpawnRules.IsFinite(position) || !SpawnRules.IsFinite(speed) ||
				!SpawnRules.IsFinite(answer.Position) || !SpawnRules.IsFinite(answer.ConsistLength))
			{
				return true;
			}

			double slack = UnmeasuredKeepOutMetres + SpawnRules.StoppingReach(speed);
			double front = answer.Position;
			double rear = answer.Position - Math.Max(0.0, answer.ConsistLength);
			return position > rear - slack && position < front + slack;
		}

		private static string Number(int value)
		{
			return value.ToString(CultureInfo.InvariantCulture);
		}

		private static string Metres(double value)
		{
			return value.ToString("0", CultureInfo.InvariantCulture) + " m";
		}
	}

	/// <summary>
	/// One spawn request and everything the server does with it, from the first decision through the
	/// train coming to exist or being refused. Every field is seeded when the request is validated, so the
	/// completion can say the same things the confirmation did.
	/// </summary>
	public sealed class PendingSpawn
	{
		public int Id;
		public int StationIndex;
		public string StationName = string.Empty;
		public int RailIndex;
		public SpawnLocationKind LocationKind;
		public double TrackPosition = double.NaN;
		public int SignalSection = -1;
		public int PlayerId = -1;
		public int CountdownSeconds;
		public string TrainFolder = string.Empty;
		public string DisplayName = string.Empty;
		public AiJourneyData Journey;
		public bool RunsDown;
		public string RequestedBy = string.Empty;
		public long RequestedUnixMs;
		public string RouteFingerprint;
		public List<SpecialInstructionData> SpecialInstructions = new List<SpecialInstructionData>();
		public List<SpecialJourneyData> SpecialJourneys = new List<SpecialJourneyData>();
		public string RunId = string.Empty;
		public string CallSign = string.Empty;
		public string Timetable = string.Empty;
		public PendingSpawnState State;
		public long LastCheckedUnixMs;
		public int Checks;
		public int Attempt;
		public string WaitingReason = string.Empty;
		public int TrainId = -1;
		public string TrainUserName = string.Empty;
		public long EndedUnixMs;
		public string EndReason = string.Empty;

		public bool Live
		{
			get { return State == PendingSpawnState.Waiting || State == PendingSpawnState.Checking || State == PendingSpawnState.Committing; }
		}

		/// <summary>A copy whose containers are copies as well, so a list handed to one reader cannot change under it.</summary>
		public PendingSpawn Copy()
		{
			PendingSpawn copy = (PendingSpawn)MemberwiseClone();
			copy.Journey = Journey != null ? Journey.Copy() : null;
			copy.SpecialInstructions = new List<SpecialInstructionData>();
			foreach (SpecialInstructionData entry in SpecialInstructions ?? new List<SpecialInstructionData>())
			{
				copy.SpecialInstructions.Add(entry != null ? entry.Copy() : null);
			}
			copy.SpecialJourneys = new List<SpecialJourneyData>();
			foreach (SpecialJourneyData entry in SpecialJourneys ?? new List<SpecialJourneyData>())
			{
				copy.SpecialJourneys.Add(entry != null ? entry.Copy() : null);
			}
			return copy;
		}
	}
}
