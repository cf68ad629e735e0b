using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Multiplayer.Data;
using Multiplayer.Diagnostics;
using RouteManager2.SignalManager;
using TrainManager.BrakeSystems;
using TrainManager.Handles;
using OpenBveApi.Routes;
using OpenBveApi.Trains;
using Packet = Multiplayer.Data.Packet;
using PacketType = Multiplayer.Data.PacketType;
using TrainBase = TrainManager.Trains.TrainBase;

namespace OpenBve.Multiplayer
{
	/// <summary>
	/// The taking up of a detached consist is verified on the game that hosts it.
	/// </summary>
	internal static class DetachedTakeover
	{
		/// <summary>
		/// Forgets the refusals already reported, so that a new session starts afresh.
		/// </summary>
		internal static void Reset()
		{
			ReportedCannotTakeUp.Clear();
		}

		/// <summary>The server asks whether this game may hand over one of its holds.</summary>
		internal static void Answer(TakeoverProbeData probe)
		{
			var connection = Program.Connection;
			if (probe == null || probe.Answered || connection?.Data == null)
			{
				return;
			}

			var reply = new TakeoverProbeData
			{
				ProbeId = probe.ProbeId,
				TrainId = probe.TrainId,
				Mode = probe.Mode,
				RailIndex = probe.RailIndex,
				RunsDown = probe.RunsDown,
				Answered = true
			};

			try
			{
				double front;
				var facts = FactsOf(connection, probe.TrainId, probe.Mode, probe.RailIndex, probe.RunsDown, out front);
				var reasons = TakeoverRules.GameRefusals(facts);
				reply.Ok = reasons.Count == 0;
				reply.Reasons = TakeoverRules.Bounded(reasons);
				reply.Facts = facts.Describe();
				reply.TrackPosition = front;
				reply.Speed = double.IsNaN(facts.Speed) ? 0.0 : facts.Speed;
				MultiplayerTestMetrics.Emit("takeover_probe_answered",
					("trainId", probe.TrainId),
					("probeId", probe.ProbeId),
					("mode", probe.Mode.ToString()),
					("ok", reply.Ok),
					("reasons", TakeoverRules.Join(reply.Reasons)),
					("facts", reply.Facts),
					("cars", facts.Cars),
					("driverCar", facts.DriverCar),
					("motorCars", facts.MotorCars),
					("compressorCars", facts.CompressorCars),
					("powerNotches", facts.PowerNotches),
					("brakeNotches", facts.BrakeNotches),
					("speed", facts.Speed),
					("emergencyBrake", facts.EmergencyBrake),
					("standingSecured", facts.StandingSecured),
					("frontRail", facts.FrontRail),
					("obstacle", facts.Obstacle ?? string.Empty),
					("obstacleGap", facts.ObstacleGap),
					("protectedFrom", facts.ProtectedFrom),
					("trackPosition", front));
			}
			catch (Exception ex)
			{
				reply.Ok = false;
				reply.Reasons = new List<string> { TakeoverRules.Clip("The game hosting it could not check it (" + ex.GetType().Name + ": " + ex.Message + ").") };
			}

			Program.FileSystem.AppendToLogFile("multiplayer: takeover request " + probe.ProbeId + " of detached consist " + probe.TrainId + " for " + TakeoverRules.ModeWords(probe.Mode) + ": " + (reply.Ok ? "verified -- " + reply.Facts : "not verified -- " + TakeoverRules.Join(reply.Reasons) + (string.IsNullOrEmpty(reply.Facts) ? string.Empty : " (" + reply.Facts + ")")) + ".", true);
			try
			{
				connection.SendData(PacketBuilder.Init().SetType(PacketType.CLIENT_TAKEOVER_PROBE).AddData(reply).Build());
			}
			catch (Exception ex)
			{
				Program.FileSystem.AppendToLogFile("multiplayer: takeover request " + probe.ProbeId + " could not be answered: " + ex.Message, true);
			}
		}

		/// <summary>What this game sees of a consist, and everything the rules need of the rest.</summary>
		internal static TakeoverFacts FactsOf(Connection connection, int clientId, TakeoverMode mode, int journeyRail, bool runsDown, out double front)
		{
			front = double.NaN;
			var facts = new TakeoverFacts
			{
				Mode = mode,
				JourneyRail = TakeoverRules.HasRoute(mode) ? journeyRail : 0,
				RunsDown = mode == TakeoverMode.Tfo && runsDown
			};

			var data = HeldTrains.Announced(clientId);
			if (data == null || !data.Detached || connection?.Data == null || data.HostId != connection.Data.ID
				|| !connection.OperatorsTrain.TryGetValue(clientId, out TrainBase train)
				|| !connection.IsOperatorTrainLiveInSimulation(train) || train.Cars == null || train.Cars.Length == 0)
			{
				return facts;
			}

			facts.Hosted = true;
			facts.Cars = train.Cars.Length;
			front = train.FrontCarTrackPosition;
			facts.Positioned = !double.IsNaN(front) && !double.IsInfinity(front);
			facts.DriverCar = train.DriverCar;
			facts.DriverCarValid = HeldTrains.HandlesReady(train);

			/* Read from the train itself rather than from the announcement. */
			facts.PowerNotches = train.Handles.Power?.MaximumNotch ?? 0;
			facts.BrakeNotches = train.Handles.Brake?.MaximumNotch ?? 0;
			facts.AirBrakeHandle = train.Handles.Brake is AirBrakeHandle;
			foreach (var car in train.Cars)
			{
				if (car == null)
				{
					continue;
				}
				if (car.TractionModel != null && car.TractionModel.ProvidesPower)
				{
					facts.MotorCars++;
				}
				if (car.CarBrake != null && car.CarBrake.BrakeType == BrakeType.AirCompressor)
				{
					facts.CompressorCars++;
				}
			}
			facts.BrakesUnrestorable = SeparationHolds.BrakesUnrestorable(train);

			facts.SeparationHold = SeparationHolds.StateOf(train);
			facts.Speed = train.CurrentSpeed;
			facts.EmergencyBrake = train.Handles.EmergencyBrake != null && (train.Handles.EmergencyBrake.Driver || train.Handles.EmergencyBrake.Actual);
			facts.StandingSecured = HeldTrains.IsStanding(clientId);

			facts.FrontRail = train.FrontRail;
			facts.RearRail = train.RearRail;

			/* Whether its rail has any track elements on this game. */
			facts.RailDrivable = Program.CurrentRoute?.Tracks != null && Program.CurrentRoute.Tracks.TryGetValue(facts.FrontRail, out Track rail)
				&& rail?.Elements != null && rail.Elements.Length > 0;

			RouteAhead(connection, clientId, train, facts);
			return facts;
		}

		/// <summary>
		/// What is ahead, measured from the end that is in front, in the direction of
		/// travel along the track.
		/// </summary>
		private static void RouteAhead(Connection connection, int clientId, TrainBase train, TakeoverFacts facts)
		{
			var ends = SpawnPlacement.CarEnds(train).ToList();
			if (ends.Count == 0)
			{
				return;
			}

			bool runsDown = facts.RunsDown;
			double leading = runsDown ? ends.Min() : ends.Max();
			var forward = train.FrontRail;
			bool onTheMain = forward == 0;

			/* Measured from the end that is IN FRONT of the train, in the way it is
			 * travelling, and running down the track travels against the numbering:
			 * what is in front of it is at a smaller track position. */
			var sections = Program.CurrentRoute?.Sections;

			double protectedTo;
			if (onTheMain && !runsDown)
			{
				/* Up to the nearest signal ahead of its nose. */
				protectedTo = AiSignalReading.PositionOf(sections, AiSignalReading.NearestAhead(sections, leading, false, 0.0, double.PositiveInfinity, -1));
				if (!double.IsNaN(protectedTo))
				{
					facts.ProtectedFrom = protectedTo - leading;
				}
				else
				{
					/* No signal ahead: a fixed stretch of track is looked at. */
					protectedTo = leading + 400.0;
				}
			}
			else
			{
				protectedTo = runsDown ? leading - 200.0 : leading + 200.0;
			}

			/* Every other train on its rail between its own nose and the protected point;
			 * the nearest one is named. */
			foreach (var other in SpawnPlacement.LoadedTrains())
			{
				if (other == null || other == train || !SpawnPlacement.IsOnTheRailway(other))
				{
					continue;
				}
				if (other.FrontRail != forward && other.RearRail != forward)
				{
					continue;
				}
				var otherEnds = SpawnPlacement.CarEnds(other).ToList();
				if (otherEnds.Count == 0)
				{
					continue;
				}
				double otherLow = otherEnds.Min();
				double otherHigh = otherEnds.Max();

				bool ahead = runsDown
					? otherLow < leading && otherHigh > protectedTo
					: otherHigh > leading && otherLow < protectedTo;
				if (!ahead)
				{
					continue;
				}

				double gap = Math.Max(0.0, runsDown ? leading - otherHigh : otherLow - leading);
				if (facts.Obstacle == null || gap < facts.ObstacleGap)
				{
					facts.Obstacle = NameOf(other);
					facts.ObstacleGap = gap;
				}
			}
			if (facts.Obstacle != null || !onTheMain || sections == null)
			{
				return;
			}

			/* The section its nose stands in: a remote train held there, whose own
			 * train is not live in this simulation, is in its way. */
			int index = -1;
			for (int position = 0; position < sections.Length; position++)
			{
				if (sections[position] == null || sections[position].TrackPosition > leading)
				{
					continue;
				}
				if (index < 0 || sections[position].TrackPosition >= sections[index].TrackPosition)
				{
					index = position;
				}
			}
			if (index < 0 || sections[index].Trains == null)
			{
				return;
			}
			foreach (var occupant in sections[index].Trains)
			{
				if (occupant is RemoteTrainGhost remote && remote.OwnerClientId != clientId)
				{
					TrainBase operatorTrain;
					if (connection.OperatorsTrain.TryGetValue(remote.OwnerClientId, out operatorTrain)
						&& connection.IsOperatorTrainLiveInSimulation(operatorTrain))
					{
						continue;
					}
					facts.Obstacle = SpawnPlacement.NameOf(remote);
					facts.ObstacleGap = double.NaN;
					return;
				}
			}
		}

		/// <summary>
		/// What one train is called when a takeover is refused for it. This game's own
		/// player train is named as the train of the player whose game hosts it.
		/// </summary>
		private static string NameOf(TrainBase train)
		{
			if (train.IsPlayerTrain)
			{
				return "the train of the player whose game hosts it";
			}
			var adopted = ConsistChanges.AdoptedIdOf(train);
			if (adopted >= 0)
			{
				return "Detached Consist " + adopted.ToString(CultureInfo.InvariantCulture);
			}
			string called = HeldTrains.DisplayNameOf(Program.Connection?.GetTrainID(train) ?? -1);
			if (!string.IsNullOrEmpty(called))
			{
				return called;
			}
			return SpawnPlacement.NameOf(train);
		}

		/// <summary>The takeover requests already reported refused, so that a refusal is said once.</summary>
		private static readonly HashSet<int> ReportedCannotTakeUp = new HashSet<int>();

		/// <summary>
		/// Hands the consist over. Returns the reason it cannot be taken up, or null
		/// when it is not held.
		/// </summary>
		internal static string TakeUp(int clientId, TrainBase train, HeldTrainData data)
		{
			if (train == null)
			{
				return "The game asked does not host it, or does not have its cars in its simulation.";
			}
			if (!SeparationHolds.IsHeld(train))
			{
				return null;
			}

			return SeparationHolds.TakenOver(clientId, train, data?.TakeoverBy, TakeoverRules.Controller(data?.TakeoverMode ?? TakeoverMode.SomewhereSecured));
		}

		/// <summary>
		/// Tells the server that an announced takeover could not be carried out.
		/// Reported once per takeover request.
		/// </summary>
		internal static void ReportCannotTakeUp(Connection connection, HeldTrainData data, TrainBase train, string reason)
		{
			if (connection == null || data == null || !ReportedCannotTakeUp.Add(data.TakeoverSerial))
			{
				return;
			}

			Program.FileSystem.AppendToLogFile("multiplayer: detached consist " + data.ClientId + " cannot be taken up for " + TakeoverRules.ModeWords(data.TakeoverMode) + " here (request " + data.TakeoverSerial + "): " + reason + " It stands secured; the server is told.", true);
			MultiplayerTestMetrics.Emit("takeover_take_up_refused",
				("trainId", data.ClientId),
				("serial", data.TakeoverSerial),
				("reason", reason),
				("speed", train == null ? double.NaN : train.CurrentSpeed));
			try
			{
				connection.SendData(PacketBuilder.Init().SetType(PacketType.CLIENT_TAKEOVER_PROBE).AddData(new TakeoverProbeData
				{
					ProbeId = data.TakeoverSerial,
					TrainId = data.ClientId,
					Mode = TakeoverRules.IsController(data.TakeoverMode) ? data.TakeoverMode : TakeoverMode.SomewhereSecured,
					Answered = true,
					Ok = false,
					Initializing = true,
					Reasons = TakeoverRules.Bounded(new[] { reason }),
					TrackPosition = train == null ? double.NaN : train.FrontCarTrackPosition,
					Speed = train == null ? 0.0 : train.CurrentSpeed
				}).Build());
			}
			catch (Exception ex)
			{
				Program.FileSystem.AppendToLogFile("multiplayer: the takeover of detached consist " + data.ClientId + " could not be reported refused: " + ex.Message, true);
			}
		}
	}
}
