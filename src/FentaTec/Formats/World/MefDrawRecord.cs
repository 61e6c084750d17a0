using FentaTec.Core.Numerics;

namespace FentaTec.Formats.World;

/// <summary>
///     One <b>contiguous display polygon strip</b>: a run of polygons sharing one material slot
///     and one lightmap binding, with its bounding centre, its vertex range and its index list.
/// </summary>
public readonly record struct MefDrawRecord
{
    /// <summary>The material slot of a strip that has no material.</summary>
    public const int NoMaterialSlot = 0xFFFF;

    /// <summary>The byte size of the compact record header before its indices.</summary>
    public const int CompactHeaderSize = 28;

    /// <summary>The byte size of the lightmapped record header, which adds a packed lightmap-page word.</summary>
    public const int LightmappedHeaderSize = 32;

    /// <summary>Creates a strip record.</summary>
    /// <remarks>
    ///     An additive strip must also be transparent, and a transparent strip is never alpha-tested.
    /// </remarks>
    public MefDrawRecord(Vector3f centre, int materialSlot, int lightmapPage, int baseVertex, int vertexSpan, bool indicesAreRelative, ReadOnlyMemory<ushort> indices, bool isTransparent = false, bool isAdditive = false, bool isAlphaTested = false)
    {
        // Alpha testing is dropped whenever the strip is transparent, so transparent strips are
        // never alpha-tested.
        this.IsAlphaTested = !isTransparent & isAlphaTested;
        this.IsTransparent = isTransparent;
        // Additive needs transparency; an additive flag on an opaque strip is discarded.
        this.IsAdditive = isTransparent & isAdditive;
        this.Centre = centre;
        this.MaterialSlot = materialSlot;
        this.LightmapPage = lightmapPage;
        // BaseVertex is used as an offset only when IndicesAreRelative; absolute indices ignore
        // it.
        this.BaseVertex = baseVertex;
        // VertexSpan is stored but never checked against the indices, so out-of-span indices pass
        // through unchanged.
        this.VertexSpan = vertexSpan;
        this.IndicesAreRelative = indicesAreRelative;
        this.Indices = indices;
    }

    /// <summary>The strip’s bounding centre.</summary>
    public Vector3f Centre { get; }

    /// <summary>The strip’s material slot, or <see cref="NoMaterialSlot"/>.</summary>
    public int MaterialSlot { get; }

    /// <summary>The strip’s lightmap page binding.</summary>
    public int LightmapPage { get; }

    /// <summary>The strip’s first index into the level’s shared vertex table.</summary>
    public int BaseVertex { get; }

    /// <summary>The number of vertices the strip spans.</summary>
    public int VertexSpan { get; }

    /// <summary>Whether the stored indices are relative to <see cref="BaseVertex"/>.</summary>
    public bool IndicesAreRelative { get; }

    /// <summary>Whether the strip is drawn transparent.</summary>
    public bool IsTransparent { get; }

    /// <summary>Whether a transparent strip blends additively.</summary>
    public bool IsAdditive { get; }

    /// <summary>Whether an opaque strip is drawn with an alpha test.</summary>
    public bool IsAlphaTested { get; }

    /// <summary>The strip’s 16-bit index list, as stored.</summary>
    public ReadOnlyMemory<ushort> Indices { get; }

    /// <summary>The number of whole triangles in the index list.</summary>
    public int TriangleCount => this.Indices.Length / 3;

    /// <summary>Whether this strip has a material slot.</summary>
    public bool HasMaterial => this.MaterialSlot != NoMaterialSlot;

    /// <summary>The byte size of a record’s header before its indices, by mesh format.</summary>
    public static int HeaderSizeOf(MefMeshFormat format) => format == MefMeshFormat.Lightmapped ? LightmappedHeaderSize : CompactHeaderSize;

    /// <summary>Resolves a stored index to a slice-local vertex id.</summary>
    public int ToVertexIndex(ushort index) => this.IndicesAreRelative ? this.BaseVertex + index : index;

    /// <inheritdoc />
    public override string ToString() => $"slot={this.MaterialSlot} base={this.BaseVertex} span={this.VertexSpan} tris={this.TriangleCount}";
}
