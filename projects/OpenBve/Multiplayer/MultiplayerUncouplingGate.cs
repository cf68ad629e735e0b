using RouteManager2.MessageManager;
using OpenBveApi;
using OpenBveApi.Colors;
using Data = Multiplayer.Data;
using Diagnostics = Multiplayer.Diagnostics;

namespace OpenBve.Multiplayer
{
    /// <summary>Whether vehicles may be uncoupled on this client. Two postures: the dispatcher
    /// disabled the whole uncoupling feature, which refuses every command sent while it stands, or
    /// the feature is present and uncoupling is restricted to the trains the dispatcher authorised.</summary>
    internal static class MultiplayerUncouplingGate
    {
        /// <summary>The dispatcher has disabled the uncoupling feature: uncoupling is refused
        /// whatever the authorisation.</summary>
        internal static bool FeatureDisabled;
        internal const string DisabledMessage = "Uncoupling has been disabled by the dispatcher";
        /// <summary>This train is among those the dispatcher authorised to uncouple.</summary>
        internal static bool AllowUncouple;

        /// <summary>Whether vehicles may be uncoupled at all: the feature is enabled, and either
        /// uncoupling is unrestricted or this train is allowed to uncouple.</summary>
        internal static bool Authorized
        {
            get
            {
                return !FeatureDisabled && (!Restricted || AllowUncouple);
            }
        }

        /// <summary>Refuses an uncoupling command when the dispatcher has disabled the whole feature,
        /// telling the driver why. Returns whether the command was refused.</summary>
        internal static bool Refuses()
        {
            // Offline nothing is refused. Online, only a disabled feature refuses here, while the
            // per-train restriction is left to Authorized.
            if (Program.Connection == null || !FeatureDisabled)
            {
                return false;
            }
            MessageManager.AddMessage(DisabledMessage, MessageDependency.None, GameMode.Expert, MessageColor.Orange, 10.0);
            Program.FileSystem.AppendToLogFile("multiplayer: uncoupling refused: the Train Uncoupling Feature is disabled" + (string.IsNullOrEmpty(ChangedBy) ? "." : " by " + ChangedBy + "."), true);
            Diagnostics.MultiplayerTestMetrics.Emit("uncouple_refused", ("reason", DisabledMessage), ("by", ChangedBy ?? string.Empty));
            return true;
        }

        /// <summary>Notes the authority in a report and announces a change of the feature, naming who
        /// made it. The report covers every train; this client's entry is found by its train id or,
        /// failing that, by its login.</summary>
        internal static void Note(Data.UncouplingAuthorityData book, int ownId, string ownName)
        {
            if (book == null)
            {
                return;
            }
            Data.UncouplingTrainAuthorityData own = null;
            foreach (var train in book.Trains)
            {
                if (train == null)
                {
                    continue;
                }
                // && binds tighter than ||, so this matches a non-negative id or a
                // case-insensitive login. The first matching entry wins.
                if (ownId >= 0 && train.TrainId == ownId || !string.IsNullOrEmpty(ownName) && string.Equals(train.UserName, ownName, System.StringComparison.OrdinalIgnoreCase))
                {
                    own = train;
                    break;
                }
            }
            // Restriction and allowance are updated on every report, even when the feature state
            // is unchanged and nothing is announced.
            Restricted = book.Restricted;
            AllowUncouple = own != null && own.AllowUncouple;
            // With no entry for this train the feature counts as enabled, but AllowUncouple is
            // false, so uncoupling works only if the report is unrestricted.
            bool disabled = own != null && !own.FeatureEnabled;
            // Only a change of the feature is announced, so repeated identical reports stay
            // silent.
            if (disabled == FeatureDisabled)
            {
                return;
            }
            FeatureDisabled = disabled;
            // ChangedBy is recorded only on a change, so it names whoever last toggled the
            // feature.
            ChangedBy = own == null ? string.Empty : own.FeatureBy ?? string.Empty;
            MultiplayerMessages.Show(disabled ? DisabledMessage : "Uncoupling has been enabled by the dispatcher", disabled ? MessageColor.Orange : MessageColor.Green);
            Program.FileSystem.AppendToLogFile("multiplayer: the Train Uncoupling Feature is " + (disabled ? "disabled" : "enabled again") + (string.IsNullOrEmpty(ChangedBy) ? "." : " by " + ChangedBy + "."), true);
            Diagnostics.MultiplayerTestMetrics.Emit("uncoupling_feature", ("enabled", !disabled), ("by", ChangedBy));
        }

        internal static void Reset()
        {
            FeatureDisabled = false;
            ChangedBy = string.Empty;
            // Restricted with no allowance, so Authorized stays false until the first report
            // arrives.
            Restricted = true;
            AllowUncouple = false;
        }

        /// <summary>The login of the dispatcher who last changed whether the feature is enabled; empty
        /// while it has not been.</summary>
        internal static string ChangedBy = string.Empty;

        /// <summary>Whether the last report said uncoupling is restricted to authorised trains.</summary>
        internal static bool Restricted = true;
    }

    /// <summary>Applies the uncoupling authority whenever the server sends it.</summary>
    internal class UncouplingAuthorityCommand : ClientCommand
    {
        public UncouplingAuthorityCommand(Connection connection) : base(connection) { }

        public override void Invoke(Data.Packet packet)
        {
            var data = Data.PacketParser.Init(packet).GetData<Data.UncouplingAuthorityData>();
            // Reports are ignored before the connection has data, and in AI host mode.
            if (data == null || Connection.Data == null || Program.MultiplayerAiHostMode)
            {
                return;
            }
            // The login from the join result is preferred, and the configured user name is the
            // fallback when it is missing or empty.
            string login = Connection.LastJoinResult?.UserName;
            if (string.IsNullOrEmpty(login))
            {
                login = Interface.CurrentOptions?.MultiplayerUserName;
            }
            MultiplayerUncouplingGate.Note(data, Connection.Data.ID, login);
        }
    }
}
