/*
 * Keeps the AI trains' crossover and custom protection reservations, moves each through its
 * states, and records dispatcher overrides after they end. Reading and changing the list happens
 * under one lock, each real change raises Serial, and callers get the results of Copy rather than
 * the stored entries. Request creates a reservation as Requested, and Decide sets it Granted,
 * Protecting or Waiting. Confirm and Unconfirm toggle Granted and Confirmed, Crossing sets
 * Releasing, and Release, Cancel or DispatcherRelease remove it. Override swaps in a dispatcher's
 * signals and area, CancelOverride puts the train's own back, and ended overrides stay in a pruned
 * list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Multiplayer.Data
{
	/// <summary>
	/// The crossover and custom protection reservations held for AI trains, with the dispatcher
	/// overrides granted on them and a short record of the overrides that have ended.
	/// </summary>
	public sealed class CrossoverReservationBook
	{
		/// <summary>
		/// Source of Unix milliseconds for every timestamp and for pruning; a null clock falls back
		/// to the system UTC time.
		/// </summary>
		private readonly Func<long> clock;
		/// <summary>
		/// Raised on each change that alters the book, so a reader can compare it with an earlier
		/// Serial or Snapshot to see whether anything moved.
		/// </summary>
		private int serial;
		private readonly object gate = new object();
		private readonly List<CrossoverReservationData> reservations = new List<CrossoverReservationData>();
		private readonly List<CrossoverOverrideEndedData> ended = new List<CrossoverOverrideEndedData>();
		/// <summary>
		/// Ids are "x" plus this counter, starting at x1; numbers of removed reservations are not
		/// reused.
		/// </summary>
		private int nextId = 1;

		public CrossoverReservationBook(Func<long> clock)
		{
			this.clock = clock ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
		}

		public int Serial
		{
			get
			{
				lock (this.gate)
				{
					return this.serial;
				}
			}
		}

		/// <summary>
		/// A refused request returns null with the reason set. A repeat for the same train, kind
		/// and connection returns a copy of the existing entry with created false, so Request keeps
		/// one reservation per such triple; only a new entry raises Serial.
		/// </summary>
		public CrossoverReservationData Request(CrossoverReservationRequestData request, string trainName, out string refusal, out bool created)
		{
			created = false;
			refusal = CrossoverProtection.Refusal(request);
			if (refusal != null)
				return null;
			lock (this.gate)
			{
				CrossoverReservationData existing = this.Find(request.TrainId, request.Kind, request.ConnectionId);
				if (existing != null)
					return existing.Copy();
				// The name falls back to the connection id and is cut to 60 characters; a blank
				// train name becomes "Train " plus the id, e.g. "Train 7".
				CrossoverReservationData reservation = new CrossoverReservationData
				{
					Id = "x" + (this.nextId++).ToString(CultureInfo.InvariantCulture),
					Kind = request.Kind,
					TrainId = request.TrainId,
					TrainName = string.IsNullOrWhiteSpace(trainName) ? "Train " + request.TrainId.ToString(CultureInfo.InvariantCulture) : trainName,
					ConnectionId = request.ConnectionId,
					Name = Clip(string.IsNullOrEmpty(request.Name) ? request.ConnectionId : request.Name, 60),
					AreaRear = request.AreaRear,
					AreaFront = request.AreaFront,
					Fouling = request.Fouling,
					ReleasePosition = request.ReleasePosition,
					RunsDown = request.RunsDown,
					State = CrossoverReservationState.Requested,
					Reason = "Being decided.",
					RequestedUnixMs = this.clock()
				};
				// Each signal is stored through its Copy rather than as the request's own object.
				foreach (ProtectionSignalData signal in request.Signals)
					reservation.Signals.Add(signal.Copy());
				this.reservations.Add(reservation);
				this.serial++;
				created = true;
				return reservation.Copy();
			}
		}

		/// <summary>
		/// Unknown ids and reservations whose state already authorises the train return null. Grant
		/// maps to Granted, Protect to Protecting and any other outcome to Waiting.
		/// </summary>
		public CrossoverReservationChange Decide(string id, CrossoverPriorityDecision decision)
		{
			lock (this.gate)
			{
				CrossoverReservationData reservation = this.reservations.Find(x => x.Id == id);
				if (reservation == null)
					return null;
				if (CrossoverProtection.Authorises(reservation.State))
					return null;
				CrossoverReservationState was = reservation.State;
				CrossoverReservationState next;
				switch (decision.Outcome)
				{
					case CrossoverPriorityOutcome.Grant:
						next = CrossoverReservationState.Granted;
						break;
					case CrossoverPriorityOutcome.Protect:
						next = CrossoverReservationState.Protecting;
						break;
					default:
						next = CrossoverReservationState.Waiting;
						break;
				}
				string reason = decision.Reason ?? string.Empty;
				// A decision that matches the current state, basis, other train and reason is
				// dropped with null, so repeated evaluation neither raises Serial nor reports a
				// change.
				if (next == was && reservation.Basis == decision.Basis && reservation.OtherTrainId == decision.OtherTrainId && reservation.Reason == reason)
					return null;
				reservation.State = next;
				reservation.Basis = decision.Basis;
				reservation.OtherTrainId = decision.OtherTrainId;
				reservation.OtherTrainName = decision.OtherTrainName ?? string.Empty;
				reservation.Reason = reason;
				// Granting stamps the time and clears any dispatcher answer given while the
				// reservation waited.
				if (next == CrossoverReservationState.Granted)
				{
					reservation.GrantedUnixMs = this.clock();
					reservation.Answer = CrossoverDispatcherAnswer.None;
				}
				this.serial++;
				// Dispatchers are asked only when the decision wants it and the reservation has
				// just entered Protecting, not on each repeat while it stays there.
				return new CrossoverReservationChange
				{
					Reservation = reservation.Copy(),
					Was = was,
					What = next == CrossoverReservationState.Granted
						? "granted (" + CrossoverProtection.InWords(decision.Basis) + ": " + (decision.Reason ?? string.Empty).TrimEnd('.') + ")"
						: CrossoverProtection.InWords(next) + " (" + CrossoverProtection.InWords(decision.Basis) + ")",
					AskDispatchers = decision.AskDispatchers && next == CrossoverReservationState.Protecting && was != CrossoverReservationState.Protecting
				};
			}
		}

		/// <summary>
		/// Stores the answer on the train's first crossover reservation that does not yet authorise
		/// it; custom reservations are never matched, and null means none qualified.
		/// </summary>
		public CrossoverReservationData Answer(int trainId, CrossoverDispatcherAnswer answer, string by)
		{
			lock (this.gate)
			{
				CrossoverReservationData reservation = this.reservations.Find(x => x.TrainId == trainId && x.Kind == CrossoverReservationKind.Crossover && !CrossoverProtection.Authorises(x.State));
				if (reservation == null)
					return null;
				reservation.Answer = answer;
				reservation.AnswerBy = by ?? string.Empty;
				this.serial++;
				return reservation.Copy();
			}
		}

		/// <summary>
		/// Only a Granted reservation of this train and id moves; anything else returns null
		/// through Move.
		/// </summary>
		public CrossoverReservationChange Confirm(int trainId, string id)
		{
			return this.Move(trainId, id, CrossoverReservationState.Granted, CrossoverReservationState.Confirmed, "confirmed by the game driving it");
		}

		/// <summary>
		/// The reason is trimmed and loses a trailing full stop, e.g. " signal lost. " gives "no
		/// longer confirmed: signal lost".
		/// </summary>
		public CrossoverReservationChange Unconfirm(int trainId, string id, string why)
		{
			return this.Move(trainId, id, CrossoverReservationState.Confirmed, CrossoverReservationState.Granted,
				"no longer confirmed" + (string.IsNullOrWhiteSpace(why) ? string.Empty : ": " + why.Trim().TrimEnd('.')));
		}

		/// <summary>
		/// Any state but Releasing moves to Releasing, so a second call returns null.
		/// </summary>
		public CrossoverReservationChange Crossing(int trainId, string id)
		{
			lock (this.gate)
			{
				CrossoverReservationData reservation = this.reservations.Find(x => x.Id == id && x.TrainId == trainId);
				if (reservation == null || reservation.State == CrossoverReservationState.Releasing)
					return null;
				CrossoverReservationState was = reservation.State;
				reservation.State = CrossoverReservationState.Releasing;
				reservation.Reason = string.Empty;
				// For an override, crossing counts as begun. Each stamp is set only if still zero,
				// and a begun stamp keeps DueAutoCancels from returning it.
				if (reservation.Override)
				{
					long now = this.clock();
					if (reservation.OverrideCrossingUnixMs == 0L)
						reservation.OverrideCrossingUnixMs = now;
					if (reservation.OverrideBegunUnixMs == 0L)
						reservation.OverrideBegunUnixMs = now;
				}
				this.serial++;
				return new CrossoverReservationChange
				{
					Reservation = reservation.Copy(),
					Was = was,
					What = "crossing; held until its rear clears " + TrackConnections.Metres(reservation.ReleasePosition)
				};
			}
		}

		/// <summary>
		/// Removes the reservation whatever its state; an override is recorded as ended with the
		/// Cleared outcome.
		/// </summary>
		public CrossoverReservationChange Release(int trainId, string id)
		{
			return this.Remove(x => x.Id == id && x.TrainId == trainId, "released: the TFO's rear has cleared the release point", CrossoverOverrideOutcome.Cleared, string.Empty);
		}

		/// <summary>
		/// The Releasing check comes first, so the train's game cannot cancel a reservation it is
		/// crossing; that one waits for Release.
		/// </summary>
		public CrossoverReservationChange Cancel(int trainId, string id, string why)
		{
			lock (this.gate)
			{
				CrossoverReservationData reservation = this.reservations.Find(x => x.Id == id && x.TrainId == trainId);
				if (reservation == null || reservation.State == CrossoverReservationState.Releasing)
					return null;
			}
			return this.Remove(x => x.Id == id && x.TrainId == trainId,
				"cancelled by the game driving it" + (string.IsNullOrWhiteSpace(why) ? string.Empty : ": " + why.Trim().TrimEnd('.')),
				CrossoverOverrideOutcome.Withdrawn, string.Empty);
		}

		/// <summary>
		/// Matches by id alone, for any train and any state, Releasing included.
		/// </summary>
		public CrossoverReservationChange DispatcherRelease(string id, string by)
		{
			return this.Remove(x => x.Id == id, "released by " + (string.IsNullOrWhiteSpace(by) ? "a dispatcher" : by.Trim()),
				CrossoverOverrideOutcome.DispatcherReleased, by ?? string.Empty);
		}

		/// <summary>
		/// Refuses with a reason when no signal is named, or no crossover reservation matches (an
		/// empty connection id matches any). It also refuses when the reservation is crossing or
		/// already overridden, or when another holding or requested reservation clashes. Otherwise
		/// the first signal becomes the hold point.
		/// </summary>
		public CrossoverReservationChange Override(OverrideGrant grant, out string refusal)
		{
			refusal = null;
			if (grant == null || grant.Signals == null || grant.Signals.Count == 0 || grant.Signals[0] == null)
			{
				refusal = "The override names no protecting signal.";
				return null;
			}
			ProtectionSignalData holding = grant.Signals[0];
			lock (this.gate)
			{
				CrossoverReservationData reservation = this.reservations.Find(x => x.TrainId == grant.TrainId && x.Kind == CrossoverReservationKind.Crossover
					&& (string.IsNullOrEmpty(grant.ConnectionId) || x.ConnectionId == grant.ConnectionId));
				if (reservation == null)
				{
					refusal = "The AI has no crossover protection reservation for it yet.";
					return null;
				}
				if (reservation.State == CrossoverReservationState.Releasing)
				{
					refusal = "The AI is already crossing.";
					return null;
				}
				if (reservation.Override)
				{
					refusal = "The crossover is already granted by " + (string.IsNullOrEmpty(reservation.OverrideBy) ? "a dispatcher" : reservation.OverrideBy) + ".";
					return null;
				}
				// The area front must lie strictly beyond the new rear; the negated test refuses a
				// NaN rear as well.
				double areaRear = CrossoverOverride.AreaRear(holding.Position);
				if (!(reservation.AreaFront > areaRear))
				{
					refusal = "The protecting signal stands beyond the crossover's area.";
					return null;
				}
				foreach (CrossoverReservationData other in this.reservations)
				{
					if (other.Id == reservation.Id)
						continue;
					if (!CrossoverProtection.HoldsSignals(other.State) && other.State != CrossoverReservationState.Requested)
						continue;
					bool sharesSignal = other.Signals.Exists(s => s != null && grant.Signals.Exists(g => g != null && g.Section == s.Section));
					// A clash is a shared signal section or an overlap of open intervals, so
					// touching ends don't clash: another at 100–200 against a new 200–300 passes,
					// since 200 > 200 is false.
					if (sharesSignal || other.AreaFront > areaRear && other.AreaRear < reservation.AreaFront)
					{
						refusal = (string.IsNullOrWhiteSpace(other.TrainName) ? "Another TFO" : other.TrainName) + " has the crossover or its protecting signal reserved.";
						return null;
					}
				}
				CrossoverReservationState was = reservation.State;
				long now = this.clock();
				// The train's own signals and area rear are saved here so CancelOverride can
				// restore them.
				reservation.OriginalSignals = reservation.Signals.ConvertAll(s => s?.Copy());
				reservation.OriginalAreaRear = reservation.AreaRear;
				reservation.Signals = grant.Signals.ConvertAll(s => s?.Copy());
				reservation.AreaRear = areaRear;
				reservation.State = CrossoverReservationState.Granted;
				reservation.Basis = CrossoverPriorityBasis.Dispatcher;
				reservation.Answer = CrossoverDispatcherAnswer.None;
				reservation.AnswerBy = string.Empty;
				reservation.OtherTrainId = grant.PlayerId;
				reservation.OtherTrainName = grant.PlayerName ?? string.Empty;
				string granter = string.IsNullOrWhiteSpace(grant.By) ? "A dispatcher" : grant.By.Trim();
				string player = string.IsNullOrWhiteSpace(grant.PlayerName) ? "the Track 0 train" : grant.PlayerName;
				reservation.Reason = granter + " granted " + (string.IsNullOrWhiteSpace(reservation.TrainName) ? "the AI" : reservation.TrainName)
					+ " the crossover ahead of " + player + ", held behind the signal at " + TrackConnections.Metres(holding.Position) + " (crossover hold override).";
				reservation.GrantedUnixMs = now;
				reservation.ConfirmedUnixMs = 0L;
				reservation.Override = true;
				reservation.OverrideBy = grant.By ?? string.Empty;
				reservation.OverrideNote = grant.Note ?? string.Empty;
				// Seconds become milliseconds past now, e.g. 90 s from 1,000,000 gives 1,090,000;
				// zero or less means no auto-cancel.
				reservation.OverrideAutoCancelUnixMs = grant.AutoCancelSeconds > 0 ? now + grant.AutoCancelSeconds * 1000L : 0L;
				reservation.OverrideAfterCleared = grant.AfterCleared;
				reservation.OverrideNotify = grant.Notify;
				reservation.OverridePlayerId = grant.PlayerId;
				reservation.OverridePlayerName = grant.PlayerName ?? string.Empty;
				// Both stamps start at zero for this override, so it can still fall due for
				// auto-cancel until it begins or crosses.
				reservation.OverrideBegunUnixMs = 0L;
				reservation.OverrideCrossingUnixMs = 0L;
				this.serial++;
				return new CrossoverReservationChange
				{
					Reservation = reservation.Copy(),
					Was = was,
					What = "granted by a crossover hold override (" + granter + ", ahead of " + player + "); signals "
						+ CrossoverProtection.SignalsInWords(reservation.Signals) + ", Track 0 " + TrackConnections.Metres(reservation.AreaRear)
						+ "–" + TrackConnections.Metres(reservation.AreaFront) + " reserved"
				};
			}
		}

		/// <summary>
		/// Goes ahead only if CrossoverOverride.CancelRefusal allows it at the given AI speed. The
		/// ended record is made from the copy taken before restoring, so it keeps the override's
		/// signals and times.
		/// </summary>
		public CrossoverReservationChange CancelOverride(int trainId, string by, bool automatic, double aiSpeed, out string refusal)
		{
			lock (this.gate)
			{
				CrossoverReservationData reservation = this.reservations.Find(x => x.TrainId == trainId && x.Kind == CrossoverReservationKind.Crossover && x.Override);
				refusal = CrossoverOverride.CancelRefusal(reservation, aiSpeed);
				if (refusal != null)
					return null;
				CrossoverReservationState was = reservation.State;
				string canceller = automatic ? "its Auto-Cancel time" : string.IsNullOrWhiteSpace(by) ? "a dispatcher" : by.Trim();
				CrossoverReservationData before = reservation.Copy();
				if (reservation.OriginalSignals != null && reservation.OriginalSignals.Count > 0)
					reservation.Signals = reservation.OriginalSignals.ConvertAll(s => s?.Copy());
				// Saved values are restored only when present; afterward NaN marks that no rear is
				// saved.
				if (SpawnRules.IsFinite(reservation.OriginalAreaRear))
					reservation.AreaRear = reservation.OriginalAreaRear;
				reservation.OriginalSignals = null;
				reservation.OriginalAreaRear = double.NaN;
				reservation.State = CrossoverReservationState.Waiting;
				reservation.Basis = CrossoverPriorityBasis.Dispatcher;
				// PlayerFirst matches the reason written below: the player's train has priority
				// again.
				reservation.Answer = CrossoverDispatcherAnswer.PlayerFirst;
				reservation.AnswerBy = automatic ? "Auto-Cancel" : by ?? string.Empty;
				reservation.Reason = "The crossover override was cancelled by " + canceller + ": "
					+ (string.IsNullOrWhiteSpace(reservation.OverridePlayerName) ? "the Track 0 train" : reservation.OverridePlayerName) + " has priority again.";
				reservation.GrantedUnixMs = 0L;
				reservation.ConfirmedUnixMs = 0L;
				reservation.Override = false;
				reservation.OverrideAutoCancelUnixMs = 0L;
				this.AddEnded(before, automatic ? CrossoverOverrideOutcome.AutoCancelled : CrossoverOverrideOutcome.Cancelled, automatic ? string.Empty : by ?? string.Empty);
				this.serial++;
				return new CrossoverReservationChange
				{
					Reservation = reservation.Copy(),
					Was = was,
					What = "crossover hold override cancelled by " + canceller + "; back to its own signals (" + CrossoverProtection.SignalsInWords(reservation.Signals) + "), waiting"
				};
			}
		}

		/// <summary>
		/// Stamps the first time an override train begins using its grant; later calls return
		/// false, and the stamp keeps it from auto-cancelling.
		/// </summary>
		public bool NoteOverrideBegun(int trainId)
		{
			lock (this.gate)
			{
				CrossoverReservationData reservation = this.reservations.Find(x => x.TrainId == trainId && x.Override && x.OverrideBegunUnixMs == 0L);
				if (reservation == null)
					return false;
				reservation.OverrideBegunUnixMs = this.clock();
				this.serial++;
				return true;
			}
		}

		public CrossoverReservationData OverrideOf(int trainId)
		{
			lock (this.gate)
			{
				return this.reservations.Find(x => x.TrainId == trainId && x.Override)?.Copy();
			}
		}

		/// <summary>
		/// Returns copies of overrides whose time has been reached and that have neither begun nor
		/// started crossing. E.g. one due at 1,090,000 is returned for any nowMs from 1,090,000 on;
		/// the caller does the cancelling.
		/// </summary>
		public List<CrossoverReservationData> DueAutoCancels(long nowMs)
		{
			lock (this.gate)
			{
				return this.reservations.FindAll(x => x.Override && x.OverrideAutoCancelUnixMs > 0L && nowMs >= x.OverrideAutoCancelUnixMs
					&& x.OverrideBegunUnixMs == 0L && x.State != CrossoverReservationState.Releasing).ConvertAll(x => x.Copy());
			}
		}

		/// <summary>
		/// Prunes first, so expired records are dropped as of the time of reading and not only when
		/// another override ends.
		/// </summary>
		public List<CrossoverOverrideEndedData> Ended()
		{
			lock (this.gate)
			{
				this.PruneEnded(this.clock());
				return this.ended.ConvertAll(e => e.Copy());
			}
		}

		/// <summary>
		/// Runs under the lock held by CancelOverride or Remove.
		/// </summary>
		private void AddEnded(CrossoverReservationData reservation, CrossoverOverrideOutcome outcome, string endedBy)
		{
			long now = this.clock();
			this.ended.Add(new CrossoverOverrideEndedData
			{
				ReservationId = reservation.Id,
				TrainId = reservation.TrainId,
				TrainName = reservation.TrainName ?? string.Empty,
				ConnectionId = reservation.ConnectionId ?? string.Empty,
				Name = reservation.Name ?? string.Empty,
				By = reservation.OverrideBy ?? string.Empty,
				Outcome = outcome,
				EndedBy = endedBy ?? string.Empty,
				GrantedUnixMs = reservation.GrantedUnixMs,
				CrossingUnixMs = reservation.OverrideCrossingUnixMs,
				EndedUnixMs = now,
				Signals = CrossoverProtection.SignalsInWords(reservation.Signals),
				Notify = reservation.OverrideNotify,
				AfterCleared = reservation.OverrideAfterCleared,
				PlayerName = reservation.OverridePlayerName ?? string.Empty
			});
			this.PruneEnded(now);
		}

		/// <summary>Keeps ended overrides for 15 minutes, and no more than 20 of them.</summary>
		private void PruneEnded(long now)
		{
			// The age limit goes first, then the oldest records, at the front, are dropped until
			// the count fits.
			this.ended.RemoveAll(e => now - e.EndedUnixMs > CrossoverOverride.EndedKeptMs);
			while (this.ended.Count > CrossoverOverride.MaximumEnded)
				this.ended.RemoveAt(0);
		}

		/// <summary>
		/// Sets HostLost to the inverse of driven on every reservation of the train; Serial rises
		/// once, and only if some flag flipped.
		/// </summary>
		public bool NoteDriven(int trainId, bool driven)
		{
			lock (this.gate)
			{
				bool changed = false;
				foreach (CrossoverReservationData reservation in this.reservations)
				{
					if (reservation.TrainId == trainId && reservation.HostLost != !driven)
					{
						reservation.HostLost = !driven;
						changed = true;
					}
				}
				if (changed)
					this.serial++;
				return changed;
			}
		}

		/// <summary>
		/// Copies of the reservations whose state does not yet authorise their train.
		/// </summary>
		public List<CrossoverReservationData> Undecided()
		{
			lock (this.gate)
			{
				return this.reservations.FindAll(x => !CrossoverProtection.Authorises(x.State)).ConvertAll(x => x.Copy());
			}
		}

		public List<CrossoverReservationData> All()
		{
			lock (this.gate)
			{
				return this.reservations.ConvertAll(x => x.Copy());
			}
		}

		/// <summary>
		/// Each train id appears once, in the order its first reservation appears.
		/// </summary>
		public List<int> Trains()
		{
			lock (this.gate)
			{
				List<int> trains = new List<int>();
				foreach (CrossoverReservationData reservation in this.reservations)
				{
					if (!trains.Contains(reservation.TrainId))
						trains.Add(reservation.TrainId);
				}
				return trains;
			}
		}

		/// <summary>
		/// Serial, reservations and ended records are read under one lock, so they agree with each
		/// other.
		/// </summary>
		public CrossoverProtectionData Snapshot()
		{
			lock (this.gate)
			{
				this.PruneEnded(this.clock());
				return new CrossoverProtectionData
				{
					Serial = this.serial,
					Reservations = this.reservations.ConvertAll(x => x.Copy()),
					Ended = this.ended.ConvertAll(e => e.Copy())
				};
			}
		}

		/// <summary>
		/// Why the stretch of track between the two positions may not be used, or null when no other
		/// train's reservation covers it.
		/// </summary>
		public string Refusal(double low, double high, int exceptTrainId)
		{
			// A non-finite bound gets null, so such a range is never refused.
			if (!SpawnRules.IsFinite(low) || !SpawnRules.IsFinite(high))
				return null;
			double from = Math.Min(low, high);
			double to = Math.Max(low, high);
			lock (this.gate)
			{
				foreach (CrossoverReservationData reservation in this.reservations)
				{
					if (reservation.TrainId == exceptTrainId)
						continue;
					if (!CrossoverProtection.HoldsSignals(reservation.State) && reservation.State != CrossoverReservationState.Requested)
						continue;
					// The blocked stretch reaches back to the protected-from position when that is
					// finite and lies behind the area rear. E.g. an area of 500–700 protected from
					// 420 blocks 420–700, so a request for 650–900 is refused.
					double protectedFrom = CrossoverProtection.ProtectedFrom(reservation);
					double rear = SpawnRules.IsFinite(protectedFrom) ? Math.Min(protectedFrom, reservation.AreaRear) : reservation.AreaRear;
					if (to > rear && from < reservation.AreaFront)
					{
						return "Track 0 from " + TrackConnections.Metres(rear) + " to " + TrackConnections.Metres(reservation.AreaFront) + " is reserved for "
							+ (string.IsNullOrWhiteSpace(reservation.TrainName) ? "a TFO" : reservation.TrainName) + "'s "
							+ (reservation.Kind == CrossoverReservationKind.Custom ? "custom protection" : "crossover protection") + ".";
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Matches train, kind and connection exactly; a null connection id matches only null.
		/// </summary>
		private CrossoverReservationData Find(int trainId, CrossoverReservationKind kind, string connectionId)
		{
			return this.reservations.Find(x => x.TrainId == trainId && x.Kind == kind && x.ConnectionId == connectionId);
		}

		/// <summary>
		/// Moves only from the stated state; confirming stamps ConfirmedUnixMs, while unconfirming
		/// leaves the old stamp in place.
		/// </summary>
		private CrossoverReservationChange Move(int trainId, string id, CrossoverReservationState from, CrossoverReservationState to, string what)
		{
			lock (this.gate)
			{
				CrossoverReservationData reservation = this.reservations.Find(x => x.Id == id && x.TrainId == trainId);
				if (reservation == null || reservation.State != from)
					return null;
				reservation.State = to;
				if (to == CrossoverReservationState.Confirmed)
					reservation.ConfirmedUnixMs = this.clock();
				this.serial++;
				return new CrossoverReservationChange { Reservation = reservation.Copy(), Was = from, What = what };
			}
		}

		/// <summary>
		/// Removes the first match. Only an override leaves an ended record, and the change is
		/// flagged Released with Was set to the state the reservation had.
		/// </summary>
		private CrossoverReservationChange Remove(Predicate<CrossoverReservationData> match, string what, CrossoverOverrideOutcome outcome, string endedBy)
		{
			lock (this.gate)
			{
				CrossoverReservationData reservation = this.reservations.Find(match);
				if (reservation == null)
					return null;
				this.reservations.Remove(reservation);
				if (reservation.Override)
					this.AddEnded(reservation, outcome, endedBy);
				this.serial++;
				return new CrossoverReservationChange { Reservation = reservation.Copy(), Was = reservation.State, What = what, Released = true };
			}
		}

		/// <summary>
		/// Null becomes empty; longer text keeps its first characters, e.g. 75 characters become
		/// 60.
		/// </summary>
		private static string Clip(string text, int length)
		{
			text = text ?? string.Empty;
			return text.Length > length ? text.Substring(0, length) : text;
		}

		/// <summary>
		/// The dispatcher's choices for Override; the ids default to -1, and Signals[0] is the
		/// holding signal.
		/// </summary>
		public sealed class OverrideGrant
		{
			public int AutoCancelSeconds;
			public CrossoverOverrideAfter AfterCleared;
			public bool Notify;
			public int TrainId = -1;
			public string ConnectionId = string.Empty;
			public List<ProtectionSignalData> Signals = new List<ProtectionSignalData>();
			public string By = string.Empty;
			public string Note = string.Empty;
			public int PlayerId = -1;
			public string PlayerName = string.Empty;
		}
	}
}
