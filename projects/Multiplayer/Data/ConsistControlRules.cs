using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Multiplayer.Data
{
	/// <summary>The decisions and words behind Connect and splitting the consist: whether the two standing cut ends may couple or split, and the words every refusal is spoken in. Nothing here touches the train or the network, so every rule and its wording can be tested on its own.</summary>
	public static class ConsistControlRules
	{
		/// <summary>The most either train may be moving for Connect, in m/s: half a km/h.</summary>
		public const double StandingSpeed = 0.5 / 3.6;
		/// <summary>How near another train must stand, in m, for its facing valve to be worked from your train.</summary>
		public const double FacingValveReach = 25.0;
		/// <summary>The longest coupler a playable car uses, in m.</summary>
		public const double CouplerReach = 1.0;
		public const int MaximumNumbers = 1024;
		public const string NotYourValve = "You may only work your own train's valves, or the facing valve of cars your train may couple to.";
		public const string NotInSession = "Connect is for multiplayer sessions: in single player, cars couple when they meet.";
		public const string NothingToConnect = "No train or cars stand at either end of the train to connect to.";
		public const string DispatcherOnly = "Coupling is dispatcher-only: ask the dispatcher to connect.";
		public const string NotAuthorized = "Coupling is for authorized players: this train is not authorized to uncouple. Ask the dispatcher to connect.";
		public const string SplitIsPlayers = "Authorize Split is for a player's own cut: an AI, TFO or AI-TFO train or a detached consist is uncoupled with Uncouple Consist or Uncouple Train.";
		public const string ConnectNotHeld = "Connect couples a player's train to a detached consist: name the player's train or the consist, not an AI or TFO train.";
		public const string NoTrain = "That train is not on the railway.";
		public const double BogieReach = 2.0;

		/// <summary>The widest separation two standing couplings may have, in m, given the longer of their reaches.</summary>
		public static double AllowedGap(double couplerMaximumDistance)
		{
			// A NaN or infinite reach counts as zero, and a negative one is clamped to zero. A
			// reach of 1.0 allows 2.0 m, and a reach of 0 allows 1.0 m.
			double reach = double.IsNaN(couplerMaximumDistance) || double.IsInfinity(couplerMaximumDistance) ? 0.0 : couplerMaximumDistance;
			return Math.Max(0.0, reach) + 1.0;
		}

		/// <summary>"Front valve" or "Rear valve".</summary>
		public static string ValveName(ConsistEnd end)
		{
			// Any value other than Rear reads as the front.
			return end == ConsistEnd.Rear ? "Rear valve" : "Front valve";
		}

		/// <summary>"FVC" or "RVC".</summary>
		public static string ValveCode(ConsistEnd end)
		{
			return end == ConsistEnd.Rear ? "RVC" : "FVC";
		}

		/// <summary>"open" or "closed".</summary>
		public static string StateWord(EndValveState state)
		{
			return state == EndValveState.Open ? "open" : "closed";
		}

		public static string PermissionName(CouplingPermission permission)
		{
			switch (permission)
			{
			case CouplingPermission.AuthorizedPlayers: return "Authorized Players";
			case CouplingPermission.Open: return "Open";
			// Any value that is not named above, including an undefined one, reads as the
			// strictest policy.
			default: return "Dispatcher Only";
			}
		}

		public static string PermissionMeaning(CouplingPermission permission)
		{
			switch (permission)
			{
			case CouplingPermission.AuthorizedPlayers: return "A player may couple these sections while their train is authorized to uncouple.";
			case CouplingPermission.Open: return "Any player whose train meets these cars may couple them.";
			default: return "Unauthorized coupling blocked. Only the dispatcher can couple these sections.";
			}
		}

		/// <summary>The stricter of two policies.</summary>
		public static CouplingPermission Stricter(CouplingPermission a, CouplingPermission b)
		{
			// A lower underlying value counts as stricter, and on a tie the first argument is
			// returned. The enum order therefore has to run from strictest to loosest.
			return (byte)a <= (byte)b ? a : b;
		}

		/// <summary>The reason one valve cannot be worked while a dispatcher holds it open or closed.</summary>
		public static string HeldByDispatcher(ConsistEnd end, EndValveData valve)
		{
			// With no valve data, or any hold other than ForceOpen, the valve reads as held
			// closed.
			string held = valve != null && valve.Override == EndValveOverride.ForceOpen ? "open" : "closed";
			string who = string.IsNullOrEmpty(valve != null ? valve.OverrideBy : null) ? "a dispatcher" : "dispatcher " + valve.OverrideBy;
			return ValveName(end) + " is held " + held + " by " + who + ".";
		}

		/// <summary>The reason a player cannot work another train's facing valve from here, when that train is out of reach.</summary>
		public static string FacingTooFar(string otherName, double metres)
		{
			return otherName + " is " + Metres(metres) + " m from your train: its facing valve is worked from within " + FacingValveReach.ToString("0", CultureInfo.InvariantCulture) + " m.";
		}

		/// <summary>The reason a player cannot work a valve that does not face the train.</summary>
		public static string NotFacing(string otherName, ConsistEnd end)
		{
			return "The " + ValveName(end).ToLowerInvariant() + " of " + otherName + " does not face your train.";
		}

		/// <summary>The reason a train is not standing, when it is not: it may be moving, or its speed has not been reported.</summary>
		public static string OwnMoving(string ownName, double speed)
		{
			// This text must match the caller's wording exactly to pick the "stop the train"
			// phrasing.
			return ownName == "your train"
				? "Stop the train to connect: it is moving at " + Kph(speed) + " km/h."
				: Capital(ownName) + " is moving at " + Kph(speed) + " km/h: both must stand to connect.";
		}

		/// <summary>The reason the other train is not standing, when it is not.</summary>
		public static string OtherMoving(string otherName, double speed)
		{
			return otherName + " is still moving (" + Kph(speed) + " km/h): both must stand to connect.";
		}

		/// <summary>The reason the couplings are not standing together, when they are not.</summary>
		public static string CouplersApart(double gap)
		{
			return "Couplers not together: " + Metres(gap) + " m apart.";
		}

		/// <summary>The reason a valve on the train is closed, naming whose car it is on.</summary>
		public static string ValveClosed(ConsistEnd end, string whose, string car)
		{
			return ValveName(end) + " closed on " + whose + (string.IsNullOrEmpty(car) ? string.Empty : " (car " + car + ")") + ".";
		}

		/// <summary>The reason the declared coupling policy reserves this pair for a dispatcher, or refuses an unauthorized player; null when no policy stands in the way.</summary>
		public static string PermissionRefusal(CouplingPermission permission, bool playerAuthorized)
		{
			switch (permission)
			{
			case CouplingPermission.AuthorizedPlayers: return playerAuthorized ? null : NotAuthorized;
			case CouplingPermission.Open: return null;
			// Dispatcher-only and any unlisted value refuse a player, however authorized.
			default: return DispatcherOnly;
			}
		}

		/// <summary>The reason Connect cannot act, or null.</summary>
		public static string ConnectRefusal(ConnectFacts facts)
		{
			// Without facts, there is nothing to connect.
			if (facts == null) return NothingToConnect;
			if (!facts.InSession) return NotInSession;
			// A NaN speed, meaning none has been reported, counts as moving. Your own train is
			// checked before anything is found, so a moving train is told to stop even when
			// nothing stands near.
			if (double.IsNaN(facts.OwnSpeed) || Math.Abs(facts.OwnSpeed) >= StandingSpeed) return OwnMoving(facts.OwnName, facts.OwnSpeed);
			// The other train's speed matters only once one is found. A NaN speed refuses here
			// too.
			if (facts.Found && (double.IsNaN(facts.OtherSpeed) || Math.Abs(facts.OtherSpeed) >= StandingSpeed)) return OtherMoving(facts.OtherName, facts.OtherSpeed);
			if (!facts.Found) return NothingToConnect;
			// A NaN gap counts as apart. The gap may be at most AllowedGap and still pass.
			if (double.IsNaN(facts.Gap) || facts.Gap > facts.AllowedGap) return CouplersApart(Math.Max(0.0, facts.Gap));
			if (!string.IsNullOrEmpty(facts.MayCoupleRefusal)) return facts.MayCoupleRefusal;
			// A dispatcher's Connect stands above every declared policy.
			if (!facts.ByDispatcher)
			{
				string reserved = PermissionRefusal(facts.Permission, facts.PlayerAuthorized);
				if (reserved != null) return reserved;
			}
			// A refusal from the coupling itself comes before any valve rule.
			if (!string.IsNullOrEmpty(facts.Coupling?.Refusal)) return facts.Coupling.Refusal;
			// This is worked out even when there is no coupling, but it is only used when a
			// coupling exists.
			string permitted = CouplerAdapterRules.ValveRefusal(
				facts.Coupling,
				new CouplingSide { Name = facts.OwnName, End = facts.OwnEnd, Valve = facts.OwnValve, Car = facts.OwnCar },
				new CouplingSide { Name = facts.OtherName, End = facts.OtherEnd, Valve = facts.OtherValve, Car = facts.OtherCar });
			// With no coupling to judge by, both meeting valves must simply be open.
			if (facts.Coupling == null)
			{
				if (facts.OwnValve != EndValveState.Open) return ValveClosed(facts.OwnEnd, facts.OwnName, facts.OwnCar);
				if (facts.OtherValve != EndValveState.Open) return ValveClosed(facts.OtherEnd, facts.OtherName, facts.OtherCar);
			}
			else if (permitted != null) return permitted;
			// The engine's refusal is checked last, once every policy and valve rule has passed.
			if (!string.IsNullOrEmpty(facts.EngineRefusal)) return facts.EngineRefusal;
			return null;
		}

		/// <summary>The words Connect puts together, from the facts of who coupled.</summary>
		public static string Connected(string otherName, string dispatcher)
		{
			// A named dispatcher switches the message to the dispatcher's wording.
			return string.IsNullOrEmpty(dispatcher) ? "Connected to " + otherName + "." : "Dispatcher " + dispatcher + " connected your train to " + otherName + ".";
		}

		/// <summary>The words a driver hears when her train first touches another's.</summary>
		public static string Contact(string otherName)
		{
			return "Contact with " + otherName + ": open the meeting valves and use Connect to couple.";
		}

		/// <summary>The dispatcher's message to the player whose train she authorized to uncouple.</summary>
		public static string SplitAuthorized(string by)
		{
			return "Split authorized by " + (string.IsNullOrEmpty(by) ? "a dispatcher" : by);
		}

		/// <summary>The words a player is sent when a dispatcher uncouples her train.</summary>
		public static string RemoteUncoupled(string by)
		{
			return "Uncoupled by dispatcher " + (string.IsNullOrEmpty(by) ? "(unnamed)" : by);
		}

		/// <summary>The same occasion, naming the two cars the train was uncoupled between.</summary>
		public static string RemoteUncoupleMessage(string by, string frontCar, string rearCar)
		{
			return "Dispatcher " + (string.IsNullOrEmpty(by) ? "(unnamed)" : by) + " uncoupled your train between cars " + frontCar + " and " + rearCar;
		}

		/// <summary>The words a dispatcher is given when she asks to uncouple a train that is moving.</summary>
		public static string RemoteMoving(string trainName, double speed)
		{
			return trainName + " is moving (" + Kph(speed) + " km/h): a dispatcher's uncoupling waits until it stands.";
		}

		/// <summary>The refusal for a cut chosen before the train's cars changed.</summary>
		public static string Stale(int asked, int now)
		{
			return "The train's cars have changed since the cut was chosen (change " + asked.ToString(CultureInfo.InvariantCulture) + " then, " + now.ToString(CultureInfo.InvariantCulture) + " now): choose the cut again.";
		}

		/// <summary>The refusal for a cut where the two numbered cars are not coupled at all.</summary>
		public static string NoSuchJoint(string frontCar, string rearCar)
		{
			return "Car " + frontCar + " and car " + rearCar + " are not coupled to each other in the train as it stands.";
		}

		/// <summary>The refusal for a cut that would leave a car's truck behind: the cars number names the car, frontCar and rearCar its joint, 1-based.</summary>
		public static string TruckLeftBehind(string car, string frontCar, string rearCar)
		{
			return "Cut refused: it would leave car " + car + "'s truck behind; cut between cars " + frontCar + " and " + rearCar;
		}

		/// <summary>The refusal for a cut while a car's truck stands away from the car it is fitted to.</summary>
		public static string BogieAway(string car, double metres)
		{
			return "Cut refused: car " + car + "'s truck is " + Metres(metres) + " m from the car it is fitted to; nothing is cut until it is back with it.";
		}

		/// <summary>The words given when an uncoupling fails its truck integrity check: both parts are held on their emergency brake.</summary>
		public static string IntegrityFailed(string trainName, string what)
		{
			return "Truck integrity: the uncoupling of " + trainName + " left " + what + ". Both parts are held on their emergency brake.";
		}

		/// <summary>The head of the first car of partB whose head partA also carries, or -1 when none does.</summary>
		public static int SplitCar(int[] partA, int[] partB, int[] heads)
		{
			if (partA == null || partB == null) return -1;
			// This collects every group head that partA touches. A head shared with partB means
			// one group is split across the cut.
			HashSet<int> seen = new HashSet<int>(partA.Select(p => CarGrouping.HeadOf(heads, ConsistCars.IndexOf(p))));
			foreach (int car in partB)
			{
				int head = CarGrouping.HeadOf(heads, ConsistCars.IndexOf(car));
				if (seen.Contains(head)) return head;
			}
			return -1;
		}

		/// <summary>The joint a cut change reports severed, as native car indexes front-to-rear, or false when the change carries no cut of its own.</summary>
		public static bool CutJoint(ConsistChangeData change, out int frontCar, out int rearCar)
		{
			frontCar = rearCar = -1;
			int[] remaining = change != null ? change.Remaining?.CarMap : null;
			int[] other = change != null ? change.Other?.CarMap : null;
			// When either part is missing or empty, the change carries no cut.
			if (remaining == null || other == null || remaining.Length == 0 || other.Length == 0) return false;
			// OtherAhead decides which part leads. The joint runs between the last car of the
			// leading part and the first car of the trailing one. For example, with ahead {…, 7}
			// and behind {8, …}, the joint is 7|8.
			int[] ahead = change.OtherAhead ? other : remaining;
			int[] behind = change.OtherAhead ? remaining : other;
			frontCar = ConsistCars.IndexOf(ahead[ahead.Length - 1]);
			rearCar = ConsistCars.IndexOf(behind[0]);
			return true;
		}

		/// <summary>True when the joint between two native cars, in either direction of travel, is the joint numbered by frontCar and rearCar.</summary>
		public static bool SameJoint(int a, int b, int frontCar, int rearCar)
		{
			// Negative indexes never match, so a failed lookup of -1 cannot pair with a -1 front
			// or rear car.
			return a >= 0 && b >= 0 && ((a == frontCar && b == rearCar) || (a == rearCar && b == frontCar));
		}

		/// <summary>The slot of a car map's seam between the numbered cars, in either direction of travel, or -1 when the train carries no such seam.</summary>
		public static int JointIndex(int[] carMap, int frontCar, int rearCar)
		{
			if (carMap == null) return -1;
			// Seam i lies between slots i and i+1. A map of zero or one car has no seam and
			// returns -1.
			for (int i = 0; i + 1 < carMap.Length; i++) if (SameJoint(ConsistCars.IndexOf(carMap[i]), ConsistCars.IndexOf(carMap[i + 1]), frontCar, rearCar)) return i;
			return -1;
		}

		/// <summary>The native car standing on the driver's end of a train, and whether the driver is looking at that car's own rear end - however the train currently counts it, officially reversed or not.</summary>
		public static void EndOf(int[] carMap, ConsistEnd end, out int carIndex, out bool carRearEnd)
		{
			if (carMap == null || carMap.Length == 0)
			{
				carIndex = -1;
				// With no cars, the end still reports the matching end side, so callers see a
				// consistent side with car -1.
				carRearEnd = end == ConsistEnd.Rear;
				return;
			}
			int slot = end == ConsistEnd.Rear ? carMap[carMap.Length - 1] : carMap[0];
			carIndex = ConsistCars.IndexOf(slot);
			// An unreversed car at the rear of the train shows its own rear end. A reversed one
			// shows its front. At the front of the train this is the other way round.
			carRearEnd = end == ConsistEnd.Rear ? !ConsistCars.IsReversed(slot) : ConsistCars.IsReversed(slot);
		}

		/// <summary>The body a train's reported extent stands over, front to rear in metres by the track, or NaN bounds when nothing has been reported.</summary>
		public static void BodyOf(TrainData report, out double front, out double rear)
		{
			front = rear = double.NaN;
			if (report == null || double.IsNaN(report.Position)) return;
			// A zero or negative length reports the body as a single point at Position.
			if (report.ConsistLength > 0.0)
			{
				// A negative overhang is clamped to zero. For example, position 100, overhang 2
				// and length 50 give a front of 102 and a rear of 52.
				front = report.Position + Math.Max(0.0, report.FrontOverhang);
				rear = front - report.ConsistLength;
			}
			else
			{
				front = rear = report.Position;
			}
		}

		/// <summary>The gap between two trains' bodies, in metres: zero while they overlap, NaN while either has reported no extent at all.</summary>
		public static double GapBetween(TrainData a, TrainData b)
		{
			double af, ar, bf, br;
			BodyOf(a, out af, out ar);
			BodyOf(b, out bf, out br);
			if (double.IsNaN(af) || double.IsNaN(bf)) return double.NaN;
			// For example, bodies 102..52 and 40..10 give max(10−102, 52−40) = 12 m. While the
			// bodies overlap, both differences are negative and the result is 0.
			return Math.Max(0.0, Math.Max(br - af, ar - bf));
		}

		/// <summary>The end of a train that faces another, judged from their reported bodies; the front when either has reported none.</summary>
		public static ConsistEnd FacingEnd(TrainData train, TrainData other)
		{
			double tf, tr, of_, or;
			BodyOf(train, out tf, out tr);
			BodyOf(other, out of_, out or);
			if (double.IsNaN(tf) || double.IsNaN(of_)) return ConsistEnd.Front;
			// This is true when the other body's midpoint lies further along the track than this
			// train's midpoint.
			bool trainAhead = 0.5 * (of_ + or) > 0.5 * (tf + tr);
			// This asks whether Position lies nearer the computed front than the rear, which holds
			// while the overhang is at most half the length.
			bool nearFront = Math.Abs(train.Position - tf) <= Math.Abs(train.Position - tr);
			// The front faces the other train exactly when both tests agree. Otherwise the rear
			// faces it.
			return trainAhead != nearFront ? ConsistEnd.Rear : ConsistEnd.Front;
		}

		/// <summary>The words that describe one end valve: which it is, where it stands, its state and any dispatcher's hold.</summary>
		public static string DescribeValve(ConsistEnd end, EndValveData valve)
		{
			if (valve == null) return ValveName(end).ToLowerInvariant() + " (" + ValveCode(end) + ")";
			// CarIndex is zero-based but shown one-based, so index 0 reads "car 1". A negative
			// index leaves the place out.
			string place = valve.CarIndex >= 0 ? " at car " + (valve.CarIndex + 1).ToString(CultureInfo.InvariantCulture) + "'s " + (valve.CarRearEnd ? "rear" : "front") + " end" : string.Empty;
			string held = valve.Override == EndValveOverride.None ? string.Empty : ", held " + (valve.Override == EndValveOverride.ForceOpen ? "open" : "closed") + " by " + (string.IsNullOrEmpty(valve.OverrideBy) ? "a dispatcher" : valve.OverrideBy);
			return ValveName(end).ToLowerInvariant() + " (" + ValveCode(end) + ")" + place + ", " + StateWord(valve.Effective) + held;
		}

		private static string Kph(double speed)
		{
			// A NaN speed prints as 0.0, and the sign is dropped. For example, 0.5 m/s prints as
			// "1.8".
			return (Math.Abs(double.IsNaN(speed) ? 0.0 : speed) * 3.6).ToString("0.0", CultureInfo.InvariantCulture);
		}

		private static string Metres(double metres)
		{
			// Invariant culture keeps the decimal point the same for every player.
			return metres.ToString("0.0", CultureInfo.InvariantCulture);
		}

		private static string Capital(string text)
		{
			// A null or empty text is returned unchanged.
			return string.IsNullOrEmpty(text) ? text : char.ToUpperInvariant(text[0]) + text.Substring(1);
		}
	}
}
