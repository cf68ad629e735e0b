/*
 * Keeps each player's section view and the dispatchers' crossover hold overrides in step with the
 * trains the server tracks. StampSection rewrites a player's location report from the section
 * book, the held trains and any recoupling in hand, and SectionsRecoupleEnded resets the section
 * choice once a recoupling aimed at a player is handed over. CrossoverOverrideCommand checks,
 * grants or cancels an override through Reservations and then broadcasts the protection state.
 * TickCrossoverOverrides notes begun crossings, fires due auto-cancels and reissues standing
 * Extended Red orders quietly through that same command. The resetsAwaitingHandover and
 * crossoverStatus maps are each read and written under a lock on the map itself.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Sockets;
using Multiplayer;
using Multiplayer.Data;
using Server.Logging;

namespace Server.Multiplayer
{
	internal partial class Server
	{
		/// <summary>
		/// Resets a player's section choice after a recoupling aimed at that player ends, but only
		/// once and only for the requester recorded as awaiting handover.
		/// </summary>
		private void SectionsRecoupleEnded(RecoupleData recouple, long now)
		{
			// Returns early when the recoupling does not target a player, or when the requester's
			// train is still among the held trains.
			if (recouple == null || recouple.TargetKind != RecoupleTargetKind.Player || HeldTrains.Get(recouple.RequesterId) != null)
			{
				return;
			}

			int playerId = recouple.TargetId;
			// The pending entry is checked and removed inside the same lock, so two calls cannot
			// both consume it. An entry recorded for a different requester is left in place.
			lock (resetsAwaitingHandover)
			{
				int requester;
				if (!resetsAwaitingHandover.TryGetValue(playerId, out requester) || requester != recouple.RequesterId)
				{
					return;
				}
				resetsAwaitingHandover.Remove(playerId);
			}

			// The pending entry is already gone at this point, so a player who has disconnected
			// loses the reset for good.
			if (PlayerConnection(playerId) == null)
			{
				return;
			}

			int? otherSection = Sections.Get(playerId)?.OtherSectionId;
			// The section book is reset only when the player's other section is the requester. Any
			// override that Reset hands back is reported as lapsed in the log line.
			PlayerSectionBook.Override lapsed = otherSection == recouple.RequesterId ? Sections.Reset(playerId) : null;

			string text;
			// A completed recoupling gets the handover wording. Every other status is described
			// through RecoupleRules.StatusText.
			if (recouple.Status == RecoupleStatus.Completed)
			{
				text = string.Format("Recoupling #{0} is handed over: {1} is the combined train; the section choice resets -- the lock is clear, and any valid cab may be chosen.", recouple.Serial, ConsistName(playerId));
			}
			else
			{
				text = string.Format("Recoupling #{0} ended {1} after its coupling: {2} stands secured as one train; no AI/TFO has a section of it, ", recouple.Serial, RecoupleRules.StatusText(recouple.Status), ConsistName(playerId)) + "and the section choice resets.";
			}

			string lapsedText = lapsed != null ? " The Authorize Control Transfer " + lapsed.By + " gave lapsed with it." : string.Empty;
			Program.Logger.Info("[Section] RESET at " + Clock(now) + ": " + text + lapsedText);
			TellSection(SectionEvent.Reset, playerId, recouple.RequesterId, recouple.AuthorizedBy, text, null);
		}

		/// <summary>
		/// Returns true and replaces report.PlayerLocation only when the stamped section fields
		/// differ from those already on the report. It returns false when there is no location or
		/// nothing changed.
		/// </summary>
		public bool StampSection(int playerId, TrainData report)
		{
			PlayerLocationData location = report != null ? report.PlayerLocation : null;
			if (location == null)
			{
				return false;
			}

			long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
			PlayerSectionBook.Entry entry = Sections.Get(playerId);
			// -1 stands for no other section, and no held train is looked up in that case.
			int sectionId = entry?.OtherSectionId ?? -1;
			HeldTrain held = sectionId >= 0 ? HeldTrains.Get(sectionId) : null;
			// A positive serial counts as recoupling only if that recoupling targets this player
			// as a player.
			int recoupleSerial = RecoupleInHandFor(playerId, sectionId);

			bool recoupling = false;
			if (recoupleSerial > 0)
			{
				RecoupleData recouple = Recouples.Get(recoupleSerial);
				recoupling = recouple != null && recouple.TargetId == playerId && recouple.TargetKind == RecoupleTargetKind.Player;
			}
			string recoupleLock = recoupling ? "Recoupling #" + recoupleSerial.ToString(CultureInfo.InvariantCulture) : string.Empty;

			// The copy is the one edited, so the original stays intact for the SameSection
			// comparison below.
			PlayerLocationData stamped = location.Copy();
			// With no held train, or one not detached, every section field is cleared. The lock is
			// set to LockedByAiTfo only while a recoupling is in hand.
			if (held == null || !held.Detached)
			{
				stamped.OtherSectionId = -1;
				stamped.SectionLock = recoupling ? SectionLockState.LockedByAiTfo : SectionLockState.None;
				stamped.SectionLockBy = recoupleLock;
				stamped.SectionLockUnixMs = 0L;
				stamped.SectionLockAssignedBy = string.Empty;
				stamped.OverrideExpiresUnixMs = 0L;

				// If the book records a handover, the previous-section fields describe the train
				// handed to that player instead of being blank.
				bool handed = entry != null && !string.IsNullOrEmpty(entry.HandedTo);
				stamped.PreviousSectionName = handed ? entry.HandedName : string.Empty;
				stamped.PreviousSectionModel = handed ? entry.HandedModel : string.Empty;
				stamped.PreviousSectionCars = handed ? entry.HandedCars : null;
				stamped.PreviousSectionController = handed ? SectionController.Player : SectionController.None;
				stamped.PreviousSectionControllerName = handed ? entry.HandedTo : string.Empty;
				stamped.PreviousSectionLeftByTransfer = handed && entry.LeftByTransfer;
				stamped.PreviousSectionUnixMs = handed ? entry.LeftUnixMs : 0L;
				stamped.SectionSwitching = handed
					? SectionRules.SwitchingText(true, SectionLockState.None, SectionController.Player, recoupling, null)
					: SectionRules.SwitchingText(false, stamped.SectionLock, SectionController.None, recoupling, null);
			}
			else
			{
				SectionController controller = SectionRules.ControllerOf(held.DetachedStatus, held.TakeoverMode);
				// Entry is non-null in this branch, because a held train is only found when
				// sectionId came from the entry. A grant counts only for this section and only
				// while ExpiresUnixMs > now, so with now = 1000 a grant expiring at 1000 is
				// ignored.
				PlayerSectionBook.Override grant = entry.Override != null && entry.Override.SectionId == sectionId && entry.Override.ExpiresUnixMs > now ? entry.Override : null;
				bool locks = SectionRules.Locks(controller);

				stamped.OtherSectionId = sectionId;
				// Recoupling always locks. A locking controller locks unless a live grant exists,
				// and a grant under a non-locking controller leaves the lock at None.
				if (recoupling || (locks && grant == null))
				{
					stamped.SectionLock = SectionLockState.LockedByAiTfo;
				}
				else
				{
					stamped.SectionLock = locks ? SectionLockState.OverrideAuthorized : SectionLockState.None;
				}

				// OverrideAuthorized is set only when locks is true and a grant exists, so grant
				// is non-null whenever overridden is true.
				bool overridden = stamped.SectionLock == SectionLockState.OverrideAuthorized;
				if (overridden)
				{
					stamped.SectionLockBy = grant.By;
				}
				else
				{
					stamped.SectionLockBy = locks ? SectionRules.LockWords(controller, held.TakeoverMode) : recoupleLock;
				}
				// The timestamp comes from the grant when overridden, otherwise from the takeover
				// when the controller locks, and is 0 in all other cases.
				stamped.SectionLockUnixMs = overridden ? grant.UnixMs : locks ? held.TakeoverUnixMs : 0L;
				stamped.SectionLockAssignedBy = locks ? held.TakeoverBy ?? string.Empty : string.Empty;
				stamped.OverrideExpiresUnixMs = grant != null ? grant.ExpiresUnixMs : 0L;

				stamped.PreviousSectionName = held.DisplayName ?? string.Empty;
				stamped.PreviousSectionModel = ModelsOf(held);
				stamped.PreviousSectionCars = held.CarMap;
				stamped.PreviousSectionController = controller;
				// A controller name is shown only for a locking controller or a Requested one.
				stamped.PreviousSectionControllerName = locks || controller == SectionController.Requested ? TakeoverRules.Controller(held.TakeoverMode) : string.Empty;
				stamped.PreviousSectionLeftByTransfer = entry.LeftByTransfer;
				stamped.PreviousSectionUnixMs = entry.LeftUnixMs;
				stamped.SectionSwitching = SectionRules.SwitchingText(true, stamped.SectionLock, controller, recoupling, grant != null ? grant.By : null);
			}

			// Compares the original location with the stamped copy, so a report whose section
			// fields already match is left untouched.
			if (SameSection(location, stamped))
			{
				return false;
			}
			report.PlayerLocation = stamped;
			return true;
		}

		/// <summary>
		/// Compares every field StampSection writes. Car maps go through ConsistCars.Same rather
		/// than plain equality.
		/// </summary>
		private static bool SameSection(PlayerLocationData left, PlayerLocationData right)
		{
			return left.OtherSectionId == right.OtherSectionId
				&& left.SectionLock == right.SectionLock
				&& left.SectionLockBy == right.SectionLockBy
				&& left.SectionLockUnixMs == right.SectionLockUnixMs
				&& left.SectionLockAssignedBy == right.SectionLockAssignedBy
				&& left.OverrideExpiresUnixMs == right.OverrideExpiresUnixMs
				&& left.PreviousSectionName == right.PreviousSectionName
				&& left.PreviousSectionModel == right.PreviousSectionModel
				&& ConsistCars.Same(left.PreviousSectionCars, right.PreviousSectionCars)
				&& left.PreviousSectionController == right.PreviousSectionController
				&& left.PreviousSectionControllerName == right.PreviousSectionControllerName
				&& left.PreviousSectionLeftByTransfer == right.PreviousSectionLeftByTransfer
				&& left.PreviousSectionUnixMs == right.PreviousSectionUnixMs
				&& left.SectionSwitching == right.SectionSwitching;
		}

		/// <summary>
		/// Keeps the latest status per train id, storing what Copy returns. A later status for the
		/// same train replaces the earlier one.
		/// </summary>
		private void NoteCrossoverStatus(AiStatusData status)
		{
			if (status == null)
			{
				return;
			}
			lock (crossoverStatus)
			{
				crossoverStatus[status.TrainId] = status.Copy();
			}
		}

		/// <summary>
		/// Returns the stored instance, or null when no status has been noted for the train.
		/// </summary>
		private AiStatusData CrossoverStatusOf(int trainId)
		{
			lock (crossoverStatus)
			{
				AiStatusData status;
				return crossoverStatus.TryGetValue(trainId, out status) ? status : null;
			}
		}

		/// <summary>
		/// Returns null on success and refusal text otherwise. Flag false cancels the override and
		/// Flag true grants it. With quiet set, denials are returned without being logged.
		/// </summary>
		public string CrossoverOverrideCommand(AiCommandData command, bool quiet = false)
		{
			string dispatcher = string.IsNullOrEmpty(command.DispatcherName) ? "a dispatcher" : command.DispatcherName;
			if (AiTrainKindOf(command.TrainId) == AiTrainKind.None)
			{
				return "That train is not being driven by the AI.";
			}

			// NaN stands for an unknown speed when there is no report yet.
			double speed = LatestReportOf(command.TrainId)?.Speed ?? double.NaN;

			if (!command.Flag)
			{
				string cancelRefusal;
				// False marks this as a dispatcher's cancel, unlike the automatic cancel issued
				// from the tick.
				CrossoverReservationChange cancelled = Reservations.CancelOverride(command.TrainId, dispatcher, false, speed, out cancelRefusal);
				if (cancelled == null)
				{
					Program.Logger.Info(string.Format("[Protection] {0} asked to cancel train ID={1}'s crossover hold override, refused: {2}", dispatcher, command.TrainId, cancelRefusal));
					return cancelRefusal;
				}
				Program.Logger.Info("[Protection] " + dispatcher + " CANCELLED the crossover hold override of " + CrossoverProtection.Describe(cancelled.Reservation) + ": the AI goes on holding, and the signals it held go back to automatic.");
				AfterChange(cancelled);
				BroadcastCrossoverProtection();
				return null;
			}

			// The cheap input checks run before any reservation or census work is done.
			if (!IsDriven(command.TrainId))
			{
				return "No game is driving that train just now.";
			}

			string autoCancelRefusal = CrossoverOverride.AutoCancelRefusal(command.MaxHoldSeconds);
			if (autoCancelRefusal != null)
			{
				return autoCancelRefusal;
			}

			if ((command.CrossoverNote ?? string.Empty).Length > CrossoverOverride.MaximumNoteLength)
			{
				return "The dispatcher note can be at most " + CrossoverOverride.MaximumNoteLength.ToString() + " characters.";
			}

			// Guards against a numeric value that is not a member of CrossoverOverrideAfter.
			if (!Enum.IsDefined(typeof(CrossoverOverrideAfter), command.CrossoverAfterCleared))
			{
				return "That is not something the AI can do once it has cleared.";
			}

			AiStatusData status = CrossoverStatusOf(command.TrainId);
			string connection;
			// The connection comes from the command, else from the last noted status, else it is
			// empty.
			if (!string.IsNullOrEmpty(command.CrossoverConnectionId))
			{
				connection = command.CrossoverConnectionId;
			}
			else
			{
				connection = (status != null ? status.CrossoverConnectionId : null) ?? string.Empty;
			}

			List<CrossoverReservationData> all = Reservations.All();
			// The existing reservation is matched by train, by Crossover kind and by connection.
			CrossoverReservationData reservation = all.FirstOrDefault(x => x.TrainId == command.TrainId && x.Kind == CrossoverReservationKind.Crossover && x.ConnectionId == connection);
			// The census leaves out the overriding train itself.
			List<CrossoverOverrideTrain> trains = OverrideCensus(command.TrainId, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());

			string refusal = CrossoverOverride.GrantRefusal(new CrossoverOverrideGrantFacts
			{
				Status = status,
				ConnectionId = connection,
				SignalSection = command.SignalSection,
				Reservation = reservation,
				All = all,
				AiSpeed = speed,
				AiSilentSeconds = TrainMotion.SecondsSinceReport(command.TrainId),
				Trains = trains
			});
			if (refusal != null)
			{
				if (quiet)
				{
					return refusal;
				}
				string gameSays = string.Empty;
				if (status != null)
				{
					gameSays = " (the game says: " + CrossoverOverride.InWords(status.OverrideOffer) + (string.IsNullOrEmpty(status.OverrideReason) ? ")" : ", " + status.OverrideReason + ")");
				}
				Program.Logger.Info(string.Format("[Protection] {0} asked to grant train ID={1} its crossover '{2}' ahead of Track 0, DENIED: {3}", dispatcher, command.TrainId, connection, refusal) + gameSays);
				return refusal;
			}

			// Reservation and status are dereferenced directly past this point, relying on
			// GrantRefusal having passed them. The fouling point comes from the reservation when
			// finite, otherwise from the status.
			double fouling = SpawnRules.IsFinite(reservation.Fouling) ? reservation.Fouling : status.CrossoverFoulingPosition;
			// Picks the most forward train whose front is at least 5 m short of the fouling point.
			// With fouling 100 and fronts 90, 96 and 120, only 90 qualifies, since 96 + 5 = 101 is
			// past it.
			CrossoverOverrideTrain ahead = trains.Where(t => t.Front + 5d <= fouling).OrderByDescending(t => t.Front).First();

			// The grant names that train as the one the AI goes ahead of, and the hold time is
			// rounded to whole seconds.
			CrossoverReservationChange change = Reservations.Override(new CrossoverReservationBook.OverrideGrant
			{
				TrainId = command.TrainId,
				ConnectionId = connection,
				Signals = CrossoverOverride.HeldSignals(status.OverrideSignals, command.CrossoverExtendedRed),
				By = command.DispatcherName ?? string.Empty,
				Note = command.CrossoverNote ?? string.Empty,
				AutoCancelSeconds = (int)Math.Round(command.MaxHoldSeconds),
				AfterCleared = command.CrossoverAfterCleared,
				Notify = command.CrossoverNotify,
				PlayerId = ahead.Id,
				PlayerName = ahead.Name ?? string.Empty
			}, out refusal);
			// The book can still refuse after the facts check, and refusal then carries its text.
			if (change == null)
			{
				if (quiet)
				{
					return refusal;
				}
				Program.Logger.Info(string.Format("[Protection] {0} asked to grant train ID={1} its crossover '{2}' ahead of Track 0, DENIED: {3}", dispatcher, command.TrainId, connection, refusal));
				return refusal;
			}

			CrossoverReservationData granted = change.Reservation;
			string trainName = string.IsNullOrEmpty(granted.TrainName) ? "train ID=" + granted.TrainId.ToString() : granted.TrainName + " (ID=" + granted.TrainId.ToString() + ")";
			string crossoverName = string.IsNullOrEmpty(granted.Name) ? granted.ConnectionId : granted.Name;
			// Appears only when the grant has an auto-cancel time, shown in minutes. For example,
			// 90 s reads as 1.5 min.
			string autoCancel = granted.OverrideAutoCancelUnixMs > 0L ? string.Format("; cancelled by itself after {0:0.#} min if the AI has not begun to cross", command.MaxHoldSeconds / 60d) : string.Empty;
			string note = string.IsNullOrEmpty(granted.OverrideNote) ? string.Empty : "; note: " + ChatLog.OneLine(granted.OverrideNote);
			// The first held signal's position is logged as the stop point.
			LogCritical("[Protection] " + dispatcher + " GRANTED " + trainName + " "
				+ string.Format("the crossover '{0}' ahead of {1} (ID={2}), stopped behind the signal at ", crossoverName, ahead.Name, ahead.Id)
				+ TrackConnections.Metres(granted.Signals[0].Position)
				+ " (crossover hold override): signals held " + CrossoverProtection.SignalsInWords(granted.Signals)
				+ ", Track 0 " + TrackConnections.Metres(granted.AreaRear) + "–" + TrackConnections.Metres(granted.AreaFront)
				+ " reserved for it, released once its rear is past " + TrackConnections.Metres(granted.ReleasePosition)
				+ autoCancel + note + ".");
			AfterChange(change);
			BroadcastCrossoverProtection();
			return null;
		}

		/// <summary>
		/// Projects the Track 0 trains into override census entries, leaving out one train.
		/// </summary>
		private List<CrossoverOverrideTrain> OverrideCensus(int exceptTrainId, long nowMs)
		{
			return Rail0Trains(nowMs)
				.Where(t => t.Id != exceptTrainId)
				.Select(t => new CrossoverOverrideTrain
				{
					Id = t.Id,
					Name = t.Name,
					Front = t.Front,
					Rear = t.Rear,
					Speed = t.Speed,
					SilentSeconds = t.SilentSeconds
				})
				.ToList();
		}

		/// <summary>
		/// Runs three passes: it marks begun crossings, fires due auto-cancels, then retries
		/// standing Extended Red orders. It broadcasts once at the end if either of the first two
		/// passes changed anything.
		/// </summary>
		private void TickCrossoverOverrides(long nowMs)
		{
			bool changed = false;

			// Only overrides not yet begun are checked. A finite speed of at least 0.1 in either
			// direction marks one begun, if the book accepts the note.
			foreach (CrossoverReservationData reservation in Reservations.All().Where(x => x.Override && x.OverrideBegunUnixMs == 0L))
			{
				TrainData report = LatestReportOf(reservation.TrainId);
				if (report != null && SpawnRules.IsFinite(report.Speed) && Math.Abs(report.Speed) >= 0.1 && Reservations.NoteOverrideBegun(reservation.TrainId))
				{
					changed = true;
					Program.Logger.Info("[Protection] " + CrossoverProtection.Describe(reservation) + ": the AI has begun to cross under its crossover hold override; it can no longer be cancelled, and the signal stays red until its rear clears.");
				}
			}

			// True marks these as automatic cancels, passed with an empty dispatcher name and the
			// latest speed, or NaN.
			foreach (CrossoverReservationData due in Reservations.DueAutoCancels(nowMs))
			{
				TrainData report = LatestReportOf(due.TrainId);
				string refusal;
				CrossoverReservationChange cancelled = Reservations.CancelOverride(due.TrainId, string.Empty, true, report != null ? report.Speed : double.NaN, out refusal);
				if (cancelled != null)
				{
					changed = true;
					Program.Logger.Info("[Protection] The crossover hold override of " + CrossoverProtection.Describe(cancelled.Reservation) + " granted by " + (string.IsNullOrEmpty(due.OverrideBy) ? "a dispatcher" : due.OverrideBy) + " was CANCELLED by its Auto-Cancel time: the AI had not begun to cross. It goes on holding, and the signals it held go back to automatic.");
					AfterChange(cancelled);
				}
			}

			// The ended list is fetched once and shared by every StandingOrder check.
			List<CrossoverOverrideEndedData> ended = Reservations.Ended();
			foreach (CrossoverReservationData reservation in Reservations.All())
			{
				AiStatusData status = CrossoverStatusOf(reservation.TrainId);
				if (!CrossoverOverride.StandingOrder(reservation, status, ended))
				{
					continue;
				}

				// Goes through the full grant path quietly, with Extended Red set. A successful
				// grant broadcasts from inside that call.
				string refusal = CrossoverOverrideCommand(new AiCommandData
				{
					Kind = AiCommandKind.CrossoverOverride,
					TrainId = reservation.TrainId,
					Flag = true,
					CrossoverConnectionId = reservation.ConnectionId,
					CrossoverExtendedRed = true,
					DispatcherName = "Extended Red (standing order)"
				}, true);

				// A refusal is logged only when its text differs from the last one for that
				// reservation. The map is wiped once it holds more than 200 entries.
				if (refusal != null)
				{
					string previous;
					if (!standingOrderWaits.TryGetValue(reservation.Id, out previous) || previous != refusal)
					{
						if (standingOrderWaits.Count > 200)
						{
							standingOrderWaits.Clear();
						}
						standingOrderWaits[reservation.Id] = refusal;
						Program.Logger.Info("[Protection] " + CrossoverProtection.Describe(reservation) + ": the dispatcher's Extended Red for it stands as their order, but it cannot be granted yet: " + refusal + " It is granted the moment it can be.");
					}
				}
				else
				{
					// Forgetting the last refusal means a later refusal for the reservation is
					// logged again.
					standingOrderWaits.Remove(reservation.Id);
					Program.Logger.Info("[Protection] " + CrossoverProtection.Describe(reservation) + ": the dispatcher's Extended Red for it stands as their order -- granted ahead of the Track 0 train held behind the last protecting signal, without asking.");
				}
			}

			if (changed)
			{
				BroadcastCrossoverProtection();
			}
		}

		/// <summary>
		/// Acts only on a change that released a reservation carrying an override.
		/// </summary>
		private void CrossoverOverrideEnded(CrossoverReservationChange change)
		{
			CrossoverReservationData reservation = change != null ? change.Reservation : null;
			if (reservation == null || !change.Released || !reservation.Override)
			{
				return;
			}

			// Takes the last ended record for this reservation, or None when none is found.
			CrossoverOverrideOutcome outcome = Reservations.Ended().LastOrDefault(e => e.ReservationId == reservation.Id)?.Outcome ?? CrossoverOverrideOutcome.None;
			string grantedBy = string.IsNullOrEmpty(reservation.OverrideBy) ? "a dispatcher" : reservation.OverrideBy;
			// The notify remark is added only for a cleared override whose grant asked to be told.
			string notify = outcome == CrossoverOverrideOutcome.Cleared && reservation.OverrideNotify ? " " + reservation.OverrideBy + " asked to be told." : string.Empty;
			Program.Logger.Info("[Protection] The crossover hold override of " + CrossoverProtection.Describe(reservation) + " granted by " + grantedBy + " ended: " + CrossoverOverride.InWords(outcome) + "." + notify);

			// Only a cleared override set to HoldAtNextSignal goes on to order a hold.
			if (outcome != CrossoverOverrideOutcome.Cleared || reservation.OverrideAfterCleared != CrossoverOverrideAfter.HoldAtNextSignal)
			{
				return;
			}

			AiCommandData hold = new AiCommandData
			{
				Kind = AiCommandKind.HoldAtNextSignal,
				TrainId = reservation.TrainId,
				DispatcherName = "Crossover override (" + grantedBy + ")"
			};

			string refusal;
			AiSpeedControlChange speedChange;
			AiHornEventChange hornChange;
			AiDoorChange doorChange;
			AiWorkZoneChange workZoneChange;
			AiRequestChange requestChange;
			AiRecoveryChange recoveryChange;
			AiClaimChange claimChange;
			// Only the orders and refusal results are used here, and the other change outputs are
			// ignored.
			AiOrdersData orders = AiOrders.Apply(hold, AiTrainKindOf(reservation.TrainId), DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), null, SignalViolationStage.None,
				out refusal, out speedChange, out hornChange, out doorChange, out workZoneChange, out requestChange, out recoveryChange, out claimChange);
			if (orders == null)
			{
				Program.Logger.Info(string.Format("[AiOrders] Train ID={0} was to hold at the next signal once clear of its crossover, as its override asked; refused: {1}", reservation.TrainId, refusal));
				return;
			}

			AnnounceAiOrders(orders);
			Program.Logger.Info(string.Format("[AiOrders] Train ID={0} holds at the next signal, as its crossover hold override asked once it cleared.", reservation.TrainId));
		}

		/// <summary>
		/// Starts at DefaultListenPort.
		/// </summary>
		private static int Port = DefaultListenPort;

		/// <summary>
		/// Computed once, when the class is first initialized.
		/// </summary>
		private static readonly long SecuringLimitMs = HeldTrainSecuringLimitMs();

		/// <summary>
		/// Read through SecondsSetting under that key, with 300000 as its fallback.
		/// </summary>
		public static readonly long HandBackWindowMs = SecondsSetting("OBND_MP_HAND_BACK_SECONDS", 300000L);

		/// <summary>
		/// The requested period is passed through RosterCensus.ClampPeriodMs once, at class
		/// initialization.
		/// </summary>
		private static readonly long RosterCensusPeriodMs = RosterCensus.ClampPeriodMs(RosterCensusRequestedMs);

		/// <summary>
		/// The port the server listens on.
		/// </summary>
		public static int ListenPort { get; private set; } = DefaultListenPort;

		/// <summary>
		/// Test switch for recoupling with the first requester on the AI host; off unless the
		/// environment variable is set to 1.
		/// </summary>
		private static readonly bool TestFirstRequesterOnAiHost = Environment.GetEnvironmentVariable("OBND_MP_TEST_RECOUPLE_FIRST_REQUESTER_ON_AI_HOST") == "1";

		/// <summary>
		/// Same test as SectionLocked, with the controller it reports thrown away.
		/// </summary>
		private bool IsSectionLocked(int player, int section)
		{
			SectionController controller;

			return this.SectionLocked(player, section, out controller);
		}

		/// <summary>
		/// Records a player launch: the request id, the place, a front position and the launch
		/// time.
		/// </summary>
		private sealed class PlayerLaunch
		{
			internal int RequestId;
			internal string Place;
			internal double Front;
			internal long LaunchedUnixMs;
		}

		/// <summary>
		/// Tracks one takeover retry by serial, with its due time and the attempts made so far.
		/// </summary>
		private sealed class TakeoverRetry
		{
			internal int Serial;
			internal long DueMs;
			internal int Attempts;
		}

		/// <summary>
		/// Pairs a train id with its report.
		/// </summary>
		private sealed class ReportedTrain
		{
			internal int Id;
			internal TrainData Report;
		}

		/// <summary>
		/// A reported train together with a consist end and a gap.
		/// </summary>
		private sealed class FacingTrain
		{
			internal int Id;
			internal TrainData Report;
			internal ConsistEnd End;
			internal double Gap;
		}
	}
}
