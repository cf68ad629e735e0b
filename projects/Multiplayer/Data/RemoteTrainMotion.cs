using System;
using System.Collections.Generic;

namespace Multiplayer.Data
{
	/// <summary>Where a copied train is going, built from the reports that say where it has been</summary>
	public sealed class RemoteTrainMotion
	{
		/// <summary>One report: where the train was and how fast it was going</summary>
		private struct Report
		{
			internal double T;
			internal double X;

			/// <summary>The train's speed then, in the direction it faced</summary>
			internal double V;
			internal bool Stamped;
		}

		/// <summary>What became of a report</summary>
		public enum Taken
		{
			/// <summary>The first report</summary>
			First,
			/// <summary>Kept, and the speed is worked out from it</summary>
			Steered,
			/// <summary>Kept, but the train was too far from where it should have been: start again from there</summary>
			Jump,
			/// <summary>Older than the last one: ignored</summary>
			Old
		}

		private readonly List<Report> reports = new List<Report>();

		/// <summary>How much faster the reported train runs than its clock says, while a time factor is in use</summary>
		private double rate = 1.0;
		/// <summary>Whether any report is held</summary>
		public bool HasReport => reports.Count > 0;
		private double acceleration;
		private bool seeded;
		private bool rateChanged;
		private bool steering;
		/// <summary>The speed the train has been steered to</summary>
		private double speed;
		/// <summary>When that was</summary>
		private double lastNow = double.NaN;
		private double accelerationNow;
		private int direction;

		public double Speed => speed;
		/// <summary>When the latest report was taken</summary>
		public double LatestTime
		{
			get { return reports.Count == 0 ? double.NaN : reports[reports.Count - 1].T; }
		}
		/// <summary>Where the latest report placed the train</summary>
		public double LatestPosition
		{
			get { return reports.Count == 0 ? double.NaN : reports[reports.Count - 1].X; }
		}

		public const double StaleBrake = 3;
		public const double MaxAcceleration = 1.5;
		public const double MaxFollowedAcceleration = 3;
		public const double TrackingRate = 1.5;
		public const double MaxCorrectionAcceleration = 0.8;
		public const double MaxSteeringAcceleration = 2;
		public const double MaxCorrectionSpeed = 4;
		/// <summary>How long the acceleration takes to reach what it is steered to</summary>
		public const double JerkSeconds = 0.15;
		public const double BrakingMargin = 1.15;

		public const double JumpMetres = 15;
		public const double TeleportMetres = 100;

		/// <summary>The speed below which the train counts as standing</summary>
		public const double StandingSpeed = 0.02;
		/// <summary>How close the train must be to where it should be before it is held at zero</summary>
		public const double SettleMetres = 0.02;
		/// <summary>How many reports are kept</summary>
		private const int KeptReports = 8;
		private const double AccelerationWindow = 0.3;
		private const double MaxTimeFactor = 10;
		private const double ClockSanitySeconds = 30;
		/// <summary>Whether a time was read off the sender's machine rather than taken on arrival</summary>
		private static bool IsStamped(double sampledAt)
		{
			return !double.IsNaN(sampledAt) && !double.IsInfinity(sampledAt) && sampledAt > 0;
		}

		/// <summary>Take in one report of where the train is and how fast it is going</summary>
		public Taken Take(double sampledAt, double receivedAt, double position, double reportedSpeed, bool timeFactorActive, double timeElapsed)
		{
			bool stamped = IsStamped(sampledAt) && Math.Abs(receivedAt - sampledAt) < ClockSanitySeconds;
			double at = stamped ? sampledAt : receivedAt;
			if (reports.Count == 0)
			{
				Add(at, position, reportedSpeed, stamped);
				return Taken.First;
			}
			Report last = reports[reports.Count - 1];
			bool restart = seeded || stamped != last.Stamped;
			if (!restart && at <= last.T) { return Taken.Old; }
			double interval = Math.Max(restart || stamped ? Math.Abs(at - last.T) : Math.Abs(timeElapsed), 0.05);
			double reach = Math.Max(Math.Abs(reportedSpeed), Math.Abs(last.V)) * (timeFactorActive ? Math.Max(rate, MaxTimeFactor) : rate) * interval;
			if (Math.Abs(position - last.X) >= Math.Max(JumpMetres, reach * 2 + 5))
			{
				reports.Clear();
				seeded = false;
				Add(at, position, reportedSpeed, stamped);
				rate = 1;
				return Taken.Jump;
			}
			if (restart)
			{
				reports.Clear();
				seeded = false;
				Add(at, position, reportedSpeed, stamped);
				return Taken.Steered;
			}
			if (timeFactorActive && at - last.T > 0.1)
			{
				double meanSpeed = 0.5 * (reportedSpeed + last.V);
				if (Math.Abs(meanSpeed) > 1)
				{
					double measured = (position - last.X) / ((at - last.T) * meanSpeed);
					if (measured > 0.5 && measured < 20)
					{
						if (Math.Abs(measured - rate) > 0.5)
						{
							rate = measured;
							rateChanged = true;
						}
						else
						{
							rate = 0.7 * rate + 0.3 * measured;
						}
					}
				}
			}
			else if (!timeFactorActive && rate != 1)
			{
				rate = 1;
				rateChanged = true;
			}
			Add(at, position, reportedSpeed, stamped);
			return Taken.Steered;
		}

		/// <summary>The train has been placed: steer on from where the reports put it now</summary>
		public void Placed(double now)
		{
			double level, moving, turn;
			Reference(now, out level, out moving, out turn);
			speed = moving;
			accelerationNow = 0;
			lastNow = now;
			steering = true;
			if (Math.Abs(moving) > StandingSpeed) { direction = Math.Sign(moving); }
		}

		/// <summary>Start again from one report, with what the train was last recorded doing then</summary>
		public void Seed(double now, double position, double currentSpeed)
		{
			reports.Clear();
			reports.Add(new Report { T = now, X = position, V = currentSpeed, Stamped = true });
			seeded = true;
			acceleration = 0;
			rate = 1;
			speed = currentSpeed;
			accelerationNow = 0;
			lastNow = now;
			steering = true;
			if (Math.Abs(currentSpeed) > StandingSpeed) { direction = Math.Sign(currentSpeed); }
		}

		public void Reset()
		{
			reports.Clear();
			seeded = false;
			steering = false;
			acceleration = 0;
			rate = 1;
			speed = 0;
			accelerationNow = 0;
			lastNow = double.NaN;
			direction = 0;
		}

		/// <summary>How far the train is from the point it should have reached by now</summary>
		public double ErrorAt(double now, double copyPosition)
		{
			if (reports.Count == 0) { return 0; }
			double level, moving, turn;
			Reference(now, out level, out moving, out turn);
			return level - copyPosition;
		}

		/// <summary>The speed to give the copy now, steered towards where the reports say it should be</summary>
		public double Step(double now, double copyPosition)
		{
			if (reports.Count == 0) { return speed; }
			if (!steering || double.IsNaN(lastNow))
			{
				double position, rate, image;
				Reference(now, out position, out rate, out image);
				speed = rate;
				accelerationNow = 0;
				lastNow = now;
				steering = true;
				return speed;
			}
			double interval = now - lastNow;
			if (interval <= 0) { return speed; }
			lastNow = now;
			interval = Math.Min(interval, 0.5);
			double level, moving, turn;
			Reference(now, out level, out moving, out turn);
			if (Math.Abs(moving) > StandingSpeed) { direction = Math.Sign(moving); }
			double error = level - copyPosition;
			if (rateChanged)
			{
				rateChanged = false;
				speed = moving;
				accelerationNow = 0;
			}
			double limit = Math.Min(MaxCorrectionSpeed, Math.Sqrt(1.6 * Math.Abs(error)));
			double target = moving + Clamp(0.75 * error, -limit, limit);
			double wanted = Clamp(3 * (target - speed), -MaxSteeringAcceleration, MaxSteeringAcceleration);
			double goal = Clamp(turn, -MaxFollowedAcceleration, MaxFollowedAcceleration) + wanted;
			accelerationNow += (goal - accelerationNow) * (1 - Math.Exp(-interval / JerkSeconds));
			speed += accelerationNow * interval;
			if (direction != 0 && speed * direction < 0)
			{
				speed = 0;
				if (accelerationNow * direction < 0) { accelerationNow = 0; }
			}
			if (Math.Abs(moving) <= StandingSpeed && Math.Abs(turn) < 0.000001 && Math.Abs(error) <= SettleMetres && Math.Abs(speed) < 0.05)
			{
				speed = 0;
				accelerationNow = 0;
			}
			return speed;
		}

		/// <summary>Where the reports say the train is at a moment, how fast it is moving and how fast that is changing</summary>
		/// <param name="t">The moment</param>
		/// <param name="position">The position then</param>
		/// <param name="velocity">How fast it is moving there</param>
		/// <param name="accel">How fast that is changing</param>
		public void Reference(double t, out double position, out double velocity, out double accel)
		{
			if (reports.Count == 0)
			{
				position = double.NaN;
				velocity = 0;
				accel = 0;
				return;
			}
			Report last = reports[reports.Count - 1];
			double rate = last.V * this.rate;
			double force = seeded || Math.Abs(last.V) <= StandingSpeed ? 0 : acceleration * this.rate;
			if (force * rate < 0) { force *= BrakingMargin; }
			double elapsed = Math.Max(t - last.T, -0.5);
			if (elapsed < 0)
			{
				position = last.X + rate * elapsed;
				velocity = rate;
				accel = force;
				return;
			}
			double toStanding = force * rate < 0 ? -rate / force : double.PositiveInfinity;
			double within = Math.Min(elapsed, Math.Min(PredictSeconds, toStanding));
			position = last.X + rate * within + 0.5 * force * within * within;
			velocity = rate + force * within;
			accel = force;
			if (elapsed <= within) { return; }
			if (toStanding <= PredictSeconds)
			{
				velocity = 0;
				accel = 0;
				return;
			}
			const double brake = 3.0;
			double toStop = elapsed - PredictSeconds;
			double direction = velocity > 0 ? -brake : brake;
			double stopping = Math.Abs(velocity) / brake;
			double stopped = Math.Min(toStop, stopping);
			position = position + velocity * stopped + 0.5 * direction * stopped * stopped;
			if (toStop >= stopping)
			{
				velocity = 0;
				accel = 0;
				return;
			}
			velocity = velocity + direction * stopped;
			accel = direction;
		}

		/// <summary>How long past the latest report the train is predicted on before it is braked</summary>
		public const double PredictSeconds = 3;

		/// <summary>How far the reports put the train now beyond where the latest one placed it</summary>
		public double PlacementOffset(double now)
		{
			if (reports.Count == 0) { return 0; }
			double level;
			double moving;
			double turn;
			Reference(now, out level, out moving, out turn);
			return level - reports[reports.Count - 1].X;
		}

		private void Add(double t, double x, double reportedSpeed, bool stamped)
		{
			reports.Add(new Report { T = t, X = x, V = reportedSpeed, Stamped = stamped });
			while (
				reports.Count > KeptReports ||
				(reports.Count > 1 && t - reports[0].T > StaleBrake)
			) { reports.RemoveAt(0); }
			acceleration = Slope(t);
		}
		private double Slope(double now)
		{
			int first = reports.Count - 1;
			while (first > 0 && now - reports[first - 1].T <= AccelerationWindow) { first--; }
			if (reports.Count - first < 2)
			{
				if (reports.Count < 2 || now - reports[reports.Count - 2].T > 2.5) { return 0; }
				first = reports.Count - 2;
			}
			double n = 0, st = 0, sv = 0, stt = 0, stv = 0;
			for (int i = first; i < reports.Count; i++)
			{
				double dt = reports[i].T - now;
				double v = reports[i].V;
				n += 1;
				st += dt;
				sv += v;
				stt += dt * dt;
				stv += dt * v;
			}
			double den = n * stt - st * st;
			if (den <= 1e-9) { return 0; }
			return Clamp((n * stv - st * sv) / den, -MaxAcceleration, MaxAcceleration);
		}
		private static double Clamp(double value, double min, double max)
		{
			return value < min ? min : value > max ? max : value;
		}
	}
}
