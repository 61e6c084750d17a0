namespace FentaTec.Engine.Resources;

/// <summary>
/// One asset handed back by <see cref="RoResource"/>.
/// </summary>
public sealed class ResourceEntry
{
    /// <param name="name">The asset's name within its family, as found in the file.</param>
    /// <param name="kind">Which <see cref="ResourceKind"/> family the asset belongs to.</param>
    /// <param name="data">The asset's bytes, in the layout the calling system expects.</param>
    /// <param name="parent">The asset's parent, or <see langword="null"/> when it has none.</param>
    internal ResourceEntry(string name, ResourceKind kind, ReadOnlyMemory<byte> data, string? parent)
    {
        // Stored as given; the internal constructor checks none of its arguments.
        Name = name;
        Kind = kind;
        Data = data;
        Parent = parent;
    }

    public string Name { get; }

    public ResourceKind Kind { get; }

    /// <summary>
    /// A view over the bytes; ReadOnlyMemory carries no copy of its own.
    /// </summary>
    public ReadOnlyMemory<byte> Data { get; }

    /// <summary>
    /// Null when the asset has no parent, which ToString uses to drop the "from" suffix.
    /// </summary>
    public string? Parent { get; }

    public override string ToString()
        => Parent is null
            ? $"{Name} [{Kind}] {Data.Length} bytes"
            : $"{Name} [{Kind}] {Data.Length} bytes (from {Parent})";
}
