/*
 * Runs Special Instructions on a train's orders. AssignSpecialInstructions replaces the list and
 * drops any run whose instruction is gone or changed. RecordSpecialFiring takes a row the game
 * fired at a place, advances that run and works out the pieces of work the row asks for.
 * ApplySpecialWork puts each piece on through Apply under the instruction's actor name, after
 * Conflict weighs it against people's commands and higher-priority runs. Own, DropOwned and
 * ReleaseOwned track which controls each run put on, so later rows can edit or undo them and
 * NoteManualCommand can hand them to a dispatcher. A run is named by its instruction id and
 * instance key.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Multiplayer.Data {
    public sealed partial class AiOrdersBook {
        /// <summary>
        /// Controls set under this name count as nobody's. Conflict cancels them where they
        /// overlap, Resume Timetable passes over them, and ByOutranks lets any instruction replace
        /// settings made under it.
        /// </summary>
        private const string RoutePlanActor = "TFO route plan";

        public static string RefuseSpecialInstructions(List<SpecialInstructionData> instructions) {
            instructions = instructions ?? new List<SpecialInstructionData>();
            // The instruction count is capped with MaximumHornEvents, so more than 32 is refused.
            if (instructions.Count > MaximumHornEvents)
                return "A train carries at most " + MaximumHornEvents + " Special Instructions.";
            HashSet<string> ids = new HashSet<string>();
            foreach (SpecialInstructionData instruction in instructions) {
                string refusal = SpecialInstructions.Refusal(instruction);
                // A null instruction is named '?' in the refusal.
                if (refusal != null) return "'" + (instruction?.Name ?? "?") + "': " + refusal;
                // Two instructions with the same id are refused.
                if (!ids.Add(instruction.Id)) return "'" + instruction.Name + "' is assigned twice.";
            }
            return null;
        }

        /// <summary>
        /// Replace the train's Special Instructions. A run whose instruction is gone or has changed takes off what it put on and is dropped.
        /// </summary>
        private static void AssignSpecialInstructions(AiOrdersData next, AiCommandData command, long nowMs, AiSpeedControlChange change, AiHornEventChange horns) {
            List<SpecialInstructionData> instructions = (command.SpecialInstructions ?? new List<SpecialInstructionData>()).Select(i => i.Copy()).ToList();
            // The key stands for the instruction's content, so a run of an edited instruction
            // shows up as a changed key.
            Dictionary<string, string> keys = instructions.ToDictionary(i => i.Id, i => SpecialInstructions.Key(i));
            // Old keys are grouped by id and null entries skipped, so a duplicated id in the
            // stored list takes the first.
            Dictionary<string, string> oldKeys = (next.SpecialInstructions ?? new List<SpecialInstructionData>())
                .Where(i => i != null)
                .GroupBy(i => i.Id)
                .ToDictionary(g => g.Key, g => SpecialInstructions.Key(g.First()));
            // A run survives only when its instruction stays with the same key. A removed or
            // edited instruction takes off the speed controls and horn events the run put on and
            // loses the run. The loop is over a copy because runs are removed inside it.
            foreach (SpecialInstructionProgressData run in next.SpecialInstructionProgress.ToList()) {
                if (!keys.TryGetValue(run.InstructionId, out string key) || !oldKeys.TryGetValue(run.InstructionId, out string oldKey) || key != oldKey) {
                    TakeOffWhatItPutOn(next, run, change, horns, false);
                    next.SpecialInstructionProgress.Remove(run);
                }
            }
            next.SpecialInstructions = instructions;
            // Routes are kept only for instructions still assigned and only when they carry a
            // journey, at most 64 of them.
            next.SpecialJourneys = (command.SpecialJourneys ?? new List<SpecialJourneyData>())
                .Where(j => j?.Command?.Journey != null && keys.ContainsKey(j.InstructionId))
                .Take(64)
                .Select(j => j.Copy())
                .ToList();
            next.SpecialInstructionsBy = command.DispatcherName ?? string.Empty;
            next.SpecialInstructionsUnixMs = nowMs;
            next.SpecialInstructionsProfile = command.Label ?? string.Empty;
        }

        /// <summary>
        /// With blocks given, only what those rows put on is touched. Speed controls and horn
        /// events are taken off the train and reported. Any other kind, such as a hold, stays on
        /// the train and only loses its mark, unless keepHolds is set.
        /// </summary>
        private static void TakeOffWhatItPutOn(AiOrdersData orders, SpecialInstructionProgressData run, AiSpeedControlChange change, AiHornEventChange horns, bool keepHolds, ICollection<int> blocks = null) {
            foreach (SpecialOwnedData owned in run.Owned.ToList()) {
                if (blocks != null && !blocks.Contains(owned.Block)) continue;
                if (owned.Kind == SpecialControls.Speed) {
                    AiSpeedControlData control = orders.SpeedControls.FirstOrDefault(c => c.Id == owned.Id);
                    if (control != null) {
                        orders.SpeedControls.Remove(control);
                        if (change != null) change.Removed.Add(control.Copy());
                    }
                    run.Owned.Remove(owned);
                } else if (owned.Kind == SpecialControls.Horn) {
                    AiHornEventData horn = orders.HornEvents.FirstOrDefault(e => e.Id == owned.Id);
                    if (horn != null) {
                        orders.HornEvents.Remove(horn);
                        if (horns != null) horns.Removed.Add(horn.Copy());
                    }
                    run.Owned.Remove(owned);
                } else if (!keepHolds) {
                    run.Owned.Remove(owned);
                }
            }
        }

        /// <summary>
        /// True when any run owned the item; every run's mark for it is removed.
        /// </summary>
        private static bool DropOwned(AiOrdersData orders, SpecialControls kind, int id) {
            bool dropped = false;
            foreach (SpecialInstructionProgressData run in orders.SpecialInstructionProgress)
                if (run.Owned.RemoveAll(o => o.Kind == kind && o.Id == id) > 0) dropped = true;
            return dropped;
        }

        private static SpecialInstructionProgressData OwnerOf(AiOrdersData orders, SpecialControls kind, int id) {
            // A hold is matched by kind alone, since it is marked with id 0; the first run holding
            // it is returned.
            return orders.SpecialInstructionProgress.FirstOrDefault(r => r.Owned.Any(o => o.Kind == kind && (kind == SpecialControls.Hold || o.Id == id)));
        }

        private static SpecialInstructionData InstructionOf(AiOrdersData orders, string id) {
            return orders.SpecialInstructions.FirstOrDefault(i => i != null && i.Id == id);
        }

        private static SpecialInstructionData InstructionNamed(AiOrdersData orders, string actor) {
            // Null for a name that is not an instruction actor, such as a dispatcher's.
            if (!SpecialInstructions.IsInstructionActor(actor)) return null;
            return orders.SpecialInstructions.FirstOrDefault(i => i != null && SpecialInstructions.ActorOf(i) == actor);
        }

        /// <summary>
        /// A dispatcher's own command takes over whatever a running instruction had put on the same controls.
        /// </summary>
        private static void NoteManualCommand(AiOrdersData next, AiCommandData command, AiSpeedControlChange change, AiHornEventChange horns) {
            // The controls the command touches decide which marks it can take. Only runs owning
            // something of that kind are affected. Each mark taken is recorded on the run as
            // overridden, so ApplySpecialWork skips later work on those controls.
            SpecialControls touched = SpecialInstructions.ControlOf(command);
            if (touched == SpecialControls.None || next.SpecialInstructionProgress.Count == 0) return;
            string by = string.IsNullOrEmpty(command.DispatcherName) ? "a dispatcher" : command.DispatcherName;
            foreach (SpecialInstructionProgressData run in next.SpecialInstructionProgress) {
                SpecialControls lost = SpecialControls.None;
                foreach (SpecialOwnedData owned in run.Owned.ToList()) {
                    if ((owned.Kind & touched) == 0) continue;
                    bool overridden;
                    switch (command.Kind) {
                        case AiCommandKind.SetSpeedControl: {
                                AiSpeedControlData control = next.SpeedControls.FirstOrDefault(c => c.Id == owned.Id);
                                bool positioned = IsPositioned(command);
                                // A positioned control takes over only owned controls it overlaps:
                                // an owned stretch 100–200 against a new 200–300 does not overlap
                                // and stays, while 150–250 overlaps and the owned one is removed.
                                // A plain limit takes over every owned control.
                                overridden = control == null || !positioned || (control.FromPosition < command.ToPosition && command.FromPosition < control.ToPosition);
                                if (overridden && control != null) {
                                    next.SpeedControls.Remove(control);
                                    if (change != null) change.Removed.Add(control.Copy());
                                }
                                break;
                            }
                        // A restricted proceed takes over and removes every owned speed control.
                        case AiCommandKind.ProceedRestricted: {
                                AiSpeedControlData control = next.SpeedControls.FirstOrDefault(c => c.Id == owned.Id);
                                if (control != null) {
                                    next.SpeedControls.Remove(control);
                                    if (change != null) change.Removed.Add(control.Copy());
                                }
                                overridden = true;
                                break;
                            }
                        case AiCommandKind.CancelSpeedControl:
                        case AiCommandKind.EditSpeedControl:
                        case AiCommandKind.EnableSpeedControl:
                            // An edit, switch or cancel takes over only the control it names,
                            // except a cancel of all, which takes them all; Apply has already
                            // changed or removed the control itself.
                            overridden = command.ControlId == owned.Id || (command.Kind == AiCommandKind.CancelSpeedControl && !(command.ControlId > 0));
                            break;
                        case AiCommandKind.EditHornEvent:
                        case AiCommandKind.CancelHornEvent:
                        case AiCommandKind.EnableHornEvent:
                            overridden = command.HornEventId == owned.Id || (command.Kind == AiCommandKind.CancelHornEvent && !(command.HornEventId > 0));
                            break;
                        default:
                            // Commands on other controls, such as holds and doors, take over every
                            // owned mark of the kind they touch.
                            overridden = true;
                            break;
                    }
                    if (overridden) {
                        run.Owned.Remove(owned);
                        lost |= owned.Kind;
                    }
                }
                if (lost != SpecialControls.None) {
                    run.Overridden |= lost;
                    run.OverriddenBy = by;
                    run.Note = "Overridden by " + by + " (" + command.Kind + "): the instruction puts nothing more on " + ControlWords(lost) + " here.";
                }
            }
        }

        private static void NoteManualQuickAction(AiOrdersData next, AiQuickAction action, string by) {
            AiCommandKind kind;
            // Each quick action is mapped to a command kind for NoteManualCommand; Jump maps to
            // none and takes nothing over.
            switch (action) {
                case AiQuickAction.Caution:
                    kind = AiCommandKind.ProceedRestricted;
                    break;
                case AiQuickAction.StopAtNextSignal:
                    kind = AiCommandKind.HoldAtNextSignal;
                    break;
                case AiQuickAction.Hold:
                case AiQuickAction.Immobilize:
                    kind = AiCommandKind.HoldAtLocation;
                    break;
                case AiQuickAction.Release:
                    kind = AiCommandKind.ReleaseHold;
                    break;
                default:
                    return;
            }
            // No change records are passed, so controls taken over by a quick action are not
            // listed as removed.
            NoteManualCommand(next, new AiCommandData { Kind = kind, DispatcherName = by }, null, null);
        }

        /// <summary>
        /// Joins with commas and a final "and": Speed, Horn and Hold give "the speed, the horn and
        /// the hold", and no flags give "nothing".
        /// </summary>
        public static string ControlWords(SpecialControls controls) {
            List<string> words = new List<string>();
            if ((controls & SpecialControls.Speed) != 0) words.Add("the speed");
            if ((controls & SpecialControls.Horn) != 0) words.Add("the horn");
            if ((controls & SpecialControls.Hold) != 0) words.Add("the hold");
            if ((controls & SpecialControls.Service) != 0) words.Add("the stops");
            if ((controls & SpecialControls.WorkZone) != 0) words.Add("the work zone");
            if ((controls & SpecialControls.Doors) != 0) words.Add("the doors");
            if ((controls & SpecialControls.Dwell) != 0) words.Add("the boarding time");
            if ((controls & SpecialControls.Journey) != 0) words.Add("the journey");
            if (words.Count == 0) return "nothing";
            if (words.Count == 1) return words[0];
            return string.Join(", ", words.Take(words.Count - 1)) + " and " + words[words.Count - 1];
        }

        public AiOrdersData SeedSpecialInstructions(int trainId, List<SpecialInstructionData> instructions, string by, long nowMs, List<SpecialJourneyData> journeys = null) {
            // A null or empty list returns null, so seeding never clears instructions; nothing is
            // validated and no change records are kept.
            if (instructions == null || instructions.Count == 0) return null;
            lock (lockObject) {
                AiOrdersData current = orders.TryGetValue(trainId, out AiOrdersData existing) ? existing : AiOrdersData.Default(trainId);
                AiOrdersData next = current.Copy();
                AssignSpecialInstructions(next, new AiCommandData {
                    SpecialInstructions = instructions,
                    SpecialJourneys = journeys ?? new List<SpecialJourneyData>(),
                    DispatcherName = by
                }, nowMs, null, null);
                next.UpdatedUnixMs = nowMs;
                next.Revision = current.Revision + 1;
                orders[trainId] = next;
                return next.Copy();
            }
        }

        /// <summary>
        /// Record that the game fired a row of a Special Instruction, and work out what it is to put on or take off. Null with <paramref name="refusal"/> set when the firing cannot be taken.
        /// </summary>
        public SpecialFiring RecordSpecialFiring(SpecialInstructionFiredData fired, long nowMs, out string refusal) {
            // Refuses when there is no firing, no entry or no such instruction, or the instruction
            // changed since the game read it. It also refuses no place key or one over 24
            // characters, a new place beyond the repeat count, a step Advance will not take, and
            // more than 32 resolved places. Otherwise it stores the advanced run and returns the
            // work to do; the work itself is not applied here.
            refusal = null;
            if (fired == null) {
                refusal = "No firing.";
                return null;
            }
            lock (lockObject) {
                if (!orders.TryGetValue(fired.TrainId, out AiOrdersData current)) {
                    refusal = "The train has no orders.";
                    return null;
                }
                SpecialInstructionData instruction = InstructionOf(current, fired.InstructionId);
                if (instruction == null) {
                    refusal = "The train no longer carries that instruction.";
                    return null;
                }
                // An empty key from the game skips the change check.
                if (!string.IsNullOrEmpty(fired.InstructionKey) && fired.InstructionKey != SpecialInstructions.Key(instruction)) {
                    refusal = "The instruction has been changed since the game read it.";
                    return null;
                }
                if (string.IsNullOrEmpty(fired.InstanceKey) || fired.InstanceKey.Length > 24) {
                    refusal = "No place was named.";
                    return null;
                }
                SpecialProgram program = SpecialProgram.Of(instruction);
                SpecialInstructionProgressData before = current.SpecialInstructionProgress.FirstOrDefault(r => r.InstructionId == instruction.Id && r.InstanceKey == fired.InstanceKey);
                // A new place opens a run only while the instruction has fewer runs than it
                // repeats: with RepeatTimes 1 a second place is refused.
                if (before == null && current.SpecialInstructionProgress.Count(r => r.InstructionId == instruction.Id) >= program.RepeatTimes) {
                    refusal = "The instruction has run as many times as it repeats.";
                    return null;
                }
                refusal = SpecialInstructions.Advance(program, before, fired.Block, fired.Exit, out SpecialInstructionProgressData after);
                if (refusal != null) return null;
                // The cap on resolved places is MaximumHornEvents, 32.
                if (fired.Resolved != null && fired.Resolved.Count > MaximumHornEvents) {
                    refusal = "Too many places were given.";
                    return null;
                }
                after.InstructionId = instruction.Id;
                after.InstanceKey = fired.InstanceKey;
                if (SpecialInstructions.IsFinite(fired.TriggerPosition)) after.TriggerPosition = fired.TriggerPosition;
                // The place and start time are set on the first firing at a place and kept after.
                if (before == null) {
                    after.PlaceFrom = fired.PlaceFrom;
                    after.PlaceTo = fired.PlaceTo;
                    after.StartedUnixMs = nowMs;
                }
                after.LastFiredUnixMs = nowMs;
                // Rows are shown counting from 1, so block 0 is "Row 1".
                after.Note = "Row " + (fired.Block + 1) + " (" + SpecialInstructions.TypeWords(program.Blocks[fired.Block].Type) + (fired.Exit ? " ends" : string.Empty) + ") at " + SpecialInstructions.Metres(fired.FrontPosition) + ".";
                SpecialFiring firing = new SpecialFiring { Instruction = instruction.Copy(), Before = before?.Copy() };
                SpecialInstructionBlockData row = program.Blocks[fired.Block];
                // The first firing at a place only opens the run and yields no work. Afterwards a
                // Then row does its own action, and a While row does its children on entry and
                // undoes what they put on at exit. An Until row undoes everything the run owns.
                if (before != null) {
                    switch (row.Type) {
                        case SpecialBlockType.Then:
                            firing.Work.AddRange(WorkOf(instruction, program, fired.Block, after, fired, current));
                            break;
                        case SpecialBlockType.While:
                            if (!fired.Exit) {
                                foreach (int child in program.Children(fired.Block))
                                    firing.Work.AddRange(WorkOf(instruction, program, child, after, fired, current));
                            } else {
                                firing.Work.AddRange(UndoOf(after, current, program.Children(fired.Block)));
                            }
                            break;
                        case SpecialBlockType.Until:
                            firing.Work.AddRange(UndoOf(after, current, null));
                            break;
                    }
                }
                AiOrdersData next = current.Copy();
                // Any earlier copy of this run is replaced by the advanced one.
                next.SpecialInstructionProgress.RemoveAll(r => r.InstructionId == after.InstructionId && r.InstanceKey == after.InstanceKey);
                next.SpecialInstructionProgress.Add(after);
                Prune(next);
                next.UpdatedUnixMs = nowMs;
                next.Revision = current.Revision + 1;
                orders[fired.TrainId] = next;
                firing.After = after.Copy();
                firing.Orders = next.Copy();
                return firing;
            }
        }

        // Keeps at most 64 runs, dropping finished ones first (those of every-place instructions before the others, oldest first).
        private static void Prune(AiOrdersData orders) {
            List<SpecialInstructionProgressData> runs = orders.SpecialInstructionProgress;
            if (runs.Count <= 64) return;
            HashSet<string> everyPlace = new HashSet<string>(orders.SpecialInstructions
                .Where(i => i != null && SpecialProgram.Of(i).Repeat == SpecialRepeat.EveryPlace)
                .Select(i => i.Id));
            // Only finished runs are dropped: with 66 runs of which one is done, 65 stay.
            foreach (SpecialInstructionProgressData run in runs
                .Where(r => r.State == SpecialRunState.Done)
                .OrderBy(r => everyPlace.Contains(r.InstructionId) ? 0 : 1)
                .ThenBy(r => r.LastFiredUnixMs)
                .ToList()) {
                if (runs.Count <= 64) return;
                runs.Remove(run);
            }
        }

        /// <summary>
        /// Turns one row into work. Each piece is either a command, issued under the instruction's
        /// actor name, or a reason the row is skipped. Places come from the game's resolved list
        /// for this row.
        /// </summary>
        private static List<SpecialWork> WorkOf(SpecialInstructionData instruction, SpecialProgram program, int block, SpecialInstructionProgressData run, SpecialInstructionFiredData fired, AiOrdersData orders) {
            List<SpecialWork> work = new List<SpecialWork>();
            SpecialInstructionBlockData row = program.Blocks[block];
            List<SpecialResolvedData> places = (fired.Resolved ?? new List<SpecialResolvedData>()).Where(r => r != null && r.Block == block).ToList();
            string actor = SpecialInstructions.ActorOf(instruction);

            AiCommandData NewCommand(AiCommandKind kind) => new AiCommandData { TrainId = fired.TrainId, Kind = kind, DispatcherName = actor };
            // A piece given a skip reason carries no command.
            SpecialWork Entry(AiCommandData command, string skip = null) => new SpecialWork { Block = block, Action = row.Action, Command = skip == null ? command : null, Skip = skip };

            switch (row.Action) {
                case SpecialAction.SetSpeedControl: {
                        // A stretch must have finite ends, start at 0 or beyond and end after it
                        // starts; only the first such stretch is used.
                        List<SpecialResolvedData> stretches = places.Where(r => SpecialInstructions.IsFinite(r.From) && SpecialInstructions.IsFinite(r.To) && r.To > r.From && r.From >= 0).ToList();
                        if (stretches.Count == 0) work.Add(Entry(null, "the game could not place it"));
                        foreach (SpecialResolvedData stretch in stretches.Take(1)) {
                            AiCommandData set = NewCommand(AiCommandKind.SetSpeedControl);
                            set.SpeedKph = row.Value;
                            set.FromPosition = stretch.From;
                            set.ToPosition = stretch.To;
                            work.Add(Entry(set));
                        }
                        break;
                    }
                case SpecialAction.EditSpeedControl:
                case SpecialAction.RemoveSpeedControl: {
                        // Edits and removals act on the run's own controls still on the train.
                        // With none left, the reason says whether a dispatcher took them over or
                        // they had already finished.
                        List<AiSpeedControlData> controls = run.Owned
                            .Where(o => o.Kind == SpecialControls.Speed)
                            .Select(o => orders.SpeedControls.FirstOrDefault(c => c.Id == o.Id))
                            .Where(c => c != null)
                            .ToList();
                        if (controls.Count == 0)
                            work.Add(Entry(null, (run.Overridden & SpecialControls.Speed) != 0 ? "overridden by " + run.OverriddenBy : "it has no speed control of its own on the train (finished already)"));
                        foreach (AiSpeedControlData control in controls) {
                            AiCommandData edit = NewCommand(row.Action == SpecialAction.EditSpeedControl ? AiCommandKind.EditSpeedControl : AiCommandKind.CancelSpeedControl);
                            edit.ControlId = control.Id;
                            edit.SpeedKph = row.Value;
                            // The control's own ends are kept, since Refuse wants both ends for an
                            // edit.
                            edit.FromPosition = control.FromPosition;
                            edit.ToPosition = control.ToPosition;
                            work.Add(Entry(edit));
                        }
                        break;
                    }
                case SpecialAction.ProceedRestricted: {
                        AiCommandData restricted = NewCommand(AiCommandKind.ProceedRestricted);
                        restricted.SpeedKph = row.Value;
                        work.Add(Entry(restricted));
                        break;
                    }
                case SpecialAction.Horn: {
                        // The row text is the pattern unless a place brings its own.
                        string pattern = AiHornPattern.Normalize(row.Text);
                        if (places.Count == 0) work.Add(Entry(null, "the game could not place it"));
                        foreach (SpecialResolvedData place in places) {
                            if (!SpecialInstructions.IsFinite(place.From) || place.From < 0) {
                                work.Add(Entry(null, "the train was already past its place"));
                                continue;
                            }
                            AiCommandData horn = NewCommand(AiCommandKind.SetHornEvent);
                            horn.Position = place.From;
                            // Row number 2 picks the secondary horn, any other the primary; each
                            // place gets its own event.
                            horn.HornType = row.Number == 2 ? AiHornType.Secondary : AiHornType.Primary;
                            horn.DurationSeconds = SpecialInstructions.IsFinite(row.Value2) ? row.Value2 : SpecialInstructions.DefaultHornSeconds;
                            horn.HornPattern = !string.IsNullOrEmpty(place.Pattern) ? AiHornPattern.Normalize(place.Pattern) : pattern;
                            horn.HornDirection = AiHornDirection.Both;
                            work.Add(Entry(horn));
                        }
                        break;
                    }
                case SpecialAction.HoldAtLocation: {
                        SpecialResolvedData place = places.FirstOrDefault();
                        if (place == null || !SpecialInstructions.IsFinite(place.From) || place.From < 0) {
                            work.Add(Entry(null, "the train was already past where it was to hold"));
                        } else {
                            AiCommandData hold = NewCommand(AiCommandKind.HoldAtLocation);
                            hold.Position = place.From;
                            // The name is clipped to 40 characters before the place is added to
                            // the label.
                            hold.Label = (instruction.Name.Length > 40 ? instruction.Name.Substring(0, 40) : instruction.Name) + " (" + SpecialInstructions.Metres(place.From) + ")";
                            work.Add(Entry(hold));
                        }
                        break;
                    }
                case SpecialAction.WorkZoneInstruction:
                case SpecialAction.ClearWorkZoneInstruction: {
                        // The work zone comes from the place key, as ZoneOf reads it, and the
                        // row's number is cast to the instruction.
                        int zoneId = ZoneOf(fired.InstanceKey);
                        if (zoneId <= 0) {
                            work.Add(Entry(null, "it is not at a work zone"));
                        } else {
                            AiCommandData zone = NewCommand(row.Action == SpecialAction.WorkZoneInstruction ? AiCommandKind.SetWorkZoneInstruction : AiCommandKind.ClearWorkZoneInstruction);
                            zone.WorkZoneId = zoneId;
                            zone.WorkZoneInstruction = (AiWorkZoneInstruction)row.Number;
                            zone.SpeedKph = SpecialInstructions.IsFinite(row.Value) ? row.Value : 0;
                            zone.WorkZoneBrakeEarly = true;
                            zone.WorkZoneSoundHorn = false;
                            zone.WorkZoneResumeAfter = true;
                            work.Add(Entry(zone));
                        }
                        break;
                    }
                case SpecialAction.HoldDoorsOpen: {
                        AiCommandData doors = NewCommand(AiCommandKind.SetHoldDoorsOpen);
                        // Row number 1 holds the doors open; any other lets them go.
                        doors.Flag = row.Number == 1;
                        work.Add(Entry(doors));
                        break;
                    }
                case SpecialAction.DoorReopenAfter:
                case SpecialAction.SetDwellTime: {
                        AiCommandData timed = NewCommand(SpecialInstructions.CommandOf(row.Action));
                        timed.DurationSeconds = row.Value;
                        work.Add(Entry(timed));
                        break;
                    }
                case SpecialAction.SkipJourneyStep: {
                        if (!AiJourneys.IsRunning(orders)) {
                            work.Add(Entry(null, "the train is not running a journey"));
                        } else {
                            AiCommandData skip = NewCommand(AiCommandKind.SkipJourneyStep);
                            // The step worked on is the one numbered by the count of steps done.
                            skip.JourneyStep = orders.JourneyStepsDone;
                            work.Add(Entry(skip));
                        }
                        break;
                    }
                case SpecialAction.GiveRoute: {
                        // The route must come with the assignment for this instruction and row. It
                        // takes the train's TFO id, and the train's journey name when the route
                        // has none.
                        SpecialJourneyData route = (orders.SpecialJourneys ?? new List<SpecialJourneyData>())
                            .FirstOrDefault(j => j != null && j.InstructionId == instruction.Id && j.Block == block && j.Command?.Journey != null);
                        if (orders.Journey == null) {
                            work.Add(Entry(null, "only a TFO can be given a route: the train has no journey on its orders"));
                        } else if (route == null) {
                            work.Add(Entry(null, "no route came with the instruction for template " + (row.Text ?? string.Empty) + " (assign it again once the template is saved)"));
                        } else {
                            AiCommandData give = NewCommand(AiCommandKind.SetJourney);
                            give.Journey = route.Command.Journey.Copy();
                            give.Journey.TfoId = orders.Journey.TfoId;
                            if (string.IsNullOrEmpty(give.Journey.Name)) give.Journey.Name = orders.Journey.Name;
                            work.Add(Entry(give));
                        }
                        break;
                    }
                case SpecialAction.Uncouple: {
                        SpecialResolvedData place = places.FirstOrDefault();
                        if (place == null || !SpecialInstructions.IsFinite(place.From) || place.From < 0) {
                            work.Add(Entry(null, "the train was already past where it was to stop and uncouple"));
                        } else {
                            AiCommandData uncouple = NewCommand(AiCommandKind.UncoupleTrain);
                            uncouple.Flag = true;
                            uncouple.Uncouple = new UncoupleInstructionData {
                                TrainId = fired.TrainId,
                                LocationKind = UncoupleLocationKind.TrackPosition,
                                TrackPosition = place.From,
                                RailIndex = -1,
                                Execute = UncoupleExecute.AtLocation
                            };
                            work.Add(Entry(uncouple));
                        }
                        break;
                    }
                case SpecialAction.Report:
                    // A report carries words and no command, so ApplySpecialWork puts nothing on
                    // for it.
                    work.Add(new SpecialWork {
                        Block = block,
                        Action = row.Action,
                        Report = "Special Instruction '" + instruction.Name + "'" + PlaceWords(run) + ": " + (row.Text ?? string.Empty).Trim()
                    });
                    break;
                default: {
                        AiCommandKind kind = SpecialInstructions.CommandOf(row.Action);
                        // An action with no command kind, default(AiCommandKind), is skipped.
                        if (kind == default(AiCommandKind)) work.Add(Entry(null, "it is not an action"));
                        else work.Add(Entry(NewCommand(kind)));
                        break;
                    }
            }
            return work;
        }

        /// <summary>
        /// Undoes only the speed controls and horn events the run owns that are still on the train.
        /// It covers the rows given, or all rows when blocks is null; holds and other controls are
        /// not undone here.
        /// </summary>
        private static List<SpecialWork> UndoOf(SpecialInstructionProgressData run, AiOrdersData orders, ICollection<int> blocks) {
            List<SpecialWork> undo = new List<SpecialWork>();
            foreach (SpecialOwnedData owned in run.Owned) {
                if (blocks != null && !blocks.Contains(owned.Block)) continue;
                if (owned.Kind == SpecialControls.Speed && orders.SpeedControls.Any(c => c.Id == owned.Id)) {
                    undo.Add(new SpecialWork {
                        Block = owned.Block,
                        Action = SpecialAction.RemoveSpeedControl,
                        Undo = true,
                        Command = new AiCommandData { TrainId = orders.TrainId, Kind = AiCommandKind.CancelSpeedControl, ControlId = owned.Id }
                    });
                } else if (owned.Kind == SpecialControls.Horn && orders.HornEvents.Any(e => e.Id == owned.Id)) {
                    undo.Add(new SpecialWork {
                        Block = owned.Block,
                        Action = SpecialAction.Horn,
                        Undo = true,
                        Command = new AiCommandData { TrainId = orders.TrainId, Kind = AiCommandKind.CancelHornEvent, HornEventId = owned.Id }
                    });
                }
            }
            return undo;
        }

        private static int ZoneOf(string instanceKey) {
            // Reads a key of the form "wz:12" as zone 12. NumberStyles.None allows digits only, so
            // "wz:-3", "wz: 5" and keys without the prefix give 0.
            if (instanceKey == null || !instanceKey.StartsWith("wz:", StringComparison.Ordinal)) return 0;
            return int.TryParse(instanceKey.Substring(3), NumberStyles.None, CultureInfo.InvariantCulture, out int zoneId) ? zoneId : 0;
        }

        private static string PlaceWords(SpecialInstructionProgressData run) {
            if (run == null || !SpecialInstructions.IsFinite(run.PlaceFrom)) return string.Empty;
            // The end is added only when it lies beyond the start.
            return " at " + SpecialInstructions.Metres(run.PlaceFrom) + (run.PlaceTo > run.PlaceFrom ? "-" + SpecialInstructions.Metres(run.PlaceTo) : string.Empty);
        }

        /// <summary>
        /// Put one piece of a firing's work on the train as the instruction's own command. Returns the new book entry, or null with <paramref name="outcome"/> saying why nothing was put on.
        /// </summary>
        public AiOrdersData ApplySpecialWork(int trainId, AiTrainKind kind, SpecialFiring firing, SpecialWork work, AiWorkZoneData zone, long nowMs, out string outcome) {
            // Applies one piece of work under the lock. The instruction and run must still be
            // there, the controls must not have been taken over unless the piece undoes, and
            // Conflict must allow it. Outranked controls and holds are then cleared and stored,
            // and Apply puts the command on; if Apply refuses, the entry is put back as it was.
            // Ownership is recorded last, and outcome says what happened.
            outcome = null;
            if (firing?.Instruction == null || work?.Command == null) {
                // A skipped piece hands its skip reason back as the outcome.
                outcome = work?.Skip ?? "nothing to put on";
                return null;
            }
            lock (lockObject) {
                if (!orders.TryGetValue(trainId, out AiOrdersData current)) {
                    outcome = "the train has no orders";
                    return null;
                }
                SpecialInstructionData instruction = InstructionOf(current, firing.Instruction.Id);
                // The run is found by the identity the firing stored, since the progress may have
                // been rewritten since.
                SpecialInstructionProgressData run = current.SpecialInstructionProgress.FirstOrDefault(r => r.InstructionId == firing.After.InstructionId && r.InstanceKey == firing.After.InstanceKey);
                if (instruction == null || run == null) {
                    outcome = "the instruction is no longer on the train";
                    return null;
                }
                AiCommandData command = work.Command.Copy();
                command.TrainId = trainId;
                // The command is renamed as the instruction's actor and loses its id, whoever
                // built it.
                command.CommandId = 0;
                command.DispatcherName = SpecialInstructions.ActorOf(instruction);
                SpecialControls controls = SpecialInstructions.ControlOf(command);
                // An undo goes through even on overridden controls; new work on them is skipped.
                if (!work.Undo && (run.Overridden & controls) != 0) {
                    outcome = "skipped: " + ControlWords(run.Overridden & controls) + " overridden by " + run.OverriddenBy;
                    return null;
                }
                List<SpecialInstructionProgressData> losers = new List<SpecialInstructionProgressData>();
                List<int> cancel = new List<int>();
                bool releaseLoserHold = false;
                // Undo work skips the conflict check, so it can always take off what the run put
                // on.
                string conflict = work.Undo ? null : Conflict(current, instruction, run, command, losers, cancel, ref releaseLoserHold);
                if (conflict != null) {
                    outcome = "conflict: " + conflict;
                    return null;
                }
                // The clearing is stored before Apply runs, so Apply sees the outranked controls
                // and hold gone. If Apply refuses, the stored entry is set back to current below,
                // undoing the clearing.
                if (cancel.Count > 0 || releaseLoserHold || losers.Count > 0) {
                    AiOrdersData cleared = current.Copy();
                    foreach (int id in cancel) {
                        cleared.SpeedControls.RemoveAll(c => c.Id == id);
                        DropOwned(cleared, SpecialControls.Speed, id);
                    }
                    if (releaseLoserHold) {
                        ClearHold(cleared);
                        if (cleared.Authority == AiAuthority.Hold) cleared.Authority = AiAuthority.Restricted;
                    }
                    foreach (SpecialInstructionProgressData loser in losers) {
                        SpecialInstructionProgressData lost = cleared.SpecialInstructionProgress.FirstOrDefault(r => r.InstructionId == loser.InstructionId && r.InstanceKey == loser.InstanceKey);
                        if (lost == null) continue;
                        // A loser's hold mark is removed when its hold is released or when the
                        // command is itself a hold.
                        if (releaseLoserHold || (controls & SpecialControls.Hold) != 0) lost.Owned.RemoveAll(o => o.Kind == SpecialControls.Hold);
                        lost.SupersededBy = instruction.Name;
                        lost.Note = "Outranked by '" + instruction.Name + "' (priority " + instruction.Priority + ") on " + ControlWords(controls) + ".";
                    }
                    cleared.Revision = current.Revision + 1;
                    orders[trainId] = cleared;
                }
                // Apply takes lockObject again, which the re-entrant lock allows.
                if (Apply(command, kind, nowMs, zone, SignalViolationStage.None, out string refusal, out AiSpeedControlChange change, out AiHornEventChange horns, out _, out _, out _, out _, out _) == null) {
                    outcome = "refused: " + refusal;
                    orders[trainId] = current;
                    return null;
                }
                // Apply stored a new entry; ownership is written into it in place and Revision
                // raised once more. From 10, a clearing gives 11, Apply 12 and this 13.
                AiOrdersData stored = orders[trainId];
                SpecialInstructionProgressData ran = stored.SpecialInstructionProgress.FirstOrDefault(r => r.InstructionId == run.InstructionId && r.InstanceKey == run.InstanceKey);
                if (ran != null) Own(stored, ran, command, work.Block, change, horns);
                stored.Revision++;
                // The outcome names the command and whatever it outranked.
                outcome = (work.Undo ? "taken off: " : "put on: ") + Words(command)
                    + (cancel.Count > 0 ? "; it outranked speed control " + string.Join(", ", cancel) : string.Empty)
                    + (losers.Count > 0 ? "; it outranked " + string.Join(", ", losers.Select(l => InstructionOf(current, l.InstructionId)?.Name ?? l.InstructionId).Distinct()) : string.Empty);
                return stored.Copy();
            }
        }

        // Marks what the command put on the train as the run's own, and drops the marks of whatever it took off.
        private static void Own(AiOrdersData orders, SpecialInstructionProgressData run, AiCommandData command, int block, AiSpeedControlChange change, AiHornEventChange horns) {
            // Marks for whatever the command removed are dropped first, then the command's own
            // mark is taken.
            foreach (AiSpeedControlData removed in change?.Removed ?? new List<AiSpeedControlData>())
                DropOwned(orders, SpecialControls.Speed, removed.Id);
            foreach (AiHornEventData removed in horns?.Removed ?? new List<AiHornEventData>())
                DropOwned(orders, SpecialControls.Horn, removed.Id);
            switch (command.Kind) {
                case AiCommandKind.SetSpeedControl:
                    if (change?.Added != null) Take(run, SpecialControls.Speed, change.Added.Id, block);
                    break;
                case AiCommandKind.HoldAtNextStation:
                case AiCommandKind.HoldAtLocation:
                case AiCommandKind.HoldAtNextSignal:
                    // One run holds the hold at a time: every run's hold mark goes before this run
                    // takes it, with id 0.
                    ReleaseOwned(orders, o => o.Kind == SpecialControls.Hold);
                    Take(run, SpecialControls.Hold, 0, block);
                    break;
                case AiCommandKind.ReleaseHold:
                    ReleaseOwned(orders, o => o.Kind == SpecialControls.Hold);
                    break;
                case AiCommandKind.ResumeTimetable:
                    ReleaseOwned(orders, o => o.Kind == SpecialControls.Speed || o.Kind == SpecialControls.Hold || o.Kind == SpecialControls.WorkZone);
                    break;
                case AiCommandKind.SkipNextStop:
                    // The skip is marked by its serial, which Conflict looks up when a hold at the
                    // next station meets a skip on its way.
                    Take(run, SpecialControls.Service, orders.SkipSerial, block);
                    break;
                case AiCommandKind.SetHornEvent:
                    if (horns?.Added != null) Take(run, SpecialControls.Horn, horns.Added.Id, block);
                    break;
                case AiCommandKind.SetWorkZoneInstruction:
                    // Like the hold, the work-zone instruction belongs to one run at a time.
                    ReleaseOwned(orders, o => o.Kind == SpecialControls.WorkZone);
                    Take(run, SpecialControls.WorkZone, command.WorkZoneId, block);
                    break;
                case AiCommandKind.ClearWorkZoneInstruction:
                    ReleaseOwned(orders, o => o.Kind == SpecialControls.WorkZone);
                    break;
                case AiCommandKind.SetHoldDoorsOpen:
                case AiCommandKind.SetDoorReopenThreshold:
                    Take(run, SpecialControls.Doors, 0, block);
                    break;
                case AiCommandKind.SetDwellTime:
                    Take(run, SpecialControls.Dwell, 0, block);
                    break;
            }
        }

        private static void ReleaseOwned(AiOrdersData orders, Predicate<SpecialOwnedData> matches) {
            foreach (SpecialInstructionProgressData run in orders.SpecialInstructionProgress)
                run.Owned.RemoveAll(matches);
        }

        private static void Take(SpecialInstructionProgressData run, SpecialControls kind, int id, int block) {
            // A run already at MaximumOwned marks takes no more, and nothing reports it.
            if (run.Owned.Count >= SpecialInstructions.MaximumOwned) return;
            run.Owned.Add(new SpecialOwnedData { Kind = kind, Id = id, Block = block });
        }

        /// <summary>
        /// Why an instruction may not put <paramref name="command"/> on the train, or null. Fills in the runs it outranks, the speed controls it replaces, and whether it releases another run's hold.
        /// </summary>
        private static string Conflict(AiOrdersData current, SpecialInstructionData instruction, SpecialInstructionProgressData run, AiCommandData command, List<SpecialInstructionProgressData> losers, List<int> cancel, ref bool releaseLoserHold) {
            // Settings a person made are not lifted, and overlapping speed controls a person set
            // simply stay beside the new one. Between instructions, one that outranks keeps what
            // it has, and a different place of the same instruction gives way. What gives way is
            // listed in losers, cancel and releaseLoserHold for ApplySpecialWork to clear.
            bool IsThisRun(SpecialInstructionProgressData owner) => owner != null && owner.InstructionId == run.InstructionId && owner.InstanceKey == run.InstanceKey;
            string Outranked(SpecialInstructionData other, string what) => "'" + other.Name + "' (priority " + other.Priority + ") has " + what + " and outranks this instruction (priority " + instruction.Priority + ").";

            switch (command.Kind) {
                case AiCommandKind.SetSpeedControl:
                    foreach (AiSpeedControlData control in current.SpeedControls) {
                        // Strict overlap: stretches that only touch at an end do not conflict.
                        if (!(control.FromPosition < command.ToPosition && command.FromPosition < control.ToPosition)) continue;
                        SpecialInstructionProgressData owner = OwnerOf(current, SpecialControls.Speed, control.Id);
                        if (owner != null) {
                            if (IsThisRun(owner)) continue;
                            SpecialInstructionData other = InstructionOf(current, owner.InstructionId);
                            if (other == null) continue;
                            if (owner.InstructionId != instruction.Id && SpecialInstructions.Outranks(other, instruction))
                                return Outranked(other, "speed control " + control.Id + " over that stretch");
                            cancel.Add(control.Id);
                            if (!losers.Contains(owner)) losers.Add(owner);
                        } else if (control.SetBy == RoutePlanActor) {
                            cancel.Add(control.Id);
                        }
                    }
                    return null;

                case AiCommandKind.ProceedRestricted:
                    // A standing limit counts as a person's unless the last command was an
                    // instruction's.
                    if (current.SpeedLimitKph > 0 && !IsInstructionsOwn(current))
                        return "a dispatcher's restricted speed stands; an instruction never replaces it.";
                    return null;

                case AiCommandKind.HoldAtNextStation:
                case AiCommandKind.HoldAtLocation:
                case AiCommandKind.ReleaseHold:
                case AiCommandKind.SkipNextStop:
                case AiCommandKind.HoldAtNextSignal: {
                        // With no hold standing, only a release has nothing to do. A hold at the
                        // next station is refused against a pending skip no run owns, and against
                        // one a higher run owns.
                        if (current.Hold == AiHoldKind.None && current.Authority != AiAuthority.Hold) {
                            if (command.Kind == AiCommandKind.ReleaseHold) return "there is no hold to release.";
                            if (command.Kind == AiCommandKind.HoldAtNextStation && current.SkipPending) {
                                SpecialInstructionProgressData skipper = current.SpecialInstructionProgress.FirstOrDefault(r => r.Owned.Any(o => o.Kind == SpecialControls.Service && o.Id == current.SkipSerial));
                                if (skipper == null) return "a dispatcher's Skip Next Stop is on its way; an instruction never holds against it.";
                                SpecialInstructionData skipping = InstructionOf(current, skipper.InstructionId);
                                if (!IsThisRun(skipper) && skipper.InstructionId != instruction.Id && SpecialInstructions.Outranks(skipping, instruction))
                                    return Outranked(skipping, "a skip of the next stop on its way");
                            }
                            return null;
                        }
                        SpecialInstructionProgressData holder = OwnerOf(current, SpecialControls.Hold, 0);
                        if (holder == null) {
                            // A person's hold blocks everything except a skip, which may go ahead
                            // when the hold is neither at the next station nor Hold authority.
                            if (command.Kind == AiCommandKind.SkipNextStop && current.Hold != AiHoldKind.NextStation && current.Authority != AiAuthority.Hold) return null;
                            return "a dispatcher's hold is on the train; an instruction never replaces or releases it.";
                        }
                        if (IsThisRun(holder)) return null;
                        SpecialInstructionData holding = InstructionOf(current, holder.InstructionId);
                        if (holding != null && holder.InstructionId != instruction.Id && SpecialInstructions.Outranks(holding, instruction))
                            return Outranked(holding, "its hold on the train");
                        if (command.Kind == AiCommandKind.SkipNextStop) {
                            if (current.Hold != AiHoldKind.NextStation && current.Authority != AiAuthority.Hold) return null;
                            // A skip against an outranked run's next-station hold releases that
                            // hold.
                            releaseLoserHold = true;
                        }
                        if (!losers.Contains(holder)) losers.Add(holder);
                        return null;
                    }

                case AiCommandKind.ResumeTimetable: {
                        // Resume Timetable refuses on any control neither a run nor the route plan
                        // owns, on any standing limit, on a hold no run owns, and on a work-zone
                        // instruction a person set. It also refuses on a control or hold a higher
                        // run holds.
                        foreach (AiSpeedControlData control in current.SpeedControls) {
                            SpecialInstructionProgressData owner = OwnerOf(current, SpecialControls.Speed, control.Id);
                            if (owner == null) {
                                if (control.SetBy == RoutePlanActor) continue;
                                return "Resume Timetable would lift " + (string.IsNullOrEmpty(control.SetBy) ? "a dispatcher" : control.SetBy) + "'s speed control " + control.Id + "; a dispatcher's command is never overridden by an instruction.";
                            }
                            SpecialInstructionData other = InstructionOf(current, owner.InstructionId);
                            if (!IsThisRun(owner) && other != null && owner.InstructionId != instruction.Id && SpecialInstructions.Outranks(other, instruction))
                                return Outranked(other, "speed control " + control.Id);
                            if (!IsThisRun(owner) && !losers.Contains(owner)) losers.Add(owner);
                        }
                        if (current.SpeedLimitKph > 0)
                            return "Resume Timetable would lift a dispatcher's restricted speed; a dispatcher's command is never overridden by an instruction.";
                        if (current.Hold != AiHoldKind.None || current.Authority == AiAuthority.Hold) {
                            SpecialInstructionProgressData holder = OwnerOf(current, SpecialControls.Hold, 0);
                            if (holder == null)
                                return "Resume Timetable would lift a dispatcher's hold; a dispatcher's command is never overridden by an instruction.";
                            SpecialInstructionData holding = InstructionOf(current, holder.InstructionId);
                            if (!IsThisRun(holder) && holding != null && holder.InstructionId != instruction.Id && SpecialInstructions.Outranks(holding, instruction))
                                return Outranked(holding, "its hold on the train");
                        }
                        if (current.HasWorkZoneInstruction && !SpecialInstructions.IsAutomated(current.WorkZoneInstructionBy))
                            return "Resume Timetable would lift " + current.WorkZoneInstructionBy + "'s work zone instruction; a dispatcher's command is never overridden by an instruction.";
                        return null;
                    }

                case AiCommandKind.SetWorkZoneInstruction:
                case AiCommandKind.ClearWorkZoneInstruction:
                    if (!current.HasWorkZoneInstruction) return null;
                    return ByOutranks(current, current.WorkZoneInstructionBy, instruction, "the work zone instruction");

                case AiCommandKind.SetHoldDoorsOpen:
                case AiCommandKind.SetDoorReopenThreshold:
                    return ByOutranks(current, current.DoorSettingsBy, instruction, "the door settings");

                case AiCommandKind.CloseDoorsNow:
                    // Closing the doors conflicts only while the doors are being held open.
                    if (!current.HoldDoorsOpen) return null;
                    return ByOutranks(current, current.DoorSettingsBy, instruction, "Hold Doors Open");

                case AiCommandKind.SetDwellTime:
                    return ByOutranks(current, current.DwellSetBy, instruction, "the boarding time");

                default:
                    return null;
            }
        }

        private static bool IsInstructionsOwn(AiOrdersData orders) {
            // Judged by who sent the last command, so any later command from a person makes the
            // limit count as theirs.
            return SpecialInstructions.IsInstructionActor(orders.LastCommandBy);
        }

        private static string ByOutranks(AiOrdersData orders, string by, SpecialInstructionData instruction, string what) {
            // Nobody, or the route plan, leaves nothing to defend; a name that is no instruction
            // actor is a person.
            if (string.IsNullOrEmpty(by) || by == RoutePlanActor) return null;
            if (!SpecialInstructions.IsInstructionActor(by))
                return by + " set " + what + "; a dispatcher's command is never overridden by an instruction.";
            SpecialInstructionData setter = InstructionNamed(orders, by);
            // A setter no longer assigned, the same instruction, or one that does not outrank
            // gives way.
            if (setter == null || setter.Id == instruction.Id || !SpecialInstructions.Outranks(setter, instruction)) return null;
            return "'" + setter.Name + "' (priority " + setter.Priority + ") set " + what + " and outranks this instruction (priority " + instruction.Priority + ").";
        }

        private static string Words(AiCommandData command) {
            // Words for the outcome text; kinds without their own wording give their enum name.
            switch (command.Kind) {
                case AiCommandKind.SetSpeedControl:
                    return "speed control " + command.SpeedKph.ToString("0.#", CultureInfo.InvariantCulture) + " km/h from " + SpecialInstructions.Metres(command.FromPosition) + " to " + SpecialInstructions.Metres(command.ToPosition);
                case AiCommandKind.EditSpeedControl:
                    return "speed control " + command.ControlId + " now " + command.SpeedKph.ToString("0.#", CultureInfo.InvariantCulture) + " km/h";
                case AiCommandKind.CancelSpeedControl:
                    return "speed control " + command.ControlId;
                case AiCommandKind.SetHornEvent:
                    return "horn " + (string.IsNullOrEmpty(command.HornPattern) ? "blast" : command.HornPattern) + " at " + SpecialInstructions.Metres(command.Position);
                case AiCommandKind.CancelHornEvent:
                    return "horn event " + command.HornEventId;
                case AiCommandKind.HoldAtLocation:
                    return "hold at " + SpecialInstructions.Metres(command.Position);
                case AiCommandKind.ProceedRestricted:
                    return "restricted speed " + command.SpeedKph.ToString("0.#", CultureInfo.InvariantCulture) + " km/h";
                case AiCommandKind.SetWorkZoneInstruction:
                    return "work zone " + command.WorkZoneId + " " + command.WorkZoneInstruction;
                case AiCommandKind.SetDoorReopenThreshold:
                case AiCommandKind.SetDwellTime:
                    return command.Kind + " " + command.DurationSeconds.ToString("0", CultureInfo.InvariantCulture) + " s";
                default:
                    return command.Kind.ToString();
            }
        }

        /// <summary>
        /// Record what became of a run's work (clipped to 400 characters). Null when the run is gone or the note is unchanged.
        /// </summary>
        public AiOrdersData NoteSpecialOutcome(int trainId, string instructionId, string instanceKey, string note, long nowMs) {
            lock (lockObject) {
                if (!orders.TryGetValue(trainId, out AiOrdersData current)) return null;
                SpecialInstructionProgressData run = current.SpecialInstructionProgress.FirstOrDefault(r => r.InstructionId == instructionId && r.InstanceKey == instanceKey);
                // A missing run or an unchanged note returns null without a revision.
                if (run == null || run.Note == note) return null;
                AiOrdersData next = current.Copy();
                // Notes over 400 characters keep their first 400.
                next.SpecialInstructionProgress.First(r => r.InstructionId == instructionId && r.InstanceKey == instanceKey).Note = note.Length > 400 ? note.Substring(0, 400) : note;
                next.UpdatedUnixMs = nowMs;
                next.Revision = current.Revision + 1;
                orders[trainId] = next;
                return next.Copy();
            }
        }
    }
}
