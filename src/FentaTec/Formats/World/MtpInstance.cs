namespace FentaTec.Formats.World;

/// <summary>A world instance, a model the pack places with its own materials.</summary>
/// <param name="Name">The instance's own name.</param>
/// <param name="Model">The model the instance places.</param>
/// <param name="MaterialIndices">
/// One material-table index per model slot, in model order.
/// </param>
public readonly record struct MtpInstance(
    string Name,
    PackId Model,
    ReadOnlyMemory<int> MaterialIndices)
{
    /// <summary>Gets how many model slots the instance supplies a material for.</summary>
    public int SlotCount => MaterialIndices.Length;

    /// <inheritdoc />
    public override string ToString() => $"{Name} model={Model} slots={SlotCount}";
}
