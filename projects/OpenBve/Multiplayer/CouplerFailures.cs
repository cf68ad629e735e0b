using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Multiplayer.Data;
using Multiplayer.Diagnostics;
using OpenBveApi.Colors;
using OpenBveApi.Trains;
using TrainManager;
using TrainManager.Brake;
using TrainManager.BrakeSystems;
using TrainManager.Car;
using TrainManager.Handles;
using TrainManager.Trains;

namespace OpenBve.Multiplayer {
	/// <summary>
	/// The train-separation and recoupling workflow: mechanical failures, the engine-reported separation, and the
	/// slow tug test that verifies each unverified joint for the server are sent from here.
	/// </summary>
	internal static class CouplerFailures {
		/// <summary>The separation this game last made through the one path, pending the engine's report.</summary>
		internal static Separation Separating;
		/// <summary>the tug test this game is making right now, if any; one at a time.</summary>
		private static Tug running;
		/// <summary>The player's pull being watched as a tug test, if any; at most one.</summary>
		private static Tug detecting;
		private static bool detectedAwaitsPowerOff;

		/// <summary>The power notch a tug test pulls with.</summary>
		private const int TugNotch = 1;
		/// <summary>How long a tug test holds the power, in seconds.</summary>
		private const double TugSeconds = 3.0;
		/// <summary>How long a tug test may run in all before it is judged, in seconds.</summary>
		private const double TugTimeoutSeconds = 8.0;
		/// <summary>How long the train settles on the brakes before the verdict, in seconds.</summary>
		private const double TugSettleSeconds = 1.5;
		/// <summary>The speed below which a train counts as standing for a tug test, in m/s.</summary>
		private const double TugMaximumSpeed = 0.1388888888888889;
		/// <summary>The brake notch a tug test needs at least.</summary>
		private const int TugMinimumBrake = 1;
		/// <summary>How long the power must be held before a pull is reported, in seconds.</summary>
		private const double TugPullingMinimumSeconds = 0.3;
		/// <summary>How often a moving watched train is sampled, in seconds.</summary>
		private const double SampleInterval = 0.1;

		internal sealed class Separation {
			internal int FailureSerial;
			internal TrainBase Train;
			internal int TrainId;
			internal bool Own;
			internal bool Charged;
			internal double AheadKpa = double.NaN;
			internal double BehindKpa = double.NaN;
		}

		/// <summary><b>True</b> if the last tug test passed.</summary>
		internal static bool LastTugPassed;

		internal static void Reset() {
			if(running?.Train != null) {
				running.Train.MultiplayerRecoupleHold = null;
			}
			Book = new CouplerBookData();
			Separating = null;
			Samples.Clear();
			detecting = null;
			running = null;
			detectedAwaitsPowerOff = false;
			LastTugText = string.Empty;
			LastTugAt = DateTime.MinValue;
		}

		/// <summary>Reads the server's coupler book.</summary>
		internal static void Note(CouplerBookData data) {
			if(data == null) {
				return;
			}
			int own = Program.Connection?.Data?.ID ?? -1;
			HashSet<int> before = new HashSet<int>(Book.JointsOf(own)
				.Where(j => j.State == CouplerJointState.Verified)
				.Select(j => j.Serial));
			Book = data;
			/* log the joints of this game's train the server has newly verified */
			foreach(CouplerJointData joint in Book.JointsOf(own)) {
				if(joint.State == CouplerJointState.Verified && !before.Contains(joint.Serial)) {
					Program.FileSystem.AppendToLogFile("multiplayer: the server has verified the coupling " +
						CouplerRules.JointText(joint.FrontCar, joint.RearCar) + " (" + joint.VerifiedBy + ").", true);
				}
			}
			MultiplayerTestMetrics.Emit("coupler_book", new (string, object)[] {
				("joints", string.Join(";", Book.Joints
					.Select(j => j.Serial + ":" + j.TrainId + ":" + j.FrontCar + "|" + j.RearCar + ":" +
						CouplerRules.StateText(j.State) + (j.Watched ? ":watched" : "")))),
				("separations", string.Join(";", Book.Separations
					.Select(s => s.Serial + ":" + s.TrainId + "/" + s.SeparatedId + ":" + s.FrontCar + "|" +
						s.RearCar + (s.PressureLoss ? ":emg" : "") + (s.ResolvedUnixMs > 0 ? ":resolved" : "")))),
				("enabled", Book.Settings?.Enabled ?? false)
			});
			CouplerSoundEvents.CouplerBookArrived(Book);
		}

		/// <summary>The joints of a train in the server's book.</summary>
		internal static List<CouplerJointData> JointsOf(int trainId) {
			return Book.JointsOf(trainId);
		}

		/// <summary>The index of the joint between two specific cars, or <b>-1</b> if there is no such direct joint.</summary>
		internal static int IndexOf(TrainBase train, CouplerJointData joint) {
			if(train?.Cars == null || joint == null) {
				return -1;
			}
			return ConsistControlRules.JointIndex(ConsistChanges.MapOf(train), joint.FrontKey, joint.RearKey);
		}

		/// <summary>The separation an operator alert is worded about — the latest this game has seen for that train.</summary>
		internal static CouplerSeparationData SeparationOf(int trainId) {
			List<CouplerSeparationData> separations = Book.Separations;
			return separations == null ? null :
				separations.LastOrDefault(s => s != null && (s.TrainId == trainId || s.SeparatedId == trainId));
		}

		/// <summary>Refuses a recouple before a separation has been worked off; otherwise draws no line.</summary>
		internal static string RecoupleRefusal(TrainBase own, int ownId, int otherId) {
			if(own == null || otherId < 0) {
				return null;
			}
			List<CouplerSeparationData> separations = Book.Separations;
			CouplerSeparationData open = separations?.LastOrDefault(s => s != null && s.ResolvedUnixMs == 0 &&
				((s.TrainId == ownId && s.SeparatedId == otherId) || (s.TrainId == otherId && s.SeparatedId == ownId)));
			if(open == null) {
				return null;
			}
			/* the train must stand on its brakes before the separated section is recoupled */
			if(own.Handles.Brake.Driver < 1 && !own.Handles.EmergencyBrake.Driver) {
				return "Secure your train first: apply the brakes before recoupling the separated section.";
			}
			return null;
		}

		/// <summary>Applies a failure the server made happen.</summary>
		internal static void Command(Connection connection, CouplerCommandData command) {
			if(command == null || (object)connection?.Data == null) {
				return;
			}
			if(command.Kind == CouplerCommandKind.Separate) {
				Separate(connection, command);
			}
		}

		/// <summary>The train a consist command names: your own (unless this game is an AI host) or a hosted train.</summary>
		private static TrainBase TrainOf(Connection connection, int trainId, out bool own) {
			own = !Program.MultiplayerAiHostMode && trainId == connection.Data.ID;
			return own ? TrainManagerBase.PlayerTrain : ConsistControls.HostedTrain(connection, trainId);
		}

		/// <summary>Parts the train at a joint, exactly as if someone had uncoupled it — and says so.</summary>
		private static void Separate(Connection connection, CouplerCommandData command) {
			bool own;
			TrainBase train = TrainOf(connection, command.TrainId, out own);
			int i = -1;
			string reason = train?.Cars == null || train.Cars.Length < 2 ? "Train " + command.TrainId + " is not a train this game drives." : null;
			if(reason == null) {
				if((i = ConsistControlRules.JointIndex(ConsistChanges.MapOf(train), command.FrontKey, command.RearKey)) < 0) {
					reason = ConsistControlRules.NoSuchJoint(ConsistCars.DescribeKey(command.FrontKey), ConsistCars.DescribeKey(command.RearKey));
				}
			}
			if(reason == null && SeparationHolds.IsHeld(train)) {
				reason = "Brake pipe separated — EMG held: the train is held for a separation already.";
			}
			if(reason != null) {
				Program.FileSystem.AppendToLogFile("multiplayer: mechanical failure #" + command.RequestId + " could not be made here: " + reason, true);
				MultiplayerTestMetrics.Emit("coupler_separate_refused", new (string, object)[] {
					("serial", command.RequestId),
					("trainId", command.TrainId),
					("reason", reason)
				});
				connection.SendData(PacketBuilder.Init().SetType(PacketType.COUPLER_COMMAND).AddData(new CouplerCommandData {
					Kind = CouplerCommandKind.Separated, RequestId = command.RequestId, TrainId = command.TrainId,
					JointSerial = command.JointSerial, Done = false, Refusal = reason
				}).Build());
				return;
			}
			CarBase front = train.Cars[i];
			CarBase rear = train.Cars[i + 1];
			double pipeCut = front.CarBrake?.BrakePipe?.CurrentPressure ?? double.NaN;
			double pipeKeep = rear.CarBrake?.BrakePipe?.CurrentPressure ?? double.NaN;
			bool electronic = front.CarBrake is ElectricCommandBrake || rear.CarBrake is ElectricCommandBrake;
			bool charged = CouplerRules.PipeCharged(command.ValvesOpen, pipeCut, front.CarBrake?.BrakePipe?.NormalPressure ?? 0, pipeKeep,
				rear.CarBrake?.BrakePipe?.NormalPressure ?? 0, electronic);
			string cutAhead = ConsistControls.CarLabel(train, i);
			string keptBehind = ConsistControls.CarLabel(train, i + 1);
			double speed = train.CurrentSpeed;
			int carsBefore = train.Cars.Length;
			/* the failure parts the train through the uncouple path the game already has, with the brake behaviour
			   the charged pipe calls for; each coupler's own behaviour is put back afterwards */
			List<KeyValuePair<CarBase, UncouplingBehaviour>> spared = train.Cars.Where(c => c?.Coupler != null)
				.Select(c => new KeyValuePair<CarBase, UncouplingBehaviour>(c, c.Coupler.UncouplingBehaviour)).ToList();
			foreach(KeyValuePair<CarBase, UncouplingBehaviour> saved in spared) {
				saved.Key.Coupler.UncouplingBehaviour = charged ? UncouplingBehaviour.Emergency : UncouplingBehaviour.Chained;
			}
			Separating = new Separation {
				FailureSerial = command.RequestId, Train = train, TrainId = command.TrainId, Own = own,
				Charged = charged, AheadKpa = pipeCut / 1000.0, BehindKpa = pipeKeep / 1000.0
			};
			ConsistChanges.HostedCut cut = null;
			TrainBase fragment;
			CouplerSoundEvents.FailureBegins(TugPulling(train), speed, charged);
			try {
				if(own) {
					/* the player's own train: the part of it ahead of the failure runs off, the part this game drives stops */
					bool aheadRuns = train.DriverCar > i;
					CarBase carAhead = aheadRuns ? train.Cars[i] : train.Cars[i + 1];
					if(aheadRuns) {
						train.Cars[i + 1].Uncouple(true, false);
					} else {
						train.Cars[i].Uncouple(false, true);
					}
					fragment = carAhead.baseTrain;
				} else {
					/* a hosted train: cut through the same path a driver's cut takes */
					bool aheadSeparate = UncoupleRules.SeparatedAhead(UncoupleSide.Ahead, i, train.DriverCar);
					cut = new ConsistChanges.HostedCut {
						TrainId = command.TrainId, Train = train, Ahead = aheadSeparate, By = "mechanical failure",
						CouplerFailureSerial = command.RequestId, CouplerPipeCharged = charged,
						CouplerPipeAheadKpa = pipeCut / 1000.0, CouplerPipeBehindKpa = pipeKeep / 1000.0
					};
					ConsistChanges.LastHostedCut = null;
					ConsistChanges.Cutting = cut;
					if(aheadSeparate) {
						train.Cars[i + 1].Uncouple(true, false);
					} else {
						train.Cars[i].Uncouple(false, true);
					}
					fragment = cut.Cut;
				}
			} finally {
				CouplerSoundEvents.FailureEnds();
				Separating = null;
				ConsistChanges.Cutting = null;
				foreach(KeyValuePair<CarBase, UncouplingBehaviour> saved in spared) {
					saved.Key.Coupler.UncouplingBehaviour = saved.Value;
				}
			}
			if(!own && ConsistChanges.LastHostedCut != cut) {
				Program.FileSystem.AppendToLogFile("multiplayer: mechanical failure #" + command.RequestId +
					": the joint parted, but the engine did not report both parts.", true);
			}
			string alert = own ? CouplerRules.OperatorAlert(cutAhead, keptBehind, charged) : string.Empty;
			if(own) {
				MultiplayerMessages.Show(alert, MessageColor.Red);
			}
			Program.FileSystem.AppendToLogFile("multiplayer: TRAIN SEPARATION " + CouplerRules.JointText(cutAhead, keptBehind) +
				" of " + (own ? "the player's train" : "hosted train " + command.TrainId) + " at " +
				(Math.Abs(speed) * 3.6).ToString("0.0", CultureInfo.InvariantCulture) + " km/h (the server's mechanical failure #" +
				command.RequestId + "); brake pipe at the joint " + Kpa(pipeCut) + " / " + Kpa(pipeKeep) +
				(charged ? ": connected and charged, both sections in emergency." : ": no pressure-loss emergency."), true);
			MultiplayerTestMetrics.Emit("coupler_separated", new (string, object)[] {
				("serial", command.RequestId),
				("trainId", command.TrainId),
				("own", own),
				("joint", command.JointSerial),
				("front", cutAhead),
				("rear", keptBehind),
				("speed", speed),
				("speedMph", Math.Abs(speed) / 0.44704),
				("charged", charged),
				("valvesOpen", command.ValvesOpen),
				("pipeAheadKpa", pipeCut / 1000.0),
				("pipeBehindKpa", pipeKeep / 1000.0),
				("carsBefore", carsBefore),
				("cars", train.Cars.Length),
				("cutCars", fragment?.Cars?.Length ?? 0),
				("remainingEmergency", train.Handles.EmergencyBrake.Driver || train.Handles.EmergencyBrake.Safety),
				("cutEmergency", fragment != null && (fragment.Handles.EmergencyBrake.Driver || fragment.Handles.EmergencyBrake.Safety)),
				("remainingHold", train.MultiplayerSeparationHold),
				("cutHold", fragment?.MultiplayerSeparationHold ?? false),
				("pipeRemainingKpa", (train.Cars[0].CarBrake?.BrakePipe?.CurrentPressure ?? double.NaN) / 1000.0),
				("pipeCutKpa", (fragment?.Cars?[0].CarBrake?.BrakePipe?.CurrentPressure ?? double.NaN) / 1000.0),
				("alert", alert),
				("cutId", ConsistChanges.AdoptedIdOf(fragment))
			});
		}

		private static string Kpa(double pa) {
			return double.IsNaN(pa) ? "?" : (pa / 1000.0).ToString("0", CultureInfo.InvariantCulture) + " kPa";
		}

		/// <summary><b>True</b> while a tug test of this game's is pulling <paramref name="train"/>; the failure's coupler
		/// exemption must hold through it.</summary>
		private static bool TugPulling(TrainBase train) {
			if(running != null && running.Train == train && !running.Done) {
				return true;
			}
			return detecting != null && detecting.Train == train && !detecting.Done || RecoupleProcedure.InTugTest(train);
		}

		// --- sampling and the tug test ---

		/// <summary>Every frame: the sampling for the faults, and the tug test in progress.</summary>
		internal static void Update(double elapsed) {
			Connection connection = Program.Connection;
			if(connection?.Data == null) {
				return;
			}
			try {
				SampleWatched(connection, elapsed);
				if(running != null) {
					Step(connection, running, elapsed, true);
				} else if(!Program.MultiplayerAiHostMode) {
					Detect(connection, elapsed);
				}
			} catch(Exception ex) {
				Program.FileSystem.AppendToLogFile("multiplayer: coupler failures faulted here: " + ex, true);
				if(running?.Train != null) {
					running.Train.MultiplayerRecoupleHold = null;
				}
				detecting = null;
				running = null;
			}
		}

		/// <summary>Samples the trains that have a watched joint and reports their motion to the server.</summary>
		private static void SampleWatched(Connection connection, double elapsed) {
			HashSet<int> watched = new HashSet<int>(Book.Joints.Where(j => j != null && j.Watched)
				.Select(j => j.TrainId));
			foreach(int trainId in Samples.Keys.Where(id => !watched.Contains(id)).ToList()) {
				Samples.Remove(trainId);
			}
			foreach(int trainId in watched) {
				TrainBase train = TrainOf(connection, trainId, out bool own);
				if(train?.Cars == null || train.Cars.Length == 0) {
					continue;
				}
				if(!Samples.TryGetValue(trainId, out Sampled sampled)) {
					Samples[trainId] = sampled = new Sampled { Quiet = true };
				}
				bool moving = Math.Abs(train.CurrentSpeed) > 0.02 || train.Handles.Power.Actual > 0;
				if(!moving && sampled.Quiet) {
					/* stationary and nothing is pulling it: nothing is sent, and the sample starts over when something pulls */
					sampled.Since = 0;
					continue;
				}
				sampled.Since += elapsed;
				if(moving && sampled.Since < SampleInterval) {
					continue;
				}
				double pull = 0;
				double mass = 0;
				foreach(CarBase car in train.Cars) {
					if(car == null) {
						continue;
					}
					mass += car.CurrentMass;
					double a = car.TractionModel?.CurrentAcceleration ?? 0;
					if(a > 0) {
						pull += a * car.CurrentMass;
					}
				}
				connection.SendData(PacketBuilder.Init().SetType(PacketType.COUPLER_COMMAND).AddData(new CouplerCommandData {
					Kind = CouplerCommandKind.Telemetry, TrainId = trainId,
					Speed = train.CurrentSpeed,
					Acceleration = train.Specs.CurrentAverageAcceleration,
					PowerNotch = train.Handles.Power.Actual,
					MaximumPowerNotch = train.Handles.Power.MaximumNotch,
					TractionForceN = pull,
					MassKg = mass,
					Seconds = Math.Min(sampled.Since, 0.5)
				}).Build());
				sampled.Since = 0;
				sampled.Quiet = !moving;
			}
		}

		/// <summary>Starts a tug test for the joint the player has selected, at once.</summary>
		internal static void TugPressed() {
			string refusal = TugRefusal(out CouplerJointData _);
			if(refusal == null) {
				refusal = StartTug();
			}
			if(refusal == null) {
				return;
			}
			MultiplayerMessages.Show(refusal, MessageColor.Orange);
			Program.FileSystem.AppendToLogFile("multiplayer: tug test refused: " + refusal, true);
			MultiplayerTestMetrics.Emit("tug_refused", new (string, object)[] { ("reason", refusal) });
		}

		/// <summary><b>True</b> while a tug test is being made.</summary>
		internal static bool TugRunning => running != null;

		/// <summary>A live readout of the tug test in progress; empty when none is.</summary>
		internal static string TugProgress() {
			Tug t = running;
			if(t == null) {
				return string.Empty;
			}
			return t.Done
				? "Settling on the brakes before the tug test is judged…"
				: "Tug test: notch " + TugNotch + " against the brakes, " +
					t.PowerSeconds.ToString("0.0", CultureInfo.InvariantCulture) + " s of " +
					TugSeconds.ToString("0.0", CultureInfo.InvariantCulture) + " s";
		}

		/// <summary>The unverified joints on the <b>player's own</b> train that a pull would be testing, the direction
		/// standing in it picks, and the newest of them.</summary>
		private static List<CouplerJointData> UnderTest(TrainBase own, int ownId, ReverserPosition? reverser, out ReverserPosition pull, out CouplerJointData newest) {
			pull = ReverserPosition.Forwards;
			newest = null;
			List<CouplerJointData> unverified = JointsOf(ownId)
				.Where(j => j.State == CouplerJointState.Unverified && IndexOf(own, j) >= 0).ToList();
			if(unverified.Count == 0) {
				return unverified;
			}
			if(reverser.HasValue) {
				if(reverser.Value == ReverserPosition.Neutral) {
					return new List<CouplerJointData>();
				}
				pull = reverser.Value;
			} else {
				/* the newest of the unverified joints picks the direction: one at or behind the driver's car is pulled
				   away from forwards, one ahead of it in reverse; every other joint is tested only if it lies the same way */
				newest = unverified.OrderBy(j => j.Serial).Last();
				pull = IndexOf(own, newest) >= own.DriverCar ? ReverserPosition.Forwards : ReverserPosition.Reverse;
			}
			bool behind = pull == ReverserPosition.Forwards;
			List<CouplerJointData> tested = unverified
				.Where(j => (IndexOf(own, j) >= own.DriverCar) == behind).OrderBy(j => j.Serial).ToList();
			newest = tested.LastOrDefault();
			return tested;
		}

		/// <summary>The single refusal a joint pull must get on the player's own train, or <b>null</b> to start.</summary>
		internal static string TugRefusal(out CouplerJointData newest) {
			newest = null;
			TrainBase own = TrainManagerBase.PlayerTrain;
			if(!ConsistControls.InSession || own?.Cars == null) {
				return "The tug test is for multiplayer sessions: a coupling is verified by the server.";
			}
			if(running != null) {
				return "A tug test is already being made.";
			}
			int ownId = Program.Connection.Data.ID;
			UnderTest(own, ownId, null, out _, out newest);
			if(newest == null) {
				return "There is no unverified coupling on your train to test: couple first (after a separation, recouple both sections).";
			}
			if(Math.Abs(own.CurrentSpeed) >= TugMaximumSpeed) {
				return CouplerRules.TugMoving(own.CurrentSpeed);
			}
			if(own.MultiplayerSignalHold || own.MultiplayerSeparationHold || own.MultiplayerRecoupleHold != null || own.MultiplayerImmobilized) {
				return "The train is held: a tug test needs the controls.";
			}
			if(own.Handles.Brake.Driver < TugMinimumBrake && !own.Handles.EmergencyBrake.Driver) {
				return "Apply the brakes first: the tug test pulls against them.";
			}
			return null;
		}

		private static string StartTug() {
			TrainBase own = TrainManagerBase.PlayerTrain;
			int ownId = Program.Connection.Data.ID;
			List<CouplerJointData> tested = UnderTest(own, ownId, null, out ReverserPosition pull, out CouplerJointData newest);
			if(tested.Count == 0) {
				return "There is no unverified coupling on your train to test: couple first (after a separation, recouple both sections).";
			}
			running = NewTug(own, ownId, TugTestSource.Player, tested, newest, pull);
			/* the test pulls against the service brake, not the emergency brake */
			if(own.Handles.EmergencyBrake.Driver) {
				own.Handles.EmergencyBrake.Release();
			}
			string started = "Tug test: power notch " + TugNotch + " against the brakes for " +
				TugSeconds.ToString("0", CultureInfo.InvariantCulture) + " s, pulling " +
				(pull == ReverserPosition.Forwards ? "forwards" : "in reverse") + " away from the coupling " +
				CouplerRules.JointText(running.FrontCar, running.RearCar) + ".";
			MultiplayerMessages.ShowBriefly(started, MessageColor.White);
			Program.FileSystem.AppendToLogFile("multiplayer: " + started + " Joints under test: " +
				string.Join(", ", tested.Select(j => "#" + j.Serial)) + ".", true);
			MultiplayerTestMetrics.Emit("tug_started", new (string, object)[] {
				("source", "player"),
				("joints", string.Join(",", tested.Select(j => j.Serial))),
				("pull", pull.ToString()),
				("front", running.FrontCar),
				("rear", running.RearCar),
				("cars", own.Cars.Length)
			});
			return null;
		}

		/// <summary>A new tug test of this game's own on <paramref name="train"/>.</summary>
		private static Tug NewTug(TrainBase train, int trainId, TugTestSource source, List<CouplerJointData> tested, CouplerJointData newest, ReverserPosition pull) {
			Tug t = new Tug {
				Train = train, TrainId = trainId, Source = source,
				Joints = tested.Select(j => j.Serial).ToList(),
				Newest = newest?.Serial ?? 0,
				Pull = pull,
				FrontStart = train.FrontCarTrackPosition,
				FrontCar = newest?.FrontCar ?? string.Empty,
				RearCar = newest?.RearCar ?? string.Empty,
				ExpectedCars = train.Cars.Length,
				ExpectedBodies = Bodies(train)
			};
			int i = IndexOf(train, newest);
			if(i >= 0) {
				t.GapBefore = GapAfter(train, i);
			}
			return t;
		}

		internal static int Bodies(TrainBase train) {
			if(train?.Cars == null) {
				return 0;
			}
			bool[] numbered = CarGrouping.NumberedCars(ConsistChanges.MapOf(train), ConsistControls.HeadsOf(train));
			/* counted by the numbered bodies when there is a body map, else by the outline of the cars */
			return numbered == null
				? TrainOutline.CountCars(train.Cars.Select(car => car.Length))
				: numbered.Count(n => n);
		}

		private static double GapAfter(TrainBase train, int i) {
			CarBase a = train.Cars[i];
			CarBase b = train.Cars[i + 1];
			double aRear = a.RearAxle.Follower.TrackPosition - a.RearAxle.Position - 0.5 * a.Length;
			double bFront = b.FrontAxle.Follower.TrackPosition - b.FrontAxle.Position + 0.5 * b.Length;
			return aRear - bFront;
		}

		/// <summary>The notch a cab holds on the brakes while it judges: notch 1 for an air brake handle, else the
		/// highest brake notch (at least 1).</summary>
		private static int ServiceNotch(TrainBase train) {
			return train.Handles.Brake is AirBrakeHandle ? 1 : Math.Max(1, train.Handles.Brake.MaximumNotch);
		}

		private static void Step(Connection connection, Tug t, double elapsed, bool holds) {
			TrainBase train = t.Train;
			if(train?.Cars == null || train.State == TrainState.DisposePending || train.State == TrainState.Bogus) {
				/* gone out of the simulation: nothing is left to judge on */
				running = null;
				return;
			}
			CouplerJointData joint = JointsOf(t.TrainId).FirstOrDefault(j => j.Serial == t.Newest);
			int i = IndexOf(train, joint);
			double gap = i >= 0 ? GapAfter(train, i) : double.NaN;
			if(!t.Done) {
				if(holds) {
					/* power held against the brakes, in the direction away from the joint */
					train.MultiplayerRecoupleHold = new MultiplayerHandleHold {
						Power = TugNotch, Brake = ServiceNotch(train), Emergency = false, Reverser = t.Pull
					};
				}
				Measure(t, train, i, gap, elapsed);
				SendPulling(connection, t);
				bool shifted = train.Cars.Length != t.ExpectedCars;
				if(!shifted && (t.PowerSeconds < TugSeconds) && (t.Elapsed < TugTimeoutSeconds)) {
					return;
				}
				t.Done = true;
			}
			/* the judgment is made where the train is at rest: keep standing on the brakes while it rolls to a stop */
			if(holds) {
				train.MultiplayerRecoupleHold = new MultiplayerHandleHold { Power = 0, Brake = ServiceNotch(train), Emergency = false };
			}
			t.Settle += elapsed;
			t.MaxMove = Math.Max(t.MaxMove, Math.Abs(train.FrontCarTrackPosition - t.FrontStart));
			if(t.Settle < TugSettleSeconds) {
				return;
			}
			if(holds) {
				/* the hold is released with the brakes left applied */
				train.MultiplayerRecoupleHold = null;
				if(train.Handles.Brake.Driver < TugMinimumBrake) {
					train.Handles.Brake.ApplyState(ServiceNotch(train), false, false);
				}
				train.MultiplayerAwaitingNeutral = true;
				running = null;
			}
			Judge(connection, t, train, i, gap);
		}

		private static void Measure(Tug t, TrainBase train, int at, double gap, double elapsed) {
			t.Elapsed += elapsed;
			t.PowerReached = Math.Max(t.PowerReached, train.Handles.Power.Actual);
			if(train.Handles.Power.Actual >= 1) {
				t.PowerSeconds += elapsed;
			}
			t.MaxMove = Math.Max(t.MaxMove, Math.Abs(train.FrontCarTrackPosition - t.FrontStart));
			if(double.IsNaN(gap)) {
				return;
			}
			t.GapMin = Math.Min(t.GapMin, gap);
			t.GapMax = Math.Max(t.GapMax, gap);
			if(train.Handles.Power.Actual >= 1) {
				t.SlackHeard = CouplerSoundEvents.SlackMeasured(train, at, t.GapBefore, gap, t.PowerSeconds, t.SlackHeard,
					t.Source == TugTestSource.Phone ? "the player's own pull" : "the player's tug test");
			}
		}

		/// <summary>Raised once, as soon as it is certain the test is a pull rather than a chance brush of the power.</summary>
		private static void SendPulling(Connection connection, Tug t) {
			if(t.PullingSent || t.PowerSeconds < TugPullingMinimumSeconds) {
				return;
			}
			t.PullingSent = true;
			foreach(int joint in t.Joints) {
				SendTug(connection, t, joint, TugTestPhase.Pulling, string.Empty);
			}
			MultiplayerTestMetrics.Emit("tug_pulling", new (string, object)[] {
				("source", t.Source.ToString()),
				("trainId", t.TrainId),
				("joints", string.Join(",", t.Joints)),
				("powerSeconds", t.PowerSeconds),
				("pipeKpa", (t.Train.Cars[0].CarBrake?.BrakePipe?.CurrentPressure ?? double.NaN) / 1000.0)
			});
		}

		private static void SendTug(Connection connection, Tug t, int joint, TugTestPhase phase, string verdict) {
			connection.SendData(PacketBuilder.Init().SetType(PacketType.COUPLER_COMMAND).AddData(new CouplerCommandData {
				Kind = CouplerCommandKind.TugTest,
				TrainId = t.TrainId, JointSerial = joint, Phase = phase, Source = t.Source,
				Verdict = verdict ?? string.Empty,
				MovementMetres = t.MaxMove,
				GapMinMetres = double.IsInfinity(t.GapMin) ? double.NaN : t.GapMin,
				GapMaxMetres = double.IsInfinity(t.GapMax) ? double.NaN : t.GapMax,
				PullSeconds = t.PowerSeconds,
				Speed = t.Train?.CurrentSpeed ?? 0,
				By = t.Source == TugTestSource.Recouple ? ConsistControls.NameOf(t.Train, t.TrainId) :
					Program.Connection?.LastJoinResult?.UserName ?? string.Empty
			}).Build());
		}

		private static string Judge(Connection connection, Tug t, TrainBase train, int at, double gap) {
			bool connected = at >= 0 && train.Cars[at].Coupler?.ConnectedCar == train.Cars[at + 1];
			/* a changed car count means the train parted: the bodies still counted, at most one fewer than expected */
			bool unmoved = train.Cars.Length == t.ExpectedCars;
			string verdict = RecoupleRules.JudgeTug(new RecoupleTugSample {
				Cars = unmoved ? t.ExpectedBodies : Math.Min(Bodies(train), t.ExpectedBodies - 1),
				ExpectedCars = t.ExpectedBodies,
				CouplerConnected = connected,
				CouplerMinMetres = at < 0 ? double.NaN : train.Cars[at].Coupler?.MinimumDistanceBetweenCars ?? double.NaN,
				CouplerMaxMetres = at < 0 ? double.NaN : train.Cars[at].Coupler?.MaximumDistanceBetweenCars ?? double.NaN,
				PowerReached = t.PowerReached,
				Seconds = t.PowerSeconds,
				MovementMetres = t.MaxMove,
				GapMinMetres = double.IsInfinity(t.GapMin) ? double.NaN : t.GapMin,
				GapMaxMetres = double.IsInfinity(t.GapMax) ? double.NaN : t.GapMax
			});
			foreach(int joint in t.Joints) {
				SendTug(connection, t, joint, verdict == null ? TugTestPhase.Passed : TugTestPhase.Failed, verdict);
			}
			string result = verdict == null
				? CouplerRules.TugPassed(t.FrontCar, t.RearCar)
				: "Tug test " + CouplerRules.JointText(t.FrontCar, t.RearCar) + ": " + verdict;
			LastTugText = result;
			LastTugPassed = verdict == null;
			LastTugAt = DateTime.UtcNow;
			if(t.Source != TugTestSource.Recouple) {
				MultiplayerMessages.Show(result, verdict == null ? MessageColor.Green : MessageColor.Orange);
			}
			/* what the manoeuvre actually measured */
			Program.FileSystem.AppendToLogFile("multiplayer: " + result + " (notch " + TugNotch + " for " +
				t.PowerSeconds.ToString("0.0", CultureInfo.InvariantCulture) + " s, moved " + RecoupleRules.Metres(t.MaxMove) +
				", the joint " + RecoupleRules.Metres(double.IsInfinity(t.GapMin) ? double.NaN : t.GapMin) + " to " +
				RecoupleRules.Metres(double.IsInfinity(t.GapMax) ? double.NaN : t.GapMax) + ").", true);
			MultiplayerTestMetrics.Emit("tug_test", new (string, object)[] {
				("source", t.Source.ToString()),
				("trainId", t.TrainId),
				("ok", verdict == null),
				("reason", verdict ?? string.Empty),
				("joints", string.Join(",", t.Joints)),
				("powerReached", t.PowerReached),
				("seconds", t.PowerSeconds),
				("movement", t.MaxMove),
				("gapBefore", t.GapBefore),
				("gapMin", double.IsInfinity(t.GapMin) ? double.NaN : t.GapMin),
				("gapMax", double.IsInfinity(t.GapMax) ? double.NaN : t.GapMax),
				("gapAfter", gap),
				("couplerMin", at < 0 ? double.NaN : train.Cars[at].Coupler?.MinimumDistanceBetweenCars ?? double.NaN),
				("couplerMax", at < 0 ? double.NaN : train.Cars[at].Coupler?.MaximumDistanceBetweenCars ?? double.NaN),
				("cars", train.Cars.Length),
				("expected", t.ExpectedCars),
				("pipeKpa", (train.Cars[0].CarBrake?.BrakePipe?.CurrentPressure ?? double.NaN) / 1000.0)
			});
			return verdict;
		}

		/// <summary>Watches the player holding the power against the brakes with an unverified joint to test, and
		/// judges that pull as a tug test; after a verdict, not again until the power is shut off.</summary>
		private static void Detect(Connection connection, double elapsed) {
			TrainBase own = TrainManagerBase.PlayerTrain;
			if(!ConsistControls.InSession || own?.Cars == null) {
				return;
			}
			if(detectedAwaitsPowerOff) {
				/* finished: the test restarts only after the power is eased off and back on */
				if(own.Handles.Power.Driver == 0) {
					detectedAwaitsPowerOff = false;
				}
				return;
			}
			int ownId = connection.Data.ID;
			List<CouplerJointData> tested = UnderTest(own, ownId, own.Handles.Reverser.Driver, out ReverserPosition pull, out CouplerJointData newest);
			CouplerRules.PullFacts facts = new CouplerRules.PullFacts {
				PlayerDriving = own.AI == null && own.MultiplayerRecoupleHold == null && !own.MultiplayerSignalHold &&
					!own.MultiplayerSeparationHold && !own.MultiplayerImmobilized,
				JointToTest = tested.Count > 0,
				BrakeNotch = own.Handles.Brake.Driver,
				EmergencyBrake = own.Handles.EmergencyBrake.Driver,
				PowerNotch = own.Handles.Power.Driver,
				PowerReached = own.Handles.Power.Actual,
				MaximumPowerNotch = own.Handles.Power.MaximumNotch,
				MovedMetres = detecting == null
					? Math.Abs(own.CurrentSpeed) < TugMaximumSpeed ? 0 : double.NaN
					: Math.Abs(own.FrontCarTrackPosition - detecting.FrontStart)
			};
			bool qualifying = CouplerRules.QualifyingPull(facts);
			if(detecting != null && (!qualifying || detecting.Pull != pull) && own.Cars.Length == detecting.ExpectedCars) {
				/* let up, or a change of reverser: what had been seen under way is closed rather than judged */
				if(detecting.PullingSent) {
					foreach(int joint in detecting.Joints) {
						SendTug(connection, detecting, joint, TugTestPhase.Failed, "The pull stopped before it made a tug test.");
					}
				}
				MultiplayerTestMetrics.Emit("tug_detect_abandoned", new (string, object)[] {
					("powerSeconds", detecting.PowerSeconds),
					("moved", detecting.MaxMove)
				});
				detecting = null;
				return;
			}
			if(detecting == null) {
				if(!qualifying) {
					return;
				}
				detecting = NewTug(own, ownId, TugTestSource.Phone, tested, newest, pull);
				MultiplayerTestMetrics.Emit("tug_detect_started", new (string, object)[] {
					("joints", string.Join(",", detecting.Joints)),
					("pull", pull.ToString()),
					("notch", own.Handles.Power.Driver),
					("brake", own.Handles.Brake.Driver)
				});
			}
			Tug t = detecting;
			CouplerJointData joint2 = JointsOf(t.TrainId).FirstOrDefault(j => j.Serial == t.Newest);
			int i = IndexOf(own, joint2);
			Measure(t, own, i, i >= 0 ? GapAfter(own, i) : double.NaN, elapsed);
			SendPulling(connection, t);
			if(t.PowerSeconds < TugSeconds && own.Cars.Length == t.ExpectedCars) {
				return;
			}
			Judge(connection, t, own, i, i >= 0 ? GapAfter(own, i) : double.NaN);
			detecting = null;
			detectedAwaitsPowerOff = true;
		}

		/// <summary>The joints of one recouple to send results for; <b>0</b> alone when it has none in the book.</summary>
		private static List<int> RecoupleJoints(int trainId, int recoupleSerial) {
			List<int> joints = JointsOf(trainId).Where(j => j.RecoupleSerial == recoupleSerial).Select(j => j.Serial).ToList();
			return joints.Count > 0 ? joints : new List<int> { 0 };
		}

		/// <summary>Raised by <see cref="RecoupleProcedure"/> the moment a recouple's tug test begins.</summary>
		internal static void RecouplePulling(int trainId, int recoupleSerial, TrainBase train) {
			Connection connection = Program.Connection;
			if(connection?.Data == null || train == null) {
				return;
			}
			Tug t = new Tug { Train = train, TrainId = trainId, Source = TugTestSource.Recouple, Joints = RecoupleJoints(trainId, recoupleSerial) };
			foreach(int joint in t.Joints) {
				SendTug(connection, t, joint, TugTestPhase.Pulling, string.Empty);
			}
			MultiplayerTestMetrics.Emit("tug_pulling", new (string, object)[] {
				("source", "Recouple"),
				("trainId", trainId),
				("joints", string.Join(",", t.Joints)),
				("recouple", recoupleSerial)
			});
		}

		/// <summary>Raised by <see cref="RecoupleProcedure"/> when a recouple's tug test ends: one result is sent per
		/// recoupled joint.</summary>
		internal static void RecoupleTugDone(int trainId, int recoupleSerial, TrainBase train, string verdict, RecoupleMeasurementsData m) {
			Connection connection = Program.Connection;
			if(connection?.Data == null || train == null) {
				return;
			}
			Tug t = new Tug {
				Train = train, TrainId = trainId, Source = TugTestSource.Recouple, Joints = RecoupleJoints(trainId, recoupleSerial),
				MaxMove = m?.TugMovementMetres ?? double.NaN,
				GapMin = m?.TugGapMinMetres ?? double.NaN,
				GapMax = m?.TugGapMaxMetres ?? double.NaN,
				PowerSeconds = m?.TugSeconds ?? double.NaN
			};
			foreach(int joint in t.Joints) {
				SendTug(connection, t, joint, verdict == null ? TugTestPhase.Passed : TugTestPhase.Failed, verdict);
			}
		}

		internal static CouplerBookData Book = new CouplerBookData();
		private static readonly Dictionary<int, Sampled> Samples = new Dictionary<int, Sampled>();
		/// <summary>The last tug test's message, for the cab's message line; empty until one has been made.</summary>
		internal static string LastTugText = string.Empty;
		/// <summary>When the last tug test was judged, UTC.</summary>
		internal static DateTime LastTugAt = DateTime.MinValue;

		private sealed class Sampled {
			internal double Since;
			internal bool Quiet;
		}

		private sealed class Tug {
			internal TrainBase Train;
			internal int TrainId;
			internal TugTestSource Source;
			internal int Newest;
			internal ReverserPosition Pull;
			internal double FrontStart;
			internal double PowerSeconds;
			internal double Elapsed;
			internal double MaxMove;
			internal int PowerReached;
			internal bool PullingSent;
			internal bool Done;
			/// <summary>Whether the pull was already heard stretching the joint.</summary>
			internal bool SlackHeard;
			/// <summary>How long the tug test has stayed on its verdict while the train goes to rest.</summary>
			internal double Settle;
			internal List<int> Joints = new List<int>(); // the joints being tested (their recouple's own, for a recouple)
			internal int ExpectedCars;
			internal int ExpectedBodies;
			internal double GapMin = double.PositiveInfinity;
			internal double GapMax = double.NegativeInfinity;
			internal double GapBefore = double.NaN;
			internal string FrontCar = string.Empty;
			internal string RearCar = string.Empty;
		}
	}
}
