using System;
using System.Globalization;
using System.Text;
using OpenBveApi.Interface;

namespace Multiplayer.Data
{
    /// <summary>
    /// What an operator's name may be, and what a name is worth as attribution.
    /// </summary>
    public static class PlayerName
    {
        /// <summary>The longest an operator's name may be.</summary>
        public const int MaxLength = 80;
        public const string SyntheticPrefix = "AI#";

        /// <summary>
        /// The name trimmed and in Unicode normalisation form C; the trimmed
        /// name when it cannot be normalised.
        /// </summary>
        public static string Normalised(string name)
        {
            if (string.IsNullOrEmpty(name)) return string.Empty;
            string trimmed = name.Trim();
            try
            {
                return trimmed.Normalize(NormalizationForm.FormC).Trim();
            }
            catch (ArgumentException)
            {
                return trimmed;
            }
        }

        /// <summary>
        /// True when every character of the name shows as itself, it is not only
        /// white space, and it is no longer than <paramref name="maxLength"/>.
        /// </summary>
        /// <param name="maxLength">The ceiling the caller is enforcing on its own count.</param>
        public static bool IsAcceptable(string name, int maxLength)
        {
            if (string.IsNullOrEmpty(name)) return false;
            int characters = 0;
            bool hasSubstance = false;
            for (int i = 0; i < name.Length; i++)
            {
                char c = name[i];
                if (char.IsLowSurrogate(c) && i > 0 && char.IsHighSurrogate(name[i - 1])) continue;
                if (!DrawsAsItself(name, i)) return false;
                if (!char.IsWhiteSpace(c)) hasSubstance = true;
                characters++;
            }
            return hasSubstance && characters <= maxLength;
        }

        /// <summary>
        /// True when the name is one of the generated forms, such as
        /// "Operator 17": a fallback word, a space and digits only.
        /// </summary>
        public static bool IsFallbackForm(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            string trimmed = name.Trim();
            foreach (string word in FallbackWords)
            {
                if (trimmed.Length <= word.Length + 1 ||
                    !trimmed.StartsWith(word, StringComparison.OrdinalIgnoreCase) || trimmed[word.Length] != ' ') continue;
                bool digits = true;
                for (int i = word.Length + 1; i < trimmed.Length; i++)
                    if (trimmed[i] < '0' || trimmed[i] > '9') { digits = false; break; }
                if (digits) return true;
            }
            return false;
        }

        /// <summary>True when the name starts with <see cref="SyntheticPrefix"/>.</summary>
        public static bool IsSynthetic(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            return name.Trim().StartsWith(SyntheticPrefix, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The generated driver name of a spawned train.</summary>
        public static string ForSpawnedTrain(int trainId) =>
            SyntheticPrefix + trainId.ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// The normalised name when it is acceptable, otherwise empty.
        /// </summary>
        public static string Attribution(string name)
        {
            string normalised = Normalised(name);
            return IsAcceptable(normalised, MaxLength) ? normalised : string.Empty;
        }

        /// <summary>
        /// True when the character at <paramref name="index"/> is shown as itself.
        /// </summary>
        public static bool DrawsAsItself(string name, int index)
        {
            UnicodeCategory category = CharUnicodeInfo.GetUnicodeCategory(name, index);
            if (category == UnicodeCategory.EnclosingMark ||
                category == UnicodeCategory.SpaceSeparator && name[index] != ' ' ||
                category > UnicodeCategory.SpaceSeparator && category <= UnicodeCategory.Surrogate ||
                category == UnicodeCategory.OtherNotAssigned) return false;
            int codePoint = char.ConvertToUtf32(name, index);
            return !EmojiText.IsCombiningModifier(codePoint) && !DrawsAsNothing(codePoint);
        }

        /// <summary>
        /// True for the code points that are drawn as nothing at all.
        /// </summary>
        private static bool DrawsAsNothing(int codePoint)
        {
            switch (codePoint)
            {
                case 0x034F: // combining grapheme joiner
                case 0x1160: // Hangul jungseong filler
                case 0x115F: // Hangul choseong filler
                case 0x17B4: // Khmer vowel inherent AQ
                case 0x17B5: // Khmer vowel inherent AA
                case 0x2800: // braille pattern blank
                case 0x3164: // Hangul filler
                case 0xFFA0: // halfwidth Hangul filler
                    return true;
                default:
                    return codePoint >= 0x180B && codePoint <= 0x180F; // Mongolian free variation selectors and vowel separator
            }
        }

        private static readonly string[] FallbackWords = { "Operator", "Player", "Train" };
    }
}
