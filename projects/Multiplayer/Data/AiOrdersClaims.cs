/*
 * Keeps returning-player claims on each train in step as players join, enter the game, reconnect,
 * wait for a train or leave. ReturningClaims works each change out on a copy, with the stored
 * entry as the before value. Store writes the copy back with its Revision raised, ending the
 * hand-back window when the returning player changed. joinedAt records when each player joined,
 * for the claim helpers, and forgets them when they leave. Refuse, the command check Apply runs
 * first, sits here too, with Remove and a lookup of a standing signal-fault answer.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Multiplayer.Data {
    public sealed partial class AiOrdersBook {
        /// <summary>
        /// A player went into the game with a train of their own: their claims on other trains are given up.
        /// </summary>
        /// <param name="handedBack">Trains whose hand-back is still waiting for a player.</param>
        public List<AiOrdersData> PlayerEnteredGame(int playerId, ICollection<int> handedBack, long nowMs) => PlayerEnteredGame(playerId, handedBack, nowMs, null);
        /// <summary>
        /// The loop runs over a snapshot list because Store writes into the dictionary being looked
        /// at. Each entry ReturningClaims changes is stored and a copy collected.
        /// </summary>
        public List<AiOrdersData> PlayerEnteredGame(int playerId, ICollection<int> handedBack, long nowMs, List<ClaimEvent> events) {
            List<AiOrdersData> changed = new List<AiOrdersData>();
            lock (lockObject) {
                foreach (AiOrdersData before in orders.Values.ToList()) {
                    // A train whose hand-back is still waiting for a player passes false as the
                    // last argument, any other train true.
                    bool offered = handedBack != null && handedBack.Contains(before.TrainId);
                    AiOrdersData after = before.Copy();
                    if (ReturningClaims.PlayerGone(before, after, playerId, "they went into the game with a train of their own", !offered, events)) {
                        Store(before, after, nowMs);
                        changed.Add(after.Copy());
                    }
                }
            }
            return changed;
        }

        public void PlayerJoined(int playerId, long nowMs) {
            // A player joining again has their time overwritten with the newer one.
            lock (lockObject) joinedAt[playerId] = nowMs;
        }

        private long JoinedAt(int playerId, long fallbackMs) {
            // C#'s lock is re-entrant, so Apply and other methods that already hold lockObject can
            // call this; an unknown player gets the fallback time.
            lock (lockObject) return joinedAt.TryGetValue(playerId, out long when) ? when : fallbackMs;
        }

        /// <summary>
        /// Trains are tried in the order given, and the first one ReturningClaims accepts is stored
        /// and returned; the rest are not looked at. A train with no entry is tried as a default
        /// and stored if accepted.
        /// </summary>
        public AiOrdersData OfferSameTrain(IList<int> trainIds, int playerId, string userName, long nowMs, List<ClaimEvent> events) {
            if (trainIds == null) return null;
            lock (lockObject) {
                foreach (int trainId in trainIds) {
                    AiOrdersData before = orders.TryGetValue(trainId, out AiOrdersData existing) ? existing : AiOrdersData.Default(trainId);
                    AiOrdersData after = before.Copy();
                    if (ReturningClaims.SameTrain(before, after, playerId, userName, JoinedAt(playerId, nowMs), events)) {
                        Store(before, after, nowMs);
                        return after.Copy();
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// The player is now waiting for <paramref name="trainId"/>: their claims on every other train are given up.
        /// </summary>
        public List<AiOrdersData> ForgetCandidateElsewhere(int playerId, int trainId, long nowMs, List<ClaimEvent> events) {
            List<AiOrdersData> changed = new List<AiOrdersData>();
            lock (lockObject) {
                foreach (AiOrdersData before in orders.Values.ToList()) {
                    // The train the player now waits for is skipped, so only their claims
                    // elsewhere are given up.
                    if (before.TrainId == trainId) continue;
                    AiOrdersData after = before.Copy();
                    // Passes false for every train. PlayerLeft passes true for every train, and
                    // PlayerEnteredGame passes true except for trains whose hand-back waits.
                    if (ReturningClaims.PlayerGone(before, after, playerId, "they are now waiting for train ID=" + trainId, false, events)) {
                        Store(before, after, nowMs);
                        changed.Add(after.Copy());
                    }
                }
            }
            return changed;
        }

        private void Store(AiOrdersData current, AiOrdersData next, long nowMs) {
            // A different returning player ends the hand-back window.
            if (next.ReturningPlayerId != current.ReturningPlayerId) EndHandBackWait(next);
            // A nowMs of 0, as the one-argument PlayerLeft passes, keeps the previous
            // UpdatedUnixMs.
            if (nowMs > 0) next.UpdatedUnixMs = nowMs;
            // The new Revision counts from the entry the change was worked out from.
            next.Revision = current.Revision + 1;
            orders[current.TrainId] = next;
        }

        /// <returns>The train this player is currently claimed to be waiting for, if any.</returns>
        public AiOrdersData ClaimedBy(int playerId) {
            // The first entry in dictionary order whose returning player matches, or null; a
            // player named on two trains gets only one of them.
            lock (lockObject) return orders.Values.FirstOrDefault(o => o.ReturningPlayerId == playerId)?.Copy();
        }

        /// <summary>
        /// Matches by name, with no claim events collected.
        /// </summary>
        public AiOrdersData PlayerReconnected(int trainId, int playerId, string userName, long nowMs) => PlayerReconnected(trainId, playerId, userName, AiClaimBasis.Name, nowMs, null);

        /// <summary>
        /// A player asks for a train whose claim may be theirs. Returns the new entry, or null when the claim does not match.
        /// </summary>
        public AiOrdersData PlayerReconnected(int trainId, int playerId, string userName, AiClaimBasis basis, long nowMs, List<ClaimEvent> events) {
            lock (lockObject) {
                AiOrdersData before = orders.TryGetValue(trainId, out AiOrdersData existing) ? existing : AiOrdersData.Default(trainId);
                AiOrdersData after = before.Copy();
                // A claim that does not match leaves the book as it was; a train with no entry is
                // matched against a default and stored only on a match.
                if (!ReturningClaims.Matched(before, after, playerId, userName, basis, JoinedAt(playerId, nowMs), events)) return null;
                Store(before, after, nowMs);
                return after.Copy();
            }
        }

        /// <summary>
        /// A player has gone from the game. Returns the entries that were changed.
        /// </summary>
        public List<AiOrdersData> PlayerLeft(int playerId) => PlayerLeft(playerId, 0, null);

        public List<AiOrdersData> PlayerLeft(int playerId, long nowMs, List<ClaimEvent> events) {
            List<AiOrdersData> changed = new List<AiOrdersData>();
            lock (lockObject) {
                // The join time is forgotten first, so a later rejoin starts afresh.
                joinedAt.Remove(playerId);
                foreach (AiOrdersData before in orders.Values.ToList()) {
                    AiOrdersData after = before.Copy();
                    // Worked out before the test below, so the reclaim is settled for every train
                    // whatever PlayerGone returns.
                    bool autoReclaim = AutoReclaimPlayerLeft(before, after, playerId, nowMs);
                    if (ReturningClaims.PlayerGone(before, after, playerId, "they left the server", true, events) || autoReclaim) {
                        Store(before, after, nowMs);
                        changed.Add(after.Copy());
                    }
                }
            }
            return changed;
        }

        /// <summary>
        /// Forget a train's book entry and its journey-action progress.
        /// </summary>
        public bool Remove(int trainId) {
            lock (lockObject) {
                // The journey-action progress goes with the entry; the result says whether there
                // was an entry to remove.
                journeyActions.Remove(trainId);
                return orders.Remove(trainId);
            }
        }

        public AiJourneyActionData StandingSignalFaultAnswer(int trainId) {
            // Null when the train has no entry.
            lock (lockObject) return orders.TryGetValue(trainId, out AiOrdersData current) ? AiJourneys.StandingSignalFaultAnswer(current) : null;
        }

        /// <summary>
        /// The checks that need only the command and the train kind, run by Apply before it takes
        /// the lock. First the train must be driven by the AI and not waiting to be kept or
        /// disposed of. Then the hand-back and disposal commands need a kept train, and Dispose is
        /// turned away. Last, each command's own values are checked. Null means no objection.
        /// </summary>
        private static string Refuse(AiCommandData command, AiTrainKind kind) {
            if (command == null) return "No command was given.";
            switch (kind) {
                case AiTrainKind.None: return "That train is not being driven by the AI.";
                case AiTrainKind.AwaitingTrain: return "That train is waiting for a dispatcher to keep or dispose of it.";
            }
            switch (command.Kind) {
                case AiCommandKind.SetEnabled:
                case AiCommandKind.ReturnControlToPlayer:
                case AiCommandKind.CompleteRunAndDispose:
                case AiCommandKind.AllowTakeOver:
                case AiCommandKind.ForceControlToPlayer:
                case AiCommandKind.ChooseReturningPlayer:
                    // These commands belong only to a train kept after its player left.
                    if (kind != AiTrainKind.KeptTrain) return "That is only for a train whose player has left. A connected player's AI is switched on and off with AI mode.";
                    break;
                case AiCommandKind.Dispose:
                    return "Disposing of a train is not an AI order.";
            }
            switch (command.Kind) {
                case AiCommandKind.SetJourney:
                    // A route can go only to a kept train, and then its journey must pass
                    // AiJourneys.Refusal.
                    if (kind != AiTrainKind.KeptTrain) return "Only a TFO -- a train the AI drives for the dispatchers -- can be given a route.";
                    return AiJourneys.Refusal(command.Journey);
                case AiCommandKind.SetAiPath:
                    return AiPaths.KindRefusal(kind) ?? AiPaths.Refusal(command.Journey);
                case AiCommandKind.QueueAutoReclaim:
                    return AutoReclaim.Refusal(command, kind);
                case AiCommandKind.EditSpeedControl:
                    // An edit must name a control and give both ends, then meets the same speed
                    // and position rules as a new control.
                    if (command.ControlId <= 0) return "Say which speed control is to be changed.";
                    if (double.IsNaN(command.FromPosition) || double.IsNaN(command.ToPosition)) return "Give both ends of the restriction: where it starts and where it ends.";
                    goto case AiCommandKind.SetSpeedControl;
                case AiCommandKind.SetSpeedControl:
                case AiCommandKind.ProceedRestricted:
                    // !(speed > 0) also refuses NaN: 0, -5 and NaN are refused, 1 to 300 accepted.
                    if (!(command.SpeedKph > 0) || command.SpeedKph > MaximumSpeedKph)
                        return "Give a speed between 1 and " + MaximumSpeedKph.ToString("0") + " km/h.";
                    // A NaN end is allowed, which is how an open-ended limit is sent; only a real
                    // negative end is refused.
                    if ((!double.IsNaN(command.FromPosition) && command.FromPosition < 0) || (!double.IsNaN(command.ToPosition) && command.ToPosition < 0))
                        return "Track positions cannot be negative.";
                    // The end must lie strictly after the start: 100 to 100 is refused, 100 to
                    // 100.5 accepted.
                    if (!double.IsNaN(command.FromPosition) && !double.IsNaN(command.ToPosition) && command.ToPosition <= command.FromPosition)
                        return "The restriction must end after it starts.";
                    // Jumps to the last group of cases, where SetEnabled is listed, and so returns
                    // null.
                    goto case AiCommandKind.SetEnabled;
                case AiCommandKind.HoldAtLocation:
                    // A NaN or negative position is refused.
                    return double.IsNaN(command.Position) || command.Position < 0 ? "Choose where the train is to stop." : null;
                case AiCommandKind.EnableHornEvent:
                    return command.HornEventId > 0 ? null : "Say which horn event is to be switched on or off.";
                case AiCommandKind.EnableSpeedControl:
                    return command.ControlId > 0 ? null : "Say which speed control is to be switched on or off.";
                case AiCommandKind.EditHornEvent:
                    if (command.HornEventId <= 0) return "Say which horn event is to be changed.";
                    goto case AiCommandKind.SetHornEvent;
                case AiCommandKind.SetHornEvent:
                    if (double.IsNaN(command.Position)) return "Choose where the horn is to sound.";
                    if (command.Position < 0) return "Track positions cannot be negative.";
                    // Only the primary, secondary and musical horns may sound.
                    if (command.HornType != AiHornType.Primary && command.HornType != AiHornType.Secondary && command.HornType != AiHornType.Music)
                        return "Choose which horn is to sound: the primary, the secondary or the musical horn.";
                    // Durations from 0.1 to 30 seconds are accepted; NaN fails the >= test and is
                    // refused.
                    if (!(command.DurationSeconds >= MinimumHornSeconds) || command.DurationSeconds > MaximumHornSeconds)
                        return "Give how long the horn is to sound, between " + MinimumHornSeconds.ToString("0.#") + " and " + MaximumHornSeconds.ToString("0.#") + " seconds.";
                    if (!Enum.IsDefined(typeof(AiHornDirection), command.HornDirection))
                        return "That is not a direction: a horn event fires running forward, running in reverse, or either way.";
                    return AiHornPattern.Refuse(command.HornPattern);

                case AiCommandKind.SetDoorReopenThreshold:
                    return AiDoors.RefuseReopenSeconds(command.DurationSeconds);
                case AiCommandKind.SetDwellTime:
                    return AiDwell.RefuseOverride(command.DurationSeconds);
                case AiCommandKind.SetAuthority:
                    // Integers cast to the enum that name no level are refused.
                    return Enum.IsDefined(typeof(AiAuthority), command.Authority) ? null : "That is not an authority level.";
                case AiCommandKind.AllowTakeOver:
                    // Only granting needs a player; withdrawing needs none.
                    return command.Flag && command.PlayerId < 0 ? "Choose the player who is to take the train over." : null;
                case AiCommandKind.ChooseReturningPlayer:
                    return command.PlayerId >= 0 ? null : (command.Flag ? "Choose the player who is the train's own." : "Say which player is not the train's own.");
                case AiCommandKind.RecoverAi:
                    return AiRecovery.RefuseMode(command.RecoveryMode);
                case AiCommandKind.SkipJourneyStep:
                    return command.JourneyStep < 0 ? "Say which step of the journey is to be skipped." : null;
                case AiCommandKind.SetSpecialInstructions:
                    return RefuseSpecialInstructions(command.SpecialInstructions);
                // The default comes before the last group, but case order does not matter in C#.
                // The listed kinds return null, and any kind not named anywhere, undefined values
                // included, is refused.
                default:
                    return "That is not an AI command.";
                case AiCommandKind.SetEnabled:
                case AiCommandKind.CancelSpeedControl:
                case AiCommandKind.HoldAtNextStation:
                case AiCommandKind.ReleaseHold:
                case AiCommandKind.ResumeTimetable:
                case AiCommandKind.SkipNextStop:
                case AiCommandKind.AuthorizeDeparture:
                case AiCommandKind.ReturnControlToPlayer:
                case AiCommandKind.CompleteRunAndDispose:
                case AiCommandKind.HoldAtNextSignal:
                case AiCommandKind.AcknowledgeAlert:
                case AiCommandKind.AcknowledgeIdle:
                case AiCommandKind.CancelHornEvent:
                case AiCommandKind.SetHoldDoorsOpen:
                case AiCommandKind.CloseDoorsNow:
                case AiCommandKind.SetWorkZoneInstruction:
                case AiCommandKind.ClearWorkZoneInstruction:
                case AiCommandKind.ReleaseWorkZoneHold:
                case AiCommandKind.ForceControlToPlayer:
                case AiCommandKind.AnswerAiRequest:
                case AiCommandKind.ClearJourney:
                    return null;
            }
        }
    }
}
