/*
 * How texture coordinates outside the texture are resolved: repeated or clamped.
 */
namespace FentaTec.Rendering;

public enum TextureAddressMode
{
    Repeat = 0,
    Clamp = 1,
}
