/*
 * Evaluates a special instruction's program against plain snapshots of the route geometry and the
 * train. It records run progress in a dictionary owned by the caller and returns firing records;
 * the game is never touched. Places expands the scope into places ordered along the track.
 * Evaluate opens a run for each place through Decide, then Step moves the run's cursor through
 * THEN, WAIT UNTIL, UNTIL and WHILE blocks. Chain and Condition test conditions in
 * running-direction coordinates made by A and R, and Resolve, UntilRemoved, EndOf and PointAt turn
 * actions into track positions. Evaluate sets the situation's Connections before any condition
 * reads them, and it adds to the optional memory's Rearmed set and to the situation's Assumed
 * list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using Newtonsoft.Json;

namespace Multiplayer.Data
{
    /// <summary>Pure evaluation of a special program against plain-data descriptions of the
    /// route and the player train.
    ///
    /// Every distance here is along the track. The situation's direction of travel is
    /// normalised once through A and R: A maps a track coordinate into the train's running
    /// direction, R maps it back.</summary>
    public static class SpecialEvaluator
    {
        /// <summary>How far behind the rear a place may end and still be considered.</summary>
        public const double KeepBehindMetres = 1000d;

        /// <summary>
        /// Caps how many blocks Step advances for one place in one check, so a program whose blocks
        /// all hold at once cannot loop without end; any steps left over wait for the next check.
        /// </summary>
        private const int MaximumSteps = 32;

        /// <summary>A track coordinate, flipped when the train runs toward decreasing positions.</summary>
        private static double A(SpecialSituation s, double x) { return s.RunsDown ? -x : x; }

        /// <summary>A running-direction coordinate converted back into track coordinates.</summary>
        private static double R(SpecialSituation s, double a) { return s.RunsDown ? -a : a; }

        /// <summary>How far ahead of the train a positioned action is looked for, so the behaviour
        /// does not vary with line speed.</summary>
        public static double Lead(SpecialSituation s) { return Math.Max(SpecialInstructions.MinimumLeadMetres, Math.Abs(s.SpeedKph) / 3.6d * SpecialInstructions.LeadSeconds); }

        /// <summary>True when an instruction is meant for a train running the way the train runs.</summary>
        public static bool DirectionAllows(SpecialInstructionData instruction, SpecialSituation s)
        {
            // Any passes in both directions, Up only when the train does not run down, and Down
            // only when it does.
            return instruction.Direction == SpecialDirection.Any ||
                   (instruction.Direction == SpecialDirection.Up && !s.RunsDown) ||
                   (instruction.Direction == SpecialDirection.Down && s.RunsDown);
        }

        /// <summary>Expands an instruction's scope into the places it currently applies to, in
        /// track coordinates, each carrying its run key.</summary>
        public static List<SpecialPlace> Places(SpecialInstructionData instruction, SpecialGeometry geometry, SpecialSituation s)
        {
            // Filled by the scope switch, then filtered and ordered below; any early return gives
            // back an empty list.
            List<SpecialPlace> places = new List<SpecialPlace>();
            // With no usable front position no place can be judged as ahead or behind, so none is
            // returned.
            if (instruction == null || !SpecialInstructions.IsFinite(s.Front))
            {
                return places;
            }

            // A null geometry is replaced by a default instance, so the scope loops below read its
            // lists rather than a null reference.
            geometry = geometry ?? new SpecialGeometry();
            // A null pick list acts as empty: for zones and signals an empty pick takes every one,
            // while for NamedStations it matches none.
            List<int> picked = instruction.Places ?? new List<int>();
            switch (instruction.Scope)
            {
                case SpecialScope.Train:
                case SpecialScope.Track:
                    // Train and Track scopes yield one place keyed "tr"; a Track place carries the
                    // first picked rail index, or -1 when nothing is picked.
                    places.Add(new SpecialPlace { Key = "tr", Kind = instruction.Scope == SpecialScope.Track ? SpecialPlaceKind.Track : SpecialPlaceKind.Train, Index = instruction.Scope == SpecialScope.Track && picked.Count > 0 ? picked[0] : -1 });
                    // This return skips the range filter and the ordering below, so a train place
                    // never gets Entry and Exit set here.
                    return places;
                case SpecialScope.AllStations:
                case SpecialScope.BypassedStations:
                case SpecialScope.StoppingStations:
                case SpecialScope.NamedStations:
                    foreach (SpecialStation station in geometry.Stations)
                    {
                        // Null stations are skipped, and NamedStations keeps only stations whose
                        // Index is in the pick list.
                        if (station == null || (instruction.Scope == SpecialScope.NamedStations && !picked.Contains(station.Index)))
                        {
                            continue;
                        }

                        // Without a StopsAt delegate every station counts as stopping, so
                        // BypassedStations then yields nothing.
                        bool stopping = s.StopsAt == null || s.StopsAt(station);
                        if ((instruction.Scope == SpecialScope.BypassedStations && stopping) || (instruction.Scope == SpecialScope.StoppingStations && !stopping))
                        {
                            continue;
                        }

                        // Keys are built with the invariant culture so the same station always has
                        // the same run key, whatever the locale.
                        places.Add(new SpecialPlace { Key = "st:" + station.Index.ToString(CultureInfo.InvariantCulture), Kind = SpecialPlaceKind.Station, Index = station.Index, Name = station.Name, Lower = station.Lower, Upper = station.Upper, Stop = station.Stop, Stopping = stopping });
                    }
                    break;
                case SpecialScope.WorkZones:
                    foreach (SpecialZone zone in geometry.Zones)
                    {
                        if (zone != null && (picked.Count <= 0 || picked.Contains(zone.Id)))
                        {
                            // From and To may be given in either order, so Min and Max fix Lower
                            // at or below Upper.
                            places.Add(new SpecialPlace { Key = "wz:" + zone.Id.ToString(CultureInfo.InvariantCulture), Kind = SpecialPlaceKind.Zone, Index = zone.Id, Name = zone.Name, Lower = Math.Min(zone.From, zone.To), Upper = Math.Max(zone.From, zone.To) });
                        }
                    }
                    break;
                case SpecialScope.Signals:
                    foreach (SpecialSignal signal in geometry.Signals)
                    {
                        if (signal != null && (picked.Count <= 0 || picked.Contains(signal.Section)))
                        {
                            // A signal is a point place with Lower equal to Upper. It is keyed by
                            // its section, so two signals in the same section share one run key.
                            places.Add(new SpecialPlace { Key = "sg:" + signal.Section.ToString(CultureInfo.InvariantCulture), Kind = SpecialPlaceKind.Signal, Index = signal.Section, Name = "the signal at " + SpecialInstructions.Metres(signal.Position), Lower = signal.Position, Upper = signal.Position });
                        }
                    }
                    break;
                case SpecialScope.PositionRange:
                    // A position range is one place keyed "rg", with its two positions ordered
                    // into Lower and Upper.
                    places.Add(new SpecialPlace { Key = "rg", Kind = SpecialPlaceKind.Range, Name = SpecialInstructions.Metres(instruction.FromPosition) + " to " + SpecialInstructions.Metres(instruction.ToPosition), Lower = Math.Min(instruction.FromPosition, instruction.ToPosition), Upper = Math.Max(instruction.FromPosition, instruction.ToPosition) });
                    break;
            }

            // Front and rear are mapped into the running direction so that "ahead" always means a
            // larger value below.
            double front = A(s, s.Front);
            double rear = A(s, s.Rear);
            List<SpecialPlace> ahead = new List<SpecialPlace>();
            foreach (SpecialPlace place in places)
            {
                // Places with an edge that IsFinite rejects cannot be placed on the track and are
                // dropped.
                if (!SpecialInstructions.IsFinite(place.Lower) || !SpecialInstructions.IsFinite(place.Upper))
                {
                    continue;
                }

                // Entry is the edge the train meets first. Running down it is the upper edge: a
                // station spanning 1000 to 1200 gets Entry 1200 and Exit 1000.
                place.Entry = s.RunsDown ? place.Upper : place.Lower;
                place.Exit = s.RunsDown ? place.Lower : place.Upper;
                // Keeps only places within the window. Running up with the rear at 5000, a place
                // whose exit is at 3900 falls before 4000 and is dropped. A place whose entry lies
                // beyond the front plus LookAheadMetres is dropped too.
                if (A(s, place.Exit) < rear - KeepBehindMetres || A(s, place.Entry) > front + SpecialInstructions.LookAheadMetres)
                {
                    continue;
                }

                ahead.Add(place);
            }

            // Every collection is in track order, entry first, so behaviour never depends on how
            // the geometry happened to be listed.
            return ahead.OrderBy(p => A(s, p.Entry)).ThenBy(p => p.Key, StringComparer.Ordinal).ToList();
        }

        /// <summary>Evaluates one instruction for one trigger check, against each place of its
        /// scope, and returns every firing whose run completed a step. It never moves the train
        /// or touches the game.
        ///
        /// Of the places whose entry the train has not reached yet, only the first in track
        /// order may open a run per check.</summary>
        public static List<SpecialInstructionFiredData> Evaluate(SpecialInstructionData instruction, SpecialGeometry geometry, SpecialSituation s, Dictionary<string, SpecialInstructionProgressData> runs, SpecialEvaluatorMemory memory = null)
        {
            // Every early return below gives an empty list, and the runs dictionary is left
            // untouched.
            List<SpecialInstructionFiredData> fired = new List<SpecialInstructionFiredData>();
            if (instruction == null || runs == null || !SpecialInstructions.IsFinite(s.Front))
            {
                return fired;
            }

            // The program is compiled from the instruction. One with a Problem, or one meant for
            // the other direction, fires nothing.
            SpecialProgram program = SpecialProgram.Of(instruction);
            if (program.Problem != null || !DirectionAllows(instruction, s))
            {
                return fired;
            }

            // The instruction key is worked out once and copied into every firing of this check.
            string key = SpecialInstructions.Key(instruction);
            // Connections are filled from the geometry only when the situation has none. Because
            // this writes to the situation, later PastConnection checks see the geometry's
            // connections.
            s.Connections = s.Connections ?? (geometry == null ? null : geometry.Connections);

            // A train scope has one run at a time, keyed "tr", "tr#2", ...
            bool trainRun = instruction.Scope == SpecialScope.Train || instruction.Scope == SpecialScope.Track;
            // Starts at the number of runs already in the dictionary, finished ones included, and
            // grows with each run opened here. RepeatTimes caps this count.
            int started = runs.Count;
            // Set by the first place whose entry is still ahead. It is set before the repeat and
            // decision checks, so that place takes the only opening slot of this check even if it
            // then fails to open.
            bool opened = false;
            foreach (SpecialPlace place in Places(instruction, geometry, s))
            {
                string instance = place.Key;
                SpecialInstructionProgressData run;
                if (trainRun)
                {
                    // A train run reuses the highest-numbered train key. When there is none, the
                    // key is "tr" and run stays null, so a first run opens below.
                    instance = LatestTrainRun(runs, out run);

                    // A completed train run is not reused: every later arrival is a new run.
                    if (run != null && run.State == SpecialRunState.Done)
                    {
                        // With "tr" and "tr#2" present and "tr#2" done, the new run is keyed
                        // "tr#3".
                        instance = NextTrainRun(runs);
                        run = null;
                    }
                }
                else
                {
                    // Place runs are found by the place's own key; run stays null when no run
                    // exists yet.
                    runs.TryGetValue(instance, out run);
                }

                if (run == null)
                {
                    // A place whose exit is already behind the rear opens no new run.
                    if (A(s, place.Exit) < A(s, s.Rear))
                    {
                        continue;
                    }

                    // Reached means the train overlaps the place: the front is at or past the
                    // entry and the rear is not past the exit.
                    bool startReached = A(s, s.Front) >= A(s, place.Entry) && A(s, s.Rear) <= A(s, place.Exit);
                    if (!startReached)
                    {
                        if (opened)
                        {
                            continue;
                        }

                        opened = true;
                    }

                    // Nothing opens once RepeatTimes runs exist. A Track place opens only while
                    // the train is on its rail index.
                    if (started >= program.RepeatTimes || (place.Kind == SpecialPlaceKind.Track && s.Rail != place.Index))
                    {
                        continue;
                    }

                    double opening;
                    // There is no run yet, so conditions that need one, such as Elapsed, read as
                    // unmet here. Opening receives the trigger of the header that holds.
                    int branch = Decide(program, place, s, null, out opening);

                    // A train instruction that has already run must first see its decision fail
                    // before it may open again.
                    bool trainOpening = trainRun && started > 0;
                    // Once a train-scope instruction has run, it reopens only after a check in
                    // which no header held, which Rearmed records. A later check in which a header
                    // holds clears that mark and opens. Without a memory it never reopens.
                    if (trainOpening)
                    {
                        if (branch < 0)
                        {
                            if (memory == null) continue;
                            memory.Rearmed.Add(instruction.Id);
                            continue;
                        }

                        if (memory == null || !memory.Rearmed.Contains(instruction.Id)) continue;
                        memory.Rearmed.Remove(instruction.Id);
                    }

                    if (branch < 0)
                    {
                        continue;
                    }

                    // Builds the new progress record for the chosen header; the fields below tie
                    // it to this instruction, place and moment.
                    SpecialInstructions.Advance(program, null, branch, false, out run);
                    run.InstructionId = instruction.Id;
                    run.InstanceKey = instance;
                    run.PlaceFrom = place.Lower;
                    run.PlaceTo = place.Upper;
                    run.TriggerPosition = opening;
                    run.StartedUnixMs = s.NowUnixMs;
                    run.LastFiredUnixMs = s.NowUnixMs;
                    // Stored before Step runs, because Step finds the run under this instance key.
                    runs[instance] = run;
                    started++;
                    // The opening firing names the header as its block and describes where it was
                    // met.
                    fired.Add(Firing(instruction, key, instance, place, branch, false, opening, s, null, StartWords(program, branch, place)));
                }

                // Runs for existing runs and for one just opened, moving each as far as the
                // conditions allow in this check.
                Step(instruction, key, program, place, s, runs, instance, fired);
            }

            return fired;
        }

        private static string LatestTrainRun(Dictionary<string, SpecialInstructionProgressData> runs, out SpecialInstructionProgressData run)
        {
            // Keys that are not train keys score 0 and never win. With "tr" and "tr#3" present,
            // "tr#3" and its run are returned.
            int number = 0;
            run = null;
            string key = "tr";
            foreach (KeyValuePair<string, SpecialInstructionProgressData> item in runs)
            {
                int candidate = TrainRunNumber(item.Key);
                if (candidate > number)
                {
                    number = candidate;
                    run = item.Value;
                    key = item.Key;
                }
            }

            return key;
        }

        private static string NextTrainRun(Dictionary<string, SpecialInstructionProgressData> runs)
        {
            // No train keys give "tr"; with only "tr" present (number 1) the next key is "tr#2".
            int latest = runs.Keys.Select(TrainRunNumber).DefaultIfEmpty(0).Max();
            return latest <= 0 ? "tr" : "tr#" + (latest + 1).ToString(CultureInfo.InvariantCulture);
        }

        public static int TrainRunNumber(string key)
        {
            // "tr" counts as run 1 and "tr#n" as n for n above 1; every other key scores 0.
            if (key == "tr") return 1;
            if (key == null || !key.StartsWith("tr#", StringComparison.Ordinal)) return 0;
            int number;
            // NumberStyles.None rejects signs and spaces, so "tr#-2" and "tr# 2" score 0, and so
            // does "tr#1".
            return Int32.TryParse(key.Substring(3), NumberStyles.None, CultureInfo.InvariantCulture, out number) && number > 1 ? number : 0;
        }

        private static void Step(SpecialInstructionData instruction, string key, SpecialProgram program, SpecialPlace place, SpecialSituation s, Dictionary<string, SpecialInstructionProgressData> runs, string instance, List<SpecialInstructionFiredData> fired)
        {
            // Each pass re-reads the run from the dictionary, because the pass before it stored a
            // new record.
            for (int guard = 0; guard < MaximumSteps; guard++)
            {
                SpecialInstructionProgressData run;
                // Stepping stops when the run is gone or no longer Active.
                if (!runs.TryGetValue(instance, out run) || run.State != SpecialRunState.Active)
                {
                    return;
                }

                int block = run.Cursor;
                // A cursor outside the program, for instance past its last block, ends stepping.
                if (block < 0 || block >= program.Blocks.Count)
                {
                    return;
                }

                SpecialInstructionBlockData type = program.Blocks[block];
                bool exit = false;
                double trigger = Double.NaN;
                List<SpecialResolvedData> resolved = null;
                string detail;
                switch (type.Type)
                {
                    // A THEN fires at once with its action resolved at the current position.
                    case SpecialBlockType.Then:
                        resolved = Resolve(program, block, place, s, run, null);
                        detail = SpecialInstructions.ActionWords(type);
                        break;

                    case SpecialBlockType.WaitUntil:
                    case SpecialBlockType.Until:
                        // A false chain leaves the run unchanged until a later check. A WAIT UNTIL
                        // followed by positional actions tests with the front moved ahead by Lead,
                        // so those actions can be placed before the train gets there.
                        if (!Chain(program, block, place, s, run, (type.Type == SpecialBlockType.WaitUntil && RunPositioned(program, program.After(block))) ? Lead(s) : 0d, out trigger)) return;
                        // A chain that read no position triggers at the current front.
                        if (Double.IsNaN(trigger)) trigger = s.Front;
                        detail = SpecialInstructions.TypeWords(type.Type) + " met at " + SpecialInstructions.Metres(trigger);
                        break;

                    case SpecialBlockType.While:
                        // The first pass through a WHILE opens it and resolves each child action
                        // within the stretch Region works out.
                        if (!run.WhileActive)
                        {
                            // Lead applies only when the WHILE has children and every one of them
                            // is positional.
                            bool approaching = program.Children(block).Count > 0 && program.Children(block).All(child => SpecialInstructions.IsPositioned(program.Blocks[child].Action));
                            if (!Chain(program, block, place, s, run, approaching ? Lead(s) : 0d, out trigger)) return;
                            if (Double.IsNaN(trigger)) trigger = s.Front;
                            double from, to;
                            Region(program, block, place, s, trigger, out from, out to);
                            resolved = new List<SpecialResolvedData>();
                            foreach (int action in program.Children(block))
                            {
                                resolved.AddRange(Resolve(program, action, place, s, run, new[] { from, to }));
                            }
                            detail = "WHILE begins at " + SpecialInstructions.Metres(trigger);
                        }
                        else
                        {
                            // An open WHILE stays open while its chain holds, and also until the
                            // front passes the stored trigger. A trigger found with lead may lie
                            // ahead of the front.
                            if (Chain(program, block, place, s, run, 0d, out _)) return;
                            if (SpecialInstructions.IsFinite(run.TriggerPosition) && A(s, s.Front) < A(s, run.TriggerPosition)) return;
                            // Exit tells Advance to leave the WHILE instead of entering it.
                            exit = true;
                            detail = "WHILE ends";
                        }
                        break;

                    default:
                        // Other block types are never stepped here; the run waits where it is.
                        return;
                }

                SpecialInstructionProgressData updated;
                // Any non-null result from Advance stops the step, and the update is not stored.
                if (SpecialInstructions.Advance(program, run, block, exit, out updated) != null)
                {
                    return;
                }

                // A positional action's distances were worked from the run's own trigger, so the
                // run keeps it for the steps that follow.
                if (!Double.IsNaN(trigger))
                {
                    // A NaN trigger keeps the run's earlier trigger.
                    updated.TriggerPosition = trigger;
                }

                // Elapsed conditions count from this time on the next step.
                updated.LastFiredUnixMs = s.NowUnixMs;
                runs[instance] = updated;
                fired.Add(Firing(instruction, key, instance, place, block, exit, trigger, s, resolved, detail));
            }
        }

        private static SpecialInstructionFiredData Firing(SpecialInstructionData instruction, string key, string instance, SpecialPlace place, int block, bool exit, double trigger, SpecialSituation s, List<SpecialResolvedData> resolved, string detail)
        {
            // Null resolved actions become an empty list and a null detail an empty string, so
            // every firing has both.
            return new SpecialInstructionFiredData
            {
                InstructionId = instruction.Id,
                InstructionKey = key,
                InstanceKey = instance,
                Block = block,
                Exit = exit,
                TriggerPosition = trigger,
                PlaceFrom = place.Lower,
                PlaceTo = place.Upper,
                FrontPosition = s.Front,
                Resolved = resolved ?? new List<SpecialResolvedData>(),
                Detail = detail ?? String.Empty
            };
        }

        private static string StartWords(SpecialProgram program, int header, SpecialPlace place)
        {
            // Train scopes read "the train". Other places give their name, or their key when the
            // name is empty, followed by their track bounds.
            string name = place.Kind == SpecialPlaceKind.Train || place.Kind == SpecialPlaceKind.Track ? "the train" : (String.IsNullOrEmpty(place.Name) ? place.Key : place.Name) + " (" + SpecialInstructions.Metres(place.Lower) + "-" + SpecialInstructions.Metres(place.Upper) + ")";
            return SpecialInstructions.TypeWords(program.Blocks[header].Type) + " met at " + name;
        }

        /// <summary>Which header decides this check: the first non-ELSE header whose condition
        /// chain holds, or - for a place scope - the last header once the train has reached the
        /// place and the program has an ELSE; -1 for none.</summary>
        private static int Decide(SpecialProgram program, SpecialPlace place, SpecialSituation s, SpecialInstructionProgressData run, out double trigger)
        {
            trigger = Double.NaN;
            // Only place scopes have an entry to trigger at, and only they can fall through to the
            // last header below.
            bool placed = place.Kind != SpecialPlaceKind.Train && place.Kind != SpecialPlaceKind.Track;
            foreach (int alternative in program.Headers)
            {
                // ELSE headers are never tested in this loop; they are handled after it.
                if (program.Blocks[alternative].Type == SpecialBlockType.Else)
                {
                    continue;
                }

                // Lead applies when the header's body starts with positional actions only.
                bool positioned = RunPositioned(program, program.BodyStart(alternative));
                if (!Chain(program, alternative, place, s, run, positioned ? Lead(s) : 0d, out trigger))
                {
                    continue;
                }

                // A chain that read no position triggers at the place's entry when it is still
                // ahead, otherwise at the front.
                if (Double.IsNaN(trigger))
                {
                    // Running up with the entry at 2000 and the front at 1500, the trigger is
                    // 2000. With the front at 2100 it is 2100.
                    trigger = placed && A(s, place.Entry) > A(s, s.Front) ? place.Entry : s.Front;
                }
                return alternative;
            }

            // With no header holding, a place scope whose program has an ELSE falls to the last
            // header once the train reaches the place.
            if (program.HasElse && placed)
            {
                int last = program.Headers.Last();
                bool elsePositioned = RunPositioned(program, program.BodyStart(last));
                // Running up with the front at 1800, a lead of 250 and the entry at 2000, 2050 is
                // at least 2000, so the last header decides and the trigger is the entry.
                if (A(s, s.Front) + (elsePositioned ? Lead(s) : 0d) >= A(s, place.Entry))
                {
                    trigger = place.Entry;
                    return last;
                }
            }

            trigger = Double.NaN;
            return -1;
        }

        /// <summary>True when the top-level actions from start on, up to the first other block,
        /// are all positional and there is at least one.</summary>
        private static bool RunPositioned(SpecialProgram program, int start)
        {
            // Counts consecutive top-level THEN blocks from start. A start past the last block
            // counts none and gives false.
            int actions = 0;
            for (int i = start; i < program.Blocks.Count; i++)
            {
                SpecialInstructionBlockData block = program.Blocks[i];
                // A nested block or any other block type ends the run of actions.
                if (block.Type != SpecialBlockType.Then || block.Parent != -1)
                {
                    break;
                }

                if (!SpecialInstructions.IsPositioned(block.Action))
                {
                    return false;
                }

                actions++;
            }

            return actions > 0;
        }

        /// <summary>True when the block's condition chain reads true right now. Conditions between
        /// OR blocks are ANDed and the groups ORed; the trigger is the latest position among the
        /// met conditions of the group that holds.</summary>
        private static bool Chain(SpecialProgram program, int index, SpecialPlace place, SpecialSituation s, SpecialInstructionProgressData run, double lead, out double trigger)
        {
            // Holds tracks the current OR group and latest its furthest trigger. If any block is
            // read at all, the chain is not empty.
            trigger = Double.NaN;
            bool holds = true;
            double latest = Double.NaN;
            bool any = false;
            foreach (int block in program.Chain(index))
            {
                SpecialInstructionBlockData condition = program.Blocks[block];
                if (condition.Type == SpecialBlockType.Or)
                {
                    // At an OR, a group that held ends the chain with its trigger; otherwise a new
                    // group starts. The OR block itself is then tested as the new group's first
                    // condition.
                    if (holds) { trigger = latest; return true; }
                    holds = true;
                    latest = Double.NaN;
                }

                double reachedAt;
                // After a failure, the rest of the group is skipped until the next OR.
                if (!holds)
                {
                    continue;
                }

                any = true;
                // Lead is passed to every condition, and Condition uses it for all of them through
                // the moved front.
                if (!Condition(condition, place, s, run, lead, out reachedAt))
                {
                    holds = false;
                    continue;
                }

                if (Double.IsNaN(reachedAt)) continue;
                // The furthest position in the running direction wins. Met at 1200 and 1500, the
                // trigger is 1500 running up and 1200 running down.
                if (Double.IsNaN(latest) || A(s, reachedAt) > A(s, latest)) latest = reachedAt;
            }

            // An empty chain never holds.
            if (any && holds) { trigger = latest; return true; }
            return false;
        }

        /// <summary>One condition against the train, the place and the run. Positional conditions
        /// are tested against the front moved ahead by lead; the trigger is the track position at
        /// which the condition holds, NaN when it has none. When the situation assumes unknown
        /// state, state conditions are recorded as assumed and read as met.</summary>
        public static bool Condition(SpecialInstructionBlockData b, SpecialPlace place, SpecialSituation s, SpecialInstructionProgressData run, double lead, out double trigger)
        {
            trigger = Double.NaN;
            // Front and rear are in running-direction coordinates, with front moved ahead by lead.
            // The station names are used for the entry and exit of any place kind.
            double front = A(s, s.Front) + lead;
            double rear = front - s.Length;
            double stationStart = A(s, place.Entry);
            double stationEnd = A(s, place.Exit);
            bool station = place.Kind == SpecialPlaceKind.Station;
            bool zone = place.Kind == SpecialPlaceKind.Zone;
            switch (b.Condition)
            {
                // Both stopping conditions read the flag Places set from StopsAt.
                case SpecialCondition.StationBypassing: return station && !place.Stopping;
                case SpecialCondition.StationStopping: return station && place.Stopping;

                case SpecialCondition.StationApproaching:
                case SpecialCondition.ZoneApproaching:
                    if ((b.Condition == SpecialCondition.StationApproaching && !station) || (b.Condition == SpecialCondition.ZoneApproaching && !zone)) return false;
                    // A non-finite Value gives 500 m. With the entry at 2000 running up, the
                    // condition holds for a front from 1500 up to but not at 2000, and triggers at
                    // 1500.
                    double approach = SpecialInstructions.IsFinite(b.Value) ? b.Value : 500d;
                    trigger = R(s, stationStart - approach);
                    return front >= stationStart - approach && front < stationStart;

                case SpecialCondition.StationFrontReachesStart:
                    if (!station) return false;
                    trigger = R(s, stationStart);
                    return front >= stationStart;

                case SpecialCondition.StationInside:
                case SpecialCondition.ZoneInside:
                    if ((b.Condition == SpecialCondition.StationInside && !station) || (b.Condition == SpecialCondition.ZoneInside && !zone)) return false;
                    trigger = R(s, stationStart);
                    // Inside means the front is past the entry and the rear has not yet passed the
                    // exit.
                    return front >= stationStart && rear < stationEnd;

                case SpecialCondition.StationRearClearsEnd:
                case SpecialCondition.ZoneCleared:
                    if ((b.Condition == SpecialCondition.StationRearClearsEnd && !station) || (b.Condition == SpecialCondition.ZoneCleared && !zone)) return false;
                    // The trigger is where the front stands when the rear clears: the exit plus
                    // the train's length.
                    trigger = R(s, stationEnd + s.Length);
                    return rear >= stationEnd;

                case SpecialCondition.ZoneLeaving:
                    if (!zone) return false;
                    trigger = R(s, stationEnd);
                    // Leaving holds while the train straddles the exit.
                    return front >= stationEnd && rear < stationEnd;

                case SpecialCondition.Distance:
                    double point = PointAt(b.Point, b.Offset, b.Position, place, s, run);
                    if (!SpecialInstructions.IsFinite(point)) return false;
                    double pointStart = A(s, point);
                    double value = SpecialInstructions.IsFinite(b.Value) ? b.Value : 0d;
                    double distance = b.Subject == SpecialSubject.Rear ? rear : front;
                    // AtLeast gives no trigger. Every other comparison tests at most Value and
                    // triggers where the subject comes within it.
                    if (b.Compare == SpecialCompare.AtLeast) return pointStart - distance >= value;
                    // With a point at 3000 running up and Value 400, a front subject triggers at
                    // 2600. A rear subject on a 100 m train triggers at 2700, where the front
                    // stands then.
                    trigger = R(s, pointStart - value + (b.Subject == SpecialSubject.Rear ? s.Length : 0d));
                    return pointStart - distance <= value;

                case SpecialCondition.BetweenPositions:
                    double from = A(s, b.Position);
                    double to = A(s, b.ToPosition);
                    double near = Math.Min(from, to);
                    trigger = R(s, near);
                    // Only the front is tested, and both ends count.
                    return front >= near && front <= Math.Max(from, to);

                case SpecialCondition.PastConnection:
                    // The connection is found by matching its Id to the block's Text. Its Join is
                    // already a track coordinate, so it is used as the trigger unchanged.
                    SpecialConnection joined = (s.Connections ?? new List<SpecialConnection>()).FirstOrDefault(c => c != null && c.Id == b.Text);
                    if (joined == null || !SpecialInstructions.IsFinite(joined.Join)) return false;
                    trigger = joined.Join;
                    return front >= A(s, joined.Join);

                case SpecialCondition.ZoneInstruction:
                    // When the situation assumes unknown state, each state condition records its
                    // wording through Assume and reads as met.
                    if (s.AssumeUnknown) return Assume(s, "the train has the work zone instruction");
                    AiOrdersData orders = s.Orders;
                    // Number 0 accepts any work zone instruction, but the zone must be this
                    // place's zone.
                    return zone && orders != null && orders.WorkZoneId == place.Index && orders.HasWorkZoneInstruction && (b.Number == 0 || (byte)orders.WorkZoneInstruction == b.Number);

                case SpecialCondition.SignalAspect:
                    // PlaceStart on a signal place tests that signal's section; otherwise the next
                    // signal's section is tested.
                    int section = b.Point == SpecialPoint.PlaceStart && place.Kind == SpecialPlaceKind.Signal ? place.Index : s.NextSignalSection;
                    if (s.AssumeUnknown) return Assume(s, (b.Point == SpecialPoint.PlaceStart ? "the signal" : "the next signal") + " shows " + AspectWords(b.Number));
                    // A negative section or a missing SignalState delegate leaves no state, so the
                    // condition is unmet.
                    SpecialSignalState state = section < 0 || s.SignalState == null ? null : s.SignalState(section);
                    return state != null && AspectMatches(b.Number, state);

                case SpecialCondition.AiStatusIs:
                    if (s.AssumeUnknown) return Assume(s, "the AI is " + ((AiStatus)(byte)b.Number).ToString());
                    // Status and cause are compared by their byte values with Number.
                    return (byte)s.Status == (byte)b.Number;

                case SpecialCondition.IdleCauseIs:
                    if (s.AssumeUnknown) return Assume(s, "the train stands for " + ((AiIdleCause)(byte)b.Number).ToString());
                    return (byte)s.Cause == (byte)b.Number;
                case SpecialCondition.Holding:
                    if (s.AssumeUnknown) return Assume(s, "the AI is holding");
                    return s.Status == AiStatus.Holding;
                case SpecialCondition.Restricted:
                    if (s.AssumeUnknown) return Assume(s, "the AI is at restricted speed");
                    return s.Status == AiStatus.RestrictedSpeed;
                case SpecialCondition.EmergencySafe:
                    if (s.AssumeUnknown) return Assume(s, "the AI is in its emergency-safe state");
                    // An open alert in the orders also counts as the emergency-safe state.
                    return s.Status == AiStatus.EmergencySafeState || (s.Orders != null && s.Orders.AlertOpen);

                case SpecialCondition.SpeedAbove:
                    if (s.AssumeUnknown) return Assume(s, "the train is faster than " + b.Value.ToString("0.#", CultureInfo.InvariantCulture) + " km/h");
                    // Speeds are compared without their sign, so direction plays no part.
                    return Math.Abs(s.SpeedKph) > b.Value;
                case SpecialCondition.SpeedBelow:
                    if (s.AssumeUnknown) return Assume(s, "the train is slower than " + b.Value.ToString("0.#", CultureInfo.InvariantCulture) + " km/h");
                    return Math.Abs(s.SpeedKph) < b.Value;
                case SpecialCondition.ClockBetween:
                    if (s.AssumeUnknown) return Assume(s, "the clock is in its window");
                    // A negative clock reading makes the condition unmet.
                    if (s.ClockSeconds < 0) return false;
                    double second = s.ClockSeconds;
                    // When Value exceeds Value2 the window wraps: Value 82800 with Value2 3600
                    // holds for 83000 and for 100 but not for 50000.
                    return b.Value <= b.Value2 ? second >= b.Value && second <= b.Value2 : second >= b.Value || second <= b.Value2;
                case SpecialCondition.LateBy:
                    if (s.AssumeUnknown) return Assume(s, "the run is " + b.Value.ToString("0", CultureInfo.InvariantCulture) + " min late");
                    // Positive lateness means late, and Value is in minutes. EarlyBy with Value 2
                    // holds for lateness -150, since 150 is at least 120.
                    return SpecialInstructions.IsFinite(s.LatenessSeconds) && s.LatenessSeconds >= b.Value * 60d;
                case SpecialCondition.EarlyBy:
                    if (s.AssumeUnknown) return Assume(s, "the run is " + b.Value.ToString("0", CultureInfo.InvariantCulture) + " min early");
                    return SpecialInstructions.IsFinite(s.LatenessSeconds) && -s.LatenessSeconds >= b.Value * 60d;
                case SpecialCondition.Elapsed:
                    // Counts seconds since the run last fired, so it never holds before a run
                    // exists.
                    return run != null && run.LastFiredUnixMs > 0 && s.NowUnixMs - run.LastFiredUnixMs >= b.Value * 1000d;
                case SpecialCondition.RunningUp:
                    return !s.RunsDown;
                case SpecialCondition.RunningDown:
                    return s.RunsDown;
                case SpecialCondition.OnTrack:
                    return s.Rail == b.Number;

                default:
                    return false;
            }
        }

        /// <summary>Records a question that could not be answered, once per distinct wording, and
        /// reports it met.</summary>
        private static bool Assume(SpecialSituation s, string what)
        {
            // Each distinct wording is listed once. With no Assumed list nothing is recorded, but
            // the answer is still met.
            if (s.Assumed != null && !s.Assumed.Contains(what)) s.Assumed.Add(what);
            return true;
        }

        public static bool AspectMatches(int mask, SpecialSignalState state)
        {
            // One selected aspect that matches is enough. Failed matches any failure effect, and
            // Flicker matches either flicker effect.
            SpecialSignalAspects aspects = (SpecialSignalAspects)mask;
            if ((aspects & SpecialSignalAspects.Red) != SpecialSignalAspects.None && state.Indication == AiSignalIndication.Red) return true;
            if ((aspects & SpecialSignalAspects.Yellow) != SpecialSignalAspects.None && state.Indication == AiSignalIndication.Caution) return true;
            if ((aspects & SpecialSignalAspects.Green) != SpecialSignalAspects.None && state.Indication == AiSignalIndication.Clear) return true;
            if ((aspects & SpecialSignalAspects.OffOrDark) != SpecialSignalAspects.None && state.Indication == AiSignalIndication.Off) return true;
            if ((aspects & SpecialSignalAspects.Failed) != SpecialSignalAspects.None && state.Effect != SignalFailureEffect.None) return true;
            if ((aspects & SpecialSignalAspects.Flicker) != SpecialSignalAspects.None && (state.Effect == SignalFailureEffect.Flicker || state.Effect == SignalFailureEffect.FlickerLampOnly)) return true;
            return false;
        }

        public static string AspectWords(int mask)
        {
            List<string> words = new List<string>();
            // Each set bit adds one word: mask 5 reads "red or green", and mask 0 reads "nothing".
            if ((mask & 1) != 0) words.Add("red");
            if ((mask & 2) != 0) words.Add("yellow");
            if ((mask & 4) != 0) words.Add("green");
            if ((mask & 8) != 0) words.Add("OFF/dark");
            if ((mask & 16) != 0) words.Add("failed");
            if ((mask & 32) != 0) words.Add("flicker");
            return words.Count == 0 ? "nothing" : String.Join(" or ", words);
        }

        /// <summary>A reference point of a place or the train in track coordinates, moved by offset
        /// in the running direction; NaN when the point does not exist.</summary>
        public static double PointAt(SpecialPoint point, double offset, double position, SpecialPlace place, SpecialSituation s, SpecialInstructionProgressData run)
        {
            double reference;
            switch (point)
            {
                case SpecialPoint.Trigger:
                    // A run's finite trigger is used when there is one, otherwise the current
                    // front.
                    reference = run != null && SpecialInstructions.IsFinite(run.TriggerPosition) ? run.TriggerPosition : s.Front;
                    break;
                case SpecialPoint.TrainFront:
                    reference = s.Front;
                    break;
                case SpecialPoint.PlaceStart:
                    // Train and Track places have no edges, so points on them do not exist.
                    reference = place.Kind == SpecialPlaceKind.Train || place.Kind == SpecialPlaceKind.Track ? Double.NaN : place.Entry;
                    break;
                case SpecialPoint.PlaceEnd:
                    reference = place.Kind == SpecialPlaceKind.Train || place.Kind == SpecialPlaceKind.Track ? Double.NaN : place.Exit;
                    break;
                case SpecialPoint.StationStop:
                    // Without a recorded stop the place's exit stands in.
                    reference = SpecialInstructions.IsFinite(place.Stop) ? place.Stop : place.Exit;
                    break;
                case SpecialPoint.Position:
                    // A fixed position takes no offset.
                    return position;
                case SpecialPoint.NextSignal:
                    // The next signal's position may be unknown, which makes the point NaN below.
                    reference = s.NextSignalPosition;
                    break;
                default:
                    return Double.NaN;
            }

            if (!SpecialInstructions.IsFinite(reference))
            {
                return Double.NaN;
            }

            // The offset moves the point in the running direction, and a non-finite offset is
            // ignored. Running down, a reference of 1000 with offset 50 gives 950.
            return SpecialInstructions.IsFinite(offset) ? R(s, A(s, reference) + offset) : reference;
        }

        /// <summary>The stretch a WHILE covers and its side effects are placed over, in track coordinates.</summary>
        private static void Region(SpecialProgram program, int index, SpecialPlace place, SpecialSituation s, double trigger, out double from, out double to)
        {
            // Index is the WHILE block; a between-positions condition sets the stretch from its
            // two positions whatever the place.
            SpecialInstructionBlockData action = program.Blocks[index];
            if (action.Condition == SpecialCondition.BetweenPositions)
            {
                double a = A(s, action.Position);
                double b = A(s, action.ToPosition);
                from = R(s, Math.Min(a, b));
                to = R(s, Math.Max(a, b));
                return;
            }

            // An inside condition covers the whole place; otherwise the stretch runs from the
            // trigger to the place's exit, or 200 m beyond the trigger.
            bool placed = place.Kind != SpecialPlaceKind.Train && place.Kind != SpecialPlaceKind.Track;
            if (placed && (action.Condition == SpecialCondition.StationInside || action.Condition == SpecialCondition.ZoneInside))
            {
                from = place.Entry;
                to = place.Exit;
                return;
            }

            from = trigger;
            // With the trigger at 1500 running up and the exit at 1800, the stretch ends at 1800.
            // For a train scope it ends at 1700, or at 1300 running down.
            to = placed && A(s, place.Exit) > A(s, trigger) ? place.Exit : R(s, A(s, trigger) + 200d);
        }

        /// <summary>The resolved descriptions of one action block of the program, for a firing or
        /// a preview, within the enclosing WHILE's region where there is one.</summary>
        public static List<SpecialResolvedData> Resolve(SpecialProgram program, int index, SpecialPlace place, SpecialSituation s, SpecialInstructionProgressData run, double[] region)
        {
            // Every case adds at least one record, so the list is never empty.
            List<SpecialResolvedData> resolved = new List<SpecialResolvedData>();
            SpecialInstructionBlockData action = program.Blocks[index];
            double front = A(s, s.Front);
            // Speed is in metres per second, so adding it to a distance adds one second of travel.
            double speed = Math.Abs(s.SpeedKph) / 3.6d;
            switch (action.Action)
            {
                case SpecialAction.Horn:
                    // An empty normalised pattern falls through to the single positioned horn.
                    string pattern = AiHornPattern.Normalize(action.Text);
                    if (action.Distribution == SpecialDistribution.Evenly && pattern.Length > 0)
                    {
                        double first, last;
                        if (region != null)
                        {
                            first = A(s, region[0]);
                            last = A(s, region[1]);
                        }
                        else
                        {
                            first = A(s, place.Entry);
                            last = A(s, place.Exit);
                        }

                        int count = pattern.Length;
                        for (int i = 0; i < count; i++)
                        {
                            // The pattern's characters split the stretch evenly. From 1000 to 1400
                            // with three characters, they fall at 1100, 1200 and 1300.
                            double position = first + (last - first) * (i + 1) / (count + 1);
                            // Positions already behind the front get a NaN From, and each
                            // character becomes its own one-character pattern.
                            resolved.Add(new SpecialResolvedData { Block = index, From = position >= front ? R(s, position) : Double.NaN, Pattern = pattern[i].ToString() });
                        }
                    }
                    else
                    {
                        // At least 5 m plus one second of travel ahead of the front.
                        double reference = A(s, PointAt(action.Point, action.Offset, action.Position, place, s, run));
                        // A point that does not exist falls back to the front.
                        if (Double.IsNaN(reference)) reference = front;
                        // At 20 m/s this floor is the front plus HornClampMetres plus 20 m.
                        double walking = front + SpecialInstructions.HornClampMetres + speed;
                        resolved.Add(new SpecialResolvedData { Block = index, From = R(s, Math.Max(reference, walking)) });
                    }
                    break;
                case SpecialAction.HoldAtLocation:
                case SpecialAction.Uncouple:
                    double at = A(s, PointAt(action.Point, action.Offset, action.Position, place, s, run));
                    // A point more than 1 m behind the front, or one that does not exist, leaves
                    // From as NaN.
                    resolved.Add(new SpecialResolvedData { Block = index, From = !Double.IsNaN(at) && at >= front - 1d ? R(s, at) : Double.NaN });
                    break;
                case SpecialAction.SetSpeedControl:
                    // Region as a start point reads the WHILE's stretch only when one is given.
                    double from = (action.Point == SpecialPoint.Region) && region != null ? region[0] : PointAt(action.Point, action.Offset, action.Position, place, s, run);
                    double to = action.ToPoint == SpecialPoint.UntilRemoved ? UntilRemoved(program, index, place, s, run, region) : PointAt(action.ToPoint, action.ToOffset, action.ToPosition, place, s, run);
                    if (!SpecialInstructions.IsFinite(from) || !SpecialInstructions.IsFinite(to))
                    {
                        // Unresolvable ends give a record that carries only the block index.
                        resolved.Add(new SpecialResolvedData { Block = index });
                        break;
                    }

                    double low = Math.Min(from, to);
                    double high = Math.Max(from, to);
                    // Spans are at least 1 m and never start below 0: from 500 to 500 becomes 500
                    // to 501.
                    if (high - low < 1d) high = low + 1d;
                    resolved.Add(new SpecialResolvedData { Block = index, From = Math.Max(0d, low), To = high });
                    break;
                default:
                    resolved.Add(new SpecialResolvedData { Block = index });
                    break;
            }

            return resolved;
        }

        /// <summary>Where a speed control that lasts until removed ends: the region's far edge
        /// inside a WHILE; otherwise where the first following UNTIL or WAIT UNTIL condition is
        /// met, unless a removal comes first; else the place's exit, or 5 km ahead of the front
        /// for a train scope.</summary>
        public static double UntilRemoved(SpecialProgram program, int index, SpecialPlace place, SpecialSituation s, SpecialInstructionProgressData run, double[] region)
        {
            // The fallback end is the place's exit, or 5000 m ahead of the front in the running
            // direction for train scopes.
            double end = place.Kind != SpecialPlaceKind.Train && place.Kind != SpecialPlaceKind.Track ? place.Exit : R(s, A(s, s.Front) + 5000d);
            // Inside a WHILE the stretch's far edge ends the control before any later block is
            // looked at.
            if (region != null) return region[1];
            // The scan stops at the end of the run's branch body when the run has a valid branch,
            // otherwise at the program's end.
            int limit = run != null && run.Branch >= 0 && run.Branch < program.Blocks.Count ? program.BodyEnd(run.Branch) : program.Blocks.Count;
            int start = -1;
            // A later WAIT UNTIL or an UNTIL replaces an earlier WAIT UNTIL. An UNTIL ends the
            // scan, and so does a top-level removal, which keeps whatever was found before it.
            for (int next = program.After(index); next < limit; next = program.After(next))
            {
                SpecialInstructionBlockData action = program.Blocks[next];
                if (action.Type == SpecialBlockType.WaitUntil || action.Type == SpecialBlockType.Until)
                {
                    start = next;
                    if (action.Type != SpecialBlockType.Until) continue;
                    break;
                }

                if (action.Type == SpecialBlockType.Then && action.Parent == -1 && action.Action == SpecialAction.RemoveSpeedControl) break;
            }

            if (start < 0) return end;
            // The first condition of the chain with a finite end position decides where the
            // control ends.
            foreach (int block in program.Chain(start))
            {
                double reached = EndOf(program.Blocks[block], place, s, run);
                if (SpecialInstructions.IsFinite(reached)) return reached;
            }

            return end;
        }

        private static double EndOf(SpecialInstructionBlockData b, SpecialPlace place, SpecialSituation s, SpecialInstructionProgressData run)
        {
            // Here "station" means any place scope, zones and ranges included.
            bool station = place.Kind != SpecialPlaceKind.Train && place.Kind != SpecialPlaceKind.Track;
            switch (b.Condition)
            {
                case SpecialCondition.StationRearClearsEnd:
                case SpecialCondition.ZoneLeaving:
                case SpecialCondition.ZoneCleared:
                    return station ? place.Exit : Double.NaN;
                case SpecialCondition.StationFrontReachesStart:
                    return station ? place.Entry : Double.NaN;
                case SpecialCondition.StationApproaching:
                case SpecialCondition.ZoneApproaching:
                    // Uses the same 500 m default as the approach conditions, so the end matches
                    // where the condition starts to hold.
                    return station ? R(s, A(s, place.Entry) - (SpecialInstructions.IsFinite(b.Value) ? b.Value : 500d)) : Double.NaN;
                case SpecialCondition.Distance:
                    // Only an AtMost distance has a position where it becomes met.
                    if (b.Compare != SpecialCompare.AtMost) return Double.NaN;
                    double point = PointAt(b.Point, b.Offset, b.Position, place, s, run);
                    return SpecialInstructions.IsFinite(point) ? R(s, A(s, point) - (SpecialInstructions.IsFinite(b.Value) ? b.Value : 0d)) : Double.NaN;
                case SpecialCondition.BetweenPositions:
                    // The far edge of the two positions in the running direction.
                    return R(s, Math.Max(A(s, b.Position), A(s, b.ToPosition)));
            }

            // State conditions have no position, so they give NaN and the chain scan moves on.
            return Double.NaN;
        }
    }
}
