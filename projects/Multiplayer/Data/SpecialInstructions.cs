/*
 * Gathers in one static class the limits, naming rules, validation and run-stepping logic for
 * train special instructions, each made of a scope and a list of condition and action rows.
 * Refusal is the entry check: it validates an instruction's own fields, then lets
 * SpecialProgram.Of judge the row structure, then checks each row through RowRefusal,
 * ConditionRefusal, ActionRefusal and PointRefusal, returning the first problem as a sentence or
 * null when all pass. CommandOf and ControlOf translate between instruction actions, game command
 * kinds and the controls a command touches. Advance and Settle step a running program one waiting
 * row at a time. Key gives an edit-sensitive identity, and the *Words helpers render rows for
 * people.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Multiplayer.Data
{
    /// <summary>The vocabulary of special instructions in one place: their limits, the actors the
    /// bridge borrows each for one pass, the kind table between what a person writes and the command
    /// a train obeys, and what a program means to write.</summary>
    public static class SpecialInstructions
    {
        /// <summary>
        /// Counts and lengths. Of these, Refusal checks only the places, name, text and id limits,
        /// plus the priority range, itself; the rest are read by code not in this file.
        /// </summary>
        public const int MaximumPerTrain = 32;
        public const int MaximumBlocks = 64;
        public const int MaximumPlaces = 64;
        public const int MaximumProgress = 64;
        public const int MaximumOwned = 64;
        public const int MaximumResolved = 32;
        public const int MaximumNameLength = 60;
        public const int MaximumTextLength = 120;
        public const int MaximumIdLength = 16;
        public const int MaximumRepeatTimes = 20;
        public const int MaximumReportLength = 300;
        public const int MaximumJourneys = 64;
        public const int MaximumOnTheWire = 1024;
        /// <summary>
        /// The default priority lies inside the accepted 1 to 999 range; a lower number wins under
        /// Outranks.
        /// </summary>
        public const int DefaultPriority = 50;
        public const int MinimumPriority = 1;
        public const int MaximumPriority = 999;
        /// <summary>Ten kilometres: far beyond any sighting and any hold, short of float error.</summary>
        public const double MaximumMetres = 10000;
        public const double DefaultApproachMetres = 500;
        public const double DefaultHornSeconds = 2;
        /// <summary>The lead a timetable's own horn queue works to: a few seconds before the event, so
        /// the next pass reloads rather than plays late.</summary>
        public const double LeadSeconds = 4;
        /// <summary>The smallest lead a blast is queued at, whatever the speed.</summary>
        public const double MinimumLeadMetres = 60;
        /// <summary>How far ahead a held train reads the instructions it might obey.</summary>
        public const double LookAheadMetres = 2500;
        public const double HornClampMetres = 5;
        /// <summary>Every prefix that marks a train's instructions inside the command lists: the bridge
        /// marks a train's commands with its actor, and prefixes them rather than stamping time, so the
        /// marks survive the game's own speed-control coalescing.</summary>
        public const string ActorPrefix = "Special Instruction: ";
        /// <summary>
        /// Matched exactly, not by prefix, in IsAutomated.
        /// </summary>
        public const string RoutePlanActor = "TFO route plan";

        public static string ActorOf(SpecialInstructionData instruction)
        {
            // A null instruction or name still yields the bare prefix, which IsInstructionActor
            // accepts, so every actor made here is recognised as an instruction's.
            return ActorPrefix + (instruction?.Name ?? string.Empty);
        }

        /// <summary>True for one of the library's instructions, whichever train carries it.</summary>
        public static bool IsInstructionActor(string name)
        {
            // Ordinal comparison, so case and culture never change the match; null or empty names
            // are never instruction actors.
            return !string.IsNullOrEmpty(name) && name.StartsWith(ActorPrefix, StringComparison.Ordinal);
        }

        /// <summary>True for a command the dispatching didn't give (an instruction's, or the Route
        /// Planner's): the bridge paces its own out and never prices or stamps one back, so re-pacing a
        /// departure the planner wrote would hand the passengers a price out of nothing.</summary>
        public static bool IsAutomated(string name)
        {
            // A null name fails both tests and counts as not automated.
            return IsInstructionActor(name) || name == RoutePlanActor;
        }

        /// <summary>
        /// Rows that carry a SpecialCondition; ConditionRefusal validates exactly these, while Then
        /// rows go to ActionRefusal and the other types get no per-row check.
        /// </summary>
        public static bool IsConditionRow(SpecialBlockType type)
        {
            switch (type)
            {
                case SpecialBlockType.If:
                case SpecialBlockType.And:
                case SpecialBlockType.Or:
                case SpecialBlockType.ElseIf:
                case SpecialBlockType.WaitUntil:
                case SpecialBlockType.While:
                case SpecialBlockType.Until:
                    return true;
                default:
                    return false;
            }
        }

        public static bool IsStationScope(SpecialScope scope)
        {
            // The four station scopes are the ones that let station conditions and the StationStop
            // point mean something.
            return scope == SpecialScope.AllStations || scope == SpecialScope.BypassedStations ||
                scope == SpecialScope.StoppingStations || scope == SpecialScope.NamedStations;
        }

        /// <summary>The scopes that read a place of the route, so a "this signal" or one of its positions
        /// means something. Neither a track nor nothing has a place for "this".</summary>
        public static bool HasPlace(SpecialScope scope)
        {
            // Every scope except None and Track, station, zone, signal and stretch scopes alike,
            // counts as having a place.
            return scope != SpecialScope.None && scope != SpecialScope.Track;
        }

        public static bool IsPositional(SpecialCondition condition, SpecialCompare compare)
        {
            // Conditions tied to a spot on the track. Distance counts only as an "at most"
            // reading, and the default branch adds PastConnection, so any other condition is not
            // positional.
            switch (condition)
            {
                case SpecialCondition.StationApproaching:
                case SpecialCondition.StationFrontReachesStart:
                case SpecialCondition.StationInside:
                case SpecialCondition.StationRearClearsEnd:
                case SpecialCondition.BetweenPositions:
                case SpecialCondition.ZoneApproaching:
                case SpecialCondition.ZoneInside:
                case SpecialCondition.ZoneLeaving:
                case SpecialCondition.ZoneCleared:
                    return true;
                case SpecialCondition.Distance:
                    // For example, "front within 200 m" (AtMost) is positional, while "at least
                    // 200 m" is not.
                    return compare == SpecialCompare.AtMost;
                default:
                    return condition == SpecialCondition.PastConnection;
            }
        }

        /// <summary>
        /// Actions anchored at a point on the route; each of these passes through PointRefusal in
        /// ActionRefusal.
        /// </summary>
        public static bool IsPositioned(SpecialAction action)
        {
            switch (action)
            {
                case SpecialAction.SetSpeedControl:
                case SpecialAction.Horn:
                case SpecialAction.HoldAtLocation:
                case SpecialAction.Uncouple:
                    return true;
                default:
                    return false;
            }
        }

        // ---- the kind table ----

        public static AiCommandKind CommandOf(SpecialAction action)
        {
            // Several actions have no game command here and fall to the enum's default value,
            // Report and SpawnTfo among them, so a caller cannot tell them apart by the result.
            switch (action)
            {
                case SpecialAction.SetSpeedControl: return AiCommandKind.SetSpeedControl;
                case SpecialAction.EditSpeedControl: return AiCommandKind.EditSpeedControl;
                case SpecialAction.RemoveSpeedControl: return AiCommandKind.CancelSpeedControl;
                case SpecialAction.ProceedRestricted: return AiCommandKind.ProceedRestricted;

                case SpecialAction.Horn: return AiCommandKind.SetHornEvent;

                case SpecialAction.HoldAtNextStation: return AiCommandKind.HoldAtNextStation;
                case SpecialAction.HoldAtNextSignal: return AiCommandKind.HoldAtNextSignal;
                case SpecialAction.HoldAtLocation: return AiCommandKind.HoldAtLocation;
                case SpecialAction.ReleaseHold: return AiCommandKind.ReleaseHold;

                case SpecialAction.WorkZoneInstruction: return AiCommandKind.SetWorkZoneInstruction;
                case SpecialAction.ClearWorkZoneInstruction: return AiCommandKind.ClearWorkZoneInstruction;

                case SpecialAction.HoldDoorsOpen: return AiCommandKind.SetHoldDoorsOpen;
                case SpecialAction.DoorReopenAfter: return AiCommandKind.SetDoorReopenThreshold;
                case SpecialAction.CloseDoorsNow: return AiCommandKind.CloseDoorsNow;

                case SpecialAction.SkipNextStop: return AiCommandKind.SkipNextStop;
                case SpecialAction.ResumeTimetable: return AiCommandKind.ResumeTimetable;
                case SpecialAction.AuthorizeDeparture: return AiCommandKind.AuthorizeDeparture;
                case SpecialAction.SetDwellTime: return AiCommandKind.SetDwellTime;
                case SpecialAction.SkipJourneyStep: return AiCommandKind.SkipJourneyStep;
                case SpecialAction.GiveRoute: return AiCommandKind.SetJourney;

                case SpecialAction.Uncouple: return AiCommandKind.UncoupleTrain;

                default: return default(AiCommandKind);
            }
        }

        /// <summary>
        /// Maps a game command to the controls it affects, as a flags value; null and unlisted
        /// kinds affect none.
        /// </summary>
        public static SpecialControls ControlOf(AiCommandData command)
        {
            if (command == null) return SpecialControls.None;
            switch (command.Kind)
            {
                case AiCommandKind.SetSpeedControl:
                case AiCommandKind.ProceedRestricted:
                case AiCommandKind.CancelSpeedControl:
                case AiCommandKind.EditSpeedControl:
                case AiCommandKind.EnableSpeedControl:
                    return SpecialControls.Speed;
                case AiCommandKind.SetHornEvent:
                case AiCommandKind.EditHornEvent:
                case AiCommandKind.CancelHornEvent:
                case AiCommandKind.EnableHornEvent:
                    return SpecialControls.Horn;
                case AiCommandKind.HoldAtNextStation:
                case AiCommandKind.HoldAtLocation:
                case AiCommandKind.ReleaseHold:
                    return SpecialControls.Hold;
                case AiCommandKind.HoldAtNextSignal:
                    return SpecialControls.Hold;
                case AiCommandKind.SkipNextStop:
                case AiCommandKind.AuthorizeDeparture:
                    return SpecialControls.Service;
                case AiCommandKind.SetAuthority:
                    // SetAuthority depends on the command's Authority: Normal touches speed, hold
                    // and work zone together, Hold touches only hold, and any other authority
                    // counts as service.
                    return command.Authority == AiAuthority.Normal ? SpecialControls.Speed | SpecialControls.Hold | SpecialControls.WorkZone
                        : command.Authority == AiAuthority.Hold ? SpecialControls.Hold : SpecialControls.Service;
                case AiCommandKind.ResumeTimetable:
                    // Resuming the timetable touches the same three controls as a Normal
                    // authority.
                    return SpecialControls.Speed | SpecialControls.Hold | SpecialControls.WorkZone;
                case AiCommandKind.SetWorkZoneInstruction:
                case AiCommandKind.ClearWorkZoneInstruction:
                case AiCommandKind.ReleaseWorkZoneHold:
                    return SpecialControls.WorkZone;
                case AiCommandKind.SetHoldDoorsOpen:
                case AiCommandKind.SetDoorReopenThreshold:
                case AiCommandKind.CloseDoorsNow:
                    return SpecialControls.Doors;
                case AiCommandKind.SetDwellTime:
                    return SpecialControls.Dwell;
                case AiCommandKind.SkipJourneyStep:
                case AiCommandKind.ClearJourney:
                case AiCommandKind.SetJourney:
                    return SpecialControls.Journey;
                default:
                    return SpecialControls.None;
            }
        }

        /// <summary>The bridge's resolution order between instructions: the lower priority number first,
        /// and at equal priority the older one.</summary>
        public static bool Outranks(SpecialInstructionData a, SpecialInstructionData b)
        {
            // A non-null instruction outranks a null one; two nulls, or one null against null,
            // give false.
            if (a == null || b == null) return a != null;
            // For example, priority 5 outranks priority 50 whatever the ids.
            if (a.Priority != b.Priority) return a.Priority < b.Priority;
            // At equal priority the smaller id number wins: si3 outranks si10. Two instructions
            // with the same id outrank neither way.
            return IdNumber(a.Id) < IdNumber(b.Id);
        }

        /// <summary>
        /// Reads the number after "si"; anything else, including an empty suffix, a sign, spaces or
        /// a value past int range, yields int.MaxValue, so such ids rank after every well-formed
        /// one.
        /// </summary>
        public static int IdNumber(string id)
        {
            int n;
            // NumberStyles.None allows digits only, so "si 7" and "si+7" both fail to parse.
            return !string.IsNullOrEmpty(id) && id.StartsWith("si", StringComparison.Ordinal) &&
                int.TryParse(id.Substring(2), NumberStyles.None, CultureInfo.InvariantCulture, out n)
                    ? n : int.MaxValue;
        }

        /// <summary>
        /// Returns null when the instruction may be kept, otherwise the first reason found, in the
        /// order of the checks below.
        /// </summary>
        public static string Refusal(SpecialInstructionData instruction)
        {
            if (instruction == null) return "No instruction was given.";
            // IdPattern allows "si" followed by one to seven digits with no leading zero: "si1"
            // and "si42" pass, "si0" and "si01" fail.
            if (string.IsNullOrEmpty(instruction.Id) || instruction.Id.Length > MaximumIdLength || !IdPattern.IsMatch(instruction.Id))
                return "An instruction's id is the library's: si1, si2, ...";
            string name = instruction.Name ?? string.Empty;
            // A name of only spaces is refused here; the length test below counts the untrimmed
            // name.
            if (name.Trim().Length == 0) return "Give the instruction a name.";
            if (name.Length > MaximumNameLength || name.Any(char.IsControl))
                return "An instruction's name is up to " + MaximumNameLength + " characters, with no control characters.";
            if (instruction.Priority < MinimumPriority || instruction.Priority > MaximumPriority)
                return "An instruction's priority is between " + MinimumPriority + " and " + MaximumPriority + ".";
            if (!Enum.IsDefined(typeof(SpecialScope), instruction.Scope))
                return "That is not a scope an instruction applies to.";
            if (!Enum.IsDefined(typeof(SpecialDirection), instruction.Direction))
                return "That is not a direction.";
            // A null place list is treated as empty, so scopes that require places still refuse
            // it.
            List<int> places = instruction.Places ?? new List<int>();
            if (places.Count > MaximumPlaces) return "An instruction names at most " + MaximumPlaces + " places.";

            // Only these scopes put demands on places; the other scopes accept any list within the
            // count limit.
            switch (instruction.Scope)
            {
                case SpecialScope.NamedStations:
                    if (places.Count == 0) return "Name the stations the instruction applies at.";
                    // Stations accept 0 as a valid index, while work zones and signals below
                    // require positive numbers.
                    if (places.Any(p => p < 0)) return "That is not a station.";
                    break;
                case SpecialScope.WorkZones:
                    if (places.Any(p => p <= 0)) return "That is not a work zone.";
                    break;
                case SpecialScope.Signals:
                    if (places.Any(p => p <= 0)) return "That is not a signal.";
                    break;
                case SpecialScope.Track:
                    // Track needs exactly one place, from 0 to 255; two places or none are
                    // refused.
                    if (places.Count != 1 || places[0] < 0 || places[0] > 255)
                        return "Name the one track the instruction applies on.";
                    break;
                case SpecialScope.PositionRange:
                    // The stretch needs finite ends, a non-negative start and an end strictly
                    // after it: 100 to 100 is refused, 100 to 101 passes.
                    if (!IsFinite(instruction.FromPosition) || !IsFinite(instruction.ToPosition) ||
                        instruction.FromPosition < 0 || instruction.ToPosition <= instruction.FromPosition)
                        return "Give the stretch the instruction applies on: a start, and an end after it.";
                    break;
            }

            // The program's own structure, then each row's own requirements.
            SpecialProgram program = SpecialProgram.Of(instruction);
            // Structural problems come before any row check, so row numbers below always refer to
            // a well-formed block list.
            if (program.Problem != null) return program.Problem;
            for (int b = 0; b < program.Blocks.Count; b++)
            {
                string reason = RowRefusal(instruction, program, b);
                // Rows are reported from 1: a fault in Blocks[0] reads "Row 1 (IF): ...".
                if (reason != null) return "Row " + (b + 1) + " (" + TypeWords(program.Blocks[b].Type) + "): " + reason;
            }
            return null;
        }

        /// <summary>
        /// Words are checked for every row type; only condition rows and Then rows get further
        /// checks, and other rows pass once their text is valid.
        /// </summary>
        private static string RowRefusal(SpecialInstructionData instruction, SpecialProgram program, int index)
        {
            SpecialInstructionBlockData b = program.Blocks[index];
            // A null text is allowed here; the actions that need words check for them themselves.
            if (b.Text != null && (b.Text.Length > MaximumTextLength || b.Text.Any(char.IsControl)))
                return "its words are up to " + MaximumTextLength + " characters.";
            if (IsConditionRow(b.Type)) return ConditionRefusal(instruction, program, index, b);
            if (b.Type == SpecialBlockType.Then) return ActionRefusal(instruction, program, index, b);
            return null;
        }

        private static string ConditionRefusal(SpecialInstructionData instruction, SpecialProgram program, int index,
            SpecialInstructionBlockData b)
        {
            SpecialCondition condition = b.Condition;
            // The enum check catches values cast from numbers outside SpecialCondition.
            if (condition == SpecialCondition.None || !Enum.IsDefined(typeof(SpecialCondition), condition))
                return "choose a condition.";
            // Read once because several station cases below share it.
            bool stations = IsStationScope(instruction.Scope);
            switch (condition)
            {
                case SpecialCondition.StationBypassing:
                case SpecialCondition.StationStopping:
                case SpecialCondition.StationFrontReachesStart:
                case SpecialCondition.StationInside:
                case SpecialCondition.StationRearClearsEnd:
                    if (!stations) return "a station condition needs the instruction to apply at stations.";
                    break;
                case SpecialCondition.StationApproaching:
                    if (!stations) return "a station condition needs the instruction to apply at stations.";
                    // The approach must be above 0 and at most MaximumMetres; NaN and infinities
                    // fail IsFinite first.
                    if (!IsFinite(b.Value) || b.Value <= 0 || b.Value > MaximumMetres)
                        return "give the approach in metres, up to " + MaximumMetres.ToString("0", CultureInfo.InvariantCulture) + ".";
                    break;
                case SpecialCondition.Distance:
                    // Unlike the approach, a distance of 0 is allowed.
                    if (!IsFinite(b.Value) || b.Value < 0 || b.Value > MaximumMetres)
                        return "give the distance in metres, 0 to " + MaximumMetres.ToString("0", CultureInfo.InvariantCulture) + ".";
                    if (!Enum.IsDefined(typeof(SpecialSubject), b.Subject) || !Enum.IsDefined(typeof(SpecialCompare), b.Compare))
                        return "choose the front or the rear, and ≤ or ≥.";
                    // Distance returns here and skips the common null at the end: its point is
                    // checked as a condition's, so UntilRemoved is refused.
                    return PointRefusal(instruction, b.Point, b.Position, false);
                case SpecialCondition.BetweenPositions:
                    // Same shape as the PositionRange scope check: a non-negative start and an end
                    // strictly after it.
                    if (!IsFinite(b.Position) || !IsFinite(b.ToPosition) || b.Position < 0 || b.ToPosition <= b.Position)
                        return "give two track positions, the second after the first.";
                    break;
                case SpecialCondition.ZoneApproaching:
                    if (!IsFinite(b.Value) || b.Value <= 0 || b.Value > MaximumMetres) return "give the approach in metres.";
                    // Falls through to the shared work zone scope check once the approach value
                    // passes.
                    goto case SpecialCondition.ZoneInside;
                case SpecialCondition.ZoneInside:
                case SpecialCondition.ZoneLeaving:
                case SpecialCondition.ZoneCleared:
                    if (instruction.Scope != SpecialScope.WorkZones)
                        return "a work zone condition needs the instruction to apply at work zones.";
                    break;
                case SpecialCondition.ZoneInstruction:
                    if (instruction.Scope != SpecialScope.WorkZones)
                        return "a work zone condition needs the instruction to apply at work zones.";
                    // Zero is accepted without an enum check; any other number must be a defined
                    // work zone instruction after the cast to byte.
                    if (b.Number != 0 && !Enum.IsDefined(typeof(AiWorkZoneInstruction), (AiWorkZoneInstruction)(byte)b.Number))
                        return "that is not a work zone instruction.";
                    break;
                case SpecialCondition.SignalAspect:
                    // Number must lie from 1 to 63.
                    if (b.Number <= 0 || b.Number > 63) return "choose the aspects it asks about.";
                    // "This signal" (PlaceStart) exists only under the Signals scope; NextSignal
                    // works under any scope.
                    if (b.Point == SpecialPoint.PlaceStart && instruction.Scope != SpecialScope.Signals)
                        return "\"this signal\" needs the instruction to apply at signals; use the next signal.";
                    if (b.Point != SpecialPoint.PlaceStart && b.Point != SpecialPoint.NextSignal)
                        return "a signal condition reads this signal or the next one.";
                    break;
                case SpecialCondition.AiStatusIs:
                    // The cast to byte happens before the enum check, so a large Number wraps
                    // first: 257 is tested as 1.
                    if (!Enum.IsDefined(typeof(AiStatus), (AiStatus)(byte)b.Number)) return "that is not an AI status.";
                    break;
                case SpecialCondition.IdleCauseIs:
                    if (!Enum.IsDefined(typeof(AiIdleCause), (AiIdleCause)(byte)b.Number)) return "that is not a reason for standing.";
                    break;
                case SpecialCondition.SpeedAbove:
                case SpecialCondition.SpeedBelow:
                    // Speed bounds are inclusive: 0 and 300 km/h both pass.
                    if (!IsFinite(b.Value) || b.Value < 0 || b.Value > 300)
                        return "give a speed between 0 and 300 km/h.";
                    break;
                case SpecialCondition.ClockBetween:
                    // Each time is seconds into the day, from 0 up to but not including 86400; the
                    // two times are not compared with each other.
                    if (!IsFinite(b.Value) || !IsFinite(b.Value2) ||
                        b.Value < 0 || b.Value >= 86400 || b.Value2 < 0 || b.Value2 >= 86400)
                        return "give the window as two times of day.";
                    break;
                case SpecialCondition.LateBy:
                case SpecialCondition.EarlyBy:
                    // Lateness and earliness are in minutes, 0 to 600 inclusive.
                    if (!IsFinite(b.Value) || b.Value < 0 || b.Value > 600) return "give the minutes, 0 to 600.";
                    break;
                case SpecialCondition.Elapsed:
                    if (!IsFinite(b.Value) || b.Value < 1 || b.Value > 3600) return "give the seconds, 1 to 3600.";
                    // An elapsed wait may appear on WaitUntil, While, Until, And or Or rows, but
                    // not on a row that opens a branch.
                    if (b.Type == SpecialBlockType.If || b.Type == SpecialBlockType.ElseIf)
                        return "a wait counts from the step before it, so it cannot start a branch.";
                    break;
                case SpecialCondition.OnTrack:
                    // Track numbers share the 0 to 255 range of the Track scope.
                    if (b.Number < 0 || b.Number > 255) return "that is not a track.";
                    break;
                case SpecialCondition.PastConnection:
                    // The connection is named by the row's text; only its presence is checked.
                    if (string.IsNullOrEmpty(b.Text)) return "choose the confirmed connection.";
                    break;
            }
            return null;
        }

        /// <summary>Where <paramref name="point"/> may mean something in this instruction: the place
        /// that says "this" exists only where the instruction's scope reads one, and "until removed"
        /// is only an action's end, never a condition's place.</summary>
        private static string PointRefusal(SpecialInstructionData instruction, SpecialPoint point, double position, bool action)
        {
            switch (point)
            {
                case SpecialPoint.Trigger:
                case SpecialPoint.TrainFront:
                case SpecialPoint.NextSignal:
                    return null;
                case SpecialPoint.PlaceStart:
                case SpecialPoint.PlaceEnd:
                    // Follows HasPlace, so PlaceStart and PlaceEnd fail only under None and Track.
                    return HasPlace(instruction.Scope) ? null : "the place's start or end needs the instruction to apply at places.";
                case SpecialPoint.StationStop:
                    return IsStationScope(instruction.Scope) ? null : "a station's stop needs the instruction to apply at stations.";
                case SpecialPoint.Position:
                    // The position must be finite and not negative; 0 passes.
                    return IsFinite(position) && position >= 0 ? null : "give the track position.";
                case SpecialPoint.UntilRemoved:
                    return action ? null : "that is a speed control's end, not a place.";
                default:
                    return "that is not a place.";
            }
        }

        /// <summary>
        /// Each case returns its own verdict; actions not listed, such as RemoveSpeedControl or
        /// ReleaseHold, need nothing beyond a defined action.
        /// </summary>
        private static string ActionRefusal(SpecialInstructionData instruction, SpecialProgram program, int index,
            SpecialInstructionBlockData b)
        {
            SpecialAction action = b.Action;
            if (action == SpecialAction.None || !Enum.IsDefined(typeof(SpecialAction), action)) return "choose an action.";
            switch (action)
            {
                case SpecialAction.SetSpeedControl:
                    // The negated comparison also refuses NaN, which would pass a plain Value <= 0
                    // test.
                    if (!(b.Value > 0) || b.Value > 300) return "give a speed between 1 and 300 km/h.";
                    string placed = PointRefusal(instruction, b.Point, b.Position, true);
                    // A valid start with no end point is refused; with an end, the start's fault
                    // is reported first and the end's second.
                    if (placed == null && b.ToPoint == SpecialPoint.None)
                        return "a speed control ends at a place, or until it is removed.";
                    // The end is checked as an action's point, so UntilRemoved is a valid end.
                    return placed ?? PointRefusal(instruction, b.ToPoint, b.ToPosition, true);
                case SpecialAction.EditSpeedControl:
                case SpecialAction.ProceedRestricted:
                    // Same speed range as a new speed control, with no point to check.
                    return b.Value > 0 && b.Value <= 300 ? null : "give a speed between 1 and 300 km/h.";
                case SpecialAction.Horn:
                    string normalized, horn;
                    // On failure the second out value is the reason returned; on success
                    // normalized holds the pattern and horn is not used further.
                    if (!AiHornPattern.TryParse(b.Text, out normalized, out horn)) return horn;
                    if (b.Distribution == SpecialDistribution.Evenly)
                    {
                        // One blast per place is a pattern rotation: the option is refused where there
                        // is nothing to spread through.
                        if (normalized.Length == 0) return "spreading evenly needs a pattern: one blast for each place.";
                        // A parent of -1 or below means a top-level row; otherwise the parent row
                        // must be a WHILE over a station, a zone or a stretch of positions.
                        if (!HasPlace(instruction.Scope) && (b.Parent < 0 || !HasRegion(program.Blocks[b.Parent])))
                            return "spreading evenly needs a place to spread through: apply at places, or nest it in a WHILE inside one.";
                    }
                    else if (!Enum.IsDefined(typeof(SpecialDistribution), b.Distribution)) return "that is not a distribution.";
                    // A non-finite blast length is left unchecked; a finite one must lie from 0.1
                    // to 30 seconds.
                    if (IsFinite(b.Value2) && (b.Value2 < 0.1 || b.Value2 > 30)) return "a horn blast lasts 0.1 to 30 s.";
                    // Only 0, 1 and 2 are accepted.
                    if (b.Number != 0 && b.Number != 1 && b.Number != 2) return "choose the primary or the secondary horn.";
                    return PointRefusal(instruction, b.Point, b.Position, true);
                case SpecialAction.HoldAtLocation:
                    return PointRefusal(instruction, b.Point, b.Position, true);
                case SpecialAction.WorkZoneInstruction:
                    // The byte cast means a Number such as 257 is read as 1 before the checks
                    // below.
                    AiWorkZoneInstruction wanted = (AiWorkZoneInstruction)(byte)b.Number;
                    if (instruction.Scope != SpecialScope.WorkZones)
                        return "a work zone instruction needs the instruction to apply at work zones.";
                    // Bypass is refused before the general enum check, with its own message.
                    if (wanted == AiWorkZoneInstruction.Bypass)
                        return "an instruction never bypasses a work zone; that is a dispatcher's to confirm by name.";
                    if (wanted == AiWorkZoneInstruction.None || !Enum.IsDefined(typeof(AiWorkZoneInstruction), wanted))
                        return "choose Proceed, Hold or Request Release.";
                    // Only Proceed needs a speed, in the same 0 exclusive to 300 range as speed
                    // controls.
                    if (wanted == AiWorkZoneInstruction.Proceed && (!(b.Value > 0) || b.Value > 300))
                        return "give the speed to proceed at.";
                    return null;
                case SpecialAction.DoorReopenAfter:
                    // The door and dwell checks belong to their own classes; their result, null or
                    // a reason, is passed straight back.
                    return AiDoors.RefuseReopenSeconds(b.Value);
                case SpecialAction.SetDwellTime:
                    return AiDwell.RefuseOverride(b.Value);
                case SpecialAction.HoldDoorsOpen:
                    return b.Number == 0 || b.Number == 1 ? null : "on or off.";
                case SpecialAction.Report:
                    return string.IsNullOrWhiteSpace(b.Text) ? "say what the dispatchers are told." : null;
                case SpecialAction.GiveRoute:
                    // The template id is carried in the row's text and must satisfy IsTemplateId.
                    return IsTemplateId(b.Text) ? null : "choose the Route Planner template the train is given.";
                case SpecialAction.Uncouple:
                    // Uncoupling rules run first; the row's point is checked only when those pass.
                    return UncoupleRules.ActionRefusal(b) ?? PointRefusal(instruction, b.Point, b.Position, true);
                case SpecialAction.SpawnTfo:
                    // SpawnTfo is always refused on a train's instruction.
                    return "a TFO spawn belongs to a TFO Spawn Conditional, which the bridge runs; no train carries one.";
                default:
                    return null;
            }
        }

        /// <summary>A Route Planner template's id: tpl and a number that does not start with 0.</summary>
        public static bool IsTemplateId(string text)
        {
            // "tpl" plus at least one more character, within MaximumIdLength, so index 3 exists
            // below.
            if (string.IsNullOrEmpty(text) || text.Length > MaximumIdLength || !text.StartsWith("tpl", StringComparison.Ordinal)
                || text.Length < 4) return false;
            // No leading zero: "tpl0" and "tpl05" are refused, "tpl5" and "tpl50" pass.
            if (text[3] == '0') return false;
            // Every character after "tpl" must be an ASCII digit, so "tpl1a" fails.
            for (int i = 3; i < text.Length; i++)
                if (text[i] < '0' || text[i] > '9') return false;
            return true;
        }

        /// <summary>A WHILE region over which <see cref="SpecialDistribution.Evenly"/> has something to
        /// spread over: a conditioned stretch, to the place it ends on.</summary>
        public static bool HasRegion(SpecialInstructionBlockData whileRow)
        {
            // A null row reads as None and has no region.
            SpecialCondition c = whileRow?.Condition ?? SpecialCondition.None;
            return c == SpecialCondition.StationInside || c == SpecialCondition.ZoneInside
                || c == SpecialCondition.BetweenPositions;
        }

        /// <summary>Move one step of a running tree: the single definition of how a run advances.
        /// Body rows are entered at their first and left at their Until; only a passing WAIT UNTIL is
        /// left the way it is met or a WHILE the way it ends, on the row the run waits at.</summary>
        public static string Advance(SpecialProgram program, SpecialInstructionProgressData progress, int block,
            bool exit, out SpecialInstructionProgressData next)
        {
            // next stays null on every refusal; only a null return hands back a new progress.
            next = null;
            // A null program gives "No instruction."; a malformed one gives its own problem text.
            if (program == null || program.Problem != null) return program?.Problem ?? "No instruction.";
            int rows = program.Blocks.Count;
            if (block < 0 || block >= rows) return "There is no row " + (block + 1) + ".";

            if (progress == null)
            {
                // With no progress yet, only a header row can begin a run, and beginning cannot be
                // an exit.
                if (!program.Headers.Contains(block) || exit)
                    return "The instruction has not started here: it starts with its IF, ELSE IF or ELSE.";
                // The cursor jumps straight to the branch's first body row; Settle then finishes
                // the run at once if that body is empty.
                next = new SpecialInstructionProgressData { Branch = block, Cursor = program.BodyStart(block) };
                Settle(program, next);
                return null;
            }
            // Only a run still waiting can move; a Done run is refused.
            if (progress.State != SpecialRunState.Waiting) return "The instruction has already finished here.";
            int cursor = progress.Cursor;
            // A run moves only from the row it waits at, so a stale or out-of-order call is
            // refused.
            if (block != cursor) return "The instruction waits at row " + (cursor + 1) + " here, not row " + (block + 1) + ".";
            // The step below is applied to the result of progress.Copy() and returned through
            // next; on a refusal next is reset to null.
            next = progress.Copy();
            switch (program.Blocks[cursor].Type)
            {
                case SpecialBlockType.Then:
                case SpecialBlockType.WaitUntil:
                case SpecialBlockType.Until:
                    // These rows are only passed, never exited.
                    if (exit) { next = null; return "Only a WHILE ends."; }
                    // Moves to the row program.After gives for the current cursor.
                    next.Cursor = program.After(cursor);
                    break;
                case SpecialBlockType.While:
                    // A WHILE takes two calls: the first, with exit false, marks it active and
                    // keeps the cursor on it; the second, with exit true, clears the mark and
                    // moves past it.
                    if (!progress.WhileActive)
                    {
                        if (exit) { next = null; return "The WHILE has not begun."; }
                        next.WhileActive = true;
                    }
                    else
                    {
                        if (!exit) { next = null; return "The WHILE has begun already."; }
                        next.WhileActive = false;
                        next.Cursor = program.After(cursor);
                    }
                    break;
                // Headers, And, Or, Else and Repeat rows are never a waiting place.
                default:
                    next = null;
                    return "Row " + (cursor + 1) + " is not one a run waits at.";
            }
            // Settling after each step turns a cursor past the branch body into a finished run.
            Settle(program, next);
            return null;
        }

        /// <summary>A branch whose body is spent is finished, unless a WHILE holds it open.</summary>
        private static void Settle(SpecialProgram program, SpecialInstructionProgressData p)
        {
            // An out-of-range branch falls back to the end of the whole program.
            int end = p.Branch >= 0 && p.Branch < program.Blocks.Count ? program.BodyEnd(p.Branch) : program.Blocks.Count;
            // An active WHILE keeps the run waiting even when the cursor has reached the body's
            // end.
            if (p.Cursor >= end && !p.WhileActive)
            {
                p.State = SpecialRunState.Done;
                // A finished run's cursor is parked one past the last row, so it matches no row in
                // Advance.
                p.Cursor = program.Blocks.Count;
            }
        }

        /// <summary>One instruction's key: its id, scope, direction, places, stretch and every row's own
        /// words, hashed, so any edit to what the bridge compiles from gives a new key.</summary>
        public static string Key(SpecialInstructionData instruction)
        {
            // A null instruction has an empty key, unlike any key built below, which always
            // contains "#".
            if (instruction == null) return string.Empty;
            StringBuilder b = new StringBuilder();
            // Name and priority are not part of the key, so renaming or reprioritising keeps it.
            b.Append(instruction.Id).Append('|').Append((int)instruction.Scope).Append((int)instruction.Direction).Append('|');
            // Places are written in list order, so reordering the same places gives a different
            // key.
            foreach (int place in instruction.Places ?? new List<int>()) b.Append(place).Append(',');
            b.Append('|').Append(Num(instruction.FromPosition)).Append(',').Append(Num(instruction.ToPosition));
            b.Append('|');
            foreach (SpecialInstructionBlockData row in instruction.Blocks ?? new List<SpecialInstructionBlockData>())
            {
                // Null rows are skipped rather than written, so adding or removing a null row
                // leaves the key unchanged.
                if (row == null) continue;
                b.Append((int)row.Type).Append(',').Append(row.Parent).Append(',').Append(row.What).Append(',')
                    .Append((int)row.Subject).Append((int)row.Compare).Append(',').Append((int)row.Point).Append(',')
                    .Append(Num(row.Offset)).Append(',').Append((int)row.ToPoint).Append(',').Append(Num(row.ToOffset)).Append(',')
                    .Append(Num(row.Value)).Append(',').Append(Num(row.Value2)).Append(',').Append(Num(row.Position)).Append(',')
                    .Append(Num(row.ToPosition)).Append(',').Append(row.Number).Append(',')
                    .Append((int)row.Distribution).Append(',').Append(row.Text ?? string.Empty).Append(';');
            }
            // Hashes the text with the 32-bit FNV-1a scheme: xor each UTF-16 char into the hash,
            // then multiply, with uint arithmetic wrapping on overflow.
            uint hash = 2166136261;
            string text = b.ToString();
            for (int i = 0; i < text.Length; i++) { hash ^= text[i]; hash *= 16777619; }
            // The key keeps the id readable: for example "si7#" followed by eight lower-case hex
            // digits.
            return instruction.Id + "#" + hash.ToString("x8", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// NaN prints as "-" and other values with up to three decimals: 12.5 gives "12.5", 3.0
        /// gives "3", so differences below a thousandth do not reach the key.
        /// </summary>
        private static string Num(double value)
        {
            return double.IsNaN(value) ? "-" : value.ToString("0.###", CultureInfo.InvariantCulture);
        }

        public static bool IsFinite(double value)
        {
            // Refuses NaN and both infinities; every numeric range check above relies on it.
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }

        /// <summary>A row's words for what the dispatchers are told: the game's own noun.</summary>
        public static string TypeWords(SpecialBlockType type)
        {
            // Unknown types print as "?".
            switch (type)
            {
                case SpecialBlockType.If: return "IF";
                case SpecialBlockType.And: return "AND";
                case SpecialBlockType.Or: return "OR";
                case SpecialBlockType.ElseIf: return "ELSE IF";
                case SpecialBlockType.Else: return "ELSE";
                case SpecialBlockType.Then: return "THEN";
                case SpecialBlockType.WaitUntil: return "WAIT UNTIL";
                case SpecialBlockType.While: return "WHILE";
                case SpecialBlockType.Repeat: return "REPEAT";
                case SpecialBlockType.Until: return "UNTIL";
                default: return "?";
            }
        }

        /// <summary>A block's action in words: the game's command name, with what it carries in line.</summary>
        public static string ActionWords(SpecialInstructionBlockData b)
        {
            // A null block and any action without a case read as "nothing".
            if (b == null) return "nothing";
            switch (b.Action)
            {
                case SpecialAction.SetSpeedControl: return "Speed Control (" + Num(b.Value) + " km/h)";
                case SpecialAction.EditSpeedControl: return "Edit Speed Control (" + Num(b.Value) + " km/h)";
                case SpecialAction.RemoveSpeedControl: return "Remove Speed Control";
                case SpecialAction.ProceedRestricted: return "Proceed at Restricted Speed (" + Num(b.Value) + " km/h)";
                case SpecialAction.Horn:
                    // An empty pattern is described as a single blast; otherwise the normalized
                    // pattern is shown.
                    return "Horn Event (" + (string.IsNullOrEmpty(b.Text) ? "one blast" : AiHornPattern.Normalize(b.Text))
                        + (b.Distribution == SpecialDistribution.Evenly ? ", evenly" : string.Empty) + ")";
                case SpecialAction.HoldAtNextStation: return "Hold at Next Station";
                case SpecialAction.HoldAtNextSignal: return "Hold at Next Signal";
                case SpecialAction.HoldAtLocation: return "Hold at Location";
                case SpecialAction.ReleaseHold: return "Release Hold";
                // Number is cast to byte and printed as the enum's name, or as its number when
                // undefined.
                case SpecialAction.WorkZoneInstruction: return "Work Zone Instruction (" + ((AiWorkZoneInstruction)(byte)b.Number) + ")";
                case SpecialAction.ClearWorkZoneInstruction: return "Clear Work Zone Instruction";
                // Only 1 reads as "on"; any other number reads as "off".
                case SpecialAction.HoldDoorsOpen: return "Hold Doors Open (" + (b.Number == 1 ? "on" : "off") + ")";
                case SpecialAction.DoorReopenAfter: return "Reopen Doors After (" + Num(b.Value) + " s)";
                case SpecialAction.CloseDoorsNow: return "Close Doors Now";
                case SpecialAction.SkipNextStop: return "Skip Next Stop";
                case SpecialAction.ResumeTimetable: return "Resume Timetable";
                case SpecialAction.AuthorizeDeparture: return "Authorize Departure";
                case SpecialAction.SetDwellTime: return "Boarding Time (" + Num(b.Value) + " s)";
                case SpecialAction.SkipJourneyStep: return "Skip Journey Step";
                case SpecialAction.GiveRoute: return "Give Route (" + (b.Text ?? string.Empty) + ")";
                case SpecialAction.Report: return "Report to Dispatcher";
                case SpecialAction.Uncouple:
                    // The two control values come from Value and Value2, each turned into words by
                    // UncoupleRules; the row's text, when present, is appended after a semicolon.
                    return "Uncouple Train (after car " + b.Number.ToString(CultureInfo.InvariantCulture)
                        + "; remaining " + UncoupleRules.ControlText(UncoupleRules.ControlOf(b.Value))
                        + ", separated " + UncoupleRules.ControlText(UncoupleRules.ControlOf(b.Value2))
                        + (string.IsNullOrEmpty(b.Text) ? string.Empty : "; " + b.Text) + ")";
                // The delay is shown only when Value is finite, so NaN omits it.
                case SpecialAction.SpawnTfo: return "Spawn TFO (" + (b.Text ?? string.Empty)
                    + (IsFinite(b.Value) ? ", after " + Num(b.Value) + " s" : string.Empty) + ")";
                default: return "nothing";
            }
        }

        /// <summary>A track position in words a person reads: whole metres along the route.</summary>
        public static string Metres(double position)
        {
            // Rounds to whole metres with thousands separators: 1234.6 gives "1,235 m";
            // Math.Round's default rounds halves to even, so 2.5 gives "2 m".
            return IsFinite(position) ? Math.Round(position).ToString("#,0", CultureInfo.InvariantCulture) + " m"
                : "an unknown place";
        }

        /// <summary>
        /// Used by Refusal; anchored at both ends, so an id with extra characters on either side
        /// fails.
        /// </summary>
        private static readonly Regex IdPattern = new Regex("^si[1-9][0-9]{0,6}$");
    }

}
