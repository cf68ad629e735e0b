using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Multiplayer;
using Multiplayer.Data;
using Multiplayer.Diagnostics;
using RouteManager2.SignalManager;
using TrainManager.Trains;

namespace OpenBve.Multiplayer
{
    /// <summary>
    /// Stands every operator whose train this game has not (yet) got in the simulation on the sections
    /// their reports say they hold, through a <see cref="RemoteGhostBook"/>: the roster, the position
    /// reports and the census feed it, a loaded train takes its sections over.
    /// </summary>
    internal static class RemoteGhosts
    {
        private static readonly RemoteGhostBook Book = new RemoteGhostBook();
        private static readonly List<RemoteGhostChange> Changes = new List<RemoteGhostChange>();

        private static double Now
        {
            get { return Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency; }
        }

        internal static bool Knows(int clientId)
        {
            return Book.Contains(clientId);
        }

        internal static string NameOf(int clientId)
        {
            return Book.NameOf(clientId);
        }

        /// <summary>The ghost standing in for a train, for a check that should not find the train in its own way.</summary>
        internal static RemoteTrainGhost OccupantOf(int clientId)
        {
            return Book.GhostOf(clientId);
        }

        /// <summary>Whether the ghost of a train that is loaded but not yet placed holds sections.</summary>
        internal static bool UnplacedHolds(int clientId)
        {
            RemoteTrainGhost ghost = Book.GhostOf(clientId);
            return ghost != null && ghost.HoldsSections;
        }

        internal static void Announce(Connection connection, ClientData clientData, OperatorData operatorData)
        {
            if (clientData == null)
            {
                return;
            }
            Book.Announce(clientData.ID, operatorData?.UserName);
        }

        internal static void Readmit(int clientId)
        {
            Book.Readmit(clientId);
        }

        /// <summary>An operator whose ride has ended leaves the railway.</summary>
        internal static void NoteStage(int clientId, OperatorLifecycleState state)
        {
            if (state == OperatorLifecycleState.Departed || state == OperatorLifecycleState.Dead)
            {
                Depart(clientId, "stage-" + state.ToString().ToLowerInvariant());
            }
        }

        internal static void Sample(Connection connection, int clientId, TrainData data)
        {
            if (data == null)
            {
                return;
            }
            double length = data.ConsistLength > 0.0 ? data.ConsistLength : data.OccupiedSpan;
            Book.Sample(clientId, data.Position, length, data.Speed, Now, TrainRails.Rail0PartOf(data), data.Rail0Rear, data.Rail0Front);
            Tick(connection);
        }

        internal static void TakeCensus(Connection connection, RosterCensusData census)
        {
            Book.TakeCensus(census.TrainIds, Program.CurrentRoute, Changes, connection?.OperatorsTrain.Keys.ToList());
            Flush();
        }

        internal static void Depart(int clientId, string reason)
        {
            Book.Depart(clientId, Program.CurrentRoute, reason, Changes);
            Flush();
        }

        /// <summary>The operator's train is in the simulation: its ghost lets go, and hands its passes on.</summary>
        internal static void HandOver(Connection connection, int clientId, TrainBase train)
        {
            Book.HandOver(clientId, Program.CurrentRoute, Changes, train);
            Flush();
        }

        /// <summary>The operator's train is about to go: its ghost takes the sections back.</summary>
        internal static void ArmBeforeDispose(int clientId, TrainBase train)
        {
            Book.Arm(clientId, Program.CurrentRoute, Now, "train-disposed", Changes, train);
            Flush();
        }

        internal static void Reset()
        {
            Book.Clear(Program.CurrentRoute, "reset", Changes);
            Book.GoDark();
            Flush();
        }

        /// <summary>The ghosts on Track 0 as occupants, widened by the margin; a ghost silent for longer than
        /// the margin in seconds is also named as unheard. The waiting player's own ghost is left out.</summary>
        internal static List<SpawnOccupant> Rail0Occupants(double margin, List<CrossoverUnheard> unheard, int waitingPlayer)
        {
            List<SpawnOccupant> occupants = new List<SpawnOccupant>();
            foreach (int clientId in Book.ClientIds())
            {
                if (clientId == waitingPlayer || LoadedCounts(Program.Connection, clientId))
                {
                    continue;
                }
                if (!Book.TryGetRail0Report(clientId, Now, out double rear, out double front, out double speed, out double age))
                {
                    continue;
                }
                string name = Book.NameOf(clientId) ?? "Player" + clientId.ToString(CultureInfo.InvariantCulture);
                occupants.Add(new SpawnOccupant { Name = name, RailIndex = 0, Footprint = new SpawnFootprint(front + margin, rear - margin), Speed = speed });
                if (age > margin)
                {
                    unheard?.Add(new CrossoverUnheard { Name = name, SilentSeconds = age });
                }
            }
            return occupants;
        }

        internal static string DescribeForTest()
        {
            return string.Join(";", Book.ClientIds().Select(id =>
            {
                RemoteTrainGhost ghost = Book.GhostOf(id);
                return id.ToString(CultureInfo.InvariantCulture) + ":" + (ghost != null && ghost.HoldsSections
                    ? ghost.FirstSectionIndex.ToString(CultureInfo.InvariantCulture) + "-" + ghost.LastSectionIndex.ToString(CultureInfo.InvariantCulture)
                    : "none");
            }));
        }

        private static bool LoadedCounts(Connection connection, int clientId)
        {
            return connection != null && connection.OperatorsTrain.TryGetValue(clientId, out TrainBase train)
                && connection.IsOperatorTrainLiveInSimulation(train) && SpawnPlacement.IsOnTheRailway(train);
        }

        /// <summary>Places the ghosts once the route's sections are there.</summary>
        private static void Tick(Connection connection)
        {
            RouteManager2.CurrentRoute route = Program.CurrentRoute;
            if (route?.Sections == null || route.Sections.Length == 0)
            {
                return;
            }
            if (!Book.SectionsLive)
            {
                Book.GoLive(route, Now, id => LoadedCounts(connection, id), Changes);
            }
            else
            {
                Book.Tick(route, Now, id => LoadedCounts(connection, id), Changes, id => connection != null && connection.OperatorsTrain.TryGetValue(id, out TrainBase t) ? t : null);
            }
            Flush();
        }

        private static void Flush()
        {
            foreach (RemoteGhostChange change in Changes)
            {
                Program.FileSystem.AppendToLogFile("multiplayer: the ghost of operator " + change.ClientId + (change.Holds ? " holds" : " let go of") + " sections " + change.FirstSection + "-" + change.LastSection + " (" + change.Reason + ")");
                MultiplayerTestMetrics.Emit("ghost_change", ("operatorId", change.ClientId), ("holds", change.Holds), ("reason", change.Reason),
                    ("firstSection", change.FirstSection), ("lastSection", change.LastSection), ("rear", change.Rear), ("front", change.Front));
            }
            Changes.Clear();
        }
    }
}
