/*
 * Classifies texture formats: whether each is depth, carries stencil, is sRGB or block compressed,
 * and how many bytes a texel or a 4x4 block takes. The two size lookups split the formats between
 * them. BytesPerTexel returns 0 for any format it does not list, block formats included.
 * BlockBytes returns 0 for anything but the block formats. So IsBlockCompressed tells a caller
 * which size applies.
 */
namespace FentaTec.Rendering.Rhi;

public static class RhiTextureFormatExtensions
{
    public static bool IsDepth(this RhiTextureFormat format)
        => format is RhiTextureFormat.Depth16Unorm
            or RhiTextureFormat.Depth32Float
            or RhiTextureFormat.Depth24PlusStencil8;

    /// <summary>
    /// Depth24PlusStencil8 is the only format here with stencil, so it is the one format for which
    /// both HasStencil and IsDepth return true.
    /// </summary>
    public static bool HasStencil(this RhiTextureFormat format)
        => format is RhiTextureFormat.Depth24PlusStencil8;

    /// <summary>Bytes per texel for linear formats. 0 for block formats.</summary>
    public static int BytesPerTexel(this RhiTextureFormat format)
        => format switch
        {
            RhiTextureFormat.R8Unorm => 1,
            RhiTextureFormat.Rg8Unorm => 2,
            RhiTextureFormat.R16Float => 2,
            RhiTextureFormat.Rg16Float => 4,
            RhiTextureFormat.Rgba8Unorm or RhiTextureFormat.Rgba8UnormSrgb or RhiTextureFormat.Rgba8Snorm => 4,
            RhiTextureFormat.Bgra8Unorm or RhiTextureFormat.Bgra8UnormSrgb => 4,
            RhiTextureFormat.R32Float or RhiTextureFormat.R32Uint => 4,
            RhiTextureFormat.Rgb10A2Unorm or RhiTextureFormat.Rg11B10Ufloat => 4,
            RhiTextureFormat.Rgba8Uint or RhiTextureFormat.Rgba8Sint => 4,
            RhiTextureFormat.Rgba16Float or RhiTextureFormat.Rg32Float => 8,
            RhiTextureFormat.Rgba16Uint or RhiTextureFormat.Rgba16Sint or RhiTextureFormat.Rg32Uint => 8,
            RhiTextureFormat.Rgba32Float or RhiTextureFormat.Rgba32Uint => 16,
            RhiTextureFormat.Depth16Unorm => 2,
            RhiTextureFormat.Depth32Float or RhiTextureFormat.Depth24PlusStencil8 => 4,
            _ => 0
        };

    /// <summary>
    /// Covers both sRGB 8-bit linear formats and both sRGB block formats. Every other format,
    /// including the non-sRGB twins, returns false.
    /// </summary>
    public static bool IsSrgb(this RhiTextureFormat format)
        => format is RhiTextureFormat.Rgba8UnormSrgb
            or RhiTextureFormat.Bgra8UnormSrgb
            or RhiTextureFormat.Bc1RgbaUnormSrgb
            or RhiTextureFormat.Bc7RgbaUnormSrgb;

    /// <summary>
    /// For these four BC1 and BC7 formats, BlockBytes gives 8 or 16. For example, a BC1 block of 16
    /// texels takes 8 bytes, which is half a byte per texel.
    /// </summary>
    public static bool IsBlockCompressed(this RhiTextureFormat format)
        => format is RhiTextureFormat.Bc1RgbaUnorm or RhiTextureFormat.Bc1RgbaUnormSrgb
            or RhiTextureFormat.Bc7RgbaUnorm or RhiTextureFormat.Bc7RgbaUnormSrgb;

    /// <summary>Bytes per 4x4 block for block formats.</summary>
    public static int BlockBytes(this RhiTextureFormat format)
        => format switch
        {
            RhiTextureFormat.Bc1RgbaUnorm or RhiTextureFormat.Bc1RgbaUnormSrgb => 8,
            RhiTextureFormat.Bc7RgbaUnorm or RhiTextureFormat.Bc7RgbaUnormSrgb => 16,
            _ => 0
        };
}
