/*
 * Handles the dispatchers' answers for the AI trains of a multiplayer session. It answers whether
 * an AI train may pass a signal or owns a station fault. It watches each pending station stop for
 * an overshoot and latches one into the train's Driven record. It carries out the answer that
 * comes back, either proceeding or opening the doors outside the stopping zone, and it reads the
 * signals ahead to pick the one an unknown-signal rule applies to. The per-train Driven record
 * carries the state that links these steps across calls. Its Overshoot, OvershootEvent,
 * OvershootAnswered, DoorsAuthorised, Reentered and DoorsInterlocked fields hold a station index,
 * with -1 meaning none, so each step can tell what an earlier call already did. The rest builds
 * the log lines, metrics and status text that describe these steps to players and dispatchers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Multiplayer.Diagnostics;
using OpenBveApi.Colors;
using OpenBveApi.Routes;
using OpenBveApi.Runtime;
using OpenBveApi.Trains;
using TrainManager;
using TrainManager.Trains;

namespace OpenBve.Multiplayer
{
    /// <summary>
    /// Drives the AI trains of a multiplayer session and carries out what the dispatchers answer about them.
    /// </summary>
    internal static partial class AiDirector
    {
        /// <summary>
        /// Whether this client's own AI has been authorised to pass the signal of the given section.
        /// </summary>
        internal static bool AuthorisesOwnPass(int sectionIndex)
        {
            // OwnDriven returns null unless this client's train is under the AI, so a human-driven
            // own train is never authorised by this check.
            Driven driven = OwnDriven();
            return driven != null && driven.Direction.Authorises(sectionIndex);
        }

        /// <summary>
        /// Whether a train held by a driver on this client has been authorised to pass the signal of the given section.
        /// </summary>
        internal static bool AuthorisesKeptPass(int trainId, int sectionIndex)
        {
            Driven driven;
            // Only trains a driver on this client is holding count, and the AI must also have a
            // Driven entry for that id; the short-circuit skips the lookup otherwise.
            return HeldTrains.IsDriving(trainId)
                && Trains.TryGetValue(trainId, out driven)
                && driven.Direction.Authorises(sectionIndex);
        }

        /// <summary>
        /// Whether this client's own AI overshot the station <paramref name="stationIndex"/> names and is still
        /// awaiting what the dispatchers make of it.
        /// </summary>
        internal static bool OwnsStationFault(int stationIndex)
        {
            Driven driven = OwnDriven();
            // The stationIndex >= 0 test matters because both fields use -1 for none; without it a
            // query for -1 would match a train with no fault.
            return driven != null
                && stationIndex >= 0
                && (driven.OvershootEvent == stationIndex || driven.Overshoot == stationIndex);
        }

        /// <summary>
        /// The driven state of this client's own train, while that train is under the AI; otherwise null.
        /// </summary>
        private static Driven OwnDriven()
        {
            // A missing connection or missing data leaves own null through the null-conditional
            // chain, which gives null below.
            int? own = Program.Connection?.Data?.ID;
            TrainBase train = TrainManagerBase.PlayerTrain;
            // Only a SimpleHumanDriverAI counts as the AI here; any other driver, or none, yields
            // null even if the train has a Driven entry.
            if (!own.HasValue || train == null || !(train.AI is Game.SimpleHumanDriverAI))
            {
                return null;
            }
            Driven driven;
            // Driven entries are keyed by the connection's ID, the same key the other lookups use
            // for train ids.
            return Trains.TryGetValue(own.Value, out driven) ? driven : null;
        }

        /// <summary>
        /// Watches the train's next station stop and, when the AI has run past it, keeps the doors shut and reports
        /// the overshoot to the dispatchers.
        /// </summary>
        private static void WatchOvershoot(int trainId, TrainBase train, global::Multiplayer.Data.AiOrdersData orders, Driven driven, bool kept, bool mayLatch, double front, bool runsReverse, double speed)
        {
            RouteManager2.Stations.RouteStation[] stations = Program.CurrentRoute.Stations;
            int station = train.Station;
            // These two markers are dropped as soon as the train's station differs from theirs,
            // including when the station becomes -1.
            if (driven.OvershootAnswered >= 0 && station != driven.OvershootAnswered)
            {
                driven.OvershootAnswered = -1;
            }
            if (driven.DoorsAuthorised >= 0 && station != driven.DoorsAuthorised)
            {
                driven.DoorsAuthorised = -1;
            }
            // OvershootEvent and Overshoot are only dropped when the train names another real
            // station; a station of -1 (as GiveUpTheStop leaves) keeps them.
            if (driven.OvershootEvent >= 0 && station >= 0 && station != driven.OvershootEvent)
            {
                driven.OvershootEvent = -1;
            }
            if (driven.Overshoot >= 0 && station >= 0 && station != driven.Overshoot)
            {
                Program.FileSystem.AppendToLogFile("multiplayer: AI train " + trainId + " is at " + StationName(station) + "; the overshoot at " + StationName(driven.Overshoot) + " is let go.", true);
                driven.Overshoot = -1;
            }
            // Reentered is set by OpenDoorsOnAuthority when it puts the signalled station back on
            // the train. Once that borrowed stop is completed and the train's speed magnitude
            // reaches InstructionsEverySeconds, the stop is taken off again.
            if (driven.Reentered >= 0)
            {
                if (station != driven.Reentered)
                {
                    driven.Reentered = -1;
                }
                else if (train.StationState == TrainStopState.Completed && Math.Abs(train.CurrentSpeed) >= InstructionsEverySeconds)
                {
                    train.Station = -1;
                    train.StationState = TrainStopState.Pending;
                    driven.Reentered = -1;
                    // The local copy is cleared too, so the rest of this call sees no station and
                    // cannot report or latch anything for it.
                    station = -1;
                }
            }
            bool past = false;
            double stopAt = double.NaN;
            // An overshoot is only judged for a pending stop this station has for this train;
            // otherwise past stays false and stopAt stays NaN.
            if (station >= 0 && station < stations.Length && train.StationState == TrainStopState.Pending && stations[station].StopsHere(train))
            {
                int stopIndex = stations[station].GetStopIndex(train);
                if (stopIndex >= 0 && stopIndex < stations[station].Stops.Length)
                {
                    RouteManager2.Stations.StationStop stop = stations[station].Stops[stopIndex];
                    stopAt = stop.TrackPosition;
                    // IsOvershoot compares the front position against the stop and its forward and
                    // backward tolerances in the running direction.
                    past = global::Multiplayer.Data.AiOvershoot.IsOvershoot(stopAt, stop.ForwardTolerance, stop.BackwardTolerance, front, runsReverse);
                }
            }
            // int.MinValue marks a train never watched before. wasPast is true only when the
            // previous call watched the same station and already found the train past it, so the
            // latch can tell a fresh pass from a continuing one.
            bool firstWatch = driven.OvershootWatchStation == int.MinValue;
            bool wasPast = !firstWatch && driven.OvershootWatchStation == station && driven.OvershootWatchPast;
            driven.OvershootWatchStation = station;
            driven.OvershootWatchPast = past;
            // StopMadeAt remembers the station where boarding began or the stop completed; moving
            // on to another real station forgets it.
            if (station >= 0 && station != driven.StopMadeAt)
            {
                driven.StopMadeAt = -1;
            }
            if (station >= 0 && (train.StationState == TrainStopState.Boarding || train.StationState == TrainStopState.Completed))
            {
                driven.StopMadeAt = station;
            }
            bool stopMade = station >= 0 && station == driven.StopMadeAt;
            // The dispatchers have already answered for this station and the train is still past
            // it, so the stop is dropped rather than chased again.
            if (past && station == driven.OvershootAnswered)
            {
                GiveUpTheStop(train);
            }
            // Nothing new is latched while an overshoot is outstanding, or where this station
            // already has an answer or a door authorisation.
            if (driven.Overshoot >= 0 || station == driven.OvershootAnswered || station == driven.DoorsAuthorised)
            {
                return;
            }
            // fromOrders is true when the orders already carry an overshoot request for exactly
            // this station.
            bool fromOrders = orders.HasRequest && orders.RequestKind == global::Multiplayer.Data.AiRequestKind.StationOvershoot && orders.RequestStationIndex == station;
            // Latches weighs the pass, the previous pass, the first watch, held state, the orders,
            // whether latching is allowed and whether the stop was made; false leaves everything
            // as it is.
            if (!global::Multiplayer.Data.AiOvershootLatch.Latches(past, wasPast, firstWatch, kept, fromOrders, mayLatch, stopMade))
            {
                return;
            }
            driven.Overshoot = station;
            driven.OvershootStop = stopAt;
            // The time since the overshoot is taken from the request when it carries one, so a
            // restated overshoot keeps its original start.
            driven.OvershootSinceMs = fromOrders && orders.RequestSinceUnixMs > 0 ? orders.RequestSinceUnixMs : MultiplayerClock.NowUnixMs;
            driven.OvershootEvent = station;
            // Ahead gives the distance from the front to the stop in the running direction, so its
            // negation is the metres run past it; 12 m past gives Ahead of -12 and 12 here.
            double overshootMetres = -global::Multiplayer.Data.AiSignalStand.Ahead(stopAt, front, runsReverse);
            // speed is in m/s, so times 3.6 gives km/h: 5 m/s shows as 18 km/h.
            Program.FileSystem.AppendToLogFile("multiplayer: AI train " + trainId + " overshot its stop at " + StationName(station) + " (" + Metres(stopAt) + ") by " + Metres(overshootMetres) + " at " + Kph(speed * 3.6) + (fromOrders ? ", as its orders say" : string.Empty) + "; doors kept shut, awaiting dispatcher instructions.", true);
            MultiplayerTestMetrics.Emit("ai_overshoot_reported",
                                        ("trainId", trainId), ("station", station), ("stopPosition", stopAt),
                                        ("frontPosition", front), ("overshootMetres", overshootMetres), ("speed", speed),
                                        ("secondsSincePass", Math.Max(0d, (MultiplayerClock.NowUnixMs - driven.OvershootSinceMs) / 1000d)),
                                        ("doorsOpen", AnyDoorCommandedOpen(train)), ("fromOrders", fromOrders));
            // The on-screen message is only shown when kept is false.
            if (!kept)
            {
                MultiplayerMessages.Show("The AI overshot " + StationName(station) + "; the doors stay shut and a dispatcher has been asked what to do.", MessageColor.Orange);
            }
        }

        /// <summary>
        /// Carries out the dispatchers' answer to the train's request. Returns false while the answer must still wait.
        /// </summary>
        private static bool CarryOut(int trainId, TrainBase train, global::Multiplayer.Data.AiOrdersData orders, Driven driven, bool kept, bool stopped, double elapsed)
        {
            // Any answer other than Open Doors clears the marker left by a door opening the
            // interlock refused, so OvershootDetail stops mentioning it.
            if (orders.AnswerInstruction != global::Multiplayer.Data.AiRequestInstruction.OvershootOpenDoors)
            {
                driven.DoorsInterlocked = -1;
            }
            global::Multiplayer.Data.AiRequestInstruction instruction = orders.AnswerInstruction;
            // What the answer asked, in the dispatchers' words.
            string words = global::Multiplayer.Data.AiRequests.InWords(instruction, orders.AnswerSpeedKph, orders.AnswerApproachSpeedKph, orders.AnswerStopSeconds, orders.AnswerMaxHoldSeconds);
            // signalled is the station the original request was about; -1 when the request named
            // none.
            int signalled = orders.RequestStationIndex;
            switch (instruction)
            {
                case global::Multiplayer.Data.AiRequestInstruction.OvershootProceed:
                case global::Multiplayer.Data.AiRequestInstruction.OvershootLeaveRestricted:
                    // Dropping the pending stop at the signalled station keeps the AI from trying
                    // to make the stop it already ran past.
                    if (signalled >= 0 && train.Station == signalled && train.StationState == TrainStopState.Pending)
                    {
                        GiveUpTheStop(train);
                    }
                    // A passing authority with a departure serial newer than the last one done is
                    // taken in hand; Max keeps the highest serial seen.
                    if (orders.Authority == global::Multiplayer.Data.AiAuthority.Passing && orders.DepartureSerial > driven.DepartureDone)
                    {
                        driven.DepartureInHand = Math.Max(driven.DepartureInHand, orders.DepartureSerial);
                    }
                    driven.Overshoot = -1;
                    // Marking the station answered makes WatchOvershoot skip it from now on and
                    // drop the stop if the train is still past it.
                    driven.OvershootAnswered = signalled;
                    break;
                case global::Multiplayer.Data.AiRequestInstruction.OvershootOpenDoors:
                    // false is passed back so the caller tries this answer again on a later call.
                    if (!OpenDoorsOnAuthority(trainId, train, orders, driven, stopped, elapsed))
                    {
                        return false;
                    }
                    break;
            }
            Program.FileSystem.AppendToLogFile(
                "multiplayer: AI train " + trainId + " carries out " + Named(orders.AnswerBy) + "'s answer " + orders.AnswerSerial +
                " to its request about " + global::Multiplayer.Data.AiRequests.InWords(orders.RequestKind) + ": " + words + ".", true);
            // Instructions other than the three cases above only fall through to logging and the
            // metrics; the event name tells overshoot instructions from signal instructions.
            bool overshoot = global::Multiplayer.Data.AiRequests.IsOvershootInstruction(instruction);
            MultiplayerTestMetrics.Emit(overshoot ? "ai_overshoot_instruction_applied" : "ai_signal_instruction_applied",
                                        ("trainId", trainId), ("serial", orders.AnswerSerial), ("kind", instruction.ToString()),
                                        ("speedKph", orders.AnswerSpeedKph), ("approachKph", orders.AnswerApproachSpeedKph),
                                        ("safetyStopSeconds", orders.AnswerStopSeconds), ("passingKph", instruction == global::Multiplayer.Data.AiRequestInstruction.SignalSafetyStop ? orders.AnswerSpeedKph : 0d),
                                        ("maxHoldSeconds", orders.AnswerMaxHoldSeconds), ("holdUntil", orders.RequestHoldUntilUnixMs),
                                        ("by", orders.AnswerBy ?? string.Empty), ("station", signalled), ("sectionIndex", orders.RequestSection),
                                        ("trainStation", train.Station), ("stationState", train.StationState.ToString()));
            if (!kept)
            {
                MultiplayerMessages.ShowBriefly(Named(orders.AnswerBy) + " has told the AI: " + words + ".", MessageColor.Orange);
            }
            return true;
        }

        /// <summary>Drops whatever station stop the train has in hand.</summary>
        private static void GiveUpTheStop(TrainBase train)
        {
            // With Station at -1, the next WatchOvershoot call treats the train as having no stop
            // in hand.
            train.Station = -1;
            train.StationState = TrainStopState.Pending;
        }

        /// <summary>
        /// Carries out an authorised Open Doors answer. Returns true when the instruction has been dealt with; false
        /// when it must wait.
        /// </summary>
        private static bool OpenDoorsOnAuthority(int trainId, TrainBase train, global::Multiplayer.Data.AiOrdersData orders, Driven driven, bool stopped, double elapsed)
        {
            int signalled = orders.RequestStationIndex;
            RouteManager2.Stations.RouteStation[] stations = Program.CurrentRoute.Stations;
            string refusal = null;
            // Each refusal clears the latched overshoot and counts the instruction as dealt with,
            // so it is not retried.
            if (signalled < 0 || signalled >= stations.Length || !stations[signalled].StopsHere(train))
            {
                refusal = "the train has no stop there";
            }
            else if (train.Station >= 0 && train.Station != signalled)
            {
                refusal = "the train is at " + StationName(train.Station) + " now";
            }
            else if (train.Station == signalled && train.StationState != TrainStopState.Pending)
            {
                refusal = "the stop there is already made";
            }
            if (refusal != null)
            {
                driven.Overshoot = -1;
                Program.FileSystem.AppendToLogFile("multiplayer: AI train " + trainId + ": " + Named(orders.AnswerBy) + "'s instruction to open the doors at " + StationName(signalled) + " is not carried out: " + refusal + ".", true);
                return true;
            }
            // The first check uses the train's own speed, converted to km/h, and whether the
            // brakes are applied; until both pass, the answer waits.
            if (!stopped || !global::Multiplayer.Data.AiDoors.SafeToOpenAuthorised(train.CurrentSpeed * 3.6, Game.DispatcherDirection.BrakesApplied(train)))
            {
                return false;
            }
            // Where the train came to rest with no car beside the platform, the dispatchers are asked again.
            double stopAt = !double.IsNaN(driven.OvershootStop) && driven.Overshoot == signalled ? driven.OvershootStop : orders.RequestStopPosition;
            // The stop position comes from the latched overshoot when that is for this station,
            // otherwise from the request, and may be NaN.
            bool runsReverse = train.CurrentDirection == TrackDirection.Reverse;
            double strandedShort = -global::Multiplayer.Data.AiSignalStand.Ahead(stopAt, train.FrontCarTrackPosition, runsReverse);
            // CarsAtPlatform is given the metres past the stop, the car count, and the train's
            // length from front to rear car.
            int strandedCars = global::Multiplayer.Data.AiOvershoot.CarsAtPlatform(strandedShort, CarCount(train), Math.Abs(train.FrontCarTrackPosition - train.RearCarTrackPosition));
            // A NaN stop position skips this check. Otherwise, with no car at the platform, the
            // overshoot is latched again so the dispatchers get a new request, and the instruction
            // counts as dealt with.
            if (!double.IsNaN(stopAt) && strandedCars <= 0)
            {
                driven.Overshoot = signalled;
                driven.OvershootStop = stopAt;
                // An earlier start time is kept; only a missing one is filled from the request or
                // from now.
                if (driven.OvershootSinceMs <= 0)
                {
                    driven.OvershootSinceMs = orders.RequestSinceUnixMs > 0 ? orders.RequestSinceUnixMs : MultiplayerClock.NowUnixMs;
                }
                driven.OvershootEvent = signalled;
                Program.FileSystem.AppendToLogFile("multiplayer: AI train " + trainId + ": " + Named(orders.AnswerBy) + "'s instruction to open the doors at " + StationName(signalled) + " is not carried out: the train came to rest " + Metres(strandedShort) + " past the stop, with no car beside the platform; the dispatchers are asked again.", true);
                MultiplayerTestMetrics.Emit("ai_overshoot_doors_given_up",
                                            ("trainId", trainId), ("station", signalled), ("overshootMetres", strandedShort), ("carsAtPlatform", strandedCars));
                return true;
            }
            // With no station in hand, the signalled station is put back as a pending stop so the
            // door logic has a stop to open for, and Reentered lets WatchOvershoot take it off
            // again after departure.
            if (train.Station < 0)
            {
                train.Station = signalled;
                train.StationState = TrainStopState.Pending;
                driven.Reentered = signalled;
            }
            double speedKph;
            bool doorsRefused;
            bool brakesApplied;
            bool openLeft;
            bool openRight;
            Game.DispatcherDirection.ReadDoorConditions(train, out speedKph, out doorsRefused, out brakesApplied, out openLeft, out openRight);
            // Neither side has a platform, so the overshoot is cleared and the instruction counts
            // as dealt with, with no doors opened.
            if (!openLeft && !openRight)
            {
                driven.Overshoot = -1;
                Program.FileSystem.AppendToLogFile("multiplayer: AI train " + trainId + ": no platform side at " + StationName(signalled) + " to open the doors on.", true);
                return true;
            }
            // This second check uses the speed and brake state that ReadDoorConditions reports.
            if (!global::Multiplayer.Data.AiDoors.SafeToOpenAuthorised(speedKph, brakesApplied))
            {
                return false;
            }
            train.OpenDoors(openLeft, openRight);
            // When the doors are not commanded open after OpenDoors, the interlock refused them.
            // The refused time adds up across calls, the refusal is logged once, and the call
            // keeps waiting until GivesUpDoors says to stop, which the log text puts at 10 s.
            if (!CommandedOpen(train, openLeft, openRight))
            {
                driven.DoorsRefusedFor += elapsed;
                if (!driven.DoorsRefusalNoted)
                {
                    driven.DoorsRefusalNoted = true;
                    Program.FileSystem.AppendToLogFile("multiplayer: AI train " + trainId + ": the authorised door opening at " + StationName(signalled) + " was refused by the train's door interlock (" + train.SafetySystems.DoorInterlockState + "); trying again for up to " + Seconds(10d) + ".", true);
                }
                if (!global::Multiplayer.Data.AiOvershoot.GivesUpDoors(driven.DoorsRefusedFor))
                {
                    return false;
                }
                // On giving up, the counters reset for any later attempt and the overshoot is
                // latched again with DoorsInterlocked set. OvershootDetail then tells the
                // dispatchers the interlock was the reason.
                driven.DoorsRefusalNoted = false;
                driven.DoorsRefusedFor = 0d;
                driven.DoorsInterlocked = signalled;
                driven.Overshoot = signalled;
                driven.OvershootStop = stopAt;
                if (driven.OvershootSinceMs <= 0)
                {
                    driven.OvershootSinceMs = orders.RequestSinceUnixMs > 0 ? orders.RequestSinceUnixMs : MultiplayerClock.NowUnixMs;
                }
                driven.OvershootEvent = signalled;
                Program.FileSystem.AppendToLogFile("multiplayer: AI train " + trainId + ": " + Named(orders.AnswerBy) + "'s instruction to open the doors at " + StationName(signalled) + " is given up: the train's door interlock (" + train.SafetySystems.DoorInterlockState + ") refused them for " + Seconds(10d) + "; the doors stay shut and the dispatchers are asked again.", true);
                MultiplayerTestMetrics.Emit("ai_overshoot_doors_given_up",
                                            ("trainId", trainId), ("station", signalled), ("overshootMetres", strandedShort), ("carsAtPlatform", strandedCars), ("reason", "interlock"), ("interlock", train.SafetySystems.DoorInterlockState.ToString()));
                return true;
            }
            // On success, DoorsAuthorised stops WatchOvershoot from reporting this station again,
            // and OvershootEvent stays set so OwnsStationFault still answers true here.
            driven.DoorsRefusalNoted = false;
            driven.DoorsRefusedFor = 0d;
            driven.DoorsAuthorised = signalled;
            driven.Overshoot = -1;
            driven.OvershootEvent = signalled;
            // When the request has no stop position the front itself is used, which gives 0 m
            // past.
            double pastStop = -global::Multiplayer.Data.AiSignalStand.Ahead(double.IsNaN(orders.RequestStopPosition) ? train.FrontCarTrackPosition : orders.RequestStopPosition, train.FrontCarTrackPosition, train.CurrentDirection == TrackDirection.Reverse);
            Program.FileSystem.AppendToLogFile("multiplayer: AI train " + trainId + " opened its doors at " + StationName(signalled) + " outside the stopping zone, " + Metres(pastStop) + " past the stop, on " + Named(orders.AnswerBy) + "'s authority.", true);
            return true;
        }

        /// <summary>
        /// Reads the signals ahead, at most <see cref="SignalsReadAtMost"/> of them, and returns the section of the one
        /// the rule for unknown signals picks; -1 when there is none.
        /// </summary>
        private static int SignalToRead(RouteManager2.SignalManager.Section[] sections, double front, bool runsReverse, double range, int except, double routeTime, TrainBase train)
        {
            List<int> read = new List<int>();
            List<global::Multiplayer.Data.UnknownSignalVerdict> verdicts = new List<global::Multiplayer.Data.UnknownSignalVerdict>();
            List<bool> reds = new List<bool>();
            // beyond is the distance to the last signal read, so each search starts past the one
            // before it.
            double beyond = 0d;
            // Reading stops at SignalsReadAtMost signals, when no signal is left within range, or
            // at the first signal that is not Proceed or shows red.
            while (read.Count < SignalsReadAtMost)
            {
                // except names a section that is never returned by this search.
                int section = AiSignalReading.NearestAhead(sections, front, runsReverse, beyond, range, except);
                if (section < 0)
                {
                    break;
                }
                AiSignalFacts facts = AiSignalReading.Read(sections[section], routeTime, train);
                global::Multiplayer.Data.UnknownSignalVerdict verdict = global::Multiplayer.Data.UnknownSignalRule.Verdict(facts.Rule);
                // A signal counts as red when danger is enforced or its lamp shows red.
                bool red = facts.Rule.EnforcedDanger || facts.Rule.LampRed;
                read.Add(section);
                verdicts.Add(verdict);
                reds.Add(red);
                if (verdict != global::Multiplayer.Data.UnknownSignalVerdict.Proceed || red)
                {
                    break;
                }
                beyond = global::Multiplayer.Data.AiSignalStand.Ahead(sections[section].TrackPosition, front, runsReverse);
            }
            // Choose returns an index into the lists built above, so read[chosen] turns it back
            // into a section; a negative result means no signal applies.
            int chosen = global::Multiplayer.Data.UnknownSignalRule.Choose(verdicts, reds);
            if (chosen < 0)
            {
                return -1;
            }
            return read[chosen];
        }

        /// <summary>
        /// The departure signal of the station the train is stopped at, while its front has not yet passed it; -1
        /// otherwise.
        /// </summary>
        private static int StarterAhead(TrainBase train, double front, bool runsReverse)
        {
            int station = train.Station;
            // && binds tighter than ||, so this returns -1 with no station, or when the train is
            // neither boarding nor completed.
            if (station < 0 || train.StationState != TrainStopState.Boarding && train.StationState != TrainStopState.Completed)
            {
                return -1;
            }
            RouteManager2.Stations.RouteStation[] stations = Program.CurrentRoute.Stations;
            RouteManager2.SignalManager.Section[] sections = Program.CurrentRoute.Sections;
            if (sections == null || stations == null || station >= stations.Length || !stations[station].StopsHere(train))
            {
                return -1;
            }
            // Only Normal and Jump stations are given a starter signal.
            if (stations[station].Type != StationType.Normal && stations[station].Type != StationType.Jump)
            {
                return -1;
            }
            int stopIndex = stations[station].GetStopIndex(train);
            if (stopIndex < 0 || stopIndex >= stations[station].Stops.Length)
            {
                return -1;
            }
            // DepartureSignal finds the signal section from the stop's position in the running
            // direction.
            int starter = AiSignalReading.DepartureSignal(sections, stations[station].Stops[stopIndex].TrackPosition, runsReverse);
            // Once the front has passed the starter, it no longer governs and -1 is returned.
            if (starter < 0 || global::Multiplayer.Data.AiSignalStand.FrontPast(sections[starter].TrackPosition, front, runsReverse))
            {
                return -1;
            }
            return starter;
        }

        /// <summary>
        /// Whether a pending station stop of the train governs before the signal at <paramref name="signal"/>.
        /// </summary>
        private static bool StationStopBefore(TrainBase train, double signal, double front, bool runsReverse)
        {
            int station = train.Station;
            RouteManager2.Stations.RouteStation[] stations = Program.CurrentRoute.Stations;
            // A stop counts only when it is pending, not skipped, and this station has a stop for
            // this train.
            bool stopPending = station >= 0 && stations != null && station < stations.Length && train.StationState == TrainStopState.Pending && train.NextStopSkipped == StopSkipMode.None && stations[station].StopsHere(train);
            if (!stopPending)
            {
                return false;
            }
            int stopIndex = stations[station].GetStopIndex(train);
            if (stopIndex < 0 || stopIndex >= stations[station].Stops.Length)
            {
                return false;
            }
            // StationGoverns is given the distance to the stop and the distance to the signal,
            // both measured ahead of the front.
            return global::Multiplayer.Data.AiSignalStand.StationGoverns(true, global::Multiplayer.Data.AiSignalStand.Ahead(stations[station].Stops[stopIndex].TrackPosition, front, runsReverse), global::Multiplayer.Data.AiSignalStand.Ahead(signal, front, runsReverse));
        }

        /// <summary>
        /// Car lengths are copied into an array and CountCars does the counting; a null train or
        /// car list gives 0.
        /// </summary>
        private static int CarCount(TrainBase train)
        {
            if (train?.Cars == null)
            {
                return 0;
            }
            double[] lengths = new double[train.Cars.Length];
            for (int i = 0; i < lengths.Length; i++)
            {
                lengths[i] = train.Cars[i].Length;
            }
            return global::Multiplayer.Data.TrainOutline.CountCars(lengths);
        }

        // Everything a report says about the signal at issue: its own record, the signal the train last passed, and
        // the next one beyond it.
        private static void Describe(global::Multiplayer.Data.AiStatusData status, RouteManager2.SignalManager.Section[] sections, int index, AiSignalFacts facts, global::Multiplayer.Data.AiSignalCondition condition, double front, bool runsReverse, double routeTime)
        {
            // PositionOf gives the signal's track position for the section index, and
            // ConditionDistance is measured from the front to it.
            double at = AiSignalReading.PositionOf(sections, index);
            status.ConditionSection = index;
            status.ConditionKind = condition;
            status.ConditionIndication = facts.Indication;
            status.ConditionFailureEffect = facts.Effect;
            status.ConditionSectionDeviceActive = facts.Rule.ProtectionActive;
            status.ConditionSignalPosition = at;
            status.ConditionDistance = global::Multiplayer.Data.AiSignalStand.Ahead(at, front, runsReverse);
            int passed = AiSignalReading.LastPassed(sections, front, runsReverse);
            status.LastSignalSection = passed;
            // With no signal passed yet, the last indication is reported as Red; a missing next
            // signal below is treated the same way.
            status.LastSignalIndication = passed >= 0 ? AiSignalReading.IndicationOf(sections[passed], routeTime) : global::Multiplayer.Data.AiSignalIndication.Red;
            int beyond = AiSignalReading.Beyond(sections, index, runsReverse);
            status.NextSignalSection = beyond;
            status.NextSignalIndication = beyond >= 0 ? AiSignalReading.IndicationOf(sections[beyond], routeTime) : global::Multiplayer.Data.AiSignalIndication.Red;
        }

        /// <summary>
        /// Logs and emits the metric once per change of section or condition; a repeated call with
        /// the same pair returns at once.
        /// </summary>
        private static void NoteCondition(int trainId, Driven driven, int section, global::Multiplayer.Data.AiSignalCondition condition, AiSignalFacts facts, double signalAt, double front, bool runsReverse)
        {
            if (driven.ConditionNotedSection == section && driven.ConditionNoted == condition)
            {
                return;
            }
            driven.ConditionNotedSection = section;
            driven.ConditionNoted = condition;
            // metresShort is positive while the signal is still ahead of the front.
            double metresShort = global::Multiplayer.Data.AiSignalStand.Ahead(signalAt, front, runsReverse);
            Program.FileSystem.AppendToLogFile(
                "multiplayer: AI train " + trainId + " counts the signal at " + Metres(signalAt) +
                " (section " + section + ") as unknown: " +
                (condition == global::Multiplayer.Data.AiSignalCondition.Off ? "off" : "at red with nothing to explain it") +
                ", indication " + global::Multiplayer.Data.AiRequests.InWords(facts.Indication) +
                ", section device " + (facts.Rule.ProtectionActive ? "Active" : "Inactive") +
                (facts.Effect != global::Multiplayer.SignalFailureEffect.None ? ", failure " + facts.Effect : string.Empty) + "; " +
                Metres(metresShort) + " short of it.", true);
            MultiplayerTestMetrics.Emit("ai_signal_condition_reported",
                                        ("trainId", trainId), ("sectionIndex", section), ("signalPosition", signalAt),
                                        ("condition", condition.ToString()), ("indication", facts.Indication.ToString()),
                                        ("sectionDevice", facts.Rule.ProtectionActive ? "active" : "inactive"),
                                        ("failureEffect", facts.Effect.ToString()), ("metresShort", metresShort));
        }

        /// <summary>
        /// The station comes from the latched overshoot when there is one, otherwise from the
        /// request.
        /// </summary>
        private static string OvershootDetail(global::Multiplayer.Data.AiOrdersData orders, Driven driven, bool stopped, global::Multiplayer.Data.AiStatusData status)
        {
            int signalled = driven.Overshoot >= 0 ? driven.Overshoot : orders.RequestStationIndex;
            // A stopped train reports its measured overshoot; otherwise an overshoot request's
            // metres are used, else NaN. NaN or a value of zero or less leaves out the "by" part.
            double overshoot = stopped && status.OvershootStationIndex >= 0 ? status.OvershootMetres : orders.HasRequest && orders.RequestKind == global::Multiplayer.Data.AiRequestKind.StationOvershoot ? orders.RequestOvershootMetres : double.NaN;
            // The interlock wording only appears when the door opening here was given up because
            // of the interlock.
            return "Overshot " + StationName(signalled) + (double.IsNaN(overshoot) || overshoot <= 0d ? string.Empty : " by " + Metres(overshoot)) + (driven.DoorsInterlocked == signalled ? "; its door interlock would not let the doors open there; doors kept shut; awaiting dispatcher instructions." : "; doors kept shut; awaiting dispatcher instructions.");
        }

        /// <summary>
        /// Three texts: held short by a dispatcher, an unknown signal, or a follow-up check at the
        /// next signal after passing an unknown one.
        /// </summary>
        private static string SignalRequestDetail(global::Multiplayer.Data.AiOrdersData orders, double signalAt)
        {
            if (orders.RequestHeld)
            {
                // A maximum hold of zero or less is worded as held until released.
                return "Held short of the signal at " + Metres(signalAt) + " by " + Named(orders.AnswerBy) + (orders.AnswerMaxHoldSeconds > 0d ? " for at most " + Seconds(orders.AnswerMaxHoldSeconds) : " until released") + "; awaiting dispatcher instructions.";
            }
            if (orders.RequestKind != global::Multiplayer.Data.AiRequestKind.FollowUpSignal)
            {
                return "Awaiting Dispatcher Instructions — Unknown Signal Condition Encountered awaiting follow up instructions.";
            }
            return "Awaiting Dispatcher Instructions — Follow-up Signal Check at the signal at " + Metres(signalAt) + ", after passing an unknown signal; awaiting follow up instructions.";
        }

        /// <summary>What the dispatchers authorised: the speed limited to, and by whom.</summary>
        private static string PassingWords(global::Multiplayer.Data.AiOrdersData orders)
        {
            // A limit of zero or less reads as normal speed.
            return (orders.PassLimitKph > 0d ? "at restricted speed " + Kph(orders.PassLimitKph) : "at normal speed") +
                " on " + Named(orders.PassBy) + "'s authority";
        }

        /// <summary>The report while the train proceeds past a signal on the dispatchers' authority.</summary>
        private static string PassingDetail(global::Multiplayer.Data.AiOrdersData orders, double passAt)
        {
            // The negated test also sends a NaN limit to the normal-speed text.
            if (!(orders.PassLimitKph > 0d))
            {
                // The follow-up note is only added when a follow-up is armed.
                return "Proceeding past the signal at " + Metres(passAt) + " at normal speed on " + Named(orders.PassBy) + "'s authority" + (orders.FollowUpArmed ? "; it will stop at the next signal and report in." : ".");
            }
            return "Proceeding at restricted speed " + Kph(orders.PassLimitKph) + " past the signal at " + Metres(passAt) + " on " + Named(orders.PassBy) + "'s authority.";
        }

        /// <summary>
        /// A null or empty name becomes "a dispatcher"; any other name is wrapped in curly quotes.
        /// </summary>
        private static string Named(string dispatcher) => string.IsNullOrEmpty(dispatcher) ? "a dispatcher" : "“" + dispatcher + "”";

        /// <summary>
        /// Whole minutes from 60 s upward read as minutes: 120 gives "2 min", 90 gives "90 s", and
        /// 9.6 rounds to "10 s".
        /// </summary>
        private static string Seconds(double seconds)
        {
            if (seconds >= 60d && seconds % 60d == 0d)
            {
                return (seconds / 60d).ToString("0", CultureInfo.InvariantCulture) + " min";
            }
            return seconds.ToString("0", CultureInfo.InvariantCulture) + " s";
        }
    }
}
