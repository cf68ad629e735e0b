/*
 * Resolves trains from short words and reports multiplayer consist, motion and cab diagnostics as
 * records sent through MultiplayerTestMetrics.Emit. It can also set handle holds, apply a service
 * brake and ask for cab changes. TrainOf turns a word into the player's train, an operated train,
 * a kept bot or a train with foreign cars. Equipment.Of gives one per-train summary that splits
 * brake and traction figures between cars on the cab trainline and towed cars. MotionSample starts
 * or stops sampling by setting the static sampling fields, Tick reads them every frame, and Reset
 * clears them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LibRender2.Trains;
using Multiplayer.Data;
using Multiplayer.Diagnostics;
using OpenBveApi.Math;
using OpenBveApi.Objects;
using OpenBveApi.Routes;
using OpenBveApi.Sounds;
using OpenBveApi.Trains;
using TrainManager.Car;
using TrainManager.Handles;
using TrainManager.Motor;
using TrainManager.Trains;

namespace OpenBve.Multiplayer {
	/// <summary>
	/// Static class, so all sampling state is shared by the whole process and only one motion
	/// sampling run can be active at a time.
	/// </summary>
	internal static class MixedConsistTesting {
		/// <summary>
		/// Seconds between two motion samples.
		/// </summary>
		private const double SampleSeconds = 0.2;
		/// <summary>
		/// The train word given to MotionSample. Tick resolves it again on every sample, so each
		/// sample reports whichever train matches at that moment.
		/// </summary>
		private static string sampledWord;
		/// <summary>
		/// Null means sampling is off, and Tick returns at once.
		/// </summary>
		private static string sampleTag;
		/// <summary>
		/// Real seconds added up since the last motion_sample record was emitted.
		/// </summary>
		private static double sinceSample;
		/// <summary>
		/// Seconds since sampling started, reported as "t".
		/// </summary>
		private static double sampleClock;
		/// <summary>
		/// Stops sampling; no motion_sample records appear until MotionSample starts a new run.
		/// </summary>
		internal static void Reset() {
			sampledWord = null;
			sampleTag = null;
			sinceSample = 0; sampleClock = 0;
		} private static TrainBase TrainOf(string word) {
			// A blank word or "own" gives the player's train, "kept" gives the nearest kept bot
			// and "mixed" gives the first train with foreign cars. A number gives the train with
			// that id; any other word gives null.
			if (string.IsNullOrWhiteSpace(word) || string.Equals(word, "own", StringComparison.OrdinalIgnoreCase)) {
				return global::TrainManager.TrainManagerBase.PlayerTrain;
			} if (string.Equals(word, "kept", StringComparison.OrdinalIgnoreCase)) {
				return Kept().FirstOrDefault();
			} if (string.Equals(word, "mixed", StringComparison.OrdinalIgnoreCase)) {
				// "mixed" takes the player's train first, then operated trains in ascending id
				// order, then kept trains in order of distance. Trains without cars are skipped.
				if (global::TrainManager.TrainManagerBase.PlayerTrain != null && global::TrainManager.TrainManagerBase.PlayerTrain.HasForeignCars) {
					return global::TrainManager.TrainManagerBase.PlayerTrain;
				} if (Program.Connection == null) {
					return null;
				} return Program.Connection.OperatorsTrain.OrderBy(e => e.Key).Select(e => e.Value).Concat(Kept())
					.FirstOrDefault(t => t?.Cars != null && t.Cars.Length > 0 && t.HasForeignCars);
			} if (!int.TryParse(word, NumberStyles.Integer, CultureInfo.InvariantCulture, out int id)) {
				return null;
			} if (id < 0 || id == Program.Connection?.Data?.ID) {
				return global::TrainManager.TrainManagerBase.PlayerTrain;
			} if (Program.Connection != null && Program.Connection.OperatorsTrain.TryGetValue(id, out TrainBase operated)) {
				return operated;
			} return Kept().FirstOrDefault(t => Program.Connection?.GetTrainID(t) == id);
		} private static IEnumerable<TrainBase> Kept() {
			// Kept trains are bots in the Available state that have cars. They are ordered by how
			// far their front is from the player's front car, which counts as 0 when there is no
			// player train.
			if (Program.TrainManager == null) {
				return Enumerable.Empty<TrainBase>();
			} double front = global::TrainManager.TrainManagerBase.PlayerTrain?.FrontCarTrackPosition ?? 0; List<TrainBase> trains;
			// The list is copied under TrainsLock so that the ordering afterwards works on a
			// snapshot and not on the live collection.
			lock (Program.TrainManager.TrainsLock) {
				trains = Program.TrainManager.Trains.Where(t => t != null && t.Type == TrainType.Bot && t.State == TrainState.Available && t.Cars != null && t.Cars.Length > 0).ToList();
			} return trains.OrderBy(t => Math.Abs((t.FrontCarTrackPosition) - front));
		} private static int IdOf(TrainBase train) {
			// Gives -1 for null or when there is no connection. The player's train gets the
			// connection's own id, not an id looked up from the train.
			if (train == null) {
				return -1;
			} if (train == global::TrainManager.TrainManagerBase.PlayerTrain) {
				return Program.Connection?.Data?.ID ?? -1;
			} return Program.Connection?.GetTrainID(train) ?? -1;
		}
		internal static double JointPosition(string word) {
			// A blank word defaults to "mixed". The result is NaN when no train is found or the
			// train has no unit boundary.
			TrainBase train = TrainOf(string.IsNullOrWhiteSpace(word) ? "mixed" : word); if (train?.Cars == null) {
				return double.NaN;
			} Equipment equipment = Equipment.Of(train); if (equipment.Joint < 0) {
				return double.NaN;
			} CarBase car = train.Cars[equipment.Joint]; return car.RearAxle.Follower.TrackPosition - car.RearAxle.Position - 0.5 * car.Length;
		}
		internal static void Service(string arg) {
			// Does nothing without a player train. Clearing AI means the handles set below are not
			// driven by it afterwards.
			TrainBase player = global::TrainManager.TrainManagerBase.PlayerTrain; if (player == null) {
				return;
			} player.AI = null; int notch = player.Handles.Brake is AirBrakeHandle ? 2 : player.Handles.Brake.MaximumNotch;
			if (!string.IsNullOrWhiteSpace(arg) && int.TryParse(arg, NumberStyles.Integer, CultureInfo.InvariantCulture, out int requested)) {
				// A requested notch is clamped to the handle's range. With a maximum of 8, "9"
				// becomes 8 and "-3" becomes 0.
				notch = Math.Max(0, Math.Min(requested, player.Handles.Brake.MaximumNotch));
			}
			// Power is zeroed both through ApplyState and directly on Actual. The emergency brake
			// is released before the service notch is applied.
			player.Handles.Power.ApplyState(0, false, false);
			player.Handles.Power.Actual = 0;
			player.Handles.EmergencyBrake.Release();
			player.Handles.Brake.ApplyState(notch, false, false);
			MultiplayerTestMetrics.Emit("service", ("notch", notch), ("maximum", player.Handles.Brake.MaximumNotch));
		}
		internal static void MotionSample(string arg) {
			// An empty argument or a first word of "stop" emits the stop record with the current
			// tag and turns sampling off. Any other first word starts a run; for example, "go demo
			// 3" gives tag "demo" and train word "3".
			string[] words = (arg ?? string.Empty).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries); if (words.Length == 0 || string.Equals(words[0], "stop", StringComparison.OrdinalIgnoreCase)) {
				MultiplayerTestMetrics.Emit("motion_sample_stop", ("tag", sampleTag ?? string.Empty)); sampleTag = null; return;
			} sampleTag = words.Length > 1 ? words[1] : "run";
			sampledWord = words.Length > 2 ? words[2] : null;
			// Preloading sinceSample with a full interval makes the next Tick emit a sample at
			// once, and the clock restarts from zero.
			sinceSample = SampleSeconds; sampleClock = 0;
			TrainBase train = TrainOf(sampledWord);
			// The train is resolved here only for the start record. When found is false, sampling
			// still runs, and each Tick tries again.
			MultiplayerTestMetrics.Emit("motion_sample_start", ("tag", sampleTag), ("train", sampledWord ?? "own"), ("trainId", IdOf(train)), ("found", train != null));
		} internal static void TestHold(string arg) {
			// The words are train, kind and notch, plus an optional "reverse" or "forward"
			// anywhere in the argument. With no words the train is null and the command is
			// refused.
			string[] words = (arg ?? string.Empty).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
			TrainBase train = words.Length > 0 ? TrainOf(words[0]) : null;
			// The default kind "release" falls to the default case and clears any hold.
			string kind = words.Length > 1 ? words[1].ToLowerInvariant() : "release";
			int notch = 0; if (words.Length > 2 && int.TryParse(words[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int requestedNotch)) {
				notch = requestedNotch;
			}
			if (train == null) {
				MultiplayerTestMetrics.Emit("test_hold_refused", ("arg", arg ?? string.Empty), ("reason", "no such train here")); return;
			}
			// When both "reverse" and "forward" appear, "reverse" wins.
			ReverserPosition? reverser = words.Any(w => string.Equals(w, "reverse", StringComparison.OrdinalIgnoreCase)) ? ReverserPosition.Reverse : words.Any(w => string.Equals(w, "forward", StringComparison.OrdinalIgnoreCase)) ? ReverserPosition.Forwards : (ReverserPosition?)null;
			switch (kind) {
				case "power":
					// A power hold uses Forwards when no reverser word is given, while a brake
					// hold keeps a null reverser.
					train.MultiplayerRecoupleHold = new MultiplayerHandleHold { Power = notch, Brake = 0, Emergency = false, Reverser = reverser ?? ReverserPosition.Forwards };
					break; case "brake":
					train.MultiplayerRecoupleHold = new MultiplayerHandleHold { Power = 0, Brake = notch > 0 ? notch : train.Handles.Brake.MaximumNotch, Emergency = false, Reverser = reverser };
					break; case "emergency":
					train.MultiplayerRecoupleHold = MultiplayerHandleHold.Secured();
					// Any kind that is not recognised removes the hold instead of refusing.
					break; default:
					train.MultiplayerRecoupleHold = null;
					break;
			} MultiplayerTestMetrics.Emit("test_hold", ("arg", arg ?? string.Empty), ("cars", train.Cars.Length), ("powerNotches", train.Handles.Power.MaximumNotch), ("brakeNotches", train.Handles.Brake.MaximumNotch), ("folder", CarGrouping.ModelOf(train.TrainFolder)));
		} internal static void Tick(double realElapsed) {
			// Runs every frame with real elapsed time and emits at most one motion_sample per
			// call.
			if (sampleTag == null) {
				return;
			} sinceSample += realElapsed; sampleClock += realElapsed; if (sinceSample < SampleSeconds) {
				return;
			} sinceSample = 0;
			// When the train cannot be found, that sample is skipped, but the interval has already
			// restarted.
			TrainBase train = TrainOf(sampledWord); if (train?.Cars == null || train.Cars.Length == 0) {
				return;
			} Equipment equipment = Equipment.Of(train);
			MultiplayerTestMetrics.Emit("motion_sample", ("tag", sampleTag), ("t", sampleClock), ("trainId", IdOf(train)), ("speed", train.CurrentSpeed), ("acceleration", train.Specs.CurrentAverageAcceleration), ("front", train.FrontCarTrackPosition), ("power", train.Handles.Power.Actual), ("brake", train.Handles.Brake.Actual), ("emergency", train.Handles.EmergencyBrake.Actual), ("reverser", (int)train.Handles.Reverser.Actual), ("cars", train.Cars.Length), ("massKg", equipment.MassKg), ("cabPipeShare", equipment.CabPipeShare), ("towedPipeShare", equipment.TowedPipeShare), ("jointPipeAheadKpa", equipment.JointPipeAheadKpa), ("jointPipeBehindKpa", equipment.JointPipeBehindKpa), ("cabCylinderRatio", equipment.CabCylinderRatio), ("towedCylinderRatio", equipment.TowedCylinderRatio), ("cabTraction", equipment.CabTraction), ("towedTraction", equipment.TowedTraction), ("cabMotorSounds", equipment.CabMotorSounds), ("towedMotorSounds", equipment.TowedMotorSounds), ("towedCars", equipment.TowedCars), ("gradeAcceleration", GradeAcceleration(train)));
		} private static double GradeAcceleration(TrainBase train) {
			// A mass-weighted average of the vertical component of the axle followers' world
			// directions. Cars without both followers are skipped.
			double magnitude = 0; double product = 0; foreach (CarBase car in train.Cars) {
				if (car?.FrontAxle?.Follower == null || car.RearAxle?.Follower == null) {
					continue;
				} double rise = 0.5 * (car.FrontAxle.Follower.WorldDirection.Y + car.RearAxle.Follower.WorldDirection.Y); magnitude += car.CurrentMass; product += car.CurrentMass * rise;
			} double against = train.CurrentDirection == TrackDirection.Reverse ? -1 : 1; return magnitude > 0 ? -against * product / magnitude * Program.CurrentRoute.Atmosphere.AccelerationDueToGravity : 0;
		}
		/// <summary>
		/// One mixed_consist line per train worth reporting: the player's, the operated ones and the kept ones.
		/// </summary>
		internal static void Checkpoint() {
			// The player's train goes first with the own id, or -1 without a connection. Operated
			// trains other than the player's follow.
			List<KeyValuePair<int, TrainBase>> trains = new List<KeyValuePair<int, TrainBase>>();
			if (global::TrainManager.TrainManagerBase.PlayerTrain != null) {
				trains.Add(new KeyValuePair<int, TrainBase>(Program.Connection?.Data?.ID ?? -1, global::TrainManager.TrainManagerBase.PlayerTrain));
			} if (Program.Connection != null) {
				foreach (KeyValuePair<int, TrainBase> entry in Program.Connection.OperatorsTrain) {
					if (entry.Value?.Cars != null && entry.Value != global::TrainManager.TrainManagerBase.PlayerTrain) {
						trains.Add(entry);
					}
				}
			} foreach (TrainBase kept in Kept()) {
				// A kept train already listed as operated or as the player's is not added a second
				// time; new ones are keyed by IdOf.
				if (trains.All(t => t.Value != kept)) {
					trains.Add(new KeyValuePair<int, TrainBase>(IdOf(kept), kept));
				}
			} foreach (KeyValuePair<int, TrainBase> entry in trains) {
				// Trains without cars are listed but produce no record.
				TrainBase train = entry.Value; if (train?.Cars == null || train.Cars.Length == 0) {
					continue;
				} Equipment equipment = Equipment.Of(train);
				// The driver car index is clamped into the car array. DriverCar 5 on a three-car
				// train reads car 2.
				MultiplayerTestMetrics.Emit("mixed_consist", ("id", entry.Key), ("player", train == global::TrainManager.TrainManagerBase.PlayerTrain), ("type", train.Type.ToString()), ("folder", CarGrouping.ModelOf(train.TrainFolder)), ("cars", train.Cars.Length), ("map", ConsistCars.Describe(ConsistChanges.MapOf(train))), ("folders", ConsistChanges.FoldersOf(train)), ("controls", ConsistChanges.ControlsOf(train)), ("mixed", train.HasForeignCars), ("driverCarFolder", CarGrouping.ModelOf(train.Cars[Math.Max(0, Math.Min(train.DriverCar, train.Cars.Length - 1))]?.FolderOfCar)), ("powerNotches", train.Handles.Power?.MaximumNotch ?? -1), ("brakeNotches", train.Handles.Brake?.MaximumNotch ?? -1), ("handleType", train.Handles.HandleType.ToString()), ("units", string.Join(";", train.Cars.Select(c => c?.Unit).Where(u => u != null).Distinct().Select(u => u.ToString()))), ("plugin", train.Plugin != null), ("massKg", equipment.MassKg), ("towedCars", equipment.TowedCars), ("joint", equipment.Joint), ("jointPipe", equipment.JointPipeJoined), ("jointTrainline", equipment.JointTrainlineJoined), ("jointPipeAheadKpa", equipment.JointPipeAheadKpa), ("jointPipeBehindKpa", equipment.JointPipeBehindKpa), ("cabPipeShare", equipment.CabPipeShare), ("towedPipeShare", equipment.TowedPipeShare), ("cabCylinderRatio", equipment.CabCylinderRatio), ("towedCylinderRatio", equipment.TowedCylinderRatio), ("cabTraction", equipment.CabTraction), ("towedTraction", equipment.TowedTraction), ("cabMotorSounds", equipment.CabMotorSounds), ("towedMotorSounds", equipment.TowedMotorSounds), ("brakes", string.Join(",", train.Cars.Select(c => c?.CarBrake?.GetType().Name).Distinct())), ("scopeFolders", string.Join(";", ((ConsistChanges.ScopeFoldersOf(train) ?? new List<ConsistScopeFolder>())).Select(f => f.ToString()))));
			}
		}
		internal static void CabStep(string arg) {
			string[] words = (arg ?? string.Empty).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
			TrainBase player = global::TrainManager.TrainManagerBase.PlayerTrain;
			// The first word picks the action and defaults to "describe". "describe" works even
			// without a player train and uses the second word as the label.
			string kind = words.Length > 0 ? words[0].ToLowerInvariant() : "describe";
			if (kind == "describe") {
				CabState(words.Length > 1 ? words[1] : string.Empty); return;
			} if (player?.Cars == null) {
				return;
			} int car = -1;
			switch (kind) {
				case "next":
					// "next" acts like pressing the cab change key and emits no record here.
					CabSwitching.CabChangePressed();
					return;
				case "section":
					// "section" asks for the other section, with an optional "key N" giving a car
					// key. A null refusal means the request was not refused.
					int section = CabSwitching.OtherSectionId(); int carKey = -1;
					if (words.Length > 2 && string.Equals(words[1], "key", StringComparison.OrdinalIgnoreCase)) {
						// A failed parse leaves carKey at 0, not -1, because TryParse writes its
						// out value either way.
						int.TryParse(words[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out carKey);
					}
					string sectionRefusal = section < 0 ? "no other section" : CabSwitching.RequestSection(section, carKey, ConsistControls.OwnName());
					MultiplayerTestMetrics.Emit("cab_asked", ("what", arg ?? string.Empty), ("section", section), ("carKey", carKey), ("refused", sectionRefusal != null), ("reason", sectionRefusal ?? string.Empty));
					return;
				case "car":
					if (words.Length > 1) {
						// As with the key above, a word that does not parse sets car to 0.
						int.TryParse(words[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out car);
					}
					break;
				case "key":
					if (words.Length > 1 && int.TryParse(words[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int key)) {
						// Finds the index of the player car whose CarKey matches; -1 when none
						// does.
						car = Array.FindIndex(player.Cars, c => c != null && c.CarKey == key);
					}
					break;
				case "leading":
					bool down = words.Length > 1 && string.Equals(words[1], "down", StringComparison.OrdinalIgnoreCase);
					// "leading" alone looks for a leading seat that does not face down, and
					// "leading down" for one that does.
					CabSeat seat = player.CabSeats().FirstOrDefault(s => s.Leading && s.FacesDown == down);
					car = seat != null ? seat.CarIndex : -1;
					break;
			}
			// Kinds that no case handles reach here with car -1 and are still sent as a request.
			string refusal = CabSwitching.Request(player, car, CabTransferTrigger.Requested, ConsistControls.OwnName(), null, null);
			MultiplayerTestMetrics.Emit("cab_asked", ("what", arg ?? string.Empty), ("car", car), ("refused", refusal != null), ("reason", refusal ?? string.Empty));
		}
		internal static void CabState(string label) {
			TrainBase train = global::TrainManager.TrainManagerBase.PlayerTrain;
			if (train?.Cars == null || train.Cars.Length == 0) {
				return;
			} int driverIndex = Math.Max(0, Math.Min(train.DriverCar, train.Cars.Length - 1));
			CarBase driverCar = train.Cars[driverIndex];
			Equipment equipment = Equipment.Of(train);
			// With no camera follower the eye is NaN. Every distance test below is then false, and
			// eyeCar stays -1.
			double eye = Program.Renderer.CameraTrackFollower?.TrackPosition ?? double.NaN;
			int eyeCar = -1;
			for (int i = 0; i < train.Cars.Length; i++) {
				CarBase car = train.Cars[i]; if (car == null) {
					continue;
				} double middle = car.FrontAxle.Follower.TrackPosition - car.FrontAxle.Position;
				// The eye counts as inside a car when it is within half the car's length plus 0.5
				// of the car's middle. For a 20 m car whose middle is at 500, that is 489.5 to
				// 510.5.
				if (Math.Abs(eye - middle) <= 0.5 * car.Length + 0.5) {
					eyeCar = i; break;
				}
			}
			PlayerLocationData cab = CabSwitching.Describe(train, true);
			double looksAlongTrack = double.NaN;
			int expectedObjects = -1, lateObjects = -1, visibleObjects = -1;
			// If any of the listed exceptions is thrown, the values below keep their NaN or -1
			// defaults.
			try {
				TrackFollower follower = Program.Renderer.CameraTrackFollower.Clone();
				// The clone has triggers switched off, so moving it to the camera's position fires
				// no track events.
				follower.TriggerType = EventTriggerType.None;
				follower.UpdateAbsolute(Program.Renderer.CameraTrackFollower.TrackPosition, true, false);
				// The dot product of the camera direction and the track direction at the eye. It
				// is positive when the camera faces along the track's increasing direction.
				looksAlongTrack = Vector3.Dot(Program.Renderer.Camera.AbsoluteDirection, follower.WorldDirection);
				lock (Program.Renderer.VisibleObjects.LockObject) {
					visibleObjects = Program.Renderer.VisibleObjects.Objects.Count;
					// The visible count and the late count are read under the same lock, and
					// CountLateObjects fills expectedObjects through its ref argument.
					lateObjects = Program.Renderer.CountLateObjects(ref expectedObjects);
				}
			} catch (Exception ex) when (ex is InvalidOperationException || ex is NullReferenceException || ex is ArgumentException) {
			}
			MultiplayerTestMetrics.Emit("cab_state",
				("label", label ?? string.Empty),
				("id", Program.Connection?.Data?.ID ?? -1),
				("folder", CarGrouping.ModelOf(train.TrainFolder)),
				("homeFolder", CarGrouping.ModelOf(train.HomeFolder)),
				("driverCar", driverIndex),
				("driverKey", driverCar?.CarKey ?? -1),
				("driverLabel", ConsistControls.CarLabel(train, driverIndex)),
				("driverFolder", CarGrouping.ModelOf(driverCar?.FolderOfCar)),
				("cabFacing", driverCar?.Cab?.Facing.ToString() ?? "None"),
				("cabSource", driverCar?.Cab?.Source ?? string.Empty),
				("runsDown", train.MultiplayerRunsDown),
				("interiorFacesRear", driverCar != null && driverCar.InteriorFacesRear),
				("hasInterior", driverCar?.CarSections != null && driverCar.CarSections.ContainsKey(CarSectionType.Interior)),
				("interiorShown", driverCar != null && driverCar.CurrentCarSection == CarSectionType.Interior),
				("interiorCars", train.Cars.Count(c => c?.CarSections != null && c.CarSections.ContainsKey(CarSectionType.Interior))),
				("restriction", driverCar?.CameraRestrictionMode.ToString() ?? string.Empty),
				("cameraMode", Program.Renderer.Camera.CurrentMode.ToString()),
				("cameraRestriction", Program.Renderer.Camera.CurrentRestriction.ToString()),
				("cameraCar", train.CameraCar),
				("eyeCar", eyeCar),
				("eyePosition", eye),
				("forwardView", Program.Renderer.Camera.ForwardViewingDistance),
				("backwardView", Program.Renderer.Camera.BackwardViewingDistance),
				("looksAlongTrack", looksAlongTrack),
				("eyeTrackPosition", Program.Renderer.CameraTrackFollower.TrackPosition),
				("visibleObjects", visibleObjects),
				("expectedObjects", expectedObjects),
				("lateObjects", lateObjects),
				("shownBy", ShownBy()),
				("eyeX", driverCar != null ? driverCar.Driver.X : double.NaN),
				("eyeY", driverCar != null ? driverCar.Driver.Y : double.NaN),
				("eyeZ", driverCar != null ? driverCar.Driver.Z : double.NaN),
				("powerNotches", train.Handles.Power?.MaximumNotch ?? -1),
				("brakeNotches", train.Handles.Brake?.MaximumNotch ?? -1),
				("handleType", train.Handles.HandleType.ToString()),
				("brakeHandle", train.Handles.Brake?.GetType().Name ?? string.Empty),
				("cabBrake", driverCar?.CarBrake?.GetType().Name ?? string.Empty),
				("power", train.Handles.Power?.Driver ?? -1),
				("brake", train.Handles.Brake?.Driver ?? -1),
				("emergency", train.Handles.EmergencyBrake?.Driver ?? false),
				("reverser", train.Handles.Reverser?.Driver.ToString() ?? string.Empty),
				("awaitingNeutral", train.MultiplayerAwaitingNeutral),
				("cabHold", train.MultiplayerCabHold != null),
				("plugin", train.Plugin?.PluginTitle ?? string.Empty),
				("pluginDefault", train.Plugin?.IsDefault ?? false),
				("pluginTrain", train.Plugin?.Train == train),
				("panel", cab?.Panel ?? string.Empty),
				("hornSound", driverCar?.Horns != null && driverCar.Horns.Length > 0 && driverCar.Horns[0].LoopSound != null),
				("pluginSounds", driverCar?.Sounds?.Plugin?.Count ?? 0),
				("touchSounds", driverCar?.Sounds?.Touch?.Count ?? 0),
				("breaker", driverCar?.Breaker != null),
				("controls", ConsistChanges.ControlsOf(train)),
				("units", string.Join(";", train.Cars.Select(c => c?.Unit).Where(u => u != null).Distinct().Select(u => u.ToString()))),
				("towedCars", equipment.TowedCars),
				("cabTraction", equipment.CabTraction),
				("towedTraction", equipment.TowedTraction),
				("cabMotorSounds", equipment.CabMotorSounds),
				("towedMotorSounds", equipment.TowedMotorSounds),
				("massKg", equipment.MassKg),
				("speed", train.CurrentSpeed),
				("cabs", string.Join(";", train.CabSeats().Select(s => ConsistControls.CarLabel(train, s.CarIndex) + "@" + s.CarIndex.ToString() + ":" + CarGrouping.ModelOf(s.TrainFolder) + (s.FacesDown ? ":down" : ":up") + (s.Leading ? ":leading" : ":inner") + (s.Active ? ":active" : string.Empty)))),
				("transfer", cab?.Transfer.ToString() ?? string.Empty),
				("transferSerial", cab != null ? cab.TransferSerial : 0),
				("transferReason", cab?.TransferReason ?? string.Empty),
				("inHand", CabSwitching.InHand),
				("section", cab?.Section.ToString() ?? string.Empty),
				("otherSection", cab != null ? cab.OtherSectionId : -1),
				("sectionLock", cab?.SectionLock.ToString() ?? string.Empty),
				("sectionSwitching", cab?.SectionSwitching ?? string.Empty),
				("previousController", cab?.PreviousSectionController.ToString() ?? string.Empty),
				("previousModel", cab?.PreviousSectionModel ?? string.Empty),
				("transferSection", cab != null ? cab.TransferSectionId : -1),
				("pluginFolder", CarGrouping.ModelOf(train.PluginFolder)),
				("identity", string.Join(",", ConsistChanges.MapOf(train) ?? new int[0])),
				("sectionIdentity", string.Join(",", ConsistChanges.MapOf(ConsistControls.HostedTrain(Program.Connection, cab != null ? cab.OtherSectionId : -1)) ?? new int[0])));
		}
		/// <summary>
		/// Builds entries of the form who[letter+count]{section=count}. The player's train appears
		/// as "own" and is listed first; other trains appear as id:type:state. A final "other="
		/// counts visible objects that belong to no counted car section.
		/// </summary>
		private static string ShownBy() {
			try {
				HashSet<ObjectState> shown;
				lock (Program.Renderer.VisibleObjects.LockObject) {
					// The visible object keys are copied under their lock so that membership
					// checks below do not touch the live collection.
					shown = new HashSet<ObjectState>(Program.Renderer.VisibleObjects.Objects.Keys);
				} List<TrainBase> trains;
				lock (Program.TrainManager.TrainsLock) {
					trains = Program.TrainManager.Trains.Where(t => t != null).ToList();
				} if (global::TrainManager.TrainManagerBase.PlayerTrain != null && !trains.Contains(global::TrainManager.TrainManagerBase.PlayerTrain)) {
					trains.Insert(0, global::TrainManager.TrainManagerBase.PlayerTrain);
				} int counted = 0;
				List<string> parts = new List<string>();
				foreach (TrainBase train in trains.OrderBy(t => t == global::TrainManager.TrainManagerBase.PlayerTrain ? 0 : 1)) {
					if (train.Cars == null) {
						continue;
					} Dictionary<string, int> bySection = new Dictionary<string, int>();
					Dictionary<char, int> current = new Dictionary<char, int>();
					foreach (CarBase car in train.Cars) {
						if (car == null) {
							continue;
						} char shownSection = car.CurrentCarSection.ToString()[0];
						current[shownSection] = (current.TryGetValue(shownSection, out int seen) ? seen : 0) + 1;
						if (car.CarSections == null) {
							continue;
						} foreach (KeyValuePair<CarSectionType, CarSection> section in car.CarSections) {
							int elements = 0;
							foreach (ElementsGroup group in section.Value?.Groups ?? new ElementsGroup[0]) {
								if (group?.Elements != null) {
									// Counts the elements of this section whose object is
									// currently visible.
									elements += group.Elements.Count(e => e?.internalObject != null && shown.Contains(e.internalObject));
								}
							} if (elements != 0) {
								string name = section.Key.ToString();
								bySection[name] = (bySection.TryGetValue(name, out int before) ? before : 0) + elements;
								counted += elements;
							}
						}
					} string who = train != global::TrainManager.TrainManagerBase.PlayerTrain ? IdOf(train).ToString(CultureInfo.InvariantCulture) + ":" + train.Type.ToString() + ":" + train.State.ToString() : "own";
					parts.Add(who + "[" + string.Join(" ", current.Select(e => e.Key.ToString() + e.Value.ToString())) + "]{" + string.Join(",", bySection.Select(e => e.Key + "=" + e.Value.ToString())) + "}");
				} parts.Add("other=" + (shown.Count - counted).ToString());
				return string.Join("; ", parts);
			} catch (Exception ex) when (ex is InvalidOperationException || ex is NullReferenceException || ex is ArgumentException) {
				// The listed exceptions give "unknown: " plus the exception message instead of a
				// partial result.
				return "unknown: " + ex.Message;
			}
		}
		/// <summary>
		/// True when any BVE table source or BVE5 source is in a state other than Stopped. A null
		/// car, no motor sound or any other sound type gives false.
		/// </summary>
		internal static bool MotorSoundPlaying(CarBase car) {
			AbstractMotorSound sound = car?.TractionModel?.MotorSounds;
			if (sound is BVEMotorSound bveSound) {
				return bveSound.Tables != null && bveSound.Tables.Any(t => t.Source != null && t.Source.State != SoundSourceState.Stopped);
			} if (sound is BVE5MotorSound bve5Sound) {
				return bve5Sound.SoundSources != null && bve5Sound.SoundSources.Any(s => s != null && s.State != SoundSourceState.Stopped);
			} return false;
		}
		/// <summary>
		/// One snapshot of a train's mass, brake and traction split. Cars that are not on the cab
		/// trainline count as towed.
		/// </summary>
		private sealed class Equipment {
			internal double MassKg;
			internal int TowedCars;
			/// <summary>
			/// Index of the last car before the first change of Unit; -1 when every car shares one
			/// unit.
			/// </summary>
			internal int Joint = -1;
			/// <summary>
			/// The joint flags stay true and the joint pressures stay NaN when there is no joint.
			/// </summary>
			internal bool JointPipeJoined = true;
			internal bool JointTrainlineJoined = true;
			internal double JointPipeAheadKpa = double.NaN, JointPipeBehindKpa = double.NaN;
			/// <summary>
			/// Shares and ratios are averages of per-car values, and NaN when no car gives a value.
			/// </summary>
			internal double CabPipeShare = double.NaN, TowedPipeShare = double.NaN;
			internal double CabCylinderRatio = double.NaN, TowedCylinderRatio = double.NaN;
			/// <summary>
			/// Traction holds the signed acceleration with the largest magnitude in each group, so
			/// -0.3 wins over 0.2.
			/// </summary>
			internal double CabTraction;
			internal double TowedTraction;
			internal int CabMotorSounds, TowedMotorSounds;
			internal static Equipment Of(TrainBase train) {
				Equipment result = new Equipment(); List<double> cabPipe = new List<double>(), towedPipe = new List<double>(); List<double> cabCyl = new List<double>(), towedCyl = new List<double>(); for (int i = 0; i < train.Cars.Length; i++) {
					CarBase car = train.Cars[i]; if (car == null) {
						continue;
					} result.MassKg += car.CurrentMass; bool towed = !car.OnCabTrainline; if (towed) {
						result.TowedCars++;
					} double pipe = car.CarBrake?.BrakePipe != null && car.CarBrake.BrakePipe.NormalPressure > 0 ? car.CarBrake.BrakePipe.CurrentPressure / car.CarBrake.BrakePipe.NormalPressure : double.NaN; double cylinder = car.CarBrake?.BrakeCylinder != null && car.CarBrake.BrakeCylinder.ServiceMaximumPressure > 0 ? car.CarBrake.BrakeCylinder.CurrentPressure / car.CarBrake.BrakeCylinder.ServiceMaximumPressure : double.NaN; (towed ? towedPipe : cabPipe).Add(pipe); (towed ? towedCyl : cabCyl).Add(cylinder); double acceleration = car.TractionModel?.CurrentAcceleration ?? 0;
					if (towed) {
						if (Math.Abs(acceleration) > Math.Abs(result.TowedTraction)) {
							result.TowedTraction = acceleration;
						} if (MotorSoundPlaying(car)) {
							result.TowedMotorSounds++;
						}
					} else {
						if (Math.Abs(acceleration) > Math.Abs(result.CabTraction)) {
							result.CabTraction = acceleration;
						} if (MotorSoundPlaying(car)) {
							result.CabMotorSounds++;
						}
					} if (result.Joint < 0 && i + 1 < train.Cars.Length && train.Cars[i + 1] != null && car.Unit != train.Cars[i + 1].Unit) {
						// Pressures are divided by 1000 for the kPa fields.
						result.Joint = i; result.JointPipeJoined = train.PipeConnectedAfter(i); result.JointTrainlineJoined = train.TrainlineConnectedAfter(i); result.JointPipeAheadKpa = (car.CarBrake?.BrakePipe?.CurrentPressure ?? double.NaN) / 1000; result.JointPipeBehindKpa = (train.Cars[i + 1].CarBrake?.BrakePipe?.CurrentPressure ?? double.NaN) / 1000;
					}
				} result.CabPipeShare = Average(cabPipe); result.TowedPipeShare = Average(towedPipe); result.CabCylinderRatio = Average(cabCyl); result.TowedCylinderRatio = Average(towedCyl); return result;
			}
			private static double Average(List<double> values) {
				// NaN entries are ignored, and an empty or all-NaN list gives NaN instead of
				// throwing.
				List<double> real = values.Where(x => !double.IsNaN(x)).ToList(); return real.Count == 0 ? double.NaN : real.Average();
			}
		}
	}
}
