/*
 * Builds the label data (name, speed, colour, kind and client id) for trains on the multiplayer
 * map and its roster page. TryResolve labels one train: the player train gets the user's name plus
 * its own separation-hold flag, and a train with an operator client id is resolved through that
 * peer's data and held-train announcements. Anything else gets a hidden red label.
 * CollectRosterEntries lists the local player first, then one entry per other connected client
 * that has operator data. Both paths build their final label through OperatorLabel, which takes
 * the colour from ColorForClient.
 */
using System;
using System.Collections.Generic;
using Multiplayer;
using Multiplayer.Data;
using Multiplayer.Overlay;
using OpenBveApi.Trains;
using TrainManager;
using TrainManager.Trains;

namespace OpenBve.Multiplayer
{
	internal static class MultiplayerMapLabels
	{
		/// <summary>
		/// One label. ShowLabel false means the train is drawn without text, and ClientId is -1
		/// when no operator is known.
		/// </summary>
		internal struct LabelInfo
		{
			internal string Name;
			internal double SpeedMetersPerSecond;
			internal OpenBveApi.Colors.Color128 Color;
			internal bool ShowLabel;
			internal bool IsLocalPlayer;
			internal MapTrainKind Kind;
			internal int ClientId;
		}

		// The shared speed-unit choice the map WINDOW uses, so the panel and overlay track the same unit.
		internal static bool UseMphSpeedUnit()
		{
			// With no renderer this returns mph, and any display mode other than Kmph also counts
			// as mph.
			return Program.Renderer == null || Program.Renderer.OptionSpeed != LibRender2.Overlays.SpeedDisplayMode.Kmph;
		}

		/// <summary>
		/// Returns false only for a null train and true otherwise, so callers must read ShowLabel,
		/// not the return value, to know whether there is text.
		/// </summary>
		internal static bool TryResolve(TrainBase train, out LabelInfo info)
		{
			info = new LabelInfo();
			if (train == null)
			{
				return false;
			}
			if (train.IsPlayerTrain)
			{
				info = LocalLabel(train.CurrentSpeed);
				// The own train flags SMALL/MEDIUM while held, of the same kind peers see.
				info.Name = MapTrainIdentity.WithSeparation(info.Name, SeparationHolds.StateOf(train));
				return true;
			}
			// Only remote-player or normal trains with a non-negative operator id get an operator
			// label; others fall through to the unlabelled default.
			if (train.Type == TrainType.RemotePlayerTrain || train.Type == TrainType.Normal)
			{
				if (train.MultiplayerOperatorClientId >= 0)
				{
					int clientId = train.MultiplayerOperatorClientId;
					string name;
					double speed;
					MapTrainKind kind;
					ResolveRemote(clientId, train.CurrentSpeed, out name, out speed, out kind);
					// A real peer car on this formation makes this a mixed consist: my train detached and
					// reconnected in the middle. Flag it only when the server marker hasn't already said so.
					if (kind != MapTrainKind.DetachedOwn && train.Type == TrainType.RemotePlayerTrain &&
					    ConsistChanges.HasOwnCars(clientId))
					{
						kind = MapTrainKind.DetachedOwn;
						name = MapTrainIdentity.Label(kind, null, null, null, null, false, clientId, null, DetachedConsistStatus.None);
					}
					// Flag the tag if a peer's hold is underway, staying visible
					// while the held formation re-attaches (the formation's TrainData hold may lag that).
					SeparationHoldState hold = SeparationHolds.StateOf(train);
					// The peer's TrainData hold is consulted only when the formation itself
					// reports no hold.
					if (hold == SeparationHoldState.None && Program.Connection?.Clients != null
					    && Program.Connection.Clients.TryGetValue(clientId, out AllData peer))
					{
						hold = peer?.TrainData?.SeparationHold ?? SeparationHoldState.None;
					}
					name = MapTrainIdentity.WithSeparation(name, hold);
					info = OperatorLabel(clientId, name, speed, false, kind);
					return true;
				}
			}
			// A consist with no operator info or usable label stays drawn and unlabelled.
			info = new LabelInfo
			{
				Name = string.Empty,
				SpeedMetersPerSecond = 0.0,
				Color = OpenBveApi.Colors.Color128.Red,
				ShowLabel = false,
				IsLocalPlayer = false,
				Kind = MapTrainKind.NonCoupled,
				ClientId = -1
			};
			return true;
		}

		internal static List<LabelInfo> CollectRosterEntries()
		{
			var result = new List<LabelInfo>();
			// The local speed is 0 when there is no player train.
			double localSpeed = TrainManagerBase.PlayerTrain != null ? TrainManagerBase.PlayerTrain.CurrentSpeed : 0.0;
			result.Add(LocalLabel(localSpeed));

			int localId = LocalClientId();
			Connection connection = Program.Connection;
			if (connection?.Clients == null)
			{
				return result;
			}
			foreach (KeyValuePair<int, AllData> kvp in connection.Clients)
			{
				// Skips the local client, already added first, and any client lacking operator
				// data.
				if (kvp.Key == localId || kvp.Value?.OperatorData == null)
				{
					continue;
				}
				string name;
				double speed;
				MapTrainKind kind;
				// A fallback of 0.0 means a peer without TrainData is listed as stationary.
				ResolveRemote(kvp.Key, 0.0, out name, out speed, out kind);
				result.Add(OperatorLabel(kvp.Key, name, speed, false, kind));
			}
			return result;
		}

		private static LabelInfo LocalLabel(double speedMetersPerSecond)
		{
			// The id is 0 when there is no connection or no connection data.
			int id = LocalClientId();
			string name = Interface.CurrentOptions?.MultiplayerUserName;
			if (string.IsNullOrEmpty(name))
			{
				name = "You";
			}
			// The lifecycle colour is recorded for this id before OperatorLabel reads
			// ColorForClient for the same id.
			PlayerMapOverlayHelpers.SetChosenColor(id, MultiplayerLifecycle.Colour);
			return OperatorLabel(id, name, speedMetersPerSecond, true, MapTrainKind.Player);
		}

		private static LabelInfo OperatorLabel(int clientId, string name, double speed, bool isLocal, MapTrainKind kind)
		{
			return new LabelInfo
			{
				Name = name,
				SpeedMetersPerSecond = speed,
				Color = PlayerMapOverlayHelpers.ColorForClient(clientId),
				ShowLabel = true,
				IsLocalPlayer = isLocal,
				Kind = kind,
				ClientId = clientId
			};
		}

		private static int LocalClientId()
		{
			return Program.Connection?.Data?.ID ?? 0;
		}

		private static void ResolveRemote(int clientId, double trainSpeedFallback, out string name, out double speed, out MapTrainKind kind)
		{
			// Speed keeps the caller's fallback unless peer TrainData exists.
			speed = trainSpeedFallback;
			AllData peer = null;
			if (Program.Connection?.Clients != null && Program.Connection.Clients.TryGetValue(clientId, out AllData c))
			{
				peer = c;
			}
			string userName = peer?.OperatorData?.UserName;
			HeldTrainData held = HeldTrains.Announced(clientId);
			// Kind comes from the user name, whether the client was ever held, and the announced
			// hold state and detached flag. When nothing is announced, held is null, so the state
			// is passed as null and detached as false.
			kind = MapTrainIdentity.KindOf(userName, HeldTrains.EverHeld(clientId),
				held?.State, held?.Detached == true);
			name = MapTrainIdentity.Label(kind, userName, held?.DisplayName, held?.RunId, held?.CallSign, peer?.TrainData?.AiDriving == true, clientId, held?.ParentName, held?.DetachedStatus ?? DetachedConsistStatus.None);
			if (peer?.TrainData != null)
			{
				speed = peer.TrainData.Speed;
			}
		}
	}
}
