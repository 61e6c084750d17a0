namespace FentaTec.Scripting.Expressions;

/// <summary>
///     The node kinds of the expression syntax tree the arithmetic parser builds.
/// </summary>
public enum ScriptExpressionKind
{
    /// <summary>
    /// Values 4 and 0 are unused; these values are distinct from ScriptTokenKind, so the two must
    /// never be cast into each other.
    /// </summary>
    Constant = 1, //  1: __LINE__ and __FILE__
    String = 2, //  2
    Number = 3, //  3
    Identifier = 5, //  5
    Group = 6, //  6: parenthesized subexpression
    Conditional = 7, //  7: x ? 5 : 10
    Operator = 8 //  8: x + y
}
