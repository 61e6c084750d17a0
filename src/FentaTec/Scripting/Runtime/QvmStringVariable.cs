namespace FentaTec.Scripting.Runtime;

/// <summary>String variable backed by getter and setter delegates.</summary>
public sealed class QvmStringVariable : IQvmVariable
{
    private readonly Func<string> _get;
    private readonly Action<string> _set;

    /// <summary>
    /// Creates a capacity-limited string variable. Writable capacity is
    /// <paramref name="capacity"/> minus one to leave room for a terminator.
    /// </summary>
    public QvmStringVariable(Func<string> get, Action<string> set, int capacity)
    {
        ArgumentNullException.ThrowIfNull(get);
        ArgumentNullException.ThrowIfNull(set);
        // A capacity of 1 allows only the empty string.
        ArgumentOutOfRangeException.ThrowIfLessThan(capacity, 1);
        _get = get;
        _set = set;
        Capacity = capacity;
    }

    public QvmValueKind ValueType => QvmValueKind.String;
    public int Capacity { get; }

    public QvmValue Read() => QvmValue.FromString(_get());

    public bool TryWrite(QvmValue value, out QvmValue stored)
    {
        // Numbers are rejected rather than converted to text.
        if (value.Kind is not (QvmValueKind.String or QvmValueKind.Buffer))
        {
            stored = default;
            return false;
        }
        var text = value.Text;
        // Longer text is cut to capacity minus one characters; with capacity 8, "abcdefghij" is
        // stored as "abcdefg".
        if (text.Length > Capacity - 1)
        {
            text = text[..(Capacity - 1)];
        }
        _set(text);
        stored = QvmValue.FromString(text);
        return true;
    }
}
