using Multiplayer;
using Multiplayer.Account;
using Multiplayer.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Server.Multiplayer
{
	internal partial class Server
	{
		/// <summary>
		/// Opens the listening socket on <see cref="ResolveListenPort"/> and starts the loops that look after the session:
		/// the join and ping watchdogs, the held-train timer and the roster census.
		/// </summary>
		/// <exception cref="InvalidOperationException">The port cannot be listened on.</exception>
		public Server()
		{
			Connections = new Dictionary<int, Connection>();
			LockObject = new object();
			clientIds = new ClientIdAllocator();
			threads = new List<Thread>();
			DwellSettings = new AiDwellSettings();

			int port = ListenPort = ResolveListenPort();
			try
			{
				serverSocket = new TcpListener(IPAddress.Any, port);
				serverSocket.Start();
			}
			catch (SocketException ex)
			{
				throw new InvalidOperationException("The server cannot listen on port " + port + " (" + ex.Message
					+ "). Is another server using it? OPENBVE_MP_DEV_PORT chooses another port.");
			}
			Program.Logger.Info("Server listening on port " + port + ".");

			StartJoinWatchdog();
			StartPingWatchdog();
			StartHeldTrainTimer();
			StartRosterCensus();
		}

		/// <summary>The operator of the train client connected under this id, and its lifecycle stage; null when there is none.</summary>
		public OperatorData OperatorOf(int clientId, out OperatorLifecycleState state)
		{
			state = OperatorLifecycleState.Unknown;
			lock (LockObject)
			{
				if (!Connections.TryGetValue(clientId, out Connection connection) || connection.Data.ClientData.Type != ClientType.Operator)
					return null;
				state = connection.Data.Lifecycle?.State ?? OperatorLifecycleState.Unknown;
				return connection.Data.OperatorData;
			}
		}

		/// <summary>The packet that puts an operator's train on every game's and dispatcher's roster.</summary>
		public static Packet RosterAnnouncement(ClientData client, OperatorData op, int accountId)
		{
			return JoinPacketSanitizer.OperatorAnnouncement(null, client, op, accountId);
		}

		/// <summary>
		/// Makes the connection an operator under <paramref name="userName"/> with its train folder, unless the name or the
		/// folder may not be used: a name that does not show as itself, one of the server's own forms, or one somebody in the
		/// session already goes by; a folder that is not one folder of the multiplayer train folder.
		/// </summary>
		public bool TryAdmitOperator(Connection connection, OperatorData operatorData, string userName, int accountId, bool verified,
			out JoinRefusal refused, out string reason, out string detail)
		{
			reason = null;
			string name = PlayerName.Normalised(userName);
			string folder = SpawnTrainFolder.Admit(operatorData.TrainFolder, out string folderRefusal);
			lock (LockObject)
			{
				if (!PlayerName.IsAcceptable(name, PlayerName.MaxLength)) refused = JoinRefusal.NameNotAllowed;
				else if (HeldTrainDisplayName.IsReserved(name)) refused = JoinRefusal.NameReserved;
				else if (PlayerName.IsSynthetic(name)) refused = JoinRefusal.NameSynthetic;
				else if (!verified && PlayerName.IsFallbackForm(name)) refused = JoinRefusal.NameFallbackForm;
				else if (LiveNames().Any(live => string.Equals(live.Trim(), name, StringComparison.OrdinalIgnoreCase))) refused = JoinRefusal.NameTaken;
				else if (folder == null) refused = JoinRefusal.TrainFolderNotAllowed;
				else refused = JoinRefusal.None;

				if (refused != JoinRefusal.None)
				{
					detail = refused == JoinRefusal.TrainFolderNotAllowed ? "train '" + operatorData.TrainFolder + "': " + folderRefusal
						: "the name '" + name + "' may not be used (" + refused + ")";
					return false;
				}

				detail = null;
				operatorData.UserName = name;
				operatorData.TrainFolder = folder;
				connection.Data.OperatorData = operatorData;
				connection.Data.ClientData.Type = ClientType.Operator;
				return true;
			}
		}

		/// <summary>The route that came with the special instruction for the template <paramref name="templateId"/> in this block, or null.</summary>
		private AiCommandData TemplateRoute(string templateId, List<SpecialJourneyData> journeys, SpecialFiring firing, int block)
		{
			if (string.IsNullOrEmpty(templateId)) return null;
			SpecialJourneyData route = journeys.FirstOrDefault(j => j != null && j.InstructionId == firing.Instruction?.Id && j.Block == block
				&& j.TemplateId == templateId && j.Command?.Journey != null);
			return route?.Command.Copy();
		}
	}
}
