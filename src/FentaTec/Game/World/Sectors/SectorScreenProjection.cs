using FentaTec.Core.Graphics;

namespace FentaTec.Game.World.Sectors;

/// <summary>
/// Screen projection state a sector hands to its set: the per-axis zoom, the origin inside
/// the device window and the display area.
/// </summary>
public readonly record struct SectorScreenProjection(
    float ScreenFovX, float ScreenFovY,
    float OriginX, float OriginY,
    SectorScreenRect DisplayArea)
{
    /// <summary>
    /// The projection of a viewport the caller already has. The origin is the viewport centre
    /// by construction. PixelAspect scales the vertical zoom against the horizontal one.
    /// </summary>
    public static SectorScreenProjection FromViewport(
        SectorScreenRect viewport, float tangentHalfFovX, float pixelAspect = 1f)
    {
        // A zero tangent would divide by zero in the zoom and a negative one would mirror the
        // view, so both are refused.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(tangentHalfFovX);
        float ox = viewport.Width * 0.5f;
        float oy = viewport.Height * 0.5f;
        // Zoom is half the width over the half-angle tangent, so a point at the edge of the field
        // lands on the viewport edge; 640 wide at tangent 1 gives 320.
        float zoomX = ox / tangentHalfFovX;
        return new SectorScreenProjection(
            zoomX, pixelAspect * zoomX, viewport.MinX + ox, viewport.MinY + oy, viewport);
    }

    /// <summary>
    /// The projection of a whole view of the given pyramid half-angles: the display area is
    /// 512 units per unit tangent on each axis and covers the view.
    /// </summary>
    public static SectorScreenProjection ForView(float tangentHalfFovX, float tangentHalfFovY)
    {
        // At 512 units per tangent the zoom comes out as 512 on x whatever the angle: tangent 0.75
        // gives a width of 768, an origin at 384 and a zoom of 384 / 0.75 = 512.
        return FromViewport(new SectorScreenRect(0, 0, 2 * tangentHalfFovX * 512, 2 * tangentHalfFovY * 512),
            tangentHalfFovX, 1f);
    }

    /// <summary>The window's corners relative to the display area, normalized to [0,1] on
    /// each axis with y turned upward.</summary>
    public ViewClip ToViewClip(SectorScreenRect window)
    {
        var area = DisplayArea;
        float left = area.MinX, top = area.MinY;
        float width = area.Width, height = area.Height;
        // The y terms flip because the screen grows downward; a window on the area's top edge
        // gives a top of 1. An area of zero width or height divides by zero.
        return new ViewClip(
            (window.MinX - left) / width, 1f - (window.MaxY - top) / height,
            (window.MaxX - left) / width, 1f - (window.MinY - top) / height);
    }
}
