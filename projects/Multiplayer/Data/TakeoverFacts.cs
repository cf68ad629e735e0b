using System.Globalization;

namespace Multiplayer.Data
{
	/// <summary>What the game hosting a detached consist measures of it for a takeover: the
	/// consist itself, and the track in front of it.</summary>
	public sealed class TakeoverFacts
	{
		public TakeoverMode Mode;
		public int JourneyRail;
		public bool RunsDown;
		/// <summary>Whether this game hosts the consist at all; nothing else is known when not.</summary>
		public bool Hosted;
		public int Cars;
		public bool Positioned;
		public int DriverCar;
		public bool DriverCarValid;
		public int PowerNotches;
		public int BrakeNotches;
		public bool AirBrakeHandle;
		public int MotorCars;
		public int CompressorCars;
		public bool BrakesUnrestorable;
		public SeparationHoldState SeparationHold;
		public double Speed = double.NaN;
		public bool EmergencyBrake;
		public bool StandingSecured;
		public int FrontRail;
		public int RearRail;
		public bool RailDrivable;
		/// <summary>The nearest train in front, or null.</summary>
		public string Obstacle;
		/// <summary>How far in front it is, or NaN when that is not known.</summary>
		public double ObstacleGap = double.NaN;
		/// <summary>How far the track in front is protected, or NaN when that is not known.</summary>
		public double ProtectedFrom = double.NaN;

		/// <summary>The facts in words, for the logs and the answer.</summary>
		public string Describe()
		{
			if (!Hosted)
			{
				return "not hosted here";
			}
			CultureInfo c = CultureInfo.InvariantCulture;
			return Cars + " car(s), driver car " + DriverCar + (DriverCarValid ? string.Empty : " (not ready)")
				+ ", " + MotorCars + " motor, " + CompressorCars + " compressor, P" + PowerNotches + "/B" + BrakeNotches
				+ ", speed " + Speed.ToString("0.0", c) + " m/s" + (EmergencyBrake ? ", emergency brake" : string.Empty)
				+ (StandingSecured ? ", secured" : string.Empty) + ", rails " + FrontRail + "/" + RearRail
				+ (RailDrivable ? string.Empty : " (no track)")
				+ (Obstacle == null ? string.Empty : ", " + Obstacle + " ahead" + (double.IsNaN(ObstacleGap) ? string.Empty : " at " + ObstacleGap.ToString("0", c) + " m"))
				+ (double.IsNaN(ProtectedFrom) ? string.Empty : ", protected for " + ProtectedFrom.ToString("0", c) + " m");
		}
	}
}
