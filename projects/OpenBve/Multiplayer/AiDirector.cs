/*
 * Runs the trains this client drives for the server, once per frame. `Update` gathers the trains
 * to drive: every held train, plus the player's own train when a `SimpleHumanDriverAI` drives it
 * and the lifecycle is `Initialized`. It drops state for trains no longer driven and applies each
 * train's latest orders. It then sends that train's status when the status changes or a heartbeat
 * falls due. Orders come in through `NoteOrders` and hand-backs through `NoteHandBack`, and both
 * stay stored until `Reset`. `Reset` releases every driven train and clears all stored state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Multiplayer;
using Multiplayer.Data;
using Multiplayer.Diagnostics;
using OpenBveApi.Colors;
using TrainManager;
using TrainManager.Trains;

namespace OpenBve.Multiplayer
{
    /// <summary>Drives the trains this client runs for the server, applying the orders received for each and reporting its status.</summary>
    internal static partial class AiDirector
    {
        /// <summary>
        /// Longest gap between two status packets for one train, even when nothing has changed; see
        /// the check in `Update`.
        /// </summary>
        private const double HeartbeatSeconds = 5.0;
        private const double UnableToProceedAfterSeconds = 60.0;
        private const double DepartureSignalDoorsLeadSeconds = 10.0;
        private const double HoldAtStationWithin = 800.0;
        private const double EmergencyCountsAfterSeconds = 3.0;
        private const double RedSignalWaitingWithin = 250.0;
        private const double PlanningDeceleration = 0.7;
        private const double HandBackMovedBeyond = 1.0;
        private const double HandBackPlacedBeyond = 20.0;
        private const double TestNudgeAfterSeconds = 10.0;
        private const double TestNudgeGivesUpAfterSeconds = 60.0;
        private const double PlacedRatherThanRunBeyond = 500.0;

        /// <summary>
        /// Set by `NoteHandBack` and cleared by `Reset`; a later hand-back simply replaces an
        /// earlier one.
        /// </summary>
        private static HandBackData pendingHandBack;
        /// <summary>
        /// Worked out together with `pendingHandBack`, from the train's orders as they stood when
        /// the hand-back arrived.
        /// </summary>
        private static bool pendingHandBackWaitNamed;
        internal static int HandBacksTaken;

        private const int WorkZoneHornEventId = -1;
        private const double WorkZoneHornSeconds = 2.0;
        private const double TrainAheadWaitingWithin = 60.0;
        private const string ReclaimStationHold = "automatic reclaim";
        private const double UnknownSignalLooksBeyond = 60.0;
        private const int SignalsReadAtMost = 12;
        private const double AtTheBuffersWithin = 15.0;
        private const double AwayTakenOverWithin = 5.0;
        private const double JourneyDoorsGiveUpSeconds = 10.0;
        private const double JourneyHornSeconds = 2.0;
        private const int JourneyIdBase = -100000;
        private const double StepRailMargin = 25.0;
        private const double InstructionsEverySeconds = 0.2;
        private const double InstructionPendingSeconds = 6.0;

        private static object instructionRoute;

        private const double CrossoverLookAheadMetres = 1500.0;
        private const double CrossoverLagSeconds = 1.5;
        private const double CrossoverHoldingDeceleration = 1.0;
        private const double CrossoverClearForSeconds = 2.0;
        private const double CrossoverCarEndsMetres = 5.0;
        private const double ReservationResendSeconds = 3.0;
        private const double ReservationUnneededSeconds = 3.0;
        private const int JunctionIdBase = -50000;
        private const int RecoupleWindowId = -2147483647;

        /// <summary>
        /// Keeps one set of orders per train. Null is ignored, and an older revision never replaces
        /// a newer one. An equal revision does replace it: with revision 5 stored, incoming 4 is
        /// dropped and incoming 5 or 6 is stored.
        /// </summary>
        internal static void NoteOrders(AiOrdersData orders)
        {
            if (orders == null)
            {
                return;
            }
            if (Orders.TryGetValue(orders.TrainId, out AiOrdersData existing) && existing.Revision > orders.Revision)
            {
                return;
            }
            Orders[orders.TrainId] = orders;
        }

        /// <summary>Whether the latest orders for this train ask for it to be returned to its player.</summary>
        internal static bool IsBeingHandedBack(int trainId)
            => Orders.TryGetValue(trainId, out AiOrdersData orders) && orders.ReturnToPlayer;

        /// <summary>Whether the latest orders for this train keep it under forced control.</summary>
        internal static bool IsForceSecured(int trainId)
            => Orders.TryGetValue(trainId, out AiOrdersData orders) && orders.ForceControl;

        internal static void NoteHandBack(HandBackData handBack)
        {
            pendingHandBack = handBack;
            // `orders` stays null when nothing is known for the train, and is passed to
            // `WaitNamed` as it is.
            Orders.TryGetValue(handBack.TrainId, out AiOrdersData orders);
            pendingHandBackWaitNamed = TrainTakeOver.WaitNamed(orders, handBack);
            // The wording follows `AtPosition`: a finite track position with no station is shown
            // in kilometres, otherwise the station's name is shown.
            MultiplayerMessages.Show("A dispatcher is handing you a train. You will take it over " + (AtPosition(handBack) ? "where it stands, at " + Kilometres(handBack.TrackPosition) : "at " + StationName(handBack.StationIndex)) + ".", MessageColor.Green);
        }

        /// <summary>
        /// Acts only on orders in the `Notifying` reclaim state that name this client's player as
        /// the one returning.
        /// </summary>
        internal static void NoteReclaimNotice(Connection connection, AiOrdersData orders)
        {
            if (orders == null || connection?.Data == null || orders.AutoReclaim != AutoReclaimState.Notifying || orders.ReturningPlayerId != connection.Data.ID)
            {
                return;
            }
            // Shows each notice once per train, keyed by its start time. A repeated packet with
            // the same `AutoReclaimSinceUnixMs` stops here, while a new start time shows again.
            lock (reclaimNoticesShown)
            {
                if (reclaimNoticesShown.TryGetValue(orders.TrainId, out long shownSince) && shownSince == orders.AutoReclaimSinceUnixMs)
                {
                    return;
                }
                reclaimNoticesShown[orders.TrainId] = orders.AutoReclaimSinceUnixMs;
            }
            // The notice is always logged, measured and passed to the lifecycle, even when it is
            // not put on screen.
            string text = AutoReclaim.NoticeMessage(orders);
            Program.FileSystem.AppendToLogFile("multiplayer: " + text, true);
            MultiplayerTestMetrics.Emit("ai_auto_reclaim_notice", new (string, object)[]
            {
                ("trainId", orders.TrainId),
                ("noticeSinceUnixMs", orders.AutoReclaimSinceUnixMs),
                ("lifecycle", MultiplayerLifecycle.State.ToString()),
                ("text", text)
            });
            MultiplayerLifecycle.OnReclaimNotice(text);
            // The on-screen message is only queued on the connection's action list, and only once
            // the operator lifecycle is `Initialized`.
            if (MultiplayerLifecycle.State == OperatorLifecycleState.Initialized)
            {
                connection.AddActionForPrecessing(() => MultiplayerMessages.Show(text, MessageColor.Green), "AutoReclaimNotice id=" + orders.TrainId);
            }
        }

        /// <summary>
        /// Returns only the leading end that `GetCarEndSpan` gives back; the other end is
        /// discarded.
        /// </summary>
        private static double LeadingEnd(TrainBase train)
        {
            train.GetCarEndSpan(out _, out double leadingEnd);
            return leadingEnd;
        }

        /// <summary>
        /// Unlike the message in `NoteHandBack`, this text names the station by its index and gives
        /// the position in metres.
        /// </summary>
        private static string OfferPlace(HandBackData handBack)
        {
            if (!AtPosition(handBack))
            {
                return "at station " + handBack.StationIndex;
            }
            return "where it stood, at " + Metres(handBack.TrackPosition);
        }

        /// <summary>
        /// True only when no station is set (negative index) and the position is a real finite
        /// number. For example, index -1 with 1234.5 gives true, index 3 gives false, and index -1
        /// with NaN gives false.
        /// </summary>
        private static bool AtPosition(HandBackData handBack)
            => handBack.StationIndex < 0 && !double.IsNaN(handBack.TrackPosition) && !double.IsInfinity(handBack.TrackPosition);

        /// <summary>Lets go of every directed train and forgets all orders and pending hand-backs.</summary>
        internal static void Reset()
        {
            // Each train is first silenced, has its door-close mode restored and is let go of its
            // dwell, before the map that lists them is cleared.
            foreach (Driven relinquished in Trains.Values)
            {
                Silence(relinquished);
                RestoreDoorCloseMode(relinquished);
                LetGoOfDwell(relinquished);
            }
            Orders.Clear();
            Trains.Clear();
            // The default dwell goes back to 20 seconds along with the rest of the state.
            defaultDwellSeconds = 20;
            WorkZones.Reset();
            TrackConnectionsBook.Reset();
            ProtectionHoldsBook.Reset();
            pendingHandBack = null;
            pendingHandBackWaitNamed = false;
        }

        internal static void Update(double realTimeElapsed)
        {
            Connection connection = Program.Connection;
            // Does nothing until there is a connection with player data and a route with stations.
            if (connection?.Data == null || Program.CurrentRoute?.Stations == null)
            {
                return;
            }
            int ownId = connection.Data.ID;
            // A pending hand-back is handled before the set of trains to drive is gathered.
            TakeHandBack(connection);
            // Built fresh every frame. The player's train goes in under this client's own id and
            // replaces any held train stored under that id.
            Dictionary<int, TrainBase> driving = new Dictionary<int, TrainBase>();
            foreach (KeyValuePair<int, TrainBase> held in HeldTrains.Driven)
            {
                driving[held.Key] = held.Value;
            }
            TrainBase playerTrain = TrainManagerBase.PlayerTrain;
            if (playerTrain != null && playerTrain.AI is Game.SimpleHumanDriverAI && MultiplayerLifecycle.State == OperatorLifecycleState.Initialized)
            {
                driving[ownId] = playerTrain;
            }
            // `ToList` takes a copy of the keys, because entries are removed from `Trains` inside
            // the loop. A dropped train is released the same way as in `Reset`.
            foreach (int dropped in Trains.Keys.Where(id => !driving.ContainsKey(id)).ToList())
            {
                Silence(Trains[dropped]);
                RestoreDoorCloseMode(Trains[dropped]);
                LetGoOfDwell(Trains[dropped]);
                Trains.Remove(dropped);
            }
            foreach (KeyValuePair<int, TrainBase> entry in driving)
            {
                // A train with any other AI gets no direction and no status, though its entry in
                // `Trains` is kept.
                Game.SimpleHumanDriverAI ai = entry.Value.AI as Game.SimpleHumanDriverAI;
                if (ai == null)
                {
                    continue;
                }
                // A train with no orders received yet runs on the defaults for its id.
                AiOrdersData orders = Orders.TryGetValue(entry.Key, out AiOrdersData known) ? known : AiOrdersData.Default(entry.Key);
                if (!Trains.TryGetValue(entry.Key, out Driven driven))
                {
                    // New state starts its done-markers at the serials the orders already report
                    // as consumed, rather than at zero.
                    driven = new Driven
                    {
                        SkipDone = orders.SkipConsumedSerial,
                        DepartureDone = orders.DepartureConsumedSerial,
                        JumpDone = orders.JumpConsumedSerial,
                        CloseDoorsDone = orders.CloseDoorsConsumedSerial,
                        AcknowledgedSeen = orders.AlertAcknowledgedSerial,
                        WorkZoneReleaseDone = orders.WorkZoneReleaseConsumedSerial,
                        WorkZoneBypassDone = orders.WorkZoneBypassConsumedSerial
                    };
                    Trains[entry.Key] = driven;
                }
                // The direction is copied into the AI on every frame, not only when it changes.
                ai.Direction = driven.Direction;
                // The applied-orders metric fires once per new revision, not every frame.
                if (driven.LastRevision != orders.Revision)
                {
                    driven.LastRevision = orders.Revision;
                    MultiplayerTestMetrics.Emit("ai_orders_applied", new (string, object)[]
                    {
                        ("trainId", entry.Key),
                        ("revision", orders.Revision),
                        ("authority", orders.Authority.ToString()),
                        ("speedLimitKph", orders.SpeedLimitKph),
                        ("hold", orders.Hold.ToString())
                    });
                }
                // Any train except the one under this client's own id counts as remote.
                bool remote = entry.Key != ownId;
                AiStatusData status;
                try
                {
                    TestFault(entry.Key, entry.Value, driven);
                    // A non-null status from `StandForStart` replaces this frame's `Direct` and
                    // `Instructions` calls.
                    status = StandForStart(entry.Key, entry.Value, orders, driven, remote);
                    if (status == null)
                    {
                        status = Direct(entry.Key, entry.Value, orders, driven, remote, realTimeElapsed);
                        Instructions(entry.Key, entry.Value, orders, driven, status, connection, realTimeElapsed);
                    }
                    // Reached only when no exception was thrown, so a fault mark clears itself on
                    // the next good frame.
                    driven.Faulted = null;
                }
                catch (Exception ex)
                {
                    // On an exception, the status comes from `Faulted`, so a status is still
                    // available to report.
                    status = Faulted(entry.Key, entry.Value, orders, driven, ex);
                }
                driven.SinceSent += realTimeElapsed;
                // A status is sent when it differs from the last one sent, or when
                // `HeartbeatSeconds` have passed. For example, at 0.016 seconds a frame, an
                // unchanged status is resent about every 313 frames.
                bool changed = driven.LastSent == null || Differs(status, driven.LastSent);
                if (changed || driven.SinceSent >= HeartbeatSeconds)
                {
                    // The detailed status metric is emitted only for real changes, not for
                    // heartbeats.
                    if (changed)
                    {
                        MultiplayerTestMetrics.Emit("ai_status", new (string, object)[]
                        {
                            ("trainId", entry.Key),
                            ("status", status.Status.ToString()),
                            ("detail", status.Detail),
                            ("cause", status.Cause.ToString()),
                            ("trackPosition", status.TrackPosition),
                            ("speedKph", status.SpeedKph),
                            ("activeSpeedControls", Ids(status.ActiveSpeedControls)),
                            ("completedSpeedControls", Ids(status.CompletedSpeedControls)),
                            ("firedHornEvents", Ids(status.FiredHornEvents)),
                            ("clearedHornEvents", Ids(status.ClearedHornEvents)),
                            ("leftDoorPhase", status.LeftDoorPhase.ToString()),
                            ("rightDoorPhase", status.RightDoorPhase.ToString()),
                            ("platformSide", status.PlatformSide.ToString()),
                            ("doorsHeldOpen", status.DoorsHeldOpen),
                            ("doorsReopened", status.DoorsReopened),
                            ("doorBlock", status.DoorBlock.ToString()),
                            ("closeDoorsConsumedSerial", status.CloseDoorsConsumedSerial),
                            ("standingSeconds", status.StandingSeconds),
                            ("secondsPastDeparture", status.SecondsPastDeparture),
                            ("workZoneReleaseConsumedSerial", status.WorkZoneReleaseConsumedSerial),
                            ("workZoneBypassConsumedSerial", status.WorkZoneBypassConsumedSerial),
                            ("overshootStation", status.OvershootStationIndex),
                            ("overshootMetres", status.OvershootMetres),
                            ("carsAtPlatform", status.CarsAtPlatform),
                            ("conditionSection", status.ConditionSection),
                            ("conditionKind", status.ConditionKind.ToString()),
                            ("conditionIndication", status.ConditionIndication.ToString()),
                            ("conditionDistance", status.ConditionDistance),
                            ("followUpArrivedSection", status.FollowUpArrivedSection),
                            ("answerConsumedSerial", status.AnswerConsumedSerial),
                            ("safetyStopPhase", status.SafetyStopPhase.ToString()),
                            ("passedSerial", status.PassedSerial),
                            ("restrictionDoneSerial", status.RestrictionDoneSerial),
                            ("recoveryConsumedSerial", status.RecoveryConsumedSerial),
                            ("recoveryOutcome", status.RecoveryOutcome.ToString()),
                            ("recoveryBlock", status.RecoveryBlock.ToString()),
                            ("arrivedUnixMs", status.ArrivedUnixMs),
                            ("departureDueUnixMs", status.DepartureDueUnixMs),
                            ("scheduledDepartureUnixMs", status.ScheduledDepartureUnixMs),
                            ("dwellSeconds", status.DwellSeconds),
                            ("dwellSource", status.DwellSource.ToString()),
                            ("journeyStepsDone", status.JourneyStepsDone),
                            ("journeyPhase", status.JourneyPhase.ToString()),
                            ("journeyArrivedUnixMs", status.JourneyArrivedUnixMs)
                        });
                    }
                    // The timer resets on every send, so a changed status also pushes the next
                    // heartbeat back.
                    driven.LastSent = status;
                    driven.SinceSent = 0.0;
                    connection.SendData(PacketBuilder.Init().SetType(PacketType.CLIENT_AI_STATUS).AddData(status).Build());
                }
                // A pending jump answer is sent once, whether or not a status went out this frame,
                // and is then cleared.
                if (driven.JumpAnswer != null)
                {
                    connection.SendData(PacketBuilder.Init().SetType(PacketType.CLIENT_STATION_JUMP_RESULT).AddData(driven.JumpAnswer).Build());
                    driven.JumpAnswer = null;
                }
            }
        }

        /// <summary>
        /// Exposes the live key collection of `Trains`, so it changes as `Update` adds and removes
        /// trains.
        /// </summary>
        internal static IEnumerable<int> DirectedTrainIds => Trains.Keys;
    }
}
