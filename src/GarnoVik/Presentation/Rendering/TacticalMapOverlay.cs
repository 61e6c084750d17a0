/*
 * Draws the tactical map's overlay. Draw lays down a metric grid, then highlight diamonds with
 * title chips that do not overlap, then objective brackets, then guard diamonds, and finally the
 * pulsing player marker, so each later layer paints over the earlier ones. Every world position
 * goes through TacticalMapProjection.TryProject with the same centre, field of view and viewport.
 * Anything that lands outside the map frame is skipped rather than clamped. DrawScaleBar is a
 * separate static entry point that takes its round length from the same altitude and field of view
 * as the grid.
 */
using GarnoVik.Core.Graphics;
using GarnoVik.Core.Numerics;
using GarnoVik.Game.World;
using GarnoVik.UI;
using GarnoVik.UI.Drawing;
using GarnoVik.UI.Layout;
using GarnoVik.UI.Text;
using GarnoVik.UI.Widgets;

namespace GarnoVik.Presentation.Rendering;

/// <summary>The tactical map's markers, grid and scale bar, drawn with the host's UiPainter.</summary>
internal sealed class TacticalMapOverlay(Func<string, string> computerString)
{
    /// <summary>Paints the grid, the highlights, the objectives, the guards and the player over the map.
    /// <paramref name="context"/> carries the design scale; everything dimensional resolves
    /// through it.</summary>
    public void Draw(
        UiPainter painter,
        LayoutContext context,
        in TacticalComputerChrome chrome,
        Viewport map,
        float fieldOfView,
        IComputerObjectives runtime,
        Vector3d player,
        IReadOnlyList<Vector3d> guards,
        IEnumerable<ComputerMapHighlight> highlights,
        Vector3d centreUnits,
        float seconds,
        UiFont label)
    {
        // The grid is drawn first so every marker lands on top of it.
        DrawGrid(painter, context, map, fieldOfView, centreUnits);

        // Holds the anchor points of the labels drawn so far in this call, so label placement
        // starts fresh each frame.
        List<(float X, float Y)> chips = [];
        // A new label is refused when its anchor is within 150 design pixels horizontally and 26
        // vertically of an earlier anchor. At unit scale, anchors at (100,100) and (200,120)
        // clash, but (100,100) and (260,100) do not.
        float labelGuardX = context.Px(150f);
        float labelGuardY = context.Px(26f);
        foreach (ComputerMapHighlight highlight in highlights)
        {
            if (!TacticalMapProjection.TryProject(
                highlight.Position,
                centreUnits,
                fieldOfView,
                map,
                out float hx,
                out float hy))
            {
                continue;
            }

            // The diamond is drawn even when its label is later suppressed, so every projected
            // highlight stays visible.
            UiVectors.DrawDiamond(painter, new UiVec2(hx, hy), context.Px(6f), TacticalComputerRenderer.Signal.WithAlpha(210));
            UiVectors.DrawDiamond(painter, new UiVec2(hx, hy), context.Px(2.5f), UiPalette.TextBright);

            // First-come labels keep their places; a later chip that would sit on an earlier
            // one is left off rather than stacked onto it.
            bool spareground = chips.All(point => MathF.Abs(point.X - hx) > labelGuardX || MathF.Abs(point.Y - hy) > labelGuardY);
            string title = computerString(highlight.TitleResource);
            // All returns true on an empty list, so the first highlight that has a non-blank title
            // and sits outside the chrome always gets its label.
            if (!spareground || string.IsNullOrWhiteSpace(title) || chrome.OverInterface(hx, hy))
            {
                continue;
            }

            // The chip starts 12 design pixels right of the diamond and is centred 9 above it,
            // which clears the 6-pixel marker.
            DrawLabelChip(painter, context, label, title, new UiVec2(hx + context.Px(12f), hy - context.Px(9f)));
            // Only labels that were actually drawn are recorded, so a suppressed label never
            // blocks later highlights.
            chips.Add((hx, hy));
        }

        foreach (MissionObjective objective in runtime.Objectives)
        {
            // An objective with no position cannot be placed, and a hidden one stays off the map.
            // Every other state is drawn, and only Complete switches to the filled style.
            if (objective.Position is null || objective.State == MissionObjectiveState.Hidden)
            {
                continue;
            }

            if (TacticalMapProjection.TryProject(
                objective.Position.Value,
                centreUnits,
                fieldOfView,
                map,
                out float x,
                out float y))
            {
                DrawObjectiveMarker(painter, context, new UiVec2(x, y), objective.State == MissionObjectiveState.Complete);
            }
        }

        // Guards are drawn after objectives, so a hostile marker sits above any objective it
        // overlaps.
        foreach (Vector3d guard in guards)
        {
            if (TacticalMapProjection.TryProject(guard, centreUnits, fieldOfView, map, out float x, out float y))
            {
                DrawHostileMarker(painter, context, new UiVec2(x, y));
            }
        }

        // The player is drawn last so a guard standing on them cannot bury it.
        if (TacticalMapProjection.TryProject(player, centreUnits, fieldOfView, map, out float px, out float py))
        {
            DrawPlayerMarker(painter, context, new UiVec2(px, py), seconds);
        }
    }

    private static void DrawGrid(UiPainter painter, LayoutContext context, Viewport map, float fieldOfView, Vector3d centreUnits)
    {
        // A round step in metres, converted to world units. Every fifth line is heavier.
        double halfHeight = TacticalMapProjection.AltitudeMetres * Math.Tan(fieldOfView * 0.5d);
        // Despite its name, this value is metres per pixel, because halfHeight is in metres; the
        // step is chosen in metres and only then scaled to world units. For example, a field of
        // view of π/4 gives 900 × tan(π/8) ≈ 372.8 m of half height. On a 745-pixel map that is
        // about 1.0008 m per pixel, so 120 pixels span 120.1 m. NiceStep rounds this up to 200 m,
        // and stepUnits becomes 819200.
        double unitsPerPixel = 2d * halfHeight / Math.Max(1, map.Height);
        double stepUnits = TacticalMapProjection.NiceStep(unitsPerPixel * context.Px(120f)) * TacticalMapProjection.UnitsPerMetre;
        // Guards the divisions by stepUnits below.
        if (stepUnits <= 0d)
        {
            return;
        }

        // Thickness never drops below one pixel, so the lines survive a small design scale.
        float thickness = MathF.Max(1f, context.Px(1f));
        Bgra32 faint = UiPalette.White(0.05f);
        Bgra32 heavy = UiPalette.White(0.11f);
        (double unitsPerX, double unitsPerY) = TacticalMapProjection.UnitsPerPixel(fieldOfView, map);
        // These are the world coordinates of the map's left and top edges. World Y grows upward,
        // so the top edge is the centre plus half the height, which matches the Y flip in
        // TryProject.
        double left = centreUnits.X - unitsPerX * map.Width * 0.5d;
        double top = centreUnits.Y + unitsPerY * map.Height * 0.5d;

        // At most 256 lines either way, so an extreme fov cannot loop forever.
        long firstColumn = (long)Math.Floor(left / stepUnits);
        // Floor puts the first column at or left of the left edge. Columns still left of the map
        // are skipped, and the loop stops at the first column past the right edge.
        for (int k = 0; k < 256; k++)
        {
            long column = firstColumn + k;
            float x = map.X + (float)((column * stepUnits - left) / unitsPerX);
            if (x > map.X + map.Width)
            {
                break;
            }

            if (x < map.X)
            {
                continue;
            }

            // The C# remainder keeps the sign, so negative indices such as -5 and -10 are also
            // heavy. This keeps the heavy lines on multiples of five steps from the world origin
            // on both sides.
            painter.FillRect(new UiRect(x, map.Y, thickness, map.Height), column % 5L == 0L ? heavy : faint);
        }

        // Row indices decrease while screen y increases, so rows walk down from the top edge and
        // the break fires once a line passes the bottom.
        long firstRow = (long)Math.Floor(top / stepUnits);
        for (int k = 0; k < 256; k++)
        {
            long row = firstRow - k;
            float y = map.Y + (float)((top - row * stepUnits) / unitsPerY);
            if (y > map.Y + map.Height)
            {
                break;
            }

            if (y < map.Y)
            {
                continue;
            }

            painter.FillRect(new UiRect(map.X, y, map.Width, thickness), row % 5L == 0L ? heavy : faint);
        }
    }

    /// <summary>The player: a pulsing outer ring, a solid ring and a bright centre point,
    /// with four bracket legs around them.</summary>
    private static void DrawPlayerMarker(UiPainter painter, LayoutContext context, UiVec2 at, float seconds)
    {
        // The pulse is derived purely from the clock — no accumulated state to drift.
        float phase = 0.5f + (0.5f * MathF.Sin(seconds * 2.4f));
        float radius = context.Px(9f);
        // Phase runs from 0 to 1 with a period of 2π/2.4 ≈ 2.6 s. The outer ring grows from 9 to
        // 16 design pixels while its alpha falls from 90 to 0, so it vanishes at its widest.
        UiVectors.StrokeRing(
            painter,
            at,
            radius + (context.Px(7f) * phase),
            context.Px(1.5f),
            TacticalComputerRenderer.Accent.WithAlpha((byte)(90f * (1f - phase))),
            22);
        UiVectors.StrokeRing(painter, at, radius, context.Px(2f), TacticalComputerRenderer.Accent, 22);
        UiVectors.FillDisc(painter, at, context.Px(4f), UiPalette.AccentLight, 16);

        // Four bracket legs around the marker.
        float reach = context.Px(16f);
        float gap = context.Px(11f);
        float thickness = MathF.Max(1f, context.Px(1.5f));
        Bgra32 leg = TacticalComputerRenderer.Accent.WithAlpha(190);
        // Each leg covers the span from 11 to 16 design pixels out along one axis. It is shifted
        // by half its thickness so it stays centred on that axis.
        painter.FillRect(new UiRect(at.X - reach, at.Y - (thickness * 0.5f), reach - gap, thickness), leg);
        painter.FillRect(new UiRect(at.X + gap, at.Y - (thickness * 0.5f), reach - gap, thickness), leg);
        painter.FillRect(new UiRect(at.X - (thickness * 0.5f), at.Y - reach, thickness, reach - gap), leg);
        painter.FillRect(new UiRect(at.X - (thickness * 0.5f), at.Y + gap, thickness, reach - gap), leg);
    }

    private static void DrawHostileMarker(UiPainter painter, LayoutContext context, UiVec2 at)
    {
        // Three nested diamonds are drawn, widest and darkest first. The dark rim outlines the
        // hostile fill against the grid, and the danger-coloured core sits on top.
        UiVectors.DrawDiamond(painter, at, context.Px(8f), Bgra32.FromRgba(40, 10, 8, 220));
        UiVectors.DrawDiamond(painter, at, context.Px(6f), TacticalComputerRenderer.Hostile);
        UiVectors.DrawDiamond(painter, at, context.Px(2f), UiPalette.Danger);
    }

    /// <summary>A mission objective: corner brackets around a ring, the ring filled once the
    /// objective is complete.</summary>
    private static void DrawObjectiveMarker(UiPainter painter, LayoutContext context, UiVec2 at, bool complete)
    {
        Bgra32 colour = complete ? TacticalComputerRenderer.Complete : TacticalComputerRenderer.Accent;
        float half = context.Px(9f);
        float arm = context.Px(5f);
        float thickness = MathF.Max(1f, context.Px(1.8f));

        // Corner brackets rather than a closed frame.
        (float DirectionX, float DirectionY)[] corners = [(-1f, -1f), (1f, -1f), (-1f, 1f), (1f, 1f)];
        // Each corner is an L made of two 5-pixel arms at ±9 from the centre. The horizontal arm
        // reaches inward from its side, and the vertical arm reaches down from the top corners and
        // up from the bottom ones, so every arm points into the frame.
        foreach ((float cornerX, float cornerY) in corners)
        {
            float x = at.X + (half * cornerX);
            float y = at.Y + (half * cornerY);
            painter.FillRect(new UiRect(cornerX < 0f ? x : x - arm, y - (thickness * 0.5f), arm, thickness), colour);
            painter.FillRect(new UiRect(x - (thickness * 0.5f), cornerY < 0f ? y : y - arm, thickness, arm), colour);
        }

        // A completed objective gets a small filled mark inside the frame.
        if (complete)
        {
            // The return keeps the open ring from being stroked over the filled disc.
            UiVectors.FillDisc(painter, at, context.Px(3.5f), colour, 10);
            return;
        }

        UiVectors.StrokeRing(painter, at, context.Px(3.5f), thickness, colour, 10);
    }

    private static void DrawLabelChip(UiPainter painter, LayoutContext context, UiFont font, string text, UiVec2 at)
    {
        float size = context.Px(14f);
        float tracking = context.Px(1.2f);
        // The width is measured with the same size and tracking that DrawTracked uses, so the chip
        // fits the text drawn into it.
        float width = UiVectors.MeasureTracked(font, text.AsSpan(), size, tracking);
        float padX = context.Px(8f);
        float padY = context.Px(5f);
        float height = font.LineHeight(size) + (padY * 2f);
        // The chip starts at at.X and is vertically centred on at.Y. The extra 3 pixels of width
        // make room for the 2-pixel stripe on the left edge and match the text's 3-pixel inset.
        UiRect chip = new(at.X, at.Y - (height * 0.5f), width + (padX * 2f) + context.Px(3f), height);
        painter.FillRect(chip, UiPalette.Ink.WithAlpha(190));
        painter.FillRect(new UiRect(chip.X, chip.Y, context.Px(2f), chip.Height), TacticalComputerRenderer.Signal.WithAlpha(200));
        UiVectors.DrawTracked(painter, font, text.AsSpan(), new UiVec2(chip.X + padX + context.Px(3f), chip.Y + padY),
            size, UiPalette.Text, tracking);
    }

    /// <summary>The scale bar: a rule whose length is a round figure, labelled in metres or kilometres.</summary>
    public static void DrawScaleBar(UiPainter painter, LayoutContext context, UiFont label, UiRect bar, Viewport map, float fieldOfView)
    {
        double halfHeight = TacticalMapProjection.AltitudeMetres * Math.Tan(fieldOfView * 0.5d);
        double unitsPerPixel = 2d * halfHeight / Math.Max(1, map.Height);
        // This is metres per pixel again. NiceStep rounds the span of 170 design pixels up to a
        // 1-2-5 figure, so the rule is at least that long and under two and a half times it. At
        // about 1.0008 m per pixel, 170 pixels span 170.1 m, which rounds to 200 m and gives a
        // rule of about 199.8 pixels.
        double metres = TacticalMapProjection.NiceStep(unitsPerPixel * context.Px(170f));
        // The 1e-9 floor keeps the division defined when the field of view yields no span. The
        // check that follows drops any non-finite or non-positive length.
        float length = (float)(metres / Math.Max(unitsPerPixel, 1e-9));
        if (!float.IsFinite(length) || length <= 0f)
        {
            return;
        }

        // The rule is anchored at its right end, 28 pixels inside the bar, and extends leftward by
        // its length.
        float right = bar.Right - context.Px(28f);
        float left = right - length;
        float axis = bar.Y + (bar.Height * 0.5f);
        float thickness = MathF.Max(1f, context.Px(1.5f));
        float arm = context.Px(6f);
        Bgra32 colour = TacticalComputerRenderer.Signal.WithAlpha(200);
        // The rule sits 3 pixels below the bar's midline. The two end ticks rise arm pixels above
        // it and overlap it by one thickness so the corners join.
        painter.FillRect(new UiRect(left, axis + context.Px(3f), length, thickness), colour);
        painter.FillRect(new UiRect(left, axis + context.Px(3f) - arm, thickness, arm + thickness), colour);
        painter.FillRect(new UiRect(right - thickness, axis + context.Px(3f) - arm, thickness, arm + thickness), colour);

        // With the 0.# format, 2000 m reads "2 KM", 2500 m reads "2.5 KM", and 500 m reads "500
        // M".
        string text = metres >= 1000d ? $"{metres / 1000d:0.#} KM" : $"{metres:0} M";
        float size = context.Px(12f);
        float tracking = context.Px(1.6f);
        float width = UiVectors.MeasureTracked(label, text.AsSpan(), size, tracking);
        // The label is right-aligned with the rule's right end and sits 14 pixels above the
        // midline.
        UiVectors.DrawTracked(painter, label, text.AsSpan(), new UiVec2(right - width, axis - context.Px(14f)),
            size, TacticalComputerRenderer.TextMuted, tracking);
    }
}
