namespace FentaTec.Scripting.Expressions;

/// <summary>
/// The operators of the QSC expression evaluator. The numeric values are fixed operator codes;
/// 7 and 26 are unused.
/// </summary>
public enum ScriptOperator
{
    /// <summary>No operator.</summary>
    None = 0,

    /// <summary>
    /// Values are fixed operator codes, so renumbering or filling the gaps at 7 and 26 would change
    /// every stored code; IsBoolean also relies on Equal through Not being contiguous.
    /// </summary>
    Add = 1,
    Subtract = 2,
    /// <summary>
    /// Unary plus and minus share the symbols of Add and Subtract, so the lexer's context, not the
    /// text, picks the unary form.
    /// </summary>
    UnaryPlus = 3,
    UnaryMinus = 4,
    Multiply = 5,
    Divide = 6,
    BitwiseOr = 8,
    BitwiseXor = 9,
    BitwiseAnd = 10,
    ShiftLeft = 11,
    ShiftRight = 12,
    BitwiseNot = 13,
    Equal = 14,
    NotEqual = 15,
    Less = 16,
    Greater = 17,
    LessOrEqual = 18,
    GreaterOrEqual = 19,
    Not = 20,
    /// <summary>
    /// Parentheses, semicolon, colon and braces have no precedence; passing them to GetPrecedence
    /// throws rather than returning a default.
    /// </summary>
    OpenParen = 21,
    CloseParen = 22,
    Semicolon = 23,
    Comma = 24,
    /// <summary>
    /// Assign and Question are right-associative, so a = b = c groups as a = (b = c).
    /// </summary>
    Assign = 25,
    /// <summary>
    /// LogicalOr and LogicalAnd sit after the gap at 26 and outside the Equal..Not range, which is
    /// why IsBoolean names them separately.
    /// </summary>
    LogicalOr = 27,
    LogicalAnd = 28,
    /// <summary>
    /// Question binds at 13, looser than LogicalOr at 12 and tighter than Assign at 14, so a || b ?
    /// x : y tests a || b.
    /// </summary>
    Question = 29,
    Colon = 30,
    OpenBrace = 31,
    CloseBrace = 32
}

/// <summary>Metadata for <see cref="ScriptOperator"/>.</summary>
public static class ScriptOperatorInfo
{
    /// <summary>
    /// Operator precedence — lower binds tighter; <c>Question</c> is 13, <c>Assign</c> 14 and
    /// <c>Comma</c> 15. Operators without a precedence throw.
    /// </summary>
    public static int GetPrecedence(ScriptOperator op) => op switch
    {
        ScriptOperator.UnaryPlus => 2,
        ScriptOperator.UnaryMinus => 2,
        ScriptOperator.BitwiseNot => 2,
        ScriptOperator.Not => 2,
        ScriptOperator.Multiply => 3,
        ScriptOperator.Divide => 3,
        ScriptOperator.Add => 4,
        ScriptOperator.Subtract => 4,
        ScriptOperator.ShiftLeft => 5,
        ScriptOperator.ShiftRight => 5,
        ScriptOperator.Less => 6,
        ScriptOperator.Greater => 6,
        ScriptOperator.LessOrEqual => 6,
        ScriptOperator.GreaterOrEqual => 6,
        ScriptOperator.Equal => 7,
        ScriptOperator.NotEqual => 7,
        ScriptOperator.BitwiseAnd => 8,
        ScriptOperator.BitwiseXor => 9,
        ScriptOperator.BitwiseOr => 10,
        ScriptOperator.LogicalAnd => 11,
        ScriptOperator.LogicalOr => 12,
        ScriptOperator.Question => 13,
        ScriptOperator.Assign => 14,
        ScriptOperator.Comma => 15,
        _ => throw new ArgumentOutOfRangeException(nameof(op), op,
            "Operator has no precedence; the original fatals with \"Unknown opcode\" here."),
    };

    /// <summary>
    /// The display symbol for an operator — <c>+</c>/<c>-</c> also for the unary forms,
    /// <c>==</c>, <c>=</c>, <c>,</c>, etc. Anything else falls back to its enum name.
    /// </summary>
    public static string GetSymbol(ScriptOperator op) => op switch
    {
        ScriptOperator.Add or ScriptOperator.UnaryPlus => "+",
        ScriptOperator.Subtract or ScriptOperator.UnaryMinus => "-",
        ScriptOperator.Multiply => "*",
        ScriptOperator.Divide => "/",
        ScriptOperator.BitwiseOr => "|",
        ScriptOperator.BitwiseXor => "^",
        ScriptOperator.BitwiseAnd => "&",
        ScriptOperator.ShiftLeft => "<<",
        ScriptOperator.ShiftRight => ">>",
        ScriptOperator.BitwiseNot => "~",
        ScriptOperator.Equal => "==",
        ScriptOperator.NotEqual => "!=",
        ScriptOperator.Less => "<",
        ScriptOperator.Greater => ">",
        ScriptOperator.LessOrEqual => "<=",
        ScriptOperator.GreaterOrEqual => ">=",
        ScriptOperator.Not => "!",
        ScriptOperator.Assign => "=",
        ScriptOperator.LogicalOr => "||",
        ScriptOperator.LogicalAnd => "&&",
        ScriptOperator.Comma => ",",
        _ => op.ToString(),
    };

    /// <summary>Whether the operator yields a boolean.</summary>
    public static bool IsBoolean(ScriptOperator op) => op is >= ScriptOperator.Equal and <= ScriptOperator.Not or ScriptOperator.LogicalOr or ScriptOperator.LogicalAnd;

    /// <summary>Whether the operator is unary.</summary>
    public static bool IsUnary(ScriptOperator op) => op is ScriptOperator.UnaryPlus or ScriptOperator.UnaryMinus or ScriptOperator.BitwiseNot or ScriptOperator.Not;

    /// <summary>
    /// Whether the operator is left-associative — everything but unary operators,
    /// <c>=</c> and <c>?</c>.
    /// </summary>
    public static bool IsLeftAssociative(ScriptOperator op) => !(IsUnary(op) || op == ScriptOperator.Assign || op == ScriptOperator.Question);
}
