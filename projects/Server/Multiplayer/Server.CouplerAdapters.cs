using System;
using System.Collections.Generic;
using System.Linq;
using Multiplayer;
using Multiplayer.Data;
using Server.Logging;
using DataPacket = Multiplayer.Data.Packet;


namespace Server.Multiplayer
{
	internal partial class Server
	{
		/// <summary>Resolves an active mechanical failure: the book records the separation, the adapters of
		/// the separated cars go with them, the dispatchers and the log are told, and the train's active
		/// recoupling and consist operation are failed.</summary>
		void MechanicalSeparation(int trainId, ConsistChangeData change, CouplerFailureBook.Order order, long nowMs)
		{
			CouplerJointData joint = order.Joint;
			string title = "Mechanical Failure – Separation of Coupled cars";
			/* the book first, so every answer printed below shows the failure */
			{
				lock (this.couplerGate)
				{
					this.Couplers.Separated(order.Serial, trainId, change.OtherId,
						change.SeparationOpen, nowMs);
					this.Couplers.Uncoupled(trainId, change.Remaining?.CarMap, change.OtherId,
						change.Other?.CarMap, change.Sequence);
				}
			}
			/* adapters ride their cars: the separation removes theirs from whichever book their car now rides */
			this.AdaptersUncoupled(trainId, change, nowMs);

			RecoupleData recouple = this.Recouples.Active(trainId);
			ConsistOperationData operation = this.ConsistOperations.Active(trainId);
			string runId = this.RunIdOf(trainId);
			CouplerFailureData report = new CouplerFailureData
			{
				Serial = order.Serial,
				JointSerial = joint.Serial,
				TrainId = trainId,
				TrainName = this.PlainName(trainId),
				SeparatedId = change.OtherId,
				SeparatedName = change.OtherId >= 0 ? this.PlainName(change.OtherId) : string.Empty,
				RunId = runId,
				FrontKey = joint.FrontKey,
				RearKey = joint.RearKey,
				FrontCar = joint.FrontCar,
				RearCar = joint.RearCar,
				Type = order.Type,
				Event = joint.Event,
				CoupledBy = joint.CoupledBy,
				CoupledUnixMs = joint.CoupledUnixMs,
				Speed = change.SpeedAtSeparation,
				Position = change.Remaining?.Position ?? double.NaN,
				Rail = change.Remaining?.FrontRail ?? -1,
				UnixMs = nowMs,
				ValvesOpen = joint.ValvesOpen,
				PipeCharged = change.CouplerPipeCharged,
				PipeAheadKpa = change.CouplerPipeAheadKpa,
				PipeBehindKpa = change.CouplerPipeBehindKpa,
				PressureLossEmergency = change.SeparationOpen,
				RemainingEmergency = change.SeparationOpen || (change.Remaining?.EmergencyBrake ?? false),
				SeparatedEmergency = change.SeparationOpen || (change.Other?.EmergencyBrake ?? false),
				Text = "Mechanical Failure – Separation of Coupled cars",
				Detail = CouplerRules.Detail(order.Type, change.Remaining?.FrontRail ?? -1, change.Remaining?.Position ?? double.NaN,
					change.SpeedAtSeparation, nowMs, joint.ValvesOpen, change.CouplerPipeCharged,
					change.CouplerPipeAheadKpa, change.CouplerPipeBehindKpa),
				RecoupleSerial = recouple?.Serial ?? joint.RecoupleSerial,
				OperationSerial = operation?.Serial ?? 0,
				Verified = joint.State == CouplerJointState.Verified,
				ConsistSequence = change.Sequence
			};
			this.BroadcastToDispatchers(PacketBuilder.Init().SetType(PacketType.CouplerFailure)
				.AddData(report).Build());

			string detached = change.SeparationOpen
				? "both sections held in emergency braking for the brake pipe separation (EMG ACTIVE)"
				: "no pressure-loss emergency (the brake pipe " + (joint.ValvesOpen ? "was not charged" : "was isolated at the joint")
					+ "): the remaining section's emergency brake " + (report.RemainingEmergency ? "on" : "off")
					+ ", the separated section secured " + (report.SeparatedEmergency ? "on its emergency brake" : "on its brakes");
			LogCritical($"[Coupler] {title.ToUpperInvariant()} #{order.Serial}: "
				+ $"{this.ConsistName(trainId)}, run '{ChatLog.OneLine(runId)}', "
				+ $"{CouplerRules.JointText(joint.FrontCar, joint.RearCar)} (keys {ConsistCars.DescribeKey(joint.FrontKey)}|{ConsistCars.DescribeKey(joint.RearKey)}, "
				+ $"joint #{joint.Serial}, {CouplerRules.StateText(joint.State)}, "
				+ $"coupled by {joint.CoupledBy}); the separated section is {this.ConsistName(change.OtherId)}. "
				+ $"{report.Detail} {Capital(detached)}. INTERNAL TYPE: {CouplerRules.TypeText(order.Type)}. "
				+ "The operator's alert names no cause.");

			if (recouple != null && RecoupleRules.IsActive(recouple.Status)
				&& recouple.Status != RecoupleStatus.CreepingToContact)
			{
				FailRecouple(recouple.Serial, $"{title} {CouplerRules.JointText(joint.FrontCar, joint.RearCar)}: "
					+ "both sections stopped and secured.");
			}
			if (operation != null)
			{
				FailOperation(operation.Serial, $"{title} {CouplerRules.JointText(joint.FrontCar, joint.RearCar)}"
					+ $" during step {operation.StepIndex + 1}: the operation stops; both sections stand secured for a dispatcher.", true);
			}
			this.AnnounceCouplers();
		}

		/// <summary>The timetabled run a train's failure belongs to: the train's own entry, then the
		/// held-train record the arrival keeps.</summary>
		string RunIdOf(int trainId)
		{
			lock (this.Timetables)
			{
				if (this.Timetables.TryGetValue(trainId, out TrainTimetableData entry)
					&& !string.IsNullOrEmpty(entry?.RunId))
				{
					return entry.RunId;
				}
			}
			return this.HeldTrains.Get(trainId)?.RunId ?? string.Empty;
		}

		/// <summary>Capitalises the first letter of a sentence fragment.</summary>
		static string Capital(string text)
		{
			return string.IsNullOrEmpty(text) ? text : char.ToUpperInvariant(text[0]) + text.Substring(1);
		}

		/// <summary>A fresh coupler adapter book, with the adapter timing and the mixed-type rule the
		/// test harness may set in the environment.</summary>
		static CouplerAdapterBook NewAdapterBook()
		{
			double overrideSeconds = double.TryParse(Environment.GetEnvironmentVariable("OBND_MP_TEST_ADAPTER_SECONDS"),
				System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double parsed)
				&& parsed >= 0.0 ? parsed : double.NaN;
			/* the test harness may allow or refuse mixed coupler types */
			string compatibility = Environment.GetEnvironmentVariable("OBND_MP_TEST_MIXED_TYPES");
			if (string.Equals(compatibility, "allow", StringComparison.OrdinalIgnoreCase))
			{
				CouplerAdapterRules.MixedTypesSupported = true;
			}
			else if (string.Equals(compatibility, "refuse", StringComparison.OrdinalIgnoreCase))
			{
				CouplerAdapterRules.MixedTypesSupported = false;
			}
			return new CouplerAdapterBook(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), overrideSeconds);
		}

		/// <summary>The adapter packet of the world as it stands.</summary>
		public DataPacket CouplerAdaptersPacket()
		{
			List<CouplerEndStatusData> ends;
			lock (this.adapterGate) ends = this.adapterEnds;
			return PacketBuilder.Init().SetType(PacketType.CouplerAdapters)
				.AddData(this.Adapters.ToWire(ends)).Build();
		}

		/// <summary>Sends every client the adapters of the world: each train's profile, the catalogue,
		/// the fitted adapters and the coupler end statuses.</summary>
		public void AnnounceAdapters()
		{
			this.Broadcast(this.CouplerAdaptersPacket());
		}

		/// <summary>A dispatcher's or client's request about an adapter.</summary>
		public void CouplerAdapterCommand(Connection from, CouplerAdapterCommandData command)
		{
			if (from?.Data?.ClientData == null || command == null) return;
			ClientType from_type = from.Data.ClientData.Type;
			long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
			if (from_type == ClientType.Dispatcher)
			{
				string actor = PlayerName.Attribution(command.By);
				string who = string.IsNullOrEmpty(actor) ? "a dispatcher" : "dispatcher '" + ChatLog.OneLine(actor) + "'";
				/* a profile is the world's: any dispatcher sets it, every client is told */
				if (command.Kind == CouplerAdapterCommandKind.Profiles)
				{
					this.AdapterProfiles(from, command, string.IsNullOrEmpty(actor) ? "a dispatcher" : actor, who);
					return;
				}
				/* an answer is the server's own: none is taken from a client */
				if (command.Kind == CouplerAdapterCommandKind.Result) return;
				this.AdapterStep(from, command, string.IsNullOrEmpty(actor) ? "a dispatcher" : "dispatcher " + actor,
					who, true, now);
				return;
			}
			if (from_type != ClientType.Operator) return;
			if (command.Kind == CouplerAdapterCommandKind.Profiles || command.Kind == CouplerAdapterCommandKind.Result) return;
			string userName = from.Data.OperatorData?.UserName ?? string.Empty;
			this.AdapterStep(from, command, string.IsNullOrEmpty(userName) ? "client " + from.Data.ClientData.ID : userName,
				$"'{ChatLog.OneLine(userName)}' (ID={from.Data.ClientData.ID})", false, now);
		}

		/// <summary>Answers the asking client with a refusal or with the note of what began.</summary>
		static void AnswerAdapter(Connection to, CouplerAdapterCommandData asked, string refusal, string note, string by)
		{
			to?.SendData(PacketBuilder.Init().SetType(PacketType.COUPLER_ADAPTER_COMMAND)
				.AddData(new CouplerAdapterCommandData
				{
					Kind = CouplerAdapterCommandKind.Result, ResultOf = asked.Kind, RequestId = asked.RequestId,
					TrainId = asked.TrainId, End = asked.End, AdapterKey = asked.AdapterKey ?? string.Empty,
					By = by ?? string.Empty, UnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
					Done = refusal == null, Refusal = refusal ?? string.Empty, Note = note ?? string.Empty
				}).Build());
		}

		/// <summary>Sets the world's coupler profiles and adapter catalogue on a dispatcher's request.</summary>
		void AdapterProfiles(Connection from, CouplerAdapterCommandData command, string by, string who)
		{
			bool changed;
			string refused;
			lock (this.adapterGate)
			{
				refused = this.Adapters.SetProfiles(command.Profiles, command.Catalogue, out changed);
			}
			AnswerAdapter(from, command, refused,
				refused == null ? $"{command.Profiles?.Count ?? 0} profile(s), {command.Catalogue?.Count ?? 0} adapter(s)" : null, by);
			if (refused != null)
			{
				Program.Logger.Info($"[Adapter] Refused the coupler profiles and catalogue from {who}: {refused}");
				return;
			}
			if (!changed) return;
			Program.Logger.Info($"[Adapter] PROFILES from {who}: "
				+ string.Join("; ", this.Adapters.ToWire(null).Profiles.Select(p =>
					$"'{p.TrainModel}' {p.Mechanical} / {p.Pneumatic} / {p.Electrical} ({p.Source})")) + ". CATALOGUE: "
				+ (this.Adapters.Catalogue().Count == 0 ? "empty"
					: string.Join("; ", this.Adapters.Catalogue().Select(a =>
						$"{CouplerAdapterRules.AdapterName(a)} ({(a.Pneumatic ? "air" : "no air")}, {(a.Electrical ? "trainline" : "no trainline")})"))) + ".");
			this.RefreshAdapterEnds(true);
		}

		/// <summary>Begins or stops an adaptation, with the dispatcher's press or the client's own.</summary>
		void AdapterStep(Connection from, CouplerAdapterCommandData command, string by, string who, bool dispatcher, long now)
		{
			string refusal = null;
			string note = null;
			int trainId = command.TrainId;
			TrainData report = this.LatestReportOf(trainId);
			/* a driver works the adapters of his own train */
			if (!dispatcher && trainId != from.Data.ClientData.ID)
			{
				refusal = "You may only work the adapters of your own train.";
			}
			else if (report?.CarMap == null || report.CarMap.Length == 0)
			{
				refusal = report == null ? "That train is not on the railway." : "Nothing has been heard of how that train's cars stand yet.";
			}
			else if (!dispatcher)
			{
				/* a train holding a recoupling owns its working end: its adapter is the recoupling's */
				RecoupleData recouple = this.Recouples.Active(trainId);
				if (recouple != null && RecoupleRules.HoldsTarget(recouple.Status, recouple.TargetKind))
				{
					refusal = "Recoupling #" + recouple.Serial + " holds your train (" + RecoupleRules.StatusText(recouple.Status)
						+ "): its adapter is the recoupling's to work.";
				}
			}
			if (refusal == null)
			{
				/* the book first follows the train's cars as they stand */
				this.Adapters.Observe(trainId, report.CarMap, report.ConsistSequence);
				CouplerAdapterAction action = CouplerAdapterAction.None;
				/* the end is named by the car there and which of its ends it is */
				ConsistControlRules.EndOf(report.CarMap, command.End, out int key, out bool rear_end);
				string label = this.AdapterEndWords(trainId, report, key, rear_end);
				if (command.Kind == CouplerAdapterCommandKind.Cancel)
				{
					lock (this.adapterGate)
					{
						action = this.Adapters.Stop(trainId, key, rear_end, out CouplerAdapterEndData stopped);
					}
					if (action == CouplerAdapterAction.None)
					{
						refusal = "Nothing is being done to the adapter on " + label + ".";
					}
					else
					{
						note = "The adapter's " + CouplerAdapterRules.ActionText(action) + " on " + label + " was stopped.";
						string after;
						switch (action)
						{
							case CouplerAdapterAction.Unlock:
								after = "; it stays fitted.";
								break;
							case CouplerAdapterAction.Install:
								after = "; the adapter is not fitted.";
								break;
							default:
								after = "; its lock is as it was.";
								break;
						}
						LogAdapterLine("[Adapter] STOPPED by " + who + ": the " + CouplerAdapterRules.ActionText(action)
							+ " on " + label + after);
						this.StoppedRecoupleStep(trainId, key, rear_end,
							"the adapter's " + CouplerAdapterRules.ActionText(action) + " was stopped by " + by);
					}
				}
				else
				{
					action = ActionOf(command.Kind);
					refusal = CouplerAdapterRules.StandRefusal(this.PlainName(trainId), report.Speed,
						this.StandsSecuredForAdapter(trainId, report));
					CouplerAdapterTypeData adapter = null;
					CouplerProfileData profile = this.Adapters.ProfileOf(this.FolderOf(trainId));
					if (refusal == null && action == CouplerAdapterAction.Install)
					{
						/* with no adapter named, the one between this train and the train facing the end */
						adapter = string.IsNullOrWhiteSpace(command.AdapterKey)
							? this.AdapterForFacing(trainId, report, command.End, profile, out refusal)
							: this.Adapters.AdapterType(command.AdapterKey);
						if (refusal == null && adapter == null) refusal = "That adapter is not in the catalogue.";
					}
					if (refusal == null)
					{
						CouplerAdapterEndData end;
						lock (this.adapterGate)
						{
							refusal = this.Adapters.Begin(trainId, key, rear_end, action, adapter, profile.Mechanical,
								by, label, now, out end);
						}
						if (refusal == null)
						{
							double duration = (end.PendingDueUnixMs - end.PendingStartedUnixMs) / 1000.0;
							note = "The adapter's " + CouplerAdapterRules.ActionText(action) + " on " + label + " has begun: "
								+ duration.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " s.";
							LogAdapterLine("[Adapter] " + CouplerAdapterRules.ActionText(action).ToUpperInvariant() + " BEGUN by " + who
								+ ": the " + end.AdapterName + " on " + label + ", "
								+ duration.ToString("0", System.Globalization.CultureInfo.InvariantCulture)
								+ " s, standing secured (" + StandWords(report) + ").");
						}
					}
				}
			}
			if (refusal != null)
			{
				Program.Logger.Info($"[Adapter] Refused {who}'s {command.Kind} at the {(command.End == ConsistEnd.Rear ? "rear" : "front")} end of {this.ConsistName(trainId)}: {refusal}");
			}
			else
			{
				this.RefreshAdapterEnds(true);
			}
			AnswerAdapter(from, command, refusal, note, by);
		}

		/// <summary>The adapter work a consist command means.</summary>

		static CouplerAdapterAction ActionOf(CouplerAdapterCommandKind kind)
		{
			switch (kind)
			{
				case CouplerAdapterCommandKind.Install: return CouplerAdapterAction.Install;
				case CouplerAdapterCommandKind.Unlock: return CouplerAdapterAction.Unlock;
				case CouplerAdapterCommandKind.Lock: return CouplerAdapterAction.Lock;
				case CouplerAdapterCommandKind.Remove: return CouplerAdapterAction.Remove;
				default: return CouplerAdapterAction.None;
			}
		}

		/// <summary>The adapter to fit on the end: the catalogue's one between the train's coupler type
		/// and that of the train facing the end, or a stated refusal.</summary>

		CouplerAdapterTypeData AdapterForFacing(int trainId, TrainData report, ConsistEnd end,
			CouplerProfileData profile, out string refusal)
		{
			refusal = null;
			FacingTrain facing = FacingOf(trainId, report, end, this.ReportedTrains());
			if (facing == null)
			{
				refusal = "Name the adapter to fit: no train faces that end within "
					+ 25.0.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " m to choose it by.";
				return null;
			}
			CouplerProfileData facing_profile = this.Adapters.ProfileOf(this.FolderOf(facing.Id));
			if (CouplerAdapterRules.SameType(profile.Mechanical, facing_profile.Mechanical))
			{
				refusal = this.PlainName(facing.Id) + " has " + facing_profile.Mechanical + " couplers too: no adapter is needed to couple to it.";
				return null;
			}
			CouplerAdapterTypeData adapter = CouplerAdapterRules.AdapterFor(this.Adapters.Catalogue(), profile.Mechanical, facing_profile.Mechanical);
			if (adapter == null)
			{
				refusal = "The adapter catalogue has none between " + profile.Mechanical + " and " + facing_profile.Mechanical
					+ " (" + this.PlainName(facing.Id) + ").";
			}
			return adapter;
		}

		/// <summary>Whether the train stands secured to fit or take off its adapters.</summary>

		bool StandsSecuredForAdapter(int trainId, TrainData report)
		{
			HeldTrain held = this.HeldTrains.Get(trainId);
			if (held != null && held.Detached && DetachedConsists.StandsSecured(held.DetachedStatus)) return true;
			return report != null && (report.EmergencyBrake || report.BrakeNotch > 0);
		}

		/// <summary>How the train stands secured, for the log lines.</summary>

		static string StandWords(TrainData report)
		{
			if (report.EmergencyBrake) return "emergency brake on";
			return report.BrakeNotch > 0 ? "brake notch " + report.BrakeNotch : "held standing";
		}

		/// <summary>The name of the end the adapter is on, for the log lines and the answers.</summary>

		string AdapterEndWords(int trainId, TrainData report, int key, bool rearEnd)
		{
			return CouplerAdapterRules.EndWords(this.CarLabel(trainId, report, key), rearEnd) + " of " + this.PlainName(trainId);
		}

		/// <summary>A line of an adapter's work, to the server console and the log.</summary>

		static void LogAdapterLine(string line)
		{
			LogCritical(line);
		}

		/// <summary>The trains the work reaches: every held train and every driver's train with a known car map.</summary>

		List<ReportedTrain> ReportedTrains()
		{
			List<ReportedTrain> trains = new List<ReportedTrain>();
			foreach (HeldTrain held in this.HeldTrains.All())
			{
				if (held?.ClientData != null && held.State == HeldTrainState.Kept
					&& held.TrainData?.CarMap != null && held.TrainData.CarMap.Length > 0)
				{
					trains.Add(new ReportedTrain { Id = held.ClientData.ID, Report = held.TrainData });
				}
			}
			this.ExecuteForEachConnection((int id, Connection connection) =>
			{
				if (connection.Data?.ClientData?.Type != ClientType.Operator
					|| connection.Data.TrainData?.CarMap == null || connection.Data.TrainData.CarMap.Length == 0
					|| trains.Any(t => t.Id == id)) return;
				trains.Add(new ReportedTrain { Id = id, Report = connection.Data.TrainData });
			});
			return trains;
		}

		/// <summary>The nearest train within reach that faces the given end of the train, on the same
		/// rail where both rails are known.</summary>

		static FacingTrain FacingOf(int trainId, TrainData report, ConsistEnd end, List<ReportedTrain> trains)
		{
			if (report == null) return null;
			FacingTrain best = null;
			foreach (ReportedTrain train in trains)
			{
				if (train.Id == trainId || train.Report == null) continue;
				double gap = ConsistControlRules.GapBetween(report, train.Report);
				if (double.IsNaN(gap) || gap > 25.0) continue;
				if (ConsistControlRules.FacingEnd(report, train.Report) != end) continue;
				ConsistEnd facing = ConsistControlRules.FacingEnd(train.Report, report);
				int rail = end == ConsistEnd.Front ? report.FrontRail : report.RearRail;
				int other_rail = facing == ConsistEnd.Front ? train.Report.FrontRail : train.Report.RearRail;
				if (rail < 0 || other_rail < 0 || rail == other_rail)
				{
					if (best == null || gap < best.Gap)
					{
						best = new FacingTrain { Id = train.Id, Report = train.Report, End = facing, Gap = gap };
					}
				}
			}
			return best;
		}

		/// <summary>One coupling side of a train's end: the car there, its profile and the fitted adapter.</summary>

		CouplingSide SideOf(int trainId, TrainData report, ConsistEnd end)
		{
			if (report?.CarMap == null || report.CarMap.Length == 0) return null;
			ConsistControlRules.EndOf(report.CarMap, end, out int key, out bool rear_end);
			string folder = this.FolderOf(trainId);
			return new CouplingSide
			{
				TrainId = trainId,
				Name = this.PlainName(trainId),
				Folder = folder,
				Profile = this.Adapters.ProfileOf(folder),
				End = end,
				CarKey = key,
				CarRearEnd = rear_end,
				Car = this.CarLabel(trainId, report, key),
				Adapter = this.Adapters.At(trainId, key, rear_end),
				Valve = this.ConsistControls.Get(trainId)?.Valve(end).Effective ?? EndValveState.Closed
			};
		}

		/// <summary>The view of every coupler end the dispatcher works, as the server would order it.</summary>

		List<CouplerEndStatusData> EndStatuses()
		{
			List<ReportedTrain> trains = this.ReportedTrains();
			List<CouplerAdapterTypeData> catalogue = this.Adapters.Catalogue();
			List<CouplerEndStatusData> ends = new List<CouplerEndStatusData>();
			foreach (ReportedTrain train in trains.OrderBy(t => t.Id))
			{
				foreach (ConsistEnd end in new[] { ConsistEnd.Front, ConsistEnd.Rear })
				{
					CouplingSide side = this.SideOf(train.Id, train.Report, end);
					if (side == null) continue;
					FacingTrain facing = FacingOf(train.Id, train.Report, end, trains);
					CouplingSide other = facing == null ? null : this.SideOf(facing.Id, facing.Report, facing.End);
					ends.Add(CouplerAdapterRules.EndStatus(side, other, catalogue));
				}
			}
			return ends;
		}

		/// <summary>The signature of an end view: every field a dispatcher is told, and the verdict.</summary>

		static string Signature(List<CouplerEndStatusData> ends)
		{
			return string.Join("|", ends.Select(e =>
				$"{e.TrainId}:{(byte)e.End}:{e.CarKey}{(e.CarRearEnd ? "r" : "f")}:{e.Mechanical}:{(int)e.Adapter}:{(int)e.Lock}:{(int)e.Pending}:{e.PendingDueUnixMs}:{(int)e.Valve}:{e.FacingId}:{(byte)e.FacingEnd}"
				+ $":{(int)e.Compatibility}:{(int)e.Connection}:{e.Blocked}:{(e.Verdict == null ? "-" : CouplerAdapterRules.Describe(e.Verdict))}"));
		}

		/// <summary>Recomputes the end statuses and broadcasts them when anything a dispatcher is told
		/// changed, or when forced.</summary>

		void RefreshAdapterEnds(bool force)
		{
			List<CouplerEndStatusData> ends = this.EndStatuses();
			string signature = Signature(ends);
			bool changed;
			lock (this.adapterGate)
			{
				changed = signature != this.adapterEndsSignature;
				this.adapterEnds = ends;
				this.adapterEndsSignature = signature;
			}
			if (changed || force) this.AnnounceAdapters();
		}

		/// <summary>Why the end valve toward the train facing the end may not be opened, by the coupling
		/// sides and the adapter catalogue. Null where there is nothing to refuse.</summary>

		string ValveContinuityRefusal(int trainId, ConsistEnd end)
		{
			TrainData report = this.LatestReportOf(trainId);
			CouplingSide working = this.SideOf(trainId, report, end);
			if (working == null) return null;
			FacingTrain facing = FacingOf(trainId, report, end, this.ReportedTrains());
			if (facing == null) return null;
			CouplingSide other = this.SideOf(facing.Id, facing.Report, facing.End);
			if (other == null) return null;
			return CouplerAdapterRules.ValveOpenRefusal(CouplerAdapterRules.Evaluate(working, other, this.Adapters.Catalogue()),
				end, other.Name);
		}

		/// <summary>Follows a train's cars as reported: an adapter whose car has left the train goes with it.</summary>

		void ObserveAdapters(int trainId, TrainData report)
		{
			if (report?.CarMap == null) return;
			if (this.Adapters.Observe(trainId, report.CarMap, report.ConsistSequence))
			{
				Program.Logger.Info($"[Adapter] An adapter of {this.ConsistName(trainId)} is no longer on a car of its train: it went with its car.");
				this.RefreshAdapterEnds(true);
			}
		}

		/// <summary>Forgets a train's adapters.</summary>

		void ForgetAdapters(int trainId)
		{
			if (this.Adapters.Forget(trainId)) this.RefreshAdapterEnds(true);
		}
	}
}
