using System;
using System.Globalization;
using System.Linq;

namespace Multiplayer.Data
{
	/// <summary>The rules of a Recouple Train: which statuses are still in hand, which moves a game may
	/// make, and when a dispatcher's step or change is refused.</summary>
	public static class RecoupleRules
	{
		public const double MinimumApproachMph = 5.0;
		public const double MaximumApproachMph = 7.0;
		public const double MinimumCouplingMph = 3.0;
		public const double MaximumCouplingMph = 5.0;

		/// <summary>From the request to the hand-over: the recoupling holds its trains.</summary>
		public static bool IsActive(RecoupleStatus status)
		{
			return status >= RecoupleStatus.AwaitingAuthorization && status <= RecoupleStatus.HandingOver;
		}

		/// <summary>A game moves its procedure forward from the approach on, or fails it.</summary>
		public static bool GameMayMove(RecoupleStatus from, RecoupleStatus to)
		{
			if (!IsActive(from) || from == RecoupleStatus.AwaitingAuthorization) return false;
			return to == RecoupleStatus.Failed || (to > from && to <= RecoupleStatus.Completed);
		}

		public static string StatusText(RecoupleStatus status)
		{
			switch (status)
			{
				case RecoupleStatus.AwaitingAuthorization: return "Awaiting Authorization";
				case RecoupleStatus.SafetyStop: return "Safety Stop";
				case RecoupleStatus.InstallingAdapter: return "Installing Adapter";
				case RecoupleStatus.PreparingCoupling: return "Preparing Coupling";
				case RecoupleStatus.OpeningValves: return "Opening Valves";
				case RecoupleStatus.BrakeValidation: return "Brake Validation";
				case RecoupleStatus.TugTest: return "Tug Test";
				case RecoupleStatus.ValidatingConsist: return "Validating Consist";
				case RecoupleStatus.UnlockingAdapter: return "Unlocking Adapter";
				case RecoupleStatus.HandingOver: return "Handing Over";
				default: return status.ToString();
			}
		}

		public static string Mph(double mph)
		{
			return mph.ToString("0.#", CultureInfo.InvariantCulture) + " mph";
		}

		public static string PostControlText(RecouplePostControl control)
		{
			switch (control)
			{
				case RecouplePostControl.Continue: return "AI (Continue)";
				case RecouplePostControl.Tfo: return "TFO";
				case RecouplePostControl.AiTfo: return "AI-TFO";
				case RecouplePostControl.Hold: return "Hold";
				case RecouplePostControl.Player: return "the player";
				default: return "as it is";
			}
		}

		/// <summary>The same train folder, by its key.</summary>
		public static bool SameFolder(string a, string b)
		{
			string key = SpawnTrainFolder.Key(a);
			return key.Length > 0 && string.Equals(key, SpawnTrainFolder.Key(b), StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>The time an adapter step is allowed: its own time and a minute more.</summary>
		public static long AdapterStepWithinMs(CouplerAdapterAction action)
		{
			return (long)((CouplerAdapterRules.StepSeconds(action, double.NaN) + 60.0) * 1000.0);
		}

		public static string AuthorizeRefusal(RecoupleData r)
		{
			return Awaiting(r) ?? (r.RequestedUnixMs <= 0L ? Name(r) + " has not yet been raised by the game driving the requester." : null);
		}

		public static string DenyRefusal(RecoupleData r)
		{
			return Awaiting(r);
		}

		public static string BypassRefusal(RecoupleData r)
		{
			if (r == null || !IsActive(r.Status)) return Over(r);
			if (!r.BypassNeeded) return Name(r) + " has no signal to pass.";
			return r.BypassUnixMs > 0L ? Name(r) + ": the signal was already allowed by " + r.BypassBy + "." : null;
		}

		public static string AdapterAuthorizeRefusal(RecoupleData r)
		{
			if (r == null || !IsActive(r.Status)) return Over(r);
			if (r.AdapterApproval == RecoupleAdapterApproval.Approved) return Name(r) + ": the adapter was already approved by " + r.AdapterApprovedBy + ".";
			return r.Coupling != null && r.Coupling.AdapterRequired ? null : Name(r) + " needs no adapter.";
		}

		/// <summary>An active recoupling is stopped, a failed one cleared.</summary>
		public static string CancelRefusal(RecoupleData r)
		{
			return r != null && (IsActive(r.Status) || r.Status == RecoupleStatus.Failed) ? null : Over(r);
		}

		/// <summary>The speeds and the signal permission are the proposal's, changed only before it is authorized.</summary>
		public static string SettingsChangeRefusal(RecoupleData r, bool changing)
		{
			if (r == null || !IsActive(r.Status)) return Over(r);
			return changing && r.Status != RecoupleStatus.AwaitingAuthorization
				? Name(r) + " is authorized: its speeds and signal permission are no longer changed." : null;
		}

		public static string SettingsRefusal(RecoupleData r, RecoupleTargetKind targetKind, bool requesterIsTfo, bool requesterDetached)
		{
			if (double.IsNaN(r.ApproachMph) || r.ApproachMph < MinimumApproachMph - 0.000001 || r.ApproachMph > MaximumApproachMph + 0.000001)
				return "The maximum approach speed is " + Mph(MinimumApproachMph) + " to " + Mph(MaximumApproachMph) + ".";
			if (double.IsNaN(r.CouplingMph) || r.CouplingMph < MinimumCouplingMph - 0.000001 || r.CouplingMph > MaximumCouplingMph + 0.000001)
				return "The coupling speed is " + Mph(MinimumCouplingMph) + " to " + Mph(MaximumCouplingMph) + ".";
			if (!Enum.IsDefined(typeof(RecouplePostControl), r.PostControl)) return "That is not a control this server knows.";
			if (r.PostControl == RecouplePostControl.Player && requesterDetached && targetKind != RecoupleTargetKind.Player)
				return "Neither train has a player to hand the joined train to.";
			bool hasRoute = UncoupleRules.HasRoute(r.PostRoute);
			if (r.PostControl == RecouplePostControl.Tfo && (!hasRoute || !requesterIsTfo))
				return hasRoute ? "The train is not a TFO, so it is not given TFO control after: give it AI-TFO." : "TFO control after the recoupling needs a route.";
			if (r.PostControl == RecouplePostControl.AiTfo && (!hasRoute || requesterIsTfo))
				return hasRoute ? "The train is a TFO: give it TFO control with a route, or Hold." : "AI-TFO control after the recoupling needs a route.";
			if (r.PostCab == RecouplePostCab.Selected && (r.PostCabTrainId < 0 || r.PostCabCarKey < 0))
				return "Select the cab the joined train is driven from.";
			return null;
		}

		/// <summary>How far a procedure has come: the statuses in the order it works them.</summary>
		public static int Order(RecoupleStatus status)
		{
			return (int)status;
		}

		public static bool Before(RecoupleStatus status, RecoupleStatus than)
		{
			return Order(status) < Order(than);
		}

		/// <summary>Authorized by a dispatcher: from the approach to the end.</summary>
		public static bool Authorized(RecoupleStatus status)
		{
			return status >= RecoupleStatus.Approaching && status <= RecoupleStatus.Completed;
		}

		/// <summary>The two trains stand coupled: from the connection on.</summary>
		public static bool Coupled(RecoupleStatus status)
		{
			return status >= RecoupleStatus.Connected && status <= RecoupleStatus.Completed;
		}

		/// <summary>The coupling being prepared: the consist validated, the adapter, then the ends and their valves.</summary>
		public static bool IsPreparing(RecoupleStatus status)
		{
			return status >= RecoupleStatus.ValidatingConsist && status <= RecoupleStatus.OpeningValves;
		}

		/// <summary>The requester stands secured from its safety stop on, but for the creep to contact, and after a failure.</summary>
		public static bool HoldsSecured(RecoupleStatus status)
		{
			return (status >= RecoupleStatus.SafetyStop && status <= RecoupleStatus.HandingOver
				&& status != RecoupleStatus.CreepingToContact)
				|| status == RecoupleStatus.Failed;
		}

		/// <summary>A target no player drives is held standing from the approach on, and after a failure.</summary>
		public static bool HoldsTarget(RecoupleStatus status, RecoupleTargetKind kind)
		{
			return kind != RecoupleTargetKind.Player && ((status >= RecoupleStatus.Approaching && status <= RecoupleStatus.HandingOver)
				|| status == RecoupleStatus.Failed);
		}

		/// <summary>Why an AI command is refused while its train is in a recoupling: what would move it.</summary>
		public static string ConflictRefusal(RecoupleData active, AiCommandKind kind, string name)
		{
			if (active == null || !IsActive(active.Status) || !AiIdle.IsMovementInstruction(kind, false, AiAuthority.Normal, default(AiWorkZoneInstruction))) return null;
			return name + " is in " + Name(active) + " (" + StatusText(active.Status) + "), which moves it: cancel the recoupling first.";
		}

		/// <summary>Why the server does not begin a recoupling, from what it knows of the two trains.</summary>
		public static string AssignRefusal(RecoupleRequestFacts f)
		{
			if (!string.IsNullOrEmpty(f.Busy)) return f.Busy;
			if (!f.TargetFound) return f.TargetName + " is not a train on the railway.";
			if (f.Request.RequesterId == f.Request.TargetId) return "A train cannot be recoupled to itself.";
			if (!f.RequesterHeld) return f.RequesterName + " is not a train the server keeps: only a kept or AI train approaches a target.";
			if (!f.RequesterHosted || (!f.TargetHosted && f.TargetKind != RecoupleTargetKind.Player)) return "No game in the session hosts " + (f.RequesterHosted ? f.TargetName : f.RequesterName) + " now.";
			if (f.ForceControl) return "Control of " + f.RequesterName + " is forced to its player: release Force Control first.";
			if (f.SeparationOpen) return "Brake pipe separated — EMG held: recover " + f.RequesterName + " first.";
			string engine = CouplerAdapterRules.EngineRefusal(f.RequesterName, f.RequesterFolder, f.TargetName, f.TargetFolder);
			if (engine != null) return engine;
			if (f.Coupling != null && f.Coupling.Mechanical == MechanicalCompatibility.Incompatible)
				return "The couplers of " + f.RequesterName + " and " + f.TargetName + " do not meet: " + CouplerAdapterRules.Describe(f.Coupling) + ".";
			return SettingsRefusal(f.Request, f.TargetKind, f.RequesterIsTfo, f.RequesterDetached);
		}

		/// <summary>Which game couples the two trains: the player's, where the target is a player's train, which keeps its id;
		/// else the requester's. The other train is moved into it when it is hosted elsewhere.</summary>
		public static RecoupleHandOff HandOff(RecoupleTargetKind kind, int requesterId, int requesterGame, int targetId, int targetGame)
		{
			bool player = kind == RecoupleTargetKind.Player;
			RecoupleHandOff h = new RecoupleHandOff
			{
				CouplingHost = player ? targetGame : requesterGame,
				Survivor = player ? targetId : requesterId,
				Absorbed = player ? requesterId : targetId
			};
			h.MovedTrain = requesterGame == targetGame ? -1 : h.Absorbed;
			return h;
		}

		/// <summary>Whether two trains together stay within the longest consist.</summary>
		public static string CapacityRefusal(string name, int[] map, string otherName, int[] otherMap)
		{
			int cars = (map?.Length ?? 0) + (otherMap?.Length ?? 0);
			return cars > ConsistCars.MaximumCars
				? name + " and " + otherName + " together are " + cars.ToString(CultureInfo.InvariantCulture) + " cars, more than the " + ConsistCars.MaximumCars.ToString(CultureInfo.InvariantCulture) + " of one train."
				: null;
		}

		public static string CarsInWords(int[] map, int[] otherMap)
		{
			return (map?.Length ?? 0).ToString(CultureInfo.InvariantCulture) + " and " + (otherMap?.Length ?? 0).ToString(CultureInfo.InvariantCulture) + " cars";
		}

		public static string ConditionText(RecoupleConditionKind kind)
		{
			switch (kind)
			{
				case RecoupleConditionKind.CompatibleModels: return "Compatible models";
				case RecoupleConditionKind.TargetSecured: return "Target secured";
				case RecoupleConditionKind.EndValves: return "End valves";
				case RecoupleConditionKind.StoppingDistance: return "Stopping distance";
				case RecoupleConditionKind.ClearTrack: return "Clear track";
				default: return kind.ToString();
			}
		}

		public static string SignalPermissionText(RecoupleSignalPermission permission)
		{
			return permission == RecoupleSignalPermission.None ? "none" : permission.ToString();
		}

		public static string RequestText(string requester, string target)
		{
			return requester + " requests to recouple to " + target + ".";
		}

		public static string AdapterRequestText(string requester, string target, string adapter)
		{
			return requester + " needs " + (string.IsNullOrEmpty(adapter) ? "an adapter" : adapter) + " fitted to recouple to " + target + ": authorize the adapter.";
		}

		public static string Describe(RecoupleData r, string requester, string target)
		{
			return Name(r) + " of " + requester + " to " + target + " (" + r.TargetKind + "), approach " + Mph(r.ApproachMph) + ", coupling " + Mph(r.CouplingMph) + ", then " + PostControlText(r.PostControl);
		}

		/// <summary>A pressure given in pascals, in kilopascals.</summary>
		public static string Kpa(double pa)
		{
			return double.IsNaN(pa) ? "?" : (pa / 1000.0).ToString("0", CultureInfo.InvariantCulture) + " kPa";
		}

		public static string Metres(double metres)
		{
			return double.IsNaN(metres) ? "?" : metres.ToString("0.00", CultureInfo.InvariantCulture) + " m";
		}

		public static double MetresPerSecond(double mph)
		{
			return mph * 0.44704;
		}

		/// <summary>The approach speed asked for, within its limits.</summary>
		public static double ApproachMphOf(double mph)
		{
			return double.IsNaN(mph) ? MinimumApproachMph : Math.Max(MinimumApproachMph, Math.Min(MaximumApproachMph, mph));
		}

		/// <summary>The speed allowed at a gap to the target: the approach speed within the last 50 m, and a braking curve
		/// down to it beyond.</summary>
		public static double ApproachLimit(double gap, double approachMph)
		{
			double v = MetresPerSecond(ApproachMphOf(approachMph));
			return gap <= 50.0 ? v : Math.Sqrt(v * v + 2.0 * RecoupleApproach.PlannedDeceleration * (gap - 50.0));
		}

		public static bool CanStopWithin(double speed, double distance, double deceleration)
		{
			return distance >= 0.0 && speed * speed / (2.0 * deceleration) <= distance;
		}

		/// <summary>The target has moved since the approach began: it drifted half a metre, or it is not standing.</summary>
		public static bool TargetMoved(double anchor, double endPosition, double speed)
		{
			return Math.Abs(endPosition - anchor) > 0.5 || Math.Abs(speed) > SignalViolationReset.StoppedSpeed;
		}

		/// <summary>The creep to contact: power up to the coupling speed, the service brake above it, and the emergency
		/// brake where the service brake cannot bring it down to that speed by the contact, or the trains overlap.</summary>
		public static void CreepHandles(double speed, double gap, double serviceDeceleration, double couplingMph, out int power, out bool brake, out bool emergency)
		{
			double v = Math.Abs(speed);
			double limit = MetresPerSecond(Math.Max(MinimumCouplingMph, Math.Min(MaximumCouplingMph, couplingMph)));
			emergency = gap < -0.5 || (v > limit && (v * v - limit * limit) / (2.0 * serviceDeceleration) > gap);
			brake = !emergency && (v > limit || gap <= 0.0);
			power = emergency || brake || v >= limit ? 0 : 1;
		}

		public enum CreepOutcome
		{
			Contact,
			Backoff,
			Stuck
		}

		/// <summary>After a creep: in contact within the couplers' reach; ran into the target, or out of creeps; or back off and creep again.</summary>
		public static CreepOutcome AfterCreep(double gap, double allowed, int attempts)
		{
			if (gap < -0.5) return CreepOutcome.Stuck;
			if (gap <= allowed) return CreepOutcome.Contact;
			return attempts >= ConsistOperationRules.MaximumRecoupleAttempts ? CreepOutcome.Stuck : CreepOutcome.Backoff;
		}

		/// <summary>The lowest share of its service maximum any car's brake cylinder reached, or NaN.</summary>
		public static double LowestCylinderRatio(RecoupleBrakeSample sample)
		{
			double lowest = double.NaN;
			for (int i = 0; sample.CylinderPa != null && sample.CylinderServiceMaximumPa != null && i < Math.Min(sample.CylinderPa.Length, sample.CylinderServiceMaximumPa.Length); i++)
			{
				if (sample.CylinderServiceMaximumPa[i] <= 0.0) continue;
				double ratio = sample.CylinderPa[i] / sample.CylinderServiceMaximumPa[i];
				if (double.IsNaN(lowest) || ratio < lowest) lowest = ratio;
			}
			return lowest;
		}

		/// <summary>The brake validation of the joined train on its service brake: the joint coupled and its valves open, the
		/// pipe equal through the train, and every brake applied. Waits, undone, while the pipe still evens out.</summary>
		public static string JudgeBrakes(RecoupleBrakeSample sample, out bool done)
		{
			done = true;
			if (!sample.CouplerConnected) return "The couplers are not connected.";
			if (!sample.ValvesOpen) return "The brake pipe is not continuous through the joint.";
			double spread = sample.PipePa == null || sample.PipePa.Length == 0 ? 0.0 : sample.PipePa.Max() - sample.PipePa.Min();
			double lowest = LowestCylinderRatio(sample);
			if (spread <= 20000.0 && !(lowest < 0.5)) return null;
			if (sample.Seconds < 30.0)
			{
				done = false;
				return null;
			}
			return spread > 20000.0
				? "The brake pipe did not even out through the train: " + Kpa(spread) + " apart."
				: "A brake did not apply: a cylinder reached " + (lowest * 100.0).ToString("0", CultureInfo.InvariantCulture) + " % of its service pressure.";
		}

		/// <summary>The tug test: every car still there, the couplers holding within their reach, and power reached.</summary>
		public static string JudgeTug(RecoupleTugSample sample)
		{
			if (sample.Cars < sample.ExpectedCars)
				return "The train parted: " + sample.Cars.ToString(CultureInfo.InvariantCulture) + " of " + sample.ExpectedCars.ToString(CultureInfo.InvariantCulture) + " cars.";
			if (!sample.CouplerConnected) return "The couplers did not hold.";
			if (sample.PowerReached <= 0) return "The pull never reached power.";
			if (sample.GapMaxMetres > sample.CouplerMaxMetres + 0.05)
				return "The joint opened to " + Metres(sample.GapMaxMetres) + ", beyond the couplers' reach of " + Metres(sample.CouplerMaxMetres) + ".";
			return null;
		}

		private static string Awaiting(RecoupleData r)
		{
			if (r == null) return Over(r);
			return r.Status == RecoupleStatus.AwaitingAuthorization ? null : Name(r) + " is " + StatusText(r.Status) + ", not awaiting authorization.";
		}

		private static string Over(RecoupleData r)
		{
			return r == null ? "There is no such recoupling." : Name(r) + " is " + StatusText(r.Status) + ".";
		}

		private static string Name(RecoupleData r)
		{
			return "Recoupling #" + r.Serial.ToString(CultureInfo.InvariantCulture);
		}
	}

	/// <summary>Which game couples the two trains of a recoupling, the train moved into it (-1 for none), and which
	/// train keeps its id.</summary>
	public sealed class RecoupleHandOff
	{
		public int CouplingHost = -1;
		public int MovedTrain = -1;
		public int Survivor = -1;
		public int Absorbed = -1;
	}
}
