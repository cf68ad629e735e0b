/*
 * Turns a received packet into ConsistChangeData and passes it, with this command's connection, to
 * ConsistChanges.Answered.
 */
using Multiplayer;
using Multiplayer.Data;

namespace OpenBve.Multiplayer {
	class ConsistChangeAnsweredCommand : ClientCommand {
		public ConsistChangeAnsweredCommand(Connection connection) : base(connection) {
			
		}
		public override void Invoke(Packet packet) {
			ConsistChangeData data = PacketParser.Init(packet).GetData<ConsistChangeData>();
			// Packets without usable consist change data are dropped here, so Answered never
			// receives null.
			if (data == null) {
				return;
			}
			ConsistChanges.Answered(Connection, data);
		}
	}
}
