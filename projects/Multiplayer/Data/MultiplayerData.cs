/*
 * Keeps each train's returning-player claim and frames game packets in a compact binary form.
 * ReturningClaims reads a train's orders from `current` and writes changes only into `next`. It
 * records what happened as ClaimEvent objects, whose InWords turns each record into a sentence for
 * the dispatchers. On the wire, PacketBuilder attaches payloads that PayloadRegistry encodes by
 * type, and PacketCodec writes an 8-byte header followed by (id byte, varint length, bytes)
 * entries. PacketParser checks that header and decodes the body, and PayloadReader reads fields
 * one after another from a single payload body, giving defaults once it runs past the end.
 */
namespace Multiplayer.Data
{
    using System;
    using System.Collections.Generic;
    using Multiplayer.Data.Binary;

    /// <summary>
    /// A record of one change to a train's returning-player claim, which can put itself in words for
    /// the dispatchers.
    /// </summary>
    public sealed class ClaimEvent
    {
        /// <summary>
        /// Selects which sentence InWords builds; a kind not handled there prints as its enum name.
        /// </summary>
        public ClaimEventKind Kind;
        /// <summary>
        /// Printed first in every sentence; for example, TrainId 7 gives the prefix "Train ID=7: ".
        /// </summary>
        public int TrainId;

        // Which kind of match is involved, named on both sides: what there was (FromBasis) and what
        // there is now (ToBasis), and OtherBasis for the candidate beside them.
        public AiClaimBasis FromBasis;
        public AiClaimBasis ToBasis;
        public AiClaimBasis OtherBasis;

        /// <summary>
        /// A negative From id means nobody held the claim. InWords tests `&gt;= 0` to choose
        /// between "nobody" and a client phrase in Changed and SetAside, and to pick the same-train
        /// wording in CandidateRaised.
        /// </summary>
        public int FromId = -1;
        public string FromName = string.Empty;
        public int ToId = -1;
        public string ToName = string.Empty;
        /// <summary>
        /// A negative Other id means there was no third player. Claimed, GivenUp and
        /// SetAsideSentence then leave out the sentence about them.
        /// </summary>
        public int OtherId = -1;
        public string OtherName = string.Empty;
        /// <summary>
        /// When empty, InWords writes "a dispatcher"; otherwise it writes the name in single
        /// quotes.
        /// </summary>
        public string By = string.Empty;
        /// <summary>Why the claim ended.</summary>
        public string Why = string.Empty;

        /// <summary>
        /// The event put in words.
        /// </summary>
        public string InWords()
        {
            // Every branch starts with this prefix and adds one or two sentences built from the
            // Client, Matched, Claim, Asks and Decision phrases below.
            var train = "Train ID=" + this.TrainId + ": ";
            var who = string.IsNullOrEmpty(this.By) ? "a dispatcher" : "'" + this.By + "'";
            switch (this.Kind)
            {
                case ClaimEventKind.Claimed:
                    // Example: ToId 3, ToName "Driver", ToBasis Account gives "Train ID=7: client
                    // 3 ('Driver') claims it, matched by the website account its player left it
                    // under; nobody was waiting for it."
                    return train + Client(this.ToId, this.ToName) + " claims it, " + Matched(this.ToBasis) + "; nobody was waiting for it."
                        + (this.OtherId >= 0 ? " " + Capital(Client(this.OtherId, this.OtherName)) + ", who " + Asks(this.OtherBasis) + ", is still asked about: the dispatchers choose between the two." : string.Empty);
                case ClaimEventKind.CandidateRaised:
                    // A candidate with no claimant beside it comes from ReturningClaims.SameTrain
                    // on an unclaimed train. ReturningClaims.Matched raises a candidate only while
                    // a claimant exists.
                    if (this.FromId < 0)
                        return train + Client(this.ToId, this.ToName) + " matches no kept train by name, but carries the same train, and nobody is waiting for it; the dispatchers are asked whether it is the train's player, come back under another name.";
                    return train + Client(this.ToId, this.ToName) + " " + Asks(this.ToBasis) + ", but " + Client(this.FromId, this.FromName) + " claimed it first (" + Claim(this.FromBasis) + "); the claim stands, and the dispatchers are asked which of the two is to have it.";
                case ClaimEventKind.NotRecorded:
                    // Used when both the claimant and the candidate slots were already full, so
                    // the arrival is only reported.
                    return train + Client(this.ToId, this.ToName) + " " + Asks(this.ToBasis) + ", but " + Client(this.FromId, this.FromName) + " claims it and " + Client(this.OtherId, this.OtherName) + " is already asked about; nothing is recorded for client " + this.ToId + ": Pair as Its Player or Allow Take Over gives them the train.";
                case ClaimEventKind.Changed:
                    // The same id on both sides means the claimant was kept. This comes from
                    // Choose confirming the claimant, or from TakeOverAllowed when `next` still
                    // holds the same claimant.
                    if (this.FromId >= 0 && this.FromId == this.ToId)
                        return train + who + " confirmed " + Client(this.ToId, this.ToName) + " as the player it waits for (" + Claim(this.ToBasis) + ")." + this.SetAsideSentence();
                    // If no claimant existed, the sentence reads "passed from nobody to ...".
                    // Decision phrases the basis the dispatcher gave.
                    return train + "the claim passed from " + (this.FromId >= 0 ? Client(this.FromId, this.FromName) : "nobody") + " to " + Client(this.ToId, this.ToName) + ": " + who + " " + Decision(this.ToBasis, this.ToId) + "." + this.SetAsideSentence();
                case ClaimEventKind.GivenUp:
                    // GivenUp keeps any candidate that did not inherit the claim, and names it in
                    // the trailing sentence.
                    return train + Client(this.FromId, this.FromName) + " gave up the claim: " + this.Reason() + ". Nobody is waiting for it now."
                        + (this.OtherId >= 0 ? " " + Capital(Client(this.OtherId, this.OtherName)) + ", who " + Asks(this.OtherBasis) + ", is still asked about." : string.Empty);
                case ClaimEventKind.Inherited:
                    // Written when GiveUp hands the claim to a candidate matched by account or
                    // name. FromId is the player who gave it up.
                    return train + "the claim passed from " + Client(this.FromId, this.FromName) + " to " + Client(this.ToId, this.ToName) + ", who " + Asks(this.ToBasis) + " too and was asked about: client " + this.FromId + " gave it up (" + this.Reason() + ").";
                case ClaimEventKind.SetAside:
                    // Here ToId is the rejected candidate and FromId is the claimant, who keeps
                    // the claim.
                    return train + who + " set aside " + Client(this.ToId, this.ToName) + ", who " + Asks(this.ToBasis) + ": not its player. " + (this.FromId >= 0 ? Capital(Client(this.FromId, this.FromName)) + " still claims it." : "Nobody is waiting for it.");
                case ClaimEventKind.CandidateGone:
                    return train + Client(this.ToId, this.ToName) + ", who " + Asks(this.ToBasis) + ", is no longer asked about: " + this.Reason() + ".";
                default:
                    // Falls back to the raw enum value so that an unhandled kind still produces a
                    // line.
                    return train + this.Kind;
            }
        }

        /// <summary>
        /// Names the other candidate that a Changed decision dropped, or returns an empty string
        /// when OtherId is negative.
        /// </summary>
        private string SetAsideSentence()
        {
            if (this.OtherId < 0)
                return string.Empty;
            return " " + Capital(Client(this.OtherId, this.OtherName)) + ", who " + Asks(this.OtherBasis) + ", is set aside.";
        }

        /// <summary>
        /// Used by GivenUp, Inherited and CandidateGone so the sentence never ends in an empty
        /// clause.
        /// </summary>
        private string Reason()
        {
            return string.IsNullOrEmpty(this.Why) ? "no reason given" : this.Why;
        }

        private static string Client(int id, string name)
        {
            // A null name prints as empty quotes, for example "client 4 ('')".
            return "client " + id + " ('" + (name ?? string.Empty) + "')";
        }

        private static string Capital(string text)
        {
            // Used where a client phrase opens a sentence: "client 3 ('Driver')" becomes "Client 3
            // ('Driver')". An empty string is returned unchanged.
            return string.IsNullOrEmpty(text) ? text : char.ToUpperInvariant(text[0]) + text.Substring(1);
        }

        /// <summary>
        /// Only the Claimed sentence uses this longer account wording. Every other basis falls
        /// through to Claim.
        /// </summary>
        private static string Matched(AiClaimBasis basis)
        {
            switch (basis)
            {
                case AiClaimBasis.Account: return "matched by the website account its player left it under";
                case AiClaimBasis.Name: return "matched by name";
                default: return Claim(basis);
            }
        }

        /// <summary>
        /// Says how a current claim is held. SameTrain and None have no wording here and fall to
        /// "claim of unknown kind".
        /// </summary>
        private static string Claim(AiClaimBasis basis)
        {
            switch (basis)
            {
                case AiClaimBasis.Account: return "matched by account";
                case AiClaimBasis.Name: return "matched by name";
                case AiClaimBasis.TakeOver: return "allowed to take it over";
                case AiClaimBasis.Chosen: return "chosen by a dispatcher as its player";
                case AiClaimBasis.Paired: return "paired with it by a dispatcher as its player";
                default: return "claim of unknown kind";
            }
        }

        /// <summary>
        /// Says why a candidate is asked about. The dispatcher-made bases (TakeOver, Chosen,
        /// Paired) and None read as "was asked about".
        /// </summary>
        private static string Asks(AiClaimBasis basis)
        {
            switch (basis)
            {
                case AiClaimBasis.Account: return "matches its player's account";
                case AiClaimBasis.Name: return "matches its player's name";
                case AiClaimBasis.SameTrain: return "carries the same train";
                default: return "was asked about";
            }
        }

        /// <summary>
        /// Says what a dispatcher did. Bases that no dispatcher sets (Account, Name, SameTrain,
        /// None) fall back to "gave it to client N".
        /// </summary>
        private static string Decision(AiClaimBasis basis, int playerId)
        {
            switch (basis)
            {
                case AiClaimBasis.TakeOver: return "allowed client " + playerId + " to take it over";
                case AiClaimBasis.Chosen: return "chose client " + playerId + " as its player";
                case AiClaimBasis.Paired: return "paired client " + playerId + " with it as its player, come back under another name";
                default: return "gave it to client " + playerId;
            }
        }
    }
}
namespace Multiplayer.Data
{
    using System.Collections.Generic;

    /// <summary>The claim events one change to a train's orders produced.</summary>
    public sealed class AiClaimChange
    {
        /// <summary>
        /// Holds events in the order they were added. ReturningClaims methods append through
        /// `events?.Add`, so this list can be passed to them, and a null list simply skips the
        /// recording.
        /// </summary>
        public List<ClaimEvent> Events = new List<ClaimEvent>();
    }

    /// <summary>
    /// The returning-player claim over one train's orders: which player the train waits for, which
    /// other player the dispatchers are asked about, and what each arrival, departure and decision
    /// changes.
    /// </summary>
    public static class ReturningClaims
    {
        /// <summary>Whether a same-train player may be put to the dispatchers as the train's question:
        /// no question is open, and nobody holds the claim or only an undecided name match does.</summary>
        public static bool OpenToSameTrain(AiOrdersData orders)
        {
            // Null orders hold no claim and no question, so they count as open.
            if (orders == null)
                return true;
            // Only one question is held at a time, so an existing candidate blocks a new one.
            if (orders.HasClaimCandidate)
                return false;
            // The train is open when nobody claims it, or when the claim is a name match not yet
            // decided. A claim by account, take-over, choice or pairing, or a name match that has
            // been decided, closes it.
            return orders.ReturningPlayerId < 0
                || (orders.ClaimBasis == AiClaimBasis.Name && !orders.ClaimDecided);
        }

        /// <summary>
        /// Records what an arrival that matched this train leaves: claimed outright, taken into the
        /// question, or not recorded at all.
        /// </summary>
        public static bool Matched(
            AiOrdersData current,
            AiOrdersData next,
            int playerId,
            string userName,
            AiClaimBasis basis,
            long joinedMs,
            List<ClaimEvent> events)
        {
            // The same player arriving again changes nothing.
            if (current.ReturningPlayerId == playerId || current.ClaimCandidateId == playerId)
                return false;
            // On an unclaimed train the arrival becomes the claimant at once. Any candidate
            // already held stays and is reported as Other; once cleared, the candidate id is -1
            // and that sentence is left out.
            if (current.ReturningPlayerId < 0)
            {
                SetClaim(next, playerId, userName, basis, joinedMs);
                // A new claimant starts with no take-over approval or confirmation from whatever
                // `next` held before.
                next.TakeOverApprovedBy = string.Empty;
                next.ClaimConfirmedBy = string.Empty;
                events?.Add(new ClaimEvent
                {
                    Kind = ClaimEventKind.Claimed,
                    TrainId = current.TrainId,
                    ToId = playerId,
                    ToName = userName ?? string.Empty,
                    ToBasis = basis,
                    OtherId = current.ClaimCandidateId,
                    OtherName = current.ClaimCandidateName,
                    OtherBasis = current.ClaimCandidateBasis,
                });
                // True means `next` was changed; false means only, at most, an event was added.
                return true;
            }
            // A claimant exists but no question is open, so the arrival becomes the candidate and
            // the claim stands.
            if (!current.HasClaimCandidate)
            {
                SetCandidate(next, playerId, userName, basis, joinedMs);
                events?.Add(new ClaimEvent
                {
                    Kind = ClaimEventKind.CandidateRaised,
                    TrainId = current.TrainId,
                    FromId = current.ReturningPlayerId,
                    FromName = current.ReturningPlayerName,
                    FromBasis = current.ClaimBasis,
                    ToId = playerId,
                    ToName = userName ?? string.Empty,
                    ToBasis = basis,
                });
                return true;
            }
            // Both slots are full. Nothing is written to `next`, and the NotRecorded event is the
            // only trace of the arrival.
            events?.Add(new ClaimEvent
            {
                Kind = ClaimEventKind.NotRecorded,
                TrainId = current.TrainId,
                FromId = current.ReturningPlayerId,
                FromName = current.ReturningPlayerName,
                FromBasis = current.ClaimBasis,
                ToId = playerId,
                ToName = userName ?? string.Empty,
                ToBasis = basis,
                OtherId = current.ClaimCandidateId,
                OtherName = current.ClaimCandidateName,
                OtherBasis = current.ClaimCandidateBasis,
            });
            return false;
        }

        /// <summary>
        /// Puts a player who carries the same train to the dispatchers as the train's question rather
        /// than its claimant, when the train is open to that.
        /// </summary>
        public static bool SameTrain(
            AiOrdersData current,
            AiOrdersData next,
            int playerId,
            string userName,
            long joinedMs,
            List<ClaimEvent> events)
        {
            // Uses the same repeat guard as Matched, plus OpenToSameTrain. For example, a train
            // claimed by an undecided name match takes the player as candidate, while a train
            // claimed by account returns false.
            if (current.ReturningPlayerId == playerId
                || current.ClaimCandidateId == playerId
                || !OpenToSameTrain(current))
                return false;
            // Unlike Matched, a same-train player never becomes the claimant here, even on an
            // unclaimed train. They are only put as a question.
            SetCandidate(next, playerId, userName, AiClaimBasis.SameTrain, joinedMs);
            events?.Add(new ClaimEvent
            {
                Kind = ClaimEventKind.CandidateRaised,
                TrainId = current.TrainId,
                FromId = current.ReturningPlayerId,
                FromName = current.ReturningPlayerName,
                FromBasis = current.ClaimBasis,
                ToId = playerId,
                ToName = userName ?? string.Empty,
                ToBasis = AiClaimBasis.SameTrain,
            });
            return true;
        }

        /// <summary>
        /// Handles a player leaving. If the claimant left, the claim ends; if the player asked about
        /// left, the question ends.
        /// </summary>
        public static bool PlayerGone(AiOrdersData current, AiOrdersData next, int playerId, string why, bool asClaimant, List<ClaimEvent> events)
        {
            // The claim ends only when the caller passes asClaimant. Otherwise the player is
            // checked as the candidate alone, and a claimant leaving under that flag changes
            // nothing.
            if (asClaimant && current.ReturningPlayerId == playerId)
            {
                // GiveUp may hand the claim to a name or account candidate instead of leaving the
                // train unclaimed; By is empty because a departure has no dispatcher.
                GiveUp(current, next, why, string.Empty, events);
                return true;
            }
            if (current.ClaimCandidateId != playerId)
                return false;
            // Only the question ends here; the claim and its basis in `next` are left as they
            // were.
            ClearCandidate(next);
            events?.Add(new ClaimEvent
            {
                Kind = ClaimEventKind.CandidateGone,
                TrainId = current.TrainId,
                FromId = current.ReturningPlayerId,
                FromName = current.ReturningPlayerName,
                FromBasis = current.ClaimBasis,
                ToId = playerId,
                ToName = current.ClaimCandidateName,
                ToBasis = current.ClaimCandidateBasis,
                Why = why ?? string.Empty,
            });
            return true;
        }

        /// <summary>A dispatcher's approval that the claimant may take the train over. When the claimant
        /// is the candidate, the candidate's join time is kept.</summary>
        public static void TakeOverAllowed(AiOrdersData current, AiOrdersData next, long joinedMs, string by, List<ClaimEvent> events)
        {
            // Sets the basis on whoever `next` already names as claimant. `next` must therefore
            // hold the claimant before this call.
            next.ClaimBasis = AiClaimBasis.TakeOver;
            next.ClaimConfirmedBy = string.Empty;
            // Example: if `next` names client 5, `current` holds client 5 as candidate with join
            // time 1000, the result is 1000. In every other case, including a candidate time of 0,
            // the result is joinedMs.
            next.ReturningPlayerJoinedUnixMs = next.ReturningPlayerId == current.ClaimCandidateId && current.ClaimCandidateJoinedUnixMs > 0
                ? current.ClaimCandidateJoinedUnixMs
                : joinedMs;
            // Worked out from `current` before ClearCandidate wipes `next`. This way a candidate
            // who is now the claimant is not reported as set aside.
            var otherCandidate = current.HasClaimCandidate && current.ClaimCandidateId != next.ReturningPlayerId;
            // The question always closes once a take-over is allowed.
            ClearCandidate(next);
            events?.Add(new ClaimEvent
            {
                Kind = ClaimEventKind.Changed,
                TrainId = current.TrainId,
                By = by ?? string.Empty,
                FromId = current.ReturningPlayerId,
                FromName = current.ReturningPlayerName,
                FromBasis = current.ClaimBasis,
                ToId = next.ReturningPlayerId,
                ToName = next.ReturningPlayerName,
                ToBasis = AiClaimBasis.TakeOver,
                OtherId = otherCandidate ? current.ClaimCandidateId : -1,
                OtherName = otherCandidate ? current.ClaimCandidateName : string.Empty,
                OtherBasis = otherCandidate ? current.ClaimCandidateBasis : AiClaimBasis.None,
            });
        }

        /// <summary>The dispatchers withdrawing their approval: the claim is given up.</summary>
        public static void TakeOverWithdrawn(AiOrdersData current, AiOrdersData next, string by, List<ClaimEvent> events)
        {
            // Example: an empty by gives "a dispatcher withdrew the take-over", and "Op" gives
            // "'Op' withdrew the take-over". Going through GiveUp means a name or account
            // candidate may inherit the claim.
            GiveUp(current, next, (string.IsNullOrEmpty(by) ? "a dispatcher" : "'" + by + "'") + " withdrew the take-over", by, events);
        }

        /// <summary>
        /// Why a dispatcher's choice could not be given effect, or null when it can.
        /// </summary>
        public static string RefuseChoice(AiOrdersData current, int playerId, bool isTheirs)
        {
            // With no orders there is nothing to check the choice against, so it is not refused.
            if (current == null)
                return null;
            if (!isTheirs)
            {
                // A "not theirs" answer is about the candidate. It goes stale once the candidate
                // slot holds someone else or nobody.
                if (current.ClaimCandidateId != playerId)
                    return "That player is no longer being asked about for this train: the question has been answered.";
                return null;
            }
            // Confirming the claimant is refused only when no question is open. With a question
            // open, confirming settles that question against the candidate.
            if (current.ReturningPlayerId == playerId && !current.HasClaimCandidate)
                return Name(current.ReturningPlayerName) + " is already the player this train waits for.";
            return null;
        }

        /// <summary>
        /// The dispatchers' choice: the candidate is set aside, the claimant is confirmed, or another
        /// player is given the claim. Whoever the decision went against is set aside.
        /// </summary>
        public static void Choose(AiOrdersData current, AiOrdersData next, int playerId, string label, bool isTheirs, long joinedMs, string by, List<ClaimEvent> events)
        {
            // The candidate is set aside: playerId, label and joinedMs are ignored, and the claim
            // stays as it is.
            if (!isTheirs)
            {
                ClearCandidate(next);
                events?.Add(new ClaimEvent
                {
                    Kind = ClaimEventKind.SetAside,
                    TrainId = current.TrainId,
                    By = by ?? string.Empty,
                    FromId = current.ReturningPlayerId,
                    FromName = current.ReturningPlayerName,
                    FromBasis = current.ClaimBasis,
                    ToId = current.ClaimCandidateId,
                    ToName = current.ClaimCandidateName,
                    ToBasis = current.ClaimCandidateBasis,
                });
                return;
            }
            // Confirming the current claimant: without a take-over approval the basis becomes
            // Chosen and the confirmer is recorded. With an approval, the basis and confirmer in
            // `next` are left unchanged.
            if (playerId == current.ReturningPlayerId)
            {
                if (string.IsNullOrEmpty(current.TakeOverApprovedBy))
                {
                    next.ClaimBasis = AiClaimBasis.Chosen;
                    next.ClaimConfirmedBy = by ?? string.Empty;
                }
                ClearCandidate(next);
                events?.Add(new ClaimEvent
                {
                    Kind = ClaimEventKind.Changed,
                    TrainId = current.TrainId,
                    By = by ?? string.Empty,
                    FromId = current.ReturningPlayerId,
                    FromName = current.ReturningPlayerName,
                    FromBasis = current.ClaimBasis,
                    ToId = current.ReturningPlayerId,
                    ToName = current.ReturningPlayerName,
                    ToBasis = next.ClaimBasis,
                    OtherId = current.ClaimCandidateId,
                    OtherName = current.ClaimCandidateName,
                    OtherBasis = current.ClaimCandidateBasis,
                });
                return;
            }
            // Being "paired" here means the chosen player is the open candidate.
            var paired = playerId == current.ClaimCandidateId;
            // A candidate beside an existing claimant becomes Chosen. A candidate on an unclaimed
            // train, or any player who is neither claimant nor candidate, becomes Paired.
            var basis = paired && current.ReturningPlayerId >= 0 ? AiClaimBasis.Chosen : AiClaimBasis.Paired;
            // A candidate keeps their recorded name; anyone else is named by the caller's label.
            var userName = paired ? current.ClaimCandidateName : (label ?? string.Empty);
            // Example: a candidate who joined at 1000 keeps 1000; a non-candidate, or a candidate
            // with join time 0, gets joinedMs.
            var jumpedMs = paired && current.ClaimCandidateJoinedUnixMs > 0 ? current.ClaimCandidateJoinedUnixMs : joinedMs;
            SetClaim(next, playerId, userName, basis, jumpedMs);
            // The new claimant starts with no take-over approval, with the deciding dispatcher
            // recorded, and with ReturnToPlayer cleared.
            next.TakeOverApprovedBy = string.Empty;
            next.ClaimConfirmedBy = by ?? string.Empty;
            next.ReturnToPlayer = false;
            // If the dispatchers chose someone other than the open candidate, that candidate is
            // reported as set aside; it is cleared either way.
            var otherCandidate = current.HasClaimCandidate && !paired;
            ClearCandidate(next);
            events?.Add(new ClaimEvent
            {
                Kind = ClaimEventKind.Changed,
                TrainId = current.TrainId,
                By = by ?? string.Empty,
                FromId = current.ReturningPlayerId,
                FromName = current.ReturningPlayerName,
                FromBasis = current.ClaimBasis,
                ToId = playerId,
                ToName = userName,
                ToBasis = basis,
                OtherId = otherCandidate ? current.ClaimCandidateId : -1,
                OtherName = otherCandidate ? current.ClaimCandidateName : string.Empty,
                OtherBasis = otherCandidate ? current.ClaimCandidateBasis : AiClaimBasis.None,
            });
        }

        /// <summary>
        /// Ends the claim. A candidate matched by name or account inherits it rather than the claim
        /// simply ending.
        /// </summary>
        private static void GiveUp(AiOrdersData current, AiOrdersData next, string why, string by, List<ClaimEvent> events)
        {
            // Clears the whole claim first, so the inherit branch starts from an empty claim and
            // the other branch leaves one.
            ClearClaim(next);
            // Only candidates matched by account or name inherit. A same-train candidate stays as
            // the question on a now unclaimed train.
            if (current.HasClaimCandidate && (current.ClaimCandidateBasis == AiClaimBasis.Account || current.ClaimCandidateBasis == AiClaimBasis.Name))
            {
                // The heir keeps their own join time and basis; approval, confirmer and
                // ReturnToPlayer stay cleared from ClearClaim.
                SetClaim(next, current.ClaimCandidateId, current.ClaimCandidateName, current.ClaimCandidateBasis, current.ClaimCandidateJoinedUnixMs);
                ClearCandidate(next);
                events?.Add(new ClaimEvent
                {
                    Kind = ClaimEventKind.Inherited,
                    TrainId = current.TrainId,
                    By = by ?? string.Empty,
                    Why = why ?? string.Empty,
                    FromId = current.ReturningPlayerId,
                    FromName = current.ReturningPlayerName,
                    FromBasis = current.ClaimBasis,
                    ToId = current.ClaimCandidateId,
                    ToName = current.ClaimCandidateName,
                    ToBasis = current.ClaimCandidateBasis,
                });
                return;
            }
            // The candidate, if any, is not cleared on this path and is reported as Other, still
            // asked about.
            events?.Add(new ClaimEvent
            {
                Kind = ClaimEventKind.GivenUp,
                TrainId = current.TrainId,
                By = by ?? string.Empty,
                Why = why ?? string.Empty,
                FromId = current.ReturningPlayerId,
                FromName = current.ReturningPlayerName,
                FromBasis = current.ClaimBasis,
                OtherId = current.ClaimCandidateId,
                OtherName = current.ClaimCandidateName,
                OtherBasis = current.ClaimCandidateBasis,
            });
        }

        /// <summary>
        /// Resets every claim field, including approval, confirmer and ReturnToPlayer, to the
        /// "nobody" values; the candidate fields are left untouched.
        /// </summary>
        private static void ClearClaim(AiOrdersData orders)
        {
            orders.ReturningPlayerId = -1;
            orders.ReturningPlayerName = string.Empty;
            orders.ReturningPlayerJoinedUnixMs = 0L;
            orders.ClaimBasis = AiClaimBasis.None;
            orders.ClaimConfirmedBy = string.Empty;
            orders.TakeOverApprovedBy = string.Empty;
            orders.ReturnToPlayer = false;
        }

        /// <summary>
        /// Writes only id, name, join time and basis. Callers clear or set approval and confirmer
        /// themselves.
        /// </summary>
        private static void SetClaim(AiOrdersData orders, int playerId, string userName, AiClaimBasis basis, long joinedMs)
        {
            orders.ReturningPlayerId = playerId;
            orders.ReturningPlayerName = userName ?? string.Empty;
            orders.ReturningPlayerJoinedUnixMs = joinedMs;
            orders.ClaimBasis = basis;
        }

        /// <summary>
        /// Fills the single candidate slot, overwriting whatever it held; callers check the slot
        /// beforehand.
        /// </summary>
        private static void SetCandidate(AiOrdersData orders, int playerId, string userName, AiClaimBasis basis, long joinedMs)
        {
            orders.ClaimCandidateId = playerId;
            orders.ClaimCandidateName = userName ?? string.Empty;
            orders.ClaimCandidateJoinedUnixMs = joinedMs;
            orders.ClaimCandidateBasis = basis;
        }

        /// <summary>
        /// A candidate id of -1 is the "no candidate" value that the `&gt;= 0` and `&lt; 0` tests
        /// in this file rely on.
        /// </summary>
        private static void ClearCandidate(AiOrdersData orders)
        {
            orders.ClaimCandidateId = -1;
            orders.ClaimCandidateName = string.Empty;
            orders.ClaimCandidateJoinedUnixMs = 0L;
            orders.ClaimCandidateBasis = AiClaimBasis.None;
        }

        private static string Name(string userName)
        {
            // A blank or whitespace-only name reads as "That player"; any other name is wrapped in
            // curly quotes.
            return string.IsNullOrWhiteSpace(userName) ? "That player" : "“" + userName + "”";
        }
    }
}
namespace Multiplayer.Data
{
    using System;
    using System.Collections.Generic;
    using Multiplayer.Data.Binary;

    /// <summary>
    /// The game's own packet envelope. The payload is schema-less: a dictionary of registry id ->
    /// property-tagged binary bodies.
    /// </summary>
    public class Packet
    {
        /// <summary>
        /// Written as a single byte in frame[3] by PacketCodec.Encode.
        /// </summary>
        public PacketType Type;
        /// <summary>
        /// One body per payload id; it stays null until the first AddData call or the first decoded
        /// entry.
        /// </summary>
        public Dictionary<PayloadId, byte[]> Data;

        /// <summary>
        /// Produces the whole frame, header and body, through PacketCodec.
        /// </summary>
        public byte[] Encode()
        {
            return PacketCodec.Encode(this);
        }
    }

    public class PacketBuilder
    {
        /// <summary>
        /// The builder changes this instance directly; Build returns it without copying.
        /// </summary>
        private Packet packet;

        /// <summary>
        /// The constructors are private, so builders come only from the Init factories.
        /// </summary>
        private PacketBuilder()
        {
            packet = new Packet();
        }

        private PacketBuilder(Packet packet)
        {
            this.packet = packet;
        }

        public static PacketBuilder Init()
        {
            return new PacketBuilder();
        }

        /// <summary>
        /// Continues filling an existing packet in place rather than starting a new one.
        /// </summary>
        public static PacketBuilder Init(Packet packet)
        {
            return new PacketBuilder(packet);
        }

        public PacketBuilder SetType(PacketType packetType)
        {
            packet.Type = packetType;
            return this;
        }

        /// <summary>
        /// Attaches a payload. Unknown payload types fail loudly.
        /// </summary>
        public PacketBuilder AddData(object data)
        {
            // A null payload is skipped, so optional data can be passed without a check first.
            if (data == null)
                return this;
            PayloadId id;
            byte[] body;
            // The registry picks both the id and the encoded body from the object's runtime type.
            // An unregistered type throws rather than being dropped.
            if (!PayloadRegistry.TryEncode(data, out id, out body))
                throw new InvalidOperationException("No payload serializer is registered for " + data.GetType().FullName + ". Add a PayloadId and a PayloadSerializers entry for it.");
            if (packet.Data == null)
                packet.Data = new Dictionary<PayloadId, byte[]>();
            // A second payload of the same type replaces the first, so each packet holds at most
            // one payload per id.
            packet.Data[id] = body;
            return this;
        }

        /// <summary>
        /// Returns the live packet, so later calls on the same builder still change it.
        /// </summary>
        public Packet Build()
        {
            return packet;
        }
    }

    public class PacketParser
    {
        private Packet packet;

        private PacketParser(Packet packet)
        {
            this.packet = packet;
        }

        public static PacketParser Init(Packet packet)
        {
            return new PacketParser(packet);
        }

        /// <summary>
        /// An invalid frame leaves the parser with a null packet; GetData then returns null.
        /// </summary>
        public static PacketParser Init(byte[] frame)
        {
            return new PacketParser(DecodeFrame(frame));
        }

        public static Packet DecodeFrame(byte[] frame)
        {
            // Frames shorter than the 8-byte header, or null frames, decode to null.
            if (frame == null || frame.Length < PacketCodec.HeaderSize)
                return null;
            // Both magic bytes must match, or the frame is rejected.
            if (frame[0] != PacketCodec.Magic0 || frame[1] != PacketCodec.Magic1)
                return null;
            // Little-endian 32-bit length from bytes 4 to 7: 0x10,0x00,0x00,0x00 gives 16. A top
            // byte of 0x80 or more makes the length negative, and the frame is rejected.
            var bodyLength = frame[4] | (frame[5] << 8) | (frame[6] << 16) | (frame[7] << 24);
            // The body must fit inside the frame; any bytes past header plus body are ignored.
            if (bodyLength < 0 || PacketCodec.HeaderSize + bodyLength > frame.Length)
                return null;
            // Byte 3 is the packet type; decoding reads only the bodyLength bytes after the
            // header.
            return PacketCodec.DecodeBody((PacketType)frame[3], frame, PacketCodec.HeaderSize, bodyLength);
        }

        public Packet GetPacket()
        {
            return packet;
        }

        public PacketType GetType()
        {
            return packet.Type;
        }

        /// <summary>The decoded payload of type T, or null when the packet carries none of that type.</summary>
        public T GetData<T>() where T : class
        {
            // Null comes back at each missing step: no packet, no data, a type with no registered
            // id, or an id the packet does not carry.
            if (packet == null || packet.Data == null)
                return null;
            PayloadId id;
            if (!PayloadRegistry.TryGetId(typeof(T), out id))
                return null;
            byte[] body;
            if (!packet.Data.TryGetValue(id, out body))
                return null;
            // The registry turns the stored body back into T.
            return PayloadRegistry.Decode<T>(body);
        }
    }
}
namespace Multiplayer.Data.Binary
{
    using System;
    using System.Collections.Generic;
    using System.IO;

    /// <summary>
    /// The game's binary packet codec. One fixed 8-byte header (magic, protocol version, packet
    /// type, body length) is followed by the body. The body is schema-less: a sequence of
    /// (registry id, length, encoded bytes) triples, one per attached data type.
    /// </summary>
    public static class PacketCodec
    {
        /// <summary>
        /// Header layout: bytes 0 and 1 are the magic, byte 2 the protocol version, byte 3 the
        /// type, and bytes 4 to 7 the body length, low byte first.
        /// </summary>
        public const byte Magic0 = 0xAB;
        public const byte Magic1 = 0x4D;
        public const byte ProtocolVersion = 1;
        public const int HeaderSize = 8;

        /// <summary>The largest body length, 8 MiB.</summary>
        public const int MaxBodyLength = 8 * 1024 * 1024;

        /// <summary>Encodes one whole frame: header plus body.</summary>
        public static byte[] Encode(Packet packet)
        {
            if (packet == null)
                throw new ArgumentNullException("packet");
            // The 64-byte starting capacity only sizes the stream at first; it grows as payloads
            // are written.
            using (var body = new MemoryStream(64))
            {
                if (packet.Data != null)
                {
                    // Deterministic order.
                    var ids = new List<PayloadId>(packet.Data.Keys);
                    // Sorting by PayloadId makes the same payloads always encode to the same
                    // bytes, whatever order the dictionary enumerates them in.
                    ids.Sort();
                    foreach (var id in ids)
                    {
                        // A null body is written as a zero-length entry, and it decodes back as an
                        // empty array.
                        var payload = packet.Data[id] ?? new byte[0];
                        // The id is cut to one byte, and DecodeBody reads one byte back, so only
                        // ids up to 255 survive a round trip.
                        body.WriteByte((byte)id);
                        // The varint length comes before the bytes; for example, a 300-byte
                        // payload is prefixed with 0xAC, 0x02.
                        WriteVarInt(body, (ulong)payload.Length);
                        body.Write(payload, 0, payload.Length);
                    }
                }
                var bodyBytes = body.ToArray();
                var frame = new byte[HeaderSize + bodyBytes.Length];
                frame[0] = Magic0;
                frame[1] = Magic1;
                frame[2] = ProtocolVersion;
                frame[3] = (byte)packet.Type;
                // Length stored low byte first: 300 gives 0x2C, 0x01, 0x00, 0x00, matching how
                // DecodeFrame rebuilds it.
                frame[4] = (byte)(bodyBytes.Length & 0xff);
                frame[5] = (byte)((bodyBytes.Length >> 8) & 0xff);
                frame[6] = (byte)((bodyBytes.Length >> 16) & 0xff);
                frame[7] = (byte)((bodyBytes.Length >> 24) & 0xff);
                Array.Copy(bodyBytes, 0, frame, HeaderSize, bodyBytes.Length);
                return frame;
            }
        }

        /// <summary>Decodes a body whose header was already validated and stripped.</summary>
        public static Packet DecodeBody(PacketType type, byte[] buffer, int offset, int length)
        {
            // Data stays null when the body is empty, so GetData returns null for every type.
            var packet = new Packet();
            packet.Type = type;
            var end = offset + length;
            var cursor = offset;
            while (cursor < end)
            {
                // Each entry starts with its one-byte id, read before the length is checked.
                var id = (PayloadId)buffer[cursor++];
                int used;
                var payloadLength = ReadVarInt(buffer, cursor, end, out used);
                // A truncated or overlong length varint ends decoding; entries already read are
                // kept.
                if (used == 0)
                    break;
                cursor += used;
                // Compared as ulong so that a huge declared length cannot overflow an int. A
                // length longer than the remaining body ends decoding.
                if (payloadLength > (ulong)(end - cursor))
                    break;
                var payload = new byte[payloadLength];
                Array.Copy(buffer, cursor, payload, 0, (int)payloadLength);
                cursor += (int)payloadLength;
                if (packet.Data == null)
                    packet.Data = new Dictionary<PayloadId, byte[]>();
                // If an id appears twice, the later entry wins.
                packet.Data[id] = payload;
            }
            return packet;
        }

        /// <summary>
        /// Ordinary unsigned varint, seven bits per byte, low bits first.
        /// </summary>
        public static void WriteVarInt(Stream stream, ulong value)
        {
            // Example 300: the first byte written is 0xAC (the low seven bits 0x2C plus the
            // continuation bit), then 300 >> 7 = 2 is written as 0x02.
            while (value >= 0x80)
            {
                stream.WriteByte((byte)(value | 0x80));
                value >>= 7;
            }
            stream.WriteByte((byte)value);
        }

        /// <summary><paramref name="bytesRead"/> is 0 on malformed or truncated input.</summary>
        public static ulong ReadVarInt(byte[] buffer, int offset, int end, out int bytesRead)
        {
            ulong value = 0;
            var shift = 0;
            bytesRead = 0;
            // Never reads at or past `end`, even when `buffer` is longer.
            while (offset + bytesRead < end)
            {
                var b = buffer[offset + bytesRead++];
                value |= (ulong)(b & 0x7f) << shift;
                if ((b & 0x80) == 0)
                    return value;
                shift += 7;
                // The shift reaches 63 after nine continuation bytes, so a tenth byte that still
                // sets the continuation bit marks the input malformed. At most ten bytes are
                // accepted.
                if (shift > 63)
                {
                    bytesRead = 0;
                    return 0;
                }
            }
            // The input ended before a byte without the continuation bit, which counts as
            // truncated.
            bytesRead = 0;
            return 0;
        }
    }

    /// <summary>
    /// Sequential reader for one property bag. Reads past the end yield defaults. Strings, byte
    /// arrays and bool arrays carry a varint prefix of their length plus one, zero meaning unset.
    /// </summary>
    public sealed class PayloadReader
    {
        private readonly byte[] buffer;
        private readonly int end;
        private int offset;

        public PayloadReader(byte[] buffer)
            : this(buffer, 0, buffer == null ? 0 : buffer.Length)
        {
        }

        public PayloadReader(byte[] buffer, int offset, int count)
        {
            // A null buffer reads as empty, so every read returns its default.
            this.buffer = buffer ?? new byte[0];
            this.offset = offset;
            // The end is clamped to the buffer: offset 2 with count 100 over a 10-byte buffer
            // gives end 10.
            this.end = Math.Min(offset + count, this.buffer.Length);
        }

        public bool HasMore { get { return offset < end; } }

        /// <summary>
        /// Any nonzero byte reads as true; past the end, the result is false.
        /// </summary>
        public bool Bool()
        {
            if (!HasMore)
                return false;
            return buffer[offset++] != 0;
        }

        public byte Byte()
        {
            if (!HasMore)
                return 0;
            return buffer[offset++];
        }

        public sbyte SByte()
        {
            if (!HasMore)
                return 0;
            return unchecked((sbyte)buffer[offset++]);
        }

        /// <summary>
        /// Zigzag over a varint: 4 gives 2, 3 gives -2, and 1 gives -1.
        /// </summary>
        public int Int()
        {
            return ZagZig32(ULong());
        }

        public long Long()
        {
            return ZagZig64(ULong());
        }

        /// <summary>
        /// Keeps only the low 32 bits of the varint.
        /// </summary>
        public uint UInt()
        {
            return (uint)ULong();
        }

        /// <summary>
        /// Unlike ReadVarInt, this never reports bad input. A truncated varint returns the bits
        /// gathered so far with the offset at the end, and an overlong one stops after the tenth
        /// byte, leaving the rest for the next read.
        /// </summary>
        public ulong ULong()
        {
            ulong value = 0;
            var shift = 0;
            while (HasMore)
            {
                var b = buffer[offset++];
                value |= (ulong)(b & 0x7f) << shift;
                if ((b & 0x80) == 0)
                    break;
                shift += 7;
                if (shift > 63)
                    break;
            }
            return value;
        }

        /// <summary>
        /// With fewer than four bytes left, the result is 0 and the offset jumps to the end, so
        /// every later read also gives its default. BitConverter reads in the machine's byte order.
        /// </summary>
        public float Float()
        {
            if (offset + 4 > end)
            {
                offset = end;
                return 0;
            }
            var value = BitConverter.ToSingle(buffer, offset);
            offset += 4;
            return value;
        }

        public double Double()
        {
            if (offset + 8 > end)
            {
                offset = end;
                return 0;
            }
            var value = BitConverter.ToDouble(buffer, offset);
            offset += 8;
            return value;
        }

        /// <summary>Reads an int as the enum T.</summary>
        public T Enum<T>() where T : struct
        {
            // Enum.ToObject does not check that the number is a defined member of T, so undefined
            // values pass through.
            return (T)System.Enum.ToObject(typeof(T), Int());
        }

        /// <summary>Length-prefixed utf8; null when unset.</summary>
        public string String()
        {
            // The prefix is the byte count plus one: 0 means null, 1 an empty string, and 3 a
            // two-byte string.
            var length = ULong();
            if (length == 0)
                return null;
            // A prefix larger than the bytes left, or one whose int cast turns negative, is
            // clipped to the bytes that remain.
            var byteLength = (int)(length - 1);
            if (byteLength < 0 || byteLength > end - offset)
                byteLength = Math.Max(0, end - offset);
            var value = System.Text.Encoding.UTF8.GetString(buffer, offset, byteLength);
            offset += byteLength;
            return value;
        }

        /// <summary>
        /// Uses the same count-plus-one prefix and clipping as String, but returns a copy of the
        /// bytes.
        /// </summary>
        public byte[] Bytes()
        {
            var length = ULong();
            if (length == 0)
                return null;
            var byteLength = (int)(length - 1);
            if (byteLength < 0 || byteLength > end - offset)
                byteLength = Math.Max(0, end - offset);
            var value = new byte[byteLength];
            Array.Copy(buffer, offset, value, 0, byteLength);
            offset += byteLength;
            return value;
        }

        /// <summary>LSB-first packed booleans; null when unset.</summary>
        public bool[] BoolArray()
        {
            var length = ULong();
            if (length == 0)
                return null;
            // The count is limited to the bits actually left, eight per remaining byte and capped
            // at int.MaxValue, so a large prefix cannot allocate beyond the data.
            var available = Math.Min((ulong)Math.Max(0, end - offset) * 8, (ulong)int.MaxValue);
            var count = (int)Math.Min(length - 1, available);
            if (count < 0)
                return null;
            var value = new bool[count];
            // Example: 10 booleans take 2 bytes; items 0 to 7 are bits 0 to 7 of the first byte,
            // and items 8 and 9 are bits 0 and 1 of the second.
            var bytes = (count + 7) / 8;
            for (var i = 0; i < bytes; i++)
            {
                // Byte returns 0 past the end, so any missing bytes read as false.
                var b = Byte();
                for (var bit = 0; bit < 8; bit++)
                {
                    var index = i * 8 + bit;
                    if (index < count)
                        value[index] = (b & (1 << bit)) != 0;
                }
            }
            return value;
        }

        /// <summary>
        /// Zigzag decoding: the value shifted right by one, XORed with all ones when the low bit is
        /// set; 5 gives -3.
        /// </summary>
        private static int ZagZig32(ulong value)
        {
            unchecked
            {
                return (int)(((uint)(value >> 1)) ^ (uint)(-(long)(value & 1)));
            }
        }

        /// <summary>
        /// The 64-bit form of the same decoding: 6 gives 3 and 7 gives -4.
        /// </summary>
        private static long ZagZig64(ulong value)
        {
            return (long)(value >> 1) ^ -((long)(value & 1));
        }
    }
}
