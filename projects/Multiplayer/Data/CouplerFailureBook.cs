using System;
using System.Collections.Generic;
using System.Linq;

namespace Multiplayer.Data
{
	/// <summary>The session's couplings: each joint's failure roll, the orders its failures raise,
	/// and the separations they cause.</summary>
	public sealed class CouplerFailureBook
	{
		// --- Session -----------------------------------------------------------------------

		private readonly List<string> overrides;
		private int overrideIndex;
		private int lastJoint;
		private int lastFailure;
		public readonly long SessionUnixMs;
		public readonly int SessionSeed;
		private readonly object gate = new object();
		private readonly List<Joint> joints = new List<Joint>();
		private readonly List<CouplerSeparationData> separations = new List<CouplerSeparationData>();

		private readonly Dictionary<int, Order> failures = new Dictionary<int, Order>();
		private CouplerSettingsData settings = new CouplerSettingsData();

		public CouplerFailureBook(long sessionUnixMs, int sessionSeed, string testOverride = null)
		{
			SessionUnixMs = sessionUnixMs;
			SessionSeed = sessionSeed;
			overrides = CouplerRules.ParseOverride(testOverride);
		}

		/// <summary>True when dev overrides replace the random rolls (the tests' scripted couplings).</summary>
		public bool Overridden
		{
			get
			{
				return overrides.Count > 0;
			}
		}

		public CouplerSettingsData Settings
		{
			get
			{
				lock (gate) return settings.Copy();
			}
		}

		/// <summary>Validate and apply new settings; a refusal string when they're no good.</summary>
		public string SetSettings(CouplerSettingsData s)
		{
			var bad = CouplerRules.SettingsRefusal(s);
			if (bad != null) return bad;
			lock (gate) settings = s.Copy();
			return null;
		}

		// --- Joints ------------------------------------------------------------------

		/// <summary>Make and record a coupled joint; null when the coupling is refused.</summary>
		public CouplerJointData Coupled(int trainId, int[] coupledMap, int takenCars,
			bool takenAhead, CouplingEventKind kind, string by, bool valvesOpen, int recoupleSerial,
			Func<int, string> carName, int consistSequence, long nowUnixMs, out CouplerRoll roll)
		{
			roll = default(CouplerRoll);
			if (trainId < 0)
				return null; // no consist of our own to record the joint on

			// A slice couples exactly two cars — the last of the taken section and the first of the train.
			if (coupledMap == null || takenCars <= 0 || takenCars >= coupledMap.Length)
				return null;
			var last = takenAhead ? takenCars - 1 : coupledMap.Length - takenCars - 1;
			var front = ConsistCars.IndexOf(coupledMap[last]);
			var rear = ConsistCars.IndexOf(coupledMap[last + 1]);
			lock (gate)
			{
				int serial = ++lastJoint;
				roll = NextRoll(serial);
				var joint = new Joint
				{
					Roll = roll,
					Sequence = consistSequence,
					Data = new CouplerJointData
					{
						Serial = serial,
						TrainId = trainId,
						FrontKey = front,
						RearKey = rear,
						FrontCar = NameOf(carName, front),
						RearCar = NameOf(carName, rear),
						Event = kind,
						CoupledBy = by ?? string.Empty,
						CoupledUnixMs = nowUnixMs,
						RecoupleSerial = recoupleSerial,
						ValvesOpen = valvesOpen,
						State = CouplerJointState.Unverified,
						Watched = true
					}
				};
				joints.Add(joint);
				while (joints.Count > CouplerRules.MaximumJoints) joints.RemoveAt(0);
				return joint.Data.Copy();
			}
		}

		private CouplerRoll NextRoll(int serial)
		{
			if (overrides.Count > 0)
			{
				var forced = overrides[Math.Min(overrideIndex, overrides.Count - 1)];
				overrideIndex++;
				CouplerRoll scripted;
				if (CouplerRules.Forced(forced, out scripted))
					return scripted;
			}
			return CouplerRules.Roll(settings, CouplerRules.SeedOf(SessionSeed, serial));
		}

		private static string NameOf(Func<int, string> carName, int key)
		{
			var name = carName != null ? carName(key) : null;
			return !string.IsNullOrEmpty(name) ? name : ConsistCars.DescribeKey(key);
		}

		// --- Lifecycle taps ------------------------------------------------------------------

		/// <summary>A consist absorbed another: its joints move over to the survivor, with their car
		/// keys remapped.</summary>
		public bool TakenInto(int absorbedId, int survivorId, IDictionary<int, int> movedKeys, int consistSequence)
		{
			lock (gate)
			{
				var moved = false;
				foreach (var j in joints.Where(j => j.Data.TrainId == absorbedId))
				{
					j.Data.TrainId = survivorId;
					j.Data.FrontKey = ConsistCars.Moved(movedKeys, j.Data.FrontKey);
					j.Data.RearKey = ConsistCars.Moved(movedKeys, j.Data.RearKey);
					j.Sequence = consistSequence;
					moved = true;
				}
				return moved;
			}
		}

		/// <summary>A split separated cars: each joint on one side stays, each on the other side moves
		/// to the detached consist, and joints that end up spanning the cut vanish. Return the
		/// vanished joints.</summary>
		public List<CouplerJointData> Uncoupled(int trainId, int[] remainingMap, int detachedId,
			int[] detachedMap, int consistSequence)
		{
			var vanished = new List<CouplerJointData>();
			lock (gate)
			{
				foreach (var j in joints.Where(j => j.Data.TrainId == trainId).ToList())
				{
					j.Sequence = Math.Max(j.Sequence, consistSequence);
					if (Adjacent(remainingMap, j.Data))
						continue;
					if (detachedId >= 0 && Adjacent(detachedMap, j.Data))
					{
						j.Data.TrainId = detachedId;
						continue;
					}
					joints.Remove(j);
					vanished.Add(j.Data.Copy());
				}
			}
			return vanished;
		}

		// --- Observation (now-engine snapshots) --------------------------------------------

		/// <summary>The live consist's joints, reconciled with its now-engine shape: snapshots not
		/// older than the last consist change that don't show a joint drop it. Return what
		/// vanished.</summary>
		public List<CouplerJointData> Observe(int trainId, int[] map, int consistSequence)
		{
			var vanished = new List<CouplerJointData>();
			if (map == null || map.Length == 0) // a glimpse with no read can't grade the joint
				return vanished;
			lock (gate)
			{
				foreach (var j in joints.Where(j => j.Data.TrainId == trainId && j.OrderSerial == 0
					&& consistSequence >= j.Sequence).ToList())
				{
					if (Adjacent(map, j.Data))
						continue;
					joints.Remove(j);
					vanished.Add(j.Data.Copy());
				}
			}
			return vanished;
		}

		/// <summary>A consist dissolved: its joints go with it.</summary>
		public bool Forget(int trainId)
		{
			lock (gate)
				return joints.RemoveAll(j => j.Data.TrainId == trainId) > 0;
		}

		/// <summary>Two sections swapped members: re-host each joint on whichever consist now spans
		/// its cars (neither → it stays where it was). Return whether anything moved.</summary>
		public bool Exchanged(int trainId, int[] trainMap, int sectionId, int[] sectionMap, int consistSequence)
		{
			lock (gate)
			{
				var moved = false;
				foreach (var j in joints.Where(j => j.Data.TrainId == trainId || j.Data.TrainId == sectionId).ToList())
				{
					var host = Adjacent(trainMap, j.Data) ? trainId
						: Adjacent(sectionMap, j.Data) ? sectionId : j.Data.TrainId;
					if (host != j.Data.TrainId)
						moved = true;
					j.Data.TrainId = host;
					j.Sequence = Math.Max(j.Sequence, consistSequence);
				}
				return moved;
			}
		}

		/// <summary>True when a map holds the cars a joint joins, adjacent *in that order*; false if
		/// one isn't aboard.</summary>
		public static bool Adjacent(int[] map, CouplerJointData joint)
		{
			return joint != null && ConsistControlRules.JointIndex(map, joint.FrontKey, joint.RearKey) >= 0;
		}

		public List<CouplerJointData> JointsOf(int trainId)
		{
			lock (gate)
				return joints.Where(j => j.Data.TrainId == trainId).OrderBy(j => j.Data.Serial)
					.Select(j => j.Data.Copy()).ToList();
		}

		public CouplerJointData Get(int serial)
		{
			lock (gate)
				return joints.FirstOrDefault(j => j.Data.Serial == serial)?.Data.Copy();
		}

		/// <summary>True while the consist carries joints still being watched.</summary>
		public bool Watched(int trainId)
		{
			lock (gate)
				return joints.Any(j => j.Data.TrainId == trainId && j.Data.Watched);
		}

		// --- Ongoing ordering --------------------------------------------------------------

		/// <summary>A now-engine sample for one consist: accumulate the hazard and fire what's due.
		/// `changed` reports that watching ended.</summary>
		public List<Order> Sample(int trainId, CouplerSample sample, long nowUnixMs, out bool changed)
		{
			changed = false;
			var orders = new List<Order>();
			lock (gate)
			{
				foreach (var j in joints.Where(j => j.Data.TrainId == trainId && j.OrderSerial == 0))
				{
					if (j.Data.State == CouplerJointState.Unverified)
					{
						j.Hazard += CouplerRules.HazardStep(settings, sample);
						if (j.Hazard >= j.Roll.HazardThreshold)
						{
							orders.Add(OrderUnderGate(j, CouplerFailureType.SkippedTestExcessivePower, nowUnixMs));
							continue;
						}
					}
					if (j.Roll.Outcome == CouplerOutcome.DelayedFailure && !j.PastWindow
						&& CouplerRules.DelayedTriggered(j.Roll.TriggerMph, sample))
					{
						orders.Add(OrderUnderGate(j, CouplerRules.DelayedType(j.Data.State), nowUnixMs));
						continue;
					}
					// The 5 mph window has closed: the delayed failure case is over, and a verified
					// joint stops being watched.
					if (!j.PastWindow && !double.IsNaN(sample.Speed) && Math.Abs(sample.Speed) > CouplerRules.WindowSpeed)
					{
						j.PastWindow = true;
						if (j.Data.State == CouplerJointState.Verified && j.Data.Watched)
						{
							j.Data.Watched = false;
							changed = true;
						}
					}
				}
			}
			return orders;
		}

		/// <summary>A tug-test phase report: begin pulling, a tug-test failure order, or a pass,
		/// which verifies the joint.</summary>
		public List<Order> TugTest(int trainId, int jointSerial, TugTestPhase phase, TugTestSource source,
			string by, long nowUnixMs, out bool changed)
		{
			changed = false;
			var orders = new List<Order>();
			lock (gate)
			{
				foreach (var j in joints.Where(j => j.Data.TrainId == trainId && j.OrderSerial == 0
					&& (jointSerial == 0 ? j.Data.State == CouplerJointState.Unverified
						: j.Data.Serial == jointSerial)))
				{
					switch (phase)
					{
						case TugTestPhase.Pulling:
							j.Pulling = true;
							if (j.Roll.Outcome == CouplerOutcome.FailsTugTest)
								orders.Add(OrderUnderGate(j, CouplerFailureType.DuringTugTest, nowUnixMs));
							break;
						case TugTestPhase.Passed:
							j.Pulling = false;
							if (j.Roll.Outcome == CouplerOutcome.FailsTugTest)
								orders.Add(OrderUnderGate(j, CouplerFailureType.DuringTugTest, nowUnixMs));
							else if (j.Data.State != CouplerJointState.Verified)
							{
								j.Data.State = CouplerJointState.Verified;
								j.Data.VerifiedBy = by ?? string.Empty;
								j.Data.VerifiedSource = source;
								j.Data.VerifiedUnixMs = nowUnixMs;
								j.Hazard = 0;
								if (j.PastWindow)
									j.Data.Watched = false; // past the window: nothing left to watch
								changed = true;
							}
							break;
						case TugTestPhase.Failed:
							j.Pulling = false;
							break;
					}
				}
			}
			return orders;
		}

		private Order OrderUnderGate(Joint joint, CouplerFailureType type, long nowUnixMs)
		{
			joint.OrderSerial = ++lastFailure;
			joint.OrderType = type;
			joint.OrderUnixMs = nowUnixMs;
			var order = new Order { Serial = joint.OrderSerial, Joint = joint.Data.Copy(), Type = type,
				Roll = joint.Roll, Hazard = joint.Hazard };
			failures[order.Serial] = order;
			return order;
		}

		/// <summary>Orders not yet acknowledged within the redelivery window (3 s).</summary>
		public List<Order> Overdue(long nowUnixMs)
		{
			var overdue = new List<Order>();
			lock (gate)
			{
				foreach (var j in joints.Where(j => j.OrderSerial > 0 && nowUnixMs - j.OrderUnixMs > 3000))
				{
					j.OrderUnixMs = nowUnixMs;
					Order order;
					if (failures.TryGetValue(j.OrderSerial, out order))
					{
						order.Joint = j.Data.Copy();
						overdue.Add(order);
					}
				}
			}
			return overdue;
		}

		/// <summary>The standing order for a failure serial, while its joint still exists.</summary>
		public Order OrderFor(int trainId, int failureSerial)
		{
			if (failureSerial <= 0) return null;
			lock (gate)
			{
				var j = joints.FirstOrDefault(x => x.OrderSerial == failureSerial);
				if (j == null || j.Data.TrainId != trainId) return null;
				Order o;
				if (!failures.TryGetValue(failureSerial, out o)) return null;
				o.Joint = j.Data.Copy();
				return o;
			}
		}

		/// <summary>An order's delivery failed (the joint already vanished): stop asking for it.</summary>
		public void Withdraw(int failureSerial)
		{
			lock (gate)
			{
				var j = joints.FirstOrDefault(x => x.OrderSerial == failureSerial);
				if (j != null)
					j.OrderSerial = 0;
				failures.Remove(failureSerial);
			}
		}
		// --- Separations -------------------------------------------------------------------

		/// <summary>Record the split a failure caused, removing its joint from the book.</summary>
		public CouplerSeparationData Separated(int failureSerial, int trainId, int separatedId,
			bool pressureLoss, long nowUnixMs)
		{
			lock (gate)
			{
				Order order;
				failures.TryGetValue(failureSerial, out order);
				var joint = joints.FirstOrDefault(j => j.OrderSerial == failureSerial);
				if (joint != null) joints.Remove(joint);
				var joined = joint?.Data ?? order?.Joint;
				var data = new CouplerSeparationData { Serial = failureSerial,
					JointSerial = joined != null ? joined.Serial : 0, TrainId = trainId, SeparatedId = separatedId,
					FrontKey = joined != null ? joined.FrontKey : -1, RearKey = joined != null ? joined.RearKey : -1,
					FrontCar = joined?.FrontCar ?? string.Empty,
					RearCar = joined?.RearCar ?? string.Empty, UnixMs = nowUnixMs,
					PressureLoss = pressureLoss };
				separations.Add(data);
				while (separations.Count > 32) separations.RemoveAt(0);
				return data.Copy();
			}
		}

		/// <summary>The newest unresolved separation of two consists, either way round.</summary>
		public CouplerSeparationData SeparationOf(int a, int b)
		{
			lock (gate)
				return separations.LastOrDefault(s => s.ResolvedUnixMs == 0
					&& ((s.TrainId == a && s.SeparatedId == b) || (s.TrainId == b && s.SeparatedId == a)))?.Copy();
		}

		public bool Resolve(int a, int b, string how, long nowUnixMs)
		{
			lock (gate)
			{
				var s = separations.LastOrDefault(x => x.ResolvedUnixMs == 0
					&& ((x.TrainId == a && x.SeparatedId == b) || (x.TrainId == b && x.SeparatedId == a)));
				if (s == null)
					return false;
				s.ResolvedUnixMs = nowUnixMs;
				s.Resolution = how ?? string.Empty;
				return true;
			}
		}

		/// <summary>The failure type of a serial the book knows, else *None*.</summary>
		public CouplerFailureType TypeOf(int failureSerial)
		{
			lock (gate)
			{
				Order order;
				return failures.TryGetValue(failureSerial, out order) ? order.Type : CouplerFailureType.None;
			}
		}
		// --- Wire --------------------------------------------------------------------------

		public CouplerBookData ToWire()
		{
			lock (gate)
			{
				return new CouplerBookData
				{
					SessionUnixMs = SessionUnixMs,
					Settings = settings.Copy(),
					Joints = joints.Select(j => j.Data.Copy()).ToList(),
					Separations = separations.Select(s => s.Copy()).ToList()
				};
			}
		}

		private sealed class Joint
		{
			internal CouplerJointData Data;
			internal CouplerRoll Roll;
			internal double Hazard;
			internal bool PastWindow;
			internal int OrderSerial;
			internal CouplerFailureType OrderType;
			internal long OrderUnixMs;
			internal bool Pulling;
			internal int Sequence;
		}

		/// <summary>A standing order for a system failure: the joint, its type, its test scores.</summary>
		public sealed class Order
		{
			public int Serial;
			public CouplerJointData Joint;
			public CouplerFailureType Type;
			public CouplerRoll Roll;
			public double Hazard;
		}
	}
}
