using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.UI;
using FentaTec.UI.Drawing;
using FentaTec.UI.Editor.Theme;
using FentaTec.UI.Layout;

namespace FentaTec.Editor.Viewport;

/// <summary>
/// The ground grid: lines at the snap step (widened as the eye rises), majors four steps
/// apart, on the level at the given height, fading out away from the point below the eye.
/// Its cost is bounded by its size, not the map's.
/// </summary>
internal static class ViewportGrid
{
    private const int HalfLines = 24;
    private const int Pieces = 24;
    private const int MajorEvery = 4;

    /// <summary>Draws the grid; <paramref name="snapStep"/> is zero when snapping is off.</summary>
    public static void Draw(
        UiPainter painter, EditorTheme theme, in ViewportProjector projector,
        double height, double snapStep)
    {
        var eye = projector.Eye;
        var drop = eye.Z - height;
        if (drop <= 0.05)
        {
            return; // inside the ground plane
        }

        // The floor of 0.01 keeps the doubling loop finite when snapping is off (0).
        var step = Math.Max(0.01, snapStep);
        // Widen the step until the grid reaches at least 8 m each way and four times the
        // eye's height above it.
        while (step * HalfLines < Math.Max(8, drop * MajorEvery))
        {
            step *= 2;
        }
        var extent = step * HalfLines;
        var majorStep = step * MajorEvery;
        // The grid is centred on the major line nearest the eye, so majors stay put as the eye
        // moves instead of sliding along.
        var fromX = Math.Round(eye.X / majorStep) * majorStep;
        var fromY = Math.Round(eye.Y / majorStep) * majorStep;

        var centre = new Vector3d(eye.X, eye.Y, height);
        for (var i = -HalfLines; i <= HalfLines; i++)
        {
            // A line is major when its global index is a multiple of 4, so majors line up with
            // world multiples of majorStep.
            var major = (long)Math.Round(fromX / step + i) % MajorEvery == 0;
            DrawLine(painter, theme, in projector, centre,
                new Vector3d(fromX + i * step, fromY - extent, height),
                new Vector3d(0, extent * 2, 0), extent, major);
            major = (long)Math.Round(fromY / step + i) % MajorEvery == 0;
            DrawLine(painter, theme, in projector, centre,
                new Vector3d(fromX - extent, fromY + i * step, height),
                new Vector3d(extent * 2, 0, 0), extent, major);
        }
    }

    private static void DrawLine(
        UiPainter painter, EditorTheme theme, in ViewportProjector projector,
        Vector3d centre, Vector3d start, Vector3d along, double extent, bool major)
    {
        UiVec2? previous = null;
        for (var s = 0; s <= Pieces; s++)
        {
            var world = start + along * (s / (double)Pieces);
            // A piece is drawn only when both of its ends project, so a line that crosses behind
            // the eye is cut rather than wrapped around.
            var current = projector.TryProject(world, out var point) ? (UiVec2?)point : null;

            if (previous is { } from && current is { } to)
            {
                var distance = new Vector3d(world.X - centre.X, world.Y - centre.Y, 0).Length / extent;
                var falloff = Math.Clamp(1 - distance, 0, 1);
                // The fade is quadratic with distance. For example, halfway out a major line has
                // alpha 70×0.25≈17, and pieces at alpha 2 or below are skipped.
                var alpha = (byte)((major ? 70 : 34) * falloff * falloff);
                if (alpha > 2)
                {
                    painter.StrokeLine(from, to, theme.Hairline,
                        Bgra32.FromRgba(255, 255, 255, alpha));
                }
            }
            previous = current;
        }
    }
}
