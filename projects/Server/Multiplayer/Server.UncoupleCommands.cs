/*
 * Carries out dispatcher commands on consists: Authorize Split, remote uncoupling, remote
 * connecting, Select Operating Cab and Uncouple Train instructions. Each command method checks the
 * train and returns a refusal text, or null once it has acted. A remote command that passes its
 * checks is noted with ConsistControls.NoteRemote, sent to the game that holds the train, and
 * logged. The game's answer comes back through RemoteResult or CabTransferred, which log it and
 * broadcast it to dispatchers. Consist changes reported later are matched against pending notes or
 * one-time split authorizations, and Uncouple Train state is changed only under uncoupleGate, with
 * the whole list announced after each change.
 */
using System;
using System.Globalization;
using System.Linq;
using Multiplayer;
using Multiplayer.Data;
using Server.Logging;

namespace Server.Multiplayer
{
	internal partial class Server
	{
		/// <summary>
		/// Returns null only when the train is not held, a player connection exists for it, and
		/// that player's data carries a TrainData. The out values are filled as far as the checks
		/// get, so player can be set even when the result is a refusal about a missing report.
		/// </summary>
		private string PlayerTrainRefusal(int trainId, out Connection player, out TrainData report)
		{
			player = null;
			report = null;
			// Held trains are tested first, so a held id is never treated as a player's train even
			// if a connection answers to it.
			if (HeldTrains.Get(trainId) != null)
				return "Authorize Split is for a player's own cut: an AI, TFO or AI-TFO train or a detached consist is uncoupled with Uncouple Consist or Uncouple Train.";

			player = PlayerConnection(trainId);
			if (player == null)
				return "That train is not on the railway.";

			report = player.Data?.TrainData;
			if (report == null)
				return "Nothing has been heard of where that train stands yet.";

			return null;
		}

		/// <summary>
		/// Grants a one-time permission for the player's own next uncoupling at one joint. The
		/// joint must exist in the reported car map and must not fall inside one multi-part car
		/// before the book is asked. The log reads the joint back from the stored record, not from
		/// the command.
		/// </summary>
		private string AuthorizeSplit(ConsistControlCommandData command, string by, string who, long now)
		{
			string refusal = PlayerTrainRefusal(command.TrainId, out _, out TrainData report);
			if (refusal != null)
				return refusal;

			if (ConsistControlRules.JointIndex(report.CarMap, command.FrontCar, command.RearCar) < 0)
				return ConsistControlRules.NoSuchJoint(CarLabel(command.TrainId, report, command.FrontCar), CarLabel(command.TrainId, report, command.RearCar));

			if (CarGrouping.SameCar(HeadsOf(command.TrainId, report), command.FrontCar, command.RearCar))
				return InsideCarRefusal(command.TrainId, report, command.FrontCar, command.RearCar);

			// The current report is handed to the book before the authorization is asked for.
			ConsistControls.Observe(command.TrainId, report);
			refusal = ConsistControls.AuthorizeSplit(command.TrainId, command.FrontCar, command.RearCar, by, now);
			if (refusal != null)
				return refusal;

			ConsistControlRecord record = ConsistControls.Get(command.TrainId);
			Program.Logger.Info("[Consist] split: " + who + " authorized a split of " + ConsistName(command.TrainId) + " between cars "
				+ CarLabel(command.TrainId, report, record.SplitFrontCar) + " and " + CarLabel(command.TrainId, report, record.SplitRearCar)
				+ ": its next uncoupling there is authorized, once.");
			return null;
		}

		/// <summary>
		/// Sends an uncoupling order to the game that has the train's cars. A held train takes its
		/// game from HostId and its report from the held entry, and it also has to pass checks for
		/// keeping, active instructions and separation. A player's train takes both from
		/// PlayerTrainRefusal. Both paths then share the standing, sequence and joint checks.
		/// </summary>
		private string RemoteUncouple(ConsistControlCommandData command, string by, string who, long now)
		{
			Connection game;
			TrainData report;
			string refusal;
			HeldTrain held = HeldTrains.Get(command.TrainId);
			if (held != null)
			{
				// A negative HostId means no host, so game stays null and the refusal below names
				// that.
				game = held.HostId >= 0 ? GameConnection(held.HostId) : null;
				report = held.TrainData;
				// The conditions are tested in order and the first that fails gives the refusal,
				// so a train not yet kept is refused for that even when it also has no host.
				refusal = held.State != HeldTrainState.Kept ? ConsistName(command.TrainId) + " is waiting for a dispatcher's decision: keep it first."
					: game == null ? "No game hosts that train now: an Uncouple Train needs the game that has its cars."
					: report == null ? "Nothing has been heard of where that train stands yet."
					: null;

				if (refusal == null)
				{
					UncoupleInstructionData active = UncoupleTrains.Active(command.TrainId);
					if (active != null)
						refusal = UncoupleRules.ConflictRefusal(active, AiCommandKind.UncoupleTrain, ConsistName(command.TrainId));
				}

				// When this line is reached with refusal null, report cannot be null, because the
				// chain above refuses a missing report.
				if (refusal == null && (Separations.IsOpen(command.TrainId) || report.SeparationHold != SeparationHoldState.None))
					refusal = "Brake pipe separated — EMG held: " + ConsistName(command.TrainId) + " is held for its brake pipe separation; recover or recouple it first.";
			}
			else
			{
				refusal = PlayerTrainRefusal(command.TrainId, out game, out report);
			}

			if (refusal != null)
				return refusal;

			// The explicit NaN test is needed because Math.Abs(NaN) >= x is false, so an unknown
			// speed would otherwise pass as standing.
			if (double.IsNaN(report.Speed) || Math.Abs(report.Speed) >= ConsistControlRules.StandingSpeed)
				return ConsistControlRules.RemoteMoving(ConsistName(command.TrainId), report.Speed);

			// The command must name the same consist sequence as the latest report. A command
			// built against an older make-up of the train, such as sequence 4 against a report at
			// 5, is refused as stale.
			if (command.ConsistSequence != report.ConsistSequence)
				return ConsistControlRules.Stale(command.ConsistSequence, report.ConsistSequence);

			if (ConsistControlRules.JointIndex(report.CarMap, command.FrontCar, command.RearCar) < 0)
				return ConsistControlRules.NoSuchJoint(CarLabel(command.TrainId, report, command.FrontCar), CarLabel(command.TrainId, report, command.RearCar));

			if (CarGrouping.SameCar(HeadsOf(command.TrainId, report), command.FrontCar, command.RearCar))
				return InsideCarRefusal(command.TrainId, report, command.FrontCar, command.RearCar);

			// The note is kept under the request id, so that the game's later result or reported
			// consist change can find who asked and with which options.
			ConsistControls.NoteRemote(new ConsistControlsBook.PendingRemote
			{
				Kind = ConsistControlKind.RemoteUncouple,
				RequestId = command.RequestId,
				TrainId = command.TrainId,
				By = by,
				EmergencyBoth = command.EmergencyBoth,
				Notify = command.Notify,
				UnixMs = now,
			});

			// By is overwritten with the server-side name before forwarding, so the game sees the
			// name the server settled on.
			command.By = by;
			game.SendData(PacketBuilder.Init().SetType(PacketType.CONSIST_CONTROL_COMMAND).AddData(command).Build());

			Program.Logger.Info("[Consist] remote: " + who + " asked for " + ConsistName(command.TrainId) + " to be uncoupled between cars "
				+ CarLabel(command.TrainId, report, command.FrontCar) + " and " + CarLabel(command.TrainId, report, command.RearCar)
				+ (command.EmergencyBoth ? ", both sections on their emergency brake" : string.Empty)
				+ (command.Notify ? ", every dispatcher notified" : string.Empty)
				+ string.Format(" (request {0}); sent to ", command.RequestId)
				+ (held != null ? string.Format("the game hosting it (client {0}).", held.HostId) : "its game."));
			return null;
		}

		/// <summary>
		/// Asks a player's game to couple its train, either to a named train or to whatever it
		/// stands against. When the id names a held train, it must be a detached consist. The ids
		/// are then swapped: for a consist 900 hosted by client 5, trainId becomes 5 and otherId
		/// becomes 900, so the order always goes to the player's game.
		/// </summary>
		private string RemoteConnect(ConsistControlCommandData command, string by, string who, long now)
		{
			int trainId = command.TrainId;
			int otherId = command.OtherId;
			HeldTrain held = HeldTrains.Get(trainId);
			if (held != null)
			{
				if (!held.Detached)
					return "Connect couples a player's train to a detached consist: name the player's train or the consist, not an AI or TFO train.";

				otherId = trainId;
				trainId = held.HostId;
			}

			Connection player = PlayerConnection(trainId);
			// The refusal text depends on whether a held consist was named. In that case its host
			// is not a connected player.
			if (player == null)
			{
				if (held == null)
					return "That train is not on the railway.";

				return held.DisplayName + " is hosted by no player's game: only a player's train connects to it.";
			}

			ConsistControls.NoteRemote(new ConsistControlsBook.PendingRemote
			{
				Kind = ConsistControlKind.RemoteConnect,
				RequestId = command.RequestId,
				TrainId = trainId,
				By = by,
				UnixMs = now,
			});

			// A fresh order is built instead of forwarding the command, so only these fields and
			// the possibly swapped ids reach the game.
			ConsistControlCommandData order = new ConsistControlCommandData
			{
				Kind = ConsistControlKind.RemoteConnect,
				RequestId = command.RequestId,
				TrainId = trainId,
				OtherId = otherId,
				By = by,
				UnixMs = now,
			};
			player.SendData(PacketBuilder.Init().SetType(PacketType.CONSIST_CONTROL_COMMAND).AddData(order).Build());

			Program.Logger.Info("[Consist] remote: " + who + " asked for " + ConsistName(trainId) + " to be connected to "
				+ (otherId >= 0 ? ConsistName(otherId) : "the cars it stands against")
				+ string.Format(" (request {0}); sent to its game.", command.RequestId));
			return null;
		}

		/// <summary>
		/// Asks a player's game to move driving to the cab in car FrontCar. That car must be in the
		/// train, be a cab, be leading, and the train must be standing on the current consist
		/// sequence with no cab transfer under way.
		/// </summary>
		private string SelectCab(ConsistControlCommandData command, string by, string who, long now)
		{
			if (HeldTrains.Get(command.TrainId) != null)
				return "Select Operating Cab is for a player's train: that train is not one here, or its player's game has not reported it.";

			Connection player = PlayerConnection(command.TrainId);
			TrainData report = player != null ? player.Data?.TrainData : null;
			if (player == null || report == null)
				return "Select Operating Cab is for a player's train: that train is not one here, or its player's game has not reported it.";

			PlayerLocationData location = report.PlayerLocation;
			if (location == null)
				return "The train's game has not reported its cabs: it is too old to change them, or has not reported yet.";

			string label = CarLabel(command.TrainId, report, command.FrontCar);
			// With no car map the membership check is skipped. Otherwise the car is refused when
			// no packed entry's index equals FrontCar.
			if (report.CarMap != null && report.CarMap.All(packed => ConsistCars.IndexOf(packed) != command.FrontCar))
				return PlayerLocations.NotInTrain(label);

			PlayerLocationCab cab = location.CabOf(command.FrontCar);
			// The model is looked up from the car's scope folder, falling back to the player's own
			// train folder.
			if (cab == null)
				return PlayerLocations.NotACab(label, CarGrouping.ModelOf(ModelOfCar(report, command.FrontCar, player.Data.OperatorData?.TrainFolder)));

			if (!cab.Leading)
				return PlayerLocations.NotLeading(label, cab.FacesDown);

			// A NaN speed is refused as moving, for the same reason as in RemoteUncouple.
			if (double.IsNaN(report.Speed) || Math.Abs(report.Speed) >= 0.1388888888888889)
				return PlayerLocations.Moving(report.Speed);

			if (command.ConsistSequence != report.ConsistSequence)
				return PlayerLocations.Stale(command.ConsistSequence, report.ConsistSequence);

			// Only Preparing and InProgress block a new selection. Any other transfer state lets
			// it through.
			if (location.Transfer == CabTransferState.Preparing || location.Transfer == CabTransferState.InProgress)
				return "A cab transfer is already under way on this train: wait for it to finish.";

			ConsistControls.NoteRemote(new ConsistControlsBook.PendingRemote
			{
				Kind = ConsistControlKind.SelectCab,
				RequestId = command.RequestId,
				TrainId = command.TrainId,
				By = by,
				UnixMs = now,
			});

			command.By = by;
			player.SendData(PacketBuilder.Init().SetType(PacketType.CONSIST_CONTROL_COMMAND).AddData(command).Build());

			// A cab that is already active is still sent; the log only remarks on it.
			Program.Logger.Info("[Cab] " + who + " selected car " + label + "'s cab (" + (cab.FacesDown ? "looking down" : "looking up")
				+ " the train) to drive " + ConsistName(command.TrainId) + " from "
				+ string.Format("(request {0}); sent to its game for the handover.", command.RequestId)
				+ (cab.Active ? " It is the active cab already." : string.Empty));
			return null;
		}

		/// <summary>
		/// Picks the train folder for a car key. It uses the scope folder matching the key's scope
		/// in the report. With no report, no matching folder or an empty folder name, it returns
		/// ownFolder.
		/// </summary>
		private static string ModelOfCar(TrainData report, int key, string ownFolder)
		{
			ConsistScopeFolder folder = ConsistCars.ScopeFolderOf(report != null ? report.ScopeFolders : null, ConsistCars.ScopeOfKey(key));
			if (folder == null || string.IsNullOrEmpty(folder.TrainFolder))
				return ownFolder;

			return folder.TrainFolder;
		}

		/// <summary>
		/// Records a game's report that a cab transfer finished or failed, and passes it on to
		/// every dispatcher. A client that does not host the named train has the train id replaced
		/// by its own id, so it can only speak for its own train or those it hosts.
		/// </summary>
		private void CabTransferred(Connection from, ConsistControlCommandData command, long now)
		{
			int clientId = from.Data.ClientData.ID;
			if (!HostedBy(command.TrainId, clientId))
				command.TrainId = clientId;

			command.UnixMs = now;
			// The report comes from the client's own data for its own train, and otherwise from
			// the held train it hosts.
			TrainData report = command.TrainId == clientId ? from.Data.TrainData : HeldTrains.Get(command.TrainId)?.TrainData;
			string label = CarLabel(command.TrainId, report, command.FrontCar);
			string trigger = ((CabTransferTrigger)command.Value).ToString();
			// When no asker is named, the lower-cased trigger name stands in, so automatic
			// transfers still show a cause.
			string asker = string.IsNullOrEmpty(command.By) ? trigger.ToLowerInvariant() : command.By;

			if (command.Done)
			{
				Program.Logger.Info(string.Format("[Cab] CAB CHANGED: {0} is driven from car {1} (transfer {2}, {3}, asked by {4}): ",
					ConsistName(command.TrainId), label, command.RequestId, trigger, ChatLog.OneLine(asker)) + ChatLog.OneLine(command.Note));
			}
			else
			{
				LogCritical(string.Format("[Cab] CAB TRANSFER FAILED: {0} could not be driven from car {1} (transfer {2}, {3}, asked by ",
					ConsistName(command.TrainId), label, command.RequestId, trigger)
					+ ChatLog.OneLine(asker) + "): " + ChatLog.OneLine(command.Refusal) + " It stays on the cab it had, secured.");
			}

			BroadcastToDispatchers(PacketBuilder.Init().SetType(PacketType.CONSIST_CONTROL_COMMAND).AddData(command).Build());
		}

		/// <summary>
		/// Handles a game's answer to a remote command. Section transfers are handled in their own
		/// branch. Uncouple, connect and cab results are matched back to their pending note, logged
		/// and broadcast; any other kind is dropped.
		/// </summary>
		private void RemoteResult(Connection from, ConsistControlCommandData result, long now)
		{
			if (result.ResultOf == ConsistControlKind.TransferSection)
			{
				int playerId = from.Data.ClientData.ID;
				result.TrainId = playerId;
				PlayerSectionBook.Granted granted = Sections.GrantedTo(playerId);
				// Whether a dispatcher asked comes from the grant record when there is one.
				// Without a grant, it comes from Value being 2.
				bool dispatcher = granted != null ? granted.Dispatcher : result.Value == 2;

				// A failed transfer is handled whoever asked for it. Only dispatcher-asked results
				// go on to be logged and broadcast.
				if (!result.Done)
					SectionTransferFailed(playerId, result, now);

				if (!dispatcher)
					return;

				Program.Logger.Info("[Section] " + ConsistName(playerId) + "'s game " + (result.Done ? "made" : "could not make")
					+ " the Transfer Player to Section " + result.By + " asked for " + string.Format("(request {0})", result.RequestId)
					+ (result.Done ? "." : ": " + result.Refusal));
				BroadcastToDispatchers(PacketBuilder.Init().SetType(PacketType.CONSIST_CONTROL_COMMAND).AddData(result).Build());
				return;
			}

			if (result.ResultOf != ConsistControlKind.RemoteUncouple && result.ResultOf != ConsistControlKind.RemoteConnect && result.ResultOf != ConsistControlKind.SelectCab)
				return;

			int trainId = from.Data.ClientData.ID;
			// The same hosting rule as in CabTransferred applies. A client that does not host the
			// named train is taken to speak for its own id; otherwise the named train's id is
			// used.
			if (!HostedBy(result.TrainId, trainId))
				result.TrainId = trainId;
			else
				trainId = result.TrainId;

			// A successful uncoupling or connection keeps its pending note, because the consist
			// change that follows takes it in JudgeConsistUncoupling or JudgeConsistCoupling. A
			// refusal, or any cab result, takes the note now.
			if (!result.Done || result.ResultOf == ConsistControlKind.SelectCab)
				ConsistControls.TakeRemote(trainId, result.RequestId, result.ResultOf, now);

			string what = result.ResultOf == ConsistControlKind.RemoteUncouple ? "uncoupling"
				: result.ResultOf == ConsistControlKind.RemoteConnect ? "connection"
				: "Select Operating Cab";
			string prefix = result.ResultOf == ConsistControlKind.SelectCab ? "[Cab]" : "[Consist] remote:";

			Program.Logger.Info(prefix + " " + ConsistName(trainId) + "'s game " + (result.Done ? "did" : "refused")
				+ string.Format(" the {0} {1} asked for (request {2})", what, result.By, result.RequestId)
				+ (result.Done ? (string.IsNullOrEmpty(result.Note) ? "." : ": " + result.Note) : ": " + result.Refusal));
			BroadcastToDispatchers(PacketBuilder.Init().SetType(PacketType.CONSIST_CONTROL_COMMAND).AddData(result).Build());
		}

		/// <summary>
		/// Decides whether a reported uncoupling was authorized. A matching pending remote uncouple
		/// wins first. Next comes a one-time split for the cut joint, but only when the feature is
		/// enabled. Otherwise the incoming decision is returned as it came, possibly null.
		/// </summary>
		private UncouplingDecision JudgeConsistUncoupling(int playerId, string playerName, ConsistChangeData change, UncouplingDecision decision, long now)
		{
			ConsistControlsBook.PendingRemote remote = ConsistControls.TakeRemote(playerId, change.RemoteRequestId, ConsistControlKind.RemoteUncouple, now);
			// The remote fields on the change are always rewritten, reset to an empty name,
			// request 0 and false flags when no remote matches, so a stale id from the game does
			// not survive.
			change.RemoteBy = (remote != null ? remote.By : null) ?? string.Empty;
			change.RemoteRequestId = remote != null ? remote.RequestId : 0;
			change.RemoteEmergencyBoth = remote != null && remote.EmergencyBoth;
			change.RemoteNotify = remote != null && remote.Notify;

			if (remote != null)
			{
				// When decision is null, the flags fall back to restricted, uncoupling not allowed
				// and the feature enabled. Moving is worked out from the speed at separation
				// instead of being copied.
				return new UncouplingDecision
				{
					Authorization = UncouplingAuthorization.Authorized,
					By = remote.By,
					UnixMs = remote.UnixMs,
					Reason = ConsistControlRules.RemoteUncoupled(remote.By),
					Restricted = decision != null ? decision.Restricted : true,
					AllowUncouple = decision != null ? decision.AllowUncouple : false,
					FeatureEnabled = decision != null ? decision.FeatureEnabled : true,
					Moving = BrakePipeSeparation.IsMoving(change.SpeedAtSeparation),
				};
			}

			if (decision != null && decision.FeatureEnabled && ConsistControlRules.CutJoint(change, out int frontCar, out int rearCar))
			{
				// ConsumeSplit is tried only when the change yields a cut joint. A record found
				// here is logged as used up, so a second uncoupling at that joint is not
				// authorized by it.
				ConsistControlRecord record = ConsistControls.ConsumeSplit(playerId, frontCar, rearCar);
				if (record != null)
				{
					Program.Logger.Info("[Consist] split: the uncoupling of " + ConsistName(playerId) + " is at the joint " + record.SplitBy + " authorized; the authorization is used up.");
					return new UncouplingDecision
					{
						Authorization = UncouplingAuthorization.Authorized,
						By = record.SplitBy,
						UnixMs = record.SplitUnixMs,
						Reason = ConsistControlRules.SplitAuthorized(record.SplitBy),
						Restricted = decision.Restricted,
						AllowUncouple = decision.AllowUncouple,
						FeatureEnabled = decision.FeatureEnabled,
						Moving = decision.Moving,
					};
				}
			}

			return decision;
		}

		/// <summary>
		/// Matches a reported coupling to a pending remote connect and copies who asked onto the
		/// change. The emergency and notify flags are always cleared, since a connect order carries
		/// neither.
		/// </summary>
		private void JudgeConsistCoupling(int playerId, ConsistChangeData change, long now)
		{
			ConsistControlsBook.PendingRemote remote = ConsistControls.TakeRemote(playerId, change.RemoteRequestId, ConsistControlKind.RemoteConnect, now);
			change.RemoteBy = (remote != null ? remote.By : null) ?? string.Empty;
			change.RemoteRequestId = remote != null ? remote.RequestId : 0;
			change.RemoteEmergencyBoth = false;
			change.RemoteNotify = false;
		}

		/// <summary>
		/// Builds a sentence, starting with a space so it can be appended, that describes a
		/// coupling as the book sees it. It is empty unless both trains have records. When the
		/// other train is ahead, our front end meets its rear; otherwise our rear meets its front.
		/// The permission reported is the stricter of the two.
		/// </summary>
		private string CouplingAgainstBook(int playerId, ConsistChangeData change)
		{
			ConsistControlRecord own = ConsistControls.Get(playerId);
			ConsistControlRecord other = change.OtherId >= 0 ? ConsistControls.Get(change.OtherId) : null;
			if (own == null || other == null)
				return string.Empty;

			ConsistEnd ownEnd = change.OtherAhead ? ConsistEnd.Front : ConsistEnd.Rear;
			ConsistEnd otherEnd = change.OtherAhead ? ConsistEnd.Rear : ConsistEnd.Front;
			bool valvesOpen = own.Valve(ownEnd).IsOpen && other.Valve(otherEnd).IsOpen;
			CouplingPermission permission = ConsistControlRules.Stricter(own.Permission, other.Permission);

			return " Connected by " + (string.IsNullOrEmpty(change.RemoteBy) ? "the player" : "dispatcher " + change.RemoteBy)
				+ "; permission " + ConsistControlRules.PermissionName(permission)
				+ "; meeting valves " + (valvesOpen ? "open" : "NOT BOTH OPEN in the server's book") + ".";
		}

		/// <summary>
		/// The packet carries the whole instruction list in wire form, not just the one that
		/// changed.
		/// </summary>
		public Packet UncoupleTrainsPacket()
		{
			return PacketBuilder.Init().SetType(PacketType.UncoupleInstruction).AddData(UncoupleTrains.ToWire()).Build();
		}

		public void AnnounceUncoupleTrains()
		{
			// The list goes to every connection through Broadcast, not only to dispatchers.
			Broadcast(UncoupleTrainsPacket());
		}

		/// <summary>
		/// A command with Flag false cancels the train's instruction. Otherwise its instruction is
		/// copied, so the command's own object is not changed, and then stamped with the train id
		/// and the dispatcher's name before it is begun.
		/// </summary>
		public string UncoupleTrainCommand(AiCommandData command)
		{
			string by = string.IsNullOrEmpty(command.DispatcherName) ? "a dispatcher" : command.DispatcherName;
			if (!command.Flag)
				return CancelUncouple(command.TrainId, by);

			if (command.Uncouple == null)
				return "No instruction came with the Uncouple Train.";

			UncoupleInstructionData request = command.Uncouple.Copy();
			request.TrainId = command.TrainId;
			request.By = by;
			return BeginUncouple(request, out _);
		}

		/// <summary>
		/// Gathers the facts about the train and lets UncoupleRules judge them. After that, an
		/// active recoupling is also refused. The request is then normalized and begun under the
		/// lock, and taken is set only when Begin accepts it.
		/// </summary>
		private string BeginUncouple(UncoupleInstructionData request, out UncoupleInstructionData taken)
		{
			taken = null;
			int trainId = request.TrainId;
			HeldTrain held = HeldTrains.Get(trainId);
			TrainData report = held != null ? held.TrainData : null;
			int[] heads = HeadsOf(trainId, report);
			AiOrdersData orders = held != null ? AiOrders.Get(trainId) : null;
			string frontLabel = CarLabel(trainId, report, request.FrontCar);
			string rearLabel = CarLabel(trainId, report, request.RearCar);
			OperatorLifecycleState lifecycle;

			UncoupleRequestFacts facts = new UncoupleRequestFacts
			{
				Request = request,
				Name = ConsistName(trainId),
				Held = held != null && held.State == HeldTrainState.Kept,
				PlayerTrain = held == null && PlayerConnection(trainId) != null,
				Detached = held != null && held.Detached,
				StandsSecured = held != null && held.Detached && DetachedConsists.StandsSecured(held.DetachedStatus),
				IsTfo = (orders != null ? orders.Journey : null) != null,
				HasAiPath = (orders != null ? orders.AiPath : null) != null,
				Report = report,
				Heads = heads,
				InsideCar = report != null && CarGrouping.SameCar(heads, request.FrontCar, request.RearCar) ? InsideCarRefusal(trainId, report, request.FrontCar, request.RearCar) : null,
				FrontLabel = frontLabel,
				RearLabel = rearLabel,
				Active = UncoupleTrains.Active(trainId),
				ForceControl = orders != null && orders.ForceControl,
				SeparationOpen = Separations.IsOpen(trainId),
				Hosted = held != null && held.HostId >= 0 && GameConnection(held.HostId) != null,
				ReservePlayerConnected = request.ReservePlayerId < 0 || OperatorOf(request.ReservePlayerId, out lifecycle) != null,
			};

			string refusal = UncoupleRules.RequestRefusal(facts);
			if (refusal == null)
			{
				RecoupleData recouple = Recouples.Active(trainId);
				if (recouple != null)
					refusal = facts.Name + " is in recoupling #" + recouple.Serial.ToString() + " (" + RecoupleRules.StatusText(recouple.Status) + "): an Uncouple Train waits until it is done.";
			}

			if (refusal != null)
			{
				Program.Logger.Info("[UncoupleTrain] Refused " + request.By + "'s Uncouple Train for " + facts.Name + ": " + refusal);
				return refusal;
			}

			// The reserve name is looked up at acceptance time. It becomes empty when no operator
			// is found, and the id is set to -1 for any other control choice, so a stray id does
			// not linger.
			if (request.SeparatedControl == UncoupleControl.ReserveForPlayer && request.ReservePlayerId >= 0)
				request.ReservePlayerName = OperatorOf(request.ReservePlayerId, out lifecycle)?.UserName ?? string.Empty;

			if (request.SeparatedControl != UncoupleControl.ReserveForPlayer)
				request.ReservePlayerId = -1;

			if (string.IsNullOrEmpty(request.Label))
				request.Label = "between cars " + frontLabel + " and " + rearLabel;

			long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
			// Begin runs under uncoupleGate, and a null result means the train already has an
			// instruction. Checking and recording together under the lock keeps two requests from
			// both being taken.
			lock (uncoupleGate)
			{
				taken = UncoupleTrains.Begin(request, held.HostId, now);
				if (taken == null)
					return facts.Name + " already has an Uncouple Train in hand: cancel it first.";
			}

			LogCritical(string.Format("[UncoupleTrain] #{0} AWAITING AUTHORIZATION: {1}, as {2} instructed at {3}; ",
				taken.Serial, UncoupleRules.Describe(taken, facts.Name), taken.By, Clock(now))
				+ string.Format("sent to the game hosting it (client {0}).", taken.HostId));
			AnnounceUncoupleTrains();
			return null;
		}

		/// <summary>
		/// Cancels the train's active instruction and clears its wait entry under the same lock.
		/// When nothing is cancelled, the refusal text given back by Cancel is logged and returned.
		/// </summary>
		private string CancelUncouple(int trainId, string by)
		{
			long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
			UncoupleInstructionData cancelled;
			string refusal;
			lock (uncoupleGate)
			{
				cancelled = UncoupleTrains.Cancel(trainId, by, now, out refusal);
				if (cancelled != null)
					uncoupleWaitsOn.Remove(cancelled.Serial);
			}

			if (cancelled == null)
			{
				Program.Logger.Info("[UncoupleTrain] Refused " + by + "'s Cancel for " + ConsistName(trainId) + ": " + refusal);
				return refusal;
			}

			Program.Logger.Info(string.Format("[UncoupleTrain] #{0} CANCELLED by {1} at {2}: {3} {4} is let go of.",
				cancelled.Serial, by, Clock(now), cancelled.Detail, ConsistName(cancelled.TrainId)));
			AnnounceUncoupleTrains();
			return null;
		}

		/// <summary>
		/// Gives a refusal when another AI command would clash with the train's active Uncouple
		/// Train. There is none for a null command, a negative train id, or an Uncouple Train
		/// command itself.
		/// </summary>
		public string UncoupleConflict(AiCommandData command)
		{
			if (command == null || command.TrainId < 0 || command.Kind == AiCommandKind.UncoupleTrain)
				return null;

			return UncoupleRules.ConflictRefusal(UncoupleTrains.Active(command.TrainId), command.Kind, ConsistName(command.TrainId));
		}

		/// <summary>
		/// Applies a game's progress reports one instruction at a time, each under the lock. A
		/// failure is logged as critical and its related state is released. The list is announced
		/// once at the end, if any instruction changed.
		/// </summary>
		public void UncoupleProgress(Connection from, UncoupleInstructionsData data)
		{
			if ((from != null ? from.Data?.ClientData : null) == null || (data != null ? data.Instructions : null) == null)
				return;

			int clientId = from.Data.ClientData.ID;
			long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
			bool changed = false;
			string outcome = null;

			foreach (UncoupleInstructionData reported in data.Instructions)
			{
				UncoupleInstructionData instruction;
				lock (uncoupleGate)
				{
					instruction = UncoupleTrains.Progress(clientId, reported, now, out outcome);
				}

				if (instruction == null)
				{
					// An outcome of "unchanged" is the quiet case. Any other reason a report was
					// not taken is logged.
					if (outcome != "unchanged")
						Program.Logger.Info(string.Format("[UncoupleTrain] #{0} progress from client {1} not taken: {2}.",
							reported != null ? (int?)reported.Serial : null, clientId, outcome));
				}
				else
				{
					changed = true;
					string name = ConsistName(instruction.TrainId);
					if (instruction.Status == UncoupleStatus.Failed)
					{
						LogCritical(string.Format("[UncoupleTrain] #{0} FAILED for {1}, reported by the game hosting it (client {2}) at {3}: {4} ",
							instruction.Serial, name, clientId, Clock(now), instruction.Reason)
							+ "Whatever stands of the train is held secured; a dispatcher is needed.");
						FailedUncouple(instruction);
					}
					else if (reported.Status != UncoupleStatus.None && instruction.History.Count > 0 && instruction.History[instruction.History.Count - 1].UnixMs == now)
					{
						Program.Logger.Info(string.Format("[UncoupleTrain] #{0} {1}: {2}, client {3}: {4}",
							instruction.Serial, UncoupleRules.StatusText(instruction.Status).ToUpperInvariant(), name, clientId, instruction.Detail)
							+ (double.IsNaN(instruction.StopPosition) ? string.Empty : " (stop " + instruction.StopPosition.ToString("0.0", CultureInfo.InvariantCulture) + " m)"));
					}
				}
			}

			if (changed)
				AnnounceUncoupleTrains();
		}

		/// <summary>
		/// Releases the state tied to a failed instruction: its wait entry, the reservation on its
		/// separated part when it has one, and every takeover retry with its serial. The retry keys
		/// are copied to a list first, so the collection is not changed while it is being read.
		/// </summary>
		private void FailedUncouple(UncoupleInstructionData failed)
		{
			lock (uncoupleGate)
			{
				uncoupleWaitsOn.Remove(failed.Serial);
				if (failed.SeparatedId >= 0)
					reservations.Remove(failed.SeparatedId);

				foreach (int key in takeoverRetries.Where(retry => retry.Value.Serial == failed.Serial).Select(retry => retry.Key).ToList())
					takeoverRetries.Remove(key);
			}
		}

		/// <summary>
		/// Fails an instruction by serial with the given reason. Nothing happens when Fail returns
		/// null. Otherwise the failure is logged as critical, its related state is released and the
		/// list is announced.
		/// </summary>
		private void FailUncouple(int serial, string reason)
		{
			long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
			UncoupleInstructionData failed;
			lock (uncoupleGate)
			{
				failed = UncoupleTrains.Fail(serial, reason, now);
			}

			if (failed == null)
				return;

			LogCritical(string.Format("[UncoupleTrain] #{0} FAILED for {1} at {2}: {3} Whatever stands of the train is held ",
				failed.Serial, ConsistName(failed.TrainId), Clock(now), failed.Reason) + "secured; a dispatcher is needed.");
			FailedUncouple(failed);
			AnnounceUncoupleTrains();
		}
	}
}
