/*
 * Draws the menu background line art from geometry in BackgroundFxTask.Layers, which is read and
 * never changed here. Draw runs DrawPass twice, once at the effect time and once a unit later.
 * Each pass gets a per-layer transform for its time and turns the layer's grid, lines and circles
 * into segments. Every segment goes through DrawFxSegment, which maps it to whole screen pixels
 * and emits one untextured, alpha-blended quad. No state is kept between calls.
 */
using FentaTec.Core.Graphics;
using FentaTec.Game.Menus;
using FentaTec.Rendering;

namespace FentaTec.Presentation.Igi1.Menus;

/// <summary>
/// Draws the menu background procedural line art: two passes of the two-layer effect, one at
/// the effect time and one a unit of time later.
/// </summary>
/// <remarks>
/// The geometry is owned by <see cref="BackgroundFxTask.Layers"/>; this renderer only transforms
/// the grids, segments and circles and pushes them out as thin solid quads in whole-pixel
/// screen mapping.
/// </remarks>
internal static class MenuBackgroundFx
{
    public static void Draw(
        SpriteBatch batch,
        BackgroundFxTask? fx,
        int screenWidth,
        int screenHeight,
        int scale)
    {
        // With no effect task there is nothing to animate, so the background is simply left
        // undrawn.
        if (fx is null)
        {
            return;
        }

        DrawPass(batch, fx.Time, screenWidth, screenHeight, scale);
        DrawPass(batch, fx.Time + 1f, screenWidth, screenHeight, scale);
    }

    private static void DrawPass(
        SpriteBatch batch,
        float time,
        int screenWidth,
        int screenHeight,
        int scale)
    {
        // Lines and grids use a slightly fainter green than the circles.
        var lineColour = Bgra32.FromRgba(0, 255, 0, MenuRenderer.Alpha(2f / 27f));
        var circleColour = Bgra32.FromRgba(0, 255, 0, MenuRenderer.Alpha(0.075f));
        foreach (BackgroundFxLayer layer in BackgroundFxTask.Layers)
        {
            // The transform is rebuilt for every layer and pass, so each layer moves on its own
            // and the second pass shows the same layer at a later pose.
            BackgroundFxTransform transform = BackgroundFxTask.GetTransform(layer, time);

            if (layer.Grid is { } grid)
            {
                DrawFxGrid(batch, in grid, in transform, lineColour, screenWidth, screenHeight, scale);
            }

            foreach (BackgroundFxLine line in layer.Lines)
            {
                (float x0, float y0) = transform.Apply(line.X0, line.Y0);
                (float x1, float y1) = transform.Apply(line.X1, line.Y1);
                DrawFxSegment(batch, x0, y0, x1, y1, lineColour, screenWidth, screenHeight, scale);
            }

            foreach (BackgroundFxCircle circle in layer.Circles)
            {
                DrawFxCircle(batch, circle, in transform, circleColour, screenWidth, screenHeight, scale);
            }
        }
    }

    private static void DrawFxCircle(
        SpriteBatch batch,
        BackgroundFxCircle circle,
        in BackgroundFxTransform m,
        Bgra32 colour,
        int screenWidth,
        int screenHeight,
        int scale)
    {
        (float cx, float cy) = m.Apply(circle.X, circle.Y);
        float r = circle.Radius * m.Scale;
        // The chord count is the circumference divided by 20, capped at 40. For example, r = 100
        // gives 2π·100/20 ≈ 31.4, which becomes 31 chords, and r = 200 gives 62, which is capped
        // to 40. A radius below about 3.2 (or a negative one) gives zero chords, so the circle is
        // skipped.
        int segments = Math.Min(40, (int)(r * (MathF.PI * 0.1f)));
        if (segments <= 0)
        {
            return;
        }

        // Chord i runs from angle i·step to (i+1)·step, so the last chord ends at 2π and closes
        // the circle.
        float step = 2f * MathF.PI / segments;
        for (int i = 0; i < segments; i++)
        {
            float a0 = i * step;
            float a1 = (i + 1) * step;
            DrawFxSegment(
                batch,
                cx + (MathF.Cos(a0) * r),
                cy + (MathF.Sin(a0) * r),
                cx + (MathF.Cos(a1) * r),
                cy + (MathF.Sin(a1) * r),
                colour,
                screenWidth,
                screenHeight,
                scale);
        }
    }

    private static void DrawFxGrid(
        SpriteBatch batch,
        in BackgroundFxGrid grid,
        in BackgroundFxTransform m,
        Bgra32 colour,
        int screenWidth,
        int screenHeight,
        int scale)
    {
        // The grid is centred on its origin, so minX and minY are the corner that the column and
        // row lines start from.
        float minX = grid.OriginX - (grid.Width * 0.5f);
        float minY = grid.OriginY - (grid.Height * 0.5f);
        for (int c = 0; c <= grid.Columns; c++)
        {
            float worldX = minX + (grid.Width * 0.05f * c);
            (float ax, float ay) = m.Apply(worldX, minY);
            (float bx, float by) = m.Apply(worldX, minY + grid.Height);
            DrawFxSegment(batch, ax, ay, bx, by, colour, screenWidth, screenHeight, scale);
        }

        for (int r = 0; r <= grid.Rows; r++)
        {
            // Rows use the same 5%-of-height spacing as the columns.
            float worldY = minY + (grid.Height * 0.05f * r);
            (float ax, float ay) = m.Apply(minX, worldY);
            (float bx, float by) = m.Apply(minX + grid.Width, worldY);
            DrawFxSegment(batch, ax, ay, bx, by, colour, screenWidth, screenHeight, scale);
        }
    }

    private static void DrawFxSegment(
        SpriteBatch batch,
        float ax,
        float ay,
        float bx,
        float by,
        Bgra32 colour,
        int screenWidth,
        int screenHeight,
        int scale)
    {
        (int x0, int y0) = MenuLayout.ToScreen((int)ax, (int)ay, screenWidth, screenHeight, scale);
        (int x1, int y1) = MenuLayout.ToScreen((int)bx, (int)by, screenWidth, screenHeight, scale);
        // Endpoints are truncated to ints before ToScreen, so the segment is built between
        // whole-pixel screen positions.
        float dx = x1 - x0;
        float dy = y1 - y0;
        float length = MathF.Sqrt((dx * dx) + (dy * dy));
        // Segments shorter than a pixel after mapping are dropped, which also keeps the normal
        // below from dividing by zero.
        if (length < 1f)
        {
            return;
        }

        // This is the unit normal halved, so the quad reaches half a pixel on each side for a
        // one-pixel width. For example, dx = 10 and dy = 0 give nx = 0 and ny = 0.5.
        float nx = -dy / length * 0.5f;
        float ny = dx / length * 0.5f;
        // The corners wind around the quad with UVs from 0 to 1, but with no texture only the
        // vertex colour shows.
        var v0 = new Vertex2D(x0 + nx, y0 + ny, 0f, 0f, colour);
        var v1 = new Vertex2D(x1 + nx, y1 + ny, 1f, 0f, colour);
        var v2 = new Vertex2D(x1 - nx, y1 - ny, 1f, 1f, colour);
        var v3 = new Vertex2D(x0 - nx, y0 - ny, 0f, 1f, colour);
        batch.DrawQuad(
            TextureHandle.None,
            ref v0,
            ref v1,
            ref v2,
            ref v3,
            BlendMode.AlphaBlend);
    }
}
