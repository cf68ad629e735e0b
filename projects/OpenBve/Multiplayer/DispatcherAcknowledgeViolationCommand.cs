using OpenBve;

namespace OpenBve.Multiplayer
{
    internal class DispatcherAcknowledgeViolationCommand : ClientCommand
    {
        public DispatcherAcknowledgeViolationCommand(Connection connection) : base(connection)
        {
        }

        public override void Invoke(global::Multiplayer.Data.Packet packet)
        {
            global::Multiplayer.AcknowledgeViolationData data = global::Multiplayer.Data.PacketParser.Init(packet).GetData<global::Multiplayer.AcknowledgeViolationData>();
            if (data == null || Connection.Data == null)
            {
                return;
            }

            // The target names the one train the acknowledgment is for; -1 when it
            // names no train, or names this client itself.
            int targetTrain = data.TargetClient != null && data.TargetClient.ID != Connection.Data.ID
                ? data.TargetClient.ID
                : -1;

            // The halt step belongs to every client's own copy of the defeated train; the drive
            // steps belong to the one train this game is driving. Without this check a second
            // client would reset a violation recorder that is not its own.
            if (data.Step == global::Multiplayer.ViolationAcknowledgmentStep.Halt)
            {
                SeparationHolds.Recover(targetTrain, data.DispatcherName);
                return;
            }

            if (targetTrain >= 0 && !HeldTrains.IsDriving(targetTrain))
            {
                Program.FileSystem.AppendToLogFile(
                    "multiplayer: a signal violation acknowledgment for train " + targetTrain +
                    " arrived, but this game does not drive it; ignored.", true);
                return;
            }

            switch (data.Step)
            {
                case global::Multiplayer.ViolationAcknowledgmentStep.PermitReset:
                    if (targetTrain >= 0)
                    {
                        SignalViolationMonitor.Permit(targetTrain, data.DispatcherName);
                    }
                    else
                    {
                        SignalViolationMonitor.Permit(data.DispatcherName);
                    }
                    break;
                case global::Multiplayer.ViolationAcknowledgmentStep.OperatorAcknowledgmentOverride:
                    if (targetTrain >= 0)
                    {
                        SignalViolationMonitor.Override(targetTrain, data.DispatcherName);
                    }
                    else
                    {
                        SignalViolationMonitor.Override(data.DispatcherName);
                    }
                    break;
                default:
                    Program.FileSystem.AppendToLogFile(
                        "multiplayer: signal violation acknowledgment step " + (byte)data.Step + " is not one this game knows; ignored.", true);
                    break;
            }
        }
    }
}
