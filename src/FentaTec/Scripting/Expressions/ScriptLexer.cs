/*
 * Splits script source into ScriptTokens on demand. Next skips spaces, tabs and newlines, then
 * picks a token from the first character, reading operators, quoted strings, numbers and words.
 * Each token records the line it starts on, counted from newlines both outside and inside strings.
 * A single pushed-back token lets the parser look one token ahead, and an optional callback turns
 * known words into Constant tokens.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace FentaTec.Scripting.Expressions;

public sealed class ScriptLexer
{
    private readonly string _source;
    private readonly Func<string, int?>? _resolveConstant;
    /// <summary>
    /// Single lookahead slot, filled by PushBack and emptied by the next call to Next.
    /// </summary>
    private ScriptToken? _pushedBack;
    private int _position;
    private int _line = 1;

    public ScriptLexer(string source, Func<string, int?>? resolveConstant = null)
    {
        ArgumentNullException.ThrowIfNull(source);
        _source = source;
        _resolveConstant = resolveConstant;
    }

    public int Line => _line;

    public ScriptToken Next()
    {
        if (_pushedBack is { } token)
        {
            _pushedBack = null;
            return token;
        }

        SkipWhitespace();
        if (_position >= _source.Length)
        {
            return ScriptToken.End;
        }

        // The line is taken before scanning, so a string spanning several lines reports the line
        // where it opens.
        var line = _line;
        var c = _source[_position];
        // Two-character operators are found by peeking one character ahead; Peek gives '\0' past
        // the end, so a trailing '<' is Less.
        switch (c)
        {
            case '!':
                return Peek(1) == '=' ? Punct(ScriptOperator.NotEqual, 2, line) : Punct(ScriptOperator.Not, 1, line);
            case '&':
                return Peek(1) == '&' ? Punct(ScriptOperator.LogicalAnd, 2, line) : Punct(ScriptOperator.BitwiseAnd, 1, line);
            case '|':
                return Peek(1) == '|' ? Punct(ScriptOperator.LogicalOr, 2, line) : Punct(ScriptOperator.BitwiseOr, 1, line);
            case '<':
                return Peek(1) switch
                {
                    '<' => Punct(ScriptOperator.ShiftLeft, 2, line),
                    '=' => Punct(ScriptOperator.LessOrEqual, 2, line),
                    _ => Punct(ScriptOperator.Less, 1, line)
                };
            case '>':
                return Peek(1) switch
                {
                    '=' => Punct(ScriptOperator.GreaterOrEqual, 2, line),
                    '>' => Punct(ScriptOperator.ShiftRight, 2, line),
                    _ => Punct(ScriptOperator.Greater, 1, line)
                };
            case '=':
                return Peek(1) == '=' ? Punct(ScriptOperator.Equal, 2, line) : Punct(ScriptOperator.Assign, 1, line);
            case '+': return Punct(ScriptOperator.Add, 1, line);
            case '-': return Punct(ScriptOperator.Subtract, 1, line);
            case '*': return Punct(ScriptOperator.Multiply, 1, line);
            case '/': return Punct(ScriptOperator.Divide, 1, line);
            case '^': return Punct(ScriptOperator.BitwiseXor, 1, line);
            case '~': return Punct(ScriptOperator.BitwiseNot, 1, line);
            case '(': return Punct(ScriptOperator.OpenParen, 1, line);
            case ')': return Punct(ScriptOperator.CloseParen, 1, line);
            case ';': return Punct(ScriptOperator.Semicolon, 1, line);
            case ',': return Punct(ScriptOperator.Comma, 1, line);
            case '?': return Punct(ScriptOperator.Question, 1, line);
            case ':': return Punct(ScriptOperator.Colon, 1, line);
            case '{': return Punct(ScriptOperator.OpenBrace, 1, line);
            case '}': return Punct(ScriptOperator.CloseBrace, 1, line);
            case '"': return ReadString(line);
            default: return ReadWord(line);
        }
    }

    public void PushBack(in ScriptToken token)
    {
        if (_pushedBack is not null)
        {
            throw new InvalidOperationException("Only one token can be pushed back at a time.");
        }

        _pushedBack = token;
    }

    /// <summary>
    /// Collects tokens up to, but not including, the End token; an unrecognized character also
    /// produces End, so reading stops there.
    /// </summary>
    public IReadOnlyList<ScriptToken> ReadAll()
    {
        var tokens = new List<ScriptToken>();
        while (true)
        {
            var token = Next();
            if (token.Kind == ScriptTokenKind.End)
            {
                return tokens;
            }

            tokens.Add(token);
        }
    }

    private static bool IsWordStart(char c) => char.IsLetter(c) || c == '_';
    /// <summary>
    /// Dots count as word characters, so a.b.c is read as one identifier or constant name.
    /// </summary>
    private static bool IsWordPart(char c) => char.IsLetterOrDigit(c) || c is '.' or '_';

    private char Peek(int offset) => _position + offset < _source.Length ? _source[_position + offset] : '\0';

    private void SkipWhitespace()
    {
        while (_position < _source.Length)
        {
            var c = _source[_position];
            // Only space, tab, CR and LF are skipped; any other whitespace character reaches
            // ReadWord and becomes an End token.
            if (c is ' ' or '\t' or '\r')
            {
                _position++;
                continue;
            }

            if (c == '\n')
            {
                _position++;
                _line++;
                continue;
            }

            return;
        }
    }

    private ScriptToken Punct(ScriptOperator op, int length, int line)
    {
        var text = _source.Substring(_position, Math.Min(length, _source.Length - _position));
        _position += length;
        // '!' and '~' are unary, '?' and ':' are ternary, and ')', ';' and the braces are
        // terminators. Everything else, including '(', '+' and '-', is a binary operator, which
        // the parser reinterprets in operand position.
        var kind = op switch
        {
            ScriptOperator.Not or ScriptOperator.BitwiseNot => ScriptTokenKind.UnaryOperator,
            ScriptOperator.Question or ScriptOperator.Colon => ScriptTokenKind.Ternary,
            ScriptOperator.OpenBrace or ScriptOperator.CloseBrace or ScriptOperator.Semicolon or ScriptOperator.CloseParen => ScriptTokenKind.Terminator,
            _ => ScriptTokenKind.BinaryOperator
        };
        return new ScriptToken(kind, op, text, 0, 0, line);
    }

    /// <summary>
    /// Strings have no escape sequences: the text runs to the next '"', newlines included. Reaching
    /// the end first throws with the opening line and the text read so far.
    /// </summary>
    private ScriptToken ReadString(int line)
    {
        _position++;
        var value = new StringBuilder();
        while (true)
        {
            if (_position >= _source.Length)
            {
                throw new ScriptExpressionException("Parse error (missing \" ?)", line, value.ToString());
            }

            var c = _source[_position++];
            if (c == '"')
            {
                break;
            }

            if (c == '\n')
            {
                _line++;
            }

            value.Append(c);
        }

        return new ScriptToken(ScriptTokenKind.String, ScriptOperator.None, value.ToString(), 0, 0, line);
    }

    private ScriptToken ReadWord(int line)
    {
        var start = _position;
        // A digit, or a '.' followed by a digit as in .5, starts a number.
        if (char.IsDigit(_source[_position]) || (_source[_position] == '.' && char.IsDigit(Peek(1))))
        {
            return ReadNumber(line);
        }

        // Any other character that cannot start a word is skipped and reported as End, which stops
        // the parser at that point.
        if (!IsWordStart(_source[_position]))
        {
            _position++;
            return ScriptToken.End;
        }

        while (_position < _source.Length && IsWordPart(_source[_position]))
        {
            _position++;
        }

        var text = _source[start.._position];
        // When the callback returns a value, the word becomes a Constant token carrying that
        // integer in both numeric slots; a null result, or no callback, leaves it an identifier.
        var constant = _resolveConstant?.Invoke(text);
        return constant.HasValue
            ? new ScriptToken(ScriptTokenKind.Constant, ScriptOperator.None, text, constant.Value, constant.Value, line)
            : new ScriptToken(ScriptTokenKind.Identifier, ScriptOperator.None, text, 0, 0, line);
    }

    private ScriptToken ReadNumber(int line)
    {
        var start = _position;
        // After "0x" the hex digits are parsed as a long, and "0x" alone gives 0; digits that do
        // not fit in 64 bits make long.Parse throw OverflowException. The token text keeps the
        // prefix, so 0x1F has text "0x1F" and value 31.
        if (_source[_position] == '0' && Peek(1) is 'X' or 'x')
        {
            _position += 2;
            var digits = _position;
            while (_position < _source.Length && Uri.IsHexDigit(_source[_position]))
            {
                _position++;
            }

            var hexText = _source[digits.._position];
            var hexValue = hexText.Length == 0 ? 0L : long.Parse(hexText, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            return new ScriptToken(ScriptTokenKind.Number, ScriptOperator.None, _source[start.._position], hexValue, 0, line);
        }

        // Digits and dots are taken without checking their order, so 1.2.3 is one token;
        // double.TryParse then fails and its value is 0.
        while (_position < _source.Length && (char.IsDigit(_source[_position]) || _source[_position] == '.'))
        {
            _position++;
        }

        // An exponent needs at least one digit after the optional sign; otherwise the position
        // returns to the 'e', so 2e lexes as the number 2 followed by the identifier e.
        if (_position < _source.Length && _source[_position] is 'E' or 'e')
        {
            var exponent = _position;
            _position++;
            if (_position < _source.Length && _source[_position] is '+' or '-')
            {
                _position++;
            }

            if (_position < _source.Length && char.IsDigit(_source[_position]))
            {
                while (_position < _source.Length && char.IsDigit(_source[_position]))
                {
                    _position++;
                }
            }
            else
            {
                _position = exponent;
            }
        }

        var text = _source[start.._position];
        var value = double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0;
        return new ScriptToken(ScriptTokenKind.Number, ScriptOperator.None, text, value, 0, line);
    }
}
