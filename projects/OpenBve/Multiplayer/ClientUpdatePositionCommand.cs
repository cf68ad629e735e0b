/*
 * Handles a peer's position update. The packet's client and train records are parsed and sampled
 * for motion tracing and the remote ghosts. The train data is then either parked in
 * PendingTrainData while the client is unknown, or stored on the client's record and passed to the
 * follower driver of that operator's local train. Once the join load has ended, a missing,
 * disposed or bogus train has a load retry queued to the manager thread. The follower gets a
 * consist-reform call when ConsistChanges.Conform reports a changed formation, and a plain network
 * sample otherwise; the horn state is sampled after either.
 */
using System.Collections.Generic;
using TrainManager.Car;
using OpenBveApi.Routes;
using OpenBveApi.Trains;
using OpenBveApi.Runtime;
using TrainManager.Trains;
using OpenBveApi;
using TrainManager;
using TrainManager.Handles;
using TrainManager.SafetySystems;
using TrainManager.BrakeSystems;
using TrainManager.Cargo;
using TrainManager.Power;
using RouteManager2.Stations;

namespace OpenBve.Multiplayer
{
    internal class ClientUpdatePositionCommand : ClientCommand
    {
        public ClientUpdatePositionCommand(Connection connection) : base(connection)
        {
        }

        public override void Invoke(global::Multiplayer.Data.Packet packet)
        {
            global::Multiplayer.Data.PacketParser parser = global::Multiplayer.Data.PacketParser.Init(packet);
            var clientData = parser.GetData<global::Multiplayer.ClientData>();
            var trainData = parser.GetData<global::Multiplayer.TrainData>();

            // Both records are needed, so a packet lacking either one is dropped before any state
            // is touched.
            if (clientData == null || trainData == null)
            {
                return;
            }

            // Sampling comes before the existence check, so the trace and the ghosts see updates
            // even from clients that have no record yet.
            MultiplayerMotionTrace.Sample(clientData.ID, trainData);
            RemoteGhosts.Sample(Connection, clientData.ID, trainData);

            if (!Connection.DoesClientExist(clientData.ID))
            {
                // Each new sample overwrites the last, so only the newest train data per unknown
                // client is held.
                Connection.PendingTrainData[clientData.ID] = trainData;
                return;
            }

            // Once the join load is over, retry loading the operator's train if it
            // is missing, disposed or bogus.
            int clientId = clientData.ID;
            if (!Loading.MultiplayerJoinLoadActive &&
                (!Connection.OperatorsTrain.TryGetValue(clientId, out global::TrainManager.Trains.TrainBase formationCheck) ||
                 formationCheck == null || formationCheck.State == TrainState.Disposed ||
                 formationCheck.State == TrainState.Bogus))
            {
                // The retry is queued rather than run here; another one is queued for every sample
                // that arrives while the train is still missing or unusable.
                Connection.AddActionForPrecessing(() =>
                {
                    Connection.RetryOperatorTrainLoadIfNeeded(clientId);
                }, "RetryOperatorTrainLoad id=" + clientId);
            }

            global::Multiplayer.Overlay.PlayerMapOverlayHelpers.SetChosenColor(clientId, trainData.Colour);
            // The client now has a record holding this data, so any pending copy for it is
            // discarded.
            Connection.Clients[clientId].TrainData = trainData;
            Connection.PendingTrainData.Remove(clientId);

            // Feed the follower driver of the operator's train its live state, its
            // consist and its horn.
            if (Connection.OperatorsTrain.TryGetValue(clientId, out global::TrainManager.Trains.TrainBase followedRemote))
            {
                // A null entry or a train whose AI is not a WebFollowerDriverAI gets nothing more
                // from this packet, not even horn sampling.
                WebFollowerDriverAI follower = followedRemote?.AI as WebFollowerDriverAI;
                if (follower != null)
                {
                    // The && chain calls Conform only for an available, finalized train; an
                    // unready train goes straight to the plain sample path.
                    if (followedRemote.State == TrainState.Available &&
                        Connection.IsRemoteOperatorTrainFinalized(clientId, followedRemote) &&
                        ConsistChanges.Conform(clientId, followedRemote,
                        trainData.CarMap, trainData.ConsistSequence, trainData.ScopeFolders, live: true))
                    {
                        // The remote has coupled or uncoupled since this game
                        // received its consist, so the follower moves onto the
                        // reconfigured formation.
                        follower.ConsistReformed(trainData);
                    }
                    else
                    {
                        follower.OnNetworkSample(trainData);
                    }

                    // Horns are sampled after either branch, so a consist reform does not skip the
                    // horn state.
                    RemoteHorns.Sample(clientId, followedRemote, trainData);
                }
            }
        }
    }
}
