/*
 * Gives called functions indexed access to their argument nodes. Each getter evaluates the node on
 * every call through the shared evaluator, so an argument is computed only when read and again on
 * each read.
 */
namespace FentaTec.Scripting.Expressions;

public sealed class ScriptArguments(ScriptExpressionEvaluator evaluator,
    IReadOnlyList<ScriptExpression> nodes)
{
    private static readonly ScriptExpression[] NoArguments = [];
    private readonly ScriptExpressionEvaluator _evaluator = evaluator ??
        throw new ArgumentNullException(nameof(evaluator));
    private readonly IReadOnlyList<ScriptExpression> _nodes = nodes ??
        throw new ArgumentNullException(nameof(nodes));

    /// <summary>
    /// Shares one static empty array, so empty argument lists allocate no node storage.
    /// </summary>
    public static ScriptArguments Empty(ScriptExpressionEvaluator evaluator) =>
        new(evaluator, NoArguments);

    public int Count => _nodes.Count;

    public int GetInt32(int index)
    {
        ScriptExpression? node = At(index);
        return node is null ? 0 : _evaluator.EvaluateInt32(node);
    }

    /// <summary>
    /// Any nonzero integer result counts as true.
    /// </summary>
    public bool GetBoolean(int index) => GetInt32(index) != 0;

    public double GetReal(int index)
    {
        ScriptExpression? node = At(index);
        return node is null ? 0.0 : _evaluator.EvaluateReal(node);
    }

    public string GetText(int index)
    {
        ScriptExpression? node = At(index);
        return node is null ? string.Empty : _evaluator.EvaluateText(node);
    }

    /// <summary>
    /// An index outside the list yields null, so the getters return 0, 0.0 or an empty string
    /// instead of throwing.
    /// </summary>
    private ScriptExpression? At(int index) => index >= 0 && index < _nodes.Count ? _nodes[index] : null;
}
