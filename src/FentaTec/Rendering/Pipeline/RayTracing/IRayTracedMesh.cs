using FentaTec.Rendering.Rhi;

namespace FentaTec.Rendering.Pipeline.RayTracing;

/// <summary>
/// The geometry the world scene builds a mesh's structures from: its vertex and index buffers,
/// their capacities, and how the vertices may change.
/// </summary>
public interface IRayTracedMesh
{
    IRhiBuffer Vertices { get; }

    IRhiBuffer Indices { get; }

    int VertexCapacity { get; }

    int IndexCapacity { get; }

    /// <summary>The indices that form drawable triangles; fewer than three build nothing.</summary>
    int DrawableIndexCount { get; }

    /// <summary>Whether the vertices move in place, so the structure is built to allow refits.</summary>
    bool Animated { get; }

    /// <summary>Whether the vertices are device storage, which the world scene does not trace.</summary>
    bool Storage { get; }

    /// <summary>The model's content revision; a new one rebuilds the geometry.</summary>
    int ContentVersion { get; }
}
