/*
 * Declares three immutable value records holding formats, strides, offsets and sizes for vertex,
 * collision and render-header data. Each property is declared explicitly with an init accessor and
 * seeded from the matching constructor parameter, so `with` expressions can change single fields.
 * Equality compares every field.
 */
namespace FentaTec.Formats;

public readonly record struct MeshVertexLayout(
    uint Format, int Stride, int NormalOffset,
    int DiffuseUvOffset, int LightmapUvOffset = -1)
{
    public uint Format { get; init; } = Format;
    public int Stride { get; init; } = Stride;
    public int NormalOffset { get; init; } = NormalOffset;
    public int DiffuseUvOffset { get; init; } = DiffuseUvOffset;
    /// <summary>
    /// Takes -1 when the caller omits the fifth constructor argument. No other property here has a
    /// default.
    /// </summary>
    public int LightmapUvOffset { get; init; } = LightmapUvOffset;
}

public readonly record struct CollisionLayout(
    int FaceStride, int VertexStride,
    int MaterialStride, int SphereStride,
    int MaterialPortalOffset, int MaterialGlobalOffset)
{
    public int FaceStride { get; init; } = FaceStride;
    public int VertexStride { get; init; } = VertexStride;
    public int MaterialStride { get; init; } = MaterialStride;
    public int SphereStride { get; init; } = SphereStride;
    public int MaterialPortalOffset { get; init; } = MaterialPortalOffset;
    public int MaterialGlobalOffset { get; init; } = MaterialGlobalOffset;
}

/// <summary>
/// Stores each value exactly as given, with no range checks.
/// </summary>
public readonly record struct MeshRenderHeaderLayout(
    uint Format, int SubMeshOffset, int VertexOffset, int Size)
{
    public uint Format { get; init; } = Format;
    public int SubMeshOffset { get; init; } = SubMeshOffset;
    public int VertexOffset { get; init; } = VertexOffset;
    public int Size { get; init; } = Size;
}
