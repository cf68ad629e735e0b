// Stand-in for the openBVE game (namespace OpenBve) as the multiplayer game carries it: its static Program, Interface, MainLoop,
// Loading, Game, World, MessageManager, ObjectManager and InputDevicePlugin parts and its host, only the members the client calls,
// written from its callers. Trains are loaded plainly from a folder's train.dat (#CAR: motor cars, trailer cars, car length; #BRAKE: brake type),
// with a driver's cab in the first car facing forwards and in the last car facing back.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using OpenBveApi.Colors;
using OpenBveApi.Hosts;
using OpenBveApi.Interface;
using OpenBveApi.Objects;
using OpenBveApi.Routes;
using OpenBveApi.Textures;
using OpenBveApi.Trains;
using RouteManager2.MessageManager;
using TrainManager.Car;
using TrainManager.Trains;

namespace OpenBve
{
	internal static partial class Program
	{
		internal static Multiplayer.Connection Connection;
		internal static RouteManager2.CurrentRoute CurrentRoute = new RouteManager2.CurrentRoute();
		internal static TrainManager TrainManager = new TrainManager();
		internal static OpenBveApi.FileSystem.FileSystem FileSystem;
		internal static Host CurrentHost = new Host();
		internal static LibRender2.BaseRenderer Renderer = new LibRender2.BaseRenderer();
		internal static SoundManager.SoundsBase Sounds = new SoundManager.SoundsBase();
		/// <summary>Whether this process runs the server's AI trains rather than a player's.</summary>
		internal static bool MultiplayerAiHostMode;
		/// <summary>Whether a multiplayer test scenario drives this process.</summary>
		internal static bool MultiplayerTestMode;
		/// <summary>Written by the frame loop when a test asks for its summary of long frames.</summary>
		internal static Action MultiplayerTestHitchSummary;

		internal static void FlushMultiplayerTestHitchSummary()
		{
			MultiplayerTestHitchSummary?.Invoke();
		}

		/// <summary>The program's entry point.</summary>
		[STAThread]
		private static void Main(string[] args)
		{
			int refused = GameStart.Start(args);
			if (refused != 0)
			{
				GameExtras.Refused();
				Environment.Exit(refused);
			}
			if (args.Contains("--window")) StandInWindow.Run(GameStart.Frame);
			else GameStart.RunHeadless();
		}
	}

	/// <summary>The game's trains (Program.TrainManager).</summary>
	internal class TrainManager : global::TrainManager.TrainManagerBase
	{
	}

	internal enum SimulationState
	{
		Loading,
		Running,
		Paused
	}

	/// <summary>A record of a plugin the host loaded, with the train part of it if it has one.</summary>
	internal class ContentLoadingPlugin
	{
		internal TrainPluginInterface Train;
	}

	/// <summary>What a train plugin offers the game.</summary>
	internal abstract class TrainPluginInterface
	{
		internal abstract bool CanLoadTrain(string path);
		internal abstract bool LoadCab(TrainBase train, string folder, Encoding encoding, string interiorFile, ref Control[] controls, ref string error);
	}

	/// <summary>openBVE's train plugin as the stand-in loads trains: it takes a folder with a train.dat, and a cab it loads brings the plain handles.</summary>
	internal class TrainDatPlugin : TrainPluginInterface
	{
		internal override bool CanLoadTrain(string path) => File.Exists(Path.Combine(path ?? string.Empty, "train.dat"));
		internal override bool LoadCab(TrainBase train, string folder, Encoding encoding, string interiorFile, ref Control[] controls, ref string error) => CanLoadTrain(folder);
	}

	/// <summary>The game as host of the API.</summary>
	internal class Host : HostInterface
	{
		internal ContentLoadingPlugin[] Plugins = { new ContentLoadingPlugin { Train = new TrainDatPlugin() } };
		internal SimulationState SimulationState = SimulationState.Loading;

		internal Host() : base(HostApplication.OpenBve)
		{
		}

		public override AbstractTrain ParseTrackFollowingObject(string objectPath, string tfoFile)
		{
			return null;
		}

		/// <summary>Loads an object file; no object plugin is loaded, so none is read.</summary>
		internal bool LoadObject(string path, Encoding encoding, out UnifiedObject loaded)
		{
			loaded = null;
			return false;
		}

		/// <summary>Makes a texture ready to draw with a wrap mode.</summary>
		internal bool LoadTexture(ref Texture texture, OpenGlTextureWrapMode wrap)
		{
			return texture != null && Renderer().TextureManager.LoadTexture(ref texture, wrap);
		}

		private static LibRender2.BaseRenderer Renderer() => Program.Renderer;

		/// <summary>Whether a section's signal lamp is dark now, as its lamp power says.</summary>
		internal bool SignalLampIsDark(int section)
		{
			RouteManager2.SignalManager.Section s = Program.CurrentRoute.Sections[section];
			return s.DispatcherDark || RouteManager2.SignalManager.SignalLampPower.IsDark(RouteManager2.SignalManager.SignalLampClock.FrameShared, s.TrackPosition);
		}

		internal double SignalLampIntensity(int section)
		{
			return RouteManager2.SignalManager.SignalLampPower.Level(RouteManager2.SignalManager.SignalLampClock.FrameShared, Program.CurrentRoute.Sections[section].TrackPosition);
		}
	}

	/// <summary>The player's options.</summary>
	internal class Options
	{
		internal OpenBveApi.GameMode GameMode = OpenBveApi.GameMode.Normal;
		internal string MultiplayerUserName = string.Empty;
		internal string MultiplayerSessionBlob = string.Empty;
		internal bool ChatEnabled = true;
		internal bool ChatAllowPrivateMessages = true;
		internal bool UnloadUnusedTextures;
		internal bool ForceForwardsCompatibleContext;
		internal string RadioSoundMap = string.Empty;
		internal int RadioMicGain = 100;
		internal bool RadioNoiseSuppression = true;
		internal bool RadioAdaptiveQuality = true;
		internal string UnitOfSpeed = "km/h";
		internal ShadowMapResolution ShadowResolution = ShadowMapResolution.Off;

		/// <summary>Writes the options to a file, one key = value a line.</summary>
		internal void Save(string file)
		{
			StringBuilder text = new StringBuilder();
			foreach (System.Reflection.FieldInfo field in typeof(Options).GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic))
			{
				text.Append(field.Name).Append(" = ").Append(Convert.ToString(field.GetValue(this), CultureInfo.InvariantCulture)).AppendLine();
			}
			Directory.CreateDirectory(Path.GetDirectoryName(file));
			File.WriteAllText(file, text.ToString());
		}
	}

	internal enum ShadowMapResolution
	{
		Off,
		Low,
		Medium,
		High
	}

	internal static partial class Interface
	{
		internal static Options CurrentOptions = new Options();
		internal static Control[] CurrentControls = new Control[0];

		/// <summary>A message logged while loading.</summary>
		internal class LogMessage
		{
			internal MessageType Type;
			internal bool FileNotFound;
			internal string Text;
		}

		internal enum MessageType
		{
			Information,
			Warning,
			Error,
			Critical
		}

		internal static readonly List<LogMessage> LogMessages = new List<LogMessage>();
		internal static readonly List<string> DecodeMessages = new List<string>();

		internal static LogMessage[] LogMessageSnapshot()
		{
			lock (LogMessages) return LogMessages.ToArray();
		}

		internal static string[] DecodeMessageSnapshot()
		{
			lock (DecodeMessages) return DecodeMessages.ToArray();
		}
	}

	internal enum QuitMode
	{
		NoQuit,
		QuitProgram,
		QuitApplication
	}

	internal static partial class MainLoop
	{
		internal static QuitMode Quit = QuitMode.NoQuit;
		internal static double TimeFactor = 1.0;

		/// <summary>What the player chose to run.</summary>
		internal class LaunchParameters
		{
			internal string RouteFile = string.Empty;
			internal string TrainFolder = string.Empty;
		}

		internal static LaunchParameters currentResult = new LaunchParameters();
		private static LibRender2.Cameras.CameraAlignment savedAlignment;
		private static OpenBveApi.Runtime.CameraViewMode savedMode;

		internal static void SaveCameraSettings()
		{
			savedAlignment = Program.Renderer.Camera.Alignment;
			savedMode = Program.Renderer.Camera.CurrentMode;
		}

		internal static void RestoreCameraSettings()
		{
			Program.Renderer.Camera.Alignment = savedAlignment;
			Program.Renderer.Camera.CurrentMode = savedMode;
		}
	}

	internal static partial class Loading
	{
		internal static bool Complete;
		internal static bool Cancel;
		internal static bool SimulationSetup;
		internal static bool MultiplayerJoinLoadActive;
		internal static string CurrentTrainFolder = string.Empty;
		internal static Encoding TrainEncoding = Encoding.UTF8;
		/// <summary>Milliseconds a frame may spend making remote trains ready; how many predecoded textures go up per frame meanwhile.</summary>
		internal static double RemoteWarmFrameBudgetMs = 4.0;
		internal static int PredecodeUploadEvery = 1;
		/// <summary>Remote trains loaded and waiting to be put into the simulation.</summary>
		internal static readonly Queue<TrainBase> RemoteTrainCommits = new Queue<TrainBase>();
		/// <summary>Trains loaded ahead for a cache key.</summary>
		internal static readonly Dictionary<string, List<TrainBase>> Preloaded = new Dictionary<string, List<TrainBase>>(StringComparer.OrdinalIgnoreCase);

		internal static void SetRemoteWarmFrameBudgetMs(double budget)
		{
			RemoteWarmFrameBudgetMs = budget;
		}

		internal static void UploadEveryNthPredecodeMeanwhile(int every)
		{
			PredecodeUploadEvery = Math.Max(1, every);
		}

		/// <summary>Loads a train from its folder's train.dat: the cars it has and their length.</summary>
		internal static TrainBase LoadTrainThreaded(string trainFolder, string cacheKey)
		{
			TrainBase train = new TrainBase(TrainState.Pending, TrainType.RemotePlayerTrain) { TrainFolder = trainFolder, PluginFolder = trainFolder, MultiplayerCacheKey = cacheKey ?? string.Empty };
			int cars = 1, motor = 0, trailer = 0, brake = 0;
			double length = 20.0;
			string dat = Path.Combine(trainFolder ?? string.Empty, "train.dat");
			if (File.Exists(dat))
			{
				string[] lines = File.ReadAllLines(dat, TrainEncoding).Select(l => l.Split(';')[0].Trim()).ToArray();
				int at = Array.FindIndex(lines, l => l.Equals("#CAR", StringComparison.OrdinalIgnoreCase));
				if (at >= 0 && at + 5 < lines.Length)
				{
					int.TryParse(lines[at + 2], NumberStyles.Integer, CultureInfo.InvariantCulture, out motor);
					int.TryParse(lines[at + 4], NumberStyles.Integer, CultureInfo.InvariantCulture, out trailer);
					double.TryParse(lines[at + 5], NumberStyles.Float, CultureInfo.InvariantCulture, out length);
					cars = Math.Max(1, motor + trailer);
					if (length <= 0.0) length = 20.0;
				}
				// #BRAKE's first value: 0 electromagnetic straight air brake (openBVE's default), 1 electric command brake, 2 automatic air brake.
				int section = Array.FindIndex(lines, l => l.Equals("#BRAKE", StringComparison.OrdinalIgnoreCase));
				if (section >= 0 && section + 1 < lines.Length) int.TryParse(lines[section + 1], NumberStyles.Integer, CultureInfo.InvariantCulture, out brake);
			}
			bool[] motorCars = MotorCarsOf(cars, motor);
			train.Cars = new CarBase[cars];
			for (int i = 0; i < cars; i++)
			{
				train.Cars[i] = new CarBase(train, i) { Length = length, CarKey = i, FolderOfCar = trainFolder, FolderCarCount = cars };
				// Motor cars give power and carry the compressor (openBVE's main brake type); the others have an auxiliary brake.
				train.Cars[i].TractionModel = new global::TrainManager.Power.TractionModel { ProvidesPower = motorCars[i] };
				global::TrainManager.BrakeSystems.AirBrake carBrake = brake == 2 ? new global::TrainManager.BrakeSystems.AutomaticAirBrake() : brake == 1 ? (global::TrainManager.BrakeSystems.AirBrake)new global::TrainManager.BrakeSystems.ElectricCommandBrake() : new global::TrainManager.BrakeSystems.ElectromagneticStraightAirBrake();
				carBrake.BrakeType = motorCars[i] ? global::TrainManager.BrakeSystems.BrakeType.AirCompressor : global::TrainManager.BrakeSystems.BrakeType.Auxiliary;
				carBrake.Compressor = motorCars[i] ? new global::TrainManager.BrakeSystems.Compressor() : null;
				train.Cars[i].CarBrake = carBrake;
				train.Cars[i].FrontAxle.Position = 0.4 * length;
				train.Cars[i].RearAxle.Position = -0.4 * length;
				// Each car's coupler holds the car behind it, as openBVE couples a train's cars when it loads them.
				if (i > 0) train.Cars[i - 1].Coupler.ConnectedCar = train.Cars[i];
			}
			train.Cars[0].Cab = new CarCab { Facing = CabFacing.Front };
			if (cars > 1) train.Cars[cars - 1].Cab = new CarCab { Facing = CabFacing.Rear };
			train.MultiplayerFolderCars = (CarBase[])train.Cars.Clone();
			train.AI = new Multiplayer.WebFollowerDriverAI(train);
			train.PlaceAt(0.0, 0);
			// A folder without a train.dat is no train openBVE can load.
			train.State = File.Exists(dat) ? TrainState.Loading : TrainState.Bogus;
			return train;
		}

		/// <summary>Which cars are motor cars: the stand-in spreads them evenly, each at the head of an equal share of the train.</summary>
		private static bool[] MotorCarsOf(int cars, int motor)
		{
			bool[] motorCars = new bool[cars];
			for (int k = 0; k < Math.Min(motor, cars); k++) motorCars[k * cars / Math.Min(motor, cars)] = true;
			return motorCars;
		}

		/// <summary>Loads a train ahead into the pool of its cache key.</summary>
		internal static void QueueRemoteTrainPreload(string folder, string cacheKey)
		{
			TrainBase train = LoadTrainThreaded(folder, cacheKey);
			train.MultiplayerPreloadForCache = true;
			lock (Preloaded)
			{
				if (!Preloaded.TryGetValue(cacheKey, out List<TrainBase> pool)) Preloaded[cacheKey] = pool = new List<TrainBase>();
				pool.Add(train);
			}
			train.MultiplayerFolderCars = null;
			Multiplayer.MultiplayerTrainCache.StoreReady(cacheKey, train);
		}

		/// <summary>Queues a loaded remote train to be put into the simulation by the frame loop.</summary>
		internal static void EnqueueRemoteTrainCommit(TrainBase train)
		{
			lock (RemoteTrainCommits)
			{
				if (!RemoteTrainCommits.Contains(train)) RemoteTrainCommits.Enqueue(train);
			}
		}

		/// <summary>Puts a remote train into the simulation at once, for a join.</summary>
		internal static void IntroduceRemoteTrainForJoin(TrainBase train)
		{
			CommitRemoteTrain(train);
		}

		internal static void CommitRemoteTrain(TrainBase train)
		{
			train.State = TrainState.Available;
			train.MultiplayerAddedToSimulation = true;
			train.MultiplayerIntroduceCarIndex = train.Cars.Length;
			train.MultiplayerCommitCarIndex = train.Cars.Length;
			lock (Program.TrainManager.TrainsLock)
			{
				if (!Program.TrainManager.Trains.Contains(train)) Program.TrainManager.Trains.Add(train);
			}
		}

		internal static void CancelPendingRemoteTrainWork(TrainBase train)
		{
			lock (RemoteTrainCommits)
			{
				TrainBase[] kept = RemoteTrainCommits.Where(t => t != train).ToArray();
				RemoteTrainCommits.Clear();
				foreach (TrainBase t in kept) RemoteTrainCommits.Enqueue(t);
			}
		}

		/// <summary>Places a remote train where its operator's last report put it.</summary>
		internal static void ApplyRemoteTrainNetworkPosition(TrainBase train)
		{
			(train.AI as Multiplayer.WebFollowerDriverAI)?.Trigger(0.0);
		}
	}

	internal static partial class World
	{
		/// <summary>Works the camera's world position out from its track follower and alignment.</summary>
		internal static void UpdateAbsoluteCamera(double timeElapsed)
		{
			LibRender2.Cameras.CameraProperties camera = Program.Renderer.Camera;
			Program.Renderer.CameraTrackFollower.UpdateAbsolute(camera.Alignment.TrackPosition, true, false);
			camera.AbsolutePosition = Program.Renderer.CameraTrackFollower.WorldPosition + camera.Alignment.Position;
			camera.AbsoluteDirection = Program.Renderer.CameraTrackFollower.WorldDirection;
		}

		internal static void InitializeCameraRestriction()
		{
		}
	}

	internal static partial class MessageManager
	{
		/// <summary>A message shown to the player.</summary>
		internal abstract class AbstractMessage
		{
			internal string InternalText = string.Empty;
			internal double Timeout;
			internal bool QueueForRemoval;
			internal MessageColor Color;
		}

		internal class GameMessage : AbstractMessage
		{
			internal MessageDependency Depencency;
			internal OpenBveApi.GameMode Mode;
		}

		internal static readonly List<AbstractMessage> TextualMessages = new List<AbstractMessage>();

		internal static void AddMessage(string text, MessageDependency dependency, OpenBveApi.GameMode mode, MessageColor color, double timeout)
		{
			if (Interface.CurrentOptions.GameMode > mode) return;
			TextualMessages.RemoveAll(m => m.InternalText == text);
			TextualMessages.Add(new GameMessage { InternalText = text, Depencency = dependency, Mode = mode, Color = color, Timeout = timeout });
		}
	}

	/// <summary>Keeps a log of crashes and disconnections in the logs folder.</summary>
	internal static class CrashHandler
	{
		internal static void LogCrash(string text)
		{
			Write("crash.log", text);
		}

		internal static void LogDisconnect(string text)
		{
			Write("disconnect.log", text);
		}

		private static void Write(string file, string text)
		{
			if (Program.FileSystem == null) return;
			try
			{
				Directory.CreateDirectory(Program.FileSystem.LogsFolder);
				File.AppendAllText(Path.Combine(Program.FileSystem.LogsFolder, file), DateTime.Now.ToString("u", CultureInfo.InvariantCulture) + " " + text + Environment.NewLine);
			}
			catch (IOException)
			{
			}
		}
	}

	internal static class ObjectManager
	{
		internal static WorldObject[] AnimatedWorldObjects = new WorldObject[0];
		internal static int AnimatedWorldObjectsUsed;
		/// <summary>The shared clock the last pass over the objects was made at.</summary>
		internal static double LastPassSharedClock;
	}

	internal static class InputDevicePlugin
	{
		internal class PluginInfo
		{
			internal enum PluginStatus
			{
				Disable,
				Enable
			}

			internal PluginStatus Status;
		}

		internal static readonly List<PluginInfo> AvailablePluginInfos = new List<PluginInfo>();
		internal static readonly List<object> AvailablePlugins = new List<object>();
	}

	internal static partial class Game
	{
		internal static string LogTrainName;
		internal static string LogRouteName;

		/// <summary>The AI that drives a train like a person would: to the speed limit, stopping at the stations it calls at.</summary>
		internal class SimpleHumanDriverAI : GeneralAI
		{
			private readonly TrainBase train;
			/// <summary>The share of the speed limit the driver keeps to.</summary>
			internal double SpeedFactor = 1.0;
			private readonly double speedLimit;
			/// <summary>What the dispatcher directs the driver to do: where to stop, the speed windows.</summary>
			internal DispatcherDirection Direction;

			/// <summary>Starts the driver afresh, as after the train was placed.</summary>
			internal void Reinitialise()
			{
				SpeedFactor = 1.0;
			}

			internal SimpleHumanDriverAI(TrainBase train, double speedLimit)
			{
				this.train = train;
				this.speedLimit = speedLimit;
			}

			public override void Trigger(double timeElapsed)
			{
				double limit = Math.Min(speedLimit, train.CurrentSectionLimit) * SpeedFactor, front = train.FrontCarTrackPosition;
				// The dispatcher's direction: its speed limits, where to stop; and the next signal at danger it may not pass, stopped short of.
				if (Direction != null) limit = Math.Min(limit, front >= Direction.SpeedFrom && front <= Direction.SpeedTo ? Math.Min(Direction.SpeedLimit, Direction.RequestLimit) : Direction.RequestLimit);
				double stop = Direction == null ? double.NaN : Direction.StopNow || Direction.ForceSecured || Direction.SecureOnService || Direction.HoldDeparture && train.CurrentSpeed < 0.1 ? front : Direction.StopPosition;
				// openBVE's station stop: the train comes into the next station it calls at (within its stop's tolerance), stops at the stop,
				// boards there (the platform doors open) until its departure time, then leaves; past the stop's tolerance it is out of the station.
				int due = train.UpdateStation(() => Program.CurrentRoute.SecondsSinceMidnight >= train.StationDepartureTime && Direction?.HoldDoorsOpen != true);
				double at = due < 0 ? double.NaN : Program.CurrentRoute.Stations[due].GetStopPosition(train);
				if (due >= 0 && (train.Station == due || train.NextStopSkipped == StopSkipMode.None) && !(stop <= at)) stop = at;
				RouteManager2.SignalManager.Section[] sections = Program.CurrentRoute.Sections;
				int red = Array.FindIndex(sections, s => s.TrackPosition > front && s.PermittedSpeed() == 0.0 && Direction?.Authorises(Array.IndexOf(sections, s)) != true);
				if (red >= 0 && !(stop <= sections[red].TrackPosition - 5.0)) stop = sections[red].TrackPosition - 5.0;
				// openBVE's driver also stops 10 m short of the rear of a train standing or running ahead of it.
				TrainBase[] trains;
				lock (Program.TrainManager.TrainsLock) trains = Program.TrainManager.Trains.Where(t => t != train && t.State == TrainState.Available && t.Cars.Length > 0).ToArray();
				foreach (double rear in trains.Select(t => t.RearCarTrackPosition))
				{
					if (rear > front && !(stop <= rear - 10.0)) stop = rear - 10.0;
				}
				// And it stops at the buffers ahead, the end of the line.
				foreach (double buffer in Program.CurrentRoute.BufferTrackPositions.Select(b => b.TrackPosition)) if (buffer > front - 1.0 && !(stop <= buffer)) stop = buffer;
				if (!double.IsNaN(stop)) limit = Math.Min(limit, Math.Sqrt(Math.Max(0.0, stop - front)));
				bool fast = train.CurrentSpeed > limit || limit < 0.3;
				// Waiting for the power handle back at off (after a hold or a cab change), the driver brings it there first.
				train.Handles.Power.ApplyState(fast || train.MultiplayerAwaitingNeutral ? 0 : train.Handles.Power.MaximumNotch, false);
				// openBVE's driver brakes from the braking distance at its speed: half service holds the curve to the stop above, and the
				// deceleration needed beyond it ((speed / limit)² times the curve's) takes as much more brake, up to full service.
				double need = train.CurrentSpeed * train.CurrentSpeed / (limit * limit);
				train.Handles.Brake.ApplyState(fast ? (int)Math.Ceiling(train.Handles.Brake.MaximumNotch / 2.0 * Math.Min(2.0, need > 1.0 ? need : 1.0)) : 0, false);
			}
		}
	}
}
