/*
 * Carries out a dispatcher's reset of an AI train and then watches whether the reset took. Recover
 * acts only when the orders carry a recovery serial newer than the one the Driven state has
 * consumed. It clears that state, may settle a pending station stop through CompleteTheStop, and
 * for ForceRecovery resets the levers through PutTheHandlesBack, then logs and emits a metric. On
 * each call JudgeRecovery builds AiRecoveryFacts from Facts, HoldReason, RedBlockOccupied and
 * NoPathReason, passes them to AiRecovery.Judge, and copies the result into the status. The same
 * code also keeps the dispatchers' default boarding time and plans the boarding at the platform
 * the train stands in.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using static OpenBve.Game;
using Multiplayer;
using Multiplayer.Data;
using Multiplayer.Diagnostics;
using OpenBveApi;
using OpenBveApi.Colors;
using OpenBveApi.Routes;
using OpenBveApi.Trains;
using RouteManager2;
using RouteManager2.SignalManager;
using RouteManager2.Stations;
using RouteManager2.Tracks;
using TrainManager.Handles;
using TrainManager.Trains;

namespace OpenBve.Multiplayer
{
    /// <summary>The dispatcher steering the AI trains that need no human driver.</summary>
    internal static partial class AiDirector
    {
        /// <summary>Carries out a dispatcher's reset of one AI train.</summary>
        /// <remarks>When the reset releases the brake, the driver's controls are put back: the
        /// power pulled off, the brake set safe, the emergency brake let go when nothing still
        /// holds it, the reverser put forward, and, standing, the gearbox shifted down.
        /// A reset never drives the train: the power stays pulled off afterwards.</remarks>
        [SuppressMessage("Style", "IDE0060", Justification = "Part of the standard train update callback.")]
        private static void Recover(int trainId, TrainBase train, AiOrdersData orders, Driven driven, AiStatusData status, DispatcherDirection direction, bool kept, double front, bool runsReverse, bool stopped, bool violationHeld)
        {
            // Runs once for each Driven state. It adopts the serial the orders already report as
            // consumed, so a reset the orders mark as done is not applied a second time.
            if (!driven.RecoveryTaken)
            {
                driven.RecoveryTaken = true;
                driven.RecoveryDone = orders.RecoveryConsumedSerial;
                // The serial must be above zero, meaning a reset was issued, and already consumed.
                // If AiRecovery.Watched still accepts its outcome, that reset's record is copied
                // in with both clocks at zero, and JudgeRecovery goes on judging it.
                if (orders.RecoverySerial > 0 && orders.RecoveryConsumedSerial >= orders.RecoverySerial && AiRecovery.Watched(orders.RecoveryOutcome))
                {
                    driven.RecoveryMode = orders.RecoveryMode;
                    driven.RecoveryBy = orders.RecoveryBy;
                    driven.RecoveryOutcome = orders.RecoveryOutcome;
                    driven.RecoveryBlock = orders.RecoveryBlock;
                    driven.RecoveryDetail = orders.RecoveryDetail ?? string.Empty;
                    driven.RecoverySeconds = 0.0;
                    driven.RecoveryWatchSeconds = 0.0;
                }
            }

            // The consumed serial only moves forward. With RecoveryDone at 3, a report of 5 gives
            // 5, and a report of 2 leaves it at 3.
            if (orders.RecoveryConsumedSerial > driven.RecoveryDone)
            {
                driven.RecoveryDone = orders.RecoveryConsumedSerial;
            }

            // Nothing is due when the newest serial is at or below the consumed one, for example
            // serial 5 with 5 done. While kept and ForceControl are both set, RecoveryDone is not
            // advanced, so the reset stays pending and is applied on a later call.
            if (orders.RecoverySerial <= driven.RecoveryDone || (kept && orders.ForceControl))
            {
                return;
            }

            // The serial is marked consumed before any work, so each reset runs at most once. The
            // outcome starts as Judging and both clocks restart at zero for JudgeRecovery.
            var mode = orders.RecoveryMode;
            driven.RecoveryDone = orders.RecoverySerial;
            driven.RecoveryMode = mode;
            driven.RecoveryBy = orders.RecoveryBy;
            driven.RecoveryOutcome = AiRecoveryOutcome.Judging;
            driven.RecoveryBlock = AiRecoveryBlock.None;
            driven.RecoveryDetail = string.Empty;
            driven.RecoverySeconds = 0.0;
            driven.RecoveryWatchSeconds = 0.0;

            // The station and its stop state are read before anything changes, so the metric can
            // set them beside the state after the reset.
            var stationBefore = train.Station >= 0 ? train.Station.ToString() + " " + train.StationState.ToString() : "none";

            // Only a SimpleHumanDriverAI is reinitialised. With any other AI the cast gives null
            // and the call is skipped.
            var simple = train.AI as SimpleHumanDriverAI;
            simple?.Reinitialise();

            // Trouble timers, the trouble list, the planned signal stop and the jump and door
            // flags are cleared, so nothing from before the reset carries on.
            driven.UnexplainedStopFor = 0.0;
            driven.EmergencyFor = 0.0;
            driven.Troubles.Clear();
            driven.NextSignalStop = double.NaN;
            driven.JumpRefused = null;
            driven.PlacedByJump = false;
            driven.ShuttingDoors = false;
            driven.LastSent = null; /* the next tick is read fresh, and a changed order is applied */

            // stop stays null unless CompleteTheStop reports what it did. Only a non-null report
            // is added to the log line.
            string stop = null;
            var forgottenOvershoot = false;
            if (AiRecovery.CompletesTheStop(mode))
            {
                driven.PendingAlert = null;
                stop = CompleteTheStop(train, orders, driven, front, runsReverse, stopped);
                // A recorded overshoot is dropped only when no request is outstanding. Both the
                // Driven record and the overshoot fields of the status are cleared. With a request
                // open, the overshoot stays for that request to settle.
                if (driven.Overshoot >= 0 && !orders.HasRequest)
                {
                    driven.Overshoot = -1;
                    driven.OvershootStop = double.NaN;
                    status.OvershootStationIndex = -1;
                    status.OvershootStopPosition = double.NaN;
                    status.OvershootMetres = 0.0;
                    status.OvershootSeconds = 0.0;
                    status.CarsAtPlatform = 0;
                    forgottenOvershoot = true;
                }
            }

            var releasedBrake = false;
            // Only ForceRecovery touches the levers. Any other mode leaves the controls as they
            // stand.
            if (mode == AiRecoveryMode.ForceRecovery)
            {
                releasedBrake = PutTheHandlesBack(train, driven, direction, violationHeld);
            }

            // A null or empty RecoveryBy is logged and shown as "a dispatcher".
            var who = string.IsNullOrEmpty(orders.RecoveryBy) ? "a dispatcher" : orders.RecoveryBy;
            Program.FileSystem.AppendToLogFile("multiplayer: AI train " + trainId.ToString() + " is reset by " + who + ": " + AiRecovery.InWords(mode) + " (recovery " + orders.RecoverySerial.ToString() + ") at " + Metres(front) + ", " + Kph(Math.Abs(train.CurrentSpeed) * 3.6) + (stop != null ? "; " + stop : string.Empty) + (forgottenOvershoot ? "; the unanswered overshoot is let go" : string.Empty) + (releasedBrake ? "; emergency brake released" : string.Empty) + ".", true);
            // The metric gives speed in m/s, while the log gives km/h (m/s times 3.6). A section
            // limit of 1,000,000 m/s or more is reported as -1.
            MultiplayerTestMetrics.Emit("ai_recovery_applied", ("trainId", trainId), ("serial", orders.RecoverySerial), ("mode", mode.ToString()), ("by", orders.RecoveryBy ?? string.Empty), ("trackPosition", front), ("speed", Math.Abs(train.CurrentSpeed)), ("stationBefore", stationBefore), ("stationAfter", train.Station >= 0 ? train.Station.ToString() + " " + train.StationState.ToString() : "none"), ("stop", stop ?? string.Empty), ("overshootDropped", forgottenOvershoot), ("emergencyBrake", train.Handles.EmergencyBrake.Driver), ("emergencyBrakeReleased", releasedBrake), ("reverser", train.Handles.Reverser.Driver.ToString()), ("violationHeld", violationHeld), ("signalHold", train.MultiplayerSignalHold), ("sectionLimitKph", train.CurrentSectionLimit >= 1000000.0 ? -1.0 : train.CurrentSectionLimit * 3.6));

            // The orange on-screen notice appears only when kept is false.
            if (!kept)
            {
                MultiplayerMessages.ShowBriefly(who + " has reset the AI driving your train: " + AiRecovery.InWords(mode) + ".", MessageColor.Orange);
            }
        }

        /// <summary>Completes a dispatcher's platform stop where it stands, if it can be told for the stop it is.</summary>
        /// <remarks>Only once everything on the air is simple enough: no hand-back, no hand-over
        /// away, not the final stop of a run to be completed, and a platform genuinely under it.</remarks>
        [SuppressMessage("Style", "IDE0060", Justification = "Part of the recovery's shared signature.")]
        private static string CompleteTheStop(TrainBase train, AiOrdersData orders, Driven driven, double front, bool runsReverse, bool stopped)
        {
            // Returns null, leaving the stop untouched, unless the train is stopped at a station
            // index within the route's array. Each later guard also returns null.
            var number = train.Station;
            var stations = Program.CurrentRoute.Stations;
            if (!stopped || number < 0 || number >= stations.Length)
            {
                return null;
            }

            // A pending hand-back, ordered or already under way, and a hand-over away both keep
            // the stop as it is.
            if (orders.ReturnToPlayer || driven.HandBack != null)
            {
                return null;
            }

            if (driven.Away != null)
            {
                return null;
            }

            // With CompleteRun set, the final stop of the run is never completed here.
            if (orders.CompleteRun && IsFinalStop(train, number))
            {
                return null;
            }

            // A train already boarding is simply marked Completed.
            if (train.StationState == TrainStopState.Boarding)
            {
                Complete(train);
                return "the station stop at " + StationName(number) + " is treated as completed";
            }

            if (train.StationState != TrainStopState.Pending || !stations[number].StopsHere(train))
            {
                /* Not at a platform, or a platform it never stops at: nothing for the driver to do. */
                return null;
            }

            // The stop index is checked against the station's Stops array before the stop is read.
            var stop = stations[number].GetStopIndex(train);
            if (stop < 0 || stop >= stations[number].Stops.Length)
            {
                return null;
            }

            var read = stations[number].Stops[stop];
            // An overrun with a request outstanding is left for that request to settle. Without
            // one, the stop is given up.
            if (AiOvershoot.IsOvershoot(read.TrackPosition, read.ForwardTolerance, read.BackwardTolerance, front, runsReverse))
            {
                if (orders.HasRequest)
                {
                    return null;
                }

                GiveUpTheStop(train);
                return "the stop at " + StationName(number) + ", overrun and never answered, is given up";
            }

            // Any distance below the backward tolerance passes, including a negative one. With a
            // tolerance of 5 m, a reading of 3 m completes the stop, and 8 m falls through to
            // null.
            if (AiSignalStand.Ahead(read.TrackPosition, front, runsReverse) < read.BackwardTolerance)
            {
                /* Within its own tolerance of the platform is standing at it, whatever the state
                 * still says. */
                Complete(train);
                return "the station stop at " + StationName(number) + ", its doors never opened, is treated as completed";
            }

            // Too far short of the stop mark: it stays Pending for the driver to finish.
            return null;
        }

        /// <summary>Ends a station stop as made, and forgets the close attempt of its doors.</summary>
        private static void Complete(TrainBase train)
        {
            // The stop state and the door-closure flag are set together, so the flag does not
            // outlive the completed stop.
            train.StationState = TrainStopState.Completed;
            train.Specs.DoorClosureAttempted = false;
        }

        /// <summary>Shuts the driving levers as a human hand would: power off, brake safe,
        /// emergency brake released where that is possible.</summary>
        /// <remarks>Where it cannot be released (a trouble section or a standing order still
        /// in force) the emergency brake stays applied.</remarks>
        /// <returns>Whether the emergency brake was released.</returns>
        [SuppressMessage("Style", "IDE0060", Justification = "Part of the recovery's shared signature.")]
        private static bool PutTheHandlesBack(TrainBase train, Driven driven, DispatcherDirection direction, bool violationHeld)
        {
            // Power goes to notch 0 and the hold brake is released first, so nothing pulls against
            // the brake set below.
            train.Handles.Power.ApplyState(0, false, false);
            train.Handles.HoldBrake.ApplyState(false);

            // An air brake goes to its Service state. Any other brake is raised to at least half
            // its maximum notch, rounded up. A maximum of 8 gives 4, a maximum of 7 gives
            // ceil(3.5) = 4, and a driver's notch already above that is kept.
            if (train.Handles.Brake is AirBrakeHandle)
            {
                /* The air brake is put to service. */
                train.Handles.Brake.ApplyState(AirBrakeHandleState.Service);
            }
            else
            {
                var safe = (int)Math.Ceiling(0.5 * train.Handles.Brake.MaximumNotch);
                if (train.Handles.Brake.Driver < safe)
                {
                    train.Handles.Brake.ApplyState(safe, false, false);
                }
            }

            // trouble means standing in a section with a zero limit that the direction does not
            // authorise. stillOwed gathers every standing order that must keep the emergency brake
            // on.
            var trouble = train.CurrentSectionLimit == 0.0 && !direction.Authorises(train.CurrentSectionIndex);
            var stillOwed = violationHeld || train.MultiplayerSignalHold || driven.HandBack != null || direction.ForceSecured;
            // A hand-over away also keeps the brake and reverser as they are.
            if (driven.Away != null)
            {
                stillOwed = true;
            }

            var released = false;
            // Release needs the emergency brake applied and no trouble, nothing owed, no
            // derailment and no immobilisation. HandBackBrake is cleared along with the release.
            if (train.Handles.EmergencyBrake.Driver && !trouble && !stillOwed && !train.Derailed && !train.MultiplayerImmobilized)
            {
                train.Handles.EmergencyBrake.Release();
                driven.HandBackBrake = false;
                released = true;
            }

            // The reverser depends only on stillOwed. It is still put forward when trouble keeps
            // the emergency brake applied.
            if (!stillOwed && train.Handles.Reverser.Driver != ReverserPosition.Forwards)
            {
                train.Handles.Reverser.ApplyState(ReverserPosition.Forwards);
            }

            // The door-close mode is restored and door ownership is dropped, so the AI takes the
            // doors afresh.
            RestoreDoorCloseMode(driven);
            driven.OwnedDoors = false;

            Silence(driven);

            // Below 0.01 m/s the train counts as standing for the gearbox step.
            if (Math.Abs(train.CurrentSpeed) < 0.01)
            {
                /* Stopped: shift the drive down so that power will actually move it. */
                foreach (var car in train.Cars)
                {
                    // Cars without a traction model, components or a gearbox are skipped.
                    if (car?.TractionModel?.Components != null && car.TractionModel.Components.TryGetTypedValue(OpenBveApi.Motor.EngineComponent.Gearbox, out global::TrainManager.Motor.Gearbox gearbox))
                    {
                        // Gears down until gear 0, bounded at 32 steps, so a gearbox whose gear
                        // does not fall cannot hold the loop.
                        for (var i = 0; i < 32 && gearbox.CurrentGear > 0; i++)
                        {
                            gearbox.GearDown();
                        }
                    }
                }
            }

            return released;
        }

        /// <summary>Judges whether a reset took, and how it took: once per tick while it still shapes a train.</summary>
        [SuppressMessage("Style", "IDE0060", Justification = "Part of the standard train update callback.")]
        private static void JudgeRecovery(int trainId, TrainBase train, AiOrdersData orders, Driven driven, AiStatusData status, DispatcherDirection direction, RecoveryScene scene, double elapsed)
        {
            // Judging runs only after some reset has been consumed, and only while
            // AiRecovery.Watched accepts its outcome.
            var watching = driven.RecoveryDone > 0 && AiRecovery.Watched(driven.RecoveryOutcome);
            // Set on every call, so Recovering is true only during the first 3 s of judging a
            // ForceRecovery and falls back to false afterwards.
            direction.Recovering = watching && driven.RecoveryMode == AiRecoveryMode.ForceRecovery && driven.RecoveryOutcome == AiRecoveryOutcome.Judging && driven.RecoverySeconds < 3.0;

            if (watching)
            {
                driven.RecoverySeconds += elapsed;
                var facts = Facts(train, orders, driven, status, direction, scene);

                AiRecoveryVerdict next;
                // While the outcome is Judging, the facts carry the seconds since the reset. After
                // a verdict, the facts are judged with a clock of 0 first. If that is decided, the
                // watch clock resets. If not, the clock grows by elapsed, for example 0.5, 1.0,
                // 1.5 s, and the facts are judged again with it.
                if (driven.RecoveryOutcome == AiRecoveryOutcome.Judging)
                {
                    next = AiRecovery.Judge(facts);
                }
                else
                {
                    /* Once judged, the clock is how long the verdict has stayed undecided. */
                    facts.Seconds = 0.0;
                    next = AiRecovery.Judge(facts);
                    if (next.Decided)
                    {
                        driven.RecoveryWatchSeconds = 0.0;
                    }
                    else
                    {
                        driven.RecoveryWatchSeconds += elapsed;
                        facts.Seconds = driven.RecoveryWatchSeconds;
                        next = AiRecovery.Judge(facts);
                    }
                }

                // An undecided verdict never overwrites the record. A decided one that repeats the
                // current outcome and block is neither stored nor logged.
                var changed = next.Decided && (next.Outcome != driven.RecoveryOutcome || next.Block != driven.RecoveryBlock);
                if (changed)
                {
                    var was = driven.RecoveryOutcome;
                    driven.RecoveryOutcome = next.Outcome;
                    driven.RecoveryBlock = next.Block;
                    // The detail is passed through AiRecovery.Clip before it is stored, logged and
                    // emitted.
                    driven.RecoveryDetail = AiRecovery.Clip(next.Detail);
                    Program.FileSystem.AppendToLogFile("multiplayer: AI train " + trainId.ToString() + "'s reset (" + AiRecovery.InWords(driven.RecoveryMode) + ", recovery " + driven.RecoveryDone.ToString() + "): " + AiRecovery.InWords(next.Outcome) + (next.Block != AiRecoveryBlock.None ? " (" + AiRecovery.InWords(next.Block) + ")" : string.Empty) + " after " + driven.RecoverySeconds.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " s: " + driven.RecoveryDetail, true);
                    MultiplayerTestMetrics.Emit("ai_recovery_outcome", ("trainId", trainId), ("serial", driven.RecoveryDone), ("mode", driven.RecoveryMode.ToString()), ("was", was.ToString()), ("outcome", next.Outcome.ToString()), ("block", next.Block.ToString()), ("detail", driven.RecoveryDetail), ("seconds", driven.RecoverySeconds), ("trackPosition", train.FrontCarTrackPosition), ("speed", Math.Abs(train.CurrentSpeed)), ("emergencyBrake", train.Handles.EmergencyBrake.Driver), ("stationState", train.Station >= 0 ? train.Station.ToString() + " " + train.StationState.ToString() : "none"));
                }
            }

            // The status mirrors the Driven record on every call, watching or not.
            status.RecoveryConsumedSerial = driven.RecoveryDone;
            status.RecoveryOutcome = driven.RecoveryOutcome;
            status.RecoveryBlock = driven.RecoveryBlock;
            status.RecoveryDetail = driven.RecoveryDetail ?? string.Empty;

            // A non-empty summary is put before the existing status detail, and trailing
            // white-space is trimmed. An empty summary leaves the detail untouched.
            var summary = AiRecovery.StatusPrefix(driven.RecoveryOutcome, driven.RecoveryBlock, driven.RecoveryMode, driven.RecoveryBy);
            if (summary.Length > 0)
            {
                status.Detail = (summary + (status.Detail ?? string.Empty)).TrimEnd(Array.Empty<char>());
            }
        }

        /// <summary>The facts a reset outcome is judged by.</summary>
        private static AiRecoveryFacts Facts(TrainBase train, AiOrdersData orders, Driven driven, AiStatusData status, DispatcherDirection direction, RecoveryScene scene)
        {
            // A moving train gets only mode, seconds, derailment, hold reason and Moving. The
            // standing-only facts keep their defaults.
            var motionless = scene.Stopped;

            var facts = new AiRecoveryFacts
            {
                Mode = driven.RecoveryMode,
                Seconds = driven.RecoverySeconds,
                Derailed = train.Derailed,
                HoldReason = HoldReason(orders, driven, direction, scene),
                Moving = !motionless
            };

            if (!motionless)
            {
                return facts;
            }

            // Open doors do not count while the departure is held.
            facts.DoorsOpen = DoorsNotShut(train) && !scene.DepartureHeld;
            facts.DoorsInterlocked = scene.DoorsInterlocked;
            facts.AtRedSignal = scene.AtRedSignal;
            // Block occupancy is looked up only at a red signal.
            facts.BlockOccupied = scene.AtRedSignal && RedBlockOccupied(train, scene);
            facts.NoPathReason = NoPathReason(train, scene);
            // DwellAhead means boarding at the station with the clock still before the departure
            // time.
            facts.DwellAhead = scene.AtStation && train.StationState == TrainStopState.Boarding && Program.CurrentRoute.SecondsSinceMidnight < train.StationDepartureTime;
            // Starting means power applied, the reverser out of neutral and no emergency brake.
            facts.Starting = train.Handles.Power.Driver > 0 && train.Handles.Reverser.Driver != ReverserPosition.Neutral && !train.Handles.EmergencyBrake.Driver;
            return facts;
        }

        /// <summary>What, as a dispatcher reads it, is holding the train where it stands.</summary>
        /// <remarks>Worded for the dispatcher who reads it. Forcing a train's control to the
        /// player is kept apart from a dispatcher asking it to hand back.</remarks>
        private static string HoldReason(AiOrdersData orders, Driven driven, DispatcherDirection direction, RecoveryScene scene)
        {
            // Checked in order, and the first match wins. A signal-violation hold is therefore
            // reported ahead of Force Control, a disabled AI, immobilisation and the rest.
            if (scene.ViolationHeld)
            {
                return "Held for a signal violation until a dispatcher permits the reset: a reset never releases that.";
            }

            if (scene.Forced)
            {
                return "Force Control to Player is on: the AI is locked out.";
            }

            if (!orders.Enabled)
            {
                return "The AI is switched off by a dispatcher (AI Enable/Disable).";
            }

            if (scene.Immobilized)
            {
                return "Immobilized by a dispatcher.";
            }

            if (scene.SafeState)
            {
                return "Its AI alert is still waiting to be acknowledged" + (string.IsNullOrEmpty(orders.AlertReason) ? "." : ": " + orders.AlertReason);
            }

            if (orders.HasRequest)
            {
                // An answered request reads as a hold by the one who answered. An unanswered one
                // asks for an answer.
                return orders.RequestHeld ? "Held by " + Named(orders.AnswerBy) + "'s answer to its request about " + AiRequests.InWords(orders.RequestKind) + "." : "Asking the dispatchers about " + AiRequests.InWords(orders.RequestKind) + ": answer its request.";
            }

            if (driven.Overshoot >= 0)
            {
                return "It overshot its stop at " + StationName(driven.Overshoot) + " and is asking the dispatchers about it.";
            }

            if (driven.Away != null && driven.Away.Lapsed)
            {
                return "No station left: secured where it stands since its hand-over lapsed. Return Control to Player, Jump Station, or Dispose.";
            }

            // The checks below apply only to a standing train. A moving train with none of the
            // above has no hold reason.
            if (!scene.Stopped)
            {
                return null;
            }

            if (scene.JumpingTo != null)
            {
                return "Stopping to jump to " + scene.JumpingTo + ".";
            }

            // StationHold is compared as a literal string.
            if (scene.StationHold == "handing back")
            {
                return "Standing to be handed back to " + PlayerName(orders) + ".";
            }

            if (scene.AtStation && scene.StationHold == "hold")
            {
                return "Held at " + StationName(scene.Station) + " by a dispatcher's hold.";
            }

            if (scene.AwaitingAuthorisation)
            {
                return "Supervised: waiting at " + StationName(scene.Station) + " for a dispatcher to authorise its departure.";
            }

            if (scene.HoldReached)
            {
                return "Holding at " + (scene.HoldPlace ?? "where it was told to") + ", as a dispatcher told it.";
            }

            if (orders.Authority == AiAuthority.Hold && direction.StopNow)
            {
                return "Hold authority: holding where it stopped.";
            }

            if (scene.Zone.AtBoundary && scene.Zone.Status == AiWorkZoneStatus.Holding)
            {
                return "Holding before " + scene.Zone.ZoneName + " as a dispatcher told it.";
            }

            if (scene.Zone.AtBoundary && scene.Zone.Status == AiWorkZoneStatus.AwaitingRelease)
            {
                return "Waiting before " + scene.Zone.ZoneName + " for a dispatcher to release it into the zone.";
            }

            if (scene.Request.Hold || scene.Request.Cause == AiIdleCause.HoldingAtTheLine)
            {
                if (!string.IsNullOrEmpty(scene.Request.RungDetail))
                {
                    return scene.Request.RungDetail;
                }

                return "Standing for the dispatchers' answer to its request.";
            }

            return null;
        }

        /// <summary>True while any door of the train is open and away from its idle position.</summary>
        private static bool DoorsNotShut(TrainBase train)
        {
            // A null train or car list counts as shut.
            if (train?.Cars == null)
            {
                return false;
            }

            foreach (var car in train.Cars)
            {
                if (car?.Doors == null)
                {
                    continue;
                }

                foreach (var door in car.Doors)
                {
                    // A door counts as open while it is expected to open or its state is above
                    // zero.
                    if (door != null && (door.AnticipatedOpen || door.State > 0.0))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>Whether the section the AI stands or waits in at a red signal is occupied.</summary>
        private static bool RedBlockOccupied(TrainBase train, RecoveryScene scene)
        {
            Section[] sections = Program.CurrentRoute?.Sections;
            if (sections == null)
            {
                return false;
            }

            // When the departure is held and a starter section is known, that section is the
            // block. Otherwise the nearest red section ahead is used, skipping PassSection.
            var section = scene.DepartureHeld && scene.Request.Starter >= 0 ? scene.Request.Starter : RedSectionAhead(train, scene.Request.PassSection);
            // An index outside the array or a null section gives false, meaning not occupied.
            if (section < 0 || section >= sections.Length || sections[section] == null)
            {
                return false;
            }

            return !sections[section].IsFree(train);
        }

        /// <summary>The red section the train is held by, or the nearest ahead of it, or -1.</summary>
        /// <remarks>While the train is on a section with a limit of zero, that section is the block;
        /// otherwise the first visible section ahead, within the waiting distance, whose current
        /// aspect shows a speed of zero.</remarks>
        private static int RedSectionAhead(TrainBase train, int except)
        {
            Section[] sections = Program.CurrentRoute?.Sections;
            // Off rail 0, or with no sections, there is no red section to report.
            if (sections == null || !OnRail0(train))
            {
                return -1;
            }

            double front = train.FrontCarTrackPosition;
            var reversed = train.CurrentDirection == TrackDirection.Reverse;
            // A zero-limit section the train is in wins at once, unless it is the excepted one.
            if (train.CurrentSectionLimit == 0.0 && train.CurrentSectionIndex >= 0 && train.CurrentSectionIndex < sections.Length && train.CurrentSectionIndex != except)
            {
                return train.CurrentSectionIndex;
            }

            var chosen = -1;
            // least starts at RedSignalWaitingWithin, so only nearer sections are chosen. With red
            // sections 40 m and 120 m ahead, the one at 40 m is returned.
            var least = RedSignalWaitingWithin;
            for (var i = 0; i < sections.Length; i++)
            {
                /* Invisible sections and the excepted one are skipped. */
                if (sections[i] == null || sections[i].Invisible || i == except)
                {
                    continue;
                }

                var aspects = sections[i].Aspects;
                // The current aspect must lie within the aspect array and show a speed of exactly
                // zero.
                if (aspects == null || sections[i].CurrentAspect < 0 || sections[i].CurrentAspect >= aspects.Length || aspects[sections[i].CurrentAspect].Speed != 0.0)
                {
                    continue;
                }

                var ahead = DispatcherDirection.DistanceAhead(sections[i].TrackPosition, front, reversed);
                // Negative distances, meaning sections behind the train, are skipped.
                if (ahead < 0.0 || ahead >= least)
                {
                    continue;
                }

                least = ahead;
                chosen = i;
            }

            return chosen;
        }

        /// <summary>Why the ground itself makes the AI stop where it has stopped, or null when the ground has
        /// nothing to say about it.</summary>
        /// <remarks>No signal section under it, the buffers just ahead, or the final stop of its run with
        /// no boarding time left.</remarks>
        private static string NoPathReason(TrainBase train, RecoveryScene scene)
        {
            // Only on rail 0 does a missing section count as having no path.
            if (train.CurrentSectionIndex < 0 && OnRail0(train))
            {
                return "It stands where the route has no signal section: there is no path for the AI to follow from here.";
            }

            List<BufferStop> buffers = Program.CurrentRoute.BufferTrackPositions;
            var reversed = train.CurrentDirection == TrackDirection.Reverse;
            var track = train.Cars[0].FrontAxle.Follower.TrackIndex;
            // Only buffers on the track of the front car's front axle count, and only within
            // AtTheBuffersWithin ahead.
            for (var i = 0; buffers != null && i < buffers.Count; i++)
            {
                if (buffers[i].TrackIndex != track)
                {
                    continue;
                }

                var ahead = DispatcherDirection.DistanceAhead(buffers[i].TrackPosition, train.FrontCarTrackPosition, reversed);
                if (ahead >= 0.0 && ahead < AtTheBuffersWithin)
                {
                    return "It stands at the buffers: the end of the line.";
                }
            }

            // The final stop counts as the end of the run unless the train is still boarding
            // before its departure time.
            if (scene.AtStation && scene.FinalStop && (train.StationState != TrainStopState.Boarding || !(Program.CurrentRoute.SecondsSinceMidnight < train.StationDepartureTime)))
            {
                return "Its run ends at " + StationName(scene.Station) + ": there is nowhere further on its timetable to take it.";
            }

            return null;
        }

        /// <summary>The default station boarding time in seconds.</summary>
        internal static int DefaultDwellSeconds
        {
            get { return defaultDwellSeconds; }
        }

        /// <summary>Remembers the train-wide station boarding default the dispatchers set.</summary>
        /// <remarks>An implausible value is not kept in place of a good one.</remarks>
        internal static void NoteAiSettings(DispatcherAiSettingsData settings)
        {
            // A value RefuseDefault objects to is ignored, so the previous default stays in force.
            // A null settings object is ignored too.
            if (settings == null || AiDwell.RefuseDefault(settings.DefaultDwellSeconds) != null)
            {
                return;
            }

            var was = defaultDwellSeconds;
            defaultDwellSeconds = settings.DefaultDwellSeconds;
            // The log line is written only on a change, while the metric is emitted on every
            // accepted value.
            if (was != settings.DefaultDwellSeconds)
            {
                Program.FileSystem.AppendToLogFile("multiplayer: the default AI boarding time is now " + settings.DefaultDwellSeconds.ToString() + " s (it was " + was.ToString() + " s)" + (string.IsNullOrEmpty(settings.DefaultDwellBy) ? "." : ", as " + settings.DefaultDwellBy + " set it."), true);
            }

            MultiplayerTestMetrics.Emit("ai_dwell_default", ("seconds", settings.DefaultDwellSeconds), ("was", was), ("by", settings.DefaultDwellBy ?? string.Empty));
        }

        /// <summary>Plans (or re-plans) the dutied boarding for the platform the train is standing in, and reads it back to the status.</summary>
        /// <remarks>New and changed plans only: a standing boarding is never given a fresh clock.</remarks>
        private static void Board(int trainId, TrainBase train, AiOrdersData orders, Driven driven, AiStatusData status, bool kept, bool atStation)
        {
            // The dwell record belongs to one train object. Meeting a different train drops it
            // first.
            if (!ReferenceEquals(driven.DwellTrain, train))
            {
                LetGoOfDwell(driven);
            }

            var index = train.Station;
            var standingAtAPlatform = index >= 0 && train.StationState == TrainStopState.Boarding;
            // sameBoarding means the same station as the plan, with the stop no longer Pending.
            // Leaving that station or returning to Pending drops the plan.
            var sameBoarding = index >= 0 && index == driven.DwellStation && train.StationState != TrainStopState.Pending;
            if (!sameBoarding && driven.DwellStation >= 0)
            {
                LetGoOfDwell(driven);
            }

            var localDefault = defaultDwellSeconds;
            if (standingAtAPlatform)
            {
                // A new boarding, or one with a different arrival time, gets a fresh plan from the
                // scheduled departure. A change in the dispatcher's override or in the default
                // re-plans while keeping the old scheduled departure.
                if (!sameBoarding || train.StationArrivalTime != driven.DwellArrival)
                {
                    Plan(trainId, train, orders, driven, kept, localDefault, "arrived", ScheduledDepartureOf(trainId, train, kept, index));
                }
                else if (orders.DwellSeconds != driven.DwellOverrideUsed || localDefault != driven.DwellDefaultUsed)
                {
                    Plan(trainId, train, orders, driven, kept, localDefault, "changed", driven.DwellPlan.ScheduledDepartureUnixMs);
                }
            }

            // The plan reaches the status only while at the station the plan belongs to.
            if (atStation && driven.DwellStation >= 0 && driven.DwellStation == index)
            {
                status.ArrivedUnixMs = driven.DwellPlan.ArrivedUnixMs;
                status.DepartureDueUnixMs = driven.DwellPlan.DepartureDueUnixMs;
                status.ScheduledDepartureUnixMs = driven.DwellPlan.ScheduledDepartureUnixMs;
                status.DwellSeconds = driven.DwellPlan.BoardingSeconds;
                status.DwellSource = driven.DwellPlan.Source;
            }
        }
    }
}
