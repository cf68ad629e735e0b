using Multiplayer;
using Multiplayer.Data;

namespace Server.Multiplayer
{
    /// <summary>A train reporting a special instruction it fired, accepted only from the connection
    /// that drives that train.</summary>
    class ClientSpecialInstructionFiredCommand : ServerCommand
    {
        public ClientSpecialInstructionFiredCommand(Connection connection) : base(connection) { }

        public override void Invoke(Packet packet)
        {
            if (!Connection.Server.IsValidConnection(Connection) )
            {
                return;
            }

            switch (Connection.Data.ClientData.Type)
            {
                case ClientType.Operator:
                case ClientType.AiHost:
                    SpecialInstructionFiredData instruction = PacketParser.Init(packet).GetData<SpecialInstructionFiredData>();
                    if (instruction == null)
                    {
                        return;
                    }
                    int sender = Connection.Data.ClientData.ID;
                    if (Connection.Server.HeldTrains.IsHeld(instruction.TrainId)
                        ? !Connection.Server.HeldTrains.AcceptsPosition(sender, instruction.TrainId)
                        : sender != instruction.TrainId)
                    {
                        return;
                    }
                    Connection.Server.SpecialInstructionFired(instruction);
                    break;
            }
        }
    }
}
