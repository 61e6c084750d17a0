namespace FentaTec.Scripting.Qsc;

/// <summary>
///     The token kinds of the QSC lexer.
/// </summary>
public enum QscTokenKind
{
    /// <summary>A token that terminates an expression span.</summary>
    End = 0,
    /// <summary>
    /// Integer and Real are split here, unlike ScriptTokenKind, which has one Number kind.
    /// </summary>
    Identifier = 1,
    Integer = 2,
    Real = 3,
    String = 4,
    Punctuation = 5
}

/// <summary>The unary operators.</summary>
public enum QscUnaryOperator
{
    /// <summary>
    /// Numbering starts at 0 and differs from ScriptOperator codes, so converting needs an explicit
    /// mapping, never a cast.
    /// </summary>
    Plus = 0,
    Minus = 1,
    BitwiseNot = 2,
    LogicalNot = 3
}

/// <summary>
///     The binary operators.
/// </summary>
public enum QscBinaryOperator
{
    Add = 0,
    Subtract = 1,
    Multiply = 2,
    Divide = 3,
    ShiftLeft = 4,
    ShiftRight = 5,
    BitwiseAnd = 6,
    BitwiseOr = 7,
    BitwiseXor = 8,
    LogicalAnd = 9,
    LogicalOr = 10,
    /// <summary>
    /// Comparisons follow the logical operators here, unlike their order in ScriptOperator.
    /// </summary>
    Equal = 11,
    NotEqual = 12,
    Less = 13,
    LessOrEqual = 14,
    Greater = 15,
    GreaterOrEqual = 16
}
