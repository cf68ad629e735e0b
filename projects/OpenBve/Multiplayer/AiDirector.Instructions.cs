using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Multiplayer.Data;
using OpenBveApi.Routes;
using OpenBveApi.Runtime;
using OpenBveApi.Trains;
using RouteManager2;
using RouteManager2.Events;
using RouteManager2.Stations;
using TrainManager.Trains;

namespace OpenBve.Multiplayer {
	internal static partial class AiDirector {
		/// <summary>
		/// Handles an AI train that is back on track 0 inside a station whose stop still lies
		/// ahead of it. Its stop there is taken up as the arrival would have been.
		/// </summary>
		private static void TakeUpJoinedStation(int trainId, TrainBase train) {
			if (!OnRail0(train) || train.Station >= 0 || train.StationState == TrainStopState.Jumping || train.NextStopSkipped != StopSkipMode.None) {
				return;
			}
			RouteStation[] stations = Program.CurrentRoute?.Stations;
			if (stations == null) {
				return;
			}
			double position = train.FrontCarTrackPosition;
			ReadInstructionRoute();
			foreach (SpecialStation station in instructionStations) {
				if (station.Index == train.LastStation || station.Index < 0 || station.Index >= stations.Length) {
					continue;
				}
				if (position < station.Lower || position >= station.Upper) {
					continue;
				}
				RouteStation route = stations[station.Index];
				if (route == null || route.Stops.Length == 0 || !route.StopsHere(train)) {
					continue;
				}
				double stop = route.GetStopPosition(train);
				if (!(position < stop)) {
					continue;
				}
				train.EnterStation(station.Index, 1);
				Program.FileSystem.AppendToLogFile("multiplayer: AI train " + trainId + " is back on Track 0 inside " + StationName(station.Index) + ", its front at " + position.ToString("0.0", CultureInfo.InvariantCulture) + " m, past the station's start: its stop there, at " + stop.ToString("0.0", CultureInfo.InvariantCulture) + " m, is taken up as the start would have.");
				global::Multiplayer.Diagnostics.MultiplayerTestMetrics.Emit("ai_path_station_taken_up",
					("trainId", trainId), ("stationIndex", station.Index), ("leadingEnd", position), ("stop", stop));
				return;
			}
		}

		/// <summary>
		/// Drops the driven train's journey progress. It resets the current step and clears the
		/// horns, the skipped step, the called station and the hold.
		/// </summary>
		private static void ForgetJourney(Driven driven) {
			driven.JourneyDone = -1;
			driven.JourneyKey = null;
			StartStep(driven);
			driven.JourneyPhase = AiJourneyPhase.AtStep;
			driven.JourneyHornsSounded.Clear();
			driven.JourneyHornsDue.Clear();
			driven.JourneySkippedStep = -1;
			driven.JourneyCalledStation = -1;
			driven.JourneyHeldAt = -1;
		}

		/// <summary>
		/// A note on the speed limit of the step before the given one, if that step has one.
		/// </summary>
		private static string LimitWords(AiJourneyData journey, int index) {
			AiJourneyStepData step = index > 0 ? journey.Steps[index - 1] : null;
			return step == null || !(step.MaxSpeedKph > 0) ? string.Empty : ", at most " + Kph(step.MaxSpeedKph);
		}

		/// <summary>The words for which side's doors are opened at a stop.</summary>
		private static string DoorWords(AiJourneyDoors doors) {
			switch (doors) {
				case AiJourneyDoors.Left: return ", doors open on the left";
				case AiJourneyDoors.Right: return ", doors open on the right";
				case AiJourneyDoors.Both: return ", doors open on both sides";
				default: return ", doors shut";
			}
		}

		/// <summary>Evaluates the Special Instructions for the driven train.</summary>
		/// <remarks>
		/// Each firing is sent to the host. The run it wrote is held as pending until the host
		/// echoes it back.
		/// </remarks>
		private static void Instructions(int trainId, TrainBase train, AiOrdersData orders, Driven driven, AiStatusData status, Connection connection, double elapsed) {
			foreach (PendingRun waiting in driven.InstructionsPending.Values) {
				waiting.Age += elapsed;
			}
			if (orders.SpecialInstructions == null || orders.SpecialInstructions.Count == 0) {
				driven.InstructionsPending.Clear();
				return;
			}
			driven.InstructionsClock += elapsed;
			if (driven.InstructionsClock < InstructionsEverySeconds) {
				return;
			}
			driven.InstructionsClock = 0.0;
			// Nothing is evaluated while the orders are off, the train is derailed or under
			// forced control, or the route has no tracks.
			if (!orders.Enabled || train.Derailed || orders.ForceControl || Program.CurrentRoute?.Tracks == null) {
				return;
			}
			SpecialGeometry geometry = InstructionGeometry(train);
			SpecialSituation situation = InstructionSituation(trainId, train, orders, driven, status);
			List<SpecialInstructionData> ordered = orders.SpecialInstructions.Where(i => i != null).ToList();
			ordered.Sort((a, b) => SpecialInstructions.Outranks(a, b) ? -1 : SpecialInstructions.Outranks(b, a) ? 1 : 0);
			foreach (SpecialInstructionData instruction in ordered) {
				Dictionary<string, SpecialInstructionProgressData> runs = InstructionRuns(orders, driven, instruction.Id);
				List<SpecialInstructionFiredData> fired;
				try {
					fired = SpecialEvaluator.Evaluate(instruction, geometry, situation, runs, driven.InstructionsMemory);
				} catch (System.Exception caught) {
					Program.FileSystem.AppendToLogFile("multiplayer: Special Instruction " + instruction.Id + " on train " + trainId + " could not be evaluated: " + caught.Message);
					continue;
				}
				foreach (SpecialInstructionFiredData transition in fired) {
					transition.TrainId = trainId;
					connection.SendData(PacketBuilder.Init().SetType(PacketType.CLIENT_SPECIAL_INSTRUCTION_FIRED).AddData(transition).Build());
					if (runs.TryGetValue(transition.InstanceKey, out SpecialInstructionProgressData written)) {
						driven.InstructionsPending[instruction.Id + "|" + transition.InstanceKey] = new PendingRun { Run = written.Copy() };
					}
					Program.FileSystem.AppendToLogFile("multiplayer: AI train " + trainId + " Special Instruction '" + instruction.Name + "' (" + instruction.Id + ") at " + transition.InstanceKey + ": row " + (transition.Block + 1) + (transition.Exit ? " ends" : string.Empty) + " -- " + transition.Detail + ", front " + Metres(situation.Front) + (transition.Resolved.Count > 0 ? ", " + string.Join(", ", transition.Resolved.Select(r => "row " + (r.Block + 1) + " " + Metres(r.From) + (SpecialInstructions.IsFinite(r.To) ? "-" + Metres(r.To) : string.Empty) + r.Pattern)) : string.Empty));
					global::Multiplayer.Diagnostics.MultiplayerTestMetrics.Emit("special_instruction_fired",
						("trainId", trainId), ("instructionId", instruction.Id), ("instance", transition.InstanceKey),
						("block", transition.Block), ("exit", transition.Exit), ("trigger", transition.TriggerPosition),
						("front", situation.Front), ("speedKph", situation.SpeedKph),
						("resolved", string.Join(";", transition.Resolved.Select(r => r.Block.ToString() + ":" + r.From.ToString("0.0", CultureInfo.InvariantCulture) + (SpecialInstructions.IsFinite(r.To) ? "-" + r.To.ToString("0.0", CultureInfo.InvariantCulture) : string.Empty) + r.Pattern))),
						("detail", transition.Detail));
				}
			}
		}

		/// <summary>
		/// The run memory a Special Instruction is evaluated against. It is the host's progress,
		/// overlaid with runs sent but not yet echoed. A pending run is dropped once it is older
		/// than six seconds or the host already holds it as far.
		/// </summary>
		private static Dictionary<string, SpecialInstructionProgressData> InstructionRuns(AiOrdersData orders, Driven driven, string instructionId) {
			Dictionary<string, SpecialInstructionProgressData> runs = new Dictionary<string, SpecialInstructionProgressData>();
			foreach (SpecialInstructionProgressData run in orders.SpecialInstructionProgress) {
				if (run != null && run.InstructionId == instructionId) {
					runs[run.InstanceKey] = run.Copy();
				}
			}
			string prefix = instructionId + "|";
			foreach (string key in driven.InstructionsPending.Keys.Where(k => k.StartsWith(prefix, System.StringComparison.Ordinal)).ToList()) {
				PendingRun pending = driven.InstructionsPending[key];
				string instanceKey = key.Substring(prefix.Length);
				runs.TryGetValue(instanceKey, out SpecialInstructionProgressData held);
				if (pending.Age > InstructionPendingSeconds || (held != null && held.Ordinal >= pending.Run.Ordinal)) {
					driven.InstructionsPending.Remove(key);
				} else {
					runs[instanceKey] = pending.Run.Copy();
				}
			}
			return runs;
		}

		/// <summary>The train's state and role as Special Conditions read it.</summary>
		private static SpecialSituation InstructionSituation(int trainId, TrainBase train, AiOrdersData orders, Driven driven, AiStatusData status) {
			double front = train.FrontCarTrackPosition;
			bool runsDown = train.CurrentDirection == TrackDirection.Reverse;
			SpecialSituation situation = new SpecialSituation {
				Front = front,
				Length = System.Math.Abs(front - train.RearCarTrackPosition),
				RunsDown = runsDown,
				SpeedKph = System.Math.Abs(train.CurrentSpeed) * 3.6,
				Rail = runsDown ? train.Cars[train.Cars.Length - 1].RearAxle.Follower.TrackIndex : train.Cars[0].FrontAxle.Follower.TrackIndex,
				Status = status.Status,
				Cause = status.Cause,
				NowUnixMs = MultiplayerClock.NowUnixMs,
				ClockSeconds = MultiplayerClock.LocalSecondsOfDay,
				LatenessSeconds = InstructionLateness(trainId, train),
				Orders = orders,
			};
			if (OnRail0(train)) {
				RouteManager2.SignalManager.Section[] sections = Program.CurrentRoute.Sections;
				situation.NextSignalSection = AiSignalReading.NearestAhead(sections, front, runsDown, 0.0, double.PositiveInfinity, -1);
				situation.NextSignalPosition = AiSignalReading.PositionOf(sections, situation.NextSignalSection);
				double routeTime = Program.CurrentRoute.SecondsSinceMidnight;
				situation.SignalState = section => {
					if (sections == null || section < 0 || section >= sections.Length || sections[section] == null) {
						return null;
					}
					AiSignalFacts facts = AiSignalReading.Read(sections[section], routeTime, train);
					return new SpecialSignalState { Indication = facts.Indication, Effect = facts.Effect };
				};
			}
			situation.StopsAt = station => InstructionStopsAt(train, orders, driven, station);
			return situation;
		}

		/// <summary>
		/// How late the train is, in seconds, for a Special Instruction. A held train reads the
		/// lateness kept for it (see <see cref="HeldTrains.LatenessSeconds"/>). The player's
		/// train reads the operating timetable's lateness, and any other train reads NaN.
		/// </summary>
		private static double InstructionLateness(int trainId, TrainBase train) {
			if (HeldTrains.IsDriving(trainId)) {
				return HeldTrains.LatenessSeconds(trainId, train);
			}
			return train != global::TrainManager.TrainManagerBase.PlayerTrain ? double.NaN : OperatingTimetableScreen.LatenessSeconds();
		}

		/// <summary>
		/// Whether the train stops at the station under its orders. With a journey, a station
		/// step within the station's stretch still ahead counts. Otherwise it is the route's own
		/// stop, unless the train is skipping past it.
		/// </summary>
		private static bool InstructionStopsAt(TrainBase train, AiOrdersData orders, Driven driven, SpecialStation station) {
			if (AiJourneys.HasSteps(orders.Journey)) {
				if (station.Index >= 0 && station.Index == driven.JourneyCalledStation) {
					return true;
				}
				for (int step = System.Math.Max(0, orders.JourneyStepsDone - 1); step < orders.Journey.Steps.Count; step++) {
					AiJourneyStepData entry = orders.Journey.Steps[step];
					if (entry != null && entry.Kind == AiJourneyStepKind.Stop && entry.Position >= station.Lower - 5.0 && entry.Position <= station.Upper + 5.0) {
						return true;
					}
				}
				return false;
			}
			if (!OnRail0(train)) {
				return false;
			}
			RouteStation[] stations = Program.CurrentRoute.Stations;
			if (station.Index < 0 || station.Index >= stations.Length || !stations[station.Index].StopsHere(train)) {
				return false;
			}
			if (!double.IsNaN(driven.SkippingPast) && driven.SkippingPast >= station.Lower - 5.0 && driven.SkippingPast <= station.Upper + 5.0) {
				return false;
			}
			if (orders.SkipSerial > driven.SkipDone) {
				NextStopAhead(train, double.PositiveInfinity, out int next);
				if (next == station.Index) {
					return false;
				}
			}
			return true;
		}

		/// <summary>The track layout the Special Instructions are read against for a train.</summary>
		private static SpecialGeometry InstructionGeometry(TrainBase train) {
			ReadInstructionRoute();
			SpecialGeometry geometry = new SpecialGeometry {
				Signals = instructionSignals,
			};
			RouteStation[] stations = Program.CurrentRoute.Stations;
			foreach (SpecialStation boundary in instructionStations) {
				geometry.Stations.Add(new SpecialStation {
					Index = boundary.Index,
					Name = boundary.Name,
					Lower = boundary.Lower,
					Upper = boundary.Upper,
					Stop = boundary.Index < stations.Length && stations[boundary.Index].Stops.Length != 0 ? stations[boundary.Index].GetStopPosition(train) : double.NaN,
				});
			}
			foreach (AiWorkZoneData zone in WorkZones.InForce) {
				geometry.Zones.Add(new SpecialZone { Id = zone.Id, Name = WorkZones.NameOf(zone), From = zone.FromPosition, To = zone.ToPosition });
			}
			foreach (TrackConnectionData connection in TrackConnectionsBook.Connections) {
				if (connection != null) {
					geometry.Connections.Add(new SpecialConnection { Id = connection.Id, Name = connection.Name, Join = connection.JoinPosition });
				}
			}
			return geometry;
		}

		/// <summary>Reads the route's station extents and visible signals once per route.</summary>
		private static void ReadInstructionRoute() {
			if (Program.CurrentRoute == null || instructionRoute == Program.CurrentRoute) {
				return;
			}
			instructionRoute = Program.CurrentRoute;
			instructionStations = StationBoundaries(Program.CurrentRoute);
			instructionSignals = new List<SpecialSignal>();
			RouteManager2.SignalManager.Section[] sections = Program.CurrentRoute.Sections;
			for (int i = 1; sections != null && i < sections.Length; i++) {
				if (sections[i] != null && !sections[i].Invisible) {
					instructionSignals.Add(new SpecialSignal { Section = i, Position = sections[i].TrackPosition });
				}
			}
		}

		/// <summary>The track extent of a station, by index, or null.</summary>
		internal static SpecialStation StationBoundsOf(int stationIndex) {
			ReadInstructionRoute();
			return instructionStations.FirstOrDefault(s => s.Index == stationIndex);
		}

		/// <summary>
		/// The track 0 stretch of each station, bounded by its own start and end events. Where
		/// those give no stretch, it runs from the station's default position to its last stop's
		/// forward tolerance. A station with no stops gets a short default stretch instead.
		/// </summary>
		internal static List<SpecialStation> StationBoundaries(CurrentRoute route) {
			List<SpecialStation> list = new List<SpecialStation>();
			if (route?.Stations == null) {
				return list;
			}
			double[] lower = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Repeat(double.PositiveInfinity, route.Stations.Length));
			double[] upper = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Repeat(double.NegativeInfinity, route.Stations.Length));
			if (route.Tracks != null && route.Tracks.TryGetValue(0, out Track profile) && profile?.Elements != null) {
				foreach (TrackElement element in profile.Elements) {
					if (element.Events == null) {
						continue;
					}
					foreach (GeneralEvent item in element.Events) {
						double place = element.StartingTrackPosition + item.TrackPositionDelta;
						int station = item is StationStartEvent start ? start.StationIndex : item is StationEndEvent end ? end.StationIndex : -1;
						if (station >= 0 && station < route.Stations.Length) {
							lower[station] = System.Math.Min(lower[station], place);
							upper[station] = System.Math.Max(upper[station], place);
						}
					}
				}
			}
			for (int i = 0; i < route.Stations.Length; i++) {
				RouteStation station = route.Stations[i];
				if (station == null) {
					continue;
				}
				double from = lower[i];
				double to = upper[i];
				if (double.IsInfinity(from) || double.IsInfinity(to) || to <= from) {
					from = station.DefaultTrackPosition;
					to = station.Stops.Length != 0 ? station.Stops[station.Stops.Length - 1].TrackPosition + station.Stops[station.Stops.Length - 1].ForwardTolerance : from + StepRailMargin;
				}
				list.Add(new SpecialStation { Index = i, Name = station.Name ?? string.Empty, Lower = from, Upper = to });
			}
			return list;
		}
		
	}
}
