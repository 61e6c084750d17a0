/*
 * Texture sampling filter: nearest texel or linear interpolation.
 */
namespace FentaTec.Rendering;

public enum TextureFilter
{
    Point = 0,
    Linear = 1,
}
