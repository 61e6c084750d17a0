/*
 * Holds one value node's kind, its fixed input count and the payload fields, and only the payload
 * matching Kind feeds Title; other kinds, and any Kind without a case, show Text as it stands.
 */
namespace FentaTec.Editor.Core.Graphs;

using System.Globalization;
using FentaTec.Scripting.Qsc;
using FentaTec.Scripting.Vocabulary;

/// <summary>
/// A source-derived event logic value: a literal, a call, an operator or an assignment.
/// </summary>
public sealed class EventValueNode(GraphNodeKey key, EventValueKind kind, int inputs) : GraphNode(key)
{
    public EventValueKind Kind { get; } = kind;

    public int InputCount { get; } = inputs;

    public string Text { get; init; } = string.Empty;

    public int Integer { get; init; }

    public float Real { get; init; }

    public QscUnaryOperator Unary { get; init; }

    public QscBinaryOperator Binary { get; init; }

    public NativeSignature? Native { get; init; }

    /// <summary>
    /// Numbers use the invariant culture so a title doesn't change with the user's locale; "R"
    /// writes a Real that parses back to the same float, so 0.1f shows as "0.1". A Call with Text
    /// "Spawn" shows "Spawn()".
    /// </summary>
    public override string Title =>
        this.Kind switch
        {
            EventValueKind.Integer => this.Integer.ToString(System.Globalization.CultureInfo.InvariantCulture),
            EventValueKind.Real => this.Real.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
            EventValueKind.Text => "\"" + this.Text + "\"",
            EventValueKind.Call => this.Text + "()",
            EventValueKind.Unary => this.Unary.ToString(),
            EventValueKind.Binary => this.Binary.ToString(),
            EventValueKind.Assignment => "Set",
            _ => this.Text,
        };
}
