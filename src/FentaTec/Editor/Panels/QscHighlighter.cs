/*
 * Splits one line of QvmScript into coloured spans, taking one token per pass from left to right.
 * A comment ends the scan, strings and numbers always get a span, and words get one only as
 * keywords, calls or constant-style names. Anything else gets no span and keeps the editor's
 * default colour.
 */
using FentaTec.Core.Graphics;
using FentaTec.Scripting.Qsc;
using FentaTec.UI.Editor.Theme;
using FentaTec.UI.Editor.Widgets;

namespace FentaTec.Editor.Panels;

/// <summary>Colours one line of QvmScript, in the theme's syntax colours.</summary>
internal static class QscHighlighter
{
    /// <returns>the spans, in order, over the characters of <paramref name="line"/></returns>
    public static IReadOnlyList<CodeSpan> Line(EditorTheme theme, string line)
    {
        List<CodeSpan> spans = [];
        int i = 0;
        while (i < line.Length)
        {
            char c = line[i];
            int start = i;

            // a comment runs to the end of the line
            if (c == '/' && i + 1 < line.Length && (line[i + 1] is '*' or '/'))
            {
                spans.Add(new CodeSpan(i, line.Length - i, theme.SyntaxComment));
                break;
            }

            if (c == '"')
            {
                i++;
                while (i < line.Length && line[i] != '"')
                {
                    // A backslash skips the character after it, so an escaped quote does not end
                    // the string: in "a\"b" the scan visits 1, 2, 4, 5 and stops at the closing
                    // quote at 5.
                    i += line[i] == '\\' ? 2 : 1;
                }

                // The clamp covers an unclosed string and a trailing backslash, which leave i at
                // or past the length.
                i = Math.Min(line.Length, i + 1);
                spans.Add(new CodeSpan(start, i - start, theme.SyntaxString));
                continue;
            }

            if (char.IsAsciiDigit(c) || (c == '.' && i + 1 < line.Length && char.IsAsciiDigit(line[i + 1])))
            {
                // A sign joins only right after E or e, so 1.5e-3+x colours 1.5e-3 and stops at
                // the plus; the first character is never a sign, so line[i - 1] stays in range.
                while (i < line.Length
                    && (char.IsAsciiLetterOrDigit(line[i]) || line[i] is '+' or '-' or '.')
                    && !((line[i] == '+' || line[i] == '-')
                        && line[i - 1] is not ('E' or 'e')))
                {
                    i++;
                }

                spans.Add(new CodeSpan(start, i - start, theme.SyntaxNumber));
                continue;
            }

            if (QscLexer.IsIdentifierStart(c))
            {
                while (i < line.Length && QscLexer.IsIdentifierPart(line[i]))
                {
                    i++;
                }

                string word = line[start..i];
                int next = i;
                while (next < line.Length && line[next] == ' ')
                {
                    next++;
                }

                // Keywords are tested first, so "if (" stays a keyword and is not coloured as a
                // call.
                Bgra32? colour = word switch
                {
                    "if" or "else" or "while" => theme.SyntaxKeyword,
                    _ when next < line.Length && line[next] == '(' => theme.SyntaxFunction,
                    _ when IsConstantName(word) => theme.SyntaxConstant,
                    _ => null,
                };

                if (colour is { } bgra)
                {
                    spans.Add(new CodeSpan(start, i - start, bgra));
                }

                continue;
            }

            i++;
        }

        return spans;
    }

    // GW_FALLING, MPF_PIXEL: upper case, with digits and underline
    private static bool IsConstantName(string word)
    {
        return word.Length > 1 && word.All(c => char.IsAsciiLetterUpper(c) || char.IsAsciiDigit(c) || c == '_');
    }
}
