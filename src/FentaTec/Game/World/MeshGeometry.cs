using FentaTec.Core.Graphics;

namespace FentaTec.Game.World;

/// <summary>
/// A mesh's GPU-ready geometry: one <c>Vertex3D</c> array, one <c>ushort</c> triangle index
/// array, and the mesh's <c>Subsets</c>.
/// </summary>
public sealed record MeshGeometry(Vertex3D[] Vertices, ushort[] Indices, MeshSubset[] Subsets)
{
    /// <summary>True when <see cref="Vertices"/> carry derived normals rather than authored ones.</summary>
    public bool HasDerivedNormals { get; init; }

    /// <summary>
    /// Local-space bounding sphere of the whole mesh, computed once from <see cref="Vertices"/>
    /// by <see cref="FentaTec.Core.Graphics.BoundingSphere.FromVertices"/>.
    /// </summary>
    public FentaTec.Core.Graphics.BoundingSphere Bounds { get; } = FentaTec.Core.Graphics.BoundingSphere.FromVertices(Vertices);

    /// <summary>
    /// Any one or two indices left after the last full triangle are ignored by this division.
    /// </summary>
    public int TriangleCount => Indices.Length / 3;

    public override string ToString() => $"{Vertices.Length} vertices, {TriangleCount} triangles, {Subsets.Length} subset(s)";
}
