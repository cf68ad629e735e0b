using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using OpenBveApi.Math;
using OpenBveApi.Trains;
using TrainManager;
using TrainManager.Car;
using TrainManager.Trains;
using Multiplayer;
using Multiplayer.Data;

namespace OpenBve.Multiplayer
{
    /// <summary>The consist controls of this client: the player's own end valves, the Connect coupling across
    /// an open end, the request/answer correlation, the last known state of every train's valves, and the
    /// cuts a dispatcher asks for. The server is authoritative for all of it (<see cref="ConsistControlRules"/>);
    /// this class only asks and applies.</summary>
    internal static class ConsistControls
    {
        /// <summary>The client's book of every train's valve state and override, written only from the server's
        /// replies. An empty book is every end Closed with no override.</summary>
        internal static ConsistControlsData Book = new ConsistControlsData();

        /// <summary>The one command this client is currently performing for the server: the request in hand
        /// while it is applied, so the change that follows registers who asked. Null when the change is this
        /// client's own.</summary>
        internal static ConsistControlCommandData Acting;

        /// <summary>While Connect couples: true when the train being connected stands ahead of the player's
        /// train, false when behind. Null outside the coupling.</summary>
        internal static bool? ConnectingAhead;

        private static int nextRequest;
        private static readonly System.Collections.Generic.Dictionary<int, ConsistControlCommandData> Answers = new System.Collections.Generic.Dictionary<int, ConsistControlCommandData>();

        /// <summary>The last contact notice shown, and when: the same notice is not shown again within ten
        /// seconds.</summary>
        private static string lastContact;
        private static DateTime lastContactShown = DateTime.MinValue;

        /// <summary>How far in metres two cars may stand outside their coupler's range before a separation
        /// check fails.</summary>
        private const double SeparationTolerance = 0.5;

        /// <summary>Forgets what no longer applies when a new session connects.</summary>
        internal static void Reset()
        {
            Book = new ConsistControlsData();
            nextRequest = 0;
            Answers.Clear();
            Acting = null;
            lastContact = null;
            lastContactShown = DateTime.MinValue;
            Offered.Clear();
            CouplerSoundEvents.Reset();
        }

        /// <summary>True while this client is an operating client in a multiplayer game, not a multiplayer AI
        /// host.</summary>
        internal static bool InSession
        {
            get { return Program.Connection?.Data != null && !Program.MultiplayerAiHostMode; }
        }

        /// <summary>Accepts the server's complete state, announcing by message every change of a dispatcher's
        /// override on the player's own valves.</summary>
        internal static void Note(ConsistControlsData data)
        {
            if (data == null) return;
            int own = Program.Connection?.Data?.ID ?? -1;
            ConsistControlRecord before = RecordOf(own);
            ConsistControlsData previous = Book;
            Book = data;
            ConsistControlRecord after = RecordOf(own);
            CouplerSoundEvents.ValvesChanged(previous, data);
            foreach (ConsistEnd end in new[] { ConsistEnd.Front, ConsistEnd.Rear })
            {
                EndValveData old = before.Valve(end), now = after.Valve(end);
                if (now.Override != old.Override && own >= 0)
                    MultiplayerMessages.ShowBriefly(now.Override == EndValveOverride.None
                            ? ConsistControlRules.ValveName(end) + " released by dispatcher " + now.OverrideBy + ": it is " + ConsistControlRules.StateWord(now.Effective) + "."
                            : ConsistControlRules.HeldByDispatcher(end, now), OpenBveApi.Colors.MessageColor.Orange);
            }
            global::Multiplayer.Diagnostics.MultiplayerTestMetrics.Emit("consist_controls", new System.ValueTuple<string, object>[] { new System.ValueTuple<string, object>("own", own), new System.ValueTuple<string, object>("front", ConsistControlRules.StateWord(after.Front.Effective)), new System.ValueTuple<string, object>("frontOverride", after.Front.Override.ToString()), new System.ValueTuple<string, object>("rear", ConsistControlRules.StateWord(after.Rear.Effective)), new System.ValueTuple<string, object>("rearOverride", after.Rear.Override.ToString()), new System.ValueTuple<string, object>("permission", after.Permission.ToString()), new System.ValueTuple<string, object>("split", after.HasSplit ? after.SplitFrontCar + "-" + after.SplitRearCar : string.Empty), new System.ValueTuple<string, object>("trains", data.Trains.Count), new System.ValueTuple<string, object>("groupings", string.Join(";", System.Linq.Enumerable.Select(data.Groupings, g => g.TrainModel + "=" + g.PiecesPerCar))), new System.ValueTuple<string, object>("records", string.Join(";", System.Linq.Enumerable.Select(data.Trains, DescribeForTest))) });
        }

        /// <summary>One train's record in the test stream: its two valves with the dispatcher's override
        /// marked, and its declared split.</summary>
        static string DescribeForTest(ConsistControlRecord record) => record.TrainId
            + ":" + ConsistControlRules.ValveCode(ConsistEnd.Front) + "=" + ConsistControlRules.StateWord(record.Front.Effective) + (record.Front.Override == EndValveOverride.None ? string.Empty : "!")
            + "," + ConsistControlRules.ValveCode(ConsistEnd.Rear) + "=" + ConsistControlRules.StateWord(record.Rear.Effective) + (record.Rear.Override == EndValveOverride.None ? string.Empty : "!")
            + "," + record.Permission + (record.HasSplit ? ",split " + record.SplitFrontCar + "-" + record.SplitRearCar : string.Empty)
            + (record.CarNumbers == null ? string.Empty : ",numbers " + string.Join("-", System.Linq.Enumerable.Where(record.CarNumbers, n => !string.IsNullOrEmpty(n))));

        /// <summary>The last known record of the train with this ID, or a default (Closed, no override) record
        /// if no answer about it has arrived.</summary>
        internal static ConsistControlRecord RecordOf(int trainId)
        {
            ConsistControlRecord found = trainId >= 0 ? Book.For(trainId) : null;
            return found ?? new ConsistControlRecord { TrainId = trainId };
        }

        /// <summary>The server's answer to the request of this number, or null when it has not come yet.</summary>
        internal static ConsistControlCommandData AnswerTo(int requestId)
        {
            ConsistControlCommandData answer;
            return Answers.TryGetValue(requestId, out answer) ? answer : null;
        }

        /// <summary>The identifier the server knows this object by: this client's own train has one from the
        /// join result, and every train this client has adopted or received from the server keeps the one it
        /// was given. -1 when the object is unknown (no session, or a train this client never saw).</summary>
        internal static int IdOf(TrainBase train)
        {
            Connection connection = Program.Connection;
            if (train == null || connection?.Data == null) return -1;
            if (train == TrainManagerBase.PlayerTrain) return connection.Data.ID;
            int adopted = ConsistChanges.AdoptedIdOf(train);
            if (adopted >= 0) return adopted;
            foreach (KeyValuePair<int, TrainBase> pair in connection.OperatorsTrain)
                if (pair.Value == train) return pair.Key;
            return -1;
        }

        /// <summary>The name a train is called by in messages: the player's own, the announced name of a held
        /// train, its driver's, or its number.</summary>
        internal static string NameOf(TrainBase train, int id)
        {
            if (train == TrainManagerBase.PlayerTrain) return OwnName() + "'s train";
            if (id < 0) return "the cars";
            HeldTrainData held = HeldTrains.Announced(id);
            if (held != null && !string.IsNullOrWhiteSpace(held.DisplayName)) return held.DisplayName;
            string driver = RemoteGhosts.NameOf(id);
            if (!string.IsNullOrWhiteSpace(driver)) return driver + "'s train";
            return "train " + id.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>The player's name as the server knows it, else as the options give it.</summary>
        internal static string OwnName()
        {
            string name = Program.Connection?.LastJoinResult?.UserName;
            if (string.IsNullOrEmpty(name)) name = Interface.CurrentOptions?.MultiplayerUserName;
            return string.IsNullOrEmpty(name) ? "the player" : name;
        }

        /// <summary>Describes the train being worked to the server: the car count of its folder, the couplers
        /// declared permanent, its scope folders and which of its cars carry a number of their own.</summary>
        internal static void Describe(TrainBase train, TrainData data)
        {
            if (train == null || data == null) return;
            OfferAutoGrouping(train);
            data.FolderCars = FolderCarsOf(train);
            data.PermanentLinks = PermanentLinksOf(train);
            data.ScopeFolders = ConsistChanges.ScopeFoldersOf(train);
            bool[] numbered = CarGrouping.NumberedCars(data.CarMap, HeadsOf(train));
            if (numbered == null) return;
            data.NumberedCars = numbered;
            data.NumberOfCars = numbered.Count(n => n);
        }

        /// <summary>The cab-displayable label of one of the train's cars: the number the server's record gives
        /// its numbered piece, else its car ordinal. A piece of a grouped car has no number of its own, so the
        /// driver counts real cars.</summary>
        internal static string CarLabel(TrainBase train, int carIndex)
        {
            if (train == null || train.Cars == null || carIndex < 0 || carIndex >= train.Cars.Length) return (carIndex + 1).ToString(CultureInfo.InvariantCulture);
            if (Program.Connection?.Data == null) return (carIndex + 1).ToString(CultureInfo.InvariantCulture);
            int[] map = ConsistChanges.MapOf(train), heads = HeadsOf(train);
            int piece = CarGrouping.NumberedPieceOf(map, heads, train.Cars[carIndex].CarKey);
            string number = RecordOf(IdOf(train)).NumberOf(piece);
            return number ?? CarGrouping.CarOrdinal(map, heads, carIndex).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>The reason a cut between this car and the next cannot be made, or null when it can: between
        /// two cars it is refused for a bogie out of place, and inside a grouped car it is refused, naming the
        /// joint where a truck would be left behind.</summary>
        internal static string CutRefusalText(TrainBase train, int frontIndex)
        {
            if (Program.Connection?.Data == null) return null;
            if (train?.Cars == null || frontIndex < 0 || frontIndex + 1 >= train.Cars.Length) return null;
            int[] heads = HeadsOf(train);
            int front = train.Cars[frontIndex].CarKey, rear = train.Cars[frontIndex + 1].CarKey;
            if (!CarGrouping.SameCar(heads, front, rear)) return BogieRefusal(train);
            FolderLayout layout = LayoutOf(train);
            bool frontIsTruck = IsTruck(layout, front), rearIsTruck = IsTruck(layout, rear);
            if (frontIsTruck || rearIsTruck)
            {
                ConsistCutLayout map = ConsistCutLayout.Of(ConsistChanges.MapOf(train), heads, null, i => CarLabel(train, i), null);
                int car = map.CarAt(frontIndex);
                if (car >= 0)
                {
                    int stranded = map.StockJoint(car, !rearIsTruck);
                    if (stranded < 0) stranded = map.StockJoint(car, rearIsTruck);
                    return stranded >= 0
                        ? ConsistControlRules.TruckLeftBehind(map.Cars[car].Label, map.Joints[stranded].FrontLabel, map.Joints[stranded].RearLabel)
                        : "Cut refused: it would leave car " + map.Cars[car].Label + "'s truck behind.";
                }
            }
            return CarGrouping.InsideCar(CarLabel(train, frontIndex));
        }

        static bool IsTruck(FolderLayout layout, int key)
        {
            int index = ConsistCars.FolderIndexOfKey(key);
            return layout?.Trucks != null && index >= 0 && index < layout.Trucks.Length && layout.Trucks[index];
        }

        /// <summary>The refusal naming the first of the train's bogies that is out of place. Null while every
        /// bogie is under its axle.</summary>
        internal static string BogieRefusal(TrainBase train)
        {
            string what = BogieFault(train, out double metres, out int car);
            return what == null ? null : ConsistControlRules.BogieAway(CarLabel(train, car), metres);
        }

        /// <summary>The first bogie of the train that is bound to another car or train, or whose centre lies
        /// more than 2 m from its axle. Null while every bogie fits.</summary>
        internal static string BogieFault(TrainBase train, out double metres, out int carIndex)
        {
            metres = 0.0;
            carIndex = -1;
            if (train?.Cars == null) return null;
            for (int i = 0; i < train.Cars.Length; i++)
            {
                CarBase car = train.Cars[i];
                if (car == null) continue;
                foreach (bool rear in new[] { false, true })
                {
                    Bogie bogie = rear ? car.RearBogie : car.FrontBogie;
                    if (bogie == null || !bogie.HasObjects) continue;
                    AbstractAxle axle = rear ? car.RearAxle : car.FrontAxle;
                    bool bound = ReferenceEquals(bogie.Car, car) && ReferenceEquals(bogie.FrontAxle.Follower.Train, train) && ReferenceEquals(bogie.RearAxle.Follower.Train, train);
                    Vector3 position = 0.5 * (bogie.FrontAxle.Follower.WorldPosition + bogie.RearAxle.Follower.WorldPosition);
                    double away = (position - axle.Follower.WorldPosition).Norm();
                    if (bound && away <= 2.0) continue;
                    metres = away;
                    carIndex = i;
                    return (rear ? "rear" : "front") + " bogie of piece " + (i + 1)
                         + (bound ? " " + away.ToString("0.0", CultureInfo.InvariantCulture) + " m from its axle" : " bound to another car or train");
                }
            }
            return null;
        }

        /// <summary>The first (front) or last index of the real car this piece belongs to when the train is
        /// grouped; the index itself otherwise.</summary>
        internal static int RealCarEnd(TrainBase train, int carIndex, bool front)
        {
            if (!InSession || train?.Cars == null || carIndex < 0 || carIndex >= train.Cars.Length) return carIndex;
            int[] heads = HeadsOf(train);
            if (!CarGrouping.IsGrouped(heads)) return carIndex;
            ConsistCutLayout map = ConsistCutLayout.Of(ConsistChanges.MapOf(train), heads, null, null, null);
            int car = map.CarAt(carIndex);
            if (car < 0) return carIndex;
            return front ? map.Cars[car].FirstIndex : map.Cars[car].LastIndex;
        }

        /// <summary>Refuses the crew's cut between this car and the next when <see cref="CutRefusalText"/> has
        /// a reason, telling the crew. True when refused.</summary>
        internal static bool RefusesCut(TrainBase train, int frontIndex)
        {
            string refusal = CutRefusalText(train, frontIndex);
            if (refusal == null) return false;
            MultiplayerMessages.Show(refusal, OpenBveApi.Colors.MessageColor.Orange);
            Program.FileSystem.AppendToLogFile("multiplayer: uncoupling refused: " + refusal, true);
            global::Multiplayer.Diagnostics.MultiplayerTestMetrics.Emit("uncouple_refused", new System.ValueTuple<string,object>("reason", refusal), new System.ValueTuple<string,object>("at", frontIndex + 1), new System.ValueTuple<string,object>("by", string.Empty));
            return true;
        }

        static int Send(ConsistControlCommandData command)
        {
            Connection connection = Program.Connection;
            if (connection?.Data == null) return 0;
            command.RequestId = ++nextRequest;
            connection.SendData(PacketBuilder.Init().SetType(PacketType.CONSIST_CONTROL_COMMAND).AddData(command).Build());
            return command.RequestId;
        }

        /// <summary>Asks the server to open or close one of the player's train's end valves. The request number,
        /// or 0 outside a session.</summary>
        internal static int RequestOwnValve(ConsistEnd end, bool open)
        {
            if (!InSession) return 0;
            int id = Send(new ConsistControlCommandData { Kind = ConsistControlKind.SetValve, TrainId = Program.Connection.Data.ID, End = end, Value = open ? (byte)1 : (byte)0 });
            Program.FileSystem.AppendToLogFile("multiplayer: asked to " + (open ? "open" : "close") + " the " + ConsistControlRules.ValveName(end).ToLowerInvariant() + " of the player's train (request " + id + ").", true);
            return id;
        }

        /// <summary>Asks the server to open or close the valve of the train facing the named end of the player's
        /// train. Refuses, asking nothing, outside a session, when nothing stands beyond that end within 25 m,
        /// or when the cars there are not a train of the session.</summary>
        internal static int RequestFacingValve(ConsistEnd ownEnd, bool open, out string refusal)
        {
            refusal = null;
            if (!InSession) { refusal = "Connect is for multiplayer sessions: in single player, cars couple when they meet."; return 0; }
            Facing facing = FindFacing(TrainManagerBase.PlayerTrain, -1, ownEnd);
            if (facing != null && facing.Gap > 25.0) refusal = ConsistControlRules.FacingTooFar(facing.Name, facing.Gap);
            else if (facing == null) refusal = "No cars stand beyond the " + (ownEnd == ConsistEnd.Front ? "front" : "rear") + " of your train.";
            else if (facing.Id < 0) refusal = "These cars are not a train of the session; their valves are nobody's to work.";
            if (refusal != null)
            {
                Program.FileSystem.AppendToLogFile("multiplayer: facing valve not asked for: " + refusal, true);
                global::Multiplayer.Diagnostics.MultiplayerTestMetrics.Emit("valve_refused", new System.ValueTuple<string,object>("reason", refusal), new System.ValueTuple<string,object>("facing", true));
                return 0;
            }
            int id = Send(new ConsistControlCommandData { Kind = ConsistControlKind.SetValve, TrainId = facing.Id, End = facing.OtherEnd, Value = open ? (byte)1 : (byte)0 });
            Program.FileSystem.AppendToLogFile("multiplayer: asked to " + (open ? "open" : "close") + " the " + ConsistControlRules.ValveName(facing.OtherEnd).ToLowerInvariant() + " of " + facing.Name + ", " + facing.Gap.ToString("0.0", CultureInfo.InvariantCulture) + " m beyond the " + (ownEnd == ConsistEnd.Front ? "front" : "rear") + " of the player's train (request " + id + ").", true);
            return id;
        }

        /// <summary>The track extent of a train's consist from its first and last cars.</summary>
        internal static void EndsOf(TrainBase train, out double high, out double low)
        {
            CarBase first = train.Cars[0], last = train.Cars[train.Cars.Length - 1];
            high = first.FrontAxle.Follower.TrackPosition - first.FrontAxle.Position + 0.5 * first.Length;
            low = last.RearAxle.Follower.TrackPosition - last.RearAxle.Position - 0.5 * last.Length;
        }

        /// <summary>A running train standing beyond one end of another train on the same track, with that end
        /// on each side.</summary>
        internal sealed class Facing
        {
            /// <summary>The other train's running object, with its gap to the named end in metres.</summary>
            internal TrainBase Train;
            internal int Id = -1;
            internal string Name;
            internal ConsistEnd OwnEnd, OtherEnd;
            internal double Gap;
        }

        /// <summary>The nearest available train beyond an end of the given train on the same track, only the one
        /// with this ID when it is not negative, only beyond the given end when one is given. Null when nothing
        /// qualifies.</summary>
        internal static Facing FindFacing(TrainBase own, int otherId, ConsistEnd? onlyEnd = null)
        {
            if (own?.Cars == null || own.Cars.Length == 0) return null;
            EndsOf(own, out double ownHigh, out double ownLow);
            System.Collections.Generic.List<TrainBase> trains;
            lock (Program.TrainManager.TrainsLock)
                trains = Program.TrainManager.Trains.Where(t => t != null && t != own && t.State == TrainState.Available && t.Cars != null && t.Cars.Length > 0).ToList();
            Facing best = null;
            foreach (TrainBase other in trains)
            {
                int id = IdOf(other);
                if (otherId >= 0 && id != otherId) continue;
                EndsOf(other, out double otherHigh, out double otherLow);
                bool ownAtHigh = 0.5 * (otherHigh + otherLow) > 0.5 * (ownHigh + ownLow);
                ConsistEnd ownEnd = ownAtHigh ? ConsistEnd.Front : ConsistEnd.Rear;
                if (onlyEnd.HasValue && onlyEnd.Value != ownEnd) continue;
                int trackHere = ownAtHigh ? own.Cars[0].FrontAxle.Follower.TrackIndex : own.Cars[own.Cars.Length - 1].RearAxle.Follower.TrackIndex;
                int trackThere = ownAtHigh ? other.Cars[other.Cars.Length - 1].RearAxle.Follower.TrackIndex : other.Cars[0].FrontAxle.Follower.TrackIndex;
                if (trackHere != trackThere) continue;
                double gap = ownAtHigh ? otherLow - ownHigh : ownLow - otherHigh;
                if (best == null || gap < best.Gap)
                    best = new Facing { Train = other, Id = id, Name = NameOf(other, id), OwnEnd = ownEnd, OtherEnd = ownAtHigh ? ConsistEnd.Rear : ConsistEnd.Front, Gap = gap };
            }
            return best;
        }

        /// <summary>The Connect key pressed by the crew.</summary>
        internal static void ConnectPressed() => Connect(null, 0, -1);

        /// <summary>Couples the player's train to the train facing it. <paramref name="dispatcher"/> names the
        /// dispatcher who asked, null for the crew's own key press; a refusal is shown to the crew only when it
        /// was their own. The refusal, or null when coupled.</summary>
        internal static string Connect(string dispatcher, int requestId, int otherId)
        {
            TrainBase own = TrainManagerBase.PlayerTrain;
            bool byDispatcher = dispatcher != null;
            ConnectFacts facts = new ConnectFacts
            {
                InSession = InSession && own?.Cars != null && own.Cars.Length > 0,
                ByDispatcher = byDispatcher,
                OwnName = byDispatcher ? OwnName() + "'s train" : "your train",
            };
            Facing facing = null;
            if (facts.InSession)
            {
                facts.OwnSpeed = own.CurrentSpeed;
                facing = FindFacing(own, otherId);
                facts.Found = facing != null;
                if (facing != null)
                {
                    int ownId = Program.Connection.Data.ID;
                    ConsistControlRecord mine = RecordOf(ownId), theirs = RecordOf(facing.Id);
                    facts.OtherName = facing.Name;
                    facts.OtherSpeed = facing.Train.CurrentSpeed;
                    facts.Gap = facing.Gap;
                    TrainBase selfEnd = facing.OwnEnd == ConsistEnd.Front ? facing.Train : own;
                    facts.AllowedGap = ConsistControlRules.AllowedGap(selfEnd.Cars[selfEnd.Cars.Length - 1].Coupler?.MaximumDistanceBetweenCars ?? 0.0);
                    facts.MayCoupleRefusal = ConsistChanges.CouplingRefusal(own, facing.Train);
                    facts.Permission = ConsistControlRules.Stricter(mine.Permission, theirs.Permission);
                    facts.PlayerAuthorized = MultiplayerUncouplingGate.Authorized;
                    facts.OwnEnd = facing.OwnEnd;
                    facts.OwnValve = mine.Valve(facing.OwnEnd).Effective;
                    facts.OwnCar = CarLabel(own, facing.OwnEnd == ConsistEnd.Front ? 0 : own.Cars.Length - 1);
                    facts.OtherEnd = facing.OtherEnd;
                    facts.OtherValve = theirs.Valve(facing.OtherEnd).Effective;
                    facts.OtherCar = CarLabel(facing.Train, facing.OtherEnd == ConsistEnd.Front ? 0 : facing.Train.Cars.Length - 1);
                    facts.Coupling = CouplerAdapters.Judge(own, ownId, facts.OwnName, facing.OwnEnd, facing.Train, facing.Id, facing.Name, facing.OtherEnd, out CouplingSide ownSide, out CouplingSide otherSide);
                    facts.EngineRefusal = CouplerAdapterRules.EngineRefusal(facts.OwnName, own.TrainFolder, facing.Name, facing.Train.TrainFolder);
                }
            }
            string refusal = ConsistControlRules.ConnectRefusal(facts);
            if (refusal == null) refusal = RecoupleRules.CapacityRefusal(facts.OwnName, ConsistChanges.MapOf(own), facts.OtherName, ConsistChanges.MapOf(facing.Train));
            if (refusal == null && !byDispatcher) refusal = CouplerFailures.RecoupleRefusal(own, Program.Connection.Data.ID, facing.Id);
            if (refusal != null)
            {
                if (!byDispatcher) MultiplayerMessages.Show(refusal, OpenBveApi.Colors.MessageColor.Orange);
                Program.FileSystem.AppendToLogFile("multiplayer: Connect " + (byDispatcher ? "by dispatcher '" + dispatcher + "' " : string.Empty) + "refused: " + refusal, true);
                global::Multiplayer.Diagnostics.MultiplayerTestMetrics.Emit("connect_refused", new System.ValueTuple<string,object>("reason", refusal), new System.ValueTuple<string,object>("by", dispatcher ?? string.Empty), new System.ValueTuple<string,object>("otherId", facing?.Id ?? -1), new System.ValueTuple<string,object>("gap", facing?.Gap ?? double.NaN), new System.ValueTuple<string,object>("ownValve", facts.OwnValve.ToString()), new System.ValueTuple<string,object>("otherValve", facts.OtherValve.ToString()), new System.ValueTuple<string,object>("permission", facts.Permission.ToString()), new System.ValueTuple<string,object>("coupling", CouplerAdapterRules.Describe(facts.Coupling)));
                return refusal;
            }
            bool ahead = facing.OwnEnd == ConsistEnd.Front;
            string withTrain = facing.Name;
            int ownCars = own.Cars.Length;
            Acting = byDispatcher ? new ConsistControlCommandData { Kind = ConsistControlKind.RemoteConnect, RequestId = requestId, By = dispatcher } : null;
            ConnectingAhead = ahead;
            try
            {
                own.Couple(facing.Train, ahead, CouplerAdapters.LinkOf(facts.Coupling));
                facing.Train.Dispose();
            }
            finally { Acting = null; ConnectingAhead = null; }
            string done = ConsistControlRules.Connected(withTrain, dispatcher);
            MultiplayerMessages.Show(done, OpenBveApi.Colors.MessageColor.Green);
            Program.FileSystem.AppendToLogFile("multiplayer: " + done + " " + ownCars + " + " + (own.Cars.Length - ownCars) + " cars, the gap " + facing.Gap.ToString("0.00", CultureInfo.InvariantCulture) + " m, " + (ahead ? "ahead" : "behind") + ".", true);
            global::Multiplayer.Diagnostics.MultiplayerTestMetrics.Emit("connect_done", new System.ValueTuple<string,object>("by", dispatcher ?? string.Empty), new System.ValueTuple<string,object>("otherId", facing.Id), new System.ValueTuple<string,object>("ahead", ahead), new System.ValueTuple<string,object>("gap", facing.Gap), new System.ValueTuple<string,object>("cars", own.Cars.Length), new System.ValueTuple<string,object>("map", ConsistCars.Describe(ConsistChanges.MapOf(own))), new System.ValueTuple<string,object>("coupling", CouplerAdapterRules.Describe(facts.Coupling)));
            return null;
        }

        /// <summary>Tells the crew that a train has come into contact with another one and no coupling is made,
        /// and why: the refusal verbatim, else the standing train's contact notice. The same notice is shown
        /// at most once in ten seconds.</summary>
        internal static void Contact(TrainBase train, TrainBase standing, string refusal)
        {
            int id = IdOf(standing);
            string text = refusal ?? ConsistControlRules.Contact(NameOf(standing, id));
            if (text == lastContact && (DateTime.UtcNow - lastContactShown).TotalSeconds <= 10.0) return;
            lastContact = text;
            lastContactShown = DateTime.UtcNow;
            MultiplayerMessages.ShowBriefly(text, refusal == null ? OpenBveApi.Colors.MessageColor.White : OpenBveApi.Colors.MessageColor.Orange);
            Program.FileSystem.AppendToLogFile("multiplayer: contact with " + NameOf(standing, id) + ", no coupling: " + text, true);
            global::Multiplayer.Diagnostics.MultiplayerTestMetrics.Emit("coupling_contact", new System.ValueTuple<string,object>("id", id), new System.ValueTuple<string,object>("reason", text), new System.ValueTuple<string,object>("speed", train.CurrentSpeed));
        }

        /// <summary>Performs a consist command arriving from the server while this client drives the train,
        /// answering with the reason it cannot be done when the dispatcher must hear about one.</summary>
        internal static void Command(Connection connection, ConsistControlCommandData command)
        {
            if (command == null || connection?.Data == null) return;
            if (Program.MultiplayerAiHostMode && command.Kind != ConsistControlKind.RemoteUncouple) return;
            switch (command.Kind)
            {
                case ConsistControlKind.Result:
                    Answers[command.RequestId] = command;
                    if (!command.Done && command.ResultOf == ConsistControlKind.SetValve) MultiplayerMessages.Show(command.Refusal, OpenBveApi.Colors.MessageColor.Orange);
                    if (command.ResultOf == ConsistControlKind.AuthorizeControlTransfer) CabSwitching.SectionAnswered(command);
                    Program.FileSystem.AppendToLogFile("multiplayer: the server " + (command.Done ? "took" : "refused") + " request " + command.RequestId + " (" + command.ResultOf + ")" + (command.Done ? "." : ": " + command.Refusal), true);
                    global::Multiplayer.Diagnostics.MultiplayerTestMetrics.Emit("consist_control_result", new System.ValueTuple<string,object>("request", command.RequestId), new System.ValueTuple<string,object>("of", command.ResultOf.ToString()), new System.ValueTuple<string,object>("done", command.Done), new System.ValueTuple<string,object>("reason", command.Refusal), new System.ValueTuple<string,object>("trainId", command.TrainId), new System.ValueTuple<string,object>("end", command.End.ToString()));
                    break;
                case ConsistControlKind.RemoteUncouple:
                    if (command.TrainId != connection.Data.ID || Program.MultiplayerAiHostMode) RemoteUncoupleHosted(connection, command);
                    else RemoteUncouple(connection, command);
                    break;
                case ConsistControlKind.RemoteConnect:
                    {
                        string refusal = Connect(PlayerName.Attribution(command.By) ?? string.Empty, command.RequestId, command.OtherId);
                        Answer(connection, command, refusal, refusal == null ? "connected" : null);
                        break;
                    }
                case ConsistControlKind.SelectCab:
                    CabSwitching.RemoteSelect(connection, command);
                    break;
                case ConsistControlKind.AuthorizeControlTransfer:
                    CabSwitching.SectionGranted(connection, command);
                    break;
                case ConsistControlKind.SectionNotice:
                    CabSwitching.SectionNoticed(connection, command);
                    break;
                case ConsistControlKind.SetGrouping:
                case ConsistControlKind.Capacity:
                case ConsistControlKind.Intentional:
                case ConsistControlKind.CouplingFailures:
                case ConsistControlKind.SetCarNumbers:
                    break;
            }
        }

        static void Answer(Connection connection, ConsistControlCommandData asked, string refusal, string note)
        {
            connection.SendData(PacketBuilder.Init().SetType(PacketType.CONSIST_CONTROL_COMMAND).AddData(new ConsistControlCommandData { Kind = ConsistControlKind.Result, ResultOf = asked.Kind, RequestId = asked.RequestId, TrainId = asked.TrainId, OtherId = asked.OtherId, FrontCar = asked.FrontCar, RearCar = asked.RearCar, By = asked.By, Done = refusal == null, Refusal = refusal ?? string.Empty, Note = note ?? string.Empty }).Build());
        }

        /// <summary>Performs a dispatcher's request to cut the player's standing train between two of its cars:
        /// the cars on the far side of the cut are detached, both parts braked when asked, and the crew is told
        /// by message.</summary>
        static void RemoteUncouple(Connection connection, ConsistControlCommandData command)
        {
            TrainBase own = TrainManagerBase.PlayerTrain;
            string by = PlayerName.Attribution(command.By) ?? string.Empty;
            string refusal = null;
            int frontIndex = -1;
            if (own?.Cars == null || command.TrainId != connection.Data.ID) refusal = "That train is not on the railway.";
            else if (Math.Abs(own.CurrentSpeed) >= 5.0 / 36.0) refusal = ConsistControlRules.RemoteMoving(OwnName() + "'s train", own.CurrentSpeed);
            else if (command.ConsistSequence != own.MultiplayerConsistSequence) refusal = ConsistControlRules.Stale(command.ConsistSequence, own.MultiplayerConsistSequence);
            else if ((frontIndex = ConsistControlRules.JointIndex(ConsistChanges.MapOf(own), command.FrontCar, command.RearCar)) < 0) refusal = ConsistControlRules.NoSuchJoint((command.FrontCar + 1).ToString(CultureInfo.InvariantCulture), (command.RearCar + 1).ToString(CultureInfo.InvariantCulture));
            else if (SeparationHolds.IsHeld(own)) refusal = "Brake pipe separated — EMG held: the train is held for its brake pipe separation; recover or recouple it first.";
            else refusal = CutRefusalText(own, frontIndex);
            if (refusal != null)
            {
                Program.FileSystem.AppendToLogFile("multiplayer: a remote uncoupling by dispatcher '" + by + "' is refused here: " + refusal, true);
                global::Multiplayer.Diagnostics.MultiplayerTestMetrics.Emit("remote_uncouple_refused", new System.ValueTuple<string,object>("by", by), new System.ValueTuple<string,object>("reason", refusal), new System.ValueTuple<string,object>("request", command.RequestId));
                Answer(connection, command, refusal, null);
                return;
            }
            string front = CarLabel(own, frontIndex), rear = CarLabel(own, frontIndex + 1);
            bool ahead = command.Value == 2 || command.Value != 1 && own.DriverCar > frontIndex;
            CarBase cutCar = ahead ? own.Cars[frontIndex] : own.Cars[frontIndex + 1];
            Acting = command;
            try
            {
                if (ahead) own.Cars[frontIndex + 1].Uncouple(true, false);
                else own.Cars[frontIndex].Uncouple(false, true);
            }
            finally { Acting = null; }
            TrainBase cut = cutCar.baseTrain;
            if (command.EmergencyBoth)
            {
                EmergencyBrakeMonitor.Noting(own, EmergencyBrakeCause.BrakePipeSeparation);
                EmergencyBrakeMonitor.Noting(cut, EmergencyBrakeCause.BrakePipeSeparation);
                if (!own.Handles.EmergencyBrake.Driver) own.Handles.EmergencyBrake.Apply();
                if (cut != null && cut != own && !cut.Handles.EmergencyBrake.Driver) cut.Handles.EmergencyBrake.Apply();
            }
            string text = ConsistControlRules.RemoteUncoupleMessage(by, front, rear);
            MultiplayerMessages.ShowUntilMoving(text, OpenBveApi.Colors.MessageColor.Orange);
            Program.FileSystem.AppendToLogFile("multiplayer: " + text + "; the cars " + (ahead ? "ahead" : "behind") + " are cut off" + (command.EmergencyBoth ? ", both sections on their emergency brake" : string.Empty) + ".", true);
            global::Multiplayer.Diagnostics.MultiplayerTestMetrics.Emit("remote_uncouple_done", new System.ValueTuple<string,object>("by", by), new System.ValueTuple<string,object>("request", command.RequestId), new System.ValueTuple<string,object>("front", front), new System.ValueTuple<string,object>("rear", rear), new System.ValueTuple<string,object>("cutAhead", ahead), new System.ValueTuple<string,object>("emergencyBoth", command.EmergencyBoth), new System.ValueTuple<string,object>("cars", own.Cars.Length), new System.ValueTuple<string,object>("cutCars", cut?.Cars?.Length ?? 0), new System.ValueTuple<string,object>("ownEmergency", own.Handles.EmergencyBrake.Driver), new System.ValueTuple<string,object>("cutEmergency", cut?.Handles.EmergencyBrake.Driver ?? false));
            Answer(connection, command, null, "uncoupled between cars " + front + " and " + rear);
        }

        /// <summary>The running train this client hosts under this ID: the one it drives, else the standing one
        /// it operates. Null when the train is not announced as hosted by this client.</summary>
        internal static TrainBase HostedTrain(Connection connection, int trainId)
        {
            HeldTrainData held = HeldTrains.Announced(trainId);
            if (held == null || connection?.Data == null || held.HostId != connection.Data.ID) return null;
            TrainBase train = HeldTrains.DrivenTrain(trainId);
            if (train == null && HeldTrains.IsStanding(trainId)) connection.OperatorsTrain.TryGetValue(trainId, out train);
            return train;
        }

        /// <summary>The reason a cut cannot be made on a hosted train: no train, a train still moving when it
        /// must stand, stale facts (the consist changed since they were read), no such joint, a train held for
        /// its brake pipe separation, and then the refusals of <see cref="CutRefusalText"/>. Null when the cut
        /// may go ahead, with the joint index in <paramref name="at"/>.</summary>
        internal static string HostedCutRefusal(int trainId, TrainBase train, int frontCar, int rearCar, int sequence, bool standing, out int at)
        {
            at = -1;
            if (train?.Cars == null || train.Cars.Length < 2) return "That train is not on the railway.";
            string name = NameOf(train, trainId);
            if (standing && Math.Abs(train.CurrentSpeed) >= 5.0 / 36.0) return ConsistControlRules.RemoteMoving(name, train.CurrentSpeed);
            if (sequence != train.MultiplayerConsistSequence) return ConsistControlRules.Stale(sequence, train.MultiplayerConsistSequence);
            if ((at = ConsistControlRules.JointIndex(ConsistChanges.MapOf(train), frontCar, rearCar)) < 0)
                return ConsistControlRules.NoSuchJoint((frontCar + 1).ToString(CultureInfo.InvariantCulture), (rearCar + 1).ToString(CultureInfo.InvariantCulture));
            if (SeparationHolds.IsHeld(train)) return "Brake pipe separated — EMG held: " + name + " is held for its brake pipe separation; recover or recouple it first.";
            return CutRefusalText(train, at);
        }

        /// <summary>Cuts a hosted train between two of its cars, on the side <paramref name="side"/> gives, with
        /// <paramref name="context"/> registered for the cut; both parts are put on their emergency brake when
        /// the context asks for it. Null when made, the refusal otherwise.</summary>
        internal static string MakeHostedCut(int trainId, TrainBase train, int frontCar, int rearCar, int sequence, UncoupleSide side, ConsistChanges.HostedCut context)
        {
            string refusal = HostedCutRefusal(trainId, train, frontCar, rearCar, sequence, true, out int at);
            if (refusal != null) return refusal;
            bool ahead = UncoupleRules.SeparatedAhead(side, at, train.DriverCar);
            context.TrainId = trainId;
            context.Train = train;
            context.Ahead = ahead;
            ConsistChanges.LastHostedCut = null;
            ConsistChanges.Cutting = context;
            try
            {
                if (ahead) train.Cars[at + 1].Uncouple(true, false);
                else train.Cars[at].Uncouple(false, true);
            }
            finally { ConsistChanges.Cutting = null; }
            if (!ReferenceEquals(ConsistChanges.LastHostedCut, context))
                return "The cut was made, but the engine did not report both parts: nothing is registered.";
            if (context.EmergencyBoth)
            {
                EmergencyBrakeMonitor.Noting(train, EmergencyBrakeCause.BrakePipeSeparation);
                EmergencyBrakeMonitor.Noting(context.Cut, EmergencyBrakeCause.BrakePipeSeparation);
                if (!train.Handles.EmergencyBrake.Driver) train.Handles.EmergencyBrake.Apply();
                if (context.Cut != null && !context.Cut.Handles.EmergencyBrake.Driver) context.Cut.Handles.EmergencyBrake.Apply();
            }
            return null;
        }

        /// <summary>A dispatcher's request to cut a consist this client hosts: refused when the train is not
        /// hosted here or an uncoupling procedure is active on it, otherwise cut and answered.</summary>
        static void RemoteUncoupleHosted(Connection connection, ConsistControlCommandData command)
        {
            string by = PlayerName.Attribution(command.By) ?? string.Empty;
            int trainId = command.TrainId;
            TrainBase train = HostedTrain(connection, trainId);
            string refusal = train == null ? NameOf(null, trainId) + " is not a train this game hosts: its host makes the cut." : null;
            UncoupleInstructionData held = UncoupleProcedure.Of(trainId);
            if (refusal == null && held != null && UncoupleRules.IsActive(held.Status))
                refusal = UncoupleRules.ConflictRefusal(held, AiCommandKind.CutStateOnly, NameOf(train, trainId));
            int atNow = train == null ? -1 : ConsistControlRules.JointIndex(ConsistChanges.MapOf(train), command.FrontCar, command.RearCar);
            string front = atNow >= 0 ? CarLabel(train, atNow) : (command.FrontCar + 1).ToString(CultureInfo.InvariantCulture);
            string rear = atNow >= 0 ? CarLabel(train, atNow + 1) : (command.RearCar + 1).ToString(CultureInfo.InvariantCulture);
            ConsistChanges.HostedCut context = new ConsistChanges.HostedCut
            {
                TrainId = trainId,
                By = by,
                RemoteRequestId = command.RequestId,
                EmergencyBoth = command.EmergencyBoth,
                Notify = command.Notify,
            };
            bool ahead = false;
            if (refusal == null)
                refusal = MakeHostedCut(trainId, train, command.FrontCar, command.RearCar, command.ConsistSequence, command.Value == 2 ? UncoupleSide.Ahead : command.Value == 1 ? UncoupleSide.Behind : UncoupleSide.SeparatedBehind, context);
            if (refusal != null)
            {
                Program.FileSystem.AppendToLogFile("multiplayer: a remote uncoupling of hosted train " + trainId + " by dispatcher '" + by + "' is refused here: " + refusal, true);
                global::Multiplayer.Diagnostics.MultiplayerTestMetrics.Emit("remote_uncouple_refused", new System.ValueTuple<string,object>("by", by), new System.ValueTuple<string,object>("reason", refusal), new System.ValueTuple<string,object>("request", command.RequestId), new System.ValueTuple<string,object>("trainId", trainId));
                Answer(connection, command, refusal, null);
                return;
            }
            ahead = context.Ahead;
            Program.FileSystem.AppendToLogFile("multiplayer: dispatcher '" + by + "' uncoupled hosted train " + trainId + " between cars " + front + " and " + rear + "; the cars " + (ahead ? "ahead" : "behind") + " are cut off" + (command.EmergencyBoth ? ", both sections on their emergency brake" : string.Empty) + ".", true);
            global::Multiplayer.Diagnostics.MultiplayerTestMetrics.Emit("remote_uncouple_done", new System.ValueTuple<string,object>("by", by), new System.ValueTuple<string,object>("request", command.RequestId), new System.ValueTuple<string,object>("front", front), new System.ValueTuple<string,object>("rear", rear), new System.ValueTuple<string,object>("cutAhead", ahead), new System.ValueTuple<string,object>("emergencyBoth", command.EmergencyBoth), new System.ValueTuple<string,object>("cars", train.Cars.Length), new System.ValueTuple<string,object>("cutCars", context.Cut?.Cars?.Length ?? 0), new System.ValueTuple<string,object>("hosted", true), new System.ValueTuple<string,object>("trainId", trainId), new System.ValueTuple<string,object>("ownEmergency", train.Handles.EmergencyBrake.Driver), new System.ValueTuple<string,object>("cutEmergency", context.Cut?.Handles.EmergencyBrake.Driver ?? false));
            Answer(connection, command, null, "uncoupled between cars " + front + " and " + rear);
        }

        /// <summary>Checks both parts of a separation: no car split between them, every bogie in place, and every
        /// pair of coupled cars within their coupler's range. The fault found, or null.</summary>
        internal static string VerifySeparation(TrainBase remaining, TrainBase cut)
        {
            if (remaining?.Cars == null || cut?.Cars == null) return null;
            int[] heads = HeadsOf(remaining);
            HashSet<int> ours = new HashSet<int>(remaining.Cars.Where(c => c != null).Select(c => CarGrouping.HeadOf(heads, c.CarKey)));
            CarBase shared = cut.Cars.FirstOrDefault(c => c != null && ours.Contains(CarGrouping.HeadOf(heads, c.CarKey)));
            if (shared != null)
                return "car " + CarLabel(cut, Array.IndexOf(cut.Cars, shared)) + " split between the two parts, its truck in one and its body in the other";
            foreach (TrainBase part in new[] { remaining, cut })
            {
                string fault = BogieFault(part, out double metres, out int carIndex);
                if (fault != null) return "the " + fault + " of car " + CarLabel(part, carIndex);
                for (int i = 0; i + 1 < part.Cars.Length; i++)
                {
                    CarBase front = part.Cars[i], rear = part.Cars[i + 1];
                    if (front?.Coupler == null || rear == null) continue;
                    double gap = front.RearAxle.Follower.TrackPosition - front.RearAxle.Position - 0.5 * front.Length
                               - (rear.FrontAxle.Follower.TrackPosition - rear.FrontAxle.Position + 0.5 * rear.Length);
                    double minimum = front.Coupler.MinimumDistanceBetweenCars, maximum = front.Coupler.MaximumDistanceBetweenCars;
                    if (gap >= minimum - SeparationTolerance && gap <= maximum + SeparationTolerance) continue;
                    return "car " + CarLabel(part, i + 1) + " " + gap.ToString("0.0", CultureInfo.InvariantCulture) + " m from car " + CarLabel(part, i)
                         + ", where its coupler holds it " + minimum.ToString("0.0", CultureInfo.InvariantCulture) + " m";
                }
            }
            return null;
        }

        /// <summary>Checks a train after a coupling: every car present, following the train and coupled to the
        /// next, no folder car named twice, every bogie in place, and every pair of cars within their coupler's
        /// range. The fault found, or null.</summary>
        internal static string VerifyCombined(TrainBase train)
        {
            if (train?.Cars == null || train.Cars.Length == 0) return "there is no train";
            for (int i = 0; i < train.Cars.Length; i++)
            {
                CarBase car = train.Cars[i];
                if (car == null) return "a car is missing at place " + (i + 1).ToString(CultureInfo.InvariantCulture);
                if (car.baseTrain != train) return "car " + CarLabel(train, i) + " does not follow the train";
                if (i + 1 < train.Cars.Length && !ReferenceEquals(car.Coupler?.ConnectedCar, train.Cars[i + 1]))
                    return "car " + CarLabel(train, i) + " is not coupled to car " + CarLabel(train, i + 1);
            }
            if (!ConsistCars.IsUsable(ConsistChanges.MapOf(train))) return "the train names a car of its folder twice";
            string fault = BogieFault(train, out double metres, out int carIndex);
            if (fault != null) return "the " + fault + " of car " + CarLabel(train, carIndex);
            for (int i = 0; i + 1 < train.Cars.Length; i++)
            {
                CarBase front = train.Cars[i], rear = train.Cars[i + 1];
                if (front.Coupler == null) continue;
                double gap = front.RearAxle.Follower.TrackPosition - front.RearAxle.Position - 0.5 * front.Length
                           - (rear.FrontAxle.Follower.TrackPosition - rear.FrontAxle.Position + 0.5 * rear.Length);
                double minimum = front.Coupler.MinimumDistanceBetweenCars, maximum = front.Coupler.MaximumDistanceBetweenCars;
                if (gap >= minimum - SeparationTolerance && gap <= maximum + SeparationTolerance) continue;
                return "car " + CarLabel(train, i + 1) + " " + gap.ToString("0.0", CultureInfo.InvariantCulture) + " m from car " + CarLabel(train, i)
                     + ", where its coupler holds it " + minimum.ToString("0.0", CultureInfo.InvariantCulture) + " m";
            }
            return null;
        }

        /// <summary>Puts both parts on their emergency brake after a failed integrity check, tells the crew and
        /// reports the failure to the server.</summary>
        internal static void IntegrityFailed(TrainBase remaining, TrainBase cut, string what, int trainId = -1)
        {
            foreach (TrainBase part in new[] { remaining, cut })
            {
                EmergencyBrakeMonitor.Noting(part, EmergencyBrakeCause.BrakePipeSeparation);
                if (part != null && !part.Handles.EmergencyBrake.Driver) part.Handles.EmergencyBrake.Apply();
            }
            string text = ConsistControlRules.IntegrityFailed(NameOf(remaining, trainId >= 0 ? trainId : IdOf(remaining)), what);
            MultiplayerMessages.ShowUntilMoving(text, OpenBveApi.Colors.MessageColor.Red);
            Program.FileSystem.AppendToLogFile("multiplayer: " + text, true);
            global::Multiplayer.Diagnostics.MultiplayerTestMetrics.Emit("uncouple_integrity_failed", new System.ValueTuple<string,object>("reason", what));
            if (Program.Connection?.Data == null) return;
            Send(new ConsistControlCommandData { Kind = ConsistControlKind.CouplingFailures, TrainId = trainId >= 0 ? trainId : Program.Connection.Data.ID, Refusal = text, Note = what, By = PlayerName.Attribution(OwnName()) ?? OwnName(), UnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() });
        }

        /// <summary>The pieces per car of a folder: the server's grouping when it has one, else the measured
        /// automatic grouping when that is on, else 1. Always 1 outside a session.</summary>
        internal static int PiecesPerCarOf(string trainFolder)
        {
            if (Program.Connection?.Data == null) return 1;
            if (Book.GroupingFor(trainFolder) != null) return Book.PiecesPerCarFor(trainFolder);
            string folder = CarGrouping.ModelOf(trainFolder);
            if (!AutoGroupingOn || folder.Length == 0 || !Folders.TryGetValue(folder, out FolderLayout layout)) return 1;
            return layout.AutoPiecesPerCar;
        }

        /// <summary>The server's numbering of the train's cars in piece order through the folder's grouping and
        /// its scope folders.</summary>
        internal static int[] HeadsOf(TrainBase train)
        {
            if (train == null) return new int[0];
            int piecesPerCar = 1;
            if (Program.Connection?.Data != null)
            {
                if (Book.GroupingFor(train.HomeFolder) != null) piecesPerCar = Book.PiecesPerCarFor(train.HomeFolder);
                else if (AutoGroupingOn) piecesPerCar = LayoutOf(train)?.AutoPiecesPerCar ?? 1;
            }
            int[] heads = CarGrouping.Heads(FolderCarsOf(train), piecesPerCar, PermanentLinksOf(train));
            return CarGrouping.HeadsWithScopes(heads, ConsistChanges.ScopeFoldersOf(train), PiecesPerCarOf);
        }

        /// <summary>The coupled car count of the folder this train came from, carried by the stock it launched
        /// with: the size of its coupling grouping. Falls back to the running train only when nothing carried
        /// is left.</summary>
        internal static int FolderCarsOf(TrainBase train)
        {
            if (train?.Cars == null || train.Cars.Length == 0) return 0;
            CarBase launch = train.Cars.FirstOrDefault(train.OfHomeFolder) ?? train.Cars[0];
            int count = launch.FolderCarCount;
            if (count > 0) return count;
            if (train.MultiplayerFolderCars != null) return train.MultiplayerFolderCars.Count(train.OfHomeFolder);
            return train.MultiplayerConsistSequence == 0 ? train.Cars.Length : train.Cars.Where(train.OfHomeFolder).Select(car => car.OriginalCarIndex + 1).DefaultIfEmpty(0).Max();
        }

        /// <summary>The zero-based folder indices of the train's own cars whose coupler to the next is declared
        /// permanent, in order; null where nothing is permanent at all.</summary>
        internal static int[] PermanentLinksOf(TrainBase train)
        {
            if (train?.Cars == null) return null;
            int folderCars = FolderCarsOf(train);
            List<int> permanent = new List<int>();
            foreach (CarBase car in train.Cars)
                if (car?.Coupler != null && train.OfHomeFolder(car) && car.Coupler.Permanent && car.OriginalCarIndex + 1 < folderCars) permanent.Add(car.OriginalCarIndex);
            return permanent.Count == 0 ? null : permanent.Distinct().OrderBy(i => i).ToArray();
        }

        internal sealed class FolderLayout
        {
            internal double[] Lengths;
            internal double[] Gaps;
            internal bool[] Trucks;
            internal int[] AutoHeads;
            internal int AutoPiecesPerCar = 1;
        }

        /// <summary>What <see cref="LayoutOf"/> has measured, by train folder, case insensitive.</summary>
        static readonly Dictionary<string, FolderLayout> Folders = new Dictionary<string, FolderLayout>(StringComparer.OrdinalIgnoreCase);

        /// <summary>False when the environment switch <c>OBND_MP_AUTO_GROUPING</c> is <c>off</c>: trains keep
        /// their pieces ungrouped unless the server groups them.</summary>
        internal static readonly bool AutoGroupingOn = !string.Equals(Environment.GetEnvironmentVariable("OBND_MP_AUTO_GROUPING"), "off", StringComparison.OrdinalIgnoreCase);

        /// <summary>The folders already offered to the server this session, so only once each.</summary>
        static readonly HashSet<string> Offered = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The measured layout of a folder already seen, or null.</summary>
        internal static FolderLayout LayoutOfFolder(string trainFolder)
        {
            string folder = CarGrouping.ModelOf(trainFolder);
            return folder.Length > 0 && Folders.TryGetValue(folder, out FolderLayout layout) ? layout : null;
        }

        /// <summary>The layout of a train's folder: the length of each piece, the midpoint of the coupler range
        /// between each two neighbours (NaN where no coupler joins them), which pieces are trucks and how the
        /// pieces group automatically. Null where the layout cannot be measured; measured once per folder.</summary>
        internal static FolderLayout LayoutOf(TrainBase train)
        {
            if (train?.Cars == null) return null;
            string folder = CarGrouping.ModelOf(train.HomeFolder);
            if (folder.Length == 0) return null;
            if (Folders.TryGetValue(folder, out FolderLayout cached)) return cached;
            CarBase[] pieces = train.MultiplayerFolderCars ?? train.Cars;
            int folderCars = FolderCarsOf(train);
            if (folderCars < 2 || pieces.Length != folderCars || pieces.Any(piece => piece == null)) return null;
            CarBase[] byPosition = new CarBase[folderCars];
            foreach (CarBase piece in pieces)
            {
                if (piece.OriginalCarIndex < 0 || piece.OriginalCarIndex >= folderCars || byPosition[piece.OriginalCarIndex] != null) return null;
                byPosition[piece.OriginalCarIndex] = piece;
            }
            FolderLayout layout = new FolderLayout { Lengths = byPosition.Select(p => p.Length).ToArray(), Gaps = new double[folderCars - 1] };
            for (int i = 0; i + 1 < folderCars; i++)
            {
                int up = Array.IndexOf(pieces, byPosition[i]), down = Array.IndexOf(pieces, byPosition[i + 1]);
                CarBase bearer = down == up + 1 ? byPosition[i] : up == down + 1 ? byPosition[i + 1] : null;
                layout.Gaps[i] = bearer?.Coupler == null ? double.NaN : 0.5 * (bearer.Coupler.MinimumDistanceBetweenCars + bearer.Coupler.MaximumDistanceBetweenCars);
            }
            layout.Trucks = CarGrouping.TruckPieces(layout.Lengths);
            layout.AutoHeads = CarGrouping.AutoHeads(layout.Lengths, layout.Gaps);
            layout.AutoPiecesPerCar = CarGrouping.AutoPiecesPerCar(layout.Lengths, layout.Gaps);
            Folders[folder] = layout;
            Program.FileSystem.AppendToLogFile("multiplayer: train folder '" + folder + "' is " + folderCars + " pieces"
                + (layout.AutoHeads == null
                    ? ", whole cars."
                    : ", trucks grouped with their bodies: " + layout.AutoPiecesPerCar + " pieces per car."), true);
            return layout;
        }

        /// <summary>When automatic grouping is on and this is the player's own train in a session, offers the
        /// server its folder's automatic grouping, once per folder, unless the server already groups it or its
        /// pieces are whole cars.</summary>
        internal static void OfferAutoGrouping(TrainBase own)
        {
            if (!AutoGroupingOn || !InSession || own == null || own != TrainManagerBase.PlayerTrain) return;
            FolderLayout layout = LayoutOf(own);
            if (layout == null || layout.AutoPiecesPerCar < 2) return;
            string folder = CarGrouping.ModelOf(own.HomeFolder);
            if (Book.GroupingFor(folder) != null || !Offered.Add(folder)) return;
            Send(new ConsistControlCommandData { Kind = ConsistControlKind.SetGrouping, TrainId = Program.Connection.Data.ID, TrainModel = folder, PiecesPerCar = layout.AutoPiecesPerCar });
            Program.FileSystem.AppendToLogFile("multiplayer: offered the server '" + folder + "' grouped automatically, " + layout.AutoPiecesPerCar + " pieces per car: its truck pieces with their bodies.", true);
            global::Multiplayer.Diagnostics.MultiplayerTestMetrics.Emit("auto_grouping_offered", new System.ValueTuple<string,object>("model", folder), new System.ValueTuple<string,object>("piecesPerCar", layout.AutoPiecesPerCar));
        }
    }
}
