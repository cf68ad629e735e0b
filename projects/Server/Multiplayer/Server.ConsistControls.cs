using System;
using System.Collections.Generic;
using System.Globalization;
using OpenBveApi.Runtime;
using Multiplayer.Data;
using System.Linq;
using System.Threading;
using Multiplayer;
using Server.Logging;

namespace Server.Multiplayer
{
	internal partial class Server
	{
		/// <summary>
		/// How long, in seconds, a connection may remain unidentified before it is
		/// closed; overridable through OBND_MP_JOIN_TIMEOUT_SECONDS, where 0 (or less)
		/// switches the timeout off.
		/// </summary>
		public static int JoinTimeoutSeconds
		{
			get
			{
				string v = System.Environment.GetEnvironmentVariable("OBND_MP_JOIN_TIMEOUT_SECONDS");
				int s;

				if (!string.IsNullOrEmpty(v) && int.TryParse(v, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out s))
				{
					return s;
				}

				return DefaultJoinTimeoutSeconds;
			}
		}

		/// <summary>
		/// How long, in seconds, a refused build may stay connected once the server has finished
		/// with it; overridable through OBND_MP_REJECTION_HOLD_SECONDS, where 0 (or less)
		/// switches the hold off and every refusal closes at once, its notice or not.
		/// </summary>
		public static int RejectionHoldSeconds
		{
			get
			{
				string v = System.Environment.GetEnvironmentVariable("OBND_MP_REJECTION_HOLD_SECONDS");
				int s;
				if (!string.IsNullOrEmpty(v) && int.TryParse(v, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out s))
				{
					return s;
				}

				return DefaultRejectionHoldSeconds;
			}
		}

		/// <summary>
		/// Closes refused connections once they are due to close or their hold has run out,
		/// and drops any connection that has not identified itself within JoinTimeoutSeconds
		/// by sending a version, so connections that never send one (a probe, scanner, or a
		/// silent scripted client) cannot hold a slot forever.
		/// </summary>
		public void StartJoinWatchdog()
		{
			new Thread(() =>
			{
				while (true)
				{
					try
					{
						Thread.Sleep(1000);

						DateTime now = DateTime.UtcNow;
						DateTime heldCutoff = now.AddSeconds(-Math.Max(0, RejectionHoldSeconds));
						List<Connection> readTheRejection = new List<Connection>();
						ExecuteForEachConnection((id, connection) =>
						{
							if (!connection.AwaitingRejectionRead)
							{
								return;
							}
							// Closed once its announced close time has passed, or once it has
							// been held for longer than the rejection hold allows.
							long closing = connection.CloseAfterTicks;
							if ((closing != 0 && now.Ticks >= closing) || connection.RejectedAtUtc <= heldCutoff)
							{
								readTheRejection.Add(connection);
							}
						});
						foreach (Connection refused in readTheRejection)
						{
							Program.Logger.Info(string.Format("Closing client (ID={0}): its build was refused and it has had the update notice.", refused.Data.ClientData.ID));
							refused.Disconnect(DisconnectKind.Rejected, "Their game cannot sign in, which this server requires.");
							refused.ProcessActions(int.MaxValue, int.MaxValue);
						}

						int timeoutSeconds = JoinTimeoutSeconds;

						if (timeoutSeconds <= 0)
						{
							continue;
						}

						DateTime cutoff = DateTime.UtcNow.AddSeconds(-timeoutSeconds);
						List<Connection> stale = new List<Connection>();

						ExecuteForEachConnection((id, connection) =>
						{
							if (!connection.HasIdentified && connection.AcceptedAtUtc < cutoff)
							{
								stale.Add(connection);
							}
						});

						foreach (Connection conn in stale)
						{
							Program.Logger.Info(string.Format("Dropping client (ID={0}): no version received within {1}s of connecting.", conn.Data.ClientData.ID, timeoutSeconds));
							// Tell the client why before the connection is closed, so it does not
							// see a silent drop.
							try
							{
								conn.SendData(PacketBuilder.Init()
									.SetType(PacketType.VersionRejected)
									.AddData(new VersionRejectionData { RequiredVersion = RequiredClientVersion, ClientVersion = string.Empty, DownloadUrl = ClientDownloadUrl, PackageUrl = ClientPackageUrl, PackageSha256 = ClientPackageSha256 })
									.Build());
							}
							catch
							{
								// best effort only; the drop is what matters
							}
							conn.Disconnect(DisconnectKind.Rejected, "They did not finish joining in time.");
						}
					}
					catch (Exception e)
					{
						try
						{
							Program.Logger.Error("Join watchdog error: " + e.Message);
						}
						catch
						{
							// Logging must never kill this thread.
						}
					}
				}
			})
			{ IsBackground = true }.Start();
		}

		/// <summary>
		/// On a regular interval, probes every train client so an idle one isn't dropped
		/// as timed out, and forwards its measured round trip time to the dispatcher(s),
		/// which are the only clients that have anywhere to show it.
		/// </summary>
		public void StartPingWatchdog()
		{
			new Thread(() =>
			{
				while (true)
				{
					try
					{
						Thread.Sleep(PingIntervalMs);

						List<Connection> operators = new List<Connection>();
						ExecuteForEachConnection((id, connection) =>
						{
							if (connection.Data?.ClientData?.Type == ClientType.Operator)
							{
								operators.Add(connection);
							}
						});

						if (operators.Count == 0)
						{
							continue;
						}

						List<Connection> dispatchers = SnapshotDispatcherConnections();

						foreach (Connection conn in operators)
						{
							int roundTripMs = conn.RoundTripMs;
							if (roundTripMs >= 0 && dispatchers.Count > 0)
							{
								Packet ping = PacketBuilder.Init()
									.SetType(PacketType.ClientPing)
									.AddData(new PingData { ClientId = conn.Data.ClientData.ID, PingMs = roundTripMs })
									.Build();

								foreach (Connection dispatcher in dispatchers)
								{
									try
									{
										dispatcher.SendData(ping);
									}
									catch
									{
										// best effort only
									}
								}
							}

							try
							{
								conn.SendConnectionCheck();
							}
							catch
							{
								// best effort only
							}
						}
					}
					catch (Exception e)
					{
						try
						{
							Program.Logger.Error("Ping watchdog error: " + e.Message);
						}
						catch
						{
							// Logging must never kill this thread.
						}
					}
				}
			})
			{ IsBackground = true }.Start();
		}

		/// <summary>
		/// Snapshot of the dispatcher connections, taken under the lock so callers can use it
		/// without risking the roster changing underneath them mid-iteration.
		/// </summary>
		public List<Connection> SnapshotDispatcherConnections()
		{
			lock (LockObject)
			{
				List<Connection> snapshot = new List<Connection>();

				foreach (KeyValuePair<int, Connection> connection in Connections)
				{
					if (connection.Value.Data?.ClientData?.Type == ClientType.Dispatcher)
					{
						snapshot.Add(connection.Value);
					}
				}

				return snapshot;
			}
		}

		/// <summary>
		/// Returns whether provided client is still conncted and known or if it should be discarded
		/// </summary>
		/// <param name="connection">Connection to check</param>
		/// <returns>Whether connection still exists</returns>
		public bool IsValidConnection(Connection connection)
		{
			return Connections.ContainsKey(connection.Data.ClientData.ID);
		}

		/// <summary>
		/// Removes a connection from the list
		/// </summary>
		/// <param name="connection">Connection to be removed</param>
		public void RemoveConnection(Connection connection)
		{
			lock (LockObject)
			{
				int id = connection.Data.ClientData.ID;
				Program.Logger.Info("Removed client ID = " + id);
				Connections.Remove(id);
				StationJumps.Forget(id);
			}
		}

		/// <summary>
		/// Atomically claims an account id for a game/train client, so one game client
		/// per id is enforced server-side. Claiming rejects an id some *other* client
		/// already owns. Guests (id 0 or less) are never claimed.
		/// </summary>
		/// <returns>True if the claim succeeded; false if another client already holds it.</returns>
		public bool TryClaimAccount(int accountId, int clientId)
		{
			if (accountId <= 0)
			{
				return true;
			}

			lock (LockObject)
			{
				if (accountOwners.TryGetValue(accountId, out int owner))
				{
					// Already held by another client: a duplicate. (Re-claiming our own
					// id is a no-op true.)
					return owner == clientId;
				}

				accountOwners[accountId] = clientId;
				return true;
			}
		}

		/// <summary>
		/// Releases an account id previously claimed via TryClaimAccount, so the same
		/// credentials can be used again after this client signs out or disconnects.
		/// No-op if the id wasn't claimed by this client.
		/// </summary>
		public void ReleaseAccount(int accountId, int clientId)
		{
			if (accountId <= 0)
			{
				return;
			}

			lock (LockObject)
			{
				if (accountOwners.TryGetValue(accountId, out int owner) && owner == clientId)
				{
					accountOwners.Remove(accountId);
				}
			}
		}

		/// <param name="action">(gameId, connection)</param>
		public void ExecuteForEachConnection(Action<int, Connection> action)
		{
			lock (LockObject)
			{
				foreach (KeyValuePair<int, Connection> connection in Connections)
				{
					action(connection.Key, connection.Value);
				}
			}
		}

		/// <summary>
		/// Creates a new ID for new client from the client ID allocator.
		/// </summary>
		/// <returns>Generated ID</returns>
		public int NextID()
		{
			return clientIds.Next();
		}

		/// <summary>
		/// Gets all of the current connections
		/// </summary>
		/// <returns>Current connections</returns>
		public List<Connection> GetCurrentConnections()
		{
			return Connections.Values.ToList();
		}

		/// <summary>The consist controls as one packet, to receivers of it.</summary>
		public Packet ConsistControlsPacket()
		{
			return PacketBuilder.Init()
				.SetType(PacketType.ConsistControls)
				.AddData(ConsistControls.ToWire())
				.Build();
		}

		/// <summary>Tells every client what the consist controls now are.</summary>
		public void AnnounceConsistControls()
		{
			Broadcast(ConsistControlsPacket());
		}

		/// <summary>
		/// Seeing a train, this lets the controls catch up with a consist changing around it.
		/// </summary>
		public void ObserveConsist(int trainId, global::Multiplayer.TrainData report)
		{
			if (ConsistControls.Observe(trainId, report))
			{
				AnnounceConsistControls();
			}

			ObserveCouplers(trainId, report);
		}

		/// <summary>
		/// The state a train's reports had been keeping for it is dropped with them: a train
		/// leaving the world ends what it was commanded.
		/// </summary>
		public void ForgetConsistControls(int trainId, string why)
		{
			ForgetCouplers(trainId);

			if (!ConsistControls.Forget(trainId))
			{
				return;
			}

			Program.Logger.Info(string.Format("[Consist] The controls of train ID={0} are forgotten: {1}.", trainId, why));
			AnnounceConsistControls();
		}

		/// <summary>
		/// A request from a client about a consist.
		/// </summary>
		/// <remarks>
		/// A dispatcher's request is handled by DispatcherConsistCommand. A train client may
		/// work valves, offer a grouping, report results, integrity alerts and cab transfers,
		/// and transfer sections; a station client only results, integrity alerts and cab
		/// transfers.
		/// </remarks>
		public void ConsistControlCommand(Connection from, ConsistControlCommandData command)
		{
			if (from?.Data?.ClientData == null || command == null)
			{
				return;
			}

			ClientType who = from.Data.ClientData.Type;
			long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

			if (who == ClientType.Dispatcher)
			{
				DispatcherConsistCommand(from, command, now);
				return;
			}
			switch (who)
			{
				default:
				{
					return;
				}

				case ClientType.Operator:
				case ClientType.AiHost:
				{
					// A station client may only send results, integrity alerts and cab transfers.
					if (who != ClientType.Operator && command.Kind != ConsistControlKind.Result && command.Kind != ConsistControlKind.IntegrityAlert && command.Kind != ConsistControlKind.CabTransfer)
					{
						return;
					}
					switch (command.Kind)
					{
						case ConsistControlKind.SetValve:
						{
							PlayerSetsValve(from, command, now);
							break;
						}

						case ConsistControlKind.Result:
						{
							RemoteResult(from, command, now);
							break;
						}

						case ConsistControlKind.SetGrouping:
						{
							PlayerOffersGrouping(from, command, now);
							break;
						}

						case ConsistControlKind.IntegrityAlert:
						{
							// The alert is attributed to this connection's own train unless it
							// hosts the train it named.
							if (!HostedBy(command.TrainId, from.Data.ClientData.ID))
							{
								command.TrainId = from.Data.ClientData.ID;
							}

							LogCritical(string.Format("[Consist] TRUCK INTEGRITY (game {0}): {1} ({2})", from.Data.ClientData.ID, ChatLog.OneLine(command.Refusal), ChatLog.OneLine(command.Note)));
							IntegrityAlert(command.TrainId, command.OtherId, command.Refusal, string.IsNullOrEmpty(command.By) ? ConsistName(command.TrainId) : command.By, now);
							break;
						}

						case ConsistControlKind.CabTransfer:
						{
							CabTransferred(from, command, now);
							break;
						}

						case ConsistControlKind.TransferSection:
						{
							// Attributed to the connection itself, not the name it claims.
							string playerName = from.Data.OperatorData?.UserName ?? string.Empty;
							string refusal = TransferSection(from, command, false, playerName, now);
							if (refusal != null)
							{
								Answer(from, command, refusal, null);
							}
							break;
						}

						default:
						{
							// A dispatcher-only request from a game client is ignored.
							Program.Logger.Info(string.Format("[Consist] A {0} request from game client {1} is a dispatcher's; ignored.", command.Kind, from.Data.ClientData.ID));
							break;
						}
					}
					break;
				}
			}
		}

		/// <summary>
		/// A player's offer of an automatic grouping for the model of the train she is driving.
		/// It is ignored when the model is not her own train's, when a dispatcher has already
		/// grouped the model, or when the grouping does not fit her train's folder cars.
		/// </summary>
		private void PlayerOffersGrouping(Connection from, ConsistControlCommandData command, long now)
		{
			string model = CarGrouping.ModelOf(command.TrainModel);
			string folder = CarGrouping.ModelOf(from.Data.OperatorData?.TrainFolder);
			if (model.Length == 0 || !string.Equals(model, folder, StringComparison.OrdinalIgnoreCase) || ConsistControls.DispatcherGrouped(model))
			{
				return;
			}
			int cars = from.Data.TrainData?.FolderCars ?? 0;
			if (cars > 0 && CarGrouping.Refusal(cars, command.PiecesPerCar) != null)
			{
				return;
			}
			if (!ConsistControls.SetAutoGrouping(model, command.PiecesPerCar, now))
			{
				return;
			}
			Program.Logger.Info(string.Format("[Consist] grouping: '{0}' grouped automatically, {1} pieces per car (its truck pieces with ", ChatLog.OneLine(model), command.PiecesPerCar) +
				string.Format("their bodies), as game client {0} found it; a dispatcher's grouping would override it.", from.Data.ClientData.ID));
			AnnounceConsistControls();
		}

		/// <summary>An integrity alert, to the dispatcher consoles.</summary>
		private void IntegrityAlert(int trainId, int otherId, string text, string by, long now)
		{
			BroadcastToDispatchers(PacketBuilder.Init()
				.SetType(PacketType.CONSIST_CONTROL_COMMAND)
				.AddData(new ConsistControlCommandData { Kind = ConsistControlKind.IntegrityAlert, TrainId = trainId, OtherId = otherId, Refusal = text ?? string.Empty, By = by ?? string.Empty, UnixMs = now })
				.Build());
		}

		/// <summary>The folder of the detached half: its own when admitted, otherwise its parent's.</summary>
		private static string DetachedFolder(ConsistChangeData change, string parentFolder)
		{
			string _;
			string accepted = string.IsNullOrWhiteSpace(change?.OtherFolder) ? null : SpawnTrainFolder.Admit(change.OtherFolder, out _);
			return accepted ?? parentFolder;
		}

		/// <summary>
		/// The server's own check of an uncoupling: when a grouped car ended up split between
		/// the two parts, it is logged as critical and the dispatchers are alerted.
		/// </summary>
		private void VerifyUncoupling(int playerId, string trainFolder, ConsistChangeData change, long now)
		{
			TrainData remaining = change?.Remaining;
			TrainData other = change?.Other;
			if (remaining?.CarMap == null || other?.CarMap == null)
			{
				return;
			}
			// Each part is counted under the grouping of the folder it was reported under.
			int[] heads = CarGrouping.Heads(Math.Max(remaining.FolderCars, other.FolderCars), ConsistControls.PiecesPerCar(trainFolder), remaining.PermanentLinks ?? other.PermanentLinks);
			List<ConsistScopeFolder> scopes = (remaining.ScopeFolders ?? new List<ConsistScopeFolder>()).Concat(other.ScopeFolders ?? new List<ConsistScopeFolder>()).ToList();
			if (!string.IsNullOrEmpty(change.OtherFolder))
			{
				// A car of the other part this report scoped nowhere would count under whatever
				// this train is grouped as.
				int[] otherScopes = ConsistCars.ScopesOf(other.CarMap);
				for (int s = 0; s < otherScopes.Length; s++)
				{
					int scope = otherScopes[s];
					if (scopes.All(v => v.Scope != scope))
					{
						scopes.Add(new ConsistScopeFolder { Scope = scope, TrainFolder = change.OtherFolder, FolderCars = other.FolderCars, PermanentLinks = other.PermanentLinks });
					}
				}
			}
			heads = CarGrouping.HeadsWithScopes(heads, scopes.Count == 0 ? null : scopes, ConsistControls.PiecesPerCar);
			int split = ConsistControlRules.SplitCar(remaining.CarMap, other.CarMap, heads);
			if (split < 0)
			{
				return;
			}
			// The name of the car it split.
			string numbered = ConsistControls.Get(playerId)?.NumberOf(split);
			string car = string.IsNullOrEmpty(numbered) ? string.Concat("the car of folder piece ", ConsistCars.DescribeKey(split)) : string.Concat("car ", numbered);
			string note = ConsistControlRules.IntegrityFailed(ConsistName(playerId), string.Concat(car, " split between its two parts"));
			LogCritical(string.Concat("[Consist] TRUCK INTEGRITY (server): ", note));
			IntegrityAlert(playerId, change.OtherId, note, "the server", now);
		}

		/// <summary>Answers a request to the connection that made it, which may be a dispatcher's or a driver's.</summary>
		private static void Answer(Connection to, ConsistControlCommandData asked, string refusal, string note)
		{
			if (to == null)
			{
				return;
			}
			to.SendData(PacketBuilder.Init()
				.SetType(PacketType.CONSIST_CONTROL_COMMAND)
				.AddData(new ConsistControlCommandData
				{
					Kind = ConsistControlKind.Result,
					ResultOf = asked.Kind,
					RequestId = asked.RequestId,
					TrainId = asked.TrainId,
					OtherId = asked.OtherId,
					End = asked.End,
					Value = asked.Value,
					FrontCar = asked.FrontCar,
					RearCar = asked.RearCar,
					By = asked.By,
					UnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
					Done = refusal == null,
					Refusal = refusal ?? string.Empty,
					Note = note ?? string.Empty
				})
				.Build());
		}

		/// <summary>The connection a train id belongs to, or none if it is no train of a game client.</summary>
		private Connection PlayerConnection(int trainId)
		{
			Connection found = null;
			ExecuteForEachConnection((id, connection) =>
			{
				if (id == trainId && connection.Data?.ClientData?.Type == ClientType.Operator)
				{
					found = connection;
				}
			});
			return found;
		}

		/// <summary>A train's name for the record, whichever kind of train it is.</summary>
		private string ConsistName(int trainId)
		{
			global::Multiplayer.Data.HeldTrain held = HeldTrains.Get(trainId);
			if (held != null)
			{
				return string.Format("{0} (ID={1})", string.IsNullOrEmpty(held.DisplayName) ? "train" : held.DisplayName, trainId);
			}

			string driver = PlayerConnection(trainId)?.Data?.OperatorData?.UserName;
			if (!string.IsNullOrEmpty(driver))
			{
				return string.Format("'{0}' (ID={1})", ChatLog.OneLine(driver), trainId);
			}

			return string.Format("train ID={0}", trainId);
		}

		/// <summary>The most recent report of a train's own wagons.</summary>
		private TrainData ReportOf(int trainId)
		{
			global::Multiplayer.Data.HeldTrain held = HeldTrains.Get(trainId);
			if (held != null)
			{
				return held.TrainData;
			}

			return PlayerConnection(trainId)?.Data?.TrainData;
		}

		/// <summary>The train folder a train was spawned from: a held train records it, a player's is its own.</summary>
		private string FolderOf(int trainId)
		{
			global::Multiplayer.Data.HeldTrain held = HeldTrains.Get(trainId);
			if (held != null)
			{
				return held.OperatorData?.TrainFolder ?? string.Empty;
			}

			return PlayerConnection(trainId)?.Data?.OperatorData?.TrainFolder ?? string.Empty;
		}

		/// <summary>
		/// The reported pieces of a consist regrouped the way its folders regroup it, under the
		/// grouping of the folder it was spawned from.
		/// </summary>
		private int[] HeadsOf(int trainId, TrainData report)
		{
			int folderCars = report?.FolderCars ?? 0;
			if (folderCars <= 0)
			{
				// No folder car count reported: take it from the highest folder index in the car map.
				if (report?.CarMap != null && report.CarMap.Length > 0)
				{
					foreach (int packed in report.CarMap)
					{
						folderCars = Math.Max(folderCars, ConsistCars.FolderIndexOf(packed) + 1);
					}
				}
			}
			return CarGrouping.HeadsWithScopes(CarGrouping.Heads(folderCars, ConsistControls.PiecesPerCar(FolderOf(trainId)), report?.PermanentLinks), report?.ScopeFolders, ConsistControls.PiecesPerCar);
		}

		/// <summary>
		/// The refusal for a coupling inside a grouped car, naming the truck left behind and the
		/// bodies on either side of the hitch it stands at where those can be found.
		/// </summary>
		private string InsideCarRefusal(int trainId, TrainData report, int frontCar, int rearCar)
		{
			string name = CarLabel(trainId, report, frontCar);
			string folder = FolderOf(trainId);
			int[] packedCars = report?.CarMap;
			if ((packedCars == null) || ConsistControls.DispatcherGrouped(folder) || (ConsistControls.PiecesPerCar(folder) < 2))
			{
				return CarGrouping.InsideCar(name);
			}
			// The body the split runs back to, judged from the coupling the refused car stands on.
			int[] heads = HeadsOf(trainId, report);
			int head = CarGrouping.HeadOf(heads, frontCar);
			int jointIndex = ConsistControlRules.JointIndex(packedCars, frontCar, rearCar);
			int first = Array.FindIndex(packedCars, packed => CarGrouping.HeadOf(heads, ConsistCars.IndexOf(packed)) == head);
			int last = Array.FindLastIndex(packedCars, packed => CarGrouping.HeadOf(heads, ConsistCars.IndexOf(packed)) == head);
			int bodyIndex;
			if (jointIndex + 1 == last && last + 1 < packedCars.Length)
			{
				bodyIndex = last; // The rear side split: the body is the one ahead of the hitch.
			}
			else if (first > 0)
			{
				bodyIndex = first - 1; // The front or an inside split: the body is behind it.
			}
			else if (last + 1 < packedCars.Length)
			{
				bodyIndex = last; // A front truck of the front body that still stands behind a rear list.
			}
			else
			{
				return CarGrouping.InsideCar(name);
			}
			int standingOn = bodyIndex + 1;
			return ConsistControlRules.TruckLeftBehind(name, CarLabel(trainId, report, ConsistCars.IndexOf(packedCars[bodyIndex])), CarLabel(trainId, report, ConsistCars.IndexOf(packedCars[standingOn])));
		}

		/// <summary>A car of a train by its number once one has been given, otherwise by its position that train reported.</summary>
		private string CarLabel(int trainId, TrainData report, int carIndex)
		{
			ConsistControlRecord record = ConsistControls.Get(trainId);
			int[] heads = HeadsOf(trainId, report);
			int numbered = CarGrouping.NumberedPieceOf(report?.CarMap, heads, carIndex);
			string named = record?.NumberOf(numbered);
			if (named != null)
			{
				return named;
			}
			// Ordinal in the car's own folder, matching the grouping the server works
			// under and the on-track labels.
			int folderIndex = report?.CarMap == null ? -1 : Array.FindIndex(report.CarMap, packed => ConsistCars.IndexOf(packed) == carIndex);
			return CarGrouping.CarOrdinal(report?.CarMap, heads, folderIndex).ToString(CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// A request from a player's client to set an end valve - which may be its own train
		/// (either end) or the facing valve of a detached train it hosts that is standing
		/// within coupling reach.
		/// </summary>
		private void PlayerSetsValve(Connection from, ConsistControlCommandData command, long now)
		{
			int id = from.Data.ClientData.ID;
			string player = from.Data.OperatorData?.UserName ?? string.Empty;
			string refusal = null;
			if (command.TrainId == id)
			{
				refusal = null;
			}
			else
			{
				// Another train: only a detached train this client hosts.
				global::Multiplayer.Data.HeldTrain held = HeldTrains.Get(command.TrainId);
				TrainData own = from.Data.TrainData;
				if (held == null || !held.Detached || held.HostId != id)
				{
					refusal = "You may only work your own train's valves, or the facing valve of cars your train may couple to.";
				}
				else if (!(DetachedConsists.StandsSecured(held.DetachedStatus) && !Separations.IsOpen(command.TrainId) && (held.TrainData == null || held.TrainData.SeparationHold == 0)))
				{
					// Only a consist standing secured, with its brake pipe whole and no
					// separation hold, may be worked; otherwise refused with its status.
					refusal = held.DisplayName + " cannot be coupled to now (" + DetachedConsists.StatusText(held.DetachedStatus, held.TakeoverMode) + (Separations.IsOpen(command.TrainId) ? ", its brake pipe separated" : string.Empty) + "): its valves are the dispatcher's.";
				}
				else
				{
					// Within coupling reach, facing the right way.
					double gap = ConsistControlRules.GapBetween(own, held.TrainData);
					if (double.IsNaN(gap) || gap > 25d)
					{
						refusal = ConsistControlRules.FacingTooFar(held.DisplayName, double.IsNaN(gap) ? double.PositiveInfinity : gap);
					}
					else if (ConsistControlRules.FacingEnd(held.TrainData, own) != command.End)
					{
						refusal = ConsistControlRules.NotFacing(held.DisplayName, command.End);
					}
				}
			}

			bool change = command.Value == (int)EndValveState.Open;
			bool changed = false;
			if (refusal == null && change)
			{
				refusal = ValveContinuityRefusal(command.TrainId, command.End);
			}
			if (refusal == null)
			{
				refusal = ConsistControls.SetValve(command.TrainId, command.End, change, player, now, out changed);
			}
			string who = command.TrainId == id ? "their train" : ConsistName(command.TrainId);
			if (refusal != null)
			{
				Program.Logger.Info(string.Format("[Consist] valve: refused '{0}' (ID={1}) {2} the ", ChatLog.OneLine(player), id, change ? "opening" : "closing") + ConsistControlRules.ValveName(command.End).ToLowerInvariant() + " of " + who + ": " + refusal);
				command.By = player;
				Answer(from, command, refusal, null);
				return;
			}

			ConsistControlRecord record = ConsistControls.Get(command.TrainId);
			Program.Logger.Info(string.Format("[Consist] valve: '{0}' (ID={1}) {2} the ", ChatLog.OneLine(player), id, change ? "opened" : "closed") + ConsistControlRules.DescribeValve(command.End, record?.Valve(command.End)) + " of " + who + (changed ? "." : " (it already was)."));
			command.By = player;
			if (changed)
			{
				AnnounceConsistControls();
			}
			Answer(from, command, null, null);
		}

		/// <summary>A dispatcher's order about a consist: overriding a charge or changing a train's coupling permission.</summary>
		private void DispatcherConsistCommand(Connection from, ConsistControlCommandData command, long now)
		{
			string attributed = PlayerName.Attribution(command.By);
			string attribution = string.IsNullOrEmpty(attributed) ? "a dispatcher" : "dispatcher '" + ChatLog.OneLine(attributed) + "'";
			string refusal;
			bool changed = false;

			switch (command.Kind)
			{
				case ConsistControlKind.OverrideValve:
				{
					// An override that would close a valve as charged is checked for continuity first.
					EndValveOverride wished = (EndValveOverride)command.Value;
					refusal = wished == EndValveOverride.ForceClosed ? ValveContinuityRefusal(command.TrainId, command.End) : null;
					if (refusal == null)
					{
						refusal = ConsistControls.OverrideValve(command.TrainId, command.End, wished, attributed, now, out changed);
					}
					if (refusal == null)
					{
						ConsistControlRecord record = ConsistControls.Get(command.TrainId);
						Program.Logger.Info(string.Concat("[Consist] valve: ", attribution, " ", wished == EndValveOverride.None ? "released the override of" : "overrode", " the ", ConsistControlRules.DescribeValve(command.End, record?.Valve(command.End)), " of ", ConsistName(command.TrainId), "."));
					}
					break;
				}

				case ConsistControlKind.SetPermission:
				{
					CouplingPermission wanted = (CouplingPermission)command.Value;
					refusal = ConsistControls.SetPermission(command.TrainId, wanted, attributed, now, out changed);
					if (refusal == null)
					{
						Program.Logger.Info(string.Concat("[Consist] permission: ", attribution, " set the coupling permission of ", ConsistName(command.TrainId), " to ", ConsistControlRules.PermissionName(wanted), "."));
					}
					break;
				}

				case ConsistControlKind.AuthorizeSplit:
				{
					refusal = AuthorizeSplit(command, attributed, attribution, now);
					changed = refusal == null;
					break;
				}

				case ConsistControlKind.RevokeSplit:
				{
					refusal = ConsistControls.RevokeSplit(command.TrainId);
					changed = refusal == null;
					if (refusal == null)
					{
						Program.Logger.Info(string.Concat("[Consist] split: ", attribution, " withdrew the split authorized on ", ConsistName(command.TrainId), "."));
					}
					break;
				}

				case ConsistControlKind.RemoteUncouple:
				{
					refusal = RemoteUncouple(command, attributed, attribution, now);
					if (refusal == null)
					{
						return; // Not an answer: the answer is the UncoupleResult from the host, once the step actually runs.
					}
					break;
				}

				case ConsistControlKind.RemoteConnect:
				{
					refusal = RemoteConnect(command, attributed, attribution, now);
					if (refusal == null)
					{
						return; // Not an answer: the answer is the ConnectResult from the host, once the step actually runs.
					}
					break;
				}

				case ConsistControlKind.SelectCab:
				{
					refusal = SelectCab(command, attributed, attribution, now);
					if (refusal == null)
					{
						return; // Not an answer: the answer is the CabTransferred order to the host, once the move actually runs.
					}
					break;
				}

				case ConsistControlKind.TransferSection:
				{
					refusal = TransferSection(from, command, true, attributed, now);
					if (refusal == null)
					{
						return;
					}
					break;
				}

				case ConsistControlKind.AuthorizeControlTransfer:
				{
					refusal = AuthorizeControlTransfer(command, attributed, attribution, now);
					break;
				}

				case ConsistControlKind.SetGrouping:
				{
					refusal = ConsistControls.SetGrouping(command.TrainModel, command.PiecesPerCar, attributed, now, out changed);
					if (refusal == null && changed)
					{
						string groupingModel = CarGrouping.ModelOf(command.TrainModel);
						Program.Logger.Info(string.Concat("[Consist] grouping: ", attribution, " set '", ChatLog.OneLine(groupingModel), "' to ", command.PiecesPerCar == 0 ? string.Format("its automatic grouping again ({0} pieces per car).", ConsistControls.PiecesPerCar(command.TrainModel)) : command.PiecesPerCar == 1 ? "every piece a car of its own." : string.Format("{0} pieces per car.", command.PiecesPerCar)));
					}
					break;
				}

				case ConsistControlKind.SetCarNumbers:
				{
					// Car numbers are applied and broadcast as they stand, with no answer.
					refusal = null;
					changed = ConsistControls.SetCarNumbers(command.TrainId, command.CarNumbers);
					if (changed)
					{
						AnnounceConsistControls();
					}
					return;
				}

				default:
				{
					Program.Logger.Info(string.Format("[Consist] A {0} from {1} is not a dispatcher's request; ignored.", command.Kind, attribution));
					return;
				}
			}

			if (refusal != null)
			{
				Program.Logger.Info(string.Format("[Consist] {0}: refused {1} for {2}: {3}", command.Kind, attribution, ConsistName(command.TrainId), refusal));
			}
			if (changed)
			{
				AnnounceConsistControls();
			}

			// The requesting dispatcher is told how it went; the others hear of the change
			// at most.
			Answer(from, command, refusal, null);
		}

		/// <summary>Whether a game client hosts the held train with the id.</summary>
		private bool HostedBy(int trainId, int gameId)
		{
			global::Multiplayer.Data.HeldTrain held = trainId < 0 ? null : HeldTrains.Get(trainId);
			return held != null && held.HostId == gameId && held.HostId >= 0;
		}
	}
}
