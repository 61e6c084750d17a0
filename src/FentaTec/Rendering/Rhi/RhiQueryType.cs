/*
 * Kinds of query a query set holds: timestamp or occlusion.
 */
namespace FentaTec.Rendering.Rhi;

public enum RhiQueryType
{
    Timestamp,

    Occlusion
}
