/*
 * Keeps the dispatchers' standing orders for AI-driven trains, one AiOrdersData entry per train
 * id, in a dictionary guarded by lockObject. A dispatcher's command enters through the Apply
 * overloads, which all forward to the longest one. That overload runs the stateless checks, then
 * the checks against the stored entry, builds the result on a copy and stores it, handing back
 * another copy plus change records through its out parameters. The train's reports come back
 * through ApplyStatus, which moves each consumed serial up towards the serial a command issued and
 * passes request, recovery and journey reporting to helpers. Alerts, requests, seeding, the
 * takeover reset and held-request expiry each raise Revision when they write.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Multiplayer.Data {
    public sealed partial class AiOrdersBook {
        /// <summary>Highest speed a speed control may set.</summary>
        public const double MaximumSpeedKph = 300.0;

        /// <summary>
        /// Counts only positioned speed controls: Apply refuses a seventeenth SetSpeedControl with
        /// both ends given. A command without both ends replaces the single open-ended limit and is
        /// never counted against this.
        /// </summary>
        public const int MaximumSpeedControls = 16;

        public const int MaximumSpeedControlsOnTheWire = 1024;

        /// <summary>How many horn events the book keeps at once.</summary>
        public const int MaximumHornEvents = 32;

        public const int MaximumHornEventsOnTheWire = 1024;
        /// <summary>
        /// Refuse compares with !(seconds &gt;= 0.1), so both 0.05 s and a NaN duration are
        /// refused; 0.1 s itself is accepted.
        /// </summary>
        public const double MinimumHornSeconds = 0.1;

        /// <summary>How long a horn event may ask to sound for.</summary>
        public const double MaximumHornSeconds = 30.0;

        /// <summary>
        /// Put in front of a request's reason when its hold time runs out. It ends in a space so
        /// the old reason reads on after it, and StripHoldExpired takes earlier copies off first so
        /// a request that expires twice still carries it once.
        /// </summary>
        public const string HoldExpiredReason = "Hold time expired. ";
        /// <summary>
        /// Five minutes in milliseconds: 5 × 60000 = 300000.
        /// </summary>
        public const long HandBackWindowMs = 5 * 60000L;
        /// <summary>Two positions this close are one place, measured along the track.</summary>
        public const double HandBackSameWaitWithin = 2.0;
        public const string HandBackRefusedAlert = "The train could not be handed over: ";

        /// <summary>
        /// Returned by Apply when Force Control is on and ForceControlForbids the command, and by
        /// RefuseAnswer when an answer would move the train.
        /// </summary>
        public const string ForceControlRefusal = "Force Control to Player is on: the train is secured and the AI may not move it. Release Force Control first.";

        /// <summary>
        /// The open-ended limit the Caution quick action puts on; a lower open-ended limit already
        /// standing is left as it is.
        /// </summary>
        public const double CautionSpeedKph = 30;

        /// <summary>
        /// What the book holds for a train. Returns a copy, so nobody holds a live record.
        /// </summary>
        public AiOrdersData Get(int trainId) {
            // A train with no entry gets a fresh default that is not stored, so reading never adds
            // a train to the book.
            lock (lockObject) {
                return orders.TryGetValue(trainId, out AiOrdersData current) ? current.Copy() : AiOrdersData.Default(trainId);
            }
        }
        public List<AiOrdersData> All() {
            lock (lockObject) {
                // Every entry is copied while the lock is held, so the list is a consistent
                // snapshot and later changes to the book do not show through it.
                return orders.Values.Select(o => o.Copy()).ToList();
            }
        }

        /// <summary>
        /// Apply a dispatcher's command. Returns the new book entry, or null with <paramref name="refusal"/> set
        /// describing what is wrong with it.
        /// </summary>
        public AiOrdersData Apply(AiCommandData command, AiTrainKind kind, long nowMs, out string refusal) {
            // Each shorter Apply overload fills the extra out parameters with discards and
            // forwards to the next longer one; all of them end in the overload that takes a claim
            // change.
            return Apply(command, kind, nowMs, out refusal, out _);
        }

        public AiOrdersData Apply(AiCommandData command, AiTrainKind kind, long nowMs, out string refusal, out AiSpeedControlChange change) {
            return Apply(command, kind, nowMs, out refusal, out change, out _);
        }

        public AiOrdersData Apply(AiCommandData command, AiTrainKind kind, long nowMs, out string refusal, out AiSpeedControlChange change, out AiHornEventChange horns) {
            return Apply(command, kind, nowMs, out refusal, out change, out horns, out _);
        }

        public AiOrdersData Apply(AiCommandData command, AiTrainKind kind, long nowMs, out string refusal, out AiSpeedControlChange change, out AiHornEventChange horns, out AiDoorChange doors) {
            // Passes no work zone, so RefuseWorkZone refuses a SetWorkZoneInstruction or
            // ReleaseWorkZoneHold sent through here with a zone id above 0, as a zone no longer on
            // the railway.
            return Apply(command, kind, nowMs, null, out refusal, out change, out horns, out doors, out _);
        }

        public AiOrdersData Apply(AiCommandData command, AiTrainKind kind, long nowMs, AiWorkZoneData zone, out string refusal, out AiSpeedControlChange change, out AiHornEventChange horns, out AiDoorChange doors, out AiWorkZoneChange zones) {
            // No signal violation is passed, so RefuseAnswer never blocks an answer on a violation
            // through this overload.
            return Apply(command, kind, nowMs, zone, SignalViolationStage.None, out refusal, out change, out horns, out doors, out zones, out _);
        }

        /// <summary>
        /// Checks only the two work-zone commands and returns null for every other kind. The order
        /// matters: a missing zone id, then a zone that is gone, then one that has been stood down.
        /// A release needs nothing more. Setting an instruction must also name a real instruction
        /// and confirm a bypass. A Proceed speed must stay within both the book's maximum and the
        /// zone's limit, and a horn distance is needed when the horn is to sound.
        /// </summary>
        private static string RefuseWorkZone(AiCommandData command, AiWorkZoneData zone) {
            // In Apply, Refuse has already turned a null command away, so this guard only matters
            // to other callers.
            if (command == null) return null;
            if (command.Kind != AiCommandKind.SetWorkZoneInstruction && command.Kind != AiCommandKind.ReleaseWorkZoneHold) return null;
            if (command.WorkZoneId <= 0)
                return "Say which work zone the instruction is about.";
            if (zone == null || zone.Removed)
                return "Work zone " + command.WorkZoneId + " is no longer on the railway.";
            if (!zone.Active)
                return "Work zone " + command.WorkZoneId + (string.IsNullOrEmpty(zone.Name) ? string.Empty : " (" + zone.Name + ")") + " has been stood down. Put it back in force before giving trains instructions about it.";
            if (command.Kind == AiCommandKind.ReleaseWorkZoneHold) return null;
            // Enum.IsDefined also turns away integers cast to the enum that name no instruction.
            if (!Enum.IsDefined(typeof(AiWorkZoneInstruction), command.WorkZoneInstruction) || command.WorkZoneInstruction == AiWorkZoneInstruction.None)
                return "Choose what the train is to do at the work zone: hold before it, proceed at a speed, ask for a release, or bypass it.";
            if (command.WorkZoneInstruction == AiWorkZoneInstruction.Bypass && !command.Flag)
                return "Bypassing a work zone is an emergency override and has to be confirmed.";
            if (command.WorkZoneInstruction == AiWorkZoneInstruction.Proceed) {
                // Written as !(speed > 0) so a NaN speed is refused along with 0 and negatives;
                // 300 passes, 300.5 does not.
                if (!(command.SpeedKph > 0) || command.SpeedKph > MaximumSpeedKph)
                    return "Give a target speed between 1 and " + MaximumSpeedKph.ToString("0") + " km/h.";
                // For example, a zone limited to 40 km/h refuses a Proceed at 45 km/h but accepts
                // 40.
                if (command.SpeedKph > zone.SpeedKph)
                    return "Work zone " + zone.Id + " is limited to " + zone.SpeedKph.ToString("0.#") + " km/h, so a train cannot be told to proceed at " + command.SpeedKph.ToString("0.#") + " km/h. Lower the target, or change the zone's limit.";
            }
            // The distance is checked only when the horn is to sound: 5 m or 2500 m is refused, 10
            // m or 2000 m is accepted. An instruction without the horn is stored with 100 m
            // whatever was sent.
            if (command.WorkZoneSoundHorn && !(command.WorkZoneHornMetres >= 10.0 && command.WorkZoneHornMetres <= 2000.0))
                return "Give how far before the work zone the horn is to sound, between " + 10.0.ToString("0.#") + " and " + 2000.0.ToString("0.#") + " m.";
            return null;
        }

        public AiOrdersData Apply(AiCommandData command, AiTrainKind kind, long nowMs, AiWorkZoneData zone, SignalViolationStage violation, out string refusal, out AiSpeedControlChange change, out AiHornEventChange horns, out AiDoorChange doors, out AiWorkZoneChange zones, out AiRequestChange request) {
            return Apply(command, kind, nowMs, zone, violation, out refusal, out change, out horns, out doors, out zones, out request, out _);
        }

        public AiOrdersData Apply(AiCommandData command, AiTrainKind kind, long nowMs, AiWorkZoneData zone, SignalViolationStage violation, out string refusal, out AiSpeedControlChange change, out AiHornEventChange horns, out AiDoorChange doors, out AiWorkZoneChange zones, out AiRequestChange request, out AiRecoveryChange recovery) {
            return Apply(command, kind, nowMs, zone, violation, out refusal, out change, out horns, out doors, out zones, out request, out recovery, out _);
        }

        /// <summary>
        /// The full form of Apply. It refuses in a fixed order: first, outside the lock, the checks
        /// that need only the command and the train kind, then the checks against the stored entry.
        /// The first refusal wins and leaves the book unchanged. An accepted command changes a copy
        /// of the entry and runs the shared follow-up steps. The copy is stored with a Revision one
        /// above the old one and a further copy is returned. The out records tell the caller what
        /// was added, edited, removed, raised or ended.
        /// </summary>
        public AiOrdersData Apply(AiCommandData command, AiTrainKind kind, long nowMs, AiWorkZoneData zone, SignalViolationStage violation, out string refusal, out AiSpeedControlChange change, out AiHornEventChange horns, out AiDoorChange doors, out AiWorkZoneChange zones, out AiRequestChange request, out AiRecoveryChange recovery, out AiClaimChange claim) {
            // Every out record is created before any check, so a refused command still hands back
            // empty, non-null change records.
            claim = new AiClaimChange();
            change = new AiSpeedControlChange();
            horns = new AiHornEventChange();
            doors = new AiDoorChange();
            zones = new AiWorkZoneChange();
            request = new AiRequestChange();
            recovery = new AiRecoveryChange();
            refusal = Refuse(command, kind);
            if (refusal == null) refusal = RefuseWorkZone(command, zone);
            if (refusal != null) return null;

            lock (lockObject) {
                // A train with no entry is checked against a default one; the default only reaches
                // the book if the command is accepted and stored at the end.
                AiOrdersData current = orders.TryGetValue(command.TrainId, out AiOrdersData existing)
                    ? existing : AiOrdersData.Default(command.TrainId);

                // Turning Return Control to Player on needs a player to hand the train to, and a
                // ReturningPlayerId below 0 means there is none.
                if (command.Kind == AiCommandKind.ReturnControlToPlayer && command.Flag && current.ReturningPlayerId < 0) {
                    refusal = "The train's player has not reconnected.";
                    return null;
                }

                // Disposal at the end of the run and a hand-back to the player exclude each other.
                // This refuses the disposal; the check after the Force Control test refuses the
                // hand-back the other way round.
                if (command.Kind == AiCommandKind.CompleteRunAndDispose && command.Flag && current.ReturnToPlayer) {
                    refusal = "The train is being handed back to " + (string.IsNullOrEmpty(current.ReturningPlayerName) ? "its player" : current.ReturningPlayerName) + ". Turn Return Control to Player off first.";
                    return null;
                }
                // An answer skips the general Force Control test because RefuseAnswer applies its
                // own, narrower rule, refusing only answers that would move the train.
                if (command.Kind == AiCommandKind.AnswerAiRequest) {
                    refusal = RefuseAnswer(command, current, violation);
                    if (refusal != null) return null;
                } else if (current.ForceControl && ForceControlForbids(command)) {
                    refusal = ForceControlRefusal;
                    return null;
                }

                if (command.Kind == AiCommandKind.ReturnControlToPlayer && command.Flag && current.CompleteRun) {
                    refusal = "The train is to be disposed of at the end of its run" + (string.IsNullOrEmpty(current.CompleteRunBy) ? string.Empty : ", as " + current.CompleteRunBy + " asked") + ". Turn that off first.";
                    return null;
                }

                if (command.Kind == AiCommandKind.AcknowledgeAlert && !current.AlertOpen) {
                    refusal = "The train has no alert waiting to be acknowledged.";
                    return null;
                }

                // A pending recovery blocks another for 15 s after it was given. One issued at
                // 100000 ms refuses a new one at 110000 ms (10000 < 15000) but accepts it at
                // 116000 ms, and recovery.Replaced then records the replacement.
                if (command.Kind == AiCommandKind.RecoverAi && current.RecoveryPending && nowMs - current.RecoveryUnixMs < 15000L) {
                    refusal = "The last AI recovery (" + AiRecovery.InWords(current.RecoveryMode) + (string.IsNullOrEmpty(current.RecoveryBy) ? string.Empty : ", by " + current.RecoveryBy) + ") has not reached the train yet. Wait for it to be carried out.";
                    return null;
                }
                if (command.Kind == AiCommandKind.AcknowledgeIdle && current.IdleLevel == AiIdleLevel.None) {
                    refusal = "The train is not asking for instructions.";
                    return null;
                }

                // Withdrawing take-over permission (Flag false) needs a permission to withdraw;
                // granting it has no such check here.
                if (command.Kind == AiCommandKind.AllowTakeOver && !command.Flag && string.IsNullOrEmpty(current.TakeOverApprovedBy)) {
                    refusal = "No other player has been allowed to take this train.";
                    return null;
                }

                // These commands hand their state checks to helpers that read the stored entry;
                // each helper returns null when the command may go ahead.
                if (command.Kind == AiCommandKind.ChooseReturningPlayer) {
                    refusal = ReturningClaims.RefuseChoice(current, command.PlayerId, command.Flag);
                    if (refusal != null) return null;
                }

                if (command.Kind == AiCommandKind.SkipJourneyStep) {
                    refusal = AiJourneys.SkipRefusal(current, command.JourneyStep);
                    if (refusal != null) return null;
                }

                if (command.Kind == AiCommandKind.ClearJourney) {
                    refusal = AiJourneys.ClearRefusal(current);
                    if (refusal != null) return null;
                }

                if (command.Kind == AiCommandKind.SetJourney) {
                    refusal = AiJourneys.SetRefusal(current, command.Journey);
                    if (refusal != null) return null;
                }

                if (command.Kind == AiCommandKind.SetAiPath) {
                    refusal = AiPaths.SetRefusal(current, command.Journey);
                    if (refusal != null) return null;
                }

                if (command.Kind == AiCommandKind.QueueAutoReclaim) {
                    refusal = AutoReclaim.QueueRefusal(current, command);
                    if (refusal != null) return null;
                }

                // A release must match the zone the train holds at, under a RequestRelease
                // instruction, and must not already have been given.
                if (command.Kind == AiCommandKind.ReleaseWorkZoneHold) {
                    if (current.WorkZoneId != command.WorkZoneId || current.WorkZoneInstruction != AiWorkZoneInstruction.RequestRelease) {
                        refusal = "The train is not waiting for a release at work zone " + command.WorkZoneId + ".";
                        return null;
                    }
                    if (current.WorkZoneReleased) {
                        refusal = "The train has already been released at work zone " + command.WorkZoneId + ".";
                        return null;
                    }
                }

                // The position is what tells a speed restriction apart from a plain speed limit, which shares its kind.
                bool positioned = IsPositioned(command);
                // The count is tested before the change, so with 16 controls already on the train
                // the next positioned one is refused. An open-ended limit replaces the single one
                // the entry holds and is not counted.
                if (command.Kind == AiCommandKind.SetSpeedControl && positioned && current.SpeedControls.Count >= MaximumSpeedControls) {
                    refusal = "The train already has " + MaximumSpeedControls + " speed controls, which is as many as it may have at once. Cancel one before adding another.";
                    return null;
                }

                // A Cancel with ControlId 0 or below clears every control, so it needs no matching
                // id. Edit and Enable always name one and are refused once that control has gone.
                if ((command.Kind == AiCommandKind.EditSpeedControl || command.Kind == AiCommandKind.EnableSpeedControl ||
                     (command.Kind == AiCommandKind.CancelSpeedControl && command.ControlId > 0)) &&
                    !current.SpeedControls.Any(c => c.Id == command.ControlId)) {
                    refusal = "Speed control " + command.ControlId + " is no longer on the train.";
                    return null;
                }

                // With 32 horn events standing, a new one is refused until one is cancelled.
                if (command.Kind == AiCommandKind.SetHornEvent && current.HornEvents.Count >= MaximumHornEvents) {
                    refusal = "The train already has " + MaximumHornEvents + " horn events, which is as many as it may have at once. Cancel one before adding another.";
                    return null;
                }

                // As for speed controls: a Cancel with HornEventId 0 or below clears them all, so
                // only a named event has to exist.
                if ((command.Kind == AiCommandKind.EditHornEvent || command.Kind == AiCommandKind.EnableHornEvent ||
                     (command.Kind == AiCommandKind.CancelHornEvent && command.HornEventId > 0)) &&
                    !current.HornEvents.Any(e => e.Id == command.HornEventId)) {
                    refusal = "Horn event " + command.HornEventId + " is no longer on the train.";
                    return null;
                }

                // From here on the command changes a copy. current stays as it was and supplies
                // the before values (zones.Before, RecoveryCount, AlertReason) and the comparison
                // for ending a hand-back wait.
                AiOrdersData next = current.Copy();
                switch (command.Kind) {
                    case AiCommandKind.SetEnabled:
                        next.Enabled = command.Flag;
                        break;

                    case AiCommandKind.SetSpeedControl:
                        if (positioned) {
                            // Ids come from a counter that only rises here, and Math.Max starts it
                            // at 1 for a fresh entry: a counter of 0 gives id 1 and leaves 2.
                            // ResetForTakeover carries the counter over, so ids are not reused
                            // after a reset.
                            int id = Math.Max(1, next.NextSpeedControlId);
                            next.NextSpeedControlId = id + 1;
                            AiSpeedControlData added = new AiSpeedControlData {
                                Id = id,
                                SpeedKph = command.SpeedKph,
                                FromPosition = command.FromPosition,
                                ToPosition = command.ToPosition,
                                SetBy = command.DispatcherName ?? string.Empty,
                                SetUnixMs = nowMs,
                                Unit = AiSpeedUnits.Known(command.SpeedUnit)
                            };
                            next.SpeedControls.Add(added);
                            // The change record gets its own copy, so a caller holding it cannot
                            // alter the stored control.
                            change.Added = added.Copy();
                        } else {
                            // Without both ends the command replaces the single open-ended limit;
                            // one end may still be given, and it is stored as sent.
                            next.SpeedLimitKph = command.SpeedKph;
                            next.SpeedFromPosition = command.FromPosition;
                            next.SpeedToPosition = command.ToPosition;
                            next.SpeedIsRestricted = false;
                        }
                        // Restrict only moves Normal authority to Restricted; a train already
                        // under Hold or another authority keeps it.
                        Restrict(next);
                        break;

                    case AiCommandKind.EditSpeedControl:
                        // The loop runs over every control, but Refuse and the existence check
                        // ensure the id names one, and the before and after copies describe it.
                        foreach (AiSpeedControlData control in next.SpeedControls)
                            if (control.Id == command.ControlId) {
                                change.EditedFrom = control.Copy();
                                control.SpeedKph = command.SpeedKph;
                                control.FromPosition = command.FromPosition;
                                control.ToPosition = command.ToPosition;
                                control.SetBy = command.DispatcherName ?? string.Empty;
                                control.SetUnixMs = nowMs;
                                control.Unit = AiSpeedUnits.Known(command.SpeedUnit);
                                change.EditedTo = control.Copy();
                            }
                        // Authority is tightened only when the edited control is switched on;
                        // editing a disabled control leaves the authority alone.
                        if (next.SpeedControls.Any(c => c.Id == command.ControlId && c.Enabled)) Restrict(next);
                        break;
                    case AiCommandKind.EnableSpeedControl:
                        foreach (AiSpeedControlData control in next.SpeedControls)
                            if (control.Id == command.ControlId) {
                                change.EditedFrom = control.Copy();
                                control.Enabled = command.Flag;
                                change.EditedTo = control.Copy();
                            }
                        // Switching a control on tightens Normal authority to Restricted;
                        // switching one off never loosens it.
                        if (command.Flag) Restrict(next);
                        break;
                    // A restricted proceed has no start, only the given end. SpeedIsRestricted
                    // marks it so the Release quick action can tell it from a plain limit and
                    // clear it.
                    case AiCommandKind.ProceedRestricted:
                        next.SpeedLimitKph = command.SpeedKph;
                        next.SpeedFromPosition = double.NaN;
                        next.SpeedToPosition = command.ToPosition;
                        next.SpeedIsRestricted = true;
                        Restrict(next);
                        break;
                    case AiCommandKind.CancelSpeedControl:
                        // A named control is removed on its own; ControlId 0 or below removes
                        // every control together with the open-ended limit.
                        if (command.ControlId > 0) RemoveControls(next, change, c => c.Id == command.ControlId);
                        else ClearSpeed(next, change);
                        break;

                    case AiCommandKind.SetHornEvent: {
                            // Horn event ids follow the same counter scheme as speed control ids,
                            // starting at 1.
                            int id = Math.Max(1, next.NextHornEventId);
                            next.NextHornEventId = id + 1;
                            AiHornEventData added = new AiHornEventData {
                                Id = id,
                                Position = command.Position,
                                Horn = command.HornType,
                                DurationSeconds = command.DurationSeconds,
                                Pattern = AiHornPattern.Normalize(command.HornPattern),
                                Direction = command.HornDirection,
                                Enabled = true,
                                SetBy = command.DispatcherName ?? string.Empty,
                                SetUnixMs = nowMs,
                                OneShot = command.HornOneShot
                            };
                            next.HornEvents.Add(added);
                            horns.Added = added.Copy();
                        }
                        break;

                    case AiCommandKind.EditHornEvent:
                        foreach (AiHornEventData horn in next.HornEvents)
                            if (horn.Id == command.HornEventId) {
                                horns.EditedFrom = horn.Copy();
                                horn.Position = command.Position;
                                horn.Horn = command.HornType;
                                horn.DurationSeconds = command.DurationSeconds;
                                horn.Pattern = AiHornPattern.Normalize(command.HornPattern);
                                horn.Direction = command.HornDirection;
                                horn.OneShot = command.HornOneShot;
                                // An edited event is armed again, so one that had already sounded
                                // will sound at its new place.
                                Arm(horn);
                                horn.SetBy = command.DispatcherName ?? string.Empty;
                                horn.SetUnixMs = nowMs;
                                horns.EditedTo = horn.Copy();
                            }
                        break;
                    case AiCommandKind.EnableHornEvent:
                        foreach (AiHornEventData horn in next.HornEvents)
                            if (horn.Id == command.HornEventId) {
                                horns.EditedFrom = horn.Copy();
                                horn.Enabled = command.Flag;
                                // Switching an event on re-arms it; switching it off leaves its
                                // fired state as it was.
                                if (command.Flag) Arm(horn);
                                horns.EditedTo = horn.Copy();
                            }
                        break;

                    case AiCommandKind.CancelHornEvent:
                        if (command.HornEventId > 0) RemoveHornEvents(next, horns, e => e.Id == command.HornEventId);
                        else ClearHornEvents(next, horns);
                        break;

                    case AiCommandKind.SetHoldDoorsOpen:
                        next.HoldDoorsOpen = command.Flag;
                        // The name is kept so Conflict can tell whether a person or a Special
                        // Instruction last set the door settings.
                        next.DoorSettingsBy = command.DispatcherName ?? string.Empty;
                        break;

                    case AiCommandKind.SetDoorReopenThreshold:
                        next.DoorReopenSeconds = command.DurationSeconds;
                        next.DoorSettingsBy = command.DispatcherName ?? string.Empty;
                        break;

                    case AiCommandKind.SetDwellTime:
                        // Rounded to whole seconds with .NET's default rounding to even: 12.5
                        // becomes 12 and 13.5 becomes 14.
                        next.DwellSeconds = Math.Round(command.DurationSeconds);
                        next.DwellSetBy = command.DispatcherName ?? string.Empty;
                        break;

                    case AiCommandKind.CloseDoorsNow:
                        // The serial is set one above the consumed one, not raised, so pressing
                        // again before the train acts changes nothing. With 3 consumed it is 4
                        // both times, and the train reporting 4 consumed ends the request.
                        next.CloseDoorsSerial = next.CloseDoorsConsumedSerial + 1;
                        break;
                    case AiCommandKind.SetWorkZoneInstruction: {
                            // Before is taken from current, the entry as it stood, so the change
                            // record shows the instruction being replaced.
                            zones.Before = WorkZoneInstructionOf(current);
                            bool releaseRequest = command.WorkZoneInstruction == AiWorkZoneInstruction.RequestRelease;
                            // Repeating RequestRelease for the same zone leaves WorkZoneAskSerial
                            // where it was. A ReleaseSerial copied from it by an earlier release
                            // therefore still matches it, and zones.Asked stays false.
                            bool alreadyAnswered = releaseRequest && next.WorkZoneId == command.WorkZoneId && next.WorkZoneInstruction == AiWorkZoneInstruction.RequestRelease;
                            next.WorkZoneId = command.WorkZoneId;
                            next.WorkZoneInstruction = command.WorkZoneInstruction;
                            next.WorkZoneSpeedKph = command.SpeedKph;
                            next.WorkZoneBrakeEarly = command.WorkZoneBrakeEarly;
                            next.WorkZoneSoundHorn = command.WorkZoneSoundHorn;
                            // The horn distance keeps its 100 m default unless the horn is to
                            // sound; ClearWorkZone uses the same default.
                            next.WorkZoneHornMetres = command.WorkZoneSoundHorn ? command.WorkZoneHornMetres : 100.0;
                            next.WorkZoneResumeAfter = command.WorkZoneResumeAfter;
                            next.WorkZoneInstructionBy = command.DispatcherName ?? string.Empty;
                            next.WorkZoneInstructionUnixMs = nowMs;
                            if (releaseRequest && !alreadyAnswered) {
                                next.WorkZoneAskSerial++;
                                zones.Asked = true;
                            }
                            if (command.WorkZoneInstruction == AiWorkZoneInstruction.Bypass) {
                                // Same one-above-consumed pattern as closing the doors, so a
                                // repeated bypass stays a single pending one.
                                next.WorkZoneBypassSerial = next.WorkZoneBypassConsumedSerial + 1;
                                zones.Bypassed = true;
                            }
                            // Only a Hold tightens authority; Proceed, RequestRelease and Bypass
                            // leave it as it was.
                            if (command.WorkZoneInstruction == AiWorkZoneInstruction.Hold) Restrict(next);
                            zones.After = WorkZoneInstructionOf(next);
                        }
                        break;

                    case AiCommandKind.ClearWorkZoneInstruction:
                        zones.Before = WorkZoneInstructionOf(current);
                        ClearWorkZone(next);
                        zones.After = null;
                        break;

                    case AiCommandKind.ReleaseWorkZoneHold:
                        // The release answers the latest ask by copying its serial; the train
                        // reports WorkZoneReleaseConsumedSerial once it has acted on it.
                        next.WorkZoneReleaseSerial = next.WorkZoneAskSerial;
                        zones.Released = true;
                        zones.Before = WorkZoneInstructionOf(current);
                        zones.After = WorkZoneInstructionOf(next);
                        break;
                    case AiCommandKind.HoldAtNextStation:
                        // A next-station hold has no position or label; the NaN and empty label
                        // clear whatever a location hold left.
                        next.Hold = AiHoldKind.NextStation;
                        next.HoldPosition = double.NaN;
                        next.HoldLabel = string.Empty;
                        Restrict(next);
                        break;

                    case AiCommandKind.HoldAtLocation:
                        next.Hold = AiHoldKind.Location;
                        next.HoldPosition = command.Position;
                        next.HoldLabel = command.Label ?? string.Empty;
                        Restrict(next);
                        break;

                    case AiCommandKind.ReleaseHold:
                        ClearHold(next);
                        // Releasing the hold is not a timetable resumption: a restriction a dispatcher set stands.
                        if (next.Authority == AiAuthority.Hold) next.Authority = AiAuthority.Restricted;
                        break;

                    // Resume Timetable clears speed restrictions, every hold, Hold Doors Open and
                    // the work-zone instruction, then puts Normal authority and the AI back on.
                    // zones.Before is read from next, which still holds the old work-zone
                    // instruction here because only ClearWorkZone touches it.
                    case AiCommandKind.ResumeTimetable:
                        ClearSpeed(next, change);
                        ClearHold(next);
                        ClearHoldDoorsOpen(next, doors);
                        zones.Before = WorkZoneInstructionOf(next);
                        ClearWorkZone(next);
                        next.Authority = AiAuthority.Normal;
                        next.Enabled = true;
                        break;

                    case AiCommandKind.SkipNextStop:
                        // Unlike departure and door closing, each skip queues a new one, one above
                        // the larger of the two serials: serial 3 with 2 consumed gives 4, and a
                        // second press gives 5.
                        next.SkipSerial = Math.Max(next.SkipSerial, next.SkipConsumedSerial) + 1;
                        break;

                    case AiCommandKind.AuthorizeDeparture:
                        // One above consumed, so repeated authorisations before the train departs
                        // collapse into one.
                        next.DepartureSerial = next.DepartureConsumedSerial + 1;
                        break;

                    case AiCommandKind.SetAuthority:
                        next.Authority = command.Authority;
                        // Setting Normal authority clears the same orders as Resume Timetable, but
                        // leaves Enabled as it was.
                        if (command.Authority == AiAuthority.Normal) {
                            ClearSpeed(next, change);
                            ClearHold(next);
                            ClearHoldDoorsOpen(next, doors);
                            zones.Before = WorkZoneInstructionOf(next);
                            ClearWorkZone(next);
                        }
                        break;

                    case AiCommandKind.ReturnControlToPlayer:
                        next.ReturnToPlayer = command.Flag;
                        // Turning the hand-back on cancels any armed automatic reclaim, recording
                        // who superseded it.
                        if (command.Flag) SupersedeAutoReclaim(next, "Return Control to Player", command.DispatcherName, nowMs);
                        break;

                    case AiCommandKind.ForceControlToPlayer: {
                            if (command.Flag) {
                                SupersedeAutoReclaim(next, "Force Control to Player", command.DispatcherName, nowMs);
                            } else if (AutoReclaim.OwnsForceControl(next)) {
                                EndAutoReclaim(next, AutoReclaimState.Cancelled, "Force Control was released by " + (string.IsNullOrEmpty(command.DispatcherName) ? "a dispatcher" : command.DispatcherName) + " during the transfer: the AI keeps the train.", nowMs);
                            }
                            next.ForceControl = command.Flag;
                            next.ForceControlBy = command.Flag ? (command.DispatcherName ?? string.Empty) : null;
                            next.ForceControlUnixMs = command.Flag ? nowMs : 0L;
                            // Without Force Control the hand-back window is ended here; the
                            // follow-up check after the switch also ends it when Return Control to
                            // Player is off.
                            if (!command.Flag) EndHandBackWait(next);
                            // Force Control ends any open question and records which one it was,
                            // and MayRaise raises no new one while it stays on.
                            if (command.Flag && next.HasRequest) {
                                request.EndedKind = next.RequestKind;
                                request.EndedSerial = next.RequestSerial;
                                EndRequest(next, AiRequestEnd.ForceControl);
                                request.Ended = AiRequestEnd.ForceControl;
                            }
                            if (command.Flag) {
                                // The section is read before DropPassAuthority, which sets
                                // PassSection to -1.
                                int section = next.PassSection;
                                if (DropPassAuthority(next)) { request.AuthorityWithdrawn = true; request.WithdrawnSection = section; }
                            }
                            break;
                        }

                    case AiCommandKind.AnswerAiRequest:
                        ApplyAnswer(next, command, nowMs, request);
                        break;

                    case AiCommandKind.RecoverAi:
                        // Replaced is true when the earlier recovery was still pending, which
                        // Apply only lets through after the 15 s wait.
                        recovery.Replaced = current.RecoveryPending;
                        // One above consumed, so a replacement stands in for the pending recovery
                        // rather than queuing a second.
                        next.RecoverySerial = next.RecoveryConsumedSerial + 1;
                        next.RecoveryMode = command.RecoveryMode;
                        next.RecoveryBy = command.DispatcherName ?? string.Empty;
                        next.RecoveryUnixMs = nowMs;
                        next.RecoveryCount = current.RecoveryCount + 1;
                        next.RecoveryOutcome = AiRecoveryOutcome.Recovering;
                        next.RecoveryBlock = AiRecoveryBlock.None;
                        next.RecoveryDetail = string.Empty;
                        // A recovery mode that completes the stop also acknowledges an open alert,
                        // signed as an AI recovery.
                        if (AiRecovery.CompletesTheStop(command.RecoveryMode) && current.AlertOpen) {
                            recovery.AlertAcknowledged = true;
                            recovery.AlertReason = current.AlertReason;
                            next.AlertAcknowledgedSerial = next.AlertSerial;
                            next.AlertAcknowledgedBy = (string.IsNullOrEmpty(command.DispatcherName) ? "a dispatcher" : command.DispatcherName) + " (AI recovery)";
                        }
                        recovery.Accepted = true;
                        break;

                    case AiCommandKind.CompleteRunAndDispose:
                        next.CompleteRun = command.Flag;
                        // Turning it off clears the name too, so the refusal near the start of
                        // Apply stops naming who asked.
                        next.CompleteRunBy = command.Flag ? (command.DispatcherName ?? string.Empty) : string.Empty;
                        break;

                    case AiCommandKind.HoldAtNextSignal:
                        next.Hold = AiHoldKind.NextSignal;
                        next.HoldPosition = double.NaN;
                        next.HoldLabel = string.Empty;
                        Restrict(next);
                        break;

                    case AiCommandKind.AcknowledgeAlert:
                        // Acknowledging copies the current alert serial across; RaiseAlert and
                        // ApplyStatus open the next alert by raising AlertSerial past it.
                        next.AlertAcknowledgedSerial = next.AlertSerial;
                        next.AlertAcknowledgedBy = command.DispatcherName ?? string.Empty;
                        break;

                    case AiCommandKind.AcknowledgeIdle:
                        ClearIdle(next);
                        break;

                    case AiCommandKind.AllowTakeOver:
                        // Either way the pending hand-back to the train's own player is switched
                        // off. Granting names the new player, withdrawing resets ReturningPlayerId
                        // to -1, and ReturningClaims records claim events for both.
                        next.ReturnToPlayer = false;
                        if (command.Flag) {
                            next.ReturningPlayerId = command.PlayerId;
                            next.ReturningPlayerName = command.Label ?? string.Empty;
                            next.TakeOverApprovedBy = command.DispatcherName ?? string.Empty;
                            // JoinedAt gives the time the player joined, or now for a player this
                            // book has not seen join.
                            ReturningClaims.TakeOverAllowed(current, next, JoinedAt(command.PlayerId, nowMs), command.DispatcherName, claim.Events);
                        } else {
                            next.ReturningPlayerId = -1;
                            next.ReturningPlayerName = string.Empty;
                            next.TakeOverApprovedBy = string.Empty;
                            ReturningClaims.TakeOverWithdrawn(current, next, command.DispatcherName, claim.Events);
                        }
                        break;

                    case AiCommandKind.ChooseReturningPlayer:
                        ReturningClaims.Choose(current, next, command.PlayerId, command.Label, command.Flag, JoinedAt(command.PlayerId, nowMs), command.DispatcherName, claim.Events);
                        break;

                    case AiCommandKind.SkipJourneyStep:
                        // JourneyStepsDone is a count, so skipping step index 2 marks three steps
                        // done. SkippedJourneyStep then keeps TakeJourneyActionsDue from handing
                        // out that step's actions.
                        next.JourneyStepsDone = command.JourneyStep + 1;
                        next.JourneyPhase = AiJourneyPhase.None;
                        next.JourneyArrivedUnixMs = 0;
                        SkippedJourneyStep(command.TrainId, current.Journey, command.JourneyStep);
                        break;

                    case AiCommandKind.SetJourney:
                        next.Journey = command.Journey.Copy();
                        next.JourneyStepsDone = 0;
                        next.JourneyPhase = AiJourneyPhase.None;
                        next.JourneyArrivedUnixMs = 0;
                        // A new journey replaces the old route, so a standing route-complete
                        // question is ended as answered.
                        EndRouteComplete(next, request);
                        break;

                    case AiCommandKind.SetAiPath:
                        // A path with no steps clears the AI path and who set it; progress starts
                        // again either way.
                        next.AiPath = AiJourneys.HasSteps(command.Journey) ? command.Journey.Copy() : null;
                        next.AiPathBy = next.AiPath != null ? (command.DispatcherName ?? string.Empty) : string.Empty;
                        next.JourneyStepsDone = 0;
                        next.JourneyPhase = AiJourneyPhase.None;
                        next.JourneyArrivedUnixMs = 0;
                        next.ReclaimPosition = AiPaths.ReclaimPositionOf(next.AiPath);
                        break;

                    case AiCommandKind.QueueAutoReclaim:
                        // Flag on arms the reclaim; off cancels it, saying that the AI keeps the
                        // train when the cancel came during the transfer.
                        if (command.Flag) QueueAutoReclaim(next, command, nowMs);
                        else EndAutoReclaim(next, AutoReclaimState.Cancelled, "Cancelled by " + (string.IsNullOrEmpty(command.DispatcherName) ? "a dispatcher" : command.DispatcherName) + (current.AutoReclaim == AutoReclaimState.Transferring ? " during the transfer: the AI keeps the train." : "."), nowMs);
                        break;

                    case AiCommandKind.ClearJourney:
                        next.Journey.Steps.Clear();
                        next.JourneyStepsDone = 0;
                        next.JourneyPhase = AiJourneyPhase.None;
                        next.JourneyArrivedUnixMs = 0;
                        // ClearJourney ends a route-complete question as SetJourney does.
                        EndRouteComplete(next, request);
                        break;

                    case AiCommandKind.SetSpecialInstructions:
                        AssignSpecialInstructions(next, command, nowMs, change, horns);
                        break;
                }

                // Commands from an automated actor skip this. A person's command takes back, from
                // any running Special Instruction, the controls the command touches.
                if (!SpecialInstructions.IsAutomated(command.DispatcherName)) NoteManualCommand(next, command, change, horns);

                // Any movement instruction clears the train's idle state.
                if (AiIdle.IsMovementInstruction(command)) ClearIdle(next);

                // Ends the hand-back window when neither the hand-back nor Force Control is on,
                // when there is no returning player, or when the returning player changed, for
                // example from player 7 to player 9.
                if (!(next.ReturnToPlayer || next.ForceControl) || next.ReturningPlayerId < 0 || next.ReturningPlayerId != current.ReturningPlayerId)
                    EndHandBackWait(next);

                next.LastCommandBy = command.DispatcherName ?? string.Empty;
                next.UpdatedUnixMs = nowMs;
                // Revision is one above the entry this command started from, so copies can be
                // ordered by it.
                next.Revision = current.Revision + 1;
                // The stored entry is replaced by next; the copy returned below keeps callers off
                // the stored object.
                orders[command.TrainId] = next;
                return next.Copy();
            }
        }

        /// <summary>
        /// The shorter ApplyStatus overloads fill their extra outs with discards and forward to the
        /// full one.
        /// </summary>
        public AiOrdersData ApplyStatus(AiStatusData status, long nowMs = 0L) => ApplyStatus(status, nowMs, out _);
        public AiOrdersData ApplyStatus(AiStatusData status, long nowMs, out List<AiSpeedControlData> completed) => ApplyStatus(status, nowMs, out completed, out _);

        public AiOrdersData ApplyStatus(AiStatusData status, long nowMs, out List<AiSpeedControlData> completed, out List<AiHornEventData> sounded) => ApplyStatus(status, nowMs, out completed, out sounded, out _);

        public AiOrdersData ApplyStatus(AiStatusData status, long nowMs, out List<AiSpeedControlData> completed, out List<AiHornEventData> sounded, out List<AiHornEventData> rearmed) => ApplyStatus(status, nowMs, out completed, out sounded, out rearmed, out _);

        public AiOrdersData ApplyStatus(AiStatusData status, long nowMs, out List<AiSpeedControlData> completed, out List<AiHornEventData> sounded, out List<AiHornEventData> rearmed, out AiDoorChange doors) {
            return ApplyStatus(status, nowMs, out completed, out sounded, out rearmed, out doors, out _);
        }

        public AiOrdersData ApplyStatus(AiStatusData status, long nowMs, out List<AiSpeedControlData> completed, out List<AiHornEventData> sounded, out List<AiHornEventData> rearmed, out AiDoorChange doors, out AiRequestChange request) {
            return ApplyStatus(status, nowMs, out completed, out sounded, out rearmed, out doors, out request, out _);
        }

        public AiOrdersData ApplyStatus(AiStatusData status, long nowMs, out List<AiSpeedControlData> completed, out List<AiHornEventData> sounded, out List<AiHornEventData> rearmed, out AiDoorChange doors, out AiRequestChange request, out AiRecoveryChange recovery) {
            return ApplyStatus(status, nowMs, out completed, out sounded, out rearmed, out doors, out request, out recovery, out _);
        }

        /// <summary>
        /// The full form of ApplyStatus. Unlike Apply, it writes straight into the stored entry:
        /// doors, completed speed controls, horn firings and clearings, then requests, recovery and
        /// journey progress. The clamped serials and any new alert are written last. It returns
        /// null when the report moved nothing, and a copy otherwise.
        /// </summary>
        public AiOrdersData ApplyStatus(AiStatusData status, long nowMs, out List<AiSpeedControlData> completed, out List<AiHornEventData> sounded, out List<AiHornEventData> rearmed, out AiDoorChange doors, out AiRequestChange request, out AiRecoveryChange recovery, out List<AiHornEventData> finishedHorns) {
            finishedHorns = new List<AiHornEventData>();
            sounded = new List<AiHornEventData>();
            rearmed = new List<AiHornEventData>();
            completed = new List<AiSpeedControlData>();
            doors = new AiDoorChange();
            request = new AiRequestChange();
            recovery = new AiRecoveryChange();
            // A null report returns null after the out lists are made, so callers still get empty
            // lists.
            if (status == null) return null;

            lock (lockObject) {
                bool reportsFault = !string.IsNullOrEmpty(status.AlertReason);
                if (!orders.TryGetValue(status.TrainId, out AiOrdersData current)) {
                    // A report for a train the book does not know is kept only when it reports a
                    // fault or a station overshoot; anything else for such a train is ignored.
                    if (!reportsFault && status.OvershootStationIndex < 0) return null;
                    current = AiOrdersData.Default(status.TrainId);
                    orders[status.TrainId] = current;
                }

                // Each consumed serial takes the larger of what the book holds and what the train
                // reports, but never passes the serial issued. With SkipSerial 5 and 3 stored, a
                // report of 7 gives 5; a report of 2 keeps 3, so a late report never moves it
                // back.
                int consumed = Math.Min(Math.Max(current.SkipConsumedSerial, status.SkipConsumedSerial), current.SkipSerial);
                int departureAgreed = Math.Min(Math.Max(current.DepartureConsumedSerial, status.DepartureConsumedSerial), current.DepartureSerial);
                int jumpAgreed = Math.Min(Math.Max(current.JumpConsumedSerial, status.JumpConsumedSerial), current.JumpSerial);
                int closeAgreed = Math.Min(Math.Max(current.CloseDoorsConsumedSerial, status.CloseDoorsConsumedSerial), current.CloseDoorsSerial);
                int releaseAgreed = Math.Min(Math.Max(current.WorkZoneReleaseConsumedSerial, status.WorkZoneReleaseConsumedSerial), current.WorkZoneReleaseSerial);
                int bypassAgreed = Math.Min(Math.Max(current.WorkZoneBypassConsumedSerial, status.WorkZoneBypassConsumedSerial), current.WorkZoneBypassSerial);
                // The doors count as back open when the train reports a reopen, or when it has
                // just consumed a Close Doors Now.
                bool theDoorsCameBackOpen = status.DoorsReopened || closeAgreed > current.CloseDoorsConsumedSerial;
                bool autoReopened = false;
                if (theDoorsCameBackOpen) {
                    // The reopen is recorded once per station: a second report at station 4
                    // records nothing new, while one at station 5 records it afresh.
                    if (!current.DoorReopenSpent || current.DoorReopenStationIndex != status.StationIndex) {
                        current.DoorReopenSpent = true;
                        current.DoorReopenedUnixMs = nowMs;
                        current.DoorReopenStationIndex = status.StationIndex;
                        doors.Reopened = status.DoorsReopened;
                        autoReopened = true;
                    }
                    doors.Closed = closeAgreed > current.CloseDoorsConsumedSerial;
                    doors.StationIndex = status.StationIndex;
                } else if (current.DoorReopenSpent && current.DoorReopenStationIndex != status.StationIndex) {
                    doors.Armed = true;
                    doors.StationIndex = current.DoorReopenStationIndex;
                    current.DoorReopenSpent = false;
                    current.DoorReopenedUnixMs = 0L;
                    current.DoorReopenStationIndex = -1;
                    autoReopened = true;
                }

                // Ids the train reports for controls that are already gone are skipped. Each one
                // found is removed and unmarked from any Special Instruction run that owned it.
                if (status.CompletedSpeedControls != null) {
                    foreach (int id in status.CompletedSpeedControls) {
                        AiSpeedControlData inEffect = current.SpeedControls.FirstOrDefault(c => c.Id == id);
                        if (inEffect == null) continue;
                        current.SpeedControls.Remove(inEffect);
                        completed.Add(inEffect);
                        DropOwned(current, SpecialControls.Speed, id);
                    }
                }

                bool horned = false;
                if (status.FiredHornEvents != null) {
                    foreach (int id in status.FiredHornEvents) {
                        AiHornEventData horn = current.HornEvents.FirstOrDefault(e => e.Id == id);
                        // An event already marked fired is skipped, so the same id reported twice
                        // sounds once.
                        if (horn == null || horn.Fired) continue;
                        horn.Fired = true;
                        horn.FiredUnixMs = nowMs;
                        horn.LastSoundedUnixMs = nowMs;
                        sounded.Add(horn.Copy());
                    }
                }

                // An event is cleared only after it has fired. One a Special Instruction run owned
                // is removed. A one-shot event is removed and reported finished. Any other is
                // armed again and reported rearmed, to sound next time.
                if (status.ClearedHornEvents != null) {
                    foreach (int id in status.ClearedHornEvents) {
                        AiHornEventData horn = current.HornEvents.FirstOrDefault(e => e.Id == id);
                        if (horn == null || !horn.Fired) continue;
                        if (DropOwned(current, SpecialControls.Horn, id)) {
                            current.HornEvents.Remove(horn);
                            horned = true;
                        } else if (horn.OneShot) {
                            current.HornEvents.Remove(horn);
                            finishedHorns.Add(horn.Copy());
                        } else {
                            Arm(horn);
                            rearmed.Add(horn.Copy());
                        }
                    }
                }

                bool quietened = ApplyRequestStatus(current, status, nowMs, request);
                bool recoveryReported = ApplyRecoveryStatus(current, status, recovery);
                bool arrived = AiJourneys.Record(current, status);
                // Once the AI path is finished on Track 0 it is dropped with its progress.
                // ReclaimPosition survives only while a hand-back, Force Control, a returning
                // player or an automatic reclaim still stands.
                if (AiPaths.CompletedOnTrack0(current)) {
                    current.AiPath = null;
                    current.AiPathBy = string.Empty;
                    current.JourneyStepsDone = 0;
                    current.JourneyPhase = AiJourneyPhase.None;
                    current.JourneyArrivedUnixMs = 0L;
                    if (current.ReturningPlayerId < 0 && !current.ReturnToPlayer && !current.ForceControl && !AutoReclaim.IsActive(current))
                        current.ReclaimPosition = double.NaN;
                    arrived = true;
                }
                // A new alert opens only when none is open, so a fault repeated in every report
                // raises one alert, not one per report.
                bool alert = reportsFault && !current.AlertOpen;
                // With nothing moved the method returns before writing the serials or Revision, so
                // an unchanged report raises no revision.
                if (consumed == current.SkipConsumedSerial && departureAgreed == current.DepartureConsumedSerial && jumpAgreed == current.JumpConsumedSerial && closeAgreed == current.CloseDoorsConsumedSerial && releaseAgreed == current.WorkZoneReleaseConsumedSerial && bypassAgreed == current.WorkZoneBypassConsumedSerial && !alert && completed.Count == 0 && sounded.Count == 0 && rearmed.Count == 0 && finishedHorns.Count == 0 && !autoReopened && !quietened && !recoveryReported && !arrived && !horned) return null;

                current.SkipConsumedSerial = consumed;
                current.DepartureConsumedSerial = departureAgreed;
                current.JumpConsumedSerial = jumpAgreed;
                current.CloseDoorsConsumedSerial = closeAgreed;
                current.WorkZoneReleaseConsumedSerial = releaseAgreed;
                current.WorkZoneBypassConsumedSerial = bypassAgreed;
                if (alert) {
                    // The alert serial rises, the reason and time come from the report, and the
                    // acknowledging name is cleared.
                    current.AlertSerial++;
                    current.AlertReason = status.AlertReason;
                    current.AlertRaisedUnixMs = nowMs;
                    current.AlertAcknowledgedBy = string.Empty;
                }
                current.Revision++;
                return current.Copy();
            }
        }

        /// <summary>
        /// Hand a journey to a train's book entry without a dispatcher's command. Returns the new book entry, or null when no journey is given.
        /// </summary>
        public AiOrdersData SeedJourney(int trainId, AiJourneyData journey, string by, long nowMs) {
            // A null journey returns null without taking the lock or touching the book.
            if (journey == null) return null;
            lock (lockObject) {
                AiOrdersData current = orders.TryGetValue(trainId, out AiOrdersData existing) ? existing : AiOrdersData.Default(trainId);
                // Unlike SetJourney, seeding runs no checks and leaves any standing route-complete
                // question alone; it only resets progress for the new journey.
                AiOrdersData next = current.Copy();
                next.Journey = journey.Copy();
                next.JourneyStepsDone = 0;
                next.JourneyPhase = AiJourneyPhase.None;
                next.JourneyArrivedUnixMs = 0L;
                next.LastCommandBy = by ?? string.Empty;
                next.UpdatedUnixMs = nowMs;
                next.Revision = current.Revision + 1;
                orders[trainId] = next;
                return next.Copy();
            }
        }

        /// <summary>
        /// Sets the start hold time and nothing else, creating the entry when the train has none.
        /// </summary>
        public AiOrdersData SeedStartHold(int trainId, long untilUnixMs, long nowMs) {
            lock (lockObject) {
                AiOrdersData current = orders.TryGetValue(trainId, out AiOrdersData existing) ? existing : AiOrdersData.Default(trainId);
                AiOrdersData next = current.Copy();
                next.StartHoldUntilUnixMs = untilUnixMs;
                next.UpdatedUnixMs = nowMs;
                next.Revision = current.Revision + 1;
                orders[trainId] = next;
                return next.Copy();
            }
        }

        /// <summary>
        /// Put a train's book entry back to its defaults, carrying over only its serials and id counters.
        /// </summary>
        public AiOrdersData ResetForTakeover(int trainId, string by, long nowMs) {
            // Every issued serial is carried over, and where it has a consumed partner the partner
            // is set equal to it. Nothing still pending is acted on after the reset: SkipSerial 5
            // with 4 consumed becomes 5 and 5.
            lock (lockObject) {
                AiOrdersData current = orders.TryGetValue(trainId, out AiOrdersData existing) ? existing : AiOrdersData.Default(trainId);
                AiOrdersData next = AiOrdersData.Default(trainId);
                next.SkipSerial = next.SkipConsumedSerial = current.SkipSerial;
                next.DepartureSerial = next.DepartureConsumedSerial = current.DepartureSerial;
                next.JumpSerial = next.JumpConsumedSerial = current.JumpSerial;
                next.AlertSerial = next.AlertAcknowledgedSerial = current.AlertSerial;
                next.IdleSerial = current.IdleSerial;
                next.CloseDoorsSerial = next.CloseDoorsConsumedSerial = current.CloseDoorsSerial;
                next.WorkZoneAskSerial = current.WorkZoneAskSerial;
                next.WorkZoneReleaseSerial = next.WorkZoneReleaseConsumedSerial = current.WorkZoneReleaseSerial;
                next.WorkZoneBypassSerial = next.WorkZoneBypassConsumedSerial = current.WorkZoneBypassSerial;
                next.RequestSerial = current.RequestSerial;
                next.AnswerSerial = next.AnswerConsumedSerial = current.AnswerSerial;
                next.AnswerRequestSerial = current.AnswerRequestSerial;
                next.RestrictionDoneSerial = current.RestrictionDoneSerial;
                next.PassSerial = next.PassedSerial = current.PassSerial;
                next.RecoverySerial = next.RecoveryConsumedSerial = current.RecoverySerial;
                next.RecoveryCount = current.RecoveryCount;
                // Id counters are carried over, at least 1, so controls and horn events made after
                // the reset do not reuse earlier ids.
                next.NextSpeedControlId = Math.Max(1, current.NextSpeedControlId);
                next.NextHornEventId = Math.Max(1, current.NextHornEventId);
                next.LastCommandBy = by ?? string.Empty;
                next.UpdatedUnixMs = nowMs;
                next.Revision = current.Revision + 1;
                orders[trainId] = next;
                // Journey-action progress is forgotten with the rest of the orders.
                journeyActions.Remove(trainId);
                return next.Copy();
            }
        }

        /// <summary>
        /// Open a new alert against a train. Commits nothing when there is already an open alert.
        /// </summary>
        public AiOrdersData RaiseAlert(int trainId, string reason, long nowMs) {
            // An empty reason raises nothing; a train with no entry gets one stored before the
            // open-alert test.
            if (string.IsNullOrEmpty(reason)) return null;
            lock (lockObject) {
                if (!orders.TryGetValue(trainId, out AiOrdersData current))
                    orders[trainId] = current = AiOrdersData.Default(trainId);
                // With an alert already open, nothing more changes and null is returned; otherwise
                // the stored entry is written in place.
                if (current.AlertOpen) return null;
                current.AlertSerial++;
                current.AlertReason = reason;
                current.AlertRaisedUnixMs = nowMs;
                current.AlertAcknowledgedBy = string.Empty;
                current.Revision++;
                return current.Copy();
            }
        }

        /// <summary>
        /// Open a request against a train. Returns the new book entry, or null when nothing is to be asked.
        /// </summary>
        public AiOrdersData RaiseRequest(int trainId, AiRequestKind kind, AiStatusData facts, long sinceUnixMs, long nowMs) {
            // Turned away before the lock: a request of no kind or an undefined kind, an
            // unknown-signal request without a condition and section, and a crossover hold when
            // the train is not holding.
            if (facts == null || kind == AiRequestKind.None || !Enum.IsDefined(typeof(AiRequestKind), kind)) return null;
            if (kind == AiRequestKind.UnknownSignal && (facts.ConditionKind == AiSignalCondition.None || facts.ConditionSection < 0)) return null;
            if (kind == AiRequestKind.CrossoverHold && !AiCrossoverHoldWatch.IsHolding(facts)) return null;
            lock (lockObject) {
                orders.TryGetValue(trainId, out AiOrdersData existing);
                AiOrdersData current = existing ?? AiOrdersData.Default(trainId);
                // MayRaise is tested against a default first, so a refused request does not add an
                // entry for an unknown train.
                if (!MayRaise(current, facts)) return null;
                if (existing == null) { current = AiOrdersData.Default(trainId); orders[trainId] = current; }

                Raise(current, kind, facts, sinceUnixMs, nowMs);
                current.UpdatedUnixMs = nowMs;
                current.Revision++;
                return current.Copy();
            }
        }

        /// <summary>
        /// Raises a crossover conflict built from the given connection and place. It may replace a
        /// crossover-hold question, which it ends as cleared. It gives way to any other open
        /// question and to a conflict already raised for the same connection. It does not test
        /// MayRaise, so an answer the train has not yet consumed does not hold it back.
        /// </summary>
        public AiOrdersData RaiseCrossoverConflict(int trainId, string connectionId, double holdPosition, string detail, long nowMs) {
            lock (lockObject) {
                orders.TryGetValue(trainId, out AiOrdersData existing);
                AiOrdersData current = existing ?? AiOrdersData.Default(trainId);
                if (current.ForceControl) return null;
                if (current.HasRequest) {
                    if (current.RequestKind == AiRequestKind.CrossoverConflict && current.RequestCrossoverId == (connectionId ?? string.Empty)) return null;
                    if (current.RequestKind != AiRequestKind.CrossoverHold) return null;
                    EndRequest(current, AiRequestEnd.ConditionCleared);
                }
                if (existing == null) { current = AiOrdersData.Default(trainId); orders[trainId] = current; }
                // The facts are made here rather than reported, with Reservation as the cause and
                // rail 0.
                AiStatusData facts = new AiStatusData {
                    TrainId = trainId,
                    CrossoverState = CrossoverState.Holding,
                    CrossoverConnectionId = connectionId ?? string.Empty,
                    CrossoverToRail = 0,
                    CrossoverHoldPosition = holdPosition,
                    CrossoverCause = CrossoverHoldCause.Reservation,
                    CrossoverReason = detail ?? string.Empty
                };
                Raise(current, AiRequestKind.CrossoverConflict, facts, nowMs, nowMs);
                current.UpdatedUnixMs = nowMs;
                current.Revision++;
                return current.Copy();
            }
        }

        /// <summary>
        /// A report raised against a train's own book entry, in the given words (clipped to 300 characters).
        /// </summary>
        public AiOrdersData RaiseReport(int trainId, string instructionId, string sentence, long nowMs) {
            // A sentence over 300 characters keeps its first 300; an empty one raises nothing.
            if (string.IsNullOrEmpty(sentence)) return null;
            lock (lockObject) {
                orders.TryGetValue(trainId, out AiOrdersData existing);
                AiOrdersData current = existing ?? AiOrdersData.Default(trainId);
                // Force Control and an open question both block the report; it does not wait for
                // an unconsumed answer.
                if (current.ForceControl || current.HasRequest) return null;
                if (existing == null) { current = AiOrdersData.Default(trainId); orders[trainId] = current; }
                RaiseOwn(current, AiRequestKind.SpecialInstructionReport, instructionId ?? string.Empty, sentence.Length > 300 ? sentence.Substring(0, 300) : sentence, nowMs);
                current.UpdatedUnixMs = nowMs;
                current.Revision++;
                return current.Copy();
            }
        }

        /// <summary>
        /// Open the question a TFO raises at the end of its route when it is to hold for a dispatcher, once per route.
        /// </summary>
        public AiOrdersData RaiseRouteComplete(int trainId, long nowMs) {
            // Raised only for a train that has finished a journey ending in HoldForDispatcher,
            // with no Force Control and no open question.
            lock (lockObject) {
                if (!orders.TryGetValue(trainId, out AiOrdersData current)) return null;
                if (!AiJourneys.IsFinished(current) || current.Journey.End != AiJourneyEnd.HoldForDispatcher) return null;
                if (current.ForceControl || current.HasRequest) return null;
                string routeId = AiJourneys.Key(current.Journey);
                // EndRequest leaves RequestKind and RequestCrossoverId in place. After the
                // question is answered they still name this route, so the same route does not ask
                // again unless another question has since replaced them.
                if (current.RequestKind == AiRequestKind.RouteComplete && current.RequestCrossoverId == routeId) return null;
                AiJourneyStepData last = current.Journey.Steps[current.Journey.Steps.Count - 1];
                string prefix = string.IsNullOrEmpty(current.Journey.Name) ? "The TFO" : "TFO '" + current.Journey.Name + "'";
                RaiseOwn(current, AiRequestKind.RouteComplete, routeId, prefix + " has completed its route at " + AiJourneys.Name(last) + " and is waiting for instructions.", nowMs);
                current.UpdatedUnixMs = nowMs;
                current.Revision++;
                return current.Copy();
            }
        }

        // Callers lock.
        private static void RaiseOwn(AiOrdersData current, AiRequestKind kind, string about, string sentence, long nowMs) {
            // The made-up facts carry -1 for every signal section, so CopyFacts leaves the signal
            // fields empty. The crossover id and detail fields then carry the subject and the
            // sentence, and the reason is worked out again from them.
            Raise(current, kind, new AiStatusData { TrainId = current.TrainId, ConditionSection = -1, LastSignalSection = -1, NextSignalSection = -1 }, nowMs, nowMs);
            current.RequestSection = -1;
            current.RequestCrossoverId = about ?? string.Empty;
            current.RequestCrossoverDetail = sentence ?? string.Empty;
            current.RequestReason = AiRequests.ReasonFor(current);
        }

        /// <summary>
        /// Drop a standing <see cref="AiRequestKind.RouteComplete"/> question once the train's journey has been replaced or cleared.
        /// </summary>
        private static void EndRouteComplete(AiOrdersData next, AiRequestChange change) {
            // Only a standing RouteComplete question is ended, counted as answered, and the change
            // record names it.
            if (!next.HasRequest || next.RequestKind != AiRequestKind.RouteComplete) return;
            change.Ended = AiRequestEnd.Answered;
            change.EndedKind = next.RequestKind;
            change.EndedSerial = next.RequestSerial;
            EndRequest(next, AiRequestEnd.Answered);
        }

        public AiOrdersData CloseCrossoverConflict(int trainId, long nowMs) {
            lock (lockObject) {
                if (!orders.TryGetValue(trainId, out AiOrdersData current)) return null;
                // Only a crossover conflict is closed; any other question, or none, returns null.
                if (!current.HasRequest || current.RequestKind != AiRequestKind.CrossoverConflict) return null;
                EndRequest(current, AiRequestEnd.ConditionCleared);
                current.UpdatedUnixMs = nowMs;
                current.Revision++;
                return current.Copy();
            }
        }

        /// <summary>
        /// Reopen every held request whose hold time is up, under a fresh serial. Returns copies of the reopened entries.
        /// </summary>
        public List<AiOrdersData> ExpireRequestHolds(long nowMs) {
            // Collects copies of the reopened entries while writing the stored ones in place.
            List<AiOrdersData> expired = new List<AiOrdersData>();
            lock (lockObject) {
                // A held request with a hold time of 0 waits until released and is never expired
                // here.
                foreach (AiOrdersData current in orders.Values)
                    if (current.RequestHeld && current.RequestHoldUntilUnixMs > 0 && nowMs >= current.RequestHoldUntilUnixMs) {
                        // The fresh serial makes an answer to the held question stale, so
                        // RefuseAnswer asks the dispatcher to look again.
                        current.RequestSerial++;
                        current.RequestState = AiRequestState.Open;
                        current.RequestHoldUntilUnixMs = 0L;
                        current.RequestRaisedUnixMs = nowMs;
                        // A reason R becomes "Hold time expired. R", and expiring again still
                        // gives a single prefix.
                        current.RequestReason = HoldExpiredReason + StripHoldExpired(current.RequestReason);
                        current.UpdatedUnixMs = nowMs;
                        current.Revision++;
                        expired.Add(current.Copy());
                    }
            }
            return expired;
        }

        private static string StripHoldExpired(string reason) {
            reason = reason ?? string.Empty;
            // Loops because the prefix may have been put on more than once; a null reason comes
            // back empty.
            while (reason.StartsWith(HoldExpiredReason, StringComparison.Ordinal))
                reason = reason.Substring(HoldExpiredReason.Length);
            return reason;
        }

        private static bool IsPositioned(AiCommandData command) {
            // Both ends must be numbers; one NaN end makes the command an open-ended limit.
            return !double.IsNaN(command.FromPosition) && !double.IsNaN(command.ToPosition);
        }

        /// <summary>
        /// Only tightens: Normal becomes Restricted, and every other authority is left alone.
        /// </summary>
        private static void Restrict(AiOrdersData orders) {
            if (orders.Authority == AiAuthority.Normal) orders.Authority = AiAuthority.Restricted;
        }

        private static void ClearOpenEndedSpeed(AiOrdersData orders) {
            // Zero speed with both ends NaN is what Resume Timetable and Release leave behind;
            // Caution and Conflict read SpeedLimitKph > 0 as a limit standing.
            orders.SpeedLimitKph = 0;
            orders.SpeedFromPosition = double.NaN;
            orders.SpeedToPosition = double.NaN;
            orders.SpeedIsRestricted = false;
        }

        private static void ClearSpeed(AiOrdersData orders, AiSpeedControlChange change) {
            ClearOpenEndedSpeed(orders);
            RemoveControls(orders, change, c => true);
        }

        /// <summary>
        /// Copies of the matching controls go to the change record before they are removed; the
        /// predicate runs once for each step.
        /// </summary>
        private static void RemoveControls(AiOrdersData orders, AiSpeedControlChange change, Func<AiSpeedControlData, bool> matches) {
            foreach (AiSpeedControlData control in orders.SpeedControls)
                if (matches(control)) change.Removed.Add(control.Copy());
            orders.SpeedControls.RemoveAll(c => matches(c));
        }

        private static void Arm(AiHornEventData horn) {
            // Arming clears the fired mark and time so ApplyStatus will accept the event firing
            // again.
            horn.Fired = false;
            horn.FiredUnixMs = 0L;
        }

        private static void ClearHornEvents(AiOrdersData orders, AiHornEventChange horns) {
            // Removes every event and reports each one.
            RemoveHornEvents(orders, horns, e => true);
        }

        private static void RemoveHornEvents(AiOrdersData orders, AiHornEventChange horns, Func<AiHornEventData, bool> matches) {
            foreach (AiHornEventData horn in orders.HornEvents)
                if (matches(horn)) horns.Removed.Add(horn.Copy());
            orders.HornEvents.RemoveAll(e => matches(e));
        }

        private static AiWorkZoneInstructionData WorkZoneInstructionOf(AiOrdersData orders) {
            // Null when the entry holds no work-zone instruction, and callers store that as an
            // empty before or after.
            if (orders == null || !orders.HasWorkZoneInstruction) return null;
            return new AiWorkZoneInstructionData {
                ZoneId = orders.WorkZoneId,
                Instruction = orders.WorkZoneInstruction,
                TargetSpeedKph = orders.WorkZoneSpeedKph,
                BrakeEarly = orders.WorkZoneBrakeEarly,
                SoundHorn = orders.WorkZoneSoundHorn,
                HornMetres = orders.WorkZoneHornMetres,
                ResumeAfter = orders.WorkZoneResumeAfter,
                SetBy = orders.WorkZoneInstructionBy ?? string.Empty,
                SetUnixMs = orders.WorkZoneInstructionUnixMs
            };
        }

        /// <summary>
        /// Resets to the defaults an instruction without a horn also gets: brake early, a 100 m
        /// horn distance, resume after.
        /// </summary>
        private static void ClearWorkZone(AiOrdersData orders) {
            orders.WorkZoneId = 0;
            orders.WorkZoneInstruction = AiWorkZoneInstruction.None;
            orders.WorkZoneSpeedKph = 0;
            orders.WorkZoneBrakeEarly = true;
            orders.WorkZoneSoundHorn = false;
            orders.WorkZoneHornMetres = 100.0;
            orders.WorkZoneResumeAfter = true;
            orders.WorkZoneInstructionBy = string.Empty;
            orders.WorkZoneInstructionUnixMs = 0L;
        }

        private static void ClearHold(AiOrdersData orders) {
            orders.Hold = AiHoldKind.None;
            orders.HoldPosition = double.NaN;
            orders.HoldLabel = string.Empty;
        }

        private static void ClearHoldDoorsOpen(AiOrdersData orders, AiDoorChange doors) {
            // Reports a change only when the doors were held open, so doors.HoldDoorsOpenCleared
            // stays false otherwise.
            if (!orders.HoldDoorsOpen) return;
            orders.HoldDoorsOpen = false;
            doors.HoldDoorsOpenCleared = true;
        }
    }
}
