namespace FentaTec.Core.Graphics;

/// <summary>
/// A clip rectangle given in fractions of a surface, 0 to 1 on each axis. <see cref="Full" />
/// covers the whole surface.
/// </summary>
/// <param name="Left">Left edge, as a fraction of the width.</param>
/// <param name="Top">Top edge, as a fraction of the height.</param>
/// <param name="Right">Right edge, as a fraction of the width.</param>
/// <param name="Bottom">Bottom edge, as a fraction of the height.</param>
public readonly record struct ViewClip(float Left, float Top, float Right, float Bottom)
{
    /// <summary>The whole surface.</summary>
    public static ViewClip Full { get; } = new(0f, 0f, 1f, 1f);

    /// <summary>
    /// Whether the rectangle covers nothing: its width or height is zero or negative.
    /// </summary>
    public bool IsEmpty => Right <= Left || Bottom <= Top;

    /// <summary>
    /// The whole-pixel rectangle this clip selects within a target at (<paramref name="x" />,
    /// <paramref name="y" />) of the given size: each edge is clamped to 0..1, the top-left edges
    /// are floored and the bottom-right edges ceiled, and the width and height are never negative.
    /// </summary>
    public (int X, int Y, int Width, int Height) ToScissor(int x, int y, int width, int height)
    {
        // Flooring the near edges and ceiling the far edges keeps any partly covered pixel inside.
        // Example: 0.25 to 0.75 of 101 pixels gives 25 to 76, a width of 51.
        int left = x + (int)MathF.Floor(Math.Clamp(Left, 0f, 1f) * width);
        int top = y + (int)MathF.Floor(Math.Clamp(Top, 0f, 1f) * height);
        int right = x + (int)MathF.Ceiling(Math.Clamp(Right, 0f, 1f) * width);
        int bottom = y + (int)MathF.Ceiling(Math.Clamp(Bottom, 0f, 1f) * height);
        // An inverted or empty clip yields a zero width or height rather than a negative one.
        return (left, top, Math.Max(0, right - left), Math.Max(0, bottom - top));
    }
}
