using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Game.World;
using FentaTec.Presentation.Hud.Remastered;
using FentaTec.Presentation.Hud.Remastered.Widgets;
using FentaTec.UI;
using FentaTec.UI.Drawing;
using FentaTec.UI.Layout;

namespace FentaTec.Presentation.Rendering;

/// <summary>
/// The colour, hairline and pixel derivations shared by everything the player computer
/// draws. Every panel, text line and vector mark reads its theme, palette and unit from
/// here, so a tile graticule, a guard diamond and a detail line cannot drift apart.
/// </summary>
internal sealed record ComputerCanvas(
    UiPainter Painter,
    ComputerText Text,
    HudTheme Theme,
    TacticalComputerChrome Chrome,
    float Seconds)
{
    public HudPalette Palette => Theme.Palette;

    /// <summary>Secondary ink: the primary colour, faded.</summary>
    public Bgra32 Quiet => Fade(Theme.Palette.Primary, 0.62f);

    /// <summary>One cold line. At least one pixel, so a hairline never vanishes.</summary>
    public float Hairline =>
        MathF.Max(1f, MathF.Round(Theme.Motifs.Hairline * Chrome.Unit));

    public float Px(float design) => Chrome.Px(design);

    public static Bgra32 Fade(Bgra32 colour, float opacity) => HudDrawContext.Fade(colour, opacity);
}

/// <summary>
/// The regional map: a grid over the map window, every known objective, every guard, and
/// the player's own heading, with no panel around it.
///
/// The projection lives in <see cref="TacticalMapProjection"/> rather than here, because the
/// hold-to-scroll computer's map must be the same map: scrolling pans the centre between
/// ticks and must change neither the fixed-point grid nor where a mark lands.
/// </summary>
internal sealed class TacticalMapOverlay
{
    private readonly Func<string, string> _computerString;
    private readonly List<(float X, float Y)> _taken = new();

    /// <param name="computerString">
    /// Resolves a computer-string resource. Only map highlight titles reach it, as a fallback
    /// when a highlight carries no title of its own.
    /// </param>
    public TacticalMapOverlay(Func<string, string> computerString) =>
        _computerString = computerString;

    public void Draw(
        ComputerCanvas canvas,
        Viewport map,
        float fieldOfView,
        IComputerObjectives runtime,
        Vector3d player,
        float heading,
        IReadOnlyList<Vector3d> guards,
        IEnumerable<ComputerMapHighlight> highlights,
        Vector3d centreUnits)
    {
        DrawGrid(canvas, map, fieldOfView, centreUnits);
        DrawFrame(canvas);

        // Beneath everything else: a mission area, so the glyphs on top of it stay readable.
        _taken.Clear();
        var nearby = canvas.Px(130f);
        var lineHeight = canvas.Text.LineHeight + canvas.Px(4f);
        foreach (var mark in highlights)
        {
            if (!Project(canvas, mark.Position, centreUnits, fieldOfView, map, out var at))
            {
                continue;
            }

            UiVectors.DrawDiamond(
                canvas.Painter,
                at,
                canvas.Px(5.5f),
                Bgra32.FromRgba(0, 0, 0, 170));
            UiVectors.DrawDiamond(canvas.Painter, at, canvas.Px(4f), canvas.Palette.Primary);

            var label = mark.Title ?? _computerString(mark.TitleResource);
            var clear = true;
            foreach (var (tx, ty) in _taken)
            {
                // Two labels clash when their anchors are within 130 design pixels across and one
                // line-plus-gap vertically. The clashing highlight keeps its diamond and only
                // loses its text.
                if (MathF.Abs(tx - at.X) <= nearby && MathF.Abs(ty - at.Y) <= lineHeight)
                {
                    clear = false;
                    break;
                }
            }

            // A blank title is not added to the occupancy list, so it never blocks a later label.
            if (!clear || string.IsNullOrWhiteSpace(label))
            {
                continue;
            }

            DrawLabel(canvas, canvas.Text.Capitals(label), at);
            _taken.Add((at.X, at.Y));
        }

        // Objectives are numbered by their list position plus one, so a failed or off-map
        // objective still uses up its number and the numbers shown stay stable.
        for (var index = 0; index < runtime.Objectives.Count; index++)
        {
            var objective = runtime.Objectives[index];
            if (objective.Position is not Vector3d position
                || objective.State == MissionObjectiveState.Failed
                || !Project(canvas, position, centreUnits, fieldOfView, map, out var at))
            {
                continue;
            }

            DrawObjective(canvas, at, index + 1, objective.State == MissionObjectiveState.Complete);
        }

        foreach (var guard in guards)
        {
            if (Project(canvas, guard, centreUnits, fieldOfView, map, out var at))
            {
                DrawHostile(canvas, at);
            }
        }

        // The player is drawn last so the heading arrow always sits on top of guards and
        // objectives at the same spot.
        if (Project(canvas, player, centreUnits, fieldOfView, map, out var playerAt))
        {
            DrawPlayer(canvas, playerAt, heading);
        }
    }

    /// <summary>
    /// The drawn formation of a mark being positioned: four amber arms reaching away from
    /// the point they mark, the grid reference of where they are pointing, and how far that
    /// is from the player.
    ///
    /// The player keeps a steady arrow and a sweeping ring; arms set it apart from that and
    /// from the objective glyphs, so a marker about to move looks different from one that
    /// is resting.
    /// </summary>
    public static void DrawPointer(
        ComputerCanvas canvas,
        UiVec2 at,
        Vector3d ground,
        Vector3d player)
    {
        var reach = canvas.Px(12f);
        var gap = canvas.Px(4f);
        var thickness = MathF.Max(1f, MathF.Round(canvas.Px(1.4f)));

        var colour = canvas.Palette.Highlight;
        var shadow = Bgra32.FromRgba(0, 0, 0, 150);
        foreach (var direction in Arms)
        {
            // Each arm starts gap pixels out from the cursor and runs to reach, leaving the marked
            // point itself uncovered. An arm along an axis is centred on that axis by half its
            // thickness.
            var left = direction.X < 0f ? at.X - reach
                : direction.X > 0f ? at.X + gap
                : at.X - thickness * 0.5f;
            var top = direction.Y < 0f ? at.Y - reach
                : direction.Y > 0f ? at.Y + gap
                : at.Y - thickness * 0.5f;
            var width = direction.X == 0f ? thickness : reach - gap;
            var height = direction.Y == 0f ? thickness : reach - gap;
            canvas.Painter.FillRect(new UiRect(left + 1f, top + 1f, width, height), shadow);
            canvas.Painter.FillRect(new UiRect(left, top, width, height), colour);
        }

        // The distance is measured in the ground plane only. The Z difference is ignored, so the
        // readout is the map distance, not the straight-line distance.
        var dx = (ground.X - player.X) / TacticalMapProjection.UnitsPerMetre;
        var dy = (ground.Y - player.Y) / TacticalMapProjection.UnitsPerMetre;
        var bearing = Math.Sqrt(dx * dx + dy * dy);
        var readout =
            string.Create(
                System.Globalization.CultureInfo.InvariantCulture,
                $"{GridReference(ground)}  {bearing:0}M");
        var readoutWidth = canvas.Text.Measure(readout);

        // Beside the cursor, so the position being built stays readable under it; swung to
        // the other side only when that would run off the map window.
        var readoutLeft = at.X + reach + canvas.Px(4f);
        // The readout flips to the left of the cursor only when it would pass within 8 design
        // pixels of the map's right edge. It is not checked against the left edge after flipping.
        if (readoutLeft + readoutWidth > canvas.Chrome.Map.Right - canvas.Px(8f))
        {
            readoutLeft = at.X - reach - canvas.Px(4f) - readoutWidth;
        }

        // The readout sits just below the cursor, but it is lifted so its line never drops past
        // the map window's bottom.
        var readoutTop = MathF.Min(
            at.Y + canvas.Px(8f),
            canvas.Chrome.Map.Bottom - canvas.Text.LineHeight - canvas.Px(4f));
        canvas.Text.DrawOnMap(readout, readoutLeft, readoutTop, canvas.Palette.Highlight);
    }

    /// <summary>
    /// A grid reference for a ground point: metres east and north of the origin, rounded to
    /// the nearest metre.
    /// </summary>
    public static string GridReference(Vector3d units)
    {
        // Values are rounded to the nearest metre. The 0000 format pads to four digits but does
        // not truncate, so 12345 metres prints in full, and negative values keep their sign.
        var east = (long)Math.Round(units.X / TacticalMapProjection.UnitsPerMetre);
        var north = (long)Math.Round(units.Y / TacticalMapProjection.UnitsPerMetre);
        return string.Create(
            System.Globalization.CultureInfo.InvariantCulture,
            $"E {east:0000} N {north:0000}");
    }

    /// <summary>A scale bar ending at <paramref name="right"/>, with its length labelled to its left.</summary>
    public static float DrawScaleBar(
        ComputerCanvas canvas,
        float right,
        float middle,
        Viewport map,
        float fieldOfView)
    {
        var metresPerPixel = MetresPerPixel(map, fieldOfView);
        var metres = TacticalMapProjection.NiceStep(metresPerPixel * canvas.Px(110f));
        // The epsilon keeps a zero metres-per-pixel value from dividing by zero. A non-finite or
        // non-positive width draws nothing and hands back the right edge unchanged, so the
        // caller's layout keeps going.
        var width = (float)(metres / Math.Max(metresPerPixel, 1e-9));
        if (!float.IsFinite(width) || width <= 0f)
        {
            return right;
        }

        var left = MathF.Round(right - width);
        var thickness = canvas.Hairline;
        var tick = canvas.Px(5f);
        var axis = MathF.Round(middle + tick * 0.5f);
        var colour = canvas.Palette.Primary;

        canvas.Painter.FillRect(new UiRect(left, axis, width, thickness), colour);
        canvas.Painter.FillRect(new UiRect(left, axis - tick, thickness, tick), colour);
        canvas.Painter.FillRect(new UiRect(right - thickness, axis - tick, thickness, tick), colour);

        // At 1000 metres and above the label switches to kilometres with at most one decimal, so
        // 2000 reads "2KM" and 500 reads "500M".
        var label = metres >= 1000d
            ? string.Create(
                System.Globalization.CultureInfo.InvariantCulture,
                $"{metres / 1000d:0.#}KM")
            : string.Create(
                System.Globalization.CultureInfo.InvariantCulture,
                $"{metres:0}M");

        return canvas.Text.DrawRight(label, left - canvas.Px(8f), middle - canvas.Text.LineHeight * 0.5f, colour);
    }

    public static double MetresPerPixel(Viewport map, float fieldOfView)
    {
        const double AltitudeMetres = TacticalMapProjection.AltitudeMetres;
        // Worked example: at the widest 45-degree view over a 600-pixel-high map, this gives 2 ×
        // 900 × tan(22.5°) / 600, about 1.24 metres per pixel.
        return 2d * AltitudeMetres * Math.Tan(fieldOfView * 0.5d) / Math.Max(1, map.Height);
    }

    private static bool Project(
        ComputerCanvas canvas,
        Vector3d units,
        Vector3d centreUnits,
        float fieldOfView,
        Viewport map,
        out UiVec2 at)
    {
        // This also needs y to fall inside the chrome's map window, not just inside the viewport,
        // so a mark never draws over the area above or below the window even when the viewport is
        // taller than it.
        var projected = TacticalMapProjection.TryProject(units, centreUnits, fieldOfView, map, out var x, out var y);
        at = new UiVec2(x, y);
        return projected && y >= canvas.Chrome.Map.Y && y <= canvas.Chrome.Map.Bottom;
    }

    private static void DrawGrid(
        ComputerCanvas canvas,
        Viewport map,
        float fieldOfView,
        Vector3d centreUnits)
    {
        // This must match DrawScaleBar's step, with the same 110-design-pixel target and the same
        // NiceStep, so the scale bar's length always equals one grid spacing.
        var metres = TacticalMapProjection.NiceStep(MetresPerPixel(map, fieldOfView) * canvas.Px(110f));
        var spacing = metres * TacticalMapProjection.UnitsPerMetre;
        if (spacing <= 0d)
        {
            return;
        }

        // Clipped to the map window.
        var frame = canvas.Chrome.Map;
        var hair = canvas.Hairline;
        var fine = ComputerCanvas.Fade(canvas.Palette.Primary, 0.09f);
        var major = ComputerCanvas.Fade(canvas.Palette.Primary, 0.22f);
        var label = ComputerCanvas.Fade(canvas.Palette.Primary, 0.7f);
        var (unitPerPixelX, unitPerPixelY) = TacticalMapProjection.UnitsPerPixel(fieldOfView, map);
        var left = centreUnits.X - unitPerPixelX * map.Width * 0.5;
        var top = centreUnits.Y + unitPerPixelY * map.Height * 0.5;
        var inset = canvas.Px(4f);

        // Columns are numbered from the world origin, not from the window's edge, so the index of
        // a line, and whether it is major, stays fixed while the map pans. Only its pixel position
        // moves.
        var firstColumn = (long)Math.Floor(left / spacing);
        // The 256-line cap bounds the loop if the spacing comes out tiny against a very wide
        // window. Lines beyond the cap are simply not drawn.
        for (var offset = 0; offset < 256; offset++)
        {
            var column = firstColumn + offset;
            var x = MathF.Round(map.X + (float)((column * spacing - left) / unitPerPixelX));
            if (x > frame.Right)
            {
                break;
            }

            if (x < frame.X)
            {
                continue;
            }

            // Every fifth line is major and labelled with its distance from the origin in metres.
            // For a negative column, C#'s % gives a negative remainder, but zero still tests
            // equal, so lines at -5 and -10 are major too.
            var isMajor = column % 5 == 0;
            canvas.Painter.FillRect(
                new UiRect(x, frame.Y, hair, frame.Height),
                isMajor ? major : fine);
            if (!isMajor)
            {
                continue;
            }

            canvas.Text.DrawOnMap(
                string.Create(
                    System.Globalization.CultureInfo.InvariantCulture,
                    $"{column * metres:0}"),
                x + inset,
                frame.Y + inset,
                label);
        }

        // Rows count downward from the top edge because world Y rises northward while screen Y
        // rises downward.
        var firstRow = (long)Math.Floor(top / spacing);
        for (var offset = 0; offset < 256; offset++)
        {
            var row = firstRow - offset;
            var y = MathF.Round(map.Y + (float)((top - row * spacing) / unitPerPixelY));
            if (y > frame.Bottom)
            {
                break;
            }

            if (y < frame.Y)
            {
                continue;
            }

            var isMajor = row % 5 == 0;
            canvas.Painter.FillRect(
                new UiRect(frame.X, y, frame.Width, hair),
                isMajor ? major : fine);
            // Row labels are skipped near the top edge so they never collide with the column
            // labels drawn along that edge.
            if (!isMajor || y <= frame.Y + canvas.Text.LineHeight + inset * 2f)
            {
                continue;
            }

            canvas.Text.DrawOnMap(
                string.Create(
                    System.Globalization.CultureInfo.InvariantCulture,
                    $"{row * metres:0}"),
                frame.X + inset,
                y + inset,
                label);
        }
    }

    /// <summary>Short cold brackets at the map window's inner corners, with a tick at the middle of each edge.</summary>
    private static void DrawFrame(ComputerCanvas canvas)
    {
        var inset = canvas.Px(10f);
        var window = canvas.Chrome.Map;
        var frame = new UiRect(
            window.X + inset,
            window.Y + inset,
            window.Width - inset * 2f,
            window.Height - inset * 2f);
        // If the window is too small for the 10-design-pixel inset, the brackets and ticks are
        // skipped rather than drawn inverted.
        if (frame.Width <= 0f || frame.Height <= 0f)
        {
            return;
        }

        var colour = ComputerCanvas.Fade(canvas.Palette.Primary, 0.75f);
        HudPanel.Brackets(
            canvas.Painter,
            canvas.Theme,
            canvas.Chrome.Unit,
            frame,
            canvas.Px(18f),
            colour);

        var arm = canvas.Px(8f);
        var hair = canvas.Hairline;
        var cx = MathF.Round(frame.X + frame.Width * 0.5f);
        var cy = MathF.Round(frame.Y + frame.Height * 0.5f);
        canvas.Painter.FillRect(new UiRect(cx, frame.Y, hair, arm), colour);
        canvas.Painter.FillRect(new UiRect(cx, frame.Bottom - arm, hair, arm), colour);
        canvas.Painter.FillRect(new UiRect(frame.X, cy, arm, hair), colour);
        canvas.Painter.FillRect(new UiRect(frame.Right - arm, cy, arm, hair), colour);
    }

    /// <summary>
    /// The player: a steady amber arrow pointing along the heading, with a fading pulse ring
    /// sweeping outward from it. Symmetric marks would tell the player nothing about which
    /// way their character faces; a heading needs a direction.
    /// </summary>
    private static void DrawPlayer(ComputerCanvas canvas, UiVec2 at, float heading)
    {
        // The ring sweeps outward once every 1/0.55, about 1.8 seconds, fading to nothing as it
        // reaches its widest. It then snaps back, and the arrow itself never pulses.
        var phase = (canvas.Seconds * 0.55f) % 1f;
        var colour = canvas.Palette.Highlight;
        var ringRadius = canvas.Px(9f);
        var swept = ringRadius + canvas.Px(16f) * phase;
        var ringWidth = MathF.Max(1f, canvas.Px(1.5f));
        UiVectors.StrokeRing(
            canvas.Painter,
            at,
            swept,
            ringWidth,
            ComputerCanvas.Fade(canvas.Palette.Primary, 0.8f * (1f - phase)),
            22);

        // A pointed arrow, the point along the heading: a diamond with one end pulled out.
        // North is up: east is +X and north is -Y on screen.
        var forward = new UiVec2(MathF.Sin(heading), -MathF.Cos(heading));
        var across = new UiVec2(-forward.Y, forward.X);
        var length = canvas.Px(11f);
        var half = canvas.Px(7f);
        var point = at + forward * length;
        // The notch pulled toward the point turns the diamond into an arrowhead. Both halves share
        // the point-to-notch edge, so no gap opens along the centreline.
        var notch = at - forward * (length * 0.25f);
        var left = at - forward * (length * 0.7f) - across * half;
        var right = at - forward * (length * 0.7f) + across * half;

        var lift = new UiVec2(canvas.Px(1.5f), canvas.Px(1.5f));
        var shade = Bgra32.FromRgba(0, 0, 0, 170);
        canvas.Painter.FillTriangle(point + lift, left + lift, notch + lift, shade);
        canvas.Painter.FillTriangle(point + lift, notch + lift, right + lift, shade);
        canvas.Painter.FillTriangle(point, left, notch, colour);
        canvas.Painter.FillTriangle(point, notch, right, colour);
    }

    private static void DrawHostile(ComputerCanvas canvas, UiVec2 at)
    {
        var shadow = Bgra32.FromRgba(0, 0, 0, 70);
        UiVectors.DrawDiamond(canvas.Painter, at, canvas.Px(6.5f), shadow);
        UiVectors.DrawDiamond(
            canvas.Painter,
            at,
            canvas.Px(5f),
            ComputerCanvas.Fade(canvas.Palette.Danger, 0.55f));
    }

    private static void DrawObjective(ComputerCanvas canvas, UiVec2 at, int number, bool complete)
    {
        var colour = complete ? canvas.Palette.Dim : canvas.Palette.Accent;
        var radius = canvas.Px(9f);
        var arm = canvas.Px(5f);
        var thickness = MathF.Max(1f, MathF.Round(canvas.Px(1.8f)));

        // Four corner ticks around where the position is authored, so it reads as a mark
        // on the ground rather than a covering panel.
        foreach (var corner in Corners)
        {
            // Each corner's ticks run inward from the corner along both edges, so the four pairs
            // frame a square of side 2 × radius around the authored point.
            var x = at.X + radius * corner.X;
            var y = at.Y + radius * corner.Y;
            canvas.Painter.FillRect(
                new UiRect(
                    corner.X < 0f ? x : x - arm,
                    y - thickness * 0.5f,
                    arm,
                    thickness),
                colour);
            canvas.Painter.FillRect(
                new UiRect(
                    x - thickness * 0.5f,
                    corner.Y < 0f ? y : y - arm,
                    thickness,
                    arm),
                colour);
        }

        // A completed objective gets a filled dot and no number, and is drawn dim. An open one
        // gets a ring and its two-digit number in the accent colour.
        if (complete)
        {
            UiVectors.FillDisc(canvas.Painter, at, canvas.Px(3f), colour, 10);
            return;
        }

        UiVectors.StrokeRing(canvas.Painter, at, canvas.Px(3f), thickness, colour, 10);
        canvas.Text.DrawOnMap(
            string.Create(
                System.Globalization.CultureInfo.InvariantCulture,
                $"{number:00}"),
            at.X + radius + canvas.Px(5f),
            at.Y - canvas.Text.LineHeight * 0.5f,
            colour);
    }

    /// <summary>
    /// A callout up and to the right: a thin leader, a dash underlining the end of it, and
    /// the name beside it. Named for what the thing is, so the grid reads without a legend.
    /// </summary>
    private static void DrawLabel(ComputerCanvas canvas, string text, UiVec2 at)
    {
        var reach = canvas.Px(14f);
        var hair = canvas.Hairline;
        var end = new UiVec2(at.X + reach * 0.6f, at.Y - reach * 0.6f);
        canvas.Painter.StrokeLine(
            at,
            end,
            hair,
            ComputerCanvas.Fade(canvas.Palette.Primary, 0.8f));
        canvas.Painter.FillRect(
            new UiRect(end.X, MathF.Round(end.Y), reach * 0.5f, hair),
            ComputerCanvas.Fade(canvas.Palette.Primary, 0.8f));
        canvas.Text.DrawOnMap(
            text,
            end.X + reach * 0.5f + canvas.Px(4f),
            end.Y - canvas.Text.LineHeight * 0.5f,
            canvas.Palette.Primary);
    }

    private static readonly (float X, float Y)[] Arms =
    {
        (-1f, 0f),
        (1f, 0f),
        (0f, -1f),
        (0f, 1f)
    };

    private static readonly (float X, float Y)[] Corners =
    {
        (-1f, -1f),
        (1f, -1f),
        (-1f, 1f),
        (1f, 1f)
    };

}

/// <summary>
/// The tactical map's projection, shared by the panel that paints it and the computer that
/// can scroll it: held aside from <see cref="TacticalMapOverlay"/> so those two cannot
/// disagree about where a world position falls, or how far a pixel of scrolling moves it.
/// </summary>
internal static class TacticalMapProjection
{
    /// <summary>
    /// World units per metre: the scale the map's grid and readouts are numbered in.
    /// </summary>
    public const double UnitsPerMetre = 4096f;

    /// <summary>
    /// How high over the ground the map's notional camera hangs. Not a world fact; together
    /// with the field of view it sets how much ground the map holds and how coarse its grid
    /// reads.
    /// </summary>
    public const double AltitudeMetres = 900f;

    /// <summary>
    /// The field of view at nothing zoomed, in radians: 45 degrees, a wide regional frame.
    /// </summary>
    private const float WidestFieldOfView = MathF.PI / 4f;

    /// <summary>
    /// The field of view zoomed fully in, in radians: about 2.6 degrees.
    /// </summary>
    private const float NarrowestFieldOfView = 0.0455f;

    /// <summary>
    /// The vertical field of view at a zoom between 0 (widest) and 1 (narrowest), in
    /// radians, stepping geometrically between the two.
    /// </summary>
    public static float FieldOfViewFor(float zoom)
    {
        // The zoom is clamped first, so an out-of-range zoom stops at the widest or narrowest
        // view. Because each step multiplies rather than adds, a zoom of 0.5 gives about 0.188
        // radians, the geometric mean of the two limits.
        var step = MathF.Pow(
            NarrowestFieldOfView / WidestFieldOfView,
            Math.Clamp(zoom, 0f, 1f));

        return WidestFieldOfView * step;
    }

    /// <summary>
    /// World units represented by one screen pixel, horizontally and vertically.
    ///
    /// The horizontal extent follows the panel's aspect ratio, so both come out the same
    /// and a grid cell stays square on an oblong panel.
    /// </summary>
    public static (double X, double Y) UnitsPerPixel(float fieldOfView, Viewport viewport)
    {
        const double UnitsPerTheEyeIsAbove = AltitudeMetres * UnitsPerMetre;
        var halfHeight = UnitsPerTheEyeIsAbove * Math.Tan(fieldOfView * 0.5d);
        // Scaling the half-width by the aspect ratio makes the X and Y units-per-pixel equal.
        // Height is clamped to at least one so an empty viewport cannot divide by zero.
        var halfWidth = halfHeight * viewport.Width / Math.Max(1d, viewport.Height);

        return (
            2d * halfWidth / Math.Max(1, viewport.Width),
            2d * halfHeight / Math.Max(1, viewport.Height));
    }

    /// <summary>
    /// Screen-space projection, or <c>false</c> when the point falls outside the map's own
    /// bounds. The centre is explicit, rather than implied by where the player stands,
    /// because the computer's map can be steered elsewhere.
    /// </summary>
    public static bool TryProject(
        Vector3d worldUnits,
        Vector3d centreUnits,
        float fieldOfView,
        Viewport viewport,
        out float x,
        out float y)
    {
        var (unitsPerPixelX, unitsPerPixelY) = UnitsPerPixel(fieldOfView, viewport);

        x = viewport.X + viewport.Width * 0.5f +
            (float)((worldUnits.X - centreUnits.X) / unitsPerPixelX);

        // North is up on a map, so the screen Y is flipped relative to world Y.
        y = viewport.Y + viewport.Height * 0.5f -
            (float)((worldUnits.Y - centreUnits.Y) / unitsPerPixelY);

        return x >= viewport.X && x <= viewport.X + viewport.Width &&
               y >= viewport.Y && y <= viewport.Y + viewport.Height;
    }

    public static Vector3d Unproject(
        float x,
        float y,
        Vector3d centreUnits,
        float fieldOfView,
        Viewport viewport)
    {
        // The exact inverse of TryProject for the same centre, field of view and viewport, so a
        // pixel picked on the map comes back to the ground point that projects onto it. Z is taken
        // from the centre because the map carries no height.
        var (unitsPerPixelX, unitsPerPixelY) = UnitsPerPixel(fieldOfView, viewport);

        return new Vector3d(
            centreUnits.X + (x - viewport.X - viewport.Width * 0.5d) * unitsPerPixelX,
            centreUnits.Y - (y - viewport.Y - viewport.Height * 0.5d) * unitsPerPixelY,
            centreUnits.Z);
    }

    /// <summary>Rounds up to 1, 2, 5 or 10 times a power of ten, so gridlines read cleanly.</summary>
    public static double NiceStep(double value)
    {
        // A zero, negative, NaN or infinite input falls back to one metre, so the grid and scale
        // bar always get a positive, finite step.
        if (double.IsFinite(value) is false || value <= 0d)
        {
            return 1d;
        }

        // Worked example: 137 gives a magnitude of 100 and a normalised 1.37, which rounds up to
        // 2, so the step is 200. An input of exactly 100 stays 100.
        var magnitude = Math.Pow(10d, Math.Floor(Math.Log10(value)));
        var normalised = value / magnitude;
        var nice = normalised <= 1d ? 1d
            : normalised <= 2d ? 2d
            : normalised <= 5d ? 5d
            : 10d;
        return nice * magnitude;
    }
}
