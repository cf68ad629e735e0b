/*
 * Keeps track of the two sections of a player's split train. It decides whether the player may be
 * moved into the other section, records the move the player's game reports, and handles a
 * dispatcher's authorization to move through a lock held by the section's controller.
 * SectionFactsOf gathers the state of both trains into one snapshot, and SectionRules judges it.
 * TransferSection records a grant in the Sections book, and the player's game then makes the move.
 * SectionTransferred records the reported move and SectionTransferFailed records a failure.
 * TickSections lapses stale authorizations and grants and reports lock changes. SectionGone clears
 * the book when a train disappears.
 */
using Multiplayer.Data;
using Multiplayer;
using Server.Logging;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SectionController = Multiplayer.Data.SectionController;
using Packet = Multiplayer.Data.Packet;
using PacketBuilder = Multiplayer.Data.PacketBuilder;

namespace Server.Multiplayer
{
    internal partial class Server
    {
        /// <summary>
        /// Builds the snapshot that SectionRules.TransferRefusal and AuthorizeRefusal judge. A
        /// negative sectionId means no section, so half stays null. Every section-dependent field
        /// then takes its empty value: SectionHere and SectionOfPlayer are false, Controller is
        /// None, Mode is Automatic and SectionName is empty. PlayerHere needs a connection with
        /// train data, and the player's own id must not itself be a held train. An unknown speed is
        /// NaN rather than zero, so it cannot pass for standing still.
        /// </summary>
        private SectionRules.Facts SectionFactsOf(int playerId, int sectionId, long now)
        {
            Connection owner = PlayerConnection(playerId);
            TrainData own = owner?.Data?.TrainData;
            // The guard keeps a negative id from ever being looked up as a held train.
            HeldTrain half = sectionId >= 0 ? HeldTrains.Get(sectionId) : null;
            // SectionName prefers the held train's own display name and falls back to the
            // generated detached-consist name for that id.
            var facts = new SectionRules.Facts
            {
                PlayerHere = owner != null && own != null && HeldTrains.Get(playerId) == null,
                SectionId = sectionId,
                SectionName = half != null && !string.IsNullOrEmpty(half.DisplayName) ? half.DisplayName : sectionId >= 0 ? HeldTrainDisplayName.ForDetachedConsist(sectionId) : string.Empty,
                // Only a detached section standing still is there to be moved into.
                SectionHere = half != null && half.Detached && half.State == HeldTrainState.Kept,
                // Either recorded hold counts: the player's own detach or the section's own split.
                SectionOfPlayer = half != null && (Sections.PlayerOf(sectionId) == playerId || half.ParentId == playerId),
                // The player's game hosts the section.
                HostedByPlayer = half != null && half.HostId == playerId,
                Controller = half == null ? SectionController.None : SectionRules.ControllerOf(half.DetachedStatus, half.TakeoverMode),
                Mode = half != null ? half.TakeoverMode : TakeoverMode.Automatic,
                AssignedBy = half?.TakeoverBy ?? string.Empty,
                // A dispatcher's authorization into the section stands.
                OverrideStands = Sections.OverrideStands(playerId, sectionId, now),
                // A transfer is in hand until the player's game reports moving into it, or comes back refusing.
                TransferInHand = Sections.GrantedTo(playerId) != null,
                RecoupleSerial = RecoupleInHandFor(playerId, sectionId),
                // The player's named work in hand also keeps the button away -- as does the other section's.
                WorkInHand = SectionWorkInHand(playerId, sectionId),
                SeparationHeld = Separations.IsOpen(playerId) || (sectionId >= 0 && Separations.IsOpen(sectionId)) || (own != null && own.SeparationHold != SeparationHoldState.None) || (half?.TrainData?.SeparationHold ?? SeparationHoldState.None) != SeparationHoldState.None,
                PlayerSpeed = own != null ? own.Speed : double.NaN,
                SectionSpeed = (double?)half?.TrainData?.Speed ?? double.NaN
            };
            return facts;
        }

        /// <summary>
        /// Returns the serial of the first recouple in hand that names the player, or the section
        /// when its id is not negative, as requester or target. It returns 0 when there is none, so
        /// callers test for a value above zero. Example: with player 5 and section 9, a recouple
        /// from 9 to 12 matches and its serial is returned.
        /// </summary>
        private int RecoupleInHandFor(int playerId, int sectionId)
        {
            foreach (RecoupleData data in Recouples.InHand())
            {
                // The section test is guarded so that a section id of -1 never matches a recouple
                // whose ids happen to be -1.
                if (data.RequesterId == playerId || data.TargetId == playerId || (sectionId >= 0 && (data.RequesterId == sectionId || data.TargetId == sectionId)))
                {
                    return data.Serial;
                }
            }
            return 0;
        }

        /// <summary>
        /// The name of the consist work in hand on the player's train or its other section -- what keeps
        /// the player from new commands of their own while that work runs.
        /// </summary>
        private string SectionWorkInHand(int playerId, int sectionId)
        {
            // The player's train is checked before the section, so when both have work in hand the
            // player's own work is named. A negative section id is skipped. Null means nothing
            // keeps the player waiting.
            int[] ids = new int[] { playerId, sectionId };
            foreach (int id in ids)
            {
                if (id < 0)
                {
                    continue;
                }
                UncoupleInstructionData uncouple = UncoupleTrains.Active(id);
                // An uncouple counts only while its status is active. A consist operation counts
                // whenever one is returned, so on the same train an active uncouple is named
                // before any consist operation.
                if (uncouple != null && UncoupleRules.IsActive(uncouple.Status))
                {
                    return "An Uncouple Train (#" + uncouple.Serial.ToString() + ") is in hand on " + ConsistName(id) + ": wait for it to finish.";
                }
                ConsistOperationData operation = ConsistOperations.Active(id);
                if (operation != null)
                {
                    return "A consist operation (#" + operation.Serial.ToString() + ") is in hand on " + ConsistName(id) + ": wait for it to finish, or cancel it.";
                }
            }
            return null;
        }

        /// <summary>
        /// The models a section's cars are of, named for a section refusal: the section's own model first, then the
        /// other models of it, joined as "X + Y".
        /// </summary>
        private static string ModelsOf(HeldTrain held)
        {
            // A null section gives an empty string, so callers can splice the result into text
            // without checking it.
            if (held == null)
            {
                return string.Empty;
            }
            // The section's own model, taken from its operator folder. It also stands in for any
            // car scope that has no folder of its own.
            string own = CarGrouping.ModelOf(held.OperatorData?.TrainFolder);
            // The held record's car map is preferred, and the train data's car map is used only
            // when the held record has none.
            int[] map = held.CarMap ?? held.TrainData?.CarMap;
            if (map == null)
            {
                // Without any car map, only the section's own model can be named.
                return own;
            }
            // Each scope in the car map becomes a model, using its scope folder or the own model
            // when that folder is missing. Duplicates that differ only in case are dropped,
            // keeping the first spelling seen. Example: scopes resolving to "X", "Y" and "x" give
            // X and Y.
            List<string> models = ConsistCars.ScopesOf(map).Select(scope => ConsistCars.ScopeFolderOf(held.TrainData?.ScopeFolders, scope)?.TrainFolder).Select(folder => string.IsNullOrEmpty(folder) ? own : CarGrouping.ModelOf(folder)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // A map with no scopes yields an empty list, so the own model is returned instead of
            // an empty string.
            return models.Count != 0 ? string.Join(" + ", models) : own;
        }

        /// <summary>
        /// A section event told to the player it concerns and to the dispatchers: what one reads in the section
        /// panel's log; <paramref name="note"/> is the log line itself.
        /// </summary>
        private void TellSection(SectionEvent what, int playerId, int sectionId, string by, string note, string reason = null)
        {
            // The player's id travels in TrainId and the section's id in OtherId, with the event
            // in Value as a byte. Null texts become empty strings so no field of the notice is
            // null.
            var notice = new ConsistControlCommandData
            {
                Kind = ConsistControlKind.SectionNotice,
                TrainId = playerId,
                OtherId = sectionId,
                Value = (byte)what,
                By = by ?? string.Empty,
                Note = note ?? string.Empty,
                Refusal = reason ?? string.Empty,
                UnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            };
            // The dispatchers get the notice first. The player gets a separately built packet, and
            // only if they are connected.
            BroadcastToDispatchers(PacketBuilder.Init().SetType(PacketType.CONSIST_CONTROL_COMMAND).AddData(notice).Build());
            PlayerConnection(playerId)?.SendData(PacketBuilder.Init().SetType(PacketType.CONSIST_CONTROL_COMMAND).AddData(notice).Build());
        }

        /// <summary>
        /// The player has just split their train (<paramref name="detached"/> is the section): the two sections
        /// are recorded as one transfer book's two sections.
        /// </summary>
        private void SectionSplit(int playerId, HeldTrain detached, ConsistChangeData change, long now)
        {
            // Without the detached section's client data there is no id to record, so the split is
            // not booked at all.
            ClientData otherData = detached?.ClientData;
            if (otherData == null)
            {
                return;
            }
            int otherId = otherData.ID;
            // Books the player and the new section as the two sections of one transfer book.
            Sections.Split(playerId, otherId, now);
            SectionLockState known = default(SectionLockState);
            // Primes the lock state as unlocked with the player in control. TickSections then
            // reports a lock only when it differs from this starting point.
            Sections.Told(playerId, otherId, SectionLockState.None, SectionController.Player, out known);
            // Example: splitting off a section of 4 cars of one model gives "… (Model, 4 pieces)
            // stands secured …". A section with no car map counts 0 pieces.
            string note = string.Format("{0} was split: {1} ({2}, {3} pieces) stands secured as the other section; ", ConsistName(playerId), detached.DisplayName, ModelsOf(detached), detached.CarMap?.Length ?? 0) + "the player may choose either section while both stand secured.";
            Program.Logger.Info("[Section] SPLIT at " + Clock(now) + ": " + note);
            TellSection(SectionEvent.Split, playerId, otherId, string.Empty, note);
            // Stamps the player's remaining train as a section, after the book entry exists.
            StampSection(playerId, change.Remaining);
        }

        /// <summary>
        /// A player command to be moved into their other section. Refused on the player's game's word, or at once
        /// with a named reason when the server knows the move is not there to be made.
        /// </summary>
        private string TransferSection(Connection from, ConsistControlCommandData command, bool dispatcher, string by, long now)
        {
            // A dispatcher names the player's train in TrainId, while a player can only ask for
            // their own train.
            int playerId = dispatcher ? command.TrainId : from.Data.ClientData.ID;
            // An explicit OtherId wins. Otherwise the section recorded in the book is used, and -1
            // stands for no split at all.
            int sectionId = command.OtherId >= 0 ? command.OtherId : Sections.Get(playerId)?.OtherSectionId ?? -1;
            string who = dispatcher ? "dispatcher '" + ChatLog.OneLine(by) + "'" : "the player " + ConsistName(playerId);
            string subject = dispatcher ? who + " asked for " + ConsistName(playerId) + " to be moved into" : who + " asked to be moved into";
            SectionRules.Facts facts = SectionFactsOf(playerId, sectionId, now);
            // Only a dispatcher's command, with the player present, is checked for staleness. Its
            // consist sequence must match the player's current one, so the rules can refuse a
            // command aimed at a train that has changed since the dispatcher saw it.
            if (dispatcher && facts.PlayerHere)
            {
                int current = PlayerConnection(playerId)?.Data?.TrainData?.ConsistSequence ?? 0;
                facts.Stale = command.ConsistSequence != current;
                facts.AskedSequence = command.ConsistSequence;
                facts.Sequence = current;
            }
            // An unsplit train is refused with a fixed reason, without consulting the rules.
            string refusal = sectionId < 0 ? "The player's train has no other section to be moved into: it has not been split." : SectionRules.TransferRefusal(facts);
            // The cab the end was asked for must exist, and be a leading one.
            if (refusal == null && command.FrontCar >= 0)
            {
                // A negative FrontCar means the cab is chosen automatically, so no cab check is
                // made.
                PlayerLocationData location = HeldTrains.Get(sectionId)?.TrainData?.PlayerLocation;
                PlayerLocationCab cab = location?.CabOf(command.FrontCar);
                string label = CarLabel(sectionId, HeldTrains.Get(sectionId)?.TrainData, command.FrontCar);
                // The cab is checked only when the section's player location is known. Without a
                // location, the check is skipped rather than refusing the move.
                if (location != null && cab == null)
                {
                    refusal = PlayerLocations.NotACab(label, ModelsOf(HeldTrains.Get(sectionId)));
                }
                else if (cab != null && !cab.Leading)
                {
                    // "Is Leading" honoured at the server too: a cab may only be one the player can actually drive from.
                    refusal = PlayerLocations.NotLeading(label, cab.FacesDown);
                }
            }
            // A refusal is logged, told with its reason to the player and the dispatchers, and
            // returned to the caller.
            if (refusal != null)
            {
                Program.Logger.Info("[Section] TRANSFER REFUSED at " + Clock(now) + ": " + subject + " " + (sectionId >= 0 ? ConsistName(sectionId) : "its other section") + ": " + refusal);
                TellSection(SectionEvent.TransferRefused, playerId, sectionId, by, (dispatcher ? "Transfer Player to Section" : "The player's section transfer") + " refused.", refusal);
                return refusal;
            }
            // While the section's controller holds it the move goes only through a dispatcher's Authorize Control Transfer.
            bool usesOverride = SectionRules.Locks(facts.Controller);
            // The grant records everything the later report must be matched against: the request
            // id, the section, the chosen cab and who asked.
            var grant = new PlayerSectionBook.Granted
            {
                RequestId = command.RequestId,
                SectionId = sectionId,
                CarKey = command.FrontCar,
                By = by ?? string.Empty,
                Dispatcher = dispatcher,
                UsesOverride = usesOverride,
                Trigger = dispatcher ? CabTransferTrigger.Dispatcher : CabTransferTrigger.Player,
                UnixMs = now
            };
            // The book can still refuse, for example when a grant is already held. That refusal
            // goes back to the caller without a log line or a notice.
            refusal = Sections.Grant(playerId, grant);
            if (refusal != null)
            {
                return refusal;
            }
            // A move through the lock ends the section controller's control.
            if (usesOverride)
            {
                // Ending the controller's control only after the grant succeeds leaves a refused
                // move's takeover untouched.
                EndSectionControl(playerId, sectionId, facts, now);
            }
            // The Result goes only to the player's game, which makes the move. The command's
            // request id and consist sequence are echoed so the game can match the answer to its
            // request.
            PlayerConnection(playerId)?.SendData(PacketBuilder.Init().SetType(PacketType.CONSIST_CONTROL_COMMAND).AddData(new ConsistControlCommandData
            {
                Kind = ConsistControlKind.Result,
                RequestId = command.RequestId,
                TrainId = playerId,
                OtherId = sectionId,
                FrontCar = command.FrontCar,
                By = by ?? string.Empty,
                Value = (byte)grant.Trigger,
                ConsistSequence = command.ConsistSequence,
                UnixMs = now
            }).Build());
            // The override's giver is looked up from the book, with "a dispatcher" as the fallback
            // when no override can be found.
            string note = subject + " " + ConsistName(sectionId) + " (" + ModelsOf(HeldTrains.Get(sectionId)) + ")" + (command.FrontCar >= 0 ? ", the cab of car " + CarLabel(sectionId, HeldTrains.Get(sectionId)?.TrainData, command.FrontCar) : ", its cab automatic") + (usesOverride ? ", through the lock on the Authorize Control Transfer " + (Sections.Get(playerId)?.Override?.By ?? "a dispatcher") + " gave" : string.Empty) + string.Format(" (request {0}): granted; the player's game makes it.", command.RequestId);
            Program.Logger.Info("[Section] TRANSFER GRANTED at " + Clock(now) + ": " + note);
            TellSection(SectionEvent.TransferAccepted, playerId, sectionId, by, note);
            return null;
        }

        /// <summary>
        /// A dispatcher's Authorize Control Transfer has just carried the player across: the section's controller
        /// ends its control and the section stands there until the player drives it off. Taken over or moved
        /// together: the record is taken out either way.
        /// </summary>
        private void EndSectionControl(int playerId, int sectionId, SectionRules.Facts facts, long now)
        {
            // The name is read before taking the lock, from the override that allowed the move.
            string endedBy = Sections.Get(playerId)?.Override?.By ?? "a dispatcher";
            // takeoverGate keeps this release from interleaving with other changes to the
            // section's takeover.
            lock (takeoverGate)
            {
                HeldTrain held = HeldTrains.Get(sectionId);
                // Nothing is ended unless the section is detached and either taken over or moved
                // together. Any other state has no controller's control to end.
                if (held == null || !held.Detached || (!TakeoverRules.IsTakenOver(held.DetachedStatus) && held.DetachedStatus != DetachedConsistStatus.MovedTogether))
                {
                    return;
                }
                // The takeover is forgotten, and the section is set to Stopped under Automatic
                // mode. The current takeover serial is passed along with the change.
                Takeovers.Forget(sectionId);
                string reason = TakeoverRules.Controller(held.TakeoverMode) + " control ended by " + endedBy + "'s Authorize Control Transfer: the player " + ConsistName(playerId) + " is moved in.";
                HeldTrain released = HeldTrains.SetTakeover(sectionId, DetachedConsistStatus.Stopped, TakeoverMode.Automatic, endedBy, now, reason, held.TakeoverSerial);
                // The section's AI orders are reset for the takeover and announced before the new
                // held record.
                AnnounceAiOrders(AiOrders.ResetForTakeover(sectionId, endedBy, now));
                AnnounceHeldTrain(released);
                // The uncouple note is made only when the release produced a record.
                if (released != null)
                {
                    NoteUncoupleTakeover(sectionId, DetachedConsistStatus.Stopped, reason);
                }
                // The log reads the status from held, captured before the release, so it states
                // what control was ended.
                LogCritical("[Section] CONTROL TRANSFER at " + Clock(now) + ": " + DescribeConsist(released ?? held) + " was " + DetachedConsists.StatusText(held.DetachedStatus, held.TakeoverMode) + " (assigned by " + facts.AssignedBy + "); " + reason + " It stops on its emergency brake where it stands.");
            }
        }

        /// <summary>
        /// The player's own train has just changed, which <paramref name="change"/> carries: the player's game
        /// made the move into the other section; the server records what it reports.
        /// </summary>
        private void SectionTransferred(Connection from, ConsistChangeData change, long now)
        {
            // The player is always the sender, because only the player's game reports its own
            // move.
            int playerId = from.Data.ClientData.ID;
            string byName = from.Data.OperatorData?.UserName ?? string.Empty;
            // The report is stamped with the server's id, name and time. Its refusal is cleared,
            // so an accepted report goes out with an empty refusal.
            change.TrainId = playerId;
            change.UserName = byName;
            change.UnixMs = now;
            change.Refusal = string.Empty;
            // The player's own train is replaced before the section is checked. Even a report that
            // is not registered updates the player's train.
            if (change.Remaining != null)
            {
                from.Data.TrainData = change.Remaining;
                TrainMotion.Note(playerId, change.Remaining.Position, change.Remaining.Speed);
            }
            // The other section must be a detached consist the player's game hosts, with the cars left described.
            HeldTrain other = change.OtherId >= 0 ? HeldTrains.Get(change.OtherId) : null;
            // The checks run in order: the section must be held, detached and hosted by this
            // player's game, and the cars left must be described.
            if (other == null || !other.Detached || other.HostId != playerId || change.Other == null)
            {
                // The refusal names the first check that failed, in the same order as the checks.
                change.Refusal = other == null ? "Train " + change.OtherId.ToString() + " is not a train the server holds." : !other.Detached ? "Train " + change.OtherId.ToString() + " is not a detached consist." : other.HostId != playerId ? "Detached consist " + change.OtherId.ToString() + " is hosted by client " + other.HostId.ToString() + ", not by the player's game." : "The cars left were not described.";
                LogCritical("[Section] TRANSFER NOT REGISTERED: " + ConsistName(playerId) + " reported moving into train " + change.OtherId.ToString() + ": " + change.Refusal + " Its own report is taken as it is.");
                // A refused report still goes back to the player and the dispatchers, and the
                // player's train is relayed. The section's records are not changed.
                Packet refused = ConsistChangePacket(change);
                from.SendData(refused);
                BroadcastToDispatchers(refused);
                RelayConsistReport(from, change.Remaining);
                return;
            }
            int sectionId = change.OtherId;
            TrainMotion.Note(sectionId, change.Other.Position, change.Other.Speed);
            // If the exchange returns no record, the record from before the change is announced
            // instead.
            HeldTrain transferred = HeldTrains.Exchanged(sectionId, change.Other, change.Sequence) ?? other;
            ConsistControls.Exchanged(playerId, change.Remaining, sectionId, change.Other, change.Sequence);
            // These flags only decide whether adapters and couplers are announced again below.
            bool adaptersMoved = Adapters.Exchanged(playerId, change.Remaining?.CarMap, sectionId, change.Other.CarMap, change.Sequence);
            bool couplersMoved = Couplers.Exchanged(playerId, change.Remaining?.CarMap, sectionId, change.Other.CarMap, change.Sequence);
            // The grant is read before Sections.Transferred so the note can still name who asked.
            // ended is any override the move used up.
            PlayerSectionBook.Granted asked = Sections.GrantedTo(playerId);
            PlayerSectionBook.Override ended = Sections.Transferred(playerId, sectionId, now);
            Packet packet = ConsistChangePacket(change);
            from.SendData(packet);
            BroadcastToDispatchers(packet);
            AnnounceHeldTrain(transferred);
            // Everyone gets the exchanged section under its new record.
            Broadcast(PacketBuilder.Init().SetType(PacketType.CLIENT_UPDATE_POSITION).AddData(transferred.ClientData).AddData(transferred.TrainData).Build());
            StampSection(playerId, change.Remaining);
            RelayConsistReport(from, change.Remaining);
            AnnounceConsistControls();
            if (adaptersMoved)
            {
                AnnounceAdapters();
            }
            if (couplersMoved)
            {
                AnnounceCouplers();
            }
            // Without a grant, the move came from the player's game on its own.
            string asker = asked == null ? "the player's game" : asked.Dispatcher ? "dispatcher '" + ChatLog.OneLine(asked.By) + "'" : "the player";
            string note = ConsistName(playerId) + " is now the cars " + ConsistName(sectionId) + " had: " + ConsistCars.Describe(change.Remaining?.CarMap) + " (" + (change.Remaining?.CarMap?.Length ?? 0) + " pieces) at " + (change.Remaining?.Position ?? double.NaN).ToString("0.0", CultureInfo.InvariantCulture) + " m; " + transferred.DisplayName + " is the cars left, " + ConsistCars.Describe(change.Other.CarMap) + " (" + ModelsOf(transferred) + ") at " + change.Other.Position.ToString("0.0", CultureInfo.InvariantCulture) + " m, standing secured, " + DetachedConsists.StatusText(transferred.DetachedStatus, transferred.TakeoverMode) + "; asked by " + asker + (ended != null ? ", through the lock on the Authorize Control Transfer " + ended.By + " gave at " + Clock(ended.UnixMs) + " -- used up" : string.Empty) + ".";
            LogCritical(string.Format("[Section] TRANSFERRED at {0}, change {1}: {2}", Clock(now), change.Sequence, note));
            TellSection(SectionEvent.Transferred, playerId, sectionId, asked?.By ?? byName, note);
            SectionLockState known = default(SectionLockState);
            // Records the new controller with an unlocked state, so TickSections compares later
            // changes against the section as it now stands.
            Sections.Told(playerId, sectionId, SectionLockState.None, SectionRules.ControllerOf(transferred.DetachedStatus, transferred.TakeoverMode), out known);
        }

        /// <summary>
        /// A move into the other section has failed: the grant ends, and the player and the dispatchers are told.
        /// </summary>
        private void SectionTransferFailed(int playerId, ConsistControlCommandData result, long now)
        {
            // The grant is ended only if its request id matches. Null means there is no such
            // grant, and nothing is logged or told.
            PlayerSectionBook.Granted asked = Sections.EndGrant(playerId, result.RequestId);
            if (asked == null)
            {
                return;
            }
            // An empty refusal is reported as "no reason given", so the log never ends on a blank.
            string reason = string.IsNullOrEmpty(result.Refusal) ? "no reason given" : result.Refusal;
            LogCritical(string.Format("[Section] TRANSFER FAILED at {0}: {1} could not be moved into {2} (request {3}, asked by ", Clock(now), ConsistName(playerId), ConsistName(asked.SectionId), asked.RequestId) + (asked.Dispatcher ? "dispatcher '" + ChatLog.OneLine(asked.By) + "'" : "the player") + "): " + ChatLog.OneLine(reason) + " Both sections stand secured as they were.");
            TellSection(SectionEvent.TransferFailed, playerId, asked.SectionId, asked.By, "The section transfer failed: both sections stand secured as they were; the dispatchers are told.", reason);
        }

        /// <summary>
        /// A dispatcher's Authorize Control Transfer: lets the player move in through the lock of "Is Controlled" on
        /// a section once, or withdraws it.
        /// </summary>
        private string AuthorizeControlTransfer(ConsistControlCommandData command, string by, string who, long now)
        {
            // A Value of 0 withdraws the player's authorization, and any other value gives one.
            int playerId = command.TrainId;
            if (command.Value == 0)
            {
                PlayerSectionBook.Override removed = Sections.Revoke(playerId);
                if (removed == null)
                {
                    // Withdrawing when nothing stands is answered with this refusal.
                    return "No Authorize Control Transfer stands for " + ConsistName(playerId) + ".";
                }
                string withdrawn = who + " withdrew the Authorize Control Transfer " + removed.By + " gave for " + ConsistName(playerId) + " into " + ConsistName(removed.SectionId) + ": section switching is locked again.";
                Program.Logger.Info("[Section] OVERRIDE REVOKED at " + Clock(now) + ": " + withdrawn);
                TellSection(SectionEvent.OverrideRevokedNotified, playerId, removed.SectionId, by, withdrawn);
                return null;
            }
            // The section is resolved the same way as in TransferSection: an explicit OtherId
            // wins, then the book's other section, then -1.
            int sectionId = command.OtherId >= 0 ? command.OtherId : Sections.Get(playerId)?.OtherSectionId ?? -1;
            SectionRules.Facts facts = SectionFactsOf(playerId, sectionId, now);
            // As in TransferSection, an unsplit train is refused with a fixed reason before any
            // rule is consulted.
            string refusal = sectionId < 0 ? "The player's train has no other section: it has not been split." : SectionRules.AuthorizeRefusal(facts);
            if (refusal != null)
            {
                Program.Logger.Info("[Section] OVERRIDE REFUSED at " + Clock(now) + ": " + who + " asked to authorize a control transfer of " + ConsistName(playerId) + ": " + refusal);
                // Refused authorizations are logged and returned, but no section notice is sent.
                return refusal;
            }
            // The book sets the authorization's expiry, which the note quotes as a clock time.
            PlayerSectionBook.Override gave = Sections.Authorize(playerId, sectionId, by, now);
            string note = who + " authorized a control transfer of " + ConsistName(playerId) + " into " + ConsistName(sectionId) + ", " + SectionRules.LockWords(facts.Controller, facts.Mode) + " Controlled" + (string.IsNullOrEmpty(facts.AssignedBy) ? string.Empty : " as " + facts.AssignedBy + " assigned it") + ": the player may be moved into it once, by their controls or a Transfer Player to Section, until " + Clock(gave.ExpiresUnixMs) + " " + string.Format("({0} minutes); the {1}'s control ends as they are moved.", 10, SectionRules.LockWords(facts.Controller, facts.Mode));
            LogCritical("[Section] OVERRIDE AUTHORIZED at " + Clock(now) + ": " + note);
            TellSection(SectionEvent.OverrideGiven, playerId, sectionId, by, note);
            return null;
        }

        /// <summary>
        /// Runs three passes in order: lapse unused or unneeded authorizations, give up unanswered
        /// grants, then report each player's lock changes.
        /// </summary>
        private void TickSections(long now)
        {
            // Authorizations that went unused, or whose section is no longer locked, lapse.
            foreach (KeyValuePair<int, PlayerSectionBook.Override> lapsed in Sections.Lapse(now, (player, section) => SectionLocked(player, section, out SectionController ignored)))
            {
                // An expired authorization is blamed on time. Any other lapse comes from the lock
                // predicate, which is SectionLocked, now being false.
                string why = lapsed.Value.ExpiresUnixMs <= now ? string.Format("unused for {0} minutes", 10) : ConsistName(lapsed.Value.SectionId) + " is no longer locked by an AI/TFO";
                string note = "The Authorize Control Transfer " + lapsed.Value.By + " gave for " + ConsistName(lapsed.Key) + " into " + ConsistName(lapsed.Value.SectionId) + " lapsed: " + why + ".";
                Program.Logger.Info("[Section] OVERRIDE LAPSED at " + Clock(now) + ": " + note);
                TellSection(SectionEvent.OverrideLapsed, lapsed.Key, lapsed.Value.SectionId, lapsed.Value.By, note);
            }
            // Grants the player's game never answered are given up.
            foreach (KeyValuePair<int, PlayerSectionBook.Granted> expired in Sections.ExpireGrants(now))
            {
                // The text quotes 90 s. The timeout itself is decided by Sections.ExpireGrants.
                string why = string.Format("no word from the player's game within {0} s", 90);
                LogCritical(string.Format("[Section] TRANSFER GIVEN UP at {0}: {1} into {2} (request {3}): {4}.", Clock(now), ConsistName(expired.Key), ConsistName(expired.Value.SectionId), expired.Value.RequestId, why));
                TellSection(SectionEvent.TransferFailed, expired.Key, expired.Value.SectionId, expired.Value.By, "The section transfer was given up.", why);
            }
            // Each player's section lock, told when it changes.
            SectionLockState known = default(SectionLockState);
            // A player is told only when Told accepts the state, the section exists and the state
            // differs from the last one known. OverrideAuthorized is never told here, because
            // AuthorizeControlTransfer sends its own notice.
            foreach (PlayerSectionBook.Entry entry in Sections.All())
            {
                int sectionId = entry.OtherSectionId;
                SectionController controller;
                bool locked = SectionLocked(entry.PlayerId, sectionId, out controller);
                HeldTrain section = sectionId >= 0 ? HeldTrains.Get(sectionId) : null;
                // Example: a locked section with a standing authorization is OverrideAuthorized, a
                // locked one without is LockedByAiTfo, and an unlocked one is None.
                SectionLockState state = locked ? (Sections.OverrideStands(entry.PlayerId, sectionId, now) ? SectionLockState.OverrideAuthorized : SectionLockState.LockedByAiTfo) : SectionLockState.None;
                if (Sections.Told(entry.PlayerId, sectionId, state, controller, out known) && section != null && state != SectionLockState.OverrideAuthorized && state != known)
                {
                    if (locked)
                    {
                        string note = "Section switching is locked for " + ConsistName(entry.PlayerId) + ": " + section.DisplayName + " is " + DetachedConsists.StatusText(section.DetachedStatus, section.TakeoverMode) + (string.IsNullOrEmpty(section.TakeoverBy) ? string.Empty : ", assigned by " + section.TakeoverBy) + ". The player stays with their own section until a dispatcher authorizes a control transfer.";
                        Program.Logger.Info("[Section] LOCKED at " + Clock(now) + ": " + note);
                        TellSection(SectionEvent.Locked, entry.PlayerId, sectionId, section.TakeoverBy, note);
                    }
                    else
                    {
                        string note = "Section switching is open again for " + ConsistName(entry.PlayerId) + ": " + section.DisplayName + " is " + DetachedConsists.StatusText(section.DetachedStatus, section.TakeoverMode) + ".";
                        Program.Logger.Info("[Section] UNLOCKED at " + Clock(now) + ": " + note);
                        TellSection(SectionEvent.Unlocked, entry.PlayerId, sectionId, section.TakeoverBy, note);
                    }
                }
            }
        }

        /// <summary>
        /// A missing section, including a negative id, is never locked and reports the None
        /// controller.
        /// </summary>
        private bool SectionLocked(int playerId, int sectionId, out SectionController controller)
        {
            HeldTrain section = sectionId >= 0 ? HeldTrains.Get(sectionId) : null;
            controller = section == null ? SectionController.None : SectionRules.ControllerOf(section.DetachedStatus, section.TakeoverMode);
            return section != null && SectionRules.Locks(controller);
        }

        private void SectionGone(int trainId, string decidedBy, HeldTrain before, AiOrdersData ordersBefore)
        {
            // Gone returns the player whose section trainId was, or a negative value when the
            // train was in no book. It also says whether the book entry was dropped and which
            // authorization covered the gone train.
            int sectionId = Sections.Gone(trainId, out bool forgot, out PlayerSectionBook.Override covered);
            if (sectionId < 0)
            {
                return;
            }
            // The time is taken here because this method gets no time from its caller.
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // The lapse notice is addressed to the player, with the gone train as the section.
            if (covered != null)
            {
                // An authorization into a train that is gone lapses.
                TellSection(SectionEvent.OverrideLapsed, sectionId, trainId, covered.By, "The Authorize Control Transfer " + covered.By + " gave into " + (before?.DisplayName ?? "train " + trainId.ToString()) + " lapsed: it is gone.");
            }
            string handedTo = ordersBefore?.ReturningPlayerName ?? string.Empty;
            // A section counts as handed over when its AI orders were returning it to a named
            // player and that player, compared ignoring case, made the decision.
            if (before != null && handedTo.Length > 0 && string.Equals(handedTo, decidedBy, StringComparison.OrdinalIgnoreCase))
            {
                Sections.HandedOver(sectionId, before.DisplayName, ModelsOf(before), before.CarMap, handedTo, now);
                string reason = before.DisplayName + " was handed over to " + handedTo + ": it is no longer a section " + ConsistName(sectionId) + " can be moved into.";
                Program.Logger.Info("[Section] HANDED OVER at " + Clock(now) + ": " + reason);
                TellSection(SectionEvent.SectionResetNotified, sectionId, trainId, decidedBy, reason);
            }
            else if (forgot)
            {
                // While a recouple joins the player to the gone train, the reset waits. The player
                // is recorded in resetsAwaitingHandover, and no notice is sent yet.
                if (RecoupleInHandFor(sectionId, trainId) > 0)
                {
                    // The dictionary is locked because other code reads and writes it as well.
                    lock (resetsAwaitingHandover)
                    {
                        resetsAwaitingHandover[sectionId] = trainId;
                    }
                    Program.Logger.Info("[Section] " + (before?.DisplayName ?? "Train " + trainId.ToString()) + " is coupled to " + ConsistName(sectionId) + " by a recoupling in hand: section switching stays locked until it is handed over.");
                }
                else
                {
                    // Otherwise the player has no other section, and the notice tells them the
                    // section choice starts over.
                    string reason = (before?.DisplayName ?? "Train " + trainId.ToString()) + " is gone (" + decidedBy + "): " + ConsistName(sectionId) + " has no other section; the section choice resets -- any valid cab of the train may be chosen.";
                    Program.Logger.Info("[Section] RESET at " + Clock(now) + ": " + reason);
                    TellSection(SectionEvent.SectionResetNotified, sectionId, trainId, decidedBy, reason);
                }
            }
        }
    }
}
