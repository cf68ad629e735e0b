using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Multiplayer.Data;

namespace Multiplayer.Data
{
    /// <summary>A decision whether one train may uncouple.</summary>
    public sealed class UncouplingDecision
    {
        /// <summary>The resolved result carried to drivers and audit records.</summary>
        public UncouplingAuthorization Authorization;
        /// <summary>When this decision's authorization became effective.</summary>
        public long UnixMs;
        /// <summary>Whether the session-wide master restriction is on.</summary>
        public bool Restricted;
        /// <summary>Whether this train is authorized under a master-on restriction.</summary>
        public bool AllowUncouple;
        /// <summary>Whether this train is moving at the instant of separation.</summary>
        public bool Moving;
        /// <summary>Who made the binding setting.</summary>
        public string By = string.Empty;
        /// <summary>Why this is the outcome.</summary>
        public string Reason = string.Empty;
        /// <summary>Whether this train is allowed to uncouple at all. On unless a dispatcher has turned
        /// it off for this train — independent of the session restriction and of the per-train allow.</summary>
        public bool FeatureEnabled = true;
    }

    /// <summary>The rules of train uncoupling authority.</summary>
    public static class UncouplingRules
    {
        /// <summary>
        /// Caps how many per-train rows the book stores.
        /// </summary>
        public const int MaximumTrains = 1024;

        /// <summary>At or above this speed a train is moving for the purposes of this feature.</summary>
        public const double MovingSpeed = 2.2352;

        /// <summary>Said to every driver when a dispatcher takes away a train's ability to uncouple at all.</summary>
        public const string FeatureDisabledMessage = "Uncoupling has been disabled by the dispatcher";
        public const string FeatureEnabledMessage = "Uncoupling has been enabled by the dispatcher";

        /// <summary>Resolve a train's authorization from the master restriction, the train's own setting and
        /// its feature flag. The flag governs the train alone: it overrides both of the others, whether the
        /// session is restricted or not.</summary>
        public static UncouplingDecision Evaluate(
            bool restricted,
            string restrictedBy,
            long restrictedUnixMs,
            UncouplingTrainAuthorityData train,
            double speedAtSeparation)
        {
            // A train with no row is not allowed under restriction but keeps the feature on.
            bool allowed = train != null && train.AllowUncouple;
            bool featureEnabled = train == null || train.FeatureEnabled;
            UncouplingDecision decision = new UncouplingDecision
            {
                Restricted = restricted,
                AllowUncouple = allowed,
                FeatureEnabled = featureEnabled,
                Moving = BrakePipeSeparation.IsMoving(speedAtSeparation)
            };
            // The feature flag is checked first, so a disabled train is refused even when the
            // session is unrestricted or the train is allowed. Train is never null in that branch,
            // because featureEnabled is true for null.
            if (!featureEnabled)
            {
                decision.Authorization = UncouplingAuthorization.Unauthorized;
                decision.Reason = "Train Uncoupling Feature disabled" + ByWhom(train.FeatureBy);
            }
            else if (!restricted)
            {
                decision.Authorization = UncouplingAuthorization.Authorized;
                // An unrestricted outcome is credited to whoever set the restriction, at that
                // time.
                decision.By = restrictedBy ?? string.Empty;
                decision.UnixMs = restrictedUnixMs;
                decision.Reason = "Master restriction off" + ByWhom(restrictedBy);
            }
            else if (allowed)
            {
                decision.Authorization = UncouplingAuthorization.Authorized;
                decision.By = train.AllowBy ?? string.Empty;
                decision.UnixMs = train.AllowUnixMs;
                decision.Reason = "Allow Uncouple on" + ByWhom(train.AllowBy);
            }
            else
            {
                // No By or time is set, so Describe prints neither.
                decision.Authorization = UncouplingAuthorization.Unauthorized;
                decision.Reason = "Master restriction on, Allow Uncouple off";
            }
            return decision;
        }

        /// <summary>The plain-English token for an authorization.</summary>
        public static string InWords(UncouplingAuthorization authorization)
        {
            switch (authorization)
            {
                case UncouplingAuthorization.Authorized:
                    return "AUTHORIZED";
                case UncouplingAuthorization.Unauthorized:
                    return "NOT AUTHORIZED";
                default:
                    return "NOT EVALUATED";
            }
        }

        /// <summary>Describe a drivers' authority decision in one line.</summary>
        public static string Describe(UncouplingDecision decision)
        {
            if (decision == null)
            {
                return InWords(UncouplingAuthorization.NotEvaluated);
            }
            // A zero time is left out. The time is shown as UTC with a trailing Z.
            string when = decision.UnixMs > 0
                ? " at " + DateTimeOffset.FromUnixTimeMilliseconds(decision.UnixMs)
                    .UtcDateTime.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + "Z"
                : string.Empty;
            // A name is shown only for an authorized decision with a known setter.
            string by = decision.Authorization == UncouplingAuthorization.Authorized &&
                !string.IsNullOrEmpty(decision.By) ? " by " + decision.By + when : string.Empty;
            return InWords(decision.Authorization) + by + " (" + decision.Reason + ")" +
                (decision.Moving ? ", on the move" : string.Empty);
        }

        private static string ByWhom(string by)
        {
            return string.IsNullOrEmpty(by) ? string.Empty : " by " + by;
        }
    }

    /// <summary>One concrete change made to the uncoupling authority.</summary>
    public sealed class UncouplingAuthorityChange
    {
        /// <summary>"restriction", "allowUncouple" or "feature".</summary>
        public string What;
        /// <summary>The profile name the change concerns; empty for the session master restriction.</summary>
        public string UserName;
        /// <summary>The value being set.</summary>
        public bool Value;
        /// <summary>Attributed name of the dispatcher who made the change.</summary>
        public string By;
        public long UnixMs;
        /// <summary>Set when the authority refused. The action is ignored entirely.</summary>
        public string Refusal;

        public override string ToString()
        {
            string setting = What == "restriction"
                ? "the Master — Train Uncoupling Restriction"
                : (What == "allowUncouple" ? "Allow Uncouple" : "the Train Uncoupling Feature") +
                    " for '" + UserName + "'";
            string state = What == "restriction"
                ? (Value ? "ON" : "OFF")
                : What == "allowUncouple"
                    ? (Value ? "Enabled" : "Disabled")
                    : (Value ? "active" : "disabled");
            string who = string.IsNullOrEmpty(By) ? "a dispatcher" : By;
            // Any non-null Refusal, even an empty one, is phrased as refused.
            if (Refusal != null)
            {
                return "Refused " + who + " setting " + setting + " " + state + ": " + Refusal;
            }
            return who + " set " + setting + " " + state;
        }
    }

    /// <summary>JSON-safe session restriction plus the latest explicit per-train allow settings.</summary>
    public sealed class UncouplingAuthorityBook
    {
        private readonly object lockObject = new object();
        /// <summary>
        /// Names are normalised before use and compared without regard to case.
        /// </summary>
        private readonly Dictionary<string, UncouplingTrainAuthorityData> trains =
            new Dictionary<string, UncouplingTrainAuthorityData>(StringComparer.OrdinalIgnoreCase);

        private bool restricted = true;
        private string restrictedBy = string.Empty;
        private long restrictedUnixMs;
        private UncouplingAuthorityRole restrictedByRole;

        public UncouplingAuthorityBook(long sessionUnixMs)
        {
            SessionUnixMs = sessionUnixMs;
        }

        /// <summary>Startup of the hosting process. Stale persisted or carried settings do not apply.</summary>
        public long SessionUnixMs { get; }

        public bool Restricted
        {
            get
            {
                lock (lockObject)
                {
                    return restricted;
                }
            }
        }

        /// <summary>Apply a carried or broadcast authority set. Associated settings are accepted only
        /// from this server's startup on, and only when newer than a local row.
        /// A master-restriction change additionally needs an authorizing role.</summary>
        public System.Collections.Generic.List<UncouplingAuthorityChange> Apply(UncouplingAuthorityData sent)
        {
            List<UncouplingAuthorityChange> applied = new List<UncouplingAuthorityChange>();
            if (sent == null)
            {
                return applied;
            }
            lock (lockObject)
            {
                // A setting must date from this session's start and be strictly newer than the
                // held one. Resending the same data changes nothing.
                if (sent.RestrictedUnixMs >= SessionUnixMs && sent.RestrictedUnixMs > restrictedUnixMs)
                {
                    UncouplingAuthorityChange change = new UncouplingAuthorityChange
                    {
                        What = "restriction",
                        Value = sent.Restricted,
                        By = PlayerName.Attribution(sent.RestrictedBy),
                        UnixMs = sent.RestrictedUnixMs
                    };
                    // The role check relies on Moderator and above sorting after lesser roles. A
                    // refused change is still reported, but the state and its time stay as they
                    // were.
                    if (sent.RestrictedByRole < UncouplingAuthorityRole.Moderator)
                    {
                        change.Refusal = "only a moderator or a server owner may set the session's " +
                            "uncoupling restriction.";
                    }
                    else
                    {
                        restricted = sent.Restricted;
                        restrictedBy = change.By;
                        restrictedUnixMs = sent.RestrictedUnixMs;
                        restrictedByRole = sent.RestrictedByRole;
                    }
                    applied.Add(change);
                }
                foreach (UncouplingTrainAuthorityData sentTrain in sent.Trains ?? new List<UncouplingTrainAuthorityData>())
                {
                    if (sentTrain == null)
                    {
                        continue;
                    }
                    string name = PlayerName.Normalised(sentTrain.UserName);
                    // Empty and synthetic names never get a row.
                    if (name.Length == 0 || PlayerName.IsSynthetic(name))
                    {
                        continue;
                    }
                    UncouplingTrainAuthorityData entry;
                    if (!trains.TryGetValue(name, out entry))
                    {
                        // A new entry is built but stored only if a setting in it changes.
                        entry = new UncouplingTrainAuthorityData { UserName = name };
                    }
                    bool changed = false;
                    // Allow and feature each carry their own time, so one may update while the
                    // other is stale.
                    if (sentTrain.AllowUnixMs >= SessionUnixMs && sentTrain.AllowUnixMs > entry.AllowUnixMs)
                    {
                        entry.AllowUncouple = sentTrain.AllowUncouple;
                        entry.AllowBy = PlayerName.Attribution(sentTrain.AllowBy);
                        entry.AllowUnixMs = sentTrain.AllowUnixMs;
                        applied.Add(new UncouplingAuthorityChange
                        {
                            What = "allowUncouple",
                            UserName = name,
                            Value = entry.AllowUncouple,
                            By = entry.AllowBy,
                            UnixMs = entry.AllowUnixMs
                        });
                        changed = true;
                    }
                    if (sentTrain.FeatureUnixMs >= SessionUnixMs && sentTrain.FeatureUnixMs > entry.FeatureUnixMs)
                    {
                        entry.FeatureEnabled = sentTrain.FeatureEnabled;
                        entry.FeatureBy = PlayerName.Attribution(sentTrain.FeatureBy);
                        entry.FeatureUnixMs = sentTrain.FeatureUnixMs;
                        applied.Add(new UncouplingAuthorityChange
                        {
                            What = "feature",
                            UserName = name,
                            Value = entry.FeatureEnabled,
                            By = entry.FeatureBy,
                            UnixMs = entry.FeatureUnixMs
                        });
                        changed = true;
                    }
                    // An existing entry is changed in place either way. A new name is stored only
                    // while under the cap, even though its changes are already in the returned
                    // list.
                    if (changed && (trains.ContainsKey(name) || trains.Count < MaximumTrains))
                    {
                        trains[name] = entry;
                    }
                }
            }
            return applied;
        }

        private const int MaximumTrains = UncouplingRules.MaximumTrains;

        /// <summary>One train's stored authority, or null when no setting for it is known.</summary>
        public UncouplingTrainAuthorityData EntryFor(string userName)
        {
            lock (lockObject)
            {
                UncouplingTrainAuthorityData entry;
                // A copy comes back, so callers cannot change the book's rows outside the lock.
                return trains.TryGetValue(PlayerName.Normalised(userName), out entry) ? Copy(entry) : null;
            }
        }

        /// <summary>Whether a train may uncouple by the feature setting alone. On for every train that has
        /// no stored setting.</summary>
        public bool FeatureEnabled(string userName)
        {
            UncouplingTrainAuthorityData entry = EntryFor(userName);
            return entry == null || entry.FeatureEnabled;
        }

        /// <summary>Evaluate a named train's decision from current session state.</summary>
        public UncouplingDecision Evaluate(string userName, double speedAtSeparation)
        {
            lock (lockObject)
            {
                UncouplingTrainAuthorityData train;
                // A missing name leaves train null, which Evaluate treats as not allowed with the
                // feature on.
                trains.TryGetValue(PlayerName.Normalised(userName), out train);
                return UncouplingRules.Evaluate(restricted, restrictedBy, restrictedUnixMs, train,
                    speedAtSeparation);
            }
        }

        /// <summary>The broadcast/carried representation. Each train's id comes from the given lookup,
        /// or is -1 without one.</summary>
        public UncouplingAuthorityData ToWire(Func<string, int> trainIdOf)
        {
            lock (lockObject)
            {
                UncouplingAuthorityData data = new UncouplingAuthorityData
                {
                    Restricted = restricted,
                    RestrictedBy = restrictedBy,
                    RestrictedUnixMs = restrictedUnixMs,
                    RestrictedByRole = restrictedByRole,
                    SessionUnixMs = SessionUnixMs
                };
                // Rows come in name order, so the same book always gives the same wire data. The
                // id lookup runs while the lock is held.
                foreach (UncouplingTrainAuthorityData entry in trains.Values.OrderBy(t => t.UserName, StringComparer.OrdinalIgnoreCase))
                {
                    UncouplingTrainAuthorityData copy = Copy(entry);
                    copy.TrainId = trainIdOf != null ? trainIdOf(entry.UserName) : -1;
                    data.Trains.Add(copy);
                }
                return data;
            }
        }

        private static UncouplingTrainAuthorityData Copy(UncouplingTrainAuthorityData entry)
        {
            // Null setter names become empty in the copy.
            return new UncouplingTrainAuthorityData
            {
                UserName = entry.UserName,
                TrainId = entry.TrainId,
                AllowUncouple = entry.AllowUncouple,
                AllowBy = entry.AllowBy ?? string.Empty,
                AllowUnixMs = entry.AllowUnixMs,
                FeatureEnabled = entry.FeatureEnabled,
                FeatureBy = entry.FeatureBy ?? string.Empty,
                FeatureUnixMs = entry.FeatureUnixMs
            };
        }
    }
}
