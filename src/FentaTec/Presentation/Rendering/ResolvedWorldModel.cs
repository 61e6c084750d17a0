using FentaTec.Core.Numerics;
using FentaTec.Game.World;
using FentaTec.Rendering;

namespace FentaTec.Presentation.Rendering;

/// <summary>A moving/animated sprite's mesh + the resources it resolved to.</summary>
internal sealed class ResolvedWorldModel
{
    private readonly bool _hasNormals;

    public ResolvedWorldModel(MeshGeometry geometry, MeshHandle mesh)
    {
        Geometry = geometry;
        Mesh = mesh;
        // Normals count only when authored, not derived, so CanCull stays false for meshes whose
        // normals were synthesised.
        _hasNormals = !geometry.HasDerivedNormals && MefMeshBuilder.HasNormals(geometry.Vertices);
        // -1 means the model is not a lamp housing.
        LampFixture = -1;
        // The query box is the axis-aligned cube enclosing the bounding sphere, so it always
        // contains the whole mesh.
        QueryBounds = new OcclusionBounds(
            new Vector3f(
                geometry.Bounds.Centre.X - geometry.Bounds.Radius,
                geometry.Bounds.Centre.Y - geometry.Bounds.Radius,
                geometry.Bounds.Centre.Z - geometry.Bounds.Radius),
            new Vector3f(
                geometry.Bounds.Centre.X + geometry.Bounds.Radius,
                geometry.Bounds.Centre.Y + geometry.Bounds.Radius,
                geometry.Bounds.Centre.Z + geometry.Bounds.Radius));
    }

    public MeshGeometry Geometry { get; }
    public MeshHandle Mesh { get; }
    public WorldSubsetDraw[]? Subsets { get; set; }

    /// <summary>A real triangle soup without authored or derived normals must not backface-cull.</summary>
    public bool CanCull => _hasNormals;
    /// <summary>This model carries window glass — drawn in the transparent queue.</summary>
    public bool HasGlass { get; set; }
    /// <summary>Index into the level's lighting fixtures when this sprite is a lit lamp housing.</summary>
    public int LampFixture { get; set; }

    public OcclusionQueryHandle Query { get; set; }
    public OcclusionBounds QueryBounds { get; }
}
