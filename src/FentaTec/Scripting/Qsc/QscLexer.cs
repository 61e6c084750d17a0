/*
 * Splits QSC source into tokens in one forward pass over a string, tracking line and column as it
 * goes. ReadAll calls Next until an End token appears. Next skips whitespace and comments, records
 * the position, then picks an identifier, number, string or operator reader from the first
 * character, and each reader advances the shared offset past what it consumed. The line count and
 * line start change only where SkipTrivia crosses a newline, and every token position is derived
 * from them. Text that fits no token stops lexing with a QscParseException that carries the
 * position.
 */
using System.Globalization;
using System.Text;

namespace FentaTec.Scripting.Qsc;

/// <summary>Turns QSC source text into a stream that ends in an <see cref="QscTokenKind.End" />.</summary>
public sealed class QscLexer
{
    private readonly string _source;
    /// <summary>
    /// Index of the next unread character. The readers only move it forward, except when ReadNumber
    /// steps back from an exponent that has no digits.
    /// </summary>
    private int _offset;
    /// <summary>
    /// Offset of the first character of the current line, so a column is the distance from it plus
    /// one.
    /// </summary>
    private int _lineStart;
    /// <summary>
    /// One-based line count, raised once for each '\n' that SkipTrivia crosses, whether between
    /// tokens or inside a block comment.
    /// </summary>
    private int _line = 1;

    /// <summary>Initializes a new instance of the <see cref="QscLexer" /> class.</summary>
    /// <param name="source">QSC source text.</param>
    /// <exception cref="ArgumentNullException"><paramref name="source" />is <see langword="null" />.</exception>
    public QscLexer(string source)
    {
        ArgumentNullException.ThrowIfNull(source);
        _source = source;
    }

    /// <summary>Gets a value indicating whether a character may continue an identifier.</summary>
    /// <param name="c">The candidate character.</param>
    /// <remarks>ASCII letters, digits, '.' and '_'.</remarks>
    public static bool IsIdentifierPart(char c) => char.IsAsciiLetterOrDigit(c) || c is '.' or '_';

    /// <summary>Gets a value indicating whether a character may begin an identifier.</summary>
    /// <param name="c">The candidate character.</param>
    public static bool IsIdentifierStart(char c) => char.IsAsciiLetter(c) || c == '_';

    /// <summary>Reads the whole input at once, including the final <see cref="QscTokenKind.End" />.</summary>
    public List<QscToken> ReadAll()
    {
        // The End token is added before the loop stops, so the list always ends in End and an
        // empty source yields just that one token.
        var tokens = new List<QscToken>();
        QscToken current;
        do
        {
            current = Next();
            tokens.Add(current);
        }
        while (current.Kind != QscTokenKind.End);
        return tokens;
    }

    private QscToken Next()
    {
        // Trivia is skipped first so the recorded start is the token's first real character, and
        // so trailing blanks or comments still lead to End.
        SkipTrivia();
        var start = Here;
        if (_offset >= _source.Length)
        {
            // End carries the position after all trailing trivia, and the parser reports that
            // position when input stops too soon.
            return new QscToken(QscTokenKind.End, string.Empty, 0, 0, start);
        }

        var current = _source[_offset];
        // The identifier check comes before the number check, so '.' can continue a name but never
        // start one: 'x.5' is one identifier while '.5' is a number.
        if (IsIdentifierStart(current))
        {
            var begin = _offset;
            while (_offset < _source.Length && IsIdentifierPart(_source[_offset]))
            {
                _offset++;
            }
            return new QscToken(QscTokenKind.Identifier, _source[begin.._offset], 0, 0, start);
        }

        // A leading '.' counts as a number only when a digit follows it, so a lone '.' falls
        // through to the operator table, matches nothing there and is rejected.
        if (char.IsAsciiDigit(current) || (current == '.' && _offset + 1 < _source.Length && char.IsAsciiDigit(_source[_offset + 1])))
        {
            return ReadNumber(start);
        }

        if (current == '"')
        {
            return ReadString(start);
        }

        // Operators are tried in table order with an ordinal prefix compare, and the first match
        // wins; near the end of the source a longer operator simply fails to match.
        foreach (string operation in Operators)
        {
            if (string.CompareOrdinal(_source, _offset, operation, 0, operation.Length) == 0)
            {
                _offset += operation.Length;
                return new QscToken(QscTokenKind.Punctuation, operation, 0, 0, start);
            }
        }
        throw new QscParseException(start, $"unexpected character '{current}'");
    }

    // Integers are 32-bit: a hexadecimal value has to fit 32 bits, and a decimal one may reach
    // 2147483648 so that a negated minimum can be written. A real takes a '.' and/or an exponent
    // and must be a finite 'Single'.
    private QscToken ReadNumber(QscSourcePosition at)
    {
        var begin = _offset;
        var real = false;

        // The check needs a character after the '0', so a bare '0' at the end of the source stays
        // decimal.
        if (_source[_offset] == '0' && _offset + 1 < _source.Length && _source[_offset + 1] is 'X' or 'x')
        {
            _offset += 2;
            while (_offset < _source.Length && char.IsAsciiHexDigit(_source[_offset]))
            {
                _offset++;
            }

            var hexadecimal = _source[begin.._offset];
            // Only the digits after the prefix are parsed, as unsigned, so '0x' with no digits and
            // any value above 0xFFFFFFFF are both refused.
            if (!uint.TryParse(_source.AsSpan((begin + 2).._offset), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var value))
            {
                throw new QscParseException(at, $"'{hexadecimal}' is not a 32-bit hexadecimal number");
            }
            // The token keeps the prefixed spelling as its text and the parsed bits as its int
            // value.
            return new QscToken(QscTokenKind.Integer, hexadecimal, (int)value, 0, at);
        }

        while (_offset < _source.Length && char.IsAsciiDigit(_source[_offset]))
        {
            _offset++;
        }

        // A '.' after the digits marks the literal as real and consumes any digits that follow it.
        if (_offset < _source.Length && _source[_offset] == '.')
        {
            real = true;
            _offset++;
            while (_offset < _source.Length && char.IsAsciiDigit(_source[_offset]))
            {
                _offset++;
            }
        }

        if (_offset < _source.Length && _source[_offset] is 'E' or 'e')
        {
            // The offset of 'e' is saved so an exponent with no digits can be given back: '2e+x'
            // reads as the integer 2, then the identifier 'e', then '+'.
            var after = _offset;
            _offset++;
            if (_offset < _source.Length && _source[_offset] is '+' or '-')
            {
                _offset++;
            }

            if (_offset < _source.Length && char.IsAsciiDigit(_source[_offset]))
            {
                real = true;
                while (_offset < _source.Length && char.IsAsciiDigit(_source[_offset]))
                {
                    _offset++;
                }
            }
            else
            {
                _offset = after;
            }
        }

        var text = _source[begin.._offset];

        if (real)
        {
            // A literal too large for 'Single' parses as infinity, so finiteness is checked too.
            if (!float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) || !float.IsFinite(value))
            {
                throw new QscParseException(at, $"'{text}' is not a 32-bit real");
            }
            return new QscToken(QscTokenKind.Real, text, 0, value, at);
        }

        // NumberStyles.None admits digits alone, so no sign, blank or separator gets through.
        // Values beyond uint fail the parse, values from 2147483649 up fail the bound, and both
        // give the same message.
        if (!uint.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var magnitude) || magnitude > (uint)int.MaxValue + 1U)
        {
            throw new QscParseException(at, $"'{text}' does not fit a 32-bit integer");
        }
        return new QscToken(QscTokenKind.Integer, text, (int)magnitude, 0, at);
    }

    private QscToken ReadString(QscSourcePosition at)
    {
        var text = new StringBuilder();
        // Steps over the opening quote; the token position still points at it.
        _offset++;
        char current;
        while (true)
        {
            // A raw newline or the end of the source before the closing quote is an error, so a
            // string never spans lines.
            if (_offset >= _source.Length || _source[_offset] == '\n')
            {
                throw new QscParseException(at, "a string literal is not closed on its line");
            }
            current = _source[_offset++];
            if (current == '"')
            {
                return new QscToken(QscTokenKind.String, text.ToString(), 0, 0, at);
            }
            if (current != '\\')
            {
                text.Append(current);
                continue;
            }

            // A backslash as the very last character of the source cannot start an escape.
            if (_offset >= _source.Length)
            {
                throw new QscParseException(at, "a string literal ends in the middle of an escape");
            }
            current = _source[_offset++];
            switch (current)
            {
                case 'n':
                    text.Append('\n');
                    continue;
                case 'r':
                    text.Append('\r');
                    continue;
                case 't':
                    text.Append('\t');
                    continue;
                // '\x' takes exactly the next two hex characters as one char code, so '\x41'
                // appends code 0x41 and skips both digits. If the guard fails, the switch falls to
                // the unknown-escape error.
                case 'x' when _offset + 2 <= _source.Length && int.TryParse(_source.AsSpan(_offset, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var coded):
                    text.Append((char)coded);
                    _offset += 2;
                    continue;
                case '"':
                case '\\':
                    text.Append(current);
                    continue;
                default:
                    throw new QscParseException(at, $"unknown escape '\\{current}' in a string literal");
            }
        }
    }

    /// <summary>
    /// Loops until a character that starts none of newline, whitespace or comment, so runs of mixed
    /// blanks and comments collapse into one skip.
    /// </summary>
    private void SkipTrivia()
    {
        while (_offset < _source.Length)
        {
            var current = _source[_offset];
            // '\n' is tested before char.IsWhiteSpace, which would also match it, so that every
            // newline updates the line count; '\r' is skipped as plain whitespace.
            if (current == '\n')
            {
                _offset++;
                _line++;
                _lineStart = _offset;
            }
            else if (char.IsWhiteSpace(current))
            {
                _offset++;
            }
            else if (current == '/' && Peek(1) == '/')
            {
                // A line comment stops before its '\n', and the next pass through the loop counts
                // that line.
                while (_offset < _source.Length && _source[_offset] != '\n')
                {
                    _offset++;
                }
            }
            else if (current == '/' && Peek(1) == '*')
            {
                var start = Here;
                var end = _source.IndexOf("*/", _offset + 2, StringComparison.Ordinal);
                if (end < 0)
                {
                    throw new QscParseException(start, "a block comment is never closed");
                }
                // Newlines inside the comment are counted here because the offset then jumps
                // straight past them.
                for (var at = _offset; at < end; at++)
                {
                    if (_source[at] == '\n')
                    {
                        _line++;
                        _lineStart = at + 1;
                    }
                }
                _offset = end + 2;
            }
            else
            {
                break;
            }
        }
    }

    /// <summary>
    /// Returns '\0' past the end, which matches no comment start.
    /// </summary>
    private char Peek(int ahead) => _offset + ahead < _source.Length ? _source[_offset + ahead] : '\0';

    /// <summary>
    /// Columns are one-based: a token at offset 13 on a line that starts at offset 10 is in column
    /// 4.
    /// </summary>
    private QscSourcePosition Here => new(_line, _offset - _lineStart + 1, _offset);

    // Two-character operators come first so that they win over their one-character prefixes.
    private static readonly string[] Operators =
    [
        "&&", "||", "==", "!=", "<=", ">=", "<<", ">>",
        "+", "-", "*", "/", "&", "|", "^", "!", "~", "<", ">", "=",
        "(", ")", "{", "}", ",", ";",
    ];
}
