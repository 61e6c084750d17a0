/*
 * Draws the developer tools' screen-space markers: a corner bracket around the inspected entity
 * when it projects inside the viewport, an arrow at the clamped edge position otherwise, and a
 * mouse-style pointer. DrawSelectionMarker checks for a theme, an inspector and an open inspector
 * window, asks the inspector's world to project the selected entity, then chooses bracket or
 * arrow. Both paths draw a name-and-distance plate through DrawMarkerLabel. Outlines come from
 * drawing a dark, slightly larger shape before the coloured one.
 */
using System.Globalization;
using FentaTec.Core.Graphics;
using FentaTec.UI;
using FentaTec.UI.Drawing;
using FentaTec.UI.Layout;
using FentaTec.UI.Widgets;

namespace FentaTec.Host.DevTools;

internal static class SelectionMarkerRenderer
{
    /// <summary>
    /// Draws the selected entity. A visible target is bracketed in screen space; a target
    /// outside the viewport is represented by its direction at the screen edge.
    /// </summary>
    public static void DrawSelectionMarker(
        UiPainter painter,
        UiVec2 viewport,
        DevConsoleTheme? theme,
        InspectorBody? inspector,
        UiWindow? inspectorWindow)
    {
        if (theme is null || inspector is null || inspectorWindow is null || !inspectorWindow.IsOpen)
        {
            return;
        }

        if (inspector.Selected is not { } selected || inspector.World is not { } world)
        {
            return;
        }
        // When projection fails there is no screen position, so nothing is drawn for the
        // selection.
        if (!world.TryProject(selected.Id, out ScreenMarker marker))
        {
            return;
        }

        // Keep marker origins inside the viewport: bracket edges and off-screen arrow tips
        // must remain addressable as well as their labels.
        float inset = theme.Gutter * 2f;
        // The bracket is used only when the target is in front and at least one inset from every
        // edge; anything else takes the edge-arrow path.
        bool inBounds = marker.IsInFront
            && marker.X >= inset && marker.X <= viewport.X - inset
            && marker.Y >= inset && marker.Y <= viewport.Y - inset;
        // The MathF.Max keeps the clamp's upper bound from dropping below inset, which would make
        // Math.Clamp throw: with inset 16 and a viewport 20 wide, the bound becomes 16 instead of
        // 4 and x lands on 16.
        float x = Math.Clamp(marker.X, inset, MathF.Max(inset, viewport.X - inset));
        float y = Math.Clamp(marker.Y, inset, MathF.Max(inset, viewport.Y - inset));
        if (inBounds)
        {
            DrawBracket(painter, theme, x, y, marker.DistanceMetres, in selected);
        }
        else
        {
            DrawEdgeArrow(painter, theme, x, y, viewport, in marker, in selected);
        }
    }

    /// <summary>
    /// Draws a pointer: a dark edge beneath a white arrow.
    /// </summary>
    public static void DrawPointer(UiPainter painter, DevConsoleTheme? theme, UiVec2 pointer)
    {
        if (theme is null) return;
        UiVec2 tip = new(pointer.X, pointer.Y);
        // The pointer scales with viewport height: 1080 / 42 ≈ 25.7 stays as is, while a 600-pixel
        // viewport gives about 14.3 and is raised to 18.
        float size = Math.Clamp(painter.Context.Viewport.Y / 42f, 18f, 40f);
        // Black first, slightly inflated, then white.
        DrawArrow(painter, tip, size + 3f, Bgra32.FromRgba(0, 0, 0, 200));
        DrawArrow(painter, tip, size, Bgra32.White);
    }

    private static void DrawBracket(UiPainter painter, DevConsoleTheme theme, float x, float y, double distance,
        in InspectableEntity entity)
    {
        // The half-size shrinks with distance, and the floor of 4 m caps the raw value at 225
        // before the clamp. At 20 m it is 45 and the arm length is round(20.25) = 20; at 100 m, 9
        // is raised to 14.
        float half = MathF.Round(Math.Clamp(900f / MathF.Max(4f, (float)distance), 14f, 90f));
        float length = MathF.Round(half * 0.45f);
        float thick = MathF.Max(2f, MathF.Round(theme.Unit * 0.5f));
        x = MathF.Round(x);
        y = MathF.Round(y);
        // A black outer edge keeps the theme-coloured square legible on any background.
        for (int pass = 0; pass < 2; pass++)
        {
            bool outer = pass == 0;
            float pad = outer ? 1f : 0f;
            Bgra32 color = outer ? Bgra32.FromRgba(0, 0, 0, 190) : theme.Ui.Accent;
            float t = thick + (outer ? 2f : 0f);
            float l = x - half - pad;
            float r = x + half + pad;
            float bt = y - half - pad;
            float bb = y + half + pad;
            // There are eight rectangles, a horizontal and a vertical arm for each corner,
            // anchored on the padded left/right and top/bottom edges.
            painter.FillRect(new UiRect(l, bt, length, t), color);
            painter.FillRect(new UiRect(l, bt, t, length), color);
            painter.FillRect(new UiRect(r - length, bt, length, t), color);
            painter.FillRect(new UiRect(r - t, bt, t, length), color);
            painter.FillRect(new UiRect(l, bb - t, length, t), color);
            painter.FillRect(new UiRect(l, bb - length, t, length), color);
            painter.FillRect(new UiRect(r - length, bb - t, length, t), color);
            painter.FillRect(new UiRect(r - t, bb - length, t, length), color);
        }
        DrawMarkerLabel(painter, theme, x, y - half - theme.Unit * 2f, entity.Name, distance);
    }

    private static void DrawEdgeArrow(UiPainter painter, DevConsoleTheme theme, float x, float y, UiVec2 viewport,
        in ScreenMarker marker, in InspectableEntity entity)
    {
        float size = MathF.Max(10f, theme.Unit * 3f);
        // The direction is taken from the viewport centre to the unclamped projected point. The
        // 1e-4 floor on the length avoids dividing by zero when that point is exactly at the
        // centre.
        float dx = marker.X - viewport.X * 0.5f;
        float dy = marker.Y - viewport.Y * 0.5f;
        float len = MathF.Max(1e-4f, MathF.Sqrt(dx * dx + dy * dy));
        dx /= len;
        dy /= len;
        // The tip is pushed one size along the direction. The two base corners sit 0.6 size to
        // either side along the perpendicular, so the triangle points away from the centre.
        UiVec2 tip = new(MathF.Round(x + dx * size), MathF.Round(y + dy * size));
        UiVec2 left = new(MathF.Round(x - dy * size * 0.6f), MathF.Round(y + dx * size * 0.6f));
        UiVec2 right = new(MathF.Round(x + dy * size * 0.6f), MathF.Round(y - dx * size * 0.6f));
        painter.FillTriangle(tip, left, right, theme.Ui.Accent);
        DrawMarkerLabel(painter, theme, x, y - size * 2.2f, entity.Name, marker.DistanceMetres);
    }

    private static void DrawMarkerLabel(UiPainter painter, DevConsoleTheme theme, float centreX, float top,
        string name, double distance)
    {
        // The invariant culture fixes the decimal point regardless of locale, so a name "crate" at
        // 12.345 m reads "crate  12.3 m".
        string text = string.Create(CultureInfo.InvariantCulture, $"{name}  {distance:0.0} m");
        float width = theme.SmallFont.MeasureWidth(text, theme.SmallSize);
        float height = theme.SmallFont.LineHeight(theme.SmallSize);
        // The plate adds one Unit of padding on each side of the text. Its top sits one Unit above
        // the text height over `top`, and its bottom ends half a Unit below `top`.
        UiRect plate = new(
            MathF.Round(centreX - width * 0.5f - theme.Unit),
            MathF.Round(top - height - theme.Unit),
            MathF.Round(width + theme.Unit * 2f),
            MathF.Round(height + theme.Unit * 1.5f));
        painter.FillRect(plate, Bgra32.FromRgba(0, 0, 0, 175));
        painter.DrawText(theme.SmallFont, text,
            new UiVec2(MathF.Round(plate.X + theme.Unit), MathF.Round(plate.Y + theme.Unit * 0.75f)),
            theme.SmallSize, theme.Ui.Accent);
    }

    private static void DrawArrow(UiPainter painter, UiVec2 tip, float size, Bgra32 color)
    {
        // The arrow is two triangles sharing the tip: a straight left edge running size pixels
        // down, and a flare out to the right at 0.72 size, so the point sits at the given
        // position.
        UiVec2 lower = new(tip.X, tip.Y + size);
        UiVec2 lowerLeft = new(tip.X + size * 0.36f, tip.Y + size * 0.72f);
        UiVec2 upperRight = new(tip.X + size * 0.72f, tip.Y + size * 0.72f);
        painter.FillTriangle(tip, lower, lowerLeft, color);
        painter.FillTriangle(tip, lowerLeft, upperRight, color);
    }
}
