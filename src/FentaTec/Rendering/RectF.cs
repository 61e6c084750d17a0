namespace FentaTec.Rendering;

/// <summary>
///     A rectangle, for drawing into a surface that is not the whole of the framebuffer.
/// </summary>
public readonly record struct RectF(float X, float Y, float Width, float Height)
{
    /// <summary>
    /// The default struct is all zeros, so IsEmpty is true for it.
    /// </summary>
    public static RectF Empty { get; } = default;

    public static RectF Unit { get; } = new(0f, 0f, 1f, 1f);

    public float Right => X + Width;

    public float Bottom => Y + Height;

    /// <summary>
    /// Only exact zero counts as empty; a negative width or height does not.
    /// </summary>
    public bool IsEmpty => Width == 0f || Height == 0f;

    /// <summary>
    /// Subtracts the edges to get the size, so right below left gives a negative width.
    /// </summary>
    public static RectF FromEdges(float left, float top, float right, float bottom)
        => new(left, top, right - left, bottom - top);

    /// <summary>
    /// Left and top edges are inclusive, right and bottom exclusive, so neighbouring rects never
    /// both contain a point on their shared edge.
    /// </summary>
    public bool Contains(float x, float y) => x >= X && x < Right && y >= Y && y < Bottom;

    public RectF Offset(float dx, float dy) => new(X + dx, Y + dy, Width, Height);
}
