/*
 * Rewrites a string so that it fits on one log line, turning backslashes, CR, LF, tab, the Unicode
 * line and paragraph separators and any other control character into visible backslash escapes.
 * The backslash itself is doubled, so an escape sequence can be told apart from literal text that
 * merely looks like one. A string with nothing to escape is returned as the same instance, with no
 * allocation.
 */
using System.Globalization;
using System.Text;

namespace Multiplayer.Diagnostics
{
    /// <summary>Keeps every diagnostic log record on one physical line.</summary>
    public static class LogText
    {
        public static string OneLine(string text)
        {
            // Null becomes an empty string; an empty string is returned unchanged.
            if (string.IsNullOrEmpty(text)) return text ?? string.Empty;
            StringBuilder result = null;
            for (int i = 0; i < text.Length; i++)
            {
                char value = text[i];
                string escaped = Escape(value);
                if (escaped == null)
                {
                    if (result != null) result.Append(value);
                    continue;
                }
                // The builder is created only at the first character that needs escaping, and it
                // is seeded with the clean prefix that was skipped so far.
                if (result == null)
                {
                    result = new StringBuilder(text.Length + 8);
                    result.Append(text, 0, i);
                }
                result.Append(escaped);
            }
            return result == null ? text : result.ToString();
        }

        private static string Escape(char value)
        {
            switch (value)
            {
                case '\\': return "\\\\";
                case '\r': return "\\r";
                case '\n': return "\\n";
                case '\t': return "\\t";
                case '\u0085': return "\\u0085";
                case '\u2028': return "\\u2028";
                case '\u2029': return "\\u2029";
                default:
                    return char.IsControl(value) ? "\\u" + ((int)value).ToString("X4", CultureInfo.InvariantCulture) : null;
            }
        }
    }
}
