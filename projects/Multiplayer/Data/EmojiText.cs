namespace Multiplayer.Data
{
	/// <summary>The code points that only change the emoji before them and are never a character of their own.</summary>
	public static class EmojiText
	{
		/// <summary>Variation selectors, the zero width joiner, the keycap, skin tones and tag characters.</summary>
		public static bool IsCombiningModifier(int codePoint)
		{
			return codePoint >= 0xFE00 && codePoint <= 0xFE0F
				|| codePoint == 0x200D
				|| codePoint == 0x20E3
				|| codePoint >= 0x1F3FB && codePoint <= 0x1F3FF
				|| codePoint >= 0xE0020 && codePoint <= 0xE007F
				|| codePoint >= 0xE0100 && codePoint <= 0xE01EF;
		}

		/// <summary>True when the character that ends at <paramref name="end"/> (exclusive) is a combining modifier.</summary>
		public static bool EndsWithCombiningModifier(string text, int end)
		{
			if (text == null || end <= 0 || end > text.Length)
			{
				return false;
			}
			int start = end >= 2 && char.IsLowSurrogate(text[end - 1]) && char.IsHighSurrogate(text[end - 2]) ? end - 2 : end - 1;
			return !char.IsSurrogate(text[start]) || start == end - 2 ? IsCombiningModifier(char.ConvertToUtf32(text, start)) : false;
		}
	}
}
