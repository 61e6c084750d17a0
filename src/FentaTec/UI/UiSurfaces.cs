using FentaTec.Core.Graphics;
using FentaTec.UI.Drawing;
using FentaTec.UI.Layout;

namespace FentaTec.UI;

/// <summary>
/// The UI's one shared texture: an alpha-only atlas holding the procedural
/// surfaces (a rounded corner and a soft shadow corner, each with solid
/// guard texels around it). It is generated on the CPU, so the surfaces exist
/// without any authored image. They are laid out in one 128x64 image;
/// <see cref="Rounded"/> and <see cref="Shadow"/> are nine-slices over it.
/// </summary>
public sealed class UiSurfaces : IDisposable
{
    /// <summary>
    /// The corner quadrant size, in texels.
    /// </summary>
    private const int Quadrant = 32;
    /// <summary>
    /// Four quadrants across, two down: the rounded corner's tile starts at x 0, the shadow's at x
    /// 64, each with its guard band beside and below.
    /// </summary>
    private const int AtlasWidth = 128;
    private const int AtlasHeight = 64;

    private readonly IUiImageFactory _images;
    private bool _disposed;

    private UiSurfaces(IUiImageFactory images, UiImage texture)
    {
        _images = images;
        Texture = texture;
        // UV rects are fractions of the atlas: 0.25 by 0.5 is 32 by 32 texels, the corner quadrant
        // alone, and the shadow starts halfway across at texel 64.
        Rounded = new NineSlice(texture, new UiRect(0f, 0f, 0.25f, 0.5f), Quadrant);
        Shadow = new NineSlice(texture, new UiRect(0.5f, 0f, 0.25f, 0.5f), Quadrant);
    }

    /// <summary>The shared atlas texture.</summary>
    public UiImage Texture { get; }

    /// <summary>
    /// Pre-rounded white corners with a crisp one-texel antialias. Tint it for
    /// borders and plain fills.
    /// </summary>
    public NineSlice Rounded { get; }

    /// <summary>
    /// A smooth radial falloff corner, for drawing soft drop shadows.
    /// </summary>
    public NineSlice Shadow { get; }

    /// <summary>Generates the atlas. Fresh pixels each call, ready for <see cref="IUiImageFactory.CreateImage"/>.</summary>
    public static UiSurfaces Generate(IUiImageFactory images)
    {
        ArgumentNullException.ThrowIfNull(images);
        Bgra32[] pixels = new Bgra32[AtlasWidth * AtlasHeight];
        WriteRoundedCorner(pixels, 0);
        WriteShadowCorner(pixels, AtlasWidth / 2);
        // Guards run after the corners and only touch texels outside the 32x32 quadrant, so the
        // order never overwrites a corner.
        WriteInsideGuard(pixels, 0);
        WriteInsideGuard(pixels, AtlasWidth / 2);
        UiImage texture = images.CreateImage(AtlasWidth, AtlasHeight, pixels);
        return new UiSurfaces(images, texture);
    }

    /// <inheritdoc/>
    public void Dispose()
    {
        if (_disposed) { return; }
        _disposed = true;
        // The flag makes a second Dispose a no-op, so the texture is destroyed only once.
        _images.DestroyImage(Texture);
    }

    /// <summary>
    /// Fills a quadrant whose inner corner is rounded: opaque white where a
    /// pixel's centre is inside the arc, transparent outside, with the arc
    /// edge blended over one texel for coverage antialiasing.
    /// </summary>
    private static void WriteRoundedCorner(Bgra32[] pixels, int originX)
    {
        for (int y = 0; y < Quadrant; y++)
        {
            for (int x = 0; x < Quadrant; x++)
            {
                // Distance is measured from the quadrant's inner (bottom-right) corner to the
                // texel centre, hence the half-texel offset.
                float dx = Quadrant - (x + 0.5f);
                float dy = Quadrant - (y + 0.5f);
                float distance = MathF.Sqrt((dx * dx) + (dy * dy));
                // Coverage ramps over one texel at radius 32: distance 31.5 gives 1, 32.5 gives 0,
                // 32 gives 0.5 (alpha 127).
                float coverage = Math.Clamp(Quadrant - distance + 0.5f, 0f, 1f);
                pixels[(y * AtlasWidth) + originX + x] =
                    Bgra32.FromRgba(255, 255, 255, (byte)(coverage * 255f));
            }
        }
    }

    /// <summary>
    /// Fills the band beside and below a corner quadrant, out to one and a
    /// half quadrants, with opaque white, so the slice's edges and centre
    /// sample solid texels.
    /// </summary>
    private static void WriteInsideGuard(Bgra32[] pixels, int originX)
    {
        Bgra32 opaque = Bgra32.FromRgba(255, 255, 255, 255);
        // Loops over 48x48 texels, the quadrant plus half again; the quadrant itself is skipped by
        // the test below.
        for (int y = 0; y < Quadrant + (Quadrant / 2); y++)
        {
            for (int x = 0; x < Quadrant + (Quadrant / 2); x++)
            {
                if (x >= Quadrant || y >= Quadrant)
                {
                    pixels[(y * AtlasWidth) + originX + x] = opaque;
                }
            }
        }
    }

    /// <summary>
    /// A quadrant falling off radially from its inner corner over one
    /// quadrant's distance, shaped by a cubic smoothstep.
    /// </summary>
    private static void WriteShadowCorner(Bgra32[] pixels, int originX)
    {
        for (int y = 0; y < Quadrant; y++)
        {
            for (int x = 0; x < Quadrant; x++)
            {
                float dx = Quadrant - (x + 0.5f);
                float dy = Quadrant - (y + 0.5f);
                // Capping at one quadrant gives t of 0 beyond the arc, so the outer texels are
                // fully transparent.
                float distance = MathF.Min(Quadrant, MathF.Sqrt((dx * dx) + (dy * dy)));
                float t = 1f - (distance / Quadrant);
                // Smoothstep 3t^2 - 2t^3: at the corner t is near 1 (alpha 255), halfway out t 0.5
                // gives 0.5 (alpha 127).
                float intensity = t * t * (3f - (2f * t));
                pixels[(y * AtlasWidth) + originX + x] =
                    Bgra32.FromRgba(255, 255, 255, (byte)(Math.Clamp(intensity, 0f, 1f) * 255f));
            }
        }
    }
}
