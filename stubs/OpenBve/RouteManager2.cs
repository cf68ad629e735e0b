// Stand-in for openBVE's RouteManager2 library (RouteManager2, .SignalManager, .Stations, .MessageManager) as the multiplayer game
// carries it: only the types and members the client calls, written from its callers. A section's aspect is worked out plainly:
// danger while a train is in it, else one step above the aspect of the section ahead, unless the dispatcher or a failure says otherwise.
using System;
using System.Collections.Generic;
using System.Linq;
using OpenBveApi.Routes;
using OpenBveApi.Runtime;
using OpenBveApi.Textures;
using OpenBveApi.Trains;
using RouteManager2.SignalManager;
using RouteManager2.Stations;

namespace RouteManager2
{
	public class Atmosphere
	{
		public double AccelerationDueToGravity = 9.80665;
	}

	public class Background
	{
		public double BackgroundImageDistance = 600.0;
	}

	/// <summary>The end of a track.</summary>
	public class BufferStop
	{
		public int TrackIndex;
		public double TrackPosition;
	}

	/// <summary>What the route's files say of the route as a whole.</summary>
	public class RouteInformation
	{
		public string RouteFile = string.Empty;
	}

	/// <summary>The route being run.</summary>
	public class CurrentRoute
	{
		public Section[] Sections = new Section[0];
		public RouteStation[] Stations = new RouteStation[0];
		public Dictionary<int, Track> Tracks = TrackFollower.Tracks;
		public List<BufferStop> BufferTrackPositions = new List<BufferStop>();
		public Atmosphere Atmosphere = new Atmosphere();
		public Background CurrentBackground = new Background();
		public RouteInformation Information = new RouteInformation();
		public double SecondsSinceMidnight;
		public int PlayerFirstStationIndex;
		/// <summary>The length of a block, metres.</summary>
		public double BlockLength = 25.0;

		/// <summary>The section a track position lies in, or -1 before the first.</summary>
		public int SectionAt(double trackPosition)
		{
			int found = -1;
			for (int i = 0; i < Sections.Length; i++)
			{
				if (Sections[i].TrackPosition <= trackPosition) found = i;
			}
			return found;
		}

		public int GetSectionIndexAt(double trackPosition)
		{
			return SectionAt(trackPosition);
		}

		public Section NextSection(double trackPosition)
		{
			int i = SectionAt(trackPosition) + 1;
			return i < Sections.Length ? Sections[i] : null;
		}

		public Section PreviousSection(double trackPosition)
		{
			int i = SectionAt(trackPosition);
			return i >= 0 ? Sections[i] : null;
		}

		/// <summary>The first and last sections a span of track touches.</summary>
		public void GetSpanSectionRange(double rear, double front, out int first, out int last)
		{
			first = Math.Max(0, SectionAt(rear));
			last = SectionAt(front);
			if (last < first) first = last = -1;
		}

		/// <summary>Puts a span's ends in order; false when either is not a number.</summary>
		public static bool TryResolveSpan(ref double rear, ref double front)
		{
			if (double.IsNaN(rear) || double.IsNaN(front) || double.IsInfinity(rear) || double.IsInfinity(front)) return false;
			if (rear > front)
			{
				double swap = rear; rear = front; front = swap;
			}
			return true;
		}

		/// <summary>Whether no train but the one asking (and the one exempt) stands on a span.</summary>
		public bool IsSpanFree(double rear, double front, AbstractTrain train, AbstractTrain exempt, out AbstractTrain occupant)
		{
			occupant = null;
			GetSpanSectionRange(rear, front, out int first, out int last);
			for (int i = first; i >= 0 && i <= last; i++)
			{
				foreach (AbstractTrain other in Sections[i].Trains)
				{
					if (other == train || other == exempt) continue;
					if (other.RearCarTrackPosition <= front && other.FrontCarTrackPosition >= rear)
					{
						occupant = other;
						return false;
					}
				}
			}
			return true;
		}

		/// <summary>The lowest and highest track positions of Track 0.</summary>
		public bool TryGetRailwayExtent(out double lowest, out double highest)
		{
			lowest = highest = double.NaN;
			Track track;
			if (!Tracks.TryGetValue(0, out track) || track.Elements.Length == 0) return false;
			lowest = track.Elements[0].StartingTrackPosition;
			highest = track.Elements[track.Elements.Length - 1].StartingTrackPosition + BlockLength;
			return true;
		}

		public void UpdateSection(int index)
		{
			if (index < 0 || index >= Sections.Length) return;
			for (int i = index; i >= 0; i--) Sections[i].Update(SecondsSinceMidnight);
		}

		public void UpdateAllSections()
		{
			UpdateSection(Sections.Length - 1);
		}

		public void ClearSignalFailures()
		{
			foreach (Section section in Sections) section.ApplyFailure(0, 0, 0, false, double.NaN, 0.0, SecondsSinceMidnight);
			UpdateAllSections();
		}
	}
}

namespace RouteManager2.SignalManager
{
	public enum SectionType
	{
		ValueBased,
		IndexBased
	}

	/// <summary>One aspect a signal can show: its number (0 is red) and the speed it allows, m/s (0 for none, infinity for no limit).</summary>
	public struct SectionAspect
	{
		public int Number;
		public double Speed;

		public SectionAspect(int number, double speed)
		{
			Number = number;
			Speed = speed;
		}
	}

	/// <summary>A signalling section: a stretch of track from one signal to the next.</summary>
	public class Section
	{
		public double TrackPosition;
		public SectionType Type;
		public int StationIndex = -1;
		public bool Invisible;
		public SectionAspect[] Aspects = { new SectionAspect(0, 0.0), new SectionAspect(2, 25.0), new SectionAspect(4, double.PositiveInfinity) };
		public int CurrentAspect;
		public Section PreviousSection;
		public Section NextSection;
		public AbstractTrain[] Trains = new AbstractTrain[0];
		/// <summary>The trains that may pass this signal at danger.</summary>
		private readonly List<AbstractTrain> passes = new List<AbstractTrain>();

		// The dispatcher's instruction.
		public int DispatcherAspect = -1;
		public bool DispatcherLocked;
		public bool DispatcherBlockProtection;
		public bool DispatcherDark;
		public bool DispatcherExtendedRed;

		// A failure set on the signal.
		public int FailureEffect;
		public int FailureFlickerSeverity;
		public bool FailureBlankTrips;
		public bool FailureLampOnly;
		public bool FailureHoldsBlock;
		public int FailureComputedAspect;
		public double FailureStartsAt = double.NaN;
		public uint FalseAspectSeed;
		public int LocalFalseAspect = -1;
		public bool LocalFalseAspectRedraw;
		public double ResetStartShared = double.NaN;
		public double ResetDurationSeconds;
		public int ResetLamps => SignalResetSequence.LampsOf(Aspects);
		public bool ResetInProgress;

		/// <summary>Crossover protection held on this signal.</summary>
		public class ProtectionHold
		{
			public string Holder;
			public string By;
			public bool Red;
			public bool Extended;
		}

		public ProtectionHold[] ProtectionHolds = new ProtectionHold[0];
		public bool HasProtectionHold => ProtectionHolds.Length != 0;
		public string ProtectionHeldBy => HasProtectionHold ? ProtectionHolds[0].By : null;
		public bool ProtectionHoldsRed => ProtectionHolds.Any(h => h.Red);
		public bool ProtectionExtendsRed => ProtectionHolds.Any(h => h.Extended);

		/// <summary>How the section judges a dispatcher's aspect instruction.</summary>
		public enum AspectInstructionVerdict
		{
			Accepted,
			AlreadyInForce,
			NoSuchAspect,
			ExtendedRedAhead,
			ProtectionInterlocked
		}

		/// <summary>The section ahead that holds this one at red by extending its own red in rear, if any.</summary>
		public Section ExtendedRedAhead => NextSection != null && NextSection.ExtendsRedInRear ? NextSection : null;
		public bool ExtendsRedInRear => DispatcherExtendedRed || ProtectionExtendsRed;
		public bool HeldByExtendedRedAhead => ExtendedRedAhead != null;

		/// <summary>The number of free sections ahead of this one, up to the next occupied.</summary>
		public int FreeSections
		{
			get
			{
				int free = 0;
				for (Section s = NextSection; s != null && s.IsFree() && free < 16; s = s.NextSection) free++;
				return free;
			}
		}

		public bool Exists(AbstractTrain train) => Trains.Contains(train);

		/// <summary>Whether a span of track reaches into the section.</summary>
		public bool Covers(double rear, double front) => front >= TrackPosition && (NextSection == null || rear < NextSection.TrackPosition);

		public void Enter(AbstractTrain train, bool runningDown = false)
		{
			if (!Exists(train)) Trains = Trains.Concat(new[] { train }).ToArray();
		}

		public void Leave(AbstractTrain train, bool runningDown = false)
		{
			Trains = Trains.Where(t => t != train).ToArray();
			passes.Remove(train);
		}

		/// <summary>Moves a train's pass of this signal to another train.</summary>
		public void TransferPass(AbstractTrain from, AbstractTrain to)
		{
			if (passes.Remove(from)) passes.Add(to);
		}

		public bool IsFree() => Trains.Length == 0;

		public bool IsFree(AbstractTrain self) => Trains.All(t => t == self || t.StandsInFor(self) || self.StandsInFor(t));

		public bool IsDangerIndex(int index) => index >= 0 && index < Aspects.Length && Aspects[index].Number == 0;

		/// <summary>The aspect index showing a colour: 0 red, 1 the lowest aspect above red, 2 and above the highest.</summary>
		public int AspectIndexForColour(int colour)
		{
			if (Aspects.Length == 0) return -1;
			int[] order = Enumerable.Range(0, Aspects.Length).OrderBy(i => Aspects[i].Number).ToArray();
			return order[Math.Max(0, Math.Min(colour, order.Length - 1))];
		}

		/// <summary>How many of the section's aspects are more restrictive than an aspect index.</summary>
		public int RankOf(int index) => index < 0 || index >= Aspects.Length ? 0 : Aspects.Count(a => a.Number < Aspects[index].Number);

		/// <summary>The speed the aspect in force allows.</summary>
		public double PermittedSpeed()
		{
			return CurrentAspect >= 0 && CurrentAspect < Aspects.Length ? Aspects[CurrentAspect].Speed : double.PositiveInfinity;
		}

		/// <summary>Whether crossover protection forbids the aspect index.</summary>
		public bool ProtectionRefuses(int aspectIndex)
		{
			return HasProtectionHold && !IsDangerIndex(aspectIndex) && (ProtectionHoldsRed || aspectIndex != AspectIndexForColour(1));
		}

		public AspectInstructionVerdict JudgeAspectInstruction(int aspectIndex, bool locked, bool standing, bool blockProtection)
		{
			if (aspectIndex < 0 || aspectIndex >= Aspects.Length) return AspectInstructionVerdict.NoSuchAspect;
			if (!IsDangerIndex(aspectIndex) && ExtendedRedAhead != null) return AspectInstructionVerdict.ExtendedRedAhead;
			if (ProtectionRefuses(aspectIndex)) return AspectInstructionVerdict.ProtectionInterlocked;
			if (DispatcherAspect == aspectIndex && DispatcherLocked == locked && DispatcherBlockProtection == blockProtection) return AspectInstructionVerdict.AlreadyInForce;
			return AspectInstructionVerdict.Accepted;
		}

		public void SetDispatcherAspect(int aspectIndex, bool locked, bool blockProtection, bool extendedRed)
		{
			DispatcherAspect = aspectIndex;
			DispatcherLocked = locked;
			DispatcherBlockProtection = blockProtection;
			DispatcherExtendedRed = extendedRed;
			DispatcherDark = false;
		}

		public void ClearDispatcher(bool blockProtection)
		{
			DispatcherAspect = -1;
			DispatcherLocked = false;
			DispatcherExtendedRed = false;
			DispatcherDark = false;
			DispatcherBlockProtection = blockProtection;
		}

		/// <summary>Puts the signal's lamps out.</summary>
		public void TurnOff(bool blockProtection)
		{
			DispatcherDark = true;
			DispatcherBlockProtection = blockProtection;
		}

		public bool SetProtectionHold(string holder, string by, bool red, bool extended)
		{
			ProtectionHold held = ProtectionHolds.FirstOrDefault(h => h.Holder == holder);
			if (held != null && held.Red == red && held.Extended == extended) return false;
			ProtectionHolds = ProtectionHolds.Where(h => h.Holder != holder).Concat(new[] { new ProtectionHold { Holder = holder, By = by, Red = red, Extended = extended } }).ToArray();
			return true;
		}

		public bool ClearProtectionHold(string holder)
		{
			int before = ProtectionHolds.Length;
			ProtectionHolds = ProtectionHolds.Where(h => h.Holder != holder).ToArray();
			return ProtectionHolds.Length != before;
		}

		/// <summary>Sets a failure on the signal (effect 0 clears it).</summary>
		public void ApplyFailure(int effect, double delaySeconds, int flickerSeverity, bool blankTrips, double localResetStart, double resetDurationSeconds, double now)
		{
			FailureEffect = effect;
			FailureStartsAt = now + delaySeconds;
			FailureFlickerSeverity = flickerSeverity;
			FailureBlankTrips = blankTrips;
			FailureLampOnly = effect == 3 || effect == 8;
			FailureHoldsBlock = effect != 0 && !FailureLampOnly;
			ResetStartShared = localResetStart;
			ResetDurationSeconds = resetDurationSeconds;
			ResetInProgress = !double.IsNaN(localResetStart);
		}

		/// <summary>Whether a blank signal stops a train that runs past it.</summary>
		public bool BlankSignalTripsTrain(double speed, double trackPosition)
		{
			return FailureBlankTrips && (DispatcherDark || FailureEffect != 0) && trackPosition >= TrackPosition && speed > 0.0;
		}

		/// <summary>Seconds into the reset sequence at a shared time.</summary>
		public double ResetT(double sharedSeconds) => double.IsNaN(ResetStartShared) ? double.NaN : sharedSeconds - ResetStartShared;

		public bool ResetRunning(double sharedSeconds)
		{
			double t = ResetT(sharedSeconds);
			return !double.IsNaN(t) && t >= 0.0 && t < SignalResetSequence.Duration(ResetDurationSeconds);
		}

		/// <summary>The aspect index shown steadily at a route time: the dispatcher's, or what the section computes.</summary>
		public int SteadyDisplayAspectIndex(double routeTime)
		{
			if (DispatcherDark) return -1;
			return DispatcherAspect >= 0 && DispatcherAspect < Aspects.Length ? DispatcherAspect : CurrentAspect;
		}

		/// <summary>The aspect index shown now: int.MinValue when the signal shows nothing valid, -1 when dark.</summary>
		public int DisplayAspectIndex(double routeTime, double sharedSeconds, double localSeconds)
		{
			if (Aspects.Length == 0) return int.MinValue;
			if (LocalFalseAspect >= 0) return LocalFalseAspect;
			if (ResetRunning(sharedSeconds) || FailureLampOnly && SignalLampPower.IsDark(sharedSeconds, TrackPosition)) return -1;
			return SteadyDisplayAspectIndex(routeTime);
		}

		/// <summary>Works the aspect out from the trains in the section and the section ahead.</summary>
		public void Update(double now)
		{
			int computed;
			if (!IsFree() || ProtectionHoldsRed || HeldByExtendedRedAhead || FailureHoldsBlock && now >= FailureStartsAt)
			{
				computed = AspectIndexForColour(0);
			}
			else
			{
				int ahead = NextSection == null ? Aspects.Length - 1 : NextSection.RankOf(NextSection.CurrentAspect);
				computed = AspectIndexForColour(ahead + 1);
			}
			FailureComputedAspect = computed;
			CurrentAspect = DispatcherAspect >= 0 && DispatcherAspect < Aspects.Length ? DispatcherAspect : computed;
		}
	}
}

namespace RouteManager2.Stations
{
	/// <summary>A stop point of a station: where a train of up to so many cars stops.</summary>
	public class StationStop
	{
		public double TrackPosition;
		public double ForwardTolerance = 5.0;
		public double BackwardTolerance = 5.0;
		/// <summary>The most cars a train may have to use this stop (0 for any).</summary>
		public int Cars;
	}

	/// <summary>A station of the route.</summary>
	public class RouteStation
	{
		public string Name = string.Empty;
		public double ArrivalTime = -1.0;
		public double DepartureTime = -1.0;
		public double StopTime = 15.0;
		public double JumpTime = -1.0;
		public int JumpIndex = -1;
		public bool ForceStopSignal;
		public bool OpenLeftDoors;
		public bool OpenRightDoors;
		public double DefaultTrackPosition;
		public double ForwardTolerance = 5.0;
		public double BackwardTolerance = 5.0;
		public StationStopMode StopMode;
		public StationType Type;
		public double ReopenDoor;
		public int ReopenStationLimit;
		public double PassengerRatio;
		public bool Dummy;
		public Texture TimetableDaytimeTexture;
		public Texture TimetableNighttimeTexture;
		public StationStop[] Stops = new StationStop[0];

		public double StopPosition => Stops.Length == 0 ? DefaultTrackPosition : Stops[Stops.Length - 1].TrackPosition;

		private static int CarsOf(AbstractTrain train) => (train as TrainManager.Trains.TrainBase)?.NumberOfCars ?? 0;

		/// <summary>The stop a train of so many cars uses: the first whose car count covers it, else the last.</summary>
		public int GetStopIndex(int cars)
		{
			for (int i = 0; i < Stops.Length; i++)
			{
				if (Stops[i].Cars == 0 || cars <= Stops[i].Cars) return i;
			}
			return Stops.Length - 1;
		}

		public int GetStopIndex(AbstractTrain train) => GetStopIndex(CarsOf(train));

		public double GetStopPosition(int cars)
		{
			int i = GetStopIndex(cars);
			return i < 0 ? DefaultTrackPosition : Stops[i].TrackPosition;
		}

		public double GetStopPosition(AbstractTrain train) => GetStopPosition(CarsOf(train));

		/// <summary>Whether the train calls at the station.</summary>
		public bool StopsHere(AbstractTrain train)
		{
			bool player = train is TrainManager.Trains.TrainBase t && t.IsPlayerTrain;
			switch (StopMode)
			{
				case StationStopMode.AllPass: return false;
				case StationStopMode.PlayerStop: case StationStopMode.PlayerRequestStop: return player;
				case StationStopMode.PlayerPass: return !player;
				default: return true;
			}
		}
	}
}

namespace RouteManager2.Events
{
	/// <summary>Where a station begins on the track.</summary>
	public class StationStartEvent : GeneralEvent
	{
		public int StationIndex;
	}

	/// <summary>Where a station ends on the track.</summary>
	public class StationEndEvent : GeneralEvent
	{
		public int StationIndex;
	}
}

namespace RouteManager2.MessageManager
{
	/// <summary>What a game message lasts for.</summary>
	public enum MessageDependency
	{
		None,
		Speed,
		SpeedLimit,
		RouteConstruction,
		Station
	}
}
