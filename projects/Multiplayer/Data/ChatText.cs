using System;
using System.Collections.Generic;
using OpenBveApi.Interface;

namespace Multiplayer.Data
{
	/// <summary>Editing, shortening and wrapping of chat text without splitting surrogate pairs.</summary>
	public static class ChatText
	{
		/// <summary>
		/// maxCodeUnits counts UTF-16 code units. A high surrogate needs room for its low half too:
		/// with a limit of 10 and 9 used, a high surrogate is refused.
		/// </summary>
		public static string AppendCharacter(string current, char c, int maxCodeUnits)
		{
			if (current == null)
			{
				current = string.Empty;
			}

			if (char.IsLowSurrogate(c))
			{
				// The second half of a pair is only kept when its first half made it in.
				bool pairStarted = current.Length > 0 && char.IsHighSurrogate(current[current.Length - 1]);
				// No length check is needed here, because the high surrogate already reserved this
				// unit.
				return pairStarted ? current + c : current;
			}

			int needed = char.IsHighSurrogate(c) ? 2 : 1;
			return current.Length + needed <= maxCodeUnits ? current + c : current;
		}

		public static string RemoveLastCharacter(string text)
		{
			if (string.IsNullOrEmpty(text))
			{
				return text ?? string.Empty;
			}

			int end = text.Length;
			// Trailing units that EmojiText.EndsWithCombiningModifier reports are removed first,
			// so the modifier and its base character go together.
			while (end > 0 && EmojiText.EndsWithCombiningModifier(text, end))
			{
				end -= LastCharacterLength(text.Substring(0, end));
			}

			if (end == 0)
			{
				return string.Empty;
			}

			return text.Substring(0, end - LastCharacterLength(text.Substring(0, end)));
		}

		public static string TruncateToCodeUnits(string text, int maxCodeUnits)
		{
			if (maxCodeUnits <= 0)
			{
				return string.Empty;
			}

			if (string.IsNullOrEmpty(text) || text.Length <= maxCodeUnits)
			{
				return text ?? string.Empty;
			}

			int cut = maxCodeUnits;
			// Cutting after a lone high surrogate would leave half a pair, so the cut moves back
			// one unit.
			if (char.IsHighSurrogate(text[cut - 1]))
			{
				cut--;
			}

			return text.Substring(0, cut);
		}

		public static int LastCharacterLength(string text)
		{
			if (string.IsNullOrEmpty(text))
			{
				return 0;
			}

			int length = text.Length;
			bool isPair = length >= 2
				&& char.IsLowSurrogate(text[length - 1])
				&& char.IsHighSurrogate(text[length - 2]);
			return isPair ? 2 : 1;
		}

		/// <summary>Length of the longest start of <paramref name="text"/> that measures no wider than <paramref name="maxWidth"/>.</summary>
		public static int LongestPrefixThatFits(string text, Func<string, double> measure, double maxWidth)
		{
			if (string.IsNullOrEmpty(text) || measure == null || maxWidth <= 0.0)
			{
				return 0;
			}

			if (measure(text) <= maxWidth)
			{
				return text.Length;
			}

			int low = 0;
			int high = text.Length;
			while (low < high)
			{
				// Rounding up makes low = middle always advance. With low 3 and high 4, middle is
				// 4, not 3, so the loop cannot stall.
				int middle = low + (high - low + 1) / 2;
				if (measure(text.Substring(0, middle)) <= maxWidth)
				{
					low = middle;
				}
				else
				{
					high = middle - 1;
				}
			}

			// The measured prefix may end on half a pair; it is trimmed back to a whole character.
			if (low > 0 && char.IsHighSurrogate(text[low - 1]))
			{
				low--;
			}

			return low;
		}

		/// <summary>
		/// Breaks text into at most <paramref name="maxLines"/> lines, preferring a space in the second half
		/// of a line, and ends the last line with an ellipsis when text is left over.
		/// </summary>
		public static List<string> Wrap(string text, Func<string, double> measure, double maxWidth, int maxLines)
		{
			List<string> lines = new List<string>();
			if (string.IsNullOrEmpty(text) || measure == null || maxWidth <= 0.0 || maxLines <= 0)
			{
				lines.Add(string.Empty);
				return lines;
			}

			string rest = text;
			while (rest.Length > 0 && lines.Count < maxLines)
			{
				int fits = LongestPrefixThatFits(rest, measure, maxWidth);
				if (fits >= rest.Length)
				{
					lines.Add(rest);
					rest = string.Empty;
					break;
				}

				if (fits == 0)
				{
					// Not even one character fits. Stopping here prevents an endless loop; the
					// leftover text becomes an ellipsis, or the result is a single empty line if
					// nothing was added.
					break;
				}

				int cut = fits;
				if (!char.IsWhiteSpace(rest[fits]))
				{
					int space = rest.LastIndexOf(' ', fits - 1);
					// A space is only used if it lies in the second half. For example, with 20
					// units fitting, a space at 6 is ignored and the line is cut hard at 20.
					if (space > 0 && space >= fits / 2)
					{
						cut = space;
					}
				}

				lines.Add(rest.Substring(0, cut).TrimEnd());
				rest = rest.Substring(cut).TrimStart();
			}

			if (rest.Length > 0 && lines.Count > 0)
			{
				int lastIndex = lines.Count - 1;
				string lastLine = lines[lastIndex];
				// Characters are dropped until the text plus the ellipsis fits; in the worst case
				// the line becomes just "…".
				while (lastLine.Length > 0 && measure(lastLine + "…") > maxWidth)
				{
					lastLine = RemoveLastCharacter(lastLine);
				}

				lines[lastIndex] = lastLine + "…";
			}

			if (lines.Count == 0)
			{
				lines.Add(string.Empty);
			}

			return lines;
		}
	}
}
