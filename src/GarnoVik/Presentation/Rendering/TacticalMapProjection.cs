using GarnoVik.Core.Graphics;
using GarnoVik.Core.Numerics;
using GarnoVik.Game.World;

namespace GarnoVik.Presentation.Rendering;

/// <summary>
/// The tactical map is a top-down view from a fixed altitude. Projection between world units
/// and map pixels is linear, so its inverse is exact — which lets the map draw objective and
/// player markers in their real positions.
/// </summary>
internal static class TacticalMapProjection
{
    /// <summary>
    /// The view is taken as from this height, so half the visible height in metres is altitude ×
    /// tan(fov / 2).
    /// </summary>
    public const double AltitudeMetres = 900d;

    /// <summary>World units per metre.</summary>
    public const double UnitsPerMetre = 4096d;

    /// <summary>Field of view at zoom 0, the widest view.</summary>
    private const float WidestFieldOfView = MathF.PI / 4f;

    /// <summary>Field of view at zoom 1, fully zoomed in.</summary>
    private const float NarrowestFieldOfView = 0.0455f;

    /// <summary>The field of view in radians for `zoom` (0 = widest, 1 = fully in), interpolated geometrically.</summary>
    public static float FieldOfViewFor(float zoom)
    {
        float t = Math.Clamp(zoom, 0f, 1f);
        // Geometric, so each equal step of zoom scales the view by the same factor: zoom 0.5 gives
        // about √(0.785 × 0.0455) ≈ 0.19 rad.
        return WidestFieldOfView * MathF.Pow(NarrowestFieldOfView / WidestFieldOfView, t);
    }

    /// <summary>World units spanned by one map pixel, horizontally and vertically.</summary>
    public static (double X, double Y) UnitsPerPixel(float fieldOfView, Viewport viewport)
    {
        double universeSpan = AltitudeMetres * UnitsPerMetre * Math.Tan(fieldOfView * 0.5d);
        // The horizontal half-span follows the viewport's aspect, keeping pixels square: both
        // components of the result come out equal.
        double span = universeSpan * viewport.Width / Math.Max(1d, viewport.Height);
        return (2d * span / Math.Max(1, viewport.Width), 2d * universeSpan / Math.Max(1, viewport.Height));
    }

    /// <summary>Projects a world position to viewport pixels, or false if off the frame.</summary>
    public static bool TryProject(
        Vector3d worldUnits,
        Vector3d centreUnits,
        float fieldOfView,
        Viewport viewport,
        out float x,
        out float y)
    {
        (double unitsPerX, double unitsPerY) = UnitsPerPixel(fieldOfView, viewport);
        x = viewport.X + (viewport.Width * 0.5f) + (float)((worldUnits.X - centreUnits.X) / unitsPerX);
        // Screen Y runs down, so world Y is subtracted to put north at the top.
        y = viewport.Y + (viewport.Height * 0.5f) - (float)((worldUnits.Y - centreUnits.Y) / unitsPerY);
        // Points exactly on an edge still count as inside; the coordinates are written even when
        // this returns false.
        return x >= viewport.X && x <= viewport.X + viewport.Width
            && y >= viewport.Y && y <= viewport.Y + viewport.Height;
    }

    /// <summary>The inverse of <see cref="TryProject"/>: a map pixel back to world units.</summary>
    public static Vector3d Unproject(float x, float y, Vector3d centreUnits, float fieldOfView, Viewport viewport)
    {
        (double unitsPerX, double unitsPerY) = UnitsPerPixel(fieldOfView, viewport);
        return new Vector3d(
            centreUnits.X + (x - viewport.X - (viewport.Width * 0.5d)) * unitsPerX,
            centreUnits.Y - (y - viewport.Y - (viewport.Height * 0.5d)) * unitsPerY,
            centreUnits.Z);
    }

    /// <summary>A 1-2-5 value at or above <paramref name="value"/> — grid and scale-bar steps.</summary>
    public static double NiceStep(double value)
    {
        // Zero, negative or non-finite input gives 1, so callers never get a zero or NaN step.
        if (!double.IsFinite(value) || value <= 0d)
        {
            return 1d;
        }

        double magnitude = Math.Pow(10d, Math.Floor(Math.Log10(value)));
        double mantissa = value / magnitude;
        // For example 37 gives magnitude 10 and mantissa 3.7, so 50; 200 stays 200.
        double step = mantissa <= 1d ? 1d
            : mantissa <= 2d ? 2d
            : mantissa <= 5d ? 5d
            : 10d;
        return step * magnitude;
    }
}
