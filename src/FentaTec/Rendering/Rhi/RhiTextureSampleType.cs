/*
 * How a sampled texture is read: as float, depth, unsigned integer or signed integer.
 */
namespace FentaTec.Rendering.Rhi;

public enum RhiTextureSampleType
{
    Float,
    Depth,
    Uint,
    Sint
}
