/*
 * Runs the questions a train asks the dispatchers. Raise opens one under a new RequestSerial, and
 * CopyFacts copies in what the train saw. RefuseAnswer and ApplyAnswer take a dispatcher's answer,
 * which may hold the question, grant a pass past a signal or authorise a departure.
 * ApplyRequestStatus follows the train's reports: it moves the answer, pass and restriction
 * serials, retires a pass once done, raises follow-up and overshoot questions and ends questions
 * whose condition has cleared. EndRequest closes a question but leaves its kind and facts in
 * place.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Multiplayer.Data {
    public sealed partial class AiOrdersBook {
        /// <summary>
        /// End the train's open question (if any) and withdraw any authority its answer gave.
        /// </summary>
        public AiOrdersData CloseRequest(int trainId, AiRequestEnd end, long nowMs) => CloseRequest(trainId, end, nowMs, out _, out _);

        /// <summary>
        /// <paramref name="requestEnded"/> says whether a question was ended, and <paramref name="withdrawnSection"/> which section's pass authority was withdrawn (-1 for none).
        /// </summary>
        public AiOrdersData CloseRequest(int trainId, AiRequestEnd end, long nowMs, out bool requestEnded, out int withdrawnSection) {
            requestEnded = false;
            withdrawnSection = -1;
            lock (lockObject) {
                if (!orders.TryGetValue(trainId, out AiOrdersData current)) return null;
                // Read first, since DropPassAuthority sets PassSection to -1.
                int senior = current.PassSection;
                if (current.HasRequest) {
                    // AiRequestEnd.None is taken as HandedBack.
                    EndRequest(current, end == AiRequestEnd.None ? AiRequestEnd.HandedBack : end);
                    requestEnded = true;
                }
                bool dropped = DropPassAuthority(current);
                if (dropped) withdrawnSection = senior;
                // With no question and no pass authority, nothing is written and null is returned.
                if (!requestEnded && !dropped) return null;
                current.UpdatedUnixMs = nowMs;
                current.Revision++;
                return current.Copy();
            }
        }

        /// <summary>
        /// Which trains have a question standing against them right now.
        /// </summary>
        public List<int> TrainsWithRequests() {
            lock (lockObject) {
                return orders.Values.Where(o => o.HasRequest).Select(o => o.TrainId).ToList();
            }
        }

        /// <summary>
        /// The trains with an open question, or with an answer still standing (see <see cref="AnswerStands"/>).
        /// </summary>
        public List<int> TrainsWithRequestsOrAnswers() {
            lock (lockObject) {
                return orders.Values.Where(o => o.HasRequest || AnswerStands(o)).Select(o => o.TrainId).ToList();
            }
        }

        /// <summary>
        /// Whether the train is still acting on a dispatcher's answer: a pass that stands, a follow-up armed, or a safety stop that is not done.
        /// </summary>
        private static bool AnswerStands(AiOrdersData orders) {
            // A Done safety stop counts as finished, as does None.
            return orders.PassSection >= 0 || orders.FollowUpArmed || orders.PassedSection >= 0 ||
                   (orders.SafetyStopPhase != AiSafetyStopPhase.None && orders.SafetyStopPhase != AiSafetyStopPhase.Done);
        }

        private static bool DropPassAuthority(AiOrdersData orders) {
            // Returns whether an answer stood before everything was cleared; a Done safety-stop
            // phase is kept as it is.
            bool had = AnswerStands(orders);
            orders.PassSection = -1;
            orders.PassLimitKph = 0;
            orders.FollowUpArmed = false;
            orders.PassedSection = -1;
            if (orders.SafetyStopPhase != AiSafetyStopPhase.None && orders.SafetyStopPhase != AiSafetyStopPhase.Done) {
                orders.SafetyStopPhase = AiSafetyStopPhase.None;
                orders.SafetyStopPhaseSinceUnixMs = 0;
            }
            return had;
        }

        private static bool MayRaise(AiOrdersData current, AiStatusData facts) {
            if (current.HasRequest || current.ForceControl) return false;
            // A new question waits until the train has consumed the latest answer: AnswerSerial 3
            // refuses with 2 consumed and allows with 3.
            return facts.AnswerConsumedSerial >= current.AnswerSerial;
        }

        private static void Raise(AiOrdersData current, AiRequestKind kind, AiStatusData facts, long sinceUnixMs, long nowMs) {
            // The new serial is above both the last question and the question the last answer
            // named. RequestSerial 6 and AnswerRequestSerial 4 give 7, so no answer already given
            // can match it.
            current.RequestSerial = Math.Max(current.RequestSerial, current.AnswerRequestSerial) + 1;
            current.RequestKind = kind;
            current.RequestState = AiRequestState.Open;
            current.RequestRaisedUnixMs = nowMs;
            // A since-time of 0 or less is taken as now.
            current.RequestSinceUnixMs = sinceUnixMs > 0 ? sinceUnixMs : nowMs;
            current.RequestHoldUntilUnixMs = 0L;
            current.RequestEnd = AiRequestEnd.None;
            CopyFacts(current, facts, kind);
            current.RequestReason = AiRequests.ReasonFor(current);
        }

        private static void CopyFacts(AiOrdersData current, AiStatusData facts, AiRequestKind kind) {
            // Overshoot facts are kept only for an overshoot question, and the signal section only
            // for a follow-up or unknown-signal question.
            bool overshoot = kind == AiRequestKind.StationOvershoot;
            current.RequestStationIndex = overshoot ? facts.OvershootStationIndex : -1;
            current.RequestStopPosition = overshoot ? facts.OvershootStopPosition : double.NaN;
            current.RequestOvershootMetres = overshoot ? facts.OvershootMetres : 0;
            current.RequestCarsAtPlatform = overshoot ? facts.CarsAtPlatform : 0;
            int localSignal = kind == AiRequestKind.FollowUpSignal ? facts.FollowUpArrivedSection
                : kind == AiRequestKind.UnknownSignal ? facts.ConditionSection : -1;
            current.RequestSection = localSignal;
            // The condition details come from the report only when it saw the same section the
            // question is about. Otherwise they are left empty, and the section device counts as
            // active.
            bool sawIt = localSignal >= 0 && facts.ConditionSection == localSignal;
            current.RequestCondition = sawIt ? facts.ConditionKind : AiSignalCondition.None;
            current.RequestIndication = sawIt ? facts.ConditionIndication : AiSignalIndication.Unknown;
            current.RequestFailureEffect = sawIt ? facts.ConditionFailureEffect : SignalFailureEffect.None;
            current.RequestSectionDeviceActive = !sawIt || facts.ConditionSectionDeviceActive;
            current.RequestSignalPosition = sawIt ? facts.ConditionSignalPosition : double.NaN;
            current.RequestDistance = sawIt ? facts.ConditionDistance : double.NaN;
            current.RequestLastSignalSection = overshoot ? -1 : facts.LastSignalSection;
            current.RequestLastSignalIndication = overshoot ? AiSignalIndication.Unknown : facts.LastSignalIndication;
            current.RequestNextSignalSection = overshoot ? -1 : facts.NextSignalSection;
            current.RequestNextSignalIndication = overshoot ? AiSignalIndication.Unknown : facts.NextSignalIndication;
            bool crossover = kind == AiRequestKind.CrossoverHold || kind == AiRequestKind.CrossoverConflict;
            current.RequestCrossoverId = crossover ? (facts.CrossoverConnectionId ?? string.Empty) : string.Empty;
            current.RequestCrossoverRail = crossover ? facts.CrossoverToRail : 0;
            current.RequestCrossoverPosition = crossover ? facts.CrossoverHoldPosition : double.NaN;
            current.RequestCrossoverCause = crossover ? facts.CrossoverCause : CrossoverHoldCause.None;
            current.RequestCrossoverDetail = crossover ? (facts.CrossoverReason ?? string.Empty) : string.Empty;
            // A crossover question is not about a signal, so the signal fields stand empty.
            if (crossover) {
                current.RequestSection = -1;
                current.RequestCondition = AiSignalCondition.None;
                current.RequestIndication = AiSignalIndication.Unknown;
                current.RequestSignalPosition = double.NaN;
                current.RequestDistance = double.NaN;
                current.RequestLastSignalSection = -1;
                current.RequestNextSignalSection = -1;
            }
        }

        /// <summary>
        /// Only the state, the end and the hold time change; RequestKind and the facts stay, and
        /// RefuseAnswer and RaiseRouteComplete read them afterwards.
        /// </summary>
        private static void EndRequest(AiOrdersData current, AiRequestEnd end) {
            current.RequestState = AiRequestState.None;
            current.RequestEnd = end;
            current.RequestHoldUntilUnixMs = 0L;
        }

        private static bool ApplyRequestStatus(AiOrdersData current, AiStatusData status, long nowMs, AiRequestChange change) {
            bool changed = false;

            // Clamped as in ApplyStatus: the larger of held and reported, never past the serial
            // issued.
            int answered = Math.Min(Math.Max(current.AnswerConsumedSerial, status.AnswerConsumedSerial), current.AnswerSerial);
            if (answered != current.AnswerConsumedSerial) { current.AnswerConsumedSerial = answered; changed = true; }

            int passed = Math.Min(Math.Max(current.PassedSerial, status.PassedSerial), current.PassSerial);
            // When the train reports passing, the pass section is copied to PassedSection and the
            // report's position and speed go into the change record.
            if (passed != current.PassedSerial) {
                current.PassedSerial = passed;
                if (current.PassSection >= 0) current.PassedSection = current.PassSection;
                current.PassedUnixMs = nowMs;
                change.Passed = true;
                change.PassedSection = current.PassedSection;
                change.PassedPosition = status.PassedPosition;
                change.PassedSpeedKph = status.PassedSpeedKph;
                changed = true;
            }

            // Restriction-done is clamped by AnswerSerial, the answer it refers to.
            int restrictionDone = Math.Min(Math.Max(current.RestrictionDoneSerial, status.RestrictionDoneSerial), current.AnswerSerial);
            if (restrictionDone != current.RestrictionDoneSerial) {
                current.RestrictionDoneSerial = restrictionDone;
                change.RestrictionDone = true;
                change.RestrictionDoneSerial = restrictionDone;
                changed = true;
            }

            // A pass retires when the restriction done reaches the pass's serial: PassSerial 5
            // with RestrictionDoneSerial 5 clears the pass, the follow-up and the passed section.
            if (current.PassSection >= 0 && current.PassSerial > 0 && current.RestrictionDoneSerial >= current.PassSerial) {
                change.Retired = true;
                change.RetiredSection = current.PassSection;
                current.PassSection = -1;
                current.PassLimitKph = 0;
                current.FollowUpArmed = false;
                current.PassedSection = -1;
                changed = true;
            }

            // Safety-stop phases are taken only for the latest answer the train has consumed, and
            // only when the phase changed.
            if (current.AnswerSerial > 0 && status.AnswerConsumedSerial == current.AnswerSerial && status.SafetyStopPhase != current.SafetyStopPhase
                && Enum.IsDefined(typeof(AiSafetyStopPhase), status.SafetyStopPhase)) {
                double seconds = status.SafetyStopPhaseSeconds;
                if (!(seconds >= 0) || double.IsInfinity(seconds)) seconds = 0;
                current.SafetyStopPhase = status.SafetyStopPhase;
                // The phase start is worked back from how long the train reports being in it: at
                // 100000 ms with 2.5 s, it began at 97500 ms. A negative, NaN or infinite time
                // counts as 0.
                current.SafetyStopPhaseSinceUnixMs = status.SafetyStopPhase == AiSafetyStopPhase.None ? 0 : nowMs - (long)Math.Round(seconds * 1000.0);
                change.PhaseChanged = true;
                changed = true;
            }

            // True once the train has consumed every answer issued.
            bool answeredNow = status.AnswerConsumedSerial >= current.AnswerSerial;
            if (!current.HasRequest) {
                // No new question is raised while an answer is unconsumed or Force Control is on.
                if (!answeredNow || current.ForceControl) return changed;
                // A proceed at normal speed arms a follow-up. A later report with a follow-up
                // arrival section raises the follow-up question and disarms it.
                if (status.FollowUpArrivedSection >= 0 && current.FollowUpArmed) {
                    Raise(current, AiRequestKind.FollowUpSignal, status, nowMs, nowMs);
                    current.FollowUpArmed = false;
                    change.Raised = AiRequestKind.FollowUpSignal;
                    return true;
                }

                if (status.OvershootStationIndex >= 0) {
                    double stoppedFor = status.OvershootSeconds;
                    // The question dates from when the train stopped: stopped for 30 s at 100000
                    // ms gives 70000 ms.
                    long since = stoppedFor >= 0 && !double.IsInfinity(stoppedFor) ? nowMs - (long)Math.Round(stoppedFor * 1000.0) : nowMs;
                    Raise(current, AiRequestKind.StationOvershoot, status, since, nowMs);
                    change.Raised = AiRequestKind.StationOvershoot;
                    return true;
                }
                return changed;
            }

            // While an overshoot question is open at the same station, the reason is redone when
            // the cars beside the platform change or the overshoot changes by a metre or more. 3.4
            // m to 3.9 m is ignored; 3.4 m to 4.5 m is taken.
            if (current.RequestOpen && current.RequestKind == AiRequestKind.StationOvershoot && status.OvershootStationIndex == current.RequestStationIndex) {
                bool metresChanged = !double.IsNaN(status.OvershootMetres) && !double.IsInfinity(status.OvershootMetres) &&
                                     (double.IsNaN(current.RequestOvershootMetres) || Math.Abs(status.OvershootMetres - current.RequestOvershootMetres) >= 1.0);
                if (metresChanged || status.CarsAtPlatform != current.RequestCarsAtPlatform) {
                    if (metresChanged) current.RequestOvershootMetres = status.OvershootMetres;
                    current.RequestCarsAtPlatform = status.CarsAtPlatform;
                    current.RequestReason = AiRequests.ReasonFor(current);
                    changed = true;
                }
                return changed;
            }

            if (current.RequestKind == AiRequestKind.CrossoverHold && answeredNow) {
                // A crossover hold ends as cleared when the train stops holding or holds at a
                // different connection.
                if (!AiCrossoverHoldWatch.IsHolding(status) || status.CrossoverConnectionId != current.RequestCrossoverId) {
                    change.EndedKind = current.RequestKind;
                    change.EndedSerial = current.RequestSerial;
                    EndRequest(current, AiRequestEnd.ConditionCleared);
                    change.Ended = AiRequestEnd.ConditionCleared;
                    return true;
                }
                // An open hold's cause and detail are updated only when the report gives a reason
                // that differs and also a different cause.
                if (current.RequestOpen && !string.IsNullOrEmpty(status.CrossoverReason) && status.CrossoverReason != current.RequestCrossoverDetail && status.CrossoverCause != current.RequestCrossoverCause) {
                    current.RequestCrossoverCause = status.CrossoverCause;
                    current.RequestCrossoverDetail = status.CrossoverReason;
                    current.RequestReason = AiRequests.ReasonFor(current);
                    return true;
                }
                return changed;
            }
            if (current.RequestOpen && current.RequestKind == AiRequestKind.UnknownSignal && answeredNow) {
                // An unknown-signal question ends when the condition clears or moves to another
                // section. NowShows reports what that signal shows now, from the condition or
                // next-signal fields, else Unknown.
                if (status.ConditionKind == AiSignalCondition.None || status.ConditionSection != current.RequestSection) {
                    change.EndedKind = current.RequestKind;
                    change.EndedSerial = current.RequestSerial;
                    change.EndedSection = current.RequestSection;
                    change.NowShows = status.ConditionSection == current.RequestSection ? status.ConditionIndication
                        : status.NextSignalSection == current.RequestSection ? status.NextSignalIndication : AiSignalIndication.Unknown;
                    EndRequest(current, AiRequestEnd.ConditionCleared);
                    change.Ended = AiRequestEnd.ConditionCleared;
                    return true;
                }
            }
            return changed;
        }

        /// <summary>
        /// The checks run in order and the first refusal wins. A question must stand, and the
        /// answer must name its current serial and fit its kind, with its numbers in range. No open
        /// alert, signal violation or, for a moving answer, Force Control may stand in the way.
        /// </summary>
        private static string RefuseAnswer(AiCommandData command, AiOrdersData current, SignalViolationStage violation) {
            AiRequestInstruction instruction = command.Instruction;
            // True when the command's serial is the one the last answer named.
            bool answeredThis = command.RequestSerial > 0 && current.AnswerSerial > 0 && command.RequestSerial == current.AnswerRequestSerial;
            if (!current.HasRequest) {
                // With no question standing, an answer to one already answered says who answered
                // it and how.
                if (command.RequestSerial > 0 && current.AnswerSerial > 0 && command.RequestSerial <= current.AnswerRequestSerial && current.RequestEnd == AiRequestEnd.Answered)
                    return AlreadyAnswered(current);
                switch (current.RequestEnd) {
                    case AiRequestEnd.ConditionCleared:
                        if (command.RequestSerial == current.RequestSerial) return "The train is no longer asking: the signal's condition cleared before anybody answered.";
                        break;
                    case AiRequestEnd.ForceControl:
                        if (command.RequestSerial == current.RequestSerial) return "The train is no longer asking: Force Control to Player is on.";
                        break;
                    case AiRequestEnd.HandedBack:
                        if (command.RequestSerial == current.RequestSerial) return "The train is no longer asking: the AI is not driving it any more.";
                        break;
                }
                return "The train is not waiting for an instruction.";
            }
            // A stale serial means the question changed since the dispatcher saw it; if the stale
            // one is the one already answered, that answer is named instead.
            if (command.RequestSerial != current.RequestSerial) {
                if (answeredThis) return AlreadyAnswered(current);
                return "That request has changed since it was shown: the train is now asking about " + AiRequests.InWords(current.RequestKind) + " (request " + current.RequestSerial + "). Look at it again before answering.";
            }
            if (!AiRequests.Fits(current.RequestKind, instruction)) {
                if (current.RequestKind == AiRequestKind.CrossoverHold)
                    return "Choose Hold: the train crosses by itself once the interlock lets it, and nothing a dispatcher says sends it across before then.";
                if (current.RequestKind == AiRequestKind.CrossoverConflict)
                    return "Choose who goes first: Grant TFO, Player first, or Hold both.";
                if (current.RequestKind == AiRequestKind.SpecialInstructionReport)
                    return "Choose Acknowledge, Hold or Proceed for the Special Instruction's report.";
                if (current.RequestKind == AiRequestKind.RouteComplete)
                    return "Plan the TFO a new route, dispose of it, or choose Hold: it waits at the end of its route until one of those.";
                if (current.RequestKind != AiRequestKind.StationOvershoot)
                    return "Choose one of the signal instructions: proceed at restricted speed, hold, safety stop and proceed, or proceed at normal speed.";
                return "Choose one of the overshoot instructions: proceed, open the doors here, or leave at restricted speed.";
            }
            if (AiRequests.NeedsSpeed(instruction) && (!(command.SpeedKph > 0) || command.SpeedKph > MaximumSpeedKph))
                return "Give a speed between 1 and " + MaximumSpeedKph.ToString("0") + " km/h.";
            if (instruction == AiRequestInstruction.SignalSafetyStop && (!(command.ApproachSpeedKph > 0) || command.ApproachSpeedKph > MaximumSpeedKph))
                return "Give an approach speed between 1 and " + MaximumSpeedKph.ToString("0") + " km/h.";
            if (instruction == AiRequestInstruction.SignalSafetyStop && (!(command.StopSeconds >= AiRequests.MinimumStopSeconds) || command.StopSeconds > AiRequests.MaximumStopSeconds))
                return "Give how long the train is to stand at the safety stop, between 5 and 600 seconds.";
            // A MaxHoldSeconds of 0 means until released and skips the range check.
            if (instruction == AiRequestInstruction.SignalHold && command.MaxHoldSeconds != 0 && (!(command.MaxHoldSeconds >= AiRequests.MinimumHoldSeconds) || command.MaxHoldSeconds > AiRequests.MaximumHoldSeconds))
                return "Give a maximum hold time between 1 minute and 1 hour, or Until Released.";
            if (instruction == AiRequestInstruction.SignalProceedNormal && !command.Confirmed)
                return "Proceeding at normal speed past a signal whose condition is unknown has to be confirmed.";
            if (current.AlertOpen)
                return "Acknowledge the train's alert first" + (string.IsNullOrEmpty(current.AlertReason) ? "." : ": " + current.AlertReason);
            if (violation != SignalViolationStage.None)
                return "Clear the train's signal violation first: it passed a signal at danger and its reset is not complete.";
            if (current.ForceControl && AiRequests.IsMovement(instruction))
                return ForceControlRefusal;
            // Opening the doors here needs at least one car still beside the platform.
            if (instruction == AiRequestInstruction.OvershootOpenDoors && current.RequestCarsAtPlatform <= 0)
                return "No car of the train is beside the platform any more, so its doors cannot be opened here.";
            return null;
        }

        private static string AlreadyAnswered(AiOrdersData current) {
            return "Already answered by " + (string.IsNullOrEmpty(current.AnswerBy) ? "another dispatcher" : current.AnswerBy) + ": "
                + AiRequests.InWords(current.AnswerInstruction, current.AnswerSpeedKph, current.AnswerApproachSpeedKph, current.AnswerStopSeconds, current.AnswerMaxHoldSeconds) + ".";
        }

        private static void ApplyAnswer(AiOrdersData next, AiCommandData command, long nowMs, AiRequestChange change) {
            AiRequestInstruction instruction = command.Instruction;
            // One above the larger of issued and consumed, so every answer gets a new serial.
            next.AnswerSerial = Math.Max(next.AnswerSerial, next.AnswerConsumedSerial) + 1;
            next.AnswerRequestSerial = next.RequestSerial;
            next.AnswerInstruction = instruction;
            // Values that do not belong to the chosen instruction are stored as 0.
            next.AnswerSpeedKph = AiRequests.NeedsSpeed(instruction) ? command.SpeedKph : 0;
            next.AnswerApproachSpeedKph = instruction == AiRequestInstruction.SignalSafetyStop ? command.ApproachSpeedKph : 0;
            next.AnswerStopSeconds = instruction == AiRequestInstruction.SignalSafetyStop ? command.StopSeconds : 0;
            next.AnswerMaxHoldSeconds = instruction == AiRequestInstruction.SignalHold ? command.MaxHoldSeconds : 0;
            next.AnswerBy = command.DispatcherName ?? string.Empty;
            next.AnswerUnixMs = nowMs;
            next.SafetyStopPhase = AiSafetyStopPhase.None;
            next.SafetyStopPhaseSinceUnixMs = 0L;
            change.Answered = true;
            change.AnsweredKind = next.RequestKind;
            change.AnsweredSerial = next.RequestSerial;

            // A hold keeps the question, under a fresh serial, until it is released or its time is up.
            if (instruction == AiRequestInstruction.SignalHold) {
                next.RequestSerial++;
                next.RequestState = AiRequestState.Held;
                // A 90 s hold ends at now plus 90000 ms; 0 leaves the hold until released, and
                // ExpireRequestHolds then skips it.
                next.RequestHoldUntilUnixMs = command.MaxHoldSeconds > 0 ? nowMs + (long)Math.Round(command.MaxHoldSeconds * 1000.0) : 0L;
                change.Held = true;
                return;
            }

            // A pass is granted only for a question about a signal section. A normal-speed pass
            // carries no limit and arms the follow-up.
            if (AiRequests.GrantsPass(instruction) && next.RequestSection >= 0) {
                next.PassSection = next.RequestSection;
                next.PassLimitKph = instruction == AiRequestInstruction.SignalProceedNormal ? 0 : command.SpeedKph;
                next.PassSerial = next.AnswerSerial;
                next.PassBy = next.AnswerBy;
                next.PassUnixMs = nowMs;
                change.PassGranted = true;
                next.FollowUpArmed = instruction == AiRequestInstruction.SignalProceedNormal;
            }

            // A ReportProceed answer releases any hold, steps Hold authority down to Restricted,
            // and drops every run's ownership of the hold.
            if (instruction == AiRequestInstruction.ReportProceed && (next.Hold != AiHoldKind.None || next.Authority == AiAuthority.Hold)) {
                ClearHold(next);
                if (next.Authority == AiAuthority.Hold) next.Authority = AiAuthority.Restricted;
                foreach (SpecialInstructionProgressData run in next.SpecialInstructionProgress)
                    run.Owned.RemoveAll(o => o.Kind == SpecialControls.Hold);
            }

            // Proceeding after an overshoot under Supervised authority also authorises the
            // departure, one above the consumed serial.
            if ((instruction == AiRequestInstruction.OvershootProceed || instruction == AiRequestInstruction.OvershootLeaveRestricted) && next.Authority == AiAuthority.Supervised) {
                next.DepartureSerial = next.DepartureConsumedSerial + 1;
                change.DepartureAuthorised = true;
            }

            // Any answer other than a hold ends the question as answered.
            EndRequest(next, AiRequestEnd.Answered);
            change.Ended = AiRequestEnd.Answered;
            change.EndedKind = change.AnsweredKind;
            change.EndedSerial = change.AnsweredSerial;
        }
    }
}
