using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LibRender2.Trains;
using Multiplayer;
using Multiplayer.Data;
using Multiplayer.Diagnostics;
using OpenBve;
using OpenBveApi.Trains;
using TrainManager;
using TrainManager.Car;
using TrainManager.Trains;

namespace OpenBve.Multiplayer
{
	/// <summary>
	/// The client side of shared consist changes: what this game reports when its
	/// trains' cars split or join, and what it does with the server's answers.
	/// </summary>
	internal static class ConsistChanges
	{
		/// <summary>A split this game sent and has not been answered for yet, by its sequence.</summary>
		private static readonly Dictionary<int, TrainBase> AwaitingIds = new Dictionary<int, TrainBase>();

		private static int sequence;

		/// <summary>Cars cut off by this game that the server made a detached consist of.</summary>
		private sealed class Adopted
		{
			internal TrainBase Train;
			internal int Sequence;

			/// <summary>The last report of those cars.</summary>
			internal TrainData Last;
		}
		private static readonly Dictionary<int, Adopted> AdoptedCars = new Dictionary<int, Adopted>();

		/// <summary>The cars just separated off the player's train, until the player's train itself reports the change.</summary>
		private static TrainBase pendingCut;
		/// <summary>The last coupling refusal logged, so the same refusal is not logged again on every attempt.</summary>
		private static string lastRefusal;
		private static DateTime lastRefusalShown = DateTime.MinValue;

		/// <summary>The key of a hosted train's change: the train and the change's sequence.</summary>
		private static long HostedKey(int trainId, int sequence)
		{
			return ((long)trainId << 32) | (uint)sequence;
		}

		/// <summary>An uncoupling this game is carrying out on a train it hosts.</summary>
		internal sealed class HostedCut
		{
			/// <summary>The train the cars are cut off.</summary>
			internal TrainBase Train;

			/// <summary>The hosted train's id.</summary>
			internal int TrainId = -1;
			/// <summary>The request the uncoupling was asked for with.</summary>
			internal int RemoteRequestId;
			internal string By = string.Empty;
			internal bool EmergencyBoth;
			internal bool Notify;
			/// <summary>The Uncouple Train instruction serial (0: by request).</summary>
			internal int InstructionSerial;

			internal bool Ahead;

			/// <summary>The train the cars were cut into, once this game has one.</summary>
			internal TrainBase Cut;
			internal int Sequence;
			/// <summary>Why the separation failed its check (null when it passed).</summary>
			internal string Fault;
			internal int CouplerFailureSerial;
			internal bool CouplerPipeCharged;
			internal double CouplerPipeAheadKpa = double.NaN;
			internal double CouplerPipeBehindKpa = double.NaN;
		}
		internal static HostedCut Cutting;
		internal static HostedCut LastHostedCut;
		/// <summary>The changes of hosted trains in flight, by the train and sequence.</summary>
		private static readonly Dictionary<long, TrainBase> HostedAwaiting = new Dictionary<long, TrainBase>();
		/// <summary>The cars just separated off a hosted train, until the hosted train itself reports the change.</summary>
		private static TrainBase pendingHostedCut;

		/// <summary>A recoupling this game is carrying out: the surviving train and the one it absorbs.</summary>
		internal sealed class HostedCoupling
		{
			internal int Serial;
			internal bool SurvivorIsPlayer;
			internal int SurvivorId = -1;
			internal TrainBase Survivor;
			internal TrainBase Absorbed;
			internal int AbsorbedId = -1;
			internal bool AbsorbedAhead;
			/// <summary>The last report of the absorbed train.</summary>
			internal TrainData AbsorbedLast;
			internal int Sequence;
		}
		internal static HostedCoupling Coupling;

		/// <summary>How many trains' worth of spare cars are kept per model.</summary>
		private const int SpareConsists = 2;

		/// <summary>Spare cars by model.</summary>
		private static readonly Dictionary<string, List<CarBase>> SpareCars = new Dictionary<string, List<CarBase>>(StringComparer.OrdinalIgnoreCase);
		/// <summary>Remote trains that could not yet be made up of their announced cars.</summary>
		private static readonly HashSet<int> Waiting = new HashSet<int>();
		/// <summary>The last car list each waiting remote train was refused for.</summary>
		private static readonly Dictionary<int, string> LastRefused = new Dictionary<int, string>();

		/// <summary>Forgets everything of the session.</summary>
		internal static void Reset()
		{
			sequence = 0;
			pendingCut = null;
			AwaitingIds.Clear();
			AdoptedCars.Clear();
			lastRefusal = null;
			lastRefusalShown = DateTime.MinValue;
			Cutting = null;
			LastHostedCut = null;
			pendingHostedCut = null;
			HostedAwaiting.Clear();
			SpareCars.Clear();
			Waiting.Clear();
			LastRefused.Clear();
		}

		/// <summary>A finished change of a train's cars.</summary>
		/// <param name="train">The train whose cars changed.</param>
		/// <param name="absorbed">The train whose cars it absorbed, or <c>null</c> for a split.</param>
		internal static void Changed(TrainBase train, TrainBase absorbed)
		{
			SignalViolationMonitor.ConsistChanged(train);
			Connection connection = Program.Connection;
			if (train == null || connection?.Data == null)
			{
				return;
			}
			HostedCoupling coupling = Coupling;
			if (coupling != null && absorbed != null && train == coupling.Survivor)
			{
				ReportRecoupled(connection, train, absorbed, coupling);
				return;
			}
			HostedCut cutting = Cutting;
			if (cutting != null && absorbed == null)
			{
				if (train != cutting.Train)
				{
					if (train.Type == TrainType.StaticCars && AdoptedIdOf(train) < 0)
					{
						pendingHostedCut = train;
					}
					return;
				}
				TrainBase cut = pendingHostedCut;
				pendingHostedCut = null;
				if (cut != null)
				{
					ReportHostedUncoupled(connection, train, cut, cutting);
				}
				return;
			}
			if (Program.MultiplayerAiHostMode)
			{
				return;
			}
			if (absorbed != null && train == TrainManagerBase.PlayerTrain)
			{
				SeparationHolds.Coupled(train, absorbed);
			}
			/* The cut-off cars report first: they are held until the player's train reports. */
			if (absorbed == null && train.Type == TrainType.StaticCars && AdoptedIdOf(train) < 0)
			{
				pendingCut = train;
				return;
			}
			if (train != TrainManagerBase.PlayerTrain)
			{
				return;
			}
			if (absorbed == null)
			{
				TrainBase cut = pendingCut;
				pendingCut = null;
				if (cut != null)
				{
					ReportUncoupled(connection, train, cut);
				}
			}
			else
			{
				ReportCoupled(connection, train, absorbed);
			}
		}

		/// <summary>Tells the server the player's train's cars were cut apart.</summary>
		/// <param name="connection">The connection to the server.</param>
		/// <param name="train">The train whose cars were cut apart.</param>
		/// <param name="cut">The cars cut off.</param>
		private static void ReportUncoupled(Connection connection, TrainBase train, TrainBase cut)
		{
			sequence++;
			train.MultiplayerConsistSequence = sequence;
			cut.MultiplayerConsistSequence = sequence;
			TrainData remaining = TrainPositionSender.DescribeOwn(0.0, SignalViolationMonitor.Stage);
			TrainData detached = TrainPositionSender.Describe(cut, 0.0);
			/* The cut-off cars are driven by nobody. */
			detached.AiDriving = false;
			detached.Colour = remaining.Colour;
			bool ahead = detached.Position > remaining.Position;
			AwaitingIds[sequence] = cut;
			ConsistControlCommandData request = ConsistControls.Acting?.Kind == ConsistControlKind.RemoteUncouple
				? ConsistControls.Acting
				: null;
			/* A coupler failure that came with the separation goes with the report. */
			CouplerFailures.Separation failure = CouplerFailures.Separating != null && CouplerFailures.Separating.Train == train
				? CouplerFailures.Separating
				: null;
			Send(connection, new ConsistChangeData
			{
				Kind = ConsistChangeKind.Uncoupled,
				Sequence = sequence,
				OtherAhead = ahead,
				Remaining = remaining,
				Other = detached,
				SpeedAtSeparation = train.CurrentSpeed,
				RemoteBy = request?.By ?? string.Empty,
				RemoteRequestId = request?.RequestId ?? 0,
				RemoteEmergencyBoth = request != null && request.EmergencyBoth,
				RemoteNotify = request != null && request.Notify,
				CouplerFailureSerial = failure?.FailureSerial ?? 0,
				CouplerPipeCharged = failure != null && failure.Charged,
				CouplerPipeAheadKpa = failure != null ? failure.AheadKpa : double.NaN,
				CouplerPipeBehindKpa = failure != null ? failure.BehindKpa : double.NaN,
				OtherFolder = OwnFolderOfCut(train, cut)
			});
			TrainPositionSender.NeedToUpdateForNewOperator = true;
			Program.FileSystem.AppendToLogFile(
				"multiplayer: consist change " + sequence + ": the player's train uncoupled at " +
				remaining.Position.ToString("0.0", CultureInfo.InvariantCulture) + " m, now cars " +
				ConsistCars.Describe(remaining.CarMap) + "; cars " + ConsistCars.Describe(detached.CarMap) +
				" cut off " + (ahead ? "ahead" : "behind") + ", reported to the server.", true);
			MultiplayerTestMetrics.Emit("consist_change_sent",
				("kind", "uncoupled"), ("sequence", sequence),
				("remaining", ConsistCars.Describe(remaining.CarMap)),
				("other", ConsistCars.Describe(detached.CarMap)),
				("ahead", ahead), ("speed", train.CurrentSpeed));
			/* The separated halves are checked from the cars' own ends. */
			string fault = ConsistControls.VerifySeparation(train, cut);
			if (fault != null)
			{
				ConsistControls.IntegrityFailed(train, cut, fault, -1);
			}
			else
			{
				MultiplayerTestMetrics.Emit("uncouple_integrity_ok",
					("remaining", ConsistCars.Describe(remaining.CarMap)),
					("other", ConsistCars.Describe(detached.CarMap)));
			}
			if (train.MultiplayerCabCutOff)
			{
				CabSwitching.AfterCabCutOff(train);
			}
		}

		/// <summary>Tells the server the cars were cut off a train this game hosts.</summary>
		/// <param name="connection">The connection to the server.</param>
		/// <param name="train">The train whose cars were cut off.</param>
		/// <param name="cut">The train the cars were cut into.</param>
		/// <param name="c">The uncoupling being carried out.</param>
		private static void ReportHostedUncoupled(Connection connection, TrainBase train,
			TrainBase cut, HostedCut c)
		{
			int changeSequence = Math.Max(0, train.MultiplayerConsistSequence) + 1;
			train.MultiplayerConsistSequence = changeSequence;
			cut.MultiplayerConsistSequence = changeSequence;
			/* The cut-off cars are no longer the train's folder cars. */
			train.MultiplayerFolderCars = train.MultiplayerFolderCars?.Where(car => Array.IndexOf(cut.Cars, car) < 0).ToArray();
			AllData client;
			connection.Clients.TryGetValue(c.TrainId, out client);
			bool aiDriving = HeldTrains.IsDriving(c.TrainId);
			TrainData remaining = TrainPositionSender.Describe(train, 0.0);
			remaining.AiDriving = aiDriving;
			remaining.Colour = client?.TrainData?.Colour ?? 0u;
			remaining.SignalViolationStage = aiDriving ? SignalViolationMonitor.StageOf(c.TrainId) : client?.TrainData?.SignalViolationStage ?? 0;
			/* A standing train, or one held for a signal violation, stays braked. */
			if (HeldTrains.IsStanding(c.TrainId) || remaining.SignalViolationStage != 0)
			{
				remaining.EmergencyBrake = true;
			}
			TrainData detached = TrainPositionSender.Describe(cut, 0.0);
			detached.AiDriving = false;
			detached.Colour = remaining.Colour;
			/* The cut-off cars are unattended and held braked. */
			detached.EmergencyBrake = true;
			bool ahead = detached.Position > remaining.Position;
			HostedAwaiting[HostedKey(c.TrainId, changeSequence)] = cut;
			if (client != null)
			{
				client.TrainData = remaining;
			}
			c.Cut = cut;
			c.Sequence = changeSequence;
			LastHostedCut = c;
			Send(connection, new ConsistChangeData
			{
				Kind = ConsistChangeKind.Uncoupled,
				Sequence = changeSequence,
				TrainId = c.TrainId,
				Hosted = true,
				InstructionSerial = c.InstructionSerial,
				OtherAhead = ahead,
				Remaining = remaining,
				Other = detached,
				SpeedAtSeparation = train.CurrentSpeed,
				RemoteBy = c.RemoteRequestId > 0 ? c.By ?? string.Empty : string.Empty,
				RemoteRequestId = c.RemoteRequestId,
				RemoteEmergencyBoth = c.EmergencyBoth,
				RemoteNotify = c.Notify,
				CouplerFailureSerial = c.CouplerFailureSerial,
				CouplerPipeCharged = c.CouplerPipeCharged,
				CouplerPipeAheadKpa = c.CouplerPipeAheadKpa,
				CouplerPipeBehindKpa = c.CouplerPipeBehindKpa,
				OtherFolder = OwnFolderOfCut(train, cut)
			});
			Program.FileSystem.AppendToLogFile(
				"multiplayer: consist change " + changeSequence + " of hosted train " + c.TrainId +
				": uncoupled at " + remaining.Position.ToString("0.0", CultureInfo.InvariantCulture) +
				" m on Track " + remaining.FrontRail + ", now cars " + ConsistCars.Describe(remaining.CarMap) +
				"; cars " + ConsistCars.Describe(detached.CarMap) + " cut off " + (ahead ? "ahead" : "behind") +
				(c.InstructionSerial > 0
					? " for Uncouple Train #" + c.InstructionSerial
					: " for dispatcher '" + c.By + "' (request " + c.RemoteRequestId + ")") +
				", reported to the server.", true);
			MultiplayerTestMetrics.Emit("hosted_consist_change_sent",
				("trainId", c.TrainId), ("sequence", changeSequence),
				("remaining", ConsistCars.Describe(remaining.CarMap)),
				("other", ConsistCars.Describe(detached.CarMap)),
				("ahead", ahead), ("speed", train.CurrentSpeed),
				("instruction", c.InstructionSerial), ("request", c.RemoteRequestId),
				("rail", remaining.FrontRail), ("otherRail", detached.FrontRail));
			c.Fault = ConsistControls.VerifySeparation(train, cut);
			if (c.Fault != null)
			{
				ConsistControls.IntegrityFailed(train, cut, c.Fault, c.TrainId);
			}
			else
			{
				MultiplayerTestMetrics.Emit("uncouple_integrity_ok",
					("remaining", ConsistCars.Describe(remaining.CarMap)),
					("other", ConsistCars.Describe(detached.CarMap)),
					("trainId", c.TrainId));
			}
		}

		/// <summary>Takes the server's answer to a change of this game: the cars of an
		/// accepted split become a detached consist this game hosts.</summary>
		/// <param name="connection">The connection the answer came in on.</param>
		/// <param name="change">What the server answered.</param>
		internal static void Answered(Connection connection, ConsistChangeData change)
		{
			if (connection?.Data == null || change == null)
			{
				return;
			}
			if (change.Hosted)
			{
				AnsweredHosted(change);
				return;
			}
			if (change.TrainId != connection.Data.ID)
			{
				return;
			}
			if (!string.IsNullOrEmpty(change.Refusal))
			{
				Program.FileSystem.AppendToLogFile("multiplayer: consist change " + change.Sequence + " was not taken as reported: " + change.Refusal, true);
				MultiplayerTestMetrics.Emit("consist_change_refused", ("sequence", change.Sequence), ("reason", change.Refusal));
			}
			if (change.Kind != ConsistChangeKind.Uncoupled || !AwaitingIds.TryGetValue(change.Sequence, out TrainBase cars))
			{
				return;
			}
			AwaitingIds.Remove(change.Sequence);
			if (change.OtherId < 0 || cars.State == TrainState.Disposed || cars.State == TrainState.Bogus)
			{
				/* The server gave the cars no identity of their own, or they are gone. */
				return;
			}
			AdoptedCars[change.OtherId] = new Adopted { Train = cars, Sequence = change.Sequence, Last = change.Other };
			cars.MultiplayerOperatorClientId = change.OtherId;
			SeparationHolds.Identified(cars, change.OtherId);
			cars.MultiplayerAddedToSimulation = true;
			cars.MultiplayerPlacedFromNetwork = true;
			Program.FileSystem.AppendToLogFile(
				"multiplayer: the cars cut off by consist change " + change.Sequence +
				" (" + ConsistCars.Describe(change.Other?.CarMap) + ") are detached consist " +
				change.OtherId + "; this game has them, and hosts them.", true);
			MultiplayerTestMetrics.Emit("consist_adopted",
				("sequence", change.Sequence), ("id", change.OtherId),
				("cars", ConsistCars.Describe(change.Other?.CarMap)));
		}

		/// <summary>Tells the server a recoupling finished: the survivor absorbed the other train.</summary>
		/// <param name="connection">The connection to the server.</param>
		/// <param name="train">The surviving train.</param>
		/// <param name="absorbed">The train it absorbed.</param>
		/// <param name="c">The recoupling being carried out.</param>
		private static void ReportRecoupled(Connection connection, TrainBase train,
			TrainBase absorbed, HostedCoupling c)
		{
			int serial;
			if (!c.SurvivorIsPlayer)
			{
				serial = Math.Max(0, train.MultiplayerConsistSequence) + 1;
			}
			else
			{
				serial = sequence + 1;
				sequence = serial;
			}
			train.MultiplayerConsistSequence = serial;
			c.Sequence = serial;
			/* The absorbed cars join the train's folder cars, replacing those of the same key. */
			if (train.MultiplayerFolderCars != null)
			{
				List<CarBase> folder = train.MultiplayerFolderCars.ToList();
				foreach (CarBase taken in train.Cars)
				{
					int at = folder.FindIndex(car => car != null && car.CarKey == taken.CarKey);
					if (at >= 0)
					{
						folder[at] = taken;
					}
					else
					{
						folder.Add(taken);
					}
				}
				train.MultiplayerFolderCars = folder.ToArray();
			}
			TrainData remaining;
			if (c.SurvivorIsPlayer)
			{
				remaining = TrainPositionSender.DescribeOwn(0.0, SignalViolationMonitor.Stage);
			}
			else
			{
				AllData client;
				connection.Clients.TryGetValue(c.SurvivorId, out client);
				remaining = TrainPositionSender.Describe(train, 0.0);
				remaining.AiDriving = HeldTrains.IsDriving(c.SurvivorId);
				remaining.Colour = client?.TrainData?.Colour ?? 0u;
				remaining.SignalViolationStage = SignalViolationMonitor.StageOf(c.SurvivorId);
				if (client != null)
				{
					client.TrainData = remaining;
				}
			}
			Send(connection, new ConsistChangeData
			{
				Kind = ConsistChangeKind.Coupled,
				Sequence = serial,
				TrainId = c.SurvivorId,
				Hosted = !c.SurvivorIsPlayer,
				OtherId = c.AbsorbedId,
				OtherAhead = c.AbsorbedAhead,
				Remaining = remaining,
				Other = c.AbsorbedLast,
				SpeedAtSeparation = train.CurrentSpeed,
				RecoupleSerial = c.Serial
			});
			if (c.SurvivorIsPlayer)
			{
				TrainPositionSender.NeedToUpdateForNewOperator = true;
			}
			Program.FileSystem.AppendToLogFile(
				"multiplayer: consist change " + serial + ": recoupling #" + c.Serial + " coupled train " + c.AbsorbedId +
				" " + (c.AbsorbedAhead ? "ahead of" : "behind") + " train " + c.SurvivorId +
				(c.SurvivorIsPlayer ? " (the player's own)" : string.Empty) + ", now cars " + ConsistCars.Describe(remaining.CarMap) +
				" (" + train.Cars.Length + "); reported to the server.", true);
			MultiplayerTestMetrics.Emit("consist_change_sent",
				("kind", "recoupled"), ("sequence", serial),
				("remaining", ConsistCars.Describe(remaining.CarMap)),
				("other", ConsistCars.Describe(c.AbsorbedLast?.CarMap)),
				("otherId", c.AbsorbedId), ("ahead", c.AbsorbedAhead),
				("trainId", c.SurvivorId), ("recouple", c.Serial));
			/* The absorbed train is no longer this game's to host. */
			AdoptedCars.Remove(c.AbsorbedId);
			HeldTrains.LetGoOfCoupled(c.AbsorbedId);
			if (connection.OperatorsTrain.TryGetValue(c.AbsorbedId, out TrainBase operatorsTrain)
				&& operatorsTrain == absorbed)
			{
				connection.OperatorsTrain.Remove(c.AbsorbedId);
			}
			connection.Clients.Remove(c.AbsorbedId);
			connection.PendingTrainData.Remove(c.AbsorbedId);
			absorbed.MultiplayerOperatorClientId = -1;
			Program.FileSystem.AppendToLogFile(
				"multiplayer: train " + c.AbsorbedId + " is no longer this game's to host: coupled to train " +
				c.SurvivorId + " by recoupling #" + c.Serial + ".", true);
		}

		/// <summary>The model the cut-off cars run from, when it is not their train's own folder (empty when it is).</summary>
		/// <param name="train">The train the cars were taken off.</param>
		/// <param name="cut">The train they were cut off into.</param>
		private static string OwnFolderOfCut(TrainBase train, TrainBase cut)
		{
			if (train == null || cut == null || RecoupleRules.SameFolder(cut.TrainFolder, train.HomeFolder))
			{
				return string.Empty;
			}
			return CarGrouping.ModelOf(cut.TrainFolder);
		}

		private static void Send(Connection connection, ConsistChangeData change)
		{
			connection.SendData(PacketBuilder.Init().SetType(PacketType.CLIENT_CONSIST_CHANGE).AddData(change).Build());
		}

		/// <summary>Takes the server's answer to a change of a hosted train.</summary>
		/// <param name="change">The change the server carried out.</param>
		private static void AnsweredHosted(ConsistChangeData change)
		{
			long key = HostedKey(change.TrainId, change.Sequence);
			if (!HostedAwaiting.TryGetValue(key, out TrainBase operatorsTrain))
			{
				return;
			}
			HostedAwaiting.Remove(key);
			if (!string.IsNullOrEmpty(change.Refusal))
			{
				Program.FileSystem.AppendToLogFile("multiplayer: consist change " + change.Sequence + " of hosted train " + change.TrainId + " was not taken as reported: " + change.Refusal, true);
				MultiplayerTestMetrics.Emit("consist_change_refused", ("sequence", change.Sequence), ("reason", change.Refusal), ("trainId", change.TrainId));
			}
			if (change.Kind != ConsistChangeKind.Uncoupled || change.OtherId < 0
				|| operatorsTrain.State == TrainState.Disposed || operatorsTrain.State == TrainState.Bogus)
			{
				return;
			}
			AdoptedCars[change.OtherId] = new Adopted { Train = operatorsTrain, Sequence = change.Sequence, Last = change.Other };
			operatorsTrain.MultiplayerOperatorClientId = change.OtherId;
			SeparationHolds.Identified(operatorsTrain, change.OtherId);
			operatorsTrain.MultiplayerAddedToSimulation = true;
			operatorsTrain.MultiplayerPlacedFromNetwork = true;
			Program.FileSystem.AppendToLogFile(
				"multiplayer: the cars cut off hosted train " + change.TrainId + " by consist change " + change.Sequence +
				" (" + ConsistCars.Describe(change.Other?.CarMap) + ") are detached consist " +
				change.OtherId + "; this game has them, and hosts them.", true);
			MultiplayerTestMetrics.Emit("consist_adopted",
				("sequence", change.Sequence), ("id", change.OtherId),
				("cars", ConsistCars.Describe(change.Other?.CarMap)), ("hostedTrain", change.TrainId));
		}

		/// <summary>Tells the server the player's train absorbed the train standing next to it.</summary>
		/// <param name="connection">The connection to the server.</param>
		/// <param name="train">The player's train.</param>
		/// <param name="absorbed">The train it absorbed.</param>
		private static void ReportCoupled(Connection connection, TrainBase train, TrainBase absorbed)
		{
			int absorbedId = AdoptedIdOf(absorbed);
			Adopted absorbedCars;
			AdoptedCars.TryGetValue(absorbedId, out absorbedCars);
			sequence++;
			train.MultiplayerConsistSequence = sequence;
			TrainData remaining = TrainPositionSender.DescribeOwn(0.0, SignalViolationMonitor.Stage);
			TrainData otherCars = absorbedCars?.Last;
			/* Which end the absorbed cars joined on: as the coupling said, or else whether
			   they hold the player's train's first car. */
			bool ahead = ConsistControls.ConnectingAhead ??
				otherCars?.CarMap != null && remaining.CarMap != null && remaining.CarMap.Length > 0 &&
				otherCars.CarMap.Any(car => ConsistCars.IndexOf(car) == ConsistCars.IndexOf(remaining.CarMap[0]));
			ConsistControlCommandData coupling = ConsistControls.Acting?.Kind == ConsistControlKind.RemoteConnect
				? ConsistControls.Acting
				: null;
			Send(connection, new ConsistChangeData
			{
				Kind = ConsistChangeKind.Coupled,
				Sequence = sequence,
				OtherId = absorbedId,
				OtherAhead = ahead,
				Remaining = remaining,
				Other = otherCars,
				SpeedAtSeparation = train.CurrentSpeed,
				RemoteBy = coupling?.By ?? string.Empty,
				RemoteRequestId = coupling?.RequestId ?? 0
			});
			TrainPositionSender.NeedToUpdateForNewOperator = true;
			Program.FileSystem.AppendToLogFile(
				"multiplayer: consist change " + sequence + ": the player's train coupled " +
				(ahead ? "ahead to" : "behind to") + (absorbedId >= 0 ? " detached consist " + absorbedId : " cars that were no detached consist") +
				", now cars " + ConsistCars.Describe(remaining.CarMap) + "; reported to the server.", true);
			MultiplayerTestMetrics.Emit("consist_change_sent",
				("kind", "coupled"), ("sequence", sequence),
				("remaining", ConsistCars.Describe(remaining.CarMap)),
				("other", ConsistCars.Describe(otherCars?.CarMap)),
				("otherId", absorbedId), ("ahead", ahead), ("speed", train.CurrentSpeed));
			/* The absorbed consist is the player's train's own cars now. */
			if (absorbedId >= 0)
			{
				Forget(connection, absorbedId, absorbed, "coupled to the player's train");
			}
		}

		/// <summary>Tells the server the player moved into the cars of another section,
		/// which leaves the player's former cars as that section.</summary>
		/// <param name="connection">The connection to the server.</param>
		/// <param name="train">The player's train.</param>
		/// <param name="section">The cars left behind.</param>
		/// <param name="sectionId">The id of the section.</param>
		/// <param name="granted">The request it came of, or <c>null</c>.</param>
		internal static void ReportTransferred(Connection connection, TrainBase train,
			TrainBase section, int sectionId, ConsistControlCommandData granted)
		{
			if (connection?.Data == null || train == null || section == null)
			{
				return;
			}
			sequence++;
			train.MultiplayerConsistSequence = sequence;
			section.MultiplayerConsistSequence = sequence;
			TrainData remaining = TrainPositionSender.DescribeOwn(0.0, SignalViolationMonitor.Stage);
			TrainData other = TrainPositionSender.Describe(section, 0.0);
			other.AiDriving = false;
			other.EmergencyBrake = true; /* a consist is never left rolling unattended */
			other.Colour = remaining.Colour;
			bool ahead = other.Position > remaining.Position;
			if (AdoptedCars.TryGetValue(sectionId, out Adopted known))
			{
				known.Last = other;
			}
			if (connection.Clients.TryGetValue(sectionId, out AllData client))
			{
				client.TrainData = other;
			}
			bool followed = granted != null && granted.Value == 2;
			Send(connection, new ConsistChangeData
			{
				Kind = ConsistChangeKind.Transferred,
				Sequence = sequence,
				TrainId = connection.Data.ID,
				OtherId = sectionId,
				OtherAhead = ahead,
				Remaining = remaining,
				Other = other,
				SpeedAtSeparation = train.CurrentSpeed,
				RemoteBy = followed ? granted.By ?? string.Empty : string.Empty,
				RemoteRequestId = granted?.RequestId ?? 0
			});
			TrainPositionSender.NeedToUpdateForNewOperator = true;
			Program.FileSystem.AppendToLogFile(
				"multiplayer: consist change " + sequence + ": the player moved into the cars of train " + sectionId +
				", the other section, now cars " + ConsistCars.Describe(remaining.CarMap) + " at " +
				remaining.Position.ToString("0.0", CultureInfo.InvariantCulture) + " m; train " + sectionId +
				" is the cars left, " + ConsistCars.Describe(other.CarMap) + " at " +
				other.Position.ToString("0.0", CultureInfo.InvariantCulture) + " m, " +
				(ahead ? "ahead" : "behind") + "; reported to the server.", true);
			MultiplayerTestMetrics.Emit("consist_change_sent",
				("kind", "transferred"), ("sequence", sequence),
				("remaining", ConsistCars.Describe(remaining.CarMap)),
				("other", ConsistCars.Describe(other.CarMap)),
				("otherId", sectionId), ("ahead", ahead), ("speed", train.CurrentSpeed));
		}

		/// <summary>Takes an announced detached consist that is this game's own cars into the roster, without loading anything.</summary>
		internal static bool TakeAnnounced(Connection connection, ClientData client, OperatorData operatorData)
		{
			if (client == null || !AdoptedCars.TryGetValue(client.ID, out Adopted adopted))
			{
				return false;
			}
			connection.Clients[client.ID] = new AllData { ClientData = client, OperatorData = operatorData, TrainData = adopted.Last };
			connection.OperatorsTrain[client.ID] = adopted.Train;
			connection.PendingTrainData.Remove(client.ID);
			Program.FileSystem.AppendToLogFile(
				"multiplayer: detached consist " + client.ID + " is this game's own cars, " + adopted.Train.Cars.Length +
				" of them; nothing is loaded for it.", true);
			MultiplayerTestMetrics.Emit("consist_adopted_in_roster",
				("id", client.ID), ("cars", adopted.Train.Cars.Length));
			return true;
		}

		/// <summary>The detached consist id this game holds a train's cars as, or -1.</summary>
		internal static int AdoptedIdOf(TrainBase train)
		{
			if (train == null)
			{
				return -1;
			}
			foreach (KeyValuePair<int, Adopted> adopted in AdoptedCars)
			{
				if (adopted.Value.Train == train)
				{
					return adopted.Key;
				}
			}
			return -1;
		}

		/// <summary>Whether a detached consist is still standing here as this game's own cars.</summary>
		internal static bool HasOwnCars(int clientId)
		{
			return AdoptedCars.TryGetValue(clientId, out Adopted adopted) && adopted.Train.Type == TrainType.StaticCars;
		}

		/// <summary>Records the latest report of a detached consist this game hosts.</summary>
		internal static void Reported(int clientId, TrainData report)
		{
			if (AdoptedCars.TryGetValue(clientId, out Adopted adopted))
			{
				adopted.Last = report;
			}
		}

		/// <summary>A detached consist this game hosted is hosted by another game now: its cars here follow that game's reports.</summary>
		internal static void HandedAway(int clientId)
		{
			if (!AdoptedCars.TryGetValue(clientId, out Adopted adopted))
			{
				return;
			}
			TrainBase train = adopted.Train;
			if (train == null || train.Type != TrainType.StaticCars || train.State == TrainState.Disposed || train.State == TrainState.Bogus)
			{
				return;
			}
			train.Type = TrainType.RemotePlayerTrain;
			train.AI = new WebFollowerDriverAI(train, true);
			Program.FileSystem.AppendToLogFile(
				"multiplayer: detached consist " + clientId + " is hosted by another game now: this game's cars of it follow that game's reports, and cannot be coupled to here.", true);
			MultiplayerTestMetrics.Emit("consist_handed_away", ("id", clientId));
		}

		/// <summary>Stops hosting a detached consist.</summary>
		/// <param name="connection">The connection to the server.</param>
		/// <param name="clientId">The consist's id.</param>
		/// <param name="cars">Its train.</param>
		/// <param name="why">Why, in words.</param>
		private static void Forget(Connection connection, int clientId, TrainBase cars, string why)
		{
			AdoptedCars.Remove(clientId);
			HeldTrains.LetGoOfDetached(clientId, false);
			if (connection.OperatorsTrain.TryGetValue(clientId, out TrainBase operatorsTrain)
				&& operatorsTrain == cars)
			{
				connection.OperatorsTrain.Remove(clientId);
			}
			connection.Clients.Remove(clientId);
			connection.PendingTrainData.Remove(clientId);
			if (cars != null)
			{
				cars.MultiplayerOperatorClientId = -1;
			}
			Program.FileSystem.AppendToLogFile(
				"multiplayer: detached consist " + clientId + " is no longer this game's to host: " + why + ".", true);
		}

		/// <summary>Whether a train may couple to the train standing next to it; in a
		/// session the coupling is left to the consist controls.</summary>
		internal static bool MayCouple(TrainBase train, TrainBase standing)
		{
			Connection connection = Program.Connection;
			if (connection?.Data == null)
			{
				return true;
			}
			string why = CouplingRefusal(train, standing);
			if (why != null)
			{
				if (why != lastRefusal || (DateTime.UtcNow - lastRefusalShown).TotalSeconds > 10)
				{
					lastRefusal = why;
					lastRefusalShown = DateTime.UtcNow;
					Program.FileSystem.AppendToLogFile("multiplayer: coupling refused: " + why, true);
					MultiplayerTestMetrics.Emit("coupling_refused",
						("id", AdoptedIdOf(standing)), ("reason", why));
				}
			}
			ConsistControls.Contact(train, standing, why);
			return false;
		}

		/// <summary>Why the train must not couple to the cars (null when it may).</summary>
		/// <param name="train">The train trying to couple.</param>
		/// <param name="standing">The train standing next to it.</param>
		internal static string CouplingRefusal(TrainBase train, TrainBase standing)
		{
			Connection connection = Program.Connection;
			if (connection?.Data == null || standing == null)
			{
				return null;
			}
			int id = AdoptedIdOf(standing);
			string why = SeparationHolds.CouplingRefusal(train, standing);
			if (why == null && id < 0)
			{
				int held = ConsistControls.IdOf(standing);
				HeldTrainData announced = held >= 0 ? HeldTrains.Announced(held) : null;
				if (standing.Type == TrainType.StaticCars)
				{
					why = AwaitingIds.ContainsValue(standing)
						? "These cars are still being registered with the server; they cannot be coupled to yet."
						: "These cars are not a detached consist of the session; they cannot be coupled to.";
				}
				else if (announced != null && announced.Detached)
				{
					why = ConsistControls.NameOf(standing, held) + " is hosted by another game; it can only be coupled to from there.";
				}
				else
				{
					why = Capital(ConsistControls.NameOf(standing, held)) + " is driven by another game; it cannot be coupled to.";
				}
			}
			else if (why == null)
			{
				HeldTrainData record = HeldTrains.Announced(id);
				if (record == null || record.HostId != connection.Data.ID)
				{
					why = "Detached Consist " + id + " is hosted by another game; it can only be coupled to from there.";
				}
				else if (!DetachedConsists.StandsSecured(record.DetachedStatus))
				{
					why = "Detached Consist " + id + " is " + DetachedConsists.StatusText(record.DetachedStatus, record.TakeoverMode) +
						"; it cannot be coupled to now.";
				}
			}
			return why;
		}

		/// <summary>A sentence opens with a capital letter.</summary>
		private static string Capital(string text)
		{
			return string.IsNullOrEmpty(text) ? text : char.ToUpperInvariant(text[0]) + text.Substring(1);
		}

		/// <summary>The packed car map of a train: one number per car present, in order.</summary>
		/// <param name="train">A train of this game.</param>
		internal static int[] MapOf(TrainBase train)
		{
			return train?.Cars?.Where(car => car != null)
				.Select(car => ConsistCars.Pack(car.CarKey, car.Reversed)).ToArray();
		}

		/// <summary>Makes a remote train up of the cars the server announced for it.</summary>
		/// <param name="clientId">The train's id.</param>
		/// <param name="train">This game's train of it.</param>
		/// <param name="map">The announced cars (see <see cref="ConsistCars"/>).</param>
		/// <param name="consistSequence">The change the map belongs to.</param>
		/// <param name="scopeFolders">The cars of other folders, or <c>null</c>.</param>
		/// <param name="live">Whether the change happens in view, with its sounds.</param>
		/// <returns>Whether the train was made up anew.</returns>
		internal static bool Conform(int clientId, TrainBase train, int[] map, int consistSequence,
			List<ConsistScopeFolder> scopeFolders = null, bool live = false)
		{
			if (train?.Cars == null || train.Type != TrainType.RemotePlayerTrain || !ConsistCars.IsUsable(map))
			{
				return false;
			}
			int[] held = MapOf(train);
			if (ConsistCars.Same(held, map))
			{
				train.MultiplayerConsistSequence = Math.Max(train.MultiplayerConsistSequence, consistSequence);
				return false;
			}
			CarBase[] before = live ? (CarBase[])train.Cars.Clone() : null;
			if (!train.KeepCars(map, scopeFolders))
			{
				Waiting.Add(clientId);
				string wanted = ConsistCars.Describe(map);
				if (LastRefused.TryGetValue(clientId, out string refused) && refused == wanted)
				{
					return false;
				}
				LastRefused[clientId] = wanted;
				Program.FileSystem.AppendToLogFile("multiplayer: remote train " + clientId + " cannot be made up of cars " + wanted + " yet: " +
					"it has " + (train.MultiplayerFolderCars ?? train.Cars).Length + " cars of its folder and no spare ones for the rest; " +
					"it stays " + ConsistCars.Describe(held) + ".", true);
				MultiplayerTestMetrics.Emit("remote_consist_refused",
					("operatorId", clientId), ("map", wanted), ("was", ConsistCars.Describe(held)));
				return false;
			}
			Waiting.Remove(clientId);
			LastRefused.Remove(clientId);
			train.MultiplayerConsistSequence = consistSequence;
			Program.FileSystem.AppendToLogFile("multiplayer: remote train " + clientId + " made up of cars " + ConsistCars.Describe(map) + " (" + map.Length + "), " +
				"was " + ConsistCars.Describe(held) + ", after consist change " + consistSequence +
				(scopeFolders == null ? "." : "; of other folders: " + string.Join(", ", scopeFolders.Select(f => f.ToString())) + "."), true);
			MultiplayerTestMetrics.Emit("remote_consist_reformed",
				("operatorId", clientId), ("map", ConsistCars.Describe(map)), ("cars", map.Length),
				("was", ConsistCars.Describe(held)), ("sequence", consistSequence),
				("folders", FoldersOf(train)), ("controls", ControlsOf(train)));
			if (live)
			{
				CouplerSoundEvents.CopyReformed(clientId, train, before, held, map);
			}
			return true;
		}

		/// <summary>The models of a train's cars, in runs: "model xN, ...".</summary>
		internal static string FoldersOf(TrainBase train)
		{
			if (train?.Cars == null)
			{
				return string.Empty;
			}
			List<string> runs = new List<string>();
			string current = null;
			int count = 0;
			foreach (CarBase car in train.Cars)
			{
				string model = CarGrouping.ModelOf(car?.FolderOfCar);
				if (model == current)
				{
					count++;
				}
				else
				{
					if (current != null)
					{
						runs.Add(current + " x" + count);
					}
					current = model;
					count = 1;
				}
			}
			if (current != null)
			{
				runs.Add(current + " x" + count);
			}
			return string.Join(", ", runs);
		}

		/// <summary>The brake controls of a train's cars, in runs: "control xN, ...".</summary>
		internal static string ControlsOf(TrainBase train)
		{
			if (train?.Cars == null)
			{
				return string.Empty;
			}
			List<string> runs = new List<string>();
			string current = null;
			int count = 0;
			foreach (CarBase car in train.Cars)
			{
				string control = car == null ? "none" : car.BrakeControl + (car.OnCabTrainline ? string.Empty : "/towed");
				if (control == current)
				{
					count++;
				}
				else
				{
					if (current != null)
					{
						runs.Add(current + " x" + count);
					}
					current = control;
					count = 1;
				}
			}
			if (current != null)
			{
				runs.Add(current + " x" + count);
			}
			return string.Join(", ", runs);
		}

		/// <summary>The cars of a train that come from other folders than its own, one entry per origin.</summary>
		internal static List<ConsistScopeFolder> ScopeFoldersOf(TrainBase train)
		{
			if (train?.Cars == null)
			{
				return null;
			}
			List<ConsistScopeFolder> folders = null;
			foreach (CarBase car in train.Cars)
			{
				if (car == null || train.OfHomeFolder(car))
				{
					continue;
				}
				if (folders != null && folders.Any(f => f.Scope == car.OriginScope))
				{
					continue;
				}
				int scope = car.OriginScope;
				/* The permanent links still held between cars of the same origin. */
				List<int> permanent = train.Cars.Where(c => c != null && c.OriginScope == scope
					&& c.Coupler != null && c.Coupler.Permanent && c.OriginalCarIndex + 1 < c.FolderCarCount)
					.Select(c => c.OriginalCarIndex).Distinct().OrderBy(i => i).ToList();
				folders = folders ?? new List<ConsistScopeFolder>();
				folders.Add(new ConsistScopeFolder
				{
					Scope = scope,
					TrainFolder = CarGrouping.ModelOf(car.FolderOfCar),
					FolderCars = car.FolderCarCount,
					PermanentLinks = permanent.Count == 0 ? null : permanent.ToArray(),
					Trainline = car.OnCabTrainline,
					BrakePipe = car.BrakeControl <= BrakeControlSystem.BrakePipe
				});
			}
			return folders;
		}

		/// <summary>Keeps the cars of a remote train that is being disposed of as spare cars of their models.</summary>
		internal static void KeepSpareCars(TrainBase train)
		{
			if (train?.Cars == null || train.Type != TrainType.RemotePlayerTrain || !train.MultiplayerActivationComplete)
			{
				return;
			}
			string model = CarGrouping.ModelOf(train.TrainFolder);
			if (model.Length == 0)
			{
				return;
			}
			List<CarBase> cars = new List<CarBase>();
			foreach (CarBase car in (train.MultiplayerFolderCars ?? new CarBase[0]).Concat(train.Cars))
			{
				if (car != null && car.baseTrain == train && car.FolderCarCount > 0 && !cars.Contains(car))
				{
					cars.Add(car);
				}
			}
			if (cars.Count == 0)
			{
				return;
			}
			/* Each car is kept as a spare of its own model. */
			foreach (IGrouping<string, CarBase> group in cars.GroupBy(car => CarGrouping.ModelOf(car.FolderOfCar),
				StringComparer.OrdinalIgnoreCase).ToList())
			{
				string groupModel = group.Key.Length == 0 ? model : group.Key;
				Spare(groupModel, group.ToList(), train);
				Program.FileSystem.AppendToLogFile(
					"multiplayer: kept " + group.Count() + " cars of a disposed copy of '" + model +
					"' as spare cars of '" + groupModel + "' (" + SpareCars[groupModel].Count + " now).", true);
			}
			RetryWaiting();
		}

		/// <summary>Keeps cars as spare cars of their model, with no more than
		/// <see cref="SpareConsists"/> trains' worth of them.</summary>
		private static void Spare(string model, List<CarBase> cars, TrainBase from)
		{
			if (!SpareCars.TryGetValue(model, out List<CarBase> pool))
			{
				SpareCars[model] = pool = new List<CarBase>();
			}
			foreach (CarBase car in cars)
			{
				car.ChangeCarSection(CarSectionType.NotVisible, false, false);
				pool.Add(car);
			}
			int keep = SpareConsists * Math.Max(1, cars[0].FolderCarCount);
			if (pool.Count > keep)
			{
				pool.RemoveRange(0, pool.Count - keep);
			}
			for (int i = 0; i < from.Cars.Length; i++)
			{
				if (cars.Contains(from.Cars[i]))
				{
					/* The train giving the cars away gets fresh ones in their place. */
					from.Cars[i] = new CarBase(from, i);
				}
			}
			from.MultiplayerFolderCars = null;
		}

		/// <summary>A spare car for a place of a train's folder: from the spares kept, or
		/// from a ready loaded copy of the model, which is taken apart for them.</summary>
		/// <param name="train">The train the car is for.</param>
		/// <param name="trainFolder">The folder the car comes from.</param>
		/// <param name="place">The car's index in its folder.</param>
		internal static CarBase SpareCar(TrainBase train, string trainFolder, int place)
		{
			if (train == null)
			{
				return null;
			}
			bool ownFolder = RecoupleRules.SameFolder(trainFolder, train.TrainFolder);
			string model = CarGrouping.ModelOf(ownFolder ? train.TrainFolder : trainFolder);
			int folderCars = ownFolder ? ConsistControls.FolderCarsOf(train) : 0;
			CarBase spare = TakeSpare(model, place, folderCars);
			if (spare != null)
			{
				return spare;
			}
			string key = ownFolder ? train.MultiplayerCacheKey : MultiplayerTrainCache.KeyFromRelativeName(model);
			if (string.IsNullOrEmpty(key) || Loading.MultiplayerJoinLoadActive)
			{
				return null;
			}
			if (MultiplayerTrainCache.TryTakeReady(key, out TrainBase loaded))
			{
				bool usable = loaded != null && loaded.State != TrainState.Disposed && loaded.State != TrainState.Bogus && loaded.Cars != null
					&& (folderCars <= 0 ? loaded.Cars.Length != 0 : loaded.Cars.Length == folderCars)
					&& !MultiplayerTrainCache.IsCutDown(loaded)
					&& (MultiplayerTrainCache.IsTrainActive == null || !MultiplayerTrainCache.IsTrainActive(loaded));
				if (!usable)
				{
					if (loaded != null && MultiplayerTrainCache.IsTrainActive != null && MultiplayerTrainCache.IsTrainActive(loaded))
					{
						MultiplayerTrainCache.ReturnReady(key, loaded);
					}
				}
				else
				{
					List<CarBase> cars = loaded.Cars.Where(car => car != null).ToList();
					if (!loaded.MultiplayerActivationComplete)
					{
						foreach (CarBase car in cars)
						{
							car.Initialize();
						}
					}
					Spare(model, cars, loaded);
					try
					{
						loaded.Dispose();
					}
					catch (Exception ex)
					{
						Program.FileSystem.AppendToLogFile("multiplayer: a loaded train of '" + model + "' taken for its cars failed to dispose: " + ex.Message, true);
					}
					Program.FileSystem.AppendToLogFile(
						"multiplayer: took the " + cars.Count + " cars of a loaded train of '" + model +
						"' as spare cars, for a copy of a train coupled from separate trains of it.", true);
					MultiplayerTestMetrics.Emit("spare_cars_loaded", ("model", model), ("cars", cars.Count));
					MultiplayerTrainCache.TopUpPreloadPool(key, 2);
					return TakeSpare(model, place, folderCars);
				}
			}
			MultiplayerTrainCache.TopUpPreloadPool(key, 2);
			return null;
		}

		/// <summary>Takes a kept spare car of a model for a place of its folder, or <c>null</c>.</summary>
		private static CarBase TakeSpare(string model, int place, int folderCars)
		{
			if (!SpareCars.TryGetValue(model, out List<CarBase> pool))
			{
				return null;
			}
			int at = pool.FindIndex(car => car.OriginalCarIndex == place && (folderCars <= 0 || car.FolderCarCount == folderCars));
			if (at < 0)
			{
				return null;
			}
			CarBase spare = pool[at];
			pool.RemoveAt(at);
			return spare;
		}

		/// <summary>Tries again to make up the remote trains still waiting for cars.</summary>
		private static void RetryWaiting()
		{
			Connection connection = Program.Connection;
			if (connection == null || Waiting.Count == 0)
			{
				return;
			}
			foreach (int clientId in Waiting.ToList())
			{
				if (!connection.OperatorsTrain.TryGetValue(clientId, out TrainBase train) || train == null)
				{
					continue;
				}
				WebFollowerDriverAI follower = train.AI as WebFollowerDriverAI;
				if (follower == null || train.State != TrainState.Available || !connection.IsRemoteOperatorTrainFinalized(clientId, train))
				{
					continue;
				}
				int[] map = ReportedMapOf(connection, clientId, out int consistSequence, out List<ConsistScopeFolder> scopeFolders);
				TrainData report = connection.Clients.TryGetValue(clientId, out AllData client) ? client?.TrainData : null;
				if (report != null && Conform(clientId, train, map, consistSequence, scopeFolders, false))
				{
					follower.ConsistReformed(report);
				}
			}
		}

		/// <summary>The car map last reported or announced for a remote train, or <c>null</c>.</summary>
		internal static int[] ReportedMapOf(Connection connection, int clientId, out int consistSequence, out List<ConsistScopeFolder> scopeFolders)
		{
			consistSequence = 0;
			scopeFolders = null;
			TrainData report = connection != null && connection.Clients.TryGetValue(clientId, out AllData client) ? client?.TrainData : null;
			if (report?.CarMap != null)
			{
				consistSequence = report.ConsistSequence;
				scopeFolders = report.ScopeFolders;
				return report.CarMap;
			}
			HeldTrainData held = HeldTrains.Announced(clientId);
			if (held?.CarMap != null)
			{
				consistSequence = held.ConsistSequence;
				scopeFolders = held.ScopeFolders;
				return held.CarMap;
			}
			return null;
		}
	}
}
