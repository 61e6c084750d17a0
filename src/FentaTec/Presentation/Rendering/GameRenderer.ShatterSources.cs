/*
 * Record grouping a world placement, mesh geometry and an array of subset textures.
 */
using FentaTec.Game.World;
using FentaTec.Rendering;

namespace FentaTec.Presentation.Rendering;

public sealed record ShatterSource(
    WorldPlacement Placement,
    MeshGeometry Geometry,
    TextureHandle[] SubsetTextures);
