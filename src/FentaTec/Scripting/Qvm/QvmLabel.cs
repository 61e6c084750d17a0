namespace FentaTec.Scripting.Qvm;

/// <summary>
/// A branch target used by the assembler. Its position stays unset until
/// the label is marked.
/// </summary>
/// <remarks>
/// Not thread-safe; label positions are 32-bit byte offsets relative to the
/// code section.
/// </remarks>
public sealed class QvmLabel
{
    /// <summary>
    /// -1 means unmarked; any value of 0 or more is a code-section byte offset, which is why
    /// IsMarked tests for a non-negative value.
    /// </summary>
    internal int Position { get; set; } = -1;

    /// <summary>
    /// Internal so that only the assembler hands out labels and their identifiers.
    /// </summary>
    internal QvmLabel(int id)
    {
        this.Id = id;
    }

    /// <summary>Identifier assigned by the assembler.</summary>
    public int Id { get; }

    /// <summary>True once a position has been assigned to this label.</summary>
    public bool IsMarked => this.Position >= 0;
}
