/*
 * Carries a dispatcher's uncouple instruction, and any uncoupling a hosting game reports, through
 * to its end. HostedConsistChanged checks the reported cut and forms the cars cut off into a new
 * detached consist. It opens the separation record and tells the reporter, the dispatchers and the
 * other connections. It then handles a mechanical failure, keeps or holds the remaining section,
 * or hands an instruction to RegisteredUncouple. ApplyUncoupleControls puts on each section's
 * named control, completing the instruction at once or recording in uncoupleWaitsOn the sections
 * whose takeover it waits on. Rehost, Registered, Detail and Complete calls, and changes to
 * uncoupleWaitsOn, takeoverRetries and reservations, are made under uncoupleGate.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using log4net;
using Multiplayer;
using Multiplayer.Data;
using Newtonsoft.Json;
using Server.Logging;
using ServerClientData = Multiplayer.ClientData;
using ServerPacketType = Multiplayer.Data.PacketType;


namespace Server.Multiplayer
{
    partial class Server
    {
        // Called by the heartbeat: fails the uncouplings whose time ran out, runs the takeover retries, and hands an
        // instruction on to its train's new host once the game hosting it has changed.
        private void TickUncoupleTrains(long now)
        {
            // Each lapsed entry pairs the instruction with the reason it ran out, and that reason
            // becomes the failure text.
            foreach (KeyValuePair<UncoupleInstructionData, string> lapsed in UncoupleTrains.Expired(now))
                FailUncouple(lapsed.Key.Serial, lapsed.Value);
            // Retries run on every tick, whether or not any instruction is in hand, and before the
            // in-hand pass below.
            TickTakeoverRetries(now);

            foreach (UncoupleInstructionData waiting in UncoupleTrains.InHand())
            {
                HeldTrain train = HeldTrains.Get(waiting.TrainId);
                // A train gone from the roster leaves its instruction nothing to act on, so it is
                // failed at once rather than left to lapse.
                if (train == null)
                {
                    FailUncouple(waiting.Serial, ConsistName(waiting.TrainId) + " is no longer in the session.");
                    continue;
                }

                // A negative HostId is not treated as a new host: the instruction is left alone
                // this tick and checked again on the next.
                if (train.HostId != waiting.HostId && train.HostId >= 0)
                {
                    // An instruction whose cars were already cut but whose separated section was never formed cannot be carried on.
                    if (waiting.Status == UncoupleStatus.Completed && waiting.SeparatedId < 0)
                    {
                        FailUncouple(waiting.Serial, "The game hosting the train changed (client " + waiting.HostId + " to " +
                            train.HostId + ") while its cars were being uncoupled.");
                        continue;
                    }

                    UncoupleInstructionData migrated;
                    // Rehost returns null when nothing was moved; nothing is then logged or
                    // announced.
                    lock (uncoupleGate) migrated = UncoupleTrains.Rehost(waiting.TrainId, train.HostId);
                    if (migrated != null)
                    {
                        Program.Logger.Info("[UncoupleTrain] #" + migrated.Serial + ": " + ConsistName(migrated.TrainId) +
                            " is hosted by client " + train.HostId + " now; it carries the instruction on from " +
                            UncoupleRules.StatusText(migrated.Status) + ".");
                        AnnounceUncoupleTrains();
                    }
                }
            }
        }

        // A hosting client game reports its train has come apart: the train keeps its id, and the cars cut off become a
        // detached consist under a new one, standing secured without a controller.
        // The report is relayed to every other game so their copies of that train stay in step.
        private void HostedConsistChanged(Connection from, ConsistChangeData change, long nowMs)
        {
            int clientId = from.Data.ClientData.ID;
            int trainId = change.TrainId;
            HeldTrain train = HeldTrains.Get(trainId);
            string what = ConsistName(trainId);
            // The display name is stamped before any check, so even a refused report carries it;
            // an unknown train gives an empty name. Any refusal the sender put in is cleared.
            change.UserName = train?.DisplayName ?? string.Empty;
            change.UnixMs = nowMs;
            change.Refusal = string.Empty;
            // Location text for the logs: the remaining section's position to one decimal (NaN
            // when it was not described) and the unsigned speed turned from m/s to km/h, e.g. a
            // speed of -12.5 gives 45.0 km/h.
            string location = (change.Remaining?.Position ?? double.NaN).ToString("0.0", CultureInfo.InvariantCulture) +
                " m at " + (Math.Abs(change.SpeedAtSeparation) * 3.6).ToString("0.0", CultureInfo.InvariantCulture) + " km/h";

            // The checks run in order and the first one that fails names the refusal: unknown
            // train, wrong host, not an uncoupling, no remaining section, and last no cut-off
            // cars.
            if (train == null || train.HostId != clientId || change.Kind != ConsistChangeKind.Uncoupled ||
                change.Other == null || change.Remaining == null)
            {
                change.Refusal = train == null
                    ? "Train " + trainId + " is not one the session holds; the change is not taken."
                    : train.HostId != clientId
                        ? what + " is hosted by client " + train.HostId +
                          ", not by the game that reported the change; it is not taken."
                        : change.Kind != ConsistChangeKind.Uncoupled
                            ? "Only an uncoupling of a hosted train is taken here; a coupling of one is not."
                            : change.Remaining == null
                                ? "The train as it is left was not described; the change is not taken."
                                : "The cars cut off were not described, so there is no detached consist to keep.";
                LogCritical("[Consist] hosted change " + change.Sequence + " of " + what + " from client " + clientId +
                    " at " + location + " refused: " + change.Refusal);
                // The refusal goes back to the reporting game and to every dispatcher; neither the
                // roster nor the controls change.
                Packet refused = ConsistChangePacket(change);
                from.SendData(refused);
                BroadcastToDispatchers(refused);
                // An instruction named by the report is failed too, so it does not stay waiting
                // for a cut that was refused.
                if (change.InstructionSerial > 0)
                    FailUncouple(change.InstructionSerial, "The cut was not taken: " + change.Refusal);
                return;
            }

            // A mechanical failure overrides the rest: with one, no instruction is linked and no
            // remote grant is looked up.
            CouplerFailureBook.Order failure = MechanicalFailureOf(trainId, change);
            UncoupleInstructionData instruction = change.InstructionSerial > 0 && failure == null
                ? UncoupleTrains.Get(change.InstructionSerial) : null;
            // The instruction is dropped if it belongs to another train or is no longer active,
            // and the cut is then handled as if none were named.
            if (instruction != null)
                if (instruction.TrainId != trainId || !UncoupleRules.IsActive(instruction.Status)) instruction = null;
            // A report of the cut being taken is kept only when the cut it describes is the one the instruction is set on.
            if (instruction == null) change.InstructionSerial = 0;

            // The pending remote-uncouple request matching the report's request id is looked up;
            // its dispatcher, id and flags are copied onto the change, or cleared to empty, 0 and
            // false when there is none.
            ConsistControlsBook.PendingRemote grant = failure == null
                ? ConsistControls.TakeRemote(trainId, change.RemoteRequestId, ConsistControlKind.RemoteUncouple, nowMs)
                : null;
            change.RemoteBy = grant?.By ?? string.Empty;
            change.RemoteRequestId = grant?.RequestId ?? 0;
            change.RemoteEmergencyBoth = grant?.EmergencyBoth ?? false;
            change.RemoteNotify = grant?.Notify ?? false;
            // A mechanical separation is authorized by no one; otherwise the instruction's or the remote request's dispatcher is named.
            string dispatcher = instruction?.By ?? grant?.By;
            // Order of authorization: mechanical failure first, then a named dispatcher
            // (instruction before grant), else unauthorized. E.g. with an instruction by D and a
            // grant by E, D is named and the time is the instruction's creation time.
            change.Authorization = failure != null
                ? UncouplingAuthorization.MechanicalError
                : dispatcher != null ? UncouplingAuthorization.Authorized : UncouplingAuthorization.Unauthorized;
            change.AuthorizedBy = dispatcher ?? string.Empty;
            change.AuthorizedUnixMs = instruction != null ? instruction.CreatedUnixMs :
                grant != null ? grant.UnixMs : 0;
            change.AuthorizationReason = failure != null ? "Mechanical Failure – Separation of Coupled cars" :
                instruction != null ? "Uncouple Train #" + instruction.Serial + " by " + instruction.By :
                grant != null ? ConsistControlRules.RemoteUncoupled(grant.By) :
                "No dispatcher asked for this cut of a hosted train";

            // The remaining section's position and motion are recorded before the detached consist
            // is formed, and are kept even if forming it fails.
            HeldTrains.UpdatePosition(clientId, trainId, change.Remaining);
            TrainMotion.Note(trainId, change.Remaining.Position, change.Remaining.Speed);

            // The cut-off cars get a fresh client identity of type Operator, whose ID becomes the
            // detached consist's id.
            ServerClientData identity = new ServerClientData { ID = NextID(), Type = ClientType.Operator };
            // Detach is given the folder, display name, change sequence and reporting host; a null
            // result is read as the roster already holding that id.
            HeldTrain formed = HeldTrains.Detach(identity,
                DetachedFolder(change, train.OperatorData?.TrainFolder),
                change.Other, trainId, train.DisplayName, change.Sequence, clientId,
                DrivingOperatorIds(-1));
            if (formed == null)
            {
                change.Refusal = "The detached consist could not be kept: the roster already holds a train as ID " +
                    identity.ID + ".";
                LogCritical("[Consist] hosted change " + change.Sequence + " of " + what + " at " + location +
                    ": " + change.Refusal);
                // Without a detached consist the controls are still split, with -1 and no report
                // for the other side, and the remaining train is still relayed so other games let
                // go of the cut cars.
                ConsistControls.Uncoupled(trainId, change.Remaining, -1, null, change.Sequence);
                Packet none = ConsistChangePacket(change);
                from.SendData(none);
                BroadcastToDispatchers(none);
                RelayHostedReport(clientId, train.ClientData, change.Remaining);
                if (instruction != null) FailUncouple(instruction.Serial, change.Refusal);
                return;
            }
            // From here the change carries the new consist's id, so every packet built below names
            // it.
            change.OtherId = formed.ClientData.ID;
            // The controls of both sections are taken from the cut itself, before any new-end valves open.
            ConsistControls.Uncoupled(trainId, change.Remaining, change.OtherId, change.Other, change.Sequence);
            // New-end valves are opened only for an instruction, and only after the controls were
            // split from the cut.
            string endNote = instruction != null ? OpenNewEnds(instruction, trainId, change, nowMs) : string.Empty;
            TrainMotion.Note(change.OtherId, change.Other.Position, change.Other.Speed);
            // A mechanical failure opens its own kind of separation; otherwise both positions and
            // the speed at the cut are recorded. When no separation opens, no section is stamped.
            change.SeparationOpen = failure != null
                ? OpenMechanicalSeparation(trainId, change, failure, nowMs)
                : Separations.Open(trainId, change.Remaining.Position, change.OtherId, change.Other.Position,
                    change.SpeedAtSeparation, nowMs);
            if (change.SeparationOpen)
            {
                StampSeparation(trainId, change.Remaining);
                StampSeparation(change.OtherId, change.Other);
                // Detach may keep a TrainData object other than the report's; then that object is
                // stamped as well, so both carry the separation.
                if (!ReferenceEquals(formed.TrainData, change.Other))
                    StampSeparation(change.OtherId, formed.TrainData);
            }

            // Order of announcements: the reporter and dispatchers get the accepted change, every
            // connection gets the new roster entry and its position, then the held train is
            // announced and the remaining report relayed to the other connections.
            Packet accepted = ConsistChangePacket(change);
            from.SendData(accepted);
            BroadcastToDispatchers(accepted);
            Broadcast(RosterAnnouncement(formed.ClientData, formed.OperatorData, formed.AccountId));
            Broadcast(PacketBuilder.Init().SetType(ServerPacketType.CLIENT_UPDATE_POSITION)
                .AddData(formed.ClientData).AddData(formed.TrainData).Build());
            AnnounceHeldTrain(formed);
            RelayHostedReport(clientId, train.ClientData, change.Remaining);

            // Car counts come from the car maps; a missing map counts as 0 cars.
            string severed = ConsistCars.Describe(change.Remaining.CarMap) + " (" + (change.Remaining.CarMap?.Length ?? 0) + " cars)";
            string parted = ConsistCars.Describe(change.Other.CarMap) + " (" + (change.Other.CarMap?.Length ?? 0) + " cars)";
            LogCritical("[Consist] " + what + ", hosted by client " + clientId + ", uncoupled at " + location +
                ", change " + change.Sequence + ": it keeps its id, now " + severed + ", on Track " + change.Remaining.FrontRail + "; the cars cut off " +
                (change.OtherAhead ? "ahead" : "behind") + ", " + parted + ", are detached consist ID=" + formed.ClientData.ID + " " +
                "'" + formed.DisplayName + "' on Track " + change.Other.FrontRail + ", " +
                DetachedConsists.StatusText(formed.DetachedStatus, formed.TakeoverMode) + ", hosted by client " +
                formed.HostId + ", standing secured with no controller. " +
                (failure != null ? "Mechanical Failure – Separation of Coupled cars."
                    : change.Authorization == UncouplingAuthorization.Authorized
                        ? "Authorized by " + change.AuthorizedBy + ": " + change.AuthorizationReason + "."
                        : "UNAUTHORIZED: " + change.AuthorizationReason + ".") + endNote);
            VerifyUncoupling(trainId, train.OperatorData?.TrainFolder, change, nowMs);
            AnnounceConsistControls();

            // Exactly one path follows: a mechanical failure (remaining held by the server), an
            // instruction (its named controls), or neither (held only when the remote request
            // asked for both emergency brakes, otherwise the leading-end rule of KeepRemaining).
            if (failure != null)
            {
                MechanicalSeparation(trainId, change, failure, nowMs);
                KeepRemaining(trainId, change, "the server", true, "Mechanical failure: held", out string how);
                Program.Logger.Info("[Coupler] After mechanical failure #" + failure.Serial + ": " + what + " " + how +
                    "; detached consist ID=" + formed.ClientData.ID + " stands secured, " +
                    "Detached — Unassigned, for a dispatcher.");
                return;
            }
            // CouplersUncoupled runs only for a cut that was not a mechanical failure.
            CouplersUncoupled(trainId, change);
            if (instruction != null)
            {
                RegisteredUncouple(instruction, change, formed, nowMs);
                return;
            }
            // With no grant the name used is "a dispatcher", which covers an unauthorized cut as
            // well.
            KeepRemaining(trainId, change, grant?.By ?? "a dispatcher", change.RemoteEmergencyBoth,
                "Uncoupled by " + (grant?.By ?? "a dispatcher") + ": held", out string keeping);
            Program.Logger.Info("[Consist] remote: the uncoupling of " + what + " was dispatcher '" + ChatLog.OneLine(grant?.By ?? string.Empty) +
                "''s (request " + change.RemoteRequestId +
                ")" + (change.RemoteEmergencyBoth ? ", both sections on their emergency brake" : string.Empty) +
                (change.RemoteNotify ? ", every dispatcher notified" : string.Empty) + "; " + keeping +
                "; detached consist ID=" + formed.ClientData.ID +
                " stands secured, " + "Detached — Unassigned, for a dispatcher to assign AI, TFO or AI-TFO or to hold.");
        }

        // The connection of the given client, if that client is connected as a game.
        private Connection GameConnection(int clientId)
        {
            Connection found = null;
            ExecuteForEachConnection((id, connection) =>
            {
                // A connection with no client data counts as a dispatcher and so is never
                // returned; only Operator and AiHost types match.
                ClientType type = connection.Data?.ClientData?.Type ?? ClientType.Dispatcher;
                if (id == clientId && (type == ClientType.Operator || type == ClientType.AiHost))
                    found = connection;
            });
            return found;
        }

        // Passes a hosted uncoupled train's own report, recounted on both sides of its new end, to every client game but the one
        // that sent it, so no copy of that train is left with cars it has just let go of.
        private void RelayHostedReport(int hostId, ServerClientData train, TrainData report)
        {
            // Nothing is sent unless both the train's identity and the report are present.
            if (report == null || train == null) return;
            Packet relay = PacketBuilder.Init().SetType(ServerPacketType.CLIENT_UPDATE_POSITION).AddData(train).AddData(report).Build();
            ExecuteForEachConnection((id, connection) =>
            {
                // Only the id is tested: any connection whose id is not the host's gets the relay.
                if (id != hostId) connection.SendData(relay);
            });
        }

        // Opens the brake-pipe valves at the new ends that the instruction asks for, and says which were opened.
        private string OpenNewEnds(UncoupleInstructionData instruction, int trainId, ConsistChangeData change, long nowMs)
        {
            // Which section is ahead depends on OtherAhead: e.g. train 7 with cut cars 12 ahead
            // opens 12's rear valve and 7's front valve.
            int aheadId = change.OtherAhead ? change.OtherId : trainId;
            int behindId = change.OtherAhead ? trainId : change.OtherId;
            List<string> opened = new List<string>();
            // SetValve returns null on success; a refused valve is left out of the note and does
            // not fail the cut.
            if (instruction.AheadValveOpen &&
                ConsistControls.SetValve(aheadId, ConsistEnd.Rear, true, instruction.By, nowMs, out bool _) == null)
                opened.Add("the rear valve of the cars ahead");
            if (instruction.BehindValveOpen &&
                ConsistControls.SetValve(behindId, ConsistEnd.Front, true, instruction.By, nowMs, out bool _) == null)
                opened.Add("the front valve of the cars behind");
            // The note starts with a space so it can be appended straight to the log sentence;
            // when neither valve opened, even one that was asked for, it says both stayed closed.
            if (opened.Count != 0)
                return " Opened as instructed: " + string.Join(" and ", opened) + ".";
            return " Both new ends' valves closed.";
        }

        // Decides what becomes of the section that kept its id: a secured detached consist stays as it is, a cut at the
        // leading end of a running journey or track path (or any cut asked to hold) holds it where it stands.
        private void KeepRemaining(int trainId, ConsistChangeData change, string by, bool hold, string label, out string kept)
        {
            HeldTrain train = HeldTrains.Get(trainId);
            AiOrdersData orders = AiOrders.Get(trainId);
            // A running journey counts first; otherwise the active track path, if any, is what the
            // train is running.
            AiJourneyData running = AiJourneys.IsRunning(orders) ? orders.Journey : AiPaths.Active(orders);
            bool runsDown = orders?.Journey != null && orders.Journey.RunsDown;
            // Only a journey sets the direction. The cut is at the leading end when cars went
            // ahead of a train running up or behind one running down: e.g. OtherAhead true and
            // RunsDown false gives true.
            bool atLeadingEnd = change.OtherAhead != runsDown;
            // An unknown train or a secured detached section is left alone, even when a hold was
            // asked for.
            if (train == null || train.Detached && DetachedConsists.StandsSecured(train.DetachedStatus))
            {
                kept = "it stands secured as it was";
                return;
            }
            // Without hold, the train keeps its orders unless it is running something and its
            // leading end was cut off.
            if (!hold && (running == null || !atLeadingEnd))
            {
                kept = running == null
                    ? "it keeps its orders"
                    : "it keeps its " + (orders.Journey != null ? "journey" : "track path") + ": its leading end is where it was";
                return;
            }
            // label is read only when hold is set; callers passing hold false pass null for it.
            string why = hold
                ? label
                : "Uncoupled at its leading end: its " + (orders.Journey != null ? "journey" : "track path") +
                  " is held for a dispatcher to check";
            // Any refusal from the hold order is not passed on; the note still says the section is
            // held.
            HoldWhereItStands(trainId, change.Remaining, by, why);
            kept = "it is held where it stands (" + why + ")";
        }

        // Orders a train to hold at its leading end; returns the refusal, if any.
        private string HoldWhereItStands(int trainId, TrainData report, string by, string label)
        {
            // Front end = position plus front overhang; for a journey running down, the consist
            // length is taken off. E.g. position 100, overhang 2, length 50, running down: 52.
            double front = report == null ? double.NaN : report.Position + report.FrontOverhang;
            if (report != null && (AiOrders.Get(trainId)?.Journey?.RunsDown ?? false))
                front -= Math.Max(0d, report.ConsistLength);
            // A missing or non-finite front falls back to the report's position, or to 0 with no
            // report.
            if (double.IsNaN(front) || double.IsInfinity(front))
                front = report != null ? report.Position : 0d;

            AiOrdersData orders = AiOrders.Apply(new AiCommandData
            {
                TrainId = trainId,
                Kind = AiCommandKind.HoldAtLocation,
                Position = front,
                Label = label.Length > 60 ? label.Substring(0, 60) : label,
                DispatcherName = by
            }, AiTrainKindOf(trainId), DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), out string refusal);
            // Orders are announced only when Apply returned them; the refusal is returned either
            // way for the caller to check.
            if (orders != null) AnnounceAiOrders(orders);
            return refusal;
        }

        // The cut an instruction asked for has been made: it is registered with its separated section, and the
        // controls it names for both sections are put on.
        private void RegisteredUncouple(UncoupleInstructionData instruction, ConsistChangeData change, HeldTrain detached, long nowMs)
        {
            int separatedId = detached.ClientData.ID;
            string words = "Registered: " + ConsistName(instruction.TrainId) + " keeps cars " +
                ConsistCars.Describe(change.Remaining.CarMap) + "; the separated section is " + ConsistName(separatedId) +
                ", cars " + ConsistCars.Describe(change.Other.CarMap) + ".";
            UncoupleInstructionData registered;
            // Registered returns null when the instruction could not be registered, and then no
            // controls are put on.
            lock (uncoupleGate) registered = UncoupleTrains.Registered(instruction.Serial, separatedId, words, nowMs);
            if (registered == null) return;

            Program.Logger.Info("[UncoupleTrain] #" + registered.Serial + " VALIDATING SECTIONS: " + words +
                " Putting on: remaining " + UncoupleRules.ControlText(registered.RemainingControl) +
                ", separated " + UncoupleRules.ControlText(registered.SeparatedControl) + ".");
            AnnounceUncoupleTrains();
            // Controls are put on only after the registered state has been announced.
            ApplyUncoupleControls(registered, change);
        }

        // Puts on both sections' controls; the instruction completes at once unless some section waits on a takeover.
        private void ApplyUncoupleControls(UncoupleInstructionData instruction, ConsistChangeData change)
        {
            List<string> done = new List<string>();
            HashSet<int> waits = new HashSet<int>();
            // The separated section is tried only if the remaining one raised no refusal; a
            // refusal there fails the instruction but leaves in place what the remaining section
            // already had put on.
            string refusal = RemainingControl(instruction, change, waits, done) ?? SeparatedControl(instruction, waits, done);
            if (refusal != null)
            {
                FailUncouple(instruction.Serial, refusal);
                return;
            }

            string words = string.Join("; ", done);
            // No takeover asked means nothing to wait for, so the instruction completes now.
            if (waits.Count == 0)
            {
                CompleteUncouple(instruction.Serial, words);
                return;
            }

            // The waited ids are stored under the serial; CompleteUncouple removes them.
            lock (uncoupleGate) uncoupleWaitsOn[instruction.Serial] = waits;
            long nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            string waited = string.Join(" and ", waits.Select(ConsistName));
            UncoupleInstructionData detailed;
            lock (uncoupleGate)
                detailed = UncoupleTrains.Detail(instruction.Serial, words + "; waiting for " + waited + " to be taken over.", nowMs);
            Program.Logger.Info("[UncoupleTrain] #" + instruction.Serial + ": " + words + "; waiting for the takeover of " +
                waited + ".");
            if (detailed != null) AnnounceUncoupleTrains();
        }

        // Marks an instruction completed and drops whatever still waits on it.
        private void CompleteUncouple(int serial, string words)
        {
            long nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            UncoupleInstructionData completed;
            lock (uncoupleGate)
            {
                // Completing, dropping the wait set and dropping every takeover retry for this
                // serial happen under one lock, so no retry is left for a completed instruction.
                completed = UncoupleTrains.Complete(serial, "Completed: " + words + ".", nowMs);
                uncoupleWaitsOn.Remove(serial);
                // The keys are copied with ToList first because takeoverRetries is changed inside
                // the loop.
                foreach (int id in takeoverRetries.Where(r => r.Value.Serial == serial).Select(r => r.Key).ToList())
                    takeoverRetries.Remove(id);
            }
            // Complete returns null when nothing was completed; nothing is then logged or
            // announced, though the waits and retries are already gone.
            if (completed == null) return;

            LogCritical("[UncoupleTrain] #" + completed.Serial + " COMPLETED at " + Clock(nowMs) + ": " +
                UncoupleRules.Describe(completed, ConsistName(completed.TrainId)) + "; separated section " +
                ConsistName(completed.SeparatedId) + ". " + words + ".");
            AnnounceUncoupleTrains();
        }

        // Puts on the control the instruction names for the section that kept its id; returns the refusal, if any.
        private string RemainingControl(UncoupleInstructionData instruction, ConsistChangeData change, HashSet<int> waits, List<string> done)
        {
            int trainId = instruction.TrainId;
            HeldTrain train = HeldTrains.Get(trainId);
            AiOrdersData orders = AiOrders.Get(trainId);
            // secured: the section is a detached consist standing secured; only then is a takeover
            // asked for it, otherwise its orders are changed directly.
            bool secured = train != null && train.Detached && DetachedConsists.StandsSecured(train.DetachedStatus);
            string name = ConsistName(trainId);

            switch (instruction.RemainingControl)
            {
                case UncoupleControl.Hold:
                {
                    // Already secured counts as held; no hold order is issued.
                    if (secured)
                    {
                        done.Add(name + " stands secured (Hold)");
                        return null;
                    }
                    string refusal = HoldWhereItStands(trainId, change.Remaining, instruction.By,
                        "Uncouple Train #" + instruction.Serial + ": held");
                    if (refusal != null) return "The remaining section could not be held: " + refusal;
                    done.Add(name + " held where it stands (Hold)");
                    return null;
                }
                case UncoupleControl.Ai:
                {
                    if (secured)
                        return Takeover(trainId, TakeoverMode.Ai, null, instruction, waits, done, "the remaining section");
                    // With a journey, clearing it leaves the section to the AI; without one it
                    // keeps its orders or is held by the leading-end rule.
                    if (orders?.Journey != null)
                    {
                        AiOrdersData taken = AiOrders.Apply(new AiCommandData
                        {
                            TrainId = trainId,
                            Kind = AiCommandKind.ClearJourney,
                            DispatcherName = instruction.By
                        }, AiTrainKindOf(trainId), DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), out string refusal);
                        if (taken == null)
                            return "The remaining section's journey could not be taken off for the AI: " + refusal;
                        AnnounceAiOrders(taken);
                        done.Add(name + " is the AI's on Track 0, its journey taken off");
                        return null;
                    }
                    KeepRemaining(trainId, change, instruction.By, false, null, out string kept);
                    done.Add(name + " stays with the AI: " + kept);
                    return null;
                }
                case UncoupleControl.Tfo:
                {
                    if (secured)
                        return Takeover(trainId, TakeoverMode.Tfo, RouteFor(instruction.RemainingRoute, trainId, TakeoverMode.Tfo),
                            instruction, waits, done, "the remaining section");
                    if (UncoupleRules.HasRoute(instruction.RemainingRoute))
                    {
                        AiCommandData route = RouteFor(instruction.RemainingRoute, trainId, TakeoverMode.Tfo);
                        // The current journey's TFO id replaces the copied one when there is a
                        // journey, and its name fills an empty name.
                        route.Journey.TfoId = orders?.Journey?.TfoId ?? route.Journey.TfoId;
                        if (string.IsNullOrEmpty(route.Journey.Name))
                            route.Journey.Name = orders?.Journey?.Name ?? string.Empty;
                        // The route is checked by JourneyRefusal and then by Apply; either refusal
                        // fails the whole instruction.
                        string refusal = JourneyRefusal(trainId, route.Journey, true);
                        if (refusal != null) return "The remaining section's route was refused: " + refusal;
                        AiOrdersData running = AiOrders.Apply(route, AiTrainKindOf(trainId),
                            DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), out refusal);
                        if (running == null) return "The remaining section's route was refused: " + refusal;
                        AnnounceAiOrders(running);
                        ApplyJourneyActions(trainId);
                        done.Add(name + " runs " + AiJourneys.Describe(running.Journey) + " (TFO)");
                        return null;
                    }
                    KeepRemaining(trainId, change, instruction.By, false, null, out string kept);
                    done.Add(name + " stays a TFO: " + kept);
                    return null;
                }
                case UncoupleControl.AiTfo:
                {
                    if (secured)
                        return Takeover(trainId, TakeoverMode.AiTfo, RouteFor(instruction.RemainingRoute, trainId, TakeoverMode.AiTfo),
                            instruction, waits, done, "the remaining section");
                    AiCommandData path = RouteFor(instruction.RemainingRoute, trainId, TakeoverMode.AiTfo);
                    // The path's own check runs first; the check against this train runs only if
                    // that passes.
                    string refusal = AiPaths.Refusal(path.Journey) ?? AiPathRefusal(trainId, path.Journey);
                    if (refusal != null) return "The remaining section's track path was refused: " + refusal;
                    AiOrdersData running = AiOrders.Apply(path, AiTrainKindOf(trainId),
                        DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), out refusal);
                    if (running == null) return "The remaining section's track path was refused: " + refusal;
                    AnnounceAiOrders(running);
                    ApplyJourneyActions(trainId);
                    done.Add(name + " runs a " + AiPaths.Describe(running.AiPath) + " (AI-TFO)");
                    return null;
                }
                // Any other control leaves the section to the leading-end rule of KeepRemaining.
                default:
                {
                    KeepRemaining(trainId, change, instruction.By, false, null, out string kept);
                    done.Add(name + " as it is: " + kept);
                    return null;
                }
            }
        }

        // Asks for the takeover the instruction names for the separated section; returns the refusal, if any.
        private string SeparatedControl(UncoupleInstructionData instruction, HashSet<int> waits, List<string> done)
        {
            int separatedId = instruction.SeparatedId;
            TakeoverMode mode = UncoupleRules.TakeoverModeFor(instruction.SeparatedControl);
            // No takeover mode means the separated section stays as Detach left it, secured and
            // unassigned.
            if (mode == TakeoverMode.None)
            {
                done.Add(ConsistName(separatedId) + " stands secured, Detached — Unassigned (Hold)");
                return null;
            }

            bool reserve = instruction.SeparatedControl == UncoupleControl.ReserveForPlayer;
            // The reservation is recorded against the separated id before the takeover is asked,
            // and stays recorded even if the takeover is refused.
            if (reserve)
                lock (uncoupleGate) reservations[separatedId] = instruction;
            // A route is passed only for controls that need one.
            return Takeover(separatedId, mode,
                UncoupleRules.NeedsRoute(instruction.SeparatedControl) ? RouteFor(instruction.SeparatedRoute, separatedId, mode) : null,
                instruction, waits, done, reserve ? "the separated section (Reserve for Player)" : "the separated section");
        }

        // A copy of an instruction's route made out for one section and the takeover mode it runs under.
        private static AiCommandData RouteFor(AiCommandData route, int sectionId, TakeoverMode mode)
        {
            // A route without a journey yields null, so no journey goes with the takeover.
            if (route?.Journey == null) return null;
            AiCommandData copy = route.Copy();
            copy.TrainId = sectionId;
            // The copy is retargeted: AI-TFO gets a track path with the id from AiPaths, any other
            // mode a journey with TFO id "dc" plus the section id, e.g. section 12 gives "dc12".
            copy.Kind = mode == TakeoverMode.AiTfo ? AiCommandKind.SetAiPath : AiCommandKind.SetJourney;
            copy.Journey.TfoId = mode == TakeoverMode.AiTfo
                ? AiPaths.IdOf(sectionId)
                : "dc" + sectionId.ToString(CultureInfo.InvariantCulture);
            return copy;
        }

        // Asks for a section to be taken over; on success the section is added to those the instruction waits on.
        private string Takeover(int id, TakeoverMode mode, AiCommandData route, UncoupleInstructionData instruction,
            HashSet<int> waits, List<string> done, string what)
        {
            // The request carries the route's journey and label, if any, and the instruction's
            // dispatcher.
            AiCommandData command = new AiCommandData { TrainId = id, Kind = AiCommandKind.RequestTakeover, TakeoverMode = mode };
            command.Journey = route?.Journey;
            command.Label = route?.Label ?? string.Empty;
            command.DispatcherName = instruction.By;
            string refusal = RequestTakeover(command);
            if (refusal != null)
                return "The takeover of " + what + " (" + ConsistName(id) + ") by " + TakeoverRules.ModeWords(mode) +
                    " was refused: " + refusal;

            // Only a takeover that was not refused is waited on; waits is a set, so a section is
            // counted once.
            waits.Add(id);
            // The note names the route by its label, or by its journey's description when the
            // label is empty.
            done.Add(ConsistName(id) + " asked of " + TakeoverRules.ModeWords(mode) +
                (route?.Journey != null
                    ? " on " + (string.IsNullOrEmpty(route.Label) ? AiJourneys.Describe(route.Journey) : route.Label)
                    : string.Empty));
            return null;
        }
    }
}
