/*
 * Readonly value record holding an index range, triangle count, textures and material for one
 * draw.
 */
using FentaTec.Game.World;
using FentaTec.Rendering;

namespace FentaTec.Presentation.Rendering;

/// <summary>
/// When omitted, the trailing parameters default to not a lamp, zero skin indices and opaque
/// blending.
/// </summary>
internal readonly record struct WorldSubsetDraw(
    int IndexOffset,
    int IndexCount,
    int TriangleCount,
    TextureHandle Diffuse,
    SurfaceMaterial Material,
    TextureHandle Lightmap,
    bool IsLamp = false,
    int SkinIndexCount = 0,
    SubsetBlend Blend = SubsetBlend.Opaque);
