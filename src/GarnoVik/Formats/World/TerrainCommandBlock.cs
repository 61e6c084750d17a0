using System.Buffers.Binary;

namespace GarnoVik.Formats.World;

/// <summary>
/// A readable run of the command section addressed by <c>TERRAIN.DAT</c>'s
/// grid table: a run of 32-bit triangle commands followed by a run of 32-bit
/// packed vertices.
/// </summary>
/// <remarks>
/// <para>Its own structure, seen only in <c>WRLSK.EXE</c>'s
/// <c>ExecuteTerrainRenderCommands</c>: 16 bits of triangle count, a 16-bit
/// signed triangle byte length (<c>triangles * 4</c>), a 16-bit base vertex
/// count and a 16-bit extra vertex count; the command section then holds
/// exactly that many triangles, followed by exactly that many vertices.</para>
/// </remarks>
public readonly struct TerrainCommandBlock
{
    /// <summary>The size of the block header, in bytes.</summary>
    public const int HeaderSize = 8;

    /// <summary>
    /// Both runs are views into the command section's memory; nothing is copied.
    /// </summary>
    private readonly ReadOnlyMemory<byte> _triangles;
    private readonly ReadOnlyMemory<byte> _vertices;

    internal TerrainCommandBlock(int triangleCount, int baseVertexCount, int extraVertexCount,
        ReadOnlyMemory<byte> triangles, ReadOnlyMemory<byte> vertices)
    {
        TriangleCount = triangleCount;
        BaseVertexCount = baseVertexCount;
        ExtraVertexCount = extraVertexCount;
        _triangles = triangles;
        _vertices = vertices;
    }

    /// <summary>How many triangles the block holds.</summary>
    public int TriangleCount { get; }
    /// <summary>How many of the vertices belong to the block itself.</summary>
    public int BaseVertexCount { get; }
    /// <summary>How many further vertices the block holds after the base ones.</summary>
    public int ExtraVertexCount { get; }
    /// <summary><see cref="BaseVertexCount"/> plus <see cref="ExtraVertexCount"/>.</summary>
    public int VertexCount => BaseVertexCount + ExtraVertexCount;
    /// <summary>True when the block holds no triangles or no vertices.</summary>
    public bool IsEmpty => TriangleCount == 0 || VertexCount == 0;

    /// <summary>Triangle <paramref name="index"/> of the block.</summary>
    public TerrainTriangle Triangle(int index)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(index);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(index, TriangleCount);
        // Each triangle is one little-endian word at index * 4; the index checks above keep the
        // slice inside the run.
        return new(BinaryPrimitives.ReadUInt32LittleEndian(_triangles.Span[(index * 4)..]));
    }

    /// <summary>Vertex <paramref name="index"/> of the block.</summary>
    public TerrainPackedVertex Vertex(int index)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(index);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(index, VertexCount);
        // The index may run up to VertexCount, so extra vertices are read straight after the base
        // ones, index 5 of 4+2 being the second extra.
        return new(BinaryPrimitives.ReadUInt32LittleEndian(_vertices.Span[(index * 4)..]));
    }

    /// <inheritdoc/>
    public override string ToString() =>
        $"{TriangleCount} triangles, {BaseVertexCount}+{ExtraVertexCount} vertices";
}

/// <summary>One terrain triangle, three vertex indices packed as in the file.</summary>
public readonly record struct TerrainTriangle(uint Packed)
{
    /// <summary>Bit 28, tested by <see cref="RestartsRun"/>.</summary>
    public const uint RestartFlag = 0x10000000;

    /// <summary>The first vertex index.</summary>
    public int I0 => (int)Packed & 0xFF;
    /// <summary>The second vertex index.</summary>
    public int I1 => (int)(Packed >>> 8) & 0xFF;
    /// <summary>The third vertex index.</summary>
    public int I2 => (int)(Packed >>> 16) & 0xFF;
    /// <summary>True when bit 28 is set.</summary>
    public bool RestartsRun => (Packed & RestartFlag) != 0;
}

/// <summary>One terrain vertex, a 32-bit word of packed fields as in the file.</summary>
public readonly record struct TerrainPackedVertex(uint Packed)
{
    /// <summary>The bias subtracted from each coordinate field.</summary>
    public const int UnitsPerExtent = 24;

    /// <summary>Bits 26-31, less 24: a signed value in [-24, 39].</summary>
    public int X => ((int)(Packed >>> 26) & 0x3F) - UnitsPerExtent;
    /// <summary>Bits 20-25, less 24.</summary>
    public int Y => ((int)(Packed >>> 20) & 0x3F) - UnitsPerExtent;
    /// <summary>Bits 14-19, less 24.</summary>
    public int Z => ((int)(Packed >>> 14) & 0x3F) - UnitsPerExtent;
    /// <summary>Bits 0-5.</summary>
    public int MorphSource => (int)Packed & 0x3F;
    /// <summary>Bits 6-7. Selects an axis shade factor table.</summary>
    public int BaseAxis => (int)(Packed >>> 6) & 0x03;
    /// <summary>Bits 8-9. Selects an axis shade factor table.</summary>
    public int DetailAxis => (int)(Packed >>> 8) & 0x03;
}
