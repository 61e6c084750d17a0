using FentaTec.Core.Graphics;

namespace FentaTec.Rendering;

public interface IMeshDevice
{
    /// <summary>
    /// Animated meshes are created separately so backends can keep them in updatable storage.
    /// </summary>
    MeshHandle CreateMesh(ReadOnlySpan<Vertex3D> vertices, ReadOnlySpan<ushort> indices);
    MeshHandle CreateAnimatedMesh(ReadOnlySpan<Vertex3D> vertices, ReadOnlySpan<ushort> indices);
    /// <summary>
    /// Creates a mesh with no initial content and equal but disjoint vertex and index capacities
    /// (at most 65535 of each). Backends with integer vertex buffers may be unable to recreate the
    /// resource while a frame is in flight; callers reserve capacity before their first draw.
    /// </summary>
    MeshHandle CreateMeshStorage(int vertexCapacity, int indexCapacity);
    /// <summary>
    /// Offsets are in elements and must leave the ranges inside the capacities given at creation.
    /// </summary>
    void UploadMeshRange(
        MeshHandle mesh,
        int vertexOffset,
        ReadOnlySpan<Vertex3D> vertices,
        int indexOffset,
        ReadOnlySpan<ushort> indices);
    /// <summary>
    /// Release follows frames that drew the mesh, so destroying it mid-frame does not break queued
    /// draws.
    /// </summary>
    void DestroyMesh(MeshHandle mesh);
}
