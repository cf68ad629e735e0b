using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Multiplayer.Data
{
	/// <summary>The server's book of recouplings: at most one active recoupling per train, and a short memory of
	/// the finished ones. The server only moves a procedure when the game driving it says it has moved, and
	/// refuses the moves the statuses do not allow (see <see cref="RecoupleRules"/>).</summary>
	public sealed class RecoupleBook
	{
		private readonly object gate = new object();
		private readonly List<RecoupleData> recouples = new List<RecoupleData>();
		private readonly long sessionUnixMs;
		private int lastSerial;

		public RecoupleBook(long sessionUnixMs)
		{
			this.sessionUnixMs = sessionUnixMs;
		}

		/// <summary>A2: ask to recouple. The request is routed to the game running the requester, and
		/// refused while either train is already in a recoupling. Returns the new procedure, or null if
		/// it cannot be made.</summary>
		public RecoupleData Begin(RecoupleData request, int hostId, long nowUnixMs)
		{
			if (request == null) return null;
			lock (this.gate)
			{
				if (this.ActiveUnderGate(request.RequesterId) != null ||
				    this.ActiveUnderGate(request.TargetId) != null) return null;
				RecoupleData r = request.Copy();
				r.Serial = ++this.lastSerial;
				r.CreatedUnixMs = nowUnixMs;
				r.HostId = hostId;
				r.CouplingHostId = -1;
				// Whatever the requesting game wrote about itself is not believed: the server keeps one
				// truth per train, and the two games report on theirs.
				r.RequestedUnixMs = 0L;
				r.AuthorizedBy = r.BypassBy = r.Reason = string.Empty;
				r.AuthorizedUnixMs = r.BypassUnixMs = r.BypassRestoredUnixMs = 0L;
				r.BypassNeeded = r.BypassUsed = false;
				r.BypassSection = -1;
				r.BypassSignalPosition = double.NaN;
				r.Attempts = 0;
				r.DistanceMetres = double.NaN;
				r.Measurements = new RecoupleMeasurementsData();
				r.History = new List<RecoupleStepData>();
				r.AdapterApprovedBy = r.AdapterApproval == RecoupleAdapterApproval.Approved
					? r.By : string.Empty;
				r.AdapterApprovedUnixMs = r.AdapterApproval == RecoupleAdapterApproval.Approved
					? nowUnixMs : 0L;
				r.Coupling = null;
				r.RequesterEndStatus = r.TargetEndStatus = null;
				if (r.PostCab != RecouplePostCab.Selected)
				{
					r.PostCabCarKey = r.PostCabTrainId = -1;
				}
				r.PostCabFittedKey = -1;
				r.PostCabWords = string.Empty;
				Move(r, RecoupleStatus.AwaitingAuthorization,
				     "Sent to the game driving the requester (client " + hostId.ToString(CultureInfo.InvariantCulture) +
				     ") to check the safety conditions and raise the request.", nowUnixMs);
				this.recouples.Add(r);
				this.Trim();
				return r.Copy();
			}
		}

		/// <summary>The recoupling a train is in, if any.</summary>
		public RecoupleData Active(int trainId)
		{
			lock (this.gate) return this.ActiveUnderGate(trainId)?.Copy();
		}

		/// <summary>A recoupling by its ordinal, or null.</summary>
		public RecoupleData Get(int serial)
		{
			lock (this.gate) return this.recouples.FirstOrDefault(r => r.Serial == serial)?.Copy();
		}

		/// <summary>Every active recoupling, for the host that (re)connected.</summary>
		public List<RecoupleData> InHand()
		{
			lock (this.gate)
				return this.recouples.Where(r => RecoupleRules.IsActive(r.Status)).Select(r => r.Copy()).ToList();
		}

		/// <summary>A4: a dispatcher's authorisation. Refused unless the procedure is awaiting one.</summary>
		public RecoupleData Authorize(int serial, string by, long nowUnixMs, out string refusal)
		{
			lock (this.gate)
			{
				RecoupleData r = this.recouples.FirstOrDefault(x => x.Serial == serial);
				refusal = RecoupleRules.AuthorizeRefusal(r);
				if (refusal != null) return null;
				r.AuthorizedBy = string.IsNullOrEmpty(by) ? "a dispatcher" : by;
				r.AuthorizedUnixMs = nowUnixMs;
				Move(r, RecoupleStatus.Approaching,
				     "Authorized by " + r.AuthorizedBy + ": approaching the target at no more than " +
				     RecoupleRules.Mph(r.ApproachMph) + ".", nowUnixMs);
				return r.Copy();
			}
		}

		/// <summary>A4: a refusal, with the reason the show will carry.</summary>
		public RecoupleData Deny(int serial, string by, string reason, long nowUnixMs, out string refusal)
		{
			lock (this.gate)
			{
				RecoupleData r = this.recouples.FirstOrDefault(x => x.Serial == serial);
				refusal = RecoupleRules.DenyRefusal(r);
				if (refusal != null) return null;
				string who = string.IsNullOrEmpty(by) ? "a dispatcher" : by;
				r.Reason = "Denied by " + who + (string.IsNullOrEmpty(reason) ? "." : ": " + reason);
				Move(r, RecoupleStatus.Denied, r.Reason + " Nothing moved for it.", nowUnixMs);
				return r.Copy();
			}
		}

		/// <summary>B3: the dispatcher allowed the one signal the train could not have passed. Refused
		/// where the rules do not allow it.</summary>
		public RecoupleData AuthorizeBypass(int serial, string by, long nowUnixMs, out string refusal)
		{
			lock (this.gate)
			{
				RecoupleData r = this.recouples.FirstOrDefault(x => x.Serial == serial);
				refusal = RecoupleRules.BypassRefusal(r);
				if (refusal != null) return null;
				r.BypassBy = string.IsNullOrEmpty(by) ? "a dispatcher" : by;
				r.BypassUnixMs = nowUnixMs;
				return r.Copy();
			}
		}

		/// <summary>B3: the dispatcher approved the adapter. Refused where the rules do not allow it.</summary>
		public RecoupleData AuthorizeAdapter(int serial, string by, long nowUnixMs, out string refusal)
		{
			lock (this.gate)
			{
				RecoupleData r = this.recouples.FirstOrDefault(x => x.Serial == serial);
				refusal = RecoupleRules.AdapterAuthorizeRefusal(r);
				if (refusal != null) return null;
				r.AdapterApproval = RecoupleAdapterApproval.Approved;
				r.AdapterApprovedBy = string.IsNullOrEmpty(by) ? "a dispatcher" : by;
				r.AdapterApprovedUnixMs = nowUnixMs;
				return r.Copy();
			}
		}

		/// <summary>Records the coupling verdict and the status of both ends; null for the field. Kept on
		/// the procedure so a game that connects during it can be shown them. Returns the change, or null
		/// when nothing changed.</summary>
		public RecoupleData SetCoupling(int serial, CouplingVerdictData verdict,
			CouplerEndStatusData requesterEnd, CouplerEndStatusData targetEnd)
		{
			lock (this.gate)
			{
				RecoupleData r = this.recouples.FirstOrDefault(x => x.Serial == serial);
				if (r == null) return null;
				// A brake connection once verified is not taken back by a report that has not verified it.
				if (verdict != null && (r.Coupling?.BrakeConnection == BrakeConnectionState.Verified) &&
				    verdict.BrakeConnection == BrakeConnectionState.NotVerified)
				{
					verdict = verdict.Copy();
					verdict.BrakeConnection = BrakeConnectionState.Verified;
				}
				if (SameVerdict(r.Coupling, verdict) && SameEnd(r.RequesterEndStatus, requesterEnd) &&
				    SameEnd(r.TargetEndStatus, targetEnd)) return null;
				r.Coupling = verdict?.Copy();
				r.RequesterEndStatus = requesterEnd?.Copy();
				r.TargetEndStatus = targetEnd?.Copy();
				return r.Copy();
			}
		}

		/// <summary>Key-wise equality of two verdicts, for deciding whether a report changed anything.</summary>
		private static bool SameVerdict(CouplingVerdictData a, CouplingVerdictData b)
		{
			if (a == null || b == null) return ReferenceEquals(a, b);
			return a.Mechanical == b.Mechanical && a.AdapterRequired == b.AdapterRequired && a.AdapterKey == b.AdapterKey &&
			       a.AdapterOn == b.AdapterOn && a.Pneumatic == b.Pneumatic && a.Electrical == b.Electrical &&
			       a.BrakeConnection == b.BrakeConnection && a.ValvesOpen == b.ValvesOpen && a.Refusal == b.Refusal &&
			       a.Warning == b.Warning && a.Hint == b.Hint && a.EngineRefusal == b.EngineRefusal &&
			       a.OwnMechanical == b.OwnMechanical && a.OtherMechanical == b.OtherMechanical;
		}

		/// <summary>Key-wise equality of two ends' status, for deciding whether a report changed anything.</summary>
		private static bool SameEnd(CouplerEndStatusData a, CouplerEndStatusData b)
		{
			if (a == null || b == null) return ReferenceEquals(a, b);
			return a.TrainId == b.TrainId && a.End == b.End && a.CarKey == b.CarKey &&
			       a.CarRearEnd == b.CarRearEnd && a.Adapter == b.Adapter && a.Lock == b.Lock &&
			       a.Pending == b.Pending && a.PendingDueUnixMs == b.PendingDueUnixMs && a.Valve == b.Valve &&
			       a.Compatibility == b.Compatibility && a.Connection == b.Connection &&
			       a.Blocked == b.Blocked && a.Mechanical == b.Mechanical;
		}

		/// <summary>B3.16: records that a bypassed signal was restored. Once only. Returns the change, or
		/// null when it does not apply.</summary>
		public RecoupleData RestoreBypass(int serial, long nowUnixMs)
		{
			lock (this.gate)
			{
				RecoupleData r = this.recouples.FirstOrDefault(x => x.Serial == serial);
				if (r == null || r.BypassUnixMs <= 0L || r.BypassRestoredUnixMs > 0L) return null;
				r.BypassRestoredUnixMs = nowUnixMs;
				return r.Copy();
			}
		}

		/// <summary>A4/A7: the dispatcher stops an active procedure (Esc). Refused when there is nothing to stop.</summary>
		public RecoupleData Cancel(int serial, string by, long nowUnixMs, out string refusal)
		{
			lock (this.gate)
			{
				RecoupleData r = this.recouples.FirstOrDefault(x => x.Serial == serial);
				refusal = RecoupleRules.CancelRefusal(r);
				if (refusal != null) return null;
				string who = string.IsNullOrEmpty(by) ? "a dispatcher" : by;
				// A procedure that already failed keeps the reason it failed; one the dispatcher
				// stops gets his.
				bool was_failed = r.Status == RecoupleStatus.Failed;
				if (!was_failed) r.Reason = "Cancelled by " + who + ".";
				Move(r, RecoupleStatus.Cancelled, was_failed
					? "Failed, cleared by " + who + ": the trains are let go of."
					: "Cancelled by " + who + " before the coupling: stopped and secured where it stands.",
				     nowUnixMs);
				return r.Copy();
			}
		}

		/// <summary>A4: the dispatcher changed the proposal — approach speed, coupling speed, what follows
		/// the coupling. Refused except where paragraph A4 allows it.</summary>
		public RecoupleData Settings(int serial, RecoupleData settings, RecoupleTargetKind targetKind,
			bool requesterIsTfo, bool requesterDetached, out string refusal)
		{
			lock (this.gate)
			{
				RecoupleData r = this.recouples.FirstOrDefault(x => x.Serial == serial);
				// Only a change of an editable field counts, or the permission refusal would bite on a request
				// that changes nothing.
				bool changing = r != null && settings != null &&
				                (Math.Abs(settings.ApproachMph - r.ApproachMph) > 1e-6 ||
				                 settings.SignalPermission != r.SignalPermission ||
				                 Math.Abs(settings.CouplingMph - r.CouplingMph) > 1e-6);
				refusal = settings == null ? "No settings were given." : RecoupleRules.SettingsChangeRefusal(r, changing);
				if (refusal != null) return null;
				// Judged on a scratch copy, so a refusal leaves the procedure as it was.
				RecoupleData test = r.Copy();
				test.ApproachMph = settings.ApproachMph;
				test.CouplingMph = settings.CouplingMph;
				test.SignalPermission = settings.SignalPermission;
				test.PostControl = settings.PostControl;
				test.PostRoute = settings.PostRoute?.Copy();
				test.PostCab = settings.PostCab;
				test.PostCabTrainId = settings.PostCab == RecouplePostCab.Selected ? settings.PostCabTrainId : -1;
				test.PostCabCarKey = settings.PostCab == RecouplePostCab.Selected ? settings.PostCabCarKey : -1;
				refusal = RecoupleRules.SettingsRefusal(test, targetKind, requesterIsTfo, requesterDetached);
				if (refusal != null) return null;
				r.ApproachMph = test.ApproachMph;
				r.CouplingMph = test.CouplingMph;
				r.SignalPermission = test.SignalPermission;
				r.PostControl = test.PostControl;
				r.PostRoute = test.PostRoute;
				r.PostCab = test.PostCab;
				r.PostCabTrainId = test.PostCabTrainId;
				r.PostCabCarKey = test.PostCabCarKey;
				return r.Copy();
			}
		}

		/// <summary>Applies a figures-and-status report from a game running a procedure to the
		/// server's copy. Only the game driving it may report it, and only along a legal move.</summary>
		public RecoupleData Progress(int fromId, RecoupleData report, long nowUnixMs, out string refusal)
		{
			refusal = null;
			if (report == null)
			{
				refusal = "nothing reported";
				return null;
			}
			lock (this.gate)
			{
				RecoupleData r = this.recouples.FirstOrDefault(x => x.Serial == report.Serial && x.RequesterId == report.RequesterId);
				if (r == null)
				{
					refusal = "no such recoupling";
					return null;
				}
				if (r.HostId != fromId)
				{
					refusal = "recoupling #" + r.Serial + " is client " + r.HostId + "'s to run, not client " + fromId + "'s";
					return null;
				}
				if (!RecoupleRules.IsActive(r.Status))
				{
					refusal = "recoupling #" + r.Serial + " is " + RecoupleRules.StatusText(r.Status);
					return null;
				}
				bool moved = report.Status != r.Status;
				if (moved && !RecoupleRules.GameMayMove(r.Status, report.Status))
				{
					refusal = "a game does not move it from " + RecoupleRules.StatusText(r.Status) + " to " + RecoupleRules.StatusText(report.Status);
					return null;
				}
				bool figures = TakeFigures(r, report);
				// The post-cab fitting is taken when it is new or its words changed.
				if (report.PostCabFittedKey >= 0 && (report.PostCabFittedKey != r.PostCabFittedKey ||
				                                     (report.PostCabWords ?? string.Empty) != r.PostCabWords))
				{
					r.PostCabFittedKey = report.PostCabFittedKey;
					r.PostCabWords = report.PostCabWords ?? string.Empty;
					figures = true;
				}
				bool changed = moved || figures || r.Detail != (report.Detail ?? string.Empty);
				if (r.RequestedUnixMs <= 0L && r.Status == RecoupleStatus.AwaitingAuthorization &&
				    report.Conditions != null && report.Conditions.Count > 0)
				{
					r.RequestedUnixMs = nowUnixMs;
					changed = true;
				}
				if (!changed)
				{
					refusal = "unchanged";
					return null;
				}
				if (moved)
				{
					if (report.Status == RecoupleStatus.Failed)
					{
						r.Reason = string.IsNullOrEmpty(report.Reason) ? "The game running the procedure stopped it." : report.Reason;
					}
					Move(r, report.Status, report.Detail, nowUnixMs);
				}
				else
				{
					r.Detail = report.Detail ?? string.Empty;
				}
				return r.Copy();
			}
		}

		/// <summary>Copies the figures a report carries onto a recoupling's copy. The attempt count is
		/// never taken back down. Returns whether anything differing was found.</summary>
		private static bool TakeFigures(RecoupleData r, RecoupleData report)
		{
			bool changed = false;
			if (!Same(r.DistanceMetres, report.DistanceMetres, 0.05)) changed = true;
			r.DistanceMetres = report.DistanceMetres;
			r.RequesterEndPosition = report.RequesterEndPosition;
			r.TargetEndPosition = report.TargetEndPosition;
			if (r.RailIndex != report.RailIndex) changed = true;
			r.RailIndex = report.RailIndex;
			if (Math.Abs(r.RequesterSpeedKph - report.RequesterSpeedKph) > 0.2) changed = true;
			r.RequesterSpeedKph = report.RequesterSpeedKph;
			if (!(r.BypassNeeded && !report.BypassNeeded && (r.BypassUsed || report.BypassUsed)))
			{
				if (report.BypassNeeded != r.BypassNeeded || report.BypassSection != r.BypassSection) changed = true;
				r.BypassNeeded = report.BypassNeeded;
				r.BypassSection = report.BypassSection;
				r.BypassSignalPosition = report.BypassSignalPosition;
			}
			if (report.BypassUsed && !r.BypassUsed) changed = true;
			r.BypassUsed = r.BypassUsed || report.BypassUsed;
			if (report.Attempts > r.Attempts)
			{
				r.Attempts = report.Attempts;
				changed = true;
			}
			if (report.Conditions != null && report.Conditions.Count > 0)
			{
				// Bounded, so a garbled or hostile report cannot pad the book.
				List<RecoupleConditionData> kept = report.Conditions.Where(c => c != null).Take(16)
					.Select(c => c.Copy()).ToList();
				if (!SameConditions(r.Conditions, kept)) changed = true;
				// The compatible-models answer already on the procedure is kept ahead of the report's.
				RecoupleConditionData model = r.Conditions?.FirstOrDefault(c => c != null &&
					c.Kind == RecoupleConditionKind.CompatibleModels);
				if (model != null)
				{
					kept.RemoveAll(c => c.Kind == RecoupleConditionKind.CompatibleModels);
					kept.Insert(0, model.Copy());
				}
				r.Conditions = kept;
			}
			if (report.Measurements != null)
			{
				RecoupleMeasurementsData m = r.Measurements ?? new RecoupleMeasurementsData();
				RecoupleMeasurementsData rm = report.Measurements;
				changed |=
					Take(ref m.SafetyStopSpeedKph, rm.SafetyStopSpeedKph) |
					Take(ref m.SafetyStopGapMetres, rm.SafetyStopGapMetres) |
					Take(ref m.HandOffOffsetMetres, rm.HandOffOffsetMetres) |
					Take(ref m.ContactSpeedKph, rm.ContactSpeedKph) |
					Take(ref m.ContactGapMetres, rm.ContactGapMetres) |
					Take(ref m.PipeRequesterBeforeKpa, rm.PipeRequesterBeforeKpa) |
					Take(ref m.PipeTargetBeforeKpa, rm.PipeTargetBeforeKpa) |
					Take(ref m.PipeRequesterAfterKpa, rm.PipeRequesterAfterKpa) |
					Take(ref m.PipeTargetAfterKpa, rm.PipeTargetAfterKpa) |
					Take(ref m.PipeSpreadKpa, rm.PipeSpreadKpa) |
					Take(ref m.CylinderLowestRatio, rm.CylinderLowestRatio) |
					Take(ref m.TugSeconds, rm.TugSeconds) |
					Take(ref m.TugMovementMetres, rm.TugMovementMetres) |
					Take(ref m.TugGapBeforeMetres, rm.TugGapBeforeMetres) |
					Take(ref m.TugGapMaxMetres, rm.TugGapMaxMetres) |
					Take(ref m.TugGapMinMetres, rm.TugGapMinMetres) |
					Take(ref m.TugGapAfterMetres, rm.TugGapAfterMetres) |
					Take(ref m.CouplerMinMetres, rm.CouplerMinMetres) |
					Take(ref m.CouplerMaxMetres, rm.CouplerMaxMetres) |
					Take(ref m.ApproachSpeedKph, rm.ApproachSpeedKph) |
					Take(ref m.CouplingMaxSpeedKph, rm.CouplingMaxSpeedKph);
				if (rm.TugNotch > 0 && rm.TugNotch != m.TugNotch)
				{
					m.TugNotch = rm.TugNotch;
					changed = true;
				}
				if (rm.RequesterCars > 0 && rm.RequesterCars != m.RequesterCars)
				{
					m.RequesterCars = rm.RequesterCars;
					changed = true;
				}
				if (rm.TargetCars > 0 && rm.TargetCars != m.TargetCars)
				{
					m.TargetCars = rm.TargetCars;
					changed = true;
				}
				if (rm.CombinedCars > 0 && rm.CombinedCars != m.CombinedCars)
				{
					m.CombinedCars = rm.CombinedCars;
					changed = true;
				}
				// Which ends are moving towards one another. Kept with the gap it describes, and
				// only while something is being measured, so that a figure taken away when the two
				// trains part does not leave a previous measurement's direction behind.
				if (!double.IsNaN(rm.ContactGapMetres) ||
				    report.Status == RecoupleStatus.PreparingCoupling)
				{
					if (rm.RequesterEnd != m.RequesterEnd || rm.TargetEnd != m.TargetEnd)
					{
						m.RequesterEnd = rm.RequesterEnd;
						m.TargetEnd = rm.TargetEnd;
						changed = true;
					}
				}
				r.Measurements = m;
			}
			return changed;
		}

		/// <summary>Takes a reported figure unless it is missing or the same as the one already there.
		/// Returns whether it changed.</summary>
		private static bool Take(ref double field, double value)
		{
			if (double.IsNaN(value) || Same(field, value, 0.0001)) return false;
			field = value;
			return true;
		}

		private static bool SameConditions(List<RecoupleConditionData> a, List<RecoupleConditionData> b)
		{
			if (a == null || b == null) return ReferenceEquals(a, b);
			foreach (RecoupleConditionData c in b)
			{
				RecoupleConditionData o = a.FirstOrDefault(x => x != null && x.Kind == c.Kind);
				// The compatible-models verdict is an answer rather than a check and is not compared.
				if (c.Kind == RecoupleConditionKind.CompatibleModels) continue;
				if (o == null || o.State != c.State || o.Detail != c.Detail) return false;
			}
			return true;
		}

		/// <summary>The dispatcher's own answer to one of the conditions of a recoupling, placed ahead of
		/// the reported conditions in place of any of the same kind.</summary>
		public RecoupleData SetCondition(int serial, RecoupleConditionData condition)
		{
			lock (this.gate)
			{
				RecoupleData r = this.recouples.FirstOrDefault(x => x.Serial == serial);
				if (r == null || condition == null) return null;
				r.Conditions.RemoveAll(c => c == null || c.Kind == condition.Kind);
				r.Conditions.Insert(0, condition.Copy());
				return r.Copy();
			}
		}

		/// <summary>Moves a recoupling forward on the server's own authority. Refused when the procedure
		/// is already over.</summary>
		public RecoupleData MoveTo(int serial, RecoupleStatus to, string detail, long nowUnixMs)
		{
			lock (this.gate)
			{
				RecoupleData r = this.recouples.FirstOrDefault(x => x.Serial == serial);
				if (r == null || !RecoupleRules.IsActive(r.Status)) return null;
				if (r.Status != to) Move(r, to, detail, nowUnixMs);
				else r.Detail = detail ?? string.Empty;
				return r.Copy();
			}
		}

		/// <summary>Carries an explanation of what the game running the procedure is doing, without a
		/// status change. Refused when nothing would change.</summary>
		public RecoupleData Detail(int serial, string detail)
		{
			lock (this.gate)
			{
				RecoupleData r = this.recouples.FirstOrDefault(x => x.Serial == serial);
				if (r == null || r.Detail == (detail ?? string.Empty)) return null;
				r.Detail = detail ?? string.Empty;
				return r.Copy();
			}
		}

		/// <summary>The game running the procedure could not carry it out. Refused when already over.</summary>
		public RecoupleData Fail(int serial, string reason, long nowUnixMs)
		{
			lock (this.gate)
			{
				RecoupleData r = this.recouples.FirstOrDefault(x => x.Serial == serial);
				if (r == null || !RecoupleRules.IsActive(r.Status)) return null;
				r.Reason = string.IsNullOrEmpty(reason) ? "It could not be carried out." : reason;
				Move(r, RecoupleStatus.Failed, r.Reason, nowUnixMs);
				return r.Copy();
			}
		}

		/// <summary>Passes a recoupling to another game. Refused when the procedure is already over.
		/// Passing it to the same hosts changes nothing and reports nothing.</summary>
		public RecoupleData Rehost(int serial, int hostId, int couplingHostId)
		{
			lock (this.gate)
			{
				RecoupleData r = this.recouples.FirstOrDefault(x => x.Serial == serial);
				if (r == null || !RecoupleRules.IsActive(r.Status)) return null;
				if (r.HostId == hostId && r.CouplingHostId == couplingHostId) return null;
				r.HostId = hostId;
				r.CouplingHostId = couplingHostId;
				return r.Copy();
			}
		}

		/// <summary>Writes a measured figure onto a recoupling (paragraph E3.9). Refused, with null, when
		/// the recoupling is unknown or nothing is given to write.</summary>
		public RecoupleData Measure(int serial, Action<RecoupleMeasurementsData> write)
		{
			lock (this.gate)
			{
				RecoupleData r = this.recouples.FirstOrDefault(x => x.Serial == serial);
				if (r == null || write == null) return null;
				if (r.Measurements == null) r.Measurements = new RecoupleMeasurementsData();
				write(r.Measurements);
				return r.Copy();
			}
		}

		/// <summary>The active procedures the step allowance has run out on, with the reason the
		/// dispatcher is shown (paragraph A8).</summary>
		public List<KeyValuePair<RecoupleData, string>> Expired(long nowUnixMs)
		{
			List<KeyValuePair<RecoupleData, string>> expired = new List<KeyValuePair<RecoupleData, string>>();
			lock (this.gate)
			{
				foreach (RecoupleData r in this.recouples.Where(x => RecoupleRules.IsActive(x.Status)))
				{
					long age = nowUnixMs - r.StatusUnixMs;
					string reasons = null;
					// Once the request is raised, waiting for the dispatcher has no limit (paragraph A4).
					if (r.Status == RecoupleStatus.AwaitingAuthorization && r.RequestedUnixMs <= 0L && age > 30000L)
					{
						reasons = "The game driving the requester (client " + r.HostId +
						          ") did not raise the request within " + Seconds(30000L) + ".";
					}
					else if (r.Status == RecoupleStatus.SafetyStop && age > 180000L)
					{
						reasons = "The requester did not make its safety stop within " + Seconds(180000L) + ".";
					}
					else if (r.Status == RecoupleStatus.Aligning && age > 60000L)
					{
						reasons = "The two trains were not brought into one game within " + Seconds(60000L) + ".";
					}
					else if (r.Status == RecoupleStatus.CreepingToContact && age > 180000L)
					{
						reasons = "The trains were not coupled within " + Seconds(180000L) + ".";
					}
					else if ((r.Status == RecoupleStatus.PreparingCoupling ||
					          r.Status == RecoupleStatus.OpeningValves) && age > 60000L)
					{
						reasons = RecoupleRules.StatusText(r.Status) + " did not finish within " + Seconds(60000L) + ".";
					}
					else if (r.Status == RecoupleStatus.InstallingAdapter &&
					         age > RecoupleRules.AdapterStepWithinMs(CouplerAdapterAction.Install))
					{
						reasons = "The adapter was not fitted within " +
						          Seconds(RecoupleRules.AdapterStepWithinMs(CouplerAdapterAction.Install)) + ".";
					}
					else if (r.Status == RecoupleStatus.UnlockingAdapter &&
					         age > RecoupleRules.AdapterStepWithinMs(CouplerAdapterAction.Unlock))
					{
						reasons = "The adapter was not unlocked within " +
						          Seconds(RecoupleRules.AdapterStepWithinMs(CouplerAdapterAction.Unlock)) + ".";
					}
					else if ((r.Status == RecoupleStatus.Connected || r.Status == RecoupleStatus.BrakeValidation ||
					          r.Status == RecoupleStatus.TugTest || r.Status == RecoupleStatus.ValidatingConsist) &&
					         age > 60000L)
					{
						reasons = RecoupleRules.StatusText(r.Status) + " did not finish within " + Seconds(60000L) + ".";
					}
					else if (r.Status == RecoupleStatus.HandingOver && age > 120000L)
					{
						reasons = "The post-coupling control was not in place within " + Seconds(120000L) + ".";
					}
					if (reasons != null) expired.Add(new KeyValuePair<RecoupleData, string>(r.Copy(), reasons));
				}
			}
			return expired;
		}

		/// <summary>The whole book, for a connecting client — the history too.</summary>
		public RecoupleBookData ToWire()
		{
			lock (this.gate)
				return new RecoupleBookData
				{
					SessionUnixMs = this.sessionUnixMs,
					Recouples = this.recouples.Select(r => r.Copy()).ToList()
				};
		}

		private RecoupleData ActiveUnderGate(int trainId)
		{
			if (trainId < 0) return null;
			return this.recouples.LastOrDefault(r => RecoupleRules.IsActive(r.Status) &&
			                                         (r.RequesterId == trainId || r.TargetId == trainId));
		}

		private static void Move(RecoupleData r, RecoupleStatus to, string detail, long nowUnixMs)
		{
			r.Status = to;
			r.StatusUnixMs = nowUnixMs;
			r.Detail = detail ?? string.Empty;
			if (r.History == null) r.History = new List<RecoupleStepData>();
			RecoupleStepData last = r.History.LastOrDefault();
			if (last != null && last.Status == to) return;
			r.History.Add(new RecoupleStepData { Status = to, UnixMs = nowUnixMs, Detail = detail ?? string.Empty });
			while (r.History.Count > 20) r.History.RemoveAt(1);
		}

		/// <summary>Keeps only the 32 most recent finished procedures.</summary>
		private void Trim()
		{
			List<RecoupleData> inactive = this.recouples.Where(r => !RecoupleRules.IsActive(r.Status)).ToList();
			for (int i = 0; i + 32 < inactive.Count; i++) this.recouples.Remove(inactive[i]);
		}

		private static bool Same(double a, double b, double within)
		{
			return double.IsNaN(a) ? double.IsNaN(b) : !double.IsNaN(b) && Math.Abs(a - b) < within;
		}

		private static string Seconds(long ms)
		{
			return (ms / 1000L).ToString(CultureInfo.InvariantCulture) + " s";
		}
	}
}
