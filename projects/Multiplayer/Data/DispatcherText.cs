/*
 * Builds and reads the text formats used in dispatcher messages. A chat line is an order type that
 * starts with "[" and has the form "[speaker|id]: text". FormatChatHeader writes that form,
 * TryParseChatHeader reads it back, and FitsInChatHeader tells whether a speaker name will survive
 * the round trip. Reason turns free text into one line of at most MaxReasonLength characters.
 */
using System;
using System.Globalization;
using System.Text;

namespace Multiplayer.Data
{
    public static class DispatcherText
    {
        /// <summary>
        /// This limit counts UTF-16 code units, so a surrogate pair counts as two.
        /// </summary>
        public const int MaxReasonLength = 200;

        public const string ChatMark = "[";

        public static bool IsChat(string orderType)
        {
            return orderType != null && orderType.StartsWith(ChatMark, StringComparison.Ordinal);
        }

        public static string ForConnection(int clientId)
        {
            return "Dispatcher #" + clientId.ToString(CultureInfo.InvariantCulture);
        }

        public static bool TryParseChatHeader(string orderType, out string speaker, out int virtualId, out string text)
        {
            // The out values are set before any early return, so a false result still leaves empty
            // strings and -1.
            speaker = string.Empty;
            virtualId = -1;
            text = string.Empty;
            if (!IsChat(orderType))
            {
                return false;
            }
            // The first ']' ends the header, which is why FitsInChatHeader rejects names with
            // brackets or bars. Example: "[Ann|3]: hi" gives head "Ann|3" and text "hi".
            int close = orderType.IndexOf(']');
            if (close < 0)
            {
                return false;
            }
            string head = orderType.Substring(1, close - 1);
            int i = close + 1;
            // This skips the ": " separator, and any colons or spaces at the start of the text
            // itself go with it.
            while (i < orderType.Length && (orderType[i] == ':' || orderType[i] == ' '))
            {
                i++;
            }
            text = orderType.Substring(i);
            int bar = head.IndexOf('|');
            int parsed;
            // A header with no '|', or with a non-numeric tail after it, is taken whole as the
            // speaker. For example, "[Ann|x]" gives speaker "Ann|x" and id -1.
            if (bar >= 0 && int.TryParse(head.Substring(bar + 1), out parsed))
            {
                speaker = head.Substring(0, bar);
                virtualId = parsed;
            }
            else
            {
                speaker = head;
                virtualId = -1;
            }
            return true;
        }

        public static string FormatChatHeader(string speaker, int virtualId, string text)
        {
            // A negative id writes no "|id" part, so parsing the result gives -1 back.
            string tag = virtualId >= 0 ? "|" + virtualId.ToString(CultureInfo.InvariantCulture) : string.Empty;
            return "[" + (speaker ?? string.Empty) + tag + "]: " + (text ?? string.Empty);
        }

        public static bool FitsInChatHeader(string name)
        {
            return name != null && name.IndexOf('[') < 0 && name.IndexOf(']') < 0 && name.IndexOf('|') < 0;
        }

        public static string Reason(string reason)
        {
            if (string.IsNullOrEmpty(reason))
            {
                return string.Empty;
            }
            StringBuilder clean = new StringBuilder(Math.Min(reason.Length, MaxReasonLength + 1));
            bool space = false;
            for (int i = 0; i < reason.Length; i++)
            {
                char c = reason[i];

                if (char.IsWhiteSpace(c) || char.IsControl(c)
                    || c == '\u0085' || c == '\u2028' || c == '\u2029')
                {
                    // Runs of whitespace or control characters become one pending space, written
                    // only before a later kept character. Leading and trailing runs are dropped,
                    // so "  a\n\n b " gives "a b".
                    space = clean.Length > 0;
                    continue;
                }

                // A surrogate pair is judged and kept as one unit, so the length cap never splits
                // it.
                bool pair = char.IsHighSurrogate(c) && i + 1 < reason.Length && char.IsLowSurrogate(reason[i + 1]);
                bool draw = PlayerName.DrawsAsItself(reason, i);
                if (pair)
                {
                    i++;
                }

                if (!draw)
                {
                    continue;
                }

                int cost = (space ? 1 : 0) + (pair ? 2 : 1);
                // This stops at the first character that would pass the limit instead of skipping
                // it, so the result is always a prefix of the fully cleaned text.
                if (clean.Length + cost > MaxReasonLength)
                {
                    break;
                }

                if (space)
                {
                    clean.Append(' ');
                    space = false;
                }
                clean.Append(c);
                if (pair)
                {
                    clean.Append(reason[i]);
                }
            }
            return clean.ToString();
        }
    }
}
