/*
 * Primitive topologies: points, lines and triangles, as lists or strips.
 */
namespace FentaTec.Rendering.Rhi;

public enum RhiPrimitiveTopology
{
    PointList,
    LineList,
    LineStrip,

    TriangleList,
    TriangleStrip
}
