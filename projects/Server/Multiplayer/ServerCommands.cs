using Multiplayer;
using Multiplayer.Account;
using Multiplayer.Data;
using Server.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Server.Multiplayer
{
	internal abstract class ServerCommand : global::Multiplayer.Connection.CommandBase
	{
		protected Connection Connection;

		public ServerCommand(Connection connection) : base(connection)
		{
			Connection = connection;
		}

		protected void PrintInfoAboutPacket(Packet packet)
		{
			Program.Logger.Debug($"Packet from client ID = {Connection.Data.ClientData.ID}, type = {packet.Type}");
		}

		protected string QuickActionBy => "Quick Action";
	}

	internal class ConnectionWelcomeCommand : ServerCommand
	{
		public ConnectionWelcomeCommand(Connection connection) : base(connection)
		{
		}

		public override void Invoke(Packet packet)
		{
			PrintInfoAboutPacket(packet);

			if (!Connection.Server.IsValidConnection(Connection))
			{
				return;
			}

			var welcomeMessage = PacketParser.Init(packet).GetData<ClientData>();
			ClientType currentType = Connection.Data.ClientData.Type;
			if (welcomeMessage != null && welcomeMessage.Type != ClientType.None && welcomeMessage.Type != currentType)
			{
				// A client may say in its welcome that it is a dispatcher. It may only choose while its
				// type is still undefined and before its join has been handled.
				if (welcomeMessage.Type == ClientType.Dispatcher
					&& currentType == ClientType.None
					&& !Connection.JoinHandled)
				{
					Connection.Data.ClientData.Type = ClientType.Dispatcher;
				}
				else
				{
					Program.Logger.Info(
						$"Client (ID={Connection.Data.ClientData.ID}, Type={currentType}) asked in its welcome to be " +
						$"{welcomeMessage.Type}. Ignoring.");
				}
			}

			Connection.SendData(PacketBuilder.Init()
				.SetType(PacketType.CONNECTION_WELCOME)
				.AddData(Connection.Data.ClientData)
				.AddData(new ServerLoginInfoData
				{
					LoginRequired = PlayerVerification.LoginRequired,
					LoginProtocol = 1
				})
				.Build());
		}
	}

	internal class ClientConnectedCommand : ServerCommand
	{
		public ClientConnectedCommand(Connection connection) : base(connection)
		{
		}

		public override void Invoke(Packet packet)
		{
			PrintInfoAboutPacket(packet);

			// A repeated ClientConnected is ignored.
			if (!Connection.Server.IsValidConnection(Connection))
			{
				return;
			}
			if (Connection.JoinHandled)
			{
				Program.Logger.Info($"Ignoring a repeated ClientConnected from ID={Connection.Data.ClientData.ID}.");
				return;
			}
			Connection.JoinHandled = true;

			JoinDecision decision = Connection.PendingJoin;
			if (decision == null)
			{
				Program.Logger.Error($"Client (ID={Connection.Data.ClientData.ID}) sent a ClientConnected " +
					"that was never decided. Ignoring.");
				return;
			}
			JoinDecisionKind kind = decision.Kind;

			// A client may choose to be a dispatcher by setting Type = Dispatcher in its welcome.
			// If the decision defaulted to an operator, honour the welcome.
			if (kind == JoinDecisionKind.Operator && Connection.Data.ClientData.Type == ClientType.Dispatcher)
			{
				kind = JoinDecisionKind.Dispatcher;
			}

			// A client that said it was a dispatcher in its welcome cannot join as a train.
			if ((kind == JoinDecisionKind.Operator || kind == JoinDecisionKind.AiHost)
				&& Connection.Data.ClientData.Type == ClientType.Dispatcher)
			{
				Refuse(JoinRefusal.NotVerified, "This connection already joined as a dispatcher.",
					"it said it was a dispatcher in its welcome");
				return;
			}

			OperatorData operatorData = null;

			switch (kind)
			{
				case JoinDecisionKind.VersionRejected:
					RejectClientVersion(decision.Operator, decision.RequiredVersion,
						decision.PredatesLogin, decision.HoldForOldGame);
					return;

				case JoinDecisionKind.Refused:
					Refuse(decision.Code, decision.Reason, decision.Detail);
					return;

				case JoinDecisionKind.Dispatcher:
					Connection.Data.ClientData.Type = ClientType.Dispatcher;
					break;

				case JoinDecisionKind.AiHost:
					// The copy of the game the server starts to drive its own AI trains.
					operatorData = decision.Operator;
					operatorData.UserName = AiHostService.HostName;
					Connection.Data.OperatorData = operatorData;
					Connection.Data.ClientData.Type = ClientType.AiHost;
					break;

				case JoinDecisionKind.Operator:
					operatorData = decision.Operator;

					// A website account may be in the session only once.
					if (decision.AccountId > 0)
					{
						if (!Connection.Server.TryClaimAccount(decision.AccountId, Connection.Data.ClientData.ID))
						{
							Refuse(JoinRefusal.AlreadyConnected, null,
								$"website account #{decision.AccountId} is already in the session");
							return;
						}
						Connection.Data.AccountId = decision.AccountId;
					}

					JoinRefusal refused;
					string refusedReason;
					string refusedDetail;
					if (!Connection.Server.TryAdmitOperator(Connection, operatorData,
						decision.AccountId > 0 ? decision.UserName : operatorData.UserName,
						decision.AccountId, decision.AccountId > 0,
						out refused, out refusedReason, out refusedDetail))
					{
						Connection.Server.ReleaseAccount(decision.AccountId, Connection.Data.ClientData.ID);
						Refuse(refused, refusedReason, refusedDetail);
						return;
					}

					Program.Logger.Info($"[Login] Admitted client ID={Connection.Data.ClientData.ID} as " +
						$"'{operatorData.UserName}'" + (decision.AccountId > 0
							? $" (website account #{decision.AccountId})."
							: " (name not verified).") +
						$" Train '{operatorData.TrainFolder}'.");
					break;

				default:
					Program.Logger.Info($"Client (ID={Connection.Data.ClientData.ID}) sent a ClientConnected " +
						"with neither a train nor a dispatcher's type. Ignoring.");
					return;
			}

			bool isAiClient = kind == JoinDecisionKind.AiHost;

			// Cache the route file on the first train connection and serve the cached copy thereafter.
			// Catch file-read failures so the connection survives.
			if (operatorData != null)
			{
				if (!string.IsNullOrEmpty(operatorData.RouteFile) && Connection.Server.CurrentRouteContent == null)
				{
					try
					{
						string routePath = Server.ResolveClientRouteFile(operatorData.RouteFile);
						if (routePath != null)
						{
							string routeContent = File.ReadAllText(routePath);
							Connection.Server.SetRouteContent(routeContent, routePath);
							Program.Logger.Info($"[Route] Cached route file '{ChatLog.OneLine(operatorData.RouteFile)}' " +
								$"({routeContent.Length} chars).");
							// Push the newly-cached route to dispatchers already connected, so a dispatcher who
							// connected before the first train does not stay route-less.
							Packet routePacket = PacketBuilder.Init()
								.SetType(PacketType.RouteFile)
								.AddData(Connection.Server.RouteFilePayload())
								.Build();
							Connection.Server.ExecuteForEachConnection((id, conn) =>
							{
								if (conn.Data.ClientData.Type == ClientType.Dispatcher)
								{
									conn.SendData(routePacket);
								}
							});
						}
						else
						{
							Program.Logger.Info($"[Route] Route file not found: '{ChatLog.OneLine(operatorData.RouteFile)}' " +
								$"under '{Program.FileSystem.RouteMultiplayerDirectory}' or its Route subfolder. " +
								"Map will not be sent to dispatchers.");
						}
					}
					catch (Exception ex)
					{
						Program.Logger.Error($"[Route] Failed to read route file " +
							$"'{ChatLog.OneLine(operatorData.RouteFile)}': {ChatLog.OneLine(ex.Message)}");
					}
				}

				// A train client, not the AI host itself, makes sure the AI host is running.
				if (!isAiClient)
				{
					string worldFile = Server.ClientRouteFileForHost(operatorData.RouteFile) ?? Server.ConfiguredRouteFile;
					Program.AiHost?.EnsureStartedFor(worldFile, operatorData.TrainFolder);

					// Warn when a client joins on a route other than the one this server hosts.
					string hostedRoute = Server.SessionRouteFile;

					if (!string.IsNullOrWhiteSpace(hostedRoute)
						&& !string.IsNullOrWhiteSpace(operatorData.RouteFile)
						&& !Server.SameRouteName(hostedRoute, operatorData.RouteFile))
					{
						Program.Logger.Info(
							$"[Route] WARNING: '{ChatLog.OneLine(operatorData.UserName)}' joined on route " +
							$"'{ChatLog.OneLine(operatorData.RouteFile)}', but this server hosts " +
							$"'{ChatLog.OneLine(hostedRoute)}'.");
					}
				}

				// Only now, after the checks that can still refuse the join.
				Connection.SendData(PacketBuilder.Init()
					.SetType(PacketType.JoinResult)
					.AddData(new JoinResultData
					{
						Accepted = true,
						UserName = operatorData.UserName ?? string.Empty,
						Reason = string.Empty,
						ReasonCode = JoinRefusal.None
					})
					.Build());
			}

			Packet newclientPacket = null;

			// Name and train were both accepted.
			if (kind == JoinDecisionKind.Operator)
			{
				// The announcement carries the server's own name, identity and account for this client,
				// not the client's copies of them.
				newclientPacket = JoinPacketSanitizer.OperatorAnnouncement(
					packet, Connection.Data.ClientData, operatorData, Connection.Data.AccountId);
			}
			else if (kind == JoinDecisionKind.Dispatcher)
			{
				// A dispatcher has no train, but is still announced so the others know of it.
				newclientPacket = JoinPacketSanitizer.DispatcherAnnouncement(packet, Connection.Data.ClientData);
			}

			if (newclientPacket != null)
			{
				Connection.Announced = true;
			}

			// Announce this client to everyone already here, and them to this client.
			Connection.Server.ExecuteForEachConnection((id, connection) =>
			{
				if (id == Connection.Data.ClientData.ID)
				{
					return;
				}

				if (newclientPacket != null)
				{
					connection.SendData(newclientPacket);
				}

				if (!connection.Announced)
				{
					return;
				}

				if (connection.Data.ClientData.Type == ClientType.Operator)
				{
					// Send the new connection the operator details.
					Connection.SendData(Roster(connection.Data.ClientData, connection.Data.OperatorData,
						connection.Data.AccountId));

					// Also send the train state if it's available, to keep synchronization.
					if (connection.Data.TrainData != null)
					{
						Connection.SendData(PacketBuilder.Init()
							.SetType(PacketType.CLIENT_UPDATE_POSITION)
							.AddData(connection.Data.ClientData)
							.AddData(connection.Data.TrainData)
							.Build());
					}
				}
				else if (connection.Data.ClientData.Type == ClientType.Dispatcher)
				{
					// The new client learns of the existing dispatcher.
					Connection.SendData(PacketBuilder.Init()
						.SetType(PacketType.CLIENT_CONNECTED)
						.AddData(connection.Data.ClientData)
						.Build());
				}
			});

			// Held trains stay in the roster with their last report although nobody drives them. A new
			// client is sent each one like a live train: roster entry, position, then the held state.
			var heldTrains = Connection.Server.HeldTrains.All();
			foreach (var held in heldTrains)
			{
				Connection.SendData(Roster(held.ClientData, held.OperatorData, held.AccountId));

				if (held.TrainData != null)
				{
					Connection.SendData(PacketBuilder.Init()
						.SetType(PacketType.CLIENT_UPDATE_POSITION)
						.AddData(held.ClientData)
						.AddData(held.TrainData)
						.Build());
				}

				Connection.SendData(PacketBuilder.Init()
					.SetType(PacketType.HeldTrain)
					.AddData(held.ToWire())
					.Build());
			}

			// Any held train that stopped being held while it was being announced is named again as departed.
			if (Connection.Data.ClientData.Type == ClientType.Operator
				|| Connection.Data.ClientData.Type == ClientType.AiHost)
			{
				foreach (var held in heldTrains)
				{
					if (held.ClientData == null || Connection.Server.HeldTrains.IsHeld(held.ClientData.ID))
					{
						continue;
					}

					Program.Logger.Info(
						$"[HeldTrain] Train ID={held.ClientData.ID} was disposed of while client " +
						$"ID={Connection.Data.ClientData.ID} " +
						$"was being told of it; its departure is told again.");
					Connection.SendData(PacketBuilder.Init()
						.SetType(PacketType.DISCONNECT)
						.AddData(held.ClientData)
						.Build());
				}
			}

			// The server's clock, sent before any order replays below.
			if (Connection.Data.ClientData.Type == ClientType.Operator
				|| Connection.Data.ClientData.Type == ClientType.AiHost)
			{
				Connection.SendData(Connection.Server.ServerClockPacket());

				Connection.SendData(Connection.Server.AiSettingsPacket());

				// Only when there is something to announce.
				Packet trackConnections = Connection.Server.TrackConnectionsPacket();
				if (trackConnections != null)
				{
					Connection.SendData(trackConnections);
				}
			}

			Connection.SendData(Connection.Server.CrossoverProtectionPacket());
			Connection.SendData(Connection.Server.UncouplingAuthorityPacket());
			Connection.SendData(Connection.Server.ConsistControlsPacket());
			Connection.SendData(Connection.Server.UncoupleTrainsPacket());
			Connection.SendData(Connection.Server.RecouplesPacket());
			Connection.SendData(Connection.Server.CouplerJointsPacket());
			Connection.SendData(Connection.Server.CouplerAdaptersPacket());

			if (Connection.Data?.ClientData?.Type == ClientType.Dispatcher)
			{
				Connection.SendData(Connection.Server.ConsistOperationsPacket());
			}

			// Every known timetable, copied under the lock and sent after releasing it.
			List<TrainTimetableData> knownTimetables;
			lock (Connection.Server.Timetables)
			{
				knownTimetables = Connection.Server.Timetables.Values.ToList();
			}

			foreach (TrainTimetableData known in knownTimetables)
			{
				Connection.SendData(PacketBuilder.Init()
					.SetType(PacketType.DISPATCHER_SET_TIMETABLE)
					.AddData(known)
					.Build());
			}

			// A new client must know of every work zone already set aside.
			List<AiWorkZoneData> existingZones = Connection.Server.WorkZones.All();
			foreach (AiWorkZoneData zone in existingZones)
			{
				Connection.SendData(PacketBuilder.Init()
					.SetType(PacketType.DISPATCHER_SET_WORK_ZONE)
					.AddData(zone)
					.Build());
			}

			// A joiner must also know of every order in the store.
			List<AiOrdersData> outstanding = Connection.Server.AiOrders.All();
			foreach (AiOrdersData order in outstanding)
			{
				Connection.SendData(PacketBuilder.Init()
					.SetType(PacketType.AiOrders)
					.AddData(order)
					.Build());
			}

			// A train client is told the lifecycle stages that concern it.
			if (Connection.Data.ClientData.Type == ClientType.Operator
				|| Connection.Data.ClientData.Type == ClientType.AiHost)
			{
				foreach (OperatorLifecycleData stage in Connection.Server.OperatorStages(Connection.Data.ClientData.ID))
				{
					Connection.SendData(PacketBuilder.Init()
						.SetType(PacketType.OPERATOR_LIFECYCLE)
						.AddData(stage)
						.Build());
				}
			}

			// A joining operator may reclaim a train it left behind, or be offered a held train of the same kind.
			if (Connection.Data.ClientData.Type == ClientType.Operator)
			{
				long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
				int clientId = Connection.Data.ClientData.ID;
				string joinerName = Connection.Data.OperatorData?.UserName ?? string.Empty;

				Connection.Server.AiOrders.PlayerJoined(clientId, now);

				List<ClaimEvent> eventsToLog = new List<ClaimEvent>();

				HeldTrain wasTakenOver = Connection.Server.HeldTrains.FindReturning(Connection.Data.AccountId, joinerName);
				if (wasTakenOver != null && wasTakenOver.ClientData != null && wasTakenOver.ClientData.ID != clientId)
				{
					Connection.Server.AnnounceAiOrders(Connection.Server.AiOrders.PlayerReconnected(
						wasTakenOver.ClientData.ID, clientId, joinerName,
						Connection.Data.AccountId > 0 ? AiClaimBasis.Account : AiClaimBasis.Name,
						now, eventsToLog));
					Connection.Server.DenyReclaimIfOffTrack0(wasTakenOver.ClientData.ID,
						$"{joinerName}'s reconnection (client {clientId}): the claim is kept pending");
				}
				else if (wasTakenOver == null)
				{
					Connection.Server.AnnounceAiOrders(Connection.Server.AiOrders.OfferSameTrain(
						Connection.Server.HeldTrains.SameTrainAs(Connection.Data.OperatorData?.TrainFolder),
						clientId, joinerName, now, eventsToLog));
				}

				Connection.Server.LogClaims(eventsToLog);
			}

			// A new operator missed every chat message broadcast before it connected,
			// so replay the session's chat text history.
			if (Connection.Data.ClientData.Type == ClientType.Operator)
			{
				ChatHistory.ReplayTo(Connection);
			}

			// A new dispatcher is sent every operator's current lifecycle stage.
			if (Connection.Data.ClientData.Type == ClientType.Dispatcher)
			{
				Connection.Server.ExecuteForEachConnection((id, conn) =>
				{
					if (conn.Data.ClientData.Type != ClientType.Operator)
					{
						return;
					}
					if (conn.Data.Lifecycle == null)
					{
						return;
					}
					Connection.SendData(
						PacketBuilder.Init()
							.SetType(PacketType.OPERATOR_LIFECYCLE)
							.AddData(conn.Data.Lifecycle)
							.Build());
				});
			}

			// Send the AI spawn report to the joining dispatcher.
			if (Connection.Data.ClientData.Type == ClientType.Dispatcher)
			{
				Connection.SendData(
					PacketBuilder.Init()
						.SetType(PacketType.AiSpawnReport)
						.AddData(Connection.Server.SpawnReport())
						.Build());
			}

			// A new dispatcher also needs the route definition file; send the cached copy.
			if (Connection.Data.ClientData.Type == ClientType.Dispatcher)
			{
				RouteFileData route = Connection.Server.RouteFilePayload();
				if (route != null && !string.IsNullOrEmpty(route.Content))
				{
					Connection.SendData(
						PacketBuilder.Init()
							.SetType(PacketType.RouteFile)
							.AddData(route)
							.Build());
					Program.Logger.Info(
						$"[Route] Sent cached route file to new dispatcher (ID={Connection.Data.ClientData.ID}).");
				}
			}
		}

		private static Packet Roster(ClientData client, OperatorData op, int accountId)
		{
			return Server.RosterAnnouncement(client, op, accountId);
		}

		private void Refuse(JoinRefusal code, string reason, string detail)
		{
			string sentReason = JoinRefusalText.Clean(reason);
			if (sentReason.Length == 0)
			{
				sentReason = JoinRefusalText.For(code);
			}

			try
			{
				Connection.SendData(PacketBuilder.Init()
					.SetType(PacketType.JoinResult)
					.AddData(new JoinResultData
					{
						Accepted = false,
						UserName = string.Empty,
						Reason = sentReason,
						ReasonCode = code
					})
					.Build());
			}
			catch (Exception ex)
			{
				Program.Logger.Error("Failed to send a join refusal: " + ex.Message);
			}

			Program.Logger.Info(
				$"[Login] Refused client ID={Connection.Data.ClientData.ID} from " +
				$"{Connection.RemoteAddress?.ToString() ?? "an unknown address"}: {code}" +
				(string.IsNullOrEmpty(detail) ? "." : $" ({detail})."));
			Connection.Disconnect(DisconnectKind.Rejected, sentReason);
		}

		private void RejectClientVersion(OperatorData operatorData, string required, bool predatesLogin,
			bool holdForOldGame)
		{
			string received = operatorData?.ClientVersion;

			// A client that predates sign-in is told so, rather than of a plain version mismatch.
			if (predatesLogin)
			{
				Program.Logger.Info(
					$"Refusing client (ID={Connection.Data.ClientData.ID}): version '{ClientVersionGate.Describe(received)}' " +
					$"cannot sign in to the website, which this server requires; told to install " +
					$"'{ClientVersionGate.Describe(required)}'.");
			}
			else
			{
				Program.Logger.Info(
					$"Refusing client (ID={Connection.Data.ClientData.ID}): version " +
					$"'{ClientVersionGate.Describe(received)}' does not match required " +
					$"'{ClientVersionGate.Describe(required)}'.");
			}

			try
			{
				Connection.SendData(PacketBuilder.Init()
					.SetType(PacketType.VersionRejected)
					.AddData(new VersionRejectionData
					{
						RequiredVersion = required ?? string.Empty,
						ClientVersion = received ?? string.Empty,
						DownloadUrl = Server.ClientDownloadUrl,
						PackageUrl = Server.ClientPackageUrl,
						PackageSha256 = Server.ClientPackageSha256
					})
					.Build());
			}
			catch (Exception ex)
			{
				Program.Logger.Error("Failed to send version rejection: " + ex.Message);
			}

			// Keep the link open while a client waiting for an old game is being refused, so it can read
			// the rejection instead of losing its connection at once.
			if (holdForOldGame)
			{
				Connection.RejectedAtUtc = DateTime.UtcNow;
				Connection.AwaitingRejectionRead = true;
				Connection.HoldPackets();
				return;
			}

			Connection.Disconnect(DisconnectKind.Rejected, predatesLogin
				? "Their game cannot sign in, which this server requires."
				: "Their game is not the version this server requires.");
		}
	}

	internal class ClientDisconnectedCommand : ServerCommand
	{
		public ClientDisconnectedCommand(Connection connection) : base(connection)
		{
		}

		public override void Invoke(Packet packet)
		{
			PrintInfoAboutPacket(packet);

			// A connection already dealt with is not disconnected again.
			if (!Connection.Server.IsValidConnection(Connection))
			{
				return;
			}
			Connection.Disconnect();
		}
	}

	internal class ClientUpdatePositionCommand : ServerCommand
	{
		public ClientUpdatePositionCommand(Connection connection) : base(connection)
		{
		}

		public override void Invoke(Packet packet)
		{
			// A refused join is not a registered client; relaying anyway would let such a connection reach
			// every client and the AI host.
			if (!Connection.Server.IsValidConnection(Connection))
			{
				return;
			}

			ClientType type = Connection.Data.ClientData.Type;

			if (type == ClientType.Operator || type == ClientType.AiHost)
			{
				TrainData train = PacketParser.Init(packet).GetData<TrainData>();

				// An AI client drives several trains over one connection, so a position report may carry
				// the ClientData of the train it is for.
				ClientData carriedClient = PacketParser.Init(packet).GetData<ClientData>();

				HeldTrain noted = null;
				bool rebuild = false;

				if (carriedClient != null && carriedClient.ID != Connection.Data.ClientData.ID)
				{
					// An AI client may only report trains it has been handed.
					if (!Connection.Server.HeldTrains.AcceptsPosition(Connection.Data.ClientData.ID, carriedClient.ID))
					{
						return;
					}

					rebuild = Connection.Server.StampSeparation(carriedClient.ID, train);

					noted = Connection.Server.HeldTrains.UpdatePosition(Connection.Data.ClientData.ID,
						carriedClient.ID, train);

					if (train != null && train.AiDriving)
					{
						Connection.Server.NoteTakeoverDriving(Connection.Data.ClientData.ID, carriedClient.ID);
					}

					if (train != null)
					{
						Connection.Server.TrainMotion.Note(carriedClient.ID, train.Position, train.Speed);
					}

					if (train != null)
					{
						Connection.Server.ObserveConsist(carriedClient.ID, train);
					}
				}
				else
				{
					if (train != null)
					{
						rebuild = Connection.Server.StampSeparation(Connection.Data.ClientData.ID, train);
						rebuild |= Connection.Server.StampSection(Connection.Data.ClientData.ID, train);
						Connection.Data.TrainData = train;
						Connection.Server.TrainMotion.Note(Connection.Data.ClientData.ID, train.Position, train.Speed);
						Connection.Server.NoteLaunchedTrainReported(Connection.Data.ClientData.ID, train);
						Connection.Server.ObserveConsist(Connection.Data.ClientData.ID, train);
					}

					// Stamped with the identity the session admitted, not whatever the client put in the packet.
					packet = JoinPacketSanitizer.StampSender(packet, Connection.Data.ClientData);
				}

				// A report the server changed is rebuilt, so the relayed copy carries the change.
				if (rebuild)
				{
					packet = PacketBuilder.Init()
						.SetType(PacketType.CLIENT_UPDATE_POSITION)
						.AddData(carriedClient != null && carriedClient.ID != Connection.Data.ClientData.ID
							? carriedClient
							: Connection.Data.ClientData)
						.AddData(train)
						.Build();
				}

				Connection.Server.ExecuteForEachConnection((id, connection) =>
				{
					if (id == Connection.Data.ClientData.ID)
					{
						return;
					}

					connection.SendData(packet);
				});

				if (noted != null)
				{
					Program.Logger.Info(
						$"[HeldTrain] Train of '{noted.OperatorData?.UserName}' (ID={noted.ClientData?.ID}) has come to a stand " +
						$"at {noted.TrainData?.Position:0.0} m, reported at rest under the emergency brake by client " +
						$"{Connection.Data.ClientData.ID}; the AI may take it over.");
					Connection.Server.AnnounceHeldTrain(noted);
				}
			}
		}
	}
}
