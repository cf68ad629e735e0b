/*
 * Checks run IDs, call signs and timetable ids against their length limits. Each check normalises
 * the text with PlayerName and returns null when the text is acceptable, or a refusal sentence
 * otherwise.
 */
using System.Globalization;

namespace Multiplayer.Data
{
    public static class SpawnService
    {
        public const int MaxRunIdLength = 16;
        public const int MaxCallSignLength = 24;
        public const int MaxTimetableLength = 64;

        public static string Normalised(string text)
        {
            return PlayerName.Normalised(text);
        }

        public static string RunIdRefusal(string text)
        {
            return Refusal(text, MaxRunIdLength, "A run ID");
        }

        public static string CallSignRefusal(string text)
        {
            return Refusal(text, MaxCallSignLength, "A call sign");
        }

        public static string TimetableRefusal(string text)
        {
            return Refusal(text, MaxTimetableLength, "A timetable's id");
        }

        /// <summary>
        /// Text that normalises to empty is accepted, so a blank field is never refused. The
        /// refusal states the limit, for example "A call sign is up to 24 characters long, …".
        /// </summary>
        private static string Refusal(string text, int maxLength, string what)
        {
            string normalised = Normalised(text);
            if (normalised.Length == 0) return null;
            if (PlayerName.IsAcceptable(normalised, maxLength)) return null;
            return what + " is up to " + maxLength.ToString(CultureInfo.InvariantCulture)
                + " characters long, and every one of them has to show as itself: no control characters, and none of the ones"
                + " that show as nothing at all.";
        }
    }
}
