/*
 * Turns one task parameter's expression text into expression graph nodes and links that point at
 * task nodes. Read resets the shared per-call state (node list, link list, owner and key prefix),
 * compiles and parses the text, then Walk recurses over the parse tree. Operands and Call add
 * their own node first, then walk each child under the path "<path>.<i>" and wire its output to
 * the input pin named by that index. Every node goes through Add, which keys it from the prefix
 * and path and stamps the owner. Because Read overwrites these fields, calls on one instance must
 * not overlap.
 */
using System.Globalization;
using FentaTec.Scripting.Expressions;
using FentaTec.Scripting.Vocabulary;

namespace FentaTec.Editor.Core.Graphs;

/// <summary>
/// Reads one expression parameter into graph nodes and links.
/// </summary>
/// <remarks>
/// <para>The parameter text is compiled for the dialect and parsed by <see cref="ScriptExpressionParser.Parse"/>. The graph is
/// built from that parse tree. Text that does not parse becomes a single raw node.</para>
/// <para>A name of the form <c>&lt;type&gt;_&lt;id&gt;.&lt;field&gt;</c> becomes a link from the task that owns that field.</para>
/// </remarks>
public sealed class ExpressionGraphReader(ScriptVocabulary vocabulary, LevelExpressionDialect dialect, Func<int, TaskGraphNode?> taskById)
{
    private readonly ScriptVocabulary _vocabulary = vocabulary ?? throw new ArgumentNullException(nameof(vocabulary));
    private readonly LevelExpressionDialect _dialect = dialect;
    private readonly Func<int, TaskGraphNode?> _taskById = taskById ?? throw new ArgumentNullException(nameof(taskById));

    /// <summary>
    /// Per-call state, overwritten at the start of every Read and shared by Walk, Name, Call,
    /// Operands, Wire and Add.
    /// </summary>
    private (GraphNodeKey Task, string Parameter) _owner;
    private List<ExpressionGraphNode> _nodes = [];
    private List<GraphLink> _links = [];
    private string _prefix = string.Empty;

    /// <summary>Reads one parameter's text into its subgraph.</summary>
    public ExpressionReadResult Read(string text, TaskGraphNode owner, string parameter)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(owner);
        ArgumentNullException.ThrowIfNull(parameter);

        _nodes = [];
        _links = [];
        _owner = (owner.Key, parameter);
        // Node keys are this prefix plus a tree path. For owner key "t7" and parameter "Count",
        // the root is "t7/Count/r" and its second operand is "t7/Count/r.1".
        _prefix = owner.Key.Value + "/" + parameter + "/";

        // The owner's own name is passed as "<TypeName>_<Id>", the same form that
        // TryParseFieldRead later splits.
        var source = LevelExpression.Compile(text, $"{owner.Task.TypeName}_{owner.Task.Id}", _dialect);
        if (ScriptExpressionParser.IsBlank(source))
        {
            // Blank source gives no nodes, no links and a null root.
            return new ExpressionReadResult([], [], null);
        }

        GraphPinRef root;
        try
        {
            root = Walk(ScriptExpressionParser.Parse(source), "r");
        }
        catch (ScriptExpressionException)
        {
            // Drops any nodes and links added before the parse failed, so the result holds only
            // the raw node. That node keeps the original text, not the compiled source.
            _nodes.Clear();
            _links.Clear();
            root = Add("r", ExpressionNodeKind.Raw, text, ScriptType.Any, []);
        }
        return new ExpressionReadResult(_nodes, _links, root);
    }

    /// <summary>Splits a recorded variable name into its owner's id and field, when it has the form <c>&lt;type&gt;_&lt;id&gt;.&lt;field&gt;</c>.</summary>
    public static bool TryParseFieldRead(string name, out int id, out string field)
    {
        ArgumentNullException.ThrowIfNull(name);
        id = -1;
        field = string.Empty;

        // The last dot is used, so "Timer_12.Elapsed" gives head "Timer_12" and field "Elapsed". A
        // leading dot (dot == 0) or a trailing dot fails.
        var dot = name.LastIndexOf('.');
        if (dot <= 0 || dot == name.Length - 1)
        {
            return false;
        }

        var head = name[..dot];
        var underscore = head.LastIndexOf('_');
        // NumberStyles.None accepts digits only, so "Timer_12" gives id 12, while "Timer_-3",
        // "Timer_ 3" or "Timer_" fail. A failed int.TryParse leaves id at 0, not -1.
        if (underscore < 0 || !int.TryParse(head.AsSpan(underscore + 1), NumberStyles.None, CultureInfo.InvariantCulture, out id))
        {
            return false;
        }

        field = name[(dot + 1)..];
        return true;
    }

    private GraphPinRef Walk(ScriptExpression expression, string path)
    {
        switch (expression.Kind)
        {
            case ScriptExpressionKind.Group:
                // A group with no inner expression falls through to the UnknownName node below.
                if (expression.Left is { } inner)
                {
                    return Walk(inner, path);
                }
                break;

            case ScriptExpressionKind.Number:
                return Add(path, ExpressionNodeKind.Number, expression.ToString(), ScriptType.Real, [], number: expression.Number);

            case ScriptExpressionKind.String:
                return Add(path, ExpressionNodeKind.Text, expression.Text, ScriptType.Text, []);

            case ScriptExpressionKind.Constant:
                return Add(path, ExpressionNodeKind.Constant, expression.ToString(), ScriptType.Int, []);

            case ScriptExpressionKind.Conditional:
                {
                    var branch = new[] { expression.Left!, expression.Right!, expression.Extra! };
                    return Operands(path, ExpressionNodeKind.Conditional, "?:", ScriptType.Any, branch);
                }

            case ScriptExpressionKind.Operator:
                {
                    var op = expression.Operator;
                    // Boolean operators give Bool, comma and assign give Any, and every other
                    // operator gives Real.
                    var type = ScriptOperatorInfo.IsBoolean(op) ? ScriptType.Bool :
                        op is ScriptOperator.Comma or ScriptOperator.Assign ? ScriptType.Any : ScriptType.Real;
                    // A unary operator's single operand is read from Right.
                    var operands = ScriptOperatorInfo.IsUnary(op)
                        ? new[] { expression.Right! }
                        : new[] { expression.Left!, expression.Right! };
                    return Operands(path, ExpressionNodeKind.Operator, ScriptOperatorInfo.GetSymbol(op), type, operands, op);
                }

            case ScriptExpressionKind.Identifier:
                return expression.IsCall
                    ? Call(path, expression.Text, expression.Arguments!, bare: false)
                    : Name(path, expression.Text);
        }

        return Add(path, ExpressionNodeKind.UnknownName, expression.ToString(), ScriptType.Any, []);
    }

    /// <summary>A name is a constant, a global, a native read with no arguments, a variable-group field read, or something unknown.</summary>
    private GraphPinRef Name(string path, string name)
    {
        if (TryParseFieldRead(name, out var id, out var field))
        {
            // A known task yields a pin on that task named by the field, so no node is added and
            // path goes unused. An unknown id gives an UnresolvedField node.
            return _taskById(id) is { } owner
                ? new GraphPinRef(owner.Key, field)
                : Add(path, ExpressionNodeKind.UnresolvedField, name, ScriptType.Any, []);
        }

        // Order matters: a name matching several categories takes the first match, checked after
        // the field-read form.
        if (_vocabulary.TryGetConstant(name, out var group, out _))
        {
            return Add(path, ExpressionNodeKind.Constant, name, ScriptType.EnumOf(group), []);
        }

        if (_vocabulary.Globals.TryGetValue(name, out var global))
        {
            return Add(path, ExpressionNodeKind.Global, name, global.Type, []);
        }

        if (!_vocabulary.TryGetNative(name, out var native))
        {
            return Add(path, ExpressionNodeKind.UnknownName, name, ScriptType.Any, []);
        }

        // A native named without parentheses becomes a bare call with no arguments; the writer
        // prints bare calls without "()".
        return Call(path, name, [], bare: true);
    }

    private GraphPinRef Call(string path, string name, IReadOnlyList<ScriptExpression> arguments, bool bare = false)
    {
        // An unknown name leaves native null. Its inputs are then named "0", "1", ... with type
        // Any, and the node returns Any.
        _vocabulary.TryGetNative(name, out var native);
        var inputs = new NativeParameter[arguments.Count];
        for (var i = 0; i < inputs.Length; i++)
        {
            // Arguments past the arity reuse the last parameter. With arity 2 and four arguments,
            // the parameters are 0, 1, 1, 1.
            inputs[i] = native is { Arity: > 0 } signature
                ? signature.Parameters[Math.Min(i, signature.Arity - 1)]
                : new NativeParameter(i.ToString(CultureInfo.InvariantCulture), ScriptType.Any);
        }
        // The call node is added before its arguments are walked, so it precedes them in the node
        // list.
        var call = Add(path, ExpressionNodeKind.Call, name, native?.Returns ?? ScriptType.Any, inputs, native: native, bare: bare);

        for (var i = 0; i < arguments.Count; i++)
        {
            Wire(Walk(arguments[i], $"{path}.{i}"), call.Node, i);
        }

        return call;
    }

    /// <summary>A unary or binary operator, or a conditional: it has one input pin per operand.</summary>
    private GraphPinRef Operands(string path, ExpressionNodeKind kind, string text, ScriptType type, ScriptExpression[] operands, ScriptOperator op = default)
    {
        var inputs = operands.Select((_, i) => new NativeParameter(i.ToString(CultureInfo.InvariantCulture), ScriptType.Any)).ToArray();
        var node = Add(path, kind, text, type, inputs, op);

        for (var i = 0; i < operands.Length; i++)
        {
            // A null operand is skipped, leaving its input pin unlinked; the writer prints "0" for
            // an unlinked pin.
            if (operands[i] is { } operand)
            {
                Wire(Walk(operand, $"{path}.{i}"), node.Node, i);
            }
        }

        return node;
    }

    /// <summary>
    /// The target pin is always the operand index as text, whatever name the input's
    /// NativeParameter carries.
    /// </summary>
    private void Wire(GraphPinRef from, GraphNodeKey to, int input) =>
        _links.Add(new GraphLink(from, new GraphPinRef(to, input.ToString(CultureInfo.InvariantCulture))));

    private GraphPinRef Add(
        string path,
        ExpressionNodeKind kind,
        string text,
        ScriptType type,
        NativeParameter[] inputs,
        ScriptOperator op = default,
        NativeSignature? native = null,
        double number = 0,
        bool bare = false)
    {
        var node = new ExpressionGraphNode(new GraphNodeKey(_prefix + path), kind, text, type, inputs) { Operator = op, Native = native, Number = number, IsBare = bare, Owner = _owner };
        _nodes.Add(node);
        // Every expression node exposes a single output pin named "out".
        return new GraphPinRef(node.Key, "out");
    }
}
