using System.Globalization;
using FentaTec.Core.Graphics;
using FentaTec.UI;
using FentaTec.UI.Layout;

namespace FentaTec.Presentation.Hud.Remastered.Widgets;

/// <summary>
/// The world waypoint: a diamond over the current objective's place in the level with its distance
/// under it. An objective off the screen, or behind the eye, is held at the screen's edge on the
/// side it lies, with an arrow pointing on towards it.
/// </summary>
public static class HudObjective
{
    /// <summary>How far inside the screen's edge an objective off the screen is held, in design pixels.</summary>
    private const float EdgeInset = 48f;

    /// <summary>Draws the waypoint for the model's objective through <paramref name="projector"/>.</summary>
    public static void Draw(HudDrawContext context, HudModel model, HudProjector projector)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(model);

        if ((model.Show & HudParts.Objective) == 0 || model.ObjectivePosition is not { } target)
        {
            return;
        }

        HudPalette palette = context.Palette;
        float opacity = context.Reactive.Appear;
        bool ahead = projector.TryProject(target, out UiVec2 point);
        var centre = new UiVec2(context.Width * 0.5f, context.Height * 0.5f);
        float inset = context.Px(EdgeInset);
        var inside = new UiRect(inset, inset, MathF.Max(1f, context.Width - inset * 2f), MathF.Max(1f, context.Height - inset * 2f));

        bool held = !ahead || !inside.Contains(point.X, point.Y);
        if (held)
        {
            // Behind the eye the projection keeps the point's side but not its distance, so it is
            // pushed out along its direction from the centre; straight behind reads as below.
            float dx = point.X - centre.X;
            float dy = point.Y - centre.Y;
            if (!ahead)
            {
                dy = MathF.Abs(dy) + 1f;
            }

            float length = MathF.Max(1e-3f, MathF.Sqrt(dx * dx + dy * dy));
            float reachX = inside.Width * 0.5f / MathF.Max(1e-3f, MathF.Abs(dx / length));
            float reachY = inside.Height * 0.5f / MathF.Max(1e-3f, MathF.Abs(dy / length));
            float reach = MathF.Min(reachX, reachY);
            point = new UiVec2(centre.X + dx / length * reach, centre.Y + dy / length * reach);

            // The arrow points on from the held diamond towards the objective.
            float arrow = context.Px(10f);
            var along = new UiVec2(dx / length, dy / length);
            var across = new UiVec2(-along.Y, along.X);
            var tip = new UiVec2(point.X + along.X * arrow * 2.2f, point.Y + along.Y * arrow * 2.2f);
            Span<UiVec2> head = stackalloc UiVec2[3];
            head[0] = tip;
            head[1] = new UiVec2(tip.X - along.X * arrow + across.X * arrow * 0.7f, tip.Y - along.Y * arrow + across.Y * arrow * 0.7f);
            head[2] = new UiVec2(tip.X - along.X * arrow - across.X * arrow * 0.7f, tip.Y - along.Y * arrow - across.Y * arrow * 0.7f);
            context.Painter.FillPolygon(head, HudDrawContext.Fade(palette.Accent, opacity));
        }

        // The diamond: a dark shade, then the accent face.
        float size = context.Px(9f);
        Span<UiVec2> diamond = stackalloc UiVec2[4];
        Diamond(diamond, point, size + context.Px(2f));
        context.Painter.FillPolygon(diamond, HudDrawContext.Fade(Bgra32.Black, 0.45f * opacity));
        Diamond(diamond, point, size);
        context.Painter.FillPolygon(diamond, HudDrawContext.Fade(palette.Accent, opacity));

        // The distance in whole metres under the diamond.
        string distance = ((int)MathF.Round(MathF.Max(0f, model.ObjectiveDistanceMetres)))
            .ToString(CultureInfo.InvariantCulture) + " M";
        float text = context.Px(13f);
        float width = UiPainter.MeasureLabel(context.Fonts.Value, distance, text, 0.06f);
        context.Painter.DrawLabel(context.Fonts.Value, distance,
            new UiVec2(point.X - width * 0.5f, point.Y + size + context.Px(4f)), text,
            HudDrawContext.Fade(palette.Primary, opacity), 0.06f);
    }

    private static void Diamond(Span<UiVec2> corners, UiVec2 at, float half)
    {
        corners[0] = new UiVec2(at.X, at.Y - half);
        corners[1] = new UiVec2(at.X + half, at.Y);
        corners[2] = new UiVec2(at.X, at.Y + half);
        corners[3] = new UiVec2(at.X - half, at.Y);
    }
}
