/*
 * Drives an AI train through its journey one step at a time and keeps the game's own station stops
 * in line with that journey. Step runs the step at index driven.JourneyDone through phases:
 * Running, Stopped, Dwelling and optionally WaitingForDeparture. It fills the JourneyOrder passed
 * by ref with a stop aim and the texts shown for the train. CompleteStep ends a step by moving the
 * index on and resetting the per-step fields through StartStep. Finish and FinishPath set the
 * standing order once the last step is done. PassStations, KeepPassing and StopPassing share
 * driven.JourneyPassing and JourneyPassingStation: the stop position and index of a station the
 * train is running through, NaN and -1 when there is none.
 */
#region Usings
using System;
using System.Globalization;
using Multiplayer;
using Multiplayer.Data;
using Multiplayer.Diagnostics;
using OpenBveApi.Trains;
using TrainManager.Trains;
#endregion

namespace OpenBve.Multiplayer
{
    internal static partial class AiDirector
    {
        /// <summary>
        /// Advances the current step for one update. It first checks that the train is on the
        /// step's track, then handles pass and skipped steps, then runs the phase switch. It needs
        /// driven.JourneyDone to be a valid index into journey.Steps, since the step is read
        /// directly. When the journey is a track path (standard) only the wording changes.
        /// </summary>
        private static void Step(int trainId, TrainBase train, AiOrdersData orders, AiJourneyData journey, Driven driven, Game.DispatcherDirection direction, bool stopped, bool atStation, double elapsed, ref JourneyOrder order, bool standard)
    {
			int steps = journey.Steps.Count;
			int done = driven.JourneyDone;
			AiJourneyStepData step = journey.Steps[done];
			bool runsDown = journey.RunsDown;
			// One-based counter for texts, e.g. done 2 of 5 steps gives "Journey step 3 of 5".
			string which = (standard ? "Track path step " : "Journey step ") + (done + 1).ToString(CultureInfo.InvariantCulture) + " of " + steps.ToString(CultureInfo.InvariantCulture);
			string name = AiJourneys.Name(step);
			double leading = train.FrontCarTrackPosition;
			// The code treats ahead as the metres still to go to the step, turning negative once
			// the leading end is past it.
			double ahead = AiJourneys.Ahead(leading, step.Position, runsDown);
			string limited = LimitWords(journey, done);
			int lead = LeadRail(train, runsDown);
			// The rail the train's own rail path gives at the step's position; with no path it
			// falls back to the rail the train leads on now.
			int stepRail = train.MultiplayerRailPath != null && !train.MultiplayerRailPath.IsEmpty ? train.MultiplayerRailPath.RailAt(step.Position, lead) : lead;
			// A train within 35 m of a step is judged on the track it is on now, whatever its path
			// says.
			bool title = ahead <= 35.0;
			// Wrong track: the train leads on another rail than the step, and either its path
			// never brings it onto the step's rail or it is already within 35 m. Example: lead 2,
			// step on rail 0, path gives rail 0 at the step: nothing happens until 35 m out, and a
			// train still on rail 2 there stands short.
			if (lead != step.RailIndex && (stepRail != step.RailIndex || title))
				{
					driven.JourneyPhase = AiJourneyPhase.Running;
				order.StopAt = AiJourneys.StopAim(step, runsDown);
				                    order.RunDetail = which + ": running to stand short of " + name + ", which is on Track " + step.RailIndex.ToString(CultureInfo.InvariantCulture) + ": its route does not take it off Track " + lead.ToString(CultureInfo.InvariantCulture) + " before it.";
                    // Farther than 35 m, the train only runs to stand short, and no trouble is
                    // raised yet.
                    if (!(title))
						return;
					order.Explains = true;
					order.StandStatus = AiStatus.TrackTrouble;
                    order.StandDetail = which + ": standing short of " + name + ", which is on Track " + step.RailIndex.ToString(CultureInfo.InvariantCulture) + ": the train is on Track " + lead.ToString(CultureInfo.InvariantCulture) + ", its track change not made.";
					order.RunDetail = order.StandDetail;
					                    order.Trouble = "The train reached " + name + " (step " + (done + 1).ToString() + " of its route) on Track " + lead.ToString(CultureInfo.InvariantCulture) + ", not Track " + step.RailIndex.ToString(CultureInfo.InvariantCulture) + ": its track change was not made. It stands short of the step.";
					order.TroubleKey = "journeyWrongTrack";
					// JourneyWrongTrackLogged holds the step already reported, so the log line and
					// metric come once per step and not on every update.
					if (driven.JourneyWrongTrackLogged != done)
					{
						driven.JourneyWrongTrackLogged = done;
                        Program.FileSystem.AppendToLogFile("multiplayer: AI train " + trainId.ToString() + " is at " + name + " (journey step " + (done + 1).ToString() + ") on Track " + lead.ToString() + ", and the step is on Track " + step.RailIndex.ToString() + ": not made; it stands short of it.", true);
						MultiplayerTestMetrics.Emit("ai_journey_wrong_track",
							("trainId", trainId), ("step", done), ("stepRail", step.RailIndex),
							("leadRail", lead), ("position", step.Position), ("leadingEnd", leading));
					}
					return;
				}
			// A dispatcher's Skip Next Stop marks one step index. That step is then handled as a
			// pass.
			bool skipped = done == driven.JourneySkippedStep;
			if (step.Kind == AiJourneyStepKind.Pass || skipped)
				{
					driven.JourneyPhase = AiJourneyPhase.Running;
					// A passed step completes as soon as the leading end reaches the step's
					// position (ahead 0 or less).
					if (ahead <= 0.0)
					{
                        CompleteStep(trainId, train, journey, driven, skipped ? "passed without stopping, as a dispatcher's Skip Next Stop said" : "passed");
					}
                    else
                    {
                        order.RunDetail = which + ": running to pass " + name + (skipped ? " without stopping (Skip Next Stop)" : string.Empty) + limited + ".";
                    }
					return;
				}
			order.StopAt = AiJourneys.StopAim(step, runsDown);
			// With Hold Doors Open and the doors still commanded open, a dwell at a step that
			// waits for the dispatcher goes straight to WaitingForDeparture. It does not wait for
			// the doors to shut.
			if (driven.JourneyPhase == AiJourneyPhase.Dwelling && step.WaitForDispatcher && orders.HoldDoorsOpen && AnyDoorCommandedOpen(train))
			{
				driven.JourneyPhase = AiJourneyPhase.WaitingForDeparture;
                Program.FileSystem.AppendToLogFile("multiplayer: AI train " + trainId.ToString() + " waits at " + name + " (journey step " + (done + 1).ToString() + ") for a dispatcher to authorize its departure, its doors held open (Hold Doors Open).", true);
			}
			switch (driven.JourneyPhase)
			{
				// Running, and any phase not listed, falls here; the phase is reset to Running
				// before the arrival checks.
				default:
					driven.JourneyPhase = AiJourneyPhase.Running;
					// Arrival window: from 10 m short to just under 30 m past. Ahead 4 or -12
					// counts as stopped at the step. Ahead -30 or less is handled as an overrun
					// below, even while the train is moving.
					if (stopped && ahead <= 10.0 && ahead > -30.0)
					{
						driven.JourneyPhase = AiJourneyPhase.Stopped;
						driven.JourneyArrivedUnixMs = MultiplayerClock.NowUnixMs;
						// A step with no doors counts its doors as already opened, so the dwell
						// timer alone can release it.
						driven.JourneyDoorsOpened = step.Doors == AiJourneyDoors.None;
						driven.JourneyDoorsRefusedFor = 0.0;
                        Program.FileSystem.AppendToLogFile("multiplayer: AI train " + trainId.ToString() + " stopped at " + name + " (journey step " + (done + 1).ToString() + " of " + steps.ToString() + "), its leading end at " + Metres(leading) + ", " + Math.Abs(ahead).ToString("0.00", CultureInfo.InvariantCulture) + " m " + (ahead >= 0.0 ? "short of" : "past") + " the step.", true);
						MultiplayerTestMetrics.Emit("ai_journey_arrived",
							("trainId", trainId), ("step", done), ("position", step.Position),
							("leadingEnd", leading), ("short", ahead), ("runsDown", runsDown));
						order.Explains = true;
						order.StandStatus = AiStatus.AgainstBlock;
                        order.StandDetail = which + ": stopped at " + name + ".";
						order.Cause = AiIdleCause.StationDwell;
                    }
                    else if (ahead <= -30.0)
					{
						order.Trouble = "The train ran past " + name + ", a stop of its journey (step " + (done + 1).ToString() + "), and did not stop there.";
						order.TroubleKey = "journeyStop";
						// NaN clears the stop aim, so the train is not sent back toward a stop it
						// ran past.
						order.StopAt = double.NaN;
						// Only a Stop step records an overrun; other kinds are simply completed as
						// overran.
						if (step.Kind == AiJourneyStepKind.Stop)
						{
							driven.JourneyOverrunStep = done;
							driven.JourneyOverrunMetres = -ahead;
							driven.JourneyOverrunUnixMs = MultiplayerClock.NowUnixMs;
							MultiplayerTestMetrics.Emit("ai_journey_overrun",
								("trainId", trainId), ("step", done), ("metres", -ahead), ("rail", LeadRail(train, runsDown)));
						}
						CompleteStep(trainId, train, journey, driven, "overran");
					}
                    else
                    {
                        order.RunDetail = which + ": running to stop at " + name + limited + ".";
                    }
					break;
				case AiJourneyPhase.Stopped:
					direction.KeepDoors = true;
					order.Explains = true;
					// A call the game's own station logic runs on rail 0 ends when the game marks
					// the stop Completed. The dwell timer and the door handling below are not used
					// then.
					bool calling = OnRail0(train) && atStation;
                    if (calling)
					{
						order.StandStatus = AiStatus.AgainstBlock;
order.StandDetail = which + ": calling at " + StationName(train.Station) + " (" + name + ").";
						order.Cause = AiIdleCause.StationDwell;
						if (train.StationState == TrainStopState.Completed)
						{
							EndDwell(trainId, train, journey, driven, step, "the station stop is completed");
						}
                        break;
                    }
                    OpenStopDoors(trainId, train, step, runsDown, driven, stopped, elapsed);
					// Release time from arrival, e.g. arrived at 1,000,000 ms with a 30.5 s dwell
					// gives 1,030,500 ms.
					long releaseAt = driven.JourneyArrivedUnixMs + (long)Math.Round(step.DwellSeconds * 1000.0);
					order.StandStatus = AiStatus.AgainstBlock;
					order.StandDetail = which + ": stopped at " + name + DoorWords(step.Doors) + ", for " + AiDwell.InWords(step.DwellSeconds) + ".";
					order.Cause = AiIdleCause.StationDwell;
					// Both the dwell time and the doors must be satisfied. A door refusal counts
					// as opened after 10 s in OpenStopDoors, so this cannot wait forever on doors.
					if (MultiplayerClock.NowUnixMs >= releaseAt && driven.JourneyDoorsOpened)
					{
						EndDwell(trainId, train, journey, driven, step, "its dwell is over");
					}
					break;
				case AiJourneyPhase.Dwelling:
                    order.Explains = true;
					order.StandStatus = AiStatus.AgainstBlock;
                    order.StandDetail = which + ": shutting the doors at " + name + ".";
					order.Cause = AiIdleCause.StationDwell;
					// A hold is checked first and keeps the doors as they are, but only when this
					// code owns the train's doors.
					if (driven.OwnedDoors && HeldAtStop(orders))
						{
							direction.KeepDoors = true;
							HoldAtStop(trainId, driven, which, name, ref order);
						break;
					}
				if (AnyDoorCommandedOpen(train))
					{
						direction.KeepDoors = true;
						// Closing is asked for on every update while any door is still commanded
						// open. The phase stays Dwelling until both sides report Closed.
						train.CloseDoors(true, true);
						break;
					}
					if (DoorPhaseFor(train, true) != DoorPhase.Closed || DoorPhaseFor(train, false) != DoorPhase.Closed)
						break;
					// A step that waits for the dispatcher parks in WaitingForDeparture instead of
					// completing.
					if (step.WaitForDispatcher)
					{
						driven.JourneyPhase = AiJourneyPhase.WaitingForDeparture;
						Program.FileSystem.AppendToLogFile("multiplayer: AI train " + trainId.ToString() + " waits at " + name + " (journey step " + (done + 1).ToString() + ") for a dispatcher to authorize its departure.", true);
						break;
					}
				if (HeldAtStop(orders))
						{
							HoldAtStop(trainId, driven, which, name, ref order);
							break;
						}
					CompleteStep(trainId, train, journey, driven, "departs");
					break;
				case AiJourneyPhase.WaitingForDeparture:
					order.Explains = true;
                    order.AwaitingDeparture = true;
                    order.StandStatus = AiStatus.TrackTrouble;
					order.StandDetail = which + ": at " + name + ", waiting for a dispatcher to authorize departure.";
					order.Cause = AiIdleCause.WaitingForDeparture;
					if (HeldAtStop(orders))
					{
						HoldAtStop(trainId, driven, which, name, ref order);
						break;
					}
					// Departs only on a serial newer than the last one used. Example:
					// DepartureDone 3 and serial 3 keeps waiting; serial 4 sets DepartureInHand to
					// 4 and completes the step.
					if (orders.DepartureSerial <= driven.DepartureDone)
						break;
					driven.DepartureInHand = orders.DepartureSerial;
					CompleteStep(trainId, train, journey, driven, "departs on a dispatcher's authorisation");
					break;
            }
        }
        /// <summary>
        /// Sets the held order fields on every call. The log line and metric come once per step,
        /// keyed by JourneyHeldAt matching JourneyDone.
        /// </summary>
        private static void HoldAtStop(int trainId, Driven driven, string which, string name, ref JourneyOrder order)
    {
            order.Explains = true;
            order.StandStatus = AiStatus.TrackTrouble;
            order.StandDetail = which + ": holding at " + name + " for a dispatcher's hold. Release Hold lets it go on.";
            order.Cause = AiIdleCause.HeldFromGone;
            if (driven.JourneyHeldAt == driven.JourneyDone) return;
            driven.JourneyHeldAt = driven.JourneyDone;
            Program.FileSystem.AppendToLogFile("multiplayer: AI train " + trainId.ToString() + " holds at " + name + " (journey step " + (driven.JourneyDone + 1).ToString() + "): a dispatcher's hold at its next station.", true);
            MultiplayerTestMetrics.Emit("ai_journey_held_at_stop", ("trainId", trainId), ("step", driven.JourneyDone));
        }
        /// <summary>
        /// Reports the door sides and dwell state for a journey stop the train stands at, or a
        /// stand with Key -1 when there is none. That covers a train at a game station, an active
        /// journey without steps, no standing step, or a step that is not a Stop. A finished
        /// journey counts only while the leading end is within the 10 m short to 30 m past window
        /// of the last stop aim. It stamps JourneyFinishedUnixMs on the first such call and
        /// measures time past the dwell from that stamp, and it marks itself held.
        /// </summary>
        private static JourneyDoorStand JourneyDoorStandHere(TrainBase train, AiOrdersData orders, Driven driven)
    {
                    JourneyDoorStand none = new JourneyDoorStand { Key = -1 };
            if (train.Station >= 0)
                return none;
            AiJourneyData journey = AiPaths.Active(orders);
            if (!AiJourneys.HasSteps(journey))
                return none;
            int step = AiJourneys.StandStep(driven.JourneyPhase, driven.JourneyDone, journey.Steps.Count);
            if (step < 0)
                return none;
            AiJourneyStepData current = journey.Steps[step];
            if (current == null || current.Kind != AiJourneyStepKind.Stop)
                return none;
            bool final = driven.JourneyPhase == AiJourneyPhase.Finished;
            if (final)
            {
                double aim = Game.DispatcherDirection.DistanceAhead(AiJourneys.StopAim(current, journey.RunsDown), train.FrontCarTrackPosition, journey.RunsDown);
                if (!(aim <= 10.0 && aim > -30.0))
                    return none;
                if (driven.JourneyFinishedUnixMs <= 0)
                    driven.JourneyFinishedUnixMs = MultiplayerClock.NowUnixMs;
            }
            AiJourneys.CarSides(current.Doors, journey.RunsDown, out none.Left, out none.Right);
            none.At = true;
            none.Key = AiJourneys.StandKey(step);
            none.PastDwellSeconds = final ? Math.Max(0.0, (MultiplayerClock.NowUnixMs - driven.JourneyFinishedUnixMs) / 1000.0) : AiJourneys.SecondsPastDwell(driven.JourneyArrivedUnixMs, current.DwellSeconds, MultiplayerClock.NowUnixMs);
            none.Held = final || driven.JourneyHeldAt == driven.JourneyDone;
            return none;
        }
        /// <summary>
        /// Opens the step's doors once the train is stopped with brakes applied, doing nothing
        /// after JourneyDoorsOpened is set. If the train does not take the command, the refused
        /// time builds up from elapsed; at 10 s the doors are marked opened anyway so the dwell can
        /// end with them shut. Example: 0.5 s updates give up after 20 refusals.
        /// </summary>
        private static void OpenStopDoors(int trainId, TrainBase train, AiJourneyStepData step, bool down, Driven driven, bool stopped, double elapsed)
    {
			if (driven.JourneyDoorsOpened)
				return;
			if (!stopped || !Game.DispatcherDirection.BrakesApplied(train))
				return;
			bool left, right;
			AiJourneys.CarSides(step.Doors, down, out left, out right);
			train.OpenDoors(left, right);
			if (CommandedOpen(train, left, right))
			{
				driven.JourneyDoorsOpened = true;
				MultiplayerTestMetrics.Emit("ai_journey_doors",
					("trainId", trainId), ("doors", step.Doors.ToString()),
					("carLeft", left), ("carRight", right), ("runsDown", down));
				return;
			}
			driven.JourneyDoorsRefusedFor += elapsed;
			if (driven.JourneyDoorsRefusedFor >= 10.0)
			{
				driven.JourneyDoorsOpened = true;
                Program.FileSystem.AppendToLogFile("multiplayer: AI train " + trainId.ToString() + ": the doors at " + AiJourneys.Name(step) + " were refused by the train's door interlock (" + train.SafetySystems.DoorInterlockState.ToString() + ") for " + 10.0.ToString("0", CultureInfo.InvariantCulture) + " s; the stop goes on with them shut.", true);
			}
        }
        /// <summary>
        /// Moves the step from Stopped to Dwelling, where the doors are shut before departure, and
        /// logs why.
        /// </summary>
        private static void EndDwell(int trainId, TrainBase train, AiJourneyData journey, Driven driven, AiJourneyStepData step, string why)
    {
			driven.JourneyPhase = AiJourneyPhase.Dwelling;
            Program.FileSystem.AppendToLogFile("multiplayer: AI train " + trainId.ToString() + " ends its stop at " + AiJourneys.Name(step) + ": " + why + ".", true);
        }
        /// <summary>
        /// Ends the current step by moving JourneyDone on by one. It clears a Skip Next Stop aimed
        /// at this step so it cannot apply again. StartStep then resets the per-step fields. The
        /// step is read before the index moves, so the log names the step just made.
        /// </summary>
        private static void CompleteStep(int trainId, TrainBase train, AiJourneyData journey, Driven driven, string how)
    {
			int finished = driven.JourneyDone;
			AiJourneyStepData step = journey.Steps[finished];
			driven.JourneyDone = finished + 1;
            if (driven.JourneySkippedStep == finished)
                driven.JourneySkippedStep = -1;
			StartStep(driven);
			Program.FileSystem.AppendToLogFile("multiplayer: AI train " + trainId.ToString() + " made step " + (finished + 1).ToString() + " of its journey (" + AiJourneys.Name(step) + "): " + how + ", its leading end at " + Metres(train.FrontCarTrackPosition) + ".", true);
			MultiplayerTestMetrics.Emit("ai_journey_step_done",
				("trainId", trainId), ("step", finished), ("kind", step.Kind.ToString()),
				("position", step.Position), ("leadingEnd", train.FrontCarTrackPosition),
				("how", how));
        }
        /// <summary>
        /// Resets the per-step state for a fresh step. Zero timestamps mean not yet set;
        /// JourneyDoorStandHere relies on this when it stamps the finish time.
        /// </summary>
        private static void StartStep(Driven driven)
    {
            driven.JourneyPhase = AiJourneyPhase.Running;
            driven.JourneyArrivedUnixMs = 0;
            driven.JourneyFinishedUnixMs = 0;
            driven.JourneyDoorsOpened = false;
            driven.JourneyDoorsRefusedFor = 0.0;
        }
        /// <summary>
        /// Keeps the last stop aim unless the front is more than 30 m beyond it; then the train is
        /// held where its front now is. Example running up: aim 1000, front 1040, distance -40, so
        /// 1040 is returned. NaN in either value keeps the aim.
        /// </summary>
        private static double HeldWhereItEnded(TrainBase train, double lastStop, bool runsDown)
    {
            double trackEnd = train.FrontCarTrackPosition;
            if (double.IsNaN(lastStop) || double.IsNaN(trackEnd)) return lastStop;
            if (!(Game.DispatcherDirection.DistanceAhead(lastStop, trackEnd, runsDown) < -30.0)) return lastStop;
            return trackEnd;
        }
        /// <summary>
        /// Sets the standing order for a finished journey. It holds at the last stop aim, or where
        /// the train ended if it overran. A HoldForDispatcher end holds while a hold is set, and
        /// otherwise asks to dispose of the train. Any other end waits for new instructions.
        /// </summary>
        private static void Finish(int trainId, TrainBase train, AiOrdersData orders, AiJourneyData journey, Driven driven, ref JourneyOrder order)
    {
			AiJourneyStepData last = journey.Steps[journey.Steps.Count - 1];
            string name = AiJourneys.Name(last);
            driven.JourneyPhase = AiJourneyPhase.Finished;
            order.StopAt = HeldWhereItEnded(train, AiJourneys.StopAim(last, journey.RunsDown), journey.RunsDown);
            order.Explains = true;
            if (journey.End == AiJourneyEnd.HoldForDispatcher && HeldAtStop(orders))
            {
                order.StandStatus = AiStatus.TrackTrouble;
                order.StandDetail = "Journey complete at " + name + "; holding there for a dispatcher's hold. Released, the train is taken out of service.";
                order.Cause = AiIdleCause.HeldFromGone;
            }
            else if (journey.End == AiJourneyEnd.HoldForDispatcher)
            {
                order.Disposes = true;
                order.StandStatus = AiStatus.AgainstBlock;
                order.StandDetail = "Journey complete at " + name + "; the train is taken out of service.";
                order.Cause = AiIdleCause.HeldFromGone;
            }
            else
            {
                order.StandStatus = AiStatus.TrackTrouble;
                order.StandDetail = "Journey complete at " + name + "; waiting for new instructions. Plan it a new route, Clear Journey to let it run, or dispose of it.";
                order.Cause = AiIdleCause.HeldFromGone;
            }
        }
        /// <summary>
        /// Ends a track path. A path ending on rail 0 only marks the phase Finished and leaves the
        /// order alone. Otherwise the train holds at the path's last position, with the position
        /// measured as running up.
        /// </summary>
        private static void FinishPath(int trainId, TrainBase train, AiJourneyData journey, Driven driven, ref JourneyOrder order)
    {
            AiJourneyStepData last = journey.Steps[journey.Steps.Count - 1];
            driven.JourneyPhase = AiJourneyPhase.Finished;
            if (last.RailIndex == 0) return;
            order.StopAt = HeldWhereItEnded(train, AiJourneys.StopAim(last, false), false);
            order.Explains = true;
            order.StandStatus = AiStatus.TrackTrouble;
            string at = "Track " + last.RailIndex.ToString(CultureInfo.InvariantCulture) + " at " + AiReclaim.PositionWords(last.Position);
            order.StandDetail = "Track path complete: holding on " + at + " until a dispatcher instructs it (Return to Track 0, Switch Track or Plan Route).";
            order.RunDetail = "Track path complete: running to hold on " + at + ".";
            order.Cause = AiIdleCause.HeldFromGone;
        }
        /// <summary>
        /// Keeps the game from stopping at stations the journey runs through, and tracks one such
        /// pass at a time.
        /// </summary>
        private static void PassStations(int trainId, TrainBase train, AiOrdersData orders, Driven driven, bool stopped)
{
    // A stop the game took up while the train moves is given up when the journey passes that
    // station. No next-station hold may be set, and the station must not be one already being
    // passed.
    if (!stopped && orders.Hold != AiHoldKind.NextStation && train.StationState == TrainStopState.Pending && train.Station >= 0 && train.Station != driven.JourneyPassingStation && JourneyPasses(train, orders, driven, train.Station))
    {
        Program.FileSystem.AppendToLogFile("multiplayer: AI train " + trainId.ToString() + ": the stop the game took up at " + StationName(train.Station) + " is given up; its journey runs through there.", true);
        GiveUpTheStop(train);
    }
    if (!double.IsNaN(driven.JourneyPassing))
    {
        // A pass ends once the rear is more than 10 m beyond the stored stop position. It also
        // ends when the train leaves rail 0, the journey stops running, or a next-station hold is
        // set.
        if (train.RearCarTrackPosition > driven.JourneyPassing + 10.0 || !OnRail0(train) || !AiJourneys.IsRunning(orders) || orders.Hold == AiHoldKind.NextStation)
        {
            // Without a hold, a stop still pending at the passed station is given up before the
            // pass is cleared, so the game does not brake back for it.
            if (orders.Hold != AiHoldKind.NextStation && train.Station == driven.JourneyPassingStation && train.StationState == TrainStopState.Pending)
            {
                GiveUpTheStop(train);
            }
            StopPassing(train, driven);
            return;
        }
        KeepPassing(trainId, train, driven);
        return;
    }
    // A new pass starts only on rail 0 with a running journey, no next-station hold, no pending
    // skip and no skip already set on the train.
    if (!OnRail0(train) || !AiJourneys.IsRunning(orders) || orders.Hold == AiHoldKind.NextStation || orders.SkipPending)
    {
        return;
    }
    if (train.NextStopSkipped != StopSkipMode.None)
    {
        return;
    }
    int ahead;
    double position = NextStopAhead(train, double.PositiveInfinity, out ahead);
    // NaN means no stop ahead. The station the train last called at is never turned into a pass.
    if (double.IsNaN(position) || ahead == driven.JourneyCalledStation)
    {
        return;
    }
    SpecialStation station = StationBoundsOf(ahead);
    if (station == null || !AiJourneys.PassesStation(orders, station.Lower, station.Upper, driven.JourneySkippedStep))
    {
        return;
    }
    // The game's own stop here is given up only while it is pending and the train is moving. A
    // stop at another station blocks the pass altogether.
    if (train.Station == ahead)
    {
        if (train.StationState != TrainStopState.Pending || stopped)
        {
            return;
        }
        GiveUpTheStop(train);
    }
    else if (train.Station >= 0)
    {
        return;
    }
    // Decelerate skip mode plus the stored position and index mark the pass for KeepPassing and
    // StopPassing.
    train.NextStopSkipped = StopSkipMode.Decelerate;
    driven.JourneyPassing = position;
    driven.JourneyPassingStation = ahead;
    Program.FileSystem.AppendToLogFile("multiplayer: AI train " + trainId.ToString() + " runs through " + StationName(ahead) + " (" + Metres(station.Lower) + "-" + Metres(station.Upper) + "): its journey (" + AiJourneys.Describe(orders.Journey) + ") does not stop there.", true);
    MultiplayerTestMetrics.Emit("ai_journey_station_pass", ("trainId", trainId), ("stationIndex", ahead), ("stopPosition", position), ("leadingEnd", train.FrontCarTrackPosition), ("speedKph", Math.Abs(train.CurrentSpeed) * 3.6));
}
        /// <summary>
        /// Marks the next journey stop to be passed without stopping. It reads the step count and
        /// phase from driven once JourneyDone is 0 or more, and otherwise from the stored orders.
        /// It returns the step index, or -1 when no stop qualifies; the log text says only the last
        /// stop is then left.
        /// </summary>
        private static int SkipJourneyStop(int trainId, AiOrdersData orders, Driven driven)
    {
            int before = driven.JourneyDone >= 0 ? driven.JourneyDone : orders.JourneyStepsDone;
            AiJourneyPhase phase = driven.JourneyDone >= 0 ? driven.JourneyPhase : orders.JourneyPhase;
            int stop = AiJourneys.StopToSkip(orders.Journey, before, phase);
            if (stop < 0)
            {
                Program.FileSystem.AppendToLogFile("multiplayer: AI train " + trainId.ToString() + ": Skip Next Stop has no stop of its journey to skip: only its last, where the journey ends.", true);
                return -1;
            }
            driven.JourneySkippedStep = stop;
            string name = AiJourneys.Name(orders.Journey.Steps[stop]);
            Program.FileSystem.AppendToLogFile("multiplayer: AI train " + trainId.ToString() + " passes " + name + " (journey step " + (stop + 1).ToString() + ") without stopping: a dispatcher's Skip Next Stop.", true);
            MultiplayerTestMetrics.Emit("ai_journey_stop_skipped", ("trainId", trainId), ("step", stop), ("position", orders.Journey.Steps[stop].Position));
            return stop;
        }
        /// <summary>
        /// True when the journey runs through this station's bounds. A negative index, the last
        /// called station or a train off rail 0 is never passed.
        /// </summary>
        private static bool JourneyPasses(TrainBase train, AiOrdersData orders, Driven driven, int station)
    {
            if (station < 0 || station == driven.JourneyCalledStation || !OnRail0(train)) return false;
            if (!AiJourneys.IsRunning(orders)) return false;
            SpecialStation bounds = StationBoundsOf(station);
            return bounds != null && AiJourneys.PassesStation(orders, bounds.Lower, bounds.Upper, driven.JourneySkippedStep);
        }
        /// <summary>
        /// Restores a pass each update: it puts back a skip the train has let go of and gives up a
        /// stop the game took up at the passed station. It does nothing and logs nothing when
        /// neither has happened.
        /// </summary>
        private static void KeepPassing(int trainId, TrainBase train, Driven driven)
    {
            bool kept = train.NextStopSkipped == StopSkipMode.None;
            bool claimed = train.Station == driven.JourneyPassingStation && train.StationState == TrainStopState.Pending;
            if (!kept && !claimed) return;
            if (kept)
                train.NextStopSkipped = StopSkipMode.Decelerate;
            if (claimed)
                GiveUpTheStop(train);
            Program.FileSystem.AppendToLogFile("multiplayer: AI train " + trainId.ToString() + " still runs through " + StationName(driven.JourneyPassingStation) + ":" + (kept ? " its skip was let go of on the way, and is put back;" : string.Empty) + (claimed ? " the stop the game took up there is given up;" : string.Empty) + " its journey does not stop there.", true);
            MultiplayerTestMetrics.Emit("ai_journey_station_pass_kept", ("trainId", trainId), ("stationIndex", driven.JourneyPassingStation), ("skipLost", kept), ("stopTaken", claimed), ("leadingEnd", train.FrontCarTrackPosition));
        }
        /// <summary>
        /// Clears the pass. The train's skip mode is reset only if it is still Decelerate, so any
        /// other mode set elsewhere is kept.
        /// </summary>
        private static void StopPassing(TrainBase train, Driven driven)
    {
            if (double.IsNaN(driven.JourneyPassing)) return;
            if (train.NextStopSkipped == StopSkipMode.Decelerate)
                train.NextStopSkipped = StopSkipMode.None;
            driven.JourneyPassing = double.NaN;
            driven.JourneyPassingStation = -1;
        }
    }
}
