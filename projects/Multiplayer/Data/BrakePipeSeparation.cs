using System;

namespace Multiplayer.Data
{
    /// <summary>The rules of a brake pipe separation: a parting at speed holds both parts on the emergency
    /// brake, and a dispatcher's Brake Pipe Recovery lifts the hold once the part stands.</summary>
    public static class BrakePipeSeparation
    {
        /// <summary>Moving faster than a train counts as stopped; an unknown speed counts as moving.</summary>
        public static bool IsMoving(double speed)
        {
            return !(Math.Abs(speed) <= SignalViolationReset.StoppedSpeed);
        }

        public static SeparationHoldState StateAt(double speed)
        {
            return IsMoving(speed) ? SeparationHoldState.Braking : SeparationHoldState.Stopped;
        }

        /// <summary>Why a Brake Pipe Recovery is refused, or null.</summary>
        public static string RecoveryRefusal(bool held, double speed, bool detached, bool brakesUnrestorable)
        {
            if (!held) return "There is no open brake pipe separation on that train.";
            if (IsMoving(speed)) return "The train is still moving: it is recovered once it stands.";
            return brakesUnrestorable
                ? "Its braking cannot be restored: none of its cars can recharge the brake pipe. Recouple it instead."
                : null;
        }

        public static string RecoveryMeaning(bool detached)
        {
            return detached ? "the detached cars stand secured, unassigned" : "the train's brake pipe is restored and it may be driven on";
        }

        public static string RecoveredMessage(string by)
        {
            return "Brake pipe recovered by " + PlayerName.Attribution(by) + ": release the emergency brake to drive on.";
        }
    }
}
