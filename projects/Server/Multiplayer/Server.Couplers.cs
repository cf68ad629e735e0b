using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Multiplayer;
using Multiplayer.Data;
using Server.Logging;
using Timer = System.Timers.Timer;

namespace Server.Multiplayer
{
	/// <summary>A multiplayer server instance</summary>
	internal partial class Server
	{
		// ===============================================================================
		//  CONSIST LIFE
		// ===============================================================================

		/// <summary>
		/// Puts a consist under the control an operation names for after it:
		///   • "Continue" hands the consist back to its own AI (and ends any hold);
		///   • "TFO"/"AI-TFO" give the consist the operation's route, as a TFO or as an AI-TFO, and tell every client; or
		///   • anything else holds the train where it stands.
		/// <para>Returns the refusal reason, or <see langword="null"/> on success (<paramref name="done"/> then says what happened).</para>
		/// </summary>
		private string OperationControlOn(ConsistOperationData op, out string done)
		{
			var trainId = op.TrainId;
			var who = PlainName(trainId);
			var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
			var orders = AiOrders.Get(trainId);
			switch (op.PostControl)
			{
				case RecouplePostControl.Continue:
					// Hand the consist back to AI: if it is held by a hold order, release it (and say so).
					if (orders != null && orders.Hold != AiHoldKind.None)
					{
						var cleared = AiOrders.Apply(new AiCommandData { TrainId = trainId, Kind = AiCommandKind.ResumeTimetable, DispatcherName = ActorOf(op) }, AiTrainKindOf(trainId), now, out _);
						if (cleared != null) AnnounceAiOrders(cleared);
					}
					done = who + " goes on under its own orders (AI, continue)";
					return null;

				case RecouplePostControl.Tfo:
				case RecouplePostControl.AiTfo:
					var asAi = op.PostControl == RecouplePostControl.AiTfo;
					var command = RouteFor(op.PostRoute, trainId, asAi ? TakeoverMode.AiTfo : TakeoverMode.Tfo);
					if (command?.Journey == null)
					{
						done = string.Empty;
						return (asAi ? "AI-TFO" : "TFO") + " control needs a route.";
					}
					command.DispatcherName = ActorOf(op);

					// Carry forward what the train's current TFO already names.
					if (!asAi)
					{
						command.Journey.TfoId = orders?.Journey?.TfoId ?? command.Journey.TfoId;
						if (string.IsNullOrEmpty(command.Journey.Name)) command.Journey.Name = orders?.Journey?.Name ?? string.Empty;
					}

					// The route is checked in full first, so that the train is never controlled only to be refused a route later.
					var refusal = asAi ? (AiPaths.Refusal(command.Journey) ?? AiPathRefusal(trainId, command.Journey)) : JourneyRefusal(trainId, command.Journey, fromWhereItIs: true);
					if (refusal != null)
					{
						done = string.Empty;
						return refusal;
					}

					// A hold the train stands under is ended before the new orders are applied.
					if (orders != null && orders.Hold != AiHoldKind.None)
					{
						var cleared = AiOrders.Apply(new AiCommandData { TrainId = trainId, Kind = AiCommandKind.ResumeTimetable, DispatcherName = ActorOf(op) }, AiTrainKindOf(trainId), now, out _);
						if (cleared != null) AnnounceAiOrders(cleared);
					}
					var result = AiOrders.Apply(command, AiTrainKindOf(trainId), now, out var reason);
					if (result == null) { done = string.Empty; return reason; }
					AnnounceAiOrders(result);
					ApplyJourneyActions(trainId);
					done = who + " runs " + (asAi ? ("a " + AiPaths.Describe(result.AiPath) + " as an AI-TFO") : (AiJourneys.Describe(result.Journey) + " as a TFO"));
					return null;

				default:
					// Hold the train where it stands (refused with the same rules as any hold).
					var refusalHold = HoldWhereItStands(trainId, LatestReportOf(trainId), ActorOf(op), OpName(op.Serial) + ": held");
					done = who + " is held where it stands (Hold)";
					return refusalHold;
			}
		}

		/// <summary>
		/// Stops an operation because of a failure, and announces what must happen next.
		/// The operation's own state is ended (<see cref="ConsistOperationBook.Fail"/>); with <paramref name="hold"/>, a train
		/// this server holds is also held where it stands.
		/// </summary>
		private void FailOperation(int serial, string reason, bool hold)
		{
			var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
			ConsistOperationData op;
			lock (operationGate) { op = ConsistOperations.Fail(serial, reason, now); }
			if (op == null) return;
			var heldWhy = hold && HeldTrains.Get(op.TrainId) != null ? HoldWhereItStands(op.TrainId, LatestReportOf(op.TrainId), ActorOf(op), OpName(serial) + " failed: held") : null;
			var restored = RestoreOperationProtection(op, ActorOf(op));
			LogCritical($"[ConsistOp] #{serial} FAILED at {Clock(now)} at step {op.StepIndex + 1}: {op.Reason} "
				+ $"Stopped and secured{(heldWhy != null ? " (the hold was refused: " + heldWhy + ")" : string.Empty)}; "
				+ "a dispatcher is needed, and clears it with Cancel." + restored);
			EndedOperation(serial); AnnounceConsistOperations();
		}

		/// <summary>
		/// Gives back the protection of an operation that is no longer running: releases the signal reservations its
		/// requests made, and says in words what was given back, or nothing when there was nothing to give back.
		/// </summary>
		private string RestoreOperationProtection(ConsistOperationData op, string by)
		{
			var signals = ReleaseOperationReservations(op, by, -1, -1);
			var returned = op.Requests.Count(r => r.State == ConsistRequestState.Granted && r.Kind != ConsistRequestKind.Track0Protection);
			if (returned > 0 || signals > 0)
				return " PROTECTION RESTORED: " + returned + " protection request(s) given back" + (signals > 0 ? ", " + signals + " held signal reservation(s) released" : string.Empty) + ".";
			return string.Empty;
		}

		/// <summary>
		/// Releases, on the dispatcher's say-so, every crossover reservation this operation's requests made. Each is
		/// released through the dispatcher's own rule, so a reservation already freed is left as it is. Each release is
		/// logged; returns how many were released.
		/// </summary>
		private int ReleaseOperationReservations(ConsistOperationData op, string by, int step, int leg)
		{
			var prefix = OpName(op.Serial) + " request ";
			var released = 0;
			foreach (var reservation in Reservations.All().Where(r => r.TrainId == op.TrainId && r.Kind == CrossoverReservationKind.Crossover && (r.Name ?? string.Empty).StartsWith(prefix, StringComparison.Ordinal)))
			{
				var change = Reservations.DispatcherRelease(reservation.Id, by + " (" + OpName(op.Serial) + ")");
				if (change == null) continue;
				released++;
				LogCritical($"[ConsistOp] #{op.Serial} SIGNAL PROTECTION RESTORED: {CrossoverProtection.Describe(change.Reservation)} released; its signals go back to the route.");
				AfterChange(change);
			}
			if (released > 0) BroadcastCrossoverProtection();
			return released;
		}

		/// <summary>Forgets what an operation keeps between consults, by its serial</summary>
		private void EndedOperation(int serial)
		{
			lock (operationGate) { legStoodSince.Remove(serial); holdStepUntil.Remove(serial); recoupleFailingSince.Remove(serial); }
		}

		/// <summary>
		/// Marks an operation as waiting, and logs and announces it when that changes,
		/// so that a stall reads in the log as it does on the dispatcher's screen.
		/// </summary>
		private void Wait(int serial, string reason, long now)
		{
			ConsistOperationData alreadyWaiting;
			lock (operationGate) { alreadyWaiting = ConsistOperations.Wait(serial, reason, now); }
			if (alreadyWaiting == null) return;
			LogCritical($"[ConsistOp] #{serial} WAITING at step {alreadyWaiting.StepIndex + 1}: {reason}");
			AnnounceConsistOperations();
		}

		/// <summary>Ends an operation's wait, and reads it back, in the log the same moment as on the dispatcher's screen</summary>
		private void Unwait(int serial, string detail, long now)
		{
			ConsistOperationData waiting;
			lock (operationGate) { waiting = ConsistOperations.Unwait(serial, detail, now); }
			if (waiting == null) return;
			Program.Logger.Info($"[ConsistOp] #{serial} RUNNING again at step {waiting.StepIndex + 1}: {detail}");
			AnnounceConsistOperations();
		}

		// ===============================================================================
		//  RARE MECHANICAL COUPLER FAILURE
		// ===============================================================================

		private static string Metres(double m) => double.IsNaN(m) ? "?" : m.ToString("0.0", CultureInfo.InvariantCulture) + " m";

		/// <summary>
		/// Makes the book for this run: this run's time for its start, and the environment's seed where one is wanted.
		/// </summary>
		private static CouplerFailureBook NewCouplerBook()
		{
			var started = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
			var seedText = Environment.GetEnvironmentVariable("OBND_MP_COUPLER_SEED");
			var seed = int.TryParse(seedText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var fixedSeed)
				? fixedSeed : (int)(started & int.MaxValue);
			return new CouplerFailureBook(started, seed, Environment.GetEnvironmentVariable("OBND_MP_TEST_COUPLER_FAILURE"));
		}

		/// <summary>The current status of every joint, for any client that joins</summary>
		public Packet CouplerJointsPacket()
		{
			return PacketBuilder.Init().SetType(PacketType.CouplerJoints).AddData(Couplers.ToWire()).Build();
		}

		/// <summary>Sends the consist's joints to everyone</summary>
		public void AnnounceCouplers()
		{
			Broadcast(CouplerJointsPacket());
		}

		/// <summary>Answers a client's coupler command: a sample, a tug test, a failure it could not make, or a change in the settings</summary>
		public void CouplerCommand(Connection from, CouplerCommandData command)
		{
			if (from?.Data?.ClientData == null || command == null) return;
			var type = from.Data.ClientData.Type;
			var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

			// An observer's client may only change the settings
			if (type == ClientType.Dispatcher)
			{
				if (command.Kind == CouplerCommandKind.Settings) CouplerSettings(from, command, now);
				return;
			}

			if (type != ClientType.Operator && type != ClientType.AiHost) return;
			var fromId = from.Data.ClientData.ID;
			if (!CouplerHostOf(command.TrainId, fromId)) return;
			switch (command.Kind)
			{
				case CouplerCommandKind.Telemetry:
					CouplerSample(command, now);
					break;
				case CouplerCommandKind.TugTest:
					CouplerTugTest(from, command, now);
					break;
				case CouplerCommandKind.Separated:
					if (!command.Done)
					{
						// The client could not make it: the order is withdrawn
						Couplers.Withdraw(command.RequestId);
						LogCritical($"[Coupler] The mechanical failure #{command.RequestId} of joint #{command.JointSerial} of {ConsistName(command.TrainId)} could not be made by client {fromId}: "
							+ ChatLog.OneLine(command.Refusal) + " The joint stands as it was.");
					}
					break;
				default:
					break;
			}
		}

		/// <summary>
		/// Whether a client's request about a consist is one it may make: the client the consist is registered to, or, for a
		/// consist this server holds itself, the client that hosts it.
		/// </summary>
		private bool CouplerHostOf(int trainId, int gameId)
		{
			if (trainId < 0) return false;
			var held = HeldTrains.Get(trainId);
			return held == null ? trainId == gameId : held.HostId == gameId;
		}

		/// <summary>Signs and keeps the new settings, answers the client, and logs and announces them</summary>
		private void CouplerSettings(Connection from, CouplerCommandData command, long now)
		{
			var requested = command.Settings?.Copy();
			var by = string.IsNullOrEmpty(command.By) ? "a dispatcher" : command.By;
			var refusal = CouplerRules.RoleRefusal(command.Role) ?? CouplerRules.SettingsRefusal(requested);
			if (refusal == null)
			{
				requested.By = by;
				requested.UnixMs = command.UnixMs > 0 ? command.UnixMs : now;
				requested.Role = command.Role;
				lock (couplerGate) refusal = Couplers.SetSettings(requested);
			}
			from.SendData(PacketBuilder.Init().SetType(PacketType.COUPLER_COMMAND).AddData(
				new CouplerCommandData { Kind = CouplerCommandKind.Result, ResultOf = CouplerCommandKind.Settings, RequestId = command.RequestId, Done = refusal == null, Refusal = refusal ?? string.Empty, By = by, UnixMs = now, Role = command.Role, Settings = Couplers.Settings }).Build());

			if (refusal != null) { Program.Logger.Info($"[Coupler] Refused {by}'s coupler failure settings: {refusal}"); return; }
			LogCritical($"[Coupler] SETTINGS by {by} ({command.Role}): {CouplerRules.Describe(requested)}." + (Couplers.Overridden ? " (A test's override decides the rolls on this server.)" : string.Empty));
			AnnounceCouplers();
		}

		/// <summary>Keeps a train's sample of how it runs, and sends any of its joints' orders that the roll ordered</summary>
		private void CouplerSample(CouplerCommandData command, long now)
		{
			var sample = new CouplerSample { Speed = command.Speed, Acceleration = command.Acceleration, PowerNotch = command.PowerNotch, MaximumPowerNotch = command.MaximumPowerNotch, TractionForceN = command.TractionForceN, MassKg = command.MassKg, Seconds = command.Seconds };
			List<CouplerFailureBook.Order> orders;
			bool changed;
			lock (couplerGate) orders = Couplers.Sample(command.TrainId, sample, now, out changed);
			foreach (var order in orders) SendCouplerOrder(order, sample, "from its sample");
			if (changed || orders.Count > 0) AnnounceCouplers();
		}

		/// <summary>Reads a tug test's start and its result into the log, and sends any orders it ordered</summary>
		private void CouplerTugTest(Connection from, CouplerCommandData command, long now)
		{
			var by = command.Source == TugTestSource.Recouple ? "recoupling " + (string.IsNullOrEmpty(command.By) ? ConsistName(command.TrainId) : command.By)
				: command.Source == TugTestSource.Player ? "a pull by " + (string.IsNullOrEmpty(command.By) ? ConsistName(command.TrainId) : command.By)
				: "a tug test by " + (string.IsNullOrEmpty(command.By) ? ConsistName(command.TrainId) : command.By);
			List<CouplerFailureBook.Order> orders;
			bool changed;
			lock (couplerGate) orders = Couplers.TugTest(command.TrainId, command.JointSerial, command.Phase, command.Source, by, now, out changed);
			var motion = double.IsNaN(command.MovementMetres) ? string.Empty : " (moved " + RecoupleRules.Metres(command.MovementMetres) + ", the joint " + RecoupleRules.Metres(command.GapMinMetres) + " to " + RecoupleRules.Metres(command.GapMaxMetres) + ", " + (double.IsNaN(command.PullSeconds) ? "?" : command.PullSeconds.ToString("0.0", CultureInfo.InvariantCulture)) + " s of pull)";
			switch (command.Phase)
			{
				case TugTestPhase.Pulling:
					Program.Logger.Info($"[Coupler] TUG TEST pulling at {JointWords(command.TrainId, command.JointSerial)}, {by}.");
					break;
				case TugTestPhase.Passed:
					if (orders.Count == 0) LogCritical($"[Coupler] TUG TEST PASSED at {JointWords(command.TrainId, command.JointSerial)}, {by}{motion}: the coupling is verified.");
					break;
				default:
					Program.Logger.Info($"[Coupler] TUG TEST not passed at {JointWords(command.TrainId, command.JointSerial)}, {by}: {ChatLog.OneLine(command.Verdict)}{motion}; the coupling stays unverified.");
					break;
			}
			foreach (var order in orders) SendCouplerOrder(order, new CouplerSample { Speed = command.Speed }, "under " + by);
			if (changed || orders.Count > 0) AnnounceCouplers();
		}

		/// <summary>Words for a joint of a train, or for every unverified joint when the client did not say which</summary>
		private string JointWords(int trainId, int jointSerial)
		{
			if (jointSerial == 0) return "every unverified joint of " + ConsistName(trainId);
			var joint = Couplers.Get(jointSerial);
			return joint != null
				? "joint #" + joint.Serial + " of " + ConsistName(trainId) + " " + CouplerRules.JointText(joint.FrontCar, joint.RearCar)
				: "joint #" + jointSerial + " of " + ConsistName(trainId);
		}

		/// <summary>
		/// Logs one mechanical failure order and sends it to the client that hosts the train: the host of a held train,
		/// or else the player whose train it is.
		/// </summary>
		private void SendCouplerOrder(CouplerFailureBook.Order order, CouplerSample sample, string why)
		{
			var joint = order.Joint;
			var held = HeldTrains.Get(joint.TrainId);
			var host = held != null ? held.HostId >= 0 ? GameConnection(held.HostId) : null : PlayerConnection(joint.TrainId);
			var rule = order.Type == CouplerFailureType.DelayedWithoutTugTest ? "hazard " + order.Hazard.ToString("0.0000", CultureInfo.InvariantCulture) + " past its threshold " + order.Roll.HazardThreshold.ToString("0.0000", CultureInfo.InvariantCulture)
				: order.Type == CouplerFailureType.DuringTugTest ? "the coupler the roll made weak, under the tug test's pull"
				: "the hidden delayed failure at " + order.Roll.TriggerMph.ToString("0.00", CultureInfo.InvariantCulture) + " mph, the train at " + (Math.Abs(sample.Speed) / 0.44704).ToString("0.00", CultureInfo.InvariantCulture) + " mph";
			LogCritical($"[Coupler] MECHANICAL FAILURE #{order.Serial} ORDERED for joint #{joint.Serial} of {ConsistName(joint.TrainId)} {CouplerRules.JointText(joint.FrontCar, joint.RearCar)} ({why}): internal type {CouplerRules.TypeText(order.Type)}; {rule}; roll {order.Roll}. "
				+ (host == null ? "No game hosts it now: the order waits for its host." : "Sent to client " + host.Data.ClientData.ID + "."));
			if (host != null)
				host.SendData(PacketBuilder.Init().SetType(PacketType.COUPLER_COMMAND).AddData(
					new CouplerCommandData { Kind = CouplerCommandKind.Separate, RequestId = order.Serial, TrainId = joint.TrainId, JointSerial = joint.Serial, FrontKey = joint.FrontKey, RearKey = joint.RearKey, ValvesOpen = joint.ValvesOpen, UnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() }).Build());
		}

		/// <summary>Sends again the orders that no consist change has answered yet</summary>
		private void TickCouplers(long now)
		{
			List<CouplerFailureBook.Order> overdue;
			lock (couplerGate) overdue = Couplers.Overdue(now);
			foreach (var order in overdue)
				SendCouplerOrder(order, new CouplerSample { Speed = double.NaN }, "sent again: no consist change has answered it");
		}

		/// <summary>
		/// Whether the valves of both meeting ends are open for the coupling just made. Both consists need known controls,
		/// so a consist whose controls the server has never been told leaves the answer false.
		/// </summary>
		private bool MeetingValvesOpen(int trainId, ConsistChangeData change)
		{
			var ourControl = ConsistControls.Get(trainId);
			var otherControl = change.OtherId >= 0 ? ConsistControls.Get(change.OtherId) : null;
			if (ourControl == null || otherControl == null) return false;
			var ourEnd = change.OtherAhead ? ConsistEnd.Front : ConsistEnd.Rear;
			var otherEnd = change.OtherAhead ? ConsistEnd.Rear : ConsistEnd.Front;
			return ourControl.Valve(ourEnd).IsOpen && otherControl.Valve(otherEnd).IsOpen;
		}

		/// <summary>
		/// Records a coupling this train just made as a joint, with the roll made for it once when it is kept, and logs it.
		/// When the two sections of a mechanical separation are coupled again, that separation is resolved.
		/// </summary>
		private void CouplingRegistered(int trainId, ConsistChangeData change, CouplingEventKind kind, string by, bool valvesOpen, int recoupleSerial, long now)
		{
			var remaining = change.Remaining?.CarMap;
			var joined = change.Other?.CarMap;
			if (remaining == null || joined == null || joined.Length == 0) return;
			// The adapters first, before the joints are named
			AdaptersCoupled(trainId, change, by, now);
			var next = ConsistCars.CoupledKeys(remaining, joined, change.OtherAhead);
			CouplerJointData made;
			CouplerRoll roll;
			bool resolved;
			lock (couplerGate)
			{
				// The other consist's joints move into this train
				if (change.OtherId >= 0) Couplers.TakenInto(change.OtherId, trainId, next, change.Sequence);
				made = Couplers.Coupled(trainId, remaining, joined.Length, change.OtherAhead, kind, by, valvesOpen, recoupleSerial, key => CarLabel(trainId, change.Remaining, key), change.Sequence, now, out roll);
				resolved = change.OtherId >= 0 && Couplers.Resolve(trainId, change.OtherId, "recoupled by " + by, now);
			}
			if (made == null) return;
			LogCritical($"[Coupler] COUPLING #{made.Serial} ({(by.Length > 0 ? by : CouplerRules.EventText(kind))}) of{" "}{ConsistName(trainId)} {CouplerRules.JointText(made.FrontCar, made.RearCar)}, "
				+ $"keys {ConsistCars.DescribeKey(made.FrontKey)}|{ConsistCars.DescribeKey(made.RearKey)}{": Unverified until a tug test; meeting valves "}{(valvesOpen ? "open" : "NOT both open")}. Rolled once, kept here: {roll}." + (resolved ? " The two sections of a mechanical separation are coupled again: a new tug test is needed." : string.Empty));
			AnnounceCouplers();
		}

		/// <summary>Drops the joints an uncoupling cut, and the adapters it moved, and logs each joint dropped</summary>
		private void CouplersUncoupled(int trainId, ConsistChangeData change)
		{
			List<CouplerJointData> removed;
			lock (couplerGate) removed = Couplers.Uncoupled(trainId, change.Remaining?.CarMap, change.OtherId, change.Other?.CarMap, change.Sequence);
			AdaptersUncoupled(trainId, change, System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
			foreach (var joint in removed) Program.Logger.Info($"[Coupler] Joint #{joint.Serial} of {ConsistName(trainId)} {CouplerRules.JointText(joint.FrontCar, joint.RearCar)} was cut at by an uncoupling: it is no longer watched.");
			AnnounceCouplers();
		}

		/// <summary>
		/// Checks a consist's adapters and joints against its train's report: a joint no longer in the report is dropped
		/// and logged.
		/// </summary>
		private void ObserveCouplers(int trainId, TrainData report)
		{
			if (report?.CarMap == null) return;
			// The adapters first
			ObserveAdapters(trainId, report);
			List<CouplerJointData> missing;
			lock (couplerGate) missing = Couplers.Observe(trainId, report.CarMap, report.ConsistSequence);
			if (missing.Count == 0) return;
			foreach (var joint in missing) Program.Logger.Info($"[Coupler] Joint #{joint.Serial} of {ConsistName(trainId)} is no longer in its train's report; it is no longer watched.");
			AnnounceCouplers();
		}

		/// <summary>Drops a consist's joints, when the train they were watched on is forgotten</summary>
		private void ForgetCouplers(int trainId)
		{
			ForgetAdapters(trainId);
			bool removed;
			lock (couplerGate) removed = Couplers.Forget(trainId);
			if (removed) AnnounceCouplers();
		}

		/// <summary>
		/// The mechanical failure order an uncoupling report answers, or <see langword="null"/>. When the report answers
		/// none, its failure fields are cleared.
		/// </summary>
		private CouplerFailureBook.Order MechanicalFailureOf(int trainId, ConsistChangeData change)
		{
			if (change.Kind != ConsistChangeKind.Uncoupled) return null;
			var failure = Couplers.OrderFor(trainId, change.CouplerFailureSerial);
			if (failure == null) { change.CouplerFailureSerial = 0; change.CouplerPipeCharged = false; }
			return failure;
		}

		/// <summary>
		/// The uncoupling decision for a mechanical failure: no authorization, the mechanical failure as its reason, and
		/// moving as the speed at separation says.
		/// </summary>
		private static UncouplingDecision MechanicalDecision(ConsistChangeData change) => new UncouplingDecision
		{
			Authorization = UncouplingAuthorization.NotEvaluated, Reason = "Mechanical Failure – Separation of Coupled cars", Restricted = false,
			AllowUncouple = false, FeatureEnabled = true, Moving = BrakePipeSeparation.IsMoving(change.SpeedAtSeparation),
		};

		/// <summary>
		/// Opens the protected brake-pipe separation for a mechanical failure, when the joint's valves were open and the
		/// report says the pipe was charged; the report's flag is set to that answer.
		/// </summary>
		private bool OpenMechanicalSeparation(int trainId, ConsistChangeData change, CouplerFailureBook.Order order, long nowMs)
		{
			var pipeCharged = order.Joint.ValvesOpen && change.CouplerPipeCharged;
			change.CouplerPipeCharged = pipeCharged;
			return pipeCharged && Separations.OpenParted(trainId, change.Remaining?.Position ?? double.NaN,
				change.OtherId, change.Other?.Position ?? double.NaN, change.SpeedAtSeparation, nowMs);
		}
	}
}
