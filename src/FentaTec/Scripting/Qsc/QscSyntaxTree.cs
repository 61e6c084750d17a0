using System.Collections.ObjectModel;

namespace FentaTec.Scripting.Qsc;

/// <summary>The common base of every node a QSC source file is made of.</summary>
public abstract class QscNode
{
    /// <summary>
    /// The constructor is private protected, so node kinds can only be defined in this assembly.
    /// The printer's switch statements rely on that closed set.
    /// </summary>
    private protected QscNode()
    {
    }
}

/// <summary>A QSC expression.</summary>
public abstract class QscExpression : QscNode
{
    private protected QscExpression()
    {
    }
}

/// <summary>A decimal or hexadecimal QSC integer literal.</summary>
public sealed class QscIntLiteral : QscExpression
{
    /// <summary>Initializes a new instance of the <see cref="QscIntLiteral" /> class.</summary>
    /// <param name="value">The value.</param>
    public QscIntLiteral(int value) => Value = value;

    /// <summary>Gets the value.</summary>
    public int Value { get; }
}

/// <summary>A decimal QSC real literal.</summary>
public sealed class QscRealLiteral : QscExpression
{
    /// <summary>Initializes a new instance of the <see cref="QscRealLiteral" /> class.</summary>
    /// <param name="value">The value.</param>
    public QscRealLiteral(float value) => Value = value;

    /// <summary>Gets the value.</summary>
    public float Value { get; }
}

/// <summary>A double-quoted QSC string literal, already unquoted and unescaped.</summary>
public sealed class QscStringLiteral : QscExpression
{
    /// <summary>Initializes a new instance of the <see cref="QscStringLiteral" /> class.</summary>
    /// <param name="value">The unquoted text.</param>
    /// <exception cref="ArgumentNullException"><paramref name="value" />is <see langword="null" />.</exception>
    public QscStringLiteral(string value) => Value = value ?? throw new ArgumentNullException(nameof(value));

    /// <summary>Gets the unquoted text.</summary>
    public string Value { get; }
}

/// <summary>A bare QSC name.</summary>
public sealed class QscSymbol : QscExpression
{
    /// <summary>Initializes a new instance of the <see cref="QscSymbol" /> class.</summary>
    /// <param name="name">The name.</param>
    /// <exception cref="ArgumentNullException"><paramref name="name" />is <see langword="null" />.</exception>
    public QscSymbol(string name) => Name = name ?? throw new ArgumentNullException(nameof(name));

    /// <summary>Gets the name.</summary>
    public string Name { get; }
}

/// <summary>
/// A call to a builtin or an ordinary function.
/// </summary>
public sealed class QscCall : QscExpression
{
    /// <summary>Initializes a new instance of the <see cref="QscCall" /> class.</summary>
    /// <param name="name">The callee.</param>
    /// <param name="arguments">The arguments, in order.</param>
    /// <exception cref="ArgumentNullException"><paramref name="name" />or <paramref name="arguments" />is <see langword="null" />.</exception>
    public QscCall(string name, IList<QscExpression> arguments)
    {
        Name = name ?? throw new ArgumentNullException(nameof(name));
        ArgumentNullException.ThrowIfNull(arguments);
        // The arguments are copied into a new array, so later changes to the caller's list do not
        // show in the node.
        Arguments = new ReadOnlyCollection<QscExpression>([.. arguments]);
    }

    /// <summary>Gets the callee's name.</summary>
    public string Name { get; }

    /// <summary>Gets the arguments, in order.</summary>
    public ReadOnlyCollection<QscExpression> Arguments { get; }
}

/// <summary>An expression under a prefix <see cref="QscUnaryOperator" />.</summary>
public sealed class QscUnary : QscExpression
{
    /// <summary>Initializes a new instance of the <see cref="QscUnary" /> class.</summary>
    /// <param name="operator">The operator.</param>
    /// <param name="operand">The operand.</param>
    /// <exception cref="ArgumentNullException"><paramref name="operand" />is <see langword="null" />.</exception>
    public QscUnary(QscUnaryOperator @operator, QscExpression operand)
    {
        Operator = @operator;
        // The operator is not range-checked here. An undefined value fails only when the printer
        // reaches Symbol.
        Operand = operand ?? throw new ArgumentNullException(nameof(operand));
    }

    /// <summary>Gets the operator.</summary>
    public QscUnaryOperator Operator { get; }

    /// <summary>Gets the operand.</summary>
    public QscExpression Operand { get; }
}

/// <summary>A two-operand expression.</summary>
public sealed class QscBinary : QscExpression
{
    /// <summary>Initializes a new instance of the <see cref="QscBinary" /> class.</summary>
    /// <param name="operator">The operator.</param>
    /// <param name="left">The left operand.</param>
    /// <param name="right">The right operand.</param>
    /// <exception cref="ArgumentNullException"><paramref name="left" />or <paramref name="right" />is <see langword="null" />.</exception>
    public QscBinary(QscBinaryOperator @operator, QscExpression left, QscExpression right)
    {
        Operator = @operator;
        Left = left ?? throw new ArgumentNullException(nameof(left));
        // As with QscUnary, the operator is stored unchecked. The printer throws for an undefined
        // value.
        Right = right ?? throw new ArgumentNullException(nameof(right));
    }

    /// <summary>Gets the operator.</summary>
    public QscBinaryOperator Operator { get; }

    /// <summary>Gets the left operand.</summary>
    public QscExpression Left { get; }

    /// <summary>Gets the right operand.</summary>
    public QscExpression Right { get; }
}
