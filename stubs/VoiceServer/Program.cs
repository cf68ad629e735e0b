// Stand-in for the voice relay the game's VoiceClient talks to (not in the tree): a WebSocket server on ws://127.0.0.1:<port>/
// (default 8080, VoiceClient's own default) written on a plain TcpListener, since Mono's HttpListener does not accept WebSockets.
// It speaks VoiceClient's JSON messages: a room of peers (join, peer-joined/left/updated, channels), one talker per channel
// (ptt-request -> ptt-granted / ptt-denied, tx-state, ptt-release), private calls between train IDs (request, incoming/ringing,
// accept/decline/end), the room's emergency (emergency-set, emergency-state, emergency-acknowledge), and relays the talker's
// binary audio frames to the others on the channel, or to the call partner during a private call.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace VoiceServer
{
	internal sealed class Peer
	{
		internal Stream Stream;
		internal string Id, Room, Name, Role, Channel, TrainId = string.Empty;
		internal bool AllowCalls = true;
		internal Peer CallWith;
		internal bool CallUp;

		internal JObject Describe() => new JObject { ["id"] = Id, ["name"] = Name, ["role"] = Role, ["rank"] = "t1", ["trainId"] = TrainId, ["channel"] = Channel };

		/// <summary>Sends one unmasked frame (opcode 1 text, 2 binary, 8 close, 10 pong).</summary>
		internal void Send(int opcode, byte[] data)
		{
			byte[] head = data.Length < 126 ? new[] { (byte)(0x80 | opcode), (byte)data.Length }
				: data.Length < 65536 ? new[] { (byte)(0x80 | opcode), (byte)126, (byte)(data.Length >> 8), (byte)data.Length }
				: new byte[] { (byte)(0x80 | opcode), 127, 0, 0, 0, 0, (byte)(data.Length >> 24), (byte)(data.Length >> 16), (byte)(data.Length >> 8), (byte)data.Length };
			try
			{
				lock (this)
				{
					Stream.Write(head, 0, head.Length);
					Stream.Write(data, 0, data.Length);
				}
			}
			catch (Exception)
			{
			}
		}

		internal void Send(string type, JObject payload) => Send(1, Encoding.UTF8.GetBytes(new JObject { ["type"] = type, ["payload"] = payload }.ToString(Newtonsoft.Json.Formatting.None)));
	}

	internal static class Program
	{
		private static readonly string[] Channels = { "operators", "a1-irt", "b1-bmt", "b2-ind", "y-yard" };
		private static readonly string[] Labels = { "Operators", "A1 IRT", "B1 BMT", "B2 IND", "Y Yard" };
		private static readonly List<Peer> peers = new List<Peer>();
		/// <summary>Who talks, by room and channel; and each room's emergency.</summary>
		private static readonly Dictionary<string, Peer> talkers = new Dictionary<string, Peer>();
		private static readonly Dictionary<string, JObject> emergencies = new Dictionary<string, JObject>();
		private static int nextId;

		/// <summary>VoiceServer.exe [--port n]: relays until stopped.</summary>
		private static void Main(string[] args)
		{
			int i = Array.IndexOf(args, "--port");
			int port = i >= 0 && i + 1 < args.Length ? int.Parse(args[i + 1]) : 8080;
			TcpListener listener = new TcpListener(IPAddress.Loopback, port);
			listener.Start();
			Console.WriteLine("voice relay on ws://127.0.0.1:" + port + "/");
			while (true)
			{
				TcpClient client = listener.AcceptTcpClient();
				new Thread(() => Serve(client)) { IsBackground = true }.Start();
			}
		}

		private static void Serve(TcpClient client)
		{
			Peer peer = new Peer { Stream = client.GetStream() };
			try
			{
				string head = string.Empty;
				while (!head.EndsWith("\r\n\r\n"))
				{
					int b = peer.Stream.ReadByte();
					if (b < 0) return;
					head += (char)b;
				}
				string key = head.Split(new[] { "\r\n" }, StringSplitOptions.None).Where(l => l.StartsWith("Sec-WebSocket-Key:", StringComparison.OrdinalIgnoreCase)).Select(l => l.Substring(18).Trim()).FirstOrDefault();
				if (key == null)
				{
					byte[] refusal = Encoding.ASCII.GetBytes("HTTP/1.1 400 Bad Request\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
					peer.Stream.Write(refusal, 0, refusal.Length);
					return;
				}
				string accept;
				using (SHA1 sha = SHA1.Create()) accept = Convert.ToBase64String(sha.ComputeHash(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
				byte[] answer = Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n");
				peer.Stream.Write(answer, 0, answer.Length);
				MemoryStream message = new MemoryStream();
				int messageOpcode = 0;
				while (true)
				{
					byte[] two = Read(peer.Stream, 2);
					int opcode = two[0] & 0x0F;
					long length = two[1] & 0x7F;
					if (length == 126) { byte[] l = Read(peer.Stream, 2); length = l[0] << 8 | l[1]; }
					else if (length == 127) { byte[] l = Read(peer.Stream, 8); length = 0; foreach (byte x in l) length = length << 8 | x; }
					byte[] mask = (two[1] & 0x80) != 0 ? Read(peer.Stream, 4) : new byte[4];
					byte[] data = Read(peer.Stream, (int)length);
					for (int j = 0; j < data.Length; j++) data[j] ^= mask[j % 4];
					if (opcode == 8) { peer.Send(8, new byte[0]); return; }
					if (opcode == 9) { peer.Send(10, data); continue; }
					if (opcode == 10) continue;
					if (opcode != 0) messageOpcode = opcode;
					message.Write(data, 0, data.Length);
					if ((two[0] & 0x80) == 0) continue;
					byte[] whole = message.ToArray();
					message.SetLength(0);
					lock (peers)
					{
						if (messageOpcode == 2) Relay(peer, whole);
						else Handle(peer, JObject.Parse(Encoding.UTF8.GetString(whole)));
					}
				}
			}
			catch (Exception)
			{
			}
			finally
			{
				lock (peers) Leave(peer);
				client.Close();
			}
		}

		private static byte[] Read(Stream stream, int count)
		{
			byte[] data = new byte[count];
			for (int read = 0; read < count;)
			{
				int n = stream.Read(data, read, count - read);
				if (n <= 0) throw new EndOfStreamException();
				read += n;
			}
			return data;
		}

		private static IEnumerable<Peer> Room(Peer peer) => peers.Where(p => p.Room == peer.Room);

		private static void ToRoom(Peer peer, string type, JObject payload, bool self = true)
		{
			foreach (Peer p in Room(peer).Where(p => self || p != peer)) p.Send(type, payload);
		}

		private static void Handle(Peer peer, JObject message)
		{
			string type = (string)message["type"];
			JObject payload = message["payload"] as JObject ?? new JObject();
			if (type != "join" && peer.Id == null)
			{
				peer.Send("error", new JObject { ["message"] = "join first" });
				return;
			}
			Console.WriteLine(DateTime.Now.ToString("HH:mm:ss") + " " + (peer.Name ?? "?") + ": " + type + " " + payload.ToString(Newtonsoft.Json.Formatting.None));
			switch (type)
			{
				case "join":
					peer.Id = "p" + Interlocked.Increment(ref nextId);
					peer.Room = (string)payload["room"] ?? "mta-main";
					peer.Name = (string)payload["name"] ?? "Operator";
					peer.Role = (string)payload["role"] ?? "operator";
					peer.Channel = Channels.Contains((string)payload["channel"]) ? (string)payload["channel"] : "operators";
					peer.TrainId = (string)payload["trainId"] ?? string.Empty;
					JObject joined = new JObject
					{
						["self"] = new JObject { ["id"] = peer.Id, ["name"] = peer.Name, ["trainId"] = peer.TrainId, ["channel"] = peer.Channel, ["muted"] = false },
						["peers"] = new JArray(Room(peer).Select(p => p.Describe())),
						["channels"] = new JArray(Channels.Select((c, n) => new JObject { ["id"] = c, ["label"] = Labels[n], ["allowed"] = peer.Role != "listener" })),
					};
					if (emergencies.TryGetValue(peer.Room, out JObject emergency)) joined["emergency"] = emergency;
					peers.Add(peer);
					peer.Send("joined", joined);
					ToRoom(peer, "peer-joined", peer.Describe(), false);
					break;
				case "set-channel":
					Release(peer);
					peer.Channel = Channels.Contains((string)payload["channel"]) ? (string)payload["channel"] : "operators";
					peer.Send("channel-changed", new JObject { ["id"] = peer.Id, ["channel"] = peer.Channel });
					ToRoom(peer, "peer-updated", peer.Describe(), false);
					break;
				case "ptt-request":
					if (Channels.Contains((string)payload["channel"]) && (string)payload["channel"] != peer.Channel && !peer.CallUp)
					{
						Release(peer);
						peer.Channel = (string)payload["channel"];
						ToRoom(peer, "peer-updated", peer.Describe(), false);
					}
					string floor = Floor(peer);
					if (peer.Role == "listener") Deny(peer, "listen-only");
					else if (emergencies.TryGetValue(peer.Room, out JObject raised) && (string)raised["operatorId"] != peer.Id && !peer.CallUp) Deny(peer, "emergency");
					else if (talkers.TryGetValue(floor, out Peer talker) && talker != peer) Deny(peer, "busy");
					else
					{
						talkers[floor] = peer;
						peer.Send("ptt-granted", new JObject { ["id"] = peer.Id });
						TxState(peer, true);
					}
					break;
				case "ptt-release":
					Release(peer);
					break;
				case "set-allow-calls":
					peer.AllowCalls = (bool?)payload["allow"] ?? true;
					break;
				case "private-call-request":
					Peer callee = Room(peer).FirstOrDefault(p => p != peer && p.TrainId == (string)payload["trainId"]);
					string why = callee == null ? "No unit with train ID " + (string)payload["trainId"] + " is on the radio" : !callee.AllowCalls ? "Train " + callee.TrainId + " is not taking private calls" : callee.CallWith != null || peer.CallWith != null ? "The line is busy" : null;
					if (why != null)
					{
						peer.Send("private-call-failed", new JObject { ["message"] = why });
						break;
					}
					peer.CallWith = callee;
					callee.CallWith = peer;
					peer.Send("private-call-ringing", new JObject { ["peer"] = callee.Describe() });
					callee.Send("private-call-incoming", new JObject { ["peer"] = peer.Describe() });
					break;
				case "private-call-accept":
					if (peer.CallWith == null || peer.CallUp) break;
					Release(peer);
					Release(peer.CallWith);
					peer.CallUp = peer.CallWith.CallUp = true;
					peer.Send("private-call-started", new JObject { ["peer"] = peer.CallWith.Describe() });
					peer.CallWith.Send("private-call-started", new JObject { ["peer"] = peer.Describe() });
					break;
				case "private-call-decline":
				case "private-call-end":
					EndCall(peer, type == "private-call-decline" ? "declined" : "ended");
					break;
				case "emergency-set":
					if ((bool?)payload["active"] ?? false)
					{
						emergencies[peer.Room] = new JObject { ["active"] = true, ["operatorId"] = peer.Id, ["operatorName"] = peer.Name, ["trainId"] = peer.TrainId, ["acknowledged"] = false, ["toneSeconds"] = 20 };
						ToRoom(peer, "emergency-state", emergencies[peer.Room]);
					}
					else if (emergencies.TryGetValue(peer.Room, out JObject own) && (string)own["operatorId"] == peer.Id)
					{
						emergencies.Remove(peer.Room);
						ToRoom(peer, "emergency-state", new JObject { ["active"] = false });
					}
					break;
				case "emergency-acknowledge":
					if (emergencies.TryGetValue(peer.Room, out JObject acknowledged) && (string)acknowledged["operatorId"] != peer.Id)
					{
						acknowledged["acknowledged"] = true;
						ToRoom(peer, "emergency-acknowledged", new JObject { ["byName"] = peer.Name });
					}
					break;
				default:
					peer.Send("error", new JObject { ["message"] = "unknown message " + type });
					break;
			}
		}

		/// <summary>The floor a peer talks on: its call, or its room's channel.</summary>
		private static string Floor(Peer peer) => peer.CallUp ? "call:" + string.Join("+", new[] { peer.Id, peer.CallWith.Id }.OrderBy(x => x)) : peer.Room + "/" + peer.Channel;

		private static IEnumerable<Peer> Hearers(Peer peer) => peer.CallUp ? new[] { peer.CallWith } : Room(peer).Where(p => p != peer && p.Channel == peer.Channel && !p.CallUp);

		private static void Deny(Peer peer, string reason) => peer.Send("ptt-denied", new JObject { ["id"] = peer.Id, ["reason"] = reason });

		private static void TxState(Peer peer, bool active)
		{
			foreach (Peer p in Hearers(peer).Concat(new[] { peer })) p.Send("tx-state", new JObject { ["active"] = active, ["speakerId"] = peer.Id });
		}

		private static void Release(Peer peer)
		{
			if (peer.Id == null || !talkers.TryGetValue(Floor(peer), out Peer talker) || talker != peer) return;
			talkers.Remove(Floor(peer));
			TxState(peer, false);
		}

		/// <summary>The talker's audio frame, to those who hear it.</summary>
		private static void Relay(Peer peer, byte[] frame)
		{
			if (peer.Id == null || !talkers.TryGetValue(Floor(peer), out Peer talker) || talker != peer) return;
			foreach (Peer p in Hearers(peer)) p.Send(2, frame);
		}

		private static void EndCall(Peer peer, string reason)
		{
			Peer other = peer.CallWith;
			if (other == null) return;
			Release(peer);
			Release(other);
			peer.CallWith = other.CallWith = null;
			peer.CallUp = other.CallUp = false;
			peer.Send("private-call-ended", new JObject { ["reason"] = reason });
			other.Send("private-call-ended", new JObject { ["reason"] = reason });
		}

		private static void Leave(Peer peer)
		{
			if (!peers.Contains(peer)) return;
			Release(peer);
			EndCall(peer, "left");
			peers.Remove(peer);
			if (emergencies.TryGetValue(peer.Room, out JObject raised) && (string)raised["operatorId"] == peer.Id)
			{
				emergencies.Remove(peer.Room);
				ToRoom(peer, "emergency-state", new JObject { ["active"] = false });
			}
			ToRoom(peer, "peer-left", new JObject { ["id"] = peer.Id });
			Console.WriteLine(DateTime.Now.ToString("HH:mm:ss") + " " + peer.Name + " left");
		}
	}
}
