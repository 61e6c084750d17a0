/*
 * Defines the statement node types of a parsed script: expression statements, if, while and the
 * script root. Each constructor rejects null required parts and copies any statement list into its
 * own list behind a read-only wrapper, so changes the caller makes to a list later do not reach
 * the tree.
 */
using System.Collections.ObjectModel;

namespace FentaTec.Scripting.Qsc;

public sealed class QscExpressionStatement : QscStatement
{
    public QscExpressionStatement(QscExpression expression)
    {
        ArgumentNullException.ThrowIfNull(expression);
        Expression = expression;
    }

    public QscExpression Expression { get; }
}

public sealed class QscIf : QscStatement
{
    public QscIf(QscExpression condition, IList<QscStatement> then, IList<QscStatement>? @else)
    {
        Condition = condition ?? throw new ArgumentNullException(nameof(condition));

        // The list is copied first so that the read-only wrapper does not expose the caller's
        // list.
        List<QscStatement> thenBuffer = [.. then ?? throw new ArgumentNullException(nameof(then))];
        Then = new ReadOnlyCollection<QscStatement>(thenBuffer);
        // A null else is kept as null, which is distinct from an empty else block.
        Else = @else is null ? null : new ReadOnlyCollection<QscStatement>([.. @else]);
    }

    public QscExpression Condition { get; }
    public ReadOnlyCollection<QscStatement> Then { get; }
    public ReadOnlyCollection<QscStatement>? Else { get; }
}

public sealed class QscWhile : QscStatement
{
    public QscWhile(QscExpression condition, IList<QscStatement> body)
    {
        Condition = condition ?? throw new ArgumentNullException(nameof(condition));

        List<QscStatement> bodyBuffer = [.. body ?? throw new ArgumentNullException(nameof(body))];
        Body = new ReadOnlyCollection<QscStatement>(bodyBuffer);
    }

    public QscExpression Condition { get; }
    public ReadOnlyCollection<QscStatement> Body { get; }
}

public sealed class QscScript : QscNode
{
    public QscScript(IList<QscStatement> statements, int version)
    {
        List<QscStatement> statementBuffer = [.. statements ?? throw new ArgumentNullException(nameof(statements))];
        Statements = new ReadOnlyCollection<QscStatement>(statementBuffer);
        Version = version;
    }

    public ReadOnlyCollection<QscStatement> Statements { get; }

    public int Version { get; }

    /// <summary>
    /// This property and the two after it are init-only and are not set by the constructor, so they
    /// stay at their defaults unless the creator supplies them.
    /// </summary>
    public int RequestedStackSizeBytes { get; init; }

    public int RequestedMaxLocals { get; init; }

    public ReadOnlyMemory<byte> FileInfo { get; init; }
}
