namespace FentaTec.Scripting.Runtime;

/// <summary>
///     The runtime type of a <see cref="QvmValue" />.
/// </summary>
public enum QvmValueKind
{
    /// <summary>No value.</summary>
    None = 0,

    /// <summary>An integer.</summary>
    Integer = 1,

    /// <summary>A <c>float</c>, read and written as a <c>double</c>.</summary>
    Float = 2,

    /// <summary>An interned string.</summary>
    String = 3,

    /// <summary>An identifier.</summary>
    Identifier = 4,

    /// <summary>A bytecode code address / call handle.</summary>
    Address = 5,

    /// <summary>A symbol.</summary>
    Symbol = 6,

    /// <summary>The address of a datablock.</summary>
    Buffer = 7
}
