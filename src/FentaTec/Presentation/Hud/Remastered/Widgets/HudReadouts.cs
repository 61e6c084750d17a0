using System.Globalization;
using FentaTec.Core.Graphics;
using FentaTec.UI;
using FentaTec.UI.Drawing;
using FentaTec.UI.Layout;

namespace FentaTec.Presentation.Hud.Remastered.Widgets;

/// <summary>
/// The secondary readouts: the mission progress bar, the timer, the message
/// feed and the reticle. None of them is an IGI HUD item; they earn their
/// place by being quiet and by answering to the same theme.
/// </summary>
public static class HudReadouts
{
    /// <summary>
    /// The progress bar, a thin panel that fills as the mission does. Under
    /// the fill it marks ten steps, so progress reads as distance travelled
    /// rather than as a number creeping up.
    /// </summary>
    public static void DrawProgress(HudDrawContext context, HudModel model)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(model);

        // Nothing is drawn or reported unless the part is shown, a progress value exists and the
        // layout places the element.
        if ((model.Show & HudParts.Progress) == 0 || model.Progress is not { } progress ||
            context.Place(HudElement.Progress) is not { } origin)
        {
            return;
        }

        var palette = context.Palette;
        float width = context.Px(360f);
        float height = context.Px(10f);
        var rect = new UiRect(origin.X - width * 0.5f, origin.Y, width, height);
        // The reported footprint is the panel, not the bar: the bar outset by 6 design px on every
        // side (360x10 becomes 372x22).
        context.Report(HudElement.Progress, new UiRect(rect.X - context.Px(6f), rect.Y - context.Px(6f),
            rect.Width + context.Px(12f), rect.Height + context.Px(12f)));

        HudPanel.Draw(context, new UiRect(rect.X - context.Px(6f), rect.Y - context.Px(6f),
            rect.Width + context.Px(12f), rect.Height + context.Px(12f)), opacity: 1f);

        // Out-of-range progress is pinned, so 1.4 fills the whole bar and -0.2 fills none. At 0.4
        // the fill is 144 of 360 design px.
        float filled = Math.Clamp(progress, 0f, 1f);
        context.Painter.FillRect(new UiRect(rect.X, rect.Y, rect.Width * filled, rect.Height), palette.Primary);
        // A lighter edge tick marks the leading end of the fill.
        context.Painter.FillRect(new UiRect(rect.X + rect.Width * filled - context.Px(2f), rect.Y - context.Px(3f),
            context.Px(3f), rect.Height + context.Px(6f)), palette.Highlight);

        // Only nine ticks, at 10% to 90%. The panel edges already mark 0 and 1.
        for (int step = 1; step < 10; step++)
        {
            context.Painter.FillRect(new UiRect(rect.X + rect.Width * step / 10f, rect.Bottom + context.Px(2f),
                MathF.Max(1f, context.Px(1f)), context.Px(3f)), palette.Dim);
        }
    }

    /// <summary>
    /// The mission timer. The IGI 1 countdown is technical; here it sits in
    /// its own small panel, and the colon blinks so the running clock reads as
    /// a clock and not as text.
    /// </summary>
    public static void DrawTimer(HudDrawContext context, HudModel model)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(model);

        // A missing timer value hides the panel entirely, rather than showing zero.
        if ((model.Show & HudParts.Timer) == 0 || model.TimerSeconds is not { } seconds ||
            context.Place(HudElement.Timer) is not { } origin)
        {
            return;
        }

        var palette = context.Palette;
        // Negative seconds read as 00:00. Minutes do not wrap into hours, so 3725 s reads "62:05"
        // and 125 s reads "02:05".
        int total = Math.Max(0, seconds);
        // The colon shows for the first 0.6 s of each second and a blank stands in for the last
        // 0.4 s, keeping the string five characters long.
        bool colon = (context.Seconds % 1f) < 0.6f;
        string text = string.Create(CultureInfo.InvariantCulture,
            $"{total / 60:00}{(colon ? ':' : ' ')}{total % 60:00}");

        float size = context.Px(22f);
        // The width is measured from the text actually drawn, so the panel follows whatever the
        // font gives the blank and the colon.
        float width = UiPainter.MeasureLabel(context.Fonts.Value, text.AsSpan(), size, letterSpacing: 0.06f);
        var rect = new UiRect(origin.X - width * 0.5f - context.Px(12f), origin.Y,
            width + context.Px(24f), size + context.Px(10f));

        HudPanel.Draw(context, rect, context.Reactive.Appear);
        context.Report(HudElement.Timer, rect);

        // The last 30 seconds, 30 included, turn the digits to the danger colour.
        Bgra32 colour = total <= 30 ? palette.Danger : palette.Accent;
        context.Painter.DrawLabel(context.Fonts.Value, text.AsSpan(),
            new UiVec2(rect.X + context.Px(12f), rect.Y + context.Px(4f)), size, colour, letterSpacing: 0.06f);
    }

    /// <summary>
    /// The message feed, newest at the bottom. Each entry is a small panel so
    /// the text keeps its footing over a bright window, and fades with its own
    /// life rather than disappearing at a budget.
    /// </summary>
    public static void DrawMessages(HudDrawContext context, HudModel model)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(model);

        // An empty feed draws nothing and reports nothing.
        if ((model.Show & HudParts.Messages) == 0 || model.Messages.Count == 0 ||
            context.Place(HudElement.Messages) is not { } origin)
        {
            return;
        }

        var palette = context.Palette;
        float size = context.Px(14f);
        float y = origin.Y;
        // The feed is centred on its origin only when the theme anchors it explicitly at the
        // centre. With no anchor entry it hangs left from the origin.
        bool centred = context.Theme.Anchors.TryGetValue(HudElement.Messages, out var anchor) &&
            anchor.EdgeX == HudEdgeX.Centre;

        foreach (var message in model.Messages)
        {
            // Blank or fully faded entries take no row, so the rows after them close up.
            if (message.Text.Length == 0 || message.Opacity <= 0f)
            {
                continue;
            }

            float width = UiPainter.MeasureLabel(context.Fonts.Body, message.Text.AsSpan(), size, letterSpacing: 0.01f) +
                context.Px(28f);
            // Each panel is sized to its own text plus 28 design px of padding: 14 on the left,
            // where the accent strip and text inset sit, and 14 on the right.
            var rect = new UiRect(
                centred ? origin.X - width * 0.5f : origin.X,
                y, width, size + context.Px(12f));

            HudPanel.Draw(context, rect, message.Opacity);
            context.Painter.FillRect(new UiRect(rect.X, rect.Y, MathF.Max(2f, context.Px(3f)), rect.Height),
                HudDrawContext.Fade(palette.Primary, message.Opacity));
            context.Painter.DrawLabel(context.Fonts.Body, message.Text.AsSpan(),
                new UiVec2(rect.X + context.Px(14f), rect.Y + context.Px(5f)), size,
                HudDrawContext.Fade(palette.Highlight, message.Opacity), letterSpacing: 0.01f);

            // Rows stack downward from the origin with a 6 px gap. The list order decides which
            // entry lands at the bottom.
            y += rect.Height + context.Px(6f);
        }
    }

    /// <summary>
    /// The reticle, fixed at the middle of the screen. It opens with the
    /// firer's spread, so the IGI 1 rule that accuracy lives on the centre
    /// holds in the presentation rather than behind it.
    /// </summary>
    public static void DrawCrosshair(HudDrawContext context, HudModel model, float spread)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(model);

        if ((model.Show & HudParts.Crosshair) == 0)
        {
            return;
        }

        var palette = context.Palette;
        // The reticle ignores layout placement and always sits at the exact centre of the drawing
        // surface.
        float x = context.Width * 0.5f;
        float y = context.Height * 0.5f;
        // Spread is in design units. A spread of 0 puts the inner ends of the arms on the centre
        // point.
        float gap = context.Px(spread);
        float arm = context.Px(7f);
        // The stroke never drops below one pixel, so the arms survive very small scales.
        float stroke = MathF.Max(1f, context.Px(1.5f));
        var colour = HudDrawContext.Fade(palette.Primary, 0.9f);

        // Four arms with a gap in the middle that widens under fire.
        context.Painter.FillRect(new UiRect(x - gap - arm, y - stroke * 0.5f, arm, stroke), colour);
        context.Painter.FillRect(new UiRect(x + gap, y - stroke * 0.5f, arm, stroke), colour);
        context.Painter.FillRect(new UiRect(x - stroke * 0.5f, y - gap - arm, stroke, arm), colour);
        context.Painter.FillRect(new UiRect(x - stroke * 0.5f, y + gap, stroke, arm), colour);
        // The centre dot is a square two strokes wide, drawn last so it sits over the arm ends.
        context.Painter.FillRect(new UiRect(x - stroke, y - stroke, stroke * 2f, stroke * 2f),
            HudDrawContext.Fade(palette.Highlight, 0.9f));
    }
}
