using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Multiplayer.Data
{
    /// <summary>
    /// The server's rules about switching a player between the two sections of their train: what a
    /// section's controller is worth, whether a move is allowed, whether an Authorize Control Transfer
    /// applies, and the cab a transfer leaves to drive.
    /// </summary>
    public static class SectionRules
    {
        /// <summary>How long an Authorize Control Transfer into a locked section stands.</summary>
        public const int OverrideMinutes = 10;
        /// <summary>
        /// 10 × 60 × 1000 = 600000 ms. The long casts keep the product in 64-bit arithmetic.
        /// </summary>
        public const long OverrideMs = (long)OverrideMinutes * 60L * 1000L;

        /// <summary>
        /// 90000 ms is 90 seconds.
        /// </summary>
        public const long GrantedWaitMs = 90000L;

        public const string NoPlayerTrain =
            "Transfer Player to Section is for a player's train: that train is not one here, or its player's game has not reported it.";
        public const string TransferUnderWay =
            "A section transfer is already under way for that player: wait for it to finish.";

        /// <summary>The speed, in m/s, below which a train counts as standing (0.5 km/h).</summary>
        private const double StationarySpeed = 0.1388888888888889;

        /// <summary>The controller a section's state and takeover mode stand for.</summary>
        public static SectionController ControllerOf(DetachedConsistStatus status, TakeoverMode mode)
        {
            // Any status not listed here, including one added later, maps to Held.
            switch (status)
            {
                case DetachedConsistStatus.None:
                    return SectionController.None;
                case DetachedConsistStatus.AiTakeoverRequested:
                case DetachedConsistStatus.TfoTakeoverRequested:
                    return SectionController.Requested;
                case DetachedConsistStatus.TakeoverPending:
                case DetachedConsistStatus.AiControlled:
                case DetachedConsistStatus.TfoControlled:
                    // Any mode other than AiTfo or Tfo reads as AI.
                    switch (mode)
                    {
                        case TakeoverMode.AiTfo:
                            return SectionController.AiTfo;
                        case TakeoverMode.Tfo:
                            return SectionController.Tfo;
                        default:
                            return SectionController.Ai;
                    }
                case DetachedConsistStatus.UnableToProceed:
                    return SectionController.Unable;
                default:
                    return SectionController.Held;
            }
        }

        /// <summary>Whether a controller locks the section: an AI, TFO or AI-TFO, or an Unable to
        /// Proceed.</summary>
        public static bool Locks(SectionController controller)
        {
            // Held, Requested, Player and None do not lock the section. Those cases are refused or
            // allowed separately in TransferRefusal.
            return controller == SectionController.Ai || controller == SectionController.Tfo
                || controller == SectionController.AiTfo || controller == SectionController.Unable;
        }

        /// <summary>The words a dispatcher's toolbars and logs use for a locking controller.</summary>
        public static string LockWords(SectionController controller, TakeoverMode mode)
        {
            // An Unable to Proceed is named after its takeover mode, not as a controller of its
            // own.
            if (controller == SectionController.Unable) return TakeoverRules.Controller(mode);
            switch (controller)
            {
                case SectionController.AiTfo: return "AI-TFO";
                case SectionController.Tfo: return "TFO";
                default: return "AI";
            }
        }

        /// <summary>The words a dispatcher's tables and lists use for a section's controller.</summary>
        public static string ControllerWords(SectionController controller, string name)
        {
            switch (controller)
            {
                case SectionController.Held: return "Held — secured, unassigned";
                case SectionController.Requested: return "Takeover being verified";
                case SectionController.Ai: return "AI";
                case SectionController.Tfo: return "TFO";
                case SectionController.AiTfo: return "AI-TFO";
                case SectionController.Unable:
                    return (string.IsNullOrEmpty(name) ? "AI/TFO" : name) + " — Unable to Proceed";
                case SectionController.Player: return string.IsNullOrEmpty(name) ? "Another player" : "Player " + name;
                default: return "—";
            }
        }

        /// <summary>The words the player's own train switching shows: locked while a recoupling is in
        /// hand, not split, an override, the lock held, or the state the player may choose between.</summary>
        public static string SwitchingText(bool split, SectionLockState lockState, SectionController controller, bool recoupling, string overrideBy)
        {
            // An in-hand recoupling outranks everything else, including an unsplit train and a
            // standing override.
            if (recoupling) return "Locked — recoupling not handed over";
            if (!split) return "Not split — any valid cab";
            if (lockState == SectionLockState.OverrideAuthorized)
                return "Override — Authorize Control Transfer by " + (string.IsNullOrEmpty(overrideBy) ? "a dispatcher" : overrideBy);
            if (lockState == SectionLockState.LockedByAiTfo) return "Locked — AI/TFO Assigned";
            switch (controller)
            {
                case SectionController.Requested: return "Unavailable — takeover being verified";
                case SectionController.Player: return "Unavailable — handed over to another player";
                default: return "Available — the player may choose either section";
            }
        }

        /// <summary>Which section the player's train is in: the front one when the train's front is
        /// not behind the other section's. None while either is not yet reported.</summary>
        public static PlayerSection SectionOf(double playerFront, double otherFront)
        {
            // NaN means a front that has not been reported. Equal fronts count as the front
            // section.
            if (double.IsNaN(playerFront) || double.IsNaN(otherFront)) return PlayerSection.None;
            return playerFront >= otherFront ? PlayerSection.Front : PlayerSection.Rear;
        }

        /// <summary>Why a transfer of the player into a section is refused; null when it is allowed.</summary>
        public static string TransferRefusal(Facts f)
        {
            // The checks run in a fixed order and only the first failing reason is returned. For
            // example, a locked section that is also moving reports the lock, not the speed.
            if (f == null || !f.PlayerHere) return NoPlayerTrain;
            string section = string.IsNullOrEmpty(f.SectionName) ? "That section" : f.SectionName;
            if (!f.SectionHere) return section + " is not on the railway.";
            if (!f.SectionOfPlayer) return section + " is not a section of the player's split: only the cars their own train was split into can be switched between.";
            if (!f.HostedByPlayer) return section + " is hosted by another game now: the player's game has not got its cars to move them into.";
            if (f.TransferInHand) return TransferUnderWay;
            // Zero means no recoupling is in hand; any positive serial blocks the transfer and is
            // named in the reason.
            if (f.RecoupleSerial > 0) return RecouplingInHand(f.RecoupleSerial);
            // Other work in hand is passed through word for word as the refusal.
            if (!string.IsNullOrEmpty(f.WorkInHand)) return f.WorkInHand;
            if (f.SeparationHeld) return "Brake pipe separated — EMG held: a section is held for its brake pipe separation; recover or recouple it first.";
            if (f.Controller == SectionController.Requested)
                return section + "'s takeover is being verified: the player cannot be moved into it until a dispatcher cancels the request, or it is denied.";
            if (f.Controller == SectionController.Player) return section + " has been handed over to another player.";
            // A standing Authorize Control Transfer is the only way past a locking controller.
            if (SectionRules.Locks(f.Controller) && !f.OverrideStands)
                return Locked(section, f.Controller, f.Mode, f.AssignedBy);
            // An unreported (NaN) speed refuses just as a moving train does. At 0.2 m/s, which
            // shows as 0.2 km/h × 3.6 = 0.7 km/h, the transfer is refused.
            if (double.IsNaN(f.PlayerSpeed) || Math.Abs(f.PlayerSpeed) >= StationarySpeed)
                return PlayerMoving(f.PlayerSpeed);
            if (double.IsNaN(f.SectionSpeed) || Math.Abs(f.SectionSpeed) >= StationarySpeed)
                return SectionMoving(section, f.SectionSpeed);
            // The staleness check comes last, so the sequence numbers are reported only when every
            // other condition holds.
            if (f.Stale) return ConsistControlRules.Stale(f.AskedSequence, f.Sequence);
            return null;
        }

        /// <summary>Why an Authorize Control Transfer into a locked section is refused; null when it may
        /// stand.</summary>
        public static string AuthorizeRefusal(Facts f)
        {
            if (f == null || !f.PlayerHere) return NoPlayerTrain;
            string section = string.IsNullOrEmpty(f.SectionName) ? "That section" : f.SectionName;
            if (!f.SectionHere) return section + " is not on the railway.";
            if (!f.SectionOfPlayer) return section + " is not a section of the player's split.";
            // A recoupling blocks the override itself, not only the transfer that would follow it.
            if (f.RecoupleSerial > 0) return RecouplingInHand(f.RecoupleSerial) + " An Authorize Control Transfer does not apply to it: cancel the recoupling first.";
            // An override is refused for any section that is not locked, because the transfer
            // needs none there.
            if (!SectionRules.Locks(f.Controller))
                return section + " is not locked by an AI/TFO: the player may be moved into it without an Authorize Control Transfer.";
            if (f.OverrideStands) return "An Authorize Control Transfer into " + section + " stands already.";
            return null;
        }

        /// <summary>The words a recoupling in hand holds up a transfer or a section switch by.</summary>
        public static string RecouplingInHand(int serial)
        {
            return "Recoupling #" + serial.ToString(CultureInfo.InvariantCulture) + " is in hand: section switching stays locked until it is handed over.";
        }

        /// <summary>The reason shown when section switching is locked.</summary>
        public static string Locked(string section, SectionController controller, TakeoverMode mode, string assignedBy)
        {
            // Unable to Proceed takes the mode's words with a suffix added; the other locking
            // controllers use LockWords.
            string who = controller == SectionController.Unable
                ? TakeoverRules.Controller(mode) + " (Unable to Proceed)" : LockWords(controller, mode);
            return "Section switching is locked: " + section + " is assigned to " + who
                + (string.IsNullOrEmpty(assignedBy) ? string.Empty : " by " + assignedBy) + " and accepted. The player stays with their own section; only a dispatcher's Authorize Control Transfer lets them into it.";
        }

        public static string PlayerMoving(double speed)
        {
            return "Both sections must stand secured: the player's train is "
                + (double.IsNaN(speed) ? "not reported standing" : "moving (" + Kmh(speed) + " km/h)") + ".";
        }

        public static string SectionMoving(string section, double speed)
        {
            return "Both sections must stand secured: " + section + " is "
                + (double.IsNaN(speed) ? "not reported standing" : "moving (" + Kmh(speed) + " km/h)") + ".";
        }

        private static string Kmh(double speed)
        {
            return (Math.Abs(speed) * 3.6).ToString("0.0", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The cab a transfer of the player's section leaves to drive: the cab asked for if it is at an
        /// end of the section, else the cab leading the way the player's train ran, else the cab at the
        /// other end. -1 while none applies, with the reason to record.
        /// </summary>
        public static int SectionCab(IList<PlayerLocationCab> cabs, bool runsDown, int asked, out string why)
        {
            // This matches PostCouplingCab except for the last fallback: here it is any end cab of
            // the section, not the player's own cab.
            List<PlayerLocationCab> all = (cabs ?? new List<PlayerLocationCab>()).Where(c => c != null).ToList();
            if (asked >= 0)
            {
                PlayerLocationCab pick = all.FirstOrDefault(c => c.CarKey == asked);
                if (pick != null && pick.Leading)
                {
                    why = "the cab asked for";
                    return pick.CarKey;
                }
                why = pick == null ? "the car asked for has no operating cab" : "the cab asked for is not at an end of the section";
                return -1;
            }
            PlayerLocationCab lead = all.FirstOrDefault(c => c.Leading && c.FacesDown == runsDown);
            if (lead != null)
            {
                why = "Automatic: the cab leading " + (runsDown ? "down" : "up") + " the line, the way the player's train ran";
                return lead.CarKey;
            }
            // Any cab found here must face against the direction of travel, because the cab facing
            // that way was already ruled out above.
            PlayerLocationCab any = all.FirstOrDefault(c => c.Leading);
            if (any != null)
            {
                why = "Automatic: no cab leads " + (runsDown ? "down" : "up") + " the line; the cab at its other end";
                return any.CarKey;
            }
            why = "Automatic: the cars have no cab at either end to drive them from";
            return -1;
        }

        /// <summary>The facts a refusal or an override is decided from, as the server holds them.</summary>
        public sealed class Facts
        {
            public bool PlayerHere;
            public bool SectionHere;
            public bool SectionOfPlayer;
            public bool HostedByPlayer;
            public string SectionName = string.Empty;
            public int SectionId = -1;
            public SectionController Controller;
            public TakeoverMode Mode;
            public string AssignedBy = string.Empty;
            public bool OverrideStands;
            /// <summary>
            /// Speeds default to NaN, so Facts that never had a speed filled in refuse the transfer
            /// as "not reported standing".
            /// </summary>
            public double PlayerSpeed = double.NaN;
            public double SectionSpeed = double.NaN;
            public bool TransferInHand;
            public int RecoupleSerial;
            /// <summary>
            /// Null or empty means no other work is in hand.
            /// </summary>
            public string WorkInHand;
            public bool SeparationHeld;
            public bool Stale;
            public int AskedSequence;
            public int Sequence;
        }
    }
}
