using System;
using System.Collections.Generic;
using System.Globalization;

namespace Multiplayer.Data
{
	/// <summary>A dispatcher's override of an AI train held short of a crossover onto Track 0:
	/// whether it may be offered or granted, and the words for its outcomes.</summary>
	public static class CrossoverOverride
	{
		/// <summary>The slack allowed for car ends, in metres.</summary>
		public const double CarEndsMetres = 5.0;
		/// <summary>How far past the signal the protected area begins, in metres.</summary>
		public const double AreaPastSignal = 0.1;
		/// <summary>The Auto-Cancel time a fresh form defaults to: five minutes.</summary>
		public const int DefaultAutoCancelSeconds = 300;
		/// <summary>The Auto-Cancel choices: Never, or one minute to an hour.</summary>
		public const int MinimumAutoCancelSeconds = 60;
		public const int MaximumAutoCancelSeconds = 3600;
		/// <summary>The note's cap.</summary>
		public const int MaximumNoteLength = 200;
		/// <summary>A few minutes' memory of how a granted override ended.</summary>
		public const long EndedKeptMs = 15 * 60000L;
		public const int MaximumEnded = 20;
		/// <summary>The fixed name of the standing-order hold.</summary>
		public const string StandingOrderBy = "Extended Red (standing order)";

		/// <summary>The index of the signal that protects the position, or -1 when none does.
		/// Signals are in the AI's heading (ascending along the track), and the protecting one is
		/// the last at or behind the position.</summary>
		public static int ProtectingIndex(IList<CrossoverOverrideSignal> signals, double fouling)
		{
			if (signals == null) { return -1; }
			if (!SpawnRules.IsFinite(fouling)) { return -1; }
			var index = -1;
			for (var i = 0; i < signals.Count; i++)
			{
				if (!SpawnRules.IsFinite(signals[i].Position)) { continue; }
				if (signals[i].Position <= fouling) { index = i; }
			}
			return index;
		}

		/// <summary>The rear of the protected area: 0.1 m past the signal the train holds at.</summary>
		public static double AreaRear(double signalPosition)
		{
			return signalPosition + AreaPastSignal;
		}

		/// <summary>Judge the given facts: pure, so the server says Offered only for a clearance the
		/// protection would actually give. The dispatcher is told the first reason that applies.</summary>
		public static CrossoverOverrideVerdict Judge(CrossoverOverrideFacts f)
		{
			if (f == null) { return Deny(CrossoverOverrideOffer.StaleInformation, "Nothing is known about the crossover."); }
			// An override already in force is the granted offer, naming the dispatcher that granted it.
			if (f.OverrideInForce)
			{
				var by = string.IsNullOrEmpty(f.Own?.OverrideBy) ? "a dispatcher" : f.Own.OverrideBy;
				return new CrossoverOverrideVerdict
				{
					Offer = CrossoverOverrideOffer.Granted,
					Reason = "Granted by " + by + ".",
					Signals = f.Own?.Signals == null
						? new List<ProtectionSignalData>()
						: f.Own.Signals.ConvertAll(s => s.Copy()),
					PlayerName = f.Own?.OverridePlayerName,
					PlayerFront = double.NaN
				};
			}

			// The AI must be holding at its signal.
			if (!f.Holding) { return Deny(CrossoverOverrideOffer.NotHolding, "The AI is not standing at its hold point for this crossover."); }
			if (f.SafeState) { return Deny(CrossoverOverrideOffer.AiNotReady, "The AI is stopped in its safe state: acknowledge its alert first."); }
			// An AI running against Track 0's traffic is refused with its reason.
			if (f.RunsDown) { return Deny(CrossoverOverrideOffer.RunsDown, "The AI runs down the line onto Track 0, against its traffic: a dispatcher can only send an AI ahead of a Track 0 train running the same way."); }
			switch (f.Cause)
			{
				// An unconfirmed connection refuses the override with its own reason.
				case CrossoverHoldCause.NotConfirmed:
					return Deny(CrossoverOverrideOffer.NotConfirmed, Sentence(f.CauseReason, "The connection is not confirmed in the route's track layout."));
				// A stale report is its own refusal.
				case CrossoverHoldCause.StaleInformation:
					return Deny(CrossoverOverrideOffer.StaleInformation, Sentence(f.CauseReason, "A train's position is not known fresh enough."));
			}

			// The protection must not have been given elsewhere.
			if (f.Own != null && f.Own.Basis == CrossoverPriorityBasis.AreaReserved &&
				!CrossoverProtection.Authorises(f.Own.State))
			{
				return Deny(CrossoverOverrideOffer.AreaReserved, Sentence(f.Own.Reason, "Another TFO has the crossover."));
			}
			// The junction must be known.
			if (!SpawnRules.IsFinite(f.Fouling) || !SpawnRules.IsFinite(f.AreaFront))
			{
				return Deny(CrossoverOverrideOffer.StaleInformation, "Where the AI fouls Track 0 is not known.");
			}
			var protectingIndex = ProtectingIndex(f.Signals, f.Fouling);
			// No signal stands short of the junction, so there is nothing to hold anyone back.
			if (protectingIndex < 0)
			{
				return Deny(CrossoverOverrideOffer.SignalUnsafe, "No Track 0 signal stands short of the junction to hold a train back.");
			}
			var signal = f.Signals[protectingIndex];
			var signalName = "the signal at " + TrackConnections.Metres(signal.Position);
			var held = SignalsBehind(f.Signals, protectingIndex);
			if (signal.Unsafe != null)
			{
				return Deny(CrossoverOverrideOffer.SignalUnsafe, Capital(signalName) + " protecting the junction is " + signal.Unsafe + ": an OFF or failed signal never holds a train back.", held);
			}
			if (!signal.BlockProtection)
			{
				return Deny(CrossoverOverrideOffer.BlockProtectionOff, "Block protection is off at " + signalName + ": its red would stop nobody. Turn it back on first.", held);
			}

			// The protected section must not be reserved by anyone else.
			var downloaded = new SpawnFootprint(Math.Max(f.AreaFront, AreaRear(signal.Position) + 1.0), AreaRear(signal.Position));
			if (f.Others != null)
			{
				foreach (var other in f.Others)
				{
					if (other == null) { continue; }
					if (f.Own != null && other.Id == f.Own.Id) { continue; }
					if (!CrossoverProtection.HoldsSignals(other.State) && other.State != CrossoverReservationState.Requested) { continue; }
					var covers = other.Signals != null && other.Signals.Exists(s => s != null && s.Section == signal.Section);
					if (!(covers || (other.AreaFront > downloaded.Rear && other.AreaRear < downloaded.Front))) { continue; }
					var attacker = string.IsNullOrWhiteSpace(other.TrainName) ? "Another TFO" : other.TrainName;
					return Deny(CrossoverOverrideOffer.AreaReserved,
						attacker + " has " + (covers ? signalName : "the stretch of Track 0 past it") + " reserved.", held);
				}
			}

			// Every train near the interlocking must have reported recently.
			if (f.Unheard != null && f.Unheard.Count > 0)
			{
				var unheard = f.Unheard[0];
				var name = string.IsNullOrWhiteSpace(unheard.Name) ? "a train" : unheard.Name;
				return Deny(CrossoverOverrideOffer.StaleInformation, Capital(name) + " has not reported where it is recently enough to be sure of it.", held);
			}

			SpawnOccupant? player = null;
			if (f.Occupants != null)
			{
				foreach (var occupant in f.Occupants)
				{
					if (!occupant.IsOn(0)) { continue; }
					var name = string.IsNullOrWhiteSpace(occupant.Name) ? "a train" : occupant.Name;
					if (!occupant.Footprint.IsMeasured || !SpawnRules.IsFinite(occupant.Speed) || !SpawnRules.IsFinite(occupant.SilentSeconds))
					{
						return Deny(CrossoverOverrideOffer.StaleInformation, "There is no telling where " + name + " is.", held);
					}
					var occ = occupant.Footprint;
					if (occ.Front > f.Fouling && occ.Rear < downloaded.Front)
					{
						return Deny(CrossoverOverrideOffer.JunctionCrossed, Capital(name) + " is on or past the junction: nobody may have crossed it for the AI to be sent ahead.", held);
					}
					// Only a train short of the junction can be waiting behind the signal.
					if (occ.Front > f.Fouling) { continue; }
					if (player == null || occ.Front > player.Value.Footprint.Front) { player = occupant; }
				}
			}
			// The waiting train must stand behind the protecting signal.
			if (player.HasValue && player.Value.Footprint.Front > signal.Position)
			{
				var leaver = string.IsNullOrWhiteSpace(player.Value.Name) ? "The Track 0 train" : player.Value.Name;
				return Deny(CrossoverOverrideOffer.PlayerPastSignal, Capital(leaver) + " is past " + signalName + ": it must stand behind the last protecting signal.", held, player.Value);
			}

			var refusal = SpawnRules.SectionRefusal(downloaded, f.Sections);
			if (refusal != null)
			{
				return Deny(CrossoverOverrideOffer.SectionOccupied, refusal.Replace("which this train would lie in", "between " + signalName + " and the far side of the junction"), held, player);
			}

			if (player == null)
			{
				return Deny(CrossoverOverrideOffer.NoTrack0Train, "No Track 0 train is waiting behind " + signalName + ": the interlock lets the AI cross by itself once the conflict area is clear.", held);
			}
			var train = player.Value;
			var trainName = string.IsNullOrWhiteSpace(train.Name) ? "The Track 0 train" : train.Name;
			if (Math.Abs(train.Speed) >= AreaPastSignal)
			{
				return Deny(CrossoverOverrideOffer.PlayerMoving, Capital(trainName) + " is moving: it must be fully stopped behind " + signalName + ".", held, train);
			}
			if (train.SilentSeconds > 5.0)
			{
				return Deny(CrossoverOverrideOffer.StaleInformation, Capital(trainName) + " has not reported where it is for " + train.SilentSeconds.ToString("0", CultureInfo.InvariantCulture) + " s.", held, train);
			}

			var distance = Math.Max(0.0, signal.Position - train.Footprint.Front);
			return new CrossoverOverrideVerdict
			{
				Offer = CrossoverOverrideOffer.Offered,
				Reason = Capital(trainName) + " is stopped " + Math.Round(distance).ToString("0", CultureInfo.InvariantCulture) +
					" m behind " + signalName + ", the last signal protecting the junction, and nobody has crossed it.",
				Signals = held,
				PlayerName = train.Name,
				PlayerFront = train.Footprint.Front
			};
		}

		/// <summary>What must still be true for a grant to proceed: the AI holding and offering the
		/// override, the protecting signal unchanged, nothing else reserved there, and a Track 0
		/// train stopped behind the signal. Returns null when the grant may proceed.</summary>
		public static string GrantRefusal(CrossoverOverrideGrantFacts f)
		{
			var status = f == null ? null : f.Status;
			if (status == null)
			{
				return "The AI's game has not said where the train is with a crossover yet.";
			}
			if (!AiCrossoverHoldWatch.IsHolding(status) ||
				(!string.IsNullOrEmpty(f.ConnectionId) && f.ConnectionId != status.CrossoverConnectionId))
			{
				return "The AI is not holding short of that crossover now.";
			}
			var reservation = f.Reservation;
			if (status.OverrideOffer == CrossoverOverrideOffer.Granted ||
				(reservation != null && reservation.Override))
			{
				return "The crossover is already granted" + (string.IsNullOrEmpty(reservation?.OverrideBy) ? "." : " by " + reservation.OverrideBy + ".");
			}
			if (status.OverrideOffer != CrossoverOverrideOffer.Offered)
			{
				return "Denied: " + (string.IsNullOrEmpty(status.OverrideReason) ? "the AI's game does not offer the override now." : status.OverrideReason);
			}
			var signals = status.OverrideSignals;
			if (signals == null || signals.Count == 0 || signals[0] == null || signals[0].Section < 0 || !SpawnRules.IsFinite(signals[0].Position))
			{
				return "The AI's game named no protecting signal.";
			}
			var protecting = signals[0];
			if (f.SignalSection >= 0 && f.SignalSection != protecting.Section)
			{
				return "The protecting signal has changed since the dialog was shown: look at it again before granting.";
			}
			if (reservation == null)
			{
				return "The AI has no crossover protection reservation for it yet: it asks for one at its approach trigger.";
			}
			if (reservation.State == CrossoverReservationState.Releasing)
			{
				return "The AI is already crossing.";
			}
			if (!SpawnRules.IsFinite(f.AiSpeed) || Math.Abs(f.AiSpeed) >= AreaPastSignal) { return "The AI is moving: it must stand at its hold point."; }
			if (!(f.AiSilentSeconds <= 5.0)) { return "The AI has not reported where it is recently enough to be sure of it."; }
			var fouling = SpawnRules.IsFinite(reservation.Fouling) ? reservation.Fouling : status.CrossoverFoulingPosition;
			var areaRear = AreaRear(protecting.Position);
			var areaFront = Math.Max(reservation.AreaFront, areaRear + 1.0);
			foreach (var other in f.All ?? new List<CrossoverReservationData>())
			{
				if (other == null || other.Id == reservation.Id) { continue; }
				if (!CrossoverProtection.HoldsSignals(other.State) && other.State != CrossoverReservationState.Requested) { continue; }
				var covers = other.Signals != null && other.Signals.Exists(s => s != null && s.Section == protecting.Section);
				if (!(covers || (other.AreaFront > areaRear && other.AreaRear < areaFront))) { continue; }
				return (string.IsNullOrWhiteSpace(other.TrainName) ? "Another TFO" : other.TrainName) + " has the crossover or its protecting signal reserved.";
			}
			// The Track 0 train nearest behind the junction, judged with its car ends.
			CrossoverOverrideTrain? waiting = null;
			foreach (var train in f.Trains ?? new List<CrossoverOverrideTrain>())
			{
				var name = string.IsNullOrWhiteSpace(train.Name) ? "A Track 0 train" : train.Name;
				if (!SpawnRules.IsFinite(train.Front) || !SpawnRules.IsFinite(train.Rear) || !SpawnRules.IsFinite(train.Speed))
				{
					return "There is no telling where " + name + " is.";
				}
				var front = train.Front + CarEndsMetres;
				var rear = train.Rear - CarEndsMetres;
				if (front > fouling && rear < areaFront) { return name + " is on or past the junction."; }
				if (front > fouling) { continue; }
				if (waiting == null || front > waiting.Value.Front + CarEndsMetres) { waiting = train; }
			}
			if (waiting == null)
			{
				return "No Track 0 train is waiting behind the signal at " + TrackConnections.Metres(protecting.Position) + ".";
			}
			var player = waiting.Value;
			var playerName = string.IsNullOrWhiteSpace(player.Name) ? "The Track 0 train" : player.Name;
			if (player.Front + CarEndsMetres > protecting.Position)
			{
				return playerName + " is past the signal at " + TrackConnections.Metres(protecting.Position) + ".";
			}
			if (Math.Abs(player.Speed) >= AreaPastSignal)
			{
				return playerName + " is moving: it must be fully stopped behind the signal.";
			}
			if (!(player.SilentSeconds <= 5.0))
			{
				return playerName + " has not reported where it is recently enough to be sure of it.";
			}
			return null;
		}

		/// <summary>The signals a grant holds: the named protecting signal at red, and the next
		/// named one (the one after it when the protection is extended) at caution.</summary>
		public static List<ProtectionSignalData> HeldSignals(IList<ProtectionSignalData> named, bool extended)
		{
			var held = new List<ProtectionSignalData>();
			if (named == null || named.Count == 0 || named[0] == null) { return held; }
			held.Add(new ProtectionSignalData
			{
				Section = named[0].Section,
				Position = named[0].Position,
				Aspect = ProtectionAspect.Red,
				Extended = extended,
				Role = ProtectionRole.Protecting
			});
			var approach = extended ? 2 : 1;
			if (named.Count > approach && named[approach] != null && named[approach].Section >= 0)
			{
				held.Add(new ProtectionSignalData
				{
					Section = named[approach].Section,
					Position = named[approach].Position,
					Aspect = ProtectionAspect.Caution,
					Role = ProtectionRole.Approach
				});
			}
			return held;
		}

		/// <summary>The cancel's refusal, with its reason worded: null while the cancel applies.</summary>
		public static string CancelRefusal(CrossoverReservationData r, double aiSpeed)
		{
			if (r == null || !r.Override) { return "No crossover override is in force for that train."; }
			if (r.State == CrossoverReservationState.Releasing || r.OverrideBegunUnixMs > 0 || !SpawnRules.IsFinite(aiSpeed) || Math.Abs(aiSpeed) >= AreaPastSignal) { return "The AI has begun to cross: the protection stays until its rear clears the crossover."; }
			return null;
		}

		/// <summary>The wording of the offers, shared by the log and the notices.</summary>
		public static string InWords(CrossoverOverrideOffer offer)
		{
			switch (offer)
			{
				case CrossoverOverrideOffer.Offered: return "offered";
				case CrossoverOverrideOffer.Granted: return "granted";
				case CrossoverOverrideOffer.NotHolding: return "not holding";
				case CrossoverOverrideOffer.PlayerMoving: return "player moving";
				case CrossoverOverrideOffer.PlayerPastSignal: return "player past the signal";
				case CrossoverOverrideOffer.SectionOccupied: return "section occupied";
				case CrossoverOverrideOffer.JunctionCrossed: return "junction already crossed";
				case CrossoverOverrideOffer.SignalUnsafe: return "signal OFF or failed";
				case CrossoverOverrideOffer.BlockProtectionOff: return "block protection off";
				case CrossoverOverrideOffer.StaleInformation: return "information not fresh";
				case CrossoverOverrideOffer.AreaReserved: return "area reserved";
				case CrossoverOverrideOffer.NoTrack0Train: return "no Track 0 train";
				case CrossoverOverrideOffer.AiNotReady: return "AI in its safe state";
				case CrossoverOverrideOffer.NotConfirmed: return "connection not confirmed";
				case CrossoverOverrideOffer.RunsDown: return "AI runs down the line";
				default: return "none";
			}
		}

		public static string InWords(CrossoverOverrideOutcome outcome)
		{
			switch (outcome)
			{
				case CrossoverOverrideOutcome.Cleared: return "cleared: the protection released, the signal back to automatic";
				case CrossoverOverrideOutcome.Cancelled: return "cancelled";
				case CrossoverOverrideOutcome.AutoCancelled: return "cancelled automatically: the AI had not begun to cross in time";
				case CrossoverOverrideOutcome.DispatcherReleased: return "released by a dispatcher";
				case CrossoverOverrideOutcome.Withdrawn: return "withdrawn by the game driving the AI";
				default: return "none";
			}
		}

		/// <summary>Whether the standing order may be offered: an ordinary AI hold whose protection
		/// authorises, with an extended red protecting signal, still offered for the same
		/// connection, and not already cancelled or auto-cancelled.</summary>
		public static bool StandingOrder(CrossoverReservationData r, AiStatusData status, System.Collections.Generic.IEnumerable<CrossoverOverrideEndedData> ended)
		{
			if (r == null || status == null || r.Kind != CrossoverReservationKind.Crossover || r.Override) { return false; }
			if (!CrossoverProtection.Authorises(r.State) || r.State == CrossoverReservationState.Releasing) { return false; }
			if (r.Signals == null || !r.Signals.Exists(s => s != null && s.Role == ProtectionRole.Protecting && s.Aspect == ProtectionAspect.Red && s.Extended)) { return false; }
			if (status.OverrideOffer != CrossoverOverrideOffer.Offered || status.CrossoverConnectionId != r.ConnectionId) { return false; }
			if (ended != null)
			{
				foreach (var e in ended)
				{
					if (e == null || e.ReservationId != r.Id) { continue; }
					if (e.Outcome == CrossoverOverrideOutcome.Cancelled || e.Outcome == CrossoverOverrideOutcome.AutoCancelled) { return false; }
				}
			}
			return true;
		}

		/// <summary>The Auto-Cancel choices: zero is Never, and the rest sit between one minute and
		/// an hour. Null when the seconds are allowed.</summary>
		public static string AutoCancelRefusal(double seconds)
		{
			if (seconds == 0) { return null; }
			if (!SpawnRules.IsFinite(seconds) || seconds < CrossoverOverride.MinimumAutoCancelSeconds || seconds > CrossoverOverride.MaximumAutoCancelSeconds)
			{
				return "The Auto-Cancel time must be between " + 1.ToString() + " and " + (MinimumAutoCancelSeconds).ToString() + " minutes.";
			}
			return null;
		}

		private static List<ProtectionSignalData> SignalsBehind(IList<CrossoverOverrideSignal> signals, int index)
		{
			var held = new List<ProtectionSignalData>();
			for (var i = index; i >= 0 && held.Count < 3; i--)
			{
				held.Add(new ProtectionSignalData
				{
					Section = signals[i].Section,
					Position = signals[i].Position,
					Aspect = held.Count == 0 ? ProtectionAspect.Red : ProtectionAspect.Caution,
					Role = held.Count == 0 ? ProtectionRole.Protecting : ProtectionRole.Approach
				});
			}
			return held;
		}

		private static CrossoverOverrideVerdict Deny(CrossoverOverrideOffer offer, string reason, List<ProtectionSignalData> held = null, SpawnOccupant? player = null)
		{
			return new CrossoverOverrideVerdict
			{
				Offer = offer,
				Reason = reason,
				Signals = held ?? new List<ProtectionSignalData>(),
				PlayerName = player == null ? null : player.Value.Name,
				PlayerFront = player == null ? double.NaN : player.Value.Footprint.Front
			};
		}

		private static string Sentence(string text, string fallback)
		{
			if (string.IsNullOrWhiteSpace(text)) { return fallback; }
			var trimmed = Capital(text.Trim());
			return trimmed.EndsWith(".", StringComparison.Ordinal) ? trimmed : trimmed + ".";
		}

		private static string Capital(string text)
		{
			return string.IsNullOrEmpty(text) ? text : char.ToUpperInvariant(text[0]) + text.Substring(1);
		}
	}
}
