/*
 * Carries out, on this client, the uncoupling instructions in the host's bulletin for trains this
 * client hosts. UncoupleInstructionsCommand passes each bulletin to Note, which stores it. Update,
 * fed elapsed seconds, walks the active instructions and keeps a Running record per serial in
 * InHand. Step moves that record from awaiting authorization through travelling (Held), standing
 * secured and checking (Cutting) to severing, and then to Cut or Failed. Each Report sends the
 * progress back to the host. Direct and HoldsSecured read the same records so the driving code
 * knows where to halt or whether to stay secured.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Multiplayer;
using OpenBve;
using OpenBveApi.Colors;
using Game = OpenBve.Game;

namespace OpenBve.Multiplayer
{
    internal static class UncoupleProcedure
    {
        /// <summary>
        /// Seconds between repeated Held progress reports while the train travels to its point;
        /// Report zeroes SinceReport each time it is sent.
        /// </summary>
        private const double TravelReportSeconds = 10.0;

        /// <summary>Empty until the first bulletin arrives.</summary>
        private static global::Multiplayer.Data.UncoupleInstructionsData book =
            new global::Multiplayer.Data.UncoupleInstructionsData();

        /// <summary>
        /// Local progress per instruction serial. Update adds an entry the first time it can act on
        /// a serial; Note drops entries whose instruction has left the bulletin or is no longer
        /// active; Reset empties it.
        /// </summary>
        private static readonly Dictionary<int, Running> InHand = new Dictionary<int, Running>();

        internal static void Reset()
        {
            // Both the bulletin and the running records are dropped, so no procedure survives into
            // the next session.
            book = new global::Multiplayer.Data.UncoupleInstructionsData();
            InHand.Clear();
        }

        internal static void Note(global::Multiplayer.Data.UncoupleInstructionsData data)
        {
            // A null bulletin leaves the old bulletin and all running records as they were.
            if (data == null)
            {
                return;
            }

            book = data;

            // The keys are copied first because entries are removed inside the loop.
            foreach (int serial in InHand.Keys.ToList())
            {
                global::Multiplayer.Data.UncoupleInstructionData item =
                    data.Instructions.FirstOrDefault(x => x.Serial == serial);
                // An instruction that vanished from the bulletin is dropped silently; one still
                // listed but inactive is dropped and logged with the host's status and reason.
                if (item == null || !global::Multiplayer.Data.UncoupleRules.IsActive(item.Status))
                {
                    InHand.Remove(serial);
                    if (item != null)
                    {
                        Program.FileSystem.AppendToLogFile("multiplayer: Uncouple Train #" + serial + " for train "
                            + item.TrainId + " is " + global::Multiplayer.Data.UncoupleRules.StatusText(item.Status)
                            + (string.IsNullOrEmpty(item.Reason) ? "." : ": " + item.Reason), true);
                        global::Multiplayer.Diagnostics.MultiplayerTestMetrics.Emit("uncouple_instruction_ended",
                            ("serial", serial), ("trainId", item.TrainId), ("status", item.Status.ToString()),
                            ("reason", item.Reason));
                    }
                }
            }
        }

        /// <summary>Retired by a withdrawal or a finished procedure.</summary>
        private sealed class Running
        {
            /// <summary>
            /// Serial of the bulletin instruction this record follows.
            /// </summary>
            internal int Serial;
            internal int TrainId;
            internal global::Multiplayer.Data.UncoupleStatus Status;
            /// <summary>
            /// Seconds since the status last changed; Report zeroes it on a change, so the Cutting
            /// state's 2 s wait counts from entering Cutting.
            /// </summary>
            internal double Since;
            /// <summary>
            /// Seconds the hold conditions have held without a break while Secured; any frame that
            /// misses them sets it back to 0.
            /// </summary>
            internal double SecuredFor;
            /// <summary>
            /// Human-readable phrase for the point, set by Resolve and used in reports.
            /// </summary>
            internal string Place;
            /// <summary>
            /// Seconds since any Report for this serial, changed or not; drives the periodic travel
            /// report.
            /// </summary>
            internal double SinceReport;

            /// <summary>The track position it must halt at, and the rail; NaN until taken up.</summary>
            internal double StopAt = double.NaN;
            /// <summary>
            /// Rail the stop lies on; -1 means any rail. Resolve sets 0 for station and signal
            /// stops and the bulletin's rail index for explicit positions.
            /// </summary>
            internal int StopRail = -1;
        }

        /// <summary>The declared halt, for the drivers' script, or an order to secure where it stands.</summary>
        internal static UncoupleOrder Direct(int trainId, global::TrainManager.Trains.TrainBase train, double front, bool runsReverse)
        {
            // NaN StopAt with StopNow and Secure false means no order: the train runs freely.
            var order = new UncoupleOrder { StopAt = double.NaN };
            global::Multiplayer.Data.UncoupleInstructionData planned = Of(trainId);
            if (planned == null)
            {
                return order;
            }

            Running here;
            InHand.TryGetValue(planned.Serial, out here);
            // The local record's status wins over the bulletin's, since it may be ahead of what
            // the host last sent.
            global::Multiplayer.Data.UncoupleStatus status = here != null ? here.Status : planned.Status;

            // The cut is made: there is nothing left here to stop, speed on.
            if (global::Multiplayer.Data.UncoupleRules.ReleasesRemaining(planned))
            {
                return order;
            }

            // Once secured or later in the procedure, the driver is told to stop and stay secured
            // wherever it is, whatever the planned point.
            if (global::Multiplayer.Data.UncoupleRules.HoldsSecured(status))
            {
                order.StopNow = true;
                order.Secure = true;
                order.Place = "Uncouple Train #" + planned.Serial.ToString(CultureInfo.InvariantCulture)
                    + ": " + global::Multiplayer.Data.UncoupleRules.StatusText(status);
                return order;
            }

            // No record yet, or no stop taken up (Resolve not run or the stop already passed), so
            // there is nothing to aim at.
            if (here == null || double.IsNaN(here.StopAt))
            {
                return order;
            }

            if (here.StopRail >= 0 && train.FrontRail != here.StopRail)
            {
                // Travelling to the point, on its own way there, not to be held where it is.
                return order;
            }

            // A negative distance means the front is past the stop. Up to 25 m past, the order
            // still stands: at -20 m the train is still told to halt there, at -30 m it no longer
            // is. This matches the run-past failure in Step.
            double ahead = Game.DispatcherDirection.DistanceAhead(here.StopAt, front, runsReverse);
            if (ahead > -25.0)
            {
                order.StopAt = here.StopAt;
                order.Place = "Uncouple Train #" + planned.Serial.ToString(CultureInfo.InvariantCulture) + " " + here.Place;
            }

            return order;
        }

        /// <summary>
        /// What Direct hands to the driving code: a halt position with its label, or an order to
        /// stop now and secure.
        /// </summary>
        internal struct UncoupleOrder
        {
            internal double StopAt;
            internal string Place;
            internal bool StopNow;
            internal bool Secure;
        }

        /// <summary>The cut booked for this train in the host's bulletin, if any.</summary>
        internal static global::Multiplayer.Data.UncoupleInstructionData Of(int trainId)
        {
            // The last bulletin entry for the train wins if it appears more than once.
            global::Multiplayer.Data.UncoupleInstructionData item = book.Instructions.LastOrDefault(i => i.TrainId == trainId);
            // Failed entries are still returned although inactive, so Direct and HoldsSecured keep
            // seeing a failed cut; other inactive statuses count as none.
            if (item == null || (!global::Multiplayer.Data.UncoupleRules.IsActive(item.Status)
                && item.Status != global::Multiplayer.Data.UncoupleStatus.Failed))
            {
                return null;
            }

            return item;
        }

        /// <summary>Whether a cut on this train is secured — its standing still holds the order pending.</summary>
        internal static bool HoldsSecured(int trainId)
        {
            global::Multiplayer.Data.UncoupleInstructionData item = Of(trainId);
            if (item == null)
            {
                return false;
            }

            global::Multiplayer.Data.UncoupleStatus status;
            Running here;
            // The local status is preferred when a record exists, as in Direct.
            status = InHand.TryGetValue(item.Serial, out here) ? here.Status : item.Status;
            return global::Multiplayer.Data.UncoupleRules.HoldsSecured(status);
        }

        internal static void Update(double elapsed)
        {
            Connection connection = Program.Connection;
            // Nothing runs before the connection has its data or while the bulletin is empty.
            if (connection?.Data == null || book.Instructions.Count == 0)
            {
                return;
            }

            int me = connection.Data.ID;
            // Iterates a copy, so Note replacing the bulletin mid-frame does not disturb the loop.
            foreach (global::Multiplayer.Data.UncoupleInstructionData item in book.Instructions.ToList())
            {
                if (!global::Multiplayer.Data.UncoupleRules.IsActive(item.Status))
                {
                    continue;
                }

                // Only instructions for trains announced as held with this client's ID as host are
                // worked here.
                global::Multiplayer.Data.HeldTrainData held = HeldTrains.Announced(item.TrainId);
                if (held == null || held.HostId != me)
                {
                    continue; // made by the hand of whoever stands behind it
                }

                // The consist we can drive, owned or watched as the operator's train.
                global::TrainManager.Trains.TrainBase train = HeldTrains.DrivenTrain(item.TrainId);
                bool standing = false;
                // A train that is driven by nobody but announced as standing is taken from the
                // operator trains. The Held state fails it later, since nothing can drive it to
                // the point.
                if (train == null && HeldTrains.IsStanding(item.TrainId))
                {
                    // It stands with nobody at its controls.
                    connection.OperatorsTrain.TryGetValue(item.TrainId, out train);
                    standing = true;
                }

                // Skipped while the train is missing, has no cars or is not live in this
                // simulation; the instruction waits until it is.
                if (train == null || train.Cars == null || train.Cars.Length == 0
                    || !connection.IsOperatorTrainLiveInSimulation(train))
                {
                    continue; // not in this world
                }

                Running r;
                // The first frame this client can act on the serial creates its record with the
                // bulletin's status.
                if (!InHand.TryGetValue(item.Serial, out r))
                {
                    r = new Running { Serial = item.Serial, TrainId = item.TrainId, Status = item.Status };
                    InHand[item.Serial] = r;

                    // A record picked up past authorization gets its stop resolved at once.
                    // Resolve's refusal text is ignored here; a passed stop leaves StopAt NaN, so
                    // the Held step resolves again and fails it then.
                    if (r.Status != global::Multiplayer.Data.UncoupleStatus.AwaitingAuthorization)
                    {
                        // Held as planned while it was delayed: resolved once it may be taken up.
                        Resolve(item, train, r);
                        // A procedure found mid-check drops back to Secured, so the train must
                        // again stand secured for 2 s before checking resumes.
                        if (r.Status == global::Multiplayer.Data.UncoupleStatus.Cutting)
                        {
                            r.Status = global::Multiplayer.Data.UncoupleStatus.Secured;
                        }

                        Program.FileSystem.AppendToLogFile("multiplayer: Uncouple Train #" + item.Serial + " for train "
                            + item.TrainId + " is taken up here at "
                            + global::Multiplayer.Data.UncoupleRules.StatusText(r.Status) + ".", true);
                    }
                }

                // A withdrawal or a supersession the host sent while it was under way.
                if (r.Status != item.Status
                    && (int)item.Status > (int)r.Status
                    && global::Multiplayer.Data.UncoupleRules.IsActive(item.Status))
                {
                    r.Status = item.Status;
                }

                // Both timers advance every frame the instruction is worked, before Step reads
                // them.
                r.Since += elapsed;
                r.SinceReport += elapsed;

                Step(connection, item, r, train, standing, elapsed);
            }
        }

        private static void Step(Connection connection, global::Multiplayer.Data.UncoupleInstructionData i,
            Running r, global::TrainManager.Trains.TrainBase train, bool standing, double elapsed)
        {
            // Speed is taken as an absolute value so either direction of travel counts alike.
            double speed = Math.Abs(train.CurrentSpeed);

            switch (r.Status)
            {
                case global::Multiplayer.Data.UncoupleStatus.AwaitingAuthorization:
                    // A hold-here instruction must already be standing. Every instruction must
                    // pass the hosted cut check before its point is resolved; the ?? runs Resolve
                    // only when that check finds nothing.
                    string delayedPoint = PointRefusal(i, train, i.Execute == global::Multiplayer.Data.UncoupleExecute.HoldHere);
                    string taken = delayedPoint ?? Resolve(i, train, r);
                    if (taken != null)
                    {
                        // The refusal text serves as both the reported detail and the failure
                        // reason.
                        Report(connection, i, r, global::Multiplayer.Data.UncoupleStatus.Failed, taken, taken);
                    }
                    else if (i.Execute == global::Multiplayer.Data.UncoupleExecute.HoldHere)
                    {
                        Report(connection, i, r, global::Multiplayer.Data.UncoupleStatus.Secured,
                            "Executed now where it stands, at " + Metres(train.FrontCarTrackPosition)
                            + ": power off, emergency brake on, reverser in neutral.", null);
                    }
                    else
                    {
                        Report(connection, i, r, global::Multiplayer.Data.UncoupleStatus.Held,
                            TravelWords(train, r), null);
                    }

                    break;

                case global::Multiplayer.Data.UncoupleStatus.Held:
                    // An unattended standing train cannot travel, so a Held instruction on it
                    // fails at once.
                    if (standing)
                    {
                        string unattended = "It stands secured with nobody at its controls: nothing takes it to " + r.Place + ".";
                        Report(connection, i, r, global::Multiplayer.Data.UncoupleStatus.Failed, unattended, unattended);
                        break;
                    }

                    // No stop yet, so Resolve runs now; a refusal, such as an unknown station or a
                    // passed stop, fails the procedure.
                    if (double.IsNaN(r.StopAt))
                    {
                        // No stop taken up yet: take up the point now.
                        string reason = Resolve(i, train, r);
                        if (reason != null)
                        {
                            Report(connection, i, r, global::Multiplayer.Data.UncoupleStatus.Failed, reason, reason);
                        }
                        break;
                    }

                    // With StopRail -1 any rail counts as on line; off the stop's rail, distance
                    // checks are skipped and the train just keeps travelling.
                    bool onLine = r.StopRail < 0 || train.FrontRail == r.StopRail;
                    bool runsReverse = (int)train.CurrentDirection == -1;
                    double front = train.FrontCarTrackPosition;
                    double ahead = Game.DispatcherDirection.DistanceAhead(r.StopAt, front, runsReverse);

                    // Arrival needs speed under 0.2 and the front within 10 m either side of the
                    // stop. Standing 6 m short or 6 m over both count.
                    if (onLine && speed < 0.2 && Math.Abs(ahead) <= 10.0)
                    {
                        Report(connection, i, r, global::Multiplayer.Data.UncoupleStatus.Secured,
                            "Stopped " + r.Place + ", front at " + Metres(front)
                            + ": power off, emergency brake on, reverser in neutral.", null);
                    }
                    else if (onLine && ahead < -25.0)
                    {
                        string runPast = "It ran past " + r.Place + " (" + Metres(-ahead) + " past it) without stopping there.";
                        Report(connection, i, r, global::Multiplayer.Data.UncoupleStatus.Failed, runPast, runPast);
                    }
                    else if (r.SinceReport >= TravelReportSeconds)
                    {
                        Report(connection, i, r, global::Multiplayer.Data.UncoupleStatus.Held, TravelWords(train, r), null);
                    }

                    break;

                case global::Multiplayer.Data.UncoupleStatus.Secured:
                    // Held only while secured: standing, brake applied, nothing driving it.
                    bool holds = train.Handles.EmergencyBrake.Driver && speed < 0.05
                        && (standing || (train.Handles.Reverser.Driver == 0 && train.Handles.Power.Driver == 0));
                    r.SecuredFor = holds ? r.SecuredFor + elapsed : 0.0;

                    // Needs 2 s of the hold conditions without a break. At 0.5 s frames the fourth
                    // frame reaches 2.0 and moves on to Cutting.
                    if (r.SecuredFor < 2.0)
                    {
                        break;
                    }

                    Report(connection, i, r, global::Multiplayer.Data.UncoupleStatus.Cutting,
                        "Standing secured at " + Metres(train.FrontCarTrackPosition) + " on Track "
                        + train.FrontRail.ToString(CultureInfo.InvariantCulture)
                        + ": checking the separation point " + i.Label + " and the new ends' valves (" + ValveWords(i) + ").", null);
                    break;

                case global::Multiplayer.Data.UncoupleStatus.Cutting:
                    // While checking, the train must still stand and the cut point must still be
                    // valid.
                    string refusal = PointRefusal(i, train, true);
                    if (refusal != null)
                    {
                        Report(connection, i, r, global::Multiplayer.Data.UncoupleStatus.Failed, refusal, refusal);
                        break;
                    }

                    // Since was zeroed on entering Cutting, so the check lasts at least 2 s before
                    // severing.
                    if (r.Since < 2.0)
                    {
                        break;
                    }

                    // Severing is reported before the cut is attempted in the same frame, so the
                    // host sees it even when the cut then fails.
                    Report(connection, i, r, global::Multiplayer.Data.UncoupleStatus.Severing, "Uncoupling " + i.Label + ", standing.", null);
                    string cutTrouble = Cut(i, train);
                    if (cutTrouble != null)
                    {
                        Report(connection, i, r, global::Multiplayer.Data.UncoupleStatus.Failed, cutTrouble, cutTrouble);
                        break;
                    }

                    // A cut that went through may still carry a fault on the record ConsistChanges
                    // keeps of the last hosted cut; that fails the procedure with an integrity
                    // message.
                    ConsistChanges.HostedCut done = ConsistChanges.LastHostedCut;
                    if (done != null && done.Fault != null)
                    {
                        string gone = global::Multiplayer.Data.ConsistControlRules.IntegrityFailed(
                            ConsistControls.NameOf(train, i.TrainId), done.Fault);
                        Report(connection, i, r, global::Multiplayer.Data.UncoupleStatus.Failed, gone, gone);
                        break;
                    }

                    // The message counts the cars of the cut-off section, 0 when no record exists,
                    // and says whether it lies ahead or behind.
                    Report(connection, i, r, global::Multiplayer.Data.UncoupleStatus.Cut,
                        "Cut made: both sections whole cars with their trucks, where they stood ("
                        + (done?.Cut?.Cars?.Length ?? 0).ToString(CultureInfo.InvariantCulture) + " pieces cut off "
                        + (done != null && done.Ahead ? "ahead" : "behind") + "); registering them.", null);
                    break;
            }
        }

        /// <summary>Whether the point, and the train standing at it, may still be cut now, with a name for the reason.</summary>
        private static string PointRefusal(global::Multiplayer.Data.UncoupleInstructionData i,
            global::TrainManager.Trains.TrainBase train, bool standingNow)
        {
            // Only asked when standing is required: moving at StandingSpeed or faster refuses with
            // a remote-moving message.
            if (standingNow && Math.Abs(train.CurrentSpeed) >= global::Multiplayer.Data.UncoupleRules.StandingSpeed)
            {
                return global::Multiplayer.Data.ConsistControlRules.RemoteMoving(
                    ConsistControls.NameOf(train, i.TrainId), train.CurrentSpeed);
            }

            int known;
            // Otherwise ConsistControls judges the cut between the two cars against the expected
            // consist sequence; null means no refusal, and the extra out value is not used here.
            return ConsistControls.HostedCutRefusal(i.TrainId, train, i.FrontCar, i.RearCar, i.ConsistSequence,
                false, out known);
        }

        /// <summary>The cut at this procedure's point, or whatever refuses it there.</summary>
        private static string Cut(global::Multiplayer.Data.UncoupleInstructionData i, global::TrainManager.Trains.TrainBase train)
        {
            // Null means the cut was made. The record passed in ties the resulting cut to this
            // train, its issuer and this instruction's serial.
            return ConsistControls.MakeHostedCut(i.TrainId, train, i.FrontCar, i.RearCar,
                i.ConsistSequence, i.Separate,
                new ConsistChanges.HostedCut { TrainId = i.TrainId, By = i.By, InstructionSerial = i.Serial });
        }

        /// <summary>Takes up the point the bulletin named, a stop or a distance.</summary>
        private static string Resolve(global::Multiplayer.Data.UncoupleInstructionData i, global::TrainManager.Trains.TrainBase train, Running r)
        {
            // Direction -1 counts as running in reverse for the distance sums below.
            bool runsReverse = (int)train.CurrentDirection == -1;
            double front = train.FrontCarTrackPosition;

            switch (i.LocationKind)
            {
                case global::Multiplayer.Data.UncoupleLocationKind.Current:
                    // The current position needs no rail or passed check and returns right away.
                    r.StopAt = front;
                    r.StopRail = -1;
                    r.Place = "where it stands";
                    return null;

                case global::Multiplayer.Data.UncoupleLocationKind.Station:
                    RouteManager2.Stations.RouteStation[] stations = Program.CurrentRoute?.Stations;
                    if (stations == null || i.StationIndex < 0 || i.StationIndex >= stations.Length)
                    {
                        return "This route has no station " + i.StationIndex + ".";
                    }

                    RouteManager2.Stations.RouteStation station = stations[i.StationIndex];
                    // The station's stop is chosen for this train; a missing or out-of-range index
                    // refuses the procedure.
                    int stop = station.GetStopIndex(train);
                    if (stop < 0 || station.Stops == null || stop >= station.Stops.Length)
                    {
                        return ConsistControls.NameOf(train, i.TrainId) + " has no stop at " + station.Name + " to uncouple at.";
                    }

                    r.StopAt = station.Stops[stop].TrackPosition;
                    r.StopRail = 0;
                    r.Place = "at " + station.Name;
                    break;

                case global::Multiplayer.Data.UncoupleLocationKind.Signal:
                    RouteManager2.SignalManager.Section[] sections = Program.CurrentRoute?.Sections;
                    if (sections == null || i.SignalSection < 0 || i.SignalSection >= sections.Length)
                    {
                        return "This route has no signal at section " + i.SignalSection + ".";
                    }

                    // StopShortOf turns the signal's position into a halt point before it for the
                    // running direction; the place text states 15 m.
                    r.StopAt = Game.DispatcherDirection.StopShortOf(sections[i.SignalSection].TrackPosition, runsReverse);
                    r.StopRail = 0;
                    r.Place = Metres(15.0) + " short of the signal at "
                        + Metres(sections[i.SignalSection].TrackPosition);
                    break;

                default:
                    // Any other kind uses the bulletin's explicit track position and rail; a
                    // negative rail index means any rail.
                    r.StopAt = i.TrackPosition;
                    r.StopRail = i.RailIndex;
                    r.Place = "at " + Metres(i.TrackPosition)
                        + (i.RailIndex >= 0 ? " on Track " + i.RailIndex.ToString(CultureInfo.InvariantCulture) : string.Empty);
                    break;
            }

            // The passed check applies only on the stop's rail. More than 10 m past clears StopAt
            // to NaN and returns the reason, so callers see both the refusal and no stop.
            if (r.StopRail < 0 || train.FrontRail == r.StopRail)
            {
                double ahead = Game.DispatcherDirection.DistanceAhead(r.StopAt, front, runsReverse);
                if (ahead < -10.0)
                {
                    // Already past it and not coming back: nothing left to travel to.
                    string passed = "It is already past the stop " + r.Place + " (" + Metres(-ahead) + " past it).";
                    r.StopAt = double.NaN;
                    return passed;
                }
            }

            return null;
        }

        /// <summary>What travelling to the point looks like aloud.</summary>
        private static string TravelWords(global::TrainManager.Trains.TrainBase train, Running r)
        {
            // Shows the distance ahead only on the stop's rail, never below 0; otherwise it names
            // the rail the front is on now.
            bool runsReverse = (int)train.CurrentDirection == -1;
            bool onLine = r.StopRail < 0 || train.FrontRail == r.StopRail;
            return "Traveling to the stop " + r.Place
                + (onLine
                    ? ", " + Metres(Math.Max(0.0, Game.DispatcherDirection.DistanceAhead(r.StopAt, train.FrontCarTrackPosition, runsReverse))) + " ahead"
                    : ", on its route there (on Track " + train.FrontRail.ToString(CultureInfo.InvariantCulture) + " now)")
                + ".";
        }

        private static string ValveWords(global::Multiplayer.Data.UncoupleInstructionData i)
        {
            // Names what each new end's valve is to be after the cut, opened or closed, as the
            // bulletin's two flags say.
            return "the cars ahead's new rear end " + (i.AheadValveOpen ? "to be opened" : "closed")
                + ", the cars behind's new front end " + (i.BehindValveOpen ? "to be opened" : "closed");
        }

        private static void Report(Connection connection, global::Multiplayer.Data.UncoupleInstructionData i,
            Running r, global::Multiplayer.Data.UncoupleStatus status, string detail, string reason)
        {
            // A status change zeroes Since and SecuredFor, so each state times itself from entry.
            bool changed = r.Status != status;
            r.Status = status;
            if (changed)
            {
                r.Since = 0.0;
                r.SecuredFor = 0.0;
            }

            // Every report, changed or not, restarts the periodic report timer.
            r.SinceReport = 0.0;

            // Sends a one-instruction bulletin carrying the host's session stamp, the new status,
            // its texts with null turned into empty, and the current stop.
            connection.SendData(global::Multiplayer.Data.PacketBuilder.Init()
                .SetType(global::Multiplayer.Data.PacketType.CLIENT_UNCOUPLE_PROGRESS)
                .AddData(new global::Multiplayer.Data.UncoupleInstructionsData
                {
                    SessionUnixMs = book.SessionUnixMs,
                    Instructions = new List<global::Multiplayer.Data.UncoupleInstructionData>
                    {
                        new global::Multiplayer.Data.UncoupleInstructionData
                        {
                            Serial = i.Serial,
                            TrainId = i.TrainId,
                            Status = status,
                            Detail = detail ?? string.Empty,
                            Reason = reason ?? string.Empty,
                            StopPosition = r.StopAt,
                            FrontCar = i.FrontCar,
                            RearCar = i.RearCar,
                        },
                    },
                })
                .Build());

            // Repeated reports of the same status go to the host only; logging, metrics and the
            // on-screen message happen on changes.
            if (!changed)
            {
                return;
            }

            Program.FileSystem.AppendToLogFile("multiplayer: Uncouple Train #" + i.Serial + " for train " + i.TrainId
                + ": " + global::Multiplayer.Data.UncoupleRules.StatusText(status) + " -- " + detail, true);
            global::Multiplayer.Diagnostics.MultiplayerTestMetrics.Emit("uncouple_instruction_step", ("serial", i.Serial),
                ("trainId", i.TrainId), ("status", status.ToString()), ("detail", detail),
                ("reason", reason ?? string.Empty), ("stopAt", r.StopAt));

            // A failure is also shown briefly to the player in orange, with the reason.
            if (status == global::Multiplayer.Data.UncoupleStatus.Failed)
            {
                MultiplayerMessages.ShowBriefly(
                    "Uncouple Train #" + i.Serial + " failed: " + reason, MessageColor.Orange);
            }
        }

        private static string Metres(double metres)
        {
            // Rounds to whole metres with thousands separators, whatever the culture: 1234.6 gives
            // "1,235 m"; NaN gives "?".
            return double.IsNaN(metres) ? "?" : metres.ToString("#,0", CultureInfo.InvariantCulture) + " m";
        }
    }

    /// <summary>The uncoupling bulletin: is a cut booked, how far it has got, and whether it was refused and why.</summary>
    internal class UncoupleInstructionsCommand : ClientCommand
    {
        /// <summary>
        /// Holds the connection for the base class; no state of its own.
        /// </summary>
        public UncoupleInstructionsCommand(Connection connection) : base(connection)
        {
        }

        public override void Invoke(global::Multiplayer.Data.Packet packet)
        {
            global::Multiplayer.Data.UncoupleInstructionsData data =
                global::Multiplayer.Data.PacketParser.Init(packet)
                    .GetData<global::Multiplayer.Data.UncoupleInstructionsData>();
            // A bulletin is ignored until the connection has its own data, or when the packet
            // holds none.
            if (data == null || Connection.Data == null)
            {
                return;
            }

            // Only stores the bulletin; the work happens in UncoupleProcedure.Update.
            UncoupleProcedure.Note(data);
        }
    }
}
