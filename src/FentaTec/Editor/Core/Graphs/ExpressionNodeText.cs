/*
 * Turns expression-graph nodes into display labels. Describe switches on the node kind and builds
 * an ExpressionNodeLabel holding a title, a subtitle, input captions, an output caption and one
 * sentence. It hands operators, constants and calls to private helpers. Call relies on Humanise to
 * split a native's name into a prefix and spaced words, and on Category to render its category
 * path. The class keeps no state, so the methods can be called in any order.
 */
using System.Globalization;
using System.Text;
using FentaTec.Scripting.Expressions;
using FentaTec.Scripting.Vocabulary;

namespace FentaTec.Editor.Core.Graphs;

/// <summary>
/// Names an expression-graph node: what it is, what its inputs and output are called, and what it does. Pure core logic so the diagram that draws the graph and any listing of it name a node the same way.
/// </summary>
public static class ExpressionNodeText
{
    /// <summary>
    /// The long-form reading of one node: its title, subtitle, input and output captions and a sentence on what it does.
    /// </summary>
    public static ExpressionNodeLabel Describe(ExpressionGraphNode node, ScriptVocabulary? vocabulary = null)
    {
        ArgumentNullException.ThrowIfNull(node);

        // Any kind value not matched by an earlier arm gets the unreadable-expression label, with
        // no inputs and a "Value" output.
        return node.Kind switch
        {
            ExpressionNodeKind.Operator => Operator(node),
            ExpressionNodeKind.Conditional => new ExpressionNodeLabel(
                Title: "Select",
                Subtitle: "condition ? a : b",
                Inputs: ["Condition", "If True", "If False"],
                Output: "Result",
                Doc: "The second input while the condition holds, the third otherwise."),
            ExpressionNodeKind.Number => new ExpressionNodeLabel("Number", "Literal", [], node.Text, $"The number {node.Text}."),
            ExpressionNodeKind.Text => new ExpressionNodeLabel("Text", "Literal", [], node.Text, "A piece of text."),
            ExpressionNodeKind.Constant => Constant(node, vocabulary),
            ExpressionNodeKind.Global => new ExpressionNodeLabel(node.Text, $"Global · {node.OutputType}", [],
                "Value", $"The game's {node.Text}, read every tick."),
            ExpressionNodeKind.Call => Call(node),
            ExpressionNodeKind.UnresolvedField => new ExpressionNodeLabel(
                node.Text, "Missing task", [], "Value",
                node.Text + " names a task this mission does not have, so it reads nothing."),
            ExpressionNodeKind.UnknownName => new ExpressionNodeLabel(node.Text, "Unknown name", [], "Value",
                node.Text + " is not a name the game knows."),
            _ => new ExpressionNodeLabel("Unreadable expression", "Kept as written", [], "Value",
                "The game cannot read this text, so it treats the expression as empty.")
        };
    }

    /// <summary>
    /// Spells a native's name out as words: underscores become spaces, a space goes in at each case break and the first letter is upper-cased. The part before the first underscore is returned apart as the separator.
    /// </summary>
    public static (string Text, string Separator) Humanise(string name)
    {
        ArgumentNullException.ThrowIfNull(name);

        // This is the index of the first underscore. An index of 0 counts as no prefix, so "_Foo"
        // keeps its leading underscore in the tail, where it becomes a space.
        var apostrophe = name.IndexOf('_', StringComparison.Ordinal);
        var separator = apostrophe > 0 ? name[..apostrophe] : string.Empty;
        // For example, "PLAYER_GetHealth" gives the separator "PLAYER" and the tail "GetHealth",
        // which the loop turns into "Get Health".
        var tail = apostrophe > 0 ? name[(apostrophe + 1)..] : name;

        var text = new StringBuilder(tail.Length + 8);
        for (var index = 0; index < tail.Length; index++)
        {
            var symbol = tail[index];

            // Each underscore becomes exactly one space. The check before an upper-case letter
            // below refuses to add a second space after it.
            if (symbol == '_')
            {
                text.Append(' ');
                continue;
            }

            // A space goes before an upper-case letter that follows a lower-case one, or that ends
            // a run of capitals and starts a word. For "HTTPServer", at 'S' the previous letter
            // 'P' is upper and the next letter 'e' is lower, giving "HTTP Server".
            if (index > 0 && char.IsUpper(symbol) && (char.IsLower(tail[index - 1]) ||
                (index + 1 < tail.Length && char.IsLower(tail[index + 1]) && char.IsUpper(tail[index - 1]))) &&
                text.Length > 0 && text[^1] != ' ')
                text.Append(' ');

            // Only the tail's first character is upper-cased. If the tail starts with an
            // underscore, that character is a space, so "x" in "_x" stays lower-case.
            text.Append(index == 0 ? char.ToUpperInvariant(symbol) : symbol);
        }

        return (text.ToString(), separator);
    }

    /// <summary>
    /// Joins the '|'-separated parts of a category path with " › ", trimming each part and dropping empty ones.
    /// </summary>
    public static string Category(string category)
    {
        ArgumentNullException.ThrowIfNull(category);

        // Empty and blank parts vanish. "Props| |Doors" gives "Props › Doors", and an empty string
        // gives an empty result.
        return string.Join(" › ", category.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
    }

    private static ExpressionNodeLabel Operator(ExpressionGraphNode node)
    {
        var symbol = ScriptOperatorInfo.GetSymbol(node.Operator);

        // Operators without their own arm use their symbol as the title and a generic sentence.
        var (title, text) = node.Operator switch
        {
            ScriptOperator.Add => ("Add", "A plus B."),
            ScriptOperator.Subtract => ("Subtract", "A minus B."),
            ScriptOperator.Multiply => ("Multiply", "A times B."),
            ScriptOperator.Divide => ("Divide", "A divided by B."),
            ScriptOperator.UnaryMinus => ("Negate", "The value with its sign flipped."),
            ScriptOperator.UnaryPlus => ("Plus", "The value, unchanged."),

            ScriptOperator.BitwiseOr => ("Bitwise OR", "The bits set in A or B."),
            ScriptOperator.BitwiseXor => ("Bitwise XOR", "The bits set in A or B but not both."),
            ScriptOperator.BitwiseAnd => ("Bitwise AND", "The bits set in both A and B."),
            ScriptOperator.ShiftLeft => ("Shift Left", "A's bits moved B places up."),
            ScriptOperator.ShiftRight => ("Shift Right", "A's bits moved B places down."),
            ScriptOperator.BitwiseNot => ("Bitwise NOT", "Every bit of the value flipped."),

            ScriptOperator.Equal => ("Equal", "True when A equals B."),
            ScriptOperator.NotEqual => ("Not Equal", "True when A differs from B."),
            ScriptOperator.Less => ("Less", "True when A is below B."),
            ScriptOperator.Greater => ("Greater", "True when A is above B."),
            ScriptOperator.LessOrEqual => ("Less or Equal", "True when A is at most B."),
            ScriptOperator.GreaterOrEqual => ("Greater or Equal", "True when A is at least B."),

            ScriptOperator.Not => ("NOT", "True when the value is false."),
            ScriptOperator.LogicalOr => ("OR", "True when either input is; the second is not read when the first holds."),
            ScriptOperator.LogicalAnd => ("AND", "True when both inputs are; the second is not read when the first fails."),

            ScriptOperator.Assign => ("Set", "Writes the value into the target, then gives it."),
            ScriptOperator.Comma => ("Then", "Does the first, then the second, and gives the second."),

            _ => (symbol, "An operator.")
        };

        // Comma and Assign get fixed captions. Every other operator is captioned by input count:
        // one input gives "Value", and any other count gives just "A" and "B".
        var captions = node.Operator == ScriptOperator.Comma ? (IReadOnlyList<string>)["First", "Then"]
            : node.Operator == ScriptOperator.Assign ? (IReadOnlyList<string>)["Target", "Value"]
            : node.Inputs.Count == 1 ? ["Value"]
            : ["A", "B"];

        // The subtitle follows the same count. It is the symbol before "value" for one input, and
        // the symbol between A and B otherwise.
        var subtitle = node.Inputs.Count == 1 ? symbol + " value" : "A " + symbol + " B";
        return new ExpressionNodeLabel(title, subtitle, captions, "Result", text);
    }

    private static ExpressionNodeLabel Constant(ExpressionGraphNode node, ScriptVocabulary? vocabulary)
    {
        // Without a vocabulary, or when the name is not found, the node falls back to the plain
        // constant label below.
        if (vocabulary is not null && vocabulary.TryGetConstant(node.Text, out var database, out var value))
            return new ExpressionNodeLabel(
                node.Text, string.Create(CultureInfo.InvariantCulture, $"Constant · {database} = {value}"), [], "Value",
                $"The game's {database} constant {node.Text}, which is {value.ToString(CultureInfo.InvariantCulture)}.");

        return new ExpressionNodeLabel(node.Text, "Constant", [], "Value", "The game's constant " + node.Text + ".");
    }

    private static ExpressionNodeLabel Call(ExpressionGraphNode node)
    {
        var (title, separator) = Humanise(node.Text);

        // Native may be null. A null or empty category yields the subtitle "Native".
        var category = node.Native?.Category;
        var kind = category is { Length: > 0 } ? Category(category) : "Native";
        // The name's prefix, when there is one, leads the subtitle. For example, "PLAYER" gives
        // "PLAYER · Native".
        var subtitle = separator.Length > 0 ? separator + " · " + kind : kind;

        var captions = new List<string>();
        // Inputs without a name are numbered by position from 1, so an unnamed third input reads
        // "Argument 3".
        captions.AddRange(node.Inputs.Select((p, i) => string.IsNullOrEmpty(p.Name) ? $"Argument {i + 1}" : p.Name!));

        // "Done" appears only when the native is known and has no return type. A node without
        // native data still shows "Result".
        var outputCaption = node.Native is { Returns: null } ? "Done" : "Result";

        // Without native documentation, the sentence simply names the call.
        return new ExpressionNodeLabel(title, subtitle, captions.AsReadOnly(), outputCaption,
            node.Native?.Doc ?? "Calls " + node.Text + ".");
    }
}
