/*
 * An immutable parsed expression node that stores all kinds in one shape. Each factory fills only
 * the slots its kind uses. Left, Right and Extra hold children, Text holds names or string
 * contents, and Number or Constant hold values. ToString prints the tree back out with full
 * parentheses.
 */
namespace FentaTec.Scripting.Expressions;

public sealed class ScriptExpression
{
    /// <summary>
    /// This is never null, because the constructor substitutes an empty array, so Arguments can be
    /// enumerated without a check.
    /// </summary>
    private readonly ScriptExpression[] _arguments;

    private ScriptExpression(ScriptExpressionKind kind, ScriptOperator op, string text,
        double number, int constant, int line, ScriptExpression? left, ScriptExpression? right,
        ScriptExpression? extra, ScriptExpression[]? arguments)
    {
        Kind = kind;
        Operator = op;
        Text = text;
        Number = number;
        Constant = constant;
        Line = line;
        Left = left;
        Right = right;
        Extra = extra;
        _arguments = arguments ?? [];
    }

    public ScriptExpressionKind Kind { get; }

    public ScriptOperator Operator { get; }

    public string Text { get; }

    public double Number { get; }

    /// <summary>
    /// It is set only by FromConstant, which also puts the same value into Number.
    /// </summary>
    public int Constant { get; }

    public int Line { get; }

    public ScriptExpression? Left { get; }

    public ScriptExpression? Right { get; }

    /// <summary>
    /// It is used only by conditionals, for the false branch.
    /// </summary>
    public ScriptExpression? Extra { get; }

    public IReadOnlyList<ScriptExpression> Arguments => _arguments;

    /// <summary>
    /// Calls share the Identifier kind with plain names, and this flag is the only thing that
    /// separates them.
    /// </summary>
    public bool IsCall { get; private init; }

    /// <summary>
    /// Function calls are identifiers too, but they cannot be assigned to.
    /// </summary>
    public bool IsAssignable => Kind == ScriptExpressionKind.Identifier && !IsCall;

    public static ScriptExpression FromConstant(int value, string name, int line) =>
        new(ScriptExpressionKind.Constant, ScriptOperator.None, name, value, value, line,
            null, null, null, null);

    public static ScriptExpression FromString(string text, int line) =>
        new(ScriptExpressionKind.String, ScriptOperator.None, text, 0, 0, line, null, null, null,
            null);

    public static ScriptExpression FromNumber(double value, int line) =>
        new(ScriptExpressionKind.Number, ScriptOperator.None, string.Empty, value, 0, line, null,
            null, null, null);

    public static ScriptExpression FromIdentifier(string name, int line) =>
        new(ScriptExpressionKind.Identifier, ScriptOperator.None, name, 0, 0, line, null, null,
            null, null);

    public static ScriptExpression FromCall(string name, ScriptExpression[] arguments, int line) =>
        new(ScriptExpressionKind.Identifier, ScriptOperator.None, name, 0, 0, line, null, null,
            null, arguments)
        { IsCall = true };

    /// <summary>
    /// The inner expression is stored in Left.
    /// </summary>
    public static ScriptExpression FromGroup(ScriptExpression inner, int line) =>
        new(ScriptExpressionKind.Group, ScriptOperator.None, string.Empty, 0, 0, line, inner, null,
            null, null);

    /// <summary>
    /// The operand goes in Right and Left stays null, which is what ToString relies on for unary
    /// operators.
    /// </summary>
    public static ScriptExpression FromUnary(ScriptOperator op, ScriptExpression operand,
        int line) =>
        new(ScriptExpressionKind.Operator, op, string.Empty, 0, 0, line, null, operand, null,
            null);

    public static ScriptExpression FromBinary(ScriptOperator op, ScriptExpression left,
        ScriptExpression right, int line) =>
        new(ScriptExpressionKind.Operator, op, string.Empty, 0, 0, line, left, right, null,
            null);

    /// <summary>
    /// Condition, true branch and false branch map to Left, Right and Extra.
    /// </summary>
    public static ScriptExpression FromConditional(ScriptExpression condition,
        ScriptExpression whenTrue, ScriptExpression whenFalse, int line) =>
        new(ScriptExpressionKind.Conditional, ScriptOperator.Question, string.Empty, 0, 0, line,
            condition, whenTrue, whenFalse, null);

    /// <summary>
    /// Numbers print with up to 16 decimals and no trailing zeros, so 2.5 gives "2.5" and 3.0 gives
    /// "3". String text is wrapped in quotes without re-escaping.
    /// </summary>
    public override string ToString() => Kind switch
    {
        ScriptExpressionKind.Constant => Text.Length > 0
            ? Text
            : Constant.ToString(System.Globalization.CultureInfo.InvariantCulture),
        ScriptExpressionKind.String => "\"" + Text + "\"",
        ScriptExpressionKind.Number => Number.ToString(
            "0.################", System.Globalization.CultureInfo.InvariantCulture),
        ScriptExpressionKind.Identifier => IsCall
            ? Text + "(" + string.Join(", ", _arguments.Select(a => a.ToString())) + ")"
            : Text,
        ScriptExpressionKind.Group => $"({Left})",
        ScriptExpressionKind.Conditional => $"({Left} ? {Right} : {Extra})",
        ScriptExpressionKind.Operator => ScriptOperatorInfo.IsUnary(Operator)
            ? $"({ScriptOperatorInfo.GetSymbol(Operator)}{Right})"
            : $"({Left} {ScriptOperatorInfo.GetSymbol(Operator)} {Right})",
        _ => base.ToString() ?? string.Empty
    };
}
