/*
 * Holds an AI train's reported state, together with a watch that times how long each train is kept
 * standing. AiIdle decides which idle causes run the clock and which commands count as letting a
 * train move. AiIdleSettings reads an on/off switch and the thresholds, in seconds, from an
 * environment lookup. AiIdleWatch keeps one entry per train under a single lock. Report starts or
 * stops a train's clock as causes come in, Tick turns clocks past the first threshold into
 * AiIdleNotice values, and Publish writes an order for a notice only while that same idle, matched
 * by its Clock value, is still running.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Multiplayer.Data
{
    /// <summary>
    /// A field bag of one train's status. Index fields that start at -1 and positions that start at
    /// NaN mean none or not known; strings and lists start empty rather than null.
    /// </summary>
    public class AiStatusData
{
public int TrainId;
public string Detail = string.Empty;
public AiStatus Status;
public bool AwaitingDeparture;
public bool ReadyForHandBack;
public bool RunComplete;
public int SkipConsumedSerial;
public int DepartureConsumedSerial;
public bool Driving;
public double TrackPosition;
public double SpeedKph;
public int JumpConsumedSerial;
public AiIdleCause Cause;
public DoorPhase LeftDoorPhase;
public DoorPhase RightDoorPhase;
public AiPlatformSide PlatformSide;
public bool DoorsHeldOpen;
public double StandingSeconds;
public double SecondsPastDeparture;
public int CloseDoorsConsumedSerial;
public List<int> ActiveSpeedControls = new List<int>();
public List<int> CompletedSpeedControls = new List<int>();
public bool DoorsReopened;
public AiDoorBlock DoorBlock;
public int WorkZoneReleaseConsumedSerial;
public int WorkZoneBypassConsumedSerial;
public List<int> FiredHornEvents = new List<int>();
public List<int> ClearedHornEvents = new List<int>();
public int RailIndex;
public int StationIndex = -1;
public string AlertReason = string.Empty;
public double HandBackPosition = double.NaN;
public double OvershootMetres;
public double OvershootSeconds;
public int OvershootStationIndex = -1;
public double OvershootStopPosition = double.NaN;
public int CarsAtPlatform;
public AiSignalCondition ConditionKind;
public int ConditionSection = -1;
public AiSignalIndication ConditionIndication;
public bool ConditionSectionDeviceActive = true;
public SignalFailureEffect ConditionFailureEffect;
public double ConditionSignalPosition = double.NaN;
public double ConditionDistance = double.NaN;
public AiSignalIndication LastSignalIndication;
public AiSignalIndication NextSignalIndication;
public int LastSignalSection = -1;
public int NextSignalSection = -1;
public int FollowUpArrivedSection = -1;
public int AnswerConsumedSerial;
public AiSafetyStopPhase SafetyStopPhase;
public double SafetyStopPhaseSeconds;
public int PassedSerial;
public double PassedSpeedKph;
public double PassedPosition = double.NaN;
public int RestrictionDoneSerial;
public int RecoveryConsumedSerial;
public AiRecoveryOutcome RecoveryOutcome;
public AiRecoveryBlock RecoveryBlock;
public string RecoveryDetail = string.Empty;
public long ArrivedUnixMs;
public long DepartureDueUnixMs;
public long ScheduledDepartureUnixMs;
public double DwellSeconds;
public AiDwellSource DwellSource;
public string JourneyKey = string.Empty;
public int JourneyStepsDone;
public AiJourneyPhase JourneyPhase;
public long JourneyArrivedUnixMs;
public CrossoverState CrossoverState;
public int CrossoverToRail;
public string CrossoverConnectionId = string.Empty;
public double CrossoverHoldPosition = double.NaN;
public CrossoverHoldCause CrossoverCause;
public double CrossoverFoulingPosition = double.NaN;
public string CrossoverReason = string.Empty;
public JunctionSpeedState JunctionState;
public double JunctionLimitKph;
public string JunctionConnectionId = string.Empty;
public double JourneyOverrunMetres;
public long JourneyOverrunUnixMs;
public int JourneyOverrunStep = -1;
public CrossoverOverrideOffer OverrideOffer;
public string OverrideReason = string.Empty;
public List<ProtectionSignalData> OverrideSignals = new List<ProtectionSignalData>();
public string OverridePlayerName = string.Empty;
public double OverridePlayerFront = double.NaN;

/// <summary>
/// MemberwiseClone copies fields shallowly, so the copy shares the five lists with the original,
/// and a change to a list through one shows in the other.
/// </summary>
public AiStatusData Copy() => (AiStatusData)MemberwiseClone();
}

    public static class AiIdle
    {
        /// <summary>
        /// The causes whose standing time is counted; any other cause stops a running clock in
        /// AiIdleWatch.Report.
        /// </summary>
        public static bool RunsTheClock(AiIdleCause cause)
            => cause == AiIdleCause.PlannedHold
            || cause == AiIdleCause.HeldFromGone
            || cause == AiIdleCause.AwaitingAuthorisation
            || cause == AiIdleCause.WaitingForDeparture
            || cause == AiIdleCause.HoldingAtTheLine
            || cause == AiIdleCause.SignalAspect
            || cause == AiIdleCause.WorkZoneYield;

        /// <summary>
        /// A null command is not a movement instruction; otherwise its fields go to the
        /// five-argument overload.
        /// </summary>
        public static bool IsMovementInstruction(AiCommandData command)
            => command != null && IsMovementInstruction(
                command.Kind, command.Flag, command.Authority, command.WorkZoneInstruction,
                command.Instruction);

        /// <summary>
        /// Passes None as the request answer, which IsMovement rejects because None is none of its
        /// listed answers.
        /// </summary>
        public static bool IsMovementInstruction(
            AiCommandKind kind, bool flag, AiAuthority authority, AiWorkZoneInstruction workZone)
            => IsMovementInstruction(kind, flag, authority, workZone, AiRequestInstruction.None);

        /// <summary>
        /// An answer counts unless it is a hold, and setting authority counts unless the authority
        /// is Hold. Enabling counts while disabling does not. Forcing control to the player counts
        /// only when flag is false. Unlisted kinds never count.
        /// </summary>
        public static bool IsMovementInstruction(
            AiCommandKind kind, bool flag, AiAuthority authority, AiWorkZoneInstruction workZone,
            AiRequestInstruction request)
        {
            switch (kind)
            {
                case AiCommandKind.AnswerAiRequest:
                    return AiRequests.IsMovement(request);
                case AiCommandKind.ReleaseWorkZoneHold:
                    return true;
                case AiCommandKind.ClearWorkZoneInstruction:
                    return true;
                case AiCommandKind.SetWorkZoneInstruction:
                    // Only Proceed or Bypass counts; setting any other work-zone instruction does
                    // not.
                    return workZone == AiWorkZoneInstruction.Proceed || workZone == AiWorkZoneInstruction.Bypass;
                case AiCommandKind.SetSpeedControl:
                case AiCommandKind.ProceedRestricted:
                case AiCommandKind.ReleaseHold:
                case AiCommandKind.ResumeTimetable:
                case AiCommandKind.SkipNextStop:
                case AiCommandKind.AuthorizeDeparture:
                    return true;
                case AiCommandKind.CloseDoorsNow:
                    return true;
                case AiCommandKind.SetAuthority:
                    return authority != AiAuthority.Hold;
                case AiCommandKind.SetEnabled:
                    return flag;
                case AiCommandKind.ForceControlToPlayer:
                    return !flag;
                case AiCommandKind.RecoverAi:
                    return true;
                case AiCommandKind.SkipJourneyStep:
                case AiCommandKind.ClearJourney:
                case AiCommandKind.SetJourney:
                case AiCommandKind.SetAiPath:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Of the quick actions, only Release counts.
        /// </summary>
        public static bool IsMovementInstruction(AiQuickAction action)
            => action == AiQuickAction.Release;
    }
    
    public sealed class AiIdleSettings
{
// Empty or any value other than an off value is on.
public const string EnabledVariable = "OBND_MP_AI_IDLE";
// Positive whole seconds. Anything else falls back to the default.
public const string FirstVariable = "OBND_MP_AI_IDLE_FIRST_SECONDS";
public const string RepeatVariable = "OBND_MP_AI_IDLE_REPEAT_SECONDS";
public const string YellowVariable = "OBND_MP_AI_IDLE_YELLOW_SECONDS";
public const string OrangeVariable = "OBND_MP_AI_IDLE_ORANGE_SECONDS";
public const string RedVariable = "OBND_MP_AI_IDLE_RED_SECONDS";

/// <summary>
/// Defaults: the first notice after 5 minutes, repeats every 5 minutes, Requesting from 15 minutes,
/// Assistance from 25 and Awaiting from 30.
/// </summary>
public const long DefaultFirstMs = 5L * 60L * 1000L;
public const long DefaultRepeatMs = 5L * 60L * 1000L;
public const long DefaultYellowMs = 15L * 60L * 1000L;
public const long DefaultOrangeMs = 25L * 60L * 1000L;
public const long DefaultRedMs = 30L * 60L * 1000L;

// Non-positive thresholds fall back to the defaults.
public AiIdleSettings(
    long firstMs = DefaultFirstMs, long repeatMs = DefaultRepeatMs, long yellowMs = DefaultYellowMs,
    long orangeMs = DefaultOrangeMs, long redMs = DefaultRedMs, bool enabled = true)
{
    Enabled = enabled;
    FirstMs = firstMs > 0 ? firstMs : DefaultFirstMs;
    RepeatMs = repeatMs > 0 ? repeatMs : DefaultRepeatMs;
    YellowMs = yellowMs > 0 ? yellowMs : DefaultYellowMs;
    OrangeMs = orangeMs > 0 ? orangeMs : DefaultOrangeMs;
    RedMs = redMs > 0 ? redMs : DefaultRedMs;
}

public bool Enabled { get; private set; }
public long FirstMs { get; private set; }
public long RepeatMs { get; private set; }
public long YellowMs { get; private set; }
public long OrangeMs { get; private set; }
public long RedMs { get; private set; }

/// <summary>
/// Compared after trimming and lower-casing, so " OFF " also turns idling off.
/// </summary>
static readonly string[] OffValues = new[] { "off", "0", "false", "no" };

public static AiIdleSettings Parse(Func<string, string> environment)
{
    if (environment == null)
    {
        throw new ArgumentNullException("environment");
    }
    // An unset or blank variable leaves idling on; only a listed off value turns it off, and
    // something like "maybe" keeps it on.
    string state = (environment(EnabledVariable) ?? string.Empty).Trim().ToLowerInvariant();
    return new AiIdleSettings(
        Seconds(environment, FirstVariable, DefaultFirstMs), Seconds(environment, RepeatVariable, DefaultRepeatMs),
        Seconds(environment, YellowVariable, DefaultYellowMs), Seconds(environment, OrangeVariable, DefaultOrangeMs),
        Seconds(environment, RedVariable, DefaultRedMs),
        state.Length == 0 || Array.IndexOf(OffValues, state) < 0);
}

static long Seconds(Func<string, string> environment, string name, long defaultMs)
{
    string raw = environment(name);
    int seconds;
    // Seconds become milliseconds as a long, so "600" gives 600000. Empty, non-numeric, zero or
    // negative values give the default.
    return !string.IsNullOrEmpty(raw)
        && int.TryParse(raw.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out seconds)
        && seconds > 0 ? seconds * 1000L : defaultMs;
}

/// <summary>
/// Which wording a train has earned by being clocked for as long as it has.
/// </summary>
public AiIdleLevel LevelAt(long waitedMs)
{
        // Checked from the highest threshold down, so the first match wins. With the defaults, 20
        // minutes gives Requesting, 26 minutes gives Assistance, and anything under 15 minutes
        // gives Notice.
        if (waitedMs >= RedMs)
    {
        return AiIdleLevel.Awaiting;
    }
    if (waitedMs >= OrangeMs)
    {
        return AiIdleLevel.Assistance;
    }
    if (waitedMs >= YellowMs)
    {
        return AiIdleLevel.Requesting;
    }
    return AiIdleLevel.Notice;
}
}

/// <summary>
/// One prompt about a train clocked past the first threshold, built by Tick.
/// </summary>
public sealed class AiIdleNotice
{
public int TrainId;

public AiIdleLevel Level;
/// <summary>
/// Whole minutes, truncated: 359999 ms gives 5.
/// </summary>
public int WaitedMinutes
{
    get { return (int)(WaitedMs / 60000L); }
}

// When this idle began.
public long IdleSinceUnixMs;

/// <summary>
/// Counts the notices sent for this train. Stop does not reset it, so it keeps rising across idles
/// until Forget drops the entry.
/// </summary>
public int Serial;

/// <summary>
/// Copied from the entry's Clock, which rises by one each time a new idle starts; Publish compares
/// it to tell a stale notice from a current one.
/// </summary>
public long Clock;

public AiIdleCause Cause;
public double TrackPosition;
public long WaitedMs;
}

public sealed class AiIdleWatch
{
        /// <summary>
        /// Per-train timing state. Timing says whether an idle is running, and Level stays None
        /// until that idle's first notice.
        /// </summary>
        sealed class Entry
    {
        public bool Timing;
        public AiIdleCause Cause;
        public double TrackPosition;
        public long SinceMs;
        public long LastNoticeMs;
        public AiIdleLevel Level;
        public int Serial;
        public long Clock;
    }

    /// <summary>
    /// Guards the dictionary and every entry; Report, Clear, Forget, Tick, Publish and the three
    /// queries all take it.
    /// </summary>
    readonly object lockObject = new object();
    readonly Dictionary<int, Entry> trains = new Dictionary<int, Entry>();

    // A watch is built from one snapshot of the settings and keeps it.
public AiIdleWatch(AiIdleSettings settings = null)
{
    // A null settings object gives the defaults, idling on.
    Settings = settings ?? new AiIdleSettings();
}

public AiIdleSettings Settings { get; private set; }

// Reported every tick the train continues to hold. Starts the clock on the first clocked report and
// changes nothing for a repeat one; going from a clocked cause to another clocked cause keeps the clock.
// A cause that does not run the clock stops it, and returns true only if the stopped idle had been prompted.
public bool Report(int trainId, AiIdleCause cause, double trackPosition, long nowMs)
{
    // With idling off nothing is recorded, so the watch stays empty and Tick returns no notices.
    if (!Settings.Enabled)
    {
        return false;
    }
    lock (lockObject)
    {
        Entry train;
        if (!trains.TryGetValue(trainId, out train))
        {
            // A train with no entry is added only when a clocking cause arrives, so non-clocking
            // reports for unknown trains leave no trace.
            if (!AiIdle.RunsTheClock(cause))
            {
                return false;
            }
            train = new Entry();
            trains[trainId] = train;
        }
        train.Cause = cause;
        train.TrackPosition = trackPosition;

        // Cause and position are updated on every report, so a notice carries the latest ones. The
        // start time stays fixed while the clock runs.
        if (AiIdle.RunsTheClock(cause))
        {
            if (!train.Timing)
            {
                train.Timing = true;
                train.SinceMs = nowMs;
                train.LastNoticeMs = 0L;
                train.Level = AiIdleLevel.None;
                // Each new idle gets a new Clock value, which lets Publish reject notices raised
                // for an earlier idle of the same train.
                train.Clock++;
            }
            return false;
        }

        // A non-clocking cause ends the idle, and the return tells whether any notice had gone out
        // for it.
        return Stop(train);
    }
}
/// <summary>
/// Ends the idle without a new cause. Returns false for an unknown train or for an idle that was
/// never prompted.
/// </summary>
public bool Clear(int trainId)
{
    lock (lockObject)
    {
        Entry train;
        return trains.TryGetValue(trainId, out train) && Stop(train);
    }
}

/// <summary>
/// Drops the entry with its Serial and Clock, so a later idle of this train starts from a fresh
/// entry.
/// </summary>
public void Forget(int trainId)
{
    lock (lockObject)
    {
        trains.Remove(trainId);
    }
}

/// <summary>
/// Called with the current time, and returns the notices due on this call. The list is empty when
/// nothing is due or idling is off.
/// </summary>
public List<AiIdleNotice> Tick(long nowMs)
{
    var notices = new List<AiIdleNotice>();
    if (!Settings.Enabled)
    {
        return notices;
    }
    lock (lockObject)
    {
        foreach (var pair in trains)
        {
            Entry train = pair.Value;
            if (!train.Timing)
            {
                continue;
            }
            long waitedMs = nowMs - train.SinceMs;
            // No notice before FirstMs; with the defaults, a train clocked for 4 minutes gets
            // none.
            if (waitedMs < Settings.FirstMs)
            {
                continue;
            }
            AiIdleLevel level = Settings.LevelAt(waitedMs);
            // A notice goes out on an idle's first prompt, when the level changes, or after
            // RepeatMs at the same level. With the defaults and a tick every minute, notices come
            // at 5 and 10 min (Notice), 15 and 20 (Requesting), 25 (Assistance), 30 (Awaiting),
            // then every 5 minutes.
            if (train.Level == AiIdleLevel.None
                || level != train.Level
                || nowMs - train.LastNoticeMs >= Settings.RepeatMs)
            {
                train.Level = level;
                train.LastNoticeMs = nowMs;
                train.Serial++;
                notices.Add(new AiIdleNotice
                {
                    TrainId = pair.Key,
                    IdleSinceUnixMs = train.SinceMs,
                    Serial = train.Serial,
                    Clock = train.Clock,
                    Level = level,
                    Cause = train.Cause,
                    TrackPosition = train.TrackPosition,
                    WaitedMs = waitedMs
                });
            }
        }
    }
    return notices;
}
/// <summary>
/// Writes the order only while the idle the notice belongs to is still timing, checked in the same
/// lock, so a notice from an ended idle is never written.
/// </summary>
public AiOrdersData Publish(AiIdleNotice notice, Func<AiIdleNotice, AiOrdersData> write)
{
    if (notice == null || write == null)
    {
        return null;
    }
    lock (lockObject)
    {
        Entry train;
        if (!trains.TryGetValue(notice.TrainId, out train))
        {
            return null;
        }
        // Once the idle the notice belongs to has stopped, or a newer idle has started and raised
        // Clock, the write is skipped and null is returned.
        if (!train.Timing || train.Clock != notice.Clock)
        {
            return null;
        }
        return write(notice);
    }
}
public bool IsTiming(int trainId)
{
    lock (lockObject)
    {
        Entry train;
        return trains.TryGetValue(trainId, out train) && train.Timing;
    }
}

/// <summary>
/// Returns 0 when the train is unknown or not timing.
/// </summary>
public long IdleSince(int trainId)
{
    lock (lockObject)
    {
        Entry train;
        return trains.TryGetValue(trainId, out train) && train.Timing ? train.SinceMs : 0L;
    }
}

/// <summary>
/// Returns None for an unknown train, for an ended idle (Stop resets the level), and for an idle
/// not yet prompted.
/// </summary>
public AiIdleLevel LevelOf(int trainId)
{
    lock (lockObject)
    {
        Entry train;
        return trains.TryGetValue(trainId, out train) ? train.Level : AiIdleLevel.None;
    }
}

/// <summary>
/// Resets the entry to not timing but keeps Serial and Clock, so both keep rising across idles.
/// Returns whether the ended idle had produced a notice.
/// </summary>
static bool Stop(Entry entry)
{
    bool prompted = entry.Level != AiIdleLevel.None;
    entry.Timing = false;
    entry.SinceMs = 0L;
    entry.LastNoticeMs = 0L;
    entry.Level = AiIdleLevel.None;
    return prompted;
}
}
}
