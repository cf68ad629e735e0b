using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using Multiplayer;
using Multiplayer.Connection;
using Multiplayer.Data;
using Xunit;

namespace Tests.Multiplayer
{
	public class ProtocolFramingTests
	{
		private sealed class Receiver : ConnectionBase
		{
			public readonly BlockingCollection<Packet> Got = new BlockingCollection<Packet>();
			public Receiver(TcpClient socket) : base(socket) { }
			protected internal override void PacketArrived(Packet packet) { Got.Add(packet); }
		}

		private static byte[] Join(string name)
		{
			return PacketBuilder.Init().SetType(PacketType.CLIENT_CONNECTED)
				.AddData(new OperatorData { UserName = name, TrainFolder = "R142" }).Build().Encode();
		}

		/// <summary>Writes the bytes into one end of a loopback socket; the first packet the other end's reader takes out.</summary>
		private static Packet FirstReceived(params byte[][] frames)
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			using (TcpClient raw = new TcpClient())
			{
				raw.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
				Receiver receiver = new Receiver(listener.AcceptTcpClient());
				listener.Stop();
				receiver.Run();
				foreach (byte[] frame in frames) raw.GetStream().Write(frame, 0, frame.Length);
				Assert.True(receiver.Got.TryTake(out Packet packet, 5000));
				receiver.Dispose();
				return packet;
			}
		}

		[Fact]
		public void BuiltPacketComesBackThroughTheReader()
		{
			Packet packet = FirstReceived(Join("Ann"));
			Assert.Equal(PacketType.CLIENT_CONNECTED, packet.Type);
			OperatorData data = PacketParser.Init(packet).GetData<OperatorData>();
			Assert.Equal("Ann", data.UserName);
			Assert.Equal("R142", data.TrainFolder);
		}

		[Fact]
		public void FramesWithWrongMagicOrVersionAreDropped()
		{
			byte[] badMagic = Join("magic");
			badMagic[1] = 0x00;
			byte[] badVersion = Join("version");
			badVersion[2] = 2;
			Assert.Null(PacketParser.DecodeFrame(badMagic));
			Assert.Equal("Bob", PacketParser.Init(FirstReceived(badMagic, badVersion, Join("Bob"))).GetData<OperatorData>().UserName);
		}
	}
}
