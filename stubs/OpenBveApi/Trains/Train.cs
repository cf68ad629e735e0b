// Stand-in for openBVE's OpenBveApi library (OpenBveApi.Trains: trains, cars, axles, AI): only the members the project calls, written from its callers.
using OpenBveApi.Routes;

namespace OpenBveApi.Trains
{
	/// <summary>Where a train stands in its life.</summary>
	public enum TrainState
	{
		Pending,
		Loading,
		Available,
		DisposePending,
		Disposed,
		Bogus
	}

	/// <summary>Who runs a train.</summary>
	public enum TrainType
	{
		Normal,
		Pretrain,
		Reserve,
		Ai,
		AiStatic,
		Bot,
		StaticCars,
		/// <summary>A train run by another operator, copied from the reports of the other host.</summary>
		RemotePlayerTrain
	}

	/// <summary>How a train takes its next stop.</summary>
	public enum StopSkipMode
	{
		None,
		Linear,
		Decelerate,
		StationPass
	}

	/// <summary>Where a train is in its stop at a station.</summary>
	public enum TrainStopState
	{
		Pending,
		Boarding,
		Completed,
		Jumping
	}

	public abstract partial class AbstractTrain
	{
		public TrainState State;
		public TrainType Type;
		/// <summary>Who drives the train when the player does not.</summary>
		public GeneralAI AI;
		public int LastStation = -1;
		/// <summary>The operator whose train this is a copy of, or -1.</summary>
		public int RemoteOperatorClientId = -1;
		public int DriverCar;
		public int CameraCar;
		public int CurrentSectionIndex;
		/// <summary>The speed limit of the section the train is in, m/s.</summary>
		public double CurrentSectionLimit = double.PositiveInfinity;
		/// <summary>The station the train is at, or -1.</summary>
		public int Station = -1;
		public TrainStopState StationState;
		public StopSkipMode NextStopSkipped;
		public TrackDirection CurrentDirection = TrackDirection.Forwards;

		/// <summary>The speed, m/s.</summary>
		public virtual double CurrentSpeed { get; set; }
		public abstract double FrontCarTrackPosition { get; }
		public abstract double RearCarTrackPosition { get; }
		/// <summary>Metres from the front of the first car to the rear of the last.</summary>
		public virtual double Length => FrontCarTrackPosition - RearCarTrackPosition;

		/// <summary>Whether this train stands in for another in the sections (a ghost of the same operator's train).</summary>
		public virtual bool StandsInFor(AbstractTrain train)
		{
			return false;
		}
	}

	/// <summary>The way a train runs along its track.</summary>
	public enum TrackDirection
	{
		Reverse = -1,
		Forwards = 1
	}

	/// <summary>One car.</summary>
	public abstract class AbstractCar
	{
		public AbstractAxle FrontAxle;
		public AbstractAxle RearAxle;
		public double Length;
		public double Width;
		public double Height;
		public double CurrentSpeed;

		/// <summary>The track position of the car's middle.</summary>
		public double TrackPosition => 0.5 * (FrontAxle.Follower.TrackPosition - FrontAxle.Position + RearAxle.Follower.TrackPosition - RearAxle.Position);
	}

	/// <summary>An axle: where it sits on its car and the follower that carries it along the track.</summary>
	public class AbstractAxle
	{
		/// <summary>Metres from the car's middle, forwards positive.</summary>
		public double Position;
		public TrackFollower Follower;

		public AbstractAxle(Hosts.HostInterface host, AbstractTrain train, AbstractCar car)
		{
			Follower = new TrackFollower(host, train, car);
		}
	}

	/// <summary>The driver of a train that is not the player.</summary>
	public abstract class GeneralAI
	{
		/// <summary>Drives the train for one step of the simulation.</summary>
		public abstract void Trigger(double TimeElapsed);
	}
}
