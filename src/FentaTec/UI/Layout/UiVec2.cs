/*
 * A float 2D vector with arithmetic, length, and the distance from a point to a segment.
 */
namespace FentaTec.UI.Layout;

public readonly record struct UiVec2(float X, float Y) {
    public static UiVec2 Zero { get; } = default;
    public static UiVec2 One { get; } = new(1, 1);
    public static UiVec2 operator +(UiVec2 a, UiVec2 b) => new(a.X + b.X, a.Y + b.Y);
    public static UiVec2 operator -(UiVec2 a, UiVec2 b) => new(a.X - b.X, a.Y - b.Y);
    public static UiVec2 operator *(UiVec2 v, float s) => new(v.X * s, v.Y * s);
    public float Length => MathF.Sqrt(X * X + Y * Y);
    public static float Distance(UiVec2 a, UiVec2 b) => (a - b).Length;
    public static float DistanceToSegment(UiVec2 point, UiVec2 start, UiVec2 end) {
        var segment = end - start;
        // Projects the point onto the segment and clamps t to [0,1]. The 1e-6 floor avoids
        // dividing by zero for a zero-length segment. For example, point (5,5) against
        // (0,0)-(10,0) gives t=0.5 and distance 5.
        var t = Math.Clamp(((point.X - start.X) * segment.X + (point.Y - start.Y) * segment.Y)
            / MathF.Max(1e-6f, segment.X * segment.X + segment.Y * segment.Y), 0, 1);
        return Distance(point, start + segment * t);
    }
}
