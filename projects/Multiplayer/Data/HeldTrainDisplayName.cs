using System;
using System.Globalization;
using OpenBveApi.Interface;

namespace Multiplayer.Data
{
    /// <summary>
    /// The name under which an AI-controlled train is shown, and the rule
    /// for a name an operator may choose for theirs.
    /// </summary>
    public static class HeldTrainDisplayName
    {
        /// <summary>The indication every AI-controlled train carries.</summary>
        public const string Prefix = "AI: ";

        /// <summary>The name a detached consist is shown by, followed by its client ID.</summary>
        public const string DetachedPrefix = "Detached Consist ";

        /// <summary>The longest a chosen name may be, before the prefix is added.</summary>
        public const int MaxTextLength = 48;

        public static string ForDetachedConsist(int clientId)
        {
            // Client 7 gives "Detached Consist 7", with no AI prefix.
            return DetachedPrefix + clientId.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The name of the train left by an operator who has never named one:
        /// "AI: " and the operator's name.
        /// </summary>
        public static string ForDepartedPlayer(string userName, int clientId)
            => ForDepartedPlayer(userName, clientId, 0);

        /// <summary>
        /// <paramref name="attempt"/> 0 for the first train with this name;
        /// later ones are told apart by carrying the client ID as well.
        /// </summary>
        public static string ForDepartedPlayer(string userName, int clientId, int attempt)
        {
            // A blank or whitespace user name becomes "Player N"; any other is trimmed.
            string name = string.IsNullOrWhiteSpace(userName)
                ? "Player " + clientId.ToString(CultureInfo.InvariantCulture)
                : userName.Trim();
            if (attempt <= 0) return Prefix + Shorten(name, MaxTextLength);
            // Client 12 gives " (#12)" on attempt 1 and " (#12-3)" on attempt 3. The prefix is not
            // counted.
            string suffix = " (#" + clientId.ToString(CultureInfo.InvariantCulture) +
                            (attempt > 1 ? "-" + attempt.ToString(CultureInfo.InvariantCulture) : string.Empty) + ")";
            // The name is cut so that name and suffix fit in 48: an 8-character suffix leaves 40.
            // It never drops below 1, even when the suffix alone is longer.
            return Prefix + Shorten(name, Math.Max(1, MaxTextLength - suffix.Length)) + suffix;
        }

        /// <summary>
        /// Whether an operator may choose <paramref name="text"/> as a train name;
        /// <paramref name="refusal"/> says why not.
        /// </summary>
        public static bool IsAcceptable(string text, out string refusal)
        {
            // The check runs on the normalised text, the same form Format stores, so what is
            // accepted is what is shown.
            string normalised = PlayerName.Normalised(text);
            if (!PlayerName.IsAcceptable(normalised, MaxTextLength))
            {
                refusal = "A train name is 1 to " + MaxTextLength.ToString(CultureInfo.InvariantCulture) +
                          " characters long, and every one of them has to show as itself: no control characters, " +
                          "and none of the ones that show as nothing at all.";
                return false;
            }
            // This runs after the length check, so an over-long name gets the length refusal
            // first.
            if (IsReserved(normalised))
            {
                refusal = "The server writes the \"" + Prefix.TrimEnd() + "\" itself; type only the name " +
                          "that follows it.";
                return false;
            }
            refusal = null;
            return true;
        }

        /// <summary>True when the name already starts with the prefix.</summary>
        public static bool IsReserved(string name)
        {
            // The check uses "AI:" without its space and ignores case, so "ai:x" is refused too.
            // Null counts as empty and is not reserved.
            return (name == null ? string.Empty : name.Trim())
                .StartsWith(Prefix.TrimEnd(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True when <paramref name="displayName"/> is <paramref name="name"/>,
        /// with or without the prefix.
        /// </summary>
        public static bool Presents(string displayName, string name)
        {
            // Only name is trimmed; displayName is compared exactly as given, ignoring case.
            if (string.IsNullOrEmpty(displayName) || string.IsNullOrWhiteSpace(name)) return false;
            string trimmed = name.Trim();
            return string.Equals(displayName, trimmed, StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(displayName, Prefix + trimmed, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The display name for a chosen name: the prefix and the normalised text.</summary>
        public static string Format(string text)
        {
            return Prefix + PlayerName.Normalised(text);
        }

        /// <summary>
        /// Cuts <paramref name="name"/> to at most <paramref name="characters"/>
        /// characters, never splitting a surrogate pair.
        /// </summary>
        private static string Shorten(string name, int characters)
        {
            // A surrogate pair counts as one character; a lone surrogate counts as one on its own.
            // A limit of 0 gives an empty string.
            int count = 0;
            int position = 0;
            while (position < name.Length)
            {
                if (count == characters) return name.Substring(0, position);
                position += char.IsHighSurrogate(name[position]) && position + 1 < name.Length &&
                            char.IsLowSurrogate(name[position + 1]) ? 2 : 1;
                count++;
            }
            return name;
        }
    }
}
