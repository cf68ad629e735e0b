using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Multiplayer;
using Multiplayer.Account;
using Multiplayer.Connection;
using Multiplayer.Data;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests.Server
{
	/// <summary>The website stand-in and Server.exe, with login required and client version 1.2.3, on ports of 127.0.0.1.</summary>
	public sealed class ServerFixture : IDisposable
	{
		private readonly Process server;
		public readonly int Port = FreePort();
		public readonly string Root = Path.Combine(Path.GetTempPath(), "obmp-server-" + Guid.NewGuid().ToString("N"));
		private readonly Uri site;

		public ServerFixture()
		{
			int web = FreePort();
			site = new Uri("http://127.0.0.1:" + web + "/");
			new global::Website.Website(JObject.Parse("{bridge_token:'bridge-token-1',servers:[{id:1,name:'Test',port:" + Port + ",route:{},trains:[]}],accounts:["
				+ "{id:1,username:'alice',email:'alice',password:'pw',active:true},{id:2,username:'bob',email:'bob',password:'pw',active:true},"
				+ "{id:3,username:'carol',email:'carol',password:'pw',active:true},{id:4,username:'dave',email:'dave',password:'pw',active:true},{id:5,username:'bob',email:'bob2',password:'pw',active:true}]}"), web).Start();
			var start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Server.exe") + "\" \"/filesystem=" + Root + "\"") { UseShellExecute = false };
			foreach (string[] setting in new[] { new[] { "OPENBVE_MP_DEV_PORT", Port.ToString() }, new[] { "OPENBVE_MP_BRIDGE", "0" }, new[] { "OBND_MP_AI_HOST", "0" },
				new[] { "OBND_MP_PLAYER_LOGIN", "required" }, new[] { "SITE_URL", site.ToString() }, new[] { "BRIDGE_TOKEN", "bridge-token-1" }, new[] { "SERVER_ID", "1" },
				new[] { "OBND_MP_REQUIRED_CLIENT_VERSION", "1.2.3" } })
				start.EnvironmentVariables[setting[0]] = setting[1];
			server = Process.Start(start);
			for (int i = 0; i < 100 && !Listening(Port); i++) Thread.Sleep(100);
		}

		public void Dispose() => server.Kill();

		/// <summary>A join ticket the website issues to the account, as the game asks for it.</summary>
		public string Ticket(string account)
		{
			var website = new WebsiteAccount(site);
			return website.JoinTicket(website.Login(account, "pw").Token, 1).Ticket;
		}

		internal static int FreePort()
		{
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		internal static bool Listening(int port)
		{
			try { using (new TcpClient("127.0.0.1", port)) return true; }
			catch (SocketException) { return false; }
		}
	}

	/// <summary>A game's connection to the server, as bare as the protocol allows.</summary>
	internal sealed class TestClient : ConnectionBase
	{
		private readonly BlockingCollection<Packet> received = new BlockingCollection<Packet>();

		public TestClient(int port) : base(new TcpClient("127.0.0.1", port)) { Run(true); }

		protected internal override void PacketArrived(Packet packet) => received.Add(packet);

		/// <summary>The next packet of one of the types, or null after 10 s.</summary>
		public Packet Next(params PacketType[] types)
		{
			DateTime until = DateTime.UtcNow.AddSeconds(10);
			while (received.TryTake(out Packet packet, until - DateTime.UtcNow > TimeSpan.Zero ? until - DateTime.UtcNow : TimeSpan.Zero))
				if (Array.IndexOf(types, packet.Type) >= 0) return packet;
			return null;
		}

		/// <summary>Joins as the game does: the welcome, then the join with its operator data and ticket; the answer, or null.</summary>
		public Packet Join(string name, string version, string ticket, ClientType type = ClientType.Operator)
		{
			SendData(PacketBuilder.Init().SetType(PacketType.CONNECTION_WELCOME).Build());
			PacketBuilder join = PacketBuilder.Init().SetType(PacketType.CLIENT_CONNECTED).AddData(new ClientData { Type = type });
			if (name != null) join.AddData(new OperatorData { UserName = name, TrainFolder = "Train1", ClientVersion = version });
			if (ticket != null) join.AddData(new JoinTicketData { Ticket = ticket, LoginProtocol = 1 });
			SendData(join.Build());
			// A dispatcher is sent no join result: the crossover protection follows every join.
			return Next(PacketType.JoinResult, PacketType.VersionRejected, PacketType.CrossoverProtection);
		}
	}

	[CollectionDefinition("Server")]
	public sealed class ServerCollection : ICollectionFixture<ServerFixture> { }
}
