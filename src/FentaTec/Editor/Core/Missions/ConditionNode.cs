using FentaTec.Scripting.Qsc;

namespace FentaTec.Editor.Core.Missions;

/// <summary>
/// A node of a condition tree.
/// </summary>
public abstract class ConditionNode
{
    /// <summary>
    /// Whether the node's truth is inverted.
    /// </summary>
    public bool Negated { get; set; }
}

/// <summary>
/// A group of nodes combined with 'and' or 'or'.
/// </summary>
public sealed class ConditionGroup : ConditionNode
{
    /// <summary>
    /// Whether any node satisfies the group rather than every one.
    /// </summary>
    public bool Any { get; set; }

    /// <summary>
    /// The nodes within the group.
    /// </summary>
    public List<ConditionNode> Items { get; } = [];
}

/// <summary>
/// A reference 'subject.field'.
/// </summary>
public sealed class ConditionTerm : ConditionNode
{
    /// <summary>
    /// The referenced object's name.
    /// </summary>
    public string Subject { get; set; } = string.Empty;

    /// <summary>
    /// The referenced field on that object.
    /// </summary>
    public string Field { get; set; } = string.Empty;

    /// <summary>
    /// The comparison used, for example '&gt;', or null when the reference is tested on its own.
    /// </summary>
    public QscBinaryOperator? Compare { get; set; }

    /// <summary>
    /// The expression the reference is compared with.
    /// </summary>
    public QscExpression? Value { get; set; }

    /// <summary>
    /// The symbol the term is shown with.
    /// </summary>
    public string Symbol => Subject + "." + Field;
}

/// <summary>
/// Script code the visual editor can not show as a term.
/// </summary>
public sealed class ConditionCode : ConditionNode
{
    /// <summary>
    /// Creates a code node.
    /// </summary>
    /// <param name="expression">The code held by the node.</param>
    public ConditionCode(QscExpression expression)
    {
        // The expression is held as given, so a null argument is stored as it is.
        Expression = expression;
    }

    /// <summary>
    /// The code held by the node.
    /// </summary>
    public QscExpression Expression { get; set; }
}
