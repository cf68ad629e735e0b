using System;
using System.Collections.Generic;
using System.Linq;

namespace Multiplayer.Data
{
	/// <summary>The dispatcher's consist operations running on one server, in the order they were begun.</summary>
	public sealed class ConsistOperationBook
	{
		private int lastSerial;
		/// <summary>
		/// Sent with every wire copy of the book.
		/// </summary>
		private readonly long sessionUnixMs;
		/// <summary>
		/// Guards the operation list and the serial counter. Every read and change of either goes
		/// through it.
		/// </summary>
		private readonly object gate = new object();
		private readonly List<ConsistOperationData> operations = new List<ConsistOperationData>();

		public ConsistOperationBook(long sessionUnixMs)
		{
			this.sessionUnixMs = sessionUnixMs;
		}

		/// <summary>Start a step plan, or null when a train it names already has one running.</summary>
		public ConsistOperationData Begin(ConsistOperationData request, long nowUnixMs)
		{
			if (request == null) return null;
			ConsistOperationData op;
			int requests;
			lock (gate)
			{
				// Copied on the way in and again on the way out, so neither the caller's request
				// nor the returned object is the one the book keeps.
				op = request.Copy();
				// The check and the add share one lock, so two begins for the same train cannot
				// both pass. A refused begin returns before a serial is taken, so refused begins
				// never use up a number.
				foreach (int trainId in TrainsOf(op)) if (ActiveUnderGate(trainId) != null) return null;
				// Serials start at 1 and rise by one with each accepted begin. Serial lookups rely
				// on each serial being unique.
				op.Serial = ++lastSerial;
				op.CreatedUnixMs = nowUnixMs;
				op.StepIndex = 0;
				op.AuthorizedBy = op.HeldBy = op.Reason = string.Empty;
				op.AuthorizedUnixMs = 0;
				op.History = new List<ConsistHistoryData>();
				foreach (ConsistStepData step in op.Steps)
				{
					step.Status = ConsistStepStatus.Pending;
					step.Leg = step.Attempts = step.RecoupleSerial = step.UncoupleSerial = 0;
					step.SeparatedId = -1;
					step.Detail = step.Reason = string.Empty;
					step.StartedUnixMs = step.DoneUnixMs = 0;
					foreach (ConsistLegData leg in step.Legs)
					{
						leg.Status = ConsistStepStatus.Pending;
						leg.StartedUnixMs = leg.DoneUnixMs = 0;
					}
				}
				requests = 0;
				foreach (ConsistRequestData entry in op.Requests)
				{
					// Request ids are renumbered 1 to n in list order, whatever the caller sent.
					entry.Id = ++requests;
					entry.State = ConsistRequestState.Requested;
					entry.RequestedUnixMs = nowUnixMs;
					entry.AnsweredUnixMs = entry.RestoredUnixMs = 0;
					entry.By = string.Empty;
				}
				Move(op, ConsistOperationStatus.AwaitingAuthorization, "Planned: " + ConsistOperationRules.Describe(op, op.TrainName) + ". Awaiting a dispatcher's authorization.", nowUnixMs);
				operations.Add(op);
				Trim();
				op = op.Copy();
			}
			return op;
		}

		/// <summary>The trains an operation names: its own, its target's, and any a recouple step infers.</summary>
		public static IEnumerable<int> TrainsOf(ConsistOperationData op)
		{
			if (op == null) yield break;
			if (op.TrainId >= 0) yield return op.TrainId;
			if (op.TargetId >= 0 && op.TargetId != op.TrainId) yield return op.TargetId;
			// A plan with no step list names only its train and target.
			List<ConsistStepData> steps = op.Steps ?? new List<ConsistStepData>();
			for (int i = 0; i < steps.Count; i++)
			{
				ConsistStepData step = steps[i];
				if (step == null || step.Kind != ConsistStepKind.Recouple) continue;
				int inferred = ConsistOperationRules.TargetOf(op, i);
				// Inferred trains are skipped only when they equal the train or the target, so the
				// same inferred id may be yielded once per recouple step.
				if (inferred >= 0 && inferred != op.TrainId && inferred != op.TargetId) yield return inferred;
			}
		}

		/// <summary>One operation by its number, as a copy.</summary>
		public ConsistOperationData Get(int serial)
		{
			lock (gate) return operations.FirstOrDefault(o => o.Serial == serial)?.Copy();
		}

		/// <summary>The running operation that names a train, as a copy; null if there is none.</summary>
		public ConsistOperationData Active(int trainId)
		{
			lock (gate) return ActiveUnderGate(trainId)?.Copy();
		}

		/// <summary>The operations not yet over, as copies, oldest first.</summary>
		public List<ConsistOperationData> InHand()
		{
			lock (gate) return operations.Where(o => ConsistOperationRules.IsActive(o.Status)).Select(o => o.Copy()).ToList();
		}

		/// <summary>The whole book for the wire: every operation still being kept, as copies.</summary>
		/// <remarks>
		/// Finished ones ride along until <see cref="Begin"/> trims them, so a read never changes the book.
		/// </remarks>
		public ConsistOperationsData ToWire()
		{
			lock (gate) return new ConsistOperationsData
			{
				SessionUnixMs = sessionUnixMs,
				Operations = operations.Select(o => o.Copy()).ToList(),
			};
		}

		/// <summary>A change under the lock; null result is <paramref name="refusal"/>, non-null is the changed copy.</summary>
		public ConsistOperationData Change(int serial, Func<ConsistOperationData, string> change, out string refusal)
		{
			lock (gate)
			{
				ConsistOperationData op = operations.FirstOrDefault(o => o.Serial == serial);
				if (op == null)
				{
					refusal = "There is no consist operation by that number.";
					return null;
				}
				// The delegate edits the stored operation in place, so a refusal returned after a
				// partial edit would leave that edit standing. Every delegate here checks its
				// refusals before it writes anything.
				refusal = change(op);
				return refusal == null ? op.Copy() : null;
			}
		}

		/// <summary>
		/// Moves a plan awaiting authorization to running at its first step.
		/// </summary>
		public ConsistOperationData Authorize(int serial, string by, long nowUnixMs, out string refusal)
		{
			return Change(serial, op =>
			{
				string why = ConsistOperationRules.AuthorizeRefusal(op);
				if (why != null) return why;
				op.AuthorizedBy = Who(by);
				op.AuthorizedUnixMs = nowUnixMs;
				// This reads Steps[0], so an operation being authorized must have at least one
				// step.
				Move(op, ConsistOperationStatus.Running, "Authorized by " + op.AuthorizedBy + ": step 1 of " + op.Steps.Count + ", " + ConsistOperationRules.StepWords(op.Steps[0], 0) + ".", nowUnixMs);
				return null;
			}, out refusal);
		}

		/// <summary>Deny an operation that is not yet under way; nothing moved for it, nothing to undo.</summary>
		public ConsistOperationData Deny(int serial, string by, string reason, long nowUnixMs, out string refusal)
		{
			return Change(serial, op =>
			{
				string why = ConsistOperationRules.DenyRefusal(op);
				if (why != null) return why;
				op.Reason = "Denied by " + Who(by) + (string.IsNullOrEmpty(reason) ? "." : ": " + reason);
				EndRequests(op, nowUnixMs);
				foreach (ConsistStepData step in op.Steps) step.Status = ConsistStepStatus.Skipped;
				Move(op, ConsistOperationStatus.Denied, op.Reason + " Nothing moved for it.", nowUnixMs);
				return null;
			}, out refusal);
		}

		/// <summary>Hold the operation exactly where it stands; only <c>Resume</c> goes on with it.</summary>
		public ConsistOperationData Hold(int serial, string by, bool underWay, long nowUnixMs, out string refusal)
		{
			return Change(serial, op =>
			{
				string why = ConsistOperationRules.HoldRefusal(op, underWay);
				if (why != null) return why;
				op.HeldBy = Who(by);
				ConsistStepData step = op.Current;
				if (step != null && step.Status != ConsistStepStatus.Done)
				{
					step.Status = ConsistStepStatus.Held;
					// Only the leg actually running is held. The bound check keeps a leg index
					// past the end from throwing.
					if (step.Kind == ConsistStepKind.Move && step.Leg < step.Legs.Count && step.Legs[step.Leg].Status == ConsistStepStatus.Running)
						step.Legs[step.Leg].Status = ConsistStepStatus.Held;
				}
				Move(op, ConsistOperationStatus.Held, "Held by " + op.HeldBy + " where it stands, at step " + (op.StepIndex + 1) + ": Resume goes on with it.", nowUnixMs);
				return null;
			}, out refusal);
		}

		/// <summary>Let the step in hand finish, then stop at its end rather than taking a next one.</summary>
		public ConsistOperationData Pause(int serial, string by, long nowUnixMs, out string refusal)
		{
			return Change(serial, op =>
			{
				string why = ConsistOperationRules.PauseRefusal(op);
				if (why != null) return why;
				op.HeldBy = Who(by);
				Move(op, ConsistOperationStatus.Paused, "Paused by " + op.HeldBy + ": the step in hand goes on to its end; the next waits for Resume.", nowUnixMs);
				return null;
			}, out refusal);
		}

		/// <summary>
		/// Puts a held step, and its held leg, back to pending, then runs again from the same step.
		/// </summary>
		public ConsistOperationData Resume(int serial, string by, long nowUnixMs, out string refusal)
		{
			return Change(serial, op =>
			{
				string why = ConsistOperationRules.ResumeRefusal(op);
				if (why != null) return why;
				ConsistStepData step = op.Current;
				if (step != null && step.Status == ConsistStepStatus.Held)
				{
					step.Status = ConsistStepStatus.Pending;
					if (step.Kind == ConsistStepKind.Move && step.Leg < step.Legs.Count && step.Legs[step.Leg].Status == ConsistStepStatus.Held) step.Legs[step.Leg].Status = ConsistStepStatus.Pending;
				}
				op.HeldBy = string.Empty;
				Move(op, ConsistOperationStatus.Running, "Resumed by " + Who(by) + " at step " + (op.StepIndex + 1) + ".", nowUnixMs);
				return null;
			}, out refusal);
		}

		/// <summary>Give the plan up: its unfinished steps are skipped and any company requests ended.</summary>
		public ConsistOperationData Cancel(int serial, string by, bool underWay, long nowUnixMs, out string refusal)
		{
			return Change(serial, op =>
			{
				string why = ConsistOperationRules.CancelRefusal(op, underWay);
				if (why != null) return why;
				// A failed operation keeps its failure reason, and the history reads as the
				// failure being cleared.
				bool wasFailed = op.Status == ConsistOperationStatus.Failed;
				if (!wasFailed) op.Reason = "Cancelled by " + Who(by) + ".";
				foreach (ConsistStepData step in op.Steps)
					if (step.Status != ConsistStepStatus.Done && step.Status != ConsistStepStatus.Failed) step.Status = ConsistStepStatus.Skipped;
				EndRequests(op, nowUnixMs);
				Move(op, ConsistOperationStatus.Cancelled, wasFailed ? "Failed, cleared by " + Who(by) + "." : "Cancelled by " + Who(by) + ": stopped and secured where it stands.", nowUnixMs);
				return null;
			}, out refusal);
		}

		/// <summary>Replace the unfinished move steps of a live operation's plan with those of a fresh one.</summary>
		/// <remarks>
		/// Only the stretch not yet done may change. Company requests that belong to a finished step, or to one the new
		/// plan does not touch, stay as they are. Replaced requests are ended, and the new plan's ones are appended under
		/// fresh numbers. The merged plan is checked whole before it takes the place of the old one.
		/// </remarks>
		public ConsistOperationData Reroute(int serial, string by, bool underWay, ConsistOperationData plan, long nowUnixMs, out string refusal)
		{
			return Change(serial, op =>
			{
				string why = ConsistOperationRules.RerouteRefusal(op, underWay);
				if (why != null) return why;
				// The step counts must match so that step i of the new plan lines up with step i
				// of the old one.
				if (plan == null || plan.Steps == null || plan.Steps.Count != op.Steps.Count) return "The new plan does not have the operation's steps.";
				// Work happens on a copy so that any refusal below leaves the stored operation
				// exactly as it was. Only after the merged plan passes its checks are its steps
				// and requests written back.
				ConsistOperationData merged = op.Copy();
				HashSet<int> replaced = new HashSet<int>();
				// Steps before the current one are never touched. A negative step index is treated
				// as 0.
				for (int i = Math.Max(0, op.StepIndex); i < op.Steps.Count; i++)
				{
					ConsistStepData step = merged.Steps[i];
					ConsistStepData next = plan.Steps[i];
					// Every step from the current one on must keep its kind, including steps that
					// are not moves and are left as they are.
					if (next == null || next.Kind != step.Kind) return "Step " + (i + 1) + " of the new plan is not a " + ConsistOperationRules.StepKindText(step.Kind) + ".";
					if (step.Kind != ConsistStepKind.Move || step.Status == ConsistStepStatus.Done) continue;
					step.Legs = (next.Legs ?? new List<ConsistLegData>()).Select(l => l.Copy()).ToList();
					foreach (ConsistLegData leg in step.Legs) leg.Status = ConsistStepStatus.Pending;
					step.Leg = 0;
					step.Rail = next.Rail;
					step.Position = next.Position;
					step.TrainMetres = next.TrainMetres;
					// A held step stays held, so Resume is still needed after a reroute.
					if (step.Status != ConsistStepStatus.Held) step.Status = ConsistStepStatus.Pending;
					replaced.Add(i);
				}
				why = ConsistOperationRules.StepsRefusal(merged);
				if (why != null) return why;
				foreach (ConsistRequestData request in merged.Requests.Where(r => replaced.Contains(r.Step) && r.State != ConsistRequestState.Restored))
				{
					// Granted requests are restored; the others are withdrawn.
					if (request.State != ConsistRequestState.Withdrawn) request.RestoredUnixMs = nowUnixMs;
					// Requests already restored were left out above. Withdrawn ones stay withdrawn
					// and keep their earlier time.
					request.State = request.State == ConsistRequestState.Granted ? ConsistRequestState.Restored : ConsistRequestState.Withdrawn;
				}
				// New ids continue after the highest one in use. With ids 1 to 5, the new plan's
				// requests become 6, 7 and so on, and a number is never reused even after earlier
				// requests are trimmed.
				int number = merged.Requests.Count == 0 ? 0 : merged.Requests.Max(r => r.Id);
				foreach (ConsistRequestData request in (plan.Requests ?? new List<ConsistRequestData>()).Where(r => r != null && replaced.Contains(r.Step)))
				{
					ConsistRequestData copied = request.Copy();
					copied.Id = ++number;
					copied.State = ConsistRequestState.Requested;
					copied.RequestedUnixMs = nowUnixMs;
					copied.By = string.Empty;
					copied.AnsweredUnixMs = copied.RestoredUnixMs = 0;
					merged.Requests.Add(copied);
				}
				// Only the newest 32 requests are kept. With 35, the first 3 are dropped.
				if (merged.Requests.Count > 32) merged.Requests = merged.Requests.Skip(merged.Requests.Count - 32).ToList();
				op.Steps = merged.Steps;
				op.Requests = merged.Requests;
				// At most 24 notes are kept from the new plan.
				op.Notes = (plan.Notes ?? new List<string>()).Take(24).ToList();
				op.Routing = plan.Routing;
				// This is a note, not a move, so a reroute never changes the operation's status.
				Note(op, "Rerouted by " + Who(by) + ": " + string.Join("; ", replaced.OrderBy(i => i).Select(i => ConsistOperationRules.StepWords(op.Steps[i], i))) + ".", nowUnixMs);
				return null;
			}, out refusal);
		}

		/// <summary>Answer one of an operation's open company requests; on a grant of track protection, the sender declares the mode.</summary>
		public ConsistOperationData Answer(int serial, int requestId, bool grant, bool rightOfWay, ConsistProtectionMode mode, string by, long nowUnixMs, out string refusal)
		{
			return Change(serial, op =>
			{
				string why = ConsistOperationRules.AnswerRefusal(op, requestId, grant, rightOfWay);
				if (why != null) return why;
				ConsistRequestData request = op.Request(requestId);
				request.State = grant ? ConsistRequestState.Granted : ConsistRequestState.Denied;
				// A mode is kept only for a granted track protection. Every other answer records
				// the dispatcher mode.
				request.Mode = grant && request.Kind == ConsistRequestKind.Track0Protection ? mode : ConsistProtectionMode.Dispatcher;
				request.By = Who(by);
				request.AnsweredUnixMs = nowUnixMs;
				Note(op, (grant ? (rightOfWay ? "Right of way authorized" : "Granted") : "Denied") + " by " + request.By + ": " + ConsistOperationRules.RequestWords(request) + (grant && request.Kind == ConsistRequestKind.Track0Protection ? ", " + ConsistOperationRules.ModeText(request.Mode) : string.Empty) + ".", nowUnixMs);
				return null;
			}, out refusal);
		}

		/// <summary>Fail a live operation; nothing it already moved is undone, and the reason is what a dispatcher is handed.</summary>
		public ConsistOperationData Fail(int serial, string reason, long nowUnixMs)
		{
			// Refusals here are never shown to anyone. A null result only means nothing changed.
			string ignored;
			return Change(serial, op =>
			{
				if (!ConsistOperationRules.IsActive(op.Status)) return "over";
				op.Reason = string.IsNullOrEmpty(reason) ? "It could not be carried out." : reason;
				for (int i = 0; i < op.Steps.Count; i++)
				{
					ConsistStepData step = op.Steps[i];
					if (step.Status == ConsistStepStatus.Done) continue;
					// Only the step in hand is marked failed and carries the reason. The later
					// ones are skipped and done ones are kept.
					step.Status = i == op.StepIndex ? ConsistStepStatus.Failed : ConsistStepStatus.Skipped;
					if (i == op.StepIndex) step.Reason = op.Reason;
				}
				EndRequests(op, nowUnixMs);
				Move(op, ConsistOperationStatus.Failed, op.Reason, nowUnixMs);
				return null;
			}, out ignored);
		}

		/// <summary>Every step done; the operation is over.</summary>
		public ConsistOperationData Complete(int serial, string detail, long nowUnixMs)
		{
			string ignored;
			return Change(serial, op =>
			{
				if (!ConsistOperationRules.Authorized(op.Status)) return "not running";
				EndRequests(op, nowUnixMs);
				// The step index is set past the last step to mark every step as passed.
				op.StepIndex = op.Steps.Count;
				Move(op, ConsistOperationStatus.Completed, detail, nowUnixMs);
				return null;
			}, out ignored);
		}

		/// <summary>Hold a running operation where it stands for a reason; a waiting one only takes a new reason.</summary>
		public ConsistOperationData Wait(int serial, string reason, long nowUnixMs)
		{
			string ignored;
			return Change(serial, op =>
			{
				if (op.Status != ConsistOperationStatus.Running && op.Status != ConsistOperationStatus.Waiting) return "not running";
				// The same reason again is refused so that the history does not fill with repeated
				// entries.
				if (op.Status == ConsistOperationStatus.Waiting && op.Reason == reason) return "unchanged";
				op.Reason = reason ?? string.Empty;
				ConsistStepData step = op.Current;
				if (step != null && step.Status != ConsistStepStatus.Done) step.Status = ConsistStepStatus.Waiting;
				Move(op, ConsistOperationStatus.Waiting, "Holding where it stands: " + op.Reason, nowUnixMs);
				return null;
			}, out ignored);
		}

		/// <summary>Stop waiting; the operation runs again, and the detail replaces the hold's.</summary>
		public ConsistOperationData Unwait(int serial, string detail, long nowUnixMs)
		{
			string ignored;
			return Change(serial, op =>
			{
				if (op.Status != ConsistOperationStatus.Waiting) return "not waiting";
				op.Reason = string.Empty;
				ConsistStepData step = op.Current;
				if (step != null && step.Status == ConsistStepStatus.Waiting) step.Status = ConsistStepStatus.Pending;
				Move(op, ConsistOperationStatus.Running, detail, nowUnixMs);
				return null;
			}, out ignored);
		}

		/// <summary>Change what an operation says about itself, without touching what it is doing.</summary>
		public ConsistOperationData Detail(int serial, string detail, long nowUnixMs)
		{
			string ignored;
			return Change(serial, op =>
			{
				// An unchanged detail adds no history entry.
				if (op.Detail == (detail ?? string.Empty)) return "unchanged";
				Note(op, detail, nowUnixMs);
				return null;
			}, out ignored);
		}

		/// <summary>Every company request still open or standing is answered for: granted ones are restored, others withdrawn.</summary>
		public static void EndRequests(ConsistOperationData op, long nowUnixMs)
		{
			foreach (ConsistRequestData request in op.Requests ?? new List<ConsistRequestData>())
			{
				// Withdrawn and restored requests are left alone, so ending requests twice changes
				// nothing and keeps the first times.
				if (request.State == ConsistRequestState.Granted)
				{
					request.State = ConsistRequestState.Restored;
					request.RestoredUnixMs = nowUnixMs;
				}
				else if (request.State == ConsistRequestState.Requested || request.State == ConsistRequestState.Denied)
				{
					request.State = ConsistRequestState.Withdrawn;
					request.RestoredUnixMs = nowUnixMs;
				}
			}
		}

		/// <summary>
		/// Sets the status and its time, then records the change in the history.
		/// </summary>
		public static void Move(ConsistOperationData op, ConsistOperationStatus to, string detail, long nowUnixMs)
		{
			op.Status = to;
			op.StatusUnixMs = nowUnixMs;
			Note(op, detail, nowUnixMs);
		}

		public static void Note(ConsistOperationData op, string detail, long nowUnixMs)
		{
			op.Detail = detail ?? string.Empty;
			if (op.History == null) op.History = new List<ConsistHistoryData>();
			// Each entry records the status and step at the moment of the note. Past 32 entries,
			// index 1 is dropped rather than 0, so the first entry, the plan's own, is always
			// kept.
			op.History.Add(new ConsistHistoryData { Status = op.Status, Step = op.StepIndex, UnixMs = nowUnixMs, Detail = op.Detail });
			while (op.History.Count > 32) op.History.RemoveAt(1);
		}

		private static string Who(string by)
		{
			// An empty or null name is shown as a dispatcher.
			return string.IsNullOrEmpty(by) ? "a dispatcher" : by;
		}

		private ConsistOperationData ActiveUnderGate(int trainId)
		{
			if (trainId < 0) return null;
			// If more than one active operation names the train, the most recently begun one is
			// returned.
			return operations.LastOrDefault(o => ConsistOperationRules.IsActive(o.Status) && TrainsOf(o).Contains(trainId));
		}

		private void Trim()
		{
			List<ConsistOperationData> finished = operations.Where(o => !ConsistOperationRules.IsActive(o.Status)).ToList();
			// Finished operations are listed oldest first, because operations keep their begin
			// order. With 35 finished, the first 3 go. Active ones are never trimmed.
			for (int i = 0; i + 32 < finished.Count; i++) operations.Remove(finished[i]);
		}
	}
}
