using System;

namespace FentaTec.Rendering;

/// <summary>
/// Packs the four motion-blur blocks, and holds the constants that have to agree with
/// <c>MotionBlurSources</c>. A test builds this class and the structs independently, so a tile
/// size changed in GLSL and not here fails rather than blurring by the wrong neighbourhood.
/// </summary>
public static class MotionBlurParameters
{
    /// <summary>
    /// A tile covers 16 by 16 pixels; the shaders must use the same size, or the dilate and apply
    /// passes index the wrong tiles.
    /// </summary>
    public const int TileSize = 16;
    public const int SmallFloats = 8;
    public const int FlattenFloats = 12;

    /// <summary>
    /// The fastest a point may smear, as a percentage of the screen width. A motion vector comes
    /// from a depth and a camera change, and explodes where depth reads zero.
    /// </summary>
    public const float SmearCapPercent = 5f;

    private const float ReferenceFrameRate = 30f;
    private const float ShutterFraction = 0.5f;
    private const int MaxGatherSamples = 16;
    private const float MinFrameSeconds = 0.0001f;
    private const float DilateVelocityScale = 1f;

    /// <summary>The tiles needed to cover a dimension.</summary>
    public static int TilesFor(int pixels) => (pixels + TileSize - 1) / TileSize;

    /// <summary>The reduce-to-half block.</summary>
    public static void WriteHalf(Span<float> data, int halfWidth, int halfHeight)
    {
        Begin(data, SmallFloats);
        WriteSize(data, halfWidth, halfHeight);
    }

    /// <summary>
    /// The flatten block. The pixel cap divides by the frame rate because an on-screen speed is
    /// per frame; the reference supplies that, and without it blurring lengthens as the game
    /// runs slower. 30fps is the reference, not a promise about the handler rate.
    /// </summary>
    public static void WriteFlatten(Span<float> data, int width, int height, float near, float far, float amount, float maxPercent, float frameSeconds)
    {
        Begin(data, FlattenFloats);
        WriteSize(data, width, height);
        data[6] = near;
        data[7] = far;
        // Scales a per-second speed down to the 30fps reference. At 60fps with amount 1 the scale
        // is (1/30)/(1/60) × 1 × 0.5 = 1; at 15fps it is 0.25. The floor on frameSeconds keeps a
        // zero or negative frame time from dividing to infinity.
        var scale = (1f / ReferenceFrameRate) / MathF.Max(frameSeconds, MinFrameSeconds) * amount * ShutterFraction;
        data[8] = width * scale;
        data[9] = height * scale;
        // The cap is half the width times the percentage. At 1920 wide and 5 percent it is 48
        // pixels.
        data[10] = width * 0.5f * (maxPercent / 100f);
    }

    /// <summary>The dilate block.</summary>
    public static void WriteDilate(Span<float> data, int tilesX, int tilesY)
    {
        Begin(data, SmallFloats);
        WriteSize(data, tilesX, tilesY);
        data[4] = DilateVelocityScale;
    }

    /// <summary>The apply block.</summary>
    public static void WriteApply(Span<float> data, int width, int height, int tilesX, int tilesY)
    {
        Begin(data, SmallFloats);
        WriteSize(data, width, height);
        data[4] = tilesX;
        data[5] = tilesY;
        data[6] = MaxGatherSamples;
    }

    private static void Begin(Span<float> data, int floats)
    {
        // The length must match exactly, so a block sized for one pass cannot be written with
        // another pass's layout.
        if (data.Length != floats) throw new ArgumentException($"The block is {floats} floats, not {data.Length}.", nameof(data));
        // Slots a writer leaves unset read as zero rather than whatever the buffer held before.
        data.Clear();
    }

    private static void WriteSize(Span<float> data, int width, int height)
    {
        data[0] = width;
        data[1] = height;
        // Reciprocals are precomputed for the shader. A zero dimension gives infinity here rather
        // than an exception.
        data[2] = 1f / width;
        data[3] = 1f / height;
    }
}
