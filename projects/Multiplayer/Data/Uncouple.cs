using System;
using System.Collections.Generic;
using System.Globalization;

namespace Multiplayer.Data
{
	/// <summary>
	/// What an Uncouple Train refuses to do, and what it does to the other commands.
	/// </summary>
	public static class UncoupleRules
	{
		/// <summary>Below this a train is standing: the cut is made where it stands.</summary>
		public const double StandingSpeed = 0.1388888888888889; // 0.5 km/h

		/// <summary>How far short of a signal the cars are cut.</summary>
		public const double SignalSetBack = 15.0;

		/// <summary>Close enough to a point to be there.</summary>
		public const double AtLocationWithin = 10.0;

		/// <summary>How far past the point a train may run before it is past it, for now.</summary>
		public const double OverrunAllowance = 25.0;

		/// <summary>How long the cut waits after a train stops, to let it settle.</summary>
		public const double SecuredSettleSeconds = 2.0;

		/// <summary>How long a train is given to hand over before its instruction is refused.</summary>
		public const double PrepareSeconds = 2.0;

		/// <summary>How stale a client's answer to the hold may be before the request is refused rather than the answer guessed at.</summary>
		public const long TakeUpWithinMs = 30000L;

		/// <summary>How long a train is given to come to a stand before the wait for it ends.</summary>
		public const long SecureWithinMs = 120000L;

		/// <summary>How long a worked cut is given to finish before its instruction is reported lost.</summary>
		public const long CutWithinMs = 60000L;

		/// <summary>How long a player is held at their train for one in hand on it.</summary>
		public const long ControlsWithinMs = 180000L;

		/// <summary>Most finished or lost ones kept around.</summary>
		public const int MaximumFinished = 32;

		/// <summary>Most on the wire and waiting at once.</summary>
		public const int MaximumOnTheWire = 256;

		/// <summary>Most taken at once, for telling one that was handled apart from one being waited for.</summary>
		public const int MaximumHistory = 16;

		public const string NotHeld = "Uncouple Train is for AI, TFO and AI-TFO trains and detached consists: a player's train is uncoupled with Uncouple Consist.";
		public const string NoReport = "Nothing has been heard of where that train stands yet.";
		public const string NoHost = "No game hosts that train now: an Uncouple Train needs the game that has its cars.";
		public const string NowNeedsCurrent = "Executed now, an Uncouple Train is done where the train stands: give the current location, or execute it on arrival.";
		public const string ArrivalNeedsPlace = "Executed on arrival, an Uncouple Train needs a station, a signal or a track position to arrive at.";
		public const string ReserveIsSeparated = "Reserve for Player is for the separated section: the remaining section is AI, TFO, AI-TFO or Hold.";
		public const string PlayerNotConnected = "The player to reserve the separated section for is not connected.";
		public const string NothingInHand = "There is no Uncouple Train in hand for that train.";

		/// <summary>What an Uncouple Train in a status is called, in the journal and in a player's output.</summary>
		public static string StatusText(UncoupleStatus status)
		{
			switch (status)
			{
				case UncoupleStatus.AwaitingAuthorization: return "Awaiting Authorization";
				case UncoupleStatus.Held: return "Traveling to Location";
				case UncoupleStatus.Secured: return "Securing Train";
				case UncoupleStatus.Cutting: return "Preparing Uncoupling";
				case UncoupleStatus.Severing: return "Uncoupling";
				case UncoupleStatus.ValidatingSections: return "Validating Sections";
				case UncoupleStatus.Completed: return "Completed";
				case UncoupleStatus.Failed: return "Failed";
				case UncoupleStatus.Cancelled: return "Cancelled";
				default: return string.Empty;
			}
		}

		/// <summary>An Uncouple Train still being worked on, and so holding its train in its hand.</summary>
		public static bool IsActive(UncoupleStatus status)
		{
			return status >= UncoupleStatus.AwaitingAuthorization
				&& status <= UncoupleStatus.ValidatingSections;
		}

		/// <summary>An Uncouple Train whose cars the game is now uncoupling or has uncoupled.</summary>
		public static bool CutStarted(UncoupleStatus status)
		{
			return status == UncoupleStatus.Cut || status == UncoupleStatus.Severing
				|| status == UncoupleStatus.ValidatingSections;
		}

		/// <summary>An Uncouple Train in which its train still holds where it stands.</summary>
		public static bool HoldsSecured(UncoupleStatus status)
		{
			return (status >= UncoupleStatus.Secured && status <= UncoupleStatus.ValidatingSections)
				|| status == UncoupleStatus.Failed;
		}

		/// <summary>The remaining section takes a control of its own, now the cars are cut.</summary>
		public static bool ReleasesRemaining(UncoupleInstructionData i)
		{
			return i != null
				&& i.Status == UncoupleStatus.ValidatingSections
				&& i.SeparatedId >= 0
				&& i.RemainingControl != UncoupleControl.Hold;
		}

		/// <summary>The forward moves of an Uncouple Train, so the plugin can recognise its own answer.</summary>
		public static bool GameMayMove(UncoupleStatus from, UncoupleStatus to)
		{
			if (!IsActive(from)) return false;
			if (to == UncoupleStatus.Failed) return true;
			return to > from && to >= UncoupleStatus.Held && to <= UncoupleStatus.ValidatingSections;
		}

		/// <summary>What a control is called, in the words a player's output is written in.</summary>
		public static string ControlText(UncoupleControl control)
		{
			switch (control)
			{
				case UncoupleControl.Ai: return "AI";
				case UncoupleControl.Tfo: return "TFO";
				case UncoupleControl.AiTfo: return "AI-TFO";
				case UncoupleControl.Hold: return "Hold";
				case UncoupleControl.ReserveForPlayer: return "Reserve for Player";
				default: return "as it is";
			}
		}

		/// <summary>The AI-side control a train control becomes, or none for <see cref="UncoupleControl.Hold"/>, which is TFO's brake and none of AI's.</summary>
		public static TakeoverMode TakeoverModeFor(UncoupleControl control)
		{
			switch (control)
			{
				case UncoupleControl.Ai:
				case UncoupleControl.ReserveForPlayer:
					return TakeoverMode.Ai;
				case UncoupleControl.Tfo:
					return TakeoverMode.Tfo;
				case UncoupleControl.AiTfo:
					return TakeoverMode.AiTfo;
				default:
					return TakeoverMode.None;
			}
		}

		/// <summary>A control that is followed along a route the train's template chose.</summary>
		public static bool NeedsRoute(UncoupleControl control)
		{
			return control == UncoupleControl.Tfo || control == UncoupleControl.AiTfo;
		}

		/// <summary>The schedule the server's route template made, if the template made one.</summary>
		public static bool HasRoute(AiCommandData route)
		{
			return route?.Journey?.Steps != null && route.Journey.Steps.Count > 0;
		}

		/// <summary>Which section is the one given its own control, and which the one that keeps its control.</summary>
		public static bool SeparatedAhead(UncoupleSide side, int jointIndex, int driverCar)
		{
			if (side == UncoupleSide.Ahead) return true;
			if (side == UncoupleSide.Behind) return false;
			return driverCar > jointIndex;
		}

		/// <summary>Where an instruction would have its cars uncoupled, in a player's output.</summary>
		public static string LocationText(UncoupleInstructionData i)
		{
			if (i == null) return string.Empty;
			switch (i.LocationKind)
			{
				case UncoupleLocationKind.Station:
					return "at " + (string.IsNullOrEmpty(i.StationName)
						? "station " + i.StationIndex.ToString(CultureInfo.InvariantCulture)
						: i.StationName);
				case UncoupleLocationKind.Signal:
					return Metres(SignalSetBack) + " short of the signal (section "
						+ i.SignalSection.ToString(CultureInfo.InvariantCulture) + ")";
				case UncoupleLocationKind.TrackPosition:
					return "at " + Metres(i.TrackPosition)
						+ (i.RailIndex >= 0 ? " on Track " + i.RailIndex.ToString(CultureInfo.InvariantCulture) : string.Empty);
				default:
					return "where it stands";
			}
		}

		/// <summary>What an Uncouple Train does, in a player's words.</summary>
		public static string Describe(UncoupleInstructionData i, string trainName)
		{
			if (i == null) return "no Uncouple Train";
			string cars = string.IsNullOrEmpty(i.Label)
				? "between folder pieces " + (i.FrontCar + 1) + " and " + (i.RearCar + 1)
				: i.Label;
			string side = i.Separate == UncoupleSide.Ahead ? ", the cars ahead separated"
				: i.Separate == UncoupleSide.Behind ? ", the cars behind separated"
				: string.Empty;
			string valves = i.AheadValveOpen || i.BehindValveOpen
				? "; new ends: " + (i.AheadValveOpen ? "ahead open" : "ahead closed") + ", "
					+ (i.BehindValveOpen ? "behind open" : "behind closed")
				: string.Empty;
			return "Uncouple Train #" + i.Serial.ToString(CultureInfo.InvariantCulture) + " for "
				+ (trainName ?? "train ID=" + i.TrainId)
				+ " " + cars + " " + LocationText(i)
				+ (i.Execute == UncoupleExecute.Now ? ", now" : ", on arrival")
				+ side
				+ "; remaining " + ControlText(i.RemainingControl) + RouteWords(i.RemainingRoute)
				+ ", separated " + ControlText(i.SeparatedControl) + RouteWords(i.SeparatedRoute)
				+ (i.SeparatedControl == UncoupleControl.ReserveForPlayer && i.ReservePlayerId >= 0
					? " for " + (string.IsNullOrEmpty(i.ReservePlayerName)
						? "client " + i.ReservePlayerId.ToString(CultureInfo.InvariantCulture)
						: "'" + i.ReservePlayerName + "'") : string.Empty)
				+ valves;
		}

		private static string RouteWords(AiCommandData route)
		{
			if (route?.Journey == null) return string.Empty;
			return " (" + (string.IsNullOrEmpty(route.Label)
				? AiJourneys.Describe(route.Journey)
				: route.Label) + ")";
		}

		/// <summary>Refuses what a location with nothing to it cannot work.</summary>
		public static string LocationRefusal(UncoupleInstructionData i)
		{
			switch (i.LocationKind)
			{
				case UncoupleLocationKind.Current:
					return null;
				case UncoupleLocationKind.Station:
					return i.StationIndex < 0 ? "Choose the station to uncouple at." : null;
				case UncoupleLocationKind.Signal:
					return i.SignalSection < 0 ? "Choose the signal to uncouple at." : null;
				case UncoupleLocationKind.TrackPosition:
					return double.IsNaN(i.TrackPosition) || double.IsInfinity(i.TrackPosition)
						|| i.TrackPosition < 0 || i.RailIndex < -1 || i.RailIndex > 255
						? "Give the track position to uncouple at." : null;
				default:
					return "That is not a location.";
			}
		}

		/// <summary>Refuses a request given about a train it cannot apply to, saying what is wrong.</summary>
		public static string RequestRefusal(UncoupleRequestFacts facts)
		{
			var i = facts?.Request;
			if (i == null) return "No instruction was given.";
			if (facts.PlayerTrain || !facts.Held) return NotHeld;
			if (facts.Report == null) return NoReport;
			if (!facts.Hosted) return NoHost;
			if (facts.Active != null)
				return facts.Name + " already has an Uncouple Train in hand (#"
					+ facts.Active.Serial.ToString(CultureInfo.InvariantCulture) + ", " + StatusText(facts.Active.Status)
					+ "): cancel it first.";
			if (facts.ForceControl)
				return "Control of " + facts.Name + " is forced to its player: release Force Control first.";
			if (facts.SeparationOpen || facts.Report.SeparationHold != SeparationHoldState.None)
				return "Brake pipe separated — EMG held: " + facts.Name
					+ " is held for its brake pipe separation; recover or recouple it first.";
			if (ConsistControlRules.JointIndex(facts.Report.CarMap, facts.Request.FrontCar, facts.Request.RearCar) < 0)
				return ConsistControlRules.NoSuchJoint(facts.FrontLabel, facts.RearLabel);
			if (CarGrouping.SameCar(facts.Heads, i.FrontCar, i.RearCar))
				return facts.InsideCar ?? CarGrouping.InsideCar(facts.FrontLabel);
			if (i.ConsistSequence != facts.Report.ConsistSequence)
				return ConsistControlRules.Stale(i.ConsistSequence, facts.Report.ConsistSequence);
			if (!Enum.IsDefined(typeof(UncoupleLocationKind), i.LocationKind)
				|| !Enum.IsDefined(typeof(UncoupleExecute), i.Execute)
				|| !Enum.IsDefined(typeof(UncoupleSide), i.Separate))
				return "That is not a location, a time or a side this server knows.";
			string location = LocationRefusal(i);
			if (location != null) return location;
			if (i.Execute == UncoupleExecute.Now && i.LocationKind != UncoupleLocationKind.Current)
				return NowNeedsCurrent;
			if (i.Execute == UncoupleExecute.AtLocation && i.LocationKind == UncoupleLocationKind.Current)
				return ArrivalNeedsPlace;
			double speed = facts.Report.Speed;
			if (i.Execute == UncoupleExecute.Now
				&& (double.IsNaN(speed) || Math.Abs(speed) >= StandingSpeed))
				return facts.Name + " is moving ("
					+ (Math.Abs(double.IsNaN(speed) ? 0.0 : speed) * 3.6).ToString("0.0", CultureInfo.InvariantCulture)
					+ " km/h): an Uncouple Train executed now needs it standing. Stop it first, or give it a location"
					+ " to uncouple at on arrival.";
			if (facts.StandsSecured && i.LocationKind != UncoupleLocationKind.Current)
				return facts.Name + " stands secured with nobody at its controls, so nothing takes it anywhere:"
					+ " it is uncoupled where it stands, now.";
			return ControlRefusal(facts, i);
		}

		/// <summary>Refuses a control there is nothing to give it, so a train is not cut to stand forever.</summary>
		public static string ControlRefusal(UncoupleRequestFacts facts, UncoupleInstructionData i)
		{
			if (!Enum.IsDefined(typeof(UncoupleControl), i.RemainingControl)
				|| !Enum.IsDefined(typeof(UncoupleControl), i.SeparatedControl))
				return "That is not a control this server knows.";
			if (i.RemainingControl == UncoupleControl.ReserveForPlayer)
				return ReserveIsSeparated;
			if (NeedsRoute(i.SeparatedControl) && !HasRoute(i.SeparatedRoute))
				return ControlText(i.SeparatedControl) + " control of the separated section needs a route: choose a Route Planner template for it.";
			if (i.SeparatedControl == UncoupleControl.ReserveForPlayer && i.ReservePlayerId >= 0 && !facts.ReservePlayerConnected)
				return PlayerNotConnected;
			int rail = facts.Report?.FrontRail ?? 0;
			switch (i.RemainingControl)
			{
				case UncoupleControl.Ai:
					if (facts.IsTfo && rail != 0)
						return "AI control of the remaining section needs it on Track 0, and "
							+ facts.Name + " is on Track " + rail.ToString(CultureInfo.InvariantCulture)
							+ ": give it TFO control, or Hold.";
					break;
				case UncoupleControl.Tfo:
					if (!facts.IsTfo && !facts.Detached)
						return facts.Name + " is not a TFO, so its remaining section is not given TFO control: give it AI-TFO for a track path.";
					if (facts.Detached && !HasRoute(i.RemainingRoute))
						return "TFO control of the remaining section needs a route: choose a Route Planner template for it.";
					break;
				case UncoupleControl.AiTfo:
					if (facts.IsTfo)
						return facts.Name + " is a TFO, so its remaining section stays one: give it TFO control with a route, or Hold.";
					if (!HasRoute(i.RemainingRoute))
						return "AI-TFO control of the remaining section needs a route: choose a Route Planner template for it.";
					break;
			}
			return null;
		}

		/// <summary>Whether another instruction leaves an Uncouple Train in hand alone.</summary>
		public static bool LeavesAlone(AiCommandKind kind)
		{
			switch (kind)
			{
				case AiCommandKind.SetSpeedControl:
				case AiCommandKind.ProceedRestricted:
				case AiCommandKind.CancelSpeedControl:
				case AiCommandKind.EnableSpeedControl:
				case AiCommandKind.EditSpeedControl:
				case AiCommandKind.AcknowledgeAlert:
				case AiCommandKind.AllowTakeOver:
				case AiCommandKind.AcknowledgeIdle:
				case AiCommandKind.SetHornEvent:
				case AiCommandKind.EditHornEvent:
				case AiCommandKind.CancelHornEvent:
				case AiCommandKind.EnableHornEvent:
				case AiCommandKind.SetHoldDoorsOpen:
				case AiCommandKind.SetDoorReopenThreshold:
				case AiCommandKind.CloseDoorsNow:
				case AiCommandKind.SetWorkZoneInstruction:
				case AiCommandKind.ClearWorkZoneInstruction:
				case AiCommandKind.ReleaseWorkZoneHold:
				case AiCommandKind.SetHeldTrainName:
				case AiCommandKind.AnswerAiRequest:
				case AiCommandKind.SetDwellTime:
				case AiCommandKind.ChooseReturningPlayer:
				case AiCommandKind.SetSpecialInstructions:
					return true;
				default:
					return false;
			}
		}

		/// <summary>Whether another instruction would conflict with the Uncouple Train in hand for its train.</summary>
		public static string ConflictRefusal(UncoupleInstructionData active, AiCommandKind kind, string trainName)
		{
			if (active == null || !IsActive(active.Status) || LeavesAlone(kind)) return null;
			return "Uncouple Train #" + active.Serial.ToString(CultureInfo.InvariantCulture)
				+ " is in hand for " + (trainName ?? "the train") + " (" + StatusText(active.Status)
				+ "): " + KindWords(kind) + " would conflict with it. "
				+ (CutStarted(active.Status)
					? "The cars are being uncoupled; wait for it to finish."
					: "Cancel the Uncouple Train first.");
		}

		/// <summary>Whether an Uncouple Train may be cancelled, in words when it may not.</summary>
		public static string CancelRefusal(UncoupleInstructionData active)
		{
			if (active == null) return NothingInHand;
			if (CutStarted(active.Status))
				return "The cars of Uncouple Train #" + active.Serial.ToString(CultureInfo.InvariantCulture)
					+ " are being uncoupled (" + StatusText(active.Status) + "): it cannot be cancelled now;"
					+ " wait for it to finish.";
			return null;
		}

		private static string KindWords(AiCommandKind kind)
		{
			switch (kind)
			{
				case AiCommandKind.UncoupleTrain: return "another Uncouple Train";
				case AiCommandKind.RequestTakeover: return "a takeover";
				case AiCommandKind.SetJourney: return "a new route";
				case AiCommandKind.SetAiPath: return "a track path";
				case AiCommandKind.CompleteRunAndDispose:
				case AiCommandKind.Dispose: return "a disposal";
				case AiCommandKind.ForceControlToPlayer: return "Force Control to Player";
				case AiCommandKind.ReturnControlToPlayer: return "Return Control to Player";
				default: return kind.ToString();
			}
		}

		/// <summary>
		/// What the instruction's block saves about it, apart from the control each section keeps: the
		/// route template the separated section runs, the route template the remaining section keeps,
		/// and the valves; as name=value, a ; between rows.
		/// </summary>
		public static string ActionText(string separatedTemplate, string remainingTemplate, bool valvesOpen)
		{
			var rows = new List<string>();
			if (!string.IsNullOrEmpty(separatedTemplate)) rows.Add("route=" + separatedTemplate);
			if (!string.IsNullOrEmpty(remainingTemplate)) rows.Add("keep=" + remainingTemplate);
			if (valvesOpen) rows.Add("valves=open");
			return string.Join(";", rows);
		}

		/// <summary>Reads what <see cref="ActionText"/> wrote; false over a name it does not know.</summary>
		public static bool ParseActionText(string text, out string separatedTemplate, out string remainingTemplate, out bool valvesOpen)
		{
			separatedTemplate = remainingTemplate = string.Empty;
			valvesOpen = false;
			if (string.IsNullOrEmpty(text)) return true;
			foreach (string row in text.Split(new[] { ';' }))
			{
				if (row.Length == 0) continue;
				int at = row.IndexOf('=');
				if (at <= 0) return false;
				string name = row.Substring(0, at), value = row.Substring(at + 1);
				switch (name)
				{
					case "route":
						if (!SpecialInstructions.IsTemplateId(value)) return false;
						separatedTemplate = value;
						break;
					case "keep":
						if (!SpecialInstructions.IsTemplateId(value)) return false;
						remainingTemplate = value;
						break;
					case "valves":
						if (value != "open" && value != "closed") return false;
						valvesOpen = value == "open";
						break;
					default:
						return false;
				}
			}
			return true;
		}

		/// <summary>The control a stored number names; <see cref="UncoupleControl.Keep"/> over one that names none.</summary>
		public static UncoupleControl ControlOf(double value)
		{
			if (double.IsNaN(value) || value < 0 || value > 255) return UncoupleControl.Keep;
			var control = (UncoupleControl)(byte)value;
			return Enum.IsDefined(typeof(UncoupleControl), control) ? control : UncoupleControl.Keep;
		}

		/// <summary>What is wrong in an action block, in a request's words, or none.</summary>
		public static string ActionRefusal(SpecialInstructionBlockData b)
		{
			if (b.Number < 1 || b.Number > 1024)
				return "say which car the train is cut after, counted from its front.";
			if (!Enum.IsDefined(typeof(SpecialSubject), b.Subject))
				return "say which section remains.";
			double remaining = b.Value, separated = b.Value2;
			if (double.IsNaN(remaining) || double.IsNaN(separated))
				return "choose each section's control.";
			UncoupleControl remainingControl = ControlOf(remaining), separatedControl = ControlOf(separated);
			if ((byte)remainingControl != remaining || (byte)separatedControl != separated)
				return "choose each section's control.";
			if (remainingControl == UncoupleControl.ReserveForPlayer)
				return ReserveIsSeparated.Substring(0, 1).ToLowerInvariant() + ReserveIsSeparated.Substring(1);
			string separatedRoute, remainingRoute;
			bool valvesOpen;
			if (!ParseActionText(b.Text, out separatedRoute, out remainingRoute, out valvesOpen))
				return "its route templates and valves are not ones a row can carry.";
			if (NeedsRoute(separatedControl) && separatedRoute.Length == 0)
				return ControlText(separatedControl) + " control of the separated section needs its route: choose a Route Planner template.";
			if (remainingControl == UncoupleControl.AiTfo && remainingRoute.Length == 0)
				return "AI-TFO control of the remaining section needs its route: choose a Route Planner template.";
			return null;
		}

		/// <summary>
		/// The two cars around the joint after the given car: <paramref name="car"/> counts the cars,
		/// from the front, that run ahead of the joint.
		/// </summary>
		public static bool JointAfterCar(int[] carMap, int[] heads, int car, out int frontCar, out int rearCar)
		{
			frontCar = rearCar = -1;
			if (carMap == null || car < 1) return false;
			int seen = 0;
			int last = int.MinValue;
			for (int i = 0; i < carMap.Length; i++)
			{
				int head = CarGrouping.HeadOf(heads, ConsistCars.IndexOf(carMap[i]));
				if (i == 0 || head != last)
				{
					seen++;
					if (seen == car + 1)
					{
						frontCar = ConsistCars.IndexOf(carMap[i - 1]);
						rearCar = ConsistCars.IndexOf(carMap[i]);
						return true;
					}
				}
				last = head;
			}
			return false;
		}

		private static string Metres(double metres)
		{
			return double.IsNaN(metres) ? "?" : metres.ToString("#,0", CultureInfo.InvariantCulture) + " m";
		}
	}
}
