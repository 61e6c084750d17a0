using FentaTec.Core.Graphics;
using FentaTec.UI.Drawing;
using FentaTec.UI.Layout;

namespace FentaTec.UI;

/// <summary>Polygon emission: clipping a convex polygon to the clip and handing it to the renderer as quads.</summary>
internal static partial class UiGeometryEmitter
{
    /// <summary>Width, in device pixels, of the fringe <see cref="FeatherEdges(IUiRenderer, UiRect, ReadOnlySpan{UiVertex}, Bgra32, UiBlend, bool)"/> adds.</summary>
    private const float FeatherPixels = 1f;

    /// <summary>
    /// Draws a convex device-space polygon, trimmed to <paramref name="clip"/> (colours and texture
    /// coordinates are cut in proportion), as a fan of quads from its first vertex.
    /// </summary>
    public static void EmitPolygon(IUiRenderer renderer, UiRect clip, ReadOnlySpan<UiVertex> polygon, UiImage image, UiBlend blend)
    {
        if (polygon.Length < 3)
        {
            return;
        }
        // A polygon wholly inside the clip goes out as given; only one that crosses it is cut.
        if (UiGeometry.IsInside(polygon, clip))
        {
            EmitFan(renderer, polygon, image, blend);
            return;
        }
        Span<UiVertex> clipped = stackalloc UiVertex[UiGeometry.MaxClippedVertices];
        int count = UiGeometry.ClipPolygon(polygon, clip, clipped);
        if (count >= 3)
        {
            EmitFan(renderer, clipped[..count], image, blend);
        }
    }

    /// <summary>
    /// Feathers the edges of a convex device-space polygon: each edge gets a one-pixel band outside
    /// it that fades from <paramref name="color"/> to transparent. With <paramref name="closedLoop"/>
    /// every edge is feathered, the closing one (last vertex to first) too, and the corners are
    /// filled between neighbouring bands; without it the polygon is an open strip and its closing
    /// edge stays hard.
    /// </summary>
    public static void FeatherEdges(IUiRenderer renderer, UiRect clip, ReadOnlySpan<UiVertex> polygon, Bgra32 color, UiBlend blend, bool closedLoop)
    {
        int count = polygon.Length;
        if (count < 3)
        {
            return;
        }
        // The winding decides which side of each edge is outside.
        float area = 0f;
        for (int i = 0; i < count; i++)
        {
            UiVertex a = polygon[i];
            UiVertex b = polygon[(i + 1) % count];
            area += (a.X * b.Y) - (b.X * a.Y);
        }
        if (MathF.Abs(area) <= 1e-6f)
        {
            return;
        }
        float sign = area > 0f ? 1f : -1f;
        Bgra32 clear = color.WithAlpha(0);
        int edges = closedLoop ? count : count - 1;
        Span<UiVertex> band = stackalloc UiVertex[4];
        for (int i = 0; i < edges; i++)
        {
            UiVertex a = polygon[i];
            UiVertex b = polygon[(i + 1) % count];
            UiVec2 outward = Outward(a, b, sign);
            if (outward.X == 0f && outward.Y == 0f)
            {
                continue;
            }
            band[0] = new UiVertex(a.X, a.Y, 0f, 0f, color);
            band[1] = new UiVertex(b.X, b.Y, 0f, 0f, color);
            band[2] = new UiVertex(b.X + outward.X, b.Y + outward.Y, 0f, 0f, clear);
            band[3] = new UiVertex(a.X + outward.X, a.Y + outward.Y, 0f, 0f, clear);
            EmitPolygon(renderer, clip, band, UiImage.None, blend);
        }
        if (!closedLoop)
        {
            return;
        }
        // At a convex corner the two bands leave a wedge open between them; a triangle from the
        // corner to both bands' outer ends closes it.
        Span<UiVertex> wedge = stackalloc UiVertex[3];
        for (int i = 0; i < count; i++)
        {
            UiVertex previous = polygon[(i + count - 1) % count];
            UiVertex corner = polygon[i];
            UiVertex next = polygon[(i + 1) % count];
            UiVec2 before = Outward(previous, corner, sign);
            UiVec2 after = Outward(corner, next, sign);
            if ((before.X == 0f && before.Y == 0f) || (after.X == 0f && after.Y == 0f))
            {
                continue;
            }
            wedge[0] = new UiVertex(corner.X, corner.Y, 0f, 0f, color);
            wedge[1] = new UiVertex(corner.X + before.X, corner.Y + before.Y, 0f, 0f, clear);
            wedge[2] = new UiVertex(corner.X + after.X, corner.Y + after.Y, 0f, 0f, clear);
            EmitPolygon(renderer, clip, wedge, UiImage.None, blend);
        }
    }

    /// <summary>The feather-wide step away from the polygon across the edge <paramref name="a"/>→<paramref name="b"/>.</summary>
    private static UiVec2 Outward(in UiVertex a, in UiVertex b, float sign)
    {
        UiVec2 inward = InwardNormal(new UiVec2(a.X, a.Y), new UiVec2(b.X, b.Y), sign);
        return new UiVec2(-inward.X * FeatherPixels, -inward.Y * FeatherPixels);
    }

    /// <summary>
    /// Quads fanned from the first vertex: 0, i, i+1, i+2, the last one folding into a triangle
    /// (its fourth corner repeating the third) when no vertex is left for it.
    /// </summary>
    private static void EmitFan(IUiRenderer renderer, ReadOnlySpan<UiVertex> polygon, UiImage image, UiBlend blend)
    {
        int count = polygon.Length;
        for (int i = 1; i < count - 1; i += 2)
        {
            ref readonly UiVertex b = ref polygon[i + 1];
            ref readonly UiVertex c = ref i + 2 < count ? ref polygon[i + 2] : ref b;
            renderer.DrawQuad(image, in polygon[0], in polygon[i], in b, in c, blend);
        }
    }
}
