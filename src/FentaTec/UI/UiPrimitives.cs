using FentaTec.Core.Graphics;
using FentaTec.UI.Drawing;
using FentaTec.UI.Layout;

namespace FentaTec.UI;

/// <summary>One piece of a nine-slice figure: where it lands and which part of the texture it comes from.</summary>
public readonly record struct NineSlicePiece(UiRect Destination, UiRect Source);

/// <summary>
/// A rounded frame built from a single corner of a texture. That corner is drawn at all four corners of a
/// slot; the right and bottom ones are mirrored. The edges and the middle are stretched from the texels
/// along the corner's inner rim.
/// </summary>
/// <param name="Texture">the texture that holds the corner.</param>
/// <param name="Source">the corner's area in the texture, in the texture's own coordinates.</param>
/// <param name="CornerPixels">how many texels the corner spans. The size of one texel in <paramref name="Source"/> units comes from this, so the stretched pieces sample texel centres and never the texture beyond the corner.</param>
public readonly record struct NineSlice(UiImage Texture, UiRect Source, float CornerPixels)
{
    /// <summary>The largest number of pieces <see cref="GetPieces"/> emits for one slot.</summary>
    public const int MaxPieces = 9;

    /// <summary>Whether there is a texture to split and a corner size to split it at.</summary>
    public bool IsValid => Texture.IsValid && CornerPixels > 0f;

    /// <summary>
    /// Writes the pieces of a rounded slot: the four corners, then the top and bottom edges, then the left
    /// and right edges, then the middle. An edge or middle piece is left out when the slot has no room for it.
    /// </summary>
    /// <param name="rect">the slot the figure fills.</param>
    /// <param name="radius">how far the corners reach, in the same units as <paramref name="rect"/>. It is
    /// clamped to half the shorter side. Zero or less writes nothing.</param>
    /// <param name="pieces">where the pieces go; needs <see cref="MaxPieces"/> of room.</param>
    /// <returns>how many were written.</returns>
    public int GetPieces(UiRect rect, float radius, Span<NineSlicePiece> pieces)
    {
        // The check runs before the early return, so a short span is rejected even when the slot
        // would write nothing.
        if (pieces.Length < MaxPieces)
        {
            throw new ArgumentException($"A rounded figure needs room for {MaxPieces} pieces.", nameof(pieces));
        }
        // The radius is clamped to half the shorter side so opposite corners meet but never
        // overlap; for a 100 by 40 slot and radius 30, r becomes 20.
        float r = MathF.Min(radius, MathF.Min(rect.Width, rect.Height) * 0.5f);
        if (r <= 0f || rect.IsEmpty)
        {
            return 0;
        }
        float x = rect.X, y = rect.Y, right = rect.Right, bottom = rect.Bottom;
        // After the clamp, this is zero along the shorter side, which drops the matching edge
        // pieces and the middle.
        float width = MathF.Max(0f, rect.Width - (r * 2f));
        float height = MathF.Max(0f, rect.Height - (r * 2f));
        int count = 0;
        // The corners go first and always all four, so a caller drawing in order paints the edges
        // and middle over the corners' inner rims.
        pieces[count++] = new NineSlicePiece(new UiRect(x, y, r, r), Corner(false, false));
        pieces[count++] = new NineSlicePiece(new UiRect(right - r, y, r, r), Corner(true, false));
        pieces[count++] = new NineSlicePiece(new UiRect(x, bottom - r, r, r), Corner(false, true));
        pieces[count++] = new NineSlicePiece(new UiRect(right - r, bottom - r, r, r), Corner(true, true));
        if (width > 0f)
        {
            // The edge sources have zero width, so the single texel column at the corner's inner
            // end is stretched across the whole edge.
            pieces[count++] = new NineSlicePiece(new UiRect(x + r, y, width, r), HorizontalEdge(false));
            pieces[count++] = new NineSlicePiece(new UiRect(x + r, bottom - r, width, r), HorizontalEdge(true));
        }
        if (height > 0f)
        {
            pieces[count++] = new NineSlicePiece(new UiRect(x, y + r, r, height), VerticalEdge(false));
            pieces[count++] = new NineSlicePiece(new UiRect(right - r, y + r, r, height), VerticalEdge(true));
        }
        if (width > 0f && height > 0f)
        {
            pieces[count++] = new NineSlicePiece(new UiRect(x + r, y + r, width, height), Inside());
        }
        return count;
    }

    /// <summary>The middle: the texel at the corner's inner end, sampled at its centre and stretched over the whole middle.</summary>
    private UiRect Inside() => new(
        Source.X + Source.Width - (TexelX * 0.5f),
        Source.Y + Source.Height - (TexelY * 0.5f),
        0f,
        0f);

    /// <summary>A corner. The right and bottom ones are the same corner mirrored. Each ends at the centre of the last texel.</summary>
    public UiRect Corner(bool right, bool bottom)
    {
        // Stopping half a texel short of the inner end keeps bilinear sampling off texels beyond
        // the corner; with a 16-unit source and CornerPixels 8, a texel is 2 units and sx is 15.
        float sx = Source.Width - (TexelX * 0.5f);
        float sy = Source.Height - (TexelY * 0.5f);
        // A mirrored corner starts at the far end with a negative size, so the same texels are
        // read backwards rather than from a second corner in the texture.
        return new UiRect(right ? Source.X + sx : Source.X, bottom ? Source.Y + sy : Source.Y, right ? -sx : sx, bottom ? -sy : sy);
    }

    /// <summary>
    /// CornerPixels below one is treated as one, so the texel never exceeds the whole source; an
    /// empty source gives a zero texel.
    /// </summary>
    private float TexelX => Source.Width <= 0f ? 0f : Source.Width / MathF.Max(1f, CornerPixels);
    private float TexelY => Source.Height <= 0f ? 0f : Source.Height / MathF.Max(1f, CornerPixels);

    /// <summary>The top or bottom edge: the corner's inner column of texels, stretched. <paramref name="bottom"/> mirrors it.</summary>
    public UiRect HorizontalEdge(bool bottom)
    {
        float sy = Source.Height - (TexelY * 0.5f);
        return new UiRect(Source.X + Source.Width - (TexelX * 0.5f), bottom ? Source.Y + sy : Source.Y, 0f, bottom ? -sy : sy);
    }

    /// <summary>The left or right edge: the corner's inner row of texels, stretched. <paramref name="right"/> mirrors it.</summary>
    public UiRect VerticalEdge(bool right)
    {
        float sx = Source.Width - (TexelX * 0.5f);
        return new UiRect(right ? Source.X + sx : Source.X, Source.Y + Source.Height - (TexelY * 0.5f), right ? -sx : sx, 0f);
    }
}

/// <summary>Draws the game's own mouse pointer.</summary>
public static class UiCursor
{
    /// <summary>
    /// Draws the pointer at <paramref name="tip"/>: a white arrow, scaled with the viewport's height, over a
    /// slightly larger, translucent black shadow.
    /// </summary>
    public static void Draw(UiPainter painter, UiVec2 tip)
    {
        // The pointer scales with the viewport height, so it keeps its size on screen at any
        // resolution; a 1080-pixel-high viewport gives about 25.7.
        ArgumentNullException.ThrowIfNull(painter);
        // A forty-second of the viewport's height, kept between 18 and 40 pixels.
        float pixel = Math.Clamp(painter.Context.Viewport.Y / 42f, 18f, 40f);
        const byte ShadowAlpha = 200;
        // The shadow is drawn first and three pixels larger, so the white arrow covers it except
        // for a dark rim along the right and lower edges.
        DrawArrow(painter, tip, pixel + 3f, Bgra32.FromRgba(0, 0, 0, ShadowAlpha));
        DrawArrow(painter, tip, pixel, Bgra32.White);
    }

    /// <summary>
    /// The arrow as two triangles that share the tip and the notch point. The first runs down to the bottom
    /// corner and the second out to the wing.
    /// </summary>
    private static void DrawArrow(UiPainter painter, UiVec2 tip, float size, Bgra32 color)
    {
        var bottom = new UiVec2(tip.X, tip.Y + size);
        // The waist and wing share the same height, at 0.72 of the size; the waist sits halfway to
        // the wing, forming the notch.
        var waist = new UiVec2(tip.X + (size * 0.36f), tip.Y + (size * 0.72f));
        var width = new UiVec2(tip.X + (size * 0.72f), tip.Y + (size * 0.72f));
        painter.FillTriangle(tip, bottom, waist, color);
        painter.FillTriangle(tip, waist, width, color);
    }
}
