namespace FentaTec.Rendering;

/// <summary>
/// The deferred passes' lamp list, written as the buffer they read.
///
/// The header is eight floats; the lamps follow as four arrays of 160
/// vec4s each: position and radius at 8, colour and intensity at 648,
/// direction and source radius at 1288, and the rectangle's axis and
/// half-width at 1928.
/// </summary>
public static class DeferredLampBlock
{
    /// <summary>
    /// The block's length in floats.
    /// </summary>
    public const int Floats = 8 + (160 * 4 * 4);

    /// <summary>
    /// The first position's x, in floats.
    /// </summary>
    public const int PositionOffset = 8;

    /// <summary>
    /// The first colour's red.
    /// </summary>
    public const int ColourOffset = 8 + (160 * 4);

    /// <summary>
    /// The first direction's x.
    /// </summary>
    public const int DirectionOffset = 8 + (2 * 160 * 4);

    /// <summary>
    /// The first rectangle axis's x.
    /// </summary>
    public const int RectOffset = 8 + (3 * 160 * 4);

    /// <summary>
    /// Writes the lamps and their state into a block of <see cref="Floats"/>.
    /// </summary>
    public static void Write(
        Span<float> block,
        in DeferredLampState state,
        ReadOnlySpan<DeferredLocalLight> lights)
    {
        // The length must match exactly, so the offsets below always fall inside the block.
        if (block.Length != Floats)
        {
            throw new ArgumentException($"The lamp block is {Floats} floats, not {block.Length}.", nameof(block));
        }

        // Cleared first so slots past the lamp count, and unused header floats, read as zero
        // rather than last frame's lamps.
        block.Clear();

        // Lamps past 160 are dropped, since each array holds 160 vec4s.
        var count = Math.Min(lights.Length, 160);

        block[0] = count;
        // The traced and screen-march flags are forced off with no lamps, so an empty list never
        // turns on a shadow path.
        block[1] = count > 0 && state.Traced ? 1.0f : 0.0f;

        // The frame's place in a period of 64 travels rather than the
        // frame number itself.
        block[2] = (float)(state.FrameCounter % 64);
        block[3] = count > 0 && state.ScreenMarch ? 1.0f : 0.0f;
        // The source radius never drops below 0.02, the state's default, even if a smaller or
        // negative value is given.
        block[4] = MathF.Max(state.MaxSourceRadius, 0.02f);

        for (var i = 0; i < count; i++)
        {
            ref readonly var light = ref lights[i];
            // Each lamp takes one vec4, four floats, at the same index in all four arrays.
            var at = i * 4;

            block[PositionOffset + at] = light.ViewPosition.X;
            block[PositionOffset + at + 1] = light.ViewPosition.Y;
            block[PositionOffset + at + 2] = light.ViewPosition.Z;
            block[PositionOffset + at + 3] = light.Radius;

            block[ColourOffset + at] = light.Colour.X;
            block[ColourOffset + at + 1] = light.Colour.Y;
            block[ColourOffset + at + 2] = light.Colour.Z;
            block[ColourOffset + at + 3] = light.Intensity;

            block[DirectionOffset + at] = light.ViewDirection.X;
            block[DirectionOffset + at + 1] = light.ViewDirection.Y;
            block[DirectionOffset + at + 2] = light.ViewDirection.Z;
            block[DirectionOffset + at + 3] = light.SourceRadius;

            block[RectOffset + at] = light.ViewAxis.X;
            block[RectOffset + at + 1] = light.ViewAxis.Y;
            block[RectOffset + at + 2] = light.ViewAxis.Z;
            block[RectOffset + at + 3] = light.HalfWidth;
        }
    }
}
