using System;
using Multiplayer;
using Multiplayer.Data;

namespace Server.Multiplayer
{
	/// <summary>Handles a dispatcher's acknowledgment of a signal violation: refuses it where a brake
	/// pipe separation holds the train, settles a brake pipe recovery, and otherwise relays a permit
	/// or an operator acknowledgment override to the game driving the train.</summary>
	class DispatcherAcknowledgeViolationCommand : ServerCommand
	{
		public DispatcherAcknowledgeViolationCommand(Connection connection) : base(connection) { }

		public override void Invoke(Packet packet)
		{
			PrintInfoAboutPacket(packet);

			if (!Connection.Server.IsValidConnection(Connection))
				return;

			if (Connection.Data.ClientData.Type != ClientType.Dispatcher)
			{
				Program.Logger.Info(string.Format("Non-dispatcher client (ID={0}, Type={1}) attempted to acknowledge a signal violation. Ignoring.", Connection.Data.ClientData.ID, Connection.Data.ClientData.Type));
				return;
			}

			var ack = PacketParser.Init(packet).GetData<AcknowledgeViolationData>();

			if (ack?.TargetClient == null)
			{
				Program.Logger.Info(string.Format("Dispatcher (ID={0}) sent an acknowledgement with no target client. Ignoring.", Connection.Data.ClientData.ID));
				return;
			}

			ack.DispatcherName = PlayerName.Attribution(ack.DispatcherName);

			string by = string.Format("Dispatcher (ID={0}, Name='{1}')", Connection.Data.ClientData.ID, ack.DispatcherName);

			//A brake pipe separation on the train may refuse the hand, with nothing sent
			var latest = Connection.Server.LatestReportOf(ack.TargetClient.ID);
			string refused = Connection.Server.Separations.RefuseReset(ack.TargetClient.ID, ack.Step, latest != null ? latest.SeparationHold : SeparationHoldState.None);

			if (refused != null)
			{
				Server.LogCritical(string.Format("[Separation] Refused {0} by {1} for train (ID={2}): {3}", StepName(ack.Step), by, ack.TargetClient.ID, refused));
				Answer(ack, refused);
				return;
			}

			//The Brake Pipe Recovery hand is settled by the server rather than relayed as-is
			if (ack.Step == ViolationAcknowledgmentStep.BrakePipeRecovery)
			{
				RecoverBrakePipe(ack, by, latest);
				return;
			}

			if (ack.Step != ViolationAcknowledgmentStep.PermitReset && ack.Step != ViolationAcknowledgmentStep.OperatorAcknowledgmentOverride)
			{
				Program.Logger.Info(string.Format("{0} sent signal violation acknowledgment step {1} for operator (ID={2}), ", by, (byte)ack.Step, ack.TargetClient.ID) + "which no game carries out. Ignoring.");
				return;
			}

			bool overriding = ack.Step == ViolationAcknowledgmentStep.OperatorAcknowledgmentOverride;
			bool targetFound = false;
			SignalViolationStage stage = SignalViolationStage.None;

			//A held AI train's violation is acknowledged through the client hosting it
			var held = Connection.Server.HeldTrains.Get(ack.TargetClient.ID);
			int deliverTo = ack.TargetClient.ID;

			if (held != null)
			{
				stage = held.TrainData?.SignalViolationStage ?? SignalViolationStage.None;
				deliverTo = held.State == HeldTrainState.Kept ? held.HostId : -1;
			}

			Connection.Server.ExecuteForEachConnection((id, targetConnection) =>
			{
				if (deliverTo < 0 || id != deliverTo)
					return;

				//A player's own train reports its stage through its game
				if (held == null)
					stage = targetConnection.Data?.TrainData?.SignalViolationStage ?? SignalViolationStage.None;

				targetFound = true;

				//The Operator Acknowledgment Override is only handed over once a Permit is waiting on
				//the operator
				if (overriding && stage != SignalViolationStage.AwaitingOperatorAcknowledgment && stage != SignalViolationStage.AcknowledgedAwaitingSafeBrake)
					return;

				targetConnection.SendData(packet);
			});

			string what = overriding ? "acknowledge on the operator's behalf" : "permit the reset";
			string understanding;

			if (held != null)
				understanding = string.Format("AI train (ID={0}, driven by client {1})", ack.TargetClient.ID, deliverTo);
			else
				understanding = string.Format("operator (ID={0})", ack.TargetClient.ID);

			if (!targetFound)
			{
				Program.Logger.Info(held != null ? (string.Format("{0} tried to {1} after the signal violation of train (ID={2}), which no game is driving ", by, what, ack.TargetClient.ID) + string.Format("({0}, host {1}): nothing sent.", held.State, held.HostId)) : (string.Format("{0} tried to {1} after the signal violation of operator (ID={2}), who is not connected.", by, what, ack.TargetClient.ID)));
				return;
			}

			if (!overriding)
			{
				Program.Logger.Info(by + " acknowledged the signal violation for " + understanding + " (permitted the reset).");
				return;
			}

			//Refuse an Operator Acknowledgment Override while no Permit is waiting on the operator
			if (stage != SignalViolationStage.AwaitingOperatorAcknowledgment && stage != SignalViolationStage.AcknowledgedAwaitingSafeBrake)
			{
				Program.Logger.Info(by + " tried to acknowledge on the operator's behalf after the signal violation of " + understanding + string.Format(", whose game reports {0}: refused, as the Operator Acknowledgment Override is given only once a Permit is waiting on the operator.", stage));
				return;
			}

			//An acknowledgment on the operator's behalf goes to the violation log
			Server.LogCritical("[Violation] " + by + " ACKNOWLEDGED ON THE OPERATOR'S BEHALF for " + understanding + " " + string.Format("(Operator Acknowledgment Override, at {0}): the train is released once its brake controller is in Brake/EMG with power off.", stage));
		}

		/// <summary>Confirms a brake pipe recovery against the server's separation record, answers the
		/// hand with a refusal where there is one, and otherwise sends the recovery to the game that
		/// holds the train.</summary>
		private void RecoverBrakePipe(AcknowledgeViolationData ack, string by, TrainData latest)
		{
			int trainId = ack.TargetClient.ID;
			var held = Connection.Server.HeldTrains.Get(trainId);
			int deliverTo = held != null ? held.HostId : trainId;

			bool reachable = false;

			Connection.Server.ExecuteForEachConnection((id, target) =>
			{
				if (deliverTo >= 0 && id == deliverTo)
					reachable = true;
			});

			string refusal = !reachable ? (held != null ? ("No game holds " + Connection.Server.TrainNameOf(trainId) + " now (" + held.State + ", host " + held.HostId + "); nothing was sent.") : "That player is not connected.") : null;

			BrakePipeSeparationBook.Part part = null;

			if (refusal == null)
				refusal = Connection.Server.Separations.Recover(trainId, held != null && held.Detached, latest, out part);

			if (refusal != null)
			{
				Program.Logger.Info(string.Format("[Separation] Refused the Brake Pipe Recovery by {0} for train (ID={1}): {2}", by, trainId, refusal));
				Answer(ack, refusal);
				return;
			}

			bool left = part != null ? part.Detached : held != null && held.Detached;

			var forward = PacketBuilder.Init().SetType(PacketType.DISPATCHER_ACKNOWLEDGE_VIOLATION).AddData(ack).Build();

			Connection.Server.ExecuteForEachConnection((id, target) =>
			{
				if (id == deliverTo)
					target.SendData(forward);
			});

			Server.LogCritical("[Separation] " + by + " gave the BRAKE PIPE RECOVERY of " + (part != null ? BrakePipeSeparationBook.Describe(part) : string.Format("train (ID={0}), held only by its game's report", trainId)) + string.Format(": {0}; sent to client {1}, which takes its hold off.", BrakePipeSeparation.RecoveryMeaning(left), deliverTo) + (part != null && Connection.Server.Separations.IsOpen(part.PartnerId) ? string.Format(" Train ID={0} stays held for its separation.", part.PartnerId) : string.Empty));
			Answer(ack, string.Empty);
		}

		/// <summary>Answers the sending dispatcher with the hand as it stands.</summary>
		private void Answer(AcknowledgeViolationData ack, string refusal)
		{
			ack.Refusal = refusal ?? string.Empty;
			Connection.SendData(PacketBuilder.Init().SetType(PacketType.DISPATCHER_ACKNOWLEDGE_VIOLATION).AddData(ack).Build());
		}

		/// <summary>The designed word of a hand, for the refusal log.</summary>
		private static string StepName(ViolationAcknowledgmentStep step)
		{
			switch (step)
			{
				case ViolationAcknowledgmentStep.PermitReset:
					return "Permit EB Reset";

				case ViolationAcknowledgmentStep.OperatorAcknowledgmentOverride:
					return "the Operator Acknowledgment Override";

				case ViolationAcknowledgmentStep.BrakePipeRecovery:
					return "a Brake Pipe Recovery";

				default:
					return "Force EB Reset (step " + (byte)step + ")";
			}
		}
	}
}
