/*
 * Vertex attribute formats; Undefined is 0, so a default value names no format.
 */
namespace FentaTec.Rendering.Rhi;

public enum RhiVertexFormat
{
    Undefined,

    Float32,
    Float32x2,
    Float32x3,
    Float32x4,

    Unorm8x4,
    Uint8x4,

    Uint32
}
