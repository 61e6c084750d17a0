using System.Buffers.Binary;

namespace FentaTec.Formats.World;

/// <summary>
/// A run of terrain command blocks and nothing else.
/// </summary>
public sealed class TerrainCommands
{
    private readonly ReadOnlyMemory<byte> _data;

    private TerrainCommands(ReadOnlyMemory<byte> data) => _data = data;

    /// <summary>The whole span, blocks and nothing else.</summary>
    public ReadOnlyMemory<byte> Data => _data;

    /// <summary>The span's length in bytes.</summary>
    public int Length => _data.Length;

    /// <summary>
    /// Reads a span known to contain whole blocks.
    /// </summary>
    public static TerrainCommands Read(ReadOnlyMemory<byte> data) => new(data);

    /// <summary>
    /// Reads the block at <paramref name="offset"/>.
    /// </summary>
    public bool TryGetBlock(uint offset, out TerrainCommandBlock block)
    {
        block = default;
        // The offset is checked against the length before the cast, so a uint above int.MaxValue
        // is rejected and never wraps negative.
        if (offset > _data.Length || _data.Length - (int)offset < TerrainCommandBlock.HeaderSize) return false;

        int at = (int)offset;
        var header = _data.Span.Slice(at, TerrainCommandBlock.HeaderSize);
        int triangleCount = BinaryPrimitives.ReadUInt16LittleEndian(header);
        int triangleBytes = BinaryPrimitives.ReadInt16LittleEndian(header[2..]);
        int baseVertices = BinaryPrimitives.ReadUInt16LittleEndian(header[4..]);
        int extraVertices = BinaryPrimitives.ReadUInt16LittleEndian(header[6..]);

        // A block whose stored byte count is not four per triangle is treated as malformed and
        // rejected rather than trusted.
        if (triangleBytes != triangleCount * 4) return false;
        int vertexBytes = (baseVertices + extraVertices) * 4;
        // Counts are at most 65535 each, so these sums stay well inside int range.
        if (TerrainCommandBlock.HeaderSize + triangleBytes + vertexBytes > _data.Length - at) return false;

        // The block holds slices of this span's memory rather than copies.
        block = new TerrainCommandBlock(
            triangleCount, baseVertices, extraVertices,
            _data.Slice(at + TerrainCommandBlock.HeaderSize, triangleBytes),
            _data.Slice(at + TerrainCommandBlock.HeaderSize + triangleBytes, vertexBytes));
        return true;
    }

    /// <inheritdoc />
    public override string ToString() => $"terrain commands, {Length} bytes";
}
