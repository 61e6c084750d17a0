namespace FentaTec.Editor.Core.Graphs;

/// <summary>What a statement of an event graph is.</summary>
public enum EventStatementKind
{
    Start,
    Call,
    Expression,
    Branch,
    Loop,
}

/// <summary>What a value of an event graph is.</summary>
public enum EventValueKind
{
    Integer,
    Real,
    Text,
    Symbol,
    /// <summary>
    /// A value that calls a function, apart from the Call statement kind.
    /// </summary>
    Call,
    Unary,
    Binary,
    Assignment,
}

/// <summary>What a node of an expression is.</summary>
public enum ExpressionNodeKind
{
    Number,
    Text,
    Constant,
    Global,
    UnresolvedField,
    UnknownName,
    Operator,
    Conditional,
    Call,
    /// <summary>
    /// Text kept as written.
    /// </summary>
    Raw,
    /// <summary>
    /// Conditions: held on the one input they feed rather than drawn as nodes of their own.
    /// </summary>
    Flag,
    Comparison,
    Count,
}
