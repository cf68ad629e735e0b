using System;
using System.Collections.Generic;
using System.Globalization;

namespace Multiplayer.Data
{
	/// <summary>The facts the rules read.</summary>
	public sealed class AutoReclaimFacts
	{
		public TrainData At;
		public AiOrdersData Orders;
		public int StationIndex = -1;
		public bool CrossoverHeld;
		public bool AtWorkZone;
		public bool PlayerConnected;
		public bool PlayerInGame;
		public ICollection<int> ViaRails;
	}

	/// <summary>What one test of the rules found, and what is missing while the
	/// rest wait.</summary>
	public sealed class AutoReclaimReading
	{
		public AutoReclaimConditions Met;
		public string Block;
		public string Restriction;
		public bool Passed;

		public bool AllMet
		{
			get { return Met == AutoReclaimConditions.All; }
		}
	}

	/// <summary>A queued automatic reclaim: its states, conditions and wording.</summary>
	public static class AutoReclaim
	{
		/// <summary>The ten seconds the player is notified for before the transfer.</summary>
		public const long NotifyMs = 10 * 1000;

		/// <summary>How close, in metres, the front must be to the reclaim place.</summary>
		public const double AtLocationWithin = 12;

		/// <summary>How close the front must be to where the train is held for a station.</summary>
		public const double AtStationWithin = 20;

		/// <summary>How far past its stand position a train may have run before the queue
	/// counts it as passed.</summary>
		public const double PassedBeyond = 30;

		/// <summary>The speed below which the train counts as stopped.</summary>
		public const double StandingBelow = 0.1;

		public const string RestoredMessage = "Control has been restored to you.";

		/// <summary>The name a queued reclaim's force control is given by.</summary>
		public const string ForceControlName = "Automatic Player Reclaim";

		/// <summary>True when <paramref name="state"/> is one the sequence passes through.</summary>
		public static bool IsActive(AutoReclaimState state)
		{
			return state == AutoReclaimState.Pending
				|| state == AutoReclaimState.AwaitingDispatcher
				|| state == AutoReclaimState.Notifying
				|| state == AutoReclaimState.Transferring;
		}

		/// <summary>True when <paramref name="orders"/> carries a queued reclaim.</summary>
		public static bool IsActive(AiOrdersData orders)
		{
			return orders != null && IsActive(orders.AutoReclaim);
		}

		/// <summary>True when the train is standing, or waiting, for its reclaim.</summary>
		public static bool Stands(AiOrdersData orders)
		{
			return orders != null
				&& (orders.AutoReclaim == AutoReclaimState.Pending
					|| orders.AutoReclaim == AutoReclaimState.AwaitingDispatcher
					|| orders.AutoReclaim == AutoReclaimState.Notifying);
		}

		/// <summary>The corridor position the rules measure the train against: the
	/// recorded place itself, or for a signal 15 m short of it.</summary>
		public static double StandPosition(AiOrdersData orders)
		{
			if (orders == null || !SpawnRules.IsFinite(orders.AutoReclaimPosition))
			{
				return double.NaN;
			}
			return orders.AutoReclaimLocation == AutoReclaimLocation.Signal
				? orders.AutoReclaimPosition - 15
				: orders.AutoReclaimPosition;
		}

		/// <summary>Where, in the words a player is shown, using the recorded label when
	/// one is set.</summary>
		public static string LocationWords(AiOrdersData orders)
		{
			if (orders == null)
			{
				return "at its reclaim location";
			}
			string label = string.IsNullOrWhiteSpace(orders.AutoReclaimLabel) ? null : orders.AutoReclaimLabel.Trim();
			switch (orders.AutoReclaimLocation)
			{
				case AutoReclaimLocation.NextStation:
					return "at " + (label ?? "station " + orders.AutoReclaimStationIndex.ToString(CultureInfo.InvariantCulture));
				case AutoReclaimLocation.Signal:
					return "short of " + (label ?? "the signal") + (SpawnRules.IsFinite(orders.AutoReclaimPosition) ? " at " + AiReclaim.PositionWords(orders.AutoReclaimPosition) : string.Empty);
				case AutoReclaimLocation.Position:
					return "at " + AiReclaim.PositionWords(orders.AutoReclaimPosition) + " on Track 0";
				default:
					return "at its reclaim location";
			}
		}

		/// <summary>The pending message for a queued reclaim.</summary>
		public static string PendingMessage(AiOrdersData orders)
		{
			return "PLAYER RECLAIM PENDING — Awaiting AI arrival at Track 0, position " + AiReclaim.PositionWords(AutoReclaim.StandPosition(orders)) + ". Automatic reclaim will begin once the entire consist has cleared the crossover, is fully on Track 0, and the train is safely secured.";
		}

		/// <summary>The ten-seconds warning the notice to the player says.</summary>
		public static string NoticeMessage(AiOrdersData orders)
		{
			return "Automatic reclaim: control of your train will be restored to you in " + (NotifyMs / 1000).ToString(CultureInfo.InvariantCulture) + " seconds, " + LocationWords(orders) + ".";
		}

		/// <summary>The name the queued reclaim's force control is recorded under.</summary>
		public static string ForceControlBy(AiOrdersData orders)
		{
			return ForceControlName + " (queued by " + (string.IsNullOrEmpty(orders != null ? orders.AutoReclaimBy : null) ? "a dispatcher" : orders.AutoReclaimBy) + ")";
		}

		/// <summary>True when <paramref name="orders"/> shows a force this queue is
	/// responsible for, rather than one a dispatcher gave by hand.</summary>
		public static bool OwnsForceControl(AiOrdersData orders)
		{
			return orders != null
				&& orders.ForceControl
				&& orders.AutoReclaim == AutoReclaimState.Transferring
				&& (orders.ForceControlBy ?? string.Empty).StartsWith(ForceControlName, StringComparison.Ordinal);
		}

		/// <summary>A queued reclaim's state in words.</summary>
		public static string InWords(AutoReclaimState state)
		{
			switch (state)
			{
				case AutoReclaimState.Pending:
					return "pending";
				case AutoReclaimState.AwaitingDispatcher:
					return "ready, awaiting the dispatcher's transfer";
				case AutoReclaimState.Notifying:
					return "notifying the player";
				case AutoReclaimState.Transferring:
					return "transferring control";
				case AutoReclaimState.Completed:
					return "completed";
				case AutoReclaimState.Cancelled:
					return "cancelled";
				case AutoReclaimState.Failed:
					return "failed";
				default:
					return "none";
			}
		}

		/// <summary>The conditions held: their numbers, and underscores for the ones missing.</summary>
		public static string MetInWords(AutoReclaimConditions met)
		{
			List<string> marks = new List<string>();
			for (int i = 0; i < Conditions.Count; i++)
			{
				marks.Add((met & Conditions[i].Key) != 0 ? (i + 1).ToString(CultureInfo.InvariantCulture) : "_");
			}
			return string.Join(" ", marks);
		}

		/// <summary>The first restriction currently in force, in words, or null for none.
	/// <paramref name="transferring"/> is true during the transfer: the emergency
	/// brake and force control then do not count.</summary>
		public static string Restriction(AutoReclaimFacts facts, bool transferring)
		{
			AiOrdersData orders = facts != null ? facts.Orders : null;
			TrainData at = facts != null ? facts.At : null;
			if (orders == null)
			{
				return "the train has no orders.";
			}
			if (orders.AlertOpen)
			{
				return "an AI alert is open: " + (string.IsNullOrEmpty(orders.AlertReason) ? "the AI stopped the train in a safe state." : orders.AlertReason);
			}
			if (at != null && at.EmergencyBrake && !transferring)
			{
				return "the emergency brake is applied (EMG).";
			}
			if (at != null && at.SeparationHold != SeparationHoldState.None)
			{
				return "a brake pipe separation holds the train.";
			}
			if (at != null && at.SignalViolationStage != SignalViolationStage.None)
			{
				return "the train is held for a signal violation.";
			}
			if (orders.Immobilized)
			{
				return "a dispatcher has immobilized the train.";
			}
			if (!orders.Enabled)
			{
				return "a dispatcher has switched the train's AI off.";
			}
			if (orders.Hold != AiHoldKind.None || orders.Authority == AiAuthority.Hold)
			{
				return "a dispatcher's hold is on the train.";
			}
			if (facts.AtWorkZone || (orders.HasWorkZoneInstruction && orders.WorkZoneInstruction == AiWorkZoneInstruction.Hold))
			{
				return "a work zone holds the train.";
			}
			if (orders.ForceControl && !transferring)
			{
				return "Force Control to Player is on" + (string.IsNullOrEmpty(orders.ForceControlBy) ? "." : ", by " + orders.ForceControlBy + ".");
			}
			if (orders.HasRequest)
			{
				return "the AI is asking the dispatchers for instructions" + (string.IsNullOrEmpty(orders.RequestReason) ? "." : ": " + orders.RequestReason);
			}
			if (orders.JumpPending)
			{
				return "a Jump Station is in hand.";
			}
			if (orders.CompleteRun)
			{
				return "the train is to be disposed of at the end of its run.";
			}
			return null;
		}

		/// <summary>Tests every condition against the facts.</summary>
		public static AutoReclaimReading Read(AutoReclaimFacts facts)
		{
			AutoReclaimReading reading = new AutoReclaimReading();
			AiOrdersData orders = facts != null ? facts.Orders : null;
			TrainData at = facts != null ? facts.At : null;
			List<string> blocks = new List<string>();

			// While transferring, the queue's own force control does not count as a restriction.
			bool transferring = orders != null && orders.AutoReclaim == AutoReclaimState.Transferring;
			double front = at == null ? double.NaN : at.Position + at.FrontOverhang;
			ReclaimTrack track = at == null ? ReclaimTrack.OffTrack0 : AiReclaim.Where(at);

			if (at != null && track == ReclaimTrack.Track0)
			{
				reading.Met |= AutoReclaimConditions.OnTrack0;
			}
			else
			{
				blocks.Add(at == null ? "the server has no position for the train yet." : "the train is " + AiReclaim.InWords(at, facts.ViaRails) + ".");
			}

			bool onTheway = AiPaths.IsRunning(orders);
			if ((reading.Met & AutoReclaimConditions.OnTrack0) != 0 && facts != null && !facts.CrossoverHeld && !onTheway)
			{
				reading.Met |= AutoReclaimConditions.ClearedCrossover;
			}
			else if (facts != null && facts.CrossoverHeld)
			{
				blocks.Add("its rear is not yet clear of the crossover: its crossover protection is in force.");
			}
			else if (onTheway)
			{
				blocks.Add("its track path is still to be made.");
			}
			else if (blocks.Count == 0)
			{
				blocks.Add("the train is not wholly on Track 0.");
			}

			double place = StandPosition(orders);
			bool onTrack0 = (reading.Met & AutoReclaimConditions.OnTrack0) != 0;
			bool atLocation;
			if (orders != null && orders.AutoReclaimLocation == AutoReclaimLocation.NextStation)
			{
				atLocation = onTrack0 && ((facts.StationIndex >= 0 && facts.StationIndex == orders.AutoReclaimStationIndex) || (SpawnRules.IsFinite(place) && Math.Abs(front - place) <= AtStationWithin));
			}
			else
			{
				atLocation = onTrack0 && SpawnRules.IsFinite(place) && SpawnRules.IsFinite(front) && Math.Abs(front - place) <= AtLocationWithin;
			}
			if (atLocation)
			{
				reading.Met |= AutoReclaimConditions.AtLocation;
			}
			else
			{
				blocks.Add("the train is not yet " + LocationWords(orders) + ".");
			}

			// Past the place on Track 0 without having stood there.
			reading.Passed = onTrack0 && !onTheway && !atLocation && SpawnRules.IsFinite(place) && SpawnRules.IsFinite(front)
				&& front > place + PassedBeyond
				&& !(orders.AutoReclaimLocation == AutoReclaimLocation.NextStation && facts.StationIndex == orders.AutoReclaimStationIndex);

			if (at != null && Math.Abs(at.Speed) < StandingBelow)
			{
				reading.Met |= AutoReclaimConditions.Stopped;
			}
			else
			{
				blocks.Add(at == null ? "the train's speed is not known." : "the train is moving.");
			}

			// The brakes count as secured when the emergency brake is applied or a
			// brake notch is set.
			if (at != null && (at.EmergencyBrake || at.BrakeNotch > 0))
			{
				reading.Met |= AutoReclaimConditions.BrakesSecured;
			}
			else
			{
				blocks.Add("its brakes are released.");
			}

			if (facts != null && facts.PlayerConnected && !facts.PlayerInGame)
			{
				reading.Met |= AutoReclaimConditions.PlayerConnected;
			}
			else
			{
				string player = string.IsNullOrEmpty(orders != null ? orders.ReturningPlayerName : null) ? "the assigned player" : orders.ReturningPlayerName;
				blocks.Add(facts != null && facts.PlayerConnected ? player + " is already in the game in another train." : player + " is not connected.");
			}

			reading.Restriction = Restriction(facts, transferring);
			if (reading.Restriction == null)
			{
				reading.Met |= AutoReclaimConditions.NoRestrictions;
			}
			else
			{
				blocks.Add(Capitalised(reading.Restriction));
			}

			reading.Block = blocks.Count == 0 ? null : Capitalised(blocks[0]);
			return reading;
		}

		/// <summary>What to do with a queued reclaim given what the reading says.
		/// Where <paramref name="orders"/> or <paramref name="reading"/> is null the
		/// queue watches.</summary>
		public static AutoReclaimStep Decide(AiOrdersData orders, AutoReclaimReading reading, long nowMs)
		{
			if (orders == null || reading == null)
			{
				return AutoReclaimStep.Watch;
			}

			switch (orders.AutoReclaim)
			{
				case AutoReclaimState.Pending:
					if (reading.Passed)
					{
						return AutoReclaimStep.Fail;
					}
					if (!reading.AllMet)
					{
						return AutoReclaimStep.Watch;
					}
					return orders.AutoReclaimTransfer ? (orders.AutoReclaimNotify ? AutoReclaimStep.Notify : AutoReclaimStep.Transfer) : AutoReclaimStep.AwaitDispatcher;

				case AutoReclaimState.AwaitingDispatcher:
					if (reading.Passed)
					{
						return AutoReclaimStep.Fail;
					}
					return reading.AllMet ? AutoReclaimStep.Watch : AutoReclaimStep.BackToPending;

				case AutoReclaimState.Notifying:
					if (!reading.AllMet)
					{
						return AutoReclaimStep.Fail;
					}
					return (nowMs - orders.AutoReclaimSinceUnixMs >= NotifyMs) ? AutoReclaimStep.Transfer : AutoReclaimStep.Watch;

				case AutoReclaimState.Transferring:
					const AutoReclaimConditions needed = AutoReclaimConditions.OnTrack0
						| AutoReclaimConditions.ClearedCrossover
						| AutoReclaimConditions.AtLocation
						| AutoReclaimConditions.Stopped
						| AutoReclaimConditions.BrakesSecured
						| AutoReclaimConditions.NoRestrictions;
					return (reading.Met & needed) == needed ? AutoReclaimStep.Watch : AutoReclaimStep.Fail;
			}

			return AutoReclaimStep.Watch;
		}

		/// <summary>The words a failed reclaim is reported in.</summary>
		public static string FailureReason(AiOrdersData orders, AutoReclaimReading reading)
		{
			if (reading != null && reading.Passed)
			{
				return "The train ran past its reclaim location, " + LocationWords(orders).TrimStart() + ", without standing there.";
			}

			string by = reading != null ? reading.Block : null;
			if (by == null)
			{
				by = "a condition was no longer met.";
			}

			switch (orders?.AutoReclaim)
			{
				case AutoReclaimState.Notifying:
					return "Interrupted during the " + (NotifyMs / 1000).ToString(CultureInfo.InvariantCulture) + " s notice: " + Lowered(by);

				case AutoReclaimState.Transferring:
					return "Interrupted during the transfer: " + Lowered(by);

				default:
					return by;
			}
		}

		/// <summary>The reason a queue command is refused, or null when it is not.</summary>
		public static string Refusal(AiCommandData command, AiTrainKind kind)
		{
			if (command == null)
			{
				return "No command was given.";
			}
			if (kind != AiTrainKind.KeptTrain)
			{
				return "Automatic reclaim is for a train whose player has left: a connected player's AI is switched off with AI mode.";
			}
			if (!command.Flag)
			{
				return null;
			}
			switch (command.LocationKind)
			{
				case SpawnLocationKind.Station:
					return command.StationIndex < 0 ? "Choose the station the train is to be handed back at." : null;
				case SpawnLocationKind.Signal:
					if (command.SignalSection < 0 || !SpawnRules.IsFinite(command.TrackPosition))
					{
						return "Choose the Track 0 signal the train is to stand short of.";
					}
					return command.TrackPosition < 15 ? "That signal is too near the start of the line to stand short of." : null;
				case SpawnLocationKind.TrackPosition:
					if (!SpawnRules.IsFinite(command.TrackPosition) || command.TrackPosition < 0)
					{
						return "Give the Track 0 position the train's front is to stop at, in metres.";
					}
					return command.RailIndex != 0 ? "A player drives on Track 0 only: the reclaim position is on Track 0." : null;
				default:
					return "That is not a kind of place a train can be handed back at.";
			}
		}

		/// <summary>The reason a queue or cancel command is refused given the train's
		/// current orders, or null when it is not.</summary>
		public static string QueueRefusal(AiOrdersData current, AiCommandData command)
		{
			if (command == null)
			{
				return "No command was given.";
			}

			if (!command.Flag)
			{
				// A cancel needs something queued.
				return IsActive(current) ? null : "The train has no automatic reclaim queued.";
			}

			if (current == null)
			{
				return null;
			}
			if (current.AutoReclaim == AutoReclaimState.Transferring)
			{
				return "Control is being transferred to the player now. Cancel the automatic reclaim first.";
			}
			if (current.ReturnToPlayer)
			{
				return "Return Control to Player is on: the train is handed back at its next station. Turn it off to queue an automatic reclaim at a place you choose.";
			}
			if (current.ForceControl)
			{
				return "Force Control to Player is on: the train is secured and the AI may not move it. Release Force Control first.";
			}
			if (current.CompleteRun)
			{
				return "The train is to be disposed of at the end of its run" + (string.IsNullOrEmpty(current.CompleteRunBy) ? string.Empty : ", as " + current.CompleteRunBy + " asked") + ". Turn that off first.";
			}

			return null;
		}

		/// <summary>The place kind a queued command names.</summary>
		public static AutoReclaimLocation LocationOf(AiCommandData command)
		{
			switch (command?.LocationKind)
			{
				case SpawnLocationKind.Station:
					return AutoReclaimLocation.NextStation;
				case SpawnLocationKind.Signal:
					return AutoReclaimLocation.Signal;
				case SpawnLocationKind.TrackPosition:
					return AutoReclaimLocation.Position;
				default:
					return AutoReclaimLocation.None;
			}
		}

		/// <summary>The one-line version of a queued reclaim.</summary>
		public static string Describe(AiOrdersData orders)
		{
			if (orders == null || orders.AutoReclaim == AutoReclaimState.None)
			{
				return "no automatic reclaim";
			}
			return InWords(orders.AutoReclaim) + " " + LocationWords(orders)
				+ (orders.AutoReclaimTransfer ? string.Empty : ", transferred by a dispatcher")
				+ (orders.AutoReclaimNotify ? ", the player notified first" : string.Empty)
				+ (orders.AutoReclaimCancelOnDisconnect ? ", cancelled if the player disconnects" : ", kept if the player disconnects")
				+ ", queued by " + (string.IsNullOrEmpty(orders.AutoReclaimBy) ? "a dispatcher" : orders.AutoReclaimBy);
		}

		private static string Capitalised(string text)
		{
			return string.IsNullOrEmpty(text) ? text : char.ToUpperInvariant(text[0]) + text.Substring(1);
		}

		private static string Lowered(string text)
		{
			return string.IsNullOrEmpty(text) ? text : char.ToLowerInvariant(text[0]) + text.Substring(1);
		}

		/// <summary>The text for each condition, in bit order.</summary>
		public static readonly IReadOnlyList<KeyValuePair<AutoReclaimConditions, string>> Conditions =
			new KeyValuePair<AutoReclaimConditions, string>[]
			{
				new KeyValuePair<AutoReclaimConditions, string>(AutoReclaimConditions.OnTrack0, "Entire consist on Track 0"),
				new KeyValuePair<AutoReclaimConditions, string>(AutoReclaimConditions.ClearedCrossover, "Cleared crossover"),
				new KeyValuePair<AutoReclaimConditions, string>(AutoReclaimConditions.AtLocation, "At reclaim location"),
				new KeyValuePair<AutoReclaimConditions, string>(AutoReclaimConditions.Stopped, "Train stopped"),
				new KeyValuePair<AutoReclaimConditions, string>(AutoReclaimConditions.BrakesSecured, "Brakes secured"),
				new KeyValuePair<AutoReclaimConditions, string>(AutoReclaimConditions.PlayerConnected, "Player connected"),
				new KeyValuePair<AutoReclaimConditions, string>(AutoReclaimConditions.NoRestrictions, "No active restrictions"),
			};
	}
}
