using System.Globalization;

namespace Multiplayer.Data
{
    /// <summary>
    /// The single rule for what an operator is called: a display name the
    /// server is holding wins; otherwise the user name, or a name made up
    /// from the client ID.
    /// </summary>
    public static class OperatorName
    {
        /// <summary>The held display name when there is one, otherwise <see cref="Key"/>.</summary>
        public static string Shown(string userName, string heldDisplayName, int clientId)
        {
            // Only a null or empty held name falls back; a held name of spaces is shown as it is.
            return string.IsNullOrEmpty(heldDisplayName) ? Key(userName, clientId) : heldDisplayName;
        }

        /// <summary>The user name, or "Operator" and the client ID when there is none.</summary>
        public static string Key(string userName, int clientId)
        {
            // Client 5 with no user name gives "Operator 5". The held name is never used here, so
            // the key stays the same across renames.
            return string.IsNullOrEmpty(userName) ? "Operator " + clientId.ToString(CultureInfo.InvariantCulture) : userName;
        }

        /// <summary>Both the shown name and the key at once.</summary>
        public static void Resolve(string userName, string heldDisplayName, int clientId, out string shown, out string key)
        {
            shown = Shown(userName, heldDisplayName, clientId);
            key = Key(userName, clientId);
        }
    }
}
