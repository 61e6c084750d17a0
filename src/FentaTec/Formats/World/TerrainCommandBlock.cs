using System.Buffers.Binary;

namespace FentaTec.Formats.World;

/// <summary>
/// One block of a terrain command stream, the unit a grid is built out of.
/// </summary>
/// <remarks>
/// <para>
/// Eight header bytes, little-endian: an unsigned triangle count, a signed short holding that
/// count times four, an unsigned base vertex count and an unsigned extra vertex count.
/// </para>
/// <para>
/// Then the triangles, four bytes each, then the vertices, four bytes each.
/// </para>
/// </remarks>
public readonly struct TerrainCommandBlock
{
    /// <summary>The size of the block header.</summary>
    public const int HeaderSize = 8;

    /// <summary>
    /// Both slices share the source buffer, so a block stays valid only as long as that memory is
    /// left unchanged.
    /// </summary>
    private readonly ReadOnlyMemory<byte> _triangles;
    private readonly ReadOnlyMemory<byte> _vertices;

    /// <summary>
    /// Callers pass slices already checked against the header counts, so the readers below can
    /// index them directly.
    /// </summary>
    internal TerrainCommandBlock(
        int triangleCount, int baseVertexCount, int extraVertexCount,
        ReadOnlyMemory<byte> triangles, ReadOnlyMemory<byte> vertices)
    {
        TriangleCount = triangleCount;
        BaseVertexCount = baseVertexCount;
        ExtraVertexCount = extraVertexCount;
        _triangles = triangles;
        _vertices = vertices;
    }

    /// <summary>How many triangles this block holds.</summary>
    public int TriangleCount { get; }

    /// <summary>The base vertex count from the block header.</summary>
    public int BaseVertexCount { get; }

    /// <summary>The extra vertex count from the block header.</summary>
    public int ExtraVertexCount { get; }

    /// <summary>The full vertex count, base plus extra.</summary>
    public int VertexCount => BaseVertexCount + ExtraVertexCount;

    /// <summary>
    /// Whether this block draws nothing, having no triangles or no vertices.
    /// </summary>
    public bool IsEmpty => TriangleCount == 0 || VertexCount == 0;

    /// <summary>
    /// Reads triangle <paramref name="index"/>.
    /// </summary>
    public TerrainTriangle Triangle(int index)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(index);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(index, TriangleCount);
        // The triangle slice length is the count times four, so the range checks keep this read
        // inside the slice.
        return new TerrainTriangle(BinaryPrimitives.ReadUInt32LittleEndian(_triangles.Span[(index * 4)..]));
    }

    /// <summary>
    /// Reads vertex <paramref name="index"/>.
    /// </summary>
    public TerrainPackedVertex Vertex(int index)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(index);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(index, VertexCount);
        return new TerrainPackedVertex(BinaryPrimitives.ReadUInt32LittleEndian(_vertices.Span[(index * 4)..]));
    }

    /// <summary>
    /// Returns these bytes with every vertex's Z field replaced.
    /// </summary>
    /// <param name="heights">One signed height per vertex, in the block's own vertex order.</param>
    /// <param name="highest">
    /// The highest height written, itself capped at 39; heights are clamped from -24 up to it.
    /// </param>
    public byte[] WithHeights(ReadOnlySpan<int> heights, int highest = 24)
    {
        if (heights.Length != VertexCount) throw new ArgumentException(
            $"A block of {VertexCount} vertices needs as many heights, got {heights.Length}.", nameof(heights));

        // The output keeps the source layout: header, the triangles unchanged, then one rewritten
        // word per vertex.
        var output = new byte[HeaderSize + _triangles.Length + _vertices.Length];
        BinaryPrimitives.WriteUInt16LittleEndian(output, (ushort)TriangleCount);
        // The second header field is rewritten as the triangle count times four, because the
        // reader rejects any block where it differs.
        BinaryPrimitives.WriteInt16LittleEndian(output.AsSpan(2), (short)(TriangleCount * 4));
        BinaryPrimitives.WriteUInt16LittleEndian(output.AsSpan(4), (ushort)BaseVertexCount);
        BinaryPrimitives.WriteUInt16LittleEndian(output.AsSpan(6), (ushort)ExtraVertexCount);
        _triangles.Span.CopyTo(output.AsSpan(HeaderSize));

        var packed = output.AsSpan(HeaderSize + _triangles.Length);
        for (int i = 0; i < VertexCount; i++)
        {
            // Heights are clamped into -24..min(highest, 39) and then biased by 24, giving a field
            // of 0..63 that fits six bits. For example, a height of 10 is stored as 34.
            uint field = (uint)(Math.Clamp(heights[i], -24, Math.Min(highest, 39)) + 24);
            // Only bits 14 to 19 are replaced. The X, Y, morph source and axis bits of the
            // original vertex are kept.
            uint value = (Vertex(i).Packed & ~(0x3Fu << 14)) | (field << 14);
            BinaryPrimitives.WriteUInt32LittleEndian(packed[(i * 4)..], value);
        }
        return output;
    }

    /// <inheritdoc />
    public override string ToString() => $"{TriangleCount} triangles, {BaseVertexCount}+{ExtraVertexCount} vertices";
}
