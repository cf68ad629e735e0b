/*
 * Defines, as stateless checks and text builders, the answers a dispatcher may give an AI train
 * that is waiting on a request. Fits and the Is... predicates classify an AiRequestInstruction
 * against an AiRequestKind. IndicationOf maps a signal's dark flag and aspect number onto an
 * indication. The InWords overloads and ReasonFor turn kinds, indications, instructions and an
 * AiOrdersData into English, formatting numbers with the invariant culture. AiRequestChange is a
 * field bag describing what an update did to a request.
 */
using System.Globalization;
using Multiplayer.Data;

namespace Multiplayer.Data
{
    /// <summary>
    /// The dispatcher/TFO request protocol, as pure data and pure functions.
    /// </summary>
    public static class AiRequests
{
    /// <summary>
    /// Bounds in seconds for a timed hold (one minute to one hour) and for the stop of a safety
    /// stop (5 s to 10 minutes).
    /// </summary>
    public const double MinimumHoldSeconds = 60.0;

    public const double MaximumHoldSeconds = 3600.0;
    public const double MinimumStopSeconds = 5.0;
    public const double MaximumStopSeconds = 600.0;

// No limit: the hold waits to be released.
public const double UntilReleased = 0.0;

    /// <summary>
    /// The three answers to a station overshoot; Fits accepts exactly these for StationOvershoot.
    /// </summary>
    public static bool IsOvershootInstruction(AiRequestInstruction instruction)
        => instruction == AiRequestInstruction.OvershootProceed
        || instruction == AiRequestInstruction.OvershootOpenDoors
        || instruction == AiRequestInstruction.OvershootLeaveRestricted;

    /// <summary>
    /// The four answers to a signal question, which Fits accepts for both UnknownSignal and
    /// FollowUpSignal.
    /// </summary>
    public static bool IsSignalInstruction(AiRequestInstruction instruction)
        => instruction == AiRequestInstruction.SignalProceedRestricted
        || instruction == AiRequestInstruction.SignalHold
        || instruction == AiRequestInstruction.SignalSafetyStop
        || instruction == AiRequestInstruction.SignalProceedNormal;

    /// <summary>
    /// Whether the answer fits the kind of request it answers.
    /// </summary>
    public static bool Fits(AiRequestKind kind, AiRequestInstruction instruction)
    {
        // Each kind has its own set of answers. SignalHold fits every listed kind except
        // StationOvershoot, so a train that asked anything else can always be kept standing.
        switch (kind)
        {
            case AiRequestKind.StationOvershoot:
                return IsOvershootInstruction(instruction);
            case AiRequestKind.UnknownSignal:
            case AiRequestKind.FollowUpSignal:
                return IsSignalInstruction(instruction);
            case AiRequestKind.CrossoverHold:
                return instruction == AiRequestInstruction.SignalHold;
        // A conflict is settled by giving the crossover to the TFO, letting the Track 0 train go
        // first, or holding.
        case AiRequestKind.CrossoverConflict:
            return instruction == AiRequestInstruction.CrossoverGrantTfo
                || instruction == AiRequestInstruction.CrossoverPlayerFirst
                || instruction == AiRequestInstruction.SignalHold;
        case AiRequestKind.SpecialInstructionReport:
            return IsReportInstruction(instruction)
                || instruction == AiRequestInstruction.SignalHold;
        case AiRequestKind.RouteComplete:
            return instruction == AiRequestInstruction.SignalHold;
        // Any kind not listed above fits no answer.
        default:
            return false;
    }
}
    /// <summary>
    /// Whether the answer asks the train to move: every known answer but a hold.
    /// </summary>
    public static bool IsMovement(AiRequestInstruction instruction)
        => instruction != AiRequestInstruction.SignalHold
        && (IsOvershootInstruction(instruction)
            || IsSignalInstruction(instruction)
            || IsCrossoverInstruction(instruction)
            || IsReportInstruction(instruction));

    /// <summary>
    /// The two answers to a Special Instruction's report; IsMovement counts both as movement.
    /// </summary>
    public static bool IsReportInstruction(AiRequestInstruction instruction)
        => instruction == AiRequestInstruction.ReportAcknowledge
        || instruction == AiRequestInstruction.ReportProceed;

        /// <summary>
        /// IsMovement counts both crossover answers as movement, letting the Track 0 train go first
        /// included.
        /// </summary>
        public static bool IsCrossoverInstruction(AiRequestInstruction instruction)
            => instruction == AiRequestInstruction.CrossoverGrantTfo
            || instruction == AiRequestInstruction.CrossoverPlayerFirst;

    /// <summary>
    /// The answers whose wording carries a speed. InWords prints speedKph for these three, and for
    /// a safety stop also approachKph and stopSeconds.
    /// </summary>
    public static bool NeedsSpeed(AiRequestInstruction instruction)
        => instruction == AiRequestInstruction.OvershootLeaveRestricted
        || instruction == AiRequestInstruction.SignalProceedRestricted
        || instruction == AiRequestInstruction.SignalSafetyStop;

    /// <summary>
    /// Whether the answer clears the coming signal for the request's train.
    /// </summary>
    public static bool GrantsPass(AiRequestInstruction instruction)
        => instruction == AiRequestInstruction.SignalProceedRestricted
        || instruction == AiRequestInstruction.SignalSafetyStop
        || instruction == AiRequestInstruction.SignalProceedNormal;

    /// <summary>
    /// Only opening the doors away from the platform and proceeding at normal speed count as
    /// critical.
    /// </summary>
    public static bool IsCritical(AiRequestInstruction instruction)
        => instruction == AiRequestInstruction.OvershootOpenDoors
        || instruction == AiRequestInstruction.SignalProceedNormal;

    /// <summary>
    /// Dark wins over any aspect. A negative aspect is Unknown, 0 is Red, 1 to 3 Caution, and 4 or
    /// more Clear; aspect 2, for example, gives Caution, which InWords shows as Yellow.
    /// </summary>
    public static AiSignalIndication IndicationOf(bool dark, int aspectNumber)
    {
        if (dark)
        {
            return AiSignalIndication.Off;
        }
        if (aspectNumber < 0)
        {
            return AiSignalIndication.Unknown;
        }
        if (aspectNumber == 0)
        {
            return AiSignalIndication.Red;
        }
        return aspectNumber <= 3 ? AiSignalIndication.Caution : AiSignalIndication.Clear;
    }

    /// <summary>
    /// Lower-case noun phrases for each kind; an unlisted kind reads "nothing".
    /// </summary>
    public static string InWords(AiRequestKind kind)
    {
        switch (kind)
        {
            case AiRequestKind.StationOvershoot:
                return "an overshot station stop";
            case AiRequestKind.UnknownSignal:
                return "an unknown signal condition";
            case AiRequestKind.FollowUpSignal:
                return "the follow-up signal check";
            case AiRequestKind.CrossoverHold:
                return "a hold short of a crossover";
            case AiRequestKind.CrossoverConflict:
                return "a crossover conflict with a Track 0 train";
            case AiRequestKind.SpecialInstructionReport:
                return "a Special Instruction's report";
            case AiRequestKind.RouteComplete:
                return "a completed route, waiting for instructions";
            default:
                return "nothing";
        }
    }

    /// <summary>
    /// Indications as people see them: Caution reads Yellow and Clear reads Green. Unknown and any
    /// unlisted value read Unknown.
    /// </summary>
    public static string InWords(AiSignalIndication indication)
    {
        switch (indication)
        {
            case AiSignalIndication.Off:
                return "OFF";
            case AiSignalIndication.Red:
                return "Red";
            case AiSignalIndication.Caution:
                return "Yellow";
            case AiSignalIndication.Clear:
                return "Green";
            default:
                return "Unknown";
        }
    }

    /// <summary>
    /// Each case reads only the arguments it needs. Speeds print with at most one decimal, so 12.34
    /// gives "12.3 km/h" and 40 gives "40 km/h".
    /// </summary>
    public static string InWords(
        AiRequestInstruction instruction, double speedKph, double approachKph, double stopSeconds,
        double maxHoldSeconds)
    {
        switch (instruction)
        {
            case AiRequestInstruction.OvershootProceed:
                return "proceed at normal speed";
            case AiRequestInstruction.OvershootOpenDoors:
                return "open the doors at the current location";
            case AiRequestInstruction.OvershootLeaveRestricted:
                return "leave at restricted speed " + Kph(speedKph) + " until clear of the station";
            case AiRequestInstruction.SignalProceedRestricted:
                return "proceed at restricted speed " + Kph(speedKph);
            case AiRequestInstruction.SignalHold:
                // A positive maximum gives a bounded hold. For example, 5400 s reads "hold for at
                // most 90 min", because 5400 is not a whole number of hours but is a whole number
                // of minutes. Zero or less reads as a hold until released.
                return maxHoldSeconds > 0.0
                    ? "hold for at most " + Duration(maxHoldSeconds)
                    : "hold until released";
            case AiRequestInstruction.SignalSafetyStop:
                return "safety stop and proceed (approach "
                    + Kph(approachKph) + ", stop "
                    + stopSeconds.ToString("0", CultureInfo.InvariantCulture) + " s, pass "
                    + Kph(speedKph) + ")";
            case AiRequestInstruction.SignalProceedNormal:
                return "proceed at normal speed";
            case AiRequestInstruction.CrossoverGrantTfo:
                return "grant the TFO the crossover";
            case AiRequestInstruction.CrossoverPlayerFirst:
                return "let the Track 0 train go first";
            case AiRequestInstruction.ReportAcknowledge:
                return "acknowledged";
            case AiRequestInstruction.ReportProceed:
                return "proceed, the hold released";
            default:
                return "no instruction";
        }
    }

/// <summary>
/// The narrative the TFO holds for these orders, or empty where there is none.
/// </summary>
public static string ReasonFor(AiOrdersData orders)
{
    // A null order gives empty text rather than an exception.
    if (orders == null)
    {
        return string.Empty;
    }
    switch (orders.RequestKind)
    {
        case AiRequestKind.StationOvershoot:
            // Station indexes are zero-based, so index 0 is reported as station 1. A NaN stop
            // position drops the bracket, and a NaN overshoot reads "an unknown distance".
            return "Overshot its stop at station "
                + (orders.RequestStationIndex + 1).ToString(CultureInfo.InvariantCulture)
                + (double.IsNaN(orders.RequestStopPosition)
                    ? string.Empty
                    : " (" + Metres(orders.RequestStopPosition) + ")")
                + " by " + Metres(orders.RequestOvershootMetres)
                + "; doors kept shut; awaiting dispatcher instructions.";

        case AiRequestKind.UnknownSignal:
            return "Awaiting Dispatcher Instructions — Unknown Signal Condition Encountered at "
                + SignalAt(orders)
                + " (" + InWords(orders.RequestIndication) + ", "
                + "section device " + (orders.RequestSectionDeviceActive ? "Active" : "Inactive")
                + ").";

        case AiRequestKind.FollowUpSignal:
            return "Stopped short of " + SignalAt(orders)
                + " for the follow-up check after passing an unknown signal at normal speed;"
                + " awaiting dispatcher instructions.";

        case AiRequestKind.CrossoverHold:
            // Without a stored detail, the text comes from CrossoverInterlock.HoldingDetail given
            // the rail and two nulls. A NaN hold position leaves out the sentence saying where the
            // train stands.
            return (string.IsNullOrEmpty(orders.RequestCrossoverDetail)
                    ? CrossoverInterlock.HoldingDetail(orders.RequestCrossoverRail, null, null)
                    : orders.RequestCrossoverDetail)
                + (double.IsNaN(orders.RequestCrossoverPosition)
                    ? string.Empty
                    : " It stands at " + Metres(orders.RequestCrossoverPosition) + ".")
                + " It crosses by itself once the interlock lets it.";

        case AiRequestKind.CrossoverConflict:
            return (string.IsNullOrEmpty(orders.RequestCrossoverDetail)
                    ? "A Track 0 train and the TFO want the same crossover."
                    : orders.RequestCrossoverDetail)
                + " The protecting signals are held at danger and the TFO holds on its"
                + " track until a dispatcher decides who goes first.";

        // Report and route-complete orders use RequestCrossoverDetail as their free text, falling
        // back to a fixed sentence when it is empty.
        case AiRequestKind.SpecialInstructionReport:
            return string.IsNullOrEmpty(orders.RequestCrossoverDetail)
                ? "A Special Instruction reports to the dispatchers."
                : orders.RequestCrossoverDetail;

        case AiRequestKind.RouteComplete:
            return string.IsNullOrEmpty(orders.RequestCrossoverDetail)
                ? "The TFO has completed its route and is waiting for instructions."
                : orders.RequestCrossoverDetail;

        default:
            return string.Empty;
    }
}

    /// <summary>
    /// A NaN signal position reads as just "a signal".
    /// </summary>
    static string SignalAt(AiOrdersData orders)
        => double.IsNaN(orders.RequestSignalPosition)
            ? "a signal"
            : "the signal at " + Metres(orders.RequestSignalPosition);
        static string Kph(double kph)
            => kph.ToString("0.#", CultureInfo.InvariantCulture) + " km/h";
        /// <summary>
        /// Rounds to whole metres, so 123.6 gives "124 m"; NaN reads "an unknown distance".
        /// </summary>
        static string Metres(double metres)
            => double.IsNaN(metres)
            ? "an unknown distance"
                : metres.ToString("0", CultureInfo.InvariantCulture) + " m";
        /// <summary>
        /// Picks the largest unit that divides the value exactly: 7200 gives "2 h", 120 gives "2
        /// min", and 90 gives "90 s".
        /// </summary>
        static string Duration(double seconds)
        {
        if (seconds >= 3600.0 && seconds % 3600.0 == 0.0)
        {
                return (seconds / 3600.0).ToString("0", CultureInfo.InvariantCulture) + " h";
            }
            if (seconds >= 60.0 && seconds % 60.0 == 0.0)
            {
                return (seconds / 60.0).ToString("0", CultureInfo.InvariantCulture) + " min";
            }
        return seconds.ToString("0", CultureInfo.InvariantCulture) + " s";
    }
    }

    /// <summary>
    /// Describes what one update did to a train's request. A section field of -1 or a NaN position
    /// means none was recorded with that event.
    /// </summary>
    public sealed class AiRequestChange
    {
        public AiRequestKind Raised;
        public AiRequestEnd Ended;
        public AiRequestKind EndedKind;
        public int EndedSerial;
        public int EndedSection = -1;
        public AiSignalIndication NowShows;
        public bool Answered;
        public AiRequestKind AnsweredKind;
        public int AnsweredSerial;
        public bool Held;
        public bool PassGranted;
        public bool DepartureAuthorised;
        public bool Passed;
        public int PassedSection = -1;
        public double PassedSpeedKph;
        public double PassedPosition = double.NaN;
        public bool Retired;
        public int RetiredSection = -1;
        public bool RestrictionDone;
        public int RestrictionDoneSerial;
        public bool PhaseChanged;
        public bool AuthorityWithdrawn;
        public int WithdrawnSection = -1;
    }
}
