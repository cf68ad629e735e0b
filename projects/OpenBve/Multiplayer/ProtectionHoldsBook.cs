using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Multiplayer;
using Multiplayer.Data;
using Multiplayer.Diagnostics;
using RouteManager2.SignalManager;
using TrainManager.Car;
using MultiplayerTestField = System.ValueTuple<string, object>;

namespace OpenBve.Multiplayer
{
	/// <summary>What the other trains hold, made real on this game's signals. The server owns the book;
	/// here we find each held signal among THIS game's sections (every client loads the same route, so
	/// those are the same sections the server's signals stand at) and make it show red or caution.
	/// </summary>
	internal static class ProtectionHoldsBook
	{
		// The reservations of the open Authority-for-Train form's own "Test authority", tagged with
		// local ids. Never on the server's book; Apply projects them beside the real ones.
		private static readonly List<CrossoverReservationData> testHolds = new List<CrossoverReservationData>();

		private static CrossoverProtectionData current;
		private static bool applyDue;
		// What was last projected, and its log line, so a polled signal table that has changed nothing
		// costs a comparison, not a rebuild.
		private static Section[] appliedTo;
		private static string appliedLogged;

		/// <summary>
		/// The form's "Test authority": a local hold on the section at a signal, in the same shape as
		/// the server's holds. False when no section stands at that signal.
		/// </summary>
		internal static bool TestHold(double position, bool red) {
			Section[] sections = Program.CurrentRoute != null ? Program.CurrentRoute.Sections : null;
			ProtectionSignalData shown = new ProtectionSignalData { Section = -1, Position = position, Aspect = red ? ProtectionAspect.Red : ProtectionAspect.Caution };
			if (SectionOf(sections, shown) < 0)
				return false; // no section stands at that signal, so nothing to hold
			testHolds.Add(new CrossoverReservationData {
				Id = "test" + (testHolds.Count + 1).ToString(CultureInfo.InvariantCulture),
				Kind = CrossoverReservationKind.Repeat, TrainName = "the scenario",
				State = CrossoverReservationState.Working, Signals = new List<ProtectionSignalData> { shown }
			});
			applyDue = true;
			Apply();
			return true;
		}

		/// <summary>The server's current protection book, or null when none has arrived.</summary>
		internal static CrossoverProtectionData Current {
			get { return current; }
		}

		/// <summary>Every reservation in the current book, empty when there is none yet.</summary>
		internal static List<CrossoverReservationData> Reservations {
			get { return current != null ? current.Reservations : new List<CrossoverReservationData>(); }
		}

		/// <summary>Note the pushed projection and apply it to whatever sections have route state. The
		/// route may not be loaded yet, so the apply is retried from the frame loop until it lands.</summary>
		internal static void Note(CrossoverProtectionData data) {
			if (data == null) return;
			current = data;
			applyDue = true;
			Program.FileSystem.AppendToLogFile("multiplayer: crossover protection book " + data.Serial.ToString() + ": " + (data.Reservations.Count == 0 ? "no reservations" : string.Join("; ", data.Reservations.ConvertAll(CrossoverProtection.Describe).ToArray())) + ".", true);
			Apply();
		}

		/// <summary>The reservation a train holds of a kind for a connection, or null.</summary>
		internal static CrossoverReservationData Find(int trainId, CrossoverReservationKind kind, string connectionId) {
			foreach (CrossoverReservationData reservation in Reservations) {
				if (reservation != null && reservation.TrainId == trainId && reservation.Kind == kind && reservation.ConnectionId == connectionId)
					return reservation;
			}

			return null;
		}

		/// <summary>Every reservation a train holds in the current book.</summary>
		internal static List<CrossoverReservationData> Of(int trainId) {
			return Reservations.FindAll(delegate(CrossoverReservationData r) { return r != null && r.TrainId == trainId; });
		}

		/// <summary>
		/// Apply again when the signal tables are loaded — the frame loop retries a projection that found
		/// nothing loaded yet. Returns early once that exact table has been made real and nothing is owed
		/// an apply.
		/// </summary>
		internal static void Update() {
			Section[] sections = Program.CurrentRoute != null ? Program.CurrentRoute.Sections : null;
			if (sections == null || sections.Length == 0) return;
			if (!applyDue && sections == appliedTo)
				return;
			Apply();
		}

		/// <summary>Drop the book — called when the world is shut down.</summary>
		internal static void Reset() {
			current = null;
			applyDue = false;
			appliedTo = null;
			appliedLogged = null;
			testHolds.Clear();
		}

		/// <summary>
		/// On this game's signals, which section stands where the server put it: the wire's own section
		/// index when that section stands at the signal's position, else any section within a metre of
		/// it. -1 when there is no such signal here.
		/// </summary>
		internal static int SectionOf(Section[] sections, ProtectionSignalData signal) {
			if (sections == null || signal == null || !SpawnRules.IsFinite(signal.Position))
				return -1;
			if (signal.Section >= 0 && signal.Section < sections.Length && sections[signal.Section] != null && Math.Abs(sections[signal.Section].TrackPosition - signal.Position) <= 1.0)
				return signal.Section;
			for (int i = 0; i < sections.Length; i++) {
				if (sections[i] != null && Math.Abs(sections[i].TrackPosition - signal.Position) <= 1.0)
					return i;
			}
			return -1;
		}

		private static void Apply() {
			RouteManager2.CurrentRoute route = Program.CurrentRoute;
			Section[] sections = route != null ? route.Sections : null;
			if (sections == null || sections.Length == 0)
				return; // nothing to project onto yet; Update retries while applyDue
			applyDue = false;
			appliedTo = sections;
			Dictionary<int, List<CrossoverReservationData>> bySection = new Dictionary<int, List<CrossoverReservationData>>();
			Dictionary<string, ProtectionSignalData> shown = new Dictionary<string, ProtectionSignalData>();
			List<string> unmatched = new List<string>();
			List<CrossoverReservationData> all = new List<CrossoverReservationData>(current != null ? current.Reservations : new List<CrossoverReservationData>());
			all.AddRange(testHolds);
			if (all.Count > 0) {
				foreach (CrossoverReservationData reservation in all) {
					if (reservation == null || !CrossoverProtection.HoldsSignals(reservation.State)) continue;
					foreach (ProtectionSignalData signal in reservation.Signals) {
						int index = SectionOf(sections, signal);
						if (index < 0)
							unmatched.Add(reservation.Id + "@" + TrackConnections.Metres(signal != null ? signal.Position : double.NaN));
						else {
							List<CrossoverReservationData> holders;
							if (!bySection.TryGetValue(index, out holders)) { holders = new List<CrossoverReservationData>(); bySection[index] = holders; }
							holders.Add(reservation);
							shown[Key(index, reservation.Id)] = signal;
						}
					}
				}
			}
			bool changed = false;
			List<string> held = new List<string>();
			for (int i = 0; i < sections.Length; i++) {
				Section section = sections[i];
				if (section == null) continue;
				List<CrossoverReservationData> wanted;
				foreach (Section.ProtectionHold hold in section.ProtectionHolds) {
					List<CrossoverReservationData> still;
					if (!bySection.TryGetValue(i, out still) || !still.Exists(delegate(CrossoverReservationData r) { return r.Id == hold.Holder; }))
						changed |= section.ClearProtectionHold(hold.Holder); // released
				}
				if (bySection.TryGetValue(i, out wanted)) {
					foreach (CrossoverReservationData reservation in wanted) {
						ProtectionSignalData signal = shown[Key(i, reservation.Id)];
						changed |= section.SetProtectionHold(reservation.Id, CrossoverProtection.HeldFor(reservation).Substring("Held for ".Length), signal.Aspect == ProtectionAspect.Red, signal.Extended);
						held.Add(i.ToString(CultureInfo.InvariantCulture) + "@" + TrackConnections.Metres(section.TrackPosition) + ":" + (signal.Aspect == ProtectionAspect.Red ? signal.Extended ? "ExtendedRed" : "Red" : "Caution") + "(" + reservation.Id + ")");
					}
				}
			}
			if (changed) route.UpdateAllSections();
			string summary = (held.Count == 0 ? "none" : string.Join(", ", held.ToArray())) + (unmatched.Count == 0 ? string.Empty : "; no such signal on this route: " + string.Join(", ", unmatched.ToArray()));
			if (summary == appliedLogged)
				return;
			appliedLogged = summary;
			Program.FileSystem.AppendToLogFile("multiplayer: protection holds on this game's signals: " + summary + ".", true);
			MultiplayerTestMetrics.Emit("protection_holds",
				new MultiplayerTestField("serial", current != null ? current.Serial : 0),
				new MultiplayerTestField("held", held.Count == 0 ? string.Empty : string.Join(",", held.ToArray())),
				new MultiplayerTestField("unmatched", string.Join(",", unmatched.ToArray())),
				new MultiplayerTestField("reservations", current != null ? current.Reservations.Count : 0));
		}

		private static string Key(int section, string holder) {
			return section.ToString(CultureInfo.InvariantCulture) + "|" + holder;
		}

		/// <summary>Ask the server to make a reservation. The answer arrives as a protection projection,
		/// so this is fire-and-forget.</summary>
		internal static void Send(CrossoverReservationRequestData request) {
			Connection connection = Program.Connection;
			if (connection == null || connection.Data == null || request == null) return;
			connection.SendData(PacketBuilder.Init().SetType(PacketType.CLIENT_CROSSOVER_RESERVATION).AddData(request).Build());
		}
	}

	/// <summary>Reading signals from THIS client's own signal table: the signal ahead of a train in its
	/// direction of travel, and the aspect a signal is showing.</summary>
	internal static class AiSignalReading {
		/// <summary>
		/// The index of the nearest signal strictly beyond <paramref name="beyond"/> (in the train's
		/// direction of travel), no further than <paramref name="within"/>; -1 when none. Invisible
		/// sections do not stand as signals. <paramref name="except"/> lets the caller exclude one signal.
		/// </summary>
		internal static int NearestAhead(Section[] sections, double front, bool reverse, double beyond = 0.0, double within = double.PositiveInfinity, int except = -1) {
			if (sections == null || double.IsNaN(front))
				return -1;
			int best = -1;
			double bestAhead = double.PositiveInfinity;
			for (int i = 1; i < sections.Length; i++) {
				Section section = sections[i];
				if (section == null || section.Invisible || i == except) continue;
				double ahead = AiSignalStand.Ahead(section.TrackPosition, front, reverse);
				if (ahead <= beyond || ahead > within) continue;
				if (ahead < bestAhead) {
					best = i;
					bestAhead = ahead;
				}
			}
			return best;
		}

		/// <summary>The next signal beyond signal <paramref name="index"/> in the direction of travel,
		/// without a distance limit.</summary>
		internal static int Beyond(Section[] sections, int index, bool reverse) {
			if (sections == null || index < 0 || index >= sections.Length || sections[index] == null)
				return -1;
			return NearestAhead(sections, sections[index].TrackPosition, reverse, 0.0, double.PositiveInfinity, index);
		}

		/// <summary>The last signal passed by a train: the one nearest behind it in the travel direction.</summary>
		internal static int LastPassed(Section[] sections, double front, bool reverse) {
			if (sections == null || double.IsNaN(front))
				return -1;
			int best = -1;
			double bestBehind = double.PositiveInfinity;
			for (int i = 1; i < sections.Length; i++) {
				Section section = sections[i];
				if (section == null || section.Invisible) continue;
				double behind = -AiSignalStand.Ahead(section.TrackPosition, front, reverse);
				if (behind < 0.0 || behind >= bestBehind)
					continue;
				best = i;
				bestBehind = behind;
			}
			return best;
		}

		internal static double PositionOf(Section[] sections, int index) {
			return sections != null && index >= 0 && index < sections.Length && sections[index] != null ? sections[index].TrackPosition : double.NaN;
		}

		/// <summary>
		/// The indication a signal shows at a moment, read through
		/// <see cref="Section.SteadyDisplayAspectIndex"/> so that a flashing aspect does not flip the
		/// reported indication every frame.
		/// </summary>
		internal static AiSignalIndication IndicationOf(Section section, double routeTime) {
			if (section == null)
				return AiSignalIndication.Unknown;
			int index = section.SteadyDisplayAspectIndex(routeTime);
			return AiRequests.IndicationOf(index == int.MinValue, NumberOf(section, index));
		}

		internal static int DepartureSignal(Section[] sections, double stop, bool reverse) {
			if (double.IsNaN(stop))
				return -1;
			return NearestAhead(sections, stop, reverse, -0.01, 200.0);
		}

		internal static bool AuthorisesDeparture(Section section, double routeTime) {
			if (section == null || section.Aspects == null)
				return true;
			int raw = section.CurrentAspect;
			bool atProceed = raw >= 0 && raw < section.Aspects.Length && section.Aspects[raw].Speed == 0.0;
			return AiDepartureSignal.Authorises(IndicationOf(section, routeTime), atProceed, section.FailureHoldsBlock);
		}

		/// <summary>Everything the authority ladder needs about a signal at this instant: the lamp state
		/// from the steady display aspect (<see cref="Section.SteadyDisplayAspectIndex"/>), the raw current
		/// aspect, the dispatcher's and the protection holds' state, failure computation and occupation.</summary>
		internal static AiSignalFacts Read(Section section, double routeTime, OpenBveApi.Trains.AbstractTrain self) {
			AiSignalFacts facts = new AiSignalFacts();
			if (section == null || section.Aspects == null)
				return facts;
			int index = section.SteadyDisplayAspectIndex(routeTime);
			bool dark = index == int.MinValue;
			int number = NumberOf(section, index);
			int raw = section.CurrentAspect;
			bool atProceed = raw >= 0 && raw < section.Aspects.Length && section.Aspects[raw].Speed == 0.0;
			bool dispatcherDanger = !section.DispatcherDark && section.DispatcherAspect >= 0
				&& section.DispatcherAspect < section.Aspects.Length && section.IsDangerIndex(section.DispatcherAspect);
			bool dispatcherRefusesSection = !section.DispatcherDark && section.DispatcherAspect >= 0
				&& section.DispatcherAspect < section.Aspects.Length && !section.ProtectionRefuses(section.DispatcherAspect);
			int computed = section.FailureComputedAspect;
			bool computingDanger = !dispatcherRefusesSection && computed >= 0
				&& computed < section.Aspects.Length && section.IsDangerIndex(computed);
			bool occupied = self != null ? !section.IsFree(self) : !section.IsFree();
			bool redForFaultAhead = computingDanger && !occupied && RedForAFaultAhead(section, self);
			bool stationDepartureProceed = computingDanger && section.StationIndex >= 0 && !occupied
				&& !redForFaultAhead;
			facts.Rule = new UnknownSignalFacts {
				LampDark = dark,
				LampRed = !dark && number == 0, // a displayed stop aspect
				EnforcedDanger = atProceed,
				ProtectionActive = section.DispatcherBlockProtection,
				FailureHoldsBlock = section.FailureHoldsBlock,
				DispatcherRed = dispatcherDanger || section.ProtectionHoldsRed,
				DispatcherLocked = section.DispatcherLocked,
				ExtendedRed = section.ExtendsRedInRear || section.HeldByExtendedRedAhead,
				Occupied = occupied || (computingDanger && !stationDepartureProceed
					&& !section.HeldByExtendedRedAhead && !redForFaultAhead),
				DepartureHold = stationDepartureProceed
			};
			facts.Indication = AiRequests.IndicationOf(dark, number);
			facts.Effect = EffectOf(section);
			return facts;
		}

		/// <summary>Walks forward over at most 16 sections from <paramref name="section"/>: true when a
		/// section beyond the first that ends the free run keeps a failure hold; false when an occupied
		/// or held section is met first, or none is found.</summary>
		internal static bool RedForAFaultAhead(Section section, OpenBveApi.Trains.AbstractTrain self) {
			Section walk = section;
			for (int step = 0; walk != null && step < 16; walk = walk.NextSection, step++) {
				if (self != null ? !walk.IsFree(self) : !walk.IsFree())
					return false; // occupied: a train is there, the stop belongs at that block
				if (walk.FreeSections == 0)
					return step > 0 && walk.FailureHoldsBlock;
				if (walk.FreeSections < 0)
					return false;
			}
			return false;
		}

		/// <summary>The failure effect a section carries: mostly the same value, but the lamp-only
		/// flavours of effects 3 and 8 map to their own entries.</summary>
		internal static SignalFailureEffect EffectOf(Section section) {
			if (section == null || section.FailureEffect <= 0)
				return SignalFailureEffect.None;
			if (section.FailureLampOnly) {
				if (section.FailureEffect == 3) return SignalFailureEffect.FlickerLampOnly;
				if (section.FailureEffect == 8) return SignalFailureEffect.FailingPowerLampOnly;
			}
			return (SignalFailureEffect)section.FailureEffect;
		}

		/// <returns>The lamp number shown, or -1 for a dark or unknown aspect.</returns>
		private static int NumberOf(Section section, int index) {
			return section == null || section.Aspects == null || index < 0 || index >= section.Aspects.Length ? -1 : section.Aspects[index].Number;
		}
	}

	/// <summary>A station jump resolved by the server's decision.</summary>
	internal static class StationJumpClaims
	{
		private static readonly Dictionary<int, Claim> Claims = new Dictionary<int, Claim>();

		private sealed class Claim
		{
			internal int StationIndex;
			internal double Waited;
			internal State State;
			internal string Reason;
		}

		internal enum State
		{
			Waiting,
			Granted,
			Refused
		}

		// The longest a claim waits for its answer before it reads as refused.
		internal const double TimeoutSeconds = 10.0;

		/// <summary>Ask for a stop's clearance — or read the answer a previous claim for it drew.</summary>
		internal static State Ask(int trainId, int stationIndex, double rear, double front, out string reason) {
			Claim existing;
			if (Claims.TryGetValue(trainId, out existing) && existing.StationIndex == stationIndex) {
				reason = existing.Reason;
				return existing.State;
			}
			Connection connection = Program.Connection;
			Claim claim = new Claim { StationIndex = stationIndex, State = State.Waiting };
			Claims[trainId] = claim;
			if (connection == null) {
				claim.State = State.Refused;
				claim.Reason = "The server did not confirm the stop was clear, so the train was not moved.";
			} else {
				MultiplayerTestMetrics.Emit("station_jump_claimed",
					new MultiplayerTestField("trainId", trainId),
					new MultiplayerTestField("station", stationIndex),
					new MultiplayerTestField("rear", rear),
					new MultiplayerTestField("front", front));
				connection.SendData(PacketBuilder.Init().SetType(PacketType.CLIENT_STATION_JUMP_CLAIM)
					.AddData(new StationJumpClaimData { TrainId = trainId, StationIndex = stationIndex, Rear = rear, Front = front }).Build());
			}

			reason = claim.Reason;
			return claim.State;
		}

		/// <summary>The live claim's state, without asking again — null when there is no claim for that stop.</summary>
		internal static State? Poll(int trainId, int stationIndex, out string reason) {
			reason = null;
			Claim claim;
			if (!Claims.TryGetValue(trainId, out claim) || claim.StationIndex != stationIndex)
				return null;
			reason = claim.Reason;
			return claim.State;
		}

		internal static void Answered(StationJumpClaimData answer) {
			if (answer == null) return;
			Claim claim;
			if (!Claims.TryGetValue(answer.TrainId, out claim))
				return;
			if (claim.StationIndex != answer.StationIndex || claim.State != State.Waiting)
				return;
			claim.State = answer.Granted ? State.Granted : State.Refused;
			claim.Reason = answer.Granted ? null : string.IsNullOrWhiteSpace(answer.Reason) ? "The server did not confirm the stop was clear, so the train was not moved." : answer.Reason;
			MultiplayerTestMetrics.Emit("station_jump_claim_answered",
				new MultiplayerTestField("trainId", answer.TrainId),
				new MultiplayerTestField("station", answer.StationIndex),
				new MultiplayerTestField("granted", answer.Granted),
				new MultiplayerTestField("reason", claim.Reason ?? string.Empty));
		}

		internal static void Update(double realTimeElapsed) {
			// A claim past the timeout reads as refused, so a train whose claim drew no answer can never
			// be left waiting forever.
			foreach (Claim claim in Claims.Values) {
				if (claim.State != State.Waiting)
					continue;
				claim.Waited += realTimeElapsed;
				if (!(claim.Waited < TimeoutSeconds)) {
					claim.State = State.Refused;
					claim.Reason = "The server did not confirm the stop was clear, so the train was not moved.";
				}
			}
		}

		internal static void Clear(int trainId) {
			Claims.Remove(trainId);
		}

		internal static void Reset() {
			Claims.Clear();
		}
	}

	internal class StationJumpClaimCommand : ClientCommand
	{
		public StationJumpClaimCommand(Connection connection) : base(connection) { }

		public override void Invoke(Packet packet) {
			StationJumpClaims.Answered(PacketParser.Init(packet).GetData<StationJumpClaimData>());
		}
	}

	/// <summary>
	/// Timetables: what every train's broadcast timetable says, and — only for driven trains — the
	/// scheduled passes. Non-stops run as passes, so the approach never brakes and nothing opens.
	/// </summary>
	internal static class TimetablePassThrough
	{
		private static readonly Dictionary<int, TrainTimetableData> Timetables = new Dictionary<int, TrainTimetableData>();
		/// <summary>Driven trains currently passing through, with each one's stop track position —
		/// held until the train has actually cleared the platform.</summary>
		private static readonly Dictionary<int, double> Passing = new Dictionary<int, double>();

		internal static void Note(TrainTimetableData timetable) {
			if (timetable == null) return;
			TrainTimetableData replaced;
			Timetables.TryGetValue(timetable.TrainId, out replaced);
			if (timetable.IsEmpty)
				Timetables.Remove(timetable.TrainId);
			else
				Timetables[timetable.TrainId] = timetable;
			MultiplayerTestMetrics.Emit("timetable_noted",
				new MultiplayerTestField("trainId", timetable.TrainId),
				new MultiplayerTestField("name", timetable.Name ?? string.Empty),
				new MultiplayerTestField("passes", timetable.Passes != null ? timetable.Passes.Count : 0),
				new MultiplayerTestField("stops", timetable.Stops != null ? timetable.Stops.Count : 0),
				new MultiplayerTestField("runId", timetable.RunId ?? string.Empty),
				new MultiplayerTestField("callSign", timetable.CallSign ?? string.Empty));

			/* Tell the driver his own run changed, when there is a message for the change. */
			Connection connection = Program.Connection;
			if (connection == null || connection.Data == null || timetable.TrainId != connection.Data.ID) return;
			string change = OperatingTimetable.DriverMessage(replaced, timetable, OperatingTimetableScreen.KeyName(OpenBveApi.Interface.Translations.Command.EssentialTimetable, "Ctrl+T"));
			if (change != null) MultiplayerMessages.ShowBriefly(change, OpenBveApi.Colors.MessageColor.Green);
		}

		internal static TrainTimetableData TimetableFor(int trainId) {
			TrainTimetableData timetable;
			return Timetables.TryGetValue(trainId, out timetable) ? timetable : null;
		}

		internal static void Reset() {
			Timetables.Clear();
			Passing.Clear();
		}

		/// <summary>A jump is never a pass: the marker is dropped the moment the jump happens, and can
		/// only be re-set by Update against the train's fresh position.</summary>
		internal static void Jumped(int trainId) {
			Passing.Remove(trainId);
		}

		/// <summary>Whether a train's timetable calls at a station. No route or an unknown station reads
		/// as a stop; a station the route's schedule does not stop the train at is not a call; otherwise
		/// it is a call unless the train's timetable passes it.
		/// </summary>
		internal static bool CallsAt(global::TrainManager.Trains.TrainBase train, int trainId, int stationIndex) {
			RouteManager2.Stations.RouteStation[] stations = Program.CurrentRoute != null ? Program.CurrentRoute.Stations : null;
			if (train == null || stations == null || stationIndex < 0 || stationIndex >= stations.Length)
				return true;
			if (!stations[stationIndex].StopsHere(train))
				return false; // the route's own schedule knows no stop here
			TrainTimetableData timetable = TimetableFor(trainId);
			return timetable == null || !Passes(timetable, stationIndex);
		}

		/// <summary>Jump to a station: to its stop when the train calls there, else through it.
		/// Returns whether the train calls at the station.</summary>
		internal static bool Jump(global::TrainManager.Trains.TrainBase train, int trainId, int stationIndex) {
			bool stop = CallsAt(train, trainId, stationIndex);
			Jumped(trainId);
			if (stop)
				train.Jump(stationIndex, 0);
			else
				train.JumpThrough(stationIndex, 0);
			MultiplayerTestMetrics.Emit("station_jump_landed",
				new MultiplayerTestField("trainId", trainId),
				new MultiplayerTestField("stationIndex", stationIndex),
				new MultiplayerTestField("callsHere", stop),
				new MultiplayerTestField("station", train.Station),
				new MultiplayerTestField("stationState", train.StationState.ToString()),
				new MultiplayerTestField("leftDoorsOpen", AnyOpen(train, 0)),
				new MultiplayerTestField("rightDoorsOpen", AnyOpen(train, 1)),
				new MultiplayerTestField("nextStopSkipped", train.NextStopSkipped.ToString()),
				new MultiplayerTestField("front", train.FrontCarTrackPosition));
			return stop;
		}

		private static bool AnyOpen(global::TrainManager.Trains.TrainBase train, int side) {
			if (train == null || train.Cars == null)
				return false;
			foreach (CarBase car in train.Cars) {
				if (car != null && car.Doors != null && car.Doors.Length > side && car.Doors[side] != null && car.Doors[side].AnticipatedOpen)
					return true;
			}

			return false;
		}

		/// <summary>Set each driven train's pass-through for its current position.</summary>
		internal static void Update() {
			Connection connection = Program.Connection;
			if (connection == null || connection.Data == null || Program.CurrentRoute == null || Program.CurrentRoute.Stations == null)
				return;
			int self = connection.Data.ID;
			/* "Driven" is the set of trains this client actually drives now, so a pass is only ever
			 * asserted where the train is being driven. */
			Dictionary<int, global::TrainManager.Trains.TrainBase> driving = new Dictionary<int, global::TrainManager.Trains.TrainBase>();
			foreach (KeyValuePair<int, global::TrainManager.Trains.TrainBase> held in HeldTrains.Driven)
				driving[held.Key] = held.Value;
			/* The player's own train joins under the client's own id while driving. */
			if (global::TrainManager.TrainManagerBase.PlayerTrain != null && MultiplayerLifecycle.State == OperatorLifecycleState.Initialized)
				driving[self] = global::TrainManager.TrainManagerBase.PlayerTrain;
			/* A train this client no longer drives carries no pass. */
			foreach (int gone in Passing.Keys.Where(id => !driving.ContainsKey(id)).ToList())
				Passing.Remove(gone);
			foreach (KeyValuePair<int, global::TrainManager.Trains.TrainBase> held in driving)
				Direct(held.Key, held.Value, held.Key == self);
		}

		private static void Direct(int trainId, global::TrainManager.Trains.TrainBase train, bool own) {
			double stationZero;
			if (Passing.TryGetValue(trainId, out stationZero)) {
				// Keep the pass until the train has physically left the platform; 10 m is comfortably
				// past the stop position.
				if (train.RearCarTrackPosition > stationZero + 10.0) {
					if (train.NextStopSkipped != OpenBveApi.Trains.StopSkipMode.None)
						train.NextStopSkipped = OpenBveApi.Trains.StopSkipMode.None;
					Passing.Remove(trainId);
				}
				return;
			}

			TrainTimetableData timetable;
			if (!Timetables.TryGetValue(trainId, out timetable) || train.Station >= 0 || train.NextStopSkipped != OpenBveApi.Trains.StopSkipMode.None)
				return;
			int stationIndex;
			double ahead = AiDirector.NextStopAhead(train, double.PositiveInfinity, out stationIndex);
			if (double.IsNaN(ahead) || !Passes(timetable, stationIndex) || AiDirector.IsFinalStop(train, stationIndex))
				return;
			/* The next stop is a timetabled pass: skip it and hold the pass until the train has
			 * physically cleared the platform (see the guard above). */
			train.NextStopSkipped = OpenBveApi.Trains.StopSkipMode.StationPass;
			Passing[trainId] = ahead;
			MultiplayerTestMetrics.Emit("timetable_pass", new MultiplayerTestField("trainId", trainId), new MultiplayerTestField("stationIndex", stationIndex), new MultiplayerTestField("trackPosition", train.FrontCarTrackPosition));
			if (own)
				MultiplayerMessages.ShowBriefly("Timetable “" + timetable.Name + "”: pass " + Program.CurrentRoute.Stations[stationIndex].Name + " without stopping.", OpenBveApi.Colors.MessageColor.Orange);
		}

		/// <summary>Whether a timetable passes a route station: by index with a matching or empty name,
		/// or by a name that is unique on the route.</summary>
		internal static bool Passes(TrainTimetableData timetable, int stationIndex) {
			RouteManager2.Stations.RouteStation[] stations = Program.CurrentRoute.Stations;
			if (stationIndex < 0 || stationIndex >= stations.Length)
				return false;
			string name = stations[stationIndex].Name ?? string.Empty;
			foreach (TimetablePass pass in timetable.Passes) {
				if (pass.StationIndex == stationIndex && (string.IsNullOrEmpty(pass.StationName) || SameName(pass.StationName, name)))
					return true;
			}
			foreach (TimetablePass pass in timetable.Passes) {
				if (SameName(pass.StationName, name) && stations.Count(s => SameName(s.Name, name)) == 1)
					return true;
			}
			return false;
		}

		private static bool SameName(string a, string b) {
			return string.Equals((a ?? string.Empty).Trim(), (b ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase);
		}
	}

}
