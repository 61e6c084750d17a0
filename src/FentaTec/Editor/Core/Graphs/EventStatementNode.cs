namespace FentaTec.Editor.Core.Graphs;

using FentaTec.Scripting.Vocabulary;

/// <summary>
/// A statement-level event logic node: its kind and text, with the names of its execution
/// input, next, true/false outputs and condition input.
/// </summary>
public sealed class EventStatementNode(GraphNodeKey key, EventStatementKind kind, string text) : GraphNode(key)
{
    /// <summary>
    /// Port names for the graph; renaming one changes the keys that wires are stored against.
    /// </summary>
    public const string In = "in";
    public const string Next = "next";
    public const string True = "true";
    public const string False = "false";
    public const string Condition = "condition";

    public EventStatementKind Kind { get; } = kind;

    public string Text { get; } = text;

    /// <summary>
    /// A call node is titled by its own text; any kind not listed falls back to "Do".
    /// </summary>
    public override string Title =>
        this.Kind switch
        {
            EventStatementKind.Start => "Start",
            EventStatementKind.Call => this.Text,
            EventStatementKind.Branch => this.Event is null ? "Branch" : "On " + this.Event,
            EventStatementKind.Loop => "While",
            _ => "Do",
        };

    /// <summary>
    /// The event a branch handles, or <c>null</c>; a branch with an event is titled by it.
    /// </summary>
    public string? Event { get; init; }

    public NativeSignature? Native { get; init; }

    /// <summary>
    /// Kept apart from Native, so a call can carry a count without a resolved signature.
    /// </summary>
    public int ArgumentCount { get; init; }

    /// <summary>Whether a conditional (<see cref="EventStatementKind.Branch"/>) carries an else arm.</summary>
    public bool HasElse { get; init; }
}
