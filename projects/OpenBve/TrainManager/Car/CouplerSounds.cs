using System;
using System.Collections.Generic;
using System.IO;
using OpenBveApi.Math;
using TrainManager.Trains;

namespace TrainManager.Car
{
	/// <summary>The sounds a coupler makes, each played from the file the car's sound configuration gives it.</summary>
	public enum CouplerSoundKind
	{
		Couple,
		Slack,
		HoseConnect,
		Parting,
		HoseParting,
		AirLoss,
		ValveOpen,
		ValveClose
	}

	/// <summary>What happened at a coupler to make it sound.</summary>
	public enum CouplerSoundEvent
	{
		Couple,
		CoupleSlack,
		Contact,
		SlackTakeUp,
		Separation,
		TugSeparation,
		PipeLost,
		Valve
	}

	/// <summary>One coupler sound as it was played, for whoever reports it.</summary>
	public class CouplerSoundPlay
	{
		public CarBase Car;
		public bool AtFront;
		public CouplerSoundKind Kind;
		public CouplerSoundEvent Event;
		/// <summary>Whether the car's files gave a sound to play.</summary>
		public bool Sounded;
		public double EndTrack;
		public Vector3 World;
		/// <summary>Where on the car, from its middle.</summary>
		public Vector3 Offset;
		public double Volume;
		public string Detail;
	}

	/// <summary>Which sounds an event makes, and the measurements that decide whether it happened.</summary>
	public static class CouplerSoundRules
	{
		/// <summary>Seconds of pulling after which a gap that grew counts as the slack taken up.</summary>
		public const double PullSeconds = 2.0;

		public static CouplerSoundEvent FailureEvent(bool? tugTestPulling, double speed)
		{
			return tugTestPulling == true && Math.Abs(speed) < 1.0 ? CouplerSoundEvent.TugSeparation : CouplerSoundEvent.Separation;
		}

		public static IEnumerable<CouplerSoundKind> SoundsOf(CouplerSoundEvent soundEvent, bool pipe)
		{
			switch (soundEvent)
			{
				case CouplerSoundEvent.Couple:
				case CouplerSoundEvent.Contact:
					return new[] { CouplerSoundKind.Couple };
				case CouplerSoundEvent.CoupleSlack:
					return pipe ? new[] { CouplerSoundKind.Slack, CouplerSoundKind.HoseConnect } : new[] { CouplerSoundKind.Slack };
				case CouplerSoundEvent.SlackTakeUp:
					return new[] { CouplerSoundKind.Slack };
				case CouplerSoundEvent.Separation:
				case CouplerSoundEvent.TugSeparation:
					return pipe ? new[] { CouplerSoundKind.Parting, CouplerSoundKind.HoseParting } : new[] { CouplerSoundKind.Parting };
				case CouplerSoundEvent.PipeLost:
					return new[] { CouplerSoundKind.AirLoss };
				default:
					return new CouplerSoundKind[0];
			}
		}

		/// <summary>Whether the gap opened from short of the coupler's span to the whole of it.</summary>
		public static bool SlackTaken(double gapBefore, double gap, double slack, double span)
		{
			double tolerance = Math.Max(0.01, 0.1 * (span - slack));
			return gap >= span - tolerance && gapBefore < span - tolerance;
		}

		public static bool SlackTakenUp(double gapBefore, double gap, double slack, double span, double pullSeconds)
		{
			return SlackTaken(gapBefore, gap, slack, span) || pullSeconds >= PullSeconds && gap > gapBefore;
		}

		/// <summary>The air loss is as loud as the share of the working pressure that escapes.</summary>
		public static double AirLossVolume(double lostKpa, double workingKpa)
		{
			return workingKpa <= 0.0 ? 0.0 : Math.Max(0.2, Math.Min(1.0, lostKpa / workingKpa));
		}
	}

	/// <summary>Plays the coupler sounds at the car ends, and tells <see cref="Played"/> and <see cref="Ended"/>.</summary>
	public static class CouplerSounds
	{
		public static Action<CouplerSoundPlay> Played;
		/// <summary>An air loss stopped: the play, the kPa the pipe lost and the seconds it took.</summary>
		public static Action<CouplerSoundPlay, double, double> Ended;
		/// <summary>While a coupler failure is worked: the event it plays as, and whether the pipe was charged.</summary>
		public static CouplerSoundEvent? Failure;
		public static bool? FailurePipeCharged;

		private sealed class Parting
		{
			internal CouplerSoundPlay Play;
			internal double StartKpa;
			internal DateTime At;
		}

		private static readonly List<Parting> Partings = new List<Parting>();
		private static CouplerSoundPlay lastPlay;

		public static void Reset()
		{
			Partings.Clear();
			Failure = null;
			FailurePipeCharged = null;
			lastPlay = null;
		}

		public static void PlayValve(TrainBase train, bool front, bool open, string detail)
		{
			if (train?.Cars == null || train.Cars.Length == 0) return;
			PlayAtEnd(front ? train.Cars[0] : train.Cars[train.Cars.Length - 1], front, open ? CouplerSoundKind.ValveOpen : CouplerSoundKind.ValveClose, CouplerSoundEvent.Valve, 1.0, detail);
		}

		public static void PlayEvent(CarBase ahead, CarBase behind, CouplerSoundEvent soundEvent, bool pipe, string detail)
		{
			foreach (CouplerSoundKind kind in CouplerSoundRules.SoundsOf(soundEvent, pipe)) PlayAtJoint(ahead, behind, kind, soundEvent, 1.0, detail);
		}

		/// <summary>The couplers of two cars meet at the given speed in m/s.</summary>
		public static void Contact(CarBase ahead, CarBase behind, double speed)
		{
			PlayAtJoint(ahead, behind, CouplerSoundKind.Couple, CouplerSoundEvent.Contact, Math.Min(1.0, 0.4 + speed), "contact at " + speed.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + " m/s");
		}

		/// <summary>A joint sounds at the rear end of the car ahead of it.</summary>
		public static void PlayAtJoint(CarBase ahead, CarBase behind, CouplerSoundKind kind, CouplerSoundEvent soundEvent, double volume, string detail)
		{
			PlayAtEnd(ahead ?? behind, ahead == null, kind, soundEvent, volume, detail);
		}

		public static void PlayAtEnd(CarBase car, bool atFront, CouplerSoundKind kind, CouplerSoundEvent soundEvent, double volume, string detail)
		{
			if (car == null) return;
			var follower = (atFront ? car.FrontAxle : car.RearAxle)?.Follower;
			var play = new CouplerSoundPlay
			{
				Car = car, AtFront = atFront, Kind = kind, Event = soundEvent, Volume = volume, Detail = detail,
				EndTrack = follower == null ? double.NaN : follower.TrackPosition,
				World = follower == null ? Vector3.Zero : follower.WorldPosition,
				Offset = new Vector3(0.0, 0.0, (atFront ? 0.5 : -0.5) * car.Length)
			};
			string file = car.Sounds?.Coupler?.FileOf(kind);
			if (!string.IsNullOrEmpty(file) && File.Exists(file) && OpenBve.Program.Sounds != null)
			{
				OpenBve.Program.Sounds.PlaySound(OpenBve.Program.Sounds.RegisterBuffer(file, 30.0), 1.0, volume, play.World, false);
				play.Sounded = true;
			}
			lastPlay = play;
			Played?.Invoke(play);
		}

		/// <summary>Watches the brake pipe behind a parting, so the end of its air loss is told.</summary>
		public static void WatchParting(CarBase car, bool atFront)
		{
			if (car?.CarBrake?.BrakePipe == null) return;
			Partings.Add(new Parting { Play = lastPlay != null && lastPlay.Car == car ? lastPlay : new CouplerSoundPlay { Car = car, AtFront = atFront, Kind = CouplerSoundKind.AirLoss, Event = CouplerSoundEvent.PipeLost }, StartKpa = car.CarBrake.BrakePipe.CurrentPressure / 1000.0, At = DateTime.UtcNow });
		}

		/// <summary>Once a frame: an air loss ends when its pipe is all but empty, or after half a minute.</summary>
		public static void Update()
		{
			for (int i = Partings.Count - 1; i >= 0; i--)
			{
				Parting p = Partings[i];
				double kpa = (p.Play.Car.CarBrake?.BrakePipe?.CurrentPressure ?? 0.0) / 1000.0;
				double seconds = (DateTime.UtcNow - p.At).TotalSeconds;
				if (kpa > 0.1 * p.StartKpa && seconds < 30.0) continue;
				Partings.RemoveAt(i);
				Ended?.Invoke(p.Play, p.StartKpa - kpa, seconds);
			}
		}
	}
}
