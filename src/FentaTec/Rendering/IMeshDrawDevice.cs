using FentaTec.Core.Graphics;

namespace FentaTec.Rendering;

/// <summary>
/// Every draw takes a model-view matrix; the projection is set elsewhere.
/// </summary>
public interface IMeshDrawDevice
{
    /// <param name="indexOffset">
    /// Where the submesh starts in the shared index buffer, in indices. Index-buffer
    /// binding is once per mesh; selecting a submesh is this draw parameter alone.
    /// </param>
    /// <param name="lightmap">
    /// The AMB atlas bound for this submesh, or null for unlit geometry. Once per submesh;
    /// pairs with <see cref="IMapRenderDevice.SetMapAmbience"/>.
    /// </param>
    void DrawMesh(
        MeshHandle mesh,
        int indexOffset,
        int indexCount,
        in FentaTec.Core.Numerics.Matrix4f modelView,
        TextureHandle diffuse,
        TextureHandle lightmap,
        BlendMode blend);

    /// <summary>
    /// Draws the supplied ranges of one mesh as a single record: one buffer binding
    /// and one command-record submission for the whole world-mesh leaf.
    /// </summary>
    void DrawMeshRanges(
        MeshHandle mesh,
        ReadOnlySpan<MeshDrawRange> ranges,
        in FentaTec.Core.Numerics.Matrix4f modelView,
        TextureHandle diffuse,
        TextureHandle lightmap,
        BlendMode blend);

    /// <summary>
    /// Draws an outline of the given colour and radius around the ranges, optionally visible
    /// through walls.
    /// </summary>
    void DrawOutline(
        MeshHandle mesh,
        ReadOnlySpan<MeshDrawRange> ranges,
        in FentaTec.Core.Numerics.Matrix4f modelView,
        Bgra32 colour,
        float radius,
        bool throughWalls);

    /// <summary>
    /// Draws the ranges as a hull silhouette into the targeting mask: the record's one outline job,
    /// every pixel it touches joining its bank's mask. Used by dim and absent records where the
    /// source modulates and clamps the hull to the eight-pixel feather, and by opaque records where
    /// it outlines inside the hull at four pixels. Absent disregards depth; a disabled bank is
    /// simply not reached.
    /// </summary>
    /// <remarks>
    /// Backends without their own native job implement the hull as eight rings of four compass
    /// displacements - translates of this one record, accumulated in <c>Min</c> so the pixels
    /// already claimed block the rest. The expression
    /// <c>max(base, drawn*(1-base))</c> then gives <c>1 - (1-base)^n</c>: identical at a full ply,
    /// and stepped through smoothly where the native primitive fades - <c>at the far edge of the
    /// feather: 87.5% -> 93.8% -> 98.4% across an eighth -> a quarter -> a half ply.</c>
    /// </remarks>
    void DrawSilhouette(
        MeshHandle mesh,
        ReadOnlySpan<MeshDrawRange> ranges,
        in FentaTec.Core.Numerics.Matrix4f modelView,
        SilhouetteGroup group);
}
