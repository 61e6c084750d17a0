/*
 * Builds a ScriptExpression tree from ScriptLexer tokens by precedence climbing. ParseExpression
 * reads an operand, then keeps folding in operators whose precedence number is at most the current
 * limit, recursing for each right side. A larger number binds more loosely, and LoosestPrecedence
 * admits every operator. Tokens that end an expression are pushed back into the lexer's single
 * slot for the caller to consume. Malformed input throws ScriptExpressionException with the
 * offending token's line and text.
 */
using System;
using System.Collections.Generic;

namespace FentaTec.Scripting.Expressions;

public sealed class ScriptExpressionParser
{
    private const int LoosestPrecedence = 16;

    private readonly ScriptLexer _lexer;

    public ScriptExpressionParser(ScriptLexer lexer)
    {
        ArgumentNullException.ThrowIfNull(lexer);
        _lexer = lexer;
    }

    public static bool IsBlank(string source) =>
        string.IsNullOrWhiteSpace(source) ||
        new ScriptLexer(source).Next().Kind == ScriptTokenKind.End;

    /// <summary>
    /// Only the first token after the expression is checked: a terminator or the end is accepted,
    /// so in "a; b" the b is never read, while a stray ':' as in "a : b" is rejected.
    /// </summary>
    public static ScriptExpression Parse(string source, Func<string, int?>? resolveConstant = null)
    {
        ArgumentNullException.ThrowIfNull(source);
        var parser = new ScriptExpressionParser(new ScriptLexer(source, resolveConstant));
        var expression = parser.ParseExpression(LoosestPrecedence, false);
        var end = parser._lexer.Next();
        if (end.Kind is not ScriptTokenKind.Terminator && end.Kind is not ScriptTokenKind.End)
        {
            throw new ScriptExpressionException("Syntax error", end.Line, end.Text);
        }

        return expression;
    }

    private ScriptExpression ParseExpression(int limit, bool stopAtComma)
    {
        var left = ParseOperand();
        while (true)
        {
            var token = _lexer.Next();
            if (token.Kind is ScriptTokenKind.Terminator or ScriptTokenKind.End)
            {
                _lexer.PushBack(token);
                return left;
            }

            // A ':' ends the current operand so ParseConditional can match it; a '?' starts a
            // conditional only while its precedence fits the limit.
            if (token.Kind == ScriptTokenKind.Ternary)
            {
                if (token.Operator == ScriptOperator.Colon)
                {
                    _lexer.PushBack(token);
                    return left;
                }

                if (ScriptOperatorInfo.GetPrecedence(ScriptOperator.Question) > limit)
                {
                    _lexer.PushBack(token);
                    return left;
                }

                left = ParseConditional(left, token.Line);
                continue;
            }

            // Any other token right after an operand, such as a second identifier in "a b", is a
            // syntax error.
            if (token.Kind is not (ScriptTokenKind.BinaryOperator or ScriptTokenKind.UnaryOperator))
            {
                throw new ScriptExpressionException("Syntax error", token.Line, token.Text);
            }

            // With stopAtComma the comma is left for the caller, where it separates call arguments
            // or ends a conditional branch.
            if (stopAtComma && token.Operator == ScriptOperator.Comma)
            {
                _lexer.PushBack(token);
                return left;
            }

            var precedence = ScriptOperatorInfo.GetPrecedence(token.Operator);
            if (precedence > limit)
            {
                _lexer.PushBack(token);
                return left;
            }
            if (token.Operator == ScriptOperator.Assign && !left.IsAssignable)
            {
                throw new ScriptExpressionException("Syntax error, binary operator requires lvalue", token.Line, token.Text);
            }

            // When IsLeftAssociative holds, the right side gets a limit one tighter, so an
            // operator of equal precedence ends it: a - b - c becomes (a - b) - c if '-' is
            // left-associative. Otherwise the limit stays the same and a chain at one level nests
            // to the right.
            var nextLimit = ScriptOperatorInfo.IsLeftAssociative(token.Operator) ? precedence - 1 : precedence;
            var right = ParseExpression(nextLimit, stopAtComma);
            left = ScriptExpression.FromBinary(token.Operator, left, right, token.Line);
        }
    }

    /// <summary>
    /// Both branches are parsed at the '?' precedence with commas stopping them, so a '?' inside a
    /// branch starts its own conditional: a ? b : c ? d : e groups as a ? b : (c ? d : e).
    /// </summary>
    private ScriptExpression ParseConditional(ScriptExpression condition, int line)
    {
        var precedence = ScriptOperatorInfo.GetPrecedence(ScriptOperator.Question);
        var whenTrue = ParseExpression(precedence, true);
        var colon = _lexer.Next();
        if (colon.Kind != ScriptTokenKind.Ternary || colon.Operator != ScriptOperator.Colon)
        {
            throw new ScriptExpressionException("Expected ':'", colon.Line, colon.Text);
        }

        var whenFalse = ParseExpression(precedence, true);
        return ScriptExpression.FromConditional(condition, whenTrue, whenFalse, line);
    }

    /// <summary>
    /// A leading '+' or '-' arrives as a binary-operator token and is rewritten as UnaryPlus or
    /// UnaryMinus. Its operand, like that of '!' and '~', is parsed at the unary operator's own
    /// precedence with commas stopping it. '(' is also lexed as a binary-operator token, hence its
    /// guard.
    /// </summary>
    private ScriptExpression ParseOperand()
    {
        var token = _lexer.Next();
        return token.Kind switch
        {
            ScriptTokenKind.Number => ScriptExpression.FromNumber(token.Number, token.Line),
            ScriptTokenKind.Constant => ScriptExpression.FromConstant(token.Constant, token.Text, token.Line),
            ScriptTokenKind.String => ParseStringRun(token),
            ScriptTokenKind.Identifier => ParseIdentifier(token),
            ScriptTokenKind.UnaryOperator => ScriptExpression.FromUnary(
                token.Operator,
                ParseExpression(ScriptOperatorInfo.GetPrecedence(token.Operator), true),
                token.Line),
            ScriptTokenKind.BinaryOperator when token.Operator == ScriptOperator.OpenParen => ParseGroup(token),
            ScriptTokenKind.BinaryOperator when token.Operator is ScriptOperator.Add or ScriptOperator.Subtract =>
                ScriptExpression.FromUnary(
                    token.Operator == ScriptOperator.Add ? ScriptOperator.UnaryPlus : ScriptOperator.UnaryMinus,
                    ParseExpression(ScriptOperatorInfo.GetPrecedence(token.Operator == ScriptOperator.Add ? ScriptOperator.UnaryPlus : ScriptOperator.UnaryMinus), true),
                    token.Line),
            ScriptTokenKind.End => throw new ScriptExpressionException("Unexpected end of file", token.Line, token.Text),
            _ => throw new ScriptExpressionException("Syntax error, expected operand", token.Line, token.Text)
        };
    }

    private ScriptExpression ParseGroup(ScriptToken open)
    {
        // Commas are allowed inside parentheses, so (a, b) is a comma expression; Expect then
        // consumes the ')' that ParseExpression pushed back.
        var inner = ParseExpression(LoosestPrecedence, false);
        Expect(ScriptOperator.CloseParen, "Expected ')'");
        return ScriptExpression.FromGroup(inner, open.Line);
    }

    /// <summary>
    /// Adjacent string literals are joined at parse time, so "ab" "cd" becomes one String node
    /// "abcd" with the first literal's line.
    /// </summary>
    private ScriptExpression ParseStringRun(ScriptToken first)
    {
        var text = first.Text;
        while (true)
        {
            var next = _lexer.Next();
            if (next.Kind != ScriptTokenKind.String)
            {
                _lexer.PushBack(next);
                return ScriptExpression.FromString(text, first.Line);
            }

            text += next.Text;
        }
    }

    private ScriptExpression ParseIdentifier(ScriptToken token)
    {
        var next = _lexer.Next();
        if (next.Kind != ScriptTokenKind.BinaryOperator || next.Operator != ScriptOperator.OpenParen)
        {
            _lexer.PushBack(next);
            return ScriptExpression.FromIdentifier(token.Text, token.Line);
        }

        return ScriptExpression.FromCall(token.Text, ParseArguments(), token.Line);
    }

    /// <summary>
    /// An immediate ')' gives an empty list. Otherwise each argument stops at a comma or ')', and
    /// the token after it must be one of those two, so f(a; b) throws "Expected ')'".
    /// </summary>
    private ScriptExpression[] ParseArguments()
    {
        var first = _lexer.Next();
        if (first.Kind is ScriptTokenKind.Terminator && first.Operator == ScriptOperator.CloseParen)
        {
            return Array.Empty<ScriptExpression>();
        }

        _lexer.PushBack(first);
        var arguments = new List<ScriptExpression>();
        ScriptToken delimiter;
        do
        {
            arguments.Add(ParseExpression(LoosestPrecedence, true));
            delimiter = _lexer.Next();
            if (delimiter.Kind is ScriptTokenKind.Terminator && delimiter.Operator == ScriptOperator.CloseParen)
            {
                return arguments.ToArray();
            }
        } while (delimiter.Kind == ScriptTokenKind.BinaryOperator && delimiter.Operator == ScriptOperator.Comma);

        throw new ScriptExpressionException("Expected ')'", delimiter.Line, delimiter.Text);
    }

    private void Expect(ScriptOperator op, string message)
    {
        var token = _lexer.Next();
        if (token.Operator != op)
        {
            throw new ScriptExpressionException(message, token.Line, token.Text);
        }
    }
}
