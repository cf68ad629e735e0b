/*
 * Represents one accepted client on the server. The constructor takes an ID from the server,
 * registers one command object per packet type and adds the connection to the server.
 * PacketArrived inspects every inbound packet. Disconnect packets record why the client left. A
 * rejected client waiting to read its rejection can only arm its close deadline. The first
 * CLIENT_CONNECTED packet yields the join decision. When the connection drops, the disconnect
 * handler settles held trains, the account, AI orders and launch state, tells the other
 * connections if this client was announced, and removes itself from the server.
 */
using Multiplayer;
using Multiplayer.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Server.Multiplayer
{
	internal class Connection : global::Multiplayer.Connection.ConnectionBase
	{
		public Server Server;

		/// <summary>
		/// Created in the constructor with a server-issued ID and ClientType.None; the disconnect
		/// handler reads its ClientData, TrainData, OperatorData and AccountId.
		/// </summary>
		public AllData Data;

		public readonly DateTime AcceptedAtUtc = DateTime.UtcNow;

		/// <summary>True once the first packet — the client's identification — has arrived.</summary>
		public volatile bool HasIdentified;

		/// <summary>The address we accepted this connection from.</summary>
		public readonly IPAddress RemoteAddress;

		/// <summary>True once the client's announcement has arrived.</summary>
		private bool joinSeen;

		/// <summary>The decision reached about this client.</summary>
		public JoinDecision PendingJoin;

		public bool JoinHandled;

		/// <summary>
		/// When false, the disconnect handler sends no DISCONNECT broadcast to the other
		/// connections.
		/// </summary>
		public volatile bool Announced;

		/// <summary>
		/// Seconds between an accepted OPERATOR_LIFECYCLE packet from a rejected client and the
		/// tick stored in closeAfterTicks.
		/// </summary>
		public const int RejectionReadSeconds = 5;

		/// <summary>
		/// While true, PacketArrived acts only on DISCONNECT packets and on OPERATOR_LIFECYCLE
		/// packets in the Accepted state.
		/// </summary>
		public volatile bool AwaitingRejectionRead;

		public DateTime RejectedAtUtc;

		/// <summary>0 until the read's deadline is known, then the UTC tick the close fires at.</summary>
		private long closeAfterTicks;

		/// <summary>
		/// Interlocked.Read keeps the 64-bit value from being read torn on 32-bit platforms; it
		/// pairs with the CompareExchange in PacketArrived.
		/// </summary>
		public long CloseAfterTicks { get { return Interlocked.Read(ref closeAfterTicks); } }

		protected override void PacketArrived(Packet packet)
		{
			// Runs on every inbound packet, disconnects included, before any of the checks below.
			global::Multiplayer.Account.JoinPacketSanitizer.StripInbound(packet);
			if (packet.Type == PacketType.DISCONNECT)
			{
				// A packet with no readable DisconnectData counts as Left with a null detail.
				var disconnect = PacketParser.Init(packet).GetData<DisconnectData>();
				if (disconnect != null && disconnect.Kind == DisconnectKind.Rejected)
				{
					RecordDisconnectReason(DisconnectKind.Rejected, disconnect.Detail);
				}
				else
				{
					RecordDisconnectReason(DisconnectKind.Left, disconnect == null ? null : disconnect.Detail);
				}
				return;
			}

			if (AwaitingRejectionRead)
			{
				if (packet.Type == PacketType.OPERATOR_LIFECYCLE)
				{
					var lifecycle = PacketParser.Init(packet).GetData<OperatorLifecycleData>();
					if (lifecycle != null && lifecycle.State == OperatorLifecycleState.Accepted)
					{
						// Comparing against 0 means only the first accepted packet sets the
						// deadline and later ones never extend it. For example, accepted at
						// 12:00:00 UTC gives a close tick of 12:00:05.
						Interlocked.CompareExchange(ref closeAfterTicks, DateTime.UtcNow.AddSeconds(RejectionReadSeconds).Ticks, 0L);
					}
				}
				return;
			}
			// Beyond this point only the client's announcement is handled.
			if (packet.Type != PacketType.CLIENT_CONNECTED) return;

			// The ticket is taken before the duplicate check, so a repeated announcement still has
			// its ticket removed and is then ignored.
			JoinTicketData ticket = global::Multiplayer.Account.JoinPacketSanitizer.TakeTicket(packet);
			if (joinSeen) return;
			joinSeen = true;
			HasIdentified = true;
			// Only the first announcement reaches the decision; PendingJoin is assigned after
			// HasIdentified becomes true.
			PendingJoin = PlayerVerification.Decide(this, packet, ticket);
		}

		/// <summary>
		/// Returns null when the socket or its Client is null, when the endpoint is not an
		/// IPEndPoint, or when reading it throws.
		/// </summary>
		private static IPAddress RemoteAddressOf(TcpClient socket)
		{
			try
			{
				return (socket == null || socket.Client == null ? null : socket.Client.RemoteEndPoint as IPEndPoint)?.Address;
			}
			catch(Exception)
			{
				return null;
			}
		}

		/// <summary>
		/// Handlers are registered and the ID is assigned before AddConnection runs at the end.
		/// </summary>
		public Connection(TcpClient socket, Server server) : base(socket)
		{
			Server = server;
			RemoteAddress = RemoteAddressOf(socket);
			Data = new AllData();

			Data.ClientData = new global::Multiplayer.ClientData();
			Data.ClientData.ID = server.NextID();
			Data.ClientData.Type = ClientType.None;

			// Order matters here: held trains are settled first, then the account and AI state,
			// then the broadcast, and removal from the server comes last.
			OnDisconnect += () =>
			{
				HeldTrain abandoned = null;
				if(Data.ClientData.Type == ClientType.Operator)
				{
					// Horn and SignalAckUnmapped are cleared before the train state is handed to
					// OperatorLeft.
					if(Data.TrainData != null) Data.TrainData.Horn = 0;
					if(Data.TrainData != null) Data.TrainData.SignalAckUnmapped = false;
					abandoned = Server.HeldTrains.OperatorLeft(Data.ClientData, Data.OperatorData, Data.TrainData, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), Server.DrivingOperatorIds(Data.ClientData.ID), Data.AccountId);
					if(abandoned != null && abandoned.Securing)
					{
						// A HostId of zero or more names the client braking the train; a negative
						// HostId picks the message saying no game can brake it.
						string why = abandoned.HostId >= 0 ? string.Format("client {0} is bringing it to a stand under the emergency brake before the AI may have it.", abandoned.HostId) : "no game is in the world to brake it, so it waits for one to join.";
						Program.Logger.Info("[HeldTrain] Train of '" + (abandoned.OperatorData == null ? null : abandoned.OperatorData.UserName) + "' (ID=" + abandoned.ClientData?.ID + ") was left moving at " + abandoned.TrainData.Speed.ToString("0.00") + " m/s at " + abandoned.TrainData.Position.ToString("0.0") + " m; " + why);
					}
					// Announces whatever OperatorLeft returned.
					Server.AnnounceHeldTrain(abandoned);
				}

				// Only positive account IDs are released, and the release is keyed by both the
				// account and this client's ID.
				if(Data.AccountId > 0) Server.ReleaseAccount(Data.AccountId, Data.ClientData.ID);
				// Each held train that ClientLeft reports as affected by this client's departure
				// is announced.
				foreach(HeldTrain descended in Server.HeldTrains.ClientLeft(Data.ClientData.ID, Server.DrivingOperatorIds(Data.ClientData.ID)))
				{
					Server.AnnounceHeldTrain(descended);
				}
				// The AI vacates at this point only when the train is not held.
				if(abandoned == null)
				{
					Server.ForgetAiTrain(Data.ClientData.ID);
					Server.ForgetConsistControls(Data.ClientData.ID, "its player left and it went with them");
				}

				// Collects the claim events raised by PlayerLeft; they are logged in one call
				// after every affected order has been announced.
				var goneAi = new List<ClaimEvent>();
				foreach(AiOrdersData affected in Server.AiOrders.PlayerLeft(Data.ClientData.ID, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), goneAi))
				{
					Server.AnnounceAiOrders(affected);
				}
				Server.LogClaims(goneAi);
				Server.ForgetLaunch(Data.ClientData.ID);
				// Only a client that was announced is announced as gone.
				if(Announced)
				{
					// Each connection receives a DISCONNECT carrying this client's data and the
					// kind and detail recorded through RecordDisconnectReason.
					Server.ExecuteForEachConnection((id, connection) =>
					{
						connection.SendData(PacketBuilder.Init()
							.SetType(PacketType.DISCONNECT)
							.AddData(Data.ClientData)
							.AddData(new DisconnectData { Kind = DisconnectKind, Detail = DisconnectDetail })
							.Build());
					});
				}
				Server.RemoveConnection(this);
			};

			// For an IOException that wraps a SocketException, the socket error code is added
			// before the full exception text is logged.
			OnException += delegate (Exception e)
			{
				string message = "Exception with the client ID = " + Data.ClientData.ID.ToString() + "\n";
				if(e is System.IO.IOException && e.InnerException is SocketException)
				{
					SocketError error = ((SocketException)e.InnerException).SocketErrorCode;
					message += "Exception during IO operation with the code: " + error.ToString() + "\n";
				}
				message += e.ToString();
				Program.Logger.Error(message);
			};

			OnPacketsReceived += delegate ()
			{
				// Passing int.MaxValue for both arguments processes queued actions without a
				// limit.
				ProcessActions(int.MaxValue, int.MaxValue);

				if(IsDisconnectRequested)
				{
					// When a disconnect has been requested, a second unlimited pass runs.
					ProcessActions(int.MaxValue, int.MaxValue);
				}
			};

			// Maps each packet type to one command built with this connection; a type not listed
			// here gets no command.
			RegisterPacketCommand(PacketType.CONNECTION_WELCOME, new ConnectionWelcomeCommand(this));
			RegisterPacketCommand(PacketType.CLIENT_CONNECTED, new ClientConnectedCommand(this));
			RegisterPacketCommand(PacketType.DISCONNECT, new ClientDisconnectedCommand(this));
			RegisterPacketCommand(PacketType.CLIENT_UPDATE_POSITION, new ClientUpdatePositionCommand(this));
			RegisterPacketCommand(PacketType.CLIENT_KICK, new ClientKickCommand(this));
			RegisterPacketCommand(PacketType.CLIENT_SIGNAL_VIOLATION, new ClientSignalViolationCommand(this));
			RegisterPacketCommand(PacketType.CLIENT_SIGNAL_ASPECTS, new ClientSignalAspectsCommand(this));
			RegisterPacketCommand(PacketType.DISPATCHER_SET_SIGNAL, new DispatcherSetSignalCommand(this));
			RegisterPacketCommand(PacketType.DISPATCHER_SET_SIGNAL_FAILURE, new DispatcherSetSignalFailureCommand(this));
			RegisterPacketCommand(PacketType.DISPATCHER_ACKNOWLEDGE_VIOLATION, new DispatcherAcknowledgeViolationCommand(this));
			RegisterPacketCommand(PacketType.CLIENT_EMERGENCY_BRAKE_APPLICATION, new ClientEmergencyBrakeApplicationCommand(this));
			RegisterPacketCommand(PacketType.CLIENT_TRAIN_VIOLATION, new ClientTrainViolationCommand(this));
			RegisterPacketCommand(PacketType.DISPATCHER_TRAIN_DECISION, new DispatcherTrainDecisionCommand(this));
			RegisterPacketCommand(PacketType.DISPATCHER_AI_COMMAND, new DispatcherAiCommandCommand(this));
			RegisterPacketCommand(PacketType.CLIENT_AI_STATUS, new ClientAiStatusCommand(this));
			RegisterPacketCommand(PacketType.CLIENT_HAND_BACK_DONE, new ClientHandBackDoneCommand(this));
			RegisterPacketCommand(PacketType.CLIENT_SPAWN_PROBE_RESULT, new ClientSpawnProbeResultCommand(this));
			RegisterPacketCommand(PacketType.CLIENT_TRAIN_CATALOGUE, new ClientTrainCatalogueCommand(this));
			RegisterPacketCommand(PacketType.CLIENT_UNLOADABLE_TRAINS, new ClientUnloadableTrainsCommand(this));
			RegisterPacketCommand(PacketType.CLIENT_HAND_BACK_FAILED, new ClientHandBackFailedCommand(this));
			RegisterPacketCommand(PacketType.DISPATCHER_SET_TIMETABLE, new DispatcherSetTimetableCommand(this));
			RegisterPacketCommand(PacketType.DISPATCHER_SET_WORK_ZONE, new DispatcherSetWorkZoneCommand(this));
			RegisterPacketCommand(PacketType.DISPATCHER_JUMP_STATION, new DispatcherJumpStationCommand(this));
			RegisterPacketCommand(PacketType.CLIENT_STATION_JUMP_RESULT, new ClientStationJumpResultCommand(this));
			RegisterPacketCommand(PacketType.CLIENT_SIGNAL_COMMAND_REFUSED, new ClientSignalCommandRefusedCommand(this));
			RegisterPacketCommand(PacketType.CLIENT_STATION_VISIT, new ClientStationVisitCommand(this));
			RegisterPacketCommand(PacketType.CLIENT_FALSE_ASPECT_SEEN, new ClientFalseAspectSeenCommand(this));
			RegisterPacketCommand(PacketType.DISPATCHER_AI_SETTINGS, new DispatcherAiSettingsCommand(this));
			RegisterPacketCommand(PacketType.DISPATCHER_TRACK_CONNECTIONS, new DispatcherTrackConnectionsCommand(this));
			RegisterPacketCommand(PacketType.CLIENT_CROSSOVER_RESERVATION, new ClientCrossoverReservationCommand(this));
			RegisterPacketCommand(PacketType.CLIENT_SPECIAL_INSTRUCTION_FIRED, new ClientSpecialInstructionFiredCommand(this));
            RegisterPacketCommand(PacketType.CLIENT_CONSIST_CHANGE, new ClientConsistChangeCommand(this));
            RegisterPacketCommand(PacketType.DISPATCHER_UNCOUPLING_AUTHORITY, new DispatcherUncouplingAuthorityCommand(this));
            RegisterPacketCommand(PacketType.CLIENT_TAKEOVER_PROBE, new ClientTakeoverProbeCommand(this));
            RegisterPacketCommand(PacketType.CONSIST_CONTROL_COMMAND, new ConsistControlCommandCommand(this));
            RegisterPacketCommand(PacketType.CLIENT_UNCOUPLE_PROGRESS, new ClientUncoupleProgressCommand(this));
            RegisterPacketCommand(PacketType.CLIENT_RECOUPLE_PROGRESS, new ClientRecoupleProgressCommand(this));
            RegisterPacketCommand(PacketType.COUPLER_COMMAND, new CouplerCommandCommand(this));
            RegisterPacketCommand(PacketType.COUPLER_ADAPTER_COMMAND, new CouplerAdapterCommandCommand(this));
            RegisterPacketCommand(PacketType.CLIENT_STATION_JUMP_CLAIM, new ClientStationJumpClaimCommand(this));
			RegisterPacketCommand(PacketType.OPERATOR_REQUEST_JUMP, new OperatorRequestJumpCommand(this));
			RegisterPacketCommand(PacketType.DISPATCHER_ORDER, new DispatcherOrderCommand(this));
			RegisterPacketCommand(PacketType.DISPATCHER_IMMOBILIZE, new DispatcherImmobilizeCommand(this));
			RegisterPacketCommand(PacketType.OPERATOR_LIFECYCLE, new OperatorLifecycleCommand(this));
			RegisterPacketCommand(PacketType.DISPATCHER_LAUNCH, new DispatcherLaunchCommand(this));
			RegisterPacketCommand(PacketType.DISPATCHER_MUTE_CHAT, new DispatcherMuteChatCommand(this));
			RegisterPacketCommand(PacketType.DISPATCHER_SET_AI_MODE, new DispatcherSetAiModeCommand(this));
			RegisterPacketCommand(PacketType.DISPATCHER_SET_TIME_FACTOR, new DispatcherSetTimeFactorCommand(this));
			RegisterPacketCommand(PacketType.DISPATCHER_SET_PLAYER_COLOUR, new DispatcherSetPlayerColourCommand(this));
			RegisterPacketCommand(PacketType.OPERATOR_CHAT_MESSAGE, new OperatorChatMessageCommand(this));
			RegisterPacketCommand(PacketType.CHAT_PREFERENCES_UPDATE, new ChatPreferencesUpdateCommand(this));

			Server.AddConnection(this);
		}

		public void StartReading()
		{
			// Starts the base class's read loop, passing false to Run.
			Run(false);
		}

		protected void PrintInfoAboutPacket(Packet packet)
		{
			// Position updates are skipped, and every other packet type is logged at debug level
			// with the client ID.
			if(packet.Type == PacketType.CLIENT_UPDATE_POSITION) return;

			Program.Logger.Debug("Packet to client ID = " + Data.ClientData.ID.ToString() + ", type = " + packet.Type.ToString());
		}
	}
}
