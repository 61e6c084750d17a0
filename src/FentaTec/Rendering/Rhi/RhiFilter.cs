/*
 * Nearest or linear filtering; declaration order gives Nearest 0 and Linear 1.
 */
namespace FentaTec.Rendering.Rhi;

public enum RhiFilter
{
    Nearest,
    Linear
}
