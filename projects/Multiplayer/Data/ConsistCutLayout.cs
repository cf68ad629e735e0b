using System;
using System.Collections.Generic;
using System.Globalization;

namespace Multiplayer.Data {
    /// <summary>
    /// One coach of the trainset, as the Consist Cut panel renders it: its label and the range of the
    /// train's pieces it spans.
    /// </summary>
    public sealed class ConsistCutCar {
        public string Label;
        public int FirstIndex;
        public int LastIndex;
        /// <summary>
        /// The range is inclusive: FirstIndex 3 and LastIndex 5 make 3 pieces.
        /// </summary>
        public int Pieces { get { return LastIndex - FirstIndex + 1; } }
        /// <summary>
        /// Where permanent links between the coach's own pieces stand along it, as 0..1 from its front end.
        /// </summary>
        public readonly List<double> Links = new List<double>();
    }

    /// <summary>
    /// A cut point between two coaches, 'Index' being the last piece of the front coach.
    /// </summary>
    public sealed class ConsistCutJoint {
        public int Index;
        public int FrontCar;
        public int RearCar;
        public string FrontLabel;
        public string RearLabel;
        /// <summary>That the consist's record has authorised a split at this very coupling.</summary>
        public bool Authorized;
    }

    /// <summary>
    /// The Consist Cut panel's model: which coaches a train has, the joints between them, and the
    /// texts the panel shows. Nothing here mutates the train.
    /// </summary>
    public sealed class ConsistCutLayout {
        public const string OneCar = "Nothing to cut: the train is one car.";
        public const string NotInSession = "The Consist Cut panel is for multiplayer sessions.";
        public const string ValvesNotInSession = "The end valves are worked in multiplayer sessions: in single player, cars couple when they meet.";

        public readonly List<ConsistCutCar> Cars = new List<ConsistCutCar>();
        public readonly List<ConsistCutJoint> Joints = new List<ConsistCutJoint>();
        /// <summary>The joint the record has authorised, or -1.</summary>
        public int AuthorizedJoint = -1;

        /// <summary>
        /// The layout a train's pieces make: coaches by head, joints wherever one coach runs into the
        /// next, and the permanent links between neighbouring pieces inside a coach.
        /// </summary>
        /// <param name="permanentLinks">Folder indices of pieces wired to each other.</param>
        /// <param name="labelAt">A piece's number as the train carries it. Null or empty falls back to
        /// the piece's position in the train.</param>
        /// <param name="record">The consist's own record, or null.</param>
        public static ConsistCutLayout Of(int[] carMap, int[] heads, IEnumerable<int> permanentLinks, Func<int, string> labelAt, ConsistControlRecord record) {
            ConsistCutLayout layout = new ConsistCutLayout();
            if (carMap == null || carMap.Length == 0) return layout;
            // Null links mean no piece is wired to another.
            HashSet<int> linked = permanentLinks == null ? new HashSet<int>() : new HashSet<int>(permanentLinks);
            List<int> links = new List<int>();
            ConsistCutCar car = null;
            int carHead = int.MinValue;
            for (int i = 0; i < carMap.Length; i++) {
                // Coaches are told apart by head: neighbouring pieces with the same head form one
                // coach, and pieces split by another coach's start a new one.
                int folder = ConsistCars.IndexOf(carMap[i]);
                int head = CarGrouping.HeadOf(heads, folder);
                if (car != null && head == carHead) {
                    // The same coach's next piece: between the two there may be a permanent link.
                    int from = ConsistCars.IndexOf(carMap[i - 1]);
                    // A link only counts between pieces whose folder indices are next to each
                    // other, in either order, and it is looked up by the smaller of the two.
                    bool merge = Math.Abs(from - folder) == 1 && linked.Contains(ConsistCars.FolderIndexOfKey(Math.Min(from, folder)));
                    // The offset is the piece after the link within the coach: piece i = 7 in a
                    // coach starting at 5 records 2.
                    if (merge) links.Add(i - car.FirstIndex);
                    car.LastIndex = i;
                } else {
                    if (car != null) {
                        // Closing has to come before the new coach starts, because 'links' is
                        // shared and cleared for the next coach.
                        Close(car, links);
                        ConsistCutJoint joint = new ConsistCutJoint {
                            Index = i - 1,
                            FrontCar = ConsistCars.IndexOf(carMap[i - 1]),
                            RearCar = folder,
                            FrontLabel = car.Label,
                            RearLabel = Label(labelAt, i)
                        };
                        // The record only vouches for the coupling it was made for.
                        joint.Authorized = record != null && record.HasSplit && ConsistControlRules.SameJoint(joint.FrontCar, joint.RearCar, record.SplitFrontCar, record.SplitRearCar);
                        // If more than one joint matches, the last one is kept.
                        if (joint.Authorized) layout.AuthorizedJoint = layout.Joints.Count;
                        layout.Joints.Add(joint);
                    }
                    car = new ConsistCutCar { Label = Label(labelAt, i), FirstIndex = i, LastIndex = i };
                    layout.Cars.Add(car);
                    carHead = head;
                }
            }
            // The last coach has no joint after it, so it is closed here.
            Close(car, links);
            return layout;
        }

        private static void Close(ConsistCutCar car, List<int> links) {
            if (car == null) return;
            // Offsets become fractions of the coach: links 1 and 3 in a 4-piece coach give 0.25
            // and 0.75.
            foreach (int link in links) car.Links.Add((double)link / car.Pieces);
            links.Clear();
        }

        private static string Label(Func<int, string> labelAt, int index) {
            string label = labelAt == null ? null : labelAt(index);
            // The fallback is the 1-based position, so piece 0 reads "1".
            return string.IsNullOrEmpty(label) ? (index + 1).ToString(CultureInfo.InvariantCulture) : label;
        }

        /// <summary>The joint a fresh panel opens on: the authorised one, else the one between the
        /// middle coaches.</summary>
        public int DefaultJoint() {
            if (Joints.Count == 0) return -1;
            if (AuthorizedJoint >= 0) return AuthorizedJoint;
            // With 6 coaches and 5 joints this gives joint 2, between the third and fourth
            // coaches; the clamp keeps short trains in range.
            return Math.Max(0, Math.Min(Joints.Count - 1, Cars.Count / 2 - 1));
        }

        /// <summary>The index of the joint between two folders' coaches, or -1.</summary>
        public int Find(int frontCar, int rearCar) {
            for (int i = 0; i < Joints.Count; i++) if (ConsistControlRules.SameJoint(Joints[i].FrontCar, Joints[i].RearCar, frontCar, rearCar)) return i;
            return -1;
        }

        /// <summary>The cut point 'step' away from 'joint', clamped to the train. A joint that is no
        /// longer there means the default.</summary>
        public int Moved(int joint, int step) {
            if (Joints.Count == 0) return -1;
            // A stale joint ignores the step and goes to the default.
            if (joint < 0 || joint >= Joints.Count) return DefaultJoint();
            return Math.Max(0, Math.Min(Joints.Count - 1, joint + step));
        }

        /// <summary>The first coach shown when 'room' coaches fit, keeping the joint near the middle,
        /// and nothing to scroll to in a train that short.</summary>
        public int FirstShown(int joint, int room) {
            if (room <= 0 || Cars.Count <= room) return 0;
            // With 10 coaches, room 4 and joint 5, first is 5 + 1 − 2 = 4, showing coaches 4 to 7
            // around the joint between 5 and 6.
            int first = joint < 0 ? 0 : joint + 1 - room / 2;
            // This clamps so the view never runs past the last coach: here it is at most 6.
            return Math.Max(0, Math.Min(Cars.Count - room, first));
        }

        // ---- The words ----

        public static string CutAfter(string label) {
            return "CUT AFTER CAR " + label;
        }

        public static string LengthText(int cars, double metres) {
            string train = cars.ToString(CultureInfo.InvariantCulture) + (cars == 1 ? " CAR" : " CARS");
            // A length that is NaN, zero or negative is left out.
            return "TRAIN LENGTH: " + train + (double.IsNaN(metres) || metres <= 0 ? string.Empty : " • " + metres.ToString("0.0", CultureInfo.InvariantCulture) + " m");
        }

        public static string CutMoving(double speed) {
            // Speed is in metres per second with its sign ignored: −10 reads 36.0 km/h, and NaN
            // reads 0.0.
            double kmh = Math.Abs(double.IsNaN(speed) ? 0 : speed) * 3.6;
            return "Stop the train to cut: it is moving at " + kmh.ToString("0.0", CultureInfo.InvariantCulture) + " km/h.";
        }

        public static string ValveHolder(EndValveData valve) {
            if (valve == null) return "Closed as every valve starts";
            // A dispatcher override is reported before any player setting.
            if (valve.Override != EndValveOverride.None) return "Held " + (valve.Override == EndValveOverride.ForceOpen ? "open" : "closed") + " by " + (string.IsNullOrEmpty(valve.OverrideBy) ? "a dispatcher" : "dispatcher " + valve.OverrideBy);
            // An unset valve is reported open only when its state is Open.
            if (string.IsNullOrEmpty(valve.By)) return valve.State == EndValveState.Open ? "Open" : "Closed as every valve starts";
            return "Set " + ConsistControlRules.StateWord(valve.State) + " by " + valve.By;
        }

        public static string SplitText(string frontLabel, string by) {
            return "Split authorized after car " + frontLabel + " by " + (string.IsNullOrEmpty(by) ? "a dispatcher" : by);
        }

        public static string AuthorizationText(bool atAuthorizedSplit, string splitBy, bool restricted, bool allowUncouple) {
            if (atAuthorizedSplit) return "AUTHORIZED: " + ConsistControlRules.SplitAuthorized(splitBy);
            if (!restricted) return "AUTHORIZED: uncoupling is not restricted";
            if (allowUncouple) return "AUTHORIZED: Allow Uncouple on";
            return "NOT AUTHORIZED (Master restriction on, Allow Uncouple off): the dispatchers will be alerted.";
        }

        public static string CutDone(string frontLabel, int carsOff) {
            return "Uncoupled after car " + frontLabel + ": " + carsOff.ToString(CultureInfo.InvariantCulture) + (carsOff == 1 ? " car" : " cars") + " cut off.";
        }

        /// <summary>The coach a piece of the train belongs to, or -1.</summary>
        public int CarAt(int trainIndex) {
            for (int i = 0; i < Cars.Count; i++) {
                if (trainIndex >= Cars[i].FirstIndex && trainIndex <= Cars[i].LastIndex) return i;
            }
            return -1;
        }

        /// <summary>The coupling between a coach and its neighbour (front when front, else rear), or
        /// -1 for a train's own ends.</summary>
        public int StockJoint(int car, bool front) {
            if (car < 0 || car >= Cars.Count) return -1;
            // Joint k lies between coach k and coach k + 1, so a coach's front coupling is k − 1
            // and its rear is k.
            int joint = front ? car - 1 : car;
            return joint < 0 || joint >= Joints.Count ? -1 : joint;
        }

        /// <summary>The joint the exterior camera follows on a coach: its rear coupling, else its front one.</summary>
        public int FollowCamera(int car) {
            int joint = StockJoint(car, false);
            // The last coach has no rear joint and falls back to its front one; a one-coach train
            // gives -1.
            return joint >= 0 ? joint : StockJoint(car, true);
        }

        /// <summary>Why an exterior view on coach 'cameraCar' cannot make a cut at 'joint', or null: the
        /// camera has to be in the exterior view on one of the joint's two coaches. The text says what
        /// to do.</summary>
        public string CameraRefusal(bool exterior, int cameraCar, int joint) {
            // With no such joint there is nothing to refuse.
            if (joint < 0 || joint >= Joints.Count) return null;
            ConsistCutJoint j = Joints[joint];
            if (!exterior || cameraCar < 0 || cameraCar >= Cars.Count) return "Switch to the exterior view (F2) on car " + j.FrontLabel + " or " + j.RearLabel + " to cut here.";
            // Joint k's two coaches are k and k + 1.
            if (cameraCar == joint || cameraCar == joint + 1) return null;
            return "The exterior view (F2) is on car " + Cars[cameraCar].Label + ": move it to car " + j.FrontLabel + " or " + j.RearLabel + " to cut here.";
        }

        public static string CutBetween(string frontLabel, string rearLabel) {
            return "CUT BETWEEN CAR " + frontLabel + " / CAR " + rearLabel;
        }

        public static string CarsText(string first, string last) {
            // Labels are compared, not positions, so equal end labels read as one car.
            return first == last ? "CAR " + first : "CARS " + first + " – " + last;
        }

        public static string PreviewSection(string name, int cars, string first, string last, double metres) {
            return name + ": " + cars.ToString(CultureInfo.InvariantCulture) + (cars == 1 ? " car, " + first : " cars, " + first + " – " + last) + (double.IsNaN(metres) || metres <= 0 ? string.Empty : ", " + metres.ToString("0.0", CultureInfo.InvariantCulture) + " m");
        }

        public static string AfterTheCut(bool cutAhead) {
            return "The " + (cutAhead ? "front" : "rear") + " section is cut off and secured on its brakes; the section with the cab stays yours. A cut at " + 5d.ToString("0", CultureInfo.InvariantCulture) + " mph or more holds both sections in emergency braking.";
        }

        /// <summary>
        /// The car model as a title reads: 'ALP45DP [2nd Generation] D4/DM A4/AM [AC KIT]' becomes
        /// 'ALP45DP'. The model itself is read from the folder by CarGrouping.
        /// </summary>
        public static string ShortModel(string trainFolder) {
            string model = CarGrouping.ModelOf(trainFolder);
            // A bracket at the very start leaves the whole model as it is, and an empty head falls
            // back to it too.
            int cut = model.IndexOfAny(new[] { '[', '(' });
            string head = (cut > 0 ? model.Substring(0, cut) : model).Trim();
            return head.Length == 0 ? model : head;
        }
    }
}
