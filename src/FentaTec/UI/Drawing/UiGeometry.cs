/*
 * Clips UI polygons to an axis-aligned rectangle and offers two other point-set tests, IsInside
 * and SignedArea2. ClipPolygon runs four ClipEdge passes, one for each side of the rectangle. Each
 * pass keeps the vertices on the inner side and inserts an Intersect point where an edge crosses
 * the plane, with UV and colour blended through Lerp.
 */
using FentaTec.Core.Graphics;
using FentaTec.UI.Layout;

namespace FentaTec.UI.Drawing;

public static class UiGeometry {
    public const int MaxClippedVertices = 64;

    public static Bgra32 Lerp(Bgra32 from, Bgra32 to, float t) {
        // Each channel is rounded to the nearest even value, so going from 0 to 255 at t=0.5 gives
        // 127.5, which rounds to 128.
        t = Math.Clamp(t, 0f, 1f);
        return new Bgra32((byte)MathF.Round(from.B + (to.B - from.B) * t),
            (byte)MathF.Round(from.G + (to.G - from.G) * t),
            (byte)MathF.Round(from.R + (to.R - from.R) * t),
            (byte)MathF.Round(from.A + (to.A - from.A) * t));
    }

    public static int ClipPolygon(ReadOnlySpan<UiVertex> input, UiRect clip, Span<UiVertex> output) {
        if (input.Length < 3 || clip.IsEmpty) return 0;
        Span<UiVertex> a = stackalloc UiVertex[MaxClippedVertices], b = stackalloc UiVertex[MaxClippedVertices];
        // Each pass adds at most one vertex, so input beyond 60 vertices is dropped to keep four
        // passes within 64.
        var count = Math.Min(input.Length, MaxClippedVertices - 4);
        input[..count].CopyTo(a);
        // The passes alternate between the two buffers, so the result ends in a. Axis 0 clips X
        // and axis 1 clips Y.
        count = ClipEdge(a[..count], b, clip.X, 0, true);
        count = ClipEdge(b[..count], a, clip.Right, 0, false);
        count = ClipEdge(a[..count], b, clip.Y, 1, true);
        count = ClipEdge(b[..count], a, clip.Bottom, 1, false);
        // CopyTo throws if output is shorter than count.
        a[..count].CopyTo(output);
        return count;
    }

    public static bool IsInside(ReadOnlySpan<UiVertex> points, UiRect clip) {
        foreach (var point in points)
            if (point.X < clip.X || point.X > clip.Right || point.Y < clip.Y || point.Y > clip.Bottom)
                return false;
        return true;
    }

    public static float SignedArea2(ReadOnlySpan<UiVec2> points) {
        float sum = 0;
        for (var i = 0; i < points.Length; i++) {
            var a = points[i];
            var b = points[(i + 1) % points.Length];
            // This shoelace sum gives twice the signed area, and its sign follows the winding.
            // Fewer than three points give 0.
            sum += a.X * b.Y - b.X * a.Y;
        }
        return sum;
    }

    private static int ClipEdge(ReadOnlySpan<UiVertex> input, Span<UiVertex> output, float plane, int axis, bool keepGreater) {
        int count = 0;
        if (input.Length == 0) return 0;
        // Starting from the last vertex makes the pass test the closing edge back to the first
        // vertex.
        var previous = input[^1];
        var previousInside = Inside(previous, plane, axis, keepGreater);
        foreach (var current in input) {
            var currentInside = Inside(current, plane, axis, keepGreater);
            if (currentInside != previousInside && count < output.Length) output[count++] = Intersect(previous, current, plane, axis);
            if (currentInside && count < output.Length) output[count++] = current;
            previous = current;
            previousInside = currentInside;
        }
        return count;
    }

    private static bool Inside(in UiVertex vertex, float plane, int axis, bool keepGreater) {
        var value = axis == 0 ? vertex.X : vertex.Y;
        return keepGreater ? value >= plane : value <= plane;
    }

    private static UiVertex Intersect(in UiVertex a, in UiVertex b, float plane, int axis) {
        var aValue = axis == 0 ? a.X : a.Y;
        var bValue = axis == 0 ? b.X : b.Y;
        // When both coordinates are equal, t falls back to 0 to avoid dividing by zero. For
        // example, a.X=0, b.X=10 and plane 4 give t=0.4.
        var t = bValue == aValue ? 0 : (plane - aValue) / (bValue - aValue);
        return new(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t, a.U + (b.U - a.U) * t, a.V + (b.V - a.V) * t, Lerp(a.Color, b.Color, t));
    }
}
