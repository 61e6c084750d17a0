namespace GarnoVik.Scripting.Qvm;

/// <summary>
/// A forward reference in a <see cref="QvmWriter"/> code section: an offset that is not known yet.
/// </summary>
/// <remarks>
/// A label is created through the writer's code section, handed to a branch, and marked at the
/// target once that position is known.
/// </remarks>
public sealed class QvmLabel
{
    /// <summary>
    /// Internal so that labels come only from a code section, which issues the ids.
    /// </summary>
    internal QvmLabel(int id)
    {
        // The id only tells labels apart; the branch target lives in Position.
        Id = id;
    }

    /// <summary>Gets the identifier assigned when the label was created.</summary>
    public int Id { get; }

    /// <summary>
    /// Gets or sets the marked position, relative to the start of the code section, or
    /// <c>-1</c> while the label is still unresolved.
    /// </summary>
    internal int Position { get; set; } = -1;

    /// <summary>Gets a value indicating whether the label has been marked.
    /// </summary>
    public bool IsMarked => Position >= 0;
}
