using System.Linq;
using Multiplayer;
using Multiplayer.Data;
using TrainManager;
using TrainManager.Trains;

namespace OpenBve.Multiplayer
{
	/// <summary>Passes a recoupling ruling received from the host on to the recoupling procedure.</summary>
	internal class RecoupleTrainsCommand : ClientCommand
	{
		public RecoupleTrainsCommand(Connection connection) : base(connection)
		{
		}

		public override void Invoke(Packet packet)
		{
			RecoupleBookData ruling = PacketParser.Init(packet).GetData<RecoupleBookData>();

			// A packet that does not parse into a ruling, or that arrives with no connection data,
			// is dropped silently.
			if (ruling == null || Connection.Data == null)
			{
				return;
			}

			RecoupleProcedure.Note(ruling);
		}
	}
}
