using System;
using System.Globalization;

namespace Multiplayer.Data
{
	/// The approach's state, kept between calls to Decide.
	public sealed class RecoupleApproachState
	{
		public int Boost;
		public bool RolledBack;
		public bool Braking;
		public double PoweredFrom = double.NaN;
		public double PoweredSeconds;
		public double ProgressMark = double.NaN;
		public double ProgressSeconds;
		/// <summary>
		/// The first measured stretch asks for the minimum StallMetres before ProgressNeeded
		/// resizes it.
		/// </summary>
		public double ProgressNeeded = RecoupleApproach.StallMetres;
	}

	/// The target's approach onto the grounded train: it decides power and brake from the speed, the distance, the cap and the grade, using only the elapsed time the caller passes.
	public static class RecoupleApproach
	{
		public const double TakeOverWithin = 60d;
		/// The needed deceleration at which the approach starts braking.
		public const double PlannedDeceleration = 0.4d;
		public const double StopAim = 0.3d;
		public const double MovingSpeed = 0.05d;
		public const double RollBackSpeed = 0.03d;
		public const double StandWithin = 0.2d;
		public const double ReleaseShare = 0.5d;
		public const double Resistance = 0.02d;
		public const double HoldUnder = 0.1d;
		public const double HoldGain = 1d;
		public const double PowerBand = 0.25d;
		public const double BrakeOver = 0.15d;
		public const double BrakeUntil = MovingSpeed;
		public const double HoldBrake = 0.5d;
		public const double NominalFullService = 1d;
		public const double BrakeLagSeconds = 1d;
		public const double GradePerNotch = 0.15d;
		public const double PowerGainSeconds = 3d;
		/// The approach reports a stall when it moves less than the needed progress (at least this much) closer within StallSeconds.
		public const double StallMetres = 3d;
		public const double StallSeconds = 20d;
		/// The share of the allowed speed over StallSeconds that the progress threshold may ask for.
		public const double StallShare = 0.25d;
		/// The distance short of the stop that the progress threshold never reaches into.
		public const double DrawingUpMetres = 2d;
		/// The allowed speed below which progress is not measured; also the coefficient of the allowed speed curve.
		public const double StallFromSpeed = 0.8d;

		/// The speed the approach allows at a distance: sqrt(StallFromSpeed * (distance - StopAim)), no faster than the cap.
		public static double Allowed(double distance, double cap)
		{
			if (double.IsNaN(distance) || double.IsNaN(cap) || distance <= StopAim)
			{
				return 0d;
			}
			// At 5.3 m with a cap of 3, the allowed speed is sqrt(0.8 × 5.0) = 2. At 1.55 m it is
			// sqrt(0.8 × 1.25) = 1.
			return Math.Min(cap, Math.Sqrt(StallFromSpeed * (distance - StopAim)));
		}

		/// The starting power notch: one, plus a notch per GradePerNotch of negative grade and the boost, capped at the train's maximum.
		public static int StartNotch(double grade, int maximumPower, int boost)
		{
			// A grade of −0.2 adds ceil(0.2 / 0.15) = 2 notches, so the start is notch 3 plus the
			// boost. Grades down to −0.05 add nothing.
			int climb = !double.IsNaN(grade) && grade < -MovingSpeed ? (int)Math.Ceiling(-grade / GradePerNotch) : 0;
			return Math.Max(1, Math.Min(Math.Max(1, maximumPower), 1 + climb + Math.Max(0, boost)));
		}

		/// One step of the approach: sets power and brake from the speed, the distance, the cap and the grade (downhill positive), updates the state, and reports a stall through the result.
		public static RecoupleApproachHandles Decide(double speed, double distance, double cap, double grade, int powerActual, int maximumPower, double elapsed, RecoupleApproachState state)
		{
			var handles = new RecoupleApproachHandles();
			if (state == null)
			{
				state = new RecoupleApproachState();
			}
			// A NaN or negative elapsed time counts as zero, so the timers never run backwards.
			double dt = double.IsNaN(elapsed) || elapsed < 0d ? 0d : elapsed;
			double climb = double.IsNaN(grade) ? 0d : Math.Max(0d, grade);
			double descent = double.IsNaN(grade) ? 0d : Math.Max(0d, -grade);
			// This is the speed allowed once the train has run for BrakeLagSeconds. Below
			// StallFromSpeed, progress is not timed, so the slow final draw-up never reports a
			// stall.
			double drawingUp = distance <= StopAim ? 0d : Allowed(distance - Math.Max(0d, speed) * BrakeLagSeconds, cap);
			if (drawingUp < StallFromSpeed || double.IsNaN(distance))
			{
				state.ProgressMark = double.NaN;
				state.ProgressSeconds = 0d;
			}
			else if (double.IsNaN(state.ProgressMark) || state.ProgressMark - distance >= state.ProgressNeeded)
			{
				state.ProgressMark = distance;
				state.ProgressSeconds = 0d;
				state.ProgressNeeded = ProgressNeeded(distance, drawingUp);
			}
			else
			{
				state.ProgressSeconds += dt;
				if (state.ProgressSeconds >= StallSeconds)
				{
					handles.Stalled = true;
				}
			}
			// On a rollback the brake goes to full at once. The boost grows only once per
			// rollback, not on every call while it lasts.
			if (speed < -RollBackSpeed)
			{
				if (!state.RolledBack)
				{
					state.Boost = Math.Min(Math.Max(0, maximumPower - 1), state.Boost + 1);
				}
				state.RolledBack = true;
				state.Braking = true;
				state.PoweredFrom = double.NaN;
				handles.Brake = 1d;
				return handles;
			}
			if (speed > MovingSpeed)
			{
				state.RolledBack = false;
			}
			double leg = distance - StopAim;
			if (leg <= StandWithin)
			{
				state.PoweredFrom = double.NaN;
				state.Braking = true;
				// The holding brake is at least HoldBrake, and more on steeper grades either way,
				// up to full.
				double presses = Math.Max(HoldBrake, Math.Min(1d, (climb + descent + HoldUnder) / NominalFullService));
				handles.Brake = speed > MovingSpeed ? Math.Min(1d, presses + speed) : presses;
				return handles;
			}
			int start = StartNotch(grade, maximumPower, state.Boost);
			if (Math.Abs(speed) <= MovingSpeed)
			{
				state.Braking = false;
				handles.Power = start;
				// The brake stays on until the power reaches the start notch, so the train does
				// not roll before traction builds.
				handles.Brake = powerActual >= start ? 0d : HoldBrake;
				if (handles.Brake <= 0d)
				{
					Powered(state, speed, dt, maximumPower);
				}
				else
				{
					state.PoweredFrom = double.NaN;
				}
				return handles;
			}
			// The floor of 0.05 keeps the divisor above zero. At 2 m/s with 5 m left, the
			// deceleration comes to 4 / 10 = 0.4 and braking begins.
			double toHere = Math.Max(0.05d, leg - speed * BrakeLagSeconds);
			double deceleration = speed * speed / (2d * toHere);
			// A positive value means the train slows by itself; a negative value means the grade
			// pushes it on.
			double lose = descent - climb + Resistance;
			double overSpeed = speed - cap;
			double relief = -lose;
			double force = relief > 0d ? Math.Max(0d, Math.Min(1d, (relief + HoldGain * (speed - (cap - HoldUnder))) / NominalFullService)) : 0d;
			// Once braking has started, it continues while the needed deceleration is at least 0.2
			// or the speed is above cap − 0.05. This keeps the brake from chattering on and off.
			if (deceleration >= PlannedDeceleration || overSpeed > BrakeOver || state.Braking && (deceleration >= StandWithin || overSpeed > -BrakeUntil))
			{
				state.Braking = true;
				state.PoweredFrom = double.NaN;
				// When over the cap, half the excess speed is added to the deceleration asked of
				// the brake.
				double desired = (Math.Max(deceleration, overSpeed > 0d ? deceleration + 0.5d * overSpeed : deceleration) - lose) / NominalFullService;
				if (overSpeed > BrakeOver)
				{
					desired = Math.Max(desired, StandWithin);
				}
				handles.Brake = Math.Max(force, Math.Max(0d, Math.Min(1d, desired)));
				if (handles.Brake <= 0d && lose > 0d && speed * speed / (2d * lose) < leg - StandWithin)
				{
					// Coasting would stop short of the stand, so power stays on.
					handles.Power = start;
				}
				return handles;
			}
			state.Braking = false;
			// Power is applied only below cap − 0.25. Between that and the braking threshold the
			// train drifts, held only by the grade force.
			if (speed < cap - PowerBand)
			{
				Powered(state, speed, dt, maximumPower);
				handles.Power = StartNotch(grade, maximumPower, state.Boost);
				return handles;
			}
			state.PoweredFrom = double.NaN;
			handles.Brake = force;
			return handles;
		}

		/// The progress the stall counter needs at this distance for this allowed speed.
		public static double ProgressNeeded(double distance, double allowed)
		{
			// Allowed 1 at 10 m gives max(3, 0.25 × 1 × 20) = 5, and min(5, 8) = 5 m. At 4 m,
			// min(5, 2) = 2, which is raised to the 3 m minimum.
			double floor = Math.Max(StallMetres, StallShare * allowed * StallSeconds);
			return Math.Max(StallMetres, Math.Min(floor, distance - DrawingUpMetres));
		}

		/// Under power: a speed that has not risen by HoldUnder within PowerGainSeconds grows the boost by one, capped one notch under the train's maximum; the marker then restarts.
		private static void Powered(RecoupleApproachState state, double speed, double dt, int maximumPower)
		{
			// The first powered call only sets the marker; the gain is judged PowerGainSeconds
			// later.
			if (double.IsNaN(state.PoweredFrom))
			{
				state.PoweredFrom = speed;
				state.PoweredSeconds = 0d;
				return;
			}
			state.PoweredSeconds += dt;
			if (state.PoweredSeconds < PowerGainSeconds)
			{
				return;
			}
			if (speed < state.PoweredFrom + HoldUnder)
			{
				// The boost never goes past one notch under the train's maximum, and never below
				// zero for a single-notch train.
				state.Boost = Math.Min(Math.Max(0, maximumPower - 1), state.Boost + 1);
			}
			state.PoweredFrom = speed;
			state.PoweredSeconds = 0d;
		}

		/// The message for a stalled approach: who asked, how far it moved, in how long, and the gap that is left.
		public static string StallText(string requesterName, string targetName, double moved, double gap)
		{
			return (string.IsNullOrEmpty(requesterName) ? "The requester" : requesterName) + " made " + Math.Max(0d, moved).ToString("0.0", CultureInfo.InvariantCulture) + " m in " + StallSeconds.ToString("0", CultureInfo.InvariantCulture) + " s on its approach to " + (string.IsNullOrEmpty(targetName) ? "the target" : targetName) + ", " + gap.ToString("0.0", CultureInfo.InvariantCulture) + " m away: brought to a stand and secured.";
		}
	}
}
