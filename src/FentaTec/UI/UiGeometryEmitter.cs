using FentaTec.Core.Graphics;
using FentaTec.UI.Drawing;
using FentaTec.UI.Layout;

namespace FentaTec.UI;

/// <summary>Geometry helpers shared by the renderers: clipping image quads and feathering polygon edges.</summary>
internal static partial class UiGeometryEmitter
{
    /// <summary>
    /// Clips <paramref name="dest"/> to <paramref name="clip"/> and trims <paramref name="source"/> in the same
    /// proportion; false when nothing is left to draw.
    /// </summary>
    public static bool TryClip(UiRect clip, ref UiRect dest, ref UiRect source)
    {
        // An empty destination is rejected before the scale is worked out, which would otherwise
        // divide by zero.
        if (dest.Width <= 0f || dest.Height <= 0f)
        {
            return false;
        }
        float left = MathF.Max(dest.X, clip.X);
        float top = MathF.Max(dest.Y, clip.Y);
        float right = MathF.Min(dest.Right, clip.Right);
        float bottom = MathF.Min(dest.Bottom, clip.Bottom);
        if (right <= left || bottom <= top)
        {
            return false;
        }
        // When the clip leaves the destination whole, the source is left exactly as given rather
        // than recomputed with rounding.
        bool untouched = left == dest.X && top == dest.Y && right == dest.Right && bottom == dest.Bottom;
        if (untouched)
        {
            return true;
        }
        // Source and destination may differ in scale and sign, so a mirrored source keeps its
        // direction; clipping 10 of 100 destination units off the left of a 50-wide source moves
        // its start by 5.
        float scaleX = source.Width / dest.Width;
        float scaleY = source.Height / dest.Height;
        source = new UiRect(
            source.X + ((left - dest.X) * scaleX),
            source.Y + ((top - dest.Y) * scaleY),
            (right - left) * scaleX,
            (bottom - top) * scaleY);
        dest = UiRect.FromEdges(left, top, right, bottom);
        return true;
    }

    /// <summary>The unit normal of the edge from <paramref name="from"/> to <paramref name="to"/>, turned by <paramref name="sign"/>; zero for a degenerate edge.</summary>
    public static UiVec2 InwardNormal(UiVec2 from, UiVec2 to, float sign)
    {
        float dx = to.X - from.X;
        float dy = to.Y - from.Y;
        float length = MathF.Sqrt((dx * dx) + (dy * dy));
        // Near-zero edges return zero instead of dividing by a tiny length and giving a huge or
        // NaN normal.
        if (length <= 1e-06f)
        {
            return default;
        }
        // Turning (dx, dy) to (-dy, dx) gives the perpendicular, and the sign chooses which side
        // counts as inward for the polygon's winding.
        return new UiVec2(-dy / length * sign, dx / length * sign);
    }

    /// <summary>Feathers the edges of <paramref name="polygon"/> within <paramref name="clip"/>.</summary>
    public static void FeatherEdges(IUiRenderer renderer, UiRect clip, ReadOnlySpan<UiVertex> polygon, Bgra32 color, UiBlend blend)
    {
        FeatherEdges(renderer, clip, polygon, color, blend, false);
    }
}
