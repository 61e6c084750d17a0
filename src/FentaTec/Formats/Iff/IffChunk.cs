using FentaTec.Core;

namespace FentaTec.Formats.Iff;

/// <summary>
/// A single chunk of an IFF stream: a four-character tag, a size, and either a payload or a run of child chunks.
/// </summary>
/// <remarks>
/// Payload chunks hold raw bytes (<see cref="Payload"/>), while group chunks (<c>FORM</c>, <c>LIST</c> and <c>CAT </c>)
/// carry a four-character form type (<see cref="FormType"/>) that identifies the schema of the children they hold. The
/// payload is never copied: it is a view into the caller's buffer for as long as the caller keeps it alive.
/// </remarks>
public sealed class IffChunk
{
    // Filled once by the reader, as the group's children are walked.
    private readonly List<IffChunk> _children = new();

    /// <summary>
    /// A payload chunk is given the default FourCc as its form type, which is how FormType reads as
    /// empty for it.
    /// </summary>
    internal IffChunk(FourCc id, FourCc formType, ReadOnlyMemory<byte> payload)
    {
        // Only the reader in this assembly builds chunks, so a chunk's children always follow
        // stream order.
        Id = id;
        FormType = formType;
        Payload = payload;
    }

    /// <summary>
    /// The four-character tag of the chunk.
    /// </summary>
    public FourCc Id { get; }

    /// <summary>
    /// For group chunks, the four-character form type identifying the schema of the children: empty for payload chunks.
    /// </summary>
    public FourCc FormType { get; }

    /// <summary>
    /// Whether this chunk is a group (<c>FORM</c>, <c>LIST</c> or <c>CAT </c>), which carries a form type and child chunks.
    /// </summary>
    public bool IsGroup => Id == Form || Id == List || Id == Catalog;

    /// <summary>
    /// The raw payload bytes of a payload chunk; for a group chunk, the bytes that follow its form type.
    /// </summary>
    public ReadOnlyMemory<byte> Payload { get; }

    /// <summary>
    /// The child chunks of a group chunk, in stream order: empty for payload chunks.
    /// </summary>
    public IReadOnlyList<IffChunk> Children => _children;

    /// <summary>
    /// Children are added only while the group is parsed; afterwards the list is exposed read-only.
    /// </summary>
    internal void Add(IffChunk child) => _children.Add(child);

    /// <summary>
    /// Returns the first child chunk with the provided tag, or <see langword="null"/> when no such child exists.
    /// </summary>
    public IffChunk? FirstChild(FourCc id)
    {
        foreach (IffChunk child in _children)
        {
            if (child.Id == id)
            {
                return child;
            }
        }

        return null;
    }

    /// <summary>
    /// Returns the first child group chunk with the provided form type, or <see langword="null"/> when no such group
    /// exists.
    /// </summary>
    public IffChunk? FirstGroup(FourCc formType)
    {
        foreach (IffChunk child in _children)
        {
            // The IsGroup check matters: a payload chunk's empty form type could otherwise equal a
            // requested empty type.
            if (child.IsGroup && child.FormType == formType)
            {
                return child;
            }
        }

        return null;
    }

    /// <summary>
    /// Yields the child chunks with the provided tag, in stream order.
    /// </summary>
    public IEnumerable<IffChunk> ChildrenWithId(FourCc id)
    {
        foreach (IffChunk child in _children)
        {
            if (child.Id == id)
            {
                yield return child;
            }
        }
    }

    /// <summary>
    /// Yields the child group chunks with the provided form type, in stream order.
    /// </summary>
    public IEnumerable<IffChunk> GroupsWithType(FourCc formType)
    {
        foreach (IffChunk child in _children)
        {
            if (child.IsGroup && child.FormType == formType)
            {
                yield return child;
            }
        }
    }

    /// <summary>
    /// Returns the first child chunk with the provided tag, throwing <see cref="IffFormatException"/> when no such child
    /// exists.
    /// </summary>
    public IffChunk RequireChild(FourCc id) =>
        FirstChild(id) ?? throw new IffFormatException($"Chunk '{Id}' has no '{id}' child.");

    /// <inheritdoc />
    public override string ToString() => IsGroup ? $"{Id} [{FormType}] ({_children.Count} children)" : $"{Id} ({Payload.Length} bytes)";

    /// <summary>
    /// The form header tag: a container of typed chunks.
    /// </summary>
    public static readonly FourCc Form = FourCc.FromString("FORM");

    /// <summary>
    /// The list header tag: chunks whose form type is shared across a sequence of forms.
    /// </summary>
    public static readonly FourCc List = FourCc.FromString("LIST");

    /// <summary>
    /// The catalog header tag: a sequence of forms.
    /// </summary>
    public static readonly FourCc Catalog = FourCc.FromString("CAT ");
}
