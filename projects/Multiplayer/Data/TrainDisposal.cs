using OpenBveApi.Interface;
using System;
using System.Globalization;

namespace Multiplayer.Data
{
    /// <summary>
    /// Which train, of what, owned by whom, is about to be removed, and by what:
    /// the text reported when only that train goes.
    /// </summary>
    public static class TrainDisposal
    {
        /// <summary>
        /// Bounds the walk up the parents, so ParentId links that loop end after 16 steps with no
        /// owner.
        /// </summary>
        private const int MaximumGenerations = 16;

        /// <summary>
        /// Who owns the train being removed, or null when it is not a player's
        /// train. A detached consist is followed back through the trains it was
        /// split from; when the record of a parent is gone, the parent's
        /// captured name is used.
        /// </summary>
        public static string OwnerOf(HeldTrain train, Func<int, HeldTrain> heldTrain, out int ownerId)
        {
            ownerId = -1;
            for (int generation = 0;
                 train != null && generation < MaximumGenerations;
                 generation++)
            {
                // A whole train that is spawned has no player owner.
                if (!train.Detached && train.Spawned)
                {
                    return null;
                }
                if (!train.Detached)
                {
                    string name = train.OperatorData?.UserName;
                    // A blank or synthetic user name means no player owner.
                    if (string.IsNullOrWhiteSpace(name) || PlayerName.IsSynthetic(name))
                    {
                        return null;
                    }
                    ownerId = train.ClientData?.ID ?? -1;
                    return name;
                }
                // A ParentId below 0, or no lookup, is treated as a parent whose record is gone.
                HeldTrain parent = train.ParentId >= 0 ? heldTrain?.Invoke(train.ParentId) : null;
                if (parent == null)
                {
                    // ownerId is set even when the captured name is then refused, so it can be 0
                    // or more with a null owner.
                    ownerId = train.ParentId;
                    if (!string.IsNullOrWhiteSpace(train.ParentName) && !PlayerName.IsSynthetic(train.ParentName))
                    {
                        return train.ParentName;
                    }
                    return null;
                }
                train = parent;
            }
            return null;
        }

        /// <summary>
        /// Which control acted, for the report, and whether anyone was hosting
        /// it at all ("(no controller)" when nobody was).
        /// </summary>
        public static string ControlMode(AiOrdersData orders, bool hosted)
        {
            // Journey steps take precedence over AiPath steps; null orders give "AI".
            string type = orders != null && AiJourneys.HasSteps(orders.Journey)
                ? "TFO"
                : orders != null && AiJourneys.HasSteps(orders.AiPath)
                    ? "AI-TFO"
                    : "AI";
            return hosted ? type : type + " (no controller)";
        }

        public static string Describe(HeldTrain train, string owner, int ownerId, TrainData report,
                                      string controlMode, string decidedBy)
        {
            if (train == null)
            {
                return "Train disposal of a train the roster does not have.";
            }
            int id = train.ClientData?.ID ?? -1;
            string name = string.IsNullOrWhiteSpace(train.DisplayName)
                ? train.OperatorData?.UserName ?? "train"
                : train.DisplayName;
            // The report given wins over the stored TrainData.
            TrainData data = report ?? train.TrainData;
            string model = CarGrouping.ModelOf(train.OperatorData?.TrainFolder);
            // For example, 1234.56 on rail 2 gives "1234.6 m (track 2)"; NaN counts as not known.
            string position = data == null || double.IsNaN(data.Position)
                ? "position not known"
                : data.Position.ToString("0.0", CultureInfo.InvariantCulture) + " m (track " +
                  data.FrontRail.ToString(CultureInfo.InvariantCulture) + ")";
            string ownerText = owner == null
                ? "not a player's train"
                : "player-owned: " + owner +
                  (ownerId >= 0 ? " (ID=" + ownerId.ToString(CultureInfo.InvariantCulture) + ")" : string.Empty);
            // An empty decidedBy means the deadline ran out.
            return "Train disposal by " + (string.IsNullOrWhiteSpace(decidedBy) ? "the deadline" : decidedBy) +
                   ": " + name + " (ID=" + id.ToString(CultureInfo.InvariantCulture) + "), " +
                   ownerText + "; model " + (model.Length == 0 ? "not known" : model) + ", " +
                   (data?.NumberOfCars ?? 0).ToString(CultureInfo.InvariantCulture) + " cars, control " + controlMode +
                   ", at " + position + ". Only this train is removed.";
        }
    }
}
