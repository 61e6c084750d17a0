/*
 * Reduces a condition to a string so that two spellings of the same condition compare equal. Text
 * is compiled with the owner and dialect, then parsed, and the tree is flattened into a prefix
 * form: groups vanish, numbers use round-trip invariant formatting, strings are prefixed, and
 * field reads become slot and name.
 */
using System;
using System.Globalization;
using System.Linq;
using FentaTec.Scripting.Expressions;

namespace FentaTec.Editor.Core.Graphs;

/// <summary>A one-level canonical form, for telling an unchanged condition from one that changed.</summary>
public static class ExpressionCanonical
{
    /// <summary>The canonical form of <paramref name="text"/>, or null if it does not parse.</summary>
    public static string? Of(string text, string? owner, LevelExpressionDialect dialect)
    {
        ArgumentNullException.ThrowIfNull(text);
        string compiled = LevelExpression.Compile(text, owner, dialect, null);
        // A blank condition gives the empty string, not null, so two blank conditions compare
        // equal in Same.
        if (ScriptExpressionParser.IsBlank(compiled))
        {
            return string.Empty;
        }
        try
        {
            return Of(ScriptExpressionParser.Parse(compiled, null));
        }
        catch (ScriptExpressionException)
        {
            // A parse failure gives null, which Same never matches unless the raw texts were
            // already identical.
            return null;
        }
    }

    /// <summary>True when <paramref name="a"/> and <paramref name="b"/> read the same, however they are spelt.</summary>
    public static bool Same(string a, string b, string? owner, LevelExpressionDialect dialect)
    {
        ArgumentNullException.ThrowIfNull(a);
        ArgumentNullException.ThrowIfNull(b);
        if (string.Equals(a, b, StringComparison.Ordinal))
        {
            return true;
        }
        string? ca = Of(a, owner, dialect);
        // Without the null check, two texts that both fail to parse would count as the same.
        return ca != null && ca == Of(b, owner, dialect);
    }

    /// <summary>The canonical form of a parsed expression.</summary>
    public static string Of(ScriptExpression expression)
    {
        ArgumentNullException.ThrowIfNull(expression);
        switch (expression.Kind)
        {
            case ScriptExpressionKind.Group:
                // Parentheses add no meaning, so a group takes its inner expression's form; "(a)"
                // and "a" match.
                return expression.Left != null ? Of(expression.Left) : expression.ToString()!;

            case ScriptExpressionKind.Number:
                return expression.Number.ToString("R", CultureInfo.InvariantCulture);

            case ScriptExpressionKind.String:
                // The prefix keeps a string literal apart from a number or name with the same
                // text.
                return "s:" + expression.Text;

            case ScriptExpressionKind.Identifier:
                if (expression.IsCall)
                {
                    return expression.Text + "(" + string.Join(',', expression.Arguments.Select(Of)) + ")";
                }
                return ExpressionGraphReader.TryParseFieldRead(expression.Text, out int slot, out string? name)
                    ? FormattableString.Invariant($"#{slot}.{name}")
                    : expression.ToString()!;

            case ScriptExpressionKind.Operator:
                // Operators are written prefix and fully bracketed, so "a + b * c" becomes "(+ a
                // (* b c))" whatever its spacing or brackets.
                return ScriptOperatorInfo.IsUnary(expression.Operator)
                    ? $"({ScriptOperatorInfo.GetSymbol(expression.Operator)} {Of(expression.Right!)})"
                    : $"({ScriptOperatorInfo.GetSymbol(expression.Operator)} {Of(expression.Left!)} {Of(expression.Right!)})";

            case ScriptExpressionKind.Conditional:
                return $"(? {Of(expression.Left!)} {Of(expression.Right!)} {Of(expression.Extra!)})";

            default:
                return expression.ToString()!;
        }
    }
}
