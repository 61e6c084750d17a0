using System;

namespace FentaTec.Formats.Textures;

/// <summary>
/// Sniffs a terrain image entry's container and decodes it.
/// </summary>
/// <remarks>
/// The native texture format is tried first, then JPEG, then TGA.
/// </remarks>
public static class ImageSniffer
{
    /// <summary>Sniffs and decodes; false for a container none of the three covers.</summary>
    /// <remarks>
    /// Native textures load without fill colours.
    /// </remarks>
    public static bool TryDecode(ReadOnlySpan<byte> data, out TextureImage image)
    {
        // The checks run in order, so data that matches the native check is never tried as JPEG or
        // TGA. If none match, image is null and the method returns false.
        image = TexFile.IsLoopAsset(data)
            ? TexFile.Load(data, default)
            : JpegImage.IsJpeg(data)
                ? JpegImage.Read(data)
                : TgaImage.IsTga(data) ? TgaImage.Read(data) : null!;
        return image != null;
    }
}
