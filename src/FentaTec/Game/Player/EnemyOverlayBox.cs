/*
 * Holds a projected target rectangle in viewport coordinates with distance, alpha, rotation, pulse
 * scale and marker colour, and offers two viewport tests. TryClipToViewport returns a copy cropped
 * to the viewport, while IntersectsViewport checks whether the rotated, pulse-scaled box reaches
 * the viewport at all. Both reject non-positive viewports, non-finite edges and empty or inverted
 * boxes.
 */
using FentaTec.Game.Weapons;
using System;

namespace FentaTec.Game.Player;

/// <summary>Projected target overlay geometry using platform-neutral coordinates.
/// OpenGL callers should translate Top/Bottom into their preferred viewport convention after clipping.</summary>
public readonly record struct EnemyOverlayBox(
    int TargetId,
    float Left,
    float Top,
    float Right,
    float Bottom,
    float DistanceMetres,
    float Alpha,
    float RotationRadians = 0f,
    float PulseScale = 1f,
    BinocularMarkerColor Marker = BinocularMarkerColor.Hostile)
{
    /// <summary>
    /// Clipping ignores rotation and pulse scale; a box wholly off-screen collapses to zero width
    /// after clamping and returns false, e.g. Left -20 and Right -5 both clamp to 0.
    /// </summary>
    public bool TryClipToViewport(int viewportWidth, int viewportHeight, out EnemyOverlayBox clipped)
    {
        clipped = default;
        if (viewportWidth <= 0 || viewportHeight <= 0 ||
            !float.IsFinite(Left) || !float.IsFinite(Top) || !float.IsFinite(Right) || !float.IsFinite(Bottom) ||
            Right <= Left || Bottom <= Top)
            return false;

        float left = Math.Clamp(Left, 0f, viewportWidth);
        float top = Math.Clamp(Top, 0f, viewportHeight);
        float right = Math.Clamp(Right, 0f, viewportWidth);
        float bottom = Math.Clamp(Bottom, 0f, viewportHeight);
        if (right <= left || bottom <= top)
            return false;

        clipped = this with { Left = left, Top = top, Right = right, Bottom = bottom };
        return true;
    }

    public bool IntersectsViewport(int viewportWidth, int viewportHeight)
    {
        if (viewportWidth <= 0 || viewportHeight <= 0 ||
            !float.IsFinite(Left) || !float.IsFinite(Top) || !float.IsFinite(Right) || !float.IsFinite(Bottom) ||
            !float.IsFinite(RotationRadians) || !float.IsFinite(PulseScale) ||
            Right <= Left || Bottom <= Top)
            return false;

        float centerX = (Left + Right) * 0.5f;
        float centerY = (Top + Bottom) * 0.5f;
        // A negative PulseScale counts as zero, shrinking the box to its centre point.
        float halfWidth = (Right - Left) * 0.5f * MathF.Max(0f, PulseScale);
        float halfHeight = (Bottom - Top) * 0.5f * MathF.Max(0f, PulseScale);
        // Absolute cos and sin give the half-extents of the axis-aligned box around the rotated
        // rectangle, e.g. at 90° a 10×4 box gives extentX 2 and extentY 5.
        float cos = MathF.Abs(MathF.Cos(RotationRadians));
        float sin = MathF.Abs(MathF.Sin(RotationRadians));
        float extentX = halfWidth * cos + halfHeight * sin;
        float extentY = halfWidth * sin + halfHeight * cos;
        // Strict comparisons treat a box that only touches a viewport edge as outside.
        return centerX + extentX > 0f &&
               centerX - extentX < viewportWidth &&
               centerY + extentY > 0f &&
               centerY - extentY < viewportHeight;
    }
}
