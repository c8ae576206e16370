using System.Globalization;

namespace DorlaLix.Data;

/// <summary>
/// Helpers for rendering data strings in the tooltip.
/// Returns the text if it holds any visible character; otherwise it is
/// assumed to be broken glyphs and the fallback is used instead.
/// </summary>
public static class DisplayText
{
    public static string VisibleOr(string s, string fallback)
    {
        if (string.IsNullOrEmpty(s))
        {
            return fallback;
        }

        // Steps by code point, not by char, so a character outside the basic plane is judged as
        // one character.
        for (int i = 0; i < s.Length;)
        {
            // A spacing mark counts as visible and a non-spacing mark does not, so a lone matra
            // keeps the text but a lone accent falls back.
            switch (CharUnicodeInfo.GetUnicodeCategory(s, i))
            {
                case UnicodeCategory.SpacingCombiningMark:    // Hindi matras
                case UnicodeCategory.DecimalDigitNumber:      // Arabic-Indic digits
                case UnicodeCategory.LetterNumber:
                case UnicodeCategory.OtherNumber:
                    return s;
                case UnicodeCategory.NonSpacingMark:          // accents, Gurmukhi tone marks
                case UnicodeCategory.EnclosingMark:
                case UnicodeCategory.SpaceSeparator:
                case UnicodeCategory.LineSeparator:
                case UnicodeCategory.ParagraphSeparator:
                case UnicodeCategory.Control:
                case UnicodeCategory.Format:
                case UnicodeCategory.Surrogate:
                case UnicodeCategory.PrivateUse:
                case UnicodeCategory.OtherNotAssigned:
                    break;                                    // keep looking
                default:
                    return s;
            }
            // Skips both halves of a pair. A low surrogate checked alone would read as Surrogate.
            i += char.IsSurrogatePair(s, i) ? 2 : 1;
        }
        // Reached only when every code point is a mark, separator, control, format, surrogate,
        // private-use or unassigned.
        return fallback;
    }
}
