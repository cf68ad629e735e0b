/*
 * Moves the player's train to a station in multiplayer. A player request is checked for a clear
 * stop and sent to the dispatcher. An approval is rechecked; when the train has a jump footprint,
 * a claim is asked of the server and Update polls it until it resolves. A granted, or
 * footprint-less, jump is carried out and its success answer held for SendAnswerAfterPosition,
 * while refusals are shown, logged and sent at once. Sequence counters let callers capture a
 * number and later test whether a given station completed or was refused since.
 */
using System;
using System.Globalization;
using System.Threading;
using Multiplayer;
using Multiplayer.Data;
using Multiplayer.Diagnostics;
using OpenBveApi.Colors;
using OpenBveApi.Trains;
using RouteManager2.SignalManager;
using TrainManager;
using TrainManager.Trains;

namespace OpenBve.Multiplayer
{
	/// <summary>Requests, checks and carries out jumps of the player's train to a station.</summary>
	internal static class StationJumpRequester
	{
		private static string ApprovedStationName;
		/// <summary>
		/// Both sequences only grow; callers compare them with a value captured earlier to detect a
		/// new completion or refusal.
		/// </summary>
		private static int CompletedSequence;
		private static int RefusedSequence;
		private static string LastRefusal;
		/// <summary>
		/// Set by CarryOut and cleared only by SendAnswerAfterPosition when it sends it.
		/// </summary>
		private static StationJumpResultData PendingAnswer;
		/// <summary>
		/// -1 means no approved jump is waiting on a claim, so Update returns early.
		/// </summary>
		private static int ApprovedStationIndex = -1;
		private static int LastCompletedStationIndex = -1;
		private static int LastRefusedStationIndex = -1;

		/// <summary>Called when a dispatcher has approved a jump of this train.</summary>
		internal static void Approved(Connection connection, int stationIndex, string givenName)
		{
			string stationName;
			bool sayInGame;
			// For the refusals WhyNotNow has already shown its own message, sayInGame comes back
			// false so Refuse does not show a second one.
			string reason = WhyNotNow(stationIndex, givenName, out stationName, out sayInGame);
			if (reason != null)
			{
				Refuse(connection, stationIndex, stationName, reason, sayInGame);
				return;
			}
			double rear, front;
			// Without a footprint there is no span to claim, so the jump is carried out at once.
			if (!TrainManagerBase.PlayerTrain.TryGetStationJumpFootprint(stationIndex, out rear, out front))
			{
				CarryOut(connection, stationIndex, stationName);
				return;
			}
			MultiplayerMessages.Show("Dispatcher has approved your jump to " + stationName + ".", MessageColor.Orange);
			ApprovedStationIndex = stationIndex;
			ApprovedStationName = stationName;
			// Any earlier claim by this client is cleared before the new rear-to-front span is
			// asked for.
			StationJumpClaims.Clear(connection.Data.ID);
			StationJumpClaims.Ask(connection.Data.ID, stationIndex, rear, front, out _);
		}

		/// <summary>Waits for the server to confirm the stop is clear, then carries out or refuses the approved jump.</summary>
		internal static void Update(double realTimeElapsed)
		{
			// Claims are advanced on every call, even when no approval is waiting.
			StationJumpClaims.Update(realTimeElapsed);
			int stationIndex = ApprovedStationIndex;
			if (stationIndex < 0)
			{
				return;
			}
			Connection connection = Program.Connection;
			// Losing the connection or the train drops the approval without sending any answer.
			if (connection?.Data == null || TrainManagerBase.PlayerTrain == null)
			{
				ApprovedStationIndex = -1;
				return;
			}
			string claimReason;
			StationJumpClaims.State? state = StationJumpClaims.Poll(connection.Data.ID, stationIndex, out claimReason);
			if (state == StationJumpClaims.State.Waiting)
			{
				return;
			}
			// The approval is consumed before acting, so a later call cannot handle the same
			// answer twice.
			ApprovedStationIndex = -1;
			StationJumpClaims.Clear(connection.Data.ID);
			// A null state counts as refused, as does every state other than Granted.
			if (state.GetValueOrDefault() != StationJumpClaims.State.Granted)
			{
				Refuse(connection, stationIndex, ApprovedStationName, claimReason ?? "The server did not confirm the stop was clear, so the train was not moved.", true);
				return;
			}
			string stationName;
			bool sayInGame;
			// The train or the stop may have changed while the claim was pending, so the
			// conditions are checked again.
			string reason = WhyNotNow(stationIndex, ApprovedStationName, out stationName, out sayInGame);
			if (reason != null)
			{
				Refuse(connection, stationIndex, stationName, reason, sayInGame);
				return;
			}
			CarryOut(connection, stationIndex, stationName);
		}

		/// <summary>
		/// Only the approval and the claims are forgotten; the counters and any held answer are
		/// kept.
		/// </summary>
		internal static void Reset()
		{
			ApprovedStationIndex = -1;
			ApprovedStationName = null;
			StationJumpClaims.Reset();
		}

		/// <summary>Returns why the player's train cannot jump now, or null if it can.</summary>
		private static string WhyNotNow(int stationIndex, string givenName, out string stationName, out bool sayInGame)
		{
			stationName = StationName(stationIndex, givenName);
			sayInGame = true;
			TrainBase train = TrainManagerBase.PlayerTrain;
			// Example: speed 0.03 with brake notch 0 and no emergency brake is stopped but not
			// braked, so it is refused.
			bool stopped = Math.Abs(train.CurrentSpeed) <= 0.05;
			bool braked = train.Handles.EmergencyBrake.Driver || train.Handles.Brake.Driver > 0;
			if (!stopped || !braked)
			{
				MultiplayerMessages.Show("Train must come to a complete stop with the brakes applied before a station jump can be performed.", MessageColor.Orange);
				sayInGame = false;
				return "The train was not stopped with the brakes applied.";
			}
			if (SeparationHolds.IsHeld(train))
			{
				MultiplayerMessages.Show("The brake pipe is separated: the train is held on its emergency brake until it is recoupled or a dispatcher recovers its brake pipe.", MessageColor.Orange);
				sayInGame = false;
				return "The brake pipe is separated: the train is held on its emergency brake until it is recoupled or a dispatcher recovers its brake pipe.";
			}
			RouteManager2.CurrentRoute route = Program.CurrentRoute;
			if (route == null || route.Stations == null || stationIndex < 0 || stationIndex >= route.Stations.Length)
			{
				// A missing route or an out-of-range index is refused, and sayInGame stays true.
				return "That station is not on the route.";
			}
			return WhyNotClear(train, stationIndex, null);
		}

		private static void CarryOut(Connection connection, int stationIndex, string stationName)
		{
			double expectedRear, expectedFront;
			// The expected span is read before the jump so the metric can compare it with the
			// actual car ends afterwards.
			bool hasFootprint = TrainManagerBase.PlayerTrain.TryGetStationJumpFootprint(stationIndex, out expectedRear, out expectedFront);
			TimetablePassThrough.Jump(TrainManagerBase.PlayerTrain, connection.Data.ID, stationIndex);
			Program.TrainManager.JumpTFO();
			// Completion is recorded before the success answer is queued.
			NotifyCompleted(stationIndex);
			if (hasFootprint)
			{
				double rear, front;
				TrainManagerBase.PlayerTrain.GetCarEndSpan(out rear, out front);
				MultiplayerTestMetrics.Emit("station_jump_footprint", new (string, object)[]
				{
					("station", stationIndex),
					("expectedRear", expectedRear),
					("expectedFront", expectedFront),
					("rear", rear),
					("front", front)
				});
			}
			// The flag and the held answer let the success result go out via
			// SendAnswerAfterPosition rather than now.
			TrainPositionSender.NeedToUpdateForNewOperator = true;
			AnswerAfterPosition(StationJumpResultData.For(connection.Data.ID, stationIndex, RouteStationName(stationIndex), true, null));
		}

		internal static int CaptureCompletionSequence()
		{
			// Exchanging 0 for 0 reads the counter atomically without changing it.
			return Interlocked.CompareExchange(ref CompletedSequence, 0, 0);
		}

		internal static bool HasCompletedSince(int stationIndex, int sequence)
		{
			// Example: captured 4, counter 5, last completed station 7 gives true for station 7
			// but false for 6; only the latest completion is compared.
			return Interlocked.CompareExchange(ref CompletedSequence, 0, 0) > sequence
				&& Interlocked.CompareExchange(ref LastCompletedStationIndex, 0, 0) == stationIndex;
		}

		internal static void NotifyCompleted(int stationIndex)
		{
			// The station is stored before the counter grows, so a reader seeing the new count
			// finds its station.
			Interlocked.Exchange(ref LastCompletedStationIndex, stationIndex);
			Interlocked.Increment(ref CompletedSequence);
		}

		internal static int CaptureRefusalSequence()
		{
			return Interlocked.CompareExchange(ref RefusedSequence, 0, 0);
		}

		internal static bool HasBeenRefusedSince(int stationIndex, int sequence, out string reason)
		{
			// The latest refusal text is returned even when the result is false.
			reason = LastRefusal;
			return Interlocked.CompareExchange(ref RefusedSequence, 0, 0) > sequence
				&& Interlocked.CompareExchange(ref LastRefusedStationIndex, 0, 0) == stationIndex;
		}

		internal static void NotifyRefused(int stationIndex, string reason, string refusedBy)
		{
			LastRefusal = reason;
			Interlocked.Exchange(ref LastRefusedStationIndex, stationIndex);
			Interlocked.Increment(ref RefusedSequence);
			// The track position is NaN when there is no player train.
			MultiplayerTestMetrics.Emit("station_jump_refused", new (string, object)[]
			{
				("station", stationIndex),
				("reason", reason),
				("refusedBy", refusedBy),
				("trackPosition", TrainManagerBase.PlayerTrain?.FrontCarTrackPosition ?? double.NaN)
			});
		}

		/// <summary>The plain name of a station on the current route, or null if there is none.</summary>
		internal static string RouteStationName(int stationIndex)
		{
			// Unlike StationName, this gives null rather than a fallback for an unknown index.
			RouteManager2.CurrentRoute route = Program.CurrentRoute;
			if (route?.Stations == null || stationIndex < 0 || stationIndex >= route.Stations.Length)
			{
				return null;
			}
			return StationJumpText.PlainName(route.Stations[stationIndex].Name);
		}

		/// <summary>The name to show for a station: the route's, else the given one, else its number.</summary>
		internal static string StationName(int stationIndex, string given)
		{
			RouteManager2.CurrentRoute route = Program.CurrentRoute;
			if (route?.Stations != null && stationIndex >= 0 && stationIndex < route.Stations.Length && !string.IsNullOrEmpty(route.Stations[stationIndex].Name))
			{
				return route.Stations[stationIndex].Name;
			}
			if (!string.IsNullOrEmpty(given))
			{
				return given;
			}
			// Example: index 3 with no route name and no given name gives "Station 3".
			return string.Format("Station {0}", stationIndex);
		}

		/// <summary>Returns why the stop at a station is not clear for the train, or null if it is.</summary>
		internal static string WhyNotClear(TrainBase train, int stationIndex, AbstractTrain exempt)
		{
			string place = StationName(stationIndex, null);
			AbstractTrain occupant;
			if (train.IsStationStopClear(stationIndex, exempt, out occupant))
			{
				return null;
			}
			// Without a found occupant, the stop is reported as unchecked rather than occupied.
			if (occupant != null)
			{
				return StationJumpText.Occupied(place, NameOf(occupant));
			}
			return StationJumpText.Unchecked(place);
		}

		/// <summary>Returns why the track at a position is not clear for the train, or null if it is.</summary>
		internal static string WhyNotClearAt(TrainBase train, double leadingEnd, AbstractTrain exempt, int railIndex = 0)
		{
			// Example: leadingEnd 12340 gives "The track at 12.34 km", formatted with invariant
			// culture.
			string place = "The track at " + (leadingEnd / 1000.0).ToString("0.00", CultureInfo.InvariantCulture) + " km";
			AbstractTrain occupant;
			if (train.IsPlaceClear(leadingEnd, exempt, out occupant, railIndex))
			{
				return null;
			}
			if (occupant != null)
			{
				return StationJumpText.Occupied(place, NameOf(occupant));
			}
			return StationJumpText.Unchecked(place);
		}

		private static string NameOf(AbstractTrain occupant)
		{
			RemoteTrainGhost ghost = occupant as RemoteTrainGhost;
			// A ghost gives its owner, and other trains give their remote operator ID. A negative
			// ID falls back to the adopted ID of a local train; if it is still negative, no name
			// is returned.
			int clientId = ghost != null ? ghost.OwnerClientId : occupant.RemoteOperatorClientId;
			if (clientId < 0)
			{
				TrainBase train = occupant as TrainBase;
				if (train != null)
				{
					clientId = ConsistChanges.AdoptedIdOf(train);
				}
			}
			if (clientId >= 0)
			{
				return RemoteGhosts.NameOf(clientId);
			}
			return null;
		}

		/// <summary>Refuses a jump: tells the player if asked, logs it and answers the server.</summary>
		internal static void Refuse(Connection connection, int stationIndex, string stationName, string reason, bool inGame)
		{
			string name = StationName(stationIndex, stationName);
			if (inGame)
			{
				MultiplayerMessages.Show(StationJumpText.InGame(name, reason), MessageColor.Orange);
			}
			// The refusal is logged and counted even when not shown in game and without a
			// connection; only the server answer needs connection data.
			Program.FileSystem.AppendToLogFile("multiplayer: jump to station " + stationIndex + " (" + name + ") refused: " + reason, true);
			NotifyRefused(stationIndex, reason, "game");
			if (connection?.Data == null)
			{
				return;
			}
			// The answer prefers the route's plain station name and falls back to the plain form
			// of the given one.
			connection.SendData(PacketBuilder.Init()
				.SetType(PacketType.CLIENT_STATION_JUMP_RESULT)
				.AddData(StationJumpResultData.For(connection.Data.ID, stationIndex, RouteStationName(stationIndex) ?? StationJumpText.PlainName(stationName), false, reason))
				.Build());
		}

		/// <summary>Holds an answer until the train's new position has been sent.</summary>
		internal static void AnswerAfterPosition(StationJumpResultData answer)
		{
			PendingAnswer = answer;
		}

		internal static void SendAnswerAfterPosition(Connection connection)
		{
			StationJumpResultData answer = PendingAnswer;
			if (answer == null || connection == null)
			{
				return;
			}
			// The answer is cleared only when a connection is present, so a null connection keeps
			// it for a later call.
			PendingAnswer = null;
			connection.SendData(PacketBuilder.Init().SetType(PacketType.CLIENT_STATION_JUMP_RESULT).AddData(answer).Build());
		}

		/// <summary>Asks the dispatcher to move the player's train to a station.</summary>
		public static void RequestJump(int stationIndex)
		{
			// With no connection or no train, the request is dropped without a message.
			if (Program.Connection == null || TrainManagerBase.PlayerTrain == null)
			{
				return;
			}
			RouteManager2.CurrentRoute route = Program.CurrentRoute;
			if (route == null || route.Stations == null || route.Stations.Length == 0)
			{
				MultiplayerMessages.Show("No stations available on this route.", MessageColor.Orange);
				return;
			}
			if (stationIndex < 0 || stationIndex >= route.Stations.Length)
			{
				MultiplayerMessages.Show("Invalid station selected.", MessageColor.Orange);
				return;
			}
			// Unlike StationName, an empty route name is kept; only null becomes "Station n".
			string stationName = route.Stations[stationIndex].Name ?? string.Format("Station {0}", stationIndex);
			// The stop is checked locally first. A blocked stop is refused here and reported to
			// the server as the player's own request, and the dispatcher is never asked.
			string reason = WhyNotClear(TrainManagerBase.PlayerTrain, stationIndex, null);
			if (reason != null)
			{
				MultiplayerMessages.Show(StationJumpText.InGame(stationName, reason), MessageColor.Orange);
				NotifyRefused(stationIndex, reason, "request");
				// With no connection data, the refusal carries ID -1.
				StationJumpResultData refusal = StationJumpResultData.For(Program.Connection.Data?.ID ?? -1, stationIndex, RouteStationName(stationIndex), false, reason);
				refusal.OwnRequest = true;
				Program.Connection.SendData(PacketBuilder.Init().SetType(PacketType.CLIENT_STATION_JUMP_RESULT).AddData(refusal).Build());
				return;
			}
			RequestJumpData request = new RequestJumpData()
			{
				StationIndex = stationIndex,
				StationName = stationName
			};
			Program.Connection.SendData(PacketBuilder.Init().SetType(PacketType.OPERATOR_REQUEST_JUMP).AddData(request).Build());
			MultiplayerMessages.Show("Jump request sent for " + stationName + ". Awaiting dispatcher approval.", MessageColor.Orange);
		}
	}
}
