/*
 * Runs the server side of a recoupling, in which an AI-driven train is brought up to another train
 * and coupled to it under the dispatchers' settings. Dispatcher settings are screened here, mainly
 * the Post-Coupling Cab, and then stored through Recouples. Client progress reports go through
 * Recouples.Progress, and each status change sets off the next step: a hand-off into one hosting
 * game at the safety stop, the meeting valves opened at contact, brake and tug results logged, and
 * post-coupling control put on once Verified. A reported coupling is admitted only when a
 * recoupling names both trains; it is then registered, the absorbed train is disposed of and the
 * recoupling moves to Connected. The changes made here to Recouples and to the recoupleMoves,
 * recoupleEndsMeasured and recoupleValvesOpened collections are made inside recoupleGate, and
 * clients are announced to afterwards.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using Multiplayer;
using Multiplayer.Data;
using OpenBveApi;
using OpenBveApi.Colors;
using OpenBveApi.Math;

namespace Server.Multiplayer
{
	internal partial class Server
	{
		/// <summary>Applies the dispatchers' settings to a recoupling in hand; returns why they are refused, or null when they are taken.</summary>
		private string RecoupleSettings(int serial, RecoupleData settings, string by)
		{
			// This snapshot is read outside the lock. It is used only to screen the request; the
			// final decision is made by Recouples.Settings further down.
			RecoupleData current = Recouples.Get(serial);
			if (current == null)
			{
				return "There is no recoupling in hand by that number.";
			}
			// Whether the requester is TFO or detached is taken from the snapshot and handed to
			// Recouples.Settings along with the target kind.
			RecoupleRequestFacts facts = RecoupleFactsOf(current);
			// When settings is null, route resolution and the cab check are both skipped, and null
			// goes on to Recouples.Settings.
			RecoupleData wanted = settings?.Copy();
			if (wanted?.PostRoute != null)
			{
				// The post route is resolved for the requester's train. TfoArrival asks for an
				// Arrival takeover; every other PostControl asks for a Tfo takeover.
				wanted.PostRoute = RouteFor(wanted.PostRoute, current.RequesterId, wanted.PostControl == RecouplePostControl.TfoArrival ? TakeoverMode.Arrival : TakeoverMode.Tfo);
			}
			string refusal = wanted == null ? null : PostCabRefusal(wanted, current.TargetKind);
			// Once the status reaches ValidatingConsist in the rule ordering, the cab choice is
			// fixed. For example, a switch from Automatic to Selected is refused at that point,
			// while settings that keep PostCab as it is still pass.
			if (refusal == null && wanted != null && wanted.PostCab != current.PostCab && RecoupleRules.Order(current.Status) >= RecoupleRules.Order(RecoupleStatus.ValidatingConsist))
			{
				refusal = "The player is being handed the train already: the Post-Coupling Cab can no longer be changed.";
			}
			if (refusal != null)
			{
				Program.Logger.Info($"[Recouple] Refused {by}'s settings for #{serial}: {refusal}");
				return refusal;
			}
			RecoupleData applied;
			// Recouples.Settings may still decline under the lock, because the status can have
			// moved on since the snapshot. It then returns null and puts its reason in refusal.
			lock (recoupleGate)
			{
				applied = Recouples.Settings(serial, wanted, current.TargetKind, facts.RequesterIsTfo, facts.RequesterDetached, out refusal);
			}
			if (applied == null)
			{
				Program.Logger.Info($"[Recouple] Refused {by}'s settings for #{serial}: {refusal}");
				return refusal;
			}
			// The Post-Coupling Cab appears in the log only for player targets, since
			// PostCabRefusal rejects a Selected cab for any other target kind.
			Program.Logger.Info($"[Recouple] #{applied.Serial} SETTINGS by {by}: approach {RecoupleRules.Mph(applied.ApproachMph)}, coupling {RecoupleRules.Mph(applied.CouplingMph)}, signal permission " + RecoupleRules.SignalPermissionText(applied.SignalPermission) + ", post-coupling control " + RecoupleRules.PostControlText(applied.PostControl) + (applied.TargetKind == RecoupleTargetKind.Player ? ", Post-Coupling Cab " + PostCabWords(applied) : string.Empty) + ".");
			// Clients are announced to only once settings are taken; every refusal returns before
			// this point.
			AnnounceRecouples();
			return null;
		}

		/// <summary>Why the dispatchers' Post-Coupling Cab choice cannot be taken as it stands, or null when it can.</summary>
		private string PostCabRefusal(RecoupleData r, RecoupleTargetKind targetKind)
		{
			// Null settings or any choice other than Selected (Automatic) need no checking and are
			// accepted.
			if (r == null || r.PostCab != RecouplePostCab.Selected)
			{
				return null;
			}
			if (targetKind != RecoupleTargetKind.Player)
			{
				return "The Post-Coupling Cab is for a recoupling to a player's train: the AI or TFO controller chosen drives any other combined consist.";
			}
			// The cab must belong to one of the two trains being coupled. Any third train id is
			// refused, with both candidate names given.
			if (r.PostCabTrainId != r.RequesterId && r.PostCabTrainId != r.TargetId)
			{
				return "The selected Post-Coupling Cab must be a car of " + PlainName(r.RequesterId) + " or " + PlainName(r.TargetId) + ".";
			}
			TrainData report = LatestReportOf(r.PostCabTrainId);
			string label = CarLabel(r.PostCabTrainId, report, r.PostCabCarKey);
			// A car key missing from the report's car map is refused. When there is no report or
			// no car map, the key passes this check.
			if (report?.CarMap != null && report.CarMap.All(packed => ConsistCars.IndexOf(packed) != r.PostCabCarKey))
			{
				return PlayerLocations.NotInTrain(label) + " (" + PlainName(r.PostCabTrainId) + ")";
			}
			// A car the train's report shows to have no cab cannot be the Post-Coupling Cab; without a report it is trusted.
			PlayerLocationData player = report?.PlayerLocation;
			if (player?.Cabs != null)
			{
				if (player.CabOf(r.PostCabCarKey) == null)
				{
					// The model name comes from the folder of the train that owns the chosen car:
					// the target's folder when the cab train is the target, otherwise the
					// requester's.
					return PlayerLocations.NotACab(label, CarGrouping.ModelOf(r.PostCabTrainId == r.TargetId ? this.FolderOfTrain(r.TargetId) : this.FolderOfTrain(r.RequesterId)));
				}
			}
			return null;
		}

		/// <summary>
		/// Log wording for the cab choice. Anything other than Selected is described as the
		/// automatic rule.
		/// </summary>
		private string PostCabWords(RecoupleData r)
		{
			if (r == null || r.PostCab != RecouplePostCab.Selected)
			{
				return "Automatic (the cab leading the way the player's train ran, else theirs)";
			}
			return "car " + CarLabel(r.PostCabTrainId, LatestReportOf(r.PostCabTrainId), r.PostCabCarKey) + " of " + PlainName(r.PostCabTrainId) + ", selected";
		}

		/// <summary>The train folder of a train: the server-kept one's when held, the player's own when not.</summary>
		private string FolderOfTrain(int trainId)
		{
			// A held train's folder takes precedence. Only an id that is not held is looked up as
			// a player's connection, and a missing link at either step gives an empty string.
			HeldTrain held = HeldTrains.Get(trainId);
			if (held != null)
			{
				return held.OperatorData?.TrainFolder ?? string.Empty;
			}
			return this.PlayerConnection(trainId)?.Data?.OperatorData?.TrainFolder ?? string.Empty;
		}

		/// <summary>Why an AI operator's command is refused by an active recoupling, or null when it is not.</summary>
		public string RecoupleConflict(AiCommandData command)
		{
			// These never conflict: a missing command, a negative train id, or ceasing
			// dead-traction dispatch. Any other command is judged by RecoupleRules against the
			// train's active recoupling.
			if (command == null || command.TrainId < 0 || command.Kind == AiCommandKind.CeaseDispatchingDeadTraction)
			{
				return null;
			}
			return RecoupleRules.ConflictRefusal(Recouples.Active(command.TrainId), command.Kind, ConsistName(command.TrainId));
		}

		/// <summary>A client's report of how its recoupling attempt is going: a train stopped secured, a validation passed in its cab, or failed.</summary>
		public void RecoupleProgress(Connection from, RecoupleBookData data)
		{
			// A report from a connection without client data, or one carrying no recoupling list,
			// is dropped as a whole.
			if (from?.Data?.ClientData == null || data?.Recouples == null)
			{
				return;
			}
			int clientId = from.Data.ClientData.ID;
			// One timestamp covers the whole batch, so every report in it is stamped alike.
			long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
			foreach (RecoupleData report in data.Recouples)
			{
				if (report == null)
				{
					continue;
				}
				RecoupleData held = Recouples.Get(report.Serial);
				// This records whether the client itself reported ValidatingConsist. It is
				// captured before the rewrite below can turn a PreparingCoupling report into one.
				bool endConditionStop = report.Status == RecoupleStatus.ValidatingConsist;
				// While the server holds SafetyStop, a PreparingCoupling report is taken as a
				// request to move on to ValidatingConsist.
				if (held != null && report.Status == RecoupleStatus.PreparingCoupling && held.Status == RecoupleStatus.SafetyStop)
				{
					report.Status = RecoupleStatus.ValidatingConsist;
				}
				// Leaving SafetyStop needs both trains inside the coupling host's game. Until then
				// the report is logged and skipped, and nothing else in it is applied.
				if (held != null && report.Status == RecoupleStatus.ValidatingConsist && held.Status == RecoupleStatus.SafetyStop)
				{
					string wait = HandOffPending(held);
					if (wait != null)
					{
						Program.Logger.Info($"[Recouple] #{report.Serial}: client {clientId} asked to couple, but {wait}; not taken.");
						continue;
					}
				}
				string refusal;
				RecoupleData changed;
				lock (recoupleGate)
				{
					// Progress returns null when it takes nothing. "unchanged" is its quiet case
					// and is not logged.
					changed = Recouples.Progress(clientId, report, now, out refusal);
				}
				if (changed == null)
				{
					if (refusal != "unchanged")
					{
						Program.Logger.Info($"[Recouple] #{report.Serial} progress from client {clientId} not taken: {refusal}.");
					}
					continue;
				}
				// When there was no earlier snapshot, every taken report counts as a status
				// change.
				bool statusChanged = held == null || held.Status != changed.Status;
				// RequestedUnixMs going from unset to set marks the AI's request. Comparing
				// against the snapshot means it is logged only on that transition.
				if (held != null && held.RequestedUnixMs <= 0 && changed.RequestedUnixMs > 0)
				{
					LogCritical($"[Recouple] #{changed.Serial} AI REQUEST: {RecoupleRules.RequestText(changed.RequesterName, changed.TargetName)} Safety conditions: {ConditionsWords(changed)}.");
				}
				// The bypass is logged only on the report where BypassUsed first turns true.
				if (held != null && !held.BypassUsed && changed.BypassUsed)
				{
					LogCritical($"[Recouple] #{changed.Serial} SIGNAL PROTECTION BYPASSED: {ConsistName(changed.RequesterId)} passed the red at section {changed.BypassSection} (" + changed.BypassSignalPosition.ToString("0", CultureInfo.InvariantCulture) + $" m) protecting {ConsistName(changed.TargetId)}, on the bypass {changed.BypassBy} authorized.");
				}
				if (statusChanged)
				{
					string teams = ConsistName(changed.RequesterId);
					if (changed.Status == RecoupleStatus.Failed)
					{
						LogCritical($"[Recouple] #{changed.Serial} FAILED for {teams} and {ConsistName(changed.TargetId)}, reported by client {clientId} at {Clock(now)}: {changed.Reason} Stopped and secured; a dispatcher is needed.");
						FailedRecouple(changed, now);
					}
					else
					{
						Program.Logger.Info($"[Recouple] #{changed.Serial} {RecoupleRules.StatusText(changed.Status).ToUpperInvariant()}: {teams}, client {clientId}: {changed.Detail}" + Figures(changed));
						// Each status names the stage just entered: SafetyStop starts the hand-off
						// and Verified puts control on. TugTest means brake validation has passed,
						// and Verification means the tug test has passed.
						if (changed.Status == RecoupleStatus.SafetyStop)
						{
							HandOffRecouple(changed, now);
						}
						else if (changed.Status == RecoupleStatus.Verified)
						{
							ApplyRecoupleControl(changed, now);
						}
						else if (changed.Status == RecoupleStatus.TugTest)
						{
							LogCritical($"[Recouple] #{changed.Serial} BRAKE VALIDATION PASSED: {BrakeWords(changed)}.");
							BrakeConnectionVerified(changed);
						}
						else if (changed.Status == RecoupleStatus.Verification)
						{
							LogCritical($"[Recouple] #{changed.Serial} TUG TEST PASSED: {TugWords(changed)}.");
						}
					}
				}
				// On entering ValidatingConsist, the serial joins recoupleEndsMeasured only when
				// the client reported that status itself, not when it came from the rewrite above.
				// Preparation is advanced either way.
				if (statusChanged && changed.Status == RecoupleStatus.ValidatingConsist)
				{
					if (endConditionStop)
					{
						lock (recoupleGate)
						{
							this.recoupleEndsMeasured.Add(changed.Serial);
						}
					}
					this.AdvancePreparation(changed.Serial, now);
				}
				// This is checked on every taken report in PreparingCoupling, not only on status
				// changes, because the contact gap is read from the measurements each report
				// carries.
				if (changed.Status == RecoupleStatus.PreparingCoupling)
				{
					double gap = changed.Measurements?.ContactGapMetres ?? double.NaN;
					// The server opens the valves itself once a contact gap is known and the
					// coupling is either unknown or pneumatically incompatible.
					if (!double.IsNaN(gap) && (changed.Coupling == null || changed.Coupling.Pneumatic == PneumaticCompatibility.Incompatible))
					{
						bool firstOpening;
						// Add reports true only the first time for a serial. This keeps the valves
						// from being opened more than once per recoupling.
						lock (recoupleGate) { firstOpening = this.recoupleValvesOpened.Add(changed.Serial); }
						if (firstOpening)
						{
							this.OpenMeetingValves(changed, now);
						}
					}
				}
				// Clients are announced to after each taken report; skipped reports continue
				// before this point.
				AnnounceRecouples();
			}
		}

		/// <summary>Whether a Secured recoupling's requester and target are hosted by one and the same client's game, so its coupling can be taken. Otherwise, why not.</summary>
		private string HandOffPending(RecoupleData r)
		{
			// A negative CouplingHostId means no coupling host has been chosen.
			if (r.CouplingHostId < 0)
			{
				return "the game that couples is not chosen yet";
			}
			// The requester must already be a held train hosted by the coupling host.
			HeldTrain requester = HeldTrains.Get(r.RequesterId);
			if (requester == null || requester.HostId != r.CouplingHostId)
			{
				return ConsistName(r.RequesterId) + " is not hosted by client " + r.CouplingHostId.ToString(CultureInfo.InvariantCulture) + " yet";
			}
			// A non-player target must be held by the coupling host too. A player target's game is
			// its own client id, so for example TargetId 7 passes only when CouplingHostId is 7.
			if (r.TargetKind != RecoupleTargetKind.Player)
			{
				HeldTrain target = HeldTrains.Get(r.TargetId);
				if (target == null || target.HostId != r.CouplingHostId)
				{
					return ConsistName(r.TargetId) + " is not hosted by client " + r.CouplingHostId.ToString(CultureInfo.InvariantCulture) + " yet";
				}
			}
			else if (r.TargetId != r.CouplingHostId)
			{
				return "the player's train is in client " + r.TargetId.ToString(CultureInfo.InvariantCulture) + "'s game";
			}
			return null;
		}

		/// <summary>Hands the two trains of a Secured recoupling into one game's hosting, at the moment they stand coupled and secured, and that game takes the coupling in.</summary>
		private void HandOffRecouple(RecoupleData r, long now)
		{
			HeldTrain requester = HeldTrains.Get(r.RequesterId);
			// A player's train is not held. Its game is its client id, which is the target id.
			HeldTrain target = r.TargetKind == RecoupleTargetKind.Player ? null : HeldTrains.Get(r.TargetId);
			int requesterGame = requester?.HostId ?? -1;
			// -1 stands for a train that is not held.
			int targetGame = r.TargetKind == RecoupleTargetKind.Player ? r.TargetId : target?.HostId ?? -1;
			// RecoupleRules.HandOff picks the coupling host, the train to move (negative for
			// none), the survivor and the absorbed train.
			RecoupleHandOff handOff = RecoupleRules.HandOff(r.TargetKind, r.RequesterId, requesterGame, r.TargetId, targetGame);
			// Clients are announced to before any train is moved.
			this.AnnounceRecouples();
			string detail = "both trains are in client " + handOff.CouplingHost.ToString(CultureInfo.InvariantCulture) + "'s game already";
			if (handOff.MovedTrain >= 0)
			{
				HeldTrain movedFrom = HeldTrains.Get(handOff.MovedTrain);
				lock (recoupleGate)
				{
					// Only the first move per serial is recorded: the moved train and its earlier
					// pinned host, or -1 for none. A repeat hand-off leaves that record alone.
					// RegisterRecoupled removes the entry once the trains are Connected.
					if (!recoupleMoves.ContainsKey(r.Serial))
					{
						recoupleMoves[r.Serial] = new KeyValuePair<int, int>(handOff.MovedTrain, movedFrom?.PinnedHostId ?? -1);
					}
				}
				// The hosting rules may place the pinned train elsewhere. Any host other than the
				// coupling host fails the recoupling, with both trains left secured.
				HeldTrain moved = HeldTrains.Pin(handOff.MovedTrain, handOff.CouplingHost, DrivingOperatorIds(-1));
				if (moved == null || moved.HostId != handOff.CouplingHost)
				{
					this.FailRecouple(r.Serial, ConsistName(handOff.MovedTrain) + " could not be brought into client " + handOff.CouplingHost.ToString(CultureInfo.InvariantCulture) + "'s game to be coupled (" + (moved == null ? "it is not a kept train" : "the hosting rules gave it to client " + moved.HostId.ToString(CultureInfo.InvariantCulture) + ": that game cannot load it or is not in the world") + "). Both trains stand secured.");
					return;
				}
				this.AnnounceHeldTrain(moved);
				detail = ConsistName(handOff.MovedTrain) + " is moved from client " + (movedFrom?.HostId ?? -1).ToString(CultureInfo.InvariantCulture) + " to client " + moved.HostId.ToString(CultureInfo.InvariantCulture) + ", standing secured";
			}
			RecoupleData nowHosted;
			lock (recoupleGate)
			{
				// The coupling host is given for both trains, since after the hand-off one game
				// hosts them both.
				nowHosted = Recouples.Rehost(r.Serial, handOff.CouplingHost, handOff.CouplingHost);
			}
			LogCritical($"[Recouple] #{r.Serial} HAND-OFF at the safety stop: client {handOff.CouplingHost}'s game couples {ConsistName(r.RequesterId)} and {ConsistName(r.TargetId)} -- " + detail + "; " + ConsistName(handOff.Survivor) + " keeps its id, " + ConsistName(handOff.Absorbed) + " is to be taken in. One host for each train at every moment, as the roster has it.");
			// The second announcement is made only when Rehost took the change.
			if (nowHosted != null)
			{
				this.AnnounceRecouples();
			}
		}

		/// <summary>Opens both trains' meeting valves in the recoupling's name once the trains stand in contact.</summary>
		private void OpenMeetingValves(RecoupleData r, long now)
		{
			// This is the name the valve changes are made under, for example "a dispatcher
			// (recoupling #12)" when nobody is recorded as authorizing.
			string by = (string.IsNullOrEmpty(r.AuthorizedBy) ? "a dispatcher" : r.AuthorizedBy) + " (recoupling #" + r.Serial.ToString(CultureInfo.InvariantCulture) + ")";
			List<string> opened = new List<string>();
			// The requester's measured end is handled first, then the target's.
			foreach (KeyValuePair<int, ConsistEnd> pair in new[] { new KeyValuePair<int, ConsistEnd>(r.RequesterId, r.Measurements.RequesterEnd), new KeyValuePair<int, ConsistEnd>(r.TargetId, r.Measurements.TargetEnd) })
			{
				EndValveData valve = ConsistControls.Get(pair.Key)?.Valve(pair.Value);
				// Valves already open are skipped, so the list records only valves opened on this
				// call.
				if (valve?.Effective == EndValveState.Open)
				{
					continue;
				}
				bool changed;
				string refusal = ConsistControls.SetValve(pair.Key, pair.Value, true, by, now, out changed);
				// The first refusal fails the recoupling and stops the loop. A valve opened
				// earlier in the loop stays open, and the controls are announced so clients see
				// it.
				if (refusal != null)
				{
					LogCritical($"[Recouple] #{r.Serial}: the {ConsistControlRules.ValveName(pair.Value).ToLowerInvariant()} of {ConsistName(pair.Key)} could not be opened: {refusal}");
					this.FailRecouple(r.Serial, "The " + ConsistControlRules.ValveName(pair.Value).ToLowerInvariant() + " of " + PlainName(pair.Key) + " cannot be opened by the AI: " + refusal + " Stopped and secured in contact, not coupled.");
					this.AnnounceConsistControls();
					return;
				}
				opened.Add("the " + ConsistControlRules.ValveName(pair.Value).ToLowerInvariant() + " of " + ConsistName(pair.Key));
			}
			// A NaN contact speed is logged as "?".
			Program.Logger.Info($"[Recouple] #{r.Serial} CONTACT at {RecoupleRules.Metres(r.Measurements.ContactGapMetres)}, " + (double.IsNaN(r.Measurements.ContactSpeedKph) ? "?" : r.Measurements.ContactSpeedKph.ToString("0.0", CultureInfo.InvariantCulture)) + " km/h: " + (opened.Count == 0 ? "both meeting valves stood open" : "opened " + String.Join(" and ", opened)) + " for Connect.");
			this.AnnounceConsistControls();
		}

		/// <summary>Admits a coupling of two held trains a client's game reported, if that game hosts both and a recoupling names them.</summary>
		private void HostedCoupled(Connection from, ConsistChangeData change, long nowMs)
		{
			int clientId = from.Data.ClientData.ID;
			int trainId = change.TrainId;
			int otherId = change.OtherId;
			HeldTrain heldSurvivor = HeldTrains.Get(trainId);
			HeldTrain heldAbsorbed = HeldTrains.Get(otherId);
			RecoupleData recouple = change.RecoupleSerial > 0 ? Recouples.Get(change.RecoupleSerial) : null;
			change.UserName = heldSurvivor?.DisplayName ?? string.Empty;
			change.UnixMs = nowMs;
			// The checks run in order: survivor held, survivor hosted by the reporter, absorbed
			// train held, absorbed train hosted by the reporter, and a recoupling whose requester
			// is the survivor and whose target is the absorbed train. The first failure supplies
			// the text, and an empty string means the coupling is accepted.
			change.Refusal = heldSurvivor == null ? "Train " + trainId.ToString(CultureInfo.InvariantCulture) + " is not one the session holds; the coupling is not taken."
				: heldSurvivor.HostId != clientId ? ConsistName(trainId) + " is hosted by client " + heldSurvivor.HostId.ToString(CultureInfo.InvariantCulture) + ", not by the game that reported the coupling; it is not taken."
				: heldAbsorbed == null ? "Train " + otherId.ToString(CultureInfo.InvariantCulture) + " is not one the session holds; nothing was disposed of."
				: heldAbsorbed.HostId != clientId ? ConsistName(otherId) + " is hosted by client " + heldAbsorbed.HostId.ToString(CultureInfo.InvariantCulture) + ", not by the game that coupled it; it stays where it is."
				: recouple == null || recouple.RequesterId != trainId || recouple.TargetId != otherId ? "No recoupling names these two trains; only a recoupling's coupling of a hosted train is taken."
				: string.Empty;
			string where = (change.Remaining?.Position ?? double.NaN).ToString("0.0", CultureInfo.InvariantCulture) + " m";
			// A refusal goes back to the sender and the dispatchers. The survivor's position is
			// still recorded and relayed when its own host sent the change, and any named
			// recoupling is failed.
			if (change.Refusal.Length > 0)
			{
				LogCritical($"[Consist] hosted coupling {change.Sequence} of {ConsistName(trainId)} from client {clientId} at {where} refused: {change.Refusal}");
				Packet refused = ConsistChangePacket(change);
				from.SendData(refused);
				this.BroadcastToDispatchers(refused);
				if (heldSurvivor != null && heldSurvivor.HostId == clientId && change.Remaining != null)
				{
					HeldTrains.UpdatePosition(clientId, trainId, change.Remaining);
					this.RelayHostedReport(clientId, heldSurvivor.ClientData, change.Remaining);
				}
				if (recouple != null)
				{
					this.FailRecouple(recouple.Serial, "The coupling was not taken: " + change.Refusal);
				}
				return;
			}
			// Every check has passed by this point, so recouple is known to be present. The
			// authorization is copied from it.
			change.Authorization = UncouplingAuthorization.Authorized;
			change.AuthorizedBy = recouple.AuthorizedBy;
			change.AuthorizedUnixMs = recouple.AuthorizedUnixMs;
			change.AuthorizationReason = "Recoupling #" + recouple.Serial.ToString(CultureInfo.InvariantCulture) + " authorized by " + recouple.AuthorizedBy;
			this.RegisterRecoupled(from, change, heldSurvivor.ClientData, recouple, nowMs);
		}

		/// <summary>Takes in a recoupling's coupling: confirms it to the sender and the dispatchers, relays the surviving train's report, disposes of the absorbed train and moves the recoupling on to Connected.</summary>
		private void RegisterRecoupled(Connection from, ConsistChangeData change, ClientData survivorClient, RecoupleData r, long nowMs)
		{
			int clientId = from.Data.ClientData.ID;
			int trainId = change.TrainId;
			int otherId = change.OtherId;
			string trainName = ConsistName(trainId);
			string otherName = ConsistName(otherId);
			// For a hosted train the server-kept position and motion are updated. A player's
			// report is relayed as a consist report instead.
			if (change.Hosted)
			{
				HeldTrains.UpdatePosition(clientId, trainId, change.Remaining);
				TrainMotion.Note(trainId, change.Remaining.Position, change.Remaining.Speed);
			}
			Packet confirmed = ConsistChangePacket(change);
			from.SendData(confirmed);
			this.BroadcastToDispatchers(confirmed);
			if (change.Hosted)
			{
				this.RelayHostedReport(clientId, survivorClient, change.Remaining);
			}
			else
			{
				RelayConsistReport(from, change.Remaining);
			}
			// Meeting-valve state is read before ConsistControls.Coupled records the coupling.
			bool valvesOpen = MeetingValvesOpen(trainId, change);
			ConsistControls.Coupled(trainId, change.Remaining, otherId, change.Sequence, change.Other, change.OtherAhead);
			// Each brake-pipe separation closed by this coupling is logged as no longer held.
			foreach (BrakePipeSeparationBook.Part part in Separations.Coupled(trainId, otherId))
			{
				Program.Logger.Info($"[Separation] {BrakePipeSeparationBook.Describe(part)}: its brake pipe is closed by recoupling #{r?.Serial}; it is no longer held for it.");
			}
			// The serial is 0 when no recoupling is given; that value appears in the event and
			// disposal texts.
			int serial = r != null ? r.Serial : 0;
			CouplingRegistered(trainId, change, CouplingEventKind.Recouple, "recoupling #" + serial.ToString(CultureInfo.InvariantCulture), valvesOpen, serial, nowMs);
			DisposeHeldTrain(otherId, "coupled to " + PlainName(trainId) + " by recoupling #" + serial.ToString(CultureInfo.InvariantCulture));
			string combined = ConsistCars.Describe(change.Remaining?.CarMap) + " (" + (change.Remaining?.CarMap?.Length ?? 0).ToString(CultureInfo.InvariantCulture) + " cars)";
			string absorbed = ConsistCars.Describe(change.Other?.CarMap) + " (" + (change.Other?.CarMap?.Length ?? 0).ToString(CultureInfo.InvariantCulture) + " cars)";
			LogCritical($"[Consist] COUPLING CONFIRMED: {trainName} coupled {otherName} " + (change.OtherAhead ? "ahead of" : "behind") + $" it in client {clientId}'s game, change {change.Sequence}" + (r != null ? ", recoupling #" + r.Serial.ToString(CultureInfo.InvariantCulture) : string.Empty) + $": now {combined}, on Track {change.Remaining?.FrontRail}; {otherName}, {absorbed}, is part of it and disposed of.");
			this.AnnounceConsistControls();
			// Without a recoupling, the work ends once the coupling is taken.
			if (r == null)
			{
				return;
			}
			RecoupleData connected;
			lock (recoupleGate)
			{
				// MoveTo returns null when the recoupling cannot move to Connected. CombinedCars
				// keeps its earlier value when the change has no car map. The hand-off move record
				// is dropped here.
				connected = Recouples.MoveTo(r.Serial, RecoupleStatus.Connected, "Connected: " + PlainName(trainId) + " is one train of " + (change.Remaining?.CarMap?.Length ?? 0).ToString(CultureInfo.InvariantCulture) + " pieces, " + ConsistCars.Describe(change.Remaining?.CarMap) + "; " + PlainName(otherId) + " is part of it.", nowMs);
				Recouples.Measure(r.Serial, m => m.CombinedCars = change.Remaining?.CarMap?.Length ?? m.CombinedCars);
				recoupleMoves.Remove(r.Serial);
			}
			// The coupling stands even though the recoupling has already ended. A hosted train is
			// held where it stands; a player's train is left with the player.
			if (connected == null)
			{
				string heldWhere = change.Hosted ? HoldWhereItStands(trainId, change.Remaining, r.AuthorizedBy, "Recoupling #" + r.Serial.ToString(CultureInfo.InvariantCulture) + " coupled after it ended: held") : null;
				LogCritical($"[Recouple] #{r.Serial}: the coupling arrived after the recoupling ended ({RecoupleRules.StatusText(Recouples.Get(r.Serial)?.Status ?? default(RecoupleStatus))}); " + "it is taken as it is" + (change.Hosted ? ", the train held where it stands" + (heldWhere != null ? " (" + heldWhere + ")" : string.Empty) : ", the player's train") + ".");
				return;
			}
			// The signal bypass is restored and the ends are marked connected before the log entry
			// and the announcement.
			RestoreRecoupleBypass(connected, nowMs, "the trains are coupled");
			RecoupleEndsConnected(connected);
			LogCritical($"[Recouple] #{r.Serial} CONNECTED at {Clock(nowMs)}: {connected.Detail} Contact at {RecoupleRules.Metres(connected.Measurements.ContactGapMetres)}, " + connected.Measurements.ContactSpeedKph.ToString("0.0", CultureInfo.InvariantCulture) + $" km/h, after {connected.Attempts} creep(s); brake validation next.");
			this.AnnounceRecouples();
		}

		/// <summary>Admits a coupling an uncoupled player train's own game reported done, over a recoupling that named that train. The train's movement, its disposal and the receiving end's are the same as for a hosted train's; what differs is who holds the train now: the player, not the server, behind it.</summary>
		private bool PlayerRecoupled(Connection from, ConsistChangeData change, long nowMs)
		{
			// Anything other than a Coupled change carrying a recoupling serial returns false,
			// untouched. A true result means the change was dealt with here, whether refused or
			// taken.
			if (change.RecoupleSerial <= 0 || change.Kind != ConsistChangeKind.Coupled)
			{
				return false;
			}
			int clientId = from.Data.ClientData.ID;
			RecoupleData recouple = Recouples.Get(change.RecoupleSerial);
			HeldTrain surviving = HeldTrains.Get(change.OtherId);
			// In the player's game, the player's client id must be the recoupling's target, and
			// the change's other train must be the requester, held and hosted by that same game.
			// RegisterRecoupled then disposes of that held requester, and the player's train
			// carries on.
			string refusal = recouple == null || recouple.TargetId != clientId || recouple.RequesterId != change.OtherId ? "No recoupling names the player's train and that train."
				: surviving == null ? "Train " + change.OtherId.ToString(CultureInfo.InvariantCulture) + " is not one the session holds."
				: surviving.HostId != clientId ? ConsistName(change.OtherId) + " is hosted by client " + surviving.HostId.ToString(CultureInfo.InvariantCulture) + ", not by the player's game."
				: null;
			if (refusal != null)
			{
				change.Refusal = refusal;
				LogCritical($"[Consist] the player's recoupling coupling {change.Sequence} from client {clientId} refused: {refusal}");
				Packet refused = ConsistChangePacket(change);
				from.SendData(refused);
				BroadcastToDispatchers(refused);
				RelayConsistReport(from, change.Remaining);
				if (recouple != null)
				{
					FailRecouple(recouple.Serial, "The coupling was not taken: " + refusal);
				}
				return true;
			}
			change.Authorization = UncouplingAuthorization.Authorized;
			change.AuthorizedBy = recouple.AuthorizedBy;
			change.AuthorizedUnixMs = recouple.AuthorizedUnixMs;
			change.AuthorizationReason = "Recoupling #" + recouple.Serial.ToString(CultureInfo.InvariantCulture) + " authorized by " + recouple.AuthorizedBy;
			// The player's own client data stands in the survivor's place for the relay.
			this.RegisterRecoupled(from, change, from.Data.ClientData, recouple, nowMs);
			return true;
		}

		/// <summary>Puts a validated recoupling's post-coupling control on and marks it Completed; a player's train goes back to its player.</summary>
		private void ApplyRecoupleControl(RecoupleData r, long now)
		{
			string control;
			RecoupleData done;
			// For a player target no control is put on; the text only records the hand-back and
			// the combined piece count.
			if (r.TargetKind == RecoupleTargetKind.Player)
			{
				control = PlainName(r.TargetId) + " is the player's again, " + (r.Measurements?.CombinedCars ?? 0).ToString(CultureInfo.InvariantCulture) + " pieces, with full controls in their own game; the AI has nothing left to drive";
			}
			else
			{
				// When RecoupleControlOn reports a failure, the recoupling is failed before it can
				// reach Completed.
				string failure = RecoupleControlOn(r, out control);
				if (failure != null)
				{
					FailRecouple(r.Serial, "The post-coupling control could not be put on: " + failure);
					return;
				}
			}
			lock (recoupleGate)
			{
				done = Recouples.MoveTo(r.Serial, RecoupleStatus.Completed, "Completed: " + control + ".", now);
			}
			// When MoveTo declines, nothing is logged, ended or announced.
			if (done == null)
			{
				return;
			}
			LogCritical($"[Recouple] #{done.Serial} COMPLETED at {Clock(now)}: {RecoupleRules.Describe(done, ConsistName(done.RequesterId), ConsistName(done.TargetId))}. " + "FINAL MOVEMENT AUTHORITY: " + control + ". Brake validation: " + BrakeWords(done) + "; tug test: " + TugWords(done) + ".");
			// EndedRecouple runs before the announcement, so clients see the ended state.
			this.EndedRecouple(done, now);
			this.AnnounceRecouples();
		}
	}
}
