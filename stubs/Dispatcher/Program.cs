// Stand-in for the dispatcher's own program (not in the tree): it connects to the multiplayer server as a dispatcher,
// sends the one dispatcher command named on its command line and prints every packet that comes back.
//   Dispatcher.exe HOST:PORT PACKET_TYPE [PayloadType Field=value ...]... [--wait SECONDS]
// e.g. Dispatcher.exe 127.0.0.1:54781 DISPATCHER_SET_SIGNAL SignalCommandData SectionIndex=2 Mode=Aspect Colour=Danger
// A value is read as JSON when it parses as JSON (numbers, true/false, [..], {..}), else as text (enum names, strings).
using System;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using Multiplayer;
using Multiplayer.Connection;
using Multiplayer.Data;
using Multiplayer.Data.Binary;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Dispatcher
{
	internal sealed class DispatcherConnection : ConnectionBase
	{
		public DispatcherConnection(TcpClient socket) : base(socket) { }

		protected override void PacketArrived(Packet packet)
		{
			lock (Program.Out) Program.Out.WriteLine("<- " + Program.Describe(packet));
		}
	}

	internal static class Program
	{
		internal static readonly System.IO.TextWriter Out = Console.Out;

		internal static int Main(string[] args)
		{
			if (args.Length < 2)
			{
				Console.Error.WriteLine("usage: Dispatcher HOST:PORT PACKET_TYPE [PayloadType Field=value ...]... [--wait SECONDS]");
				return 2;
			}
			double wait = 3;
			int w = Array.IndexOf(args, "--wait");
			if (w >= 0) { wait = double.Parse(args[w + 1], System.Globalization.CultureInfo.InvariantCulture); args = args.Where((a, i) => i != w && i != w + 1).ToArray(); }
			Packet command = Build(args.Skip(1).ToArray());
			string[] hostPort = args[0].Split(':');
			using (var connection = new DispatcherConnection(new TcpClient(hostPort[0], int.Parse(hostPort[1]))))
			{
				connection.Run(true);
				var dispatcher = new ClientData { Type = ClientType.Dispatcher };
				connection.SendData(PacketBuilder.Init().SetType(PacketType.CONNECTION_WELCOME).AddData(dispatcher).Build());
				connection.SendData(PacketBuilder.Init().SetType(PacketType.CLIENT_CONNECTED).AddData(dispatcher).Build());
				Pump(connection, 1);
				lock (Out) Out.WriteLine("-> " + Describe(command));
				connection.SendData(command);
				Pump(connection, wait);
			}
			return 0;
		}

		/// <summary>Answers the server's keep-alive checks while waiting.</summary>
		private static void Pump(ConnectionBase connection, double seconds)
		{
			DateTime until = DateTime.UtcNow.AddSeconds(seconds);
			while (DateTime.UtcNow < until && connection.IsConnected) { connection.ProcessActions(); Thread.Sleep(50); }
		}

		/// <summary>The packet named by the arguments: its type, then payloads, each a type name followed by its fields.</summary>
		internal static Packet Build(string[] args)
		{
			PacketBuilder builder = PacketBuilder.Init().SetType((PacketType)Enum.Parse(typeof(PacketType), args[0], true));
			for (int i = 1; i < args.Length; )
			{
				Type type = PayloadType(args[i++]) ?? throw new ArgumentException("no payload type named " + args[i - 1]);
				var fields = new JObject();
				for (; i < args.Length && args[i].Contains('='); i++)
				{
					int eq = args[i].IndexOf('=');
					string value = args[i].Substring(eq + 1);
					JToken token;
					try { token = JToken.Parse(value); } catch (JsonReaderException) { token = new JValue(value); }
					fields[args[i].Substring(0, eq)] = token;
				}
				builder.AddData(fields.ToObject(type));
			}
			return builder.Build();
		}

		private static Type PayloadType(string name)
		{
			return typeof(Packet).Assembly.GetTypes().FirstOrDefault(t => t.Name == name && PayloadRegistry.TryGetId(t, out _));
		}

		/// <summary>The packet's type and each payload it carries, as JSON.</summary>
		internal static string Describe(Packet packet)
		{
			string text = packet.Type.ToString();
			if (packet.Data == null) return text;
			foreach (Type type in typeof(Packet).Assembly.GetTypes().Where(t => t.IsClass && !t.IsAbstract && PayloadRegistry.TryGetId(t, out PayloadId id) && packet.Data.ContainsKey(id)))
			{
				object data = typeof(PacketParser).GetMethod("GetData").MakeGenericMethod(type).Invoke(PacketParser.Init(packet), null);
				text += " " + type.Name + JsonConvert.SerializeObject(data, new Newtonsoft.Json.Converters.StringEnumConverter());
			}
			return text;
		}
	}
}
