/*
 * Braking arithmetic for AI-driven trains. Stopping and slow-down goals are expressed as
 * AiBrakingTarget values. Judge checks each target against the current speed, the service
 * deceleration and the brake lag. Governing picks the judgement that drives the brakes. Service
 * turns full, motor and grade figures into a usable deceleration, Plan takes a share of it for
 * Onset, and Required gives the deceleration a target actually demands. Notch with Step, or Air
 * with AirSoon, turn a wanted deceleration into handle moves. No method keeps state, so calls can
 * come in any order.
 */
using System;

namespace Multiplayer.Data
{
    /// <summary>
    /// One braking goal: reach Speed within Distance, less Margin, or apply a fixed deceleration
    /// held in Fixed.
    /// </summary>
    public struct AiBrakingTarget
    {
        public AiBrakingTargetKind Kind;
        public double Distance;
        public double Speed;
        public double Margin;
        public bool Hard;
        /// <summary>
        /// NaN means the deceleration is computed from speed and room. Any other value, including
        /// the 0 of a default-constructed struct, is returned by Required unchanged and makes Judge
        /// mark the target near.
        /// </summary>
        public double Fixed;

        public static AiBrakingTarget Stop(
            AiBrakingTargetKind kind,
            double distance,
            double margin = 0,
            bool hard = false)
        {
            return new AiBrakingTarget
            {
                Kind = kind,
                Distance = distance,
                Speed = 0,
                Margin = margin,
                Hard = hard,
                Fixed = double.NaN,
            };
        }

        /// <summary>
        /// Room subtracts the margin from the distance, but for a positive end speed it never lets
        /// the margin cut away more than half the distance.
        /// </summary>
        public static AiBrakingTarget SlowTo(
            AiBrakingTargetKind kind,
            double distance,
            double speed,
            double margin = 0,
            bool hard = false)
        {
            return new AiBrakingTarget
            {
                Kind = kind,
                Distance = distance,
                Speed = speed,
                Margin = margin,
                Hard = hard,
                Fixed = double.NaN,
            };
        }

        /// <summary>
        /// Margin stays 0 and Hard stays false, so Judge never flags an emergency for a hold.
        /// Distance here only feeds Room.
        /// </summary>
        public static AiBrakingTarget Hold(
            AiBrakingTargetKind kind,
            double deceleration,
            double distance = 0)
        {
            return new AiBrakingTarget
            {
                Kind = kind,
                Distance = distance,
                Speed = 0,
                Fixed = deceleration,
            };
        }
    }

    public static class AiBrakingCurve
    {
        public enum AirMove : byte
        {
            Release,
            Lap,
            Service,
        }

        /// <summary>
        /// Onset plans at 60% of service deceleration, so a curve begun at onset asks for less than
        /// service.
        /// </summary>
        public const double PlanFraction = 0.6;
        public const double NotchedLagSeconds = 1.5;
        public const double AirLagSeconds = 2.5;
        /// <summary>
        /// Judge raises emergency above 105% of service, while KeepsEmergency uses 90%. A caller
        /// that enters with one and leaves with the other gets a band between the two figures.
        /// </summary>
        public const double EmergencyFraction = 1.05;
        public const double EmergencyReleaseFraction = 0.9;
        public const double NearFactor = 1.2;
        /// <summary>
        /// Once braking, Judge keeps braking until room exceeds 1.2 times onset plus 2 m, so the
        /// decision does not flip at the onset point.
        /// </summary>
        public const double HoldFactor = 1.2;
        public const double HoldMetres = 2.0;
        public const double ApproachHoldFraction = 0.9;
        public const double NearIntervalSeconds = 0.3;
        public const int NotchesPerLook = 2;

        public const double WorthBrakingFraction = 0.1;

        /// <summary>
        /// Notch moves up only once the scaled demand exceeds the current notch by 0.3, and down
        /// only once it falls 0.85 below it.
        /// </summary>
        public const double NotchShortfall = 0.3;
        public const double NotchExcess = 0.85;

        public const double AirBand = 0.08;

        public const double LeastServiceFraction = 0.25;

        public const double AheadOverlapMetres = 1.0;

        /// <summary>
        /// Learned effectiveness ratios are clamped between 0.7 and 1.5 and blended in at 30% per
        /// sample.
        /// </summary>
        public const double LeastEffectiveness = 0.7;

        public const double MostEffectiveness = 1.5;

        public const double EffectivenessLearning = 0.3;

        public const double LearnsAbove = 0.25;

        public const double PowerAcceleration = 0.5;

        public static double LagSeconds(bool airBrake)
        {
            return airBrake ? AirLagSeconds : NotchedLagSeconds;
        }

        /// <summary>
        /// Exponential smoothing toward the measured-to-modelled ratio. For example, current 1.0,
        /// measured 0.6 and modelled 1.0 give a ratio of 0.6, clamped to 0.7, so the result is 1.0
        /// + 0.3 × (0.7 − 1.0) = 0.91. A non-positive or NaN model, or a NaN or infinite
        /// measurement, leaves current unchanged.
        /// </summary>
        public static double LearnEffectiveness(double current, double measuredBrake, double modelledBrake)
        {
            if (!(modelledBrake > 0) || double.IsNaN(measuredBrake) || double.IsInfinity(measuredBrake))
                return current;
            double seen = Math.Max(LeastEffectiveness, Math.Min(MostEffectiveness, measuredBrake / modelledBrake));
            return current + EffectivenessLearning * (seen - current);
        }

        /// <summary>
        /// Takes the weaker of full and motor brake, counting motor brake only when positive, then
        /// subtracts grade with a floor of 25% of that figure. For example, full 1.0, motor 0.8 and
        /// grade 0.7 give 0.8 − 0.7 = 0.1, which is raised to the floor of 0.2.
        /// </summary>
        public static double Service(double fullBrake, double motorBrake, double gradeAcceleration)
        {
            double better = fullBrake;
            if (motorBrake > 0 && motorBrake < better)
                better = motorBrake;
            double grade = double.IsNaN(gradeAcceleration) ? 0 : gradeAcceleration;
            return Math.Max(better - grade, LeastServiceFraction * better);
        }

        public static double Plan(double service)
        {
            return PlanFraction * service;
        }

        /// <summary>
        /// Only positive acceleration counts, so the projection is never below the current speed.
        /// NaN is treated as 0.
        /// </summary>
        public static double Projected(double speed, double acceleration, double lagSeconds)
        {
            double accel = double.IsNaN(acceleration) ? 0 : acceleration;
            return speed + Math.Max(0.0, accel) * lagSeconds;
        }

        /// <summary>
        /// Assumes the train still gains at least PowerAcceleration over the lag, even when the
        /// measured acceleration is lower, negative or NaN.
        /// </summary>
        public static double ProjectedUnderPower(double speed, double acceleration, double lagSeconds)
        {
            double accel = double.IsNaN(acceleration) ? 0 : acceleration;
            double climb = Math.Max(PowerAcceleration, accel);
            return speed + climb * lagSeconds;
        }

        /// <summary>
        /// The result can be negative for zero-speed targets. For a slow-to target with distance 10
        /// and margin 16, the result is max(−6, 5) = 5.
        /// </summary>
        public static double Room(AiBrakingTarget target)
        {
            double usable = target.Distance - Math.Max(0.0, target.Margin);
            if (target.Speed > 0 && target.Distance > 0)
                usable = Math.Max(usable, 0.5 * target.Distance);
            return usable;
        }

        /// <summary>
        /// Braking distance at plan deceleration plus the distance run during the lag. Speed 20,
        /// target 0, plan 0.6 and lag 1.5 give 400 / 1.2 + 30 ≈ 363.3. The result is 0 when not
        /// above the target speed or when plan is not positive.
        /// </summary>
        public static double Onset(double speed, double targetSpeed, double plan, double lagSeconds)
        {
            double current = Math.Abs(speed);
            if (!(current > targetSpeed) || !(plan > 0))
                return 0;
            return (current * current - targetSpeed * targetSpeed) / (2.0 * plan) +
                   current * lagSeconds;
        }

        /// <summary>
        /// Returns positive infinity when room, or room after the lag allowance, is 0.01 or less. A
        /// negative target speed is treated as 0.
        /// </summary>
        public static double Required(
            AiBrakingTarget target,
            double speed,
            double lagSeconds,
            double brakeNow,
            double gradeAcceleration)
        {
            if (!double.IsNaN(target.Fixed))
                return target.Fixed;

            double current = Math.Abs(speed);
            double end = Math.Max(0.0, target.Speed);
            if (!(current > end))
                return 0;
            double room = Room(target);
            if (!(room > 0.01))
                return double.PositiveInfinity;

            // Half the speed-squared drop. Dividing it by room gives the constant deceleration
            // that meets the target.
            double needed = (current * current - end * end) / 2.0;
            double grade = double.IsNaN(gradeAcceleration) ? 0 : gradeAcceleration;
            double asked = needed / room + grade;
            // Effort is the share of the asked deceleration already applied. When effort is full,
            // no lag distance is charged. For example, speed 20 and room 250 ask 0.8: with no
            // brake applied the usable room is 250 − 30 = 220, giving 200 / 220 ≈ 0.91, while with
            // 0.8 already applied the result is 200 / 250 = 0.8.
            double effort = asked > 0
                ? Math.Max(0.0, Math.Min(1.0, (double.IsNaN(brakeNow) ? 0 : brakeNow) / asked))
                : 1.0;
            double usable = room - current * lagSeconds * (1.0 - effort);
            if (!(usable > 0.01))
                return double.PositiveInfinity;
            return needed / usable;
        }

        public static AiBrakingJudgement Judge(
            AiBrakingTarget target,
            double speed,
            double projected,
            double service,
            double lagSeconds,
            double brakeNow,
            double gradeAcceleration,
            bool braking = false)
        {
            AiBrakingJudgement judgement = new AiBrakingJudgement { Target = target, Room = Room(target) };
            double plan = Plan(service);
            judgement.Required = Required(target, speed, lagSeconds, brakeNow, gradeAcceleration);
            // Fixed targets brake only for a positive deceleration, are always near, and skip the
            // onset logic.
            if (!double.IsNaN(target.Fixed))
            {
                judgement.Brakes = target.Fixed > 0;
                judgement.Near = true;
            }
            else
            {
                double current = Math.Abs(speed);
                judgement.Onset = Onset(current, target.Speed, plan, lagSeconds);
                // Past the onset point, or within the wider hold band while already braking, the
                // train must brake. Both cases apply only above the target speed.
                judgement.Brakes = current > target.Speed &&
                    (judgement.Room <= judgement.Onset ||
                     (braking && judgement.Room <= HoldFactor * judgement.Onset + HoldMetres));
                // Close to a slow-to target, within margin plus 2 m and at 90% of its speed or
                // more, the train keeps braking rather than releasing just short of it.
                bool stopRelease = target.Speed > 0 && target.Distance > 0 &&
                                   target.Distance <= Math.Max(0.0, target.Margin) + HoldMetres &&
                                   current >= ApproachHoldFraction * target.Speed;
                judgement.Brakes = judgement.Brakes || stopRelease;
                // Near uses the faster of the current and projected speed with a 1.2 times onset
                // distance, so it can be true before braking starts.
                double faster = Math.Max(current, Math.Abs(projected));
                judgement.Near = judgement.Brakes ||
                                 (faster > target.Speed &&
                                  judgement.Room <= NearFactor * Onset(faster, target.Speed, plan, lagSeconds));
            }
            judgement.Emergency = target.Hard && judgement.Required > EmergencyFraction * service;
            return judgement;
        }

        /// <summary>
        /// Among the first count entries that brake, returns the one with the highest Required,
        /// with the first one winning a tie. If none brakes, returns a None-kind judgement with
        /// Brakes false. The count must not exceed the array length.
        /// </summary>
        public static AiBrakingJudgement Governing(AiBrakingJudgement[] judgements, int count)
        {
            AiBrakingJudgement best = new AiBrakingJudgement
            {
                Target = new AiBrakingTarget { Kind = AiBrakingTargetKind.None, Fixed = double.NaN },
            };
            for (int i = 0; i < count; i++)
            {
                if (!judgements[i].Brakes)
                    continue;
                if (best.Target.Kind == AiBrakingTargetKind.None ||
                    judgements[i].Required > best.Required)
                    best = judgements[i];
            }
            return best;
        }

        /// <summary>
        /// In hold, only a positive grade adds to the effort; a negative grade never lowers it.
        /// </summary>
        public static double BrakeEffort(double required, double gradeAcceleration, bool hold)
        {
            double grade = double.IsNaN(gradeAcceleration) ? 0 : gradeAcceleration;
            return required + (hold ? Math.Max(0.0, grade) : grade);
        }

        public static bool WorthBraking(double required, double service)
        {
            return required >= WorthBrakingFraction * service;
        }

        public static bool KeepsEmergency(double required, double service)
        {
            return required > EmergencyReleaseFraction * service;
        }

        /// <summary>
        /// With maximum 8, wanted 0.5 and full 1.0, scaled is 4.0, giving ceil(3.7) = 4. At notch 4
        /// with scaled 3.2 the notch stays 4, because 3.2 is not below 3.15, even though ceil(2.9)
        /// would be 3. The result is 0 when there are no notches or when wanted or full is not
        /// positive.
        /// </summary>
        public static int Notch(double wantedBrake, double fullBrake, int maximumNotch, int currentNotch)
        {
            if (maximumNotch <= 0)
                return 0;
            if (!(wantedBrake > 0) || !(fullBrake > 0))
                return 0;

            double scaled = wantedBrake / fullBrake * maximumNotch;
            int whole = (int)Math.Ceiling(scaled - NotchShortfall);
            whole = Math.Max(1, Math.Min(maximumNotch, whole));
            if (currentNotch <= 0 || scaled > currentNotch + NotchShortfall ||
                scaled < currentNotch - NotchExcess)
                return whole;

            return Math.Min(maximumNotch, currentNotch);
        }

        /// <summary>
        /// Moves at most two notches per call. From notch 1 wanting 6, this returns 3.
        /// </summary>
        public static int Step(int currentNotch, int wantedNotch)
        {
            if (wantedNotch > currentNotch)
                return Math.Min(wantedNotch, currentNotch + NotchesPerLook);
            if (wantedNotch < currentNotch)
                return Math.Max(wantedNotch, currentNotch - NotchesPerLook);
            return currentNotch;
        }

        /// <summary>
        /// The band is 8% of full brake. The service check runs first, so it wins if both hold.
        /// With full 1.0 and wanted 0.5: a soon value of 0.4 gives Service, a value of 0.6 for both
        /// gives Release, and 0.55 gives Lap.
        /// </summary>
        public static AirMove Air(double brakeNow, double brakeSoon, double wantedBrake, double fullBrake)
        {
            double settle = AirBand * fullBrake;
            if (brakeSoon < wantedBrake - settle)
                return AirMove.Service;
            if (brakeNow > wantedBrake + settle)
                return AirMove.Release;
            return AirMove.Lap;
        }

        /// <summary>
        /// Extends a rising brake over half the lag, and a falling brake is not extended. Now 0.4,
        /// before 0.3, an interval of 1 s and lag 2.5 give 0.4 + 0.1 × 1.25 = 0.525.
        /// </summary>
        public static double AirSoon(double brakeNow, double brakeBefore, double secondsBetween, double lagSeconds)
        {
            if (!(secondsBetween > 0) || double.IsNaN(brakeBefore))
                return brakeNow;
            double rate = (brakeNow - brakeBefore) / secondsBetween;
            return brakeNow + Math.Max(0.0, rate) * 0.5 * lagSeconds;
        }

        public static double RouteLimitSpeed(double nextLimit, double speedFactor)
        {
            return nextLimit * speedFactor;
        }

        /// <summary>
        /// The result is negative when already below the scaled limit. A distance of zero yields an
        /// infinite or NaN result, as double division does.
        /// </summary>
        public static double RouteLimitDeceleration(
            double speed,
            double nextLimit,
            double speedFactor,
            double distance)
        {
            double end = RouteLimitSpeed(nextLimit, speedFactor);
            return (speed * speed - end * end) / (2.0 * distance);
        }

        /// <summary>
        /// Measures from this front to the other train's nearer end in the direction of travel.
        /// Overlap up to 1 m counts as gap 0, and anything more gives NaN. Front 100 against
        /// another train spanning 105 to 130 gives 5; spanning 99.5 to 120 gives 0; spanning 90 to
        /// 120 gives NaN.
        /// </summary>
        public static double AheadGap(
            double front,
            double otherFront,
            double otherRear,
            bool reverse)
        {
            if (double.IsNaN(front) || double.IsNaN(otherFront) || double.IsNaN(otherRear))
                return double.NaN;
            double heel = Math.Min(otherFront, otherRear);
            double nose = Math.Max(otherFront, otherRear);
            double gap = reverse ? front - nose : heel - front;
            if (!(gap > -AheadOverlapMetres))
                return double.NaN;
            return Math.Max(0.0, gap);
        }
    }
}
