/*
 * An axis-aligned float rectangle with derived edges and helpers to test points, offset, shrink,
 * grow and intersect.
 */
namespace FentaTec.UI.Layout;

public readonly record struct UiRect(float X, float Y, float Width, float Height) {
    public static UiRect Empty { get; } = default;
    public static UiRect Unit { get; } = new(0, 0, 1, 1);
    public float Right => X + Width;
    public float Bottom => Y + Height;
    public UiVec2 TopLeft => new(X, Y);
    public UiVec2 Size => new(Width, Height);
    public UiVec2 Center => new(X + Width * 0.5f, Y + Height * 0.5f);
    public bool IsEmpty => Width <= 0 || Height <= 0;
    public static UiRect FromEdges(float left, float top, float right, float bottom)
        => new(left, top, right - left, bottom - top);
    /// <summary>
    /// The test is half-open: points on Right or Bottom lie outside, so rectangles that share an
    /// edge never both contain a point.
    /// </summary>
    public bool Contains(float x, float y) => x >= X && x < Right && y >= Y && y < Bottom;
    public bool Contains(UiVec2 point) => Contains(point.X, point.Y);
    public UiRect Offset(float dx, float dy) => new(X + dx, Y + dy, Width, Height);
    /// <summary>
    /// Size is clamped at zero, so padding larger than the rectangle gives an empty rect. Inflate
    /// does not clamp.
    /// </summary>
    public UiRect Deflate(Thickness padding) => new(
        X + padding.Left,
        Y + padding.Top,
        MathF.Max(0, Width - padding.Horizontal),
        MathF.Max(0, Height - padding.Vertical));
    public UiRect Inflate(Thickness margin) => new(X - margin.Left, Y - margin.Top, Width + margin.Horizontal, Height + margin.Vertical);
    public UiRect Intersect(UiRect other) {
        var left = MathF.Max(X, other.X);
        var top = MathF.Max(Y, other.Y);
        var right = MathF.Min(Right, other.Right);
        var bottom = MathF.Min(Bottom, other.Bottom);
        // Touching or disjoint rectangles give Empty. For example, (0,0,10,10) with (5,5,10,10)
        // gives (5,5,5,5).
        return right <= left || bottom <= top ? Empty : FromEdges(left, top, right, bottom);
    }
}
