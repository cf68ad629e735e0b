/*
 * Works out, once per call, what an AI train must do about dispatcher requests, answers and signal
 * authorities, and returns it as a RequestOrder of holds, stop points, speed limits and a status
 * message. It reads the incoming orders, keeps its own bookkeeping in driven across calls, and
 * writes the outgoing report into status. Serial counters in driven only move forward, so each
 * answer or authority is acted on once. The steps run in a fixed order: overshoot and door
 * answers, then dispatcher reports, the restricted exit, the pass authority and its safety-stop
 * phases, the follow-up signal and finally the watched signal. Most later messages are offered
 * only while instructions.Rung is still None, so an earlier step's message wins.
 */
using System;
using OpenBveApi.Math;
using OpenBveApi.Trains;
using RouteManager2.Stations;
using RouteManager2.SignalManager;
using TrainManager.Trains;
using Multiplayer.Data;
using Multiplayer.Diagnostics;

namespace OpenBve.Multiplayer {
    internal static partial class AiDirector {

        /// <summary>What this train has been asked to do, worked out from its own state: a hold where the signal says the game will hold it unless something lets it go, a starter for the ladder to run, an answer to a request to open a door, and a report once it is standing where it was asked to, either way.</summary>
        private static RequestOrder Requests(int trainId, TrainBase train, AiOrdersData orders, Driven driven, AiStatusData status, bool kept, double front, bool runsReverse, double speed, bool stopped, double elapsed, bool violationHeld) {
            // condition is filled only at the follow-up signal and application only for the
            // watched signal; both are otherwise left at None.
            AiSignalCondition condition = AiSignalCondition.None, application = AiSignalCondition.None;
            RequestOrder instructions = RequestOrder.Nothing;
            Section[] sections = Program.CurrentRoute.Sections;
            // ForceControl in the orders is honoured only when kept is true.
            bool forceControl = kept && orders.ForceControl;
            bool returning = orders.ReturnToPlayer || driven.HandBack != null;
            // The player counts as driving when either HandBack or Away is set; returning also
            // covers an order to return the train that has not yet produced a HandBack.
            bool playerDrives = driven.HandBack != null;
            if (driven.Away != null) playerDrives = true;
            double rear = train.RearCarTrackPosition;
            double secondsSinceMidnight = Program.CurrentRoute.SecondsSinceMidnight;

            // Raise the local done-serials to whatever the orders already record as done, never
            // lowering them, so work finished under an earlier driver is not repeated here.
            if (orders.AnswerConsumedSerial > driven.AnswerDone) driven.AnswerDone = orders.AnswerConsumedSerial;
            if (orders.PassedSerial > driven.PassedDone) driven.PassedDone = orders.PassedSerial;
            if (orders.RestrictionDoneSerial > driven.RestrictionDone) driven.RestrictionDone = orders.RestrictionDoneSerial;
            // Runs once per driven record, the first time its requests are looked at, to take over
            // state that was already settled before this game drove the train.
            if (!driven.RequestsTaken) {
                driven.RequestsTaken = true;
                // A train already inside the section it was authorised to pass is remembered as
                // having entered it.
                if (orders.PassedSection >= 0 && train.CurrentSectionIndex == orders.PassedSection) driven.EnteredSection = orders.PassedSection;
                // An overshoot at the train's current station whose answer was already consumed is
                // marked as answered, so it is not raised again.
                if (orders.RequestKind == AiRequestKind.StationOvershoot && orders.RequestEnd == AiRequestEnd.Answered && orders.AnswerSerial > 0 && orders.AnswerConsumedSerial >= orders.AnswerSerial && orders.RequestStationIndex >= 0 && train.Station == orders.RequestStationIndex) driven.OvershootAnswered = orders.RequestStationIndex;
            }

            // Overshoots are watched only in ordinary running: not under forced control or a
            // return, not after a jump, not while skipping past or with a skipped stop, only on
            // rail 0, and only where the journey stops at this station.
            bool overshootHere = !forceControl && !returning && !driven.PlacedByJump && double.IsNaN(driven.SkippingPast) && train.NextStopSkipped == StopSkipMode.None && OnRail0(train) && !JourneyPasses(train, orders, driven, train.Station);
            WatchOvershoot(trainId, train, orders, driven, kept, overshootHere, front, runsReverse, speed);

            bool heldAtNoInstruction = false;
            // A newer answer than the one last carried out; if CarryOut returns false it is still
            // pending and the train is held rather than sent on.
            if (!forceControl && orders.AnswerSerial > driven.AnswerDone) {
                if (CarryOut(trainId, train, orders, driven, kept, stopped, elapsed)) driven.AnswerDone = orders.AnswerSerial;
                else heldAtNoInstruction = true;
            }
            // Reported back so the other side can see which answer has been consumed.
            status.AnswerConsumedSerial = driven.AnswerDone;

            // Overshoot figures are reported only while the AI drives; metres is the negated Ahead
            // reading from the front to the recorded stop position.
            if (driven.Overshoot >= 0 && !playerDrives) {
                double metres = -AiSignalStand.Ahead(driven.OvershootStop, front, runsReverse);
                status.OvershootStationIndex = driven.Overshoot;
                status.OvershootStopPosition = driven.OvershootStop;
                status.OvershootMetres = metres;
                // Age of the overshoot in seconds, clamped at zero: an overshoot recorded 1500 ms
                // ago reports 1.5, a start time in the future reports 0.
                status.OvershootSeconds = Math.Max(0.0, (MultiplayerClock.NowUnixMs - driven.OvershootSinceMs) / 1000.0);
                status.CarsAtPlatform = AiOvershoot.CarsAtPlatform(metres, CarCount(train), Math.Abs(front - rear));
            }

            // Held for an overshoot recorded locally, or for an overshoot request still open in
            // the orders.
            bool heldHere = driven.Overshoot >= 0 || (orders.HasRequest && orders.RequestKind == AiRequestKind.StationOvershoot);
            // Holds both the standing train and its departure, unless forced control or the player
            // has it.
            if ((heldHere || heldAtNoInstruction) && !forceControl && !playerDrives) {
                instructions.Hold = true;
                instructions.HoldDeparture = true;
                instructions.Explains = true;
                instructions.InForce = true;
                instructions.Cause = AiIdleCause.HoldingAtTheLine;
                // The message speaks of the pending door instruction when that caused the hold,
                // otherwise of the overshoot itself.
                instructions.Say(RequestRung.Asking, heldAtNoInstruction ? AiStatus.Holding : AiStatus.Waiting, heldAtNoInstruction ? "Opening the doors at " + StationName(orders.RequestStationIndex) + " on " + Named(orders.AnswerBy) + "'s instruction, outside the stopping zone, once the train is at a stand with its brakes on." : OvershootDetail(orders, driven, stopped, status));
            }

            // A special-instruction report or route-complete request holds departure only, not the
            // train itself, and only when no earlier step set a message.
            if (orders.HasRequest && !forceControl && !playerDrives && instructions.Rung == RequestRung.None && (orders.RequestKind == AiRequestKind.SpecialInstructionReport || orders.RequestKind == AiRequestKind.RouteComplete)) {
                instructions.HoldDeparture = true;
                instructions.Explains = true;
                instructions.Cause = AiIdleCause.HoldingAtTheLine;
                instructions.Say(RequestRung.Asking, orders.RequestHeld ? AiStatus.Holding : AiStatus.Waiting, (orders.RequestHeld ? "Held by a dispatcher: " : "Awaiting dispatcher instructions: ") + orders.RequestReason);
            }

            // After the restricted-exit answer has been carried out, the restriction lasts until
            // the train is clear of the station's stop area.
            if (orders.AnswerInstruction == AiRequestInstruction.OvershootLeaveRestricted && orders.AnswerSerial > 0 && driven.AnswerDone >= orders.AnswerSerial && driven.RestrictionDone < orders.AnswerSerial) {
                HandBackArea area = StopArea(train, orders.RequestStationIndex, runsReverse);
                // With no stop area to measure against, the restriction ends at once.
                if (area == null || AiSignalStand.LeftTheStation(area.Boundary, front, rear, runsReverse)) {
                    driven.RestrictionDone = orders.AnswerSerial;
                    Program.FileSystem.AppendToLogFile("multiplayer: AI train " + trainId + " is clear of " + StationName(orders.RequestStationIndex) + "; the restricted speed it left at on " + Named(orders.AnswerBy) + "'s instruction is over.", true);
                    MultiplayerTestMetrics.Emit("ai_overshoot_restriction_done", ("trainId", trainId), ("stationIndex", orders.RequestStationIndex), ("boundary", area != null ? area.Boundary : double.NaN), ("frontPosition", front), ("rearPosition", rear));
                } else if (!forceControl) {
                    // A zero or negative answered speed gives infinity here, so LimitKph is left
                    // unchanged.
                    instructions.LimitKph = Math.Min(instructions.LimitKph, orders.AnswerSpeedKph > 0.0 ? orders.AnswerSpeedKph : double.PositiveInfinity);
                    instructions.InForce = true;
                    if (!stopped && instructions.Rung == RequestRung.None) instructions.Say(RequestRung.Running, AiStatus.Proceeding, "Leaving " + StationName(orders.RequestStationIndex) + " at restricted speed " + Kph(orders.AnswerSpeedKph) + " until clear of " + HandBackBoundaryName(area) + ".");
                }
            }

            // A starter is looked for only while stopped on rail 0; otherwise -1.
            instructions.Starter = (stopped && OnRail0(train)) ? StarterAhead(train, front, runsReverse) : -1;

            // The authorised section is used only once its answer is consumed and while its
            // restriction is not yet spent; otherwise -1.
            int passedLine = orders.PassAuthorised && sections != null && orders.PassSection < sections.Length && driven.AnswerDone >= orders.PassSerial && driven.RestrictionDone < orders.PassSerial ? orders.PassSection : -1;
            double passedLineAt = AiSignalReading.PositionOf(sections, passedLine);
            int lineBeyond = passedLine >= 0 ? AiSignalReading.Beyond(sections, passedLine, runsReverse) : -1;
            double lineBeyondAt = AiSignalReading.PositionOf(sections, lineBeyond);
            if (passedLine >= 0) {
                // True only when the previous look was at this same authority and Placed accepts
                // the move from the last front position; the Stale message reads it as the train
                // having been set down since the last look.
                bool kept2 = driven.PassWatchSerial == orders.PassSerial && AiPassAuthority.Placed(driven.PassWatchFront, front, speed, elapsed);
                AiPassOccasion occasion = AiPassAuthority.Judge(
                    AiSignalStand.Ahead(passedLineAt, front, runsReverse),
                    driven.PassShortSerial == orders.PassSerial,
                    driven.PassedDone >= orders.PassSerial,
                    train.CurrentSectionIndex == passedLine || !AiSignalStand.RearPast(passedLineAt, front, rear, runsReverse),
                    kept2);
                // Remember this look so the next call can compare positions.
                driven.PassWatchSerial = orders.PassSerial;
                driven.PassWatchFront = front;
                switch (occasion) {
                    // The train stopped short of the signal under this authority; recorded so
                    // Judge sees it next time.
                    case AiPassOccasion.Short:
                        driven.PassShortSerial = orders.PassSerial;
                        break;
                    // CrossedEarlier is a crossing found already made when this game took the
                    // train over; both cases record the pass, with speed converted from m/s, so 10
                    // m/s is stored as 36 km/h.
                    case AiPassOccasion.Crossing:
                    case AiPassOccasion.CrossedEarlier:
                        bool uncounted = occasion == AiPassOccasion.CrossedEarlier;
                        driven.PassedDone = orders.PassSerial;
                        driven.PassedPosition = front;
                        driven.PassedSpeedKph = speed * 3.6;
                        Program.FileSystem.AppendToLogFile("multiplayer: AI train " + trainId + (uncounted ? " was found past the signal at " + Metres(passedLineAt) + " (section " + passedLine + "), at " + Metres(front) + ", when this game took it over: counted as crossed on " + Named(orders.PassBy) + "'s authority under the game that drove it before." : " passed the signal at " + Metres(passedLineAt) + " (section " + passedLine + ") at " + Kph(speed * 3.6) + " on " + Named(orders.PassBy) + "'s authority."), true);
                        MultiplayerTestMetrics.Emit("ai_signal_authorized_pass", ("trainId", trainId), ("sectionIndex", passedLine), ("signalPosition", passedLineAt), ("frontPosition", front), ("speedKph", speed * 3.6), ("by", orders.PassBy ?? string.Empty), ("at", orders.PassUnixMs), ("takenOver", uncounted));
                        break;
                    // The authority is given up unused: marking the restriction done keeps it from
                    // being picked up again, and clearing passedLine stops the rest of this call
                    // from acting on it.
                    case AiPassOccasion.Stale:
                        driven.RestrictionDone = Math.Max(driven.RestrictionDone, orders.PassSerial);
                        Program.FileSystem.AppendToLogFile("multiplayer: AI train " + trainId + " lets go of " + Named(orders.PassBy) + "'s authority to pass the signal at " + Metres(passedLineAt) + " (section " + passedLine + "), unused: the train is at " + Metres(front) + (kept2 ? ", set down there since the last look" : ", not where the authority was given") + ". If it meets that signal again it stops short of it and asks.", true);
                        MultiplayerTestMetrics.Emit("ai_signal_authority_withdrawn", ("trainId", trainId), ("sectionIndex", passedLine), ("signalPosition", passedLineAt), ("frontPosition", front), ("placed", kept2));
                        passedLine = -1;
                        break;
                }
            } else {
                // No authority in force, so the position watch starts afresh next time.
                driven.PassWatchSerial = 0;
                driven.PassWatchFront = double.NaN;
            }

            if (passedLine >= 0) {
                if (train.CurrentSectionIndex == passedLine) driven.EnteredSection = passedLine;
                // Once the crossing is counted and RestrictionOver holds between this signal and
                // the one beyond, the authority is spent and dropped for the rest of the call.
                if (driven.PassedDone >= orders.PassSerial && AiSignalStand.RestrictionOver(passedLineAt, lineBeyondAt, front, rear, runsReverse)) {
                    driven.RestrictionDone = orders.PassSerial;
                    Program.FileSystem.AppendToLogFile("multiplayer: AI train " + trainId + " is clear of the signal at " + Metres(passedLineAt) + " (section " + passedLine + "); the authority " + Named(orders.PassBy) + " gave it to pass is spent.", true);
                    MultiplayerTestMetrics.Emit("ai_signal_authority_spent", ("trainId", trainId), ("sectionIndex", passedLine), ("frontPosition", front), ("rearPosition", rear));
                    passedLine = -1;
                }
            }

            // The entered section is forgotten as soon as the train is in any other section.
            if (driven.EnteredSection >= 0 && train.CurrentSectionIndex != driven.EnteredSection) driven.EnteredSection = -1;
            // Forced control does not pass the authorised section on, though the bookkeeping above
            // still ran.
            instructions.PassSection = forceControl ? -1 : passedLine;
            instructions.EnteredSection = driven.EnteredSection;

            if (passedLine >= 0) {
                instructions.InForce = true;
            }

            AiRequestInstruction stopInstruction = orders.AnswerInstruction;
            // Applies only to answers whose instruction StopsFirst, and only after that answer has
            // been carried out.
            bool approachingToStop = AiSafetyStop.StopsFirst(stopInstruction) && orders.AnswerSerial > 0 && driven.AnswerDone >= orders.AnswerSerial;
            bool safetyStop = approachingToStop && stopInstruction == AiRequestInstruction.SignalSafetyStop;
            if (approachingToStop) {
                // The first look at this answer adopts the phase from the orders and its age, so a
                // train taken over mid-stop carries on; a phase started 4000 ms ago begins at 4
                // seconds.
                if (driven.PhaseSerial != orders.AnswerSerial) {
                    driven.PhaseSerial = orders.AnswerSerial;
                    driven.Phase = orders.SafetyStopPhase;
                    driven.PhaseSeconds = orders.SafetyStopPhase != AiSafetyStopPhase.None && orders.SafetyStopPhaseSinceUnixMs > 0 ? Math.Max(0.0, (MultiplayerClock.NowUnixMs - orders.SafetyStopPhaseSinceUnixMs) / 1000.0) : 0.0;
                }
                // The stop applies only when the pass authority in force belongs to this same
                // answer.
                bool passingThisSection = passedLine >= 0 && orders.PassSerial == orders.AnswerSerial;
                double stopOnTheTrack = AiSignalStand.StopShortOf(passedLineAt, runsReverse);
                double metresToIt = AiSignalStand.Ahead(stopOnTheTrack, front, runsReverse);
                double setDownFor = AiSafetyStop.StandSeconds(stopInstruction, orders.AnswerStopSeconds);
                // Outside a safety stop, a passed signal that is also the starter ahead counts as
                // a platform stand.
                bool platformStand = !safetyStop && passedLine >= 0 && passedLine == instructions.Starter;
                bool atRest = AiSafetyStop.AtRest(speed);
                AiSafetyStopPhase phase = driven.Phase;
                // Without a matching authority the stop is treated as resumed; under forced
                // control the phase is left as it was.
                if (!passingThisSection) {
                    driven.Phase = AiSafetyStopPhase.Resumed;
                } else if (!forceControl) {
                    // From None the phase is chosen by Begin from distance and rest; after that
                    // Next advances it using the time spent in the phase and the required standing
                    // time.
                    driven.Phase = driven.Phase == AiSafetyStopPhase.None ? AiSafetyStop.Begin(metresToIt, atRest, platformStand) : AiSafetyStop.Next(driven.Phase, metresToIt, atRest, driven.PhaseSeconds, setDownFor, false);
                }
                // A phase change resets the phase timer and is logged; otherwise the call's
                // elapsed time is added.
                if (driven.Phase != phase) {
                    driven.PhaseSeconds = 0.0;
                    Program.FileSystem.AppendToLogFile("multiplayer: AI train " + trainId + (safetyStop ? " safety stop" : " stop before passing") + " at the signal at " + Metres(passedLineAt) + ": " + phase + " -> " + driven.Phase + ", at " + Metres(front) + ".", true);
                    MultiplayerTestMetrics.Emit("ai_safety_stop_phase", ("trainId", trainId), ("from", phase.ToString()), ("phase", driven.Phase.ToString()), ("sectionIndex", orders.PassSection), ("metresShort", AiSignalStand.Ahead(passedLineAt, front, runsReverse)), ("speedKph", speed * 3.6), ("instruction", stopInstruction.ToString()), ("platformStand", platformStand));
                } else driven.PhaseSeconds += elapsed;
                status.SafetyStopPhase = driven.Phase;
                status.SafetyStopPhaseSeconds = driven.PhaseSeconds;
                if (passingThisSection && !forceControl) {
                    // Waiting holds the train where it is; phases that hold short set a stop point
                    // short of the signal instead.
                    if (driven.Phase == AiSafetyStopPhase.Waiting) instructions.Hold = true;
                    else if (AiSafetyStop.HoldsShort(driven.Phase)) instructions.StopShort(stopOnTheTrack, front, runsReverse);
                    instructions.LimitKph = Math.Min(instructions.LimitKph, AiSafetyStop.LimitKph(driven.Phase, AiSafetyStop.ApproachKph(stopInstruction, orders.AnswerApproachSpeedKph, orders.PassLimitKph), orders.PassLimitKph));
                    // Counted as at the signal while waiting, or when stopped in the Stopped
                    // phase.
                    if (driven.Phase == AiSafetyStopPhase.Waiting || (driven.Phase == AiSafetyStopPhase.Stopped && stopped)) {
                        instructions.Explains = true;
                        instructions.Cause = AiIdleCause.AtPassingOccasion;
                        if (instructions.Rung == RequestRung.None) instructions.Say(RequestRung.AtSignal, AiStatus.Holding, safetyStop ? "Safety stop short of the signal at " + Metres(passedLineAt) + ": standing " + Seconds(orders.AnswerStopSeconds) + ", then passing at " + Kph(orders.PassLimitKph) + "." : "Stopped short of the signal at " + Metres(passedLineAt) + " before passing it " + PassingWords(orders) + ".");
                    } else if (!stopped && instructions.Rung == RequestRung.None) {
                        if (driven.Phase == AiSafetyStopPhase.Passing) instructions.Say(RequestRung.Running, orders.PassLimitKph > 0.0 ? AiStatus.Proceeding : AiStatus.Running, safetyStop ? "Passing the signal at " + Metres(passedLineAt) + " at " + Kph(orders.PassLimitKph) + " after its safety stop, on " + Named(orders.PassBy) + "'s authority." : PassingDetail(orders, passedLineAt));
                        else {
                            // Approaching under a normal-proceed instruction reports Running, any
                            // other instruction Proceeding.
                            AiStatus rolling = stopInstruction == AiRequestInstruction.SignalProceedNormal ? AiStatus.Running : AiStatus.Proceeding;
                            instructions.Say(RequestRung.Running, rolling, safetyStop ? "Safety stop: approaching the signal at " + Metres(passedLineAt) + " at " + Kph(orders.AnswerApproachSpeedKph) + ", to stop about " + Metres(AtTheBuffersWithin) + " short." : "Stopping about " + Metres(AtTheBuffersWithin) + " short of the signal at " + Metres(passedLineAt) + " before passing it " + PassingWords(orders) + ".");
                        }
                    }
                }
            } else if (passedLine >= 0 && !forceControl) {
                // A plain pass with no stop first: a positive pass limit caps the speed, a zero
                // one leaves it alone.
                if (orders.PassLimitKph > 0.0) instructions.LimitKph = Math.Min(instructions.LimitKph, orders.PassLimitKph);
                if (!stopped && instructions.Rung == RequestRung.None) instructions.Say(RequestRung.Running, orders.PassLimitKph > 0.0 ? AiStatus.Proceeding : AiStatus.Running, PassingDetail(orders, passedLineAt));
            }

            // With a follow-up armed, the train is made to stop short of the next signal beyond
            // the one it was authorised to pass.
            if (orders.FollowUpArmed && passedLine >= 0 && orders.PassSection == passedLine && lineBeyond >= 0 && !forceControl) {
                double stopNear = AiSignalStand.StopShortOf(lineBeyondAt, runsReverse);
                instructions.StopShort(stopNear, front, runsReverse);
                instructions.InForce = true;
                AiSignalFacts facts = AiSignalReading.Read(sections[lineBeyond], secondsSinceMidnight, train);
                // AtFollowUp decides from the stop, the counted crossing, whether that signal is
                // the nearest ahead, the distances and the enforced-danger rule whether the train
                // has met the follow-up signal.
                bool metIt = AiSignalStand.AtFollowUp(stopped, driven.PassedDone >= orders.PassSerial, AiSignalReading.NearestAhead(sections, front, runsReverse) == lineBeyond, AiSignalStand.Ahead(stopNear, front, runsReverse), facts.Rule.EnforcedDanger, AiSignalStand.Ahead(lineBeyondAt, front, runsReverse), RedSignalWaitingWithin);
                if (metIt) {
                    UnknownSignalRule.Verdict(facts.Rule, out condition);
                    status.FollowUpArrivedSection = lineBeyond;
                    Describe(status, sections, lineBeyond, facts, condition, front, runsReverse, secondsSinceMidnight);
                    instructions.Explains = true;
                    instructions.Cause = AiIdleCause.HoldingAtTheLine;
                    // Logged and counted once per authority, by remembering its serial.
                    if (driven.FollowUpNoted != orders.PassSerial) {
                        driven.FollowUpNoted = orders.PassSerial;
                        Program.FileSystem.AppendToLogFile("multiplayer: AI train " + trainId + " stopped at the follow-up signal at " + Metres(lineBeyondAt) + " (section " + lineBeyond + ", " + AiRequests.InWords(facts.Indication) + "), " + Metres(AiSignalStand.Ahead(lineBeyondAt, front, runsReverse)) + " short, after passing the signal at " + Metres(passedLineAt) + " at normal speed on " + Named(orders.PassBy) + "'s authority; reporting in.", true);
                        MultiplayerTestMetrics.Emit("ai_followup_signal_arrived", ("trainId", trainId), ("sectionIndex", lineBeyond), ("signalPosition", lineBeyondAt), ("metresShort", AiSignalStand.Ahead(lineBeyondAt, front, runsReverse)), ("indication", facts.Indication.ToString()));
                    }
                }
            }

            /* The signal being looked at: the one explicitly asked about, or else the next one the train is set to meet, else nothing. */
            bool asked = orders.HasRequest && (orders.RequestKind == AiRequestKind.UnknownSignal || orders.RequestKind == AiRequestKind.FollowUpSignal) && sections != null && orders.RequestSection >= 0 && orders.RequestSection < sections.Length;
            // Signals ahead are read for this train only while it is enabled, not immobilised, not
            // held for a violation, and driven by the AI on rail 0.
            bool stoppedAtUnmanned = orders.Enabled && !orders.Immobilized && !train.MultiplayerImmobilized && !violationHeld && !forceControl && !playerDrives && OnRail0(train);
            int watched = -1;
            if (asked) {
                watched = orders.RequestSection;
            } else if (stoppedAtUnmanned && sections != null) {
                // Look-ahead distance grows with the square of speed: at 20 m/s it is 400 / 1.4,
                // about 286 m, plus AtTheBuffersWithin and 60 m; it is stretched to reach the
                // starter when there is one.
                double ahead = speed * speed / 1.4 + AtTheBuffersWithin + 60.0;
                if (instructions.Starter >= 0) ahead = Math.Max(ahead, AiSignalStand.Ahead(sections[instructions.Starter].TrackPosition, front, runsReverse));
                watched = SignalToRead(sections, front, runsReverse, ahead, passedLine, secondsSinceMidnight, train);
            }
            if (watched >= 0) {
                AiSignalFacts facts = AiSignalReading.Read(sections[watched], secondsSinceMidnight, train);
                UnknownSignalVerdict verdict = UnknownSignalRule.Verdict(facts.Rule, out application);
                double at = sections[watched].TrackPosition;
                // The stand point is set short of the signal, taking account of any station stop
                // before it.
                double whereItStands = AiSignalStand.StandShortOf(at, runsReverse, StationStopBefore(train, at, front, runsReverse));
                bool stateUnknown = UnknownSignalRule.Reports(verdict);
                if (!forceControl && !playerDrives && (UnknownSignalRule.StopsShort(verdict) || asked)) {
                    double metres = AiSignalStand.Ahead(whereItStands, front, runsReverse);
                    // When not asked, the train is held where it is if the stand point is 30 m or
                    // more behind the front or the distance is NaN: at -40 m it holds, at -10 m it
                    // stops short.
                    if (asked ? AiSignalStand.HoldsWhereItStands(stopped, metres) : !(metres > -30.0)) instructions.Hold = true;
                    else instructions.StopShort(whereItStands, front, runsReverse);
                    instructions.InForce = true;
                    if (stopped) instructions.Explains = true;
                }
                // A signal request holds departure and reports that the train is waiting, whatever
                // the signal shows.
                if (asked && !forceControl && !playerDrives) {
                    instructions.HoldDeparture = true;
                    instructions.Explains = true;
                    instructions.InForce = true;
                    instructions.Cause = AiIdleCause.HoldingAtTheLine;
                    instructions.Say(RequestRung.Asking, AiStatus.Waiting, SignalRequestDetail(orders, at));
                }
                // Described only if no follow-up arrival was reported, or it was at this same
                // signal, so the follow-up description is not overwritten.
                if (stateUnknown && (status.FollowUpArrivedSection < 0 || status.FollowUpArrivedSection == watched)) {
                    Describe(status, sections, watched, facts, application, front, runsReverse, secondsSinceMidnight);
                    NoteCondition(trainId, driven, watched, application, facts, at, front, runsReverse);
                } else {
                    // Nothing to report, so the noted condition is cleared and will be noted
                    // afresh next time.
                    driven.ConditionNotedSection = -1;
                    driven.ConditionNoted = AiSignalCondition.None;
                }
                // While boarding at a station no warning is given about the signal.
                bool atAnUnmannedStop = train.Station >= 0 && train.StationState == TrainStopState.Boarding;
                if (!asked && !atAnUnmannedStop && (stateUnknown || verdict == UnknownSignalVerdict.MeansStopInactiveProtection) && instructions.Rung == RequestRung.None) {
                    // The reason names an inactive section device showing stop, or else the
                    // indication and whether the device is Active.
                    string why = verdict == UnknownSignalVerdict.MeansStopInactiveProtection ? "showing stop over a section device that is Inactive" : "indication " + AiRequests.InWords(facts.Indication) + ", section device " + (facts.Rule.ProtectionActive ? "Active" : "Inactive");
                    if (stopped) {
                        instructions.Explains = true;
                        instructions.Cause = AiIdleCause.RedSignal;
                        instructions.Say(RequestRung.AtSignal, AiStatus.Warning, "Stopped short of the signal at " + Metres(at) + ": " + why + ".");
                    } else if (UnknownSignalRule.StopsShort(verdict)) instructions.Say(RequestRung.AtSignal, AiStatus.Running, "Stopping short of the signal at " + Metres(at) + ": " + why + ".");
                }
            } else {
                // No signal watched, so any noted condition is cleared.
                driven.ConditionNotedSection = -1;
                driven.ConditionNoted = AiSignalCondition.None;
            }

            // Report the pass and restriction bookkeeping so the state survives a change of
            // driver.
            status.PassedSerial = driven.PassedDone;
            status.PassedPosition = driven.PassedPosition;
            status.PassedSpeedKph = driven.PassedSpeedKph;
            status.RestrictionDoneSerial = driven.RestrictionDone;

            return instructions;
        }
    }
}
