/*
 * Pixel formats grouped as 8-bit normalized, float, integer, packed, depth and BC-compressed;
 * Undefined is 0 and the default. Values follow declaration order, so inserting a member renumbers
 * the members after it.
 */
namespace FentaTec.Rendering.Rhi;

public enum RhiTextureFormat
{
    Undefined,

    R8Unorm,
    Rg8Unorm,

    Rgba8Unorm,
    Rgba8UnormSrgb,
    Rgba8Snorm,

    Bgra8Unorm,
    Bgra8UnormSrgb,

    R16Float,
    Rg16Float,
    Rgba16Float,

    R32Float,
    Rg32Float,
    Rgba32Float,

    R32Uint,

    Rgb10A2Unorm,
    Rg11B10Ufloat,

    Rgba8Uint,
    Rgba8Sint,
    Rgba16Uint,
    Rgba16Sint,
    Rg32Uint,
    Rgba32Uint,

    Depth32Float,
    Depth24PlusStencil8,
    Depth16Unorm,

    Bc1RgbaUnorm,
    Bc1RgbaUnormSrgb,

    Bc7RgbaUnorm,
    Bc7RgbaUnormSrgb
}
