using Multiplayer.Data;

namespace OpenBve.Multiplayer
{
	/// <summary>A consist is offered for taking up; this game verifies it on the train it holds.</summary>
	internal class TakeoverProbeCommand : ClientCommand
	{

		/// <inheritdoc/>
		public TakeoverProbeCommand(Connection connection) : base(connection)
		{
		}

		/// <inheritdoc/>
		public override void Invoke(Packet packet)
		{
			var probe = PacketParser.Init(packet).GetData<TakeoverProbeData>();
			// Probes that fail to parse or are already answered are dropped without a reply.
			if (probe == null || probe.Answered)
			{
				return;
			}

			// Answering is queued on the connection rather than run here, labelled with the probe
			// id.
			Connection.AddActionForPrecessing(() => DetachedTakeover.Answer(probe), "TakeoverProbe id=" + probe.ProbeId);
		}
	}
}
