using System;

namespace FentaTec.Rendering;

/// <summary>
/// The specification any backend uses to create a 2D texture.
/// </summary>
public readonly record struct TextureDescription(int Width, int Height, int MipLevels, TextureFilter Filter, TextureAddressMode AddressMode)
{
    /// <summary>
    /// Shorthand for a single-level, linearly filtered, clamped texture.
    /// </summary>
    public TextureDescription(int width, int height) : this(width, height, 1, TextureFilter.Linear, TextureAddressMode.Clamp) { }

    /// <summary>
    /// Whether the caller will hand the texture a pixel buffer after creation.
    /// </summary>
    public bool HoldsData { get; init; }

    /// <summary>Total pixel count of the base level.</summary>
    public int PixelCount => Width * Height;

    /// <summary>The dimensions of a mipmap level, as successive halving gives them.</summary>
    public (int Width, int Height) GetMipSize(int level)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(level);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(level, MipLevels);
        // Odd sizes round down and a level can reach zero on one axis. Example: 5x3 at level 2
        // gives 1x0, since nothing here clamps it to 1.
        return (Width >> level, Height >> level);
    }
}
