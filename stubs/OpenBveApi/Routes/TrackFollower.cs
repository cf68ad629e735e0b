// Stand-in for openBVE's OpenBveApi library (OpenBveApi.Routes: tracks and the track follower): only the members the project calls,
// written from its callers. A follower's world position is worked out along the track's elements, each a straight from its start.
using System.Collections.Generic;
using OpenBveApi.Math;
using OpenBveApi.Trains;

namespace OpenBveApi.Routes
{
	/// <summary>Which axle of a train fires the track events a follower passes.</summary>
	public enum EventTriggerType
	{
		None,
		FrontCarFrontAxle,
		RearCarRearAxle,
		OtherCarFrontAxle,
		OtherCarRearAxle,
		Camera
	}

	/// <summary>An event laid on a track element.</summary>
	public abstract class GeneralEvent
	{
		public double TrackPositionDelta;
	}

	/// <summary>A stretch of a track, from its starting track position to the next element's.</summary>
	public class TrackElement
	{
		public double StartingTrackPosition;
		public double CurveRadius;
		public double CurveCant;
		public double CurveCantTangent;
		public double AdhesionMultiplier = 1.0;
		public double Pitch;
		public Vector3 WorldPosition;
		public Vector3 WorldDirection = new Vector3(0.0, 0.0, 1.0);
		public Vector3 WorldUp = new Vector3(0.0, 1.0, 0.0);
		public Vector3 WorldSide = new Vector3(1.0, 0.0, 0.0);
		public bool IsDriveable = true;
		public bool ContainsSwitch;
		public bool InvalidElement;
		public GeneralEvent[] Events = new GeneralEvent[0];
	}

	/// <summary>One track of the route (Track 0 is the main line).</summary>
	public class Track
	{
		public string Name = string.Empty;
		public TrackDirection Direction = TrackDirection.Forwards;
		public double RailGauge = 1.435;
		public TrackElement[] Elements = new TrackElement[0];
	}

	/// <summary>Something that moves along a track: an axle, the camera.</summary>
	public class TrackFollower
	{
		/// <summary>The tracks of the route; the host fills this in when it loads a route.</summary>
		public static Dictionary<int, Track> Tracks = new Dictionary<int, Track>();

		private readonly Hosts.HostInterface host;
		public readonly AbstractTrain Train;
		public readonly AbstractCar Car;
		public int TrackIndex;
		public double TrackPosition;
		public int LastTrackElement;
		public EventTriggerType TriggerType;
		public Vector3 WorldPosition;
		public Vector3 WorldDirection = new Vector3(0.0, 0.0, 1.0);
		public Vector3 WorldUp = new Vector3(0.0, 1.0, 0.0);
		public Vector3 WorldSide = new Vector3(1.0, 0.0, 0.0);

		public TrackFollower(Hosts.HostInterface host, AbstractTrain train = null, AbstractCar car = null)
		{
			this.host = host;
			Train = train;
			Car = car;
		}

		/// <summary>Moves the follower to a track position.</summary>
		public void UpdateAbsolute(double newTrackPosition, bool updateWorldCoordinates, bool addTrackInaccuracy)
		{
			TrackPosition = newTrackPosition;
			if (!updateWorldCoordinates) return;
			Track track;
			if (!Tracks.TryGetValue(TrackIndex, out track) || track.Elements.Length == 0)
			{
				WorldPosition = new Vector3(0.0, 0.0, newTrackPosition);
				return;
			}
			int i = 0;
			while (i + 1 < track.Elements.Length && track.Elements[i + 1].StartingTrackPosition <= newTrackPosition) i++;
			TrackElement e = track.Elements[i];
			LastTrackElement = i;
			WorldPosition = e.WorldPosition + (newTrackPosition - e.StartingTrackPosition) * e.WorldDirection;
			WorldDirection = e.WorldDirection;
			WorldUp = e.WorldUp;
			WorldSide = e.WorldSide;
		}

		/// <summary>Moves the follower by a distance.</summary>
		public void UpdateRelative(double delta, bool updateWorldCoordinates, bool addTrackInaccuracy)
		{
			UpdateAbsolute(TrackPosition + delta, updateWorldCoordinates, addTrackInaccuracy);
		}

		public TrackFollower Clone()
		{
			return (TrackFollower)MemberwiseClone();
		}
	}
}
