using System.Text;

namespace Garnorix.MailAi.Ai;

/// <summary>
/// Detection-safe characters removed before anything is sent, so a stray space inside an address cannot
/// hide it from masking and so prompts stay free of invisible instructions. Language letters, tabs
/// inside a table, and marks that carry meaning for an emoji or a fraction are never removed.
/// </summary>
internal static class HiddenCharacters
{
    /// <summary>Strip hidden characters. Returns the text and how many were removed.</summary>
    public static string Remove(string text, out int removed)
    {
        removed = 0;
        // Null becomes empty, and an empty string is returned as is, with nothing removed.
        if (string.IsNullOrEmpty(text))
        {
            return text ?? string.Empty;
        }

        // The builder is created only at the first removal, copying the text before it. If nothing
        // is removed, the original string is returned without allocating.
        StringBuilder? builder = null;
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            var step = 1;

            // A valid pair is tested as one code point and kept or removed whole. A lone surrogate
            // falls through to IsHidden and is kept.
            if (char.IsHighSurrogate(c) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]))
            {
                var code = char.ConvertToUtf32(c, text[i + 1]);
                step = 2;
                if (code is >= 0xE0000 and <= 0xE007F or >= 0xE0100 and <= 0xE01EF) // tag and variation selectors
                {
                    builder ??= new StringBuilder(text.Length).Append(text, 0, i);
                    removed++;
                    // This skips the low half, so removed counts one per code point.
                    i++;
                    continue;
                }
            }
            else if (IsHidden(c) && !(c == '\u200D' && i > 0 && i + 1 < text.Length && IsEmojiPart(text[i - 1]) && IsEmojiPart(text[i + 1])))
            {
                builder ??= new StringBuilder(text.Length).Append(text, 0, i);
                removed++;
                continue;
            }

            builder?.Append(text, i, step);
            i += step - 1;
        }

        return builder?.ToString() ?? text;
    }

    // A zero-width joiner between emoji halves, symbols or the emoji presentation selector joins one glyph.
    private static bool IsEmojiPart(char c) =>
        char.IsSurrogate(c) || c == '\uFE0F' || char.GetUnicodeCategory(c) == System.Globalization.UnicodeCategory.OtherSymbol;

    private static bool IsHidden(char c) => c switch
    {
        '\u00AD' or '\u034F' or '\u061C' or '\u115F' or '\u1160' or '\u17B4' or '\u17B5' or '\u180E'
            or '\u3164' or '\uFEFF' or '\uFFA0' => true,
        >= '\u200B' and <= '\u200F' => true, // zero widths, LRM, RLM
        >= '\u202A' and <= '\u202E' => true, // bidi overrides
        >= '\u2060' and <= '\u206F' => true, // word joiner, invisible operators, isolates and format marks
        >= '\uFFF9' and <= '\uFFFB' => true, // interlinear annotation
        _ when char.IsControl(c) => c is not '\t' and not '\n' and not '\r',
        _ => false,
    };
}
