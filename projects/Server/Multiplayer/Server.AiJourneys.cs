using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Sockets;
using Multiplayer;
using Multiplayer.Data;
using Newtonsoft.Json;
using OpenBveApi.Trains;
using Server.Logging;
using static Server.Multiplayer.Connection;

namespace Server.Multiplayer
{
	internal partial class Server
	{
		private void SetDefaultDwell(DispatcherAiSettingsData settings, string from)
		{
			string named = PlayerName.Attribution(settings.DefaultDwellBy);
			int previous = DwellSettings.DefaultSeconds;
			string refusal = AiDwell.RefuseDefault(settings.DefaultDwellSeconds);

			if (refusal != null)
			{
				Program.Logger.Info("[AiDwell] Refused a default boarding time of " + settings.DefaultDwellSeconds + " s from " + (string.IsNullOrEmpty(named) ? (from ?? "a dispatcher") : named) + ": " + refusal + " It stays at " + previous + " s.");
				return;
			}

			DwellSettings = new AiDwellSettings(settings.DefaultDwellSeconds, named, settings.DefaultDwellUnixMs);

			Program.Logger.Info(settings.DefaultDwellSeconds != previous
				? "[AiDwell] " + (string.IsNullOrEmpty(named) ? (from ?? "a dispatcher") : named) + " set the default AI boarding time to " + settings.DefaultDwellSeconds + " s (it was " + previous + " s): AI trains without a timetable board this long at every stop."
				: "[AiDwell] The default AI boarding time is " + previous + " s" + (string.IsNullOrEmpty(named) ? " (nobody has set it)." : ", as " + named + " last set it."));

			BroadcastToGames(AiSettingsPacket());
		}

		/// <summary>
		/// Applies dispatcher authority for the uncoupling handlers.  Returned changes that carry no
		/// refusal become public operating notices.
		/// </summary>
		public void SetUncouplingAuthority(Connection from, UncouplingAuthorityData sent)
		{
			if (sent == null)
			{
				return;
			}

			List<UncouplingAuthorityChange> changes = Uncoupling.Apply(sent);
			bool any = false;

			foreach (UncouplingAuthorityChange change in changes)
			{
				string when = DateTimeOffset.FromUnixTimeMilliseconds(change.UnixMs).UtcDateTime.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + "Z";
				Program.Logger.Info("[Uncoupling] " + ChatLog.OneLine(change.ToString()) + " at " + when + ".");
				if (change.Refusal == null)
				{
					any = true;
				}
			}

			Packet reply = UncouplingAuthorityPacket();

			if (any)
			{
				Broadcast(reply);
				return;
			}

			if (from != null)
			{
				from.SendData(reply);
				return;
			}
		}

		/// <summary>
		/// Everyone's current uncoupling permissions, as a packet.
		/// </summary>
		public Packet UncouplingAuthorityPacket()
		{
			return PacketBuilder.Init().SetType(PacketType.DISPATCHER_UNCOUPLING_AUTHORITY).AddData(Uncoupling.ToWire(PlayerTrainId)).Build();
		}

		private int PlayerTrainId(string userName)
		{
			int found = -1;

			ExecuteForEachConnection((id, connection) =>
			{
				if (found >= 0 || connection.Data?.ClientData?.Type != ClientType.Operator || !string.Equals(connection.Data.OperatorData?.UserName, userName, StringComparison.OrdinalIgnoreCase))
				{
					return;
				}

				found = id;
			});

			return found;
		}

		/// <summary>
		/// The configuration the dispatchers need: the shared request rule and the default boarding time.
		/// </summary>
		public Packet AiSettingsPacket()
		{
			AiRequestSettings request = RequestWatch.Settings;
			AiDwellSettings dwell = DwellSettings;
			return PacketBuilder.Init().SetType(PacketType.DISPATCHER_AI_SETTINGS).AddData(new DispatcherAiSettingsData() { UnknownSignalSeconds = request.UnknownSignalSeconds, By = request.SetBy, UnixMs = request.SetUnixMs, DefaultDwellSeconds = dwell.DefaultSeconds, DefaultDwellBy = dwell.SetBy, DefaultDwellUnixMs = dwell.SetUnixMs }).Build();
		}

		/// <summary>
		/// Raises the requests that have come due for AI trains held short of a crossover or standing at a signal of
		/// unknown condition, reopens requests whose hold has run out, and takes down the requests of trains no longer
		/// driven by the AI.
		/// </summary>
		private void AnnounceAiRequests(long nowMs)
		{
			foreach (AiRequestNotice due in CrossoverWatch.Tick(nowMs, RequestWatch.Settings.UnknownSignalMs))
			{
				if (AiTrainKindOf(due.TrainId) == AiTrainKind.None)
				{
					CrossoverWatch.Clear(due.TrainId);
					continue;
				}

				AiOrdersData crossover = CrossoverWatch.Publish(due, notice => AiOrders.RaiseRequest(notice.TrainId, AiRequestKind.CrossoverHold, notice.Facts, notice.SinceUnixMs, nowMs));
				if (crossover != null)
				{
					Program.Logger.Info(
						"[AiRequest] Train ID=" + crossover.TrainId + " has held short of crossover '" + crossover.RequestCrossoverId + "' to Track "
						+ crossover.RequestCrossoverRail + " for " + (due.WaitedMs / 1000) + " s (" + CrossoverInterlock.InWords(crossover.RequestCrossoverCause) + ": "
						+ crossover.RequestCrossoverDetail + "); asking the dispatchers (request " + crossover.RequestSerial + ")."
					);
					AnnounceAiOrders(crossover);
				}
			}

			foreach (AiRequestNotice due in RequestWatch.Tick(nowMs))
			{
				if (AiTrainKindOf(due.TrainId) == AiTrainKind.None)
				{
					RequestWatch.Clear(due.TrainId);
					continue;
				}

				AiOrdersData raised = RequestWatch.Publish(due, notice => AiOrders.RaiseRequest(notice.TrainId, AiRequestKind.UnknownSignal, notice.Facts, notice.SinceUnixMs, nowMs));
				if (raised != null)
				{
					Program.Logger.Info("[AiRequest] Train ID=" + raised.TrainId + " has stood at signal section " + raised.RequestSection + " with its " +
						"condition unknown (" + AiRequests.InWords(raised.RequestIndication) + ", section device " +
						(raised.RequestSectionDeviceActive ? "Active" : "Inactive") + ") for " + (due.WaitedMs / 1000) + " s; asking the dispatchers " +
						"(request " + raised.RequestSerial + ").");
					AnnounceAiOrders(raised);

					// When its route plan already answers this request, that answer is carried out now.
					AiJourneyActionData standing = AiOrders.StandingSignalFaultAnswer(raised.TrainId);
					if (standing != null)
					{
						AiCommandData planned = standing.Command.Copy();
						planned.RequestSerial = raised.RequestSerial;
						ApplyJourneyCommand(raised.TrainId, planned, "answering its AI SIGNAL FAULT request " + raised.RequestSerial + " at signal section " + raised.RequestSection + " as its route plan says for step " + (standing.Step + 1));
					}
				}
			}

			// A hold a dispatcher put on a request comes off publicly once it has run out.
			foreach (AiOrdersData reopened in AiOrders.ExpireRequestHolds(nowMs))
			{
				Program.Logger.Info("[AiRequest] Train ID=" + reopened.TrainId + ": the hold " + reopened.AnswerBy + " put on it at signal section " + reopened.RequestSection + " has run out; the request is open again (request "
					+ reopened.RequestSerial + "). The train has not moved.");
				AnnounceAiOrders(reopened);
			}

			bool wasRequest = false;
			int withdrawnSection = 0;

			foreach (int trainId in AiOrders.TrainsWithRequestsOrAnswers())
			{
				if (AiTrainKindOf(trainId) == AiTrainKind.None)
				{
					AiOrdersData orders = AiOrders.CloseRequest(trainId, AiRequestEnd.HandedBack, nowMs, out wasRequest, out withdrawnSection);

					if (orders != null)
					{
						RequestWatch.Clear(trainId);
						if (wasRequest)
						{
							Program.Logger.Info("[AiRequest] Train ID=" + trainId + " is no longer driven by the AI; its request about " + AiRequests.InWords(orders.RequestKind) + " (request " + orders.RequestSerial + ") is taken down.");
						}
						if (withdrawnSection >= 0 || !wasRequest)
						{
							Program.Logger.Info("[AiRequest] Train ID=" + trainId + " is no longer driven by the AI; " + (withdrawnSection >= 0 ? "its authority to pass signal section " + withdrawnSection + " is withdrawn." : "what the answers to its requests left standing is taken off its orders."));
						}
						AnnounceAiOrders(orders);
					}
				}
			}
		}

		/// <summary>
		/// Carries out whatever the train's route plan has come to say, now that the train is there.  Each step due is
		/// carried out through ApplyJourneyCommand.
		/// </summary>
		public void ApplyJourneyActions(int trainId)
		{
			foreach (AiJourneyActionData produced in AiOrders.TakeJourneyActionsDue(trainId))
			{
				ApplyJourneyCommand(trainId, produced.Command, produced.When == AiJourneyActionWhen.Reach ? "as it made step " + (produced.Step + 1) + " of its journey" : "as it set off for step " + (produced.Step + 1) + " of its journey");
			}
		}

		/// <summary>
		/// Carries one order of the route plan out for a train: the order goes onto the train's orders in the route plan's
		/// name, and the new orders reach everyone who displays them.  Returns the new orders, or null when the order was refused.
		/// </summary>
		private AiOrdersData ApplyJourneyCommand(int trainId, AiCommandData template, string why)
		{
			if (template == null)
			{
				return null;
			}

			AiCommandData command = template.Copy();
			command.TrainId = trainId;
			command.CommandId = 0;
			command.DispatcherName = RoutePlanActor;
			// The route is not the order's to carry: the step was read when it came due.
			command.Journey = null;

			AiWorkZoneData step = command.WorkZoneId > 0 ? WorkZones.Get(command.WorkZoneId) : null;

			SignalViolationStage violation = command.Kind == AiCommandKind.ProceedRestricted ? SignalViolationStageOf(trainId) : SignalViolationStage.None;

			AiOrdersData applied = AiOrders.Apply(command, AiTrainKindOf(trainId), DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), step, violation, out string reason, out _, out _, out _, out _, out _, out _, out _);

			if (applied == null)
			{
				Program.Logger.Info("[AiOrders] Train ID=" + trainId + "'s route plan did not put " + AiJourneys.ActionWords(command) + " on its orders, " + why + ": " + reason);
				return null;
			}

			// A plan order that gives the train movement authority answers a standing idle request; only a movement
			// instruction may do that.
			if (AiIdle.IsMovementInstruction(command))
			{
				AnsweredAiIdle(trainId, "its route plan's " + command.Kind);
			}

			AnnounceAiOrders(applied);
			Program.Logger.Info("[AiOrders] Train ID=" + trainId + "'s route plan put " + AiJourneys.ActionWords(command) + " on its orders, " + why + ".");
			return applied;
		}

		/// <summary>
		/// Why the route a special instruction gives cannot be given to the train from where it stands, or null when it can.
		/// </summary>
		private string SpecialJourneyRefusal(int trainId, AiCommandData command)
		{
			return JourneyRefusal(trainId, command?.Journey, true);
		}

		/// <summary>
		/// Why this route cannot be given to the train, or null when it can.
		/// </summary>
		public string JourneyRefusal(int trainId, AiJourneyData journey, bool fromWhereItIs)
		{
			if (journey == null)
			{
				return "No journey was given.";
			}

			HeldTrain held = HeldTrains.Get(trainId);
			TrainData report = held?.TrainData;
			bool wanted = journey.RunsDown;
			bool turning = wanted != (AiOrders.Get(trainId)?.Journey?.RunsDown ?? false);

			if (CouplerAdapterRules.CabSwitchRefusal(string.IsNullOrEmpty(held?.DisplayName) ? "the TFO" : held.DisplayName, held?.OperatorData?.TrainFolder, report?.ScopeFolders, turning, report?.PlayerLocation, journey.RunsDown) is string wrongCab)
			{
				return wrongCab;
			}

			if (AiJourneys.ChangesTrack(journey))
			{
				TrackConnectionsData connections = TrackConnectionSet;

				if (connections == null)
				{
					return "The server has not been sent the route's confirmed connections between tracks yet, so the journey cannot change track.";
				}

				double armAt = double.NaN;

				if (fromWhereItIs && report != null)
				{
					double leadingEnd = report.Position + report.FrontOverhang;
					armAt = journey.RunsDown ? leadingEnd - report.ConsistLength : leadingEnd;
				}

				string pathReason = AiJourneys.PathRefusal(journey, armAt, connections.Connections);

				if (pathReason != null)
				{
					return pathReason;
				}
			}

			AiOrdersData now = AiOrders.Get(trainId);

			if (report != null)
			{
				if (report.FrontRail != report.RearRail)
				{
					return "The TFO is part-way across a connection between tracks: give it its new route once it is wholly on one track.";
				}

				if (journey.RailIndex != report.FrontRail)
				{
					return "The TFO is on Track " + report.FrontRail + ", and the route starts on Track " + journey.RailIndex + ".";
				}

				if (now?.Journey != null && journey.RunsDown != now.Journey.RunsDown && Math.Abs(report.Speed) > 0.05)
				{
					return "The TFO is moving: it can be turned to run the other way only while it stands.";
				}

				if (fromWhereItIs)
				{
					double leadingEnd = report.Position + report.FrontOverhang;
					double armed = journey.RunsDown ? leadingEnd - report.ConsistLength : leadingEnd;
					string startReason = AiJourneys.StartRefusal(journey, armed);

					if (startReason != null)
					{
						return startReason + " (the train's leading end is at " + armed.ToString("0", CultureInfo.InvariantCulture) + " m)";
					}
				}
			}

			return fromWhereItIs && report == null ? "The server has no position for the TFO to give it a route from." : null;
		}

		/// <summary>Whether the train may be returned to a driver's control (ReclaimBlock).</summary>
		public bool OnTrack0(int trainId)
		{
			return ReclaimBlock(trainId) == null;
		}

		/// <summary>What stops the train from being returned to a driver's control, or null when it may be.  The
		/// track the train is on is not asked alone: a reclaim also waits out the crossover protection that is in force
		/// for the train.</summary>
		public string ReclaimBlock(int trainId)
		{
			TrainData train = HeldTrains.Get(trainId)?.TrainData;

			if (!AiReclaim.Eligible(train))
			{
				return AiReclaim.InWords(train, ViaRailsAt(train));
			}

			foreach (CrossoverReservationData reservation in Reservations.All())
			{
				if (reservation.TrainId == trainId)
				{
					return "wholly on Track 0, its rear not yet clear of " + (string.IsNullOrEmpty(reservation.Name) ? reservation.ConnectionId : reservation.Name) + ": its crossover protection is in force";
				}
			}

			return null;
		}

		/// <summary>The tracks the train stands on through the route's connections between tracks.</summary>
		private HashSet<int> ViaRailsAt(TrainData at)
		{
			return AiReclaim.ViaRailsAt(TrackConnectionSet?.Connections, at);
		}

		/// <summary>
		/// A reclaim of an AI driver that is not yet fully on Track 0 is refused as unsupported, and the refusal is noted on
		/// the train's orders so the requester is answered.
		/// </summary>
		public void DenyReclaimIfOffTrack0(int trainId, string what)
		{
			string blocked = ReclaimBlock(trainId);

			if (blocked == null)
			{
				return;
			}

			AiOrdersData orders = AiOrders.NoteReclaimDenied(trainId, what, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());

			Program.Logger.Info("[AiOrders] Train ID=" + trainId + ": " + "Reclaim Denied – Unsupported Track: The AI train is not fully positioned on Track 0. The entire train must return to Track 0 before player control can be restored." + " (" + what + "; the train is " + blocked + "). "
				+ AiReclaim.PendingMessage(orders?.ReclaimPosition ?? double.NaN)
			);
			AnnounceAiOrders(orders);
		}

		/// <summary>
		/// Why a track path cannot be given to the train from where it stands, or null when it can.  A path without steps
		/// is refused only while the train is not wholly on Track 0.
		/// </summary>
		public string AiPathRefusal(int trainId, AiJourneyData path)
		{
			TrainData report = HeldTrains.Get(trainId)?.TrainData;

			if (!AiJourneys.HasSteps(path))
			{
				if (report != null && !AiReclaim.Eligible(report))
				{
					return "The train is " + AiReclaim.InWords(report, ViaRailsAt(report)) + ": give it Return to Track 0 or another path. A track path is cancelled only once the train is wholly on Track 0.";
				}

				return null;
			}

			if (report == null)
			{
				return "The server has no position for the train to give it a track path from.";
			}

			if (report.FrontRail != report.RearRail || AiReclaim.Where(report) == ReclaimTrack.Crossing)
			{
				return "The train is part-way across a connection between tracks: give it its new path once it is wholly on one track.";
			}

			if (path.RailIndex != report.FrontRail)
			{
				return "The train is on Track " + report.FrontRail + ", and the path starts on Track " + path.RailIndex + ".";
			}

			double leadingEnd = report.Position + report.FrontOverhang;
			string startReason = AiJourneys.StartRefusal(path, leadingEnd);

			if (startReason != null)
			{
				return startReason + " (the train's front is at " + leadingEnd.ToString("0", CultureInfo.InvariantCulture) + " m)";
			}

			if (AiJourneys.ChangesTrack(path))
			{
				TrackConnectionsData connections = TrackConnectionSet;

				if (connections == null)
				{
					return "The server has not been sent the route's confirmed connections between tracks yet, so the train cannot change track.";
				}

				string pathReason = AiJourneys.PathRefusal(path, leadingEnd, connections.Connections);

				if (pathReason != null)
				{
					return pathReason;
				}
			}

			return null;
		}

		/// <summary>
		/// Raises the train's request that its route is complete and announces it.
		/// </summary>
		public void AskRouteComplete(int trainId)
		{
			AiOrdersData raised = AiOrders.RaiseRouteComplete(trainId, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());

			if (raised == null)
			{
				return;
			}

			Program.Logger.Info("[AiRequest] Train ID=" + trainId + " raised request " + raised.RequestSerial + " (" + AiRequests.InWords(raised.RequestKind) + "): " + raised.RequestReason);
			AnnounceAiOrders(raised);
		}

		/// <summary>
		/// Records a special instruction row an AI train has fired, carries out the work it asks for and notes the
		/// outcome of each piece of work on the train's orders.
		/// </summary>
		public void SpecialInstructionFired(SpecialInstructionFiredData fired)
		{
			long at = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
			SpecialFiring recorded = AiOrders.RecordSpecialFiring(fired, at, out string unrecorded);

			if (recorded == null)
			{
				Program.Logger.Info("[SpecialInstruction] Train ID=" + fired.TrainId + ": row " + (fired.Block + 1) + (fired.Exit ? " (end)" : string.Empty) + " of " + fired.InstructionId + " at '" + fired.InstanceKey + "' not taken: " + unrecorded);
				return;
			}

			AnnounceAiOrders(recorded.Orders);

			string name = recorded.Instruction.Name;
			SpecialProgram program = SpecialProgram.Of(recorded.Instruction);
			SpecialInstructionBlockData block = program.Blocks[fired.Block];

			Program.Logger.Info("[SpecialInstruction] Train ID=" + fired.TrainId + " '" + name + "' (" + recorded.Instruction.Id + ") at '" + fired.InstanceKey + "': row " + (fired.Block + 1) + " " + SpecialInstructions.TypeWords(block.Type) + (fired.Exit ? " ends" : string.Empty) + (block.Type == SpecialBlockType.Then ? " " + SpecialInstructions.ActionWords(block) : string.Empty)
				+ " -- " + fired.Detail + " (front " + fired.FrontPosition.ToString("0.0", CultureInfo.InvariantCulture) + " m" + (SpecialInstructions.IsFinite(fired.TriggerPosition) ? ", trigger " + fired.TriggerPosition.ToString("0.0", CultureInfo.InvariantCulture) + " m" : string.Empty) + ")" + (recorded.After.State == SpecialRunState.Done ? "; the run there is done" : string.Empty));

			List<string> reactions = new List<string>();

			foreach (SpecialWork work in recorded.Work)
			{
				string outcome = null;

				if (work.Report != null)
				{
					AiOrdersData signalFault = AiOrders.RaiseReport(fired.TrainId, recorded.Instruction.Id, work.Report, at);

					if (signalFault != null)
					{
						AnnounceAiOrders(signalFault);
						outcome = "reported to the dispatchers (request " + signalFault.RequestSerial + ")";
					}
					else
					{
						AiOrdersData note = AiOrders.RaiseAlert(fired.TrainId, work.Report, at);
						AnnounceAiOrders(note);
						outcome = note != null ? "reported to the dispatchers (AI alert: the train was already asking about something else)" : "not reported: the train already has a request and an alert open";
					}
				}
				else if (work.Command != null && work.Command.Kind == AiCommandKind.UncoupleTrain)
				{
					outcome = SpecialUncouple(fired.TrainId, recorded, program.Blocks[work.Block], work.Block, work.Command);
				}
				else if (work.Command != null && ConsistOperationConflict(work.Command) is string reshape)
				{
					outcome = "refused: " + reshape;
				}
				else if (work.Command != null && UncoupleConflict(work.Command) is string uncoupled)
				{
					outcome = "refused: " + uncoupled;
				}
				else if (work.Command != null && RecoupleConflict(work.Command) is string coupled)
				{
					outcome = "refused: " + coupled;
				}
				else if (work.Command != null && work.Command.Kind == AiCommandKind.SetJourney && SpecialJourneyRefusal(fired.TrainId, work.Command) is string journeyRefused)
				{
					outcome = "refused: " + journeyRefused;
				}
				else
				{
					if (work.Command == null)
					{
						outcome = "nothing to do: " + work.Skip;
					}
					else
					{
						AiWorkZoneData zone = work.Command.WorkZoneId > 0 ? WorkZones.Get(work.Command.WorkZoneId) : null;
						AiOrdersData applied = AiOrders.ApplySpecialWork(fired.TrainId, AiTrainKindOf(fired.TrainId), recorded, work, zone, at, out outcome);

						if (applied != null)
						{
							AnnounceAiOrders(applied);

							if (AiIdle.IsMovementInstruction(work.Command))
							{
								AnsweredAiIdle(fired.TrainId, "Special Instruction '" + name + "' " + work.Command.Kind);
							}

							if (work.Command.Kind == AiCommandKind.SetJourney)
							{
								Program.Logger.Info("[AiOrders] Special Instruction '" + name + "' gave train ID=" + fired.TrainId + " a new route: " + AiJourneys.Describe(applied.Journey) + "; it is now on " + AiJourneys.Progress(applied));
								// A step of the new journey that is already due is carried out now.
								ApplyJourneyActions(fired.TrainId);
							}
						}
					}
				}

				string verb = (work.Undo ? "undo " : string.Empty) + SpecialInstructions.ActionWords(program.Blocks[work.Block]);

				Program.Logger.Info("[SpecialInstruction] Train ID=" + fired.TrainId + " '" + name + "' row " + (work.Block + 1) + " " + verb + ": " + outcome);
				reactions.Add(verb + ": " + outcome);
			}

			string note2 = "Row " + (fired.Block + 1) + " " + SpecialInstructions.TypeWords(block.Type) + (fired.Exit ? " ended" : string.Empty) + " at " + SpecialInstructions.Metres(fired.FrontPosition)
				+ (reactions.Count > 0 ? " -- " + string.Join("; ", reactions) : ".");

			AnnounceAiOrders(AiOrders.NoteSpecialOutcome(fired.TrainId, recorded.After.InstructionId, recorded.After.InstanceKey, note2, at));
		}

		/// <summary>The signal violation stage the train's latest report gives, or Normal when the server has no report:
		/// the held train's report, or else the report of the player connection with the train's id.</summary>
		public SignalViolationStage SignalViolationStageOf(int trainId)
		{
			HeldTrainRoster roster = HeldTrains;
			HeldTrain held = roster.Get(trainId);

			if (held != null)
			{
				return held.TrainData?.SignalViolationStage ?? SignalViolationStage.None;
			}

			SignalViolationStage stage = SignalViolationStage.None;

			ExecuteForEachConnection((id, connection) =>
			{
				if (id != trainId || connection.Data?.ClientData?.Type != ClientType.Operator)
				{
					return;
				}

				stage = connection.Data.TrainData?.SignalViolationStage ?? SignalViolationStage.None;
			});

			return stage;
		}

		/// <summary>The latest report the server has about the train, or null when it has none: the held train's report,
		/// or else the report of the player connection with the train's id.</summary>
		public TrainData LatestReportOf(int trainId)
		{
			if (HeldTrains.Get(trainId) is HeldTrain held)
			{
				return held.TrainData;
			}

			TrainData found = null;

			ExecuteForEachConnection((id, connection) =>
			{
				if (id != trainId || connection.Data?.ClientData?.Type != ClientType.Operator)
				{
					return;
				}

				found = connection.Data.TrainData;
			});

			return found;
		}

		/// <summary>
		/// Applies the brake pipe side of a pending split to an AI train's report, and logs the separated part once it
		/// has come to a stand.
		/// </summary>
		public bool StampSeparation(int trainId, TrainData report)
		{
			bool stopped = Separations.Stamp(trainId, report, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), out BrakePipeSeparationBook.Part part);

			// Logged once the separated part has come to a stand.
			if (part != null)
			{
				LogCritical("[Separation] " + BrakePipeSeparationBook.Describe(part) + " is at a stand at " + part.StoppedPosition.ToString("0.0", CultureInfo.InvariantCulture) + " m, "
					+ part.StoppingDistance.ToString("0.0", CultureInfo.InvariantCulture) + " m and " + part.StoppingSeconds.ToString("0.0", CultureInfo.InvariantCulture) + " s after the separation: Stopped — EMG held, "
					+ "until it is recoupled or a dispatcher gives its Brake Pipe Recovery."
				);
			}

			return stopped;
		}
	}
}
