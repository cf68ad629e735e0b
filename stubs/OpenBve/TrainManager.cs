// Stand-in for openBVE's TrainManager library (TrainManager, TrainManager.Trains, .Car, .Handles, .BrakeSystems, .SafetySystems,
// .Power, .Motor) as the multiplayer game carries it: only the types and members the client calls, written from its callers.
// Positions are worked out plainly from the cars' axle followers: a car's middle lies half way between its axles.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using OpenBveApi.Math;
using OpenBveApi.Routes;
using OpenBveApi.Runtime;
using OpenBveApi.Trains;
using TrainManager.Car;
using TrainManager.Handles;
using TrainManager.Trains;

namespace TrainManager
{
	/// <summary>The trains of the simulation.</summary>
	public abstract class TrainManagerBase
	{
		/// <summary>The train the player drives.</summary>
		public static TrainBase PlayerTrain;
		public static bool DisableObjectUpdateThreads;
		/// <summary>Seconds the player's train runs behind the timetable, as the timetable screen reckons it.</summary>
		public static Func<AbstractTrain, int, double?> ArrivalLateness;
		/// <summary>The route's confirmed connections between tracks.</summary>
		public static List<Multiplayer.Data.TrackConnectionData> RailConnections = new List<Multiplayer.Data.TrackConnectionData>();
		/// <summary>Where rails other than Track 0 come within reach of it.</summary>
		public static Multiplayer.Data.RailFouling RailFouling;

		public List<TrainBase> Trains = new List<TrainBase>();
		public List<AbstractTrain> TFOs = new List<AbstractTrain>();
		public readonly object TrainsLock = new object();

		/// <summary>Puts every derailed car of a train back on its rails.</summary>
		public static void UnderailTrain(TrainBase train)
		{
			foreach (CarBase car in train.Cars) car.Derailed = false;
		}

		public bool ContainsTrain(TrainBase train)
		{
			lock (TrainsLock) return Trains.Contains(train);
		}

		public bool RemoveTrain(TrainBase train)
		{
			lock (TrainsLock) return Trains.Remove(train);
		}

		/// <summary>Moves the track following objects to where they stand at the time the player jumped to.</summary>
		public void JumpTFO()
		{
		}

		public void StopUpdateThreads()
		{
		}

		public void RemoveUpdateThread()
		{
		}
	}
}

namespace TrainManager.Trains
{
	/// <summary>How the doors of a train stand.</summary>
	[Flags]
	public enum TrainDoorState
	{
		None = 0,
		Opened = 1,
		Closed = 2,
		Mixed = 4,
		AllOpened = 8,
		AllClosed = 16,
		AllMixed = 32
	}

	/// <summary>The specifications of a train as a whole.</summary>
	public class TrainSpecs
	{
		public DoorMode DoorOpenMode = DoorMode.AutomaticManualOverride;
		public DoorMode DoorCloseMode = DoorMode.AutomaticManualOverride;
		/// <summary>Whether the doors were asked to close at the station the train is at.</summary>
		public bool DoorClosureAttempted;
		public double CurrentAverageAcceleration;
	}

	/// <summary>The safety systems of a train as a whole.</summary>
	public class TrainSafetySystems
	{
		public DoorInterlockStates DoorInterlockState = DoorInterlockStates.Unlocked;
	}

	public enum DoorInterlockStates
	{
		Unlocked,
		Left,
		Right,
		Locked
	}

	/// <summary>A train of the simulation.</summary>
	public partial class TrainBase : AbstractTrain
	{
		public CarBase[] Cars = new CarBase[0];
		public CabHandles Handles = new CabHandles();
		public SafetySystems.Plugin Plugin;
		public TrainSpecs Specs = new TrainSpecs();
		public TrainSafetySystems SafetySystems = new TrainSafetySystems();
		public string TrainFolder = string.Empty;
		public string PluginFolder = string.Empty;
		public double StationArrivalTime = -1.0;
		public double StationDepartureTime = -1.0;
		public double StationDistanceToStopPoint;
		public double DepartureSignalClearsAt = double.NaN;
		public double TimetableDelta;

		// What the multiplayer game keeps on each train.
		public string MultiplayerCacheKey = string.Empty;
		/// <summary>The operator whose train this is a copy of, or -1 (the train's RemoteOperatorClientId, by the name the game's callers give it).</summary>
		public int MultiplayerOperatorClientId { get { return RemoteOperatorClientId; } set { RemoteOperatorClientId = value; } }
		public bool MultiplayerAddedToSimulation;
		public bool MultiplayerActivationComplete = true;
		public bool MultiplayerGpuWarmComplete = true;
		public bool MultiplayerPreloadForCache;
		public int MultiplayerIntroduceCarIndex;
		public int MultiplayerCommitCarIndex;
		public bool MultiplayerPlacedFromNetwork;
		public bool MultiplayerImmobilized;
		public bool MultiplayerSignalHold;
		public bool MultiplayerSeparationHold;
		public bool MultiplayerAwaitingNeutral;
		public bool MultiplayerCabCutOff;
		public bool MultiplayerRunsDown;
		public int MultiplayerConsistSequence;
		public MultiplayerHandleHold MultiplayerCabHold;
		public MultiplayerHandleHold MultiplayerRecoupleHold;
		public Multiplayer.Data.RailPath MultiplayerRailPath;
		/// <summary>The cars of the train's own folder as loaded, before any were given up or taken on.</summary>
		public CarBase[] MultiplayerFolderCars;

		/// <summary>Told when a train's cars change: the train that remains, and the one it took in (or null).</summary>
		public static Action<TrainBase, TrainBase> MultiplayerConsistChanged;
		/// <summary>Asked whether a train may couple to one that stands.</summary>
		public static Func<TrainBase, TrainBase, bool> MultiplayerMayCouple;
		/// <summary>Asked for a spare car of a folder, by its place in the folder's train.</summary>
		public static Func<TrainBase, string, int, CarBase> MultiplayerSpareCar;
		/// <summary>Told when cars are cut off a train: the train that remains, the cut, the speed.</summary>
		public static Action<TrainBase, TrainBase, double> MultiplayerUncoupling;
		/// <summary>Told when the rails a train is on change.</summary>
		public static Action<TrainBase> MultiplayerRailsChanged;

		public TrainBase(TrainState state, TrainType type)
		{
			State = state;
			Type = type;
		}

		public bool IsPlayerTrain => ReferenceEquals(this, TrainManagerBase.PlayerTrain);
		public int NumberOfCars => Cars.Length;
		public bool Derailed => Cars.Any(c => c != null && c.Derailed);
		public string HomeFolder => TrainFolder;
		public bool HasForeignCars => Cars.Any(c => c != null && !OfHomeFolder(c));
		public int FrontRail => Cars.Length == 0 ? 0 : Cars[0].FrontAxle.Follower.TrackIndex;
		public int RearRail => Cars.Length == 0 ? 0 : Cars[Cars.Length - 1].RearAxle.Follower.TrackIndex;
		public bool IsWhollyOnRail0 => Cars.All(c => c.FrontAxle.Follower.TrackIndex == 0 && c.RearAxle.Follower.TrackIndex == 0);

		public override double CurrentSpeed
		{
			get { return Cars.Length == 0 ? 0.0 : Cars[0].CurrentSpeed; }
			set { foreach (CarBase car in Cars) car.CurrentSpeed = value; }
		}

		/// <summary>The track position of the front of the first car.</summary>
		public override double FrontCarTrackPosition
		{
			get { return Cars.Length == 0 ? 0.0 : Cars[0].FrontAxle.Follower.TrackPosition - Cars[0].FrontAxle.Position + 0.5 * Cars[0].Length; }
		}

		/// <summary>The track position of the rear of the last car.</summary>
		public override double RearCarTrackPosition
		{
			get
			{
				if (Cars.Length == 0) return 0.0;
				CarBase last = Cars[Cars.Length - 1];
				return last.RearAxle.Follower.TrackPosition - last.RearAxle.Position - 0.5 * last.Length;
			}
		}

		/// <summary>Whether a car came from the train's own folder.</summary>
		public bool OfHomeFolder(CarBase car)
		{
			return car != null && (string.IsNullOrEmpty(car.FolderOfCar) || string.Equals(car.FolderOfCar, TrainFolder, StringComparison.OrdinalIgnoreCase));
		}

		public void Initialize()
		{
			foreach (CarBase car in Cars) car.Initialize();
		}

		public void Dispose()
		{
			State = TrainState.Disposed;
		}

		/// <summary>The rear and front of the train.</summary>
		public void GetCarEndSpan(out double rear, out double front)
		{
			rear = RearCarTrackPosition;
			front = FrontCarTrackPosition;
		}

		/// <summary>The span the train covers on Track 0, low and high; false when any axle is off it.</summary>
		public bool TryGetRail0Span(out double low, out double high)
		{
			low = Math.Min(RearCarTrackPosition, FrontCarTrackPosition);
			high = Math.Max(RearCarTrackPosition, FrontCarTrackPosition);
			return Cars.Length != 0 && IsWhollyOnRail0;
		}

		/// <summary>Whether a track is laid at a track position.</summary>
		public static bool IsLaidAt(int rail, double position)
		{
			Track track;
			if (!TrackFollower.Tracks.TryGetValue(rail, out track) || track.Elements.Length == 0) return rail == 0;
			return position >= track.Elements[0].StartingTrackPosition && track.Elements.Last(e => e.StartingTrackPosition <= position).IsDriveable;
		}


		/// <summary>Where the train would stand, rear and front, stopped at a station.</summary>
		public bool TryGetStationJumpFootprint(int stationIndex, out double rear, out double front)
		{
			rear = front = double.NaN;
			RouteManager2.Stations.RouteStation[] stations = OpenBve.Program.CurrentRoute?.Stations;
			if (stations == null || stationIndex < 0 || stationIndex >= stations.Length) return false;
			front = stations[stationIndex].GetStopPosition(this);
			rear = front - (Cars.Sum(c => c.Length) + Math.Max(0, Cars.Length - 1) * 0.5);
			return true;
		}

		/// <summary>Places the train with the front of its first car at a track position on a rail.</summary>
		public void PlaceAt(double front, int rail)
		{
			double at = front;
			foreach (CarBase car in Cars)
			{
				car.FrontAxle.Follower.TrackIndex = rail;
				car.RearAxle.Follower.TrackIndex = rail;
				car.Move(at - 0.5 * car.Length);
				at -= car.Length + 0.5;
			}
		}

		/// <summary>Places the cars where another host's report says its train stands.</summary>
		public void PlaceCarsFromNetworkPosition(Multiplayer.TrainData report)
		{
			PlaceAt(report.Position, report.FrontRail);
			CurrentSpeed = report.Speed;
			MultiplayerPlacedFromNetwork = true;
			MultiplayerRailsChanged?.Invoke(this);
		}

		/// <summary>Sets the train down at a station's stop, its timetable and doors made ready.</summary>
		public void Jump(int stationIndex, int trackIndex)
		{
			if (!TryGetStationJumpFootprint(stationIndex, out double rear, out double front)) return;
			PlaceAt(front, trackIndex);
			CurrentSpeed = 0.0;
			StationState = TrainStopState.Jumping;
			EnterStation(stationIndex, 1);
			ResyncSignallingSections();
		}

		/// <summary>Sets the train down at a station's stop as though it had run through the stations before it.</summary>
		public void JumpThrough(int stationIndex, int trackIndex)
		{
			LastStation = stationIndex - 1;
			Jump(stationIndex, trackIndex);
		}

		public void ResumeAtStation(int stationIndex, int rail)
		{
			Jump(stationIndex, rail);
		}

		public void ResumeAtPosition(double front, int rail)
		{
			PlaceAt(front, rail);
			CurrentSpeed = 0.0;
		}

		/// <summary>The train arrives at a station.</summary>
		public void EnterStation(int stationIndex, int direction)
		{
			Station = stationIndex;
			StationState = TrainStopState.Pending;
			RouteManager2.Stations.RouteStation[] stations = OpenBve.Program.CurrentRoute?.Stations;
			if (stations == null || stationIndex < 0 || stationIndex >= stations.Length) return;
			StationArrivalTime = stations[stationIndex].ArrivalTime;
			StationDepartureTime = stations[stationIndex].DepartureTime;
			StationDistanceToStopPoint = stations[stationIndex].GetStopPosition(this) - FrontCarTrackPosition;
		}

		/// <summary>openBVE's station passage, each frame for every train: the train comes into the next station it calls at (within its stop's
		/// tolerance), stopped there it boards (the platform doors open) until it leaves, which completes the stop; past the stop's forward
		/// tolerance it is out of the station. The station it is due at (the one it is in and not done with, else the next it calls at), or -1.</summary>
		public int UpdateStation(Func<bool> leaves)
		{
			RouteManager2.Stations.RouteStation[] stations = OpenBve.Program.CurrentRoute?.Stations;
			if (stations == null) return -1;
			double front = FrontCarTrackPosition;
			Func<int, RouteManager2.Stations.StationStop> stopOf = i => stations[i].Stops[stations[i].GetStopIndex(this)];
			if (Station >= 0 && front - stopOf(Station).TrackPosition > stopOf(Station).ForwardTolerance) Station = -1;
			int due = Station >= 0 && StationState != TrainStopState.Completed ? Station : Array.FindIndex(stations, s => s.StopsHere(this) && s.GetStopPosition(this) - front > 1.0);
			bool inZone = due >= 0 && stopOf(due).TrackPosition - front < stopOf(due).BackwardTolerance;
			if (inZone && Station != due && NextStopSkipped == StopSkipMode.None) EnterStation(due, 1);
			if (Station >= 0) StationDistanceToStopPoint = stopOf(Station).TrackPosition - front;
			if (inZone && Station == due && StationState == TrainStopState.Pending && Math.Abs(CurrentSpeed) < 0.1)
			{
				StationState = TrainStopState.Boarding;
				if (StationArrivalTime < 0.0) StationArrivalTime = OpenBve.Program.CurrentRoute.SecondsSinceMidnight;
				OpenDoors(stations[due].OpenLeftDoors, stations[due].OpenRightDoors);
			}
			else if (Station == due && StationState == TrainStopState.Boarding && leaves())
			{
				CloseDoors(true, true);
				StationState = TrainStopState.Completed;
				LastStation = due;
			}
			return due;
		}

		public void OpenDoors(bool left, bool right)
		{
			foreach (CarBase car in Cars) car.OpenDoors(left, right);
		}

		public void CloseDoors(bool left, bool right)
		{
			foreach (CarBase car in Cars)
			{
				if (left) car.Doors[0].AnticipatedOpen = false;
				if (right) car.Doors[1].AnticipatedOpen = false;
			}
		}

		/// <summary>The doors the report of another host opens or closes; the number of doors that moved.</summary>
		public int ReportedDoors(bool left, bool closing, bool reopening)
		{
			int moved = 0;
			foreach (CarBase car in Cars)
			{
				Door door = car.Doors[left ? 0 : 1];
				bool open = !closing || reopening;
				if (door.AnticipatedOpen != open) moved++;
				door.AnticipatedOpen = open;
			}
			return moved;
		}

		/// <summary>How the doors on one or both sides stand.</summary>
		public TrainDoorState GetDoorsState(bool left, bool right)
		{
			bool anyOpen = false, anyClosed = false;
			foreach (CarBase car in Cars)
			{
				for (int side = 0; side < 2; side++)
				{
					if (side == 0 ? !left : !right) continue;
					if (car.Doors[side].AnticipatedOpen) anyOpen = true; else anyClosed = true;
				}
			}
			TrainDoorState state = TrainDoorState.None;
			if (anyOpen) state |= TrainDoorState.Opened;
			if (anyClosed) state |= TrainDoorState.Closed;
			if (anyOpen && anyClosed) state |= TrainDoorState.Mixed;
			if (anyOpen && !anyClosed) state |= TrainDoorState.AllOpened;
			if (anyClosed && !anyOpen) state |= TrainDoorState.AllClosed;
			return state;
		}

		public void Derail(int carIndex, double timeElapsed)
		{
			if (carIndex >= 0 && carIndex < Cars.Length) Cars[carIndex].Derailed = true;
		}

		/// <summary>Whether the brake pipe runs through the joint behind this car.</summary>
		public bool PipeConnectedAfter(int joint)
		{
			return joint >= 0 && joint < Cars.Length - 1 && Cars[joint].Coupler.BrakePipeConnected;
		}

		/// <summary>Whether the cab's trainline runs through the joint behind this car.</summary>
		public bool TrainlineConnectedAfter(int joint)
		{
			return joint >= 0 && joint < Cars.Length - 1 && Cars[joint + 1].OnCabTrainline;
		}

		/// <summary>Takes another train's cars in, ahead of the first car or behind the last.</summary>
		public void Couple(TrainBase other, bool ahead, CouplingLink link)
		{
			if (other == null || other == this) return;
			foreach (CarBase car in other.Cars) car.baseTrain = this;
			if (ahead)
			{
				other.Cars[other.Cars.Length - 1].Coupler.Link(Cars[0], link);
				DriverCar += other.Cars.Length;
				CameraCar += other.Cars.Length;
				Cars = other.Cars.Concat(Cars).ToArray();
			}
			else
			{
				Cars[Cars.Length - 1].Coupler.Link(other.Cars[0], link);
				Cars = Cars.Concat(other.Cars).ToArray();
			}
			other.Cars = new CarBase[0];
			other.State = TrainState.DisposePending;
			MultiplayerConsistChanged?.Invoke(this, other);
		}

		/// <summary>Puts the cars in the order a map of car keys gives; false when a car of the map is not in the train.</summary>
		public bool KeepCars(int[] map, List<Multiplayer.Data.ConsistScopeFolder> scopeFolders)
		{
			List<CarBase> pool = Cars.Concat(MultiplayerFolderCars ?? new CarBase[0]).Distinct().ToList();
			CarBase[] kept = new CarBase[map.Length];
			for (int i = 0; i < map.Length; i++)
			{
				int key = Multiplayer.Data.ConsistCars.IndexOf(map[i]);
				kept[i] = pool.FirstOrDefault(c => c.CarKey == key && !kept.Contains(c));
				if (kept[i] == null) return false;
				kept[i].Reversed = Multiplayer.Data.ConsistCars.IsReversed(map[i]);
			}
			double front = FrontCarTrackPosition;
			Cars = kept;
			foreach (CarBase car in Cars) car.baseTrain = this;
			DriverCar = Math.Min(DriverCar, Cars.Length - 1);
			CameraCar = Math.Min(CameraCar, Cars.Length - 1);
			PlaceAt(front, FrontRail);
			MultiplayerConsistChanged?.Invoke(this, null);
			return true;
		}

		/// <summary>The rail each axle is on, front to rear, and the track position it is at.</summary>
		public void GetAxleRails(List<double> positions, List<int> rails)
		{
			foreach (CarBase car in Cars)
			{
				foreach (AbstractAxle axle in new[] { car.FrontAxle, car.RearAxle })
				{
					positions.Add(axle.Follower.TrackPosition);
					rails.Add(axle.Follower.TrackIndex);
				}
			}
		}

		/// <summary>The brake holds on each axle, front to rear: 1 where the car's brake cylinder holds it.</summary>
		public void GetAxleHolds(List<double> positions, List<int> holds)
		{
			foreach (CarBase car in Cars)
			{
				foreach (AbstractAxle axle in new[] { car.FrontAxle, car.RearAxle })
				{
					positions.Add(axle.Follower.TrackPosition);
					holds.Add(car.CarBrake.BrakeCylinder.CurrentPressure > 0.0 ? 1 : 0);
				}
			}
		}

		/// <summary>Whether the stop at a station is free of other trains; the train there, if any.</summary>
		public bool IsStationStopClear(int stationIndex, AbstractTrain exempt, out AbstractTrain occupant)
		{
			occupant = null;
			if (!TryGetStationJumpFootprint(stationIndex, out double rear, out double front)) return false;
			return IsSpanClear(rear, front, 0, exempt, out occupant);
		}

		/// <summary>Whether the track the train would cover with its leading end at a position is free of other trains.</summary>
		public bool IsPlaceClear(double leadingEnd, AbstractTrain exempt, out AbstractTrain occupant, int railIndex = 0)
		{
			return IsSpanClear(leadingEnd - (Cars.Sum(c => c.Length) + Math.Max(0, Cars.Length - 1) * 0.5), leadingEnd, railIndex, exempt, out occupant);
		}

		private bool IsSpanClear(double rear, double front, int rail, AbstractTrain exempt, out AbstractTrain occupant)
		{
			occupant = null;
			OpenBve.TrainManager manager = OpenBve.Program.TrainManager;
			if (manager == null) return true;
			lock (manager.TrainsLock)
			{
				foreach (TrainBase other in manager.Trains)
				{
					if (other == this || other == exempt || exempt != null && exempt.StandsInFor(other) || other.State != TrainState.Available || other.Cars.Length == 0) continue;
					if (other.FrontRail != rail && other.RearRail != rail) continue;
					if (other.RearCarTrackPosition <= front && other.FrontCarTrackPosition >= rear)
					{
						occupant = other;
						return false;
					}
				}
			}
			return true;
		}

		/// <summary>Brings the sections the train occupies in step with where its cars stand.</summary>
		public void ResyncSignallingSections()
		{
			RouteManager2.CurrentRoute route = OpenBve.Program.CurrentRoute;
			if (route == null) return;
			int index = route.SectionAt(FrontCarTrackPosition);
			// Passing into another section the train takes the limit its signal shows as it passes (openBVE's section change event).
			if (index != CurrentSectionIndex && index >= 0) CurrentSectionLimit = route.Sections[index].PermittedSpeed();
			foreach (RouteManager2.SignalManager.Section section in route.Sections)
			{
				section.Leave(this);
				if (section.Covers(RearCarTrackPosition, FrontCarTrackPosition)) section.Enter(this);
			}
			CurrentSectionIndex = index;
			route.UpdateAllSections();
		}
	}
}

namespace TrainManager.Car
{
	public enum DoorMode
	{
		AutomaticManualOverride,
		Automatic,
		Manual
	}

	/// <summary>A pipe holding air along the train: its pressure, in pascals.</summary>
	public class BrakePipe
	{
		public double CurrentPressure = 490000.0;
		public double NormalPressure = 490000.0;
	}

	/// <summary>One door side of a car.</summary>
	public class Door
	{
		/// <summary>-1 for the left, 1 for the right.</summary>
		public int Direction;
		public bool AnticipatedOpen;
		/// <summary>Whether the door is to open again after closing; how long it stays locked once shut; how often it reopened.</summary>
		public bool AnticipatedReopen;
		public double DoorLockDuration;
		public int ReopenCounter;
		public double NextReopenTime;
		/// <summary>How far open, 0..1.</summary>
		public double State;
	}

	/// <summary>The link between a car and the one behind it.</summary>
	public class Coupler
	{
		public double MinimumDistanceBetweenCars = 0.3;
		public double MaximumDistanceBetweenCars = 0.6;
		public bool Permanent;
		public bool CanUncouple = true;
		public bool BrakePipeConnected = true;
		public UncouplingBehaviour UncouplingBehaviour;
		public CarBase ConnectedCar;

		internal void Link(CarBase behind, CouplingLink link)
		{
			ConnectedCar = behind;
			BrakePipeConnected = link.BrakePipe;
		}
	}

	public enum UncouplingBehaviour
	{
		Emergency,
		EmergencyUncoupledConsist,
		EmergencyPlayer,
		Released,
		ReleasedUncoupledConsist,
		/// <summary>The coupler cannot be uncoupled: the cars are chained.</summary>
		Chained
	}

	/// <summary>A horn of a car.</summary>
	public class Horn
	{
		public SoundManager.SoundSource Source;
		public SoundManager.SoundBuffer Buffer;
		/// <summary>The sound looped while the horn is held, if the horn has one.</summary>
		public SoundManager.SoundBuffer LoopSound;
		public bool Loop;
		public bool StartEndSounds;
		public bool Playing;

		public void Play()
		{
			Playing = true;
			if (Buffer != null && OpenBve.Program.Sounds != null) Source = OpenBve.Program.Sounds.PlaySound(Buffer, 1.0, 1.0, Vector3.Zero, Loop);
		}

		public void Stop()
		{
			Playing = false;
			Source?.Stop();
		}
	}

	/// <summary>What a car's driver's cab is, where the car's files give one.</summary>
	public class CarCab
	{
		public string InteriorFile;
		public string Source = string.Empty;
		public CabFacing Facing;
		/// <summary>The driver's eye, from the car's middle.</summary>
		public Vector3 Driver;
	}

	public enum CabFacing
	{
		None,
		Front,
		Rear
	}

	/// <summary>The sounds of a car, by kind.</summary>
	public class CarSounds
	{
		public Dictionary<int, SoundManager.SoundSource> Plugin = new Dictionary<int, SoundManager.SoundSource>();
		public Dictionary<int, SoundManager.SoundSource> Touch = new Dictionary<int, SoundManager.SoundSource>();
		public CouplerSoundFiles Coupler = new CouplerSoundFiles();
	}

	/// <summary>The files a car's coupler sounds are played from.</summary>
	public class CouplerSoundFiles
	{
		public readonly Dictionary<CouplerSoundKind, string> Files = new Dictionary<CouplerSoundKind, string>();

		public string FileOf(CouplerSoundKind kind)
		{
			return Files.TryGetValue(kind, out string file) ? file : null;
		}
	}

	/// <summary>A bogie and its own sections.</summary>
	public class Bogie
	{
		public CarBase Car;
		public LibRender2.Trains.CarSection[] CarSections = new LibRender2.Trains.CarSection[0];
		public bool HasObjects => CarSections.Length != 0;
		public bool Shown;
		public AbstractAxle FrontAxle;
		public AbstractAxle RearAxle;
	}

	/// <summary>Reads the beacons a car passes.</summary>
	public class BeaconReceiver
	{
		public TrainBase Train;
	}

	/// <summary>The brake control a car is worked by.</summary>
	public enum BrakeControlSystem
	{
		None,
		BrakePipe,
		Trainline
	}

	/// <summary>One car of a train.</summary>
	public partial class CarBase : AbstractCar
	{
		public TrainBase baseTrain;

		/// <summary>The car's place in its train.</summary>
		public int Index => baseTrain == null ? -1 : Array.IndexOf(baseTrain.Cars, this);
		/// <summary>The car's identity in the consist, kept across coupling and uncoupling.</summary>
		public int CarKey;
		public bool Reversed;
		public bool Derailed;
		public double CurrentMass = 30000.0;
		public Door[] Doors = { new Door { Direction = -1 }, new Door { Direction = 1 } };
		public Coupler Coupler = new Coupler();
		public BrakeSystems.CarBrake CarBrake = new BrakeSystems.AutomaticAirBrake();
		public Power.TractionModel TractionModel;
		public Horn[] Horns = new Horn[0];
		public CarCab Cab;
		public CarSounds Sounds = new CarSounds();
		public Vector3 Driver;
		public bool HasInteriorView;
		public bool InteriorFacesRear;
		public CameraRestrictionMode CameraRestrictionMode;
		public Dictionary<LibRender2.Trains.CarSectionType, LibRender2.Trains.CarSection> CarSections = new Dictionary<LibRender2.Trains.CarSectionType, LibRender2.Trains.CarSection>();
		public LibRender2.Trains.CarSectionType CurrentCarSection = LibRender2.Trains.CarSectionType.NotVisible;
		public Bogie FrontBogie;
		public Bogie RearBogie;
		public BeaconReceiver BeaconReceiver = new BeaconReceiver();
		public object Breaker;
		public BrakeControlSystem BrakeControl = BrakeControlSystem.BrakePipe;
		public bool OnCabTrainline = true;
		/// <summary>The folder whose train.dat the car comes from.</summary>
		public string FolderOfCar;
		/// <summary>The number of cars of the car's folder's train, and the car's place in it.</summary>
		public int FolderCarCount;
		public int OriginalCarIndex;
		/// <summary>Which scope of folders the car was brought in from.</summary>
		public int OriginScope;
		/// <summary>The unit the car belongs to within its folder's train.</summary>
		public int Unit;

		public CarBase(TrainBase train, int index)
		{
			baseTrain = train;
			Length = 20.0;
			FrontAxle = new AbstractAxle(OpenBve.Program.CurrentHost, train, this) { Position = 8.0 };
			RearAxle = new AbstractAxle(OpenBve.Program.CurrentHost, train, this) { Position = -8.0 };
			OriginalCarIndex = index;
			FrontBogie = new Bogie { Car = this, FrontAxle = FrontAxle, RearAxle = FrontAxle };
			RearBogie = new Bogie { Car = this, FrontAxle = RearAxle, RearAxle = RearAxle };
		}

		/// <summary>Moves the car so that its middle stands at a track position.</summary>
		public void Move(double middle)
		{
			FrontAxle.Follower.UpdateAbsolute(middle + FrontAxle.Position, true, false);
			RearAxle.Follower.UpdateAbsolute(middle + RearAxle.Position, true, false);
		}

		public void Initialize()
		{
			Move(TrackPosition);
		}

		public void OpenDoors(bool left, bool right)
		{
			if (left) Doors[0].AnticipatedOpen = true;
			if (right) Doors[1].AnticipatedOpen = true;
		}

		/// <summary>Cuts the car from the one ahead of it and/or the one behind it: the cars cut off become a train of standing cars.</summary>
		public void Uncouple(bool front, bool rear)
		{
			TrainBase train = baseTrain;
			int at = Index;
			if (at < 0 || front == rear || front && at == 0 || rear && at == train.Cars.Length - 1) return;
			if (rear) Coupler.ConnectedCar = null;
			else train.Cars[at - 1].Coupler.ConnectedCar = null;
			TrainBase cut = new TrainBase(TrainState.Available, TrainType.StaticCars) { TrainFolder = train.TrainFolder, MultiplayerCacheKey = train.MultiplayerCacheKey, Cars = front ? train.Cars.Take(at).ToArray() : train.Cars.Skip(at + 1).ToArray() };
			train.Cars = train.Cars.Except(cut.Cars).ToArray();
			foreach (CarBase car in cut.Cars) car.baseTrain = cut;
			train.DriverCar = Math.Max(0, Math.Min(front ? train.DriverCar - at : train.DriverCar, train.Cars.Length - 1));
			train.CameraCar = Math.Max(0, Math.Min(front ? train.CameraCar - at : train.CameraCar, train.Cars.Length - 1));
			lock (OpenBve.Program.TrainManager.TrainsLock) OpenBve.Program.TrainManager.Trains.Add(cut);
			TrainBase.MultiplayerUncoupling?.Invoke(train, cut, train.CurrentSpeed);
			TrainBase.MultiplayerConsistChanged?.Invoke(cut, null);
			TrainBase.MultiplayerConsistChanged?.Invoke(train, null);
		}

		/// <summary>Shows a section of the car: its exterior, its cab, or nothing.</summary>
		public void ChangeCarSection(LibRender2.Trains.CarSectionType newCarSection, bool trainVisible, bool force)
		{
			CurrentCarSection = newCarSection;
		}

		/// <summary>Puts the camera in this car.</summary>
		public void UpdateCamera(object view, double zoom)
		{
			OpenBve.Program.Renderer.Camera.AbsolutePosition = 0.5 * (FrontAxle.Follower.WorldPosition + RearAxle.Follower.WorldPosition) + Driver;
		}

		/// <summary>Where a point given in the car's own frame lies in the world, and the car's direction.</summary>
		public void CreateWorldCoordinates(Vector3 car, out Vector3 position, out Vector3 direction)
		{
			Vector3 front = FrontAxle.Follower.WorldPosition, rear = RearAxle.Follower.WorldPosition;
			direction = front - rear;
			double norm = direction.Norm();
			direction = norm == 0.0 ? new Vector3(0.0, 0.0, 1.0) : (1.0 / norm) * direction;
			Vector3 side = new Vector3(direction.Z, 0.0, -direction.X);
			position = 0.5 * (front + rear) + car.X * side + car.Y * new Vector3(0.0, 1.0, 0.0) + car.Z * direction;
		}
	}

	public enum CameraRestrictionMode
	{
		NotAvailable = -1,
		Off = 0,
		On = 1
	}
}

namespace TrainManager.Handles
{
	public enum ReverserPosition
	{
		Reverse = -1,
		Neutral = 0,
		Forwards = 1
	}

	public enum HandleType
	{
		TwoHandle,
		SingleHandle,
		InterlockedTwoHandle,
		InterlockedReverserHandle
	}

	public enum AirBrakeHandleState
	{
		Invalid = -1,
		Release = 0,
		Lap = 1,
		Service = 2
	}

	/// <summary>A notched handle: what the driver set and what is in force.</summary>
	public abstract class AbstractHandle
	{
		public int Driver;
		public int Actual;
		public int Safety;
		public int MaximumNotch;
		public int MaximumDriverNotch;

		public virtual void ApplyState(int newState, bool relative, bool isOverMaxDriverNotch = false)
		{
			int notch = relative ? Driver + newState : newState;
			Driver = Math.Max(0, Math.Min(MaximumNotch, notch));
			Actual = Driver;
		}

		/// <summary>Sets an air brake handle to release, lap or service.</summary>
		public virtual void ApplyState(AirBrakeHandleState newState)
		{
			ApplyState((int)newState, false);
		}
	}

	public class PowerHandle : AbstractHandle
	{
	}

	public class NotchedBrakeHandle : AbstractHandle
	{
	}

	/// <summary>The brake handle of an automatic air brake: release, lap, service.</summary>
	public class AirBrakeHandle : NotchedBrakeHandle
	{
		public AirBrakeHandle()
		{
			MaximumNotch = MaximumDriverNotch = 2;
		}
	}

	public class ReverserHandle
	{
		public ReverserPosition Driver;
		public ReverserPosition Actual;

		public void ApplyState(ReverserPosition position)
		{
			Driver = Actual = position;
		}
	}

	public class EmergencyHandle
	{
		public bool Driver;
		public bool Actual;
		public bool Safety;
		/// <summary>How many times the emergency brake's sounds played, and how many were held back.</summary>
		public int SoundsPlayed;
		public int SoundsHeldBack;

		public void Apply()
		{
			if (!Driver) SoundsPlayed++;
			Driver = Actual = true;
		}

		public void Release()
		{
			Driver = Actual = false;
		}
	}

	public class HoldBrakeHandle
	{
		public bool Driver;
		public bool Actual;

		public void ApplyState(bool newState)
		{
			Driver = Actual = newState;
		}
	}

	/// <summary>The handles of a cab.</summary>
	public class CabHandles
	{
		public PowerHandle Power = new PowerHandle { MaximumNotch = 4, MaximumDriverNotch = 4 };
		public NotchedBrakeHandle Brake = new NotchedBrakeHandle { MaximumNotch = 8, MaximumDriverNotch = 8 };
		public ReverserHandle Reverser = new ReverserHandle();
		public EmergencyHandle EmergencyBrake = new EmergencyHandle();
		public HoldBrakeHandle HoldBrake = new HoldBrakeHandle();
		public HandleType HandleType;
	}
}

namespace TrainManager.BrakeSystems
{
	public enum BrakeType
	{
		None,
		Auxiliary,
		AirCompressor
	}

	public class BrakeCylinder
	{
		public double CurrentPressure;
		public double ServiceMaximumPressure = 440000.0;
		public double EmergencyMaximumPressure = 440000.0;
	}

	public class Compressor
	{
		public bool Running;
	}

	/// <summary>The brake of a car.</summary>
	public abstract class CarBrake
	{
		public Car.BrakePipe MainReservoir = new Car.BrakePipe { CurrentPressure = 800000.0, NormalPressure = 800000.0 };
		public Car.BrakePipe BrakePipe = new Car.BrakePipe();
		public BrakeCylinder BrakeCylinder = new BrakeCylinder();
		public BrakeType BrakeType = BrakeType.Auxiliary;
	}

	/// <summary>A brake worked by air, with the car's compressor if it has one.</summary>
	public abstract class AirBrake : CarBrake
	{
		public Compressor Compressor;
		public Car.BrakePipe StraightAirPipe;
	}

	public class AutomaticAirBrake : AirBrake
	{
	}

	public class ElectromagneticStraightAirBrake : AirBrake
	{
		public ElectromagneticStraightAirBrake()
		{
			StraightAirPipe = new Car.BrakePipe { CurrentPressure = 0.0 };
		}
	}

	public class ElectricCommandBrake : AirBrake
	{
	}
}

namespace TrainManager.SafetySystems
{
	/// <summary>A train's safety plugin.</summary>
	public class Plugin
	{
		public string PluginTitle = string.Empty;
		public bool PluginValid = true;
		public bool DisableTimeAcceleration;
		/// <summary>Whether this is the default safety system (no plugin of the train's own); the train it runs on.</summary>
		public bool IsDefault;
		public TrainBase Train;
		public AISupport SupportsAI = AISupport.None;
		/// <summary>The horn the plugin was last told of.</summary>
		public HornTypes LastHorn;

		/// <summary>Tells the plugin a horn was blown.</summary>
		public void HornBlow(HornTypes type)
		{
			LastHorn = type;
		}

		public void Unload()
		{
		}
	}
}

namespace TrainManager.Power
{
	/// <summary>What drives a car.</summary>
	public class TractionModel
	{
		public bool ProvidesPower;
		public double CurrentAcceleration;
		public Motor.AbstractMotorSound MotorSounds;
		public Dictionary<OpenBveApi.Motor.EngineComponent, Motor.AbstractComponent> Components = new Dictionary<OpenBveApi.Motor.EngineComponent, Motor.AbstractComponent>();
	}
}

namespace TrainManager.Motor
{
	public abstract class AbstractMotorSound
	{
	}

	public class BVEMotorSoundTableEntry
	{
		public int SoundIndex = -1;
		public double Pitch;
		public double Gain;
	}

	public class BVEMotorSoundTable
	{
		public BVEMotorSoundTableEntry[] Entries = new BVEMotorSoundTableEntry[0];
		public SoundManager.SoundSource Source;
	}

	public class BVEMotorSound : AbstractMotorSound
	{
		public BVEMotorSoundTable[] Tables = new BVEMotorSoundTable[0];
	}

	public class BVE5MotorSound : AbstractMotorSound
	{
		public SoundManager.SoundSource[] SoundSources = new SoundManager.SoundSource[0];
	}

	public abstract class AbstractComponent
	{
	}

	public class Gearbox : AbstractComponent
	{
		public int CurrentGear;

		public void GearDown()
		{
			if (CurrentGear > 0) CurrentGear--;
		}
	}
}
