using System;
using System.Collections.Generic;

namespace Multiplayer.Data
{
    /// <summary>
    /// Turns a held-train snapshot into at most one notice, with the memory
    /// that keeps a repeated snapshot from repeating the notice.
    /// </summary>
    public sealed class HeldTrainNotices
    {
        /// <param name="data">An absent record names nothing, so there is
        /// nothing to be said about it.</param>
        /// <returns>A line to be shown, or null.</returns>
        public string Notice(HeldTrainData data)
        {
            if (data == null) return null;
            switch (data.State)
            {
                case HeldTrainState.Awaiting:
                    // An Awaiting snapshot marks the client as left, so the next Kept one is
                    // reported as the AI taking over.
                    left.Add(data.ClientId);
                    return null;
                case HeldTrainState.Kept:
                    string displayName = data.DisplayName ?? string.Empty;
                    // Recorded whether or not it is worth saying, so a later
                    // rename can be reported against it.
                    bool hadRecord = shownAs.TryGetValue(data.ClientId, out string previousName);
                    shownAs[data.ClientId] = displayName;
                    // Remove is true only once per Awaiting, so a repeated Kept snapshot does not
                    // repeat the takeover line.
                    if (left.Remove(data.ClientId))
                    {
                        string who = string.IsNullOrEmpty(data.UserName)
                            ? "Player" + data.ClientId
                            : data.UserName;
                        return displayName.Length == 0
                            ? "The AI is now driving the train " + who + " left."
                            : "The AI is now driving the train " + who + " left. It is shown as " + displayName + ".";
                    }
                    // A rename is reported only against an earlier record, when both names are
                    // non-empty and differ ordinally, so a change of case counts.
                    return hadRecord && previousName.Length > 0 &&
                           displayName.Length > 0 &&
                           !string.Equals(previousName, displayName, StringComparison.Ordinal)
                        ? previousName + " is now shown as " + displayName + "."
                        : null;
                default:
                    // Any other state drops both memories, so a later Kept is not taken for a
                    // rename.
                    Forget(data.ClientId);
                    return null;
            }
        }

        /// <summary>Drops what is remembered about one client ID.</summary>
        public void Forget(int clientId)
        {
            left.Remove(clientId);
            shownAs.Remove(clientId);
        }

        /// <summary>Drops everything remembered.</summary>
        public void Clear()
        {
            left.Clear();
            shownAs.Clear();
        }

        private readonly HashSet<int> left = new HashSet<int>();
        private readonly Dictionary<int, string> shownAs = new Dictionary<int, string>();
    }
}
