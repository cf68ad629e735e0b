using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Multiplayer.Data;
using Multiplayer.Diagnostics;
using OpenBveApi;
using OpenBveApi.FileSystem;
using OpenBveApi.Math;
using OpenBveApi.Trains;
using TrainManager;
using TrainManager.Car;
using TrainManager.Trains;

namespace OpenBve.Multiplayer
{
    /// <summary>Links the coupler sounds to the multiplayer session: every coupler sound played is logged and reported,
    /// valve changes are played at their consist ends, and the couples and splits of remote copies are played at their
    /// joints.</summary>
	internal static class CouplerSoundEvents
	{
		private const double CouplingQuietSeconds = 5.0;
		private const double BookWaitSeconds = 3.0;
		private static readonly List<Split> Splits = new List<Split>();
		private static DateTime lastCoupling = DateTime.MinValue;

		private sealed class Split {
			internal int TrainId;
			internal TrainBase Copy;
			internal CarBase Car;
			internal bool AtFront;
			internal bool Pipe;
			internal double Speed;
			internal bool Held;
			internal HashSet<int> SeparationsBefore;
			internal DateTime At;
		}

		internal static void Install() {
			CouplerSounds.Played = Played;
			CouplerSounds.Ended = Ended;
		}

		internal static void Reset() {
			Splits.Clear();
			CouplerSounds.Reset();
		}

		private static void Played(CouplerSoundPlay play) {
			var train = play.Car?.baseTrain;
			int id = ConsistControls.IdOf(train);
			double distance = double.NaN;
			try {
				distance = Vector3.Norm(Program.Renderer.Camera.AbsolutePosition - play.World);
			} catch (NullReferenceException) {
			}
			if (Program.Connection != null) {
				Program.FileSystem.AppendToLogFile(
					"multiplayer: coupler sound " + play.Kind + " (" + play.Event + ") " + (play.Sounded ? "played" : "silent, the train's files give none") + " at the " + (play.AtFront ? "front" : "rear") + " of car " + (play.Car?.Index ?? -1) + " of train " + id + (train != null && train.Type == TrainType.RemotePlayerTrain ? " (a copy)" : string.Empty) +
						", track " + F(play.EndTrack) + " m, volume " + play.Volume.ToString(@"0.00", CultureInfo.InvariantCulture) + (string.IsNullOrEmpty(play.Detail) ? "." : ": " + play.Detail + "."),
					true);
			}
			MultiplayerTestMetrics.Emit(@"coupler_sound", ("kind", play.Kind.ToString()), ("event", play.Event.ToString()),
				("trainId", id), ("own", train != null && train == TrainManagerBase.PlayerTrain), ("copy", train != null && train.Type == TrainType.RemotePlayerTrain),
				("car", play.Car?.Index ?? -1), ("key", play.Car?.CarKey ?? -1), ("front", play.AtFront), ("track", play.EndTrack),
				("x", play.World.X), ("y", play.World.Y), ("z", play.World.Z), ("offsetZ", play.Offset.Z), ("volume", play.Volume),
				("sounded", play.Sounded), ("file", play.Car?.Sounds?.Coupler?.FileOf(play.Kind) ?? string.Empty),
				("cameraDistance", distance), ("detail", play.Detail));
		}

		private static void Ended(CouplerSoundPlay play, double lossKpa, double seconds) {
			int id = ConsistControls.IdOf(play.Car?.baseTrain);
			if (Program.Connection != null) {
				Program.FileSystem.AppendToLogFile(
					"multiplayer: coupler sound " + play.Kind + " stopped: the brake pipe of train " + id + " lost " + F(lossKpa) +
						" kPa, " + F(seconds) + " s after the parting.",
					true);
			}
			MultiplayerTestMetrics.Emit(@"coupler_sound_ended", ("kind", play.Kind.ToString()), ("trainId", id),
				("car", play.Car?.Index ?? -1), ("lossKpa", lossKpa), ("seconds", seconds), ("volume", play.Volume),
				("sounded", play.Sounded));
		}

		private static string F(double value) => double.IsNaN(value) ? "?" : value.ToString(@"0.0", CultureInfo.InvariantCulture);

		/// <summary>The train a network id names: the local run's own train, a held driven train, otherwise the
		/// operator's train this client shows; null if none exists or it is no longer usable.</summary>
		private static TrainBase TrainOf(int id) {
			var connection = Program.Connection;
			if (id < 0 || connection?.Data == null) return null;
			if (id == connection.Data.ID && !Program.MultiplayerAiHostMode) return TrainManagerBase.PlayerTrain;
			var held = HeldTrains.DrivenTrain(id);
			if (held == null) connection.OperatorsTrain.TryGetValue(id, out held);
			return held?.Cars != null && held.Cars.Length > 0 && held.State != TrainState.Disposed && held.State != TrainState.Bogus ? held : null;
		}

		/// <summary>Plays the valve sound for every consist end whose recorded valve opened or closed between two
		/// controls snapshots. A train without a record right after a coupling, a valve that moved to another car end,
		/// and a change that comes with a new consist sequence stay silent.</summary>
		internal static void ValvesChanged(ConsistControlsData before, ConsistControlsData after) {
			if (after?.Trains == null) {
				return;
			}
			var ids = new HashSet<int>(after.Trains.Where(t => t != null).Select(t => t.TrainId));
			if (before?.Trains != null) ids.UnionWith(before.Trains.Where(t => t != null).Select(t => t.TrainId));
			foreach (int id in ids) {
				var was = before?.For(id);
				var now = after.For(id);
				if (now == null && (DateTime.UtcNow - lastCoupling).TotalSeconds < CouplingQuietSeconds) {
					continue;
				}
				var current = now ?? new ConsistControlRecord { TrainId = id };
				foreach (var end in new[] { ConsistEnd.Front, ConsistEnd.Rear }) {
					var valveShown = current.Valve(end);
					var valveRecorded = was?.Valve(end);
					bool wasOpen = valveRecorded?.IsOpen ?? false;
					if (valveShown == null || valveShown.IsOpen == wasOpen) {
						continue;
					}
					// Only a change at the same car end is played.
					if (valveRecorded != null && valveRecorded.CarIndex >= 0 && valveShown.CarIndex >= 0
						&& (valveRecorded.CarIndex != valveShown.CarIndex || valveRecorded.CarRearEnd != valveShown.CarRearEnd)) {
						continue;
					}
					// A record of a changed consist is not compared against the old one.
					if (now != null && was != null && was.ConsistSequence != current.ConsistSequence && valveRecorded != null
						&& valveRecorded.CarIndex >= 0) {
						continue;
					}
					var train = TrainOf(id);
					if (train == null) {
						continue;
					}
					string by = valveShown.Override != (valveRecorded?.Override ?? EndValveOverride.None)
						? "dispatcher " + valveShown.OverrideBy
						: valveShown.By;
					CouplerSounds.PlayValve(train, end == ConsistEnd.Front, valveShown.IsOpen,
						ConsistControlRules.ValveCode(end) + " " + ConsistControlRules.StateWord(valveShown.Effective) + (string.IsNullOrEmpty(by) ? string.Empty : " by " + by)
							+ (train.Type == TrainType.RemotePlayerTrain ? ", copy" : string.Empty));
				}
			}
		}

		/// <summary>Sets the coupler sounds' failure context around a train's failure tick: the event a failure plays as,
		/// from whether a tug test is pulling and the speed, and whether the brake pipe is charged.</summary>
		internal static void FailureBegins(bool tugTestPulling, double speed, bool pipeCharged) {
			CouplerSounds.Failure = CouplerSoundRules.FailureEvent(tugTestPulling, speed);
			CouplerSounds.FailurePipeCharged = pipeCharged;
		}

		internal static void FailureEnds() {
			CouplerSounds.Failure = null;
			CouplerSounds.FailurePipeCharged = null;
		}

		/// <summary>Plays the slack take-up at a joint when the gap measured over an interval shows its slack taken up:
		/// returns whether the sound was heard, by this call or before.</summary>
		internal static bool SlackMeasured(TrainBase train, int joint, double gapBefore, double gap, double pullSeconds, bool heard, string who) {
			if (heard || train?.Cars == null || joint < 0 || joint + 1 >= train.Cars.Length) {
				return heard;
			}
			var coupler = train.Cars[joint].Coupler;
			double slack = coupler?.MinimumDistanceBetweenCars ?? 0.0;
			double span = coupler?.MaximumDistanceBetweenCars ?? 0.0;
			if (!CouplerSoundRules.SlackTakenUp(gapBefore, gap, slack, span, pullSeconds)) {
				return false;
			}
			CouplerSounds.PlayEvent(train.Cars[joint], train.Cars[joint + 1], CouplerSoundEvent.SlackTakeUp, true,
				who + ": the gap " + gapBefore.ToString(@"0.000", CultureInfo.InvariantCulture) + " to " + gap.ToString(@"0.000", CultureInfo.InvariantCulture)
					+ " m" + (CouplerSoundRules.SlackTaken(gapBefore, gap, slack, span) ? string.Empty : ", pulling " + pullSeconds.ToString(@"0.00", CultureInfo.InvariantCulture) + " s"));
			return true;
		}

		/// <summary>Plays a remote copy's couples and splits from the change of its car id map: a split waits for the
		/// coupler book to decide its sound, a couple plays at once at the joint. A snapshot whose car array and id map
		/// disagree is skipped.</summary>
		internal static void CopyReformed(int trainId, TrainBase copy, CarBase[] before, int[] beforeMap, int[] map) {
			if (copy?.Cars == null || before == null || beforeMap == null || map == null || beforeMap.Length != before.Length) {
				return;
			}
			try {
				if (map.Length < beforeMap.Length) {
					// A split cut the copy short: it kept either the front or the rear part of its cars, and the
					// parting is at the new end.
					bool trailing = Prefix(map, beforeMap);
					bool leading = !trailing && Suffix(map, beforeMap);
					if (!trailing && !leading) {
						return;
					}
					int joint = trailing ? map.Length - 1 : beforeMap.Length - map.Length - 1;
					var end = trailing ? copy.Cars[copy.Cars.Length - 1] : copy.Cars[0];
					bool pipe = before[joint]?.Coupler == null || before[joint].Coupler.BrakePipeConnected;
					// Whether the train's client holds its separation.
					bool held = Program.Connection?.Clients != null && Program.Connection.Clients.TryGetValue(trainId, out var part)
						&& (part?.TrainData?.SeparationHold).GetValueOrDefault() != default(SeparationHoldState);
					Splits.RemoveAll(s => s.Copy == copy);
					Splits.Add(new Split {
						TrainId = trainId, Copy = copy, Car = end, AtFront = leading, Pipe = pipe,
						Speed = copy.CurrentSpeed, Held = held, At = DateTime.UtcNow,
						SeparationsBefore = new HashSet<int>(CouplerFailures.Book.Separations.Where(s => s != null).Select(s => s.Serial))
					});
					MultiplayerTestMetrics.Emit(@"coupler_sound_copy_split", ("trainId", trainId), ("front", leading),
						("cars", map.Length), ("was", beforeMap.Length), ("pipe", pipe), ("held", held), ("speed", copy.CurrentSpeed));
					return;
				}
				// A copy coupling: the couple sound at the joint, then the follow-up sounds the rules give for a
				// connected or parted brake pipe.
				if (map.Length > beforeMap.Length) {
					bool host = Prefix(beforeMap, map);
					bool rear = !host && Suffix(beforeMap, map);
					if (!host && !rear) {
						return;
					}
					int joint = host ? beforeMap.Length - 1 : map.Length - beforeMap.Length - 1;
					if (joint < 0 || joint + 1 >= copy.Cars.Length) {
						return;
					}
					Splits.RemoveAll(s => s.Copy == copy);
					lastCoupling = DateTime.UtcNow;
					var host2 = copy.Cars[joint];
					var tail = copy.Cars[joint + 1];
					bool pipe = host2.Coupler == null || host2.Coupler.BrakePipeConnected;
					CouplerSounds.PlayAtJoint(host2, tail, CouplerSoundKind.Couple, CouplerSoundEvent.Couple, 1.0, "copy coupled");
					foreach (var kind in CouplerSoundRules.SoundsOf(CouplerSoundEvent.CoupleSlack, pipe)) CouplerSounds.PlayAtJoint(host2, tail, kind, CouplerSoundEvent.CoupleSlack, 1.0, "copy");
				}
			} catch (Exception error) when (error is IndexOutOfRangeException || error is NullReferenceException) {
				Program.FileSystem.AppendToLogFile(@"multiplayer: coupler sounds of remote train " + trainId + @" skipped: " + error.Message, true);
			}
		}

		private static bool Prefix(int[] part, int[] whole) {
			for (int i = 0; i < part.Length; i++) if (part[i] != whole[i]) return false;
			return part.Length > 0;
		}

		private static bool Suffix(int[] part, int[] whole) {
			int offset = whole.Length - part.Length;
			for (int i = 0; i < part.Length; i++) if (part[i] != whole[offset + i]) return false;
			return part.Length > 0;
		}

		/// <summary>A coupler book arrived: every pending split is resolved with the newest unresolved separation of its
		/// train that was not yet known when it split, or with none.</summary>
		internal static void CouplerBookArrived(CouplerBookData book) {
			if (Splits.Count == 0 || book?.Separations == null) {
				return;
			}
			foreach (var split in Splits.ToList()) {
				Splits.Remove(split);
				var separation = book.Separations.LastOrDefault(s => s != null && s.TrainId == split.TrainId && s.ResolvedUnixMs == 0 && !split.SeparationsBefore.Contains(s.Serial));
				Resolve(split, separation);
			}
		}

		/// <summary>Resolves the pending splits for which no coupler book came in time, without a separation.</summary>
		internal static void Update() {
			if (Splits.Count == 0) {
				return;
			}
			var now = DateTime.UtcNow;
			foreach (var split in Splits.Where(s => (now - s.At).TotalSeconds >= BookWaitSeconds).ToList()) {
				Splits.Remove(split);
				Resolve(split, null);
			}
		}

		private static void Resolve(Split split, CouplerSeparationData separation) {
			var copy = split.Copy;
			if (copy?.Cars == null || copy.State == TrainState.Disposed || Array.IndexOf(copy.Cars, split.Car) < 0) {
				return;
			}
			var play = CouplerSoundEvent.Separation;
			bool boom = split.Held;
			string who = "copy";
			if (separation != null) {
				// With a separation on the book, a recoupling that mirrors a release plays as a pulling tug test,
				// and the separation decides whether the pipe's air is lost.
				var reform = RecoupleProcedure.Of(split.TrainId);
				play = CouplerSoundRules.FailureEvent(reform != null && reform.Status == RecoupleStatus.TugTest ? (bool?)true : null, split.Speed);
				boom = separation.PressureLoss;
				who = "copy, separation #" + separation.Serial.ToString(CultureInfo.InvariantCulture);
			}
			foreach (var kind in CouplerSoundRules.SoundsOf(play, split.Pipe)) {
				CouplerSounds.PlayAtEnd(split.Car, split.AtFront, kind, play, 1.0, who);
			}
			if (boom && split.Pipe) {
				double pressure = (split.Car.CarBrake?.BrakePipe?.NormalPressure ?? 0.0) / 1000.0;
				CouplerSounds.PlayAtEnd(split.Car, split.AtFront, CouplerSoundKind.AirLoss, CouplerSoundEvent.PipeLost,
					CouplerSoundRules.AirLossVolume(pressure, pressure), who + ", a charged pipe parted: its working pressure " + pressure.ToString(@"0", CultureInfo.InvariantCulture) + " kPa lost");
			}
			CouplerSounds.WatchParting(split.Car, split.AtFront);
		}
	}
}
