/*
 * Whether a vertex buffer advances per vertex or per instance; Vertex is the 0 default.
 */
namespace FentaTec.Rendering.Rhi;

public enum RhiVertexStepMode
{
    Vertex,
    Instance
}
