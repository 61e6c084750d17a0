/*
 * Turns QSC condition text into an editable tree of groups, terms and verbatim code, and turns
 * that tree back into text. TryParse parses the text with QscParser, and Read then walks the
 * parsed expression recursively. Flatten merges runs of the same AND or OR operator, and Reference
 * splits a dotted name into its subject and field. Print rebuilds an expression through Write and
 * WriteGroup and hands it to QscPrinter. Symbols walks the tree through Collect and
 * CollectExpression. The only shared state is the two read-only operator collections.
 */
using FentaTec.Scripting.Qsc;

namespace FentaTec.Editor.Core.Missions;

/// <summary>
/// Reads mission conditions, which are QSC expressions, back into a structure that can be
/// edited piecemeal and written out again. A condition that does not fit - one that uses a
/// function or arithmetic, say - is kept verbatim and printed untouched.
/// </summary>
public static class ConditionModel
{
    /// <summary>
    /// Used only to test membership in Read. It holds the same six operators as
    /// ComparisonOperators, so every comparison the editor offers is one that Read turns into a
    /// term.
    /// </summary>
    private static readonly HashSet<QscBinaryOperator> Comparisons =
    [
        QscBinaryOperator.Equal, QscBinaryOperator.NotEqual, QscBinaryOperator.Less,
        QscBinaryOperator.LessOrEqual, QscBinaryOperator.Greater, QscBinaryOperator.GreaterOrEqual
    ];

    /// <summary>The comparisons a term may be made with, in the order they are offered.</summary>
    public static IReadOnlyList<QscBinaryOperator> ComparisonOperators { get; } =
        [
            QscBinaryOperator.Equal, QscBinaryOperator.NotEqual, QscBinaryOperator.Less,
            QscBinaryOperator.LessOrEqual, QscBinaryOperator.Greater, QscBinaryOperator.GreaterOrEqual
        ];

    /// <summary>Reads the text of a condition into a group.</summary>
    public static bool TryParse(string text, out ConditionGroup root, out string? error)
    {
        // Both early returns and the failure path leave root as an empty group rather than null,
        // so callers can always use it.
        root = new ConditionGroup();
        error = null;

        if (string.IsNullOrWhiteSpace(text))
            return true;

        try
        {
            // Only QscParseException is caught, and any other exception propagates. A top-level
            // "!(a && b)" reads as a negated group, so it is added inside the new root to keep its
            // negation instead of replacing the root.
            var node = Read(QscParser.ParseExpression(text));

            // A condition that is just one grouped expression is taken as the whole group.
            if (node is ConditionGroup group && !group.Negated)
                root = group;
            else
                root.Items.Add(node);

            return true;
        }
        catch (QscParseException exception)
        {
            error = exception.Message;
            return false;
        }
    }

    /// <summary>Writes a group back out as condition text.</summary>
    public static string Print(ConditionGroup root)
    {
        ArgumentNullException.ThrowIfNull(root);

        var expression = Write(root);
        // Write yields null when nothing in the tree can be written, such as an empty root or only
        // terms with a blank subject; the result is then an empty string.
        return expression is null ? string.Empty : QscPrinter.Print(expression);
    }

    /// <summary>The rules, tasks and conditions a condition reads.</summary>
    public static IReadOnlyList<string> Symbols(ConditionNode root)
    {
        var found = new List<string>();
        Collect(root, found);
        // Distinct keeps the first occurrence of each name, so the order follows the tree walk.
        return [.. found.Distinct(StringComparer.Ordinal)];
    }

    /// <summary>The text a comparison is written as in QSC.</summary>
    public static string Text(QscBinaryOperator comparison) => comparison switch
    {
        QscBinaryOperator.Equal => "==",
        QscBinaryOperator.NotEqual => "!=",
        QscBinaryOperator.Less => "<",
        QscBinaryOperator.LessOrEqual => "<=",
        QscBinaryOperator.Greater => ">",
        QscBinaryOperator.GreaterOrEqual => ">=",
        var other => other.ToString()
    };

    private static ConditionNode Read(QscExpression expression)
    {
        switch (expression)
        {
            // Negation toggles the flag on the inner node, so "!!a" reads as a plain term with
            // Negated false.
            case QscUnary { Operator: QscUnaryOperator.LogicalNot } negation:
                var negated = Read(negation.Operand);
                negated.Negated = !negated.Negated;
                return negated;

            case QscBinary { Operator: QscBinaryOperator.LogicalAnd or QscBinaryOperator.LogicalOr } chain:
                var group = new ConditionGroup { Any = chain.Operator == QscBinaryOperator.LogicalOr };
                // Mixed operators stay nested: for "a && b || c" the OR chain's operands are a
                // group (a, b) and c, giving a group of two items.
                Flatten(chain, chain.Operator, group.Items);
                return group;

            // A term needs the dotted name on the left; "Rule.Count > 3" gives subject "Rule",
            // field "Count" and value 3, while "3 < Rule.Count" falls through to verbatim code.
            // The right side is kept as any expression.
            case QscBinary comparison when Comparisons.Contains(comparison.Operator) &&
                                           Reference(comparison.Left) is var (subject, field):
                return new ConditionTerm { Subject = subject, Field = field, Compare = comparison.Operator, Value = comparison.Right };

            case QscSymbol symbol when Reference(symbol) is var (subject, field):
                return new ConditionTerm { Subject = subject, Field = field };

            default:
                // Undotted names, calls, arithmetic and reversed comparisons all land here and are
                // printed back unchanged.
                return new ConditionCode(expression);
        }
    }

    /// <summary>
    /// Gathers the operands of a chain of the same operator, so that "a AND b AND c" reads as
    /// one group of three conditions rather than two nested inside one another.
    /// </summary>
    private static void Flatten(QscExpression expression, QscBinaryOperator chain, List<ConditionNode> into)
    {
        if (expression is QscBinary binary && binary.Operator == chain)
        {
            Flatten(binary.Left, chain, into);
            Flatten(binary.Right, chain, into);
            return;
        }

        into.Add(Read(expression));
    }

    private static (string Subject, string Field)? Reference(QscExpression expression)
    {
        if (expression is not QscSymbol symbol)
            return null;

        // The last dot splits the name, so "a.b.c" gives subject "a.b" and field "c". A dot at the
        // start or end, as in ".x" or "x.", yields null.
        var dot = symbol.Name.LastIndexOf('.');
        if (dot <= 0 || dot >= symbol.Name.Length - 1)
            return null;

        return (symbol.Name[..dot], symbol.Name[(dot + 1)..]);
    }

    private static QscExpression? Write(ConditionNode node)
    {
        // A term with a comparison but no value is written as the bare symbol. A term with an
        // empty subject or field is dropped.
        QscExpression? result = node switch
        {
            ConditionGroup group => WriteGroup(group),
            ConditionTerm { Subject.Length: > 0, Field.Length: > 0 } term when term.Compare is { } comparison && term.Value is { } value
                => new QscBinary(comparison, new QscSymbol(term.Symbol), value),
            ConditionTerm { Subject.Length: > 0, Field.Length: > 0 } term => new QscSymbol(term.Symbol),
            ConditionTerm => null,
            ConditionCode code => code.Expression,
            _ => null
        };

        if (result is null)
            return null;

        return node.Negated ? new QscUnary(QscUnaryOperator.LogicalNot, result) : result;
    }

    private static QscExpression? WriteGroup(ConditionGroup group)
    {
        // Items fold to the left, so a, b, c become ((a && b) && c). Unwritable items are skipped,
        // and a group with none returns null so its parent skips it too, even if negated.
        QscExpression? result = null;
        var joiner = group.Any ? QscBinaryOperator.LogicalOr : QscBinaryOperator.LogicalAnd;

        foreach (var item in group.Items)
        {
            var expression = Write(item);
            if (expression is null)
                continue;

            result = result is null ? expression : new QscBinary(joiner, result, expression);
        }

        return result;
    }

    private static void Collect(ConditionNode node, List<string> into)
    {
        switch (node)
        {
            case ConditionGroup group:
                foreach (var item in group.Items)
                    Collect(item, into);
                break;

            case ConditionTerm term:
                into.Add(term.Symbol);
                if (term.Value is { } value)
                    CollectExpression(value, into);
                break;

            case ConditionCode code:
                CollectExpression(code.Expression, into);
                break;
        }
    }

    private static void CollectExpression(QscExpression expression, List<string> into)
    {
        switch (expression)
        {
            // Any dot counts here, including a leading or trailing one. Literals and undotted
            // names contribute nothing.
            case QscSymbol symbol when symbol.Name.Contains('.'):
                into.Add(symbol.Name);
                break;

            case QscUnary unary:
                CollectExpression(unary.Operand, into);
                break;

            case QscBinary binary:
                CollectExpression(binary.Left, into);
                CollectExpression(binary.Right, into);
                break;

            // Only the call's arguments are visited.
            case QscCall call:
                foreach (var argument in call.Arguments)
                    CollectExpression(argument, into);
                break;
        }
    }
}
