namespace FentaTec.Scripting.Runtime;

/// <summary>
///     A global variable's storage cell.
/// </summary>
public interface IQvmVariable
{
    /// <summary>The cell's declared type.</summary>
    QvmValueKind ValueType { get; }

    /// <summary>Reads the cell's current value.</summary>
    QvmValue Read();

    /// <summary>
    ///     Writes the cell coerced to its declared type, reporting the stored value as read
    ///     back, or <see langword="false"/> for a read-only cell or a value that won't coerce
    ///     to the declared type.
    /// </summary>
    bool TryWrite(QvmValue value, out QvmValue stored);
}
