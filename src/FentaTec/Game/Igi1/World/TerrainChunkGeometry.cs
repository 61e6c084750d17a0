using FentaTec.Core.Graphics;

namespace FentaTec.Game.Igi1.World;

/// <summary>
/// One chunk's terrain mesh: vertices, indices, and the surface layers over them.
/// </summary>
public sealed record TerrainChunkGeometry(
    Vertex3D[] Vertices,
    ushort[] Indices,
    TerrainChunkLayer[] Layers,
    TerrainChunkLightLayer? Light = null,
    ushort[]? Coarse = null)
{
    /// <summary>Triangle count over <c>Indices</c>.</summary>
    public int TriangleCount => Indices.Length / 3;

    /// <summary>
    /// How many vertices each pass holds: <c>Vertices</c> is one run of the chunk's vertices per
    /// layer, then one for the light layer when there is one, each run the same length.
    /// </summary>
    public int VerticesPerPass
    {
        get
        {
            int passes = Layers.Length + (Light is null ? 0 : 1);
            return passes == 0 ? 0 : Vertices.Length / passes;
        }
    }

    /// <summary>
    /// How many leading vertices of <c>Vertices</c> the coarse mesh reaches: one past the
    /// largest index in <c>Coarse</c>, or 0 without a coarse mesh.
    /// </summary>
    public int CoarseVertexCount { get; } = CountReached(Coarse);

    /// <summary>
    /// Index 41 as the largest gives 42 reached vertices; an empty or null array gives 0.
    /// </summary>
    private static int CountReached(ushort[]? indices)
    {
        var reached = 0;

        if (indices is not null)
        {
            foreach (var index in indices)
            {
                // index + 1 is computed as int, so index 65535 gives 65536 without wrapping.
                reached = Math.Max(reached, index + 1);
            }
        }

        return reached;
    }

    /// <inheritdoc />
    public override string ToString()
        => $"{Vertices.Length} vertices, {TriangleCount} triangles, {Layers.Length} pass(es)";
}

/// <summary>One pass over a chunk's indices: a material, drawn as one batch.</summary>
public readonly record struct TerrainChunkLayer(
    int MaterialId,
    int TileIndex,
    int IndexOffset,
    int IndexCount,
    bool IsBase,
    bool IsDetail)
{
    /// <summary>Triangle count for the layer.</summary>
    public int TriangleCount => IndexCount / 3;

    /// <inheritdoc />
    public override string ToString()
        => $"material {MaterialId} on tile {TileIndex}{(IsBase ? " (base)" : string.Empty)}";
}

/// <summary>One light page's slice of a chunk's indices.</summary>
public readonly record struct TerrainChunkLightLayer(int Page, int IndexOffset, int IndexCount)
{
    /// <summary>Triangle count for the layer.</summary>
    public int TriangleCount => IndexCount / 3;
}
