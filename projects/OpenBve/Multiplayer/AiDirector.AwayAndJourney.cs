using System;
using System.Globalization;
using static OpenBve.Game;
using Multiplayer.Data;
using Multiplayer.Diagnostics;
using OpenBveApi.Trains;
using RouteManager2.Stations;
using TrainManager.Trains;

namespace OpenBve.Multiplayer
{
    /// <summary>Drives the trains that belong to other players.</summary>
    internal static partial class AiDirector
    {
        private static void Plan(int trainId, TrainBase train, AiOrdersData orders, Driven driven, bool kept, int defaultSeconds, string reason, long scheduledDepartureUnixMs)
        {
            // The planner works in the clock the train arrives by, and dates reported times to the host's clock.
            double routeSeconds = Program.CurrentRoute.SecondsSinceMidnight;
            int station = train.Station;
            double stockSeconds = train.StationDepartureTime - train.StationArrivalTime;
            AiDwellPlan plan = AiDwell.Plan(train.StationArrivalTime, routeSeconds, MultiplayerClock.NowUnixMs, orders.DwellSeconds, defaultSeconds, scheduledDepartureUnixMs);
            train.StationDepartureTime = plan.DepartureRouteTime;
            train.DepartureSignalClearsAt = Math.Min(train.StationArrivalTime, routeSeconds);
            driven.DwellTrain = train;
            driven.DwellStation = station;
            driven.DwellArrival = train.StationArrivalTime;
            driven.DwellPlan = plan;
            driven.DwellOverrideUsed = orders.DwellSeconds;
            driven.DwellDefaultUsed = defaultSeconds;
            // Beside the trace below: how the stop was arrived at. "Spare" is how long the train was
            // allotted over its timetabled time — arriving exactly on time is not lateness.
            RouteStation arrivedAt = Program.CurrentRoute.Stations[station];
            double spare = arrivedAt.ArrivalTime >= 0.0 ? routeSeconds - (arrivedAt.ArrivalTime - train.TimetableDelta) : double.NaN;
            Program.FileSystem.AppendToLogFile("multiplayer: AI train " + trainId + " at " + StationName(station)
                + " boards for " + AiDwell.InWords(plan.BoardingSeconds) + " (" + AiDwell.InWords(plan.Source) + ")"
                + (plan.ScheduledDepartureUnixMs > 0 ? ", timetabled away at " + ClockTime(plan.ScheduledDepartureUnixMs) : string.Empty) + ", due away at " + ClockTime(plan.DepartureDueUnixMs)
                + (reason == "changed" ? ": the boarding time was changed." : "."), true);
            MultiplayerTestMetrics.Emit("ai_dwell_set", ("trainId", trainId),
                ("kept", kept), ("reason", reason),
                ("stationIndex", station), ("stationName", arrivedAt.Name ?? string.Empty),
                ("arrivalRouteTime", train.StationArrivalTime), ("departureRouteTime", plan.DepartureRouteTime),
                ("dwellSeconds", plan.BoardingSeconds), ("source", plan.Source.ToString()), ("overrideSeconds", orders.DwellSeconds), ("defaultSeconds", defaultSeconds),
                ("arrivedUnixMs", plan.ArrivedUnixMs), ("departureDueUnixMs", plan.DepartureDueUnixMs), ("scheduledDepartureUnixMs", plan.ScheduledDepartureUnixMs),
                ("stockDwellSeconds", reason == "arrived" ? stockSeconds : double.NaN),
                ("routeStopTime", arrivedAt.StopTime),
                ("routeLatenessSeconds", spare), ("speedFactor", (train.AI as Game.SimpleHumanDriverAI)?.SpeedFactor ?? double.NaN));
        }

        /// <summary>Where, against the timetable, a train is due away from the station it is waiting at — the timetable's time, when it has one, else the dwell's.</summary>
        /// <remarks>Only the host judges this: it alone has the timetable.</remarks>
        private static long ScheduledDepartureOf(int trainId, TrainBase train, bool kept, int station)
        {
            if (!kept)
            {
                // Not a kept train: the timetable holds that number against the train held under it.
                return OperatingTimetableScreen.ScheduledDeparture(station);
            }
            return HeldTrains.ScheduledDeparture(trainId, train, station);
        }

        /// <summary>Lets a planned dwell go: whatever the train now stands at is not where the time was given, or the train has left.</summary>
        private static void LetGoOfDwell(Driven driven)
        {
            if (driven == null)
            {
                return;
            }
            if (driven.DwellTrain != null)
            {
                driven.DwellTrain.DepartureSignalClearsAt = double.NaN;
            }
            driven.DwellTrain = null;
            driven.DwellStation = -1;
            driven.DwellArrival = double.NaN;
            driven.DwellPlan = default;
        }

        private static string ClockTime(long unixMs)
        {
            return TimetableClock.Time(unixMs, MultiplayerClock.UtcOffsetMinutes);
        }

        /// <summary>What a train away from a station is to do about the hand-back it is waiting on, if anything.</summary>
        /// <remarks>
        /// <para>`Mode` settles nothing once a hand-back has been placed, so this is where the next stop is looked for: one still ahead means waiting for the player in the cab anyway, and nothing ahead at all means the train is run where it stands.</para>
        /// <para>The stop it is waiting at is read from the order that placed it, while one is there to read: its RETURN-TO orders have always to be keeping a stop it is waiting at in the schedule, and the boarding they are waiting for is the whole of the wait, so the only check a settled wait has any work for is something rearranging that schedule entirely — deleting that stop while it waits there.</para></remarks>
        private static AwayOrder AwayFromStation(int trainId, TrainBase train, AiOrdersData orders, Driven driven, HandBackArea handBack, bool kept, bool forced, bool violationHeld, bool runsReverse, double front, double speed, double elapsed)
        {
            var order = new AwayOrder { Position = double.NaN };
            // The train's own leading end, front or rear carriage by direction (a reversing train is
            // met at its rear). The hand-over point is judged from this rather than by the vehicles'
            // speed over the ground, which never settles while the reverser is preset on the standing
            // train — and on a one-way line does not even change when the cab turns round to drive it.
            double leadingEnd = LeadingEnd(train);
            AwayHandBack away = driven.Away;
            // A hand back that was turned down is remembered where it was turned down, for as long as the order sits
            // there — and that is all it is good for. Set down further along, it is an invitation the game never refused,
            // so it is fired afresh: the trip counter still has to be driven, or the announcement fires once and never again.
            if (!double.IsNaN(driven.RefusedAt) && !ReturnHandOver.RefusedHere(driven.RefusedAt, leadingEnd))
            {
                driven.RefusedAt = double.NaN;
                driven.RefusedWhy = null;
            }
            // A wait that began somewhere else is not this one. Without this a trip counted during one
            // wait raises the announcement early on a wait that begins in a new place.
            if (away != null && (!ReferenceEquals(away.Train, train) || Math.Abs(front - away.Front) > Math.Abs(train.CurrentSpeed) * elapsed + HandBackPlacedBeyond))
            {
                LetGoOfAway(trainId, train, driven, "it was set down somewhere else");
                away = null;
            }
            if (away != null)
            {
                away.Front = front;
            }

            if (!kept || handBack != null)
            {
                // A train that is not kept is the player's own and never held here, and one handed over at a
                // station is held there instead. A held point left behind by a train that once was may still be
                // within reach of this one; the wait has to be let go of explicitly.
                if (away != null)
                {
                    LetGoOfAway(trainId, train, driven, handBack != null ? "it is handed over at " + StationName(handBack.StationIndex) : "it is not a kept train");
                }
                return Logged(trainId, driven, order);
            }
            // The host's hand-back is moot once the player is in the cab; the check is exactly `isAI`.
            if (forced)
            {
                return order;
            }
            // A later order to keep authority with — sent with its hand-over still standing — withdraws the wait, with the trip counted back to nothing rather than left to carry over: a hand-over begun again counts from the place it is begun at.
            if (!orders.ReturnToPlayer)
            {
                if (away != null)
                {
                    // Not waited any longer: peace of mind lapsed, and the train is under control rather than under hand back any more.
                    if (!away.Lapsed && ReturnHandOver.StaysAfterLapse(away.Reason, orders.HandBackLapsedUnixMs, away.SinceUnixMs) && !AnyStationAhead(train, runsReverse, driven))
                    {
                        away.Lapsed = true;
                        Program.FileSystem.AppendToLogFile("multiplayer: AI train " + trainId + "'s hand-over where it stands, at " + Metres(leadingEnd) + ", lapsed: its player did not come in time."
                            + " With no station left it stays secured there, rather than being run on to the end of the track.", true);
                        MultiplayerTestMetrics.Emit("ai_hand_back_away_lapsed", ("trainId", trainId),
                            ("trackPosition", leadingEnd));
                    }
                    if (!away.Lapsed)
                    {
                        LetGoOfAway(trainId, train, driven, "the hand-over was called off");
                        return Logged(trainId, driven, order);
                    }
                    // Past its peace of mind it stays secured where it stands, and stopped: nothing steers a train that has none out of its stop at the end of the line.
                    order.Step = ReturnHandOverStep.SecureHere;
                    order.Reason = away.Reason;
                    order.StopNow = true;
                    order.Secure = true;
                    order.Status = AiStatus.Yielding;
                    order.Detail = ReturnHandOver.LapsedDetail(double.IsNaN(away.SecuredAt) ? leadingEnd : away.SecuredAt);
                    return Logged(trainId, driven, order);
                }
                // No hand-over here to call off: control has been kept all along, and nothing has been written destructively.
                return Logged(trainId, driven, order);
            }

            if (!ReclaimEligible(trainId, train))
            {
                // Too long, or jointed in pieces over a crossing: the game's controls cannot drive that as one train, so
                // the hand-back waits rather than copying a worse position over the player's.
                // It cannot be the hand-over point yet, so whatever counted as one no longer stands.
                if (away != null)
                {
                    LetGoOfAway(trainId, train, driven, "it is not wholly on Track 0, its crossing over");
                }
                order.Status = AiStatus.Pending;
                order.Detail = AiReclaim.PendingMessage(orders.ReclaimPosition);
                return Logged(trainId, driven, order);
            }

            if (away != null && away.Lapsed)
            {
                // The player came in after all: peace of mind is restored, and the train is the player's again where it stands.
                away.Lapsed = false;
                away.SinceUnixMs = MultiplayerClock.NowUnixMs;
                away.AlertSerial = orders.AlertSerial;
                Program.FileSystem.AppendToLogFile("multiplayer: AI train " + trainId + " is offered to its player where it stands again, at " + Metres(leadingEnd) + ".", true);
            }
            // A hand back turned down is remembered: the cab speaks, a station or a reversal proposes the same
            // hand-over later, and it is offered where it stands rather than where the player once turned it down.
            if (away != null && ReturnHandOver.IsRefusal(orders.AlertOpen, orders.AlertSerial, orders.AlertReason, away.AlertSerial))
            {
                driven.RefusedAt = double.IsNaN(away.SecuredAt) ? leadingEnd : away.SecuredAt;
                driven.RefusedWhy = ReturnHandOver.RefusalReason(orders.AlertReason);
                MultiplayerTestMetrics.Emit("ai_hand_back_away_refused", ("trainId", trainId), ("trackPosition", driven.RefusedAt), ("why", driven.RefusedWhy));
                LetGoOfAway(trainId, train, driven, "its player's game turned it down there (" + driven.RefusedWhy + ")");
                away = null;
            }
            // A wait begun with the train scheduled to continue still holds while that stands — a TRANSIT order
            // that the game reported refusing releases it into its run — and only a schedule that no longer
            // allows a continuation at all (its stop just deleted) re-evaluates the same halting hand-over as
            // though the orders had just come. The wait was accepted then, with every check here: re-running
            // them on every batch would withdraw it again the moment the train rolled past the point by another
            // metre, because a hand-over point is exact only for a train that has stopped dead — and close
            // enough for none. The continuation is read from the order the wait was taken on, while one still
            // names it: the planner's tail finds the same place for as long as the schedule is whole, so the
            // batch that deletes the stop is the first one that tells the two apart. Released of its wait, and
            // the train walks on where the host put it.
            if (away == null && !violationHeld && !train.Derailed && orders.AwaitingHandBack && orders.HandBackAtPosition
                && !orders.ForceControl && Math.Abs(leadingEnd - orders.HandBackPosition) <= 5.0
                && !ReturnHandOver.RefusedHere(driven.RefusedAt, leadingEnd))
            {
                away = BeginAway(trainId, train, orders, driven, front, leadingEnd, speed,
                    AnyStationAhead(train, runsReverse, driven) ? ReturnHandOverReason.Halted : ReturnHandOverReason.NoStationLeft,
                    "where the orders say it waits");
            }
            if (away != null)
            {
                return Logged(trainId, driven, Secured(trainId, train, orders, driven, away, leadingEnd, speed));
            }

            // The host's hand-back reaches a train the game has already set down — away from a station, where the game's
            // own fallback has no driver to hand it over to.
            bool atSwitch = AcrossASwitch(train);
            bool refusedHere = ReturnHandOver.RefusedHere(driven.RefusedAt, leadingEnd);
            ReturnHandOverReason reason = ReturnHandOverReason.None;
            ReturnHandOverStep step = ReturnHandOver.Decide(AnyStationAhead(train, runsReverse, driven), speed, driven.StandingFor, atSwitch, refusedHere, out reason);
            // A train standing in a held violation — running in reverse against its orders, or a headlong start the
            // solver objected to — waits for that violation to clear rather than handing over: the host parks it stopped
            // behind its own barrier, and the brake speaks of lawlessness, not of a hand-over. A train with no station
            // left ahead is stopped where it is; any other waits.
            if (step == ReturnHandOverStep.Away && (violationHeld || train.Derailed))
            {
                step = reason == ReturnHandOverReason.NoStationLeft ? ReturnHandOverStep.StopHere : ReturnHandOverStep.StandHere;
                if (step == ReturnHandOverStep.StandHere)
                {
                    reason = ReturnHandOverReason.None;
                }
            }
            order.Step = step;
            order.Reason = reason;
            string name = PlayerName(orders);
            switch (step)
            {
                case ReturnHandOverStep.StopHere:
                    order.StopNow = true;
                    order.Status = AiStatus.Pending;
                    order.Detail = ReturnHandOver.StoppingDetail(name);
                    break;
                case ReturnHandOverStep.DrawForward:
                    order.Status = AiStatus.Pending;
                    order.Detail = ReturnHandOver.DrawForwardDetail(name);
                    break;
                case ReturnHandOverStep.SecureHere:
                    order.StopNow = true;
                    order.Secure = ReturnHandOver.Standing(speed);
                    order.Status = AiStatus.Yielding;
                    order.Detail = ReturnHandOver.StandDetail(driven.RefusedWhy ?? "the player's game turned it down");
                    break;
                case ReturnHandOverStep.Away:
                    away = BeginAway(trainId, train, orders, driven, front, leadingEnd, speed, reason,
                        reason == ReturnHandOverReason.Halted ? "halted there for " + driven.StandingFor.ToString("0", CultureInfo.InvariantCulture) + " s" : "with no station left ahead of it");
                    return Logged(trainId, driven, Secured(trainId, train, orders, driven, away, leadingEnd, speed));
                default:
                    if (ReturnHandOver.Standing(speed) && driven.StandingFor >= 5.0)
                    {
                        order.Fallback = refusedHere ? ReturnHandOver.RefusedFallback(driven.RefusedWhy ?? "the player's game turned it down", name)
                            : atSwitch ? ReturnHandOver.AcrossSwitchFallback(name)
                            : (string)null;
                    }
                    else if (refusedHere && driven.RefusedWhy != null)
                    {
                        order.Fallback = ReturnHandOver.RefusedFallback(driven.RefusedWhy, name);
                    }
                    break;
            }
            return Logged(trainId, driven, order);
        }

        /// <summary>Begins waiting for a player who has not come in yet, away from any station.</summary>
        /// <remarks>A train held on its brakes does not creep away before its player claims it.</remarks>
        private static AwayHandBack BeginAway(int trainId, TrainBase train, AiOrdersData orders, Driven driven, double front, double leading, double speed, ReturnHandOverReason reason, string how)
        {
            var away = new AwayHandBack
            {
                Reason = reason,
                Train = train,
                Front = front,
                AlertSerial = orders.AlertSerial,
                SinceUnixMs = MultiplayerClock.NowUnixMs,
            };
            driven.Away = away;
            driven.HandBackBrake = false;
            Program.FileSystem.AppendToLogFile("multiplayer: AI train " + trainId + " is to be handed back to its player where it stands, away from a station ("
                + (reason == ReturnHandOverReason.NoStationLeft ? "no station left" : "halted") + ", " + how + "), at " + Metres(leading) + " on rail " + train.Cars[0].FrontAxle.Follower.TrackIndex
                + ", " + Kph(speed * 3.6) + ".", true);
            MultiplayerTestMetrics.Emit("ai_hand_back_away_set", ("trainId", trainId),
                ("reason", reason.ToString()), ("how", how),
                ("trackPosition", leading), ("front", front),
                ("speed", speed), ("railIndex", train.Cars[0].FrontAxle.Follower.TrackIndex));
            return away;
        }

        /// <summary>While the player has not come in, the train the game just turned round is placed where it stands and held there.</summary>
        /// <remarks>
        /// <para>A wait begins once the hand-over is judged — when it is not moved forward first, and for however it came about: where the orders say it stops, or halted with nothing left ahead.</para>
        /// <para>One without the other is the train put down in a place nobody chose, still starting off on a straight until the run it was left on is ringing in the cab, and announced there without anyone asking.</para></remarks>
        private static AwayOrder Secured(int trainId, TrainBase train, AiOrdersData orders, Driven driven, AwayHandBack away, double leading, double speed)
        {
            var order = new AwayOrder { Step = ReturnHandOverStep.Away, Reason = away.Reason, StopNow = true, Secure = true, Position = double.NaN, Status = AiStatus.Pending };
            string name = PlayerName(orders);
            bool atRest = train.Handles.EmergencyBrake.Driver && train.Handles.Reverser.Driver == 0 && ReturnHandOver.Standing(speed);
            if (!atRest)
            {
                order.Detail = double.IsNaN(away.SecuredAt) ? ReturnHandOver.SecuringDetail(away.Reason, name) : ReturnHandOver.MovedDetail(away.Reason, name);
                return order;
            }
            if (double.IsNaN(away.SecuredAt))
            {
                away.SecuredAt = leading;
                Program.FileSystem.AppendToLogFile("multiplayer: AI train " + trainId + " is secured for its player where it stands, at " + Metres(leading) + ": offered to them there.", true);
                MultiplayerTestMetrics.Emit("ai_hand_back_away_secured", ("trainId", trainId),
                    ("reason", away.Reason.ToString()), ("trackPosition", leading));
            }
            else if (Math.Abs(leading - away.SecuredAt) > HandBackMovedBeyond)
            {
                Program.FileSystem.AppendToLogFile("multiplayer: AI train " + trainId + " moved after it was secured where it stood, from " + Metres(away.SecuredAt) + " to " + Metres(leading) + "; it is secured again, and offered to its player there.", true);
                MultiplayerTestMetrics.Emit("ai_hand_back_away_resecured", ("trainId", trainId), ("from", away.SecuredAt), ("trackPosition", leading));
                away.SecuredAt = leading;
            }
            order.Ready = true;
            order.Position = leading;
            order.Detail = ReturnHandOver.SecuredDetail(away.Reason, leading, name);
            return order;
        }

        /// <summary>Stops holding a train at a place where its player has not come in, leaving its brakes to the train.</summary>
        /// <remarks>But only one it put there — a train held at a stop for its own order is sent away by that order, not let go of where it stands.</remarks>
        private static void LetGoOfAway(int trainId, TrainBase train, Driven driven, string why)
        {
            // Only a held hand-over the host made — one that was willing to let go of the train.
            if (driven.Away == null)
            {
                return;
            }
            driven.Away = null;
            driven.HandBackBrake = train.Handles.EmergencyBrake.Driver;
            Program.FileSystem.AppendToLogFile("multiplayer: AI train " + trainId + " is no longer secured for its player where it stood (" + Metres(LeadingEnd(train)) + "): " + why + ".", true);
            MultiplayerTestMetrics.Emit("ai_hand_back_away_let_go", ("trainId", trainId), ("why", why), ("trackPosition", LeadingEnd(train)));
        }

        private static AwayOrder Logged(int trainId, Driven driven, AwayOrder order)
        {
            if (order.Step == driven.AwayStepWas)
            {
                return order;
            }
            driven.AwayStepWas = order.Step;
            Program.FileSystem.AppendToLogFile("multiplayer: AI train " + trainId + "'s hand-over away from a station: " + order.Step + (order.Reason != ReturnHandOverReason.None ? " (" + order.Reason + ")" : string.Empty) + ".", true);
            MultiplayerTestMetrics.Emit("ai_hand_back_away_step", ("trainId", trainId),
                ("step", order.Step.ToString()), ("reason", order.Reason.ToString()));
            return order;
        }

        /// <summary>Whether any station is still ahead on this train's way — past where it stands, in the direction it is heading.</summary>
        private static bool AnyStationAhead(TrainBase train, bool runsReverse, Driven driven)
        {
            RouteStation[] stations = Program.CurrentRoute.Stations;
            double[] stops = new double[stations.Length];
            for (int s = 0; s < stations.Length; s++)
            {
                int stop = stations[s].StopsHere(train) ? stations[s].GetStopIndex(train) : -1;
                stops[s] = stop >= 0 ? stations[s].Stops[stop].TrackPosition : double.NaN;
            }
            // The station it is skipping past is passed on, while the train is set to skip its next stop.
            double skipping = train.NextStopSkipped != StopSkipMode.None ? driven.SkippingPast : double.NaN;
            // The last stop the train served, taken from where the schedule was last seen unbroken. `-2`, until a
            // batch finds the schedule whole, means the train's own word: nothing has been served if `LastStation` is still there.
            int lastStop = MultiplayerTestDiagnostics.AiLastStop;
            if (lastStop == -2)
            {
                lastStop = Math.Max(train.LastStation, 0);
            }
            return ReturnHandOver.AnyStopAhead(stops, train.FrontCarTrackPosition, runsReverse, skipping, lastStop);
        }
        /// <summary>The rail a train leads on: its front on the rail it runs up and its rear on the one it runs down.</summary>
        /// <remarks>Read straight from the cars rather than from the train's own bookkeeping.</remarks>
        private static int LeadRail(TrainBase train, bool down)
        {
            if (train?.Cars == null || train.Cars.Length == 0)
            {
                return 0;
            }
            return down ? train.Cars[train.Cars.Length - 1].RearAxle.Follower.TrackIndex
                : train.Cars[0].FrontAxle.Follower.TrackIndex;
        }
        /// <summary>A train stands for its TFO when its orders hold it at a stop or keep it secured.</summary>
        private static bool HeldAtStop(AiOrdersData orders)
        {
            return orders.Enabled && (orders.Hold == AiHoldKind.NextStation || orders.Authority == AiAuthority.Secure);
        }

        private static bool IsJourneyId(int id)
        {
            return id <= JourneyIdBase;
        }

        /// <summary>Says which way the train is running, when its journey has turned it round.</summary>
        /// <remarks>
        /// <para>Every train built is one that runs up its line, and only the direction chosen for its cab at that handover ever made it otherwise: the controller's running direction is fixed at construction and nothing in the game sets it afterwards, so the train held in here has to be told — the logs then show it stood and moved the running way as well as the driving way.</para>
        /// <para>The train's own cabs are asked to match, where it has one to face in that direction: the one at that end when the train still carries it, and an unseated one the game builds when it does not, since a train's seated cab never moves to the other end and nothing else would ring that way.</para>
        /// <para>
        /// A route's own cab is what it is not given: its controls read the train's driving direction, which only the train being placed — where the game resets it to the way it runs — may set,
        /// and its occupant being at the far end where that is so is the route's own.
        /// </para>
        /// </remarks>
        private static void RunningDirection(int trainId, TrainBase train, AiOrdersData orders)
        {
            bool wantsDown = orders.Journey != null && orders.Journey.RunsDown;
            if (train.MultiplayerRunsDown == wantsDown)
            {
                return;
            }
            train.MultiplayerRunsDown = wantsDown;
            Program.FileSystem.AppendToLogFile("multiplayer: AI train " + trainId + " runs " + (wantsDown ? "down" : "up") + " the line"
                + (orders.Journey == null ? "." : ", as its TFO's journey says (" + AiJourneys.Describe(orders.Journey) + ").") , true);
            CabSwitching.FollowRunningDirection(trainId, train, wantsDown);
            MultiplayerTestMetrics.Emit("ai_journey_direction", ("trainId", trainId),
                ("runsDown", wantsDown), ("leadingEnd", train.FrontCarTrackPosition));
        }

        /// <summary>Acts on a train's timetable journey, where it has one.</summary>
        /// <remarks>
        /// <para>The journey is driven in the game's own terms — the stops the train makes, the speed it runs at between them, the horns along the way — the same way a timetabled train is, rather than as an open-loop replay: the train is held at each journey stop until the host says the platform is done with and lets go, and the stop is driven through the game's own station handling so it waits out the dwell and shows the platform the same way a scheduled stop does. A stretch that is not to be stopped at is run at its speed, and shed early enough in hand to reach the speed it is to leave that point at; what is left of the stop, and what is left of the speed, is handed up with the status so the deceleration is shown ahead of the leg being run and the TFO that settles it walks it forward in step with the train.</para>
        /// <para>Each part of the run is met through the same machinery the timetable uses — a road speed limit for the running (read by the train's own speed controller), a forward-offset stop for the calling, the game's own horn commands for the music — rather than, like a journey step, by the train simply being told the speed and the notch to be on. The step by step run stays, to act on the instant a step arrives — a call off a locked station lets go at once, without waiting for the simulation to sample the speed limit — and to carry a train that has not yet drawn alongside a journey stop.</para></remarks>
        private static JourneyOrder Journey(int trainId, TrainBase train, AiOrdersData orders, Driven driven, AiStatusData status, DispatcherDirection direction, bool stopped, bool atStation, double elapsed)
        {
            var order = new JourneyOrder { StopAt = double.NaN };
            direction.KeepDoors = false;
            driven.JourneyHornsDue.Clear();
            AiJourneyData journey = AiPaths.Active(orders);
            bool standard = AiPaths.IsStandard(orders);
            if (!AiJourneys.HasSteps(journey))
            {
                ForgetJourney(driven);
                StopPassing(train, driven);
                return order;
            }
            order.Active = true;

            int steps = journey.Steps.Count;
            string plan = AiJourneys.Key(journey);
            if (driven.JourneyKey != plan)
            {
                ForgetJourney(driven);
                driven.JourneyKey = plan;
                // The station this train calls at on the way to taking its journey up: its kept stop is let
                // answer the stop — it draws in, and makes it, as any calling train's is — rather than be walked
                // through and skipped. One it has not reached yet is not: its run is shed ahead of it, as it
                // always has been. The check is made as the journey is given, because the train may already be
                // rolling into it by then.
                driven.JourneyCalledStation = AiJourneys.CalledWhenGiven(train.Station, train.StationState == TrainStopState.Boarding || train.StationState == TrainStopState.Completed,
                    OnRail0(train), train.CurrentSpeed, driven.LastSent != null);
                if (driven.JourneyCalledStation >= 0)
                {
                    Program.FileSystem.AppendToLogFile("multiplayer: AI train " + trainId + " is given its journey (" + AiJourneys.Describe(journey) + ") at " + StationName(driven.JourneyCalledStation)
                        + ", which it is calling at: the station counts as called, its stop " + (train.StationState == TrainStopState.Pending ? "made" : "kept") + " rather than run through.", true);
                    MultiplayerTestMetrics.Emit("ai_journey_called_station", ("trainId", trainId),
                        ("stationIndex", driven.JourneyCalledStation), ("stationState", train.StationState.ToString()),
                        ("speedKph", Math.Abs(train.CurrentSpeed) * 3.6), ("leadingEnd", train.FrontCarTrackPosition));
                }
            }

            // Taken up the first time the orders supply them: the steps already done, the phase and the time of
            // arrival come from the orders. Afterwards a step the orders have moved past is given up.
            if (driven.JourneyDone < 0)
            {
                driven.JourneyDone = Math.Min(steps, Math.Max(0, orders.JourneyStepsDone));
                driven.JourneyPhase = orders.JourneyPhase != AiJourneyPhase.None ? orders.JourneyPhase : AiJourneyPhase.Arrived;
                driven.JourneyArrivedUnixMs = orders.JourneyArrivedUnixMs;
                AiJourneyStepData next = driven.JourneyDone < steps ? journey.Steps[driven.JourneyDone] : null;
                // The doors count as opened once the train is departing, or when its dwell at the stop, measured
                // from when the host had it arrive, is already over.
                bool dwellOver = next != null
                    && driven.JourneyPhase == AiJourneyPhase.Dwelling
                    && driven.JourneyArrivedUnixMs > 0
                    && MultiplayerClock.NowUnixMs >= driven.JourneyArrivedUnixMs + (long)Math.Round(next.DwellSeconds * 1000.0);
                driven.JourneyDoorsOpened = orders.JourneyPhase >= AiJourneyPhase.Departing || dwellOver;
                Program.FileSystem.AppendToLogFile("multiplayer: AI train " + trainId + " takes up its journey (" + AiJourneys.Describe(journey) + ") at " + AiJourneys.Progress(orders) + ", " + driven.JourneyPhase + ".", true);
                MultiplayerTestMetrics.Emit("ai_journey_taken_up", ("trainId", trainId),
                    ("stepsDone", driven.JourneyDone), ("phase", driven.JourneyPhase.ToString()),
                    ("arrivedUnixMs", driven.JourneyArrivedUnixMs), ("dwellOver", dwellOver),
                    ("leadingEnd", train.FrontCarTrackPosition));
            }
            else if (orders.JourneyStepsDone > driven.JourneyDone)
            {
                // A step the orders have settled since is no longer to be made, and the train is walked past it on
                // to the step now given.
                Program.FileSystem.AppendToLogFile("multiplayer: AI train " + trainId + " gives up step " + (driven.JourneyDone + 1) + " of its journey: the orders have it on " + AiJourneys.Progress(orders) + ".", true);
                MultiplayerTestMetrics.Emit("ai_journey_skipped", ("trainId", trainId),
                    ("from", driven.JourneyDone), ("to", orders.JourneyStepsDone));
                driven.JourneyDone = Math.Min(steps, orders.JourneyStepsDone);
                StartStep(driven);
            }
            // The stretches it is running under a limit: each holds its speed, put down for the train's own speed controller.
            foreach (AiJourneys.SpeedStretch stretch in AiJourneys.SpeedStretches(journey, driven.JourneyDone))
            {
                direction.SpeedWindows.Add(new DispatcherDirection.SpeedWindow { Id = JourneyIdBase - stretch.Step, Limit = stretch.Kph / 3.6, From = stretch.From, To = stretch.To, BrakeAhead = true });
            }
            // The horns it is to sound, from the step before the current one on: each is keyed by its step so it
            // is not entered twice, and one already sounded is left out.
            for (int i = Math.Max(0, driven.JourneyDone - 1); i < steps; i++)
            {
                AiJourneyStepData step = journey.Steps[i];
                if (step == null || !step.Horn)
                {
                    continue;
                }
                var due = new AiHornEventData
                {
                    Id = JourneyIdBase - i,
                    Position = step.Position,
                    Horn = AiHornType.AutomaticChimeWarning,
                    DurationSeconds = JourneyHornSeconds,
                    Pattern = string.Empty,
                    Direction = journey.RunsDown ? AiHornDirection.Down : AiHornDirection.Up,
                    Enabled = true,
                };
                if (!driven.JourneyHornsSounded.Contains(due.Id) && Usable(due))
                {
                    driven.JourneyHornsDue.Add(due);
                }
            }
            for (int i = driven.JourneyDone; i < steps && !order.StopAhead; i++)
            {
                order.StopAhead = journey.Steps[i] != null && journey.Steps[i].Kind == AiJourneyStepKind.Stop && i != driven.JourneySkippedStep;
            }

            if (driven.JourneyDone >= steps)
            {
                if (standard)
                {
                    FinishPath(trainId, train, journey, driven, ref order);
                }
                else
                {
                    Finish(trainId, train, orders, journey, driven, ref order);
                }
            }
            else
            {
                Step(trainId, train, orders, journey, driven, direction, stopped, atStation, elapsed, ref order, standard);
            }
            if (standard)
            {
                // The stop walk stands down, and the platform the entry touches is taken up now, while the train stands in it.
                StopPassing(train, driven);
                TakeUpJoinedStation(trainId, train);
            }
            else
            {
                PassStations(trainId, train, orders, driven, stopped);
            }
            status.JourneyStepsDone = driven.JourneyDone;
            status.JourneyPhase = driven.JourneyDone >= steps ? AiJourneyPhase.Completed : driven.JourneyPhase;
            status.JourneyArrivedUnixMs = driven.JourneyArrivedUnixMs;
            status.JourneyKey = plan;
            return order;
        }
    }
}
