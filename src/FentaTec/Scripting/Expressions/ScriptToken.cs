using System.Globalization;

namespace FentaTec.Scripting.Expressions;

/// <summary>
///     The classification the lexer assigns every token of an argument expression.
/// </summary>
public enum ScriptTokenKind
{
    /// <summary>
    /// Terminator ends one argument, while End ends the whole text; a parser must stop on End even
    /// with no Terminator.
    /// </summary>
    Terminator = 0, //  0: end of an argument expression
    BinaryOperator = 1, //  1
    UnaryOperator = 2, //  2
    Ternary = 3, //  3: ? and :
    String = 4, //  4
    Identifier = 5, //  5
    Number = 6, //  6
    /// <summary>
    /// Constant tokens carry their value in Constant, and ToString shows it as Text=value.
    /// </summary>
    Constant = 7, //  7: __LINE__ and __FILE__
    End = 8 //  8: end of the expression text
}

/// <summary>
///     A lexed token of an argument expression: its kind, operator, text, numeric value,
///     constant value and source line.
/// </summary>
public readonly record struct ScriptToken(
    ScriptTokenKind Kind, ScriptOperator Operator, string Text, double Number, int Constant, int Line)
{
    /// <summary>The token that ends the expression text.</summary>
    public static ScriptToken End => new(ScriptTokenKind.End, ScriptOperator.None, string.Empty, 0.0, 0, 0);

    /// <summary>True for operand tokens: strings, identifiers, numbers and constants.</summary>
    public bool IsOperand => Kind is ScriptTokenKind.String or ScriptTokenKind.Identifier or ScriptTokenKind.Number or ScriptTokenKind.Constant;

    /// <summary>
    /// Numbers print with the invariant culture so a decimal point never becomes a comma.
    /// </summary>
    public override string ToString() => Kind switch
    {
        ScriptTokenKind.Number => Number.ToString(CultureInfo.InvariantCulture),
        ScriptTokenKind.String => $"\"{Text}\"",
        ScriptTokenKind.Identifier => Text,
        ScriptTokenKind.Constant => $"{Text}={Constant}",
        ScriptTokenKind.End => "<end>",
        _ => Operator.ToString(),
    };
}
