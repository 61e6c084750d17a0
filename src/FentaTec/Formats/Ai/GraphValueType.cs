namespace FentaTec.Formats.Ai;

/// <summary>
/// The one-byte type tag in front of every value of a graph stream.
/// </summary>
public enum GraphValueType
{
    /// <summary>An 8-bit boolean.</summary>
    Bool8 = 0,

    /// <summary>An 8-bit integer.</summary>
    Int8 = 1,

    /// <summary>An unsigned 16-bit integer.</summary>
    UInt16 = 2,

    /// <summary>A signed 16-bit integer.</summary>
    Int16 = 3,

    /// <summary>An unsigned 32-bit integer.</summary>
    UInt32 = 4,

    /// <summary>A signed 32-bit integer.</summary>
    Int32 = 5,

    /// <summary>An IEEE 754 single.</summary>
    Real32 = 6,

    /// <summary>An IEEE 754 double.</summary>
    Real64 = 7,

    /// <summary>Three back-to-back doubles.</summary>
    Real64x3 = 8,

    /// <summary>A string with a one-byte length prefix.</summary>
    String8 = 9,

    /// <summary>A run of bytes with a 32-bit length prefix.</summary>
    Blob = 10
}
