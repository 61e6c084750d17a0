/*
 * Represents an assignment as an expression node whose target and value must both be non-null.
 */
namespace FentaTec.Scripting.Qsc;

public sealed class QscAssignment : QscExpression
{
    public QscAssignment(QscExpression target, QscExpression value)
    {
        Target = target ?? throw new ArgumentNullException(nameof(target));
        Value = value ?? throw new ArgumentNullException(nameof(value));
    }

    public QscExpression Target { get; }

    public QscExpression Value { get; }
}
