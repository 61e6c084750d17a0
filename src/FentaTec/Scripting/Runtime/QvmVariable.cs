namespace FentaTec.Scripting.Runtime;

using FentaTec.Core.Numerics;


/// <summary>
/// A floating point script <b>global</b>, backed by engine state.
/// </summary>
/// <remarks>
/// A write reaches the engine through the setter; integer and float values are
/// accepted, anything else is refused.
/// </remarks>
public sealed class QvmFloatVariable : IQvmVariable
{
    private readonly Func<double> _get;
    private readonly Action<double> _set;

    /// <summary>The variable, backed by <paramref name="get"/> and <paramref name="set"/>.</summary>
    public QvmFloatVariable(Func<double> get, Action<double> set)
    {
        ArgumentNullException.ThrowIfNull(get);
        ArgumentNullException.ThrowIfNull(set);

        _get = get;
        _set = set;
    }

    /// <inheritdoc/>
    public QvmValueKind ValueType => QvmValueKind.Float;

    /// <inheritdoc/>
    public QvmValue Read() => QvmValue.FromDouble(_get());

    /// <inheritdoc/>
    public bool TryWrite(QvmValue value, out QvmValue stored)
    {
        switch (value.Kind)
        {
            case QvmValueKind.Integer:
                _set(value.Integer);
                // The value reported as stored is single precision, while the setter receives the
                // value as a double.
                stored = QvmValue.FromSingle(value.Integer);
                return true;

            case QvmValueKind.Float:
                _set(value.Number);
                // The stored copy is narrowed to float, so for example 0.1 comes back as the
                // nearest single-precision value, not the double passed to the setter.
                stored = QvmValue.FromSingle((float)value.Number);
                return true;

            default:
                // Any other kind is refused without calling the setter, so engine state is left
                // unchanged.
                stored = default;
                return false;
        }
    }
}


/// <summary>
/// An integer script <b>global</b>, backed by engine state and 1, 2 or 4 bytes wide.
/// An integer write is narrowed to that width; a float write is truncated.
/// </summary>
public sealed class QvmIntegerVariable : IQvmVariable
{
    private readonly Func<int> _get;
    private readonly Action<int> _set;
    private readonly int _size;

    /// <summary>The variable, backed by <paramref name="get"/> and <paramref name="set"/>, <paramref name="size"/> bytes wide.</summary>
    public QvmIntegerVariable(Func<int> get, Action<int> set, int size = sizeof(int))
    {
        ArgumentNullException.ThrowIfNull(get);
        ArgumentNullException.ThrowIfNull(set);

        // Size 4 is written as sizeof(int). The narrowing in TryWrite depends on these three
        // widths.
        if (size is not 1 and not 2 and not sizeof(int))
        {
            throw new ArgumentOutOfRangeException(nameof(size), size, "An integer variable is 1, 2 or 4 bytes wide.");
        }

        _get = get;
        _set = set;
        _size = size;
    }

    /// <inheritdoc/>
    public QvmValueKind ValueType => QvmValueKind.Integer;

    /// <summary>The width of the variable in bytes.</summary>
    public int Size => _size;

    /// <inheritdoc/>
    public QvmValue Read() => QvmValue.FromInt32(_get());

    /// <inheritdoc/>
    public bool TryWrite(QvmValue value, out QvmValue stored)
    {
        switch (value.Kind)
        {
            case QvmValueKind.Integer:
                // Narrowing keeps the low bytes as a signed value. With size 1, 300 becomes 44.
                // With size 2, 40000 becomes -25536. The same narrowed value goes to the setter
                // and back as stored.
                int integer = _size switch
                {
                    1 => (sbyte)value.Integer,
                    2 => (short)value.Integer,
                    _ => value.Integer,
                };
                _set(integer);
                stored = QvmValue.FromInt32(integer);
                return true;

            case QvmValueKind.Float:
                // The float path goes through IgiMath.Trunc and then a cast to int, without the
                // size narrowing of the integer path.
                int truncated = (int)IgiMath.Trunc(value.Number);
                _set(truncated);
                stored = QvmValue.FromInt32(truncated);
                return true;

            default:
                // Any other kind is refused without calling the setter.
                stored = default;
                return false;
        }
    }
}
