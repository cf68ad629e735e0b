using Multiplayer;
using Multiplayer.Data;
using Server.Logging;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Server.Multiplayer
{
	internal partial class Server
	{
		/// <summary>
		/// Asks for a detached consist (cars an uncoupling left standing) to be taken over by an AI, by a TFO,
		/// or by an AI-TFO, or cancels such a request. The server's own checks are made under the takeover
		/// lock; when they pass, the game hosting the consist is asked to verify it. Returns why the request
		/// was refused, or null when it is under way.
		/// </summary>
		public string RequestTakeover(AiCommandData command)
		{
			int trainId = command.TrainId;
			string by = string.IsNullOrEmpty(command.DispatcherName) ? "a dispatcher" : command.DispatcherName;
			HeldTrain held = HeldTrains.Get(trainId);
			if (held == null || !held.Detached) return "That train is not a detached consist: only cars an uncoupling left standing are taken over.";
			TakeoverMode mode = command.TakeoverMode;
			if (mode == TakeoverMode.Cancel) return CancelTakeover(trainId, by);
			if (!TakeoverRules.IsController(mode)) return "Say who is to take it over: Assign to AI, Assign to TFO or Assign to AI-TFO -- or Cancel Request.";
			if (mode == TakeoverMode.AiTfo && !AiJourneys.HasSteps(command.Journey)) return "An AI-TFO follows the tracks of a route: choose a Route Planner template or a TFO library definition for it. For the AI on Track 0 alone, Assign to AI.";
			long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
			lock (takeoverGate)
			{
				held = HeldTrains.Get(trainId);
				if (held == null || !held.Detached) return "That train is not a detached consist: only cars an uncoupling left standing are taken over.";
				string refusal = TakeoverRules.ExclusivityRefusal(held.DetachedStatus, held.TakeoverBy, held.TakeoverMode);
				if (refusal == null && Sections.TransferInHand(trainId)) refusal = "A player's section transfer into or out of " + held.DisplayName + " is under way: wait for it to finish.";
				if (refusal != null)
				{
					Program.Logger.Info("[Takeover] " + by + " asked for " + TakeoverRules.ModeWords(mode) + " to take over " + DescribeConsist(held) + "; refused, its status left " + DetachedConsists.StatusText(held.DetachedStatus, held.TakeoverMode) + ": " + refusal);
					return refusal;
				}
				AiJourneyData route = TakeoverRules.HasRoute(mode) ? command.Journey : null;
				TakeoverBook.Request request = Takeovers.Begin(trainId, mode, by, route, command.Label, now);
				HeldTrain requested = HeldTrains.SetTakeover(trainId, TakeoverRules.RequestedStatus(mode), mode, by, now, string.Empty, request.Serial);
				if (requested == null)
				{
					Takeovers.Forget(trainId);
					return "That train is not a detached consist: only cars an uncoupling left standing are taken over.";
				}
				AnnounceHeldTrain(requested);
				Program.Logger.Info($"[Takeover] REQUEST {request.Serial}: {by} asked for {TakeoverRules.ModeWords(mode)} to take over {DescribeConsist(requested)} " + $"at {Clock(now)}" + (TakeoverRules.HasRoute(mode) ? $", its {RouteWords(mode, route)}" + (String.IsNullOrEmpty(request.Seed) ? String.Empty : " from " + request.Seed) : String.Empty) + "; verifying.");
				List<String> refusals = TakeoverRules.ServerRefusals(TakeoverFactsOf(requested, mode, route));
				if (refusals.Count > 0)
				{
					DenyTakeover(request, refusals, "the server's own checks", now);
					return TakeoverRules.Join(refusals);
				}
				Connection host = null;
				ExecuteForEachConnection((id, connection) =>
				{
					if (id == requested.HostId) host = connection;
				});
				if (host == null)
				{
					DenyTakeover(request, new List<string> { "No game in the session is hosting it now, so nothing could take it over until one joins." }, "the server's own checks", now);
					return "No game in the session is hosting it now, so nothing could take it over until one joins.";
				}
				Takeovers.ProbeSent(trainId, request.Serial, requested.HostId, now);
				host.SendData(PacketBuilder.Init().SetType(PacketType.CLIENT_TAKEOVER_PROBE).AddData(new TakeoverProbeData
				{
					ProbeId = request.Serial,
					TrainId = trainId,
					Mode = mode,
					RailIndex = route!=null?route.RailIndex:0,
					RunsDown = mode == TakeoverMode.Tfo && route!=null && route.RunsDown
				}).Build());
				Program.Logger.Info($"[Takeover] REQUEST {request.Serial}: the server's checks passed; asking the game hosting it (client {requested.HostId}) to verify it.");
				return null;
			}
		}

		/// <summary>
		/// The game hosting a request's answer: either what it found when asked to verify the consist, or,
		/// once taken over, that it could not take it up.
		/// </summary>
		public void NoteTakeoverProbe(int fromId, TakeoverProbeData answer)
		{
			if (answer == null || !answer.Answered) return;
			long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
			lock (takeoverGate)
			{
				TakeoverBook.Request request = Takeovers.Answering(answer, fromId);
				HeldTrain held = HeldTrains.Get(answer.TrainId);
				if (request == null || held == null || !held.Detached || held.TakeoverSerial != request.Serial)
				{
					Program.Logger.Info($"[Takeover] An answer from client {fromId} about request {answer.ProbeId} for train ID={answer.TrainId} is about nothing in hand; ignored.");
					return;
				}
				List<String> reasons = TakeoverRules.Bounded(answer.Reasons);
				if (answer.Initializing)
				{
					if (!TakeoverRules.IsTakenOver(held.DetachedStatus)) return;
					Takeovers.Forget(answer.TrainId);
					if (reasons.Count == 0) reasons.Add("The game hosting it could not take it up.");
					UnableToProceed(held, TakeoverRules.Join(reasons), $"the game hosting it (client {fromId})", now);
					return;
				}
				if (held.DetachedStatus != TakeoverRules.RequestedStatus(request.Mode)) return; // cancelled meanwhile
				Program.Logger.Info($"[Takeover] REQUEST {request.Serial}: client {fromId} found {TakeoverRules.Clip(answer.Facts)}" + (answer.Ok ? ": verified." : $"; {reasons.Count} check(s) failed."));
				if (!answer.Ok)
				{
					if (reasons.Count == 0) reasons.Add("The game hosting it found it cannot be taken over.");
					DenyTakeover(request, reasons, $"the game hosting it (client {fromId})", now);
					return;
				}
				if (held.HostId != fromId)
				{
					DenyTakeover(request, new List<string>() { "The game hosting it changed while it was being verified: ask again, and the game hosting it now is asked." }, "the server", now);
					return;
				}
				reasons = TakeoverRules.ServerRefusals(TakeoverFactsOf(held, request.Mode, request.Journey));
				if (reasons.Count > 0)
				{
					DenyTakeover(request, reasons, "the server's own checks, made again", now);
					return;
				}
				ApproveTakeover(request, held, now);
			}
		}

		/// <summary>
		/// The game hosting an approved takeover reports its AI driving the consist: it is Controlled now,
		/// and runs on its own under the dispatchers' AI controls.
		/// </summary>
		public void NoteTakeoverDriving(int senderId, int trainId)
		{
			if (!Takeovers.AwaitingConfirmation(trainId)) return; // nothing pending: the plain case, the common one
			long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
			lock (takeoverGate)
			{
				TakeoverBook.Request request = Takeovers.Get(trainId);
				HeldTrain held = HeldTrains.Get(trainId);
				if (request == null || !request.Approved || held == null || held.DetachedStatus != DetachedConsistStatus.TakeoverPending || held.TakeoverSerial != request.Serial || held.HostId != senderId) return;
				Takeovers.Forget(trainId);
				HeldTrain controlled = HeldTrains.SetTakeover(trainId, TakeoverRules.ControlledStatus(request.Mode), request.Mode, request.By, now, String.Empty, request.Serial);
				AnnounceHeldTrain(controlled);
				if (controlled != null) NoteUncoupleTakeover(trainId, controlled.DetachedStatus, String.Empty);
				Program.Logger.Info($"[Takeover] CONTROLLED, request {request.Serial}: {DescribeConsist(controlled)} is " + $"{DetachedConsists.StatusText(controlled.DetachedStatus, controlled.TakeoverMode)} at " + $"{Clock(now)}: the AI in client {senderId}'s game drives it, {((now - request.ApprovedUnixMs) / 1000.0).ToString("0.0", CultureInfo.InvariantCulture)} s " + $"after the takeover was approved, as {request.By} asked; it runs on its own under the dispatchers' AI controls.");
			}
		}

		/// <summary>
		/// An AI status from the game hosting a taken-over consist. Where it reports the AI driving, the
		/// pending takeover is confirmed; where it reports control lost, the consist is marked Unable To
		/// Proceed with the reason.
		/// </summary>
		public void NoteTakeoverAiStatus(int senderId, AiStatusData status)
		{
			if (status == null) return;
			string reason = TakeoverRules.LostControl(status);
			if (reason == null)
			{
				if (status.Driving) NoteTakeoverDriving(senderId, status.TrainId);
				return;
			}
			HeldTrain probe = HeldTrains.Get(status.TrainId);
			if (probe == null || !probe.Detached || !TakeoverRules.IsTakenOver(probe.DetachedStatus)) return; // not in hand, or never served that way: nothing to withdraw
			long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
			lock (takeoverGate)
			{
				HeldTrain held = HeldTrains.Get(status.TrainId);
				if (held == null || !held.Detached || !TakeoverRules.IsTakenOver(held.DetachedStatus) || held.HostId != senderId) return; // meanwhile cancelled, or no longer attributed to the host that now says so
				Takeovers.Forget(status.TrainId);
				UnableToProceed(held, reason, $"the AI in client {senderId}'s game", now);
			}
		}

		private String CancelTakeover(int trainId, string by)
		{
			long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
			lock (takeoverGate)
			{
				HeldTrain held = HeldTrains.Get(trainId);
				if (held == null || !held.Detached) return "That train is not a detached consist: only cars an uncoupling left standing are taken over.";
				string refusal = TakeoverRules.CancelRefusal(held.DetachedStatus);
				if (refusal != null) return refusal;
				DetachedConsistStatus previous = held.DetachedStatus;
				Takeovers.Forget(trainId); // a confirmation still in flight then finds nothing here and leaves the train alone
				bool wasTakenOver = TakeoverRules.IsTakenOver(previous);
				String standsNow = wasTakenOver ? TakeoverRules.Controller(held.TakeoverMode) + " control cancelled by " + by + ": it stops on its emergency brake where it is and stands secured." :
					TakeoverRules.IsRequestOpen(previous) ? "Takeover request cancelled by " + by + "." :
					DetachedConsists.StatusText(previous, held.TakeoverMode) + " cleared by " + by + ".";
				HeldTrain released = HeldTrains.SetTakeover(trainId, DetachedConsistStatus.Unassigned, TakeoverMode.None, by, now, standsNow, held.TakeoverSerial); // back to Unassigned, free to be adopted again
				if (wasTakenOver) AnnounceAiOrders(AiOrders.ResetForTakeover(trainId, by, now));
				AnnounceHeldTrain(released);
				if (released != null) NoteUncoupleTakeover(trainId, DetachedConsistStatus.Unassigned, standsNow); // back to Unassigned
				Program.Logger.Info($"[Takeover] CANCELLED by {by} at {Clock(now)}: {DescribeConsist(released)} was " + $"{DetachedConsists.StatusText(previous, held.TakeoverMode)}; it is Detached — Unassigned again, standing " + $"secured where it is, and may be coupled to once it stands.");
				return null;
			}
		}

		/// <summary>
		/// Lapsed requests: an approved takeover still pending is marked Unable To Proceed, and a request the
		/// game hosting it never answered is denied.
		/// </summary>
		private void ExpireTakeovers(long now)
		{
			foreach (TakeoverBook.Request lapsed in Takeovers.Expire(now))
			{
				lock (takeoverGate)
				{
					HeldTrain held = HeldTrains.Get(lapsed.TrainId);
					if (held == null || !held.Detached || held.TakeoverSerial != lapsed.Serial) continue; // cancelled, or on to a later request of its own
					if (lapsed.Approved && held.DetachedStatus == DetachedConsistStatus.TakeoverPending) UnableToProceed(held, TakeoverRules.NotTakenUp(held.HostId), "the server", now);
					else if (!lapsed.Approved && held.DetachedStatus == TakeoverRules.RequestedStatus(lapsed.Mode)) DenyTakeover(lapsed, new List<string> { TakeoverRules.NoAnswer(lapsed.HostId) }, "the server", now);
				}
			}
		}

		/// <summary>
		/// What the server knows of the consist that a request for <paramref name="mode"/> is checked
		/// against, including why its route, where it has one, is refused.
		/// </summary>
		private TakeoverServerFacts TakeoverFactsOf(HeldTrain held, TakeoverMode mode, AiJourneyData journey)
		{
			int detachedId = held.ClientData?.ID ?? -1;
			return new TakeoverServerFacts
			{
				Mode = mode,
				Latest = held.TrainData,
				SeparationOpen = Separations.IsOpen(detachedId),
				HostId = held.HostId,
				HostCanLoad = held.HostId < 0 || HeldTrains.CanLoad(held.HostId, detachedId),
				NobodyCanLoad = held.NobodyCanLoad,
				Securing = held.Securing,
				JourneyRefusal = mode == TakeoverMode.AiTfo ? AiPaths.Refusal(journey) ?? AiPathRefusal(detachedId, journey) : mode == TakeoverMode.Tfo ? (AiJourneys.Refusal(journey) ?? JourneyRefusal(detachedId, journey, true)) : null
			};
		}

		private static String RouteWords(TakeoverMode mode, AiJourneyData route) => mode == TakeoverMode.AiTfo ? AiPaths.Describe(route) : "journey " + AiJourneys.Describe(route);

		private void DenyTakeover(TakeoverBook.Request request, List<String> reasons, string by, long now)
		{
			Takeovers.Forget(request.TrainId);
			string message = TakeoverRules.Join(reasons);
			HeldTrain denied = HeldTrains.SetTakeover(request.TrainId, DetachedConsistStatus.TakeoverDenied, request.Mode, request.By, now, message, request.Serial);
			if (denied == null) return;
			AnnounceHeldTrain(denied);
			NoteUncoupleTakeover(request.TrainId, DetachedConsistStatus.TakeoverDenied, message);
			Program.Logger.Info($"[Takeover] DENIED, request {request.Serial} by {request.By} for {TakeoverRules.ModeWords(request.Mode)} to take over {DescribeConsist(denied)}, " + $"by {by} at {Clock(now)}: {message.TrimEnd('.')}. It stays registered and protected, standing secured where it is.");
		}

		/// <summary>
		/// Both the host's game and the server's checks agreed: an open brake pipe separation is resolved by
		/// the takeover, the train is set Takeover Pending, its orders are reset and seeded for the controller
		/// asked for (on a route, the journey or track path it follows), and the dispatchers are told.
		/// The train is Controlled only once the host announces its AI driving (<see cref="NoteTakeoverDriving"/>).
		/// </summary>
		private void ApproveTakeover(TakeoverBook.Request request, HeldTrain held, long now)
		{
			TakeoverMode mode = request.Mode;
			int trainId = request.TrainId;
			if (Separations.IsOpen(trainId) || held.TrainData?.SeparationHold == SeparationHoldState.Braking)
			{
				BrakePipeSeparationBook.Part resolved = null;
				string settleRefusal = Separations.Recover(trainId, discardInHand: true, held.TrainData, out resolved);
				if (settleRefusal != null)
				{
					DenyTakeover(request, new List<string> { settleRefusal }, "the server's book of separations", now);
					return;
				}
				LogCritical($"[Separation] {(resolved!=null?BrakePipeSeparationBook.Describe(resolved):$"detached consist ID={trainId}")}: its brake pipe separation is resolved by the takeover " + $"{request.By} asked for ({TakeoverRules.Controller(mode)}), validated standing at " + $"{(held.TrainData?.Position??Double.NaN).ToString("0.0", CultureInfo.InvariantCulture)} m; its host lifts the hold as it takes it up.");
			}
			if (!Takeovers.Approve(trainId, request.Serial, now)) return; // cancelled between the answer and the settle
			HeldTrain approved = HeldTrains.SetTakeover(trainId, DetachedConsistStatus.TakeoverPending, mode, request.By, now, String.Empty, request.Serial);
			if (approved == null) return;
			AiOrdersData standing = AiOrders.ResetForTakeover(trainId, request.By, now);
			standing = AiOrders.Apply(new AiCommandData { TrainId = trainId, Kind = AiCommandKind.SetEnabled, Flag = true, DispatcherName = request.By }, AiTrainKind.KeptTrain, now, out _) ?? standing;
			if (mode == TakeoverMode.Tfo) standing = AiOrders.SeedJourney(trainId, request.Journey, request.By, now) ?? standing;
			if (mode == TakeoverMode.AiTfo)
			{
				standing = AiOrders.Apply(new AiCommandData { TrainId = trainId, Kind = AiCommandKind.SetAiPath, Journey = request.Journey, DispatcherName = request.By }, AiTrainKind.KeptTrain, now, out string routeRefusal) ?? standing;
				if (routeRefusal != null) Program.Logger.Info($"[Takeover] APPROVED, request {request.Serial}: the AI-TFO's track path was refused by the orders book: {routeRefusal}");
			}
			standing = ReserveForPlayer(trainId, now) ?? standing;
			AnnounceAiOrders(standing);
			AnnounceHeldTrain(approved);
			Program.Logger.Info($"[Takeover] APPROVED, request {request.Serial}: {DescribeConsist(approved)} verified by the game hosting it (client {approved.HostId}); " + "Takeover Pending at " + $"{Clock(now)}: {TakeoverRules.ModeWords(mode)} initializing there" + (TakeoverRules.HasRoute(mode) ? $", on {RouteWords(mode, request.Journey)}" : String.Empty) + $", as {request.By} asked.");
			if (TakeoverRules.HasRoute(mode)) ApplyJourneyActions(trainId);
		}

		/// <summary>
		/// The takeover cannot be carried on (the host could not take it up, lost control, or never answered):
		/// the train is marked Unable To Proceed with the reason, and stays registered where it stands.
		/// </summary>
		private void UnableToProceed(HeldTrain held, string reason, string by, long now)
		{
			int detachedId = held.ClientData?.ID ?? -1;
			HeldTrain unable = HeldTrains.SetTakeover(detachedId, DetachedConsistStatus.UnableToProceed, held.TakeoverMode, held.TakeoverBy, now, reason, held.TakeoverSerial);
			if (unable == null) return;
			AnnounceHeldTrain(unable);
			NoteUncoupleTakeover(detachedId, DetachedConsistStatus.UnableToProceed, reason);
			LogCritical("[Takeover] UNABLE TO PROCEED: " + DescribeConsist(unable) + ", " + $"{TakeoverRules.Controller(held.TakeoverMode)} Controlled as {held.TakeoverBy} asked, reported by " + $"{by} at {Clock(now)}: {(reason??String.Empty).TrimEnd('.',' ')}. It is braked to a safe state and stands secured where it is, registered and protected.");
		}

		private static String DescribeConsist(HeldTrain held)
		{
			if (held == null) return "no consist";
			return $"detached consist ID={held.ClientData?.ID} '{held.DisplayName}' (cars {ConsistCars.Describe(held.CarMap)}, " +
				$"{(held.CarMap?.Length ?? 0)} cars, from '{ChatLog.OneLine(held.ParentName??String.Empty)}' ID={held.ParentId}, " +
				$"at {(held.TrainData?.Position??Double.NaN).ToString("0.0", CultureInfo.InvariantCulture)} m on Track {held.TrainData?.FrontRail ?? 0})";
		}

		private static String Clock(long unixMs) => DateTimeOffset.FromUnixTimeMilliseconds(unixMs).ToString("HH:mm:ss", CultureInfo.InvariantCulture) + "Z";
		#region AI idle advisory (dispatchers)

		private static String IdleWord(AiIdleLevel level) =>
			level == AiIdleLevel.Notice ? "notice" : level == AiIdleLevel.Requesting ? "requesting" : level == AiIdleLevel.Assistance ? "assistance" : level == AiIdleLevel.Awaiting ? "awaiting" : "none";

		/// <summary>
		/// Examines the idle record and reports the trains due: what was said is replaced in place, or
		/// withdrawn where the train is no longer an AI train.
		/// </summary>
		private void AnnounceIdleTrains(long nowMs)
		{
			foreach (AiIdleNotice withdrawn in IdleWatch.Tick(nowMs))
			{
				bool stillAi = AiTrainKindOf(withdrawn.TrainId) != AiTrainKind.None;
				if (!stillAi) { IdleWatch.Clear(withdrawn.TrainId); AnnounceAiOrders(AiOrders.ClearIdle(withdrawn.TrainId)); }
				else
				{
					bool written = false;
					AiOrdersData announced = IdleWatch.Publish(withdrawn, due =>
					{
						written = true;
						return AiOrders.SetIdle(due.TrainId, due.Level, due.IdleSinceUnixMs, due.Serial);
					});
					if (!written) Program.Logger.Info($"[AiIdle] Train ID={withdrawn.TrainId} stopped waiting as its request was being " +
						"written; it was not told to the dispatchers.");
					else
					{
						String waited = withdrawn.WaitedMinutes < 1 ? "less than a minute" : withdrawn.WaitedMinutes + (withdrawn.WaitedMinutes == 1 ? " minute" : " minutes");
						Program.Logger.Info($"[AiIdle] Train ID={withdrawn.TrainId} has been waiting {waited} at " +
							$"{withdrawn.TrackPosition:0} m ({withdrawn.Cause}) with no instruction; telling the dispatchers ({IdleWord(withdrawn.Level)}).");
						AnnounceAiOrders(announced);
					}
				}
			}
		}
		#endregion
		#region Client type classification (for the orders book)

		/// <summary>
		/// How the train a command refers to is currently driven. A held train that stands secured is
		/// none of the orders book's; another held train is an AI train or a handed-back one by its state.
		/// Otherwise an AI client whose game reports its AI driving is unsupported, and anything else
		/// unrelated.
		/// </summary>
		public global::Multiplayer.Data.AiTrainKind AiTrainKindOf(int trainId)
		{
			global::Multiplayer.Data.HeldTrain held = HeldTrains.Get(trainId);
			if (held != null)
			{
				if (held.Detached && DetachedConsists.StandsSecured(held.DetachedStatus)) return global::Multiplayer.Data.AiTrainKind.None;
				return held.State == global::Multiplayer.Data.HeldTrainState.Awaiting ? global::Multiplayer.Data.AiTrainKind.AwaitingTrain : global::Multiplayer.Data.AiTrainKind.KeptTrain;
			}
			bool aiDriving = false;
			ExecuteForEachConnection((id, connection) =>
			{
				if (id != trainId || connection.Data == null || connection.Data.ClientData?.Type != ClientType.Operator) return;
				aiDriving = connection.Data.TrainData?.AiDriving == true;
			});
			return aiDriving ? global::Multiplayer.Data.AiTrainKind.PlayerAi : global::Multiplayer.Data.AiTrainKind.None;
		}

		/// <summary>
		/// The lifecycle data of every connected AI client that has one, except the given client.
		/// </summary>
		public List<OperatorLifecycleData> OperatorStages(int exceptClientId)
		{
			List<OperatorLifecycleData> stages = new List<OperatorLifecycleData>();
			ExecuteForEachConnection((id, connection) =>
			{
				if (id == exceptClientId || connection.Data == null || connection.Data.ClientData?.Type != ClientType.Operator || connection.Data.Lifecycle == null) return;
				stages.Add(connection.Data.Lifecycle);
			});
			return stages;
		}
		#endregion
		#region Trains handed back (to the dispatchers' machine)

		/// <summary>
		/// IDs of the trains already announced as handed back.
		/// </summary>
		public List<int> HandedBackTrains()
		{
			lock (handBacksSent) return handBacksSent.ToList();
		}

		/// <summary>
		/// Forgets a train so that a later hand-back of it may be announced again.
		/// </summary>
		public void WithdrawHandBack(int trainId)
		{
			lock (handBacksSent) handBacksSent.Remove(trainId);
		}
		#endregion
		#region Quick actions (dispatchers)

		/// <summary>
		/// Applies a dispatcher's quick action to an AI train's orders. <paramref name="handled"/> reports
		/// whether the train is an AI or handed-back train; a returned message reports why the action was
		/// refused, and null means it was carried out or nothing was to be done. A movement instruction
		/// also answers the train's idle notice.
		/// </summary>
		public string ApplyQuickAction(int trainId, AiQuickAction action, int stationIndex, string dispatcherName, out bool handled)
		{
			AiTrainKind kind = AiTrainKindOf(trainId);
			handled = kind == AiTrainKind.AwaitingTrain || kind == AiTrainKind.KeptTrain;
			if (kind == AiTrainKind.None) return null;
			AiOrdersData standing = AiOrders.ApplyQuickAction(trainId, kind, action, stationIndex, dispatcherName, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), out string error);
			if (error != null)
			{
				Program.Logger.Info($"[AiOrders] Quick action {action} for train ID={trainId} not carried out: {error}");
				return error;
			}
			if (standing != null) Program.Logger.Info($"[AiOrders] Quick action {action} for AI train ID={trainId} from {dispatcherName}");
			if (AiIdle.IsMovementInstruction(action)) AnsweredAiIdle(trainId, $"Quick Action {action}");
			AnnounceAiOrders(standing);
			return null;
		}
		#endregion
		#region Train naming

		/// <summary>
		/// The short name a train is called by: its consist name where it has one, else its operator's
		/// user name, else "Train {id}".
		/// </summary>
		public string TrainNameOf(int trainId)
		{
			HeldTrain held = HeldTrains.Get(trainId);
			if (!String.IsNullOrWhiteSpace(held?.DisplayName)) return held.DisplayName;
			if (!String.IsNullOrWhiteSpace(held?.OperatorData?.UserName)) return held.OperatorData.UserName;
			String name = OperatorOf(trainId, out _)?.UserName;
			if (!String.IsNullOrWhiteSpace(name)) return name;
			return "Train " + trainId;
		}

		/// <summary>
		/// Tells every dispatcher, and the train's own AI client, that a station jump of the train was
		/// refused, and why.
		/// </summary>
		public void RefuseStationJump(int trainId, int stationIndex, string stationName, string reason)
		{
			Program.Logger.Info($"[Jump] Jump of train ID={trainId} to station #{stationIndex} '{stationName}' refused: {reason}");
			Packet refused = PacketBuilder.Init().SetType(PacketType.CLIENT_STATION_JUMP_RESULT)
				.AddData(new StationJumpResultData { TrainId = trainId, StationIndex = stationIndex, StationName = stationName, Jumped = false, Reason = reason }).Build();
			ExecuteForEachConnection((id, connection) =>
			{
				ClientType? type = connection.Data?.ClientData?.Type;
				if (type == ClientType.Dispatcher || (id == trainId && type == ClientType.Operator)) connection.SendData(refused);
			});
		}
		#endregion
	}
}
