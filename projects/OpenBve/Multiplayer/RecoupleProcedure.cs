using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Multiplayer;
using Multiplayer.Data;
using Multiplayer.Diagnostics;
using OpenBveApi.Colors;
using OpenBveApi.Trains;
using RouteManager2.SignalManager;
using TrainManager;
using TrainManager.Car;
using TrainManager.Handles;
using TrainManager.Trains;

namespace OpenBve.Multiplayer
{
	/// <summary>The recoupling procedure: the host drives the uncoupled train up to the stationary one and stops it
	/// short, checks the lineup, creeps into contact, couples the two trains into one, validates the brake pipe,
	/// runs a tug test and verifies the combined train, reporting back at every step. This client runs the steps
	/// for the procedures it hosts; the host names the procedure's trains and publishes its progress.</summary>
	internal static class RecoupleProcedure
	{
		/// <summary>Seconds between two evaluations of the procedure's conditions.</summary>
		private const double ConditionSeconds = 1.0;

		/// <summary>Seconds between repeats of the procedure's progress line.</summary>
		private const double ReportSeconds = 2.0;

		/// <summary>The service deceleration (m/s2) the coupling creep plans its stop with.</summary>
		private const double CreepServiceDeceleration = 0.6;

		/// <summary>The deceleration (m/s2) the stopping-distance condition assumes.</summary>
		private const double PlanningDeceleration = 0.7;

		/// <summary>A train standing within this distance short of a red signal between the two trains is held there.</summary>
		private const double HeldAtRedWithin = 30.0;

		/// <summary>The host's latest copy of the recouplings.</summary>
		private static RecoupleBookData book = new RecoupleBookData();

		private static readonly Dictionary<int, Running> InHand = new Dictionary<int, Running>();

		/// <summary>The trains this client is holding for a procedure, by the procedure's serial.</summary>
		private static readonly Dictionary<int, HashSet<TrainBase>> Holding = new Dictionary<int, HashSet<TrainBase>>();

		/// <summary>The approach speed (mph) at which the test makes the creep stop short, parsed once when the procedure
		/// is loaded. NaN when the test is off.</summary>
		private static readonly double TestStopShortAtMph = ParseTestMph(Environment.GetEnvironmentVariable("OBND_MP_TEST_RECOUPLE_STOP_SHORT_AT_MPH"));
		private static double ParseTestMph(string text)
		{
			double value;
			return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : double.NaN;
		}

		/// <summary>Cleared when the game ends, whatever the procedure was in the middle of.</summary>
		internal static void Reset()
		{
			foreach (int procedure in Holding.Keys.ToList())
			{
				Release(procedure, false);
			}
			book = new RecoupleBookData();
			InHand.Clear();
			Holding.Clear();
		}

		/// <summary>Takes up the host's latest copy of the dispatcher's procedures.</summary>
		internal static void Note(RecoupleBookData data)
		{
			if (data == null)
			{
				return;
			}
			book = data;
			foreach (int serial in InHand.Keys.Concat(Holding.Keys).Distinct().ToList())
			{
				RecoupleData procedure = data.Recouples.FirstOrDefault(x => x.Serial == serial);
				bool ended = procedure != null && (RecoupleRules.IsActive(procedure.Status) || procedure.Status == RecoupleStatus.StuckFailsafe);
				if (procedure == null || !ended)
				{
					InHand.Remove(serial);
					// no longer running: this client's trains are let go
					Release(serial, true);
					if (procedure != null)
					{
						Program.FileSystem.AppendToLogFile("multiplayer: recoupling #" + serial + " is " + RecoupleRules.StatusText(procedure.Status) + (string.IsNullOrEmpty(procedure.Reason) ? "." : ": " + procedure.Reason), true);
						MultiplayerTestMetrics.Emit("recouple_ended", new (string, object)[]
						{
							("serial", serial),
							("status", procedure.Status.ToString()),
							("reason", procedure.Reason)
						});
					}
				}
			}
		}

		/// <summary>Whether <paramref name="train"/> is the combined train of a recoupling whose tug test is still
		/// running.</summary>
		internal static bool InTugTest(TrainBase train) => train != null && InHand.Values.Any(run => run != null && run.Status == RecoupleStatus.TugTest && !run.TugDone && ReferenceEquals(run.Combined, train));

		/// <summary>The procedure a train of this client is taking part in.</summary>
		internal static RecoupleData Of(int trainId)
		{
			if (trainId < 0)
			{
				return null;
			}
			RecoupleData data = book.Recouples.LastOrDefault(r => r.RequesterId == trainId || r.TargetId == trainId);
			return data != null && (RecoupleRules.IsActive(data.Status) || data.Status == RecoupleStatus.StuckFailsafe) ? data : null;
		}

		/// <summary>Whether the procedure of this client's train holds it secured where it stands.</summary>
		internal static bool HoldsSecured(int trainId)
		{
			RecoupleData data = Of(trainId);
			if (data == null)
			{
				return false;
			}
			Running run;
			RecoupleStatus status = InHand.TryGetValue(data.Serial, out run) ? run.Status : data.Status;
			return trainId == data.RequesterId ? RecoupleRules.HoldsSecured(status) : RecoupleRules.HoldsTarget(status, data.TargetKind);
		}

		/// <summary>Whether the requester's train may pass the signal of <paramref name="section"/> on the authorized
		/// bypass: only while it approaches, and only for a signal that is not yet behind it and lies short of the
		/// target's facing end. <paramref name="front"/> is the train's front track position and
		/// <paramref name="runsReverse"/> which way it runs.</summary>
		internal static bool Bypasses(int trainId, int section, double front, bool runsReverse)
		{
			RecoupleData data = Of(trainId);
			if (data == null || trainId != data.RequesterId || data.BypassUnixMs <= 0 || section < 0)
			{
				return false;
			}
			Running run;
			InHand.TryGetValue(data.Serial, out run);
			RecoupleStatus status = run != null ? run.Status : data.Status;
			if (status != RecoupleStatus.Approaching && status != RecoupleStatus.Holding && status != RecoupleStatus.FinalApproach)
			{
				return false;
			}
			double sectionPosition = AiSignalReading.PositionOf(Program.CurrentRoute?.Sections, section);
			double facing = run != null ? run.TargetEndPosition : data.TargetEndPosition;
			if (double.IsNaN(sectionPosition) || double.IsNaN(facing))
			{
				return false;
			}
			// the signal is at or ahead of the train (within half a metre behind it), and short of the target
			double ahead = Game.DispatcherDirection.DistanceAhead(sectionPosition, front, runsReverse);
			return ahead > -0.5 && ahead < Game.DispatcherDirection.DistanceAhead(facing, front, runsReverse);
		}

		/// <summary>The line and handle overrides a train runs under for the recoupling it is taking part in.</summary>
		internal struct RecoupleOrder
		{
			/// <summary>Whether the train is driven up to the standing target (only the requester's).</summary>
			internal bool Drives;

			/// <summary>Track position the driven train stops at: 9 metres short of the target's facing end.</summary>
			internal double StopAt;

			/// <summary>Its speed limit, in metres per second.</summary>
			internal double LimitMs;

			/// <summary>The last 50 metres short of the target's facing end, and the speed the train may run
			/// through them at.</summary>
			internal double WindowFrom, WindowTo, WindowLimit;

			/// <summary>The train whose position the window is measured from (the target).</summary>
			internal TrainBase CouplingTarget;

			/// <summary>The distance the procedure stops short of the target at.</summary>
			internal double StandOff;

			/// <summary>The section whose signal the train is driven past on the bypass, and the bypassed section
			/// it has entered.</summary>
			internal int PassSection, EnteredSection;

			/// <summary>The train is stopped and held where it stands.</summary>
			internal bool Secure;

			/// <summary>What this train reports through the signalling while it stands held, if anything.</summary>
			internal string Place;
		}

		/// <summary>The order for <paramref name="trainId"/>'s train: held where the procedure secures it, driven
		/// when it is the requester of a procedure this client hosts and is approaching.</summary>
		internal static RecoupleOrder Direct(int trainId, TrainBase train, double front, bool runsReverse)
		{
			RecoupleOrder none = new RecoupleOrder();
			none.StopAt = none.WindowFrom = none.WindowTo = none.WindowLimit = double.NaN;
			none.LimitMs = double.PositiveInfinity;
			none.PassSection = none.EnteredSection = -1;
			none.StandOff = double.NaN;
			RecoupleData data = Of(trainId);
			if (data == null)
			{
				return none;
			}
			Running run;
			InHand.TryGetValue(data.Serial, out run);
			RecoupleStatus status = run != null ? run.Status : data.Status;
			string place = "recoupling #" + data.Serial.ToString(CultureInfo.InvariantCulture) + ": " + RecoupleRules.StatusText(status);
			if (trainId == data.TargetId)
			{
				// the standing target is held still while the procedure needs it standing
				if (data.TargetKind != RecoupleTargetKind.Player && RecoupleRules.HoldsTarget(status, data.TargetKind))
				{
					none.Secure = true;
					none.Place = place + " (the target, held standing)";
				}
				return none;
			}
			if (RecoupleRules.HoldsSecured(status))
			{
				none.Secure = true;
				none.Place = place;
				return none;
			}
			bool driving = status == RecoupleStatus.Approaching || status == RecoupleStatus.Holding || status == RecoupleStatus.FinalApproach;
			Connection connection = Program.Connection;
			if (!driving || run?.Target == null || connection?.Data == null || data.HostId != connection.Data.ID || double.IsNaN(run.TargetEndPosition))
			{
				return none;
			}
			double travelSign = runsReverse ? -1.0 : 1.0;
			none.Drives = true;
			none.Place = place;
			none.StopAt = run.TargetEndPosition - travelSign * 9.0;
			none.LimitMs = RecoupleRules.ApproachLimit(run.Gap, data.ApproachMph);
			// the last 50 metres short of the target's facing end: inside it the train may run at the approach speed
			double inside = run.TargetEndPosition - travelSign * 50.0;
			none.WindowFrom = Math.Min(inside, run.TargetEndPosition);
			none.WindowTo = Math.Max(inside, run.TargetEndPosition);
			none.WindowLimit = RecoupleRules.ApproachLimit(0.0, data.ApproachMph);
			none.CouplingTarget = run.Target;
			none.StandOff = 8.5;
			if (data.BypassUnixMs > 0 && data.SignalPermission == RecoupleSignalPermission.None)
			{
				// a red signal between the two: the train is driven through it on the bypass, and the section
				// it protects is entered on it
				int wasAt = train.CurrentSectionIndex;
				if (run.Passing >= 0 && wasAt == run.Passing)
				{
					run.Passing = -1; // the train is in the section the signal protects: nothing is passed any more
				}
				if (run.Passing < 0)
				{
					int red = NearestRedBetween(front, run.TargetEndPosition, runsReverse);
					if (red >= 0 && red != wasAt)
					{
						run.Passing = red;
					}
				}
				if (run.Passing >= 0)
				{
					none.PassSection = run.Passing;
					run.Bypassed.Add(run.Passing);
				}
				if (run.Bypassed.Contains(wasAt))
				{
					none.EnteredSection = wasAt;
				}
			}
			return none;
		}

		/// <summary>Called once a frame with the time (seconds) since the last call: runs the steps of every
		/// procedure this client hosts.</summary>
		internal static void Update(double elapsed)
		{
			Connection connection = Program.Connection;
			if (connection?.Data == null || book.Recouples.Count == 0)
			{
				return;
			}
			int here = connection.Data.ID;
			foreach (RecoupleData data in book.Recouples.ToList())
			{
				bool failedStep = data.Status == RecoupleStatus.StuckFailsafe;
				if (!RecoupleRules.IsActive(data.Status) && !failedStep)
				{
					continue;
				}
				if (data.HostId != here)
				{
					InHand.Remove(data.Serial);
					continue;
				}
				Running run;
				if (!InHand.TryGetValue(data.Serial, out run))
				{
					run = new Running { Serial = data.Serial, Status = data.Status };
					InHand[data.Serial] = run;
					if (RecoupleRules.Order(data.Status) > RecoupleRules.Order(RecoupleStatus.AwaitingAuthorization))
					{
						Program.FileSystem.AppendToLogFile("multiplayer: recoupling #" + data.Serial + " is taken up here at " + RecoupleRules.StatusText(data.Status) + ".", true);
					}
				}
				// the host's record is what this client last said, so only adopt states the client has not reached
				// here yet, in procedure order: the failsafe stop is adopted out of order
				if (data.Status != run.Status && (RecoupleRules.Order(data.Status) > RecoupleRules.Order(run.Status) || failedStep))
				{
					run.Status = data.Status;
				}
				run.Since += elapsed;
				run.SinceReport += elapsed;
				run.SinceConditions += elapsed;
				try
				{
					if (failedStep)
					{
						HoldFailed(connection, data, run);
					}
					else
					{
						Step(connection, data, run, elapsed);
					}
				}
				catch (Exception ex)
				{
					Program.FileSystem.AppendToLogFile("multiplayer: recoupling #" + data.Serial + " faulted here: " + ex, true);
					SecureEverything(data, run);
					if (!failedStep)
					{
						Report(connection, data, run, RecoupleStatus.StuckFailsafe, "The game running the procedure met an error: " + ex.Message, "The game running the procedure met an error: " + ex.Message);
					}
				}
			}
		}

		/// <summary>Advances a procedure this client is running the steps of.</summary>
		private static void Step(Connection connection, RecoupleData data, Running run, double elapsed)
		{
			int here = connection.Data.ID;
			if (run.Combined == null)
			{
				run.Requester = HeldTrains.DrivenTrain(data.RequesterId);
				TrainBase target;
				run.Target = data.TargetKind == RecoupleTargetKind.Player && data.TargetId == here
					? TrainManagerBase.PlayerTrain
					: connection.OperatorsTrain.TryGetValue(data.TargetId, out target) ? target : null;
			}
			switch (run.Status)
			{
				case RecoupleStatus.AwaitingAuthorization:
				case RecoupleStatus.Approaching:
				case RecoupleStatus.Holding:
				case RecoupleStatus.FinalApproach:
					Approach(connection, data, run, elapsed);
					break;
				case RecoupleStatus.SafetyStop:
					Align(connection, data, run, elapsed);
					break;
				case RecoupleStatus.PreparingCoupling:
				case RecoupleStatus.InstallingAdapter:
				case RecoupleStatus.ValidatingConsist:
				case RecoupleStatus.OpeningValves:
				case RecoupleStatus.UnlockingAdapter:
				case RecoupleStatus.AwaitingAdapter:
					Prepare(data, run);
					break;
				case RecoupleStatus.CreepingToContact:
					Couple(connection, data, run, elapsed);
					break;
				case RecoupleStatus.Connected:
				case RecoupleStatus.BrakeValidation:
					ValidateBrakes(connection, data, run, elapsed);
					break;
				case RecoupleStatus.TugTest:
					Tug(connection, data, run, elapsed);
					break;
				case RecoupleStatus.Verification:
					Verify(connection, data, run);
					break;
				default:
					break;
			}
		}

		/// <summary>The drive up to the target: the conditions are read, the train is driven, held short of a red
		/// signal it may not pass, and brought to its safety stop 10 metres short of the target; a target that
		/// moves or a train that runs past its safety stop leaves both secured.</summary>
		private static void Approach(Connection connection, RecoupleData data, Running run, double elapsed)
		{
			TrainBase requester = run.Requester;
			TrainBase target = run.Target;
			if (requester?.Cars == null || target?.Cars == null || !connection.IsOperatorTrainLiveInSimulation(requester)
				|| (target.Type == TrainType.Ai && !target.MultiplayerPlacedFromNetwork))
			{
				return;
			}
			bool runsReverse = requester.CurrentDirection == TrackDirection.Reverse;
			Measure(requester, target, run, runsReverse);
			double requesterSpeed = Math.Abs(requester.CurrentSpeed);
			// the reverser the train last moved under, which the creep and the tug test go by
			if (requesterSpeed > 0.3 && requester.Handles.Reverser.Driver != ReverserPosition.Neutral)
			{
				run.CreepReverser = requester.Handles.Reverser.Driver;
			}
			FirstRedBetween(requester.FrontCarTrackPosition, run.TargetEndPosition, runsReverse, out run.FirstRed, out run.FirstRedAt);
			if (run.SinceConditions >= ConditionSeconds)
			{
				run.SinceConditions = 0.0;
				run.Conditions = Conditions(connection, data, run, requester, target, runsReverse);
			}
			if (run.Status == RecoupleStatus.AwaitingAuthorization)
			{
				// taken up here, and the step list says so before driving
				if (run.SinceReport >= ConditionSeconds)
				{
					Report(connection, data, run, run.Status, RecoupleRules.RequestText(data.RequesterName, data.TargetName), null);
				}
				return;
			}
			if (double.IsNaN(run.M.ApproachSpeedKph) && run.Gap <= 50.0)
			{
				run.M.ApproachSpeedKph = requesterSpeed * 3.6;
			}
			double targetSpeed = TargetSpeed(connection, data, target);
			// the target's position when the approach began, against which any drift is measured
			if (double.IsNaN(run.TargetAnchor))
			{
				run.TargetAnchor = run.TargetEndPosition;
			}
			double targetDrift = Math.Abs(run.TargetEndPosition - run.TargetAnchor);
			if (RecoupleRules.TargetMoved(run.TargetAnchor, run.TargetEndPosition, targetSpeed))
			{
				string words = data.TargetName + " moved (" + Metres(targetDrift) + ", " + Kph(targetSpeed) + ") while "
					+ data.RequesterName + " was " + RecoupleRules.StatusText(run.Status).ToLowerInvariant() + ": stopped and secured where it stands.";
				SecureEverything(data, run);
				Report(connection, data, run, RecoupleStatus.StuckFailsafe, words, words);
				return;
			}
			if (!run.BypassUsed && run.Bypassed.Count > 0 && run.Bypassed.Any(s => Passed(s, requester.FrontCarTrackPosition, runsReverse)))
			{
				// a protected signal passed on the bypass
				run.BypassUsed = true;
				Report(connection, data, run, run.Status, "Passed the signal protecting " + data.TargetName + " on the bypass " + data.BypassBy + " authorized.", null);
				return;
			}
			if (DriveApproach(connection, data, run, requester, runsReverse, elapsed))
			{
				return; // the approach stalled: the procedure is stuck
			}
			switch (run.Status)
			{
				case RecoupleStatus.Approaching:
				case RecoupleStatus.Holding:
				{
					bool heldAtRed = run.FirstRed >= 0 && data.BypassUnixMs <= 0 && requesterSpeed < 0.2
						&& AiSignalStand.Ahead(run.FirstRedAt, requester.FrontCarTrackPosition, runsReverse) <= HeldAtRedWithin;
					if (run.Gap <= HeldAtRedWithin)
					{
						Report(connection, data, run, RecoupleStatus.FinalApproach, "Drawing up to the safety stop " + Metres(10.0) + " short of " + data.TargetName + ", " + Metres(run.Gap) + " away.", null);
						return;
					}
					if (heldAtRed && run.Status == RecoupleStatus.Approaching)
					{
						Report(connection, data, run, RecoupleStatus.Holding, "Held about 15 m short of the signal at " + Metres(run.FirstRedAt) + " (section " + run.FirstRed + "), which protects " + data.TargetName + ": the signal bypass is not authorized.", null);
						return;
					}
					if (run.Status == RecoupleStatus.Holding && (data.BypassUnixMs > 0 || run.FirstRed < 0) && requesterSpeed > 0.3)
					{
						Report(connection, data, run, RecoupleStatus.Approaching, ApproachWords(data, run), null);
						return;
					}
					if (run.SinceReport >= ReportSeconds)
					{
						Report(connection, data, run, run.Status, run.Status == RecoupleStatus.Holding ? data.Detail : ApproachWords(data, run), null);
					}
					break;
				}
				case RecoupleStatus.FinalApproach:
				{
					if (double.IsNaN(run.M.SafetyStopSpeedKph) && run.Gap <= 20.0)
					{
						run.M.SafetyStopSpeedKph = requesterSpeed * 3.6;
					}
					run.StandFor = requesterSpeed < 0.05 ? run.StandFor + elapsed : 0.0;
					bool atStop = Math.Abs(run.Gap - 10.0) <= 2.5;
					if (run.Gap < 7.0)
					{
						string words = data.RequesterName + " ran past its safety stop: " + Metres(run.Gap) + " from " + data.TargetName + ". Stopped and secured.";
						SecureEverything(data, run);
						Report(connection, data, run, RecoupleStatus.StuckFailsafe, words, words);
					}
					else if (atStop && run.StandFor >= 2.0)
					{
						run.M.SafetyStopGapMetres = run.Gap;
						run.M.RequesterCars = requester.Cars.Length;
						run.M.TargetCars = target.Cars.Length;
						Report(connection, data, run, RecoupleStatus.SafetyStop,
							"Safety stop made " + Metres(run.Gap) + " short of " + data.TargetName + " (" + Kph(run.M.SafetyStopSpeedKph / 3.6) + " 10 m before it): secured, checking the alignment and bringing both trains into one game.", null);
					}
					else if (run.SinceReport >= ReportSeconds)
					{
						Report(connection, data, run, run.Status, "Drawing up to the safety stop: " + Metres(run.Gap) + " from " + data.TargetName + ".", null);
					}
					break;
				}
			}
		}

		/// <summary>Drives the requester once it is within 60 metres of the target: the handles aimed at its stop
		/// 10 metres short of the target (or 15 metres short of a red signal it may not pass). Returns whether the
		/// approach stalled, which secures both trains.</summary>
		private static bool DriveApproach(Connection connection, RecoupleData data, Running run, TrainBase requester, bool runsReverse, double elapsed)
		{
			if (!run.ApproachDriven)
			{
				if (double.IsNaN(run.Gap) || run.Gap > 60.0)
				{
					return false; // still on the approach's constant speed
				}
				run.ApproachDriven = true;
				run.Approach = new RecoupleApproachState();
				Program.FileSystem.AppendToLogFile("multiplayer: recoupling #" + data.Serial + ": the procedure drives " + data.RequesterName + " from "
					+ Metres(run.Gap) + " short of " + data.TargetName + ", at no more than " + RecoupleRules.Mph(data.ApproachMph) + ".", true);
			}
			double toStop = run.Gap - 10.0;
			if (data.BypassUnixMs <= 0 && run.FirstRed >= 0)
			{
				toStop = Math.Min(toStop, AiSignalStand.Ahead(run.FirstRedAt, requester.FrontCarTrackPosition, runsReverse) - 15.0);
			}
			double speed = (requester.MultiplayerRunsDown ? -1.0 : 1.0) * requester.CurrentSpeed;
			double limitMs = RecoupleRules.MetresPerSecond(RecoupleRules.ApproachMphOf(data.ApproachMph));
			RecoupleApproachHandles handles = RecoupleApproach.Decide(speed, toStop, limitMs, GradeOf(requester), requester.Handles.Power.Actual, requester.Handles.Power.MaximumNotch, elapsed, run.Approach);
			if (handles.Stalled)
			{
				string words = RecoupleApproach.StallText(data.RequesterName, data.TargetName, run.Approach.ProgressMark - toStop, run.Gap);
				SecureEverything(data, run);
				Report(connection, data, run, RecoupleStatus.StuckFailsafe, words, words);
				MultiplayerTestMetrics.Emit("recouple_approach_stalled", new (string, object)[]
				{
					("serial", data.Serial),
					("gap", run.Gap),
					("speed", speed)
				});
				return true;
			}
			int brake = handles.Brake <= 0.0 ? 0
				: requester.Handles.Brake is AirBrakeHandle ? 1
				: Math.Max(1, Math.Min(requester.Handles.Brake.MaximumNotch, (int)Math.Ceiling(handles.Brake * requester.Handles.Brake.MaximumNotch)));
			Hold(data.Serial, requester, new MultiplayerHandleHold { Power = handles.Power, Brake = brake, Emergency = false });
			return false;
		}

		/// <summary>The acceleration gravity gives <paramref name="train"/> along the way it runs, averaged over its
		/// cars; NaN when no car is on the track.</summary>
		private static double GradeOf(TrainBase train)
		{
			double sum = 0.0;
			int count = 0;
			foreach (CarBase car in train.Cars)
			{
				if (car?.FrontAxle?.Follower == null || car.RearAxle?.Follower == null)
				{
					continue;
				}
				sum += 0.5 * (car.FrontAxle.Follower.WorldDirection.Y + car.RearAxle.Follower.WorldDirection.Y);
				count++;
			}
			if (count == 0)
			{
				return double.NaN;
			}
			return -(train.MultiplayerRunsDown ? -1.0 : 1.0) * sum / count * Program.CurrentRoute.Atmosphere.AccelerationDueToGravity;
		}

		private static string ApproachWords(RecoupleData data, Running run)
		{
			return "Approaching " + data.TargetName + " at no more than " + RecoupleRules.Mph(data.ApproachMph) + " from " + Metres(50.0) + " out: " + Metres(run.Gap) + " to go"
				+ (run.FirstRed >= 0
					? data.BypassUnixMs > 0
						? ", past the signal at " + Metres(run.FirstRedAt) + " on the bypass"
						: ", the signal at " + Metres(run.FirstRedAt) + " protects it"
					: string.Empty) + ".";
		}

		/// <summary>Measures the requester's front, the target's facing end and the gap between them.</summary>
		private static void Measure(TrainBase requester, TrainBase target, Running run, bool runsReverse)
		{
			double front = requester.FrontCarTrackPosition;
			double targetRear, targetFront;
			ConsistControls.EndsOf(target, out targetRear, out targetFront);
			double facing = runsReverse ? targetRear : targetFront;
			run.RequesterEndPosition = front;
			run.TargetEndPosition = facing;
			run.Gap = Game.DispatcherDirection.DistanceAhead(facing, front, runsReverse);
			run.Rail = requester.FrontRail;
		}

		/// <summary>The procedure's conditions as they stand: the model, the target standing secured, both trains on
		/// one track facing each other, the end valves, the stopping distance and a clear track between them.</summary>
		private static List<RecoupleConditionData> Conditions(Connection connection, RecoupleData data, Running run, TrainBase requester, TrainBase target, bool runsReverse)
		{
			List<RecoupleConditionData> conditions = new List<RecoupleConditionData>();
			RecoupleConditionData model = data.Conditions?.FirstOrDefault(x => x != null && x.Kind == RecoupleConditionKind.CompatibleModels);
			conditions.Add(model?.Copy() ?? new RecoupleConditionData
			{
				Kind = RecoupleConditionKind.CompatibleModels,
				State = RecoupleConditionState.Met,
				Detail = data.Model
			});
			double targetSpeed = TargetSpeed(connection, data, target);
			string secured;
			bool isSecured = TargetSecured(connection, data, target, out secured);
			bool standing = Math.Abs(targetSpeed) < 0.5 / 3.6;
			conditions.Add(new RecoupleConditionData
			{
				Kind = RecoupleConditionKind.TargetSecured,
				State = standing && isSecured ? RecoupleConditionState.Met : RecoupleConditionState.NotMet,
				Detail = standing ? "standing, " + secured : "moving at " + Kph(targetSpeed)
			});
			bool targetAhead = Mid(target) > Mid(requester);
			bool facing = targetAhead != runsReverse;
			int requesterTrack = targetAhead ? requester.Cars[0].FrontAxle.Follower.TrackIndex : requester.Cars[requester.Cars.Length - 1].RearAxle.Follower.TrackIndex;
			int targetTrack = targetAhead ? target.Cars[target.Cars.Length - 1].RearAxle.Follower.TrackIndex : target.Cars[0].FrontAxle.Follower.TrackIndex;
			string misaligned = requesterTrack != targetTrack
				? data.TargetName + " is on Track " + targetTrack + ", " + data.RequesterName + " on Track " + requesterTrack
				: !facing || run.Gap < -1.0 ? data.TargetName + " is behind " + data.RequesterName + " the way it runs: route it to face the target first" : null;
			conditions.Add(new RecoupleConditionData
			{
				Kind = RecoupleConditionKind.Alignment,
				State = misaligned == null ? RecoupleConditionState.Met : RecoupleConditionState.NotMet,
				Detail = misaligned ?? "both on Track " + requesterTrack + ", " + data.TargetName + " " + Metres(run.Gap) + " ahead"
			});
			ConsistEnd requesterEnd = targetAhead ? ConsistEnd.Front : ConsistEnd.Rear;
			ConsistEnd targetEnd = targetAhead ? ConsistEnd.Rear : ConsistEnd.Front;
			string capacity = RecoupleRules.CapacityRefusal(data.RequesterName, ConsistChanges.MapOf(requester), data.TargetName, ConsistChanges.MapOf(target));
			EndValveData requesterValve = ConsistControls.RecordOf(data.RequesterId).Valve(requesterEnd);
			EndValveData targetValve = ConsistControls.RecordOf(data.TargetId).Valve(targetEnd);
			string blocked = capacity != null ? capacity.TrimEnd('.')
				: requesterValve.Override == EndValveOverride.Dispatcher ? ConsistControlRules.HeldByDispatcher(requesterEnd, requesterValve).TrimEnd('.') + " on " + data.RequesterName
				: targetValve.Override == EndValveOverride.Dispatcher ? ConsistControlRules.HeldByDispatcher(targetEnd, targetValve).TrimEnd('.') + " on " + data.TargetName
				: SeparationHolds.IsHeld(requester) || SeparationHolds.IsHeld(target) ? "a brake pipe separation is held" : null;
			conditions.Add(new RecoupleConditionData
			{
				Kind = RecoupleConditionKind.EndValves,
				State = blocked == null ? RecoupleConditionState.Met : RecoupleConditionState.NotMet,
				Detail = blocked ?? ConsistControlRules.ValveName(requesterEnd) + " of " + data.RequesterName + " to " + ConsistControlRules.ValveName(targetEnd).ToLowerInvariant() + " of " + data.TargetName
			});
			double toSafetyStop = run.Gap - 10.0;
			bool canStop = RecoupleRules.CanStopWithin(requester.CurrentSpeed, toSafetyStop, PlanningDeceleration);
			conditions.Add(new RecoupleConditionData
			{
				Kind = RecoupleConditionKind.StoppingDistance,
				State = canStop ? RecoupleConditionState.Met : RecoupleConditionState.NotMet,
				Detail = Metres(toSafetyStop) + " to the safety stop at " + Kph(requester.CurrentSpeed)
			});
			string between = TrainBetween(requester, target, run.RequesterEndPosition, run.TargetEndPosition, run.Rail);
			conditions.Add(new RecoupleConditionData
			{
				Kind = RecoupleConditionKind.ClearTrack,
				State = between == null ? RecoupleConditionState.Met : RecoupleConditionState.NotMet,
				Detail = between ?? (run.FirstRed >= 0 ? "no train between; the signal at " + Metres(run.FirstRedAt) + " protects the target's block" : "no train between")
			});
			return conditions;
		}

		/// <summary>The target's speed: from the train itself where this client runs it, otherwise as its own
		/// client last reported it.</summary>
		private static double TargetSpeed(Connection connection, RecoupleData data, TrainBase target)
		{
			if (target == null)
			{
				return double.NaN;
			}
			if (ReferenceEquals(target, TrainManagerBase.PlayerTrain) || HeldTrains.DrivenTrain(data.TargetId) != null || HeldTrains.IsStanding(data.TargetId))
			{
				return target.CurrentSpeed;
			}
			AllData client;
			if (!connection.Clients.TryGetValue(data.TargetId, out client) || client?.TrainData == null)
			{
				return target.CurrentSpeed;
			}
			return client.TrainData.Speed;
		}

		/// <summary>Whether the target stands secured, and in what words.</summary>
		private static bool TargetSecured(Connection connection, RecoupleData data, TrainBase target, out string words)
		{
			if (data.TargetKind == RecoupleTargetKind.Standing)
			{
				words = "standing secured with nobody at its controls";
				return true;
			}
			bool emergency, braked;
			if (ReferenceEquals(target, TrainManagerBase.PlayerTrain) || HeldTrains.DrivenTrain(data.TargetId) != null)
			{
				emergency = target.Handles.EmergencyBrake.Actual;
				braked = target.Handles.Brake.Actual > 0;
			}
			else
			{
				AllData client;
				TrainData reported = connection.Clients.TryGetValue(data.TargetId, out client) ? client?.TrainData : null;
				emergency = reported != null && reported.EmergencyBrake;
				braked = (reported?.BrakeNotch ?? 0) > 0;
			}
			if (data.TargetKind == RecoupleTargetKind.Driven && HoldsSecured(data.TargetId))
			{
				words = "held standing for the recoupling";
				return true;
			}
			words = emergency ? "emergency brake on" : braked ? "brake on" : "brakes released";
			return emergency || braked || data.TargetKind == RecoupleTargetKind.Driven;
		}

		/// <summary>The train standing on <paramref name="rail"/> between the two trains' ends, in words; null when
		/// there is none.</summary>
		private static string TrainBetween(TrainBase requester, TrainBase target, double from, double to, int rail)
		{
			double low = Math.Min(from, to) + 0.5;
			double high = Math.Max(from, to) - 0.5;
			if (!(high > low))
			{
				return null;
			}
			List<TrainBase> trains;
			lock (Program.TrainManager.TrainsLock)
			{
				trains = Program.TrainManager.Trains.ToList();
			}
			foreach (TrainBase train in trains)
			{
				if (train == null || ReferenceEquals(train, requester) || ReferenceEquals(train, target) || train.State != TrainState.Available || train.Cars == null || train.Cars.Length == 0)
				{
					continue;
				}
				if (Program.MultiplayerAiHostMode && train.IsPlayerTrain)
				{
					continue;
				}
				if (train.Type == TrainType.Ai && !train.MultiplayerPlacedFromNetwork)
				{
					continue;
				}
				if (train.FrontRail != rail && train.RearRail != rail)
				{
					continue;
				}
				double trainLow = Math.Min(train.FrontCarTrackPosition, train.RearCarTrackPosition);
				double trainHigh = Math.Max(train.FrontCarTrackPosition, train.RearCarTrackPosition);
				if (trainHigh < low || trainLow > high)
				{
					continue;
				}
				return ConsistControls.NameOf(train, ConsistControls.IdOf(train)) + " stands between them, at " + Metres(trainLow) + "-" + Metres(trainHigh);
			}
			return null;
		}

		private static int NearestRedBetween(double front, double facing, bool runsReverse)
		{
			int red;
			double at;
			FirstRedBetween(front, facing, runsReverse, out red, out at);
			return red;
		}

		/// <summary>The nearest section showing a stop aspect between the train's front and the target's facing end,
		/// and where it is; -1 and NaN when there is none.</summary>
		private static void FirstRedBetween(double front, double facing, bool runsReverse, out int red, out double at)
		{
			red = -1;
			at = double.NaN;
			Section[] sections = Program.CurrentRoute?.Sections;
			if (sections == null || double.IsNaN(front) || double.IsNaN(facing))
			{
				return;
			}
			double limit = Game.DispatcherDirection.DistanceAhead(facing, front, runsReverse);
			double nearest = double.PositiveInfinity;
			for (int i = 1; i < sections.Length; i++)
			{
				Section section = sections[i];
				if (section == null || section.Invisible || section.CurrentAspect < 0 || section.Aspects == null || section.CurrentAspect >= section.Aspects.Length || section.Aspects[section.CurrentAspect].Speed != 0.0)
				{
					continue;
				}
				double ahead = Game.DispatcherDirection.DistanceAhead(section.TrackPosition, front, runsReverse);
				if (ahead > -0.5 && !(ahead >= limit) && !(ahead >= nearest))
				{
					nearest = ahead;
					red = i;
					at = section.TrackPosition;
				}
			}
		}

		private static bool Passed(int section, double front, bool runsReverse)
		{
			double position = AiSignalReading.PositionOf(Program.CurrentRoute?.Sections, section);
			return !double.IsNaN(position) && Game.DispatcherDirection.DistanceAhead(position, front, runsReverse) < 0.0;
		}

		private static void Align(Connection connection, RecoupleData data, Running run, double elapsed)
		{
			int here = connection.Data.ID;
			if (data.CouplingHostId != here)
			{
				return;
			}
			TrainBase requester = run.Requester;
			TrainBase target = run.Target;
			bool targetReady = data.TargetKind == RecoupleTargetKind.Player
				? data.TargetId == here && target != null
				: target != null && (HeldTrains.DrivenTrain(data.TargetId) != null || HeldTrains.IsStanding(data.TargetId));
			if (requester?.Cars == null || !targetReady || !connection.IsOperatorTrainLiveInSimulation(requester))
			{
				return;
			}
			Hold(data.Serial, requester, MultiplayerHandleHold.Secured());
			if (data.TargetKind == RecoupleTargetKind.Player)
			{
				// the player's own train is the other half of the coupling: its controls are locked and the
				// player is told once why
				HoldPlayer(data, run, target);
			}
			bool runsReverse = requester.CurrentDirection == TrackDirection.Reverse;
			Measure(requester, target, run, runsReverse);
			// the two are measured standing still for two seconds before the alignment is judged
			run.StandFor = Math.Abs(requester.CurrentSpeed) < 0.05 && Math.Abs(target.CurrentSpeed) < 0.05 ? run.StandFor + elapsed : 0.0;
			if (run.StandFor < 2.0)
			{
				return;
			}
			run.M.HandOffOffsetMetres = double.IsNaN(data.Measurements?.SafetyStopGapMetres ?? double.NaN) ? double.NaN : Math.Abs(run.Gap - data.Measurements.SafetyStopGapMetres);
			run.M.RequesterCars = requester.Cars.Length;
			run.M.TargetCars = target.Cars.Length;
			string refusal = Math.Abs(run.Gap - 10.0) > 3.5
				? data.TargetName + " is " + Metres(run.Gap) + " from " + data.RequesterName + " in the game that couples them, not at the safety stop." : null;
			if (refusal != null)
			{
				SecureEverything(data, run);
				Report(connection, data, run, RecoupleStatus.StuckFailsafe, refusal, refusal);
			}
			else
			{
				bool targetAhead = Mid(target) > Mid(requester);
				run.M.RequesterEnd = targetAhead ? ConsistEnd.Front : ConsistEnd.Rear;
				run.M.TargetEnd = targetAhead ? ConsistEnd.Rear : ConsistEnd.Front;
				Report(connection, data, run, RecoupleStatus.PreparingCoupling,
					"Both trains are in this game (client " + here + "), " + Metres(run.Gap) + " apart, " + Metres(run.M.HandOffOffsetMetres) + " from where the safety stop left them: preparing the coupling"
					+ " -- the couplers verified, an adapter fitted and unlocked if one is required, the connecting end valves opened.", null);
			}
		}

		/// <summary>Keeps the prepared train standing while the host prepares the coupling, and keeps measuring
		/// the gap.</summary>
		private static void Prepare(RecoupleData data, Running run)
		{
			TrainBase requester = run.Requester;
			TrainBase target = run.Target;
			if (requester?.Cars == null)
			{
				return;
			}
			Hold(data.Serial, requester, MultiplayerHandleHold.Secured());
			if (data.TargetKind == RecoupleTargetKind.Player)
			{
				HoldPlayer(data, run, target);
			}
			if (target?.Cars != null)
			{
				Measure(requester, target, run, requester.CurrentDirection == TrackDirection.Reverse);
			}
		}

		/// <summary>Holds the player's own train, the target, with its controls locked until the procedure lets go,
		/// and tells the player once.</summary>
		private static void HoldPlayer(RecoupleData data, Running run, TrainBase train)
		{
			if (train == null)
			{
				return;
			}
			if (train.MultiplayerRecoupleHold == null)
			{
				Hold(data.Serial, train, MultiplayerHandleHold.Secured());
			}
			if (run.PlayerTold)
			{
				return;
			}
			run.PlayerTold = true;
			MultiplayerMessages.Show(data.RequesterName + " is recoupling to your train: your controls are locked until the recoupling is done.", MessageColor.Orange);
			Program.FileSystem.AppendToLogFile("multiplayer: the player's train is held for recoupling #" + data.Serial + " with " + data.RequesterName + ": controls locked.", true);
			MultiplayerTestMetrics.Emit("recouple_player_held", new (string, object)[]
			{
				("serial", data.Serial),
				("trainId", data.TargetId)
			});
		}

		/// <summary>Creeps toward the stationary target at the coupling speed until the train stands in contact,
		/// tries again up to three creeps while the couplers do not reach, then connects the two once the meeting
		/// end valves are open; it secures the trains standing if the target moves or the two run into each
		/// other.</summary>
		private static void Couple(Connection connection, RecoupleData data, Running run, double elapsed)
		{
			TrainBase requester = run.Requester;
			TrainBase target = run.Target;
			if (requester?.Cars == null || target?.Cars == null)
			{
				return;
			}
			if (data.TargetKind == RecoupleTargetKind.Player)
			{
				HoldPlayer(data, run, target);
			}
			bool runsReverse = requester.CurrentDirection == TrackDirection.Reverse;
			Measure(requester, target, run, runsReverse);
			double requesterSpeed = Math.Abs(requester.CurrentSpeed);
			if (Math.Abs(target.CurrentSpeed) >= 0.5 / 3.6)
			{
				string words = data.TargetName + " moved (" + Kph(target.CurrentSpeed) + ") during the coupling approach: stopped and secured.";
				SecureEverything(data, run);
				Report(connection, data, run, RecoupleStatus.StuckFailsafe, words, words);
			}
			else if (run.Gap < -0.5)
			{
				string words = data.RequesterName + " ran into " + data.TargetName + " (" + Metres(-run.Gap) + " overlap): stopped and secured.";
				SecureEverything(data, run);
				Report(connection, data, run, RecoupleStatus.StuckFailsafe, words, words);
			}
			else
			{
				if (double.IsNaN(run.M.ContactSpeedKph) && run.Gap <= 1.0)
				{
					run.M.ContactSpeedKph = requesterSpeed * 3.6;
				}
				if (!run.ContactReported && run.Creeping && (double.IsNaN(run.M.CouplingMaxSpeedKph) || requesterSpeed * 3.6 > run.M.CouplingMaxSpeedKph))
				{
					run.M.CouplingMaxSpeedKph = requesterSpeed * 3.6; // the fastest the train is at while it is creeping in
				}
				if (!run.ContactReported)
				{
					if (!run.Creeping)
					{
						run.Attempts++;
						run.Creeping = true;
						run.CreepStand = 0.0;
						run.CreepSeconds = 0.0;
						run.CreepStill = 0.0;
						run.CreepMoved = false;
						Report(connection, data, run, run.Status, "Creep " + run.Attempts + " of 3 to contact with " + data.TargetName + ": " + Metres(run.Gap) + ".", null);
						MultiplayerTestMetrics.Emit("recouple_creep", new (string, object)[]
						{
							("serial", data.Serial),
							("attempt", run.Attempts),
							("gap", run.Gap)
						});
					}
					// the test stops the creep 2 metres short at its chosen approach speed
					double stopShort = !double.IsNaN(TestStopShortAtMph) && Math.Abs(data.ApproachMph - TestStopShortAtMph) < 0.05
						? 2.0
						: 0.0;
					int power;
					bool brake, emergency;
					RecoupleRules.CreepHandles(requester.CurrentSpeed, run.Gap - stopShort, CreepServiceDeceleration, data.CouplingMph, out power, out brake, out emergency);
					Hold(data.Serial, requester, new MultiplayerHandleHold
					{
						Power = power,
						Brake = brake ? ServiceNotch(requester) : 0,
						Emergency = emergency,
						Reverser = run.CreepReverser
					});
					run.CreepSeconds += elapsed;
					bool standing = requesterSpeed < 0.05 && (emergency || run.Gap <= 0.85);
					if (requesterSpeed >= 0.05)
					{
						run.CreepMoved = true;
					}
					run.CreepStand = standing ? run.CreepStand + elapsed : 0.0;
					run.CreepStill = requesterSpeed < 0.05 ? run.CreepStill + elapsed : 0.0;
					// the creep ends once the train has stood a second in contact (or on its emergency brake), or has
					// stood still eight seconds after moving, or as long as a red signal's holding distance if it never moved
					bool holdAtStop = run.CreepStand >= 1.0;
					if (holdAtStop || run.CreepStill >= (run.CreepMoved ? 8.0 : HeldAtRedWithin))
					{
						Hold(data.Serial, requester, MultiplayerHandleHold.Secured());
						run.Creeping = false;
						// the reach of the couplers at the ahead train's last car
						bool targetAhead = Mid(target) > Mid(requester);
						TrainBase followed = targetAhead ? target : requester;
						double allowed = ConsistControlRules.AllowedGap(followed.Cars[followed.Cars.Length - 1].Coupler?.MaximumDistanceBetweenCars ?? 0.0);
						RecoupleRules.CreepOutcome outcome = RecoupleRules.AfterCreep(run.Gap, allowed, run.Attempts);
						MultiplayerTestMetrics.Emit("recouple_creep_stood", new (string, object)[]
						{
							("serial", data.Serial),
							("attempt", run.Attempts),
							("gap", run.Gap),
							("allowed", allowed),
							("outcome", outcome.ToString())
						});
						if (outcome == RecoupleRules.CreepOutcome.Stuck)
						{
							string words = run.Gap < -0.5
								? data.RequesterName + " ran into " + data.TargetName + " (" + Metres(-run.Gap) + " overlap): stopped and secured."
								: "Not in contact with " + data.TargetName + " after " + run.Attempts + " creeps (" + Metres(run.Gap) + " apart, the couplers reach " + Metres(allowed) + "): stopped and secured, never run at again.";
							SecureEverything(data, run);
							Report(connection, data, run, RecoupleStatus.StuckFailsafe, words, words);
						}
						else if (outcome == RecoupleRules.CreepOutcome.Backoff)
						{
							// the hold stays on, and the next frame starts the next creep
							return;
						}
						else
						{
							run.ContactReported = true;
							run.M.ContactGapMetres = run.Gap;
							// the ends that meet: the follower's front, the ahead train's rear
							run.M.RequesterEnd = targetAhead ? ConsistEnd.Front : ConsistEnd.Rear;
							run.M.TargetEnd = targetAhead ? ConsistEnd.Rear : ConsistEnd.Front;
							// the cars that meet
							CarBase requesterCar = targetAhead ? requester.Cars[0] : requester.Cars[requester.Cars.Length - 1];
							CarBase targetCar = targetAhead ? target.Cars[target.Cars.Length - 1] : target.Cars[0];
							CouplerSounds.Contact(targetAhead ? targetCar : requesterCar, targetAhead ? requesterCar : targetCar, Math.Max(0.05, double.IsNaN(run.M.ContactSpeedKph) ? 0.0 : run.M.ContactSpeedKph / 3.6));
							run.M.PipeRequesterBeforeKpa = (requesterCar.CarBrake?.BrakePipe?.CurrentPressure ?? double.NaN) / 1000.0;
							run.M.PipeTargetBeforeKpa = (targetCar.CarBrake?.BrakePipe?.CurrentPressure ?? double.NaN) / 1000.0;
							Report(connection, data, run, run.Status,
							"Contact with " + data.TargetName + " at " + Kph(run.M.ContactSpeedKph / 3.6) + ", standing " + Metres(run.Gap) + (data.Coupling == null || data.Coupling.Pneumatic == PneumaticCompatibility.Continuous ? " apart: opening the meeting valves." : " apart: the meeting valves stay closed, no pneumatic continuity; connecting mechanically."), null);
							MultiplayerTestMetrics.Emit("recouple_contact", new (string, object)[]
							{
								("serial", data.Serial),
								("gap", run.Gap),
								("speedKph", run.M.ContactSpeedKph),
								("attempts", run.Attempts),
								("pipeRequesterKpa", run.M.PipeRequesterBeforeKpa),
								("pipeTargetKpa", run.M.PipeTargetBeforeKpa)
							});
						}
					}
				}
				else
				{
					Hold(data.Serial, requester, MultiplayerHandleHold.Secured());
					// the two are connected once both meeting end valves are open; a pair with no pneumatic
					// continuity is connected mechanically without waiting for them
					EndValveState here_ = ConsistControls.RecordOf(data.RequesterId).Valve(run.M.RequesterEnd).Effective;
					EndValveState there = ConsistControls.RecordOf(data.TargetId).Valve(run.M.TargetEnd).Effective;
					bool pneumatic = data.Coupling == null || data.Coupling.Pneumatic == PneumaticCompatibility.Continuous;
					if (!run.CouplingAsked && (!pneumatic || here_ == EndValveState.Open && there == EndValveState.Open))
					{
						string refusal = Connect(connection, data, run, requester, target);
						if (refusal != null)
						{
							SecureEverything(data, run);
							Report(connection, data, run, RecoupleStatus.StuckFailsafe, refusal, refusal);
						}
					}
				}
			}
		}

		/// <summary>Connects the two trains' ends at the standstill: the survivor keeps its train id and the
		/// absorbed train goes away.</summary>
		/// <returns>why the connection was refused or failed; null once the two are one train</returns>
		private static string Connect(Connection connection, RecoupleData data, Running run, TrainBase requester, TrainBase target)
		{
			bool targetAhead = Mid(target) > Mid(requester);
			TrainBase ahead = targetAhead ? target : requester;
			CouplingSide requesterSide, targetSide;
			ConnectFacts connectFacts = new ConnectFacts
			{
				InSession = true,
				ByDispatcher = true,
				OwnName = data.RequesterName,
				OwnSpeed = requester.CurrentSpeed,
				Found = true,
				OtherName = data.TargetName,
				OtherSpeed = target.CurrentSpeed,
				Gap = run.Gap,
				AllowedGap = ConsistControlRules.AllowedGap(ahead.Cars[ahead.Cars.Length - 1].Coupler?.MaximumDistanceBetweenCars ?? 0.0),
				Permission = CouplingPermission.NotNeeded,
				OwnEnd = run.M.RequesterEnd,
				OwnValve = ConsistControls.RecordOf(data.RequesterId).Valve(run.M.RequesterEnd).Effective,
				OtherEnd = run.M.TargetEnd,
				OtherValve = ConsistControls.RecordOf(data.TargetId).Valve(run.M.TargetEnd).Effective,
				// the meeting ends' adapters
				Coupling = CouplerAdapters.Judge(
					requester, data.RequesterId, data.RequesterName, run.M.RequesterEnd,
					target, data.TargetId, data.TargetName, run.M.TargetEnd,
					out requesterSide, out targetSide),
				EngineRefusal = CouplerAdapterRules.EngineRefusal(data.RequesterName, requester.TrainFolder, data.TargetName, target.TrainFolder)
			};
			string refusal = ConsistControlRules.ConnectRefusal(connectFacts);
			if (refusal != null)
			{
				return "Connect refused: " + refusal;
			}
			// the player's own train survives a recoupling to it, so its player keeps the train id
			bool survivorIsPlayer = data.TargetKind == RecoupleTargetKind.Player;
			TrainBase survivor = survivorIsPlayer ? target : requester;
			TrainBase absorbed = survivorIsPlayer ? requester : target;
			int survivorId = survivorIsPlayer ? data.TargetId : data.RequesterId;
			int absorbedId = survivorIsPlayer ? data.RequesterId : data.TargetId;
			bool absorbedAhead = Mid(absorbed) > Mid(survivor);
			AllData absorbedClient;
			connection.Clients.TryGetValue(absorbedId, out absorbedClient);
			int before = survivor.Cars.Length + absorbed.Cars.Length;
			// the cars the connection absorbs, and their keys
			run.Absorbed = new HashSet<CarBase>(absorbed.Cars);
			run.AbsorbedKeys = absorbed.Cars.Where(c => c != null).ToDictionary(c => c, c => c.CarKey);
			run.AbsorbedAhead = absorbedAhead;
			run.ExpectedCars = before;
			// the bodies the tug test must leave intact
			run.ExpectedBodies = CouplerFailures.Bodies(survivor) + CouplerFailures.Bodies(absorbed);
			run.CouplingAsked = true;
			ConsistChanges.Coupling = new ConsistChanges.HostedCoupling
			{
				Serial = data.Serial,
				SurvivorId = survivorId,
				AbsorbedId = absorbedId,
				SurvivorIsPlayer = survivorIsPlayer,
				Survivor = survivor,
				Absorbed = absorbed,
				AbsorbedAhead = absorbedAhead,
				AbsorbedLast = absorbedClient?.TrainData ?? TrainPositionSender.Describe(absorbed, 0.0)
			};
			try
			{
				// the absorbed train's cars join the survivor, and what is left of it is disposed
				survivor.Couple(absorbed, absorbedAhead, CouplerAdapters.LinkOf(connectFacts.Coupling));
				absorbed.Dispose();
			}
			finally
			{
				ConsistChanges.Coupling = null;
			}
			int after = survivor.Cars.Length;
			if (after != before)
			{
				return "The engine's coupling left " + after + " cars, " + before + " expected.";
			}
			run.Combined = survivor;
			run.M.CombinedCars = survivor.Cars.Length;
			// the holds on the separate trains end here
			Release(data.Serial, false);
			// the combined train is held while the brakes are validated, the tug test runs and it is verified
			Hold(data.Serial, survivor, MultiplayerHandleHold.Secured());
			Report(connection, data, run, RecoupleStatus.Connected,
				"Connected: " + data.RequesterName + " and " + data.TargetName + " are one train of " + survivor.Cars.Length + " pieces ("
				+ ConsistCars.Describe(ConsistChanges.MapOf(survivor)) + "), " + (survivorIsPlayer ? data.TargetName : data.RequesterName) + " keeping its id.", null);
			MultiplayerTestMetrics.Emit("recouple_connected", new (string, object)[]
			{
				("serial", data.Serial),
				("survivor", survivorId),
				("absorbed", absorbedId),
				("cars", survivor.Cars.Length),
				("map", ConsistCars.Describe(ConsistChanges.MapOf(survivor))),
				("gap", run.Gap)
			});
			return null;
		}

		/// <summary>The index of the boundary between the two trains' parts once they are one: the car after
		/// which the one part ends.</summary>
		private static int JointOf(Running run)
		{
			TrainBase combined = run.Combined;
			if (combined?.Cars == null || run.Absorbed == null)
			{
				return -1;
			}
			for (int i = 0; i + 1 < combined.Cars.Length; i++)
			{
				if (run.Absorbed.Contains(combined.Cars[i]) != run.Absorbed.Contains(combined.Cars[i + 1]))
				{
					return i;
				}
			}
			return -1;
		}

		/// <summary>The end-to-end gap between the cars at <paramref name="i"/> and <paramref name="i"/>+1 of a
		/// train, from their axle positions.</summary>
		private static double GapAfter(TrainBase train, int i)
		{
			CarBase behind = train.Cars[i];
			CarBase ahead = train.Cars[i + 1];
			double rear = behind.RearAxle.Follower.TrackPosition - behind.RearAxle.Position - 0.5 * behind.Length;
			double front = ahead.FrontAxle.Follower.TrackPosition - ahead.FrontAxle.Position + 0.5 * ahead.Length;
			return rear - front;
		}

		/// <summary>A car's brake pipe pressure scaled to the <paramref name="working"/> pressure of the driver's
		/// car, so pipes of different normal pressures compare.</summary>
		private static double PipeInCabTerms(CarBase car, double working)
		{
			BrakePipe pipe = car?.CarBrake?.BrakePipe;
			if (pipe == null)
			{
				return 0.0;
			}
			return working <= 0.0 || pipe.NormalPressure <= 0.0 || pipe.NormalPressure == working ? pipe.CurrentPressure : pipe.CurrentPressure / pipe.NormalPressure * working;
		}

		/// <summary>The brake check over the combined train: the service brake held for three seconds, then the
		/// brake pipe across the joint, the cylinders, the valves and the coupler judged.</summary>
		private static void ValidateBrakes(Connection connection, RecoupleData data, Running run, double elapsed)
		{
			TrainBase train = run.Combined;
			if (train?.Cars == null)
			{
				return;
			}
			if (run.Status == RecoupleStatus.Connected)
			{
				if (data.Status != RecoupleStatus.Connected)
				{
					return; // the host has not taken up the connection yet
				}
				run.CheckSeconds = 0.0;
				Report(connection, data, run, RecoupleStatus.BrakeValidation, "Validating the brakes: the service brake on, the brake pipe across the joint read from the engine.", null);
				return;
			}
			// the service brake on
			Hold(data.Serial, train, new MultiplayerHandleHold { Power = 0, Brake = ServiceNotch(train), Emergency = false });
			run.CheckSeconds += elapsed;
			int joint = JointOf(run);
			RecoupleBrakeSample sample = new RecoupleBrakeSample
			{
				PipePa = train.Cars.Select(c => PipeInCabTerms(c, train.Cars[Math.Max(0, Math.Min(train.DriverCar, train.Cars.Length - 1))]?.CarBrake?.BrakePipe?.NormalPressure ?? 0.0)).ToArray(),
				CylinderPa = train.Cars.Select(c => c.CarBrake?.BrakeCylinder?.CurrentPressure ?? 0.0).ToArray(),
				CylinderServiceMaximumPa = train.Cars.Select(c => c.CarBrake?.BrakeCylinder?.ServiceMaximumPressure ?? 0.0).ToArray(),
				JointIndex = joint,
				ValvesOpen = (data.Coupling == null || data.Coupling.Pneumatic == PneumaticCompatibility.Continuous) && (joint < 0 || train.PipeConnectedAfter(joint)),
				CouplerConnected = joint >= 0 && train.Cars[joint].Coupler?.ConnectedCar == train.Cars[joint + 1],
				Seconds = run.CheckSeconds
			};
			if (run.CheckSeconds < 3.0)
			{
				return;
			}
			bool done;
			string failure = RecoupleRules.JudgeBrakes(sample, out done);
			if (!done)
			{
				return;
			}
			// the pipe either side of the joint, told as the requester's and the target's
			bool requesterAhead = !run.AbsorbedAhead;
			if (joint >= 0)
			{
				double pipeAhead = sample.PipePa[joint];
				double pipeBehind = sample.PipePa[joint + 1];
				bool survivorAhead = data.TargetKind == RecoupleTargetKind.Player ? !requesterAhead : requesterAhead;
				run.M.PipeRequesterAfterKpa = (survivorAhead ? pipeAhead : pipeBehind) / 1000.0;
				run.M.PipeTargetAfterKpa = (survivorAhead ? pipeBehind : pipeAhead) / 1000.0;
			}
			run.M.PipeSpreadKpa = (sample.PipePa.Max() - sample.PipePa.Min()) / 1000.0;
			run.M.CylinderLowestRatio = RecoupleRules.LowestCylinderRatio(sample);
			MultiplayerTestMetrics.Emit("recouple_brakes", new (string, object)[]
			{
				("serial", data.Serial),
				("ok", failure == null),
				("reason", failure ?? string.Empty),
				("joint", joint),
				("pipeAheadKpa", joint >= 0 ? sample.PipePa[joint] / 1000.0 : double.NaN),
				("pipeBehindKpa", joint >= 0 ? sample.PipePa[joint + 1] / 1000.0 : double.NaN),
				("spreadKpa", run.M.PipeSpreadKpa),
				("cylinderLowest", run.M.CylinderLowestRatio),
				("seconds", run.CheckSeconds),
				("pipeAheadOwnKpa", joint >= 0 ? (train.Cars[joint].CarBrake?.BrakePipe?.CurrentPressure ?? double.NaN) / 1000.0 : double.NaN),
				("pipeBehindOwnKpa", joint >= 0 ? (train.Cars[joint + 1].CarBrake?.BrakePipe?.CurrentPressure ?? double.NaN) / 1000.0 : double.NaN),
				("pipeJoined", joint < 0 || train.PipeConnectedAfter(joint)),
				("controls", string.Join(",", train.Cars.Select(c => c.BrakeControl.ToString()).Distinct()))
			});
			if (failure != null)
			{
				SecureEverything(data, run); // the combined train held standing
				Report(connection, data, run, RecoupleStatus.StuckFailsafe, "Brake validation failed: " + failure, "Brake validation failed: " + failure);
			}
			else
			{
				run.TugPowerSeconds = double.NaN; // re-measured at the pull
				run.TugFrontStart = double.NaN;
				Report(connection, data, run, RecoupleStatus.TugTest, "Brakes validated: the brake pipe "
					+ RecoupleRules.Kpa(run.M.PipeRequesterAfterKpa * 1000.0) + " and " + RecoupleRules.Kpa(run.M.PipeTargetAfterKpa * 1000.0) + " either side of the joint, "
					+ RecoupleRules.Kpa(run.M.PipeSpreadKpa * 1000.0) + " across the train; every cylinder at "
					+ (run.M.CylinderLowestRatio * 100.0).ToString("0", CultureInfo.InvariantCulture) + "% or more of its service maximum."
					+ " Tug test: power notch 1 against the service brake.", null);
			}
		}

		/// <summary>The tug test: power notch 1 against the train's service brake for three seconds (eight at
		/// most), the movement and the joint's gap measured during the pull, then the train secured, allowed to
		/// settle and the result judged.</summary>
		private static void Tug(Connection connection, RecoupleData data, Running run, double elapsed)
		{
			TrainBase train = run.Combined;
			if (train?.Cars == null)
			{
				return;
			}
			int joint = JointOf(run);
			double gap = joint >= 0 ? GapAfter(train, joint) : double.NaN;
			if (double.IsNaN(run.TugFrontStart))
			{
				run.TugFrontStart = train.FrontCarTrackPosition;
				run.M.TugGapBeforeMetres = gap;
				run.TugMaxMove = 0.0;
				run.TugGapMin = double.PositiveInfinity;
				run.TugGapMax = double.NegativeInfinity;
				run.TugPowerReached = 0;
				run.TugDone = false;
				run.TugSettle = 0.0;
				run.TugPullingSent = false;
				run.TugSlackHeard = false;
			}
			if (!run.TugDone)
			{
				// the pull goes away from the joint: against the way the requester crept in, or away from the
				// absorbed part for a player's train
				ReverserPosition pullReverser = data.TargetKind == RecoupleTargetKind.Player
						? run.AbsorbedAhead ? ReverserPosition.Reverse : ReverserPosition.Forwards
						: run.CreepReverser == ReverserPosition.Reverse ? ReverserPosition.Forwards
						: ReverserPosition.Reverse;
				Hold(data.Serial, train, new MultiplayerHandleHold { Power = 1, Brake = ServiceNotch(train), Emergency = false, Reverser = pullReverser });
				run.TugPowerReached = Math.Max(run.TugPowerReached, train.Handles.Power.Actual);
				if (train.Handles.Power.Actual >= 1)
				{
					run.TugPowerSeconds = (double.IsNaN(run.TugPowerSeconds) ? 0.0 : run.TugPowerSeconds) + elapsed;
				}
				if (!run.TugPullingSent && !double.IsNaN(run.TugPowerSeconds) && run.TugPowerSeconds >= 0.3)
				{
					run.TugPullingSent = true;
					CouplerFailures.RecouplePulling(SurvivorId(data), data.Serial, train);
				}
				run.TugMaxMove = Math.Max(run.TugMaxMove, Math.Abs(train.FrontCarTrackPosition - run.TugFrontStart));
				if (!double.IsNaN(gap))
				{
					run.TugGapMin = Math.Min(run.TugGapMin, gap);
					run.TugGapMax = Math.Max(run.TugGapMax, gap);
					// the slack taken up across the joint is heard once per pull
					if (train.Handles.Power.Actual >= 1)
					{
						run.TugSlackHeard = CouplerSoundEvents.SlackMeasured(train, joint, run.M.TugGapBeforeMetres, gap,
							run.TugPowerSeconds, run.TugSlackHeard,
							"recoupling #" + data.Serial + "'s tug test");
					}
				}
				bool pulledLongEnough = !double.IsNaN(run.TugPowerSeconds) && run.TugPowerSeconds >= 3.0;
				bool lostACar = train.Cars.Length != run.ExpectedCars;
				if (!pulledLongEnough && !lostACar && run.Since < 8.0)
				{
					return; // the pull continues until it has lasted long enough (or a car has parted)
				}
				run.TugDone = true;
				Hold(data.Serial, train, MultiplayerHandleHold.Secured());
				return;
			}
			// the train settles against its brake before the result is judged
			run.TugSettle += elapsed;
			run.TugMaxMove = Math.Max(run.TugMaxMove, Math.Abs(train.FrontCarTrackPosition - run.TugFrontStart));
			if (run.TugSettle < 1.5)
			{
				return;
			}
			run.M.TugNotch = 1;
			run.M.TugSeconds = double.IsNaN(run.TugPowerSeconds) ? 0.0 : run.TugPowerSeconds;
			run.M.TugMovementMetres = run.TugMaxMove;
			run.M.TugGapMinMetres = double.IsInfinity(run.TugGapMin) ? double.NaN : run.TugGapMin;
			run.M.TugGapMaxMetres = double.IsInfinity(run.TugGapMax) ? double.NaN : run.TugGapMax;
			run.M.TugGapAfterMetres = gap;
			run.M.CouplerMinMetres = joint < 0 ? double.NaN : train.Cars[joint].Coupler?.MinimumDistanceBetweenCars ?? double.NaN;
			run.M.CouplerMaxMetres = joint < 0 ? double.NaN : train.Cars[joint].Coupler?.MaximumDistanceBetweenCars ?? double.NaN;
			bool carsIntact = train.Cars.Length == run.ExpectedCars;
			RecoupleTugSample sample = new RecoupleTugSample
			{
				// a lost car always counts below the expected number of bodies
				ExpectedCars = run.ExpectedBodies,
				Cars = carsIntact ? run.ExpectedBodies : Math.Min(CouplerFailures.Bodies(train), run.ExpectedBodies - 1),
				CouplerConnected = joint >= 0 && train.Cars[joint].Coupler?.ConnectedCar == train.Cars[joint + 1],
				PowerReached = run.TugPowerReached,
				Seconds = run.M.TugSeconds,
				MovementMetres = run.TugMaxMove,
				GapMinMetres = run.M.TugGapMinMetres,
				GapMaxMetres = run.M.TugGapMaxMetres,
				CouplerMinMetres = run.M.CouplerMinMetres,
				CouplerMaxMetres = run.M.CouplerMaxMetres
			};
			string failure = RecoupleRules.JudgeTug(sample);
			CouplerFailures.RecoupleTugDone(SurvivorId(data), data.Serial, train, failure, run.M);
			MultiplayerTestMetrics.Emit("recouple_tug", new (string, object)[]
			{
				("serial", data.Serial),
				("ok", failure == null),
				("reason", failure ?? string.Empty),
				("notch", 1),
				("powerReached", run.TugPowerReached),
				("seconds", run.M.TugSeconds),
				("movement", run.TugMaxMove),
				("gapBefore", run.M.TugGapBeforeMetres),
				("gapMin", run.M.TugGapMinMetres),
				("gapMax", run.M.TugGapMaxMetres),
				("gapAfter", gap),
				("couplerMin", run.M.CouplerMinMetres),
				("couplerMax", run.M.CouplerMaxMetres),
				("cars", train.Cars.Length)
			});
			if (failure != null)
			{
				SecureEverything(data, run);
				Report(connection, data, run, RecoupleStatus.StuckFailsafe, "Tug test failed: " + failure, "Tug test failed: " + failure);
			}
			else
			{
				Report(connection, data, run, RecoupleStatus.Verification, "Tug test passed: notch 1 for " + run.M.TugSeconds.ToString("0.0", CultureInfo.InvariantCulture)
					+ " s, moved " + Metres(run.TugMaxMove) + ", the joint " + Metres(run.M.TugGapMinMetres) + " to " + Metres(run.M.TugGapMaxMetres)
					+ " (coupler " + Metres(run.M.CouplerMinMetres) + " to " + Metres(run.M.CouplerMaxMetres) + "). Verifying the combined consist.", null);
			}
		}

		/// <summary>The combined train held standing and verified; for a player's train the player is moved to the
		/// Post-Coupling Cab first. Only then is the train released.</summary>
		private static void Verify(Connection connection, RecoupleData data, Running run)
		{
			TrainBase train = run.Combined;
			if (train?.Cars == null)
			{
				return;
			}
			Hold(data.Serial, train, MultiplayerHandleHold.Secured());
			if (run.Since < 2.0)
			{
				return; // the train settles a moment after the tug test
			}
			string failure = run.CabAsked ? null : ConsistControls.VerifyCombined(train);
			if (!run.CabAsked)
			{
				MultiplayerTestMetrics.Emit("recouple_verified", new (string, object)[]
				{
					("serial", data.Serial),
					("ok", failure == null),
					("reason", failure ?? string.Empty),
					("cars", train.Cars.Length),
					("map", ConsistCars.Describe(ConsistChanges.MapOf(train)))
				});
			}
			if (failure != null)
			{
				string words = "The combined consist failed its verification: " + failure;
				SecureEverything(data, run);
				Report(connection, data, run, RecoupleStatus.StuckFailsafe, words, words);
				return;
			}
			bool playerTarget = data.TargetKind == RecoupleTargetKind.Player;
			if (playerTarget && !PostCouplingCab(connection, data, run, train))
			{
				return; // the cab is still being taken
			}
			// verified: the combined train is released
			Release(data.Serial, true);
			Report(connection, data, run, RecoupleStatus.Verified,
				playerTarget
					? "Verified: whole cars with their trucks, every car following the train. " + data.TargetName
					+ " is handed back to its player with full controls: " + train.Cars.Length + " pieces, on its emergency brake, driven from "
					+ (string.IsNullOrEmpty(run.CabWords) ? "the cab it had" : run.CabWords) + "."
					: "Verified: whole cars with their trucks, every car following the train. The procedure lets go of " + data.RequesterName + " for "
					+ RecoupleRules.PostControlText(data.PostControl) + ".", null);
			if (playerTarget)
			{
				MultiplayerMessages.Show(data.RequesterName + " is coupled to your train: " + train.Cars.Length + " pieces, brakes validated, tug test passed. Your train, your controls.", MessageColor.Green);
			}
		}

		/// <summary>Moves the player to the Post-Coupling Cab of the combined train: the car the dispatcher selected,
		/// or the one <see cref="CabSwitching.PostCouplingCab"/> chooses. Returns whether the verification may go on.</summary>
		private static bool PostCouplingCab(Connection connection, RecoupleData data, Running run, TrainBase train)
		{
			if (run.CabDone)
			{
				return true;
			}
			if (run.CabFailure != null)
			{
				string words = "The player could not be moved to the Post-Coupling Cab: " + run.CabFailure;
				SecureEverything(data, run);
				Report(connection, data, run, RecoupleStatus.StuckFailsafe, words, words);
				return false;
			}
			if (run.CabAsked)
			{
				return false;
			}
			// the dispatcher's selected car: on the requester's train it is found among the absorbed cars
			int wanted = -1;
			if (data.PostCab == RecouplePostCab.Selected)
			{
				CarBase selected = data.PostCabTrainId == data.RequesterId ? run.AbsorbedKeys?.FirstOrDefault(e => e.Value == data.PostCabCarKey).Key : null;
				wanted = data.PostCabTrainId != data.RequesterId ? data.PostCabCarKey : selected != null ? selected.CarKey : -2;
			}
			string how = "the dispatcher's selected car was not among the cars taken in";
			int index = wanted == -2 ? -1 : CabSwitching.PostCouplingCab(train, wanted, out how);
			if (index < 0)
			{
				run.CabFailure = how + ".";
				return false;
			}
			run.CabKey = train.Cars[index].CarKey;
			run.CabWords = "car " + ConsistControls.CarLabel(train, index) + "'s cab ("
				+ CarGrouping.ModelOf(train.Cars[index].FolderOfCar) + ", " + how + ")";
			Program.FileSystem.AppendToLogFile("multiplayer: recoupling #" + data.Serial + ": the Post-Coupling Cab is " + run.CabWords + ".", true);
			MultiplayerTestMetrics.Emit("recouple_post_cab", new (string, object)[]
			{
				("serial", data.Serial),
				("car", index),
				("key", run.CabKey),
				("how", how),
				("active", index == train.DriverCar)
			});
			if (index == train.DriverCar)
			{
				run.CabDone = true;
				return true;
			}
			run.CabAsked = true;
			string strong = CabSwitching.Request(train, index, CabTransferTrigger.Recouple,
				"recoupling #" + data.Serial, (done, text) => { run.CabDone = done; run.CabFailure = done ? null : text ?? "no reason given"; }, null);
			if (strong != null)
			{
				run.CabFailure = strong;
			}
			return false;
		}

		/// <summary>Once a procedure has failed, the trains stay held where the procedure left them; holds whose
		/// train has gone away are dropped.</summary>
		private static void HoldFailed(Connection connection, RecoupleData data, Running run)
		{
			HashSet<TrainBase> trains;
			if (!Holding.TryGetValue(data.Serial, out trains))
			{
				return;
			}
			foreach (TrainBase train in trains.ToList())
			{
				if (train == null || train.State == TrainState.Disposed || train.State == TrainState.Pending)
				{
					trains.Remove(train); // gone, or not holdable
				}
				else
				{
					train.MultiplayerRecoupleHold = MultiplayerHandleHold.Secured();
				}
			}
		}

		/// <summary>Holds every train this client has in the procedure secured where it stands: the combined train
		/// once there is one, otherwise the requester, and the player's own target train.</summary>
		private static void SecureEverything(RecoupleData data, Running run)
		{
			int here = Program.Connection?.Data?.ID ?? -1;
			if (run.Combined != null)
			{
				Hold(data.Serial, run.Combined, MultiplayerHandleHold.Secured());
			}
			else if (run.Requester?.Cars != null)
			{
				Hold(data.Serial, run.Requester, MultiplayerHandleHold.Secured());
			}
			if (run.Combined == null && data.TargetKind == RecoupleTargetKind.Player && data.TargetId == here && run.Target?.MultiplayerRecoupleHold != null && RecoupleRules.HoldsTarget(RecoupleStatus.StuckFailsafe, data.TargetKind))
			{
				Hold(data.Serial, run.Target, MultiplayerHandleHold.Secured());
			}
		}

		/// <summary>Holds <paramref name="train"/> with the procedure's handle positions, remembered per procedure.</summary>
		private static void Hold(int serial, TrainBase train, MultiplayerHandleHold hold)
		{
			if (train == null)
			{
				return;
			}
			train.MultiplayerRecoupleHold = hold;
			HashSet<TrainBase> standing;
			if (!Holding.TryGetValue(serial, out standing))
			{
				Holding[serial] = standing = new HashSet<TrainBase>();
			}
			standing.Add(train);
		}

		/// <summary>Takes the holds of a procedure away; with <paramref name="safely"/> the player's own train is
		/// left on its emergency brake, awaiting neutral handles.</summary>
		private static void Release(int serial, bool safely)
		{
			HashSet<TrainBase> standing;
			if (!Holding.TryGetValue(serial, out standing))
			{
				return;
			}
			Holding.Remove(serial);
			foreach (TrainBase train in standing)
			{
				if (train == null)
				{
					continue;
				}
				train.MultiplayerRecoupleHold = null;
				if (safely && train.State != TrainState.Disposed && train.State != TrainState.Pending && ReferenceEquals(train, TrainManagerBase.PlayerTrain))
				{
					// the player takes the train back from its emergency brake, so it cannot roll away
					EmergencyBrakeMonitor.Noting(train, EmergencyBrakeCause.HandleReset);
					if (!train.Handles.EmergencyBrake.Driver)
					{
						train.Handles.EmergencyBrake.Apply();
					}
					train.MultiplayerAwaitingNeutral = true;
				}
			}
		}

		/// <summary>The service brake notch a held train is kept at: 1 for an air brake handle, the maximum notch
		/// otherwise.</summary>
		private static int ServiceNotch(TrainBase train) => train.Handles.Brake is AirBrakeHandle ? 1 : Math.Max(1, train.Handles.Brake.MaximumNotch);


		private static void Report(Connection connection, RecoupleData data, Running run, RecoupleStatus status, string detail, string reason)
		{
			bool changed = run.Status != status;
			run.Status = status;
			if (changed)
			{
				run.Since = 0.0;
				run.StandFor = 0.0;
			}
			run.SinceReport = 0.0;
			RecoupleData copy = new RecoupleData
			{
				Serial = data.Serial,
				RequesterId = data.RequesterId,
				TargetId = data.TargetId,
				Status = status,
				Detail = detail ?? string.Empty,
				Reason = reason ?? string.Empty,
				DistanceMetres = run.Gap,
				RequesterEndPosition = run.RequesterEndPosition,
				TargetEndPosition = run.TargetEndPosition,
				RailIndex = run.Rail,
				RequesterSpeedKph = Math.Abs(run.Requester?.CurrentSpeed ?? 0.0) * 3.6,
				Attempts = run.Attempts,
				BypassNeeded = run.FirstRed >= 0 || run.Bypassed.Count > 0,
				BypassSection = run.FirstRed >= 0 ? run.FirstRed : run.Bypassed.Count > 0 ? run.Bypassed.Min() : -1,
				BypassSignalPosition = run.FirstRed >= 0 ? run.FirstRedAt : AiSignalReading.PositionOf(Program.CurrentRoute?.Sections, run.Bypassed.Count > 0 ? run.Bypassed.Min() : -1),
				BypassUsed = run.BypassUsed,
				Conditions = run.Conditions ?? new List<RecoupleConditionData>(),
				Measurements = run.M.Copy(),
				PostCabFittedKey = run.CabDone ? run.CabKey : -1,
				PostCabWords = run.CabDone ? run.CabWords ?? string.Empty : string.Empty
			};
			connection.SendData(PacketBuilder.Init().SetType(PacketType.CLIENT_RECOUPLE_PROGRESS).AddData(new RecoupleBookData
			{
				SessionUnixMs = book.SessionUnixMs,
				Recouples = new List<RecoupleData> { copy }
			}).Build());
			if (!changed)
			{
				return;
			}
			Program.FileSystem.AppendToLogFile("multiplayer: recoupling #" + data.Serial + " of " + data.RequesterName + " to " + data.TargetName + ": "
				+ RecoupleRules.StatusText(status) + " -- " + detail, true);
			MultiplayerTestMetrics.Emit("recouple_step", new (string, object)[]
			{
				("serial", data.Serial),
				("status", status.ToString()),
				("detail", detail),
				("reason", reason ?? string.Empty),
				("gap", run.Gap),
				("speedKph", copy.RequesterSpeedKph),
				("attempts", run.Attempts),
				("bypassUsed", run.BypassUsed)
			});
			if (status == RecoupleStatus.StuckFailsafe)
			{
				MultiplayerMessages.ShowBriefly("Recoupling #" + data.Serial + " failed: " + reason, MessageColor.Orange);
			}
		}

		/// <summary>The id of the train that survives a recoupling: the target's one when it is the player's
		/// train, the requester's otherwise.</summary>
		private static int SurvivorId(RecoupleData data) => data.TargetKind == RecoupleTargetKind.Player ? data.TargetId : data.RequesterId;

		private static double Mid(TrainBase train)
		{
			double rear, front;
			ConsistControls.EndsOf(train, out rear, out front);
			return 0.5 * (rear + front);
		}

		private static string Metres(double metres) => RecoupleRules.Metres(metres);

		/// <summary>A speed for the procedure's step list: in km/h when it is known, "?" when it is not.</summary>
		private static string Kph(double speed) => double.IsNaN(speed) ? "?" : (Math.Abs(speed) * 3.6).ToString("0.0", CultureInfo.InvariantCulture) + " km/h";

		/// <summary>What this client has done so far for a procedure it runs the steps of.</summary>
		private sealed class Running
		{
			internal int Serial;
			internal RecoupleStatus Status;
			internal double Since;
			internal double SinceReport;
			internal double StandFor;
			internal List<RecoupleConditionData> Conditions;
			internal TrainBase Requester;
			internal TrainBase Target;
			internal bool BypassUsed;
			internal bool ApproachDriven;
			internal RecoupleApproachState Approach;
			internal int Attempts;
			internal bool Creeping;
			internal bool ContactReported;
			internal bool CouplingAsked;
			internal double CreepStand;
			internal double CreepSeconds;
			internal double CreepStill;
			internal bool CreepMoved;
			internal TrainBase Combined;
			internal HashSet<CarBase> Absorbed;
			internal bool AbsorbedAhead;
			internal int ExpectedCars;
			internal int ExpectedBodies;
			internal double CheckSeconds;
			internal double TugMaxMove;
			internal int TugPowerReached;
			internal bool TugDone;
			internal double TugSettle;
			internal bool PlayerTold;
			internal bool TugPullingSent;
			internal bool TugSlackHeard;
			internal Dictionary<CarBase, int> AbsorbedKeys;
			internal bool CabAsked;
			internal bool CabDone;
			internal string CabFailure;
			internal double SinceConditions = double.PositiveInfinity;
			internal RecoupleMeasurementsData M = new RecoupleMeasurementsData();
			internal double TargetAnchor = double.NaN;
			internal ReverserPosition CreepReverser = ReverserPosition.Forwards;
			internal readonly HashSet<int> Bypassed = new HashSet<int>();
			internal int Passing = -1;
			internal int FirstRed = -1;
			internal double FirstRedAt = double.NaN;
			internal double Gap = double.NaN;
			internal double RequesterEndPosition = double.NaN;
			internal double TargetEndPosition = double.NaN;
			internal int Rail = -1;
			internal double TugPowerSeconds = double.NaN;
			internal double TugFrontStart = double.NaN;
			internal double TugGapMin = double.PositiveInfinity;
			internal double TugGapMax = double.NegativeInfinity;
			internal int CabKey = -1;
			internal string CabWords = string.Empty;
		}
	}
}
