using GarnoVik.Core.Graphics;
using GarnoVik.UI;
using GarnoVik.UI.Drawing;
using GarnoVik.UI.Layout;

namespace GarnoVik.Presentation.Hud.Remastered.Widgets;

/// <summary>
/// The weapon panel: the magazine odometer scrolling beneath a clip box, the round supply beside
/// it, the secondary count, and the chambering pips (or a depletion bar once the magazine outgrows
/// pips). An empty magazine flashes a reload prompt in the danger colour; a low magazine shows the
/// accent colour.
/// </summary>
public static class HudWeapon
{
    /// <summary>Past this many chambered rounds the pips would merge into a continuous bar, so the
    /// HUD switches to a plain depletion bar.</summary>
    public const int MaximumPips = 40;

    private static void DrawRounds(HudDrawContext context, HudWeaponView weapon, float right, float y, float opacity)
    {
        HudPalette palette = context.Palette;
        float size = context.Px(38f), figure = context.Px(16f);
        float cursor = right;

        // The reserve is drawn first, flush with the right edge. Each later piece is placed
        // leftward from the cursor.
        if (weapon.Reserve is { } reserve)
        {
            string text = reserve.ToString(System.Globalization.CultureInfo.InvariantCulture);
            float width = UiPainter.MeasureLabel(context.Fonts.Value, text.AsSpan(), figure, 0.02f);
            cursor -= width;
            context.Painter.DrawLabel(context.Fonts.Value, text.AsSpan(), new UiVec2(cursor, y + size - figure - context.Px(4f)), figure, HudDrawContext.Fade(palette.Primary, 0.8f * opacity), 0.02f);
            context.Painter.DrawLabel(context.Fonts.Label, "/".AsSpan(), new UiVec2(cursor - context.Px(10f), y + size - figure - context.Px(2f)), figure * 0.8f, HudDrawContext.Fade(palette.Dim, opacity), 0f);
            cursor -= context.Px(16f);
        }

        if (weapon.Magazine is { } magazine)
        {
            // The tone is danger when empty and accent at or below a fifth of capacity (at least
            // 1). For example, capacity 30 turns accent at 6 rounds or fewer.
            Bgra32 tone = magazine == 0
                ? palette.Danger
                : weapon.Capacity > 0 && magazine <= Math.Max(1, weapon.Capacity / 5) ? palette.Accent : palette.Highlight;
            // The magazine reads through the reactive rounds value: the odometer rolls toward it and
            // the figures take the tone as the magazine empties.
            cursor = Odometer(context, context.Reactive.Rounds, cursor, y, size, HudDrawContext.Fade(tone, opacity));
        }

        // A warning word beside the numbers when the magazine is empty or low.
        if (weapon.Magazine is { } empty && (empty == 0 || HudReactiveState.LowRounds(weapon)))
        {
            // An empty magazine reads RELOAD, pulsing between 0.2 and 1 alpha. A low magazine
            // reads LOW at full alpha.
            string word = empty == 0 ? "RELOAD" : "LOW";
            Bgra32 tone = empty == 0 ? palette.Danger : palette.Accent;
            float pulse = empty == 0 ? 0.6f + (0.4f * MathF.Sin(context.Seconds * 7f)) : 1f;
            float wordWidth = UiPainter.MeasureLabel(context.Fonts.Value, word.AsSpan(), figure, 0.1f);
            // The word sits left of the odometer block, using the left edge the odometer returned.
            context.Painter.DrawLabel(context.Fonts.Value, word.AsSpan(), new UiVec2(cursor - context.Px(12f) - wordWidth, y + context.Px(2f)), figure, HudDrawContext.Fade(tone, pulse * opacity), 0.1f);
        }

        if (weapon.Secondary is { } secondary)
        {
            string text = secondary.ToString(System.Globalization.CultureInfo.InvariantCulture);
            float width = UiPainter.MeasureLabel(context.Fonts.Value, text.AsSpan(), figure, 0.02f);
            context.Painter.DrawLabel(context.Fonts.Value, text.AsSpan(), new UiVec2(cursor - context.Px(18f) - width, y + size - figure - context.Px(4f)), figure, HudDrawContext.Fade(palette.Accent, opacity), 0.02f);
        }
    }

    /// <summary>Draws a scrolling odometer of <paramref name="value"/> ending at
    /// <paramref name="right"/>: each decimal column is a drum of digits, its fractional position
    /// easing it toward the next, all under one clip box starting at <paramref name="y"/>. Returns
    /// the left edge of the block.</summary>
    public static float Odometer(HudDrawContext context, float value, float right, float y, float size, Bgra32 colour)
    {
        ArgumentNullException.ThrowIfNull(context);
        // Negative values display as zero.
        float display = MathF.Max(0f, value);
        // The small epsilon lets an eased value a hair under a whole number floor up to it. For
        // example, 2.99995 becomes 3.
        int whole = (int)MathF.Floor(display + 0.0001f);
        float fraction = display - whole; // the next drum's progress toward rolling over
        // The column count is the digit count of the whole part, with a minimum of one.
        int columns = Math.Max(1, whole.ToString(System.Globalization.CultureInfo.InvariantCulture).Length);
        float advance = UiPainter.MeasureLabel(context.Fonts.Value, "0".AsSpan(), size, 0.02f);
        float left = right - (advance * columns);
        context.Painter.PushClip(new UiRect(left, y, advance * columns, size * 1.1f));

        int power = 1;
        for (int column = columns - 1; column >= 0; column--)
        {
            int digit = (whole / power) % 10;
            // The ones drum always rolls by the fraction. A higher drum rolls only when every
            // lower digit is 9, like a carry; 19.4 rolls the tens from 1 to 2 alongside the ones
            // from 9 to 0.
            float progress = power == 1 || (whole % power) == power - 1 ? fraction : 0f;
            float x = left + (column * advance);
            float slide = progress * size;
            // The digit slides up by progress × size and the next digit follows beneath it. The
            // clip hides whatever leaves the box.
            context.Painter.DrawLabel(context.Fonts.Value, Digit(digit).AsSpan(), new UiVec2(x, y - slide), size, colour, 0.02f);
            if (progress > 0f)
            {
                context.Painter.DrawLabel(context.Fonts.Value, Digit((digit + 1) % 10).AsSpan(), new UiVec2(x, y + size - slide), size, colour, 0.02f);
            }

            // The power steps through 1, 10, 100 as the columns move leftward.
            power *= 10;
        }

        context.Painter.PopClip();
        return left;
    }

    private static void DrawPips(HudDrawContext context, HudWeaponView weapon, UiRect rect, float opacity)
    {
        if (weapon.Capacity <= 0 || weapon.Magazine is not { } rounds) { return; }

        HudPalette palette = context.Palette;
        int capacity = weapon.Capacity;
        if (capacity > MaximumPips)
        {
            context.Painter.FillRect(rect, HudDrawContext.Fade(palette.Dim, 0.5f * opacity));
            // The bar is anchored to the right edge with its width proportional to the rounds
            // left. For example, 50 of 100 fills the right half.
            context.Painter.FillRect(new UiRect(rect.Right - (rect.Width * rounds / capacity), rect.Y, rect.Width * rounds / capacity, rect.Height), HudDrawContext.Fade(palette.Primary, opacity));
            return;
        }

        float gap = MathF.Max(1f, context.Px(2f));
        // Each pip takes its gauge size but shrinks so that capacity pips plus capacity - 1 gaps
        // fit the rect.
        float pip = MathF.Min(context.Px(weapon.Gauge == HudGauge.Shell ? 9f : 5f), (rect.Width - (gap * (capacity - 1))) / capacity);
        for (int index = 0; index < capacity; index++)
        {
            // Index 0 sits at the right edge, so the chambered rounds are the rightmost pips.
            float x = rect.Right - ((index + 1) * pip) - (index * gap);
            bool chambered = index < rounds;
            context.Painter.FillRect(new UiRect(x, rect.Y, pip, rect.Height), chambered ? HudDrawContext.Fade(palette.Primary, opacity) : HudDrawContext.Fade(palette.Dim, 0.45f * opacity));
        }
    }

    /// <summary>
    /// Returning literals avoids formatting a new string per digit each frame. Any value outside 0
    /// to 8 yields "9".
    /// </summary>
    private static string Digit(int digit) => digit switch
    {
        0 => "0",
        1 => "1",
        2 => "2",
        3 => "3",
        4 => "4",
        5 => "5",
        6 => "6",
        7 => "7",
        8 => "8",
        _ => "9"
    };
}
