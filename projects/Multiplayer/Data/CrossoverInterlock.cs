using System;
using System.Collections.Generic;
using System.Globalization;

namespace Multiplayer.Data
{
    /// <summary>
    /// The crossover interlock (design § 13). A train moving between two running rails reserves
    /// the conflict area — the crossing body, the diverging section and both rails of the
    /// turnout, including the rail that no longer has a signal of its own — protects it from
    /// every side, and may pass only on a signalphase that covers the crossing as well as its
    /// route. Until both are in place it holds clear of that area.
    /// 
    /// Everything in this class is pure: it decides whether the crossing may be made from
    /// information already gathered, so the same answer is given by the route's owner, by any
    /// other client's advisory notice and by the operator. The moving party — the controlling
    /// player, or the dispatcher standing in for an AI train — gathers the facts and acts on the
    /// answer; it never argues with it.
    /// </summary>
    public static class CrossoverInterlock
    {
        /// <summary>
        /// How far a train holds short of its foul point (the point of switch / crossing toe) — a
        /// dwarf-mast margin (design § 13.3).
        /// </summary>
        public const double HoldShortMetres = 15.0;

        /// <summary>
        /// The distance the conflict area reaches behind its nearest foul point, beyond the train's
        /// length (design § 13.5).
        /// </summary>
        public const double AreaMargin = 50.0;

        /// <summary>
        /// How far the conflict area reaches past its farthest foul point (design § 14.1): a train a
        /// fraction of a metre past the point is still standing in the crossing.
        /// </summary>
        public const double ExitMargin = 25.0;

        /// <summary>After this long a position or exclusion is stale — a train might have moved.</summary>
        public const double FreshSeconds = 5.0;

        /// <summary>Held within this of the limit counts as in place.</summary>
        public const double HoldReachedWithin = 3.0;

        /// <summary>
        /// The conflict area (design § 13.2): from the farthest foul point plus the exit margin down to
        /// the nearest foul point, less the train's length and the area margin
        /// (`trainLength` ≤ 0 or not a number: no length is added).
        /// </summary>
        public static SpawnFootprint ConflictArea(double foulLow, double foulHigh, double trainLength)
        {
            double length = SpawnRules.IsFinite(trainLength) && trainLength > 0 ? trainLength : 0.0;
            double nearest = Math.Min(foulLow, foulHigh);
            double farthest = Math.Max(foulLow, foulHigh);
            return new SpawnFootprint(farthest + ExitMargin, nearest - length - AreaMargin);
        }

        /// <summary>
        /// The point a train must not pass (design § 13.3) for the movement it is about to make: short
        /// of the rail's foul point — above on a down run, below on an up one.
        /// </summary>
        public static double HoldPoint(double fouling, bool runsDown)
        {
            return runsDown ? fouling + HoldShortMetres : fouling - HoldShortMetres;
        }

        /// <summary>
        /// The verdict over a gathered set of facts: the first thing that keeps the crossing closed,
        /// with the producing rule in words, or none. Unknowns hold — no position, a stale one, a
        /// silent neighbour, a signal that has gone off or failed, a train still in the area or close
        /// enough upstream to reach it.
        /// </summary>
        public static CrossoverVerdict Judge(CrossoverFacts facts)
        {
            if (facts == null) return Hold(CrossoverHoldCause.StaleInformation, "nothing is known about the conflict area.", null);
            if (!facts.Confirmed) return Hold(CrossoverHoldCause.NotConfirmed, "the crossover is not confirmed in the route's track layout.", null);

            // A neighbour whose position is unknown or too old is held on: the train may be anywhere.
            if (facts.Unheard != null)
            {
                foreach (CrossoverUnheard unheard in facts.Unheard)
                {
                    string name = string.IsNullOrWhiteSpace(unheard.Name) ? "a train" : unheard.Name;
                    bool never = double.IsInfinity(unheard.SilentSeconds) || double.IsNaN(unheard.SilentSeconds);
                    return Hold(CrossoverHoldCause.StaleInformation,
                        never ? "there is no position for " + name + " yet." : name + " has not reported its position for over " + FreshSeconds.ToString("0", CultureInfo.InvariantCulture) + " s.",
                        never ? null : name + " last reported " + unheard.SilentSeconds.ToString("0.0", CultureInfo.InvariantCulture) + " s ago.");
                }
            }

            // A signal that is off or has failed never counts as clear (design § 13.1).
            if (facts.Signals != null)
            {
                foreach (CrossoverSignal signal in facts.Signals)
                {
                    if (signal.Unsafe != null) return Hold(CrossoverHoldCause.SignalUnsafe, "the signal at " + TrackConnections.Metres(signal.Position) + " protecting it is " + signal.Unsafe + ", and an OFF or failed signal never counts as clear.", null);
                }
            }

            // A train in the conflict area makes it unsafe for everyone.
            if (facts.Occupants != null)
            {
                foreach (SpawnOccupant occupant in facts.Occupants)
                {
                    if (!occupant.IsOn(0)) continue;
                    string occupantName = string.IsNullOrWhiteSpace(occupant.Name) ? "a train" : occupant.Name;
                    SpawnFootprint footprint = occupant.Footprint;
                    bool located = footprint.IsMeasured && SpawnRules.IsFinite(occupant.Speed) && SpawnRules.IsFinite(occupant.SilentSeconds);

                    // A train whose position or speed cannot be read may in fact be anywhere in the area;
                    // held on rather than waved through.
                    if (!located) return Hold(CrossoverHoldCause.StaleInformation, "there is no telling where " + occupantName + " is: its position or speed is not a number.", null);
                    if (facts.Area.Overlaps(occupant.Footprint))
                    {
                        return Hold(CrossoverHoldCause.AreaOccupied, occupantName + " is in the conflict area.",
                            occupantName + " covers " + Span(occupant.Footprint) + "; the conflict area is " + Span(facts.Area) + ".");
                    }
                }
            }

            // A train still inside a signalling section the area lies in (design § 13.2/13.4).
            string sectionRefusal = SpawnRules.SectionRefusal(facts.Area, facts.Sections);
            if (sectionRefusal != null) return Hold(CrossoverHoldCause.AreaOccupied, sectionRefusal.Replace("which this train would lie in", "which the conflict area lies in"), "The conflict area is " + Span(facts.Area) + ".");

            // A train upstream close enough to reach the area, or with unknown speed
            // (design § 13.1/13.4). Where the movement is protected, a train standing short of its
            // protection limit need not be kept short of the area (design § 14.1).
            bool haveProtectionLimit = SpawnRules.IsFinite(facts.ProtectedFrom) && facts.ProtectedFrom < facts.Area.Rear;
            SpawnFootprint keepShortOf = haveProtectionLimit ? new SpawnFootprint(facts.Area.Front, facts.ProtectedFrom) : facts.Area;
            if (facts.Occupants != null)
            {
                foreach (SpawnOccupant occupant in facts.Occupants)
                {
                    if (!occupant.IsOn(0)) continue;
                    if (!keepShortOf.Overlaps(SpawnRules.ReachOf(occupant))) continue;
                    if (haveProtectionLimit && Math.Abs(occupant.Speed) < 0.1 && occupant.Footprint.Front < facts.ProtectedFrom) continue;
                    string name = string.IsNullOrWhiteSpace(occupant.Name) ? "a train" : occupant.Name;
                    string gone = occupant.SilentSeconds >= 1 ? " It was last heard from " + occupant.SilentSeconds.ToString("0.0", CultureInfo.InvariantCulture) + " s ago." : string.Empty;
                    SpawnFootprint footprint = occupant.Footprint;
                    if (Math.Abs(occupant.Speed) < 0.1)
                    {
                        double gap = Math.Max(0, Math.Max(keepShortOf.Rear - footprint.Front, footprint.Rear - keepShortOf.Front));
                        return Hold(CrossoverHoldCause.WithinReach, name + " is standing close enough to the conflict area to move into it before its driver knew.",
                            name + " stands " + Whole(gap) + " from the conflict area (" + Span(facts.Area) + "); nothing crosses within " + Whole(SpawnRules.StoppingReach(0, occupant.SilentSeconds)) + " of it." + gone);
                    }
                    // Moving towards it: the train needs room to stop (design § 13.4).
                    double headway = Math.Max(0, occupant.Speed > 0 ? keepShortOf.Rear - footprint.Front : footprint.Rear - keepShortOf.Front);
                    return Hold(CrossoverHoldCause.WithinReach, name + " is running towards the conflict area and could not be stopped short of it.",
                        name + " runs towards the conflict area (" + Span(keepShortOf) + ") at " + (Math.Abs(occupant.Speed) * 3.6).ToString("0", CultureInfo.InvariantCulture) + " km/h, " + Whole(headway) + " short of it, and could need " + Whole(SpawnRules.StoppingReach(occupant.Speed, occupant.SilentSeconds)) + " to stop." + gone);
                }
            }

            return new CrossoverVerdict { Cause = CrossoverHoldCause.None };
        }

        private static string Span(SpawnFootprint footprint)
        {
            return Math.Round(footprint.Rear).ToString("#,0", CultureInfo.InvariantCulture) + "–" + TrackConnections.Metres(footprint.Front);
        }

        private static string Whole(double metres)
        {
            return SpawnRules.IsFinite(metres) ? Math.Round(metres).ToString("#,0", CultureInfo.InvariantCulture) + " m" : "an unbounded distance";
        }

        /// <summary>
        /// Whether a train can stop within <paramref name="distance"/> (design § 13.3/13.7), given its
        /// speed, its deceleration and a reaction lag of <paramref name="lagSeconds"/>.
        /// </summary>
        public static bool CanStopWithin(double distance, double speed, double deceleration, double lagSeconds)
        {
            if (!SpawnRules.IsFinite(distance) || !SpawnRules.IsFinite(speed)) return false;
            double magnitude = Math.Abs(speed);
            if (magnitude < 0.1) return distance >= -HoldReachedWithin;
            if (!(deceleration > 0)) return false;
            return distance >= magnitude * Math.Max(0, lagSeconds) + magnitude * magnitude / (2.0 * deceleration);
        }

        /// <summary>
        /// Whether a player whose present train cannot be stated — never placed yet, or in no known
        /// lifecycle state — holds the move exactly as an unheard AI neighbour does.
        /// </summary>
        public static bool UnplacedPlayerHolds(OperatorLifecycleState? state)
        {
            return state != OperatorLifecycleState.Initialized
                && state != OperatorLifecycleState.Dead
                && state != OperatorLifecycleState.Departed;
        }

        /// <summary>What a held movement is shown as to other clients and the dispatcher's own band.</summary>
        public static string InWords(CrossoverHoldCause cause)
        {
            switch (cause)
            {
                case CrossoverHoldCause.NotConfirmed: return "not confirmed";
                case CrossoverHoldCause.StaleInformation: return "information not fresh";
                case CrossoverHoldCause.SignalUnsafe: return "signal OFF or failed";
                case CrossoverHoldCause.AreaOccupied: return "conflict area occupied";
                case CrossoverHoldCause.WithinReach: return "a train within stopping reach";
                case CrossoverHoldCause.Reservation: return "not reserved and protected yet";
                case CrossoverHoldCause.ProtectionUnconfirmed: return "protection not yet seen in place";
                default: return "clear";
            }
        }

        /// <summary>
        /// The banner an AI train's held crossing shows: its own sentence, and — where it has one —
        /// the name of the connection.
        /// </summary>
        public static string HoldingDetail(int toRail, string connectionName, string reason)
        {
            return "Holding before the crossover to Track " + toRail.ToString(CultureInfo.InvariantCulture)
                + (string.IsNullOrEmpty(connectionName) ? string.Empty : " (" + connectionName + ")") + ": " + (reason ?? "waiting for the interlock.");
        }

        /// <summary>
        /// The reservation's stretch list along one direction of travel (design § 13.5/13.7): each
        /// rail it can run on, in journey order, with the point the train enters and the point it
        /// leaves. Rail 0 legs are taken whole; on other rails only the fouling spans count. A stretch
        /// that runs on onto rail 0 ends where it reaches rail 0.
        /// </summary>
        public static List<CrossoverStretch> Stretches(IList<RailPath.Leg> legs, RailFouling fouling, bool down)
        {
            List<CrossoverStretch> result = new List<CrossoverStretch>();
            if (legs == null) return result;
            bool open = false;
            CrossoverStretch current = new CrossoverStretch();
            double previous = double.NaN;
            foreach (RailPath.Leg leg in legs)
            {
                List<RailFouling.Span> spans = new List<RailFouling.Span>();
                if (leg.Rail == 0) spans.Add(new RailFouling.Span { Low = leg.Low, High = leg.High });
                else if (fouling != null)
                {
                    // On a body track only the fouling spans within the leg belong to the reservation
                    // (design § 13.5).
                    foreach (RailFouling.Span span in fouling.SpansOf(leg.Rail))
                    {
                        if (span.High < leg.Low || span.Low > leg.High) continue;
                        spans.Add(new RailFouling.Span { Low = Math.Max(span.Low, leg.Low), High = Math.Min(span.High, leg.High) });
                    }
                }
                if (down) spans.Reverse();
                foreach (RailFouling.Span span in spans)
                {
                    double entry = down ? span.High : span.Low;
                    double exit = down ? span.Low : span.High;
                    if (!open || !(Math.Abs(entry - previous) <= 2.0))
                    {
                        if (open) result.Add(current);
                        current = new CrossoverStretch { Rail = leg.Rail, Entry = entry, Exit = exit, OntoRail0 = false };
                        open = true;
                    }
                    if (leg.Rail == 0 && current.Rail != 0 && !current.OntoRail0)
                    {
                        current.OntoRail0 = true;
                        current.Exit = entry;
                    }
                    else if (!current.OntoRail0) current.Exit = exit;
                    previous = exit;
                }
            }
            if (open) result.Add(current);
            return result;
        }

        private static CrossoverVerdict Hold(CrossoverHoldCause cause, string reason, string measured)
        {
            return new CrossoverVerdict { Cause = cause, Reason = reason, Measured = measured ?? reason };
        }
    }

    /// <summary>
    /// Tracks, per AI train, how long its movement has been held at a crossing (design § 13.2/13.8).
    /// Once the hold has lasted the threshold, one request is raised on the train's behalf; the clock
    /// restarts when the hold moves to another connection and stops when the train no longer holds.
    /// Pure: the periodic tick that drives this lives in the simulation service.
    /// </summary>
    public sealed class AiCrossoverHoldWatch
    {
        /// <summary>At or below this speed a train counts as held rather than still coasting (design § 13.2).</summary>
        public const double StandingKph = 1.0;

        private readonly object lockObject = new object();
        private readonly Dictionary<int, Entry> trains = new Dictionary<int, Entry>();

        private sealed class Entry
        {
            public string ConnectionId;
            public long SinceMs;
            public bool Raised;
            /// <summary>Bumped whenever the clock restarts, so a notice built out of the lock can be shown to be stale.</summary>
            public long Clock;
            public AiStatusData Latest;
        }

        /// <summary>Whether this status is a train holding at a crossing connection.</summary>
        public static bool IsHolding(AiStatusData status)
        {
            return status != null
                && status.CrossoverState == Data.CrossoverState.Holding
                && !string.IsNullOrEmpty(status.CrossoverConnectionId);
        }

        /// <summary>
        /// Records a train's latest status after its tick. A held train starts its clock, or restarts
        /// it when the hold moves to another connection; any other status stops it.
        /// </summary>
        public void Report(int trainId, AiStatusData status, long nowMs)
        {
            if (status == null) return;
            bool holding = IsHolding(status);
            bool stillSpeed = Math.Abs(status.SpeedKph) < StandingKph;
            lock (lockObject)
            {
                Entry entry;
                if (!trains.TryGetValue(trainId, out entry))
                {
                    if (!holding || !stillSpeed) return;
                    entry = new Entry();
                    trains[trainId] = entry;
                }
                if (!holding || (!stillSpeed && !entry.Raised))
                {
                    // A train no longer holding, or moving again before its request was raised,
                    // stops its clock; once raised, a moving tick on the same hold keeps it.
                    trains.Remove(trainId);
                    return;
                }
                if (entry.ConnectionId != status.CrossoverConnectionId)
                {
                    entry.ConnectionId = status.CrossoverConnectionId;
                    entry.SinceMs = nowMs;
                    entry.Raised = false;
                    entry.Clock += 1;
                }
                entry.Latest = status;
            }
        }

        /// <summary>
        /// The trains whose hold has just reached the threshold and which still need their one
        /// request raised, each with the facts to raise it from. Marking happens when the request
        /// is actually sent (<see cref="Publish"/>), so a failed attempt is retried on a later tick.
        /// </summary>
        public List<AiRequestNotice> Tick(long nowMs, long thresholdMs)
        {
            List<AiRequestNotice> due = new List<AiRequestNotice>();
            lock (lockObject)
            {
                foreach (KeyValuePair<int, Entry> kv in trains)
                {
                    Entry entry = kv.Value;
                    if (entry.Raised || entry.Latest == null) continue;
                    long waited = nowMs - entry.SinceMs;
                    if (waited < thresholdMs) continue;
                    due.Add(new AiRequestNotice { TrainId = kv.Key, Facts = entry.Latest, SinceUnixMs = entry.SinceMs, WaitedMs = waited, Clock = entry.Clock });
                }
            }
            return due;
        }

        /// <summary>
        /// Sends the request and, only if the sender returns a document, marks the hold as announced —
        /// so a failed send is retried on a later tick. A notice whose hold has since restarted or
        /// has already been announced is not sent.
        /// </summary>
        public AiOrdersData Publish(AiRequestNotice notice, Func<AiRequestNotice, AiOrdersData> write)
        {
            if (notice == null || write == null) return null;
            lock (lockObject)
            {
                Entry entry;
                if (!trains.TryGetValue(notice.TrainId, out entry) || entry.Raised || entry.Clock != notice.Clock) return null;
                AiOrdersData orders = write(notice);
                if (orders != null) entry.Raised = true;
                return orders;
            }
        }

        public void Clear(int trainId)
        {
            lock (lockObject) { trains.Remove(trainId); }
        }

        /// <summary>Whether a train is currently registered as holding.</summary>
        public bool IsTiming(int trainId)
        {
            lock (lockObject) { return trains.ContainsKey(trainId); }
        }
    }

    /// <summary>
    /// What <see cref="CrossoverOverride.Evaluate"/> judges: a small snapshot of the local train,
    /// the chain, every OTHER live AI train's claims and the locally gathered signals, occupants,
    /// sections and unheard positions.
    /// </summary>
    public sealed class CrossoverOverrideFacts
    {
        /// <summary>Whether the controlling train is a held AI train on a crossing.</summary>
        public bool Holding;
        /// <summary>Whether that train's state is one an override may be offered in.</summary>
        public bool SafeState;
        /// <summary>Whether an override is already in force on its train.</summary>
        public bool OverrideInForce;
        /// <summary>The controlled train's own reservation.</summary>
        public CrossoverReservationData Own;
        /// <summary>Whether the crossing runs towards lower positions.</summary>
        public bool RunsDown;
        /// <summary>The first thing holding the crossing closed to this train, with its rule.</summary>
        public CrossoverHoldCause Cause;
        /// <summary>That cause in words.</summary>
        public string CauseReason;
        /// <summary>The crossing body's nearest foul point (NaN where not measured).</summary>
        public double Fouling = double.NaN;
        /// <summary>The conflict area's high end (NaN where not measured).</summary>
        public double AreaFront = double.NaN;
        /// <summary>The chain's signals (design § 14.4).</summary>
        public List<CrossoverOverrideSignal> Signals = new List<CrossoverOverrideSignal>();
        /// <summary>Shared occupancy over the area (design § 14.1).</summary>
        public List<SpawnOccupant> Occupants = new List<SpawnOccupant>();
        /// <summary>The occupancy sections over the area (design § 15.3).</summary>
        public List<SpawnSection> Sections = new List<SpawnSection>();
        /// <summary>Shared AI positions too stale to judge (design § 14.1).</summary>
        public List<CrossoverUnheard> Unheard = new List<CrossoverUnheard>();
        /// <summary>Every other live AI train and the claims it holds (design § 13.2).</summary>
        public List<CrossoverReservationData> Others = new List<CrossoverReservationData>();
    }

    public struct CrossoverOverrideVerdict
    {
        public CrossoverOverrideOffer Offer;
        public string Reason;
        public bool Offered { get { return Offer == CrossoverOverrideOffer.Offered; } }
        /// <summary>Where the held controlling player stands (NaN where not measured).</summary>
        public double PlayerFront;
        /// <summary>The signals to include (design § 14.4).</summary>
        public List<ProtectionSignalData> Signals;
        /// <summary>The controlling player's display name, for the peer notice text (may be empty).</summary>
        public string PlayerName;
    }

    /// <summary>
    /// What the grant-time judgement re-judges at the operator's click (design § 14.11).
    /// </summary>
    public sealed class CrossoverOverrideGrantFacts
    {
        /// <summary>The chain train's status readout (speed, route position).</summary>
        public AiStatusData Status;
        /// <summary>The reservation the preview was built over.</summary>
        public CrossoverReservationData Reservation;
        /// <summary>Every imported crossing reservation.</summary>
        public List<CrossoverReservationData> All = new List<CrossoverReservationData>();
        /// <summary>Every OTHER live AI train and the crossing claim it holds.</summary>
        public List<CrossoverOverrideTrain> Trains = new List<CrossoverOverrideTrain>();
        /// <summary>The chain train's speed, and how long since it was last heard from.</summary>
        public double AiSpeed;
        public double AiSilentSeconds;
        /// <summary>The movement's connection and the signalling section it is signalled under.</summary>
        public string ConnectionId = string.Empty;
        public int SignalSection = -1;
    }

    /// <summary>
    /// What ends an override (design § 14.2), with <see cref="AfterCleared"/> the rule change that
    /// follows it (design § 14.7). The notification payload and the completion's own fields carry it.
    /// </summary>
    public class CrossoverOverrideEndedData
    {
        public string ReservationId = string.Empty;
        public CrossoverOverrideOutcome Outcome;
        public int TrainId = -1;
        /// <summary>The train's name (it may have departed).</summary>
        public string TrainName = string.Empty;
        /// <summary>The connection the override was for.</summary>
        public string ConnectionId = string.Empty;
        public long GrantedUnixMs;
        /// <summary>Zero when the train never left its signal.</summary>
        public long CrossingUnixMs;
        public long EndedUnixMs;
        /// <summary>Whether peers are told of the ending.</summary>
        public bool Notify;
        /// <summary>The record's carried display name (may be empty).</summary>
        public string Name = string.Empty;
        /// <summary>Who granted it, for the peer notice text.</summary>
        public string By = string.Empty;
        /// <summary>Who ended it.</summary>
        public string EndedBy = string.Empty;
        /// <summary>The cycled signal indications in words.</summary>
        public string Signals = string.Empty;
        /// <summary>The controlling player's display name, for completion text (may be empty).</summary>
        public string PlayerName = string.Empty;
        /// <summary>The rule change the train's state must answer once the override has ended (design § 14.7).</summary>
        public CrossoverOverrideAfter AfterCleared;

        /// <summary>A shallow copy, for callers that must not mutate (or be mutated by) the service's own copy.</summary>
        public CrossoverOverrideEndedData Copy()
        {
            return (CrossoverOverrideEndedData)MemberwiseClone();
        }
    }
}
