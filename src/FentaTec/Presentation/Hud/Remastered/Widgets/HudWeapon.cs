using System.Globalization;
using FentaTec.Core.Graphics;
using FentaTec.UI;
using FentaTec.UI.Drawing;
using FentaTec.UI.Layout;

namespace FentaTec.Presentation.Hud.Remastered.Widgets;

/// <summary>
/// The weapon dock: an odometer on the magazine beside the reserve count, a magazine colour that turns amber when low and red when
/// empty, a reload warning, a pip row for the magazine and a secondary-ammo readout.
/// </summary>
public static class HudWeapon
{
    /// <summary>
    /// Above this many rounds the pips would be too thin to read, so the row becomes a single
    /// proportional bar instead.
    /// </summary>
    public const int MaximumPips = 40;

    /// <summary>
    /// Draws the dock at its anchor, which is the dock's bottom-right corner: the weapon's name and
    /// fire mode across the top, its picture, then the rounds and the magazine's pips along the
    /// foot. Nothing while the part is hidden or no weapon is held.
    /// </summary>
    public static void Draw(HudDrawContext context, HudModel model)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(model);

        if ((model.Show & HudParts.Weapon) == 0 || model.Weapon is not { } weapon
            || context.Place(HudElement.Weapon) is not { } origin)
        {
            return;
        }

        HudPalette palette = context.Palette;
        float opacity = context.Reactive.Appear;
        float pad = context.Px(10f);
        // 232 by 146 design pixels, the box the layout editor shows for the dock.
        float width = context.Px(232f);
        float height = context.Px(146f);
        var rect = new UiRect(origin.X - width, origin.Y - height, width, height);
        context.Report(HudElement.Weapon, rect);
        HudPanel.Draw(context, rect, opacity);

        float label = context.Px(15f);
        context.Painter.DrawLabel(context.Fonts.Name, weapon.Name, new UiVec2(rect.X + pad, rect.Y + pad),
            label, HudDrawContext.Fade(palette.Primary, opacity), 0.04f);
        if (weapon.FireMode.Length > 0)
        {
            float mode = context.Px(12f);
            float modeWidth = UiPainter.MeasureLabel(context.Fonts.Label, weapon.FireMode, mode, 0.1f);
            context.Painter.DrawLabel(context.Fonts.Label, weapon.FireMode,
                new UiVec2(rect.Right - pad - modeWidth, rect.Y + pad + context.Px(2f)), mode,
                HudDrawContext.Fade(palette.Dim, opacity), 0.1f);
        }

        // The foot: the pip row on the bottom edge with the rounds above it.
        float pipHeight = context.Px(6f);
        var pips = new UiRect(rect.X + pad, rect.Bottom - pad - pipHeight, rect.Width - pad * 2f, pipHeight);
        float roundsY = pips.Y - context.Px(6f) - context.Px(38f);

        // The picture, fitted whole into the band between the name and the rounds.
        float top = rect.Y + pad + label + context.Px(6f);
        float band = roundsY - top - context.Px(4f);
        if (weapon.Icon.IsSome && band > 0f
            && context.Icons.TryMeasure(weapon.Icon, out float iconWidth, out float iconHeight)
            && iconWidth > 0f && iconHeight > 0f)
        {
            float fit = MathF.Min((rect.Width - pad * 2f) / iconWidth, band / iconHeight);
            context.DrawIcon(weapon.Icon, rect.X + (rect.Width - iconWidth * fit) * 0.5f,
                top + (band - iconHeight * fit) * 0.5f, fit, palette.Primary);
        }

        DrawRounds(context, weapon, rect.Right - pad, roundsY, opacity);
        if (weapon.Gauge != HudGauge.None)
        {
            DrawPips(context, weapon, pips, opacity);
        }
    }

    /// <summary>
    /// Lays out right to left from the dock's right edge: reserve, then the magazine odometer, then
    /// the call to action and secondary count, each placed off the cursor the previous item left.
    /// </summary>
    private static void DrawRounds(HudDrawContext context, HudWeaponView weapon, float right, float y, float opacity)
    {
        HudPalette palette = context.Palette;
        float size = context.Px(38);
        float small = context.Px(16);
        float cursor = right;

        if (weapon.Reserve is { } reserve)
        {
            string reserveText = reserve.ToString(CultureInfo.InvariantCulture);
            float reserveWidth = UiPainter.MeasureLabel(context.Fonts.Value, reserveText, small, 0.02f);
            cursor -= reserveWidth;
            context.Painter.DrawLabel(context.Fonts.Value, reserveText, new UiVec2(cursor, y + size - small - context.Px(4)),
                small, HudDrawContext.Fade(palette.Primary, 0.8f * opacity), 0.02f);
            context.Painter.DrawLabel(context.Fonts.Label, "/", new UiVec2(cursor - context.Px(10), y + size - small - context.Px(2)),
                small * 0.8f, HudDrawContext.Fade(palette.Dim, opacity), 0f);
            cursor -= context.Px(16);
        }

        if (weapon.Magazine is { } magazine)
        {
            // Amber at a fifth of capacity or less, never below one round; a 30-round magazine
            // turns amber at 6, a 3-round one at 1. A zero or unknown capacity skips amber
            // entirely.
            Bgra32 colour = magazine == 0 ? palette.Danger
                : weapon.Capacity > 0 && magazine <= Math.Max(1, weapon.Capacity / 5) ? palette.Accent : palette.Highlight;
            // The odometer rolls the reactive round value rather than the magazine count, so the
            // digits can be mid-roll between whole numbers.
            cursor = Odometer(context, context.Reactive.Rounds, cursor, y, size, HudDrawContext.Fade(colour, opacity));
        }

        // The call to action: a pulsing red "RELOAD" when empty, an amber "LOW" when nearly so.
        if (weapon.Magazine is { } count && (count == 0 || HudReactiveState.LowRounds(weapon)))
        {
            string call = count == 0 ? "RELOAD" : "LOW";
            Bgra32 colour = count == 0 ? palette.Danger : palette.Accent;
            // Only the empty state pulses, between 0.2 and 1.0 opacity at about 1.1 cycles a
            // second; LOW holds steady.
            float pulse = count == 0 ? 0.6f + 0.4f * MathF.Sin(context.Seconds * 7f) : 1f;
            float width = UiPainter.MeasureLabel(context.Fonts.Value, call, small, 0.10f);
            context.Painter.DrawLabel(context.Fonts.Value, call, new UiVec2(cursor - context.Px(12) - width, y + context.Px(2)),
                small, HudDrawContext.Fade(colour, pulse * opacity), 0.10f);
        }

        if (weapon.Secondary is { } secondary)
        {
            string text = secondary.ToString(CultureInfo.InvariantCulture);
            float textWidth = UiPainter.MeasureLabel(context.Fonts.Value, text, small, 0.02f);
            context.Painter.DrawLabel(context.Fonts.Value, text, new UiVec2(cursor - context.Px(18) - textWidth, y + size - small - context.Px(4)),
                small, HudDrawContext.Fade(palette.Accent, opacity), 0.02f);
        }
    }

    /// <summary>
    /// A mechanical odometer.
    /// </summary>
    /// <remarks>
    /// Digits are laid out least-significant first inside a clip. The fractional part of the value scrolls the lowest digit into the next one, and a
    /// higher digit scrolls along with it only while every digit below it reads nine. Returns the left edge of the drawn number.
    /// </remarks>
    public static float Odometer(HudDrawContext context, float value, float right, float y, float size, Bgra32 colour)
    {
        ArgumentNullException.ThrowIfNull(context);

        // Negative values clamp to zero; the small epsilon keeps a value like 9.99999 from
        // flooring to 9 and showing a digit stuck just short of its roll.
        float target = MathF.Max(0f, value);
        int whole = (int)MathF.Floor(target + 1e-4f);
        float phase = target - whole;
        // Column count follows the whole part, so the number widens only once a carry lands, and
        // zero still draws one digit.
        int digits = Math.Max(1, whole.ToString(CultureInfo.InvariantCulture).Length);
        float width = UiPainter.MeasureLabel(context.Fonts.Value, "0", size, 0.02f);
        float left = right - width * digits;

        // The clip hides the digit rolling in from below and the one leaving above; the 1.1 height
        // leaves room for glyph descent.
        context.Painter.PushClip(new UiRect(left, y, width * digits, size * 1.1f));
        int place = 1;
        for (int column = digits - 1; column >= 0; column--)
        {
            int digit = whole / place % 10;
            // The lowest digit rolls continuously; a higher one rolls only while every digit below it reads nine.
            float fraction = place == 1 || whole % place == place - 1 ? phase : 0f;
            float x = left + column * width;
            float drop = fraction * size;
            context.Painter.DrawLabel(context.Fonts.Value, Digit(digit), new UiVec2(x, y - drop), size, colour, 0.02f);
            if (fraction > 0f)
            {
                // The next digit sits one cell below and rises into view as the current one drops
                // away.
                context.Painter.DrawLabel(context.Fonts.Value, Digit((digit + 1) % 10), new UiVec2(x, y + size - drop), size, colour, 0.02f);
            }

            place *= 10;
        }

        context.Painter.PopClip();
        return left;
    }

    private static void DrawPips(HudDrawContext context, HudWeaponView weapon, UiRect rect, float opacity)
    {
        // Without a positive capacity or a known magazine there is nothing to proportion against.
        if (weapon.Capacity <= 0 || weapon.Magazine is not { } magazine)
        {
            return;
        }

        HudPalette palette = context.Palette;
        int capacity = weapon.Capacity;
        if (capacity > MaximumPips)
        {
            context.Painter.FillRect(rect, HudDrawContext.Fade(palette.Dim, 0.5f * opacity));
            // The bar fills from the right edge, matching the pip row's right-to-left order.
            context.Painter.FillRect(new UiRect(rect.Right - rect.Width * magazine / capacity, rect.Y,
                rect.Width * magazine / capacity, rect.Height), HudDrawContext.Fade(palette.Primary, opacity));
            return;
        }

        float gap = MathF.Max(1f, context.Px(2));
        // Pips shrink to fit the rect but never grow past 5 px, or 9 px for shells.
        float width = MathF.Min(context.Px(weapon.Gauge == HudGauge.Shell ? 9 : 5), (rect.Width - gap * (capacity - 1)) / capacity);
        for (int pip = 0; pip < capacity; pip++)
        {
            float x = rect.Right - (pip + 1) * width - pip * gap;
            bool full = pip < magazine;
            context.Painter.FillRect(new UiRect(x, rect.Y, width, rect.Height),
                full ? HudDrawContext.Fade(palette.Primary, opacity) : HudDrawContext.Fade(palette.Dim, 0.45f * opacity));
        }
    }

    /// <summary>
    /// Anything outside 0 to 8 shows as 9; the odometer only passes 0 to 9.
    /// </summary>
    private static string Digit(int digit) => digit switch
    {
        0 => "0", 1 => "1", 2 => "2", 3 => "3", 4 => "4",
        5 => "5", 6 => "6", 7 => "7", 8 => "8", _ => "9",
    };
}
