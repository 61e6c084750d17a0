using System.Globalization;
using System.Text;
using FentaTec.Scripting.Expressions;

namespace FentaTec.Editor.Core.Graphs;

/// <summary>
/// Writes an expression graph back to source text: the inverse of <see cref="ExpressionGraphReader"/>.
/// </summary>
/// <remarks>
/// <para>Operands are parenthesised by precedence, so the text it produces parses back into the same tree.</para>
/// <para>A conditional is not a <see cref="ScriptOperator"/>, so <see cref="ScriptOperatorInfo.GetPrecedence(ScriptOperator)"/>
/// does not cover it: it sits one level looser than the logical-or. A call argument takes the level of the comma.</para>
/// </remarks>
public static class ExpressionGraphWriter
{
    /// <summary>Prints a parameter's subgraph, or an empty string when nothing is connected.</summary>
    public static string Write(MissionGraph graph, GraphNodeKey task, string parameter)
    {
        ArgumentNullException.ThrowIfNull(graph);
        ArgumentNullException.ThrowIfNull(parameter);

        // When no root is recorded for the parameter, the result is the empty string.
        return graph.ExpressionRoots.TryGetValue((task, parameter), out var root) ? Write(graph, root) : string.Empty;
    }

    /// <summary>Prints the subtree that produces one pin.</summary>
    public static string Write(MissionGraph graph, GraphPinRef output)
    {
        ArgumentNullException.ThrowIfNull(graph);

        var text = new StringBuilder();
        Append(graph, output, text);
        return text.ToString();
    }

    private const int Atom = 0;

    private static void Append(MissionGraph graph, GraphPinRef output, StringBuilder text)
    {
        switch (graph.Nodes[output.Node])
        {
            case TaskGraphNode task:
                // A task source is written as a field read, "<type>_<id>.<pin>", which the reader
                // turns back into the same link.
                text.Append(CultureInfo.InvariantCulture, $"{task.Task.TypeName}_{task.Task.Id}.{output.Pin}");
                return;

            case ExpressionGraphNode node:
                AppendNode(graph, node, text);
                return;
        }
    }

    private static void AppendNode(MissionGraph graph, ExpressionGraphNode node, StringBuilder text)
    {
        switch (node.Kind)
        {
            case ExpressionNodeKind.Number:
                // 245 reads back as 245, not 245.0, and 1E+2 does not become 100.
                var plain = double.TryParse(node.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) && parsed == node.Number;
                text.Append(plain ? node.Text : node.Number.ToString("R", CultureInfo.InvariantCulture));
                return;

            case ExpressionNodeKind.Text:
                // Only double quotes are escaped; a backslash in the text is copied unchanged.
                text.Append('"').Append(node.Text.Replace("\"", "\\\"", StringComparison.Ordinal)).Append('"');
                return;

            case ExpressionNodeKind.Call:
                text.Append(node.Text);
                if (!node.IsBare)
                {
                    text.Append('(');
                    for (var i = 0; i < node.Inputs.Count; i++)
                    {
                        if (i > 0)
                        {
                            text.Append(", ");
                        }
                        // Arguments are bounded by the comma's level, so a comma expression used
                        // as an argument is bracketed and stays a single argument.
                        Operand(graph, node, i, ScriptOperatorInfo.GetPrecedence(ScriptOperator.Comma), text);
                    }
                    text.Append(')');
                }
                return;

            case ExpressionNodeKind.Operator when ScriptOperatorInfo.IsUnary(node.Operator):
                text.Append(node.Text);
                // A unary operand is bracketed whenever it is not an atom, whatever its level.
                Operand(graph, node, 0, ScriptOperatorInfo.GetPrecedence(node.Operator), text, unary: true);
                return;

            case ExpressionNodeKind.Operator:
                {
                    // A right-associative operator keeps a child of its own level bare on the right.
                    var own = ScriptOperatorInfo.GetPrecedence(node.Operator);
                    // A left-associative operator brackets a left child of its own level and keeps
                    // a right one bare; for example "a - (b - c)" keeps its brackets.
                    var left = ScriptOperatorInfo.IsLeftAssociative(node.Operator) ? own + 1 : own;
                    Operand(graph, node, 0, left, text);
                    // A comma takes a space only after it.
                    text.Append(node.Operator == ScriptOperator.Comma ? ", " : " " + node.Text + " ");
                    Operand(graph, node, 1, ScriptOperatorInfo.IsLeftAssociative(node.Operator) ? own : own + 1, text);
                    return;
                }

            case ExpressionNodeKind.Conditional:
                {
                    // The condition is written at the logical-or level and the branches one level
                    // above it.
                    var own = ScriptOperatorInfo.GetPrecedence(ScriptOperator.LogicalOr);
                    Operand(graph, node, 0, own, text);
                    text.Append(" ? ");
                    Operand(graph, node, 1, own + 1, text);
                    text.Append(" : ");
                    Operand(graph, node, 2, own + 1, text);
                    return;
                }

            default:
                text.Append(node.Text);
                return;
        }
    }

    /// <summary>Writes one operand, wrapping it when its own operator binds more loosely than the slot it fills.</summary>
    private static void Operand(MissionGraph graph, ExpressionGraphNode node, int index, int limit, StringBuilder text, bool unary = false)
    {
        var source = graph.SourceOf(new GraphPinRef(node.Key, index.ToString(CultureInfo.InvariantCulture)));
        if (source is not { } right)
        {
            // An unlinked input prints "0", so the text still parses.
            text.Append('0');
            return;
        }

        var precedence = PrecedenceOf(graph, right);
        // A larger number means a looser binding: wrapping happens when the child's level reaches
        // the limit. Atoms are never wrapped.
        var bracket = unary ? precedence != Atom : precedence >= limit && precedence != Atom;

        if (bracket)
        {
            text.Append('(');
        }

        Append(graph, right, text);

        if (bracket)
        {
            text.Append(')');
        }
    }

    /// <summary>The precedence of the node behind a pin; anything but an operator or a conditional is an atom.</summary>
    private static int PrecedenceOf(MissionGraph graph, GraphPinRef output) => graph.Nodes[output.Node] switch
    {
        ExpressionGraphNode { Kind: ExpressionNodeKind.Operator } node => ScriptOperatorInfo.GetPrecedence(node.Operator),
        ExpressionGraphNode { Kind: ExpressionNodeKind.Conditional } => ScriptOperatorInfo.GetPrecedence(ScriptOperator.LogicalOr) + 1,
        _ => Atom,
    };
}
