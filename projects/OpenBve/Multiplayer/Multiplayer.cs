/*
 * Watches the player's train and each AI train driven from this game for passing a signal at
 * danger, and holds any train that does until a dispatcher's permit and an acknowledgement release
 * it. Each call to Update looks at the player's train (unless this game is the AI host), drops
 * watches on trains no longer driven here, adds watches on newly driven ones, and asks each
 * watch's SignalPassWatch for a verdict. A danger pass sends a CLIENT_SIGNAL_VIOLATION packet,
 * trips the SignalViolationReset, sets MultiplayerSignalHold and applies the emergency brake.
 * While a train is held, each Update re-applies the hold and advances its reset, and Permit,
 * Override and OperatorAcknowledge move it on from outside. All per-train state sits in Watch
 * objects: a fixed one with id -1 for the player's train and a dictionary of kept ones keyed by
 * train id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Multiplayer;
using Multiplayer.Data;
using Multiplayer.Diagnostics;
using OpenBveApi.Colors;
using OpenBveApi.Routes;
using OpenBveApi.Trains;
using TrainManager;
using TrainManager.Handles;
using TrainManager.Trains;
using Command = OpenBveApi.Interface.Translations.Command;

namespace OpenBve.Multiplayer
{
	/// <summary>
	/// All state is static, so Own and KeptWatches outlive a session until Reset clears them.
	/// </summary>
	internal static class SignalViolationMonitor
	{
		/// <summary>The player's train.</summary>
		private static readonly SignalViolationMonitor.Watch Own = new SignalViolationMonitor.Watch(-1);

		/// <summary>The kept AI trains, by train id.</summary>
		private static readonly Dictionary<int, SignalViolationMonitor.Watch> KeptWatches = new Dictionary<int, SignalViolationMonitor.Watch>();

		/// <summary>
		/// Only the player's train counts here; it is true from the trip until the release or a
		/// Reset.
		/// </summary>
		public static bool LockActive => Own.Violation.Held;

		public static SignalViolationStage Stage => Own.Violation.Stage;

		/// <summary>Forgets where the player's train is, after an event has moved it without it passing a section
		/// boundary.</summary>
		public static void Rebaseline()
		{
			Own.Passes.Rebaseline();
		}

		/// <summary>Forgets where a kept train is, after an event has moved it without it passing a section boundary.</summary>
		internal static void RebaselineKept(int trainId)
		{
			// An id with no watch is ignored, so this is harmless for trains not driven from this
			// game.
			if (KeptWatches.TryGetValue(trainId, out SignalViolationMonitor.Watch w))
			{
				w.Passes.Rebaseline();
			}
		}

		/// <summary>A train has been coupled or decoupled, so it is a different length now. Forgets where it is, and
		/// logs what it is now.</summary>
		internal static void ConsistChanged(TrainBase train)
		{
			if (train == null) {
				return;
			}
			if (train == TrainManagerBase.PlayerTrain) {
				Rebaseline();
			}
			// Every kept watch is checked, because the train passed in is matched by instance
			// against each driven train rather than looked up by id.
			foreach (KeyValuePair<int, SignalViolationMonitor.Watch> kept in KeptWatches) {
				if (HeldTrains.DrivenTrain(kept.Key) == train) {
					kept.Value.Passes.Rebaseline();
				}
			}
			// Each car gives its key, with "r" added when reversed; for cars 3 and 4 with the
			// second reversed this is "3,4r".
			string cars = string.Join(",", train.Cars.Select(c => c.CarKey.ToString(System.Globalization.CultureInfo.InvariantCulture) + (c.Reversed ? "r" : "")));
			Program.FileSystem.AppendToLogFile("multiplayer: consist changed: " + (train == TrainManagerBase.PlayerTrain ? "the player's train" : "train " + Program.TrainManager.Trains.IndexOf(train)) + " is " + train.Cars.Length + " cars (" + cars + "), in sections " + SectionsHeldBy(train) + ", section " + train.CurrentSectionIndex + ", limit " + train.CurrentSectionLimit.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + ".");
			if (MultiplayerTestAutomation.HasScenario) {
				MultiplayerTestAutomation.EmitConsistSnapshot("consist_changed");
			}
		}

		/// <summary>The first and last sections a train lies in.</summary>
		private static string SectionsHeldBy(TrainBase train)
		{
			// Scans every section and keeps the first and last index that hold the train; for a
			// train in sections 4, 5 and 6 it gives "4-6", in section 4 alone "4", and in none
			// "none". Gaps between the two are not shown.
			RouteManager2.SignalManager.Section[] sections = Program.CurrentRoute?.Sections;
			int head = -1;
			int tail = -1;
			for (int i = 0; sections != null && i < sections.Length; i++) {
				if (sections[i] == null || !sections[i].Exists(train)) {
					continue;
				}
				if (head < 0) {
					head = i;
				}

				tail = i;
			}

			if (head < 0) {
				return "none";
			}
			return head == tail ? head.ToString(System.Globalization.CultureInfo.InvariantCulture) : head.ToString(System.Globalization.CultureInfo.InvariantCulture) + "-" + tail.ToString(System.Globalization.CultureInfo.InvariantCulture);
		}

		/// <summary>Forgets everything.</summary>
		public static void Reset()
		{
			// Read before Forget, which resets the violation and would make this false.
			bool wasHeld = Own.Violation.Held;
			Forget(Own, TrainManagerBase.PlayerTrain);
			if (wasHeld) {
				Program.FileSystem.AppendToLogFile("multiplayer: signal violation forgotten with the session, the train still held.");
				MultiplayerMessages.ClearHoldNotices();
			}

			// The values are copied to a list first; the dictionary itself is only cleared once
			// every kept hold has been taken off.
			foreach (SignalViolationMonitor.Watch w in KeptWatches.Values.ToList()) {
				Forget(w, w.HeldTrain);
			}
			KeptWatches.Clear();
		}

		public static void Update()
		{
			// In AI host mode the player's train is not watched at all; only the kept trains are.
			if (!Program.MultiplayerAiHostMode) {
				Look(Own, TrainManagerBase.PlayerTrain);
			}

			// A train no longer driven from this game is let go.
			foreach (int id in KeptWatches.Keys.Where(id => !HeldTrains.IsDriving(id)).ToList()) {
				LetGo(id);
			}
			// A newly driven train gets a fresh watch on its first pass here and is looked at in
			// the same call.
			foreach (KeyValuePair<int, TrainBase> driven in HeldTrains.Driven) {
				if (!KeptWatches.TryGetValue(driven.Key, out SignalViolationMonitor.Watch w)) {
					w = new SignalViolationMonitor.Watch(driven.Key);
					KeptWatches[driven.Key] = w;
				}
				Look(w, driven.Value);
			}
		}

		/// <summary>The blocks a signal section shows and the rail ahead of a train, for the log and the report.</summary>
		private static string BlocksAt(TrainBase train, int sectionIndex)
		{
			// Describes the given section and the one after it; for section 7 it covers sections 7
			// and 8. A negative index fails the i >= 0 test at once, so only the train's own part
			// is written.
			RouteManager2.SignalManager.Section[] sections = Program.CurrentRoute?.Sections;
			StringBuilder sb = new StringBuilder();
			for (int i = sectionIndex; sections != null && i >= 0 && i <= sectionIndex + 1 && i < sections.Length; i++) {
				RouteManager2.SignalManager.Section s = sections[i];
				if (s == null) {
					continue;
				}
				if (sb.Length > 0) {
					sb.Append("; ");
				}
				sb.Append("section ").Append(i).Append(" at ").Append(s.TrackPosition.ToString("0", System.Globalization.CultureInfo.InvariantCulture)).Append(" m shows ").Append(s.CurrentAspect).Append(", held by ");
				AbstractTrain[] held = s.Trains;
				if (held == null || held.Length == 0) {
					sb.Append("nothing");
				} else {
					for (int h = 0; h < held.Length; h++) {
						if (h > 0) {
							sb.Append(", ");
						}
						// An occupant is named "itself" when it is the train being reported,
						// "train N" when found in the train list, and otherwise by its type name.
						int id = held[h] is TrainBase tb ? Program.TrainManager.Trains.IndexOf(tb) : -1;
						sb.Append(held[h] == train ? "itself" : id >= 0 ? "train " + id : held[h]?.GetType().Name ?? "null");
					}
				}
			}
			// The rail 0 span is added when the train has one, so the log shows where on the main
			// rail the train lies.
			bool claimed = train.TryGetRail0Span(out double claimFrom, out double claimTo);
			sb.Append("; the train: section ").Append(train.CurrentSectionIndex).Append(", limit ").Append(train.CurrentSectionLimit.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)).Append(", rails ").Append(train.FrontRail).Append('/').Append(train.RearRail).Append(claimed ? ", on rail 0 from " + claimFrom.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " to " + claimTo.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) : ", none of it on rail 0");
			return sb.ToString();
		}

		private static void Look(SignalViolationMonitor.Watch w, TrainBase train)
		{
			// A missing train or one without cars is skipped with its watch left as it was.
			if (train == null || train.Cars == null || train.Cars.Length == 0) {
				return;
			}

			// A held train is not checked for passes; it only has its hold kept up and its reset
			// advanced.
			if (w.Violation.Held) {
				Hold(w, train);
				return;
			}

			// A train whose head is not on rail 0 is not watched; it starts afresh once it is back.
			if (train.FrontRail != 0) {
				w.Passes.Rebaseline();
				return;
			}

			int section = train.CurrentSectionIndex;
			bool trainMovingBackwards = train.CurrentDirection == TrackDirection.Reverse;
			bool authorised = AuthorisedInto(w, section);
			// Standing at a zero limit in the section last seen, the authority may be for the neighbouring section in
			// the direction of travel: the next one forward, or the one behind when the train is driving backwards.
			if (!authorised && section >= 0 && section == w.Passes.LastSectionIndex && train.CurrentSectionLimit == 0)
			{
				authorised = AuthorisedInto(w, trainMovingBackwards ? section - 1 : section + 1);
			}

			// Any verdict not listed here is not a pass at danger and needs nothing done.
			switch (w.Passes.Look(section, train.CurrentSectionLimit, trainMovingBackwards, authorised)) {
				default:
					return;
				case SignalPassVerdict.PassedOnAuthority:
					// The watch has passed the signal on authority, so nothing is tripped; only
					// the log records it.
					Program.FileSystem.AppendToLogFile("multiplayer: " + (w.Kept ? "AI train " + w.TrainId : "the AI") + " passed signal section " + section + " at danger on a dispatcher's authority; no signal violation.");
					return;
				case SignalPassVerdict.PassedAtDanger:
					ReportViolation(w, train, section);
					return;
				case SignalPassVerdict.RanOn:
					// Running on into a section counts as a violation only when that section's
					// blank signal trips the train at its current speed and position.
					if (PassedTrippingBlankSignal(train, section)) {
						ReportViolation(w, train, section);
					}
					return;
			}
		}

		private static bool AuthorisedInto(SignalViolationMonitor.Watch w, int sectionIndex)
		{
			// A kept train is asked about by its own id; the player's train uses the separate
			// own-pass authority.
			return w.Kept ? AiDirector.AuthorisesKeptPass(w.TrainId, sectionIndex) : AiDirector.AuthorisesOwnPass(sectionIndex);
		}

		private static void Hold(SignalViolationMonitor.Watch w, TrainBase train)
		{
			// The hold is re-applied on every pass; an AI driver's handles are secured once the reset is permitted.
			PutHoldOn(w, train);
			// Taken before the reset update, so both the securing and the self-acknowledgement
			// below use the same reading.
			bool aiDriving = train.AI != null;
			if (aiDriving && w.Permitted) {
				SecureForAi(train);
			}

			// The speed and the handle state drive the reset: it reports Stopped once the train
			// stands and Released when a pending acknowledgement meets a safe brake.
			SignalViolationOutcome outcome = w.Violation.Update(train.CurrentSpeed, BrakeSafe(train));
			if (outcome == SignalViolationOutcome.Stopped && !w.Kept)
			{
				// Only the player's train gets the on-screen notice; a kept train is reported in
				// the log through NoteStage.
				MultiplayerMessages.ShowUntilMoving("Train held after a signal violation. Waiting for a dispatcher to permit the reset.", MessageColor.Red);
			}
			else if (outcome == SignalViolationOutcome.Released)
			{
				Release(w, train, SignalViolationText.ReleasedOnSafeBrake(w.Violation.OverriddenBy));
				// Returning here keeps a released train out of the lift note and the AI
				// acknowledgement; Release has already logged the stage.
				return;
			}
			NoteStage(w, outcome);
			NoteLift(w, train);

			// An AI driver acknowledges by itself once the reset is permitted and its handles are safe.
			if (aiDriving && w.Permitted && w.Violation.AiAcknowledge(BrakeSafe(train)) == SignalViolationOutcome.Released)
			{
				// The release text names the overriding dispatcher when an override finished the
				// reset, and otherwise the dispatcher who permitted it.
				Release(w, train,
					w.Violation.ReleasedBy == SignalViolationReleaser.Override
						? SignalViolationText.ReleasedOnSafeBrake(w.Violation.OverriddenBy)
						: SignalViolationText.AiReleased(w.Violation.PermittedBy));
			}
		}

		private static void NoteLift(SignalViolationMonitor.Watch w, TrainBase train)
		{
			// Logged once, when the zero limit the train was tripped at has been lifted while it is held.
			if (w.LiftNoted || w.LimitAtTrip != 0 || !(train.CurrentSectionLimit > 0))
			{
				return;
			}
			w.LiftNoted = true;
			Program.FileSystem.AppendToLogFile("multiplayer: the game lifted the danger limit of " + Of(w) + " to " + (train.CurrentSectionLimit * 3.6).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " km/h at its stand; the signal violation hold keeps it where it is.");
			MultiplayerTestMetrics.Emit("signal_violation_hold_lift", ("trainId", IdOf(w)), ("limitKph", train.CurrentSectionLimit * 3.6), ("speed", train.CurrentSpeed), ("stage", w.Violation.Stage.ToString()), ("trackPosition", train.FrontCarTrackPosition));
		}

		/// <summary>Lets the player's train make its reset, on a dispatcher's word.</summary>
		public static SignalViolationOutcome Permit(string dispatcherName)
		{
			return Permit(Own, TrainManagerBase.PlayerTrain, dispatcherName);
		}

		/// <summary>Lets a kept AI train make its reset, on a dispatcher's word.</summary>
		public static SignalViolationOutcome Permit(int trainId, string dispatcherName)
		{
			// An id with no kept watch leaves everything as it is and answers Unchanged.
			return KeptWatches.TryGetValue(trainId, out SignalViolationMonitor.Watch w) ? Permit(w, HeldTrains.DrivenTrain(trainId), dispatcherName) : SignalViolationOutcome.Unchanged;
		}

		private static SignalViolationOutcome Permit(SignalViolationMonitor.Watch w, TrainBase train, string dispatcherName)
		{
			if (train == null || train.Cars == null || train.Cars.Length == 0)
			{
				return SignalViolationOutcome.Unchanged;
			}
			// The dispatcher's name is turned into the attribution stored with the reset and used
			// in the log and metrics.
			string actor = PlayerName.Attribution(dispatcherName);
			SignalViolationOutcome outcome = w.Violation.Permit(actor, BrakeSafe(train));
			Program.FileSystem.AppendToLogFile("multiplayer: signal violation reset" + (w.Kept ? " of " + Of(w) : string.Empty) + " permitted by " + Named(actor) + ": " + outcome + ", now " + w.Violation.Stage + ".");
			MultiplayerTestMetrics.Emit("signal_violation_permitted", ("dispatcher", actor), ("outcome", outcome.ToString()), ("stage", w.Violation.Stage.ToString()), ("trainId", IdOf(w)));
			// The instruction is shown only to a person driving the player's train, with the
			// acknowledge key's name and a note when no key is assigned to it.
			if (outcome == SignalViolationOutcome.Authorized && !w.Kept && train.AI == null)
			{
				MultiplayerMessages.ShowUntilMoving(SignalViolationText.Authorized(actor, OperatingTimetableScreen.KeyName(Command.EmergencyStopToggle, null), !AcknowledgeMapped()), MessageColor.Orange);
			}
			NoteStage(w, outcome);
			return outcome;
		}

		/// <summary>Acknowledges the player's train's held signal violation on a dispatcher's behalf: OAO.</summary>
		public static SignalViolationOutcome Override(string dispatcherName)
		{
			return Override(Own, TrainManagerBase.PlayerTrain, dispatcherName);
		}

		/// <summary>Acknowledges a kept AI train's held signal violation on a dispatcher's behalf: OAO.</summary>
		public static SignalViolationOutcome Override(int trainId, string dispatcherName)
		{
			return KeptWatches.TryGetValue(trainId, out SignalViolationMonitor.Watch w) ? Override(w, HeldTrains.DrivenTrain(trainId), dispatcherName) : SignalViolationOutcome.Unchanged;
		}

		private static SignalViolationOutcome Override(SignalViolationMonitor.Watch w, TrainBase train, string dispatcherName)
		{
			if (train == null || train.Cars == null || train.Cars.Length == 0)
			{
				return SignalViolationOutcome.Unchanged;
			}
			string actor = PlayerName.Attribution(dispatcherName);
			// Whether the override releases at once or waits depends on the brake state passed in
			// here.
			SignalViolationOutcome outcome = w.Violation.Override(actor, BrakeSafe(train));
			Program.FileSystem.AppendToLogFile("multiplayer: signal violation" + (w.Kept ? " of " + Of(w) : string.Empty) + " acknowledged on the operator's behalf by " + Named(actor) + " (Operator Acknowledgment Override): " + outcome + ", now " + w.Violation.Stage + ".");
			MultiplayerTestMetrics.Emit("signal_violation_overridden", ("dispatcher", actor), ("outcome", outcome.ToString()), ("stage", w.Violation.Stage.ToString()), ("trainId", IdOf(w)));
			// Release does its own stage note, so the method returns early and skips the one
			// below.
			if (outcome == SignalViolationOutcome.Released)
			{
				Release(w, train, SignalViolationText.OverriddenReleased(actor));
				return outcome;
			}
			// A pending override is shown only on the player's train; a kept train's driver
			// secures the brake itself in Hold.
			if (outcome == SignalViolationOutcome.AcknowledgedPendingSafeBrake && !w.Kept)
			{
				MultiplayerMessages.ShowUntilMoving(SignalViolationText.OverriddenPendingSafeBrake(actor), MessageColor.Orange);
			}
			NoteStage(w, outcome);
			return outcome;
		}

		/// <summary>The driver acknowledges the player's train's own held signal violation.</summary>
		public static SignalViolationOutcome OperatorAcknowledge()
		{
			TrainBase train = TrainManagerBase.PlayerTrain;
			// Acknowledging needs a live connection and a player's train with cars; otherwise
			// nothing changes.
			if (Program.Connection == null || train == null || train.Cars == null || train.Cars.Length == 0)
			{
				return SignalViolationOutcome.Unchanged;
			}

			SignalViolationOutcome outcome = Own.Violation.OperatorAcknowledge(BrakeSafe(train));
			MultiplayerTestMetrics.Emit("signal_violation_acknowledged", ("outcome", outcome.ToString()), ("stage", Own.Violation.Stage.ToString()), ("powerDriver", train.Handles.Power.Driver), ("brakeDriver", train.Handles.Brake.Driver), ("emergencyDriver", train.Handles.EmergencyBrake.Driver));
			if (outcome == SignalViolationOutcome.Released)
			{
				// A release can come from an earlier override that was waiting for a safe brake,
				// in which case the text credits the overriding dispatcher.
				Release(Own, train,
					Own.Violation.ReleasedBy == SignalViolationReleaser.Override
						? SignalViolationText.ReleasedOnSafeBrake(Own.Violation.OverriddenBy)
						: "Signal violation acknowledged - train released.");
			}
			else
			{
				// Refusal gives no text for some outcomes, and then nothing is shown.
				string refusal = SignalViolationText.Refusal(outcome);
				if (refusal != null)
				{
					MultiplayerMessages.ShowBriefly(refusal, MessageColor.Orange);
				}
			}
			return outcome;
		}

		/// <summary>Resumes watching a train this game has taken over, at the stage another game last reported.</summary>
		internal static void TakeOver(int trainId, TrainBase train, SignalViolationStage stage)
		{
			// A watch already kept for this id is replaced, so its hold comes off first; a hold is
			// kept only by the new watch.
			if (KeptWatches.TryGetValue(trainId, out SignalViolationMonitor.Watch old))
			{
				// Any hold this game had put on the train before is taken off.
				TakeHoldOff(old, old.HeldTrain);
			}

			SignalViolationMonitor.Watch w = new SignalViolationMonitor.Watch(trainId);
			KeptWatches[trainId] = w;
			// With no train, or a reported stage that does not resume as held, the fresh watch
			// stays unheld.
			if (train == null || w.Violation.Resume(stage) != SignalViolationOutcome.Held)
			{
				return;
			}
			// The current limit stands in as the trip limit, so NoteLift can still log a later
			// lift for a resumed hold.
			w.LimitAtTrip = train.CurrentSectionLimit;
			PutHoldOn(w, train);
			Program.FileSystem.AppendToLogFile("multiplayer: " + Of(w) + " is taken over held for a signal violation at stage " + w.Violation.Stage + ", as its last report said; held here until a dispatcher permits the reset.");
			MultiplayerTestMetrics.Emit("signal_violation_resumed", ("trainId", trainId), ("stage", w.Violation.Stage.ToString()), ("value", (int)w.Violation.Stage), ("reported", (int)stage), ("speed", train.CurrentSpeed), ("trackPosition", train.FrontCarTrackPosition));
			NoteStage(w, SignalViolationOutcome.Held);
		}

		/// <summary>Forgets a kept train's watch, taking off any hold this game had put on it.</summary>
		internal static void LetGo(int trainId)
		{
			if (!KeptWatches.TryGetValue(trainId, out SignalViolationMonitor.Watch w))
			{
				return;
			}
			// Removed before the hold is taken off, so the next Update does not look at this train
			// again.
			KeptWatches.Remove(trainId);
			if (w.Violation.Held)
			{
				Program.FileSystem.AppendToLogFile("multiplayer: " + Of(w) + ", held for a signal violation at stage " + w.Violation.Stage + ", is no longer driven from this game; whichever game drives it next holds it as its last report says.");
			}
			TakeHoldOff(w, w.HeldTrain);
		}

		/// <summary>The signal violation stage of a kept train, None if it is not kept.</summary>
		internal static SignalViolationStage StageOf(int trainId)
		{
			return KeptWatches.TryGetValue(trainId, out SignalViolationMonitor.Watch w) ? w.Violation.Stage : SignalViolationStage.None;
		}

		/// <summary>Whether this game holds the named train on a signal violation; the player's train unless it is
		/// kept.</summary>
		internal static bool Holds(int trainId, bool kept)
		{
			if (!kept) {
				return Own.Violation.Held;
			}
			return KeptWatches.TryGetValue(trainId, out SignalViolationMonitor.Watch w) && w.Violation.Held;
		}

		/// <summary>If this game holds the named train on a signal violation, what it is holding it at: the stage and
		/// the signal it was at.</summary>
		internal static string HeldDetail(int trainId, bool kept)
		{
			// The player's train uses Own; an unknown kept id gives no watch and so no detail.
			SignalViolationMonitor.Watch w = kept ? (KeptWatches.TryGetValue(trainId, out SignalViolationMonitor.Watch k) ? k : null) : Own;
			if (w == null || !w.Violation.Held)
			{
				return null;
			}
			return SignalViolationText.AiHeld(w.Violation.Stage, w.SignalPosition);
		}

		/// <summary>Whether the driver has a key assigned to acknowledge, for the brake-demand text.</summary>
		public static bool AcknowledgeMapped()
		{
			// Checks the emergency-stop toggle command, which is the command this game uses to
			// acknowledge.
			return ControlDefaults.IsAssigned(Interface.CurrentControls, Command.EmergencyStopToggle);
		}

		/// <summary>Whether a train's handles count as safe for the reset.</summary>
		internal static bool BrakeSafe(TrainBase train)
		{
			// Combines the driver positions of power, emergency and brake, whether the brake is an
			// air brake, and the full service notch, into one test.
			return SignalViolationReset.IsSafeBrake(train.Handles.Power.Driver, train.Handles.EmergencyBrake.Driver, train.Handles.Brake.Driver, train.Handles.Brake is AirBrakeHandle, FullServiceNotch(train));
		}

		private static int FullServiceNotch(TrainBase train)
		{
			return SignalViolationReset.FullServiceNotch(train.Handles.Brake.MaximumNotch, train.Handles.Brake.MaximumDriverNotch);
		}

		private static void SecureForAi(TrainBase train)
		{
			// Steps up only as far as needed: power off first, then full service braking, then the
			// emergency brake, checking BrakeSafe after each step.
			if (BrakeSafe(train))
			{
				return;
			}

			if (train.Handles.Power.Driver != 0)
			{
				train.Handles.Power.ApplyState(0, false, false);
			}
			if (BrakeSafe(train))
			{
				return;
			}

			// An air brake is moved to its Service state; a notched brake goes to the full service
			// notch from FullServiceNotch.
			if (train.Handles.Brake is AirBrakeHandle) {
				train.Handles.Brake.ApplyState(AirBrakeHandleState.Service);
			} else {
				train.Handles.Brake.ApplyState(FullServiceNotch(train), false, false);
			}
			// The emergency brake is applied only when the service brake was not enough and it is
			// not already on, and the cause is noted before it is applied.
			if (!BrakeSafe(train) && !train.Handles.EmergencyBrake.Driver) {
				EmergencyBrakeMonitor.Noting(train, EmergencyBrakeCause.VoltageLost);
				train.Handles.EmergencyBrake.Apply();
			}
		}

		/// <summary>Whether the section's blank signal trips the train at its speed and position.</summary>
		private static bool PassedTrippingBlankSignal(TrainBase train, int sectionIndex)
		{
			RouteManager2.SignalManager.Section[] sections = Program.CurrentRoute == null ? null : Program.CurrentRoute.Sections;
			// An index outside the route's sections, or no route, means no blank signal can trip
			// the train.
			if (sections == null || sectionIndex < 0 || sectionIndex >= sections.Length)
			{
				return false;
			}
			RouteManager2.SignalManager.Section section = sections[sectionIndex];
			return section != null && section.BlankSignalTripsTrain(train.CurrentSpeed, train.FrontCarTrackPosition);
		}

		/// <summary>Reports a signal violation of the player's train at once, without waiting for it to pass a danger
		/// signal.</summary>
		public static void ForceViolation()
		{
			TrainBase train = TrainManagerBase.PlayerTrain;
			// Nothing is forced while the player's train is already held, so a second trip cannot
			// stack on the first.
			if (Program.Connection == null || train == null || train.Cars == null || train.Cars.Length == 0 || LockActive)
			{
				return;
			}
			// The forced report names the section the player's train occupies, and that is the signal it is reported at.
			ReportViolation(Own, train, train.CurrentSectionIndex);
		}

		private static void ReportViolation(SignalViolationMonitor.Watch w, TrainBase train, int sectionIndex)
		{
			// The handles are read before the emergency brake is applied further down, so the
			// report shows what the driver had set when passing.
			int power = train.Handles.Power.Driver;
			int brake = train.Handles.Brake.Driver;
			int reverser = (int)train.Handles.Reverser.Driver;
			bool emergency = train.Handles.EmergencyBrake.Driver;
			// The speed is taken as a magnitude, so a train passing while reversing still reports
			// a positive speed.
			double speed = Math.Abs(train.CurrentSpeed);
			double position = train.FrontCarTrackPosition;
			// A valid section index gives the signal's own track position; otherwise the front
			// car's position is reported.
			if (sectionIndex >= 0 && Program.CurrentRoute != null && Program.CurrentRoute.Sections != null && sectionIndex < Program.CurrentRoute.Sections.Length) {
				position = Program.CurrentRoute.Sections[sectionIndex].TrackPosition;
			}

			SignalViolationData packet = new SignalViolationData {
				SignalPosition = position,
				SectionIndex = sectionIndex,
				SpeedBefore = speed,
				PowerNotch = power,
				BrakeNotch = brake,
				ReverserPosition = reverser,
				EmergencyBrakeApplied = emergency,
				HandleSummary = BuildHandleSummary(power, brake, reverser, emergency),
			};
			if (Program.Connection != null)
			{
				PacketBuilder builder = PacketBuilder.Init().SetType(PacketType.CLIENT_SIGNAL_VIOLATION);
				// For a kept train the packet first carries that train's client data from the
				// connection, or a new operator entry with its id, so the report names the AI
				// train rather than this game's player.
				if (w.Kept)
				{
					Program.Connection.Clients.TryGetValue(w.TrainId, out AllData kept);
					builder.AddData(kept?.ClientData ?? new ClientData {
						ID = w.TrainId,
						Type = ClientType.Operator,
					});
				}
				Program.Connection.SendData(builder.AddData(packet).Build());
			}

			// The trip comes after the packet is sent, and the hold and emergency brake follow it
			// in this order.
			w.Violation.Trip();
			w.SignalPosition = position;
			w.LimitAtTrip = train.CurrentSectionLimit;
			// Cleared so that a lift after this new trip is logged again.
			w.LiftNoted = false;
			PutHoldOn(w, train);
			train.Handles.EmergencyBrake.Apply();
			if (w.Kept)
			{
				Program.FileSystem.AppendToLogFile("multiplayer: " + Of(w) + " passed signal section " + sectionIndex + " at " + position.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " m at danger at " + (speed * 3.6).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " km/h (" + packet.HandleSummary + "); tripped, and held until a dispatcher permits the reset. " + BlocksAt(train, sectionIndex) + ".");
			}
			// BlocksAt is built a second time here, so the metric holds the section state after
			// the emergency brake was applied.
			MultiplayerTestMetrics.Emit("signal_violation_tripped", ("trainId", IdOf(w)), ("kept", w.Kept), ("aiDriving", train.AI != null), ("sectionIndex", sectionIndex), ("signalPosition", position), ("speed", speed), ("trackPosition", train.FrontCarTrackPosition), ("blocks", BlocksAt(train, sectionIndex)));
			// The stage note is taken with the BrakeDemand outcome, which is what a fresh trip
			// asks of the driver.
			NoteStage(w, SignalViolationOutcome.BrakeDemand);
			if (!w.Kept)
			{
				MultiplayerMessages.Show("Signal violation - emergency brake applied. The train is held until a dispatcher permits the reset.", MessageColor.Red);
			}
		}

		private static string BuildHandleSummary(int power, int brake, int reverser, bool emergency)
		{
			// Only the first that applies is named: emergency, then power, then brake, then
			// coasting. Power 3 with brake 2 gives "Power 3"; all zero with reverser 1 gives
			// "Coasting (Forward)".
			if (emergency)
			{
				return "Emergency brake";
			}
			if (power > 0)
			{
				return "Power " + power;
			}
			if (brake > 0)
			{
				return "Brake " + brake;
			}
			string direction = reverser > 0 ? "Forward" : reverser < 0 ? "Reverse" : "Neutral";
			return "Coasting (" + direction + ")";
		}

		private static void PutHoldOn(SignalViolationMonitor.Watch w, TrainBase train)
		{
			// When the watch was holding a different train instance, that one's flag is cleared
			// first, so each watch holds at most one train.
			if (w.HeldTrain != null && w.HeldTrain != train)
			{
				w.HeldTrain.MultiplayerSignalHold = false;
			}

			// The train is stored so that later calls can take the hold off even when they are not
			// given the train.
			w.HeldTrain = train;
			train.MultiplayerSignalHold = true;
		}

		private static void TakeHoldOff(SignalViolationMonitor.Watch w, TrainBase train)
		{
			// Clears the flag on a different train the watch still held, so that no stale hold is
			// left behind.
			if (w.HeldTrain != null && w.HeldTrain != train)
			{
				w.HeldTrain.MultiplayerSignalHold = false;
			}

			w.HeldTrain = null;
			if (train == null)
			{
				return;
			}

			// A train that was held waits for its power handle to be brought back to neutral.
			if (train.MultiplayerSignalHold && train.Handles.Power != null)
			{
				// Set only when the train really was held, so a train that was never held is not
				// made to wait for neutral.
				train.MultiplayerAwaitingNeutral = true;
			}

			train.MultiplayerSignalHold = false;
		}
		
		private static void Forget(SignalViolationMonitor.Watch w, TrainBase train)
		{
			w.Violation.Reset();
			// Falls back to the given train when the watch had no held train, so a Reset still
			// clears a flag on the player's train.
			TakeHoldOff(w, w.HeldTrain ?? train);
			w.NotedStage = SignalViolationStage.None;
			w.Passes.Rebaseline();
			// NaN marks that there is no trip; NoteLift relies on it to stay quiet.
			w.SignalPosition = double.NaN;
			w.LimitAtTrip = double.NaN;
			w.LiftNoted = false;
		}

		/// <summary>Everything a violation does to the train, undone: the hold off and the watch live again.</summary>
		private static void Release(SignalViolationMonitor.Watch w, TrainBase train, string message)
		{
			TakeHoldOff(w, train);
			// Rebaselining after the release makes the next Look start afresh at the train's stand
			// rather than reading it as a new pass.
			w.Passes.Rebaseline();
			if (!w.Kept)
			{
				MultiplayerMessages.ShowUntilMovingOrFor(message, MessageColor.Green);
			}
			string releasedByName;
			// Anything other than an override or the AI is logged as the operator.
			switch (w.Violation.ReleasedBy)
			{
				case SignalViolationReleaser.Override:
					releasedByName = "override";
					break;
				case SignalViolationReleaser.Ai:
					releasedByName = "ai";
					break;
				default:
					releasedByName = "operator";
					break;
			}
			Program.FileSystem.AppendToLogFile("multiplayer: signal violation" + (w.Kept ? " of " + Of(w) : string.Empty) + " released by the " + releasedByName + (w.Violation.ReleasedBy == SignalViolationReleaser.Override ? " of " + Named(w.Violation.OverriddenBy) : string.Empty) + ", the reset permitted by " + Named(w.Violation.PermittedBy) + "; power " + train.Handles.Power.Driver + ", brake " + train.Handles.Brake.Driver + (train.Handles.EmergencyBrake.Driver ? ", emergency brake" : string.Empty) + ".");
			MultiplayerTestMetrics.Emit("signal_violation_released", ("by", releasedByName), ("permittedBy", w.Violation.PermittedBy ?? string.Empty), ("overriddenBy", w.Violation.OverriddenBy ?? string.Empty), ("powerDriver", train.Handles.Power.Driver), ("brakeDriver", train.Handles.Brake.Driver), ("emergencyDriver", train.Handles.EmergencyBrake.Driver), ("trackPosition", train.FrontCarTrackPosition), ("trainId", IdOf(w)));
			// The release stage is noted last, after the log line, so the stage entry follows it.
			NoteStage(w, SignalViolationOutcome.Released);
		}

		private static void NoteStage(SignalViolationMonitor.Watch w, SignalViolationOutcome outcome)
		{
			// Only a change of stage is logged; repeated calls at the same stage write nothing,
			// which lets Hold call this on every pass.
			if (w.Violation.Stage == w.NotedStage)
			{
				return;
			}
			w.NotedStage = w.Violation.Stage;
			Program.FileSystem.AppendToLogFile("multiplayer: signal violation stage " + w.NotedStage + (w.Kept ? " of " + Of(w) : string.Empty) + " (" + outcome + ").");
			MultiplayerTestMetrics.Emit("signal_violation_stage", ("stage", w.NotedStage.ToString()), ("value", (int)w.NotedStage), ("outcome", outcome.ToString()), ("trainId", IdOf(w)));
		}

		private static string Of(SignalViolationMonitor.Watch w)
		{
			return w.Kept ? "AI train " + w.TrainId : "the player's train";
		}

		private static int IdOf(SignalViolationMonitor.Watch w)
		{
			// The player's train is reported under the connection's own client id, or -1 with no
			// connection or data.
			return w.Kept ? w.TrainId : Program.Connection?.Data?.ID ?? -1;
		}

		private static string Named(string dispatcher)
		{
			// An empty or null name is logged as "a dispatcher", and any other name in quotes.
			return string.IsNullOrEmpty(dispatcher) ? "a dispatcher" : "'" + dispatcher + "'";
		}

		/// <summary>The watch on one train: its passes, its violation and the hold put on it.</summary>
		private sealed class Watch
		{
			internal readonly int TrainId;
			/// <summary>
			/// Each watch owns its own pass tracker and reset state; neither is shared between
			/// trains.
			/// </summary>
			internal readonly SignalPassWatch Passes = new SignalPassWatch();
			internal readonly SignalViolationReset Violation = new SignalViolationReset();
			/// <summary>
			/// The train instance that carries this watch's MultiplayerSignalHold, or null when
			/// nothing is held.
			/// </summary>
			internal TrainBase HeldTrain;
			/// <summary>
			/// The last stage logged, compared in NoteStage to log only changes.
			/// </summary>
			internal SignalViolationStage NotedStage;
			/// <summary>
			/// NaN until a trip or takeover sets them; LimitAtTrip is what NoteLift compares
			/// against 0.
			/// </summary>
			internal double SignalPosition = double.NaN;
			internal double LimitAtTrip = double.NaN;
			internal bool LiftNoted;

			internal Watch(int trainId)
			{
				TrainId = trainId;
			}

			/// <summary>
			/// Zero and above are kept AI trains; only Own uses -1.
			/// </summary>
			internal bool Kept => TrainId >= 0;
			/// <summary>
			/// True in the three stages after a dispatcher's permit, which are when an AI driver
			/// may secure its brake and acknowledge on its own.
			/// </summary>
			internal bool Permitted => Violation.Stage == SignalViolationStage.ResetAuthorized || Violation.Stage == SignalViolationStage.AwaitingOperatorAcknowledgment || Violation.Stage == SignalViolationStage.AcknowledgedAwaitingSafeBrake;
		}
	}
}
