/*
 * Builds a QSC syntax tree by recursive descent over a token list that the lexer produces in full
 * before parsing begins. A single index walks that list. Statement handles 'if' and 'while' and
 * otherwise reads an expression and a ';', while Expression descends through assignment, the
 * binary precedence table, prefix operators and primary values. The End token is never consumed,
 * because every path that advances checks for it first or fails, so the index stays inside the
 * list. Errors surface as QscParseException at the offending token's position.
 */
namespace FentaTec.Scripting.Qsc;

/// <summary>Reads QSC source text into a <see cref="QscScript" />.</summary>
public sealed class QscParser
{
    /// <summary>
    /// Lexed eagerly, so a lexing error is thrown from the constructor before any parsing starts.
    /// </summary>
    private readonly List<QscToken> _tokens;
    /// <summary>
    /// Index of the current token; it only moves forward.
    /// </summary>
    private int _index;

    private QscParser(string source) => _tokens = new QscLexer(source).ReadAll();

    /// <summary>Reads QSC source as a sequence of statements.</summary>
    /// <param name="source">The source text.</param>
    /// <param name="version">The version to give the script.</param>
    /// <exception cref="ArgumentNullException"><paramref name="source" />is <see langword="null" />.</exception>
    /// <exception cref="QscParseException"><paramref name="source" />is not QSC source.</exception>
    public static QscScript ParseScript(string source, int version)
    {
        var reader = new QscParser(source);
        var statements = new List<QscStatement>();
        // An empty or comment-only source gives a script with no statements.
        while (reader.Current.Kind != QscTokenKind.End)
        {
            statements.Add(reader.Statement());
        }
        return new QscScript(statements, version);
    }

    /// <summary>Reads a single QSC expression and nothing after it.</summary>
    /// <param name="source">The source text.</param>
    /// <exception cref="ArgumentNullException"><paramref name="source" />is <see langword="null" />.</exception>
    /// <exception cref="QscParseException"><paramref name="source" />is not QSC source.</exception>
    public static QscExpression ParseExpression(string source)
    {
        var reader = new QscParser(source);
        var value = reader.Expression();
        // Anything left after the expression is an error: '1 2' fails with unexpected '2', and
        // 'a;' with unexpected ';'.
        if (reader.Current.Kind != QscTokenKind.End)
        {
            throw new QscParseException(reader.Current.Position, $"unexpected '{reader.Current.Text}' after the expression");
        }
        return value;
    }

    /// <summary>
    /// Stays in range because End is never stepped past.
    /// </summary>
    private QscToken Current => _tokens[_index];

    // "ifStatement : 'if' LPAREN expression RPAREN statementBlock ( 'else' statementBlock )?
    //  whileStatement : 'while' LPAREN expression RPAREN statementBlock"
    private QscStatement Statement()
    {
        // Keywords are plain identifier tokens recognized by their text. 'else' is tested right
        // after the nearest body, so in 'if (a) if (b) x; else y;' the else belongs to the inner
        // if.
        if (IsKeyword("if"))
        {
            _index++;
            var condition = Condition();
            var then = Body();
            List<QscStatement>? otherwise = null;
            if (IsKeyword("else"))
            {
                _index++;
                otherwise = Body();
            }
            return new QscIf(condition, then, otherwise);
        }

        if (IsKeyword("while"))
        {
            _index++;
            return new QscWhile(Condition(), Body());
        }

        // Anything that is not 'if' or 'while' must be an expression ended by ';'. A stray 'else'
        // reaches Primary and is rejected there.
        var value = Expression();
        Expect(";");
        return new QscExpressionStatement(value);
    }

    private QscExpression Condition()
    {
        Expect("(");
        var value = Expression();
        Expect(")");
        return value;
    }

    // A statementBlock is either braced or a single statement.
    private List<QscStatement> Body()
    {
        if (!IsPunctuation("{"))
        {
            // Without a brace the body is exactly one statement, wrapped in a list so that both
            // forms have the same shape.
            return new List<QscStatement> { Statement() };
        }

        _index++;
        var statements = new List<QscStatement>();
        while (!IsPunctuation("}"))
        {
            // End is checked inside the loop so that an unclosed block gets its own message rather
            // than Primary's end-of-source error.
            if (Current.Kind == QscTokenKind.End)
            {
                throw new QscParseException(Current.Position, "a block is never closed with '}'");
            }
            statements.Add(Statement());
        }
        // Consumes the closing brace; '{}' yields an empty list.
        _index++;
        return statements;
    }

    // assignment > disjunctiveExpression > logicalAndExpression > bitwiseOrExpression
    // > xorExpression > bitwiseAndExpression > equalityExpression
    // > comparisonExpression > shiftExpression > additiveExpression > multiplicativeExpression
    private QscExpression Expression()
    {
        var left = Binary(0);
        if (!IsPunctuation("="))
        {
            return left;
        }

        _index++;
        // Recursing for the right side makes assignment right-associative: 'a = b = 1' becomes a =
        // (b = 1).
        return new QscAssignment(left, Expression());
    }

    /// <summary>
    /// Index 0 is the loosest level and each row holds operators of equal precedence, so 'a || b
    /// &amp;&amp; c' parses as a || (b &amp;&amp; c).
    /// </summary>
    private static readonly QscBinaryOperator[][] Levels =
    [
        [QscBinaryOperator.LogicalOr],
        [QscBinaryOperator.LogicalAnd],
        [QscBinaryOperator.BitwiseOr],
        [QscBinaryOperator.BitwiseXor],
        [QscBinaryOperator.BitwiseAnd],
        [QscBinaryOperator.Equal, QscBinaryOperator.NotEqual],
        [QscBinaryOperator.Less, QscBinaryOperator.LessOrEqual, QscBinaryOperator.Greater, QscBinaryOperator.GreaterOrEqual],
        [QscBinaryOperator.ShiftLeft, QscBinaryOperator.ShiftRight],
        [QscBinaryOperator.Add, QscBinaryOperator.Subtract],
        [QscBinaryOperator.Multiply, QscBinaryOperator.Divide],
    ];

    private QscExpression Binary(int level)
    {
        if (level == Levels.Length)
        {
            return Unary();
        }

        // Each level is left associative, so it reads as a loop.
        var left = Binary(level + 1);
        while (MatchOperator(Levels[level]) is { } @operator)
        {
            // The right operand is read one level tighter, so '1 - 2 - 3' folds to (1 - 2) - 3.
            left = new QscBinary(@operator, left, Binary(level + 1));
        }
        return left;
    }

    // "prefixOperator : '+' | '-' | '~' | '!'"
    private QscExpression Unary()
    {
        if (Current.Kind == QscTokenKind.Punctuation)
        {
            // Only the four prefix signs match; any other punctuation falls through to Primary,
            // which reports it.
            QscUnaryOperator? @operator = Current.Text switch
            {
                "-" => QscUnaryOperator.Minus,
                "+" => QscUnaryOperator.Plus,
                "!" => QscUnaryOperator.LogicalNot,
                "~" => QscUnaryOperator.BitwiseNot,
                _ => null,
            };
            if (@operator is { } value)
            {
                _index++;
                // Recursing lets signs stack, so '-!x' is Minus over LogicalNot over x, and '-5'
                // is a sign over the literal 5 rather than a negative literal.
                return new QscUnary(value, Unary());
            }
        }

        return Primary();
    }

    // "prefixedExpression : value | prefixOperator value".
    private QscExpression Primary()
    {
        var token = Current;
        switch (token.Kind)
        {
            case QscTokenKind.Integer:
                _index++;
                return new QscIntLiteral(token.Integer);
            case QscTokenKind.Real:
                _index++;
                return new QscRealLiteral(token.Real);
            case QscTokenKind.String:
                _index++;
                return new QscStringLiteral(token.Text);
            // These names are kept out of expressions, which is how a misplaced 'else' or an 'if'
            // inside parentheses is reported.
            case QscTokenKind.Identifier when token.Text is "if" or "else" or "while":
                throw new QscParseException(token.Position, $"'{token.Text}' cannot start an expression");
            case QscTokenKind.Identifier:
                _index++;
                // A name is a call only when '(' follows it at once. The name is consumed first,
                // and CallArguments then expects the '('.
                if (IsPunctuation("("))
                {
                    return CallArguments(token.Text);
                }
                return new QscSymbol(token.Text);
            // Parentheses leave no node of their own; the grouping survives only in the shape of
            // the tree.
            case QscTokenKind.Punctuation when token.Text == "(":
                _index++;
                var grouped = Expression();
                Expect(")");
                return grouped;
            case QscTokenKind.End:
                throw new QscParseException(token.Position, "the source ends where an expression was expected");
            default:
                throw new QscParseException(token.Position, $"'{token.Text}' cannot start an expression");
        }
    }

    private QscCall CallArguments(string name)
    {
        Expect("(");
        var arguments = new List<QscExpression>();
        // 'f()' gives an empty list; a trailing comma, as in 'f(a,)', fails in Primary on ')'.
        if (!IsPunctuation(")"))
        {
            arguments.Add(Expression());
            while (IsPunctuation(","))
            {
                _index++;
                arguments.Add(Expression());
            }
        }
        Expect(")");
        return new QscCall(name, arguments);
    }

    private QscBinaryOperator? MatchOperator(QscBinaryOperator[] candidates)
    {
        if (Current.Kind != QscTokenKind.Punctuation)
        {
            return null;
        }
        foreach (var candidate in candidates)
        {
            // Operators are matched by comparing the token text with QscPrinter.Symbol, so an
            // operator is recognized only when that mapping and the lexer's operator table agree.
            if (Current.Text == QscPrinter.Symbol(candidate))
            {
                _index++;
                return candidate;
            }
        }
        return null;
    }

    private void Expect(string punctuation)
    {
        if (!IsPunctuation(punctuation))
        {
            // Names the end of the source in words because End's text is empty.
            var found = Current.Kind == QscTokenKind.End ? "the end of the source" : $"'{Current.Text}'";
            throw new QscParseException(Current.Position, $"expected '{punctuation}' but found {found}");
        }
        _index++;
    }

    private bool IsPunctuation(string text) => Current.Kind == QscTokenKind.Punctuation && Current.Text == text;

    private bool IsKeyword(string text) => Current.Kind == QscTokenKind.Identifier && Current.Text == text;
}
