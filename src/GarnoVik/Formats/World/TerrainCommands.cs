using System.Buffers.Binary;

namespace GarnoVik.Formats.World;

/// <summary>
/// The command section of <c>TERRAIN.DAT</c>: a run of terrain-block commands
/// addressed by <see cref="TerrainGridTable"/>. Its extent is established only
/// by the grid table; nothing in the section declares one.
/// </summary>
public sealed class TerrainCommands
{
    private readonly ReadOnlyMemory<byte> _data;

    private TerrainCommands(ReadOnlyMemory<byte> data) => _data = data;

    /// <summary>How many bytes the section holds.</summary>
    public int Length => _data.Length;

    /// <summary>Reads the section.</summary>
    public static TerrainCommands Read(ReadOnlyMemory<byte> data) =>
        new(data);

    /// <summary>
    /// Reads the block at <paramref name="offset"/>, or returns false when the
    /// bytes there do not form one.
    /// </summary>
    public bool TryGetBlock(uint offset, out TerrainCommandBlock block)
    {
        block = default;
        // The uint comparison comes first so a huge offset is rejected before the cast to int
        // could turn it negative; then eight header bytes must remain.
        if (offset > (uint)_data.Length || _data.Length - (int)offset < TerrainCommandBlock.HeaderSize)
        {
            return false;
        }
        int at = (int)offset;
        var span = _data.Span[at..(at + TerrainCommandBlock.HeaderSize)];

        int triangles = BinaryPrimitives.ReadUInt16LittleEndian(span);
        // Read signed, so a length field with its top bit set comes out negative and fails the
        // check below.
        int triangleBytes = BinaryPrimitives.ReadInt16LittleEndian(span[2..]);
        int baseVertices = BinaryPrimitives.ReadUInt16LittleEndian(span[4..]);
        int extraVertices = BinaryPrimitives.ReadUInt16LittleEndian(span[6..]);
        // A length that disagrees with the triangle count means these bytes are not a block, e.g.
        // 10 triangles must declare 40.
        if (triangleBytes != triangles * 4)
        {
            return false;
        }
        // At most 2 * 65535 * 4 bytes, well inside int range.
        int blockBytes = (baseVertices + extraVertices) * 4;
        // Header plus both runs must fit in what remains from the offset; a short block is refused
        // rather than truncated.
        if (TerrainCommandBlock.HeaderSize + triangleBytes + blockBytes > _data.Length - at)
        {
            return false;
        }
        // Triangles follow the header directly and vertices follow the triangles, as slices of the
        // section.
        block = new(triangles, baseVertices, extraVertices,
            _data.Slice(at + TerrainCommandBlock.HeaderSize, triangleBytes),
            _data.Slice(at + TerrainCommandBlock.HeaderSize + triangleBytes, blockBytes));
        return true;
    }

    /// <inheritdoc/>
    public override string ToString() =>
        $"terrain commands, {Length} bytes";
}
