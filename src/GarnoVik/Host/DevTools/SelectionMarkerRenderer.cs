/*
 * Draws screen overlays for the developer tools: a marker on the entity selected in an open
 * inspector, and a haloed pointer arrow. The selected entity is projected through the inspector's
 * world. If it is in front of the camera and inside a margin from the viewport edges, it gets
 * corner brackets sized by distance; otherwise it gets a triangle pinned to the margin that points
 * away from the screen centre. Both shapes carry a small label with the entity's name and
 * distance.
 */
using System.Globalization;
using GarnoVik.Core.Graphics;
using GarnoVik.UI;
using GarnoVik.UI.Drawing;
using GarnoVik.UI.Layout;
using GarnoVik.UI.Text;
using GarnoVik.UI.Widgets;

namespace GarnoVik.Host.DevTools;

internal static class SelectionMarkerRenderer
{
    public static void DrawSelectionMarker(
        UiPainter painter,
        UiVec2 viewport,
        DevConsoleTheme? theme,
        InspectorBody? inspector,
        UiWindow? inspectorWindow)
    {
        // Drawing is skipped for any missing argument, a closed inspector window, a selection that
        // is not an InspectableEntity, a missing world or a failed projection.
        if (theme is null || inspector is null || inspectorWindow is null || !inspectorWindow.IsOpen
            || inspector.Selected is not InspectableEntity entity
            || inspector.World is not { } world
            || !world.TryProject(entity.Id, out ScreenMarker marker))
            return;

        float margin = theme.Gutter * 2f;
        // A point behind the camera counts as outside even when its coordinates fall within the
        // margin.
        bool inside = marker.IsInFront
            && marker.X >= margin && marker.X <= viewport.X - margin
            && marker.Y >= margin && marker.Y <= viewport.Y - margin;

        // MathF.Max keeps the upper bound at or above margin, since Math.Clamp throws when min
        // exceeds max. With margin 16 and a viewport 20 wide, the bound becomes 16 instead of 4.
        var anchored = new UiVec2(
            Math.Clamp(marker.X, margin, MathF.Max(margin, viewport.X - margin)),
            Math.Clamp(marker.Y, margin, MathF.Max(margin, viewport.Y - margin)));
        if (inside) DrawBracket(painter, theme, anchored.X, anchored.Y, marker.DistanceMetres, entity);
        else DrawEdgeArrow(painter, theme, anchored.X, anchored.Y, viewport, marker, entity);
    }

    public static void DrawPointer(UiPainter painter, DevConsoleTheme? theme, UiVec2 pointer)
    {
        if (theme is null)
            return;

        // A dark halo behind a light arrow keeps it legible on snow and on sky.
        var tip = new UiVec2(pointer.X, pointer.Y);
        // The size scales with viewport height: 1080 gives about 25.7, while 720 gives about 17.1,
        // which is raised to 18.
        float size = Math.Clamp(painter.Context.Viewport.Y / 42f, 18f, 40f);
        // The halo is drawn first and 3 larger, so the white arrow covers all of it but a rim.
        DrawArrow(painter, tip, size + 3f, Bgra32.FromRgba(0, 0, 0, 200));
        DrawArrow(painter, tip, size, Bgra32.White);
    }

    private static void DrawBracket(UiPainter painter, DevConsoleTheme theme, float x, float y,
        double distance, in InspectableEntity entity)
    {
        // The half-size shrinks with distance: 20 m gives 900/20 = 45 with arms of 20, while 100 m
        // gives 9, raised to 14. The distance floor of 4 keeps the quotient at 225 or less before
        // the clamp to 90.
        float half = MathF.Round(Math.Clamp(900f / MathF.Max(4f, (float)distance), 14f, 90f));
        float length = MathF.Round(half * 0.45f);
        float thickness = MathF.Max(2f, MathF.Round(theme.Unit * 0.5f));
        x = MathF.Round(x);
        y = MathF.Round(y);
        // Pass 0 draws a shadow offset 1 outward and 2 thicker; pass 1 draws the accent over it.
        for (int pass = 0; pass < 2; pass++)
        {
            bool shadow = pass == 0;
            float offset = shadow ? 1f : 0f;
            Bgra32 color = shadow ? Bgra32.FromRgba(0, 0, 0, 190) : theme.Ui.Accent;
            float arm = thickness + (shadow ? 2f : 0f);
            float left = x - half - offset;
            float right = x + half + offset;
            float top = y - half - offset;
            float bottom = y + half + offset;

            // Each pair of rectangles forms one L-shaped corner, in order top-left, top-right,
            // bottom-left and bottom-right.
            painter.FillRect(new UiRect(left, top, length, arm), color, UiBlend.Over);
            painter.FillRect(new UiRect(left, top, arm, length), color, UiBlend.Over);
            painter.FillRect(new UiRect(right - length, top, length, arm), color, UiBlend.Over);
            painter.FillRect(new UiRect(right - arm, top, arm, length), color, UiBlend.Over);
            painter.FillRect(new UiRect(left, bottom - arm, length, arm), color, UiBlend.Over);
            painter.FillRect(new UiRect(left, bottom - length, arm, length), color, UiBlend.Over);
            painter.FillRect(new UiRect(right - length, bottom - arm, length, arm), color, UiBlend.Over);
            painter.FillRect(new UiRect(right - arm, bottom - length, arm, length), color, UiBlend.Over);
        }

        DrawMarkerLabel(painter, theme, x, y - half - theme.Unit * 2f, entity.Name, distance);
    }

    private static void DrawEdgeArrow(UiPainter painter, DevConsoleTheme theme, float x, float y,
        UiVec2 viewport, in ScreenMarker marker, in InspectableEntity entity)
    {
        float size = MathF.Max(10f, theme.Unit * 3f);
        // The direction runs from the viewport centre to the projected point. The length floor
        // avoids dividing by zero when the point sits exactly at the centre.
        float directionX = marker.X - viewport.X * 0.5f;
        float directionY = marker.Y - viewport.Y * 0.5f;
        float length = MathF.Max(0.0001f, MathF.Sqrt(directionX * directionX + directionY * directionY));
        directionX /= length;
        directionY /= length;
        // The tip sits size along the direction from the anchor, and the two base corners sit 0.6
        // size to either side along the perpendicular, so the triangle points toward the projected
        // position.
        var tip = new UiVec2(MathF.Round(x + directionX * size), MathF.Round(y + directionY * size));
        var side = new UiVec2(MathF.Round(x - directionY * size * 0.6f), MathF.Round(y + directionX * size * 0.6f));
        var opposite = new UiVec2(MathF.Round(x + directionY * size * 0.6f), MathF.Round(y - directionX * size * 0.6f));
        painter.FillTriangle(tip, side, opposite, theme.Ui.Accent);
        DrawMarkerLabel(painter, theme, x, y - size * 2.2f, entity.Name, marker.DistanceMetres);
    }

    private static void DrawMarkerLabel(UiPainter painter, DevConsoleTheme theme, float centreX, float top,
        string name, double distance)
    {
        // Invariant culture fixes the decimal point, giving for example "Crate  12.3 m" whatever
        // the system locale.
        string label = string.Create(CultureInfo.InvariantCulture, $"{name}  {distance:0.0} m");
        float width = theme.SmallFont.MeasureWidth(label.AsSpan(), theme.SmallSize);
        float height = theme.SmallFont.LineHeight(theme.SmallSize);
        // The box pads the text by one unit on each side. Its Y is top - height - unit and its
        // height is height + 1.5 units, so its bottom lands half a unit below top.
        var rectangle = new UiRect(
            MathF.Round(centreX - width * 0.5f - theme.Unit),
            MathF.Round(top - height - theme.Unit),
            MathF.Round(width + theme.Unit * 2f),
            MathF.Round(height + theme.Unit * 1.5f));
        painter.FillRect(rectangle, Bgra32.FromRgba(0, 0, 0, 175), UiBlend.Over);
        painter.DrawText(theme.SmallFont, label.AsSpan(), new UiVec2(
            MathF.Round(rectangle.X + theme.Unit),
            MathF.Round(rectangle.Y + theme.Unit * .75f)),
            theme.SmallSize, theme.Ui.Accent);
    }

    private static void DrawArrow(UiPainter painter, UiVec2 tip, float size, Bgra32 color)
    {
        // Two triangles share the tip and the notch point, leaving a concave gap between the
        // lower-left and right corners that shapes a cursor outline.
        var left = new UiVec2(tip.X, tip.Y + size);
        var notch = new UiVec2(tip.X + size * .36f, tip.Y + size * .72f);
        var right = new UiVec2(tip.X + size * .72f, tip.Y + size * .72f);
        painter.FillTriangle(tip, left, notch, color);
        painter.FillTriangle(tip, notch, right, color);
    }
}
