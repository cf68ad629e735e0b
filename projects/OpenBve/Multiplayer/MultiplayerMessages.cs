using System.Collections.Generic;
using Multiplayer.Diagnostics;
using RouteManager2.MessageManager;
using OpenBveApi;
using OpenBveApi.Colors;

namespace OpenBve.Multiplayer
{
    /// <summary>Shows multiplayer notices: by default each notice displays for fifteen seconds; some
    /// are shown briefly, and some last until the train moves.</summary>
    internal static class MultiplayerMessages
    {
        internal const double DisplaySeconds = 15.0;
        /// <summary>How long a brief notice is shown.</summary>
        internal const double BriefSeconds = 10.0;

        internal static void Show(string text, MessageColor color)
        {
            MessageManager.AddMessage(text, MessageDependency.None, GameMode.Expert, color, DisplaySeconds);
        }

        /// <summary>Shows a notice for ten seconds.</summary>
        internal static void ShowBriefly(string text, MessageColor color)
        {
            MessageManager.AddMessage(text, MessageDependency.None, GameMode.Expert, color, BriefSeconds);
        }

        /// <summary>Shows a notice until the train moves.</summary>
        internal static void ShowUntilMoving(string text, MessageColor color)
        {
            // An infinite timeout leaves removal to the speed dependency, so the notice stays
            // until the train moves or ClearHoldNotices withdraws it.
            MessageManager.AddMessage(text, MessageDependency.Speed, GameMode.Expert, color, double.PositiveInfinity);
            Noted(text, double.PositiveInfinity);
        }

        /// <summary>Shows a notice tied to the train moving, for fifteen seconds.</summary>
        internal static void ShowUntilMovingOrFor(string text, MessageColor color)
        {
            MessageManager.AddMessage(text, MessageDependency.Speed, GameMode.Expert, color, DisplaySeconds);
            Noted(text, DisplaySeconds);
        }

        /// <summary>Withdraws every notice still waiting on the train to move.</summary>
        internal static void ClearHoldNotices()
        {
            var cleared = 0;
            foreach (var message in MessageManager.TextualMessages)
            {
                // Only speed-tied notices with time left are touched. Ones already expired or
                // withdrawn are skipped, so a repeat call counts nothing twice.
                if (message is MessageManager.GameMessage gameMessage && gameMessage.Depencency == MessageDependency.Speed && gameMessage.Timeout > 0.0)
                {
                    // A timeout pushed below zero lets the message manager sweep the notice out.
                    gameMessage.Timeout = -1.0;
                    cleared++;
                }
            }
            // The metric is emitted only when something was actually withdrawn.
            if (cleared > 0)
            {
                MultiplayerTestMetrics.Emit("notices_cleared", ("count", cleared));
            }
        }

        /// <summary>The texts of the notices currently on screen.</summary>
        internal static List<string> OnScreen()
        {
            var lines = new List<string>();
            foreach (var message in MessageManager.TextualMessages)
            {
                // Notices queued for removal or past their timeout are left out, even while they
                // are still in the list.
                if (message is MessageManager.GameMessage gameMessage && !gameMessage.QueueForRemoval && gameMessage.Timeout > 0.0)
                {
                    lines.Add(gameMessage.InternalText);
                }
            }
            return lines;
        }

        private static void Noted(string text, double seconds)
        {
            // Infinity is reported as -1 so the metric stays a finite number, and a null text is
            // logged as empty.
            MultiplayerTestMetrics.Emit("notice_shown", ("text", text ?? string.Empty), ("seconds", double.IsInfinity(seconds) ? -1.0 : seconds));
        }
    }
}
